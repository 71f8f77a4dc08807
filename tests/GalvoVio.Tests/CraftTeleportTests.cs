/*
 * Tests the Craft / Teleport settings: deny lists that switch off recipes and building pieces,
 * deny and exclusive lists that decide what may pass a portal, and refine options that randomise
 * upgrade chances or downgrade an item when an upgrade fails. Settings are changed through
 * World.Set inside using blocks. World.Restart is called inside a block where the effect is
 * checked on shared prefab data after loading. Tests that change shared item data write the old
 * values back, in a finally block or a loop, so later tests start from the game's own flags.
 */
using System.Linq;
using Xunit;
using SharedData = ItemDrop.ItemData.SharedData;

namespace GalvoVio.Tests;

public class CraftTeleportTests : WorldTest
{
    const string Section = "Craft / Teleport";

    [Fact]
    public void C1_CraftDeny()
    {
        // NoSuchItem and NoSuchPiece match nothing; they show that an unknown name does not stop
        // the known names from being denied. The restart runs inside both blocks so the world
        // loads with the lists set, and the asserts after the blocks read the state that load left
        // on the recipes and prefabs.
        using (World.Set(Section, "Craft Items - Deny", "Club, NoSuchItem"))
        using (World.Set(Section, "Craft Pieces - Deny", "wood_wall_roof, NoSuchPiece"))
            World.Restart();
        // Torch and iron_grate are controls that must stay enabled. Single also makes the test
        // fail if there is not exactly one matching recipe.
        Assert.False(ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "Club").m_enabled);
        Assert.True(ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "Torch").m_enabled);
        Assert.False(ZNetScene.instance.GetPrefab("wood_wall_roof").GetComponent<Piece>().m_enabled);
        Assert.True(ZNetScene.instance.GetPrefab("iron_grate").GetComponent<Piece>().m_enabled);
    }

    [Fact]
    public void C2_TeleportDenyAndAllow()
    {
        // The shared data is captured before the restart because the deny list writes into this
        // same object. The flag stays false after the using block ends, so the finally block
        // resets it by hand.
        SharedData guck = ObjectDB.instance.GetItemPrefab("Guck").GetComponent<ItemDrop>().m_itemData.m_shared;
        try
        {
            using (World.Set(Section, "Teleport Items - Deny", "Guck"))
                World.Restart();
            Assert.False(guck.m_teleportable);
            Assert.True(ObjectDB.instance.GetItemPrefab("Ironpit").GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable);
            Assert.False(World.Give("Wood", "Guck").IsTeleportable());
            Assert.True(World.Give("Wood", "Ironpit").IsTeleportable());
        }
        finally
        {
            guck.m_teleportable = true;
        }
    }

    [Fact]
    public void C3_TeleportExclusive()
    {
        // Matching ignores case: "wood" admits Wood. An empty inventory may always travel.
        using (World.Set(Section, "Teleport Items - Exclusive", "wood, Flint"))
        {
            Assert.True(World.Give("Wood", "Flint").IsTeleportable());
            Assert.False(World.Give("Wood", "Stone").IsTeleportable());
            Assert.True(World.Give().IsTeleportable());

            var grid = new InventoryGrid { m_inventory = World.Give("Ironpit", "Stone") };
            grid.UpdateGui(World.Player, null);
            Assert.Equal(new[] { false, false }, grid.m_noTeleport);

            Localization.instance.SetLanguage("English");
            Assert.Equal("Teleport", Localization.instance.m_translations["item_noteleport"]);
        }
        // "NONE" lets nothing through except an empty inventory. In the next block, "NONE, Wood"
        // still admits Wood, so NONE does not override the names listed with it.
        using (World.Set(Section, "Teleport Items - Exclusive", "NONE"))
        {
            Assert.False(World.Give("Wood").IsTeleportable());
            Assert.True(World.Give().IsTeleportable());
        }
        using (World.Set(Section, "Teleport Items - Exclusive", "NONE, Wood"))
            Assert.True(World.Give("Wood").IsTeleportable());

        // Snapshot of every item's shared data and its flag. After the restart with only Flint
        // exclusive, Flint stays teleportable and wood does not. The loop writes every saved flag
        // back.
        var flags = ObjectDB.instance.m_items.Select(p => p.GetComponent<ItemDrop>().m_itemData.m_shared).ToDictionary(s => s, s => s.m_teleportable);
        using (World.Set(Section, "Teleport Items - Exclusive", "Flint"))
            World.Restart();
        Assert.True(flags.Keys.Single(s => s.m_name == "$item_flint").m_teleportable);
        Assert.False(flags.Keys.Single(s => s.m_name == "$item_wood").m_teleportable);
        foreach (var (shared, teleportable) in flags) shared.m_teleportable = teleportable;

        // With the exclusive setting gone, the grid marks items that cannot travel: CryptKey is
        // marked and Ironpit is not.
        var vanillaGrid = new InventoryGrid { m_inventory = World.Give("Ironpit", "CryptKey") };
        vanillaGrid.UpdateGui(World.Player, null);
        Assert.Equal(new[] { false, true }, vanillaGrid.m_noTeleport);
    }

    /// <summary>
    /// Builds a club with fresh shared data (max quality 5, the given break chance) and a fixed
    /// upgrade roll of 0.9, then makes it the upgrade target and presses craft. It returns the same
    /// object so callers can read its quality afterwards.
    /// </summary>
    static ItemDrop.ItemData Refine(int quality, float breakChance)
    {
        ItemDrop.ItemData club = World.Give("Club").GetAllItems()[0];
        club.m_shared = new SharedData { m_name = "$item_club", m_maxQuality = 5, m_breakChance = breakChance };
        club.m_quality = quality;
        club.m_upgradeRoll = 0.9f;
        InventoryGui.instance.m_craftUpgradeItem = club;
        InventoryGui.instance.OnCraftPressed();
        return club;
    }

    [Fact]
    public void C4_ForgeOfPotential()
    {
        // With break chance 1 and downgrade off, the failed refine leaves the inventory empty.
        ItemDrop.ItemData club = Refine(5, 1f);
        Assert.Empty(World.Player.GetInventory().GetAllItems());
        // Without global randomness, the same item gives the same chance on every call; with it,
        // two calls differ.
        Assert.Equal(World.Player.GetItemUpgradeChance(club), World.Player.GetItemUpgradeChance(club));

        using (World.Set(Section, "Craft Refine - Global Randomness", true))
            Assert.NotEqual(World.Player.GetItemUpgradeChance(club), World.Player.GetItemUpgradeChance(club));

        using (World.Set(Section, "Craft Refine - Downgrade Enabled", true))
        {
            club = Refine(5, 1f);
            Assert.Equal(3, club.m_quality);
            Assert.Equal("$msg_upgrader_fail", World.LastMessage);

            // The club plus 31 stones fill the inventory. A second failed refine still downgrades
            // the club from 3 to 1, so a full inventory does not block the downgrade.
            for (int i = 0; i < 31; i++) World.Player.GetInventory().AddItem("Stone", 1);
            Assert.Equal(0, World.Player.GetInventory().GetEmptySlots());
            InventoryGui.instance.OnCraftPressed();
            Assert.Equal(1, club.m_quality);

            InventoryGui.instance.UpdateRecipe(World.Player, 0f);
            Assert.Equal("$inventory_upgraderwarning_damage", InventoryGui.instance.m_upgradeWarning);
        }
        InventoryGui.instance.UpdateRecipe(World.Player, 0f);
        Assert.Equal("$inventory_upgraderwarning", InventoryGui.instance.m_upgradeWarning);
    }

    [Fact]
    public void DowngradeLevels_OneRemovesTwo_ZeroNone_MinusOneBackToOne_VanillaTwo()
    {
        using (World.Set(Section, "Craft Refine - Downgrade Enabled", true))
        {
            // Default Downgrade Levels drops 5 to 3. A value of 0 keeps 5, and -1 sends the item
            // straight back to quality 1.
            Assert.Equal(3, Refine(5, 1f).m_quality);
            using (World.Set(Section, "Craft Refine - Downgrade Levels", 0))
                Assert.Equal(5, Refine(5, 1f).m_quality);
            using (World.Set(Section, "Craft Refine - Downgrade Levels", -1))
                Assert.Equal(1, Refine(5, 1f).m_quality);
        }
        // With downgrade off and break chance 0, a failed refine still drops two levels (5 to 3).
        // From quality 2 it stops at 1.
        Assert.Equal(3, Refine(5, 0f).m_quality);
        Assert.Equal(1, Refine(2, 0f).m_quality);
    }
}
