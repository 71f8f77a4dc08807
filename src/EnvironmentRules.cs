/*
 * Applies environment settings: it shows or hides the sky tree and the wind pixel particles by
 * scene path, overrides day length, caps snowstorm particle counts, and can hide the morning
 * day-number message. Start runs the four setters once. The Configs static constructor, which runs
 * the first time Configs is used, hooks each setting's change event to rerun its setter only after
 * Plugin.Initialized is set. The morning message is filtered by a transpiler that redirects
 * Character.Message calls inside EnvMan.OnMorning to a local handler.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Zen;
using Zen.Lib.Config;

namespace GalvoVio.Sections
{
    [HarmonyPatch]
    internal static class EnvironmentRules
    {
        private static class Configs
        {
            private const string SECTION_ENVIRONMENT = "Environment";
            /// <summary>
            /// Read by SetSkyTree at start and on each change; false hides the branch object.
            /// </summary>
            public static readonly ConfigEntry<bool> ShowSkyTree = Config.Define(true, SECTION_ENVIRONMENT, "Show Sky Tree", false, 
                "Navigate with only the sun and stars.");

            public static readonly ConfigEntry<bool> ShowWindPixels = Config.Define(true, SECTION_ENVIRONMENT, "Show Wind Pixels", false,
                "Enable the chunky wind pixels");

            /// <summary>
            /// Applied only when Plugin.IsOnServerAndAllClients is true; 0 leaves EnvMan's own
            /// value in place.
            /// </summary>
            public static readonly ConfigEntry<int> DayLengthSeconds = Config.Define(true, SECTION_ENVIRONMENT, "Day Length Seconds", 0, Config.AcceptRange(0, 10800),
                "Length of an in game day in seconds. (Vanilla: 1800)\r\n" +
                "Set to 0 to disable this setting.\r\n" +
                "NOTE: When multiplayer, this mod must be installed on the server and all clients for this setting to work.");

            /// <summary>
            /// Checked on every morning by the transpiled handler, so changes apply at the next
            /// morning without any setter.
            /// </summary>
            public static readonly ConfigEntry<bool> ShowDayNumber = Config.Define(true, SECTION_ENVIRONMENT, "Show Day Number", false, "Display the day number each morning. (Vanilla: true)");

            /// <summary>
            /// -1 skips the setter entirely, so values that were already changed stay in place until
            /// logout.
            /// </summary>
            public static readonly ConfigEntry<int> SnowStormParticlesMax = Config.Define(true, SECTION_ENVIRONMENT, "SnowStorm Particles Max", -1, Config.AcceptRange(-1, 5000),
                "Set the snow max particles (Vanilla: 2000-5000)\r\n" +
                "Set to -1 to disable this setting and use vanilla values\r\n" +
                "[logout required to revert to vanilla]");

            static Configs()
            {
                // The discard assignment throws away the setter's success flag; before
                // initialization the change does nothing and Start applies the value later.
                ShowSkyTree.SettingChanged += (_, _) => _ = Plugin.Initialized ? SetSkyTree() : false;
                ShowWindPixels.SettingChanged += (_, _) => _ = Plugin.Initialized ? SetWindPixels() : false;
				DayLengthSeconds.SettingChanged += (_, _) => _ = Plugin.Initialized ? SetDayLength() : false;
                SnowStormParticlesMax.SettingChanged += (_, _) => _ = Plugin.Initialized ? SetSnowStormParticles() : false;
            }
        }

        internal static void Start()
        {
            SetDayLength();
            SetSkyTree();
            SetWindPixels();
            SetSnowStormParticles();
        }

        private static bool SetSkyTree()
        {
            var obj = GameObject.Find("_GameMain/_Environment/YggdrasilBranch");
            if (obj)
            {
                obj.SetActive(Configs.ShowSkyTree.Value);
                return true;
            }

            Logging<Plugin>.Warning("Unable to set sky tree visibility, node not found");
            return false;
        }

        private static bool SetWindPixels()
        {
            var obj = GameObject.Find("_GameMain/_Environment/FollowPlayer/GlobalWindParticles/particles_pixel");
            if (obj)
            {
                obj.SetActive(Configs.ShowWindPixels.Value);
                return true;
            }

            Logging<Plugin>.Warning("Unable to set wind pixels visibility, node not found");
            return false;
        }

        /// <summary>
        /// Fails only when a positive length is configured without the mod everywhere; otherwise it
        /// logs whatever day length is now in effect.
        /// </summary>
        private static bool SetDayLength()
        {
            if (Configs.DayLengthSeconds.Value > 0)
            {
                if (Plugin.IsOnServerAndAllClients)
                {
                    EnvMan.instance.m_dayLengthSec = Configs.DayLengthSeconds.Value;
                }
                else
                {
                    Logging<Plugin>.Warning("Changing day length requires this mod to be installed on the server and all clients.");
                    return false;
                }
            }

            Logging<Plugin>.Message($"Day Length: {EnvMan.instance.m_dayLengthSec} seconds");
            return true;
        }

        private static bool SetSnowStormParticles()
        {
            // Assigning through the main module changes the particle system itself, since Unity's
            // module structs forward their setters to the system.
            void SetMaxParticles(GameObject obj, int max)
            {
                Logging<Plugin>.Message($"Set max particles for env: {obj.name} {max}");

                var particles = obj.GetComponentsInChildren<ParticleSystem>();
                foreach (var p in particles)
                {
                    var main = p.main;
                    main.maxParticles = max;
                }
            }

            int max = Configs.SnowStormParticlesMax.Value;
            // Negative values skip the change entirely, leaving current particle limits as they
            // are.
            if (max < 0)
                return true;

            var follower = GameObject.Find("_GameMain/_Environment/FollowPlayer");
            
            if (!follower)
            {
                Logging<Plugin>.Warning("Unable to locate environment node, can not set snow storm particles");
                return false;
            }

            // Only direct children of the follower whose names contain SnowStorm are changed, but
            // every particle system beneath each of them is capped.
            foreach(Transform child in follower.transform)
            {
                if(child.name.Contains("SnowStorm"))
                {
                    SetMaxParticles(child.gameObject, max);
                }
            }

            return true;
        }


        /// <summary>
        /// Routes the morning message through a handler so the day number can be hidden by config.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.OnMorning))]
        [HarmonyPriority(Priority.VeryLow)]
        static IEnumerable<CodeInstruction> EnvMan_OnMorning_Transpile(IEnumerable<CodeInstruction> codes)
        {
            // Used as a static replacement for an instance call, so the character comes first,
            // followed by Message's parameters; the log flag is accepted but not passed on.
            void MorningMessageIntercept(Character p, MessageHud.MessageType type, string msg, int amount, Sprite sprite, bool log)
            {
                if (Configs.ShowDayNumber.Value)
                {
                    p.Message(type, msg, amount, sprite);
                }
                else
                {
                    Logging<Plugin>.Message($"Morning message suppressed: {msg}");
                }
            }

            // MethodReplacer swaps every call to this method in OnMorning, and the very low
            // priority makes this transpiler run after higher-priority ones on the same method.
            var fromMethod = AccessTools.Method(typeof(Character), nameof(Character.Message));
            Action<Character, MessageHud.MessageType, string, int, Sprite, bool> toAction = MorningMessageIntercept;

            return Transpilers.MethodReplacer(codes, fromMethod, toAction.Method);
        }
    }
}
