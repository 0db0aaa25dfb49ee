/*
 * Holds a per-save generator power flag, read lazily through ES3 and written only when the host
 * saves. The rest of the file builds a network item at runtime: Register creates and registers its
 * prefab, and AddToItems clones an existing item's settings onto it. At Start each instance adds
 * its model, light and scan node. TakeBack pulls an item out of every bag and player slot. Harmony
 * postfixes run Register on GameNetworkManager.Start, AddToItems on StartOfRound.Awake and Save on
 * SaveGameValues; AddToItems does nothing until Register has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BagOfHolding
{
    // ---------------------------------------------------------------
    //  Persistence.
    // ---------------------------------------------------------------
    internal static class GeneratorSave
    {
        /// <summary>
        /// ES3 key under which the flag is stored inside the current save file.
        /// </summary>
        private const string Key = "BagOfHolding_GeneratorPowered";
        /// <summary>
        /// Save file the cached flag belongs to; Load rereads only when the current file differs,
        /// so switching saves resets the cache.
        /// </summary>
        private static string loadedFor;
        private static bool powered;

        /// <summary>
        /// Current save file name, or null while no GameNetworkManager exists.
        /// </summary>
        internal static string File
        {
            get
            {
                return GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.currentSaveFileName
                    : null;
            }
        }

        /// <summary>
        /// A missing key, a null or empty file name, or any read exception all leave powered false.
        /// </summary>
        private static void Load()
        {
            string file = File;
            // Same file as last time: keep the in-memory value, which may hold an unsaved Set.
            if (loadedFor == file) return;

            loadedFor = file;
            powered = false;
            if (string.IsNullOrEmpty(file)) return;

            try
            {
                // KeyExists is checked first, so a save without the key reads as unpowered.
                powered = ES3.KeyExists(Key, file) && ES3.Load<bool>(Key, file, false);
            }
            catch
            {
                powered = false;
            }
        }

        public static bool Powered()
        {
            Load();
            return powered;
        }

        /// <summary>
        /// Changes only the in-memory flag, which reaches disk through Save. Load runs first so
        /// loadedFor matches the current file; otherwise the next Powered call would reload and
        /// discard this value.
        /// </summary>
        public static void Set(bool on)
        {
            Load();
            powered = on;
        }

        public static void Save()
        {
            string file = File;
            if (string.IsNullOrEmpty(file)) return;

            // Load ensures that after a save-file change the value written belongs to this file,
            // not to the previous one.
            Load();
            try
            {
                ES3.Save(Key, powered, file);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't save the generator's power: " + e.Message);
            }
        }
    }

    // ---------------------------------------------------------------
    //  The apparatus, as an item.
    // ---------------------------------------------------------------
    internal sealed class MiniApparatusItem : GrabbableObject
    {
        /// <summary>
        /// Fixed hash written into the NetworkObject, so the prefab has the same identity on every
        /// peer.
        /// </summary>
        private const uint PrefabHash = 0xB0A5A9A9;

        private const int ApparatusItemId = 11576745;

        internal const string ItemName = "Mini apparatus";

        internal static GameObject Prefab;
        internal static Item Properties;

        /// <summary>
        /// Guards BuildLooks so the model, light and scan node are added only once per instance.
        /// </summary>
        private bool built;

        internal bool Removing;

        internal int Strikes;

        /// <summary>
        /// Builds the prefab once; a repeat call, or a call before NetworkManager.Singleton exists,
        /// does nothing. If Netcode rejects the prefab, Prefab stays null and the container is
        /// destroyed, which also makes AddToItems return early.
        /// </summary>
        internal static void Register()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (Prefab != null || manager == null) return;

            // The prefab is never seen; it is disabled straight away, and parented to a hidden
            // container so that it does not turn up in anybody's hierarchy.
            GameObject container = new GameObject("BagOfHoldingMiniApparatusPrefab");
            container.hideFlags = HideFlags.HideAndDontSave;
            container.SetActive(false);
            // Keeps the prefab alive across scene loads so it can still be spawned later.
            UnityEngine.Object.DontDestroyOnLoad(container);

            // Items sit on the "Props" layer; 6 is the fallback where that name is missing.
            GameObject root = new GameObject("BagOfHoldingMiniApparatus");
            root.transform.SetParent(container.transform, false);

            int layer = LayerMask.NameToLayer("Props");
            root.layer = layer >= 0 ? layer : 6;
            root.tag = "PhysicsProp";

            NetworkObject networkObject = root.AddComponent<NetworkObject>();
            // Set through reflection rather than generated, so the hash is the same constant
            // everywhere.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(networkObject, PrefabHash);

            BoxCollider box = root.AddComponent<BoxCollider>();
            // The center sits at half the height so the box rests on the origin: 0.244 tall puts
            // the center at 0.122.
            const float Height = 0.24399999f;
            box.center = new Vector3(0f, Height / 2f, 0f);
            box.size = new Vector3(0.11f, Height, 0.11f);

            root.AddComponent<AudioSource>();

            // itemProperties stay unset here; AddToItems fills them in once a template item is
            // known.
            root.AddComponent<MiniApparatusItem>().grabbable = true;

            try
            {
                manager.AddNetworkPrefab(root);
                Prefab = root;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't register the mini apparatus: " + e.Message);
                UnityEngine.Object.Destroy(container);
            }
        }

        /// <summary>
        /// Clones a template the first time, then appends Properties to the round's item list
        /// unless already present, so repeated Awake calls add no duplicates. Returns unchanged
        /// when there is no list, no prefab or no template; a later call retries.
        /// </summary>
        internal static void AddToItems(StartOfRound round)
        {
            List<Item> items = round != null && round.allItemsList != null
                ? round.allItemsList.itemsList
                : null;
            if (items == null || Prefab == null) return;

            if (Properties == null)
            {
                // The coffee mug, or else any one-handed scrap, is the template.
                Item template = (items.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.itemName == "Coffee mug") ??
                                 items.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.isScrap && !i.twoHanded));
                if (template == null) return;

                // Instantiate copies the template asset, so the edits below leave the template
                // item itself untouched.
                Properties = UnityEngine.Object.Instantiate(template);
                Properties.name = "BagOfHoldingMiniApparatus";
                Properties.itemName = ItemName;
                Properties.itemId = ApparatusItemId;
                Properties.spawnPrefab = Prefab;
                Properties.isScrap = false;
                Properties.minValue = 0;
                Properties.maxValue = 0;
                Properties.creditsWorth = 0;
                Properties.weight = 1.08f;
                Properties.requiresBattery = false;
                Properties.isConductiveMetal = true;
                Properties.twoHanded = false;
                Properties.twoHandedAnimation = false;
                Properties.disallowUtilitySlot = true;
                Properties.saveItemVariable = false;
                Properties.meshVariants = new Mesh[0];
                Properties.materialVariants = new Material[0];
                Properties.restingRotation = Vector3.zero;
                Properties.verticalOffset = 0.005f;
                Properties.toolTips = new string[0];
                Properties.spawnPositionTypes = new List<ItemGroup>();

                Prefab.GetComponent<MiniApparatusItem>().itemProperties = Properties;
                BeerItem.CopyAudio(template.spawnPrefab.GetComponent<AudioSource>(), Prefab.GetComponent<AudioSource>());
            }

            if (!items.Contains(Properties)) items.Add(Properties);
        }

        /// <summary>
        /// Falls back to the shared Properties when an instance arrives without settings; with
        /// neither, the server despawns it and base.Start is never reached.
        /// </summary>
        public override void Start()
        {
            if (itemProperties == null && Properties != null) itemProperties = Properties;

            if (itemProperties == null)
            {
                Plugin.Log.LogWarning("The mini apparatus has no item settings; removing it.");
                if (IsServer) NetworkObject.Despawn();
                return;
            }

            // BuildLooks runs first so mainObjectRenderer is already set when base.Start runs.
            BuildLooks();
            base.Start();
        }

        // ---------------------------------------------------------------
        //  Its look.
        // ---------------------------------------------------------------

        private void BuildLooks()
        {
            // Without a PocketDimension instance no model can be made, and built stays false.
            if (built || PocketDimension.Instance == null) return;

            built = true;

            GameObject model = PocketDimension.Instance.MakeMiniApparatusModel(gameObject, gameObject.layer, out Renderer display);
            // Takes the first MeshRenderer found in the generated model or its children.
            mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();

            // A light of its own.
            GameObject light = new GameObject("Glow") { layer = gameObject.layer };
            light.transform.SetParent(transform, false);
            light.transform.localPosition = new Vector3(0f, 0.1f, 0f);

            // Warm point light without shadows; HDRP reads range from HDAdditionalLightData too,
            // so 2.5 is set in both places.
            Light point = light.AddComponent<Light>();
            point.type = LightType.Point;
            point.color = new Color(1f, 0.62f, 0.22f);
            point.range = 2.5f;
            point.shadows = LightShadows.None;

            HDAdditionalLightData data = light.AddComponent<HDAdditionalLightData>();
            data.SetIntensity(30f, LightUnit.Lumen);
            data.range = 2.5f;

            // Its own scan node. Layer 22 is the fallback for the ScanNode layer.
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            GameObject node = new GameObject("ScanNode") { layer = scanLayer >= 0 ? scanLayer : 22 };
            node.transform.SetParent(transform, false);
            node.transform.localPosition = new Vector3(0f, 0.1f, 0f);

            // Tiny trigger collider so the scanner can hit the node without it blocking physics.
            BoxCollider box = node.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one * 0.1f;

            ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = ItemName;
            scan.subText = "Power source";
            scan.nodeType = 0;
            scan.minRange = 1;
            scan.maxRange = 13;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;
        }

        /// <summary>
        /// Searches every active BeltBagItem in the scene on each read, so cost grows with the
        /// number of bags.
        /// </summary>
        internal bool InABag
        {
            get
            {
                foreach (BeltBagItem bag in UnityEngine.Object.FindObjectsOfType<BeltBagItem>())
                    if (bag != null
                        && bag.objectsInBag != null
                        && bag.objectsInBag.Contains(this))
                        return true;

                return false;
            }
        }

        /// <summary>
        /// Bags are cleared even when StartOfRound has no instance; only the player slot pass is
        /// skipped then.
        /// </summary>
        internal static void TakeBack(MiniApparatusItem item)
        {
            if (item == null) return;

            // Out of any bag, so that the bag does not reappear with it still in it.
            foreach (BeltBagItem bag in UnityEngine.Object.FindObjectsOfType<BeltBagItem>())
                if (bag != null && bag.objectsInBag != null)
                    bag.objectsInBag.RemoveAll(o => o == item);

            // Out of anybody's hold on it.
            PlayerControllerB[] players = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts
                : null;
            if (players == null) return;

            foreach (PlayerControllerB player in players)
            {
                if (player == null || player.ItemSlots == null) continue;

                for (int i = 0; i < player.ItemSlots.Length; i++)
                    if (player.ItemSlots[i] == item) LetGo(player, i, item);

                // The utility slot lives outside ItemSlots, so it is checked separately with the
                // index from GameAccess.UtilitySlot.
                if (player.ItemOnlySlot == item) LetGo(player, GameAccess.UtilitySlot, item);
            }
        }

        /// <summary>
        /// Carry weight is lowered here only when the slot is not the one the player holds. With
        /// weight 1.08 the excess is 0.08 before BackMusclesCompat.Reduce; if Reduce left it
        /// unchanged, a carry weight of 1.50 would drop to 1.42, and the outer clamp never lets it
        /// fall below 1.
        /// </summary>
        private static void LetGo(PlayerControllerB player, int slot, MiniApparatusItem item)
        {
            if (!player.isHoldingObject || player.currentItemSlot != slot)
            {
                if (item.itemProperties != null)
                    player.carryWeight = Mathf.Clamp(
                        player.carryWeight - Mathf.Clamp(BackMusclesCompat.Reduce(item.itemProperties.weight - 1f), 0f, 10f), 1f, 10f);
            }

            try
            {
                // Failures are logged at debug level, so one bad slot does not stop the loop in
                // TakeBack.
                player.DestroyItemInSlot(slot);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Couldn't take the mini apparatus out of a slot: " + e.Message);
            }
        }

        public override void OnDestroy()
        {
            // Out of any bag, along with any entries already gone.
            foreach (BeltBagItem bag in UnityEngine.Object.FindObjectsOfType<BeltBagItem>())
                if (bag != null && bag.objectsInBag != null)
                    bag.objectsInBag.RemoveAll(o => o == null || o == this);

            base.OnDestroy();
        }

        // ---------------------------------------------------------------
        //  While held, its up follows the holder's view, tipped ten degrees towards the holder.
        // ---------------------------------------------------------------

        public override void LateUpdate()
        {
            // The base update runs first, so the tilt below is applied on top of its placement
            // each frame.
            base.LateUpdate();

            PlayerControllerB player = playerHeldBy;
            // Only while actually in hand: pocketed, dropped or unparented items keep the base
            // rotation.
            if (parentObject == null || player == null || isPocketed || !isHeld) return;

            // The local player's camera gives the real view direction; other players fall back to
            // their body transform, so their pitch is not followed.
            Transform eye = player == WheelController.LocalPlayer && player.gameplayCamera != null
                ? player.gameplayCamera.transform
                : player.transform;

            // Tips the view's up vector 10 degrees about its right axis; FromToRotation then turns
            // the item the shortest way to match it.
            Vector3 up = Quaternion.AngleAxis(-10f, eye.right) * eye.up;
            transform.rotation = Quaternion.FromToRotation(transform.up, up) * transform.rotation;
        }
    }

    internal static class GeneratorPatches
    {
        /// <summary>
        /// Register itself skips if NetworkManager.Singleton is still null at this point.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static void RegisterPrefab()
        {
            MiniApparatusItem.Register();
        }

        /// <summary>
        /// AddToItems does nothing unless Register has already produced the prefab.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        private static void AddToItems(StartOfRound __instance)
        {
            MiniApparatusItem.AddToItems(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
        private static void Saved()
        {
            // Only the hosting side writes the flag, after the game's own save.
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame)
                GeneratorSave.Save();
        }
    }
}
