/*
 * Applies server-configured crafting and teleport rules to game data, and patches game methods so
 * those rules take effect. Init disables matching recipes and pieces. It then sets each item
 * prefab's teleportable flag, either from the deny and allow lists or, when the exclusive list has
 * entries, from membership in that list alone. Harmony patches read the same Configs entries on
 * every call. A prefix takes over Inventory.IsTeleportable in exclusive mode, and transpilers
 * rewrite the refine flow so a failed upgrade can downgrade the item instead of destroying it and
 * needs no free slot. Another prefix can replace the upgrade roll with a fresh random value.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Zen;
using Zen.Lib;
using Zen.Lib.Config;

namespace GalvoVio.Sections
{
    [HarmonyPatch]
    static class CraftTeleportRules
    {
        /// <summary>
        /// The static constructor defines every entry on first access to any field, all under one
        /// section name so they group together in the config file.
        /// </summary>
        static class Configs
        {
            const string SECTION_CRAFT_TELEPORT = "Craft / Teleport";

            public static readonly ConfigEntry<bool> CraftRefineUseGlobalRandomness;
            public static readonly ConfigEntry<bool> CraftRefineDowngradeEnabled;
            public static readonly ConfigEntry<int> CraftRefineDowngradeLevels;
            public static readonly ConfigEntry<StringList> CraftItemsDeny;
            public static readonly ConfigEntry<StringList> CraftPiecesDeny;
            public static readonly ConfigEntry<StringList> TeleportItemsDeny;
            public static readonly ConfigEntry<StringList> TeleportItemsAllow;
            public static readonly ConfigEntry<StringList> TeleportItemsExclusive;


            static Configs()
            {
                CraftRefineUseGlobalRandomness = Config.Define(true, SECTION_CRAFT_TELEPORT, "Craft Refine - Global Randomness",
                    false, "Use a globally generated random number on every roll of the Forge of Potential.\r\n" +
                    "Vanilla uses a mechanism of saving the pRNG seed for each item indepedently to avoid save scumming.\r\n" +
                    "[NOTE: in single player games this option enables save scumming rerolls, in multiplayer with Server Characters the server saves the character so it isn't an issue]\r\n" +
                    "[Vanilla: false]");

                CraftRefineDowngradeEnabled = Config.Define(true, SECTION_CRAFT_TELEPORT, "Craft Refine - Downgrade Enabled",
                    false, "Downgrade items instead of destroying them when you fail at the Forge of Potential.\r\n" +
                    "[Vanilla: false]");

                // AcceptRange limits the value to -1 through 10. InterceptDowngradeLevel treats
                // any negative value as a reset to level 1 and 0 as no loss.
                CraftRefineDowngradeLevels = Config.Define(true, SECTION_CRAFT_TELEPORT, "Craft Refine - Downgrade Levels",
                    1, Config.AcceptRange(-1, 10),
                    "When downgrade fails, remove this many levels from the item.\r\n" +
                    "NOTE: It will never drop below level 1.\r\n" +
                    "[Set to 0 to remove no levels]\r\n" +
                    "[Set to -1 to remove ALL levels and revert to level 1]\r\n" +
                    "[Vanilla: 1]");

                CraftItemsDeny = Config.Define(true, SECTION_CRAFT_TELEPORT, "Craft Items - Deny",
                    StringList.Empty, "List of items to remove from crafting.\r\n" +
                    "Recipies are removed and new instances of the item can't be crafted.\r\n" +
                    "However, any existing items will still remain.  Additionlly any loot drops of the item will still be possible.\r\n" +
                    "[reboot required for changes to take effect]");

                CraftPiecesDeny = Config.Define(true, SECTION_CRAFT_TELEPORT, "Craft Pieces - Deny",
                    StringList.Empty, "List of pieces which can not be crafted.\r\n" +
                    "However, nocost flag will still allow them to be built. Existing instances of pieces will still remain.\r\n" +
                    "[reboot required for changes to take effect]");

                TeleportItemsDeny = Config.Define(true, SECTION_CRAFT_TELEPORT, "Teleport Items - Deny",
                    StringList.Empty, "List of items which CAN NOT be teleported.\r\n" +
                    "[reboot required for changes to take effect]");

                // The default list holds one entry, so that item is made teleportable unless
                // exclusive mode is on.
                TeleportItemsAllow = Config.Define(true, SECTION_CRAFT_TELEPORT, "Teleport Items - Allow",
                    new StringList() { "Ironpit" },
                    "List of items which CAN be teleported.\r\n" +
                    "Make items teleportable which would otherwise not be teleportable.\r\n" +
                    "Can be useful for example if you wanted to teleport refined metals but not ore:\r\n" +
                    "Copper, Tin, Bronze, Iron, Silver, BlackMetal, Flametal, FlametalNew\r\n" +
                    "[reboot required for changes to take effect]");

                // A single NONE entry, in any letter case, makes IsNothingAllowed true; any other
                // non-empty list is read as prefab names.
                TeleportItemsExclusive = Config.Define(true, SECTION_CRAFT_TELEPORT, "Teleport Items - Exclusive",
                    StringList.Empty,
                    "Exclusive list of item prefab names that are allowed to be teleported.\r\n" +
                    "If any items are defined it inverts the vanilla behavior of restricting items.\r\n" +
                    "Instead, only allow teleporting the items listed, all others are restricted.\r\n" +
                    "If you want to deny all items use the keyword: NONE  (Vanilla: Leave blank)\r\n" +
                    "Overrides the item allow/deny teleport rules.\r\n" +
                    "[restart required for changes to take effect]");
            }
        }


        /// <summary>
        /// True only for a list of exactly one entry equal to NONE ignoring case, so a list such as
        /// NONE plus Wood is an ordinary exclusive list naming both.
        /// </summary>
        static bool IsNothingAllowed =>
            Configs.TeleportItemsExclusive.Value.Count is 1
            && Configs.TeleportItemsExclusive.Value[0].ToUpperInvariant() is "NONE";


        /// <summary>
        /// Any non-empty exclusive list turns exclusive mode on; that mode bypasses the deny and
        /// allow lists in SetTeleportRules and takes over IsTeleportable.
        /// </summary>
        static bool IsExclusiveItems =>
            Configs.TeleportItemsExclusive.Value.Count > 0 || IsNothingAllowed;


        /// <summary>
        /// Runs on each config sync, and all three steps edit prefab data. Recipes and pieces are
        /// only ever disabled here, never re-enabled, so a name removed from a deny list stays in
        /// effect until a restart.
        /// </summary>
        internal static void Init()
        {
            DisableItems();
            DisablePieces();
            SetTeleportRules();
        }


        static void SetTeleportRules()
        {
            // Names not found in ObjectDB are skipped without a log entry, so a misspelt name has
            // no effect.
            void SetTeleport(string prefabName, bool state)
            {
                if (ObjectDB.instance.TryGetItemPrefab(prefabName, out var prefab) is false)
                {
                    return;
                }

                prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = state;
                Logging<Plugin>.Info($"AllowTeleport Item: {prefab.name} - {state}");
            }


            if (IsExclusiveItems)
            {
                InitExclusiveAllowItems();
                return;
            }

            // Deny runs before allow, so an item named in both lists ends up teleportable.
            foreach (var item in Configs.TeleportItemsDeny.Value)
            {
                SetTeleport(item, false);
            }

            foreach (var item in Configs.TeleportItemsAllow.Value)
            {
                SetTeleport(item, true);
            }
        }


        static void DisableItems()
        {
            // An empty deny list skips the scan over every recipe.
            if (Configs.CraftItemsDeny.Value.Count is 0)
            {
                return;
            }

            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                // A recipe without an item is checked under an empty name.
                string prefabName = recipe.m_item?.GetPrefabName() ?? string.Empty;

                if (Configs.CraftItemsDeny.Value.Contains(prefabName, true) is false)
                {
                    continue;
                }
                // Only the recipe is switched off; the item prefab stays, so existing copies and
                // loot drops remain.
                recipe.m_enabled = false;
                Logging<Plugin>.Info($"NoCraft Item: {prefabName}");
            }
        }


        static void DisablePieces()
        {
            foreach (var name in Configs.CraftPiecesDeny.Value)
            {
                // Names missing from ZNetScene, or prefabs without a Piece component, are skipped
                // silently.
                if (ZNetScene.instance.GetPrefab(name) is GameObject prefab
                    && prefab.TryGetComponent(out Piece piece))
                {
                    piece.m_enabled = false;
                    Logging<Plugin>.Info($"NoCraft Piece: {piece.name}");
                }
            }
        }


        static void InitExclusiveAllowItems()
        {
            // Every item with an ItemDrop is set, not just the listed ones, so unlisted items
            // become non-teleportable. With the NONE keyword, no prefab matches unless one is
            // literally named NONE.
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                if (prefab.TryGetComponent<ItemDrop>(out var item))
                {
                    item.m_itemData.m_shared.m_teleportable
                        = Configs.TeleportItemsExclusive.Value.Contains(prefab.name, true);
                }
            }
        }


        #region events


        /// <summary>
        /// Subscribed to the language-changed event in Plugin, so the override is written again
        /// whenever the language changes.
        /// </summary>
        public static void UpdateTranslations(string language)
        {
            if (IsExclusiveItems)
            {
                // Change the "Teleportation failed, missing link" message
                Localization.instance.m_translations["item_noteleport"] = "$item_teleport".Localize();
            }
        }


        #endregion


        #region impl general


        /// <summary>
        /// Setting __runOriginal to false skips the game's own check in exclusive mode; outside it,
        /// the original runs untouched.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
        static void Inventory_IsTeleportable(Inventory __instance, ref bool __result, ref bool __runOriginal)
        {
            if (IsExclusiveItems is false)
            {
                return;
            }

            __runOriginal = false;

            var items = __instance.m_inventory;
            // With NONE, any non-empty inventory fails. An empty one falls through to All below,
            // which returns true for an empty sequence, so a player carrying nothing can still
            // teleport.
            if (items.Count > 0 && IsNothingAllowed)
            {
                __result = false;
                return;
            }

            var allowItems = Configs.TeleportItemsExclusive.Value;
            // Every item's prefab name must be listed; for example, two items where one is
            // unlisted gives false.
            __result = items.All(item => allowItems.Contains(item.GetPrefabName(), true));
        }


        #endregion


        #region impl vanilla UI experience

        /// <summary>
        /// Very low priority makes this run after other transpilers. Each ldfld of m_teleportable
        /// becomes a call that consumes the same SharedData reference and pushes a bool, so the
        /// stack shape is unchanged.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPriority(Priority.VeryLow)]
        static IEnumerable<CodeInstruction> InventoryGrid_UpdateGui(IEnumerable<CodeInstruction> codes)
        {
            var fieldTeleportable = AccessTools.DeclaredField(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_teleportable));
            Func<ItemDrop.ItemData.SharedData, bool> intercept = InterceptTeleportable;

            return codes.Manipulator(
                c => c.Is(OpCodes.Ldfld, fieldTeleportable),
                c =>
                {
                    c.opcode = OpCodes.Call;
                    c.operand = intercept.Method;
                }
            );

            // intercept
            bool InterceptTeleportable(ItemDrop.ItemData.SharedData shared)
            {
                // In exclusive mode the grid treats every item as teleportable; the actual
                // blocking happens in the IsTeleportable prefix.
                if (shared.m_teleportable || IsExclusiveItems)
                {
                    return true;
                }

                return false;
            }
        }

        #endregion


        #region impl crafting/refining


        /// <summary>
        /// Makes three rewrites: a call inserted right after the m_shared.m_breakChance load
        /// replaces that value; each ldloc.0, ldc.i4.2, sub run has its sub replaced by a call; and
        /// every load of the failed-upgrade message key is swapped. A missing break-chance sequence
        /// throws and aborts the patch.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        static IEnumerable<CodeInstruction> InventoryGui_DoCrafting(IEnumerable<CodeInstruction> codes)
        {
            Func<float, float> interceptBreakChance = InterceptBreakChance;
            Func<int, int, int> interceptDowngradeLevel = InterceptDowngradeLevel;

            var matchers = new CodeMatch[]
                {
                    new CodeMatch(OpCodes.Ldfld, AccessTools.DeclaredField(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared))),
                    new CodeMatch(OpCodes.Ldfld, AccessTools.DeclaredField(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_breakChance))),
                };

            return new CodeMatcher(codes)
                .MatchEndForward(matchers)
                .ThrowIfInvalid("Unable to match IL sequence: sequenceBreakChance")
                .Advance(1)
                .Insert(new CodeInstruction(OpCodes.Call, interceptBreakChance.Method))
                .Start()
                .MatchEndForward(new CodeMatch[]
                {
                    new CodeMatch(OpCodes.Ldloc_0),
                    new CodeMatch(OpCodes.Ldc_I4_2),
                    new CodeMatch(OpCodes.Sub),
                })
                .Repeat(m =>
                {
                    // Replacing the sub with the call makes the two operands already on the stack
                    // become currentLevel and vanillaDowngradeLevels, which is 2 at every matched
                    // site.
                    m.Set(OpCodes.Call, interceptDowngradeLevel.Method);
                })
                .InstructionEnumeration()
                .Manipulator(
                    c => c.Is(OpCodes.Ldstr, "$msg_upgrader_failed"),
                    c =>
                    {
                        c.operand = "$msg_upgrader_fail";
                    }
                );


            // intercept
            float InterceptBreakChance(float vanillaBreakChance)
            {
                // With downgrade enabled, the loaded break chance becomes float.MinValue, the
                // lowest value a float can hold.
                if (Configs.CraftRefineDowngradeEnabled.Value is false)
                {
                    return vanillaBreakChance;
                }

                return float.MinValue;
            }


            // intercept
            int InterceptDowngradeLevel(int currentLevel, int vanillaDowngradeLevels)
            {
                if (Configs.CraftRefineDowngradeEnabled.Value is false)
                {
                    // The disabled path keeps the vanilla subtraction of 2 but clamps at 1; for
                    // example, level 2 gives max(0, 1) = 1.
                    return Mathf.Max(currentLevel - vanillaDowngradeLevels, 1);
                }

                // Worked example at level 5: config 1 gives 5 - 2 = 3, config 0 gives 5, and
                // config -1 gives max(0, 1) = 1. Config 10 at level 5 also clamps to 1.
                int configLevels = Configs.CraftRefineDowngradeLevels.Value;
                var downgradeLevels = configLevels switch
                {
                    > 0 => configLevels + 1, // remove 2+ (total) because we are decrementing 1 before this section (1+configLevels) 
                    0 => 0, // remove 0 so we cancel out the decrement
                    _ => currentLevel // remove all levels so we pass the level in as the downgrade levels
                };
                return Mathf.Max(currentLevel - downgradeLevels, 1);

            }
        }


        /// <summary>
        /// Inserts a call right after the first GetEmptySlots call, so its result passes through
        /// Intercept. With downgrade enabled the free-slot count becomes int.MaxValue, so any space
        /// check against it passes. A missing match throws.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        static IEnumerable<CodeInstruction> InventoryGui_OnCraftPressed(IEnumerable<CodeInstruction> codes)
        {
            int Intercept(int vanillaEmptySlots)
            {
                if (Configs.CraftRefineDowngradeEnabled.Value is false)
                {
                    return vanillaEmptySlots;
                }

                // we don't need inventory space
                return int.MaxValue;
            }
            Func<int, int> intercept = Intercept;

            return new CodeMatcher(codes)
                .MatchEndForward(new CodeMatch[]
                {
                    new CodeMatch(OpCodes.Callvirt, AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.GetEmptySlots)))
                })
                .ThrowIfInvalid("Unable to match IL sequence")
                .Advance(1)
                .Insert(new CodeInstruction(OpCodes.Call, intercept.Method))
                .InstructionEnumeration();
        }


        /// <summary>
        /// Each load of the warning key becomes a call with no arguments that pushes a string, so
        /// the stack is unchanged while the key is picked from the current config on every run.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        static IEnumerable<CodeInstruction> InventoryGui_UpdateRecipe(IEnumerable<CodeInstruction> codes)
        {
            Func<string> swapTranslation = SwapTranslation;

            return codes.Manipulator(
                c => c.Is(OpCodes.Ldstr, "$inventory_upgraderwarning"),
                c =>
                {
                    c.opcode = OpCodes.Call;
                    c.operand = swapTranslation.Method;
                }
            );

            // intercept
            string SwapTranslation()
            {
                if (Configs.CraftRefineDowngradeEnabled.Value is false)
                {
                    return "$inventory_upgraderwarning";
                }

                return "$inventory_upgraderwarning_damage";
            }
        }


        /// <summary>
        /// Returning false skips the game's roll and uses __result; returning true keeps the game's
        /// per-item seeded roll.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetItemUpgradeChance))]
        static bool Player_GetItemUpgradeChance(ref float __result)
        {
            if (Configs.CraftRefineUseGlobalRandomness.Value is false)
            {
                return true;
            }

            // Folds the 16 GUID bytes into one 32-bit value by XOR of its four words, then divides
            // by uint.MaxValue to get a value from 0 to 1 inclusive. For example, rawRand =
            // uint.MaxValue / 2 gives about 0.5.
            byte[] b = System.Guid.NewGuid().ToByteArray();
            uint rawRand = BitConverter.ToUInt32(b, 0)
                ^ BitConverter.ToUInt32(b, 4)
                ^ BitConverter.ToUInt32(b, 8)
                ^ BitConverter.ToUInt32(b, 12);
            float finalRand = (float)(rawRand / (double)uint.MaxValue);

            __result = finalRand;
            return false;
        }


        #endregion
    }
}
