/*
 * Builds two network item prefabs at runtime, a lantern and a sticky note, and patches the HUD so
 * the bag's tip joins a held item's control tips. Each prefab sits under an inactive holder kept
 * across scenes and gets a fixed object hash. Its item settings come from cloning an item the game
 * already has: the flashlight for the lantern, and the note's own item for the sticky note.
 * Register must run before MakeProperties, which returns early while no prefab exists. Once
 * spawned, a lantern decides each frame whether it is lit, sets its light for inside or outside
 * the pocket, and hangs at the hip while carried in a slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.AI;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Unity.Netcode;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace BagOfHolding;

    /// <summary>Lets the bag into a held-item's inventory hints while you're holding it.</summary>
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ChangeControlTipMultiple))]
    internal static class HeldBagTipPatches
    {
        /// <summary>
        /// Runs before the game builds the tip list and swaps allLines through the ref parameter,
        /// so the game then uses the longer array. Nothing is added when no item is held, the list
        /// is null, there is no tip, or the tip is already listed.
        /// </summary>
        [HarmonyPrefix]
        private static void AddEnterTip(ref string[] allLines, bool holdingItem, Item itemProperties)
        {
            if (!holdingItem || allLines == null) return;
            var tip = PocketDimension.HeldBagTip(itemProperties);
            if (tip == null || Array.IndexOf(allLines, tip) >= 0) return;

            // Arrays can't grow, so the lines are copied into one a slot longer. For example, two
            // tips become three, with the bag's tip at index 2.
            var expanded = new string[allLines.Length + 1];
            allLines.CopyTo(expanded, 0);
            expanded[allLines.Length] = tip;
            allLines = expanded;
        }
    }

    /// <summary>
    /// The prefab is registered when GameNetworkManager starts, so it is in the network manager's
    /// list before anything spawns. The properties are built when StartOfRound starts, because
    /// MakeProperties needs both the prefab and the game's item list.
    /// </summary>
    internal static class LanternItemPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static void RegisterPrefab() => LanternItem.Register();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static void MakeProperties() => LanternItem.MakeProperties();
    }

    /// <summary>
    /// A carryable lantern. Its light sits at the flame and is brighter and reaches further inside the pocket
    /// than outside it. Carried in an inventory slot rather than in hand, it hangs at the player's hip and
    /// sways a touch with the player's pace.
    /// </summary>
    internal sealed class LanternItem : GrabbableObject
    {
        /// <summary>
        /// Set as the NetworkObject's GlobalObjectIdHash, so every peer names the prefab by the
        /// same id.
        /// </summary>
        private const uint PrefabHash = 2963610151u;
        private const int LanternItemId = 11576743;
        internal const string LanternName = "SFF-Apparatus";
        internal const float Reach = 40f;
        /// <summary>
        /// Height of the grab box. Its centre is at 0.135, half of 0.27, so the box runs from the
        /// pivot up to the top.
        /// </summary>
        internal const float Height = 0.27f;
        /// <summary>
        /// Distance from the pivot up to the handle. LateUpdate subtracts it so that the handle,
        /// not the pivot, sits at the hang point.
        /// </summary>
        private const float HandleTop = 0.262f;

        /// <summary>
        /// Set only when Register succeeds. Properties is set only by MakeProperties. Once either
        /// is set, the call that sets it returns early from then on.
        /// </summary>
        internal static GameObject? Prefab;
        internal static Item? Properties;

        /// <summary>
        /// Set by BuildLooks. Lit stays false until it is set.
        /// </summary>
        private bool built;
        private Light? glow;
        private HDAdditionalLightData? glowData;
        private MeshRenderer? glass;
        // The smaller range the light uses outside the pocket.
        internal const float OutsideReach = 14f;
        /// <summary>
        /// Every started lantern, added in Start at most once and removed in OnDestroy.
        /// </summary>
        internal static readonly List<LanternItem> All = new();

        /// <summary>
        /// Light intensities in lumens, applied by ShowGlow.
        /// </summary>
        private const float PocketLumens = 8000f;
        private const float OutsideLumens = 900f;

        // How high above the player's position the lantern hangs at the hip.
        private const float HipHeight = 0.95f;
        private const float HipOut = 0.3f; // to the player's right
        /// <summary>
        /// -1 means no setting has been applied yet, so the first ShowGlow call always goes
        /// through. After that, 0 is outside and 1 is the pocket.
        /// </summary>
        private int glowMode = -1;
        /// <summary>
        /// Renderers of the built model. LateUpdate turns them back on while the lantern hangs at
        /// the hip.
        /// </summary>
        private Renderer[] parts = new Renderer[0];

        /// <summary>
        /// Where the lantern's light counts from: just above the holding player while a living player holds it,
        /// otherwise the lantern itself.
        /// </summary>
        internal Vector3 GlowAt
        {
            get
            {
                // One unit above the player's position. A dead holder counts as no holder.
                return playerHeldBy != null && !playerHeldBy.isPlayerDead ? playerHeldBy.transform.position + Vector3.up : transform.position;
            }
        }

        /// <summary>
        /// Lit unless switched off: at the hip, set down, or in the holder's hand.
        /// </summary>
        internal bool Lit => !isBeingUsed && built && (OnHip || (!isPocketed && (playerHeldBy == null || playerHeldBy.currentlyHeldObjectServer == this)));

        /// <summary>
        /// Carried in one of the holder's slots, but not the one in hand.
        /// </summary>
        private bool OnHip
        {
            get
            {
                var player = playerHeldBy;
                // Not at the hip when there is no living holder, or when the lantern is the object
                // in hand and not pocketed.
                if (player == null || player.isPlayerDead || player.currentlyHeldObjectServer == this && !isPocketed)
                {
                    return false;
                }

                // Counts as at the hip if it is in any item slot or in the item-only slot.
                return System.Array.IndexOf(player.ItemSlots, (GrabbableObject)this) >= 0 || player.ItemOnlySlot == this;
            }
        }

        /// <summary>
        /// Builds the lantern prefab once. Does nothing without a NetworkManager.
        /// </summary>
        internal static void Register()
        {
            var networkManager = NetworkManager.Singleton;
            if (Prefab != null || networkManager == null)
            {
                return;
            }

            var holder = new GameObject("BagOfHoldingLanternPrefab")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Because the holder is inactive, the prefab under it stays inactive in the hierarchy.
            // DontDestroyOnLoad keeps it across scene loads.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            var gameObject = new GameObject("BagOfHoldingLantern");
            gameObject.transform.SetParent(holder.transform, false);
            var propsLayer = LayerMask.NameToLayer("Props");
            // Uses the Props layer, or a fixed index when no layer has that name.
            gameObject.layer = propsLayer >= 0 ? propsLayer : 6;
            gameObject.tag = "PhysicsProp";

            var networkObject = gameObject.AddComponent<NetworkObject>();
            // The hash field is set through reflection.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(networkObject, PrefabHash);

            // A small grab box around the lantern.
            var hit = gameObject.AddComponent<BoxCollider>();
            hit.center = new Vector3(0f, 0.135f, 0f);
            hit.size = new Vector3(0.16f, LanternItem.Height, 0.16f);

            // Left empty here. MakeProperties copies the flashlight's audio settings onto it.
            gameObject.AddComponent<AudioSource>();
            var lantern = gameObject.AddComponent<LanternItem>();
            lantern.grabbable = true;

            // When adding fails, the holder and prefab are destroyed and Prefab stays null, so
            // MakeProperties returns early and a later Register call tries again.
            try
            {
                networkManager.AddNetworkPrefab(gameObject);
                Prefab = gameObject;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't register the lantern item: {e.Message}");
                Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Builds the item's properties by cloning the game's flashlight. Run at StartOfRound.Start, once the
        /// game's item list exists.
        /// </summary>
        internal static void MakeProperties()
        {
            if (Properties != null || Prefab == null)
            {
                return;
            }

            // Prefers an item named Flashlight whose prefab has a FlashlightItem. Otherwise it
            // takes the first item with any FlashlightItem. The result is null while StartOfRound
            // or its item list is missing.
            var flashlight = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                ? StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.itemName == "Flashlight" && i.spawnPrefab.GetComponent<FlashlightItem>() != null)
                  ?? StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<FlashlightItem>() != null)
                : null;
            if (flashlight == null)
            {
                return;
            }

            // Instantiating the Item asset makes a copy, so the edits below leave the flashlight's
            // own settings alone.
            var item = Object.Instantiate(flashlight);
            item.name = "BagOfHoldingLantern";
            item.itemName = LanternItem.LanternName;
            item.itemId = LanternItemId;
            item.spawnPrefab = LanternItem.Prefab;
            item.isScrap = false;
            item.creditsWorth = 0;
            // Sets both minValue and maxValue to 0.
            item.minValue = item.maxValue = 0;
            item.weight = 1.04f;
            item.requiresBattery = false;
            item.twoHanded = false;
            item.holdButtonUse = false;
            item.syncUseFunction = true;
            item.itemSpawnsOnGround = false;
            item.canBeGrabbedBeforeGameStart = true;
            item.saveItemVariable = false;
            item.restingRotation = Vector3.zero;
            item.verticalOffset = 0.005f;
            item.meshVariants = new Mesh[0];
            item.materialVariants = new Material[0];
            // The one tip matches ItemActivate, which switches the light.
            item.toolTips = new[] { "Turn off / on : [LMB]" };
            item.positionOffset = Vector3.zero;
            item.rotationOffset = Vector3.zero;
            // Keeps the cloned flashlight icon when the embedded image can't be loaded.
            var icon = LanternItem.MakeIcon();
            if (icon != null)
            {
                item.itemIcon = icon;
            }

            item.spawnPositionTypes = new List<ItemGroup>();

            LanternItem.Properties = item;
            // Put on the prefab's component, so spawned lanterns carry these settings.
            LanternItem.Prefab.GetComponent<LanternItem>().itemProperties = item;
            BeerItem.CopyAudio(flashlight.spawnPrefab.GetComponent<AudioSource>(), LanternItem.Prefab.GetComponent<AudioSource>());
        }

        /// <summary>
        /// Returns null when the embedded image is missing. Otherwise the sprite covers the whole
        /// texture, with its pivot at the centre and 100 pixels per unit.
        /// </summary>
        private static Sprite? MakeIcon()
        {
            var texture = PocketDimension.LoadEmbeddedImage("BagOfHolding.lanternicon.png");
            if (texture == null)
            {
                return null;
            }

            texture.name = "BagOfHoldingLanternIcon";
            texture.hideFlags = HideFlags.HideAndDontSave;
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "BagOfHoldingLanternIcon";
            sprite.hideFlags = HideFlags.HideAndDontSave;

            return sprite;
        }

        /// <summary>
        /// A lantern can start before the StartOfRound postfix has run, so MakeProperties is tried
        /// again here. BuildLooks runs before base.Start, so mainObjectRenderer is already set by
        /// then.
        /// </summary>
        public override void Start()
        {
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
                Plugin.Log.LogWarning("The lantern has no item settings (no flashlight found); removing it.");
                // Only the server despawns the lantern. Elsewhere the object remains, but
                // BuildLooks never runs, so it stays unbuilt and unlit.
                if (IsServer)
                {
                    NetworkObject.Despawn();
                }

                return;
            }

            BuildLooks();
            base.Start();
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        public override void OnDestroy()
        {
            All.Remove(this);
            base.OnDestroy();
        }

        /// <summary>
        /// Called only from Start. If PocketDimension doesn't exist yet, built stays false and the
        /// lantern never lights.
        /// </summary>
        private void BuildLooks()
        {
            if (built || PocketDimension.Instance == null)
            {
                return;
            }

            // Set before building, so a second call returns at once.
            built = true;

            // Returns the model and passes back the glass renderer that Update tints.
            var model = PocketDimension.Instance.MakeLanternModel(gameObject, gameObject.layer, out glass);

            mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();
            parts = model.GetComponentsInChildren<Renderer>();

            var flame = new GameObject("LanternLight")
            {
                layer = gameObject.layer
            };
            flame.transform.SetParent(transform, false);
            flame.transform.localPosition = new Vector3(0f, PocketDimension.LanternFlameY, 0f);
            glow = flame.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = PocketDimension.LanternWarm;
            glow.range = Reach;
            glow.shadows = LightShadows.None;
            var data = flame.AddComponent<HDAdditionalLightData>();
            glowData = data;
            // glowData has just been set and glowMode is still -1, so this applies the outside
            // range and lumens.
            ShowGlow(false);
            data.shapeRadius = 0.04f;

            // A trigger on the ScanNode layer, so scans pick the lantern up.
            var scanLayer = LayerMask.NameToLayer("ScanNode");
            var scanNode = new GameObject("ScanNode")
            {
                layer = scanLayer >= 0 ? scanLayer : 22
            };
            scanNode.transform.SetParent(transform, false);
            scanNode.transform.localPosition = new Vector3(0f, 0.135f, 0f);
            var scanCollider = scanNode.AddComponent<BoxCollider>();
            scanCollider.isTrigger = true;
            scanCollider.size = Vector3.one * 0.1f;
            var scan = scanNode.AddComponent<ScanNodeProperties>();
            scan.headerText = LanternName;
            scan.subText = "";
            scan.nodeType = 0;
            scan.minRange = 1;
            // A scan picks the lantern up from 1 to 13 units away, and only with line of sight.
            scan.maxRange = 13;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Lit requires isBeingUsed to be false, so a use of true switches the light off and a
            // use of false switches it back on.
            isBeingUsed = used;

            var source = GetComponent<AudioSource>();
            if (source != null && itemProperties != null && itemProperties.grabSFX != null)
            {
                // Plays the flashlight's grab sound at 0.4 volume as the click.
                source.PlayOneShot(itemProperties.grabSFX, 0.4f);
            }
        }

        public override void Update()
        {
            base.Update();
            var on = Lit;
            // The Light is changed only when its state differs from Lit.
            if (glow != null && glow.enabled != on)
            {
                glow.enabled = on;
            }

            // Pocket or outside, judged from where the lantern's light counts from.
            if (on)
            {
                // Chosen only while lit, so an unlit lantern keeps its last setting. A
                // non-negative result from PocketAt counts as inside the pocket.
                ShowGlow(PocketDimension.PocketAt(GlowAt) >= 0);
            }

            if (glass != null && PocketDimension.Instance != null)
            {
                PocketDimension.Instance.LanternGlass(glass, on);
            }
        }

        // Sets the light's range and brightness for the pocket or for outside it.
        private void ShowGlow(bool inPocket)
        {
            // Skips when the mode is unchanged, or before BuildLooks has made the light. Both the
            // Light and its HD data get the range, so they agree.
            var mode = inPocket ? 1 : 0;
            if (glowMode == mode || glow == null || glowData == null)
            {
                return;
            }

            glowMode = mode;
            Plugin.Log.LogDebug($"Lantern light: {(inPocket ? "pocket" : "outside")} ({(OnHip ? "at the hip" : playerHeldBy != null ? "in hand" : "set down")}, at {GlowAt}, itself at {transform.position}).");
            var range = inPocket ? Reach : OutsideReach;
            glow.range = range;
            glowData.range = range;
            glowData.SetIntensity(inPocket ? PocketLumens : OutsideLumens, LightUnit.Lumen);
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            var player = playerHeldBy;
            if (player == null)
            {
                return;
            }

            if (OnHip)
            {
                var aim = player.transform;
                // Swing angle in degrees: a sine at 5 radians per second, scaled by speed over 4
                // clamped to 1, times 8. At speed 2 it swings up to ±4°. At speed 4 or more it
                // swings up to ±8°. Standing still, it doesn't swing.
                var sway = Mathf.Sin(Time.time * 5f) * Mathf.Clamp01(player.thisController != null ? player.thisController.velocity.magnitude / 4f : 0f) * 8f;

                // Hang at the player's hip, handle up, swaying with the player's pace.
                var onHipPlace = aim.position + aim.up * HipHeight + aim.right * HipOut + aim.forward * 0.06f;
                // Faces the player's forward direction, pitched by the sway.
                transform.rotation = Quaternion.LookRotation(aim.forward, Vector3.up) * Quaternion.Euler(sway, 0f, 0f);
                // Moves down along the lantern's own up direction by HandleTop, so the handle's
                // top meets the hip point.
                transform.position = onHipPlace - transform.up * HandleTop;
                // Turns back on any renderer that has been disabled, so the lantern shows while it
                // sits in a slot.
                foreach (var part in parts)
                {
                    if (part != null && !part.enabled)
                    {
                        part.enabled = true;
                    }
                }

                return;
            }

            // The in-hand placement applies only while the lantern is held, not pocketed, and has
            // a parent to follow.
            if (parentObject == null || isPocketed || !isHeld)
            {
                return;
            }

            // Turns the lantern upright while keeping its heading, then hangs it by the handle
            // below the parent.
            transform.rotation = Quaternion.FromToRotation(transform.up, Vector3.up) * transform.rotation;
            transform.position = parentObject.position - Vector3.up * HandleTop;
        }
    }

    /// <summary>
    /// A sticky note item: a bare prop, dressed with the look of the note the bag uses.
    /// </summary>
    internal static class NoteItem
    {
        /// <summary>
        /// Set as the NetworkObject's GlobalObjectIdHash, so every peer names the prefab by the
        /// same id.
        /// </summary>
        private const uint PrefabHash = 2963635230u;

        internal static GameObject? Prefab;
        internal static Item? Properties;

        internal const string NoteName = "Old sticky note";

        /// <summary>
        /// Builds the note prefab the same way Register builds the lantern. The mesh, material,
        /// collider size and item settings stay empty until Dress fills them in.
        /// </summary>
        internal static void Register()
        {
            var networkManager = NetworkManager.Singleton;
            if (Prefab != null || networkManager == null)
            {
                return;
            }

            var holder = new GameObject("BagOfHoldingPrefabs")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            var gameObject = new GameObject("BagOfHoldingStickyNote");
            gameObject.transform.SetParent(holder.transform, false);
            var propsLayer = LayerMask.NameToLayer("Props");
            gameObject.layer = propsLayer >= 0 ? propsLayer : 6;
            gameObject.tag = "PhysicsProp";

            var networkObject = gameObject.AddComponent<NetworkObject>();
            // A fixed hash, so every peer knows the prefab by the same id.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(networkObject, PrefabHash);

            gameObject.AddComponent<MeshFilter>();
            var renderer = gameObject.AddComponent<MeshRenderer>();

            // Sized to the note in Dress.
            gameObject.AddComponent<BoxCollider>();

            gameObject.AddComponent<AudioSource>();
            GrabbableObject item = gameObject.AddComponent<PhysicsProp>();
            item.grabbable = true;
            item.mainObjectRenderer = renderer;

            // Marks this prop as the bag's note.
            gameObject.AddComponent<BagNoteMarker>();

            try
            {
                networkManager.AddNetworkPrefab(gameObject);
                Prefab = gameObject;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't register the sticky note item: {e.Message}");
                Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Puts the note's mesh, material, scale, collider and sound onto the item. Returns false when there's
        /// no note, or none that could supply item settings.
        /// </summary>
        internal static bool Dress(GameObject target)
        {
            // Fails when there is no note, or when the note can't be sourced.
            if (!PocketDimension.EnsureNote(false) || PocketDimension.NoteSource == null)
            {
                return false;
            }

            var source = PocketDimension.NoteSource;
            var donor = source.GetComponent<GrabbableObject>();
            // Item settings are cloned from the note's own item once and then reused by every
            // later Dress call. The call returns false if the note has no item settings to clone.
            if (Properties == null)
            {
                if (donor == null || donor.itemProperties == null)
                {
                    return false;
                }

                Properties = Object.Instantiate(donor.itemProperties);
                Properties.name = "BagOfHoldingStickyNote";
                Properties.itemName = NoteName;
                Properties.spawnPrefab = Prefab;
                Properties.itemSpawnsOnGround = false;
                Properties.canBeGrabbedBeforeGameStart = true;
                Properties.isScrap = false;
            }

            // Copies the source's world scale as this object's local scale.
            target.transform.localScale = source.transform.lossyScale;
            target.GetComponent<MeshFilter>().sharedMesh = PocketDimension.NoteMesh;
            target.GetComponent<MeshRenderer>().sharedMaterial = PocketDimension.NoteMaterial;

            var collider = target.GetComponent<BoxCollider>();
            // The collider is resized only when the source has a BoxCollider. Otherwise it keeps
            // its default size.
            if (source.TryGetComponent<BoxCollider>(out var noteBox))
            {
                collider.size = noteBox.size;
                collider.center = noteBox.center;
            }

            BeerItem.CopyAudio(source.GetComponent<AudioSource>(), target.GetComponent<AudioSource>());
            target.GetComponent<GrabbableObject>().itemProperties = Properties;
            return true;
        }
    }

    /// <summary>
    /// Carries no data. NoteItem.Register adds it to the note prefab, so its presence marks a bag
    /// note.
    /// </summary>
    internal sealed class BagNoteMarker : MonoBehaviour
    {
    }
