/*
 * Makes an empty resin candle refillable for free when the CandleRefill config is on. UpdateState
 * marks an empty candle as refillable and not turn-off-able. A plain interact then resets it to
 * its start fuel instead of consuming an item. The Interact prefix stores the candle in
 * _refuelCandle, and the transpiler routes Interact's RPC calls through an interceptor that reads
 * it. The postfix clears it, so the field is only set during one Interact call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Zen.Lib;
using UnityEngine;
using Jotunn.Extensions;
using Zen.Lib.Config;
using GalvoVio.Sections.Fireplaces;

namespace GalvoVio.Sections.Fireplaces;

[HarmonyPatch]
internal static class CandleRules
{
    /// <summary>
    /// Non-null only while a plain Interact on a refillable candle is running.
    /// </summary>
    private static Fireplace? _refuelCandle;
    
    private static bool IsCandle( this Fireplace fireplace ) => fireplace.m_nview.GetPrefabName() == "Candle_resin";

    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.GetHoverText) )]
    [HarmonyPostfix]
    private static void Fireplace_GetHoverText( Fireplace __instance )
    {
    }

    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.UpdateState) )]
    [HarmonyPostfix]
    private static void Fireplace_UpdateState( Fireplace __instance )
    {
        if( !__instance.IsCandle() )
            return;
        if( !Configs.CandleRefill.Value )
            return;
        
        var isEmpty = __instance.IsFuelEmpty();
        __instance.m_canRefill = isEmpty; //don't want actual refuels as they consume materials...
        __instance.m_canTurnOff = !isEmpty;
    }
    
    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.Interact) )]
    [HarmonyPrefix]
    private static void Fireplace_Interact_Prefix( Fireplace __instance, bool alt, bool hold )
    {
        if( !__instance.IsCandle() )
            return;
        if( alt || hold )
            return;

        // Alt and hold interactions leave the field as it is, and the postfix clears it in every
        // case.
        _refuelCandle = __instance.m_canRefill ? __instance : null;
    }
    
    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.Interact) )]
    [HarmonyPostfix]
    private static void Fireplace_Interact_Postfix()
    {
        _refuelCandle = null;
    }
    
    [HarmonyPatch( typeof(Fireplace), nameof(Fireplace.Interact) )]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Fireplace_Interact_Transpiler( IEnumerable<CodeInstruction> codes ) =>
        Transpilers.MethodReplacer( codes, 
                                    AccessTools.Method( typeof(ZNetView), nameof(ZNetView.InvokeRPC),
                                                        new[] { typeof(string), typeof(object[]) } ),
                                    new Action<ZNetView, string, object[]>( Interact_InvokeRPC_Intercept ).Method );

    private static void Interact_InvokeRPC_Intercept( ZNetView nview, string method, params object[] parameters )
    {
        // Only the add-fuel RPC is swapped, and only for a stored candle. It becomes a set-fuel
        // RPC with the candle's start fuel, so nothing is taken from the player. Every other RPC
        // passes through unchanged.
        if( _refuelCandle && method == "RPC_AddFuel" )
        {
            nview.InvokeRPC( "RPC_SetFuelAmount", _refuelCandle.m_startFuel );
            return;
        }

        nview.InvokeRPC( method, parameters );
    }
}
