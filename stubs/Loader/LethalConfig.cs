// Stand-in for the LethalConfig menu library: LethalConfigManager keeps the items added (with
// their entry's section and name, their options and CanModify callbacks), so a run can list the
// menu; nothing is drawn.
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        /// <summary>The items added, in order.</summary>
        public static List<BaseConfigItem> Items { get; } = new List<BaseConfigItem>();

        public static string ModDescription { get; private set; }

        /// <summary>
        /// Here the item is only kept in Items; LethalConfig also places it on the menu page of the
        /// mod whose assembly makes the call.
        /// </summary>
        public static void AddConfigItem(BaseConfigItem configItem) => Items.Add(configItem);

        /// <summary>
        /// This stub keeps one description for the whole run; LethalConfig keeps one for each
        /// calling mod.
        /// </summary>
        public static void SetModDescription(string description) => ModDescription = description;
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public delegate CanModifyResult CanModifyDelegate();

    public struct CanModifyResult
    {
        public bool Result;
        public string Reason;

        public static CanModifyResult True() => new CanModifyResult { Result = true, Reason = "" };
        public static CanModifyResult False(string reason) => new CanModifyResult { Result = false, Reason = reason };
        public static implicit operator bool(CanModifyResult result) => result.Result;
        public static implicit operator CanModifyResult(bool result) => result ? True() : False("");
    }

    public abstract class BaseOptions
    {
        public bool RequiresRestart { get; set; } = true;
        public CanModifyDelegate CanModifyCallback { get; set; }
    }

    public abstract class BaseRangeOptions<T> : BaseOptions
    {
        public T Min { get; set; }
        public T Max { get; set; }
    }

    public sealed class BoolCheckBoxOptions : BaseOptions
    {
    }

    public sealed class TextInputFieldOptions : BaseOptions
    {
    }

    public sealed class IntSliderOptions : BaseRangeOptions<int>
    {
    }

    public sealed class FloatSliderOptions : BaseRangeOptions<float>
    {
    }

    public sealed class FloatStepSliderOptions : BaseRangeOptions<float>
    {
        public float Step { get; set; } = 1f;
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase configEntry, BaseOptions options)
        {
            BaseConfigEntry = configEntry;
            Options = options;
        }

        public ConfigEntryBase BaseConfigEntry { get; }
        public BaseOptions Options { get; }
        public string Section => BaseConfigEntry.Definition.Section;
        public string Name => BaseConfigEntry.Definition.Key;

        /// <summary>What the menu would show: the callback's answer, or true without one.</summary>
        public CanModifyResult CanModify() =>
            Options.CanModifyCallback != null ? Options.CanModifyCallback() : CanModifyResult.True();
    }

    public sealed class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, BoolCheckBoxOptions options) : base(configEntry, options)
        {
        }

        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, bool requiresRestart)
            : this(configEntry, new BoolCheckBoxOptions { RequiresRestart = requiresRestart })
        {
        }
    }

    public sealed class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> configEntry, TextInputFieldOptions options) : base(configEntry, options)
        {
        }

        public TextInputFieldConfigItem(ConfigEntry<string> configEntry, bool requiresRestart)
            : this(configEntry, new TextInputFieldOptions { RequiresRestart = requiresRestart })
        {
        }
    }

    public sealed class IntSliderConfigItem : BaseConfigItem
    {
        public IntSliderConfigItem(ConfigEntry<int> configEntry, IntSliderOptions options) : base(configEntry, options)
        {
        }

        public IntSliderConfigItem(ConfigEntry<int> configEntry, bool requiresRestart)
            : this(configEntry, new IntSliderOptions { RequiresRestart = requiresRestart })
        {
        }
    }

    public sealed class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> configEntry, FloatSliderOptions options) : base(configEntry, options)
        {
        }

        public FloatSliderConfigItem(ConfigEntry<float> configEntry, bool requiresRestart)
            : this(configEntry, new FloatSliderOptions { RequiresRestart = requiresRestart })
        {
        }
    }

    public sealed class FloatStepSliderConfigItem : BaseConfigItem
    {
        public FloatStepSliderConfigItem(ConfigEntry<float> configEntry, FloatStepSliderOptions options) : base(configEntry, options)
        {
        }

        public FloatStepSliderConfigItem(ConfigEntry<float> configEntry, bool requiresRestart)
            : this(configEntry, new FloatStepSliderOptions { RequiresRestart = requiresRestart })
        {
        }
    }
}
