/*
 * Gives the configured container prefabs a limited number of openings, after which they spill
 * their contents and are removed. Each close of the inventory on such a container adds one to a
 * counter kept in the container's ZDO under the pickedUp variable, so the count is shared through
 * the network object rather than held per client. When the counter reaches the configured maximum,
 * a delayed callback drops the items and removes the container. The callback goes through its
 * TombStone, its Destructible, or, failing both, its network view. Two hover-text postfixes share
 * one helper that turns the same counter into a meter of remaining uses.
 */
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Zen;
using Zen.Lib;
using Zen.Lib.Config;

#nullable disable
// ReSharper disable once CheckNamespace
namespace GalvoVio.Sections;

[HarmonyPatch]
[PublicAPI]
internal static class LootContainers
{
    private static class Configs
    {
        private const string SECTION_LOOT_CONTAINER = "Loot - Containers";

        public static readonly BepInEx.Configuration.ConfigEntry<StringList> LimitedUseContainers = Config.Define(
            sync: true,
            section: SECTION_LOOT_CONTAINER,
            name: "Limited Use Containers",
            defaultValue: new StringList { "Player_tombstone", "CargoCrate" },
            description:
            """
            Some containers are free indestructable storage that can be exploited.
            Add any prefab names of containers that should have a limited number of uses before thy self destruct.
            Contents are dropped on the ground when they break.
            """
        );

        /// <summary>
        /// The accepted range of 1 to 9 keeps the maximum at one or more, so the hover meter never
        /// divides the uses into zero slots.
        /// </summary>
        public static readonly BepInEx.Configuration.ConfigEntry<int> LimitedUseMax = Config.Define(
            sync: true,
            section: SECTION_LOOT_CONTAINER,
            name: "Limited Use Max",
            defaultValue: 5,
            Config.AcceptRange(1, 9),
            """
            The max number of times a limited use container can be opened before it breaks appart.
            """
        );
    }

    /// <summary>
    /// As a prefix it runs before the original Hide, while m_currentContainer still holds the
    /// container being closed; First priority puts it ahead of other prefixes.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPriority(Priority.First)]
    private static void InventoryGui_Hide(InventoryGui __instance)
    {
        // Players in god mode do not use up a container's charges.
        if (!Player.m_localPlayer || Player.m_localPlayer.InGodMode()) return;

        Container container = __instance.m_currentContainer;
        // IsLimitedUse returns false for a null or invalid container, which covers closing the
        // inventory when no container is open.
        if (!container.IsLimitedUse()) return;
        
        // Ownership is claimed before the counter is written, so this client's write goes to the
        // ZDO it now owns.
        container.m_nview.ClaimOwnership();
        
        ZDO containerZDO = container.m_nview.GetZDO();
        // A container that has never been closed reads the default 0, so its first close stores 1.
        int numUses = containerZDO.GetInt(ZDOVars.s_pickedUp, 0);
        numUses++;
        containerZDO.Set(ZDOVars.s_pickedUp, numUses);
        
        if (container.GetInventory().NrOfItems() > 0)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$container_decay");
        
        // Worked case with a maximum of 5: closes 1 to 4 return here, and the fifth close stores 5
        // and schedules destruction.
        if (numUses < Configs.LimitedUseMax.Value) return;

        DestroyAfterDelay(container);
    }

    #region Display Limited Uses
    
    private static void DestroyAfterDelay(Container container)
    {
        // After the 2-second delay, the container is checked again, because it may have been
        // despawned or reopened in the meantime.
        Timing.Delay(container, 2f, () =>
        {
            // ensure no ghost issues are present when container is despawned
            if (!container || !container.m_nview || !container.m_nview.IsValid()) return;
            
            // if still open then delay destruction until the container is closed
            InventoryGui inventoryGui = InventoryGui.instance;
            // Nothing reschedules this callback. A container that is still open is therefore
            // destroyed only by a later close, which again finds the counter at or above the
            // maximum.
            if (!inventoryGui || inventoryGui.m_currentContainer == container) return;
            
            // The items are dropped first, so every removal path below leaves the contents on the
            // ground.
            container.DropAllItems();
            
            // if it has a tomb stone then fire it so the player is awarded with points & can return to die
            if (container.TryGetComponent(out TombStone tombStone))
            {
                tombStone.UpdateDespawn();
                return;
            }
            
            // if it has a destructible component
            if (container.TryGetComponent(out Destructible destructible))
            {
                destructible.Destroy();
                return;
            }
            
            // as a last resort, just destroy the game object container
            container.m_nview.Destroy();
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPriority(Priority.VeryLow)]
    private static void Container_GetHoverText(Container __instance, ref string __result)
    {
        // Appends the decay line to whatever hover text vanilla and earlier postfixes produced.
        __result += GetHoverTextContainerDecay(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
    [HarmonyPriority(Priority.VeryLow)]
    private static void TombStone_GetHoverText(TombStone __instance, ref string __result)
    {
        // A tombstone's hover text uses the counter of its own container.
        __result += GetHoverTextContainerDecay(__instance.m_container);
    }

    private static string GetHoverTextContainerDecay(Container c)
    {
        if (!c.IsLimitedUse()) return string.Empty;
        
        ZDO zdo = c.m_nview.GetZDO();
        int max = Configs.LimitedUseMax.Value;
        // The Clamp keeps the meter within 0 to max even when the maximum was lowered after uses
        // were recorded; for example, 7 stored uses with a maximum of 5 shows as 5.
        int numUses = Mathf.Clamp(zdo.GetInt(ZDOVars.s_pickedUp, 0), 0, max);
        // Containers that have not been used yet show no decay line.
        if (numUses <= 0) return string.Empty;
        
        // The meter shows max minus uses as the remaining amount; for example, a maximum of 5 with
        // 2 uses shows 3 of 5.
        string meter = UI.CreateMeter("◉", "◉", UIColor.MajorInfo, UIColor.DarkOrange, max - numUses, max, max);
        // Localize resolves the $container_decay token into the player's language.
        return $"\n\n<color={UIColor.MajorInfo}>$container_decay\n{meter}</color>".Localize();
    }

    private static bool IsLimitedUse(this Container c)
    {
        if (!c || !c.m_nview || !c.m_nview.IsValid()) return false;
        string prefabName = c.m_nview.GetPrefabName();
        // The prefab name, not the instance name, is matched against the Limited Use Containers
        // list.
        return Configs.LimitedUseContainers.Value.Contains(prefabName, true);
    }
    
    #endregion Display Limited Uses
}
