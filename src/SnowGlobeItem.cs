/*
 * Adds a snow globe scrap item built entirely at run time. Register, run after GameNetworkManager
 * starts, makes a prefab under a hidden, inactive holder and registers it with the network
 * manager. AddToItems, run when StartOfRound wakes, clones one existing scrap item's settings,
 * points them at that prefab and adds them to the game's item list; it does nothing until Register
 * has produced the prefab. Each spawned globe takes those settings in Start, gets its model and
 * scan node from the pocket dimension, and marks the save as having found its globe while it is
 * held. SnowGlobeSave caches that flag and the stand's state per save file name and writes them
 * with ES3 when the host saves.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// A snow globe scrap item, registered as a network prefab at run time, with
    /// its settings copied from an existing scrap item and its look built by the
    /// pocket dimension. It has a scan node showing its value.
    /// </summary>
    internal sealed class SnowGlobeItem : GrabbableObject
    {
        internal const string GlobeName = "Snow globe";
        internal const int MinValue = 150, MaxValue = 200;
        internal const float Height = 0.27f;
        const uint PrefabHash = 2963626507;
        const int GlobeItemId = 11576769;
        internal static GameObject Prefab;
        internal static Item Properties;
        bool built;

        internal static void Register()
        {
            var nm = NetworkManager.Singleton;
            // Once a prefab exists, later GameNetworkManager starts don't make a second one;
            // without a network manager there is nothing to register with.
            if (Prefab != null || nm == null) return;
            var holder = new GameObject("BagOfHoldingSnowGlobePrefab") { hideFlags = HideFlags.HideAndDontSave };
            // The holder is inactive, so the globe under it stays inactive and its Start never
            // runs; HideAndDontSave and DontDestroyOnLoad keep it across scene loads.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            var globe = new GameObject("BagOfHoldingSnowGlobe");
            globe.transform.SetParent(holder.transform, false);
            var propsLayer = LayerMask.NameToLayer("Props");
            globe.layer = propsLayer >= 0 ? propsLayer : 6;
            globe.tag = "PhysicsProp";
            var networkObject = globe.AddComponent<NetworkObject>();
            // The private hash is set by reflection so this prefab has the same fixed id on every
            // client that runs the mod, letting spawned copies be matched up across the network.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(networkObject, PrefabHash);
            var col = globe.AddComponent<BoxCollider>();
            // The collider's bottom sits at the object's origin: with Height 0.27 the centre is at
            // 0.135, so the box spans y 0 to 0.27.
            col.center = new Vector3(0f, Height / 2f, 0f);
            col.size = new Vector3(0.22f, Height, 0.22f);
            globe.AddComponent<AudioSource>();
            var globeItem = globe.AddComponent<SnowGlobeItem>();
            globeItem.grabbable = true;
            // If AddNetworkPrefab throws, Prefab stays null and the holder is destroyed, so
            // AddToItems adds nothing and the next GameNetworkManager start tries again.
            try
            {
                nm.AddNetworkPrefab(globe);
                Prefab = globe;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't register the snow globe item: {ex.Message}");
                Object.Destroy(holder);
            }
        }

        // Makes the item's settings from an existing scrap item and keeps them in the game's item list.
        internal static void AddToItems(StartOfRound round)
        {
            var all = round != null && round.allItemsList != null ? round.allItemsList.itemsList : null;
            if (all == null || Prefab == null) return;
            // The settings are made once per run; later calls only put the same object back into a
            // freshly loaded list.
            if (Properties == null)
            {
                // The coffee mug comes first, then the first one-handed scrap item that has a
                // prefab. If neither is found, Properties stays null and the next Awake tries
                // again.
                var template = all.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.itemName == "Coffee mug")
                    ?? all.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.isScrap && !i.twoHanded);
                if (template == null) return;
                var anyIcon = all.FirstOrDefault(i => i != null && i.isScrap && i.itemIcon != null)?.itemIcon;
                // Instantiate gives a separate copy of the settings, so the edits below leave the
                // template item unchanged.
                var item = Object.Instantiate(template);
                item.name = "BagOfHoldingSnowGlobe";
                item.itemName = GlobeName;
                item.itemId = GlobeItemId;
                item.spawnPrefab = Prefab;
                item.isScrap = true;
                item.minValue = MinValue;
                item.maxValue = MaxValue;
                item.creditsWorth = 0;
                item.weight = 1.06f;
                item.requiresBattery = false;
                item.isConductiveMetal = false;
                item.twoHanded = false;
                item.twoHandedAnimation = false;
                item.saveItemVariable = false;
                item.meshVariants = System.Array.Empty<Mesh>();
                item.materialVariants = System.Array.Empty<Material>();
                item.restingRotation = Vector3.zero;
                item.verticalOffset = 0.005f;
                item.toolTips = System.Array.Empty<string>();
                if (anyIcon != null) item.itemIcon = anyIcon;
                item.spawnPositionTypes = new List<ItemGroup>();
                Properties = item;
                // The settings go onto the prefab's component, so instances spawned from the
                // prefab carry them.
                Prefab.GetComponent<SnowGlobeItem>().itemProperties = item;
                // The prefab's AudioSource gets its sound settings from the template's prefab,
                // through BeerItem.CopyAudio.
                BeerItem.CopyAudio(template.spawnPrefab.GetComponent<AudioSource>(),
                    Prefab.GetComponent<SnowGlobeItem>().GetComponent<AudioSource>());
            }
            // The Contains check keeps the settings from being added twice when Awake runs again
            // with the same list.
            if (!all.Contains(Properties)) all.Add(Properties);
        }

        public override void Start()
        {
            // An instance whose itemProperties is unset falls back to the shared settings made by
            // AddToItems.
            if (itemProperties == null && Properties != null) itemProperties = Properties;
            if (itemProperties == null)
            {
                // Can't tell the game what price this is or how to show it: leave it
                // out of the way rather than handing out a half-made one.
                Plugin.Log.LogWarning("The snow globe has no item settings; removing it.");
                // Only the server despawns it; a client just returns without building the model or
                // starting the base item.
                if (IsServer) NetworkObject.Despawn(true);
                return;
            }
            // BuildLooks runs before base.Start, so mainObjectRenderer and the scan node already
            // exist when the base item starts.
            BuildLooks();
            base.Start();
        }

        void BuildLooks()
        {
            // The built flag stops a second model being made. If the pocket dimension doesn't
            // exist, nothing is built, and because only Start calls this it isn't tried again.
            if (built || PocketDimension.Instance == null) return;
            built = true;
            var model = PocketDimension.Instance.MakeSnowGlobeModel(gameObject, gameObject.layer);
            mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();
            var scanLayer = LayerMask.NameToLayer("ScanNode");
            // If no layer is named ScanNode, the fixed index is used instead.
            var scan = new GameObject("ScanNode") { layer = scanLayer >= 0 ? scanLayer : 22 };
            scan.transform.SetParent(transform, false);
            scan.transform.localPosition = new Vector3(0f, Height / 2f, 0f);
            var trigger = scan.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = Vector3.one * 0.1f;
            var props = scan.AddComponent<ScanNodeProperties>();
            props.headerText = GlobeName;
            // The text takes scrapValue at the moment it is built: a value of 175 reads "Value:
            // $175", and later changes to scrapValue don't update it.
            props.subText = $"Value: ${scrapValue}";
            props.nodeType = 2;
            props.minRange = 1;
            props.maxRange = 13;
            props.requiresLineOfSight = true;
            props.creatureScanID = -1;
        }

        // Once it's been held, this save has had its snow globe.
        public override void Update()
        {
            base.Update();
            // The server calls this on every frame the globe is held, but Found returns straight
            // away once the current save is marked.
            if (isHeld && IsServer) SnowGlobeSave.Found();
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            var holder = playerHeldBy;
            // The tilt is only applied while someone holds it in hand, not while it is pocketed or
            // lying loose.
            if (parentObject == null || holder == null || isPocketed || !isHeld) return;
            // Held, it's kept upright to the holder's view, tipped back a little.
            var cam = holder == WheelController.LocalPlayer && holder.gameplayCamera != null
                ? holder.gameplayCamera.transform : holder.transform;
            // The target up is the camera's up turned 10 degrees back about the camera's right
            // axis.
            var up = Quaternion.AngleAxis(-10f, cam.right) * cam.up;
            // FromToRotation turns the globe's current up onto that target with the smallest
            // rotation, so it comes upright without spinning it about its own axis.
            transform.rotation = Quaternion.FromToRotation(transform.up, up) * transform.rotation;
        }
    }

    /// <summary>
    /// Whether this save's snow globe has already been found, and the stand's
    /// state - whether a globe is on it and with what value - kept against the
    /// open save file by name.
    /// </summary>
    internal static class SnowGlobeSave
    {
        const string Key = "BagOfHolding_SnowGlobeFound";
        /// <summary>
        /// foundIn is the save name whose globe was found this session; it stays in memory until
        /// Save writes the flag.
        /// </summary>
        static string foundIn;

        // The stand's own state: whether a globe is on it, and the value it was given.
        const string StandKey = "BagOfHolding_SnowGlobeOnStand";
        const string StandValueKey = "BagOfHolding_SnowGlobeStandValue";
        /// <summary>
        /// standFor is the save whose stand values onStand and standValue currently hold.
        /// </summary>
        static string standFor;
        static bool onStand;
        static int standValue;
        /// <summary>
        /// Each Reset adds one to this count.
        /// </summary>
        internal static int Resets;

        static string SaveFile => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        internal static string File => SaveFile;

        static void LoadStand()
        {
            var save = SaveFile;
            // Values are only read again when the save name changes. standFor is set before the
            // read, so a failed read isn't retried for the same save.
            if (standFor == save) return;
            standFor = save;
            onStand = false;
            standValue = 0;
            if (string.IsNullOrEmpty(save)) return;
            try
            {
                // Any read error leaves the globe off the stand.
                onStand = ES3.KeyExists(StandKey, save) && ES3.Load<bool>(StandKey, save, false);
                standValue = ES3.KeyExists(StandValueKey, save) ? ES3.Load<int>(StandValueKey, save, 0) : 0;
            }
            catch { onStand = false; }
        }

        public static bool OnStand(out int value)
        {
            LoadStand();
            value = standValue;
            return onStand;
        }

        public static void SetOnStand(bool on, int value)
        {
            // The stand is loaded first, so this set isn't overwritten by a load on the next read
            // for the same save. The values stay in memory until Save.
            LoadStand();
            onStand = on;
            standValue = value;
        }

        public static bool AlreadyFound()
        {
            var save = SaveFile;
            if (string.IsNullOrEmpty(save)) return false;
            // A find from this session counts before it has been written to the file.
            if (foundIn == save) return true;
            try { return ES3.KeyExists(Key, save) && ES3.Load<bool>(Key, save, false); }
            catch { return false; }
        }

        public static void Found()
        {
            var save = SaveFile;
            // This only marks the save in memory; Save writes it.
            if (string.IsNullOrEmpty(save) || foundIn == save) return;
            foundIn = save;
            Plugin.Log.LogInfo("The snow globe's been found: there won't be another, this save.");
        }

        public static void Save()
        {
            var save = SaveFile;
            if (string.IsNullOrEmpty(save)) return;
            // LoadStand makes sure the values written belong to this save, not one loaded earlier.
            LoadStand();
            try
            {
                ES3.Save(StandKey, onStand, save);
                ES3.Save(StandValueKey, standValue, save);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't save the snow globe's stand: {ex.Message}");
            }
            // The found flag is only written for the save it was found in this session.
            if (foundIn != save) return;
            try { ES3.Save(Key, true, save); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't save that the snow globe's been found: {ex.Message}");
            }
        }

        /// <summary>
        /// Carries the globe into the reset save when it is on the stand with a value of 0 or more,
        /// or when the StartWithSnowGlobe setting is on. For example, on the stand with 180, the
        /// save stays marked found and its key is kept. Otherwise the stand is emptied in memory,
        /// the in-memory find is cleared and the stored found key is deleted.
        /// </summary>
        public static void Reset()
        {
            var save = SaveFile;
            Resets++;
            if (OnStand(out var v))
            {
                if (v >= 0 || Plugin.StartWithSnowGlobe.Value)
                {
                    // Carried across: the globe on the stand counts as this save's one.
                    foundIn = save;
                    return;
                }
                // Nothing to start again with: the stand is emptied.
                SetOnStand(false, 0);
            }
            if (foundIn == save) foundIn = null;
            if (string.IsNullOrEmpty(save)) return;
            try { ES3.DeleteKey(Key, save); }
            catch { }
        }
    }

    /// <summary>
    /// Registers the item and keeps it in the item list, and saves and clears
    /// the record of having found it.
    /// </summary>
    internal static class SnowGlobePatches
    {
        /// <summary>
        /// The prefab has to be registered with the network manager before anything can spawn it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "Start")]
        static void RegisterPrefab() => SnowGlobeItem.Register();

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Awake")]
        static void AddToItems(StartOfRound __instance) => SnowGlobeItem.AddToItems(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
        static void Saved()
        {
            // Only the hosting game writes the globe's state to the save file.
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame) SnowGlobeSave.Save();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        static void Reset() => SnowGlobeSave.Reset();
    }
}
