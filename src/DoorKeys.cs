/*
 * Turns door keys into limited-use items: each successful door opening takes one durability point
 * from a matching key, and a key at zero no longer unlocks. InitKeys scans the scene prefabs for
 * doors with a key item and records each key prefab name in a shared set. It then gives those keys
 * durability, quality and repair settings and builds a repair/upgrade recipe, which UpdateRecipes
 * later inserts into the object database. The Harmony patches all consult that set: they degrade
 * keys when doors open, fail the key check when no usable key remains, re-apply settings to keys
 * entering an inventory, and extend tooltips. Shutdown removes the recipes again.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Zen;
using Zen.Lib;
using Zen.Lib.Config;
using static Jotunn.Configs.CraftingStations;
using static Jotunn.Managers.PrefabManager;

namespace GalvoVio.Sections
{
    [HarmonyPatch]
    internal static class DoorKeys 
	{ 
		#region Configs 
		public static class Configs
		{
			/// <summary>
			/// A value of 0 makes IsKeysUnlimited true, which makes every patch here return early
			/// and makes InitKeys stop before collecting any key names.
			/// </summary>
			public static readonly ConfigEntry<int> UsageLimit = Config.Define(true, "Door Keys", "Usage Limit", 0, Config.AcceptRange(0, 10),
				"Door keys break after this many uses.  [Set to 0 for infinite use] (Vanilla: 0)\r\n" +
				"This is the initial number of uses for level 1 keys. Upgrades add more uses.\r\n" +
				"[Default config settings do not require repair so that it works with vanilla serers. However, it is recommended to change this to 1 in single player or on modded servers for a more emergent experience]\r\n" +
				"[logout required for changes to take effect]");

			/// <summary>
			/// Read only when InitKeyRecipe builds a recipe and converted with ToRequirements, so
			/// recipes already created keep the resources they were built with.
			/// </summary>
			public static readonly ConfigEntry<StringList> UpgradeCost = Config.Define(true, "Door Keys", "Upgrade Cost", new StringList { "Iron:1:1", "Guck:1:1" },
				"Comma separated list of resource requirements for upgrading keys.\r\n" +
				"PrefabName:Cost:IncreasedCostPerLevel\r\n" +
				"[logout required for changes to take effect]");

			/// <summary>
			/// Copied to each key's m_maxQuality; a value of 1 makes CanUpgrade false, so the
			/// recipe is built disabled and without a crafting station, leaving repair only.
			/// </summary>
			public static readonly ConfigEntry<int> MaxQuality = Config.Define(true, "Door Keys", "Max Quality", 4, Config.AcceptRange(1, 9),
				"Max quality that door keys can be leveled up.  (Vanilla: 1)\r\n" +
				"Each level increases the number of uses by 1.\r\n" +
				"Set to 1 to disable upgrading keys.\r\n" +
				"[logout required for changes to take effect]");

			/// <summary>
			/// Becomes the recipe's m_minStationLevel and is shown in the tooltip only when above
			/// 1.
			/// </summary>
			public static readonly ConfigEntry<int> StationLevel = Config.Define(true, "Door Keys", "Station Level", 3, Config.AcceptRange(1, 7),
				"Minimum station level needed to repair keys.\r\n" +
				"NOTE: Upgrade requires +1 to this level\r\n" +
				"[logout required for changes to take effect]");

			/// <summary>
			/// Resolved with GetCraftingStation for both recipe stations and the tooltip; the value
			/// None turns off repair in InitKeyItem and blocks recipe creation for keys that can
			/// only be upgraded.
			/// </summary>
			public static readonly ConfigEntry<string> Station = Config.Define(true, "Door Keys", "Station", "Forge", GetAcceptableValueList(),
				"The station that can be used to repair and upgrade any keys that are NOT crafted, " +
				"such as keys dropped from monsters, or found in chests, or purchased.\r\n" +
				"If the key is crafted then it repairs and upgrades at the station that was used to craft it.\r\n" +
				"[logout required for changes to take effect]");

			/// <summary>
			/// Combined with a Station other than None to set the key's m_canBeReparied flag.
			/// </summary>
			public static readonly ConfigEntry<bool> Repairable = Config.Define(true, "Door Keys", "Repairable", true,
				"Keys can be repaired when broken. A broken key can not be used to open a door.\r\n" +
				"[This requires a " + Station.Definition.Key + "]\r\n" + 
				"[logout required for changes to take effect]");

			/// <summary>
			/// Names listed here make IsLimitedUseKey false even though they still enter KeyNames,
			/// so these keys get no durability setup, no recipe and are ignored by every patch.
			/// </summary>
			public static readonly ConfigEntry<StringList> IndestructibleDoorKeys = Config.Define(true, "Door Keys", "Indestructible Keys", StringList.Empty,
				"Comma separted list of item prefab names for Door Keys that should never break.\r\n" +
				"These keys will be ignored by the system.\r\n" +
				"[logout required for changes to take effect]");

			/// <summary>
			/// Consulted only in DegradeItem, at the moment a key reaches zero durability.
			/// </summary>
			public static readonly ConfigEntry<StringList> RemoveBrokenKeys = Config.Define(true, "Door Keys", "Remove Broken Keys", StringList.Empty,
				"Comma separated list of key prefab names.\r\n" +
				"Keys will be removed from the inventory when they break.\r\n" +
				"Any existing broken keys in your inventory will not be affected.\r\n" +
				"This will override the repair configs since the key will be erased when it breaks.\r\n" +
				"Example: CryptKey");
		}
		#endregion

		#region Private
		/// <summary>
		/// Prefab names of every distinct door key found by InitKeys, including indestructible
		/// ones; left empty in unlimited mode, so IsLimitedUseKey then returns false for
		/// everything.
		/// </summary>
		private static readonly HashSet<string> KeyNames = [];
        /// <summary>
        /// Recipes built by InitKeyRecipe and owned here, so RemoveUpgradeRecipes can take them out
        /// of ObjectDB and destroy them on re-init or shutdown.
        /// </summary>
        private static readonly List<Recipe> KeyRecipes = [];
        /// <summary>
        /// Key glyph prefixed to every tooltip extra this class sets.
        /// </summary>
        private static readonly string IconText = $"<size=2em><color={Zen.Lib.UIColor.ValheimTooltipTitle}>🗝</color></size>";

        private static bool IsKeysUnlimited => Configs.UsageLimit.Value == 0;

        /// <summary>
        /// After InitKeyItem this follows the MaxQuality config, so it is false exactly when the
        /// config is 1.
        /// </summary>
        private static bool CanUpgrade(ItemDrop.ItemData key)
            => key.m_shared.m_maxQuality > 1;

        private static bool CanRepair(ItemDrop.ItemData key)
            => key.m_shared.m_canBeReparied;

        internal static void Shutdown()
        {
            RemoveUpgradeRecipes();
        }

        #region Init
        /// <summary>
        /// Runs both on Shutdown and at the start of InitKeys, so re-initialising never leaves
        /// recipes from the previous configuration behind.
        /// </summary>
        private static void RemoveUpgradeRecipes()
        {
            foreach (var recipe in KeyRecipes)
            {
                // Remove recipes created on previous configuration
                ObjectDB.instance.m_recipes.Remove(recipe);
                Object.Destroy(recipe);
            }
            KeyRecipes.Clear();
        }

        /// <summary>
        /// UpdateRecipes can only insert recipes that this method left in KeyRecipes, so it needs
        /// to run first.
        /// </summary>
        public static void InitKeys()
        {
            Logging<Plugin>.Info("Setup door keys");

			RemoveUpgradeRecipes();

            // Cleared before the unlimited check so that unlimited mode leaves no key treated as
            // limited.
            KeyNames.Clear();

            if (IsKeysUnlimited)
            {
                Logging<Plugin>.Info("Usage limit set to infinite in configs");
                return;
            }

            // Look for door key items
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                // Locate doors
                var door = prefab.GetComponentInChildren<Door>();
                // Doors without a key item are not locked by a key and are skipped.
                if (door && door.m_keyItem)
                {
                    ItemDrop keyItem = door.m_keyItem;
                    var key = keyItem.GetPrefabName();
                    Logging<Plugin>.Info($"Door {prefab.name} has key: {key}");
                    // Several door prefabs can share one key; HashSet.Add returns false after the
                    // first, so each key prefab is set up only once.
                    if (!KeyNames.Add(key))
                    {
                        Logging<Plugin>.Info($"Key {key} already added, skipping");
                        continue;
                    }

                    // Checked after the name is recorded, so indestructible keys are known as keys
                    // but skipped here.
                    if (IsLimitedUseKey(key))
                    {
                        // Sets up the prefab's item data; key instances created later are set up
                        // again by the Inventory.AddItem patch.
                        InitKeyItem(keyItem.m_itemData);
                        InitKeyRecipe(keyItem);
                    }
                }
            }
        }//End InitKeys

        private static void InitKeyItem(ItemDrop.ItemData doorKey)
        {
            Logging<Plugin>.Info($"Setup the the door key: {doorKey.GetName()}");
            // Durability counts remaining uses: InitKeyItem sets a base of UsageLimit plus one per
            // quality level, and the existing durability is then capped at the resulting maximum.
            doorKey.m_shared.m_useDurability = true;
            doorKey.m_shared.m_maxDurability = Configs.UsageLimit.Value;
            doorKey.m_shared.m_canBeReparied = Configs.Repairable.Value &&
                                               Configs.Station.Value != Jotunn.Configs.CraftingStations.None;
            doorKey.m_shared.m_durabilityPerLevel = 1;
            doorKey.m_shared.m_maxQuality = Configs.MaxQuality.Value;

            //This cap is for older saves that may have a higher quality now than the configured max
            doorKey.m_durability = Mathf.Min(doorKey.m_durability, doorKey.GetMaxDurability());
        }

        /// <summary>
        /// Skips the recipe when the key cannot be repaired and there is no upgrade path. For
        /// example, Repairable false with MaxQuality 4 and Station Forge still gets an upgrade-only
        /// recipe.
        /// </summary>
        private static void InitKeyRecipe(ItemDrop doorKey)
        {
            string key = doorKey.GetPrefabName();
            Logging<Plugin>.Info($"Init limited use key recipe: {key}");
            if (!doorKey.m_itemData.m_shared.m_canBeReparied
                && (!CanUpgrade(doorKey.m_itemData) || Configs.Station.Value == Jotunn.Configs.CraftingStations.None))
            {
                Logging<Plugin>.Info($"{key} can not be repaired, not configured or no repair station defined.");
                return;
            }

            // Check for vanilla recipe
            Recipe recipe = ObjectDB.instance.GetRecipe(doorKey.m_itemData);
            // An existing recipe, such as one for a craftable key, is left as is, so that recipe's
            // own station handles repair and upgrade and nothing is added to KeyRecipes.
            if (recipe)
            {
                // Possibly vanilla recipe
                Logging<Plugin>.Info($"Recipe already exists: {key}");
                return;
            }

            Logging<Plugin>.Info($"Adding repair/upgrade recipe: {key}");
            bool upgradeable = CanUpgrade(doorKey.m_itemData);

            // Create custom recipe.
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = doorKey;
            // A repair-only recipe stays disabled with no crafting station, but keeps
            // m_repairStation so the key can still be repaired.
            recipe.m_enabled = upgradeable; 
            recipe.m_resources = Configs.UpgradeCost.Value.ToRequirements();
            // Stops this recipe from crafting new keys; it only upgrades existing ones.
            recipe.m_noCraftOnlyUpgrade = true;
            var station = Instance.GetCraftingStation(Configs.Station.Value);
            recipe.m_craftingStation = upgradeable ? station : null;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = Configs.StationLevel.Value;
            // Only stored here; UpdateRecipes adds it to ObjectDB.
            KeyRecipes.Add(recipe);
        }

		#endregion

		#region Implementation
		/// <summary>
		/// A null item counts as not limited, which the Door patches rely on for doors whose key
		/// item is unset.
		/// </summary>
		private static bool IsLimitedUseKey(this ItemDrop item)
        {
            return item != null && IsLimitedUseKey(item.GetPrefabName());
        }

        private static bool IsLimitedUseKey(this ItemDrop.ItemData itemData)
        {
            return itemData != null && IsLimitedUseKey(itemData.GetPrefabName());
        }

        /// <summary>
        /// A name is limited only if InitKeys recorded it and it is not listed as indestructible;
        /// null or blank names are never limited.
        /// </summary>
        private static bool IsLimitedUseKey(string prefabName)
        {
            if (prefabName.IsNullOrWhiteSpace())
                return false;

            return KeyNames.Contains(prefabName) && !Configs.IndestructibleDoorKeys.Value.Contains(prefabName, true);
        }

        private static ItemDrop.ItemData FindLimitedKey(this Inventory inventory, ItemDrop item)
        {
            if(!item)
                return null;

            return FindLimitedKey(inventory, item.GetPrefabName());
        }

        private static ItemDrop.ItemData FindLimitedKey(this Inventory inventory, ItemDrop.ItemData itemData)
        {
            if (itemData == null)
                return null;

            return FindLimitedKey(inventory, itemData.GetPrefabName());
        }

        /// <summary>
        /// Sorts by ascending durability and takes the first matching key above zero, so the most
        /// worn usable key is spent first and broken keys never count. With keys at 1 and 3 uses
        /// left, the one at 1 is returned.
        /// </summary>
        private static ItemDrop.ItemData FindLimitedKey(this Inventory inventory, string keyPrefabName)
        {
            if (!IsLimitedUseKey(keyPrefabName))
                return null;

            // Get keys with least uses first
            return inventory.GetAllItems()
                .OrderBy(item => item.m_durability)
                .FirstOrDefault(item => item.GetPrefabName() == keyPrefabName && item.m_durability > 0);
        }

        private static void DegradeItem(this Player player, ItemDrop.ItemData key)
        {
            Inventory playerInventory = player.GetInventory();

            // Clamping keeps durability between 0 and the maximum, so a key already at 0 stays
            // there.
            key.m_durability = Mathf.Clamp(key.m_durability - 1, 0, key.GetMaxDurability());
            // Marks the inventory as changed so the change in durability is picked up.
            playerInventory.Changed();

            if (key.m_durability > 0) 
                return;

            // Key is broken
            Logging<Plugin>.Info($"Item broke {key.GetName()}");
            player.Message(MessageHud.MessageType.Center, "$msg_broke".Localize(key.GetName()));

            // Removal happens only at the moment of breaking, so keys that were already broken
            // stay in the inventory.
            if (Configs.RemoveBrokenKeys.Value.Contains(key.GetPrefabName(), true))
            {
                Logging<Plugin>.Info($"Removing key {key.GetPrefabName()} from inventory");
                playerInventory.RemoveItem(key);
            }
        }

        private static void UseLimitedKey(this Player player, ItemDrop item)
        {
            player.UseLimitedKey(item.GetPrefabName());
        }

        /// <summary>
        /// Nothing happens when no usable key is found, for example when the door's key is not a
        /// limited one.
        /// </summary>
        private static void UseLimitedKey(this Player player, string keyPrefabName)
        {
            var key = player.GetInventory().FindLimitedKey(keyPrefabName);
            if (key != null)
                player.DegradeItem(key);
        }

        #endregion
        #region Patches

        /// <summary>
        /// Runs after the door's own interaction and spends a key only for a plain use that
        /// succeeded on a keyed door by a player; other characters never use up keys.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Door), nameof(Door.Interact))]
        static void Door_Interact(Door __instance, 
                                  Humanoid character, 
                                  bool hold, 
                                  bool alt, 
                                  bool __result)
        {
            if (IsKeysUnlimited)
                return;

            if (hold || alt)
                return;

            if (!__result)
                return;

            if (!__instance.m_keyItem)
                return;

            if (character is Player player)
            {
                player.UseLimitedKey(__instance.m_keyItem);
            }
        }

        /// <summary>
        /// Can only turn a true result into false when every matching key is broken; it never
        /// grants access the game denied.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Door), nameof(Door.HaveKey))]
        static void Door_HaveKey(Door __instance, Humanoid player, ref bool __result)
        {
            if (IsKeysUnlimited)
                return;

            if (!__instance.m_keyItem.IsLimitedUseKey())
                return;

            if (!__result)
                return;

            Inventory inventory = player.GetInventory();
            if (inventory.FindLimitedKey(__instance.m_keyItem) == null)
            {
                // no available keys for door - locked
                __result = false; 
            }
        }

        /// <summary>
        /// The Contains check keeps repeated calls from adding the same recipe twice.
        /// </summary>
        internal static void UpdateRecipes()
        {
            List<Recipe> recipes = ObjectDB.instance.m_recipes;

            Logging<Plugin>.Info($"UpgradeKeyRecipes Count: {KeyRecipes.Count}");
            foreach (var recipe in KeyRecipes)
            {
                // Attempt to add custom upgrade recipes
                Logging<Plugin>.Info($"Add recipe: {recipe.m_item.GetPrefabName()}");
                if (!recipes.Contains(recipe))
                    recipes.Add(recipe);
            }
        }

        /// <summary>
        /// Applies the key setup to each limited key item entering an inventory, which also caps
        /// durability on keys loaded with more than the current maximum.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), 
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) } )]
        static void Inventory_AddItem(Inventory __instance, ItemDrop.ItemData item)
        {
            if (IsKeysUnlimited)
                return;

            if (item.IsLimitedUseKey())
            {
                InitKeyItem(item);
            }
        }

        // Check for admin forced key durability change (right shift + right ctrl)
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        static void InventoryGui_Update(InventoryGui __instance)
        {
            HandleAdminForcedKeyDegrade();
        }

        /// <summary>
        /// Needs all of the following: an open inventory, a local player in god mode, an item being
        /// dragged, the key chord, and that the item is a limited key.
        /// </summary>
        private static void HandleAdminForcedKeyDegrade()
        {
            if (!InventoryGui.IsVisible())
                return;

            if (!Player.m_localPlayer || !Player.m_localPlayer.InGodMode())
                return;

            ItemDrop.ItemData dragItem = InventoryGui.instance.m_dragItem;
            if (dragItem == null)
                return;

            // Shift must be held while Control is checked for the frame it goes down, so one press
            // removes one use rather than one per frame.
            bool shiftCtrl = ZInput.GetKey(KeyCode.RightShift, true) && ZInput.GetKeyDown(KeyCode.RightControl, true);
            if (!shiftCtrl)
                return;

            if (!dragItem.IsLimitedUseKey())
                return;

            Logging<Plugin>.Warning($"ADMIN: {dragItem.GetPrefabName()} Removed Durability");
            Player.m_localPlayer.DegradeItem(dragItem);
        }

        /// <summary>
        /// Runs after the game builds the tooltip and adds the station and level needed for repair
        /// and upgrade.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) })]
        static void ItemData_GetTooltip(ItemDrop.ItemData __instance, ref string __result)
        {
            if (!__instance.IsLimitedUseKey())
                return;

            bool repairable = CanRepair(__instance);
            bool upgradeable = CanUpgrade(__instance);

            if (!repairable && !upgradeable)
            {
                // Keys that can be neither repaired nor upgraded only show the key icon.
                __instance.SetTooltipExtra(IconText);
                return;
            }

            var station = Instance.GetCraftingStation(Configs.Station.Value);
            string stationName = station ? station.m_name : string.Empty;
            // Without a resolvable station name the tooltip is left unchanged, with no icon
            // either.
            if (stationName.IsNullOrWhiteSpace())
                return;

            int level = Configs.StationLevel.Value;
            // Level 1 is implied, so only higher levels are shown.
            string levelText = level > 1 ? $" $msg_level {level}" : string.Empty;
            string upgradeText = upgradeable ? "$inventory_upgradebutton" : string.Empty;
            string repairText = repairable ? "$piece_repair" : string.Empty;
            string andText = repairable && upgradeable ? " / " : string.Empty;

            string extraText = $"{IconText}\n" +
                               $"\n" +
                               $"{repairText}{andText}{upgradeText}\n" +
                               $"{stationName}{levelText}";
            __instance.SetTooltipExtra(extraText);

            // Set tooltip repair station requirement
            string replace = $"$piece_repair: <color=orange>{stationName}</color>";
            // The $0 in the replacement writes the matched repair-level line back, so the station
            // line is inserted before each such line rather than replacing it.
            __result = Regex.Replace(__result, @"\$item_repairlevel.*\n?", $"{replace}\n$0");
        }
        #endregion
        #endregion
    }
}
