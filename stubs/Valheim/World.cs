// Stand-in for the game's assembly: the world, its network objects, console, language and environment, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The world: its start builds the scene and spawns the local player; destroying it leaves the world.</summary>
public class Game : MonoBehaviour
{
    void Awake()
    {
        ZNet.instance = new ZNet();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZoneSystem.instance = new ZoneSystem();
        WorldGenerator.instance = new WorldGenerator();
        Console.instance = new Console();
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Localization.instance.SetLanguage("English");
        var environment = new GameObject("_Environment");
        environment.transform.SetParent(transform);
        environment.AddComponent<EnvMan>();
        new GameObject("YggdrasilBranch").transform.SetParent(environment.transform);
        var follow = new GameObject("FollowPlayer");
        follow.transform.SetParent(environment.transform);
        var wind = new GameObject("GlobalWindParticles");
        wind.transform.SetParent(follow.transform);
        new GameObject("particles_pixel").transform.SetParent(wind.transform);
        var snow = new GameObject("SnowStorm");
        snow.transform.SetParent(follow.transform);
        new GameObject("snow_particles").AddComponent<ParticleSystem>().transform.SetParent(snow.transform);
        var gui = new GameObject("GUI");
        gui.transform.SetParent(transform);
        gui.AddComponent<InventoryGui>();
        Object.Instantiate(ZNetScene.instance.GetPrefab("SpawnSystem"), Vector3.zero, Quaternion.identity).transform.SetParent(transform);
        SpawnPlayer(new Vector3(10f, 0f, 10f));
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player.m_localPlayer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        return Player.m_localPlayer;
    }

    void OnDestroy()
    {
        ZNetScene.instance.Shutdown();
        ZNet.instance = null;
        ZRoutedRpc.instance = null;
        ZoneSystem.instance = null;
        WorldGenerator.instance = null;
        Console.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
    }
}

public class ZNet
{
    public static ZNet instance { get; internal set; }

    public bool m_isDedicated;

    public bool IsDedicated() => m_isDedicated;
}

public class ZDOMan
{
    static readonly long s_sessionID = new System.Random().NextInt64(1, long.MaxValue);

    public static long GetSessionID() => s_sessionID;
}

public record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>A network object's saved values, keyed by stable string hashes.</summary>
public class ZDO
{
    static uint s_nextID;

    public ZDOID m_uid = new(ZDOMan.GetSessionID(), ++s_nextID);
    long m_owner = ZDOMan.GetSessionID();
    readonly Dictionary<int, object> m_values = new();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_pickedUp = "picked_up".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 < str.Length) hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

/// <summary>A networked object: holds its ZDO and the RPC handlers registered on it.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new();

    void Awake()
    {
        if (ZNetScene.instance == null) return;
        m_zdo = new ZDO();
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => Object.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Runs the handler on this peer, which owns every object here.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

public class ZNetScene
{
    public static ZNetScene instance { get; internal set; }

    public List<GameObject> m_prefabs = Prefabs.All;
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    public GameObject FindInstance(ZDOID id) => m_instances.Values.FirstOrDefault(v => v.GetZDO().m_uid == id)?.gameObject;

    internal void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values.ToList())
            Object.Destroy(view.gameObject);
    }
}

/// <summary>Routed calls between peers; a call for everybody or for this peer is delivered here.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; internal set; }

    public static long Everybody = 0L;

    public readonly Dictionary<int, Delegate> m_functions = new();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>
    /// A call for any other peer id is dropped in this stub, unlike the game, which sends it over
    /// the network to that peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID())
            HandleRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
    }

    /// <summary>A call arriving from a peer (the host can hand it calls of other peer ids).</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
            f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance { get; internal set; }

    public readonly HashSet<string> m_globalKeys = new();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895,
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; internal set; }

    static readonly Heightmap.Biome[] s_rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    /// <summary>Rings of 1000 m around the world center, ocean beyond.</summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        int ring = (int)(new Vector3(point.x, 0f, point.z).magnitude / 1000f);
        return ring < s_rings.Length ? s_rings[ring] : Heightmap.Biome.Ocean;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public long m_dayLengthSec = 1800L;
    string m_forceEnv = "";

    void Awake() => instance = this;

    void OnDestroy() => instance = null;

    public void SetForceEnvironment(string env) => m_forceEnv = env;

    /// <summary>
    /// Wetness here comes only from a forced environment whose name contains Rain, while the game
    /// reads the wet flag of the current environment.
    /// </summary>
    public bool IsWet() => m_forceEnv.Contains("Rain");

    public int GetDay() => (int)(Time.time / m_dayLengthSec) + 1;

    public void OnMorning()
    {
        string msg = "$msg_newday " + GetDay();
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg, 0, null, true);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    public readonly Dictionary<string, string> m_translations = new();

    /// <summary>
    /// The language argument is ignored here and only these four English strings are loaded, unlike
    /// the game, which loads the full table for the chosen language.
    /// </summary>
    public void SetLanguage(string language)
    {
        m_translations.Clear();
        m_translations["item_teleport"] = "Teleport";
        m_translations["item_noteleport"] = "This item can't be teleported";
        m_translations["msg_broke"] = "$1 broke";
        m_translations["piece_turret_target_everything"] = "everything";
    }

    /// <summary>Replaces each $token that has a translation, then $1, $2... with the words.</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Regex.Replace(text, @"\$([A-Za-z][\w]*)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
        for (int i = 0; i < words.Length; i++)
            result = result.Replace("$" + (i + 1), words[i]);
        return result;
    }
}

/// <summary>The game console: runs the registered command of a typed line and prints.</summary>
public class Console
{
    public static Console instance { get; internal set; }

    public static readonly Dictionary<string, Action<string[]>> commands = new();

    public readonly List<string> m_chatBuffer = new();

    public static void AddCommand(string command, string description, bool isCheat, Action<string[]> action) => commands[command] = action;

    public void Print(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        Print("> " + text);
        if (commands.TryGetValue(args[0], out Action<string[]> action)) action(args);
        else Print("Unknown command " + args[0]);
    }
}

/// <summary>Keys the host holds down or presses this frame.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> s_held = new();
    public static readonly HashSet<KeyCode> s_pressed = new();

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_pressed.Contains(key);
}
