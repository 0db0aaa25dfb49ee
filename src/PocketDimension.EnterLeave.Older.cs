/*
 * Moves the local player into and out of a belt bag's pocket space, and decides which bag a key
 * press refers to. HandleKey either enters at once (a hovered floor bag or another player's worn
 * bag) or arms a two-second hold: leaveHold when inside, jumpHoldBag for a bag in the player's own
 * hand. UpdateJumpHold adds Time.deltaTime to jumpHeld on each call and fires when it reaches 2.
 * The visit field is non-null exactly while inside; squeezing, fading and jumpingIn block new
 * actions. Every position change goes through Move, which applies it locally, then sends it as a
 * named network message so other peers can repeat it.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    /// <summary>
    /// Builds the scrape sound in code: round(1.35 * 44100) = 59535 mono samples at 44100 Hz. The
    /// fixed seed 8 makes every call produce the same waveform.
    /// </summary>
    private static AudioClip MakeScrape()
    {
        int length = (int)Math.Round(1.35f * 44100f);
        float[] samples = new float[length];
        System.Random random = new System.Random(8);
        float smoothed = 0f;
        float drift = 0f;
        float grit = 1f;
        for (int i = 0; i < length; i++)
        {
            float t = (float)i / 44100f;
            float noise = (float)random.NextDouble() * 2f - 1f;
            // Two one-pole smoothers, a fast one (0.25) and a slow one (0.03). Their difference
            // keeps a middle band of the white noise, with neither the hiss nor the slow wander.
            smoothed += (noise - smoothed) * 0.25f;
            drift += (smoothed - drift) * 0.03f;
            float band = smoothed - drift;
            // Every 1900 samples (about 43 ms) a new grit level is drawn in [0.45, 1.0). This
            // makes the pulse strength uneven from one stroke to the next.
            if (i % 1900 == 0)
            {
                grit = 0.45f + (float)random.NextDouble() * 0.55f;
            }
            // The pulse stays between 0.55 and 0.55 + 0.45 * grit, so it never exceeds 1 and never
            // drops the noise below 55%.
            float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(100.53097f * t)) * grit;
            // Fades in over the first 0.08 s and out over the last 0.3 s. At t = 1.35 the second
            // factor is 0, so the clip ends silent.
            float envelope = Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((1.35f - t) / 0.3f);
            // A low tone that decays fast: exp(-18t) is about 0.165 at t = 0.1 s, so it only
            // colours the start.
            float thump = Mathf.Sin(439.823f * t) * Mathf.Exp(-t * 18f) * 0.6f;
            samples[i] = band * 3.2f * pulse * envelope + thump;
        }
        // Starting the peak at 0.001 keeps the division below finite even if every sample were
        // zero.
        float peak = 0.001f;
        foreach (float sample in samples)
        {
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        }
        for (int k = 0; k < length; k++)
        {
            // Normalises so the loudest sample lands at 0.85. For example, a raw peak of 1.7
            // scales everything by 0.5.
            samples[k] *= 0.85f / peak;
        }
        AudioClip audioClip = AudioClip.Create("BagBedScrape", length, 1, 44100, stream: false);
        audioClip.SetData(samples, 0);
        return audioClip;
    }

    /// <summary>
    /// Advances whichever hold is armed. A leave hold takes priority over a jump hold; with neither
    /// armed, it only hides a fill bar that is still showing.
    /// </summary>
    private void UpdateJumpHold(PlayerControllerB player)
    {
        HUDManager hud = HUDManager.Instance;
        if (leaveHold)
        {
            UpdateLeaveHold(player, hud);
        }
        else if (jumpHoldBag == null)
        {
            if (jumpFillShown)
            {
                HideJumpFill(hud);
            }
        }
        else if (player == null || !WheelController.OpenKeyHeld || squeezing || fading || jumpingIn || visit != null || HeldBagToJumpInto(player) != jumpHoldBag)
        {
            jumpHoldBag = null;
            HideJumpFill(hud);
        }
        else
        {
            // The gauge fills over two seconds: after 1 s of holding, fillAmount is 0.5.
            jumpHeld += Time.deltaTime;
            if (hud != null)
            {
                if (hud.holdInteractionCanvasGroup != null)
                {
                    hud.holdInteractionCanvasGroup.alpha = 1f;
                }
                if (hud.holdInteractionFillAmount != null)
                {
                    hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(jumpHeld / 2f);
                }
                jumpFillShown = true;
            }
            if (!(jumpHeld < 2f))
            {
                // The bag is copied out before the field is cleared, so the coroutine still
                // receives it.
                BeltBagItem bag = jumpHoldBag;
                jumpHoldBag = null;
                HideJumpFill(hud);
                StartCoroutine(JumpIntoHeld(player, bag));
            }
        }
    }

    /// <summary>
    /// Same two-second gauge as the jump hold, but for leaving. It cancels on release, death, an
    /// active squeeze or fade, or once the player is no longer inside.
    /// </summary>
    private void UpdateLeaveHold(PlayerControllerB player, HUDManager hud)
    {
        if (player == null || !WheelController.OpenKeyHeld || squeezing || fading || visit == null || player.isPlayerDead)
        {
            leaveHold = false;
            HideJumpFill(hud);
            return;
        }
        jumpHeld += Time.deltaTime;
        if (hud != null)
        {
            if (hud.holdInteractionCanvasGroup != null)
            {
                hud.holdInteractionCanvasGroup.alpha = 1f;
            }
            if (hud.holdInteractionFillAmount != null)
            {
                hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(jumpHeld / 2f);
            }
            jumpFillShown = true;
        }
        if (!(jumpHeld < 2f))
        {
            leaveHold = false;
            HideJumpFill(hud);
            // When PatchworkNear is true, the completed hold is used up without leaving. The
            // player has to press and hold again.
            if (!PatchworkNear(player))
            {
                squeezeRoutine = StartCoroutine(SqueezeOut(player));
            }
        }
    }

    /// <summary>
    /// Always clears jumpFillShown, even with no HUD, so UpdateJumpHold stops trying to hide the
    /// bar.
    /// </summary>
    private void HideJumpFill(HUDManager hud)
    {
        jumpFillShown = false;
        if (!(hud == null))
        {
            hud.holdFillAmount = 0f;
            if (hud.holdInteractionFillAmount != null)
            {
                hud.holdInteractionFillAmount.fillAmount = 0f;
            }
            if (hud.holdInteractionCanvasGroup != null)
            {
                hud.holdInteractionCanvasGroup.alpha = 0f;
            }
        }
    }

    /// <summary>
    /// Only a bag in the player's own hand counts, and only if it is spawned and not nested in
    /// another bag. CanEnterNow must also pass.
    /// </summary>
    private static BeltBagItem HeldBagToJumpInto(PlayerControllerB player)
    {
        if (CanEnterNow(player) && player.currentlyHeldObjectServer is BeltBagItem bag && bag.insideAnotherBeltBag == null && bag.NetworkObject != null && bag.NetworkObject.IsSpawned)
        {
            return bag;
        }
        return null;
    }

    /// <summary>
    /// jumpingIn blocks HandleKey and cancels any jump gauge until this finishes. Waiting for end
    /// of frame lets the current frame finish before the bag is dropped.
    /// </summary>
    private IEnumerator JumpIntoHeld(PlayerControllerB player, BeltBagItem bag)
    {
        jumpingIn = true;
        yield return new WaitForEndOfFrame();
        if (player.currentlyHeldObjectServer == bag)
        {
            player.DiscardHeldObject();
        }
        // Waits at most 2 s of real time for the throw to end and the bag to leave the hand. If
        // the bag is still held after that, the player does not enter.
        float until = Time.realtimeSinceStartup + 2f;
        while ((GameAccess.ThrowingObject(player) || bag.isHeld || bag.playerHeldBy == player && bag.isPocketed) && Time.realtimeSinceStartup < until)
        {
            yield return null;
        }
        jumpingIn = false;
        if (!(bag == null) && !bag.isHeld && !bag.isPocketed && visit == null && CanEnterNow(player))
        {
            Enter(player, bag);
        }
    }

    private static bool DebugZoneButtons => Plugin.DebugZoneButtons.Value;

    /// <summary>
    /// Only runs when the debug config option is on. It builds a plate with three coloured buttons,
    /// one per zone, and maps each button's collider to zone 1, 2 or 3.
    /// </summary>
    private void BuildDebugButtons(GameObject room, int layer)
    {
        if (!DebugZoneButtons)
        {
            return;
        }
        float roomZ = 2.5f;
        GameObject panel = Group(room, "DebugZones", new Vector3(1.05f, 1.3f, roomZ - 0.01f), 0f, layer);
        Block(panel, "Plate", Vector3.zero, new Vector3(0.36f, 0.56f, 0.02f), metal, layer, interactive: false);
        // Borrows the local player's cursor-tip font when available; otherwise the font is null.
        TMPro.TMP_FontAsset font = ((WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null) ? WheelController.LocalPlayer.cursorTip.font : null);
        Text(panel, "Label", new Vector3(0f, 0.235f), new Vector2(0.32f, 0.05f), "DEBUG", Color.red, font, layer);
        Material[] colours = new Material[3]
        {
            DebugColour(new Color(0.75f, 0.12f, 0.1f)),
            DebugColour(new Color(0.2f, 0.55f, 0.85f)),
            DebugColour(new Color(0.85f, 0.75f, 0.3f))
        };
        for (int zone = 1; zone <= 3; zone++)
        {
            // The buttons stack downward 0.15 apart: zone 1 at y 0.12, zone 2 at -0.03, zone 3 at
            // -0.18.
            float y = 0.12f - (float)(zone - 1) * 0.15f;
            GameObject button = Block(panel, "Button", new Vector3(-0.09f, y, -0.02f), new Vector3(0.1f, 0.1f, 0.03f), colours[zone - 1], layer);
            debugButtons[button.GetComponent<Collider>()] = zone;
            string label;
            switch (zone)
            {
                case 1:
                    label = "LINING";
                    break;
                case 2:
                    label = "POOLS";
                    break;
                default:
                    label = "HOME";
                    break;
            }
            Text(panel, "Name", new Vector3(0.07f, y), new Vector2(0.2f, 0.06f), label, Color.white, font, layer).transform.localPosition = new Vector3(0.07f, y, -0.012f);
        }
    }

    private Material DebugColour(Color c)
    {
        return NewMaterial(fabric.shader, "BagDebugButton", null, c, 0.5f);
    }

    /// <summary>
    /// Claims the look when the collider is a debug button. It records the zone and writes the
    /// prompt, or a lore-off notice when NoLore is set.
    /// </summary>
    private bool DebugLook(PlayerControllerB player, Collider looked)
    {
        if (!DebugZoneButtons || !debugButtons.TryGetValue(looked, out var zone))
        {
            return false;
        }
        lookingAtDebug = zone;
        player.cursorTip.text = ((!NoLore) ? ("[Debug] Go to " + DebugNames[zone] + " : [" + InteractKey() + "]") : "[Debug] (lore's off)");
        return true;
    }

    /// <summary>
    /// Consumes the remembered zone, so each look gives at most one jump. The press still counts as
    /// handled when the move is refused, such as outside any cell or during a special animation.
    /// </summary>
    private bool HandleDebugInteract(PlayerControllerB player)
    {
        if (lookingAtDebug == 0)
        {
            return false;
        }
        // Copied to a local because lookingAtDebug is reset next, and the fade callback runs
        // later.
        int where = lookingAtDebug;
        lookingAtDebug = 0;
        int cell = CellAt(player.transform.position);
        if (!NoLore && cell >= 0 && !player.inSpecialInteractAnimation)
        {
            Rustle(player.transform.position);
            FadeThrough(() =>
            {
                switch (where)
                {
                case 1:
                    EnsureLining(cell);
                    liningLastUsed[cell] = Time.unscaledTime;
                    Move(player, LiningArrival(cell), 0f, true, MoveKind.Snap);
                    break;
                case 2:
                    EnsurePools(cell);
                    poolsLastUsed[cell] = Time.unscaledTime;
                    Move(player, PoolsArrival(cell), 0f, true, MoveKind.Snap);
                    break;
                // Zone 3 and any other value go to the home area, arriving turned to 90 degrees.
                default:
                    EnsureHome(cell);
                    homeLastUsed[cell] = Time.unscaledTime;
                    Move(player, HomeArrival(cell), 90f, true, MoveKind.Snap);
                    break;
                }
            }, 0f, false, 0f);
        }
        return true;
    }

    public bool Inside => visit != null;

    /// <summary>
    /// Sets the static Instance and hooks RelaySounds to run before each render.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Application.onBeforeRender += RelaySounds;
    }

    /// <summary>
    /// Returns true when the key press is consumed. The checks run in this order: squeezing, inside
    /// (arm the leave hold), a pending entry, a jump in progress, a hovered floor or worn bag
    /// (enter at once), a held bag (arm the jump hold), otherwise false.
    /// </summary>
    public bool HandleKey(PlayerControllerB player)
    {
        if (squeezing)
        {
            return true;
        }
        if (visit != null)
        {
            if (PatchworkNear(player))
            {
                return true;
            }
            leaveHold = true;
            jumpHeld = 0f;
            return true;
        }
        if (pendingEnter != null)
        {
            return true;
        }
        if (jumpingIn)
        {
            return true;
        }
        BeltBagItem bag = HoveredFloorBag(player) ?? HoveredWornBag(player, out var _);
        if (bag == null)
        {
            BeltBagItem held = HeldBagToJumpInto(player);
            if (held == null)
            {
                return false;
            }
            jumpHoldBag = held;
            jumpHeld = 0f;
            return true;
        }
        Enter(player, bag);
        return true;
    }

    /// <summary>
    /// The order matters. Chair, radio, switch, fridge, tape and shelf are tried before the fading
    /// check, so they still answer during a fade. Home, debug, pool, crawl, lining-door and exit
    /// actions come after it and are swallowed while fading. Outside the pocket it returns false
    /// and leaves the press unhandled.
    /// </summary>
    public bool HandleInteract(PlayerControllerB player)
    {
        if (squeezing)
        {
            return true;
        }
        if (visit == null)
        {
            return false;
        }
        if (HandleChairInteract(player))
        {
            return true;
        }
        if (HandleRadioInteract())
        {
            return true;
        }
        if (HandleSwitchInteract())
        {
            return true;
        }
        if (HandleFridgeInteract(player))
        {
            return true;
        }
        if (HandleTapeInteract(player))
        {
            return true;
        }
        if (HandleShelfInteract(player))
        {
            return true;
        }
        if (fading)
        {
            return true;
        }
        if (HandleHomeInteract(player))
        {
            return true;
        }
        if (HandleDebugInteract(player))
        {
            return true;
        }
        if (HandlePoolZipInteract(player))
        {
            return true;
        }
        if (HandleCrawlInteract(player))
        {
            return true;
        }
        if (HandleLiningDoorInteract(player))
        {
            return true;
        }
        if (!lookingAtExit)
        {
            return false;
        }
        squeezeRoutine = StartCoroutine(SqueezeOut(player));
        return true;
    }

    /// <summary>
    /// On only when host sync is active and the host's settings turn the pocket dimension on; false
    /// otherwise.
    /// </summary>
    private static bool Enabled
    {
        get
        {
            if (HostSync.Active)
            {
                return HostSync.Current.PocketDimension;
            }
            return false;
        }
    }

    /// <summary>
    /// Resolves the trigger the player is hovering to a bag. The bag must be loose: not held,
    /// pocketed, carried by an enemy or nested. It must also be spawned on the network.
    /// </summary>
    private static BeltBagItem HoveredFloorBag(PlayerControllerB player)
    {
        if (!CanEnterNow(player))
        {
            return null;
        }
        InteractTrigger hoveringOverTrigger = player.hoveringOverTrigger;
        if (hoveringOverTrigger == null)
        {
            return null;
        }
        BeltBagItem bag = BagForTrigger(hoveringOverTrigger);
        if (bag == null)
        {
            return null;
        }
        if (bag.isHeld || bag.isPocketed || bag.playerHeldBy != null || bag.isHeldByEnemy || bag.insideAnotherBeltBag != null)
        {
            return null;
        }
        NetworkObject networkObject = bag.NetworkObject;
        if (networkObject == null || !networkObject.IsSpawned)
        {
            return null;
        }
        return bag;
    }

    /// <summary>
    /// Refuses during death, lost control, special or enemy animations, ladders, grabbing, and
    /// while the ship is leaving. It also refuses when no StartOfRound instance exists.
    /// </summary>
    private static bool CanEnterNow(PlayerControllerB player)
    {
        if (!Enabled || player.isPlayerDead || !player.isPlayerControlled || player.inSpecialInteractAnimation || player.isClimbingLadder || player.isGrabbingObjectAnimation || player.inAnimationWithEnemy != null)
        {
            return false;
        }
        StartOfRound instance = StartOfRound.Instance;
        if (instance != null)
        {
            return !instance.shipIsLeaving;
        }
        return false;
    }

    /// <summary>
    /// Casts 2.2 m from the camera and takes the nearest hit that is not the player's own body. If
    /// that hit is not a player, something is in the way and null is returned.
    /// </summary>
    private static BeltBagItem HoveredWornBag(PlayerControllerB player, out PlayerControllerB wearer)
    {
        wearer = null;
        if (!CanEnterNow(player) || player.gameplayCamera == null)
        {
            return null;
        }
        // The layer mask is computed once and cached in a static; a negative value means it has
        // not been set yet.
        if (wornBagMask < 0)
        {
            wornBagMask = LayerMask.GetMask(new string[3] { "Player", "Room", "Colliders" });
        }
        Transform eye = player.gameplayCamera.transform;
        RaycastHit[] hits = Physics.RaycastAll(eye.position, eye.forward, 2.2f, wornBagMask, QueryTriggerInteraction.Ignore);
        // RaycastAll does not return hits in distance order, so they are sorted nearest first.
        Array.Sort(hits, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            PlayerControllerB other = hit.collider.GetComponentInParent<PlayerControllerB>();
            if (!(other == player))
            {
                if (other == null)
                {
                    return null;
                }
                // A player who is dead, not controlled, or already inside a pocket cell can't be
                // jumped into.
                if (!other.isPlayerControlled || other.isPlayerDead || CellAt(other.transform.position) >= 0)
                {
                    return null;
                }
                BeltBagItem bag = WornBag(other);
                if (bag == null)
                {
                    return null;
                }
                wearer = other;
                return bag;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds the first usable bag a player carries: the one in hand, then the item-only slot, then
    /// ItemSlots in order. A bag is usable when it is not nested and is spawned.
    /// </summary>
    private static BeltBagItem WornBag(PlayerControllerB who)
    {
        bool Usable(BeltBagItem bag)
        {
            if (bag.insideAnotherBeltBag == null && bag.NetworkObject != null)
            {
                return bag.NetworkObject.IsSpawned;
            }
            return false;
        }
        if (who.currentlyHeldObjectServer is BeltBagItem held && Usable(held))
        {
            return held;
        }
        if (who.ItemOnlySlot is BeltBagItem onlySlot && Usable(onlySlot))
        {
            return onlySlot;
        }
        if (who.ItemSlots != null)
        {
            foreach (GrabbableObject item in who.ItemSlots)
            {
                if (item is BeltBagItem slotBag && Usable(slotBag))
                {
                    return slotBag;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// True only if the bag's holder is another live, controlled player outside every cell, and
    /// this is the bag WornBag picks for them.
    /// </summary>
    private static bool WornByOther(BeltBagItem bag, PlayerControllerB player)
    {
        PlayerControllerB playerHeldBy = bag.playerHeldBy;
        if (playerHeldBy != null && playerHeldBy != player && playerHeldBy.isPlayerControlled && !playerHeldBy.isPlayerDead && CellAt(playerHeldBy.transform.position) < 0)
        {
            return WornBag(playerHeldBy) == bag;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds both bag caches from a scene-wide search and pushes nextBagScan one second ahead.
    /// </summary>
    private static void RescanBags()
    {
        nextBagScan = Time.unscaledTime + 1f;
        triggerToBag.Clear();
        allBags.Clear();
        foreach (BeltBagItem bag in UnityEngine.Object.FindObjectsOfType<BeltBagItem>())
        {
            allBags.Add(bag);
            if (bag.useBagTrigger != null)
            {
                triggerToBag[bag.useBagTrigger] = bag;
            }
        }
    }

    /// <summary>
    /// A cached entry is trusted only if the bag still exists and still owns that trigger.
    /// Otherwise it looks up the trigger's parents, and as a last resort rescans the scene at most
    /// once per second via nextTriggerScan.
    /// </summary>
    private static BeltBagItem BagForTrigger(InteractTrigger trigger)
    {
        if (triggerToBag.TryGetValue(trigger, out var cached) && cached != null && cached.useBagTrigger == trigger)
        {
            return cached;
        }
        BeltBagItem parentBag = trigger.GetComponentInParent<BeltBagItem>();
        if (parentBag != null && parentBag.useBagTrigger == trigger)
        {
            return triggerToBag[trigger] = parentBag;
        }
        if (Time.unscaledTime < nextTriggerScan)
        {
            return null;
        }
        nextTriggerScan = Time.unscaledTime + 1f;
        RescanBags();
        if (!triggerToBag.TryGetValue(trigger, out var found))
        {
            return null;
        }
        return found;
    }

    /// <summary>
    /// RoomForEntering returns a negative cell when there is no room for this bag, and then nothing
    /// happens.
    /// </summary>
    private void Enter(PlayerControllerB player, BeltBagItem bag)
    {
        int cell = RoomForEntering(bag);
        if (cell >= 0)
        {
            GoInto(player, bag, cell);
        }
    }

    /// <summary>
    /// Ignored while a squeeze is already running, so two squeeze coroutines can't overlap.
    /// </summary>
    private void GoInto(PlayerControllerB player, BeltBagItem bag, int cell)
    {
        if (!squeezing)
        {
            squeezeRoutine = StartCoroutine(SqueezeIn(player, bag, cell));
        }
    }

    /// <summary>
    /// Stands up and stops hiding first, then clears visit before moving the player out. The old
    /// visit is kept in a local to pick the exit. With no visit, only the state is reset.
    /// </summary>
    private void Leave(PlayerControllerB player, MoveKind kind = MoveKind.Snap)
    {
        if (Seated)
        {
            StandUp(player, false);
        }
        if (Hiding)
        {
            StopHiding(player);
        }
        Visit visit = this.visit;
        this.visit = null;
        lookingAtExit = false;
        if (visit == null)
        {
            return;
        }
        var (position, insideFactory) = ExitPoint(visit);
        Move(player, position, visit.EntryRotation, insideFactory, kind);
        // Reverb is re-picked only when the exit is on the other side of the factory boundary from
        // where the player entered.
        if (insideFactory != visit.EntryInFactory)
        {
            MatchAmbience(player, position, insideFactory);
        }
    }

    /// <summary>
    /// Resets the same inside-state as Leave but does not move the player, because something else
    /// already did.
    /// </summary>
    private void LeftWithoutZipper(PlayerControllerB player)
    {
        if (Seated)
        {
            StandUp(player, false);
        }
        if (Hiding)
        {
            StopHiding(player);
        }
        visit = null;
        lookingAtExit = false;
        Plugin.Log.LogInfo("Moved out of the belt bag by something else (a teleporter?); no longer inside.");
    }

    /// <summary>
    /// Leaves reverb alone if a non-elevator reverb trigger already covers the exit point.
    /// Otherwise it applies the preset of the nearest entrance on the matching side. Any exception
    /// is logged as a warning instead of being thrown.
    /// </summary>
    private static void MatchAmbience(PlayerControllerB player, Vector3 position, bool insideFactory)
    {
        try
        {
            Collider[] nearby = Physics.OverlapSphere(position + Vector3.up, 0.2f, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < nearby.Length; i++)
            {
                AudioReverbTrigger trigger = nearby[i].GetComponent<AudioReverbTrigger>();
                if (trigger != null && !trigger.elevatorTriggerForProps)
                {
                    return;
                }
            }
            AudioReverbPresets audioReverbPresets = UnityEngine.Object.FindObjectOfType<AudioReverbPresets>();
            if (audioReverbPresets == null || audioReverbPresets.audioPresets == null)
            {
                return;
            }
            EntranceTeleport nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (EntranceTeleport entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (entrance.isEntranceToBuilding == insideFactory && entrance.audioReverbPreset >= 0 && entrance.audioReverbPreset < audioReverbPresets.audioPresets.Length)
                {
                    float distance = (entrance.transform.position - position).sqrMagnitude;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = entrance;
                    }
                }
            }
            if (nearest != null)
            {
                audioReverbPresets.audioPresets[nearest.audioReverbPreset].ChangeAudioReverbForPlayer(player);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Couldn't set the sound and weather for where you came out: " + ex.Message);
        }
    }

    /// <summary>
    /// Chooses where to come out. If the bag is gone or nested, the exit is the entry spot; if
    /// someone holds it, 0.6 m behind them. If it fell below y -300, or moved less than 0.5 m since
    /// entry, the exit is again the entry spot. Otherwise it is 0.2 m above the bag: a bag moved 5
    /// m puts the player beside its new spot.
    /// </summary>
    private static (Vector3 position, bool insideFactory) ExitPoint(Visit v)
    {
        BeltBagItem bag = v.Bag;
        if (bag == null || !bag.NetworkObject || !bag.NetworkObject.IsSpawned || bag.insideAnotherBeltBag != null)
        {
            return (position: v.EntryPosition, insideFactory: v.EntryInFactory);
        }
        PlayerControllerB playerHeldBy = bag.playerHeldBy;
        if (playerHeldBy != null && (bag.isHeld || bag.isPocketed))
        {
            return (position: playerHeldBy.transform.position - playerHeldBy.transform.forward * 0.6f, insideFactory: playerHeldBy.isInsideFactory);
        }
        if (bag.transform.position.y < -300f)
        {
            return (position: v.EntryPosition, insideFactory: v.EntryInFactory);
        }
        if (Vector3.Distance(bag.transform.position, v.BagPositionAtEntry) < 0.5f)
        {
            return (position: v.EntryPosition, insideFactory: v.EntryInFactory);
        }
        return (position: bag.transform.position + Vector3.up * 0.2f, insideFactory: bag.isInFactory);
    }

    /// <summary>
    /// Applies the move locally first, starts the grow effect for Grow moves, then sends the move
    /// to peers.
    /// </summary>
    private void Move(PlayerControllerB player, Vector3 position, float rotation, bool insideFactory, MoveKind kind = MoveKind.Snap)
    {
        ApplyMove(player, position, rotation, insideFactory);
        if (kind == MoveKind.Grow)
        {
            StartResize(player, show: true);
        }
        SendMove(player, position, rotation, insideFactory, kind);
    }

    /// <summary>
    /// Does nothing without a listening network session. The message holds client id (8 bytes),
    /// position (12), rotation (4), inside flag (1) and kind (1), which is 26 bytes and fits in the
    /// 32-byte buffer. The server sends it to each client except itself; a client sends it only to
    /// the server, id 0.
    /// </summary>
    private void SendMove(PlayerControllerB player, Vector3 position, float rotation, bool insideFactory, MoveKind kind)
    {
        NetworkManager singleton = NetworkManager.Singleton;
        if (singleton == null || !singleton.IsListening || singleton.CustomMessagingManager == null)
        {
            return;
        }
        using FastBufferWriter fastBufferWriter = new FastBufferWriter(32, Allocator.Temp);
        fastBufferWriter.WriteValueSafe(in player.actualClientId);
        fastBufferWriter.WriteValueSafe(in position);
        fastBufferWriter.WriteValueSafe(in rotation);
        fastBufferWriter.WriteValueSafe(in insideFactory);
        byte value = (byte)kind;
        fastBufferWriter.WriteValueSafe(in value);
        if (singleton.IsServer)
        {
            foreach (ulong connectedClientsId in singleton.ConnectedClientsIds)
            {
                if (connectedClientsId != singleton.LocalClientId)
                {
                    singleton.CustomMessagingManager.SendNamedMessage(Message, connectedClientsId, fastBufferWriter);
                }
            }
        }
        else
        {
            singleton.CustomMessagingManager.SendNamedMessage(Message, 0uL, fastBufferWriter);
        }
    }

    /// <summary>
    /// Plays a zip at both ends when crossing between the outside and a cell. A move from cell to
    /// cell plays none. If the bag is missing, the outside zip plays where the player stood.
    /// </summary>
    private void ApplyMove(PlayerControllerB player, Vector3 position, float rotation, bool insideFactory)
    {
        Vector3 from = player.transform.position;
        int fromCell = CellAt(from);
        int toCell = CellAt(position);
        if (fromCell < 0 && toCell >= 0)
        {
            BeltBagItem bag = BagForCell(toCell);
            Zip((bag != null) ? bag.transform.position : from, bag);
            Zip(ZipperPoint(toCell), bag);
        }
        else if (fromCell >= 0 && toCell < 0)
        {
            BeltBagItem bag = BagForCell(fromCell);
            Zip(ZipperPoint(fromCell), bag);
            Zip(position + Vector3.up, bag);
        }
        player.isInsideFactory = insideFactory;
        player.TeleportPlayer(position, withRotation: true, rotation);
        // Carried items are re-tagged only when the move ends outside a cell.
        if (toCell < 0)
        {
            TagCarried(player, insideFactory);
        }
        // Only the owning player's ship flags are updated. A destination inside a cell passes
        // null, which clears both flags.
        if (player.IsOwner)
        {
            Vector3? outAt;
            if (toCell >= 0)
            {
                outAt = null;
            }
            else
            {
                outAt = position;
            }
            SetShipFlags(player, outAt);
        }
    }

    private static void TagCarried(PlayerControllerB player, bool insideFactory)
    {
        if (player.ItemSlots != null)
        {
            foreach (GrabbableObject item in player.ItemSlots)
            {
                if (item != null)
                {
                    item.isInFactory = insideFactory;
                }
            }
        }
        if (player.ItemOnlySlot != null)
        {
            player.ItemOnlySlot.isInFactory = insideFactory;
        }
    }

    /// <summary>
    /// Tests a point 0.25 m above the exit against the ship bounds. The inner-room flag can only be
    /// true when the ship flag is.
    /// </summary>
    private static void SetShipFlags(PlayerControllerB player, Vector3? outAt)
    {
        StartOfRound instance = StartOfRound.Instance;
        bool inShip = false;
        bool inRoom = false;
        if (outAt.HasValue)
        {
            Vector3 at = outAt.GetValueOrDefault();
            if (instance != null)
            {
                Vector3 point = at + Vector3.up * 0.25f;
                inShip = instance.shipBounds != null && instance.shipBounds.bounds.Contains(point);
                inRoom = inShip && instance.shipInnerRoomBounds != null && instance.shipInnerRoomBounds.bounds.Contains(point);
            }
        }
        player.isInElevator = inShip;
        player.isInHangarShipRoom = inRoom;
        player.SetAllItemsInElevator(inRoom, inShip);
    }
}
