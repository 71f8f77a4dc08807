/*
 * Checks the plug-in's whole lifecycle: the config file it writes, its Harmony patches, and how
 * its RPCs, recipes and kiln conversions are added on world start and removed on leave. It also
 * covers the help text, which is read by calling the private GetHelpInfo through reflection. It
 * checks that destroying the plug-in and loading it again restores its changes to prefabs. A
 * separate AssemblyLoadContext loads fresh copies of the game, library and plug-in assemblies, so
 * the plug-in's static state starts empty when it loads into a world that is already running.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Zen.Lib;
using Object = UnityEngine.Object;

namespace GalvoVio.Tests;

public class PluginTests : WorldTest
{
    /// <summary>
    /// The null-forgiving operators mean that renaming or removing GetHelpInfo shows up as a
    /// NullReferenceException, not as a failed assertion.
    /// </summary>
    static string Help() => ((HelpInfo)typeof(Plugin).GetMethod("GetHelpInfo", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(World.Plugin, null)!).Description;

    [Fact]
    public void P1_Load()
    {
        string text = File.ReadAllText(World.ConfigPath);
        // Every config section must be written to the generated file, even sections whose features
        // are off.
        foreach (string section in new[] { "Craft / Teleport", "Door Keys", "Environment", "Fireplaces", "Loot", "Loot - Containers", "Progression", "PvP", "Shield Generator", "Smoke", "Spawners", "Traders", "Turret", "Ships" })
            Assert.Contains($"[{section}]", text);
        Assert.Contains("Refund Percent = 1", text);
        Assert.Contains(typeof(Door).GetMethod(nameof(Door.Interact)), Harmony.GetAllPatchedMethods());
        Assert.Contains(typeof(Projectile).GetMethod(nameof(Projectile.OnHit)), Harmony.GetAllPatchedMethods());

        // Rewrites one value in a copy and binds it with a plain ConfigFile that does not save on
        // init, to check that the written format reads back as 3.
        string copy = Path.Combine(World.Root, "next-load.cfg");
        File.WriteAllText(copy, text.Replace("Usage Limit = 0", "Usage Limit = 3"));
        Assert.Equal(3, new ConfigFile(copy, false).Bind("Door Keys", "Usage Limit", 0).Value);
    }

    [Fact]
    public void P2_WorldStartAndLeave()
    {
        using var limit = World.Set("Door Keys", "Usage Limit", 2);
        Smelter kiln = ZNetScene.instance.GetPrefab("charcoal_kiln").GetComponent<Smelter>();
        // The FineWood conversion is stripped from the kiln prefab first, so the later assertion
        // proves that the restart puts it back.
        kiln.m_conversion.RemoveAll(c => c.m_from.name == "FineWood");
        World.Restart();
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        ObjectDB db = ObjectDB.instance;
        string[] names = { "RPC_ResetTurret", "RPC_EjectShieldFuel", "RPC_SetKeyProximity" };
        Assert.All(names, n => Assert.Contains(n.GetStableHashCode(), rpc.m_functions.Keys));
        Assert.Contains(db.m_recipes, r => r.m_item.name == "CryptKey");
        Assert.Contains(kiln.m_conversion, c => c.m_from.name == "FineWood");

        // Leaving must unregister the RPCs and remove the CryptKey recipe; Start afterwards gives
        // the following tests a running world again.
        World.Leave();
        Assert.All(names, n => Assert.DoesNotContain(n.GetStableHashCode(), rpc.m_functions.Keys));
        Assert.DoesNotContain(db.m_recipes, r => r.m_item.name == "CryptKey");
        World.Start();
    }

    [Fact]
    public void P3_Help()
    {
        // With default settings, Usage Limit and Ship Rename are left out of the help, while Can
        // Kill Tames is listed with its value.
        Assert.Contains("Can Kill Tames: false", Help());
        Assert.DoesNotContain("Usage Limit", Help());
        Assert.DoesNotContain("Ship Rename", Help());
        using (World.Set("Door Keys", "Usage Limit", 2))
        using (World.Set("Ships", "Ship Rename", true))
        using (World.Set("Ships", "Refund Percent", 0.5f))
        using (World.Set("PvP", "PvP Mode", "War"))
        {
            string help = Help();
            Assert.Contains("Usage Limit: 2", help);
            // Repairable appears in the help while Usage Limit is 2 and Repairable is unset.
            Assert.Contains("Repairable", help);
            Assert.Contains("Ship Rename", help);
            Assert.Contains("Refund Percent: 0.5", help);
            Assert.Contains("PvP Mode: War", help);
        }
        using (World.Set("Door Keys", "Repairable", true))
            Assert.DoesNotContain("Repairable", Help());
    }

    [Fact]
    public void P4_HotRestore()
    {
        GameObject smokePrefab = ZNetScene.instance.GetPrefab("smoke");
        Assert.Contains(smokePrefab.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "Passthrough");

        // Destroying the plug-in must strip the Passthrough component it added to the smoke prefab
        // and clear Initialized.
        Object.Destroy((Object)Plugin.Instance);
        Assert.DoesNotContain(smokePrefab.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "Passthrough");
        Assert.False(Plugin.Initialized);

        // The limit is set before reloading, as in P2, where CryptKey appears with a limit of 2.
        using var limit = World.Set("Door Keys", "Usage Limit", 2);
        Chainloader.Load(Assembly.Load("GalvoVio"));
        Assert.True(Plugin.Initialized);
        Assert.Contains(smokePrefab.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "Passthrough");
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item.name == "CryptKey");
    }

    /// <summary>Loads the library, the game and the plug-in anew, as a process where the plug-in comes into a running world.</summary>
    sealed class FreshLoad : AssemblyLoadContext
    {
        /// <summary>
        /// Only these assemblies are loaded again from the output folder. For any other name, Load
        /// returns null, and the runtime then uses the default context's copy, so framework types
        /// stay shared.
        /// </summary>
        static readonly string[] s_names = { "UnityEngine", "assembly_valheim", "BepInEx", "Jotunn", "ZenModLib", "GalvoVio", "GalvoVio.Tests" };

        protected override Assembly Load(AssemblyName name) =>
            s_names.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    /// <summary>
    /// Loads a second copy of this test assembly into FreshLoad and runs that copy's
    /// LoadIntoRunningWorld, so the Plugin type it uses has its own static state.
    /// </summary>
    [Fact]
    public void P4_FirstLoadIntoRunningWorld() =>
        new FreshLoad().LoadFromAssemblyPath(typeof(PluginTests).Assembly.Location).GetType(typeof(PluginTests).FullName!)!
            .GetMethod(nameof(LoadIntoRunningWorld), BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { Path.Combine(World.Root, "first-load") });

    static void LoadIntoRunningWorld(string root)
    {
        // BepInEx paths point to a new root, and the config file is written before loading so the
        // plug-in's first bind reads a limit of 2.
        Paths.BepInExRootPath = root;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGUID + ".cfg"), "[Door Keys]\nUsage Limit = 2\n");
        // The Game object is created before Chainloader.Load, which is the load order this test
        // checks: the world exists first, then the plug-in arrives.
        new GameObject("_GameMain").AddComponent<Game>();
        Chainloader.Load(typeof(Plugin).Assembly);
        Assert.Contains(ZNetScene.instance.GetPrefab("smoke").GetComponents<MonoBehaviour>(), c => c.GetType().Name == "Passthrough");
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item.name == "CryptKey");
        Assert.All(new[] { "RPC_ResetTurret", "RPC_EjectShieldFuel", "RPC_SetKeyProximity" }, n => Assert.Contains(n.GetStableHashCode(), ZRoutedRpc.instance.m_functions.Keys));
    }

    [Fact]
    public void P5_ItemsRestOnShips() =>
        Assert.False(Physics.GetIgnoreLayerCollision(LayerMask.NameToLayer("item"), LayerMask.NameToLayer("vehicle")));
}
