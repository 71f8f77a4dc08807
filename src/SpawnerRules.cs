/*
 * Filters ordinary creature spawns per biome and can stop spawned creatures from hunting the
 * player. The static Configs constructor builds one SpawnRule of config entries per biome. A
 * Harmony prefix on SpawnSystem.Spawn reads that rule and cancels the spawn through __runOriginal.
 * A transpiler on the same method routes its BaseAI.SetHuntPlayer calls through
 * SetHuntPlayerIntercept, which checks the rule for the creature's biome. A console command lists
 * the loaded spawners so the rules can be tuned.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Zen.Lib;
using Zen.Lib.Config;
using Zen.Logging;
using static Heightmap.Biome;
using static SpawnSystem;

namespace GalvoVio.Sections;

[HarmonyPatch]
internal static class SpawnerRules
{
  private static class Configs
  {
    private const string SECTION_SPAWNERS = "Spawners";

    public static readonly ConfigEntry<bool> EnableSpawnRules = Config.Define(true, SECTION_SPAWNERS, "_Enable Spawner Rules", false,
      "Enable or disable this entire section. If disabled then vanilla spawn rules are applied.\r\nThe default configuration is setup to prevent high level monsters from spawning in low level zones.\r\nThis is to help keep some zones safe from global world progression and make the game a bit\r\neasier for low level players just starting out, or to just have some areas safe from the harder spawns.\r\nThese rules are not applied to raid events or trigger spawns.\r\nNOTE: These rules do not affect existing monsters. Only spawning new ones.\r\nFor more info: \r\nSee: https://valheim.fandom.com/wiki/Spawn_zones\r\nTo view the spawners in the world run this command.\r\nIt is useful for figuring out what rules you would like to apply apply:\r\nConsole command: zen_spawners");

    /// <summary>
    /// Filled by the static constructor, one entry per biome in BiomeOrder; biomes absent here fall
    /// through to vanilla behaviour in both patches.
    /// </summary>
    public static readonly Dictionary<Heightmap.Biome, SpawnRule> BiomeRules = [];

    // Events
    private const string KilledEikthyr = "defeated_eikthyr";
    /// <summary>
    /// Boss global keys, which spawn data uses as m_requiredGlobalKey for late-game creatures.
    /// </summary>
    private const string KilledTheElder = "defeated_gdking";
    private const string KilledBonemass = "defeated_bonemass";
    private const string KilledDragon = "defeated_dragon";
    private const string KilledGoblinKing = "defeated_goblinking";
    private const string KilledQueen = "defeated_queen";
    private const string KilledFader = "defeated_fader";
    
    // Biomes
    private static readonly List<Heightmap.Biome> BiomeOrder = [Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean];
    /// <summary>
    /// Each biome blocks the keys of the bosses after its own tier. For example, Swamp blocks
    /// dragon onward, so Swamp spawns needing defeated_bonemass still appear there.
    /// </summary>
    private static readonly Dictionary<Heightmap.Biome, StringList> DefaultBlockedKeys = new()
    {
      [Meadows] = [KilledTheElder, KilledBonemass, KilledDragon, KilledGoblinKing, KilledQueen, KilledFader],
      [BlackForest] = [KilledBonemass, KilledDragon, KilledGoblinKing, KilledQueen, KilledFader],
      [Swamp] = [KilledDragon, KilledGoblinKing, KilledQueen, KilledFader],
      [Mountain] = [KilledGoblinKing, KilledQueen, KilledFader],
      [Plains] = [KilledQueen, KilledFader],
      [Mistlands] = [KilledFader],
      [AshLands] = [],
      [DeepNorth] = [],
      [Ocean] = []
    };

    /// <summary>
    /// Appends any enum biome missing from the list, then defines the four config entries per biome
    /// in that order.
    /// </summary>
    static Configs()
    {
      foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
      {
        if (biome is Heightmap.Biome.None or Heightmap.Biome.All)
          continue;

        // Inserts at Count - 1, so new biomes go just before Ocean and Ocean stays last.
        if (!BiomeOrder.Contains(biome))
          BiomeOrder.Insert(BiomeOrder.Count - 1, biome);
      }

      foreach (var biome in BiomeOrder)
      {
        if (biome is Heightmap.Biome.None or Heightmap.Biome.All)
          continue;

        var rules = new SpawnRule();
        rules.BlockedGlobalKeys = Config.Define(true, SECTION_SPAWNERS, $"{biome} - Blocked Keys", DefaultBlockedKeys.TryGetValue(biome, out var blockedKeys) ? blockedKeys : StringList.Empty,
          $"Comma separated list of global keys.\r\nAny prefabs that require these keys to be present are prevented from spawning in {biome}.\r\nUseful for preventing high level monsters from spawning in newbie zones based on world progression.");

        rules.BlockedPrefabs = Config.Define(true, SECTION_SPAWNERS, $"{biome} - Blocked Creatures", StringList.Empty,
          $"Comma separated list of prefab names that are never allowed to spawn in {biome}.");

        rules.AllowedPrefabs = Config.Define(true, SECTION_SPAWNERS, $"{biome} - Allowed Creatures", new StringList
        {
          "odin",
          "Skeleton"
        }, $"Comma separated list of prefab names that are always allowed to spawn in the {biome} even if restrictions are applied.");

        rules.DisableHuntPlayer = Config.Define(true, SECTION_SPAWNERS, $"{biome} - Disable Hunt Player", false,
          $"If true the spawned monster will not hunt the player in {biome}.\r\nNote, this does not prevent hunting from events or spawn triggers.  Just regular spawns.");

        BiomeRules[biome] = rules;
      }
    }
  }

  /// <summary>
  /// Holds ConfigEntry references rather than values, so each .Value read sees the current setting.
  /// </summary>
  private struct SpawnRule
  {
    public ConfigEntry<StringList> BlockedGlobalKeys;
    public ConfigEntry<StringList> BlockedPrefabs;
    public ConfigEntry<StringList> AllowedPrefabs;
    public ConfigEntry<bool> DisableHuntPlayer;
  }

  private const string ConsoleCommand = "spawners";

  public static void InitTerminal()
  {
    void ExecCommand(string[] args)
    {
      // args[0] is the command name and args[1] must parse as a Heightmap.Biome name, including
      // All.
      if (args.Length < 2 || !Enum.TryParse(args[1], out Heightmap.Biome biome))
      {
        Console.instance.Print($"Usage: {args[0]} <biome|All> [prefabName|keyName]");
        return;
      }

      HashSet<string> set = new HashSet<string>();

      foreach (SpawnSystemList spawnSystemList in m_instances.SelectMany(sys => sys.m_spawnLists))
      foreach (SpawnData spawner in spawnSystemList.m_spawners)
      {
        // With a third argument, a spawner is kept if its prefab name matches exactly or its
        // required key contains the text, both compared in lower case.
        if (args.Length == 3)
        {
          var arg = args[2].ToLower();
          var prefab = spawner.m_prefab.GetPrefabName().ToLower() == arg;
          var key = spawner.m_requiredGlobalKey.ToLower().Contains(arg);
          if (!prefab && !key)
            continue;
        }

        // Matches when the requested biome equals All or the spawner's biome mask contains every
        // bit of the requested one.
        if (biome.HasFlag(Heightmap.Biome.All) || spawner.m_biome.HasFlag(biome))
        {
          var night = spawner.m_spawnAtNight ? "Night " : string.Empty;
          var day = spawner.m_spawnAtDay ? "Day " : string.Empty;
          var hunt = spawner.m_huntPlayer ? "Hunt " : string.Empty;
          var required = spawner.m_requiredGlobalKey.IsNullOrWhiteSpace() ? string.Empty : "RequiredKey: " + spawner.m_requiredGlobalKey;
          var msg = string.Format("{0} ({1}) {2}{3}{4} {5}", spawner.m_prefab.name, spawner.m_biome, night, day, hunt, required);
          // The HashSet drops identical lines produced by repeated spawners across lists, and the
          // output is then sorted alphabetically.
          set.Add(msg);
        }
      }

      foreach (string msg in from s in set orderby s select s)
        ShowMsg(msg);
    }

    ZenMod<Plugin>.Terminal.CreateCommand(ConsoleCommand, "List the spawn data", true, ExecCommand);
  }


  [HarmonyPrefix]
  [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
  private static void SpawnSystem_Spawn(SpawnSystem __instance, SpawnData critter, Vector3 spawnPoint, bool eventSpawner, ref bool __runOriginal)
  {
    // Returning without touching __runOriginal leaves vanilla spawning in effect.
    if (!Configs.EnableSpawnRules.Value) return;
    if (eventSpawner) return;

    var biome = WorldGenerator.instance.GetBiome(spawnPoint);
    if (!Configs.BiomeRules.TryGetValue(biome, out var rule)) return;

    var prefabName = critter.m_prefab.GetPrefabName();
    // The order of checks sets priority. Allowed beats Blocked Creatures, and both beat the key
    // rule. For example, Skeleton still spawns even if its key is blocked.
    if (rule.AllowedPrefabs.Value.Contains(prefabName, true))
    {
      $"{biome} - Always allowed to spawn: {prefabName}".Info();
      return;
    }

    if (rule.BlockedPrefabs.Value.Contains(prefabName, true))
    {
      $"{biome} - Blocking spawn of {prefabName}".Info();
      __runOriginal = false;
      return;
    }

    // Prefabs without a BaseAI spawn regardless of the blocked-key rule below.
    if (!critter.m_prefab.TryGetComponent<BaseAI>(out _))
    {
      $"{biome} - No {nameof(BaseAI)} for {prefabName}, spawning. (Ignoring other rules)".Info();
      return;
    }

    // For example, in Meadows a critter requiring defeated_bonemass is cancelled, while one
    // requiring defeated_eikthyr spawns, because that key is not in the Meadows list.
    if (rule.BlockedGlobalKeys.Value.Contains(critter.m_requiredGlobalKey, true))
    {
      $"{biome} - Blocking spawn of {prefabName} due to blocked key: {critter.m_requiredGlobalKey}".Info();
      __runOriginal = false;
    }
  }

  [HarmonyTranspiler]
  [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
  private static IEnumerable<CodeInstruction> SpawnSystem_Spawn_Transpile(IEnumerable<CodeInstruction> codes)
  {
    // Every SetHuntPlayer call inside Spawn is replaced, so the instance arrives as the first
    // parameter of the static intercept.
    var originalMethod = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.SetHuntPlayer));
    var redirectMethod = AccessTools.Method(typeof(SpawnerRules), nameof(SetHuntPlayerIntercept));
    return Transpilers.MethodReplacer(codes, originalMethod, redirectMethod);
  }

  private static void SetHuntPlayerIntercept(BaseAI baseAI, bool hunt)
  {
    // The biome comes from the creature's current position, not from the spawn point used by the
    // prefix.
    var biome = WorldGenerator.instance.GetBiome(baseAI.transform.position);

    bool CanHunt()
    {
      if (!Configs.EnableSpawnRules.Value)
        return true;

      // Event creatures keep hunting regardless of biome rules.
      if (baseAI is MonsterAI { } monsterAI && monsterAI.IsEventCreature())
        return true;

      if (!Configs.BiomeRules.TryGetValue(biome, out var rule))
        return true;

      return !rule.DisableHuntPlayer.Value;
    }

    if (!CanHunt())
    {
      $"Disabling HuntPlayer for {baseAI.name} in {biome}".Info();
      // Skipping the call leaves the AI's existing hunt state in place rather than forcing it to
      // false.
      return;
    }

    baseAI.SetHuntPlayer(hunt);
  }

  internal static void ShowMsg(string s)
  {
    Console.instance.Print(s);
    s.Info();
  }
}
