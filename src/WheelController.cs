using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace BagOfHolding;

/// <summary>
/// A radial wheel that lists the items in the belt bags the local player carries.
/// Holding the open key shows it, and picking an entry takes that item out. When
/// tap-to-put-back is on, a short tap puts the held item back instead.
/// </summary>
internal sealed class WheelController : MonoBehaviour
{
    private const float StickThreshold = 0.5f;
    /// <summary>
    /// Seconds after closing during which BlocksItemInput stays true.
    /// </summary>
    private const float UseBlockAfterClose = 0.25f;

    internal static PlayerControllerB LocalPlayer;
    private static bool isOpen;
    /// <summary>
    /// Real time, so the block still expires when the time scale changes.
    /// </summary>
    private static float blockUntil;
    private InputAction openAction;

    /// <summary>Whether the open key is held right now, for other code to read.</summary>
    internal static bool OpenKeyHeld;

    private WheelView view;
    private TMP_FontAsset font;

    private readonly List<BagEntry> entries = new List<BagEntry>();
    private readonly List<BagEntry> scratch = new List<BagEntry>();
    private int hovered = -1;
    private bool usingStick;
    private bool lookWasDisabled;

    private bool pressPending;
    private float pressStart;

    /// <summary>True while the wheel is up or has only just gone away. Item input is ignored
    /// during that time, so closing the wheel doesn't also trigger the item.</summary>
    internal static bool BlocksItemInput => isOpen || Time.realtimeSinceStartup < blockUntil;

    private void Awake()
    {
        openAction = new InputAction("BagOfHolding.Wheel", InputActionType.Button);
        try { openAction.AddBinding(Plugin.OpenBinding.Value); }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Invalid OpenWheelBinding '" + Plugin.OpenBinding.Value + "', using <Keyboard>/c. (" + e.Message + ")");
            // The fallback also has a single binding at index 0, which is the one Rebind changes.
            openAction = new InputAction("BagOfHolding.Wheel", InputActionType.Button, "<Keyboard>/c");
        }
        openAction.Enable();
        Plugin.OpenBinding.SettingChanged += (_, _) => Rebind();
    }

    private void Rebind()
    {
        // The action is disabled while its binding path changes and enabled again afterwards.
        openAction.Disable();
        openAction.ChangeBinding(0).WithPath(Plugin.OpenBinding.Value);
        openAction.Enable();
    }

    private void OnDestroy()
    {
        Close();
        openAction.Dispose();
        view?.Destroy();
    }

    private void Update()
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != LocalPlayer)
        {
            // Closed while LocalPlayer still points at the old player, so Close restores that
            // player's look input and cursor.
            if (isOpen) Close();
            LocalPlayer = player;
        }
        // Updated before the null-player return, so it stays current even when there is no local
        // player.
        OpenKeyHeld = openAction.IsPressed();
        if (player == null) return;

        if (!isOpen)
        {
            HandleKeyWhileClosed(player);
            return;
        }
        // Checked every frame, so dying, opening chat or losing the bags closes the wheel.
        if (!CanOpen(player))
        {
            Close();
            return;
        }

        Refresh(player);
        KeepCursorFree(player);
        UpdateHover();

        bool mouseDown = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
        bool padDown = Gamepad.current != null && Gamepad.current.rightTrigger.wasPressedThisFrame;
        if (mouseDown || padDown)
        {
            // A click or trigger on a sector takes that item out. Anywhere else, it just closes.
            if (hovered >= 0) Select(player, entries[hovered]);
            else Close();
        }
        else if (!OpenKeyHeld)
        {
            // On release the hovered item is only taken out with SelectOnRelease on or the stick
            // in use. Otherwise nothing is taken.
            if (hovered >= 0 && (Plugin.SelectOnRelease.Value || usingStick)) Select(player, entries[hovered]);
            else Close();
        }
    }

    /// <summary>What the open key does while the wheel is down.</summary>
    private void HandleKeyWhileClosed(PlayerControllerB player)
    {
        bool tap = Plugin.TapToPutBack.Value;
        // While HostSync is inactive a press only shows the reason, even with tapping on.
        if (openAction.WasPressedThisFrame() && !HostSync.Active)
        {
            ShowTip(HostSync.InactiveReason);
            return;
        }
        // The pocket gets the first claim on a press. If it handles the press, the wheel stays
        // shut.
        if (openAction.WasPressedThisFrame() && PocketDimension.Instance != null && PocketDimension.Instance.HandleKey(player)) return;   // the pocket's positioner uses the same key

        if (openAction.WasPressedThisFrame() && CanOpen(player))
        {
            if (!tap) { Open(player); return; }     // without tapping, a press opens right away
            pressPending = true;
            pressStart = Time.realtimeSinceStartup;
        }
        if (!pressPending) return;

        // A pending press dropped here puts nothing back.
        if (!CanOpen(player)) { pressPending = false; return; }   // something came up mid-press
        // Released before HoldTime it counts as a tap. With HoldTime 0.3, a release at 0.2 s puts
        // the item back, while holding to 0.3 s opens the wheel.
        if (!OpenKeyHeld)
        {
            pressPending = false;
            ShowTip(BagHands.Instance != null ? BagHands.Instance.PutBack(player) : null);
            return;
        }
        if (Time.realtimeSinceStartup - pressStart >= Plugin.HoldTime.Value)
        {
            pressPending = false;
            Open(player);
        }
    }

    private static void ShowTip(string problem)
    {
        if (problem != null && HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Belt Bag", problem);
    }

    private static bool CanOpen(PlayerControllerB p)
    {
        return HostSync.Active && p.isPlayerControlled && !p.isPlayerDead && !p.isTypingChat && !p.inTerminalMenu
            && !p.inSpecialMenu && !p.quickMenuManager.isMenuOpen && p.inAnimationWithEnemy == null && BagRetrieval.HasBag(p);
    }

    private void Open(PlayerControllerB player)
    {
        if (view == null || !view.Alive)
        {
            font = player.cursorTip != null ? player.cursorTip.font : null;
            view = new WheelView(font);
        }
        isOpen = true;
        usingStick = false;
        // Saved before KeepCursorFree forces look input off, so Close can restore the earlier
        // value.
        lookWasDisabled = player.disableLookInput;

        // Cleared and then force-refreshed, so the view redraws even when the contents match the
        // last opening.
        entries.Clear();
        view.SetItems(entries, font);
        Refresh(player, force: true);
        view.Show(Plugin.WheelScale.Value);

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (Plugin.CenterCursorOnOpen.Value && Mouse.current != null)
            Mouse.current.WarpCursorPosition(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));

        // The open-hand cursor is shown while the wheel is up.
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.SetMouseCursorSprite(HUDManager.Instance.handOpenCursorTex, new Vector2(16f, 16f));
        }

        KeepCursorFree(player);
    }

    private void Close()
    {
        // Close is idempotent: repeated calls don't extend the block window or touch the cursor
        // again.
        if (!isOpen) return;
        isOpen = false;
        hovered = -1;
        blockUntil = Time.realtimeSinceStartup + UseBlockAfterClose;
        view?.Hide();

        var p = LocalPlayer;
        if (p == null) return;
        p.disableLookInput = lookWasDisabled;
        // The cursor is only relocked when no menu, terminal or chat has taken it over.
        if (!p.quickMenuManager.isMenuOpen && !p.inSpecialMenu && !p.inTerminalMenu && !p.isTypingChat)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            if (HUDManager.Instance != null)
                HUDManager.Instance.SetMouseCursorSprite(HUDManager.Instance.defaultCursorTex, Vector2.zero);
        }
    }

    /// <summary>
    /// Keeps look input off and the cursor unlocked and visible for as long as the wheel is up.
    /// Close restores the look input that was there before.
    /// </summary>
    private static void KeepCursorFree(PlayerControllerB player)
    {
        player.disableLookInput = true;
        if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        if (!Cursor.visible) Cursor.visible = true;
    }

    /// <summary>Redraws only when the contents of the bags have changed, unless forced.</summary>
    private void Refresh(PlayerControllerB player, bool force = false)
    {
        // The item BagHands is hiding is left out of the wheel.
        BagRetrieval.Collect(player, scratch, BagHands.Instance != null ? BagHands.Instance.HiddenItem : null);
        // Entries count as equal when each item and bag is the same object in the same order.
        if (!force && SameEntries(scratch, entries)) return;

        entries.Clear();
        entries.AddRange(scratch);
        view.SetItems(entries, font);
        // Hover is reset on every change, since indices may now point at different items.
        hovered = -1;
        UpdateLabel();
    }

    private static bool SameEntries(List<BagEntry> a, List<BagEntry> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i].Item != b[i].Item || a[i].Bag != b[i].Bag) return false;
        }
        return true;
    }

    private void UpdateHover()
    {
        int fresh = hovered;
        var pad = Gamepad.current;
        Vector2 stick = pad != null ? pad.rightStick.ReadValue() : Vector2.zero;

        if (stick.magnitude > StickThreshold)
        {
            usingStick = true;
            // The stick direction becomes a point 10000 pixels from centre, in the same
            // centre-relative frame as the mouse.
            fresh = view.SectorAt(stick.normalized * 10000f, entries.Count);
        }
        else if (Mouse.current != null)
        {
            // Only take the mouse back when it's actually moved, so holding the
            // stick over a sector doesn't fight a mouse that's been left idle.
            if (!usingStick || Mouse.current.delta.ReadValue().sqrMagnitude > 4f)
            {
                // A delta with sqrMagnitude over 4 means the mouse moved more than 2 pixels this
                // frame.
                usingStick = false;
                // Relative to the screen centre: on 1920x1080, a cursor at (1060, 540) gives (100,
                // 0).
                Vector2 pos = Mouse.current.position.ReadValue() - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                fresh = view.SectorAt(pos, entries.Count);
            }
        }

        if (fresh == hovered) return;
        hovered = fresh;
        view.SetHovered(hovered);
        UpdateLabel();
    }

    private void UpdateLabel()
    {
        if (view == null) return;
        if (entries.Count == 0)
        {
            view.SetLabel("Bag is empty", "Tap C with an item in hand, or hold a bag and press Q on one");
            return;
        }
        if (hovered >= 0 && hovered < entries.Count)
        {
            var item = entries[hovered].Item;
            string hand = item.itemProperties != null && item.itemProperties.twoHanded ? "Two-handed" : "Click to take out";
            view.SetLabel(BagRetrieval.ItemName(item), hand);
            return;
        }
        int bags = CountBags();
        // With one bag it reads "3/15 items". With two bags and 4 entries it reads "4 items in 2
        // bags".
        view.SetLabel("Belt Bag", bags > 1 ? string.Format("{0} items in {1} bags", entries.Count, bags) : string.Format("{0}/{1} items", entries.Count, 15));
    }

    private int CountBags()
    {
        // Counts runs of consecutive entries that share a bag, so bags with no entries are not
        // counted.
        int count = 0;
        BeltBagItem last = null;
        foreach (var entry in entries)
        {
            if (entry.Bag != last)
            {
                count++;
                last = entry.Bag;
            }
        }
        return count;
    }

    private void Select(PlayerControllerB player, BagEntry entry)
    {
        // Closed first, so look input, cursor and the block window are all set before TakeOut
        // runs. A null result shows no tip.
        Close();
        ShowTip(BagHands.Instance != null ? BagHands.Instance.TakeOut(player, entry) : "Not ready yet.");
    }
}
