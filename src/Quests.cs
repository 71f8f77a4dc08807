/*
 * Makes the quest keys listed in the config belong to each player instead of the whole world, when
 * per-player quests are on. A postfix on conditional objects recomputes their visibility through
 * GetKey. A transpiler rewrites the global-key reads and writes inside some trader methods into
 * calls to GetKey and SetKey. ActiveTrader records which trader is running UseItem or Interact, so
 * those helpers can tell whether that trader is listed. SetKey broadcasts the key with a center
 * position, and other clients within range add it too, so RegisterRPC must run before keys are
 * shared.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Zen.Lib;
using Zen.Lib.Config;

namespace GalvoVio.Sections;

[HarmonyPatch]
internal static class Quests
{
  internal static void RegisterRPC()
  {
    // The handler's first parameter receives the routed sender id, followed by the Vector3 and
    // string payload.
    ZRoutedRpc.instance.Register<Vector3, string>("RPC_SetKeyProximity", RPC_SetKeyProximity);
  }

  internal static void Shutdown()
  {
    if (ZRoutedRpc.instance != null)
    {
      // Only unregisters when a routed RPC instance still exists.
      ZRoutedRpc.instance.Unregister("RPC_SetKeyProximity");
    }
  }

  private static bool IsPerPlayerQuestKey(string key) => Configs.QuestKeys.Value.Contains(key, true);

  private static void SetKey(string key)
  {
    // The feature being off, or a key not in the list, falls back to the world-wide global key, as
    // vanilla does.
    if (!Configs.PerPlayerQuests.Value || !IsPerPlayerQuestKey(key))
    {
      ZoneSystem.instance.SetGlobalKey(key);
      return;
    }

    var player = Player.m_localPlayer;
    player.AddUniqueKey(key);
    // A range of zero turns off sharing, leaving the key on the acting player alone.
    if (Configs.QuestKeyRange.Value <= 0)
    {
      return;
    }

    Vector3 rpcCenter;
    if (ActiveTrader.IsAllowed(out var trader))
    {
      // if using a trader, all players near the trader will benefit from this quest
      rpcCenter = trader.transform.position;
    }
    else
    {
      // if reading notes, turning in guardian power, etc...
      // all players near the player in context will benefit, within reason
      rpcCenter = player.transform.position;
    }
    // Broadcast to every peer, including this one; the handler filters out the sender and the
    // dedicated server.
    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_SetKeyProximity", rpcCenter, key);
  }

  private static void RPC_SetKeyProximity(long sender, Vector3 position, string key)
  {
    // A dedicated server has no local player to add keys to.
    if (ZNet.instance.IsDedicated()) return;
    // Nor has a client while it loads or respawns.
    if (!Player.m_localPlayer) return;
    // Skips this client's own broadcast, since SetKey already added the key here.
    if (ZDOMan.GetSessionID() == sender) return;
    // Each receiving client applies its own config, not the sender's.
    if (!Configs.PerPlayerQuests.Value || !IsPerPlayerQuestKey(key)) return;
    // The comparison is strict: with range 20, a player 19.9 away gets the key and one exactly 20
    // away does not.
    if (Player.m_localPlayer.DistanceTo(position) < Configs.QuestKeyRange.Value)
    {
      Player.m_localPlayer.AddUniqueKey(key);
    }
  }

  private static bool GetKey(string key)
  {
    // With no trader active, IsAllowed is true and the player key is used; with an unlisted trader
    // active, the global key is read instead.
    if (!Configs.PerPlayerQuests.Value || !ActiveTrader.IsAllowed() || !IsPerPlayerQuestKey(key))
    {
      return ZoneSystem.instance.GetGlobalKey(key);
    }

    // Returns false when there is no local player.
    return Player.m_localPlayer && Player.m_localPlayer.HaveUniqueKey(key);
  }

  /// <summary>
  /// For Conditional placed objects, such as a gate, way marker, etc...
  /// </summary>
  [HarmonyPostfix]
  [HarmonyPatch(typeof(ConditionalObject), nameof(ConditionalObject.ShouldBeVisible))]
  private static void ConditionalObject_ShouldBeVisible(ConditionalObject __instance, ref bool __result)
  {
    // The vanilla result is only replaced for per-player keys; other conditions keep the original
    // answer.
    var key = __instance.m_globalKeyCondition;
    if (!key.IsNullOrWhiteSpace() && IsPerPlayerQuestKey(key))
    {
      __result = GetKey(__instance.m_globalKeyCondition);
    }
  }
  
  /// <summary>
  /// Vanilla code pushes ZoneSystem.instance, then the key string, then callvirts Get/SetGlobalKey.
  /// Turning the instance getter into a nop leaves only the string on the stack, which matches the
  /// static GetKey(string) and SetKey(string) that replace the callvirts.
  /// </summary>
  private static IEnumerable<CodeInstruction> GlobalToPlayerKeys(IEnumerable<CodeInstruction> codes)
  {
    // ReSharper disable once InconsistentNaming
    static bool GetGlobalKey(CodeInstruction c)
    {
      // Matches only the overload taking a single string.
      var getGlobalKey = AccessTools.DeclaredMethod(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey),
        new[] { typeof(string) });
      return c.opcode == OpCodes.Callvirt && Equals(c.operand, getGlobalKey);
    }

    // ReSharper disable once InconsistentNaming
    static bool SetGlobalKey(CodeInstruction c)
    {
      var setGlobalKey = AccessTools.DeclaredMethod(typeof(ZoneSystem), nameof(ZoneSystem.SetGlobalKey),
        new[] { typeof(string) });
      return c.opcode == OpCodes.Callvirt && Equals(c.operand, setGlobalKey);
    }

    // ReSharper disable once InconsistentNaming
    static void GetPlayerKey(CodeInstruction c)
    {
      Func<string, bool> f = GetKey;
      // Call instead of callvirt because the target is static and no instance is on the stack.
      c.opcode = OpCodes.Call;
      c.operand = f.Method;
    }

    // ReSharper disable once InconsistentNaming
    static void SetPlayerKey(CodeInstruction c)
    {
      Action<string> f = SetKey;
      c.opcode = OpCodes.Call;
      c.operand = f.Method;
    }

    // ReSharper disable once InconsistentNaming
    static bool ZoneSystemInstance(CodeInstruction c)
    {
      var instance = AccessTools.PropertyGetter(typeof(ZoneSystem), nameof(ZoneSystem.instance));
      return c.opcode == OpCodes.Call && Equals(c.operand, instance);
    }

    // The instance getter is removed first, so the stack shape fits the swapped static calls.
    return codes
      .Manipulator(ZoneSystemInstance, ReplaceWithNop)
      .Manipulator(GetGlobalKey, GetPlayerKey)
      .Manipulator(SetGlobalKey, SetPlayerKey);
  }

  /// <summary>
  /// Mutating the instruction in place keeps any labels or blocks attached to it, and keeps the
  /// instruction count unchanged.
  /// </summary>
  internal static void ReplaceWithNop(CodeInstruction c)
  {
    c.opcode = OpCodes.Nop;
    c.operand = null;
  }

  public static class Configs
  {
    private const string SECTION_QUESTS = "Quests";
    public static readonly ConfigEntry<bool> PerPlayerQuests;
    public static readonly ConfigEntry<StringList> QuestKeys;
    public static readonly ConfigEntry<float> QuestKeyRange;
    public static readonly ConfigEntry<StringList> QuestTraders;

    static Configs()
    {
      PerPlayerQuests = Config.Define(true, SECTION_QUESTS, "Active Per Player",
        true,
        "Quests such as Hidler's Quest are per player instead of worldwide. (Vanilla: false)");

      QuestKeys = Config.Define(true, SECTION_QUESTS, "Quest Keys",
        new StringList { "Hildir1", "Hildir2", "Hildir3" },
        "Comma separated list conditional keys used to flag quest status.\r\n" +
        "Normally these are global keys, define them here to treat them as per player keys instead.\r\n" +
        "NOTE: when debugging you can manually add/remove these keys to your player keys.\r\n" +
        "However, you will need to leave the area for the scene to reload before you can see the changes.\r\n" +
        "You can view the active keys via the vanilla console command: listkeys\r\n" +
        "Google for more info on vanilla key commands.");

      // Accepted values run from 0 to 100.
      QuestKeyRange = Config.Define(true, SECTION_QUESTS, "Quest Key Range",
        20f,
        Config.AcceptRange(0.0f, 100.0f),
        "When performing an action that applies a Quest Key, such as turning in a quest item, \r\n" +
        "all players in the area will also be flagged with the key.\r\n" +
        "This way you have the option to share rewards without duplicating quest loot.\r\n" +
        "Instead, replicate the reward flag to all players nearby when turning in a quest item.\r\n" +
        "Set to 0 to disable this feature.");

      // The description reads QuestKeys' definition, so QuestKeys must be defined before this
      // entry.
      QuestTraders = Config.Define(true, SECTION_QUESTS, "Quest Traders",
        new StringList { "Hildir" },
        $"Comma separated list of traders which give quests which use {QuestKeys.Definition.Key}\r\n" +
        $"They have inventories determined by {QuestKeys.Definition.Key}\r\n" +
        "Normally the global keys are checked.  This will force them to use per player keys instead.");
    }
  }

  [HarmonyPatch]
  private static class ActiveTrader
  {
    /// <summary>
    /// Holds the trader only between the prefix and postfix of UseItem or Interact, and is null
    /// otherwise.
    /// </summary>
    private static Trader _trader;

    public static bool IsAllowed()
    {
      return IsAllowed(out _);
    }

    public static bool IsAllowed(out Trader trader)
    {
      trader = null;
      // Unity's bool conversion treats destroyed objects as null as well.
      if (!_trader)
      {
        // nobody trading, keys are self-contained
        return true;
      }

      trader = _trader;
      var prefabName = _trader.gameObject.GetPrefabName();
      // The trader's prefab name must appear in QuestTraders for per-player keys to apply.
      return Configs.QuestTraders.Value.Contains(prefabName, true);
    }

    /// <summary>
    /// GetAvailableItems is transpiled but not wrapped here, so its GetKey calls see a trader only
    /// while UseItem or Interact is running on the stack.
    /// </summary>
    [UsedImplicitly]
    private static IEnumerable<MethodInfo> TargetMethods()
    {
      // purchasing an item
      yield return AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.UseItem));
      // did I unlock/purchase everything allowed already?
      yield return AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.Interact));
    }

    [UsedImplicitly]
    private static void Prefix(Trader __instance)
    {
      // Set before the original runs, so any SetKey or GetKey inside it sees this trader.
      _trader = __instance;
    }

    [UsedImplicitly]
    private static void Postfix(Trader __instance)
    {
      _trader = null;
    }
  }

  [HarmonyPatch]
  private static class TraderTranspiler
  {
    [UsedImplicitly]
    private static IEnumerable<MethodInfo> TargetMethods()
    {
      // purchasing an item
      yield return AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.UseItem));
      // did I unlock/purchase everything allowed already?
      yield return AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.GetAvailableItems));
    }

    [UsedImplicitly]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes)
    {
      // The same rewrite serves both methods: UseItem both reads and sets keys, while
      // GetAvailableItems only reads them.
      return GlobalToPlayerKeys(codes);
    }
  }
}
