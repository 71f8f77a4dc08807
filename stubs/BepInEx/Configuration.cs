// Replacement of the BepInEx configuration API: a .cfg file of sections and "Key = Value" lines, read back on the next load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key are taken as given here. BepInEx rejects ones that hold characters such
        /// as =, [ or ] with an ArgumentException.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    /// <summary>Turns setting values into .cfg text and back.</summary>
    public static class TomlTypeConverter
    {
        static readonly Dictionary<Type, TypeConverter> s_converters = new();

        public static bool AddConverter(Type type, TypeConverter converter) => s_converters.TryAdd(type, converter);

        public static string ConvertToString(object value, Type valueType) =>
            s_converters.TryGetValue(valueType, out var c) ? c.ConvertToString(value, valueType)
            : value is bool b ? (b ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type valueType) =>
            s_converters.TryGetValue(valueType, out var c) ? c.ConvertToObject(value, valueType)
            : valueType.IsEnum ? Enum.Parse(valueType, value, true)
            : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value.Trim(), SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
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
        readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new();
        readonly Dictionary<(string, string), string> m_fromFile = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                    else if (!line.StartsWith("#") && line.IndexOf('=') is > 0 and var eq)
                        m_fromFile[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public ConfigEntryBase this[string section, string key] => m_entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries[(section, key)] = entry;
            if (m_fromFile.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
                {
                    System.Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{section}.{key}\" could not be parsed and will be ignored: {text}");
                }
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so values read from the file for keys that are never
        /// bound are lost on the next save. BepInEx keeps such orphaned values and writes them
        /// back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in m_entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                {
                    sb.Append('\n');
                    foreach (string line in e.Description.Description.Replace("\r\n", "\n").Split('\n'))
                        sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
