/*
 * Applies configurable turret rules. Awake copies targeting and capacity settings into each
 * turret. An alt interact with ward access sends a routed reset RPC to the turret's ZDO owner. On
 * that client, the RPC ejects all ammo as one stack, or clears target trophies if the turret holds
 * no ammo. Ward access also gates interaction and loading ammo. Destruction can optionally return
 * ammo as a single stack, and hover text is rebuilt in full. Start must register the reset RPC
 * before any client sends it, and Shutdown removes it.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Zen.Lib;
using Zen.Lib.Config;
using UnityEngine;
using Logging = Zen.Logging<GalvoVio.Plugin>;

namespace GalvoVio.Sections;

[HarmonyPatch]
internal static class TurretRules
{
    public static class Configs
    {
        private const string SECTION_TURRET = "Turret";

        public static readonly ConfigEntry<bool> TargetPlayers = Config.Define( true, SECTION_TURRET, "Target Players", true,
                                                                                "Turrets target players? (Vanilla: true)\r\n"
                                                                              + "[Vanilla behavior is to target players unless a trophy is set.\r\n"
                                                                              + "If this is disabled then turrets can be used to be easily cheese boss fights and push into in\r\n"
                                                                              + "unexplored areas because all the undefeated monsters will be targeted and the player will not.\r\n"
                                                                              + "Placing a trophy to limit which creature type the turret attacks is a sensible balance as it\r\n"
                                                                              + "makes it a bit more difficult to use the turrets to cheese into unexplored areas since you\r\n"
                                                                              + "need to kill the creature once before it can be targeted and the turret can only kill a single type\r\n"
                                                                              + "of monster, therefor multiple turrets would need to be built in order to defend against multiple types.\r\n"
                                                                              + "If this option is false then the turret will always ignore the Player and kill anything else...\r\n"
                                                                              + "That will result in an easier run since less turrets would need to be built.]" );

        public static readonly ConfigEntry<bool> TargetTamed = Config.Define( true, SECTION_TURRET, "Target Tamed", true,
                                                                              "Turrets target tamed creatures? (Vanilla: true)\r\n"
                                                                            + "Population control..." );

        public static readonly ConfigEntry<int> MaxAmmo = Config.Define( true, SECTION_TURRET, "Max Ammo", 40,
                                                                         Config.AcceptRange( 1, 100 ), "Max ammo capacity (Vanilla: 40)" );

        public static readonly ConfigEntry<int> MaxTargets = Config.Define( true, SECTION_TURRET, "Max Targets", 2,
                                                                            Config.AcceptRange( 1, 10 ),
                                                                            "Max number of target trophies that can be set at once. (Vanilla: 1)" );

        public static readonly ConfigEntry<bool> StackAmmoOnDestroy = Config.Define( true, SECTION_TURRET, "Stack Ammo On Destroy", false,
                                                                                     "When the turret dies should the ammo be returned as a stack or as a bunch of individual bolts on the ground?\n"
                                                                                   + "Caution: if Max Ammo is high this can kill the framerate as it tries to dump a ton of ammo objects on the ground unstacked.  (Vanilla: false)" );
    }

    internal static void Start()
    {
        ZRoutedRpc.instance.Register<ZDOID>( "RPC_ResetTurret", RPC_ResetTurret );
    }

    internal static void Shutdown()
    {
        ZRoutedRpc.instance.Unregister( "RPC_ResetTurret" );
    }

    /// <summary>
    /// Returns false when there are no trophies, so the caller knows nothing changed. SetTargets
    /// rebuilds the target set from the now empty list.
    /// </summary>
    private static bool ClearTrophies( this Turret turret )
    {
        if( turret.m_targetItems.Count == 0 )
            return false;

        turret.m_targetItems.Clear();
        turret.SetTargets();
        return true;
    }

    /// <summary>
    /// Returns whether any ammo came out. The whole count spawns as one stack: 40 bolts give a
    /// single item stack of 40, not 40 objects.
    /// </summary>
    private static bool EjectAmmo( this Turret turret )
    {
        if( !turret.HasAmmo() )
        {
            Logging.Info( "Turret is empty" );
            return false;
        }

        Logging.Info( "Eject Ammo" );
        var ammoCount = turret.GetAmmo();
        var ammoType = turret.GetAmmoType();
        var itemPrefab = ObjectDB.instance.GetItemPrefab( ammoType );
        var turretRotation = turret.m_turretBody.transform.rotation;
        // Drops the stack 2 units in front of the turret's eye, turned 180 degrees around Y from
        // the turret body's rotation.
        var position = turret.m_eye.transform.position + turret.m_eye.transform.forward * 2f;
        var rotation = turretRotation * Quaternion.Euler( 0.0f, 180f, 0.0f );
        var itemDrop = Object.Instantiate( itemPrefab, position, rotation ).GetComponent<ItemDrop>();
        itemDrop.SetStack( ammoCount );
        ItemDrop.OnCreateNew( itemDrop );
        turret.m_addAmmoEffect.Create( turret.m_turretBody.transform.position, turretRotation );
        var zdo = turret.m_nview.GetZDO();
        // Only the ZDO owner may write ammo state. The reset RPC is routed to the owner, so that
        // client is the one clearing it.
        if( zdo.IsOwner() )
        {
            zdo.Set( ZDOVars.s_ammo, 0 );
            zdo.Set( ZDOVars.s_ammoType, string.Empty );
        }

        // A dedicated server has no local player to tell.
        if( Player.m_localPlayer )
            Player.m_localPlayer.Message( MessageHud.MessageType.TopLeft, $"$hud_remove {itemDrop.GetName()}", ammoCount, itemDrop.GetIcon() );
        return true;
    }

    private static void RPC_ResetTurret( long sender, ZDOID turretID )
    {
        var turretGO = ZNetScene.instance.FindInstance( turretID );
        if( !turretGO )
        {
            Logging.Error( $"Turret not found for ZDOID: {turretID}" );
            return;
        }

        var turret = turretGO.GetComponent<Turret>();
        // The || short-circuits, so trophies are cleared only when there was no ammo. The first
        // reset empties the ammo, and a second reset clears the targets.
        if( (turret.EjectAmmo() || turret.ClearTrophies()) && Player.m_localPlayer )
            Player.m_localPlayer.Message( MessageHud.MessageType.Center, "$menu_modifier_default" );
    }

    [HarmonyPatch( typeof(Turret), nameof(Turret.Awake) )]
    [HarmonyPostfix]
    private static void Turret_Awake( Turret __instance )
    {
        // Values are copied when the turret wakes, so each instance takes the config current at
        // that moment.
        __instance.m_targetPlayers = Configs.TargetPlayers.Value;
        __instance.m_targetTamed = Configs.TargetTamed.Value;
        __instance.m_maxAmmo = Configs.MaxAmmo.Value;
        __instance.m_maxConfigTargets = Configs.MaxTargets.Value;
    }

    [HarmonyPatch( typeof(Turret), nameof(Turret.OnDestroyed) )]
    [HarmonyPrefix]
    private static void Turret_OnDestroyed( Turret __instance, ref bool __runOriginal )
    {
        if( !Configs.StackAmmoOnDestroy.Value )
            return;

        // With the option on, vanilla OnDestroyed is skipped on every client. Non-owners do
        // nothing, and the owner ejects only when the turret is set to return ammo on destroy.
        __runOriginal = false;
        if( !__instance.m_nview.IsOwner() )
            return;

        if( !__instance.m_returnAmmoOnDestroy )
            return;

        //It was a little odd that you laid down a 40/40 turret, destroyed it, and then only some of the ammo was returned...
        //Because in vanilla it drops an ItemDrop.OnCreateNew() stack of 40 bolts...
        //Now it will drop the ammo type as 40 stacked up items.
        //This doesn't care about the item count limit at all so if there is unlimited, then set the max item count in the
        //turret config to a crazy number like 100 and it'll be the same as unlimited...probably not useful.
        //
        //Added a setting to turn it off if some future update just crashes the framerate again.
        __instance.EjectAmmo();
    }

    [HarmonyPatch( typeof(Turret), nameof(Turret.Interact) )]
    [HarmonyPrefix]
    private static void Turret_Interact( Turret __instance, bool alt, bool hold, ref bool __result, ref bool __runOriginal )
    {
        if( !__instance.CanAccessWard() )
        {
            // Without ward access, the interaction reports as handled but does nothing.
            __result = true;
            __runOriginal = false;
            return;
        }

        // Only a plain alt press triggers the reset. Normal and hold interactions fall through to
        // vanilla.
        if( !alt || hold )
            return;

        var zdo = __instance.m_nview.GetZDO();
        // The reset runs on the ZDO owner, because EjectAmmo can only clear the ZDO ammo fields
        // there.
        ZRoutedRpc.instance.InvokeRoutedRPC( zdo.GetOwner(), "RPC_ResetTurret", zdo.m_uid );
        __runOriginal = false;
    }

    [HarmonyPatch( typeof(Turret), nameof(Turret.UseItem) )]
    [HarmonyPrefix]
    private static void Turret_UseItem( Turret __instance, ItemDrop.ItemData item, ref bool __result, ref bool __runOriginal )
    {
        // Only ammo is blocked by the ward check. A null item or a non-ammo item such as a trophy
        // still reaches vanilla UseItem.
        if( item is not null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo )
            if( !__instance.CanAccessWard() )
            {
                __runOriginal = false;
                __result = true;
            }
    }

    [HarmonyPatch( typeof(Turret), nameof(Turret.GetHoverText) )]
    [HarmonyPrefix]
    private static void Turret_GetHoverText( Turret __instance, ref string __result, ref bool __runOriginal )
    {
        // Vanilla hover text is replaced entirely, including the invalid-view and
        // non-enemy-targeting cases.
        __runOriginal = false;

        if( !__instance.m_nview.IsValid() )
        {
            __result = "";
            return;
        }

        if( !__instance.m_targetEnemies )
        {
            __result = Localization.instance.Localize( __instance.m_name );
            return;
        }

        // The target trophies' icons are passed to Zen.Interop.HoverItem.UpdateIcons.
        var targetIcons = __instance.m_targetItems.Select( item => item.GetIcon() );
        Zen.Interop.HoverItem.UpdateIcons( targetIcons );

        __instance.sb.Clear();
        __instance.sb.Append( __instance.HasAmmo()
                                  ? $"{__instance.m_name} ({__instance.GetAmmo()}/{__instance.m_maxAmmo})"
                                  : $"{__instance.m_name} ($piece_turret_noammo)" );
        if( !__instance.CanAccessWard( false ) )
        {
            __instance.sb.Append( "\n$piece_noaccess" );
        }
        else
        {
            __instance.sb.Append( $"\n{UI.PromptInteract} $piece_turret_addammo" );
            // The reset prompt appears only when a reset has something to do, matching the ammo
            // and trophy cases RPC_ResetTurret handles.
            if( __instance.HasAmmo() || __instance.m_targetItems.Count > 0 )
                __instance.sb.Append( $"\n{UI.PromptInteractAlt} $settings_resetcontrols" );
            __instance.sb.Append( $"\n{UI.PromptUseItem} $piece_turret_target_set" );
            // The counter appears only when several targets are allowed, e.g. " (1/2)" with one
            // trophy set and a limit of 2.
            if( Configs.MaxTargets.Value > 1 )
                __instance.sb.Append( $" ({__instance.m_targetItems.Count}/{Configs.MaxTargets.Value})" );
        }

        __instance.sb.Append( "\n" );
        __instance.sb.Append( $"<color={UIColor.Gray}>$piece_turret_target " );

        if( __instance.m_targetCharacters.Count == 0 )
        {
            // With no specific targets, "everything" uses MajorInfo colour when players or tamed
            // creatures are targeted, and teal when neither is.
            var color = Configs.TargetPlayers.Value || Configs.TargetTamed.Value ? UIColor.MajorInfo : UIColor.Teal;
            __instance.sb.Append( $"<color={color}>" );
            __instance.sb.Append( StringExt.Localize( "$piece_turret_target_everything" ).CapitalizeFirstLetter() );
            __instance.sb.Append( "</color>" );
        }
        else
        {
            __instance.sb.Append( __instance.m_targetsText );
        }

        __instance.sb.Append( "</color>" );
        // Localize resolves the $ tokens gathered above into the displayed text.
        __result = Localization.instance.Localize( __instance.sb.ToString() );
    }
}
