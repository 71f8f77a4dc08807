/*
 * Two Harmony patches, both driven by the synced entries in the nested Configs class, change boss
 * loot and the lifetime of dropped items. The postfix on CharacterDrop.GenerateDropList edits the
 * finished drop list in place. For each listed item, it sets the stack count to the number of
 * players near the dropping character. The transpiler on ItemDrop.TimedDestruction swaps the fixed
 * 3600-second despawn constant for a call that works out the time from the configured days and the
 * environment's day length. Both read config values each time they run, so changed settings apply
 * to later drops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Zen;
using Zen.Lib;
using Zen.Lib.Config;

// Description:
// Loot Items Per Player: Ensures that loot items are dropped one per player that triggered the boss.
// ie. if two players trigger the boss, then two copies of the specified loot items are dropped.

#nullable disable
// ReSharper disable once CheckNamespace
namespace GalvoVio.Sections;

[SuppressMessage("ReSharper", "StringLiteralTypo")]
[SuppressMessage("ReSharper", "UnusedVariable")]
[SuppressMessage("ReSharper", "InconsistentNaming")]
[SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
[SuppressMessage("ReSharper", "IdentifierTypo")]
[SuppressMessage("ReSharper", "LocalVariableHidesMember")]
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
[SuppressMessage("ReSharper", "RedundantExplicitArrayCreation")]
[SuppressMessage("ReSharper", "InvertIf")]
[SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Global")]
[SuppressMessage("ReSharper", "CheckNamespace")]
[SuppressMessage("ReSharper", "BadPreprocessorIndent")]
[SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Local")]
[PublicAPI]
[HarmonyPatch]
internal static class Loot
{
    #region Patches

    
    /// <summary>
    /// Runs after the original method, and __result is the list the game then spawns from, so
    /// replacing its entries changes what actually drops.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static void CharacterDrop_GenerateDropList(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        if (!Configs.LootItemsPerPlayer.Value) return;

        // The Max with 1 means a listed item is still dropped once when nobody is inside the
        // horizontal range, rather than zero times.
        int numPlayers = Mathf.Max(1, Player.GetPlayersInRangeXZ(__instance.transform.position, Configs.LootDropPlayerRange.Value));

        // An indexed loop is used because entries are replaced by position; the list length never
        // changes here.
        for (int i = 0; i < __result.Count; i++)
        {
            GameObject itemPrefab = __result[i].Key;
            
            // Items not named in Loot Items keep the count that vanilla rolled.
            if (!Configs.LootItems.Value.Contains(itemPrefab.name, true)) continue;

            // KeyValuePair is immutable, so a new pair replaces the entry. The count is
            // overwritten, not multiplied: with 3 players in range the item drops 3 times,
            // whatever vanilla rolled.
            __result[i] = new KeyValuePair<GameObject, int>(itemPrefab, numPlayers);
            Logging<Plugin>.Info($"Drop {itemPrefab.name} per player x{numPlayers}");
        }
    }
    

    /// <summary>
    /// Very low priority places this transpiler late in Harmony's ordering, so it works on the IL
    /// as other patches left it.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
    [HarmonyPriority(Priority.VeryLow)]
    [UsedImplicitly]
    private static IEnumerable<CodeInstruction> ItemDrop_TimedDestruction(IEnumerable<CodeInstruction> codes)
    {
        // Every instruction that loads the 3600 literal is rewritten in place, so nothing is
        // inserted or removed.
        return codes.Manipulator(IsVanillaDuration, c =>
        {
            // A call with no arguments pushes one value, just as the constant load did, so the
            // instructions around it stay valid.
            c.opcode = OpCodes.Call;
            c.operand = ((Func<float>)GetDespawnTime).Method;
        });

        // Both the single- and double-precision forms of the literal are matched.
        static bool IsVanillaDuration(CodeInstruction c) =>
            c.Is(OpCodes.Ldc_R8, 3600f) || c.Is(OpCodes.Ldc_R4, 3600f);

        // getter method for the injected call
        static float GetDespawnTime()
        {
            int days = Configs.LootDespawnDays.Value;
            // Worked case: with 2 days and a day length of 1200 seconds, the result is 2400
            // seconds. With 0 days, the vanilla 3600 is returned unchanged.
            float despawnTime = days > 0 ? days * EnvMan.instance.m_dayLengthSec : 3600f;
            Logging<Plugin>.Debug($"Item despawn time: {despawnTime}s");
            return despawnTime;
        }
    }

    #endregion Patches


    #region Configurations

    private static class Configs
    {
        private const string SECTION_LOOT = "Loot";

        /// <summary>
        /// The names in this list are the prefab names that the drop-list postfix matches against.
        /// </summary>
        public static readonly ConfigEntry<StringList> LootItems = Config.Define(
            sync: true,
            section: SECTION_LOOT,
            name: "Loot Items",
            defaultValue: StringList.Empty,
            description:
            $"""
             Comma separated list of items to drop per player.
             Hildir's Quest items: chest_hildir1, chest_hildir2, chest_hildir3
             NOTE: Hildir's Quest items are not enabled by default because 
             Quest Keys are flagged by proximity to the trader when turning in a chest.
             However, the item names are provided here for reference if desired.
             """
        );

        public static readonly ConfigEntry<bool> LootItemsPerPlayer = Config.Define(
            sync: true,
            section: SECTION_LOOT,
            name: "Loot Items - Per Player",
            defaultValue: false,
            description:
            """
            Drop one Loot Item per player in range so that everyone can have a copy.
            """
        );

        /// <summary>
        /// Radius passed to Player.GetPlayersInRangeXZ around the dropping character; accepted
        /// values run from 10 to 100.
        /// </summary>
        public static readonly ConfigEntry<float> LootDropPlayerRange = Config.Define(
            sync: true,
            section: SECTION_LOOT,
            name: "Player Range",
            defaultValue: 25f,
            Config.AcceptRange(10f, 100f),
            "Range to check for players around the area when dropping loot per player."
        );

        /// <summary>
        /// Accepted values run from 0 to 10; only values above 0 switch to day-based timing.
        /// </summary>
        public static readonly ConfigEntry<int> LootDespawnDays = Config.Define(
            sync: true,
            section: SECTION_LOOT,
            name: "Item Despawn Days",
            defaultValue: 2,
            Config.AcceptRange(0, 10),
            """
            Items despawn if they are in the wild after this many days. (Vanilla: 3600s aka 2days)
            This opton changes the item despawn timer to use the environment's day duration instead of a fixed constant 3600s.
            If set to 0 will disable this option and revert to vanilla's default static value of 3600s.
            (NOTE: If ZenRaids is installed then items are protected by firelight)
            """
            
        );
    }

    #endregion Configurations
}
