// Stand-in for the BepInEx mod loader's configuration (BepInEx.dll, BepInEx.Configuration): entries
// bound with descriptions and acceptable ranges, kept in a plain .cfg file (sections, "## description"
// comments, "key = value" lines). Values in the file that no entry has bound yet are kept and taken up
// by a later Bind of the same section and key.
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
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section)); Check(key, nameof(key));
            Section = section; Key = key;
        }
        static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value || value.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Cannot use any of the characters =, \\n, \\t, \\, \", ', [ or ] in a section or key, nor start or end it with whitespace: " + value, name);
        }
        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return Section.GetHashCode() * 31 + Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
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
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// No check here that the description's acceptable values are for the setting's type,
        /// unlike BepInEx, which throws an ArgumentException when they are not.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected T ClampValue<T>(T value) { return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        public string GetSerializedValue() { return TypeConverter.Write(BoxedValue); }
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TypeConverter.Read(value, SettingType); }
            catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", "Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>Reads and writes setting values as the .cfg file holds them.</summary>
    internal static class TypeConverter
    {
        /// <summary>
        /// Any type passes through here via ToString or Convert.ChangeType, and strings escape only
        /// backslashes and line feeds. BepInEx differs: its Bind rejects types without a registered
        /// converter, and its string escaping covers more characters, such as tabs and quotes.
        /// </summary>
        internal static string Write(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString().Replace("\\", "\\\\").Replace("\n", "\\n");
        }
        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        /// <summary>
        /// No lock is taken around these dictionaries, unlike BepInEx, whose ConfigFile locks
        /// around Bind, Reload and Save.
        /// </summary>
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys { get { return entries.Keys; } }
        public ConfigEntryBase this[ConfigDefinition key] { get { return entries[key]; } }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }
        /// <summary>Returns the entry already bound under this definition; otherwise creates it, with
        /// the value the file holds for it if there is one.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting " + configDefinition + " is already bound with the type " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out string stored))
            {
                orphans.Remove(configDefinition);
                bool save = SaveOnConfigSet; SaveOnConfigSet = false;
                try { entry.SetSerializedValue(stored); } finally { SaveOnConfigSet = save; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }

        /// <summary>Drops the entry; it is left out of the file at the next save.</summary>
        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key) | orphans.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        /// <summary>
        /// Nothing is raised once the file has been read, unlike BepInEx, whose ConfigFile fires
        /// its ConfigReloaded event at the end of Reload.
        /// </summary>
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
        }

        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (directory != null) Directory.CreateDirectory(directory);
            var text = new StringBuilder();
            if (owner != null) text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            var values = entries.ToDictionary(e => e.Key, e => (ConfigEntryBase)e.Value);
            foreach (var group in values.Keys.Concat(orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (ConfigDefinition d in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (values.TryGetValue(d, out ConfigEntryBase e))
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description)) text.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                        // Enum settings get no line listing their acceptable names here, unlike
                        // BepInEx, which writes those names above the value.
                        text.AppendLine("# Setting type: " + e.SettingType.Name).AppendLine("# Default value: " + TypeConverter.Write(e.DefaultValue));
                        if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        text.AppendLine(d.Key + " = " + e.GetSerializedValue()).AppendLine();
                    }
                    else text.AppendLine(d.Key + " = " + orphans[d]).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(true));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
