/*
 * Covers two features: taking fuel back out of a shield generator, and what shields and smoke do
 * for fireplaces. Fuel is read directly from the generator's network object, and the tests
 * sometimes set it there directly to create fractional amounts. Foreign wards and forced weather
 * are temporary and are removed in finally blocks so later tests run in a neutral world.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoVio.Tests;

public class ShieldSmokeTests : WorldTest
{
    static float Fuel(Component c) => c.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);

    [Fact]
    public void S1_EjectFuel()
    {
        var shield = World.Spawn<ShieldGenerator>("piece_shieldgenerator", new Vector3(1000f, 0f, 0f));
        Switch fuelSwitch = shield.m_addFuelSwitch;
        // An empty generator offers no remove option.
        Assert.DoesNotContain("$hud_remove", fuelSwitch.GetHoverText());
        World.Give("BoneFragments", "BoneFragments");
        Assert.True(fuelSwitch.Interact(World.Player, false, false));
        Assert.True(fuelSwitch.Interact(World.Player, false, false));
        // Sets fuel to 2.2 directly. Ejecting then drops 3 fragments, so a fractional unit comes
        // back as a whole one.
        shield.m_nview.GetZDO().Set(ZDOVars.s_fuel, 2.2f);
        Assert.Contains("$hud_remove $piece_shieldgenerator_fuelname", fuelSwitch.GetHoverText());

        // Interacting with the last flag set ejects all the fuel.
        fuelSwitch.Interact(World.Player, false, true);
        Assert.Equal(0f, Fuel(shield));
        var drops = World.Instances("BoneFragments").Where(b => Vector3.Distance(b.transform.position, shield.transform.position) < 3f).ToList();
        Assert.Equal(3, drops.Count);
        // The ejected fragments have auto pickup off.
        Assert.All(drops, d => Assert.False(d.GetComponent<ItemDrop>().m_autoPickup));

        // Five units from the generator, a ward owned by someone else hides the remove option and
        // refuses ejection, so the fuel stays at 1.
        GameObject ward = World.ForeignWard(new Vector3(1000f, 0f, 5f));
        try
        {
            shield.m_nview.GetZDO().Set(ZDOVars.s_fuel, 1f);
            Assert.DoesNotContain("$hud_remove", fuelSwitch.GetHoverText());
            Assert.False(fuelSwitch.Interact(World.Player, false, true));
            Assert.Equal(1f, Fuel(shield));
        }
        finally
        {
            Object.Destroy(ward);
        }
    }

    [Fact]
    public void S2_ShieldKeepsFireDryInRain()
    {
        var shield = World.Spawn<ShieldGenerator>("piece_shieldgenerator", new Vector3(1100f, 0f, 0f));
        shield.m_nview.GetZDO().Set(ZDOVars.s_fuel, 1f);
        // The pit inside is 3 units from the fueled shield; the one outside is 100 units away.
        Fireplace inside = World.Spawn<Fireplace>("fire_pit", new Vector3(1100f, 0f, 3f));
        Fireplace outside = World.Spawn<Fireplace>("fire_pit", new Vector3(1200f, 0f, 0f));
        EnvMan.instance.SetForceEnvironment("Rain");
        try
        {
            inside.CheckWet();
            outside.CheckWet();
            Assert.False(inside.m_wet);
            Assert.True(outside.m_wet);
            // Turning the setting off makes the same pit get wet.
            using (World.Set("Shield Generator", "Shield Protects Fire From Rain", false))
                inside.CheckWet();
            Assert.True(inside.m_wet);
        }
        finally
        {
            // An empty name clears the forced weather for later tests.
            EnvMan.instance.SetForceEnvironment("");
            Object.Destroy(shield.gameObject);
        }
    }

    [Fact]
    public void K1_SmokePassesListedPieces()
    {
        Collider smoke = World.Spawn<Collider>("smoke", new Vector3(1300f, 5f, 0f));
        Collider grate = World.Spawn<Collider>("iron_grate", new Vector3(1300f, 5.5f, 0f));
        Collider roof = World.Spawn<Collider>("wood_wall_roof", new Vector3(1300f, 5.5f, 0f));
        // A reported contact with the listed grate makes the pair ignore each other; the roof
        // keeps colliding.
        Physics.ReportCollision(smoke, grate);
        Physics.ReportCollision(smoke, roof);
        Assert.True(Physics.GetIgnoreCollision(smoke, grate));
        Assert.False(Physics.GetIgnoreCollision(smoke, roof));

        Fireplace underGrate = World.Spawn<Fireplace>("fire_pit", new Vector3(1400f, 0f, 0f));
        World.Spawn("iron_grate", new Vector3(1400f, 0.5f, 0f));
        Fireplace underRoof = World.Spawn<Fireplace>("fire_pit", new Vector3(1500f, 0f, 0f));
        World.Spawn("wood_wall_roof", new Vector3(1500f, 0.5f, 0f));
        // A grate half a unit above a pit doesn't block it, a roof does, and with Ignore Collision
        // off the grate blocks as well.
        underGrate.CheckUnderTerrain();
        underRoof.CheckUnderTerrain();
        Assert.False(underGrate.m_blocked);
        Assert.True(underRoof.m_blocked);
        using (World.Set("Smoke", "Ignore Collision", false))
            underGrate.CheckUnderTerrain();
        Assert.True(underGrate.m_blocked);
    }
}
