/*
 * Checks the zen_spawners console command, the spawner rules that block or allow creatures per
 * biome, the setting that stops spawned creatures from hunting the player, and extra trader stock
 * read from config. The Spawns helper asks the first SpawnSystem to spawn a prefab at a point and
 * reports whether the count of instances went up. Stock reads a trader prefab's item list
 * directly, so changes made on a restart persist on the prefab and must be undone.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoVio.Tests;

public class SpawnerTraderTests : WorldTest
{
    const string Section = "Spawners";
    static readonly Vector3 Meadows = new(500f, 0f, 500f);

    /// <summary>
    /// Clears the chat buffer, runs the command, and returns every buffered line after the first.
    /// </summary>
    static string[] Run(string line)
    {
        Console.instance.m_chatBuffer.Clear();
        Console.instance.TryRunCommand(line);
        return Console.instance.m_chatBuffer.Skip(1).ToArray();
    }

    static SpawnSystem.SpawnData Data(string prefab) =>
        SpawnSystem.m_instances[0].m_spawnLists[0].m_spawners.Single(s => s.m_prefab.name == prefab);

    static bool Spawns(string prefab, Vector3 point, bool eventSpawner = false)
    {
        int before = World.Instances(prefab).Count;
        SpawnSystem.m_instances[0].Spawn(Data(prefab), point, eventSpawner);
        return World.Instances(prefab).Count > before;
    }

    [Fact]
    public void N1_SpawnersCommand()
    {
        // A second SpawnSystem is added, and the expected output still lists each spawner only
        // once.
        GameObject second = World.Spawn("SpawnSystem");
        try
        {
            Assert.Equal(new[]
            {
                "Greyling (Meadows, BlackForest) Night Day  ",
                "odin (Meadows) Night Day  RequiredKey: defeated_bonemass",
                "Troll (Meadows) Night Hunt  RequiredKey: defeated_gdking",
            }, Run("zen_spawners Meadows"));
            // The filter matches key names and prefab names without regard to case.
            Assert.Equal(new[] { "Skeleton (BlackForest) Night  RequiredKey: defeated_eikthyr" }, Run("zen_spawners All EIKTHYR"));
            Assert.Single(Run("zen_spawners All greyling"));
            const string usage = "Usage: zen_spawners <biome|All> [prefabName|keyName]";
            // Both a missing biome and an unknown one print the usage line.
            Assert.Equal(new[] { usage }, Run("zen_spawners"));
            Assert.Equal(new[] { usage }, Run("zen_spawners Nowhere"));
        }
        finally
        {
            Object.Destroy(second);
        }
    }

    [Fact]
    public void N2_SpawnRules()
    {
        Assert.True(Spawns("Troll", Meadows));
        using var enabled = World.Set(Section, "_Enable Spawner Rules", true);
        // With rules on, a Troll spawn in Meadows is refused, while event spawns and the point at
        // x 1500 still spawn it.
        Assert.False(Spawns("Troll", Meadows));
        Assert.True(Spawns("Troll", Meadows, eventSpawner: true));
        Assert.True(Spawns("Troll", new Vector3(1500f, 0f, 0f)));
        Assert.True(Spawns("odin", Meadows));
        Assert.True(Spawns("Greyling", Meadows));
        using (World.Set(Section, "Meadows - Blocked Creatures", "greyling"))
        {
            // The blocked list written in lower case still stops Greyling, and adding it to the
            // allowed list overrides the block.
            Assert.False(Spawns("Greyling", Meadows));
            using (World.Set(Section, "Meadows - Allowed Creatures", "Greyling"))
                Assert.True(Spawns("Greyling", Meadows));
        }
    }

    [Fact]
    public void N3_NoHunting()
    {
        using var enabled = World.Set(Section, "_Enable Spawner Rules", true);
        using var allowed = World.Set(Section, "Meadows - Allowed Creatures", "Troll");
        Assert.True(Spawns("Troll", Meadows));
        // A Troll spawned normally hunts the player.
        Assert.True(World.Instances("Troll").Last().GetComponent<BaseAI>().HuntPlayer());
        using (World.Set(Section, "Meadows - Disable Hunt Player", true))
        {
            Assert.True(Spawns("Troll", Meadows));
            // With Disable Hunt Player on, a normal spawn doesn't hunt, but an event spawn still
            // does.
            Assert.False(World.Instances("Troll").Last().GetComponent<BaseAI>().HuntPlayer());
            Assert.True(Spawns("Troll", Meadows, eventSpawner: true));
            Assert.True(World.Instances("Troll").Last().GetComponent<BaseAI>().HuntPlayer());
        }
    }

    static Trader.TradeItem[] Stock(string trader, string item) =>
        ZNetScene.instance.GetPrefab(trader).GetComponent<Trader>().m_items.Where(i => i.m_prefab.name == item).ToArray();

    [Fact]
    public void T1_ExtraStock()
    {
        // Default Ruby prices: 20 at Hildir and the Bog Witch, 50 at Haldor.
        Assert.Equal(20, Stock("Hildir", "Ruby").Single().m_price);
        Assert.Equal(20, Stock("BogWitch", "Ruby").Single().m_price);
        Assert.Equal(50, Stock("Haldor", "Ruby").Single().m_price);
        try
        {
            // The entry is read on the restart. Flint is added at 15. NoSuchItem and the
            // non-numeric Stone price are skipped, and Ruby at -1 neither removes nor duplicates
            // the existing Ruby.
            using (World.Set("Traders", "Hildir", "Flint:15, NoSuchItem:3, Stone:abc, Ruby:-1"))
                World.Restart();
            Assert.Equal(15, Stock("Hildir", "Flint").Single().m_price);
            Assert.Empty(Stock("Hildir", "Stone"));
            Assert.Single(Stock("Hildir", "Ruby"));
        }
        finally
        {
            // The restart changed the shared prefab, so the added Flint is removed again.
            ZNetScene.instance.GetPrefab("Hildir").GetComponent<Trader>().m_items.RemoveAll(i => i.m_prefab.name == "Flint");
        }
    }
}
