/*
 * Registers the plugin's config entries with LethalConfig's in-game menu, pairing each entry with
 * a widget type and, for sliders, a range. Gameplay settings get a CanModifyCallback built on
 * HostOnly, so a joined client sees them locked. A few sliders are also locked until the toggle
 * they depend on is on. Per-player settings such as the wheel binding and its display options
 * carry no callback. Every item sets RequiresRestart to false, so the rest of the plugin has to
 * pick these values up while running, not only at startup.
 */
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using UnityEngine;

namespace BagOfHolding;

internal static class LethalConfigSupport
{
    /// <summary>
    /// LethalConfig's BepInEx plugin GUID.
    /// </summary>
    public const string Guid = "ainavt.lc.lethalconfig";

    /// <summary>
    /// Each line references LethalConfig types, so this method can only be called when that
    /// assembly is loaded.
    /// </summary>
    public static void Register()
    {
        LethalConfigManager.SetModDescription(
            "Climb inside your belt bag, plus a quick item wheel and more belt bag options.");

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.PocketDimension,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));
        // A half-step slider from 1 to 10 gives 19 positions: 1, 1.5, 2, and so on up to 10.
        LethalConfigManager.AddConfigItem(new FloatStepSliderConfigItem(Plugin.ChairHealRate,
            new FloatStepSliderOptions { RequiresRestart = false, Min = 1f, Max = 10f, Step = 0.5f,
                CanModifyCallback = HostOnly }));

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.PortableCharger,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));
        // Steps of 0.1 from 0.1 to 10 give 100 selectable rates.
        LethalConfigManager.AddConfigItem(new FloatStepSliderConfigItem(Plugin.ChargeRate,
            new FloatStepSliderOptions
            {
                RequiresRestart = false,
                Min = 0.1f,
                Max = 10f,
                Step = 0.1f,
                CanModifyCallback = () =>
                {
                    // The host check runs first, so a client gets the host-settings message rather
                    // than the toggle message. The cast uses CanModifyResult's conversion to bool.
                    var result = HostOnly();
                    if (!(bool)result)
                    {
                        return result;
                    }
                    // Gates on PortableCharger.Value, the entry's stored value; the message asks
                    // the user to save because an unsaved tick in the menu is not what this reads.
                    return Plugin.PortableCharger.Value
                        ? CanModifyResult.True()
                        : CanModifyResult.False(
                            "Turn on Portable charger (and save) to use this.");
                },
            }));

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.AllowWeapons,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.BagWeight,
            new IntSliderOptions { RequiresRestart = false, Min = 0, Max = 100, CanModifyCallback = HostOnly }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.CountContentsWeight,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));
        // Uses the same host-then-toggle gate as ChargeRate, here tied to CountContentsWeight.
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.ContentsWeightReduction,
            new IntSliderOptions { RequiresRestart = false, Min = 0, Max = 100,
                CanModifyCallback = () =>
                {
                    var result = HostOnly();
                    if (!(bool)result)
                    {
                        return result;
                    }
                    return Plugin.CountContentsWeight.Value
                        ? CanModifyResult.True()
                        : CanModifyResult.False(
                            "Turn on CountContentsWeight (and save) to use this.");
                },
            }));

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.DisableLore,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.DisableProgression,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.StartWithSnowGlobe,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.SecretRoomStartsOpen,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.LiningOnlyOnMoons,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));

        // Has no CanModifyCallback, so unlike its neighbours this toggle is not locked on a joined
        // client.
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.DebugZoneButtons,
            new BoolCheckBoxOptions { RequiresRestart = false }));

        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.PatchworkInFacilities,
            new BoolCheckBoxOptions { RequiresRestart = false, CanModifyCallback = HostOnly }));
        // Rarity starts at 1, not 0. Like the other dependent sliders, it is locked unless
        // PatchworkInFacilities is on.
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.PatchworkRarity,
            new IntSliderOptions { RequiresRestart = false, Min = 1, Max = 100, CanModifyCallback =
                () =>
                {
                    var result = HostOnly();
                    if (!(bool)result)
                    {
                        return result;
                    }
                    return Plugin.PatchworkInFacilities.Value
                        ? CanModifyResult.True()
                        : CanModifyResult.False(
                            "Turn on Patchwork in facilities (and save) to use this.");
                },
            }));
        LethalConfigManager.AddConfigItem(new IntSliderConfigItem(Plugin.PatchworkHealth,
            new IntSliderOptions { RequiresRestart = false, Min = 1, Max = 12, CanModifyCallback = HostOnly }));
        LethalConfigManager.AddConfigItem(new FloatStepSliderConfigItem(Plugin.PatchworkChaseTime,
            new FloatStepSliderOptions { RequiresRestart = false, Min = 4f, Max = 30f, Step = 0.5f,
                CanModifyCallback = HostOnly }));
        LethalConfigManager.AddConfigItem(new FloatStepSliderConfigItem(Plugin.PatchworkCooldown,
            new FloatStepSliderOptions { RequiresRestart = false, Min = 1f, Max = 10f, Step = 0.5f,
                CanModifyCallback = HostOnly }));

        // From here down are the quick-wheel settings; none of them use HostOnly, so each player
        // keeps their own.
        LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(Plugin.OpenBinding,
            new TextInputFieldOptions { RequiresRestart = false }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.SelectOnRelease,
            new BoolCheckBoxOptions { RequiresRestart = false }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.TapToPutBack,
            new BoolCheckBoxOptions { RequiresRestart = false }));
        // No Min, Max or Step is set here, unlike the step sliders above.
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.HoldTime,
            new FloatSliderOptions { RequiresRestart = false }));
        LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(Plugin.CenterCursorOnOpen,
            new BoolCheckBoxOptions { RequiresRestart = false }));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.WheelScale,
            new FloatSliderOptions { RequiresRestart = false }));
    }

    // Config that only the host applies; joined clients can't change it.
    private static CanModifyResult HostOnly() =>
        HostSync.IsClient ? CanModifyResult.False("The host's settings are used in this lobby.") : CanModifyResult.True();
}
