/*
 * Lets items named in the BurnableItems config stand in for wood as fuel, and adds them as inputs
 * to the charcoal kiln. SetupKiln rebuilds the kiln's conversion list from a snapshot taken on its
 * first call. It then appends one conversion to wood's output for each configured item that is not
 * yet an input. When a fireplace or switch is used, a Harmony prefix swaps a wood fuel field to
 * the used item's prefab. The matching postfix puts the old value back through a closure carried
 * in Harmony's __state. A separate prefix can make the kiln pull only wood from the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using Zen.Lib;
using Logging = Zen.Logging<GalvoVio.Plugin>;
using UnityEngine;
using Zen.Lib.Config;

namespace GalvoVio.Sections.Fireplaces;

[HarmonyPatch]
internal static class BurnAnything
{
    private const string WoodPrefab = "Wood";
    private const string KilnPrefab = "charcoal_kiln";

    /// <summary>
    /// Copy of the kiln's conversions as they stood on the first SetupKiln call. Later calls reset
    /// to it, so items dropped from the config stop being kiln inputs and entries are not added
    /// twice.
    /// </summary>
    private static List<Smelter.ItemConversion> _defaultKilnConversions;

    private static bool IsWood( this ItemDrop itemDrop )
    {
        return itemDrop != null && itemDrop.GetPrefabName() == WoodPrefab;
    }

    private static bool IsBurnable( this ItemDrop.ItemData item )
    {
        return Configs.BurnableItems.Value.Contains( item.GetPrefabName(), true );
    }

    internal static void SetupKiln()
    {
        var prefab = ZNetScene.instance.GetPrefab( KilnPrefab );
        var kiln = prefab.GetComponent<Smelter>();

        // The wood conversion's output (charcoal from the kiln) is reused as the output of every
        // conversion added below.
        var woodToCoalConversion = kiln.m_conversion.Find( c => c.m_from.GetPrefabName() == WoodPrefab );

        // Later calls replace the live list with a fresh copy of the snapshot, discarding items
        // added by earlier calls before the config is applied again.
        if( _defaultKilnConversions is not null )
            kiln.m_conversion = _defaultKilnConversions.ToList();
        // Only the first call stores a snapshot, and ToList copies it so the Add calls below never
        // change it.
        _defaultKilnConversions ??= kiln.m_conversion.ToList();

        foreach( var burnable in Configs.BurnableItems.Value )
        {
            // Skips a burnable that is the kiln's own output, or that is already an input (wood
            // itself, or an earlier entry), so no duplicate conversion is added.
            if( woodToCoalConversion.m_to.GetPrefabName() != burnable &&
                kiln.m_conversion.All( c => c.m_from.GetPrefabName() != burnable ) )
            {
                var burnablePrefab = ObjectDB.instance.GetItemPrefab( burnable );
                var burnableToCoal = new Smelter.ItemConversion
                {
                    m_from = burnablePrefab.GetComponent<ItemDrop>(),
                    m_to = woodToCoalConversion.m_to
                };
                Logging.Info( $"Adding {burnable} to {prefab.name} conversions" );
                kiln.m_conversion.Add( burnableToCoal );
            }
        }
    }

    private static bool IsValidTarget( object target )
    {
        return target is Fireplace or Smelter or CookingStation;
    }

    /// <summary>
    /// Returns a ref to the fuel field of whichever of the three supported types the target is. The
    /// restore closure captures the field's current value, so calling it later writes that value
    /// back.
    /// </summary>
    private static ref ItemDrop GetFuelField( object target, out Action restore )
    {
        switch( target )
        {
            case Fireplace fireplace:
                var fpFuel = fireplace.m_fuelItem;
                restore = () => fireplace.m_fuelItem = fpFuel;
                return ref fireplace.m_fuelItem;
            case CookingStation cookingStation:
                var csFuel = cookingStation.m_fuelItem;
                restore = () => cookingStation.m_fuelItem = csFuel;
                return ref cookingStation.m_fuelItem;
            case Smelter smelter:
                var smFuel = smelter.m_fuelItem;
                restore = () => smelter.m_fuelItem = smFuel;
                return ref smelter.m_fuelItem;
            default:
                throw new ArgumentOutOfRangeException( nameof(target), target, "Not a valid type" );
        }
    }

    /// <summary>
    /// restore stays null when the target is unsupported or the item is not burnable, and the
    /// postfix then does nothing. For a supported target with a burnable item, restore is set even
    /// when the fuel is not wood, which just rewrites the unchanged value.
    /// </summary>
    private static void SwapFuel( object target, ItemDrop.ItemData item, out Action restore )
    {
        restore = null;
        
        if( !IsValidTarget( target ) )
            return;
        if( !IsBurnable( item ) )
            return;

        ref var fuel = ref GetFuelField( target, out restore );
        // Only a target that burns wood is changed, so anything fuelled by another item keeps its
        // rules. The used item's prefab becomes the fuel, so the original UseItem accepts it as if
        // it were wood.
        if( fuel.IsWood() )
            fuel = item.m_dropPrefab.GetComponent<ItemDrop>();
    }

    private static void RestoreFuel( Action restore )
    {
        restore?.Invoke();
    }

    [HarmonyPatch( typeof(Smelter), nameof(Smelter.FindCookableItem) )]
    [HarmonyPrefix]
    private static void Smelter_FindCookableItem( Smelter __instance, Inventory inventory,
                                                  ref ItemDrop.ItemData __result, ref bool __runOriginal )
    {
        // With KilnInteractWoodOnly on, the kiln skips the original search and offers only wood
        // from the inventory, so other burnables must be added by other means.
        if( !Configs.KilnInteractWoodOnly.Value )
            return;
        if( __instance.gameObject.GetPrefabName() != KilnPrefab )
            return;
        
        __runOriginal = false;
        __result = inventory.GetItem( WoodPrefab, -1, true );
    }

    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.UseItem) )]
    private static class FireplaceUseItem
    {
        [UsedImplicitly]
        private static void Prefix( Fireplace __instance, ItemDrop.ItemData item, out Action /* nullable */ __state ) 
            => SwapFuel( __instance, item, out __state );
        
        [UsedImplicitly]
        private static void Postfix( Action /* nullable */ __state ) => RestoreFuel( __state );
    }

    [HarmonyPatch( typeof(Switch), nameof(Switch.UseItem) )]
    private static class SwitchUseItem
    {
        [UsedImplicitly]
        private static void Prefix( Switch __instance, ItemDrop.ItemData item, out Action /* nullable */ __state ) 
            => SwapFuel( __instance.m_onUse.Target, item, out __state );
        
        [UsedImplicitly]
        private static void Postfix( Action /* nullable */ __state ) => RestoreFuel( __state );
    }

}
