/*
 * Lets smoke pass through a configurable list of prefabs. At startup, InitPrefabs adds a
 * Passthrough component to the root of each loaded Smoke object. On contact with a listed prefab,
 * that component turns off physics collision for the pair. A transpiler also swaps the
 * Physics.Raycast call in Fireplace.CheckUnderTerrain for RaycastIntercept, so hits on listed
 * prefabs count as no hit. IsIgnored holds the shared test, gated by the Ignore Collision toggle.
 */
#nullable enable
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Zen.Lib;
using Zen.Lib.Config;
using Zen.Logging;

namespace GalvoVio.Sections;

[HarmonyPatch]
internal static class SmokeRules
{
  private static class Configs
  {
    public static readonly ConfigEntry<bool> SmokeIgnoreCollision = Config.Define(true, "Smoke", "Ignore Collision", true,
      "Smoke will ignore collision with the listed prefabs.\r\n(Vanilla: false)");

    public static readonly ConfigEntry<StringList> SmokeIgnoreCollisionPrefabs = Config.Define(true, "Smoke", "Ignore Collision - Prefabs", new StringList
    {
      "darkwood_decowall",
      "iron_floor_1x1",
      "iron_floor_2x2",
      "iron_grate",
      "iron_wall_1x1",
      "iron_wall_2x2",
      "piece_dvergr_metal_wall_2x2",
      "dungeon_sunkencrypt_irongate_rusty"
    }, "Smoke will not collide with the listed prefabs.");
  }

  /// <summary>
  /// Returns false whenever the feature is off, so both the collision handler and the raycast
  /// filter do nothing then.
  /// </summary>
  private static bool IsIgnored(GameObject obj)
  {
    if (!Configs.SmokeIgnoreCollision.Value) return false;
    // Uses the root object's prefab name, so a hit on a child collider of a wall still matches
    // that wall's entry.
    var prefabName = obj.transform.root.gameObject.GetPrefabName();
    return Configs.SmokeIgnoreCollisionPrefabs.Value.Contains(prefabName, true);
  }

  internal static void InitPrefabs()
  {
    // FindObjectsOfTypeAll also returns inactive objects and prefab assets, which lets spawned
    // smoke inherit the added component.
    foreach (var smoke in Resources.FindObjectsOfTypeAll<Smoke>())
    {
      var root = smoke.transform.root;

      // Only a Collider on the root itself is found; without one there is nothing to ignore
      // against, so the object is skipped.
      if (!root.TryGetComponent(out Collider collider))
      {
        $"{root.name} {nameof(Collider)} is missing, disabling {nameof(Passthrough)}".Info();
        continue;
      }

      var effect = root.gameObject.AddComponent<Passthrough>();
      effect.collider = collider;
      ZenMod<Plugin>.Instance.HotLoad.Track(effect);
    }
  }


  internal class Passthrough : MonoBehaviour
  {
    public Collider collider = null!;

    private void Awake()
    {
      // Copies the toggle once at Awake.
      enabled = Configs.SmokeIgnoreCollision.Value;
    }

    private void OnCollisionEnter(Collision other)
    {
      if (IsIgnored(other.gameObject))
        Physics.IgnoreCollision(collider, other.collider, true);
    }
  }

  [HarmonyTranspiler]
  [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckUnderTerrain))]
  [HarmonyPriority(Priority.Low)]
  private static IEnumerable<CodeInstruction> Fireplace_CheckUnderTerrain(IEnumerable<CodeInstruction> codes)
  {
    // Must match the exact Raycast overload with an out RaycastHit, or the replacer finds no call
    // to swap.
    var originalMethod = AccessTools.DeclaredMethod(typeof(Physics), nameof(Physics.Raycast), new[]
    {
      typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int)
    });

    var checkColliderMethod = RaycastIntercept;

    return Transpilers.MethodReplacer(codes, originalMethod, checkColliderMethod.Method);
  }

  internal static bool RaycastIntercept(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
  {
    var originalResults = Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask);
    // A miss is passed through unchanged; only real hits are filtered.
    if (!originalResults) return false;

    // A hit on an ignored prefab reports false even though hitInfo is still filled in.
    return !IsIgnored(hitInfo.collider.gameObject);
  }
}
