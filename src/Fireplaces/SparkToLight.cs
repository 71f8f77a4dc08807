/*
 * Harmony prefixes on Fireplace and Switch Interact and UseItem cancel the original call when
 * lighting an empty fuel station needs a spark the local player does not have. Each
 * station-specific RequireSpark overload decides whether this action would start an empty station
 * burning and which fuel prefab applies. The core overload then checks biome, fuel lists,
 * inventory, torch and spark items in that order. True from RequireSpark means block. Side effects
 * include equipping a torch, consuming a spark item and showing messages.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Zen.Lib;

// ReSharper disable RedundantNameQualifier

namespace GalvoVio.Sections.Fireplaces
{
  using static Zen.Logging<Plugin>;

  [HarmonyPatch]
  internal static class SparkToLight
  {
    /// <summary>
    /// At most one delayed unequip runs at a time; a new request stops the pending one.
    /// </summary>
    private static Coroutine? _delayedUnequip;

    private static bool IsHoldingTorch =>
      Player.m_localPlayer.RightItem.IsTorch() ||
      Player.m_localPlayer.LeftItem.IsTorch();

    private static bool SparkEnabled =>
      Configs.SparkEnabled.Value &&
      (Configs.SparkWithTorch.Value || Configs.SparkItem.Value.Count > 0);

    /// <summary>
    /// Waits delay seconds, then queues an unequip every delay seconds for as long as the item
    /// stays equipped. This retries unequips that another action displaced.
    /// </summary>
    private static void UnequipWithDelay(
      this Player player,
      ItemDrop.ItemData item,
      float delay)
    {
      if (!player) return;

      if (_delayedUnequip is not null)
        player.StopCoroutine(_delayedUnequip);

      _delayedUnequip = player.StartCoroutine(Delayed());
      IEnumerator Delayed()
      {
        yield return new WaitForSeconds(delay);
        while (player.IsItemEquiped(item))
        {
          player.QueueUnequipAction(item);
          yield return new WaitForSeconds(delay);
        }

        _delayedUnequip = null;
      }
    }

    /// <summary>
    /// Three station shapes are handled. A station with a fuel item and conversions is empty when
    /// adding ore to a fueled but idle queue, or adding fuel to an unfueled queue that has work.
    /// For example, fuel 3 with queue 0 while adding ore gives empty. A station with fuel but no
    /// conversions is empty at zero fuel. A station with no fuel item treats its first conversion's
    /// input as the fuel and is empty when the queue is 0.
    /// </summary>
    private static bool RequireSpark(
      Smelter smelter,
      ItemDrop.ItemData item,
      bool isOre)
    {
      var fuelItem = smelter.m_fuelItem;
      if (fuelItem && smelter.m_conversion.Count > 0)
      {
        var queueSize = smelter.GetQueueSize();
        var fuel = smelter.GetFuel();
        var isFuelEmpty = (isOre && fuel > 0f && queueSize <= 0) || (!isOre && fuel <= 0f && queueSize > 0);
        // When ore is added, the sparkable-item test looks at the fuel item rather than the ore.
        if (isOre) item = fuelItem.m_itemData;
        return RequireSpark(item, fuelItem, isFuelEmpty);
      }

      if (fuelItem && smelter.m_conversion.Count == 0)
        return RequireSpark(item, fuelItem, smelter.GetFuel() <= 0f);

      var oreItem = smelter.m_conversion.FirstOrDefault()?.m_from;
      return oreItem && RequireSpark(item, oreItem, smelter.GetQueueSize() <= 0);
    }

    private static bool RequireSpark(CookingStation cooking, ItemDrop.ItemData item) =>
      RequireSpark(item, cooking.m_fuelItem, cooking.GetFuel() <= 0f);

    private static bool RequireSpark(Fireplace fireplace, ItemDrop.ItemData item)
    {
      // Infinite or non-refillable fireplaces never need a spark.
      if (fireplace.m_infiniteFuel || !fireplace.m_canRefill)
        return false;

      return RequireSpark(item, fireplace.m_fuelItem, fireplace.IsFuelEmpty());
    }

    private static bool RequireSpark(
      ItemDrop.ItemData item,
      ItemDrop fuel,
      bool isFuelEmpty)
    {
      if (!fuel)
        return false;

      if (isFuelEmpty == false)
        return false;

      if (!Player.m_localPlayer)
        return false;

      if (Configs.SparkIgnoreBiomes.Value.HasFlag(Player.m_localPlayer.GetCurrentBiome()))
      {
        Info($"Spark not required in this biome: {Player.m_localPlayer.GetCurrentBiome()}");
        return false;
      }

      var fuelName = fuel.GetPrefabName();
      if (Configs.SparkableFuel.Value.Contains(fuelName, true) == false)
        return false;

      // Item is null for plain interaction, so then only the station's fuel prefab is tested.
      if (item is not null && !Configs.SparkableFuel.Value.Contains(item.GetPrefabName(), true))
        return false;

      var playerInventory = Player.m_localPlayer.GetInventory();

      // A spark is only demanded if the player carries the station's fuel.
      if (playerInventory.GetItem(fuelName, -1, true) is null)
        return false;

      if (Configs.SparkWithTorch.Value)
      {
        if (Configs.SparkWithTorchAutoEquip.Value)
        {
          var torch = Player.m_localPlayer.GetTorch();
          if (Player.m_localPlayer.EquipItem(torch) && Configs.SparkWithTorchAutoUnequip.Value)
          {
            Info("Automatic unequip the torch");
            Player.m_localPlayer.UnequipWithDelay(torch, 2);
          }
        }

        if (SparkToLight.IsHoldingTorch)
          return false;
      }

      // The first listed spark item present in the inventory allows lighting.
      foreach (var sparkName in Configs.SparkItem.Value)
      {
        var spark = playerInventory.GetItem(sparkName, -1, true);
        if (spark is not null)
        {
          if (Configs.SparkItemConsume.Value)
          {
            playerInventory.RemoveOneItem(spark);
            Player.m_localPlayer.ShowRemovedMessage(spark, 1);
          }
          else
          {
            Player.m_localPlayer.Message(
              MessageHud.MessageType.TopLeft,
              $"$piece_use {spark.GetName()}",
              0,
              spark.GetIcon());
          }

          return false;
        }
      }

      // No torch and no spark item: both messages are shown and the original call is blocked.
      Player.m_localPlayer.Message(
        MessageHud.MessageType.TopLeft,
        "$fireplace_need_spark_topleft");
      Player.m_localPlayer.Message(
        MessageHud.MessageType.Center,
        "$fireplace_need_spark_center");
      return true;
    }

    /// <summary>
    /// Low priority lets other prefixes run first; ANDing keeps any earlier cancellation in place.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
    private static void Fireplace_UseItem(
      Fireplace __instance,
      ItemDrop.ItemData item,
      ref bool __runOriginal)
    {
      if (SparkEnabled)
        __runOriginal = __runOriginal && !RequireSpark(__instance, item);
    }

    [HarmonyPriority(Priority.Low)]
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    private static void Fireplace_Interact(
      Fireplace __instance,
      bool alt,
      bool hold,
      ref bool __runOriginal)
    {
      // While spark rules are on, alt interactions never reach the original.
      if (SparkEnabled)
        __runOriginal = __runOriginal && !alt && !RequireSpark(__instance, null!);
    }

    /// <summary>
    /// Returns true to allow. Cooking stations get their own check. Switches not wired to a
    /// Smelter, and the smelter's empty-ore switch, always pass. Otherwise the add-ore switch is
    /// checked as ore and any other switch as fuel.
    /// </summary>
    private static bool UseSwitch(Switch sw, ItemDrop.ItemData item) =>
      sw.m_onUse.Target is CookingStation cs
        ? !RequireSpark(cs, item)
        : sw.m_onUse.Target is not Smelter smelter ||
          sw == smelter.m_emptyOreSwitch ||
          !RequireSpark(smelter, item, sw == smelter.m_addOreSwitch);

    [HarmonyPriority(Priority.Low)]
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    private static void Switch_Interact(
      Switch __instance,
      bool alt,
      bool hold,
      ref bool __runOriginal)
    {
      if (SparkEnabled)
        __runOriginal = __runOriginal && !alt && UseSwitch(__instance, null!);
    }

    [HarmonyPriority(Priority.Low)]
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Switch), nameof(Switch.UseItem))]
    private static void Switch_UseItem(
      Switch __instance,
      ItemDrop.ItemData item,
      ref bool __runOriginal)
    {
      if (SparkEnabled)
        __runOriginal = __runOriginal && UseSwitch(__instance, item);
    }
  }
}
