/*
 * Tests how progression keys are stored, either per player or as world-wide global keys, along
 * with the RPC_SetKeyProximity broadcast between peers, the PvP mode settings and the rules for
 * hitting tames. Key tests add keys to the shared player or world, so they clean up afterwards by
 * clearing m_uniqueKeys or restarting the world. The PvP tests restore the player's health and PvP
 * flag in finally blocks.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GalvoVio.Tests;

public class ProgressionPvPTests : WorldTest
{
    [Fact]
    public void G1_PerPlayerKeys()
    {
        Trader hildir = World.Spawn<Trader>("Hildir", new Vector3(900f, 0f, 0f));
        // Before the quest item is handed in, Hildir doesn't stock the Torch and the quest chest
        // is hidden.
        Assert.DoesNotContain(hildir.GetAvailableItems(), i => i.m_prefab.name == "Torch");
        Assert.False(World.Spawn<ConditionalObject>("hildir_quest_chest").ShouldBeVisible());

        // Handing in chest_hildir1 gives the player a unique key and no global key. Hildir's stock
        // and the chest's visibility then follow that player key.
        Assert.True(hildir.UseItem(World.Player, World.Give("chest_hildir1").GetAllItems()[0]));
        Assert.True(World.Player.HaveUniqueKey("hildir1"));
        Assert.False(ZoneSystem.instance.GetGlobalKey("hildir1"));
        Assert.Contains(hildir.GetAvailableItems(), i => i.m_prefab.name == "Torch");
        Assert.True(World.Spawn<ConditionalObject>("hildir_quest_chest").ShouldBeVisible());

        World.Spawn<BossStone>("BossStone_Eikthyr").SetActivated(true, false);
        Assert.True(World.Player.HaveUniqueKey("defeated_eikthyr"));
        Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));

        Vector3 near = World.Player.transform.position + new Vector3(5f, 0f, 0f);
        // Sender 4242 stands for another peer. A key sent from 5 units away is recorded and one
        // from 25 units away is not, so the range lies between those two.
        ZRoutedRpc.instance.HandleRoutedRPC(4242L, "RPC_SetKeyProximity", near, "shared_near");
        ZRoutedRpc.instance.HandleRoutedRPC(4242L, "RPC_SetKeyProximity", near + new Vector3(20f, 0f, 0f), "shared_far");
        Assert.True(World.Player.HaveUniqueKey("shared_near"));
        Assert.False(World.Player.HaveUniqueKey("shared_far"));
        World.Player.m_uniqueKeys.Clear();
    }

    [Fact]
    public void Keys_AlwaysGlobal_PerPlayerOff_OwnBroadcastIgnored_NoLocalPlayer()
    {
        // The configured name is written in mixed case but still matches the lower-case boss key,
        // which then goes global and not to the player.
        using (World.Set("Progression", "Always Global Keys", "Defeated_Eikthyr"))
            World.Spawn<BossStone>("BossStone_Eikthyr").SetActivated(true, false);
        Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
        Assert.False(World.Player.HaveUniqueKey("defeated_eikthyr"));

        // With per-player keys off, the same hand-in sets a global key.
        using (World.Set("Progression", "Active Per Player", false))
            World.Spawn<Trader>("Hildir").UseItem(World.Player, World.Give("chest_hildir1").GetAllItems()[0]);
        Assert.True(ZoneSystem.instance.GetGlobalKey("hildir1"));

        // A broadcast whose sender is this session's own ID is ignored.
        ZRoutedRpc.instance.HandleRoutedRPC(ZDOMan.GetSessionID(), "RPC_SetKeyProximity", World.Player.transform.position, "own");
        Assert.False(World.Player.HaveUniqueKey("own"));

        Player player = World.Player;
        // The local player is put back before the assertion, so a failing test can't leave it null
        // for later tests.
        Player.m_localPlayer = null;
        var error = Record.Exception(() => ZRoutedRpc.instance.HandleRoutedRPC(4242L, "RPC_SetKeyProximity", Vector3.zero, "while_loading"));
        Player.m_localPlayer = player;
        Assert.Null(error);
        // Restarts the world to clear the global keys set above.
        World.Restart();
    }

    [Fact]
    public void V1_PvPMode()
    {
        Player player = World.Player;
        using (World.Set("PvP", "PvP Mode", "War"))
        {
            // Update applies the configured mode: War forces PvP on, ticks the inventory toggle
            // and blocks switching.
            player.Update();
            Assert.True(player.m_pvp);
            Assert.True(InventoryGui.instance.m_pvp.isOn);
            Assert.False(player.CanSwitchPVP());
        }
        using (World.Set("PvP", "PvP Mode", "Peace"))
        {
            // Peace forces PvP off and also blocks switching.
            player.Update();
            Assert.False(player.m_pvp);
            Assert.False(player.CanSwitchPVP());
        }
        // Outside both scopes, the player's own SetPVP choice holds and switching is allowed
        // again.
        player.SetPVP(true);
        player.Update();
        Assert.True(player.m_pvp);
        Assert.True(player.CanSwitchPVP());
        player.SetPVP(false);
    }

    [Fact]
    public void V2_Tames()
    {
        Player player = World.Player;
        Character tame = World.Spawn<Character>("Greyling", player.transform.position + new Vector3(0f, 0f, 1.5f));
        tame.SetTamed(true);
        // Club is the first item, used for melee; SpearChitin is given as well for the projectile
        // checks below.
        var attack = new Attack { m_character = player, m_weapon = World.Give("Club", "SpearChitin").GetAllItems()[0] };
        try
        {
            attack.DoMeleeAttack();
            // By default the tame keeps 100 health while the player ends at 90; with Can Kill
            // Tames on, the tame takes the 10 and the player stays at 90.
            Assert.Equal((100f, 90f), (tame.m_health, player.m_health));
            using (World.Set("PvP", "Can Kill Tames", true))
                attack.DoMeleeAttack();
            Assert.Equal((90f, 90f), (tame.m_health, player.m_health));

            // Builds a bare projectile owned by the player and calls OnHit on the tame's collider
            // directly; the projectile is returned so m_didHit can be checked.
            Projectile Shoot(string weapon)
            {
                var shot = new GameObject(weapon).AddComponent<Projectile>();
                shot.m_owner = player;
                shot.m_weapon = player.GetInventory().GetItem(weapon, -1, true);
                shot.OnHit(tame.m_collider, tame.transform.position, false);
                return shot;
            }
            // The spear hit registers but leaves the tame's health at 90; with Can Harpoon Tames
            // off, it does not register at all.
            Assert.True(Shoot("SpearChitin").m_didHit);
            Assert.Equal(90f, tame.m_health);
            using (World.Set("PvP", "Can Harpoon Tames", false))
                Assert.False(Shoot("SpearChitin").m_didHit);

            // With PvP on, a club shot leaves the tame at 90 and the player drops to 80; with Can
            // Kill Tames on, the shot hits and the tame drops to 80.
            player.SetPVP(true);
            Shoot("Club");
            Assert.Equal((90f, 80f), (tame.m_health, player.m_health));
            using (World.Set("PvP", "Can Kill Tames", true))
                Assert.True(Shoot("Club").m_didHit);
            Assert.Equal((80f, 80f), (tame.m_health, player.m_health));
        }
        finally
        {
            Object.Destroy(tame.gameObject);
            player.SetPVP(false);
            player.m_health = 100f;
        }
    }
}
