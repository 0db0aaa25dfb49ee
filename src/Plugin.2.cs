/*
 * Starts the mod under BepInEx. Awake binds every config entry into static fields that other
 * classes read, applies the Harmony patches class by class, and creates one hidden, persistent
 * GameObject holding the mod's controller components. A LethalConfig menu is registered only when
 * that plugin is present, and a failure there is only logged.
 */
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BagOfHolding
{
    /// <summary>
    /// LethalConfig is a soft dependency: BepInEx loads it first when present, but the mod also
    /// loads without it.
    /// </summary>
    [BepInPlugin(Id, "Bag of Holding", Version)]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id.
        /// </summary>
        public const string Id = "fenvalio.betterbeltbag";
        /// <summary>
        /// Reported in the load log line.
        /// </summary>
        public const string Version = "1.1.2";

        /// <summary>
        /// Assigned first in Awake, so it is null before the plugin loads.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Held as an Input System control path string, such as &lt;Keyboard&gt;/c.
        /// </summary>
        internal static ConfigEntry<string> OpenBinding;
        internal static ConfigEntry<bool> SelectOnRelease;
        internal static ConfigEntry<bool> TapToPutBack;
        internal static ConfigEntry<float> HoldTime;
        internal static ConfigEntry<bool> CenterCursorOnOpen;
        internal static ConfigEntry<float> WheelScale;
        /// <summary>
        /// Pounds, kept within 0–100 by its range.
        /// </summary>
        internal static ConfigEntry<int> BagWeight;
        internal static ConfigEntry<bool> CountContentsWeight;
        internal static ConfigEntry<int> ContentsWeightReduction;
        internal static ConfigEntry<bool> AllowWeapons;
        internal static ConfigEntry<bool> PortableCharger;
        internal static ConfigEntry<float> ChargeRate;
        /// <summary>
        /// Shares its name with the PocketDimension class; in expressions inside Plugin the name
        /// means this entry, while type positions such as AddComponent&lt;PocketDimension&gt; still
        /// mean the class.
        /// </summary>
        internal static ConfigEntry<bool> PocketDimension;
        internal static ConfigEntry<float> ChairHealRate;
        internal static ConfigEntry<bool> SecretRoomStartsOpen;
        internal static ConfigEntry<bool> DisableLore;
        internal static ConfigEntry<bool> DebugZoneButtons;

        private void Awake()
        {
            // Set before patching, since patched methods log through Plugin.Log.
            Log = Logger;

            // Each Bind reads the saved value or writes the default given here; entries with an
            // AcceptableValueRange are kept within that range.
            PocketDimension = Config.Bind("1. Pocket dimension", "Pocket dimension", true,
                "Okay hear me out. The belt bag can store an infinite number of items " +
                "without making the bag any heavier...there HAS to be a pocket dimension in there. " +
                "Just try sticking your leg inside and see if the rest follows. I'm sure nothing bad will happen. " +
                "(Disabling this disables the belt bag pocket dimension from spawning at all).");
            // HP per second, kept between 1 and 10.
            ChairHealRate = Config.Bind("1. Pocket dimension", "Chair heal rate", 1f,
                new ConfigDescription(
                    "How much health sitting in the pocket room's chair heals, in HP per " +
                    "second (1 to 10). Host setting.",
                    new AcceptableValueRange<float>(1f, 10f)));
            PortableCharger = Config.Bind("2. Portable charger", "Portable charger", true,
                "Since the belt bag is an infinite storage space, you decided to stick " +
                "a portable battery bank inside, because why not? Battery items inside a belt bag slowly charge. Host setting.");
            // Percent of a full battery per second, from 0.1 to 10; at the default 0.5, an empty
            // battery fills in 200 s.
            ChargeRate = Config.Bind("2. Portable charger", "Charge rate", 0.5f,
                new ConfigDescription(
                    "How much charge the portable charger adds each second, in percent " +
                    "of a full battery (0.1 to 10). Host setting.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            AllowWeapons = Config.Bind("3. Storage", "AllowWeapons", true,
                "Let kitchen knives, shotguns and shotgun shells go in the belt bag. Host setting.");
            BagWeight = Config.Bind("4. Weight", "BagWeight", 16,
                new ConfigDescription("How heavy the empty belt bag is, in pounds. Vanilla is 16. Host setting.",
                    new AcceptableValueRange<int>(0, 100)));
            CountContentsWeight = Config.Bind("4. Weight", "CountContentsWeight", false,
                "Make items inside the bag count toward your weight. Normally they " +
                "weigh nothing. Host setting.");
            // Percent from 0 to 100, used only when CountContentsWeight is on.
            ContentsWeightReduction = Config.Bind("4. Weight", "ContentsWeightReduction", 50,
                new ConfigDescription(
                    "How much lighter the bag makes the items inside it, in percent (0 = full " +
                    "weight, 100 = weightless). Only used when CountContentsWeight is on. Host setting.",
                    new AcceptableValueRange<int>(0, 100)));

            // The default holds C; any Input System control path can replace it.
            OpenBinding = Config.Bind("5. Controls", "OpenWheelBinding", "<Keyboard>/c",
                "The key to hold to open the bag wheel. Examples: <Keyboard>/c, " +
                "<Keyboard>/v, <Mouse>/middleButton, <Gamepad>/dpad/down.");
            SelectOnRelease = Config.Bind("5. Controls", "SelectOnRelease", true,
                "Letting go of the key while pointing at an item also takes it out " +
                "(clicking always works).");
            TapToPutBack = Config.Bind("5. Controls", "TapToPutBack", true,
                "Tap the key (instead of holding it) to put the item in your hand " +
                "back in the bag.");
            HoldTime = Config.Bind("5. Controls", "HoldTime", 0.2f,
                new ConfigDescription(
                    "How long, in seconds, to hold the key before the wheel opens " +
                    "(when TapToPutBack is on).",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            CenterCursorOnOpen = Config.Bind("5. Controls", "CenterCursorOnOpen", true,
                "Put the mouse cursor in the middle of the screen each time the wheel opens.");

            WheelScale = Config.Bind("6. Display", "WheelScale", 1f,
                new ConfigDescription("Size of the wheel on screen.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            DisableLore = Config.Bind("7. Lore", "Disable lore", false,
                "Disables spawning of recordings, and completely disables all the additional hidden worlds.");
            SecretRoomStartsOpen = Config.Bind("7. Lore", "Secret room starts open", false,
                "Every bag's secret room is already cut open, no knife needed. Host setting.");
            DebugZoneButtons = Config.Bind("7. Lore", "Debug zone buttons", false,
                "For testing: puts buttons in the bag's room that take you straight to " +
                "each of the hidden areas. Takes effect the next time the room is built " +
                "(re-enter the bag).");

            // PatchAll with a type applies only the Harmony attributes in that class, so a class
            // missing from this list is never patched.
            var harmony = new Harmony(Id);
            harmony.PatchAll(typeof(PlayerPatches));
            harmony.PatchAll(typeof(WeightPatches));
            harmony.PatchAll(typeof(BagStoragePatches));
            harmony.PatchAll(typeof(PocketDimensionPatches));
            harmony.PatchAll(typeof(NoteItemPatches));
            harmony.PatchAll(typeof(DropSoundPatches));
            harmony.PatchAll(typeof(BeerItemPatches));
            // BeerBuff carries its own patch attributes on each method, with no class-level
            // target.
            harmony.PatchAll(typeof(BeerBuff));
            harmony.PatchAll(typeof(JesterPatches));
            harmony.PatchAll(typeof(PatchworkBestiary));
            harmony.PatchAll(typeof(BagOpeningPatches));
            harmony.PatchAll(typeof(HeldBagTipPatches));
            harmony.PatchAll(typeof(StalkerShotPatches));
            harmony.PatchAll(typeof(ImprovedBeltBagCompatPatches));

            // HideAndDontSave keeps the object out of the hierarchy and out of scene saves, and
            // DontDestroyOnLoad keeps it and its components across scene loads.
            var controllerObject = new GameObject("BagOfHolding") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(controllerObject);
            // Each AddComponent runs that component's Awake at once, so their Awakes run in this
            // order.
            controllerObject.AddComponent<WheelController>();
            controllerObject.AddComponent<BagHands>();
            controllerObject.AddComponent<HostSync>();
            controllerObject.AddComponent<BagWeights>();
            controllerObject.AddComponent<BagCharger>();
            controllerObject.AddComponent<PocketDimension>();

            // Checks BepInEx's list of loaded plugins by id before calling anything that
            // references LethalConfig.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
                RegisterLethalConfig();

            Log.LogInfo("Bag of Holding " + Version + " loaded.");
        }

        // Resolved only when LethalConfig is actually loaded, so the mod runs without it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterLethalConfig()
        {
            // Any exception from registration is logged as a warning, and loading continues.
            try { LethalConfigSupport.Register(); }
            catch (System.Exception e) { Log.LogWarning("Could not add LethalConfig menu entries: " + e.Message); }
        }
    }
}
