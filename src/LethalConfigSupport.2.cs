/*
 * Registers the mod's settings with the LethalConfig settings screen, grouped into charger, bag
 * rule, wheel, lore and diagnostics sections, with fixed slider bounds. Most gameplay settings get
 * a CanModifyCallback built on HostOnly, which blocks edits while this game is a client. Two of
 * these settings also stay locked until their parent toggle has been saved as on. The wheel
 * settings and the debug toggle have no callback, so any player can change them.
 */
using System.Runtime.CompilerServices;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace BagOfHolding;

// Optional settings screen via LethalConfig, kept in its own type so
// LethalConfig's types are only loaded when this is used.
internal static class LethalConfigSupport
{
    public const string Guid = "ainavt.lc.lethalconfig";

    public static void Register()
    {
        LethalConfigManager.SetModDescription("Climb inside your belt bag, plus a quick item wheel and more belt bag options.");

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.PocketDimension, new BoolCheckBoxOptions
        {
            RequiresRestart = false,
            CanModifyCallback = HostOnly
        }));
        // Heal rate runs from 1 to 10 in 0.5 steps, which gives 19 positions: 1, 1.5, … 10.
        LethalConfigManager.AddConfigItem(new FloatStepSliderConfigItem(Plugin.ChairHealRate, new FloatStepSliderOptions
        {
            RequiresRestart = false, Min = 1f, Max = 10f, Step = 0.5f,
            CanModifyCallback = HostOnly
        }));

        // --- Portable charger ---
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.PortableCharger, new BoolCheckBoxOptions
        {
            RequiresRestart = false,
            CanModifyCallback = HostOnly
        }));
        // Charge rate runs from 0.1 to 10 in 0.1 steps, which gives 100 positions.
        LethalConfigManager.AddConfigItem(new FloatStepSliderConfigItem(Plugin.ChargeRate, new FloatStepSliderOptions
        {
            RequiresRestart = false, Min = 0.1f, Max = 10f, Step = 0.1f,
            CanModifyCallback = () =>
            {
                // The host check runs first, so a client sees the host message rather than the
                // dependency message.
                var hostOnly = HostOnly();
                // Returns the HostOnly result itself, so the screen shows its reason text.
                if (!hostOnly) return hostOnly;
                // Reads the entry's stored Value rather than the unsaved checkbox, so ticking
                // Portable charger unlocks this only after saving.
                return Plugin.PortableCharger.Value
                    ? CanModifyResult.True()
                    : CanModifyResult.False("Turn on Portable charger (and save) to use this.");
            }
        }));

        // --- Bag rules ---
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.AllowWeapons, new BoolCheckBoxOptions
        {
            RequiresRestart = false,
            CanModifyCallback = HostOnly
        }));
        // Whole numbers from 0 to 100 inclusive.
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.BagWeight, new IntSliderOptions
        {
            RequiresRestart = false, Min = 0, Max = 100,
            CanModifyCallback = HostOnly
        }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.CountContentsWeight, new BoolCheckBoxOptions
        {
            RequiresRestart = false,
            CanModifyCallback = HostOnly
        }));
        // Same 0 to 100 range as BagWeight. It is editable only by the host, and only once
        // CountContentsWeight has been saved as on.
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.ContentsWeightReduction, new IntSliderOptions
        {
            RequiresRestart = false, Min = 0, Max = 100,
            CanModifyCallback = () =>
            {
                var hostOnly = HostOnly();
                if (!hostOnly) return hostOnly;
                return Plugin.CountContentsWeight.Value
                    ? CanModifyResult.True()
                    : CanModifyResult.False("Turn on CountContentsWeight (and save) to use this.");
            }
        }));

        // --- Bag wheel ---
        LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(Plugin.OpenBinding, false));
        // Wheel settings have no CanModifyCallback, so clients can change them as well as the
        // host.
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.SelectOnRelease, false));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.TapToPutBack, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.HoldTime, false));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.CenterCursorOnOpen, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.WheelScale, false));

        // --- Bag lore ---
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.DisableLore, new BoolCheckBoxOptions
        {
            RequiresRestart = false,
            CanModifyCallback = HostOnly
        }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.SecretRoomStartsOpen, new BoolCheckBoxOptions
        {
            RequiresRestart = false,
            CanModifyCallback = HostOnly
        }));

        // --- Diagnostics ---
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.DebugZoneButtons, false));
    }

    // Client lobbies discard the local values (the host's are used), so don't let
    // clients change them here where it can't do anything.
    static CanModifyResult HostOnly() => HostSync.IsClient
        ? CanModifyResult.False("The host's settings are used in this lobby.")
        : CanModifyResult.True();
}
