// Replacement of the maker's mod library: logging, UI strings, and the extension methods the plug-in calls on game objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Zen
{
    public static class Logging<T>
    {
        static readonly ManualLogSource s_log = new(typeof(T).GetCustomAttribute<BepInPlugin>()?.Name ?? typeof(T).Name);

        public static void Info(object message) => s_log.LogInfo(message);
        public static void Message(object message) => s_log.LogMessage(message);
        public static void Warning(object message) => s_log.LogWarning(message);
        public static void Error(object message) => s_log.LogError(message);
        public static void Debug(object message) => s_log.LogDebug(message);
    }
}

namespace Zen.Logging
{
    public static class LoggingExt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(this string message) => new ManualLogSource(Assembly.GetCallingAssembly().GetName().Name).LogInfo(message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(this string message) => new ManualLogSource(Assembly.GetCallingAssembly().GetName().Name).LogError(message);
    }
}

namespace Zen.Interop
{
    /// <summary>Hands icons to the HoverItem mod when it is installed; it is not, here.</summary>
    public static class HoverItem
    {
        public static void UpdateIcons(IEnumerable<Sprite> icons)
        {
        }
    }
}

namespace Zen.Compatibility
{
    public static class MultiUserChest
    {
        /// <summary>Asks the MultiUserChest mod to leave containers of this type alone.</summary>
        [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
        public class DisableAttribute : Attribute
        {
            public DisableAttribute(Type type)
            {
            }
        }
    }
}

namespace Zen.Lib
{
    public static class UIColor
    {
        public static readonly string ValheimTooltipTitle = "#FFA500";
        public static readonly string MajorInfo = "#FFD700";
        public static readonly string DarkOrange = "#FF8C00";
        public static readonly string Gray = "#A0A0A0";
        public static readonly string Teal = "#00CED1";
    }

    public static class UI
    {
        public static string PromptInteract => "[<color=yellow><b>$KEY_Use</b></color>]";
        public static string PromptInteractAlt => "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]";
        public static string PromptUseItem => "[<color=yellow><b>1-8</b></color>]";

        /// <summary>A row of size symbols, the first value/max of them in the full colour.</summary>
        public static string CreateMeter(string fullChar, string emptyChar, string fullColor, string emptyColor, int value, int max, int size)
        {
            int full = max > 0 ? (int)Math.Round((double)value * size / max) : 0;
            var sb = new StringBuilder();
            sb.Append($"<color={fullColor}>").Append(string.Concat(Enumerable.Repeat(fullChar, full))).Append("</color>");
            sb.Append($"<color={emptyColor}>").Append(string.Concat(Enumerable.Repeat(emptyChar, size - full))).Append("</color>");
            return sb.ToString();
        }
    }

    public static class StringExt
    {
        public static string Localize(this string text, params string[] words) => Localization.instance.Localize(text, words);
    }

    public static class Timing
    {
        public static Coroutine Delay(MonoBehaviour owner, float seconds, Action action)
        {
            IEnumerator Run()
            {
                yield return new WaitForSeconds(seconds);
                action();
            }
            return owner.StartCoroutine(Run());
        }
    }

    public static class GlobalStatic
    {
        public static bool TryGetPrefab<T>(string prefabName, [NotNullWhen(true)] out T result, bool logError)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            result = prefab ? prefab.GetComponent<T>() : default;
            if (result == null && logError) new ManualLogSource("Zen.ModLib").LogError($"Prefab not found: {prefabName}");
            return result != null;
        }
    }

    public static class PrefabExt
    {
        public static string GetPrefabName(this GameObject gameObject) => gameObject.name.Replace("(Clone)", "").Trim();

        public static string GetPrefabName(this Component component) => component.gameObject.GetPrefabName();

        public static string GetPrefabName(this ItemDrop.ItemData itemData) => itemData.m_dropPrefab ? itemData.m_dropPrefab.GetPrefabName() : "";

        public static bool TryGetItemPrefab(this ObjectDB objectDB, string prefabName, out GameObject prefab)
        {
            prefab = objectDB.GetItemPrefab(prefabName);
            return prefab;
        }

        /// <summary>The CraftingStation of a station's prefab; None (or an unknown name) gives none.</summary>
        public static CraftingStation GetCraftingStation(this PrefabManager prefabManager, string stationName)
        {
            GameObject prefab = prefabManager.GetPrefab(CraftingStations.GetInternalName(stationName));
            return prefab ? prefab.GetComponent<CraftingStation>() : null;
        }
    }

    public static class ItemExt
    {
        internal static readonly ConditionalWeakTable<ItemDrop.ItemData, string> TooltipExtras = new();

        public static string GetName(this ItemDrop itemDrop) => itemDrop.m_itemData.GetName();
        public static string GetName(this ItemDrop.ItemData itemData) => Localization.instance.Localize(itemData.m_shared.m_name);
        public static Sprite GetIcon(this ItemDrop itemDrop) => itemDrop.m_itemData.GetIcon();
        public static Sprite GetIcon(this ItemDrop.ItemData itemData) => itemData.m_shared.m_icons.FirstOrDefault();
        public static bool IsTorch(this ItemDrop.ItemData itemData) => itemData?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;

        /// <summary>Text shown at the end of the item's tooltip.</summary>
        public static void SetTooltipExtra(this ItemDrop.ItemData itemData, string text) => TooltipExtras.AddOrUpdate(itemData, text);
    }

    public static class GameExt
    {
        public static bool CanAccessWard(this Component component, bool flash = true) => PrivateArea.CheckAccess(component.transform.position, 0f, flash);

        public static ItemDrop.ItemData GetTorch(this Player player) => player.GetInventory().GetAllItems().FirstOrDefault(i => i.IsTorch());

        public static float DistanceTo(this Component component, Vector3 position) => Vector3.Distance(component.transform.position, position);

        public static bool IsPlayerCreated(this ZDO zdo) => zdo.GetLong(ZDOVars.s_creator) != 0L;
    }

    public static class CollectionExt
    {
        public static IEnumerable<(TKey, TValue)> AsTuple<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source) =>
            source.Select(pair => (pair.Key, pair.Value));
    }
}
