/*
 * Adds an alt-interact action to shield generator switches that drops the stored fuel as items and
 * sets the fuel to zero, and can keep fireplaces dry inside a shield. The hover-text postfix shows
 * the remove prompt when the config is on, the player can access the ward, and fuel is above zero.
 * The interact prefix sends a routed RPC to the ZDO owner, and the owner's handler spawns the
 * drops and clears the fuel. Start must run before the RPC can be received, and Shutdown
 * unregisters it. Both features read their config entries on every call.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Zen;
using Zen.Lib;
using Zen.Lib.Config;
namespace GalvoVio.Sections
{
    [HarmonyPatch]
    internal static class ShieldGen
    {
        public static class Configs
        {
            private const string SECTION_SHIELDGEN = "Shield Generator";

            public static readonly ConfigEntry<bool> EnableEjectFuel
                = Config.Define(true, SECTION_SHIELDGEN, "Enable Eject Fuel", true,
                        "Add an option to eject the fuel on shield generators and cause them to shutdown.");
            public static readonly ConfigEntry<bool> ShieldProtectsFireFromRain
                = Config.Define(true, SECTION_SHIELDGEN, "Shield Protects Fire From Rain", true,
                        "Shield Generator protects fireplaces from the rain so they stay lit without a roof. (Vanilla: False)");
        }

        public static void Start()
        {
            // This name must match the string passed to InvokeRoutedRPC in the interact prefix, or
            // the owner never receives the call.
            ZRoutedRpc.instance.Register<ZDOID>("RPC_EjectShieldFuel", RPC_EjectShieldFuel);
        }

        public static void Shutdown()
        {
            ZRoutedRpc.instance.Unregister("RPC_EjectShieldFuel");
        }

        private static void RPC_EjectShieldFuel(long sender, ZDOID shieldGenID)
        {
            // find the ShieldGenerator object by its id
            GameObject obj = ZNetScene.instance.FindInstance(shieldGenID);
            // If no instance exists for the id on this peer, the handler logs an error and does
            // nothing.
            if (!obj)
            {
                Logging<Plugin>.Error($"Shield Generator not found for ZDOID: {shieldGenID}");
                return;
            }
            ShieldGenerator shieldGenerator = obj.GetComponent<ShieldGenerator>();
            EjectFuel(shieldGenerator);
        }

        /// <summary>
        /// Every generator gets the same BoneFragments prefab, whatever generator is passed in.
        /// </summary>
        private static GameObject GetFuelPrefab(ShieldGenerator shieldGenerator)
        {
            return ZNetScene.instance.GetPrefab("BoneFragments");
        }

        private static void EjectFuel(ShieldGenerator shieldGenerator)
        {
            // Non-owners return here, so only the peer that owns the ZDO spawns drops and writes
            // the fuel value.
            if (!shieldGenerator.m_nview.IsOwner())
            {
                return;
            }

            // Fuel is rounded up, so 2.3 fuel gives 3 drops and 0 fuel gives none.
            int fuelCount = Mathf.CeilToInt(shieldGenerator.GetFuel());
            GameObject fuelPrefab = GetFuelPrefab(shieldGenerator);
            Transform myTransform = shieldGenerator.transform;

            for (int i = 0; i < fuelCount; ++i)
            {
                // Each drop appears one unit in front of and one unit above the generator,
                // jittered within a 0.3 radius, with a random yaw.
                Vector3 pos = myTransform.position + myTransform.forward + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f;
                Quaternion rot = UnityEngine.Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0);
                GameObject fuel = UnityEngine.Object.Instantiate(fuelPrefab, pos, rot);
                ItemDrop fuelDrop = fuel.GetComponent<ItemDrop>();
                fuelDrop.m_autoPickup = false;
            }

            // Setting fuel to zero in the ZDO is what shuts the generator down. The fuel-added
            // effect is replayed as feedback.
            shieldGenerator.m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
            shieldGenerator.m_fuelAddedEffects.Create(myTransform.position, myTransform.rotation, myTransform, 1f);
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        [HarmonyPostfix]
        private static void Switch_ShieldGenerator_GetHoverText(Switch __instance, ref string __result)
        {
            if (!Configs.EnableEjectFuel.Value)
            {
                return;
            }
            if (!__instance.CanAccessWard())
            {
                return;
            }

            ShieldGenerator shieldGenerator = __instance.GetComponentInParent<ShieldGenerator>();
            if (!shieldGenerator)
            {
                return;
            }

            if (shieldGenerator.GetFuel() > 0)
            {
                __result += Localization.instance.Localize("\n" + UI.PromptInteractAlt + " $hud_remove $piece_shieldgenerator_fuelname");
            }
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        [HarmonyPrefix]
        private static void Switch_ShieldGenerator_Interact(Switch __instance, bool alt, ref bool __result, ref bool __runOriginal)
        {
            if (!Configs.EnableEjectFuel.Value)
            {
                return;
            }
            if (!alt) // not alt, return
            {
                return;
            }
            // Without ward access, the prefix reports failure and skips the original Interact, so
            // the alt press does nothing at all.
            if (!__instance.CanAccessWard())
            {
                __result = false;
                __runOriginal = false;
                return;
            }

            // get the shield generator from the switch
            ShieldGenerator shieldGenerator = __instance.GetComponentInParent<ShieldGenerator>();
            if (!shieldGenerator)
            {
                return;
            }
            // RPC to eject the fuel
            ZDO zdo = shieldGenerator.m_nview.GetZDO();
            // The RPC goes to the ZDO owner because only the owner acts on it. Skipping the
            // original keeps the alt press from also running the switch's normal interaction.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), "RPC_EjectShieldFuel", zdo.m_uid);
            __runOriginal = false;
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckWet))]
        [HarmonyPostfix]
        private static void Fireplace_CheckWet(Fireplace __instance)
        {
            // Only fireplaces that the original CheckWet marked wet are rechecked. Inside a shield
            // the wet flag is cleared; outside it stays set.
            if (!__instance.m_wet)
            {
                return;
            }
            if (Configs.ShieldProtectsFireFromRain.Value)
            {
                __instance.m_wet = !ShieldGenerator.IsInsideShield(__instance.transform.position);
                return;
            }
        }
    }
}
