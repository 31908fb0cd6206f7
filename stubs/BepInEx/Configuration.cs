// Stand-in for the plugin loader (BepInEx): settings bound to entries of a .cfg file that is really read and written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx rejects a section or key containing characters such as '=', '[', ']' or a
        /// newline with ArgumentException; this stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The value brought into the acceptable set; fallback is the entry's default.</summary>
        public abstract object Clamp(object value, object fallback);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws ArgumentException unless the minimum is lower than the maximum; this stub
        /// takes any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value, object fallback)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Serialize(MinValue)} to {ConfigFile.Serialize(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        /// <summary>
        /// A value missing from the list falls back to the entry's default here; BepInEx's
        /// AcceptableValueList instead returns the first acceptable value.
        /// </summary>
        public override object Clamp(object value, object fallback)
            => AcceptableValues.Any(v => v.Equals((T)value)) ? value : fallback;

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Serialize(v)));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        /// <summary>
        /// Sets the value from its text in the file: enums by name, numbers in the invariant culture. Text that cannot
        /// be read keeps the value, with a warning.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = ConfigFile.Deserialize(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                Log.LogWarning($"[{Definition.Section}] {Definition.Key}: \"{value}\" is not a {SettingType.Name}; it stays {GetSerializedValue()} ({e.Message})");
                return;
            }

            BoxedValue = parsed;
        }

        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                var accepted = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value, DefaultValue);
                if (Equals(accepted, _value))
                {
                    return;
                }

                _value = accepted;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // Values in the file that no Bind has claimed yet; they are written back on every save.
        private readonly List<KeyValuePair<ConfigDefinition, string>> _orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        private bool _loading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(configPath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    _orphans.Add(new KeyValuePair<ConfigDefinition, string>(
                        new ConfigDefinition(section, line.Substring(0, split).Trim()), line.Substring(split + 1).Trim()));
                }
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.FirstOrDefault(e => e.Definition.Equals(definition)) is ConfigEntry<T> existing)
            {
                return existing;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            _entries.Add(entry);
            var stored = _orphans.FindIndex(o => o.Key.Equals(definition));
            if (stored >= 0)
            {
                _loading = true;
                try
                {
                    // A stored text that cannot be read leaves the default in place.
                    entry.SetSerializedValue(_orphans[stored].Value);
                }
                finally
                {
                    _loading = false;
                }

                _orphans.RemoveAt(stored);
            }

            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_loading)
            {
                return;
            }

            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Select(o => o.Key.Section)).Distinct();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                {
                    foreach (var line in entry.Description.Description.Split('\n'))
                    {
                        text.Append("## ").AppendLine(line);
                    }

                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }

                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }

                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool b:
                    return b ? "true" : "false";
                case IFormattable formattable when !(value is Enum):
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value?.ToString() ?? string.Empty;
            }
        }

        internal static object Deserialize(string text, Type type)
        {
            // Strings are stored and read back exactly as written here, while BepInEx escapes
            // characters such as newlines and backslashes in the file.
            if (type == typeof(string))
            {
                return text;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text.Trim(), true);
            }

            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
            => _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
