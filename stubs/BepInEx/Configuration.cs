// Stand-in for BepInEx.Configuration: a config file that really reads and writes BepInEx's plain
// .cfg format ([Section], "## description", "# Setting type: ...", "Key = value"), entries bound
// to it with defaults, and acceptable-value ranges and lists that clamp.
using System.Globalization;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Equal bounds are accepted here, whereas BepInEx throws an ArgumentException unless
        /// minValue is strictly below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ValueText.Format(MinValue) + " to " + ValueText.Format(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        /// <summary>A value not in the list becomes the first of the list.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && Array.Exists(AcceptableValues, x => x.Equals(v));

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", Array.ConvertAll(AcceptableValues, x => ValueText.Format(x)));
    }

    /// <summary>One setting of a config file.</summary>
    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = new("BepInEx");

        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object? defaultValue,
            ConfigDescription? description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public abstract object? BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.Format(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that does not parse is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            if (ValueText.TryParse(value, SettingType, out var parsed)) BoxedValue = parsed;
            else Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value);
        }

        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                foreach (var line in Description.Description.Split('\n'))
                    sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ValueText.Format(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append("\n\n");
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Setting it clamps to the acceptable values and, with SaveOnConfigSet, saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object? BoxedValue
        {
            get => Value;
            set => Value = (T)value!;
        }

        private T Clamp(T value)
            => Description.AcceptableValues != null && value != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly BepInPlugin? _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly List<ConfigEntryBase> _order = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();
        private readonly List<ConfigDefinition> _orphanOrder = new();
        private bool _quiet;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        /// <summary>Reads the file if it exists; otherwise, with saveOnInit, creates it.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Save the file whenever a bound entry is created or changes value.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The entry for section/key: its value is the one read from the file if there is one that
        /// parses (clamped to the acceptable values), else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (!ValueText.Supported(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing))
                return existing as ConfigEntry<T>
                       ?? throw new ArgumentException("The setting " + def + " is already bound with type " + existing.SettingType.Name);

            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries.Add(def, entry);
            _order.Add(entry);
            if (_orphans.Remove(def, out var text))
            {
                _orphanOrder.Remove(def);
                _quiet = true;
                try { entry.SetSerializedValue(text); }
                finally { _quiet = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, other keys are kept for a later Bind.</summary>
        public void Reload()
        {
            _quiet = true;
            try
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        section = line[1..^1].Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line[..eq].Trim());
                    string value = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else
                    {
                        if (!_orphans.ContainsKey(def)) _orphanOrder.Add(def);
                        _orphans[def] = value;
                    }
                }
            }
            finally
            {
                _quiet = false;
            }
        }

        /// <summary>Writes every bound entry, and the keys read but not bound, grouped by section.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            StringBuilder Section(string name)
            {
                if (!sections.TryGetValue(name, out var sb)) sections[name] = sb = new StringBuilder();
                return sb;
            }
            foreach (var entry in _order) entry.Write(Section(entry.Definition.Section));
            foreach (var def in _orphanOrder) Section(def.Section).Append(def.Key).Append(" = ").Append(_orphans[def]).Append("\n\n");

            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                    .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            foreach (var kv in sections) text.Append('[').Append(kv.Key).Append("]\n\n").Append(kv.Value);

            string? dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (!_quiet && SaveOnConfigSet) Save();
        }
    }

    /// <summary>How setting values are written in and read from the file.</summary>
    internal static class ValueText
    {
        /// <summary>
        /// Only bool, int, float, string and enum settings can be bound here, so Bind throws for
        /// other types such as double, long or Vector3, which BepInEx's own converter handles.
        /// </summary>
        internal static bool Supported(Type t)
            => t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string) || t.IsEnum;

        internal static string Format(object? value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => Escape(s),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

        /// <summary>
        /// Enum text must name a single defined member here, so a Flags combination like "A, B", or
        /// a number naming no member, is rejected; BepInEx parses enums with Enum.Parse ignoring
        /// case, which accepts both.
        /// </summary>
        internal static bool TryParse(string text, Type type, out object? value)
        {
            value = null;
            if (type == typeof(string)) value = Unescape(text);
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out var e) && Enum.IsDefined(type, e!)) value = e;
            return value != null;
        }

        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }
    }
}
