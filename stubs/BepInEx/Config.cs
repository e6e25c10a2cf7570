// Stand-in for BepInEx's configuration system (BepInEx is not available here): one .cfg file a
// plug-in, every bound entry written with its description, type, default and accepted values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        /// <summary>The value to keep for one that is not accepted.</summary>
        public abstract object Clamp(object value, object defaultValue);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value, object defaultValue)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("No acceptable values");
            AcceptableValues = acceptableValues;
        }

        /// <summary>
        /// A value outside the list becomes the entry's default in this stub; BepInEx's
        /// AcceptableValueList gives back its first accepted value instead.
        /// </summary>
        public override object Clamp(object value, object defaultValue) => IsValid(value) ? value : defaultValue;
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>A value outside the accepted ones is clamped (range) or replaced (list).</summary>
        protected object ClampValue(object value) =>
            Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value, DefaultValue);

        public string GetSerializedValue() => TomlConvert(BoxedValue);

        public void SetSerializedValue(string text)
        {
            // A value that fails to parse is ignored silently here; BepInEx also keeps the current
            // value but logs a warning.
            try { BoxedValue = ParseValue(text, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as BepInEx does */ }
        }

        /// <summary>
        /// Strings are written unescaped in this stub; BepInEx's converter escapes characters such
        /// as newlines and unescapes them on reading.
        /// </summary>
        internal static string TomlConvert(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object ParseValue(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text.Trim());
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).AppendLine();
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(TomlConvert(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Every set saves the file here (when SaveOnConfigSet is on and no load is running),
            // even to an unchanged value, and there is no SettingChanged event. BepInEx returns
            // early on an unchanged value and otherwise raises SettingChanged.
            set
            {
                _value = (T)ClampValue(value);
                ConfigFile.OnEntryChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet.</summary>
        readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        readonly BepInPlugin _owner;
        bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        static string KeyOf(string section, string key) => section + "\u0000" + key;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var id = KeyOf(section, key);
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries[id] = entry;
            _order.Add(entry);
            if (_orphans.TryGetValue(id, out var text))
            {
                _orphans.Remove(id);
                _loading = true;
                entry.SetSerializedValue(text);
                _loading = false;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnEntryChanged()
        {
            if (!_loading && SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = KeyOf(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(id, out var entry)) { _loading = true; entry.SetSerializedValue(value); _loading = false; }
                else _orphans[id] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            }
            // Sections come out in the order entries were first bound, with orphans appended below
            // under their own headers. BepInEx sorts the sections by name and writes orphans
            // inside their section.
            foreach (var group in _order.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    e.WriteDescription(sb);
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
            }
            // Entries read from the file but never bound are kept, as BepInEx keeps them.
            foreach (var orphan in _orphans)
            {
                var parts = orphan.Key.Split('\u0000');
                sb.Append('[').Append(parts[0]).AppendLine("]").AppendLine();
                sb.Append(parts[1]).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
