/*
 * Moves chosen progression flags from world-wide global keys onto each player's own unique keys.
 * Transpilers on Trader.UseItem, Trader.GetAvailableItems and BossStone.SetActivated redirect
 * their ZoneSystem.GetGlobalKey and SetGlobalKey calls to GetKey and SetKey here. A postfix
 * applies the same per-player lookup to ConditionalObject visibility. Setting a per-player key
 * gives it to the local player and broadcasts a routed RPC, so that other clients within range add
 * the same key to their own player. The broadcast is only handled on clients where RegisterRPC has
 * run; Shutdown removes that registration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Zen;
using Zen.Lib;
using Zen.Lib.Config;

// Description:
// Makes quests and other object states per player, and shares state flags with players nearby.

#nullable disable
// ReSharper disable once CheckNamespace
namespace GalvoVio.Sections;

[PublicAPI]
[HarmonyPatch]
internal static class Progression
{
    internal static void RegisterRPC()
    {
        // The RPC is registered under the method's name, which is the same string SetKey uses when
        // it invokes it.
        ZRoutedRpc.instance.Register<Vector3, string>(nameof(RPC_SetKeyProximity), RPC_SetKeyProximity);
    }
    
    internal static void Shutdown()
    {
        // The instance is checked first because the routed RPC system may already have been torn
        // down when this runs.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Unregister(nameof(RPC_SetKeyProximity));
    }

    #region Global to Personal Keys
    
    public static class Configs
    {
        private const string SECTION_PROGRESSION = "Progression";
        
        public static readonly ConfigEntry<bool> PerPlayer = Config.Define(
            sync: true,
            section: SECTION_PROGRESSION, 
            name: "Active Per Player", 
            defaultValue: true, 
            "Progression is per player instead of global. (Vanilla: false)\r\n" +
            "This affects things like quests, trader rewards, and end victory conditions.\r\n" +
            "[Ensures state flags are checked per player]"
        );
        
        /// <summary>
        /// Keys listed here bypass the per-player redirection and keep reading and writing the
        /// world's global keys.
        /// </summary>
        public static readonly ConfigEntry<StringList> AlwaysGlobalKeys = Config.Define(
            sync: true,
            section: SECTION_PROGRESSION, 
            name: "Always Global Keys", 
            defaultValue: StringList.Empty, 
            $"Comma separated list of any state keys that should always be treated as global when {PerPlayer.Definition.Key} is enabled."
        );

        /// <summary>
        /// An accepted range of 0 to 100; the RPC handler compares distance to it with a strict
        /// less-than.
        /// </summary>
        public static readonly ConfigEntry<float> QuestKeyRange = Config.Define(
            sync: true,
            section: SECTION_PROGRESSION, 
            name: "Replicate Key Range", 
            defaultValue: 20f, 
            Config.AcceptRange(0f, 100f),
            """
            When performing an action that applies a state flag, such as turning in a quest item, 
            all players in the area will also be flagged with the same key.
            This way you have the option to share rewards without duplicating effort.
            Instead, replicate the reward flag to all players nearby when turning in a quest item.
            Set to 0 to disable this feature.
            """
        );
    }

    /// <summary>
    /// Worked case: with per-player mode on, an unlisted key returns true and a listed key returns
    /// false; with the mode off, every key returns false.
    /// </summary>
    private static bool IsPerPlayerKey(string key) => 
        Configs.PerPlayer.Value && !Configs.AlwaysGlobalKeys.Value.Contains(key, true);

    private static void SetKey(string key)
    {
        // Global keys follow the vanilla path, and no broadcast is sent for them.
        if (!IsPerPlayerKey(key)) 
        {
            ZoneSystem.instance.SetGlobalKey(key);
            return;
        }
        
        // set personal key
        Player.m_localPlayer.AddUniqueKey(key);
        
        // With the range at 0, the key stays on the setting player alone.
        if (Configs.QuestKeyRange.Value <= 0f) return;

        Vector3 position = Player.m_localPlayer.transform.position;
        // Everybody also routes the call back to the sender, which the handler filters out with
        // the session check.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, nameof(RPC_SetKeyProximity), position, key);
    }

    /// <summary>
    /// Unify key flags to appear as per player not global for players in proximity.
    /// This avoids needing to do the same boss battle/quest multiple times.
    /// </summary>
    private static void RPC_SetKeyProximity(long sender, Vector3 position, string key)
    {
        // a dedicated server has no local player
        if (ZNet.instance.IsDedicated()) return;
        // nor has a client while it loads or respawns
        if (!Player.m_localPlayer) return;
        
        // if this is its own broadcast
        if (ZDOMan.GetSessionID() == sender) return;

        // Worked case: with a range of 20, a player exactly 20 metres from the setting player's
        // position is not flagged.
        if (Player.m_localPlayer.DistanceTo(position) < Configs.QuestKeyRange.Value)
        {
            Player.m_localPlayer.AddUniqueKey(key);
        }
    }

    private static bool GetKey(string key)
    {
        // Keys that are not per player read the world's global key, exactly as the patched method
        // would have.
        if (!IsPerPlayerKey(key)) return ZoneSystem.instance.GetGlobalKey(key);

        // read personal key
        return Player.m_localPlayer && Player.m_localPlayer.HaveUniqueKey(key);
    }

    #endregion Global to Personal Keys


    #region Progression Synchronisation

    /// <summary>
    /// Only the result for per-player keys is overridden; objects with no key or a global key keep
    /// vanilla's answer.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ConditionalObject), nameof(ConditionalObject.ShouldBeVisible))]
    private static void ConditionalObject_ShouldBeVisible(ConditionalObject __instance, ref bool __result)
    {
        string key = __instance.m_globalKeyCondition;
        if (key.IsNullOrWhiteSpace()) return;
        if (!IsPerPlayerKey(key)) return;
        
        // The visibility result becomes the local player's personal key lookup.
        __result = GetKey(__instance.m_globalKeyCondition);
    }
    
    private static IEnumerable<CodeInstruction> GlobalToPlayerKeys(IEnumerable<CodeInstruction> codes)
    {
        // Each intercept takes an unused ZoneSystem first parameter. This matches the stack of the
        // instance call it replaces, the ZoneSystem plus the key, so the call can be swapped
        // without changing any other IL.
        bool GetKeyIntercept(ZoneSystem _, string key) => Progression.GetKey(key);
        void SetKeyIntercept(ZoneSystem _, string key) => Progression.SetKey(key);

        // Passing the single string parameter type selects the overload that takes only a key.
        MethodInfo originalGetKeyMethodInfo = AccessTools.DeclaredMethod(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new [] { typeof(string) });
        MethodInfo replacementGetKeyMethodInfo = ((Func<ZoneSystem, string, bool>)GetKeyIntercept).Method;
        
        MethodInfo originalSetKeyMethodInfo = AccessTools.DeclaredMethod(typeof(ZoneSystem), nameof(ZoneSystem.SetGlobalKey), new [] { typeof(string) });
        MethodInfo replacementSetKeyMethodInfo = ((Action<ZoneSystem, string>)SetKeyIntercept).Method;
        
        // Calls are replaced wherever they occur in the target method; a method with no such calls
        // comes back unchanged.
        return codes
            .MethodReplacer(originalGetKeyMethodInfo, replacementGetKeyMethodInfo)
            .MethodReplacer(originalSetKeyMethodInfo, replacementSetKeyMethodInfo);
    }

    [HarmonyPatch]
    [SuppressMessage("ReSharper", "BadPreprocessorIndent")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static class PerPlayerProgression
    {
        /// <summary>
        /// Harmony applies the shared transpiler below to each of the three methods returned here.
        /// </summary>
        [UsedImplicitly]
        private static IEnumerable<MethodInfo> TargetMethods() => new []
        {
            // TRADER
            AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.UseItem)),
            AccessTools.DeclaredMethod(typeof(Trader), nameof(Trader.GetAvailableItems)),

            // TROPHIES & TABLETS
            AccessTools.DeclaredMethod(typeof(BossStone), nameof(BossStone.SetActivated))
        };
        
        [UsedImplicitly]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes) => 
            Progression.GlobalToPlayerKeys(codes);
    }

    #endregion Progression Synchronisation
}
