/*
 * Tests the Fireplaces settings: which items burn in fire pits, ovens and the charcoal kiln, and
 * rules for lighting a fire: it must start empty, a character standing in it blocks it, a spark
 * item or torch is needed, and candles can be refilled. It also covers an infinite-fuel toggle for
 * the fire's creator. Each test spawns its fires at different x positions. Tests that move the
 * player or hold keys restore them in finally blocks.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoVio.Tests;

public class FireplaceTests : WorldTest
{
    const string Section = "Fireplaces";

    /// <summary>
    /// Reads the fuel saved in the object's ZDO, the networked state.
    /// </summary>
    static float Fuel(Component c) => c.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);

    /// <summary>
    /// Looks up an item by prefab name. Null means none is left, which tests use to check that an
    /// item was consumed.
    /// </summary>
    static ItemDrop.ItemData Item(Inventory inventory, string name) => inventory.GetItem(name, -1, true);

    [Fact]
    public void F1_BurnAnything()
    {
        Fireplace fire = World.Spawn<Fireplace>("fire_pit", new Vector3(100f, 0f, 0f));
        Inventory inventory = World.Give("FineWood", "Flint");
        // FineWood burns: fuel goes from 0 to 1 and the wood is used up. An empty Burnable Items
        // list stops it.
        Assert.True(fire.UseItem(World.Player, Item(inventory, "FineWood")));
        Assert.Equal(1f, Fuel(fire));
        Assert.Null(Item(inventory, "FineWood"));
        using (World.Set(Section, "Burnable Items", ""))
            Assert.False(fire.UseItem(World.Player, World.Give("FineWood").GetAllItems()[0]));

        CookingStation oven = World.Spawn<CookingStation>("piece_oven", new Vector3(110f, 0f, 0f));
        inventory = World.Give("FineWood", "Flint");
        Assert.True(oven.m_addFuelSwitch.UseItem(World.Player, Item(inventory, "FineWood")));
        Assert.Equal(1f, oven.GetFuel());

        Smelter kiln = World.Spawn<Smelter>("charcoal_kiln", new Vector3(120f, 0f, 0f));
        // The kiln converts every listed wood to Coal.
        Assert.All(new[] { "RoundLog", "FineWood", "ElderBark", "Blackwood", "Frostwood" },
            wood => Assert.Contains(kiln.m_conversion, c => c.m_from.name == wood && c.m_to.name == "Coal"));
        Assert.True(kiln.m_addOreSwitch.UseItem(World.Player, World.Give("FineWood").GetAllItems()[0]));
        // Interact finds no wood to queue and fails. After more is given, it queues FineWood and
        // Wood but not Flint.
        Assert.False(kiln.m_addOreSwitch.Interact(World.Player, false, false));
        World.Give("FineWood", "Wood", "Flint");
        Assert.True(kiln.m_addOreSwitch.Interact(World.Player, false, false));
        Assert.Equal(new[] { "FineWood", "Wood" }, new[] { kiln.GetQueuedOre(0), kiln.GetQueuedOre(1) });
        using (World.Set(Section, "Kiln Interact Wood Only", false))
        {
            World.Give("FineWood");
            Assert.True(kiln.m_addOreSwitch.Interact(World.Player, false, false));
        }
    }

    [Fact]
    public void F2_CampfireStartsEmpty()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("fire_pit");
        // The prefab starts with no fuel and costs only 8 Stone.
        Assert.Equal(0f, prefab.GetComponent<Fireplace>().m_startFuel);
        Assert.Equal(new[] { ("Stone", 8) }, prefab.GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.True(World.Spawn<Fireplace>("fire_pit", new Vector3(150f, 0f, 0f)).IsFuelEmpty());
    }

    [Fact]
    public void F3_CharacterOverlap()
    {
        Fireplace fire = World.Spawn<Fireplace>("fire_pit", new Vector3(200f, 0f, 0f));
        // A Greyling placed on the fire blocks lighting: the message is $msg_blocked, nothing is
        // burned and the fire stays empty.
        GameObject greyling = World.Spawn("Greyling", new Vector3(200f, 0f, 0f));
        World.Give("Wood", "Flint");
        Assert.False(fire.Interact(World.Player, false, false));
        Assert.Equal("$msg_blocked", World.LastMessage);
        Assert.False(fire.UseItem(World.Player, World.Player.GetInventory().GetItem("Wood", -1, true)));
        Assert.True(fire.IsFuelEmpty());

        Object.Destroy(greyling);
        Vector3 home = World.Player.transform.position;
        // After the Greyling is gone, the player standing in the fire can still light it, so the
        // player's own overlap does not block.
        World.Player.transform.position = fire.transform.position;
        try
        {
            Assert.True(fire.Interact(World.Player, false, false));
            Assert.Equal(1f, Fuel(fire));
        }
        finally
        {
            World.Player.transform.position = home;
        }
    }

    [Fact]
    public void F4_RefillableCandle()
    {
        Fireplace candle = World.Spawn<Fireplace>("Candle_resin", new Vector3(300f, 0f, 0f));
        // A full candle cannot be refilled but can be turned off. Once its saved fuel is 0 and
        // UpdateState runs, both flags flip.
        Assert.False(candle.m_canRefill);
        Assert.True(candle.m_canTurnOff);
        candle.m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
        candle.UpdateState();
        Assert.True(candle.m_canRefill);
        Assert.False(candle.m_canTurnOff);

        World.Give("Resin", "Flint");
        // Resin, with Flint as the spark, fills the candle back to its start fuel.
        Assert.True(candle.Interact(World.Player, false, false));
        Assert.Equal(candle.m_startFuel, Fuel(candle));
        Assert.False(candle.m_canRefill);

        using (World.Set(Section, "Refillable Candles", false))
        {
            // With the setting off, an empty candle stays at 0 after Interact.
            Fireplace vanilla = World.Spawn<Fireplace>("Candle_resin", new Vector3(310f, 0f, 0f));
            vanilla.m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
            vanilla.UpdateState();
            World.Give("Resin", "Flint");
            vanilla.Interact(World.Player, false, false);
            Assert.Equal(0f, Fuel(vanilla));
        }
    }

    [Fact]
    public void F5_SparkToLight()
    {
        Fireplace fire = World.Spawn<Fireplace>("fire_pit", new Vector3(400f, 0f, 0f));
        Inventory inventory = World.Give("Wood");
        // Without a spark item, lighting fails with two messages and the wood is kept. With Flint
        // it lights, and the Flint is used up.
        Assert.False(fire.Interact(World.Player, false, false));
        Assert.Equal(new[] { "$fireplace_need_spark_topleft", "$fireplace_need_spark_center" }, World.Player.m_messages.TakeLast(2));
        Assert.True(fire.IsFuelEmpty());
        Assert.NotNull(Item(inventory, "Wood"));

        inventory = World.Give("Wood", "Flint");
        Assert.True(fire.Interact(World.Player, false, false));
        Assert.Equal(1f, Fuel(fire));
        Assert.Null(Item(inventory, "Flint"));
    }

    [Fact]
    public void SparkRules_KeptSpark_Torch_IgnoredBiome()
    {
        // With consumption off, the Flint survives lighting.
        using (World.Set(Section, "Spark Item Consume", false))
        {
            Inventory inventory = World.Give("Wood", "Flint");
            Assert.True(World.Spawn<Fireplace>("fire_pit", new Vector3(410f, 0f, 0f)).Interact(World.Player, false, false));
            Assert.NotNull(Item(inventory, "Flint"));
        }

        // A torch in the inventory is equipped in the right hand and used instead of Flint, which
        // remains. Two seconds later the torch is unequipped.
        ItemDrop.ItemData torch = Item(World.Give("Wood", "Torch", "Flint"), "Torch");
        Assert.True(World.Spawn<Fireplace>("fire_pit", new Vector3(420f, 0f, 0f)).Interact(World.Player, false, false));
        Assert.Same(torch, World.Player.RightItem);
        Assert.NotNull(Item(World.Player.GetInventory(), "Flint"));
        Time.Advance(2f);
        Assert.Null(World.Player.RightItem);

        Vector3 home = World.Player.transform.position;
        // At x = 6500 the test expects lighting to succeed with just Wood given; the position is
        // restored afterwards.
        World.Player.transform.position = new Vector3(6500f, 0f, 0f);
        try
        {
            World.Give("Wood");
            Assert.True(World.Spawn<Fireplace>("fire_pit", new Vector3(430f, 0f, 0f)).Interact(World.Player, false, false));
        }
        finally
        {
            World.Player.transform.position = home;
        }
    }

    [Fact]
    public void F6_InfiniteFuelToggle()
    {
        Fireplace fire = World.Spawn<Fireplace>("fire_pit", new Vector3(500f, 0f, 0f));
        // Left Alt is held for the toggle. Without god mode the toggle does nothing. With god mode
        // it still does nothing until the player is set as the fire's creator.
        ZInput.s_held.Add(KeyCode.LeftAlt);
        try
        {
            fire.Interact(World.Player, false, false);
            Assert.False(fire.m_infiniteFuel);

            World.Player.SetGodMode(true);
            fire.Interact(World.Player, false, false);
            Assert.False(fire.m_infiniteFuel);

            fire.m_nview.GetZDO().Set(ZDOVars.s_creator, World.Player.GetPlayerID());
            fire.Interact(World.Player, false, false);
            Assert.True(fire.m_infiniteFuel);
            // Clearing the field and running Awake brings the flag back, so the toggle is kept in
            // the fire's saved state.
            fire.m_infiniteFuel = false;
            fire.Awake();
            Assert.True(fire.m_infiniteFuel);
        }
        finally
        {
            World.Player.SetGodMode(false);
            ZInput.s_held.Clear();
        }
    }
}
