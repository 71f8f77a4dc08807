/*
 * Registers the mod with BepInEx through ZenMod and routes its lifecycle hooks to the rule
 * sections. Setup wires the language-change and config-sync handlers and does one-time setup.
 * OnConfigSync then re-applies the sections' prefab edits from the synced config values.
 * WorldStart and Shutdown start and stop the sections that keep per-world state. GetHelpInfo
 * builds a World Settings help text that lists only the settings passing each check, such as
 * enabled flags or limits above one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

using Zen;
using Zen.Lib;
using Zen.Lib.Config;

using UnityEngine;
using GalvoVio.Sections;
using Fireplaces = GalvoVio.Sections.Fireplaces;

namespace GalvoVio
{
    /// <summary>
    /// Requires two other plugins to load first, requires clients to run this mod at a matching
    /// patch version, and refuses to load alongside the named incompatible plugin.
    /// </summary>
    [BepInDependency("RenvoTro.Zen.ModLib")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Patch)]
    [BepInIncompatibility("org.bepinex.plugins.hildirsquest")]
    [Zen.Compatibility.MultiUserChest.Disable(typeof(TombStone))]

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    internal class Plugin : ZenMod<Plugin>
    {
        public const string PluginName = "GalvoVio";
        public const string PluginVersion = "1.13.7";
        public const string PluginGUID = "RenvoTro.GalvoVio";


        #region events

        protected override void Setup()
        {
            RunOnServer = true;

            // Re-applies the exclusive-mode no-teleport message whenever the language changes.
            LanguageChanged += CraftTeleportRules.UpdateTranslations;
            // Each sync reruns the Init methods below, so prefab edits follow the synced values
            // rather than only the local file.
            ConfigSync += OnConfigSync;

            SpawnerRules.InitTerminal();
            SetupItemCollidersOnShips();
        }


        /// <summary>
        /// CraftTeleportRules.Init only disables recipes and pieces, so a name removed from a craft
        /// deny list needs a restart; the config descriptions say the same.
        /// </summary>
        static void OnConfigSync()
        {
            DoorKeys.InitKeys();
            CraftTeleportRules.Init();
            Fireplaces.BurnAnything.SetupKiln();
            Fireplaces.CampfireRules.InitPrefab();
            TraderRules.InitPrefabs();
            SmokeRules.InitPrefabs();
        }


        protected override void TitleScene(bool isFirstBoot)
        {

        }


        /// <summary>
        /// A hot restore reruns only the door-key and smoke prefab setup, not the full sync list.
        /// </summary>
        protected override void HotRestore()
        {
            DoorKeys.InitKeys();
            SmokeRules.InitPrefabs();
        }


        /// <summary>
        /// TurretRules, ShieldGen and DoorKeys have matching calls in Shutdown, and Progression's
        /// RPC registration is paired with Progression.Shutdown there. DoorKeys.UpdateRecipes runs
        /// only here, once per world.
        /// </summary>
        protected override void WorldStart()
        {
            EnvironmentRules.Start();
            TurretRules.Start();
            ShieldGen.Start();
            DoorKeys.UpdateRecipes();
            Progression.RegisterRPC();
        }


        protected override void Shutdown()
        {
            TurretRules.Shutdown();
            ShieldGen.Shutdown();
            DoorKeys.Shutdown();
            Progression.Shutdown();
        }

        /// <summary>
        /// Each line is added only when its check passes. For example, the refund percent appears
        /// only below 1, and owner-is-captain appears only when renaming is on. CanKillTames is
        /// always listed.
        /// </summary>
        protected override HelpInfo GetHelpInfo()
        {
            StringBuilder descriptions = new();

            if (ShipRules.Configs.ShipNoSuddenStop.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(ShipRules.Configs.ShipNoSuddenStop, false));
            }
            if (ShipRules.Configs.ShipSafeHarbor.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(ShipRules.Configs.ShipSafeHarbor, false));
            }
            if (ShipRules.Configs.ShipLadderDisembark.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(ShipRules.Configs.ShipLadderDisembark, false));
            }
            if (ShipRules.Configs.ShipRefundPercent.Value < 1f)
            {
                descriptions.AppendLine(HelpInfo.Format(ShipRules.Configs.ShipRefundPercent, true));
            }
            if (ShipRules.Configs.ShipRename.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(ShipRules.Configs.ShipRename, false));

                if (ShipRules.Configs.ShipOwnerIsCaptain.Value)
                {
                    descriptions.AppendLine(HelpInfo.Format(ShipRules.Configs.ShipOwnerIsCaptain, false));
                }
            }
            if (ShipRules.Configs.ShipCaptainClaimZDO.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(ShipRules.Configs.ShipCaptainClaimZDO, false));
            }

            if (Fireplaces.Configs.CandleRefill.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(Fireplaces.Configs.CandleRefill, false));
            }

            if (Fireplaces.Configs.CampfireStartEmpty.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(Fireplaces.Configs.CampfireStartEmpty, false));
            }

            if (Fireplaces.Configs.BurnableItems.Value.Count > 0)
            {
                descriptions.AppendLine(HelpInfo.Format(Fireplaces.Configs.BurnableItems, true));
            }

            // Spark options are listed only while sparking is enabled, and the consume flag only
            // when a spark item is set.
            if (Fireplaces.Configs.SparkEnabled.Value)
            {
                if (Fireplaces.Configs.SparkWithTorch.Value)
                {
                    descriptions.AppendLine(HelpInfo.Format(Fireplaces.Configs.SparkWithTorch, false));
                }

                if (Fireplaces.Configs.SparkItem.Value.Count > 0)
                {
                    descriptions.AppendLine(HelpInfo.Format(Fireplaces.Configs.SparkItem, true));

                    if (Fireplaces.Configs.SparkItemConsume.Value)
                    {
                        descriptions.AppendLine(HelpInfo.Format(Fireplaces.Configs.SparkItemConsume, false));
                    }
                }
            }

            if (DoorKeys.Configs.UsageLimit.Value > 0)
            {
                descriptions.AppendLine(HelpInfo.Format(DoorKeys.Configs.UsageLimit, true));

                if (DoorKeys.Configs.Repairable.Value)
                {
                    descriptions.AppendLine(HelpInfo.Format(DoorKeys.Configs.Repairable, false));
                }
            }

            if (PvPRules.Configs.PvPMode.Value != PvPRules.Mode.Toggleable)
            {
                descriptions.AppendLine(HelpInfo.Format(PvPRules.Configs.PvPMode, true));
            }

            descriptions.AppendLine(HelpInfo.Format(PvPRules.Configs.CanKillTames, true));

            if (Progression.Configs.PerPlayer.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(Progression.Configs.PerPlayer, false));
            }

            if (ShieldGen.Configs.ShieldProtectsFireFromRain.Value)
            {
                descriptions.AppendLine(HelpInfo.Format(ShieldGen.Configs.ShieldProtectsFireFromRain, false));
            }

            // Turret entries appear when they differ from the single-target or target-everything
            // setup.
            if (TurretRules.Configs.MaxTargets.Value > 1)
            {
                descriptions.AppendLine(HelpInfo.Format(TurretRules.Configs.MaxTargets, true));
            }
            if (TurretRules.Configs.TargetTamed.Value == false)
            {
                descriptions.AppendLine(HelpInfo.Format(TurretRules.Configs.TargetTamed, true));
            }
            if (TurretRules.Configs.TargetPlayers.Value == false)
            {
                descriptions.AppendLine(HelpInfo.Format(TurretRules.Configs.TargetPlayers, true));
            }

            return new HelpInfo("World Settings", descriptions.ToString());
        }


        #endregion


        #region interface



        /// <summary>
        /// Passing false to IgnoreLayerCollision turns collision on between the item and vehicle
        /// layers, so dropped items collide with ships instead of passing through them.
        /// </summary>
        static void SetupItemCollidersOnShips()
        {
            int item = LayerMask.NameToLayer("item");
            int vehicle = LayerMask.NameToLayer("vehicle");

            Physics.IgnoreLayerCollision(item, vehicle, false);
        }
        #endregion
    }
}
