// Stand-in for BepInEx.Configuration: ConfigFile (reads its file when made, Bind, Save in the
// loader's sectioned `key = value` format, entries no Bind claimed kept in OrphanedEntries),
// ConfigEntry<T>, ConfigDefinition, ConfigDescription and AcceptableValueRange.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Only null is refused here. BepInEx also throws ArgumentException for a section or key
        /// with leading or trailing spaces, or one holding characters such as '=', '[', ']',
        /// quotes, tabs or newlines. Reload in this stub would split or trim such a key differently
        /// from how it was saved.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass this check here; BepInEx refuses them, throwing unless maxValue is
            // strictly higher than minValue.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue) + " to " + ConfigFile.Serialize(MaxValue);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that doesn't parse is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigFile.Deserialize(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.LoaderLog.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(typedValue, value))
                    return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        /// <summary>Reads the file at once, if it exists; its values wait in OrphanedEntries until bound.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        private Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file that no Bind has claimed. Not public, as in the loader.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T is accepted here; BepInEx's Bind throws ArgumentException for a type its
        /// TomlTypeConverter has no converter for.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (Entries.TryGetValue(configDefinition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out var text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are orphaned.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                    continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                var value = line.Substring(equals + 1).Trim();
                if (Entries.TryGetValue(definition, out var entry))
                    entry.SetSerializedValue(value);
                else
                    OrphanedEntries[definition] = value;
            }
        }

        /// <summary>Writes every entry, and the orphaned ones, section by section.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            var all = Entries.Select(e => (e.Key, Entry: e.Value, Text: (string)null))
                .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(s => s.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var (definition, entry, orphan) in section.OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                {
                    text.AppendLine();
                    if (entry != null)
                    {
                        foreach (var line in entry.Description.Description.Split('\n'))
                            text.AppendLine("## " + line.TrimEnd('\r'));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + Serialize(entry.DefaultValue));
                        // Enum settings get no list of their names here; BepInEx also writes an "#
                        // Acceptable values:" line naming them, plus a note for flags enums.
                        if (entry.Description.AcceptableValues != null)
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.AppendLine(definition.Key + " = " + (entry != null ? entry.GetSerializedValue() : orphan));
                }
                text.AppendLine();
            }
            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // A handler that throws here ends the setter and skips the save; BepInEx catches and
            // logs each handler's exception and still saves.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet)
                Save();
        }

        /// <summary>
        /// Strings are written as they are here, so one holding a newline breaks the line format;
        /// BepInEx's TomlTypeConverter escapes such characters and unescapes them when reading.
        /// </summary>
        internal static string Serialize(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
