using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Zen;
using Zen.Lib;
using Zen.Lib.Config;

#nullable disable
// ReSharper disable once CheckNamespace
namespace GalvoVio.Sections;

[PublicAPI]
[SuppressMessage("ReSharper", "UnusedMember.Local")]
[HarmonyPatch]
internal static class PvPRules
{
    public enum Mode : byte { Toggleable, War, Peace }

    private static bool _currentPvP;
    private const string HarpoonPrefabName = "SpearChitin";

    public static class Configs
    {
        private const string SECTION_PVP = "PvP";

        public static readonly ConfigEntry<Mode> PvPMode = Config.Define(
            sync: true,
            section: SECTION_PVP, 
            name: "PvP Mode", 
            defaultValue: Mode.Toggleable, 
            description: "The PvP mode for the world"
        );

        public static readonly ConfigEntry<bool> CanKillTames = Config.Define(
            sync: true,
            section: SECTION_PVP, 
            name: "Can Kill Tames",
            defaultValue: false,
            description: "Can you kill tames with any weapon in PvP mode, not just the Butcher Knife? (vanilla: true)"
        );

        public static readonly ConfigEntry<bool> CanHarpoonTames = Config.Define(
            sync: true,
            section: SECTION_PVP, 
            name: "Can Harpoon Tames",
            defaultValue: true,
            description: "Can you can harpoon tames? Works even when PvP mode is off (vanilla: true)"
        );
    }

    private static bool IsRequired() => Configs.PvPMode.Value == Mode.War;

    // simple extending of GetPrefabName()
    private static bool IsHarpoon(this ItemDrop.ItemData weapon) => weapon?.GetPrefabName() == HarpoonPrefabName;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void Player_Update(Player __instance)
    {
        if (Configs.PvPMode.Value == Mode.Toggleable) return;

        // In War mode PvP is forced on and in Peace mode forced off; the toggle UI is updated to
        // match.
        _currentPvP = IsRequired();
        if (__instance.m_pvp == _currentPvP) return;
        
        __instance.SetPVP(_currentPvP);
        if (InventoryGui.instance)
            InventoryGui.instance.m_pvp.isOn = _currentPvP;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.CanSwitchPVP))]
    private static void Player_CanSwitchPVP(ref bool __result)
    {
        // Players can switch PvP themselves only in Toggleable mode.
        if (Configs.PvPMode.Value != Mode.Toggleable) __result = false;
    }

    // This is called when a melee attack hits something (eg. sword, hammer, axe, knife)
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    private static IEnumerable<CodeInstruction> Attack_DoMeleeAttack(IEnumerable<CodeInstruction> codes)
    {
        return FindHitObject_Intercept(codes);
    }
        
    // This is called when a projectile hits something (eg. arrows, javelin, troll shot)
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static IEnumerable<CodeInstruction> Projectile_OnHit(IEnumerable<CodeInstruction> codes)
    {
        // line of sight is separate so can just use FindHitObject again!
        return FindHitObject_Intercept(codes).AdjustHarpoonDamage();
    }

    // part of the above transpiler routines
    private static IEnumerable<CodeInstruction> FindHitObject_Intercept(IEnumerable<CodeInstruction> codes)
    {
        // Both melee and projectile code get their hit target from FindHitObject, so one matcher
        // serves both transpilers.
        CodeMatch[] match = { new(OpCodes.Call, AccessTools.DeclaredMethod(typeof(Projectile), nameof(Projectile.FindHitObject))) };

        // Runs on the result of FindHitObject with the calling Attack or Projectile, and returns
        // the object that actually takes the hit.
        GameObject PlayerHitIntercept(GameObject hitObject, object caller)
        {
            // if no destructible detected
            if (!hitObject) return null;

            // if all players configured to deal damage to tames
            if (Configs.CanKillTames.Value) return hitObject;

            // (caller usually an Attack or a Projectile class)
            (Character player, ItemDrop.ItemData weapon) = caller switch
            {
                Attack attack => (attack.m_character, attack.m_weapon),
                Projectile projectile => (projectile.m_owner, projectile.m_weapon),
                _ => (null, null)
            };

            // plausibly 'player' isnt always null so check weapon is not null to ensure arrows/spears/knife are subject to these rules
            if (!player || !player.IsPlayer() || weapon == null) return hitObject;
            
            // Only tamed characters are affected; all other targets keep the original hit.
            Character hitTarget = hitObject.GetComponent<Character>();
            if (!hitTarget || !hitTarget.IsTamed()) return hitObject;
            // tamedOnly is used by knife, soft tissue, and harpoon for specific functions only
            if (weapon.m_shared.m_tamedOnly) return hitObject;
            
            // A harpoon may still hit a tame when allowed, which lets it pull tamed animals.
            if (Configs.CanHarpoonTames.Value && weapon.IsHarpoon())
            {
                Logging<Plugin>.Info("Harpooned!");
                return hitObject;
            }

            // any other weapon: redirect the hit to the attacker
            return player.gameObject;
        }

        // Loads "this" (the Attack or Projectile) onto the stack after FindHitObject's result,
        // then calls the interceptor, which leaves one GameObject in its place.
        CodeInstruction[] instructions = 
        {
            new(OpCodes.Ldarg_0),
            new(OpCodes.Call, ((Func<GameObject, object, GameObject>)PlayerHitIntercept).Method)
        };

        return new CodeMatcher(codes)
            .Start()
            .MatchStartForward(match)
            .ThrowIfInvalid("Unable to match IL sequence: FindHitObject_Intercept")
            .Advance(1)
            .Insert(instructions)
            .InstructionEnumeration();
    }

    // This is called from Projectile.OnCollisionEnter
    // sends the collider data forward if its a valid target, and will also attempt to add a stuck arrow (what we want to avoid)
    // this adds a further condition to allow damage to be dealt to non-players only when blood harpoon is used
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.IsValidTarget))]
    private static IEnumerable<CodeInstruction> Projectile_IsValidTarget(IEnumerable<CodeInstruction> codes)
    {
        return new CodeMatcher(codes)
            .MatchStartForward(new CodeMatch(OpCodes.Callvirt, AccessTools.DeclaredMethod(typeof(Character), nameof(Character.IsPVPEnabled))))
            .ThrowIfInvalid("Unable to match IL sequence: Projectile_IsValidTarget")
            .Advance(1)
            .Insert(
                new(OpCodes.Ldarg_0),
                new(OpCodes.Ldarg_1),
                new(OpCodes.Call, ((Func<bool, Projectile, IDestructible, bool>)IsHarpoonAttack).Method))
            .InstructionEnumeration();

        bool IsHarpoonAttack(bool isPvPEnabled, Projectile projectile, IDestructible dest)
        {
            // A tamed target counts as a valid target for a harpoon even with PvP off, so the hit
            // goes through.
            bool isTamedAndHarpoon = Configs.CanHarpoonTames.Value && dest is Character { } chr &&
                                     chr.IsTamed() && projectile.m_weapon.IsHarpoon();
            return isTamedAndHarpoon || isPvPEnabled;
        }
    }

    // This function is used to reduce the damage to 0 in certain circumstances, but still provides the HitData to the caller
    // (This ensures triggers (eg. stick trap) and ragdolls (out of box fall) are still handled)
    // This adds some extra rules to be reduce damage to 0 when the weapon is harpoon and the target is peaceful
    private static IEnumerable<CodeInstruction> AdjustHarpoonDamage(this IEnumerable<CodeInstruction> codes)
    {
        CodeMatch[] match = {
            new(OpCodes.Newobj, AccessTools.DeclaredConstructor(typeof(HitData))),
            new(OpCodes.Stloc_S)
        };

        // Inserted before the HitData is built; local 13 holds the no-damage flag and local 6 the
        // hit destructible, both specific to this method's local layout.
        return new CodeMatcher(codes)
            .Start()
            .MatchStartForward(match)
            .ThrowIfInvalid("Unable to match IL sequence: AdjustHarpoonDamage")
            .Insert(
                new CodeInstruction(OpCodes.Ldloc_S, (byte)13),
                new(OpCodes.Ldarg_0),
                new(OpCodes.Ldloc_S, (byte)6),
                new(OpCodes.Call, ((Func<bool, Projectile, IDestructible, bool>)HarpoonDamage).Method),
                new(OpCodes.Stloc_S, (byte)13))
            .InstructionEnumeration();
        
        static bool HarpoonDamage(bool isNoDamage, Projectile projectile, IDestructible destructible)
        {
            // A harpoon on a tame connects but deals no damage, so it pulls the animal without
            // hurting it.
            bool isHarpoonVsPeaceAnimal = Configs.CanHarpoonTames.Value &&
                                          projectile.m_weapon.IsHarpoon() &&
                                          destructible is Character { } ch &&
                                          ch.IsTamed();
            return isNoDamage || isHarpoonVsPeaceAnimal;
        }
    }
}
