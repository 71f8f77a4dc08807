// Replacement of the maker's mod library: the plug-in base class and its life cycle in the game, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zen.Lib
{
    public class HelpInfo
    {
        public string Title { get; }
        public string Description { get; }

        public HelpInfo(string title, string description)
        {
            Title = title;
            Description = description;
        }

        /// <summary>One line naming the setting, with its value when asked.</summary>
        public static string Format(ConfigEntryBase config, bool showValue) =>
            showValue ? $"{config.Definition.Key}: {config.GetSerializedValue()}" : config.Definition.Key;
    }

    /// <summary>Components a plug-in added to the game, destroyed when the plug-in is unloaded.</summary>
    public class HotLoad
    {
        readonly List<Component> m_tracked = new();

        public void Track(Component component) => m_tracked.Add(component);

        internal void DestroyAll()
        {
            foreach (Component c in m_tracked) Object.Destroy(c);
            m_tracked.Clear();
        }
    }

    /// <summary>The game's life cycle as the library sees it: hooks on the world's start and end and on the language.</summary>
    [HarmonyPatch]
    internal static class GameHooks
    {
        internal static event Action WorldStarted, WorldLeft;
        internal static event Action<string> LanguageSet;
        internal static bool WorldRunning;

        static bool s_patched;

        internal static void Patch()
        {
            if (s_patched) return;
            s_patched = true;
            // A library loaded into a running world finds the world already started.
            WorldRunning = ZNet.instance != null;
            var harmony = new Harmony("RenvoTro.Zen.ModLib");
            harmony.Patch(AccessTools.Method("HarmonyLib.MethodCreatorTools:EmitCallParameter"), postfix: new HarmonyMethod(typeof(GameHooks), nameof(RunOriginalByRef)));
            harmony.CreateClassProcessor(typeof(GameHooks)).Patch();
        }

        /// <summary>
        /// Lib.Harmony 2.4.3 loads __runOriginal by value even for a prefix that takes it by ref, an invalid program
        /// on this runtime (the loader's own Harmony passes its address): the load is made an address load.
        /// </summary>
        static void RunOriginalByRef(object creator, MethodInfo patch, List<CodeInstruction> __result)
        {
            if (!patch.GetParameters().Any(p => p.Name == "__runOriginal" && p.ParameterType.IsByRef)) return;
            object config = AccessTools.Field(creator.GetType(), "config").GetValue(creator);
            object variable = AccessTools.Field(config.GetType(), "runOriginalVariable").GetValue(config);
            foreach (CodeInstruction code in __result.Where(c => c.opcode == OpCodes.Ldloc && c.operand == variable))
                code.opcode = OpCodes.Ldloca;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Awake")]
        static void Game_Awake()
        {
            WorldRunning = true;
            WorldStarted?.Invoke();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Game), "OnDestroy")]
        static void Game_OnDestroy()
        {
            WorldLeft?.Invoke();
            WorldRunning = false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Localization), nameof(Localization.SetLanguage))]
        static void Localization_SetLanguage(string language) => LanguageSet?.Invoke(language);

        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(int))]
        static void ItemData_GetTooltip(ItemDrop.ItemData __instance, ref string __result)
        {
            if (ItemExt.TooltipExtras.TryGetValue(__instance, out string extra)) __result += "\n" + extra;
        }
    }

    public abstract class ZenMod<T> : BaseUnityPlugin
    {
        Harmony m_harmony;

        public static T Instance { get; private set; }
        public static bool Initialized { get; private set; }
        /// <summary>Every peer runs the same mod: there is no remote peer here.</summary>
        public static bool IsOnServerAndAllClients => true;

        public HotLoad HotLoad { get; } = new();
        protected bool RunOnServer { get; set; }

        protected event Action<string> LanguageChanged;
        protected event Action ConfigSync;

        protected virtual void Setup() { }
        protected virtual void TitleScene(bool isFirstBoot) { }
        protected virtual void HotRestore() { }
        protected virtual void WorldStart() { }
        protected virtual void Shutdown() { }
        protected virtual HelpInfo GetHelpInfo() => null;

        protected void Awake()
        {
            Instance = (T)(object)this;
            Zen.Lib.Config.Config.File = Config;
            // Defines every config entry: the static constructors of the classes that hold them.
            foreach (Type type in GetType().Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
                if (type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Any(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            Setup();
            GameHooks.Patch();
            m_harmony = new Harmony(Info.Metadata.GUID);
            m_harmony.PatchAll(GetType().Assembly);
            GameHooks.WorldStarted += OnWorldStarted;
            GameHooks.WorldLeft += OnWorldLeft;
            GameHooks.LanguageSet += OnLanguageSet;
            if (!GameHooks.WorldRunning) return;
            HotRestore();
            StartWorld();
        }

        void OnDestroy()
        {
            GameHooks.WorldStarted -= OnWorldStarted;
            GameHooks.WorldLeft -= OnWorldLeft;
            GameHooks.LanguageSet -= OnLanguageSet;
            if (GameHooks.WorldRunning) OnWorldLeft();
            m_harmony.UnpatchAll(m_harmony.Id);
            HotLoad.DestroyAll();
        }

        void OnLanguageSet(string language) => LanguageChanged?.Invoke(language);

        void OnWorldStarted()
        {
            ConfigSync?.Invoke();
            StartWorld();
            HelpInfo help = GetHelpInfo();
            if (help != null) Logger.LogInfo($"{help.Title}\n{help.Description}");
        }

        void StartWorld()
        {
            WorldStart();
            Initialized = true;
        }

        void OnWorldLeft()
        {
            Shutdown();
            Initialized = false;
        }

        /// <summary>Console commands of the mod, typed in the game console as zen_name.</summary>
        public static class Terminal
        {
            public static void CreateCommand(string name, string description, bool isCheat, Action<string[]> action) =>
                global::Console.AddCommand("zen_" + name, description, isCheat, action);
        }
    }
}
