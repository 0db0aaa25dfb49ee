using System;
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// The beer: a scrap item worth nothing that sits in a hand or a pocket and is drunk
/// with LMB. Its model comes from <see cref="PocketDimension.MakeBeerModel"/>, and the
/// drinking itself is played out by <see cref="PocketDimension"/>.
/// </summary>
internal sealed class BeerItem : GrabbableObject
{
    /// <summary>
    /// Fixed so every client resolves the same prefab. It must not clash with any other network
    /// prefab's hash.
    /// </summary>
    const uint PrefabHash = 0xB0A5BEE7;
    /// <summary>
    /// Fixed ID for the beer's Item, the same on every client.
    /// </summary>
    const int BeerItemId = 11576766;

    /// <summary>How much larger the can is drawn than its bare model.</summary>
    internal const float ModelScale = 2f;

    /// <summary>
    /// Shown both as the item name and as the scan node header.
    /// </summary>
    internal const string BeerName = "Rocket beer";

    internal static GameObject Prefab;
    internal static Item Properties;

    /// <summary>The model and scan node are made once; the base <c>Start</c> runs every time.</summary>
    bool built;

    /// <summary>How much further to the local drinker's right the held can is drawn.</summary>
    const float HeldShiftRight = 0.055f;

    /// <summary>True while the can is being drunk.</summary>
    bool drinking;

    /// <summary>Roughly when the can is at the lips after the drink starts.</summary>
    const float CrackToGulp = 1.1f;

    const string DrinkAnimation = "useTZPItem";

    /// <summary>
    /// The shared network prefab. The components are attached by hand because the prefab
    /// is created at runtime, not loaded from a bundle.
    /// </summary>
    internal static void Register()
    {
        var networkManager = NetworkManager.Singleton;
        // Registers only once, and only after a NetworkManager exists.
        if (Prefab != null || networkManager == null)
        {
            return;
        }

        // Inactive and unparented, so the prefab itself never runs.
        var parked = new GameObject("BagOfHoldingBeerPrefab") { hideFlags = HideFlags.HideAndDontSave };
        parked.SetActive(false);
        // Survives scene loads, since the prefab must stay registered for the whole session.
        UnityEngine.Object.DontDestroyOnLoad(parked);

        var go = new GameObject("BagOfHoldingBeer");
        go.transform.SetParent(parked.transform, false);

        int propsLayer = LayerMask.NameToLayer("Props");
        // Falls back to a fixed layer index if no layer is named Props.
        go.layer = propsLayer >= 0 ? propsLayer : 6;
        go.tag = "PhysicsProp";

        // GlobalObjectIdHash is a constant that means this mod's item prefab on every
        // client, so the registration doesn't depend on load order.
        var netObject = go.AddComponent<NetworkObject>();
        // Set through reflection because the field can't be assigned directly. It is set before
        // AddNetworkPrefab, which registers the prefab under this hash.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(netObject, PrefabHash);

        // Sized to the scaled-up can.
        go.AddComponent<BoxCollider>().size = new Vector3(0.09f, 0.14f, 0.09f) * ModelScale;

        var audio = go.AddComponent<AudioSource>();

        var beer = go.AddComponent<BeerItem>();
        // Set on the prefab so every spawned copy can be picked up.
        beer.grabbable = true;

        try
        {
            networkManager.AddNetworkPrefab(go);
            Prefab = go;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't register the beer item: {e.Message}");
            // On failure Prefab stays null, so the next Register call starts over.
            UnityEngine.Object.Destroy(parked);
        }
    }

    /// <summary>
    /// Clones the base game's TZP-Inhalant item as a template for the beer's item settings.
    /// Done once the item list exists; until then nothing happens.
    /// </summary>
    internal static void MakeProperties()
    {
        // Runs once, and only after Register succeeded, since the settings point at Prefab.
        if (Properties != null || Prefab == null)
        {
            return;
        }

        var items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList
            : null;

        // The template is found by its component, not by name or ID.
        Item template = items?.FirstOrDefault(i =>
            i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<TetraChemicalItem>() != null);
        if (template == null)
        {
            return;
        }

        Sprite icon = MakeIcon();
        icon ??= items?.FirstOrDefault(i => i != null && i.isScrap && i.itemIcon != null)?.itemIcon;

        // Instantiate copies the template, so the game's own TZP-Inhalant item is left untouched.
        var item = UnityEngine.Object.Instantiate(template);
        item.name = "BagOfHoldingBeer";
        item.itemName = BeerName;
        item.itemId = BeerItemId;
        item.spawnPrefab = Prefab;
        item.isScrap = true;
        item.creditsWorth = 0;
        item.minValue = item.maxValue = 0;
        // Adds 0.02 to carry weight beyond the weightless 1.
        item.weight = 1.02f;
        item.requiresBattery = false;
        item.isConductiveMetal = false;
        item.twoHanded = false;
        item.holdButtonUse = false;
        // Synced so other clients' copies get ItemActivate too, which drives their crack, gulp and
        // toss schedule in Drink.
        item.syncUseFunction = true;
        // No use animation comes from the template; the drinking pose is driven through
        // DrinkAnimation in Drink.
        item.useAnim = "";
        item.itemSpawnsOnGround = false;
        item.canBeGrabbedBeforeGameStart = true;
        item.restingRotation = Vector3.zero;
        item.verticalOffset = 0.128f;
        item.toolTips = new[] { "Drink : [LMB]" };
        if (icon != null)
        {
            item.itemIcon = icon;
        }
        item.spawnPositionTypes = new System.Collections.Generic.List<ItemGroup>();

        Properties = item;
        // Also set on the prefab, so copies spawned from it already carry the settings.
        Prefab.GetComponent<BeerItem>().itemProperties = item;
        // Gives the beer's sounds the TZP-Inhalant's mixer and distance settings.
        CopyAudio(template.spawnPrefab.GetComponent<AudioSource>(), Prefab.GetComponent<AudioSource>());
    }

    /// <summary>
    /// The beer's own icon, from the embedded image. Without it the caller falls back to
    /// another scrap item's icon.
    /// </summary>
    static Sprite MakeIcon()
    {
        Texture2D texture = PocketDimension.LoadEmbeddedImage("BagOfHolding.beericon.png");
        if (texture == null)
        {
            return null;
        }

        texture.name = "BagOfHoldingBeerIcon";
        // HideAndDontSave keeps the texture and sprite from being unloaded along with a scene.
        texture.hideFlags = HideFlags.HideAndDontSave;
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "BagOfHoldingBeerIcon";
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>
    /// Makes the target source 3D and silent on awake, then copies the template's mixer
    /// group and distance settings onto it.
    /// </summary>
    internal static void CopyAudio(AudioSource from, AudioSource to)
    {
        if (to == null)
        {
            return;
        }

        to.playOnAwake = false;
        to.spatialBlend = 1f;
        if (from == null)
        {
            return;
        }

        to.outputAudioMixerGroup = from.outputAudioMixerGroup;
        to.rolloffMode = from.rolloffMode;
        if (from.rolloffMode == AudioRolloffMode.Custom)
        {
            to.SetCustomCurve(AudioSourceCurveType.CustomRolloff, from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
        to.minDistance = from.minDistance;
        to.maxDistance = from.maxDistance;
        to.dopplerLevel = from.dopplerLevel;
        to.spread = from.spread;
        to.volume = from.volume;
        to.priority = from.priority;
    }

    public override void Start()
    {
        // A copy can start before the round patch has built the settings, so it is tried here as
        // well.
        if (Properties == null)
        {
            MakeProperties();
        }

        if (itemProperties == null && Properties != null)
        {
            itemProperties = Properties;
        }

        if (itemProperties == null)
        {
            // Without the TZP-Inhalant template there is nothing to base the item on.
            Plugin.Log.LogWarning("The beer has no item settings (no TZP-Inhalant found); removing it.");
            // Only the server despawns; clients just return without building anything.
            if (IsServer)
            {
                NetworkObject.Despawn(true);
            }
            return;
        }

        BuildLooks();
        base.Start();
        // Worth nothing, matching the scan node's "Value: $0".
        SetScrapValue(0);
    }

    /// <summary>The can's model and its scan node, hanging off the item as children.</summary>
    void BuildLooks()
    {
        // If PocketDimension isn't there yet, built stays false and a later call can still build.
        if (built || PocketDimension.Instance == null)
        {
            return;
        }
        built = true;

        GameObject body = PocketDimension.Instance.MakeBeerModel(gameObject, gameObject.layer);
        // The same scale the collider was sized for in Register.
        body.transform.localScale = Vector3.one * ModelScale;
        mainObjectRenderer = body.GetComponentInChildren<MeshRenderer>();

        int scanLayer = LayerMask.NameToLayer("ScanNode");
        // Falls back to a fixed layer index if no layer is named ScanNode.
        var node = new GameObject("ScanNode") { layer = scanLayer >= 0 ? scanLayer : 22 };
        node.transform.SetParent(transform, false);
        var collider = node.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = Vector3.one * 0.1f;
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = BeerName;
        scan.subText = "Value: $0";
        scan.nodeType = 2;
        scan.minRange = 1;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        // Only adjusted while held in hand; pocketed or loose cans keep the base pose.
        if (parentObject == null || playerHeldBy == null || isPocketed || !isHeld)
        {
            return;
        }

        // Stand the can upright, tilted slightly back, relative to the local drinker's
        // camera or to the holder's body, and shift it a little right in the local view.
        bool local = playerHeldBy == WheelController.LocalPlayer && playerHeldBy.gameplayCamera != null;
        Transform reference = local ? playerHeldBy.gameplayCamera.transform : playerHeldBy.transform;
        Vector3 target = Quaternion.AngleAxis(-12f, reference.right) * reference.up;
        // FromToRotation turns just enough to align the can's up axis, keeping its spin around
        // that axis.
        transform.rotation = Quaternion.FromToRotation(transform.up, target) * transform.rotation;

        if (local) transform.position += reference.right * HeldShiftRight;
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Acts on press only, and the drinking flag stops a second drink from starting over the
        // first.
        if (!buttonDown || drinking || playerHeldBy == null || PocketDimension.Instance == null)
        {
            return;
        }

        StartCoroutine(Drink(playerHeldBy));
    }

    /// <summary>
    /// The drinker raises the can, drinks it in view, gets the buff and loses the item.
    /// Everyone else hears it cracked, gulped and sees the empty tossed, as long as the
    /// drinker still holds it.
    /// </summary>
    IEnumerator Drink(PlayerControllerB drinker)
    {
        drinking = true;
        // Fixed at the start, so the finally block undoes the pose on the same client that set it.
        bool mine = drinker == WheelController.LocalPlayer;
        try
        {
            if (mine)
            {
                PocketDimension pocket = PocketDimension.Instance;
                drinker.playerBodyAnimator.SetBool(DrinkAnimation, true);

                bool finished = false;
                // DrinkInView reports completion through the callback, since a coroutine can't
                // return a value.
                yield return pocket.StartCoroutine(pocket.DrinkInView(
                    drinker, this, () => StillHeldBy(drinker), f => finished = f));

                drinker.playerBodyAnimator.SetBool(DrinkAnimation, false);

                // Cut short: no buff is given, and the can stays.
                if (!finished)
                {
                    yield break;
                }

                BeerBuff.Begin(drinker);

                int slot = Array.IndexOf(drinker.ItemSlots, this);
                // -1 means the can is no longer in any slot, so nothing is destroyed.
                if (slot >= 0)
                {
                    drinker.DestroyItemInSlotAndSync(slot);
                }
                yield break;
            }

            // Everyone else: crack, gulp and toss the empty on a matching schedule.
            yield return new WaitForSeconds(0.4f);
            // Each wait is followed by a check, so a dropped or pocketed can stops the sequence.
            if (!StillHeldBy(drinker) || PocketDimension.Instance == null)
            {
                yield break;
            }
            PocketDimension.Instance.CrackBeer(this);
            // 0.7 s more, so the gulp lands at CrackToGulp, 1.1 s after the start.
            yield return new WaitForSeconds(CrackToGulp - 0.4f);
            if (!StillHeldBy(drinker) || PocketDimension.Instance == null)
            {
                yield break;
            }
            float gulpLength = PocketDimension.Instance.GulpBeer(this);
            yield return new WaitForSeconds(gulpLength);
            if (!StillHeldBy(drinker) || PocketDimension.Instance == null)
            {
                yield break;
            }
            PocketDimension.Instance.TossEmpty(this, drinker);
        }
        finally
        {
            drinking = false;
            // Whatever cut it off, the arm pose must not outlive the drink.
            if (mine && drinker != null)
            {
                drinker.playerBodyAnimator.SetBool(DrinkAnimation, false);
            }
        }
    }

    /// <summary>True while the player still holds this exact item in hand; anything else cuts the drinking short.</summary>
    bool StillHeldBy(PlayerControllerB drinker)
    {
        return drinker != null && !drinker.isPlayerDead && playerHeldBy == drinker && isHeld && !isPocketed;
    }
}

/// <summary>
/// Registers the prefab once the network manager exists, and makes the item settings
/// once the round's item list exists.
/// </summary>
internal static class BeerItemPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "Start")]
    static void RegisterPrefab() => BeerItem.Register();

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    static void MakeProperties() => BeerItem.MakeProperties();
}
