/*
 * BepInEx entry point that binds every setting, carries values still saved under earlier section
 * names onto their current entries, applies each Harmony patch class, and builds one persistent
 * GameObject that carries the mod's runtime components. The config entries are static so other
 * classes can read them directly, but they stay null until Awake has bound them. The config menu
 * is only registered when that optional plugin is loaded, and a failure there is logged instead of
 * stopping the load.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// A soft dependency lets BepInEx load the optional config-menu plugin first when it is
    /// installed, without requiring it to be there.
    /// </summary>
    [BepInPlugin(Id, "Bag of Holding", Version)]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This serves both as the plugin's identifier and as the Harmony instance id, so every
        /// patch applied in Awake is registered under it.
        /// </summary>
        public const string Id = "fenvalio.betterbeltbag";
        public const string Version = "1.2.1";

        /// <summary>
        /// Set first thing in Awake; other classes log through Plugin.Log, so any use before Awake
        /// would hit null.
        /// </summary>
        internal static ManualLogSource Log;

        // Config
        internal static ConfigEntry<string> OpenBinding;
        internal static ConfigEntry<bool> SelectOnRelease;
        internal static ConfigEntry<bool> TapToPutBack;
        internal static ConfigEntry<float> HoldTime;
        internal static ConfigEntry<bool> CenterCursorOnOpen;
        internal static ConfigEntry<float> WheelScale;
        internal static ConfigEntry<int> BagWeight;               // pounds the empty bag weighs
        internal static ConfigEntry<bool> CountContentsWeight;    // items inside the bag count toward your weight
        internal static ConfigEntry<int> ContentsWeightReduction; // percent lighter; 100 = weightless
        internal static ConfigEntry<bool> AllowWeapons;
        internal static ConfigEntry<bool> PortableCharger;        // charge items kept inside the bag
        internal static ConfigEntry<float> ChargeRate;            // percent per second
        internal static ConfigEntry<bool> PocketDimension;        // the pocket dimension at all
        internal static ConfigEntry<float> ChairHealRate;         // the chair in the bag's room (HP per second)
        internal static ConfigEntry<bool> SecretRoomStartsOpen;   // every bag's room already cut open
        internal static ConfigEntry<bool> DisableLore;            // tapes, recordings and Rocket Beer's commercial
        internal static ConfigEntry<bool> DebugZoneButtons;       // buttons in the bag's room that go straight to a zone
        internal static ConfigEntry<bool> LiningOnlyOnMoons;      // the lining's door opens once the ship has landed
        internal static ConfigEntry<bool> PatchworkInFacilities;  // Patchwork coming out of the facility's vents
        internal static ConfigEntry<int> PatchworkRarity;         // his entry in the facility's spawn lists (most are 1 to 100)
        internal static ConfigEntry<bool> DisableProgression;     // no zone beyond the secret room
        internal static ConfigEntry<bool> StartWithSnowGlobe;     // the globe starts out on its stand, worthless
        internal static ConfigEntry<int> PatchworkHealth;         // the hits it takes to put him down
        internal static ConfigEntry<float> PatchworkChaseTime;    // how long he keeps chasing, in seconds
        internal static ConfigEntry<float> PatchworkCooldown;     // how long he's tired after a chase, in seconds

        private void Awake()
        {
            // This is assigned before any binding or migration, because CarryOverMovedSettings
            // logs through it.
            Log = Logger;
            // Each Bind returns the value already in the config file for that section and key, or
            // the default when there is none. Section and key together identify the entry, so a
            // value saved under a different section name is left behind as an orphan, which is
            // what CarryOverMovedSettings picks up.
            PocketDimension = Config.Bind(
                "1. Pocket dimension", "Pocket dimension", true,
                "Okay hear me out. The belt bag can store an infinite number of items without making the " +
                "bag any heavier...there HAS to be a pocket dimension in there. Just try sticking your leg " +
                "inside and see if the rest follows. I'm sure nothing bad will happen. (Disabling this " +
                "disables the belt bag pocket dimension from spawning at all).");
            // AcceptableValueRange keeps the value inside its bounds, so a hand-edited heal rate
            // of 25 comes back as 10.
            ChairHealRate = Config.Bind("1. Pocket dimension", "Chair heal rate", 1f,
                new ConfigDescription("How much health sitting in the pocket room's chair heals, in HP per second (1 to 10). Host setting.",
                    new AcceptableValueRange<float>(1f, 10f)));
            PortableCharger = Config.Bind("2. Portable charger", "Portable charger", true,
                "Since the belt bag is an infinite storage space, you decided to stick a portable battery bank " +
                "inside, because why not? Battery items inside a belt bag slowly charge. Host setting.");
            ChargeRate = Config.Bind("2. Portable charger", "Charge rate", 0.5f,
                new ConfigDescription("How much charge the portable charger adds each second, in percent of a full battery " +
                                      "(0.1 to 10). Host setting.", new AcceptableValueRange<float>(0.1f, 10f)));
            AllowWeapons = Config.Bind("3. Storage", "AllowWeapons", true,
                "Let kitchen knives, shotguns and shotgun shells go in the belt bag. Host setting.");
            // Zero is allowed here, so the empty bag can weigh nothing at all.
            BagWeight = Config.Bind("4. Weight", "BagWeight", 16,
                new ConfigDescription("How heavy the empty belt bag is, in pounds. Vanilla is 16. Host setting.",
                    new AcceptableValueRange<int>(0, 100)));
            CountContentsWeight = Config.Bind("4. Weight", "CountContentsWeight", false,
                "Make items inside the bag count toward your weight. Normally they weigh nothing. Host setting.");
            ContentsWeightReduction = Config.Bind("4. Weight", "ContentsWeightReduction", 50,
                new ConfigDescription("How much lighter the bag makes the items inside it, in percent (0 = full weight, 100 = weightless). Only used when CountContentsWeight is on. Host setting.",
                    new AcceptableValueRange<int>(0, 100)));
            // The value is stored as an Input System control path string, in the form the examples
            // in its description show.
            OpenBinding = Config.Bind(
                "7. Controls", "OpenWheelBinding", "<Keyboard>/c",
                "The key to hold to open the bag wheel. Examples: <Keyboard>/c, <Keyboard>/v, <Mouse>/middleButton, <Gamepad>/dpad/down.");
            SelectOnRelease = Config.Bind(
                "7. Controls", "SelectOnRelease", true,
                "Letting go of the key while pointing at an item also takes it out (clicking always works).");
            TapToPutBack = Config.Bind(
                "7. Controls", "TapToPutBack", true,
                "Tap the key (instead of holding it) to put the item in your hand back in the bag.");
            // The lower bound of 0.05 seconds keeps a tap and a hold from becoming impossible to
            // tell apart at zero.
            HoldTime = Config.Bind(
                "7. Controls", "HoldTime", 0.2f,
                new ConfigDescription("How long, in seconds, to hold the key before the wheel opens (when TapToPutBack is on).",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            CenterCursorOnOpen = Config.Bind(
                "7. Controls", "CenterCursorOnOpen", true,
                "Put the mouse cursor in the middle of the screen each time the wheel opens.");
            WheelScale = Config.Bind(
                "8. Display", "WheelScale", 1f,
                new ConfigDescription("Size of the wheel on screen.", new AcceptableValueRange<float>(0.5f, 2f)));
            DisableLore = Config.Bind(
                "5. Zones", "Disable lore", false,
                "Removes the tape recorders and their recordings, and Rocket Beer's commercial " +
                "(the fridge still plays its jingle). Everything else is left as it is. Host setting.");
            DisableProgression = Config.Bind(
                "5. Zones", "Disable mod progression", false,
                "Shuts off every zone beyond the belt bag's secret room. The secret room can still be cut open, " +
                "but the door to the hallway behind it can't. Host setting.");
            StartWithSnowGlobe = Config.Bind(
                "5. Zones", "Start with snow globe", false,
                "The snow globe starts out already on its stand in the bag's room, worth nothing, and never " +
                "turns up in the house. It's only handed out once a save: turning this off takes effect from " +
                "a new save, or after you're fired. Host setting.");
            SecretRoomStartsOpen = Config.Bind(
                "5. Zones", "Secret room starts open", false,
                "Every bag's secret room is already cut open, no knife needed. Host setting.");
            LiningOnlyOnMoons = Config.Bind(
                "5. Zones", "Lining only on moons", false,
                "The door from the secret hallway into the lining won't open while the ship is in orbit, only " +
                "once it's landed on a moon. Host setting.");
            DebugZoneButtons = Config.Bind(
                "5. Zones", "Debug zone buttons", false,
                "For testing: puts buttons in the bag's room that take you straight to each of the hidden areas. " +
                "Takes effect the next time the room is built (re-enter the bag).");
            PatchworkInFacilities = Config.Bind(
                "6. Monster", "Patchwork in facilities", false,
                "Patchwork can crawl out of the vents inside facilities on moons, like any other enemy. Host " +
                "setting; takes effect from the next landing.");
            // The floor is 1, so Patchwork never sits in a spawn list at weight zero while the
            // setting is on.
            PatchworkRarity = Config.Bind(
                "6. Monster", "Patchwork facility rarity", 5,
                new ConfigDescription("How likely Patchwork is to be picked when something comes out of a vent, " +
                                      "against the moon's other enemies (most of theirs are between 1 and 100). " +
                                      "Only used when Patchwork in facilities is on. Host setting.",
                    new AcceptableValueRange<int>(1, 100)));
            PatchworkHealth = Config.Bind(
                "6. Monster", "Patchwork health", 8,
                new ConfigDescription("How much health Patchwork has (1 to 12). A knife takes off 1, a shotgun up " +
                                      "to 5 up close; a shovel only stuns him. Host setting.",
                    new AcceptableValueRange<int>(1, 12)));
            PatchworkChaseTime = Config.Bind(
                "6. Monster", "Patchwork chase time", 8f,
                new ConfigDescription("How long Patchwork keeps chasing someone before he runs out of breath, in " +
                                      "seconds (4 to 30). Host setting.", new AcceptableValueRange<float>(4f, 30f)));
            PatchworkCooldown = Config.Bind(
                "6. Monster", "Patchwork cooldown", 3f,
                new ConfigDescription("How long Patchwork stays winded after a chase before he can come after " +
                                      "anyone again, in seconds (1 to 10). Host setting.",
                    new AcceptableValueRange<float>(1f, 10f)));

            // This has to run after every Bind, because it writes old values into these entries
            // and would find them null if they had not been bound yet.
            CarryOverMovedSettings();

            // Each PatchAll call applies the Harmony attributes of one class; a class-level
            // HarmonyPatch target, as on PlayerPatches, becomes the default type for that class's
            // methods.
            var harmony = new Harmony(Id);
            harmony.PatchAll(typeof(PlayerPatches)); // item wheel interception + patches
            harmony.PatchAll(typeof(WeightPatches));
            harmony.PatchAll(typeof(BodyToBagPatches));
            harmony.PatchAll(typeof(BagStoragePatches));
            harmony.PatchAll(typeof(PocketDimensionPatches));
            harmony.PatchAll(typeof(NoteItemPatches));
            harmony.PatchAll(typeof(DropSoundPatches));
            harmony.PatchAll(typeof(BeerItemPatches));
            // BeerBuff is patched as a class of its own, and its disconnect hook ends both drink
            // buffs.
            harmony.PatchAll(typeof(BeerBuff));
            harmony.PatchAll(typeof(RocketBeerAdPatches));
            harmony.PatchAll(typeof(JesterPatches));
            harmony.PatchAll(typeof(PatchworkBestiary));
            harmony.PatchAll(typeof(BagOpeningPatches));
            harmony.PatchAll(typeof(HeldBagTipPatches));
            harmony.PatchAll(typeof(StalkerShotPatches));
            harmony.PatchAll(typeof(PatchworkStunPatches));
            harmony.PatchAll(typeof(StormPatches));
            harmony.PatchAll(typeof(ShelfFromBagPatches));
            harmony.PatchAll(typeof(SnowGlobePatches));
            harmony.PatchAll(typeof(PatchworkEyePatches));
            harmony.PatchAll(typeof(PatchworkEnemyPatches));
            harmony.PatchAll(typeof(GeneratorPatches));
            harmony.PatchAll(typeof(LanternItemPatches));
            harmony.PatchAll(typeof(SecretSavePatches));
            harmony.PatchAll(typeof(LayoutSavePatches));
            harmony.PatchAll(typeof(ImprovedBeltBagCompatPatches));

            // A single host object for all the runtime components: DontDestroyOnLoad keeps it
            // alive across scene loads, and HideAndDontSave keeps it out of the hierarchy and out
            // of saved scenes.
            var go = new GameObject("BagOfHolding");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            // Components are added in this order, and each one's Awake runs as it is added,
            // because the new object is active.
            go.AddComponent<WheelController>();
            go.AddComponent<BagHands>();
            go.AddComponent<HostSync>();
            go.AddComponent<BagWeights>();
            go.AddComponent<BagCharger>();
            go.AddComponent<PocketDimension>();

            // The check happens at runtime rather than calling straight in, so the optional
            // assembly is only touched when it is actually present.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
                RegisterLethalConfig();

            Log.LogInfo($"Bag of Holding {Version} loaded.");
        }

        // Settings used to live under older section names. Anything still saved under
        // those names is copied across to the new one (once), and dropped from the old file.
        private void CarryOverMovedSettings()
        {
            // Orphaned entries are lines read from the file that no Bind has claimed, keyed by
            // section and key.
            Dictionary<ConfigDefinition, string> orphaned;
            try
            {
                // The property is read through Traverse; if that throws, the migration is skipped
                // and the rest of Awake carries on.
                orphaned = Traverse.Create(Config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            }
            catch (System.Exception e)
            {
                Log.LogDebug("Couldn't look for settings from before the sections moved: " + e.Message);
                return;
            }
            // With no orphans there is nothing to carry over, and the file is left untouched.
            if (orphaned == null || orphaned.Count == 0) return;

            (string section, ConfigEntryBase entry)[] moved =
            {
                ("5. Controls", OpenBinding), ("5. Controls", SelectOnRelease), ("5. Controls", TapToPutBack),
                ("5. Controls", HoldTime), ("5. Controls", CenterCursorOnOpen), ("6. Display", WheelScale),
                ("7. Lore", DisableLore), ("7. Lore", SecretRoomStartsOpen), ("7. Lore", LiningOnlyOnMoons),
                ("7. Lore", DebugZoneButtons), ("7. Lore", PatchworkInFacilities), ("7. Lore", PatchworkRarity),
                ("5. Belt bag zones", DisableLore), ("5. Belt bag zones", DisableProgression),
                ("5. Belt bag zones", SecretRoomStartsOpen), ("5. Belt bag zones", LiningOnlyOnMoons),
                ("5. Belt bag zones", DebugZoneButtons),
            };
            bool copied = false;
            // Entries are handled in array order, so when an old value sits under two sections the
            // later one wins. For example, DisableLore found under both 7. Lore and 5. Belt bag
            // zones ends up with the 5. Belt bag zones value, and a DisableProgression forced on
            // by the 7. Lore rule is overwritten if 5. Belt bag zones also holds one.
            foreach (var (section, entry) in moved)
            {
                // Only the section differs; the key is the entry's current key, so an old line
                // matches only if its key is unchanged.
                var old = new ConfigDefinition(section, entry.Definition.Key);
                if (!orphaned.TryGetValue(old, out var value)) continue;
                // SetSerializedValue parses the saved text the way a value read from the file
                // would be, so "<Keyboard>/v" found under 5. Controls becomes OpenBinding's value
                // under 7. Controls.
                entry.SetSerializedValue(value);
                // Taking the line out of the orphans also means it is not found and copied again
                // on the next launch.
                orphaned.Remove(old);
                copied = true;
                // A save from before "Disable mod progression" took over lore's call (back
                // when disabling lore also cut the zone off): lore's off meant zones off, too.
                if (section == "7. Lore" && entry == DisableLore && DisableLore.Value)
                    DisableProgression.Value = true;
            }
            // The config is saved only when something moved; otherwise the file stays exactly as
            // it was read.
            if (!copied) return;
            Config.Save();
            Log.LogInfo("Carried your settings over to the config's new sections.");
        }

        /// <summary>
        /// NoInlining keeps this as a separate method, so the types from the optional config-menu
        /// assembly are only resolved when the method is actually called, and that only happens
        /// once Awake has found the plugin loaded.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterLethalConfig()
        {
            try
            {
                // Any exception from registering is caught and logged as a warning, so the rest of
                // the plugin keeps working without the menu entries.
                LethalConfigSupport.Register();
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Could not add LethalConfig menu entries: " + e.Message);
            }
        }
    }
}
