/*
 * Tests the turret settings: ammo and target limits, resetting a turret, how ammo drops when it is
 * destroyed, and its hover text. Loaded builds a turret and adds the given number of bolts one
 * interaction at a time. Bolts reports the stack sizes of BoltBone drops lying near the turret,
 * which is how the ammo drop layout is checked. Foreign wards are added and then destroyed, so the
 * access checks affect only their own test.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoVio.Tests;

public class TurretTests : WorldTest
{
    const string Section = "Turret";

    /// <summary>
    /// Each plain interaction loads one bolt, so bolts interactions empty the inventory into the
    /// turret.
    /// </summary>
    static Turret Loaded(Vector3 position, int bolts)
    {
        var turret = World.Spawn<Turret>("piece_turret", position);
        World.Give().AddItem("BoltBone", bolts);
        for (int i = 0; i < bolts; i++) turret.Interact(World.Player, false, false);
        return turret;
    }

    /// <summary>
    /// Collects the stack size of each BoltBone drop within 3 units of the turret.
    /// </summary>
    static int[] Bolts(Turret turret) => World.Instances("BoltBone")
        .Where(b => Vector3.Distance(b.transform.position, turret.transform.position) < 3f)
        .Select(b => b.GetComponent<ItemDrop>().m_itemData.m_stack).ToArray();

    [Fact]
    public void U1_Settings()
    {
        using (World.Set(Section, "Max Ammo", 10))
        using (World.Set(Section, "Max Targets", 3))
        using (World.Set(Section, "Target Players", false))
        using (World.Set(Section, "Target Tamed", false))
        {
            var turret = World.Spawn<Turret>("piece_turret", new Vector3(2000f, 0f, 0f));
            // The configured values must be copied onto the spawned turret's fields.
            Assert.Equal((10, 3, false, false), (turret.m_maxAmmo, turret.m_maxConfigTargets, turret.m_targetPlayers, turret.m_targetTamed));
        }
    }

    [Fact]
    public void U2_Reset()
    {
        Turret turret = Loaded(new Vector3(2100f, 0f, 0f), 3);
        Assert.Equal(3, turret.GetAmmo());
        // A trophy adds one target.
        Assert.True(turret.UseItem(World.Player, World.Give("TrophyGreyling").GetAllItems()[0]));
        Assert.Single(turret.m_targetItems);

        // The first interaction with the last flag set unloads the 3 bolts as one stack and keeps
        // the target; the second clears the targets and shows the default message.
        turret.Interact(World.Player, false, true);
        Assert.Equal(0, turret.GetAmmo());
        Assert.Equal(new[] { 3 }, Bolts(turret));
        Assert.Single(turret.m_targetItems);
        turret.Interact(World.Player, false, true);
        Assert.Empty(turret.m_targetItems);
        Assert.Equal("$menu_modifier_default", World.LastMessage);

        // Under a foreign ward, a plain interaction still returns true, but loading a bolt adds no
        // ammo and the bolt stays in the inventory.
        GameObject ward = World.ForeignWard(turret.transform.position);
        try
        {
            Inventory inventory = World.Give("BoltBone");
            Assert.True(turret.Interact(World.Player, false, false));
            Assert.False(turret.UseItem(World.Player, inventory.GetAllItems()[0]) && turret.GetAmmo() > 0);
            Assert.Equal(0, turret.GetAmmo());
            Assert.Single(inventory.GetAllItems());
        }
        finally
        {
            Object.Destroy(ward);
        }
    }

    [Fact]
    public void U3_StackOnDestroy()
    {
        Turret vanilla = Loaded(new Vector3(2200f, 0f, 0f), 3);
        // By default, destroying the turret drops each bolt separately, giving three stacks of 1;
        // with Stack Ammo On Destroy on, it drops one stack of 3.
        vanilla.OnDestroyed();
        Assert.Equal(new[] { 1, 1, 1 }, Bolts(vanilla));
        using (World.Set(Section, "Stack Ammo On Destroy", true))
        {
            Turret turret = Loaded(new Vector3(2250f, 0f, 0f), 3);
            turret.OnDestroyed();
            Assert.Equal(new[] { 3 }, Bolts(turret));
        }
    }

    [Fact]
    public void U4_HoverText()
    {
        var turret = World.Spawn<Turret>("piece_turret", new Vector3(2300f, 0f, 0f));
        string hover = turret.GetHoverText();
        // An empty, untargeted turret shows no ammo, the add-ammo prompt, no reset prompt, a 0/2
        // target count and Everything as its targets.
        Assert.StartsWith("$piece_turret ($piece_turret_noammo)\n[<color=yellow><b>$KEY_Use</b></color>] $piece_turret_addammo", hover);
        Assert.DoesNotContain("$settings_resetcontrols", hover);
        Assert.Contains("$piece_turret_target_set (0/2)", hover);
        Assert.Contains($"<color={Zen.Lib.UIColor.MajorInfo}>Everything</color>", hover);

        // Only one of the two bolts is loaded, giving 1 of 40; the Greyling trophy makes the count
        // 1/2.
        World.Give().AddItem("BoltBone", 2);
        turret.Interact(World.Player, false, false);
        turret.UseItem(World.Player, World.Give("TrophyGreyling").GetAllItems()[0]);
        hover = turret.GetHoverText();
        Assert.StartsWith("$piece_turret (1/40)", hover);
        Assert.Contains("$settings_resetcontrols", hover);
        Assert.Contains("(1/2)", hover);
        Assert.Contains("$enemy_greyling", hover);

        using (World.Set(Section, "Max Targets", 1))
            Assert.DoesNotContain("(1/1)", turret.GetHoverText());
        GameObject ward = World.ForeignWard(turret.transform.position);
        // A foreign ward at the turret's position makes the hover show no access.
        Assert.Contains("$piece_noaccess", turret.GetHoverText());
        Object.Destroy(ward);
    }
}
