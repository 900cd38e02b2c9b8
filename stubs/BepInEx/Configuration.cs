// Stand-in of BepInEx.Configuration: entries bound to a real .cfg file ([Section], `Key = value`, descriptions as comments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Only null is refused in this stub; BepInEx also throws an ArgumentException when a
        /// section or key holds an equals sign, square bracket, quote, backslash, tab or line
        /// break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        /// <summary>
        /// A null description becomes an empty string in this stub, whereas BepInEx throws an
        /// ArgumentNullException for it.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // Unlike BepInEx, this stub drops a failed parse without a word; BepInEx also logs a
            // warning that the setting's value could not be parsed and will be ignored.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { } // a value that doesn't parse leaves the entry as it was
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StringBuilder to)
        {
            foreach (var line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) to.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            to.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            to.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) to.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)DefaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(this.value, value)) return;
                this.value = value;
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

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys that nothing has bound yet: kept and written back.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        protected Dictionary<ConfigDefinition, string> OrphanedEntries => orphans;
        private readonly object ioLock = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => entries.Count;
        public ICollection<ConfigDefinition> Keys => entries.Keys;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " can't be kept in a config file");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphans.TryGetValue(configDefinition, out var text))
                {
                    entry.SetSerializedValue(text);
                    orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (ioLock)
            {
                orphans.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else orphans[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The file is written with no heading lines here; BepInEx first writes the owning plugin's
        /// name, version and GUID when the config file was made with owner metadata, which this
        /// stub's constructor cannot take.
        /// </summary>
        public void Save()
        {
            lock (ioLock)
            {
                var all = entries.Keys.Select(d => (d, (ConfigEntryBase)entries[d], (string)null))
                    .Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
                var text = new StringBuilder();
                foreach (var section in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (var (definition, entry, orphan) in section)
                    {
                        entry?.WriteDescription(text);
                        text.Append(definition.Key).Append(" = ").Append(entry != null ? entry.GetSerializedValue() : orphan).Append("\n\n");
                    }
                }
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, booleans, enums, primitives and decimal pass in this stub; BepInEx also
        /// keeps types that have a converter registered with it, such as Unity's Color and Vector
        /// types.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
