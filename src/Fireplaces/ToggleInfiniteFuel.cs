/*
 * Lets players toggle infinite fuel on player-built fireplaces by holding a key while interacting.
 * The flag is stored in the fireplace's ZDO, and an Awake postfix restores it when the object
 * loads.
 */
using HarmonyLib;
using UnityEngine;
using Zen.Lib;

namespace GalvoVio.Sections.Fireplaces
{
  using static Zen.Logging<Plugin>;

  [HarmonyPatch]
  internal static class ToggleInfiniteFuel
  {
    /// <summary>
    /// A stable hash gives every client the same ZDO key.
    /// </summary>
    private static readonly int ZDOVarInfiniteFuel = "Zen_InfiniteFuel".GetStableHashCode();

    private static bool IsPlayerCreated(this Fireplace fireplace) =>
      fireplace.m_nview.IsValid() && fireplace.m_nview.GetZDO().IsPlayerCreated();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    private static void Fireplace_Awake(Fireplace __instance)
    {
      // Fireplaces already infinite from their prefab keep that value and ignore the stored flag.
      if (__instance.m_infiniteFuel)
        return;

      if (!__instance.IsPlayerCreated())
        return;

      __instance.m_infiniteFuel = __instance.m_nview.GetZDO().GetBool(ZDOVarInfiniteFuel);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    private static void Fireplace_Interact(Fireplace __instance, bool hold)
    {
      if (hold)
        return;

      if (Configs.InfiniteFuelIsAdminOnly.Value && !Player.m_localPlayer.InGodMode())
        return;

      if (!ZInput.GetKey(Configs.InfiniteFuelToggleKey.Value, true))
        return;

      if (!__instance.IsPlayerCreated())
        return;

      __instance.m_infiniteFuel = !__instance.m_infiniteFuel;
      // Ownership is claimed before writing so this client's ZDO change is the one kept.
      __instance.m_nview.ClaimOwnership();
      __instance.m_nview.GetZDO().Set(ZDOVarInfiniteFuel, __instance.m_infiniteFuel);

      Message((object)$"Toggle Infinite Fuel: {__instance.m_infiniteFuel}");
    }
  }
}
