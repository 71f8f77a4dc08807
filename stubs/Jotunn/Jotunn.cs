// Replacement of the members of the Jotunn mod library that the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { ClientMustHaveMod = 3 }

    public enum VersionStrictness { Patch = 3 }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both levels are dropped here. In Jotunn the attribute keeps them for the version check
        /// made when a client connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>The crafting stations a config can name, and the game prefab of each.</summary>
    public static class CraftingStations
    {
        static readonly Dictionary<string, string> s_prefabs = new()
        {
            ["None"] = string.Empty,
            ["Workbench"] = "piece_workbench",
            ["Forge"] = "forge",
            ["Stonecutter"] = "piece_stonecutter",
            ["Cauldron"] = "piece_cauldron",
            ["ArtisanTable"] = "piece_artisanstation",
            ["BlackForge"] = "blackforge",
            ["GaldrTable"] = "piece_magetable",
        };

        public static string None => "None";

        public static AcceptableValueList<string> GetAcceptableValueList() => new(s_prefabs.Keys.ToArray());

        public static string GetInternalName(string name) => s_prefabs.TryGetValue(name, out string prefab) ? prefab : name;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();

        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name);
    }
}

namespace Jotunn.Extensions
{
    public static class StringExtensions
    {
        public static string CapitalizeFirstLetter(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
    }
}
