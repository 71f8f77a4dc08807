// Replacement of the maker's mod library: settings bound on the plug-in's config file, and the comma separated string list.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Zen.Lib.Config
{
    public static class Config
    {
        /// <summary>Marks a setting that the server hands to every client.</summary>
        public const string SyncTag = "Synced";

        /// <summary>The config file of the plug-in being loaded.</summary>
        public static ConfigFile File { get; set; }

        static Config() => TomlTypeConverter.AddConverter(typeof(StringList), new TypeConverter
        {
            ConvertToString = (value, _) => string.Join(", ", (StringList)value),
            ConvertToObject = (text, _) => StringList.Parse(text),
        });

        public static ConfigEntry<T> Define<T>(bool sync, string section, string name, T defaultValue, string description) =>
            Define(sync, section, name, defaultValue, null, description);

        public static ConfigEntry<T> Define<T>(bool sync, string section, string name, T defaultValue, AcceptableValueBase acceptableValues, string description) =>
            File.Bind(section, name, defaultValue, new ConfigDescription(description, acceptableValues, sync ? new object[] { SyncTag } : Array.Empty<object>()));

        public static AcceptableValueRange<T> AcceptRange<T>(T min, T max) where T : IComparable => new(min, max);
    }

    /// <summary>A list of names, written comma separated in the config file.</summary>
    public class StringList : List<string>
    {
        public static StringList Empty => new();

        public static StringList Parse(string text)
        {
            var list = new StringList();
            list.AddRange(text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            return list;
        }

        public bool Contains(string item, bool ignoreCase) =>
            this.Any(s => string.Equals(s, item, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        /// <summary>"Key:Value" entries; an entry without the separator maps to an empty value.</summary>
        public Dictionary<string, string> ToDictionary(char separator)
        {
            var result = new Dictionary<string, string>();
            foreach (string entry in this)
            {
                string[] parts = entry.Split(separator, 2);
                result[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "";
            }
            return result;
        }

        /// <summary>"Prefab:amount:amountPerLevel" entries as recipe requirements; unknown items are skipped.</summary>
        public Piece.Requirement[] ToRequirements()
        {
            var requirements = new List<Piece.Requirement>();
            foreach (string entry in this)
            {
                string[] parts = entry.Split(':');
                if (ObjectDB.instance.GetItemPrefab(parts[0].Trim()) is not { } prefab) continue;
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = prefab.GetComponent<ItemDrop>(),
                    m_amount = parts.Length > 1 && int.TryParse(parts[1], out int amount) ? amount : 1,
                    m_amountPerLevel = parts.Length > 2 && int.TryParse(parts[2], out int perLevel) ? perLevel : 1,
                });
            }
            return requirements.ToArray();
        }

        public override string ToString() => string.Join(", ", this);
    }
}
