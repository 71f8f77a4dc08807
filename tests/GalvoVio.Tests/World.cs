using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalvoVio.Tests;

/// <summary>The plug-in loaded once by the Chainloader stand-in, and a world of the game stand-in around it.</summary>
public sealed class World
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "GalvoVio.Tests." + Environment.ProcessId);
    public static readonly BaseUnityPlugin Plugin;
    static GameObject s_game;

    static World()
    {
        Paths.BepInExRootPath = Root;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        Plugin = Chainloader.Load(Assembly.Load("GalvoVio"))[0];
        Start();
    }

    public static string ConfigPath => Plugin.Config.ConfigFilePath;

    public static Player Player => global::Player.m_localPlayer;

    public static void Start() => s_game = new GameObject("_GameMain").AddComponent<Game>().gameObject;

    public static void Leave() => Object.Destroy(s_game);

    /// <summary>Leaves the world and enters it again: the config sync and world start run anew.</summary>
    public static void Restart()
    {
        Leave();
        Start();
    }

    /// <summary>The live instances of a prefab in the world.</summary>
    public static List<GameObject> Instances(string prefab) =>
        ZNetScene.instance.m_instances.Values.Where(v => v && v.gameObject.name == prefab + "(Clone)").Select(v => v.gameObject).ToList();

    /// <summary>A ward of another player, which the local player has no access to.</summary>
    public static GameObject ForeignWard(Vector3 position)
    {
        GameObject ward = Spawn("guard_stone", position);
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 999L);
        return ward;
    }

    /// <summary>Sets a setting as a config manager does; disposing puts the old value back.</summary>
    public static IDisposable Set(string section, string key, object value)
    {
        ConfigEntryBase entry = Plugin.Config[section, key];
        object old = entry.BoxedValue;
        entry.BoxedValue = value is string text && entry.SettingType != typeof(string) ? TomlTypeConverter.ConvertToValue(text, entry.SettingType) : value;
        return new Restore(() => entry.BoxedValue = old);
    }

    public static GameObject Spawn(string prefab, Vector3 position = default) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    public static T Spawn<T>(string prefab, Vector3 position = default) => Spawn(prefab, position).GetComponent<T>();

    /// <summary>Gives the local player a fresh inventory holding the named items.</summary>
    public static Inventory Give(params string[] items)
    {
        Player.m_inventory = new Inventory(8, 4);
        foreach (string item in items) Player.m_inventory.AddItem(item, 1);
        return Player.m_inventory;
    }

    public static string LastMessage => Player.m_messages.Count > 0 ? Player.m_messages[^1] : "";

    public static void Load()
    {
    }

    sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

/// <summary>Each test runs with the plug-in loaded and a world started.</summary>
public abstract class WorldTest
{
    protected WorldTest() => World.Load();
}
