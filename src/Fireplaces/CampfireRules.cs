/*
 * Two independent rules for fireplaces. InitPrefab optionally edits the campfire prefab so it is
 * built empty, needs no wood and takes 8 stone. The other rule runs two high-priority prefixes on
 * Fireplace.UseItem and Interact. When the PreventCharacterOverlap config is on, they cancel the
 * vanilla call if another character stands inside the fire's area.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using Zen.Lib;
using Logging = Zen.Logging<GalvoVio.Plugin>;
using UnityEngine;

namespace GalvoVio.Sections.Fireplaces;

[HarmonyPatch]
internal static class CampfireRules
{
    private const string Campfire = "fire_pit";
    private const string Wood = "Wood";
    private const string Stone = "Stone";

    internal static void InitPrefab()
    {
        if( !Configs.CampfireStartEmpty.Value )
            return;
        
        var prefab = ZNetScene.instance.GetPrefab( Campfire );
        if( prefab && prefab.TryGetComponent<Fireplace>( out var fireplace ) )
        {
            // Zero start fuel means a newly built campfire starts unlit and must be fuelled by
            // hand.
            fireplace.m_startFuel = 0;

            var piece = prefab.GetComponent<Piece>();
            var pieceRequirements = piece.m_resources.ToList();
            var stoneRequirement = pieceRequirements.Find( req => req.m_resItem.GetPrefabName() == Stone );
            if( stoneRequirement != null )
                stoneRequirement.m_amount = 8;
            pieceRequirements.RemoveAll( req => req.m_resItem.GetPrefabName() == Wood );
            // Piece requirements are an array, so the edited list is written back as a new array.
            piece.m_resources = pieceRequirements.ToArray();
            return;
        }
        Logging.Error( $"{Campfire} prefab or {nameof(Fireplace)} component not found" );
    }
    
    /// <summary>
    /// Shared hit buffer. OverlapBoxNonAlloc fills at most 8 colliders, so any further overlaps are
    /// not seen.
    /// </summary>
    private static readonly Collider[] Buffer = new Collider[8];

    private static bool IsOverlapCharacter( Fireplace fireplace )
    {
        var transform = fireplace.transform;
        var position = transform.position;
        var rotation = transform.rotation;
        var halfExtents = Vector3.one;

        if( fireplace.TryGetComponent<WearNTear>( out var wearNTear ) )
        {
            if( wearNTear.m_bounds?.Count > 0 )
            {
                // Picks the bound with the largest footprint. For example, sizes 2×2 and 3×1 give
                // areas 4 and 3, so the first is chosen. Without bounds, the check uses the
                // transform with half-extents of 1, which is a 2×2×2 box.
                var judgingBounds = wearNTear.m_bounds.OrderByDescending( b => b.m_size.x * b.m_size.z ).First();
                position = judgingBounds.m_pos;
                rotation = judgingBounds.m_rot;
                halfExtents = judgingBounds.m_size;
            }
        }

        return IsOverlapCharacter( position, rotation, halfExtents );
    }

    private static bool IsOverlapCharacter( Vector3 position, Quaternion orientation, Vector3 halfExtents )
    {
        Logging.Info( $"Check character overlap area: {halfExtents}" );

        var count = Physics.OverlapBoxNonAlloc( position, halfExtents, Buffer, orientation,
                                                Character.s_characterLayerMask );
        var localPlayer = Player.m_localPlayer;
        for( var i = 0; i < count; i++ )
        {
            // Any character collider other than the local player's counts as blocking. With no
            // local player, nothing blocks and the method returns false.
            if( localPlayer && localPlayer.m_collider != Buffer[i] )
            {
                localPlayer.Message( MessageHud.MessageType.Center, "$msg_blocked" );
                return true;
            }
        }

        return false;
    }

    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.UseItem) )]
    [HarmonyPrefix, HarmonyPriority( Priority.High )]
    private static void Fireplace_UseItem( Fireplace __instance, ref bool __runOriginal )
    {
        // High priority makes this prefix run before default-priority prefixes. Setting
        // __runOriginal to false skips vanilla UseItem while someone stands in the fire.
        if( Configs.PreventCharacterOverlap.Value )
            __runOriginal =!IsOverlapCharacter( __instance );
    }

    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.Interact) )]
    [HarmonyPrefix, HarmonyPriority( Priority.High )]
    private static void Fireplace_Interact( Fireplace __instance, ref bool __runOriginal )
    {
        // Same overlap check for plain interaction, so a blocked fire cannot be lit or toggled
        // either.
        if( Configs.PreventCharacterOverlap.Value )
            __runOriginal = !IsOverlapCharacter( __instance );
    }
}
