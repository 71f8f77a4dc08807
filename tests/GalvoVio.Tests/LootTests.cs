/*
 * Exercises the loot settings in a live test world: drop counts that scale with nearby players,
 * how long dropped items last, and containers that allow only a few uses. Limited-use containers
 * keep their use count in their network object under s_pickedUp. Once the last allowed use is
 * spent, they are removed a moment after the inventory window closes and leave their contents on
 * the ground. Every setting change sits in a using scope, so each test starts from the defaults.
 * The helpers OpenAndClose and Uses let one container interaction be driven and its stored count
 * read back.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoVio.Tests;

public class LootTests : WorldTest
{
    const string Containers = "Loot - Containers";

    /// <summary>
    /// Builds one drop list and takes its only Resin entry; Single throws if Resin is missing or
    /// listed twice, so a failure here can come from the list's shape and not just the count.
    /// </summary>
    static int Resin(CharacterDrop drop) => drop.GenerateDropList().Single(d => d.Key.name == "Resin").Value;

    [Fact]
    public void L1_LootPerPlayer()
    {
        // Both players start within about ten units of the Greyling at x 600; moving the drop to x
        // 700 later puts them roughly 95 and 100 units away.
        CharacterDrop drop = World.Spawn<CharacterDrop>("Greyling", new Vector3(600f, 0f, 0f));
        GameObject[] players = { World.Spawn("Player", new Vector3(605f, 0f, 0f)), World.Spawn("Player", new Vector3(600f, 0f, 10f)) };
        try
        {
            Assert.Equal(1, Resin(drop));
            using (World.Set("Loot", "Loot Items", "resin"))
            using (World.Set("Loot", "Loot Items - Per Player", true))
            {
                // With per-player on and two players nearby, the single resin becomes 2; after the
                // move no player counts and the result drops back to 1, not 0.
                Assert.Equal(2, Resin(drop));
                drop.transform.position = new Vector3(700f, 0f, 0f);
                Assert.Equal(1, Resin(drop));
            }
        }
        finally
        {
            // Destroyed in finally so the extra players can't change per-player counts in later
            // tests.
            foreach (GameObject player in players) Object.Destroy(player);
        }
    }

    [Fact]
    public void L2_Despawn()
    {
        ItemDrop stone = World.Spawn<ItemDrop>("Stone", new Vector3(700f, 0f, 0f));
        using (World.Set("Loot", "Item Despawn Days", 1))
        {
            // At one despawn day, 1700 seconds is not enough and 1900 in total is, so the cutoff
            // lies between those two values.
            Time.Advance(1700f);
            stone.TimedDestruction();
            Assert.True(stone);
            Time.Advance(200f);
            stone.TimedDestruction();
            Assert.False(stone);
        }
        using (World.Set("Loot", "Item Despawn Days", 0))
        {
            // A fresh stone is used because the first one is gone; with the setting at 0, it
            // survives 3500 seconds and is removed by 3700.
            stone = World.Spawn<ItemDrop>("Stone", new Vector3(700f, 0f, 0f));
            Time.Advance(3500f);
            stone.TimedDestruction();
            Assert.True(stone);
            Time.Advance(200f);
            stone.TimedDestruction();
            Assert.False(stone);
        }
    }

    static void OpenAndClose(Container container)
    {
        // Interact opens the inventory window and Hide closes it, which together make one full
        // use.
        container.Interact(World.Player, false, false);
        InventoryGui.instance.Hide();
    }

    /// <summary>
    /// Reads the stored use count, which is 0 for a container that was never counted.
    /// </summary>
    static int Uses(Container container) => container.m_nview.GetZDO().GetInt(ZDOVars.s_pickedUp, 0);

    [Fact]
    public void L3_LimitedUseContainers()
    {
        using var max = World.Set(Containers, "Limited Use Max", 2);
        Container crate = World.Spawn<Container>("CargoCrate", new Vector3(800f, 0f, 0f));
        crate.GetInventory().AddItem("Resin", 3);
        // Before any use, the hover text has no decay notice.
        Assert.DoesNotContain("$container_decay", crate.GetHoverText());
        OpenAndClose(crate);
        Assert.Equal("$container_decay", World.LastMessage);
        Assert.Contains("$container_decay", crate.GetHoverText());
        // After one of two uses, the hover shows exactly one MajorInfo mark followed by one
        // DarkOrange mark.
        Assert.Contains($"<color={Zen.Lib.UIColor.MajorInfo}>◉</color><color={Zen.Lib.UIColor.DarkOrange}>◉</color>", crate.GetHoverText());

        // The second use reaches the maximum. The crate still exists straight after closing and is
        // gone two seconds later. Its 3 resin land as a single stack one unit above where it
        // stood.
        OpenAndClose(crate);
        Assert.True(crate);
        Time.Advance(2f);
        Assert.False(crate);
        Assert.Contains(World.Instances("Resin"), r => Vector3.Distance(r.transform.position, new Vector3(800f, 1f, 0f)) < 0.1f && r.GetComponent<ItemDrop>().m_itemData.m_stack == 3);
    }

    [Fact]
    public void LimitedUse_GodModeAndUnlisted_DoNotCount_TombstoneAndChestBreak_OpenOneWaits()
    {
        using var max = World.Set(Containers, "Limited Use Max", 1);
        // This list replaces the default one, so CargoCrate is no longer limited here, unlike in
        // L3.
        using var list = World.Set(Containers, "Limited Use Containers", "Player_tombstone, piece_chest_wood");
        Container tomb = World.Spawn<Container>("Player_tombstone", new Vector3(850f, 0f, 0f));
        tomb.GetInventory().AddItem("Stone", 1);
        World.Player.SetGodMode(true);
        OpenAndClose(tomb);
        World.Player.SetGodMode(false);
        // Opening in god mode leaves the counter at 0.
        Assert.Equal(0, Uses(tomb));

        OpenAndClose(tomb);
        // The normal open spends the only use; matching exactly once checks that the tombstone's
        // own hover text carries the decay notice without repeating it.
        Assert.Single(Regex.Matches(tomb.GetComponent<TombStone>().GetHoverText(), @"\$container_decay"));
        // Reopening while the tombstone is due to break keeps it alive as long as the window is
        // open; it is removed only two seconds after Hide.
        tomb.Interact(World.Player, false, false);
        Time.Advance(2f);
        Assert.True(tomb);
        InventoryGui.instance.Hide();
        Time.Advance(2f);
        Assert.False(tomb);

        Container chest = World.Spawn<Container>("piece_chest_wood", new Vector3(860f, 0f, 0f));
        OpenAndClose(chest);
        Time.Advance(2f);
        Assert.False(chest);

        Container crate = World.Spawn<Container>("CargoCrate", new Vector3(870f, 0f, 0f));
        OpenAndClose(crate);
        // CargoCrate is not in this test's list, so opening it records no use.
        Assert.Equal(0, Uses(crate));
    }
}
