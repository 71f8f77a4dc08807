// Replacement of the BepInEx mod loader API: plug-in attributes, the plug-in base class, paths, the loader and logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here. In BepInEx the attribute keeps it, and the chainloader uses it
        /// to order or skip plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        /// <summary>
        /// The GUID is ignored here. In BepInEx the chainloader refuses to load a plug-in while an
        /// incompatible one is present.
        /// </summary>
        public BepInIncompatibility(string IncompatibilityGUID)
        {
        }
    }

    public static class Utility
    {
        public static bool IsNullOrWhiteSpace(this string self) => string.IsNullOrWhiteSpace(self);
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder of the game; the host may point it elsewhere before loading plug-ins.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject s_manager;

        /// <summary>Adds each [BepInPlugin] plug-in class of the assembly to the manager object, which wakes it.</summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            if (!s_manager) s_manager = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                var plugin = (BaseUnityPlugin)s_manager.AddComponent(type);
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// This writes straight to the console. BepInEx instead passes each entry to its registered
        /// log listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
