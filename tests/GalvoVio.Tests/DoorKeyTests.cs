/*
 * Tests the Door Keys settings: a usage limit gives keys a durability that each door opening
 * spends, worn keys are used first, broken keys can be removed or made indestructible, and keys
 * get a forge recipe for repair and upgrade. Most tests go through Limit, which applies the limit
 * and restarts the world. The setting handle is held by a using block for the length of the test.
 * The admin test simulates held and pressed keys, and clears them and god mode in a finally block.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GalvoVio.Tests;

public class DoorKeyTests : WorldTest
{
    const string Section = "Door Keys";

    /// <summary>Sets the usage limit and enters the world again, where the keys are set up.</summary>
    static IDisposable Limit(int uses)
    {
        // The restart comes after Set so the keys are set up with the new limit. The setting is
        // returned rather than disposed so the caller's using block keeps it active.
        IDisposable setting = World.Set(Section, "Usage Limit", uses);
        World.Restart();
        return setting;
    }

    /// <summary>
    /// Every door is spawned at the same point, (50, 0, 50).
    /// </summary>
    static Door SpawnDoor() => World.Spawn<Door>("sunken_crypt_gate", new Vector3(50f, 0f, 50f));

    [Fact]
    public void D1_LimitedKeys()
    {
        using var limit = Limit(2);
        Door door = SpawnDoor();
        // With a limit of 2, the key has max durability 2 and each opening spends 1: 2, then 1,
        // then 0. At 0 the key breaks with a message, the door no longer counts it, and the broken
        // key stays in the inventory.
        ItemDrop.ItemData key = World.Give("CryptKey").GetAllItems()[0];
        Assert.Equal(2f, key.GetMaxDurability());
        Assert.True(door.Interact(World.Player, false, false));
        Assert.Equal(1f, key.m_durability);
        Assert.True(door.Interact(World.Player, false, false));
        Assert.Equal(0f, key.m_durability);
        Assert.Equal("$item_cryptkey broke", Localization.instance.Localize(World.LastMessage));
        Assert.False(door.HaveKey(World.Player));
        Assert.False(door.Interact(World.Player, false, false));
        Assert.Contains(key, World.Player.GetInventory().GetAllItems());
    }

    [Fact]
    public void KeyRules_MostWornFirst_RemoveBroken_Indestructible_Unlimited()
    {
        using (Limit(2))
        {
            Inventory inventory = World.Give("CryptKey", "CryptKey");
            ItemDrop.ItemData fresh = inventory.GetAllItems()[0], worn = inventory.GetAllItems()[1];
            // The worn key is spent first: one opening takes worn from 1 to 0 and leaves fresh at
            // 2.
            worn.m_durability = 1f;
            SpawnDoor().Interact(World.Player, false, false);
            Assert.Equal((2f, 0f), (fresh.m_durability, worn.m_durability));

            // The prefab name in lowercase still matches. Two openings wear fresh from 2 to 0, and
            // fresh is removed as it breaks. Worn was already broken before the setting, so it
            // stays: removal acts at the moment of breaking.
            using (World.Set(Section, "Remove Broken Keys", "cryptkey"))
            {
                SpawnDoor().Interact(World.Player, false, false);
                SpawnDoor().Interact(World.Player, false, false);
                Assert.DoesNotContain(fresh, inventory.GetAllItems());
                Assert.Contains(worn, inventory.GetAllItems());
            }

            using (World.Set(Section, "Indestructible Keys", "CryptKey"))
            {
                ItemDrop.ItemData key = World.Give("CryptKey").GetAllItems()[0];
                // An indestructible key at 0 durability still opens the door and is not worn
                // further.
                key.m_durability = 0f;
                Assert.True(SpawnDoor().Interact(World.Player, false, false));
                Assert.Equal(0f, key.m_durability);
            }
        }
        // A limit of 0 leaves durability untouched and removes the CryptKey recipe entirely.
        using (Limit(0))
        {
            ItemDrop.ItemData key = World.Give("CryptKey").GetAllItems()[0];
            float before = key.m_durability;
            Assert.True(SpawnDoor().Interact(World.Player, false, false));
            Assert.Equal(before, key.m_durability);
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item.name == "CryptKey");
        }
    }

    [Fact]
    public void D2_RepairAndUpgradeRecipe()
    {
        using (Limit(2))
        {
            // The recipe uses the forge for both repair and crafting, needs station level 3, only
            // upgrades, and costs one Iron and one Guck per level.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "CryptKey");
            CraftingStation forge = ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>();
            Assert.Same(forge, recipe.m_repairStation);
            Assert.Same(forge, recipe.m_craftingStation);
            Assert.True(recipe.m_enabled && recipe.m_noCraftOnlyUpgrade);
            Assert.Equal(3, recipe.m_minStationLevel);
            Assert.Equal(new[] { ("Iron", 1, 1), ("Guck", 1, 1) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));

            string tooltip = World.Give("CryptKey").GetAllItems()[0].GetTooltip();
            Assert.Contains("$piece_repair: <color=orange>$piece_forge</color>\n$item_repairlevel", tooltip);
            Assert.Contains("🗝", tooltip);
            Assert.EndsWith("$piece_repair / $inventory_upgradebutton\n$piece_forge $msg_level 3", tooltip);
        }
        // With max quality 1 no upgrade is possible. The recipe is disabled and loses its crafting
        // station, but keeps its repair station.
        using (World.Set(Section, "Max Quality", 1))
        using (Limit(2))
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "CryptKey");
            Assert.False(recipe.m_enabled);
            Assert.Null(recipe.m_craftingStation);
            Assert.NotNull(recipe.m_repairStation);
        }
        // With Repairable off, the recipe stays enabled and the tooltip loses its repair line.
        using (World.Set(Section, "Repairable", false))
        using (Limit(2))
        {
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "CryptKey");
            Assert.True(recipe.m_enabled);
            Assert.NotNull(recipe.m_craftingStation);
            Assert.EndsWith("\n$inventory_upgradebutton\n$piece_forge $msg_level 3", World.Give("CryptKey").GetAllItems()[0].GetTooltip());
        }
        using (World.Set(Section, "Station", "None"))
        using (Limit(2))
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item.name == "CryptKey");
        // The test expects the value Anvil to read back as None.
        using (World.Set(Section, "Station", "Anvil"))
            Assert.Equal("None", World.Plugin.Config[Section, "Station"].BoxedValue);
    }

    [Fact]
    public void D3_AdminDegrade()
    {
        using var limit = Limit(2);
        ItemDrop.ItemData key = World.Give("CryptKey").GetAllItems()[0];
        InventoryGui gui = InventoryGui.instance;
        // Right Shift held and Right Control pressed while a key is dragged in the open inventory.
        // Without god mode nothing happens; with it, one use is taken (2 to 1).
        ZInput.s_held.Add(KeyCode.RightShift);
        ZInput.s_pressed.Add(KeyCode.RightControl);
        try
        {
            gui.Show(null);
            gui.m_dragItem = key;
            gui.Update();
            Assert.Equal(2f, key.m_durability);
            World.Player.SetGodMode(true);
            gui.Update();
            Assert.Equal(1f, key.m_durability);
        }
        finally
        {
            World.Player.SetGodMode(false);
            gui.Hide();
            ZInput.s_held.Clear();
            ZInput.s_pressed.Clear();
        }
    }
}
