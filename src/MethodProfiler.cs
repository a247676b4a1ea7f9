/*
 * Measures how long selected game methods take by patching them with Harmony. A prefix stamps the
 * start time, and a postfix adds the elapsed ticks and one call to that method's accumulator.
 * Start patches each listed method name found on each listed type, and Report turns the totals
 * into milliseconds and calls per frame, then clears them. Stop reports once more before removing
 * the patches. All state is static, so only one measurement runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PieceBatcher
{
    // Замер методов игры: префикс и постфикс на часто вызываемых методах, время
    // накапливается, отчёт показывает, что из игры съедает кадр. Включается на время
    // диагностики командой pb prof on, потом pb prof off снимает заплатки.
    internal static class MethodProfiler
    {
        /// <summary>
        /// Per patched method: elapsed Stopwatch ticks, call count and the display name in the form
        /// Type.Method.
        /// </summary>
        private sealed class Acc { public long Ticks; public long Calls; public string Name; }
        private static readonly Dictionary<MethodBase, Acc> s_acc = new Dictionary<MethodBase, Acc>();
        private static Harmony s_harmony;
        private static bool s_on;
        /// <summary>
        /// Time.frameCount at the start of the current window; the report divides totals by the
        /// frames elapsed since then.
        /// </summary>
        private static int s_startFrame;

        private static readonly string[] s_types =
        {
            "MonoUpdaters", "Character", "Humanoid", "Player", "ZSyncTransform", "ZSyncAnimation",
            "CharacterAnimEvent", "BaseAI", "MonsterAI", "AnimalAI", "Tameable", "Procreation",
            "Floating", "Aoe", "EffectArea", "WaterVolume", "Smoke", "SmokeSpawner", "SmokeRenderer",
            "ZSFX", "VisEquipment", "FootStep", "InstanceRenderer", "LightFlicker", "LightLod",
            "CraftingStation", "ZNetScene", "ZNet", "ZDOMan", "ZoneSystem", "EnvMan", "Hud",
            "Minimap", "WearNTearUpdater", "WearNTear", "Pathfinding", "RenderGroupSystem",
            "MaterialMan", "TerrainLod", "ReflectionUpdate", "CinderSpawner", "ParticleMist",
            "MistEmitter", "DistantFogEmitter", "Vine", "GameCamera", "ClutterSystem",
            "Heightmap", "Fireplace", "PrivateArea", "Container", "ItemDrop", "Pickable",
            "Plant", "EnemyHud", "DamageText", "Chat", "MessageHud", "AudioMan", "MusicMan",
            "Game", "RandEventSystem", "Thunder", "ObjectFlicker", "Vagon", "Ship", "Fish",
            "FishingFloat", "Ragdoll", "Projectile", "AmplifyOcclusionEffect", "CameraEffects",
            "UpscaledFrameBuffer", "PresentManager", "SystemResourceManager"
        };

        private static readonly string[] s_methods =
        {
            "Update", "FixedUpdate", "LateUpdate", "CustomUpdate", "CustomFixedUpdate", "CustomLateUpdate",
            "UpdateAI", "StaticUpdate", "UpdateFloaters", "UpdateMaterials", "UpdateWear", "UpdateLights",
            "OnPreRender", "OnPostRender", "OnRenderImage", "OnPreCull"
        };

        public static bool On => s_on;

        public static string Start()
        {
            if (s_on) return "замер уже идёт: pb prof — отчёт, pb prof off — выключить";
            // All patches go through this one Harmony instance, so UnpatchSelf in Stop removes
            // them together.
            s_harmony = new Harmony("ellezo.valheim.piecebatcher.prof");
            s_acc.Clear();
            var pre = new HarmonyMethod(typeof(MethodProfiler), nameof(Prefix));
            var post = new HarmonyMethod(typeof(MethodProfiler), nameof(Postfix));
            int patched = 0, failed = 0;
            // Types are looked up by name in the assembly that defines WearNTear, and names not
            // found there are skipped.
            var asm = typeof(WearNTear).Assembly;
            foreach (var tn in s_types)
            {
                var t = asm.GetType(tn);
                if (t == null) continue;
                foreach (var mn in s_methods)
                {
                    MethodInfo m;
                    try
                    {
                        // DeclaredOnly limits the search to methods the type itself declares. A
                        // name with several overloads throws AmbiguousMatchException and is
                        // skipped.
                        m = t.GetMethod(mn, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch (AmbiguousMatchException) { continue; }
                    if (m == null || m.IsGenericMethod || m.IsAbstract) continue;
                    try
                    {
                        s_harmony.Patch(m, prefix: pre, postfix: post);
                        // The accumulator is added only after a successful patch, and Postfix
                        // ignores methods that have none.
                        s_acc[m] = new Acc { Name = tn + "." + mn };
                        patched++;
                    }
                    catch (Exception) { failed++; }
                }
            }
            s_on = true;
            s_startFrame = Time.frameCount;
            return $"замер методов включён: {patched} методов{(failed > 0 ? $", не удалось {failed}" : "")}. " +
                   "pb prof — отчёт за время с прошлого отчёта, pb prof off — выключить";
        }

        public static string Stop()
        {
            if (!s_on) return "замер методов не включён";
            string report = Report();
            s_harmony.UnpatchSelf();
            s_harmony = null;
            s_on = false;
            s_acc.Clear();
            return report + Environment.NewLine + "замер методов выключен";
        }

        public static void ResetWindow()
        {
            // Zeroes the counters but keeps the patches and accumulators in place.
            foreach (var a in s_acc.Values) { a.Ticks = 0; a.Calls = 0; }
            s_startFrame = Time.frameCount;
        }

        public static string Report(int top = 25)
        {
            if (!s_on) return "замер методов не включён: pb prof on";
            int frames = Time.frameCount - s_startFrame;
            // With fewer than 10 frames in the window, nothing is reported and the totals are
            // kept.
            if (frames < 10) return "замер методов: мало кадров, подожди";
            var list = new List<Acc>(s_acc.Values);
            list.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
            var sb = new StringBuilder();
            sb.Append($"методы игры за {frames} кадров (мс на кадр, вызовов на кадр; вложенные считаются дважды): ");
            int shown = 0;
            foreach (var a in list)
            {
                // Example: 2,000,000 ticks at 10,000,000 ticks per second over 100 frames is 2.00
                // ms per frame. The list is sorted in descending order, so the first entry below
                // 0.02 ms ends it.
                double ms = a.Ticks * 1000.0 / Stopwatch.Frequency / frames;
                if (ms < 0.02) break;
                if (shown >= top) break;
                sb.Append($"{(shown > 0 ? "; " : "")}{a.Name} {ms:0.00} мс ({(double)a.Calls / frames:0.#})");
                shown++;
            }
            // Reporting also starts a new window, so the next report covers only the frames after
            // this one.
            foreach (var a in list) { a.Ticks = 0; a.Calls = 0; }
            s_startFrame = Time.frameCount;
            return sb.ToString();
        }

        /// <summary>
        /// Harmony passes the __state value set here to the matching Postfix of the same
        /// invocation.
        /// </summary>
        private static void Prefix(out long __state) { __state = Stopwatch.GetTimestamp(); }

        /// <summary>
        /// __originalMethod is the patched method, which serves as the key into s_acc.
        /// </summary>
        private static void Postfix(MethodBase __originalMethod, long __state)
        {
            if (s_acc.TryGetValue(__originalMethod, out var a))
            {
                a.Ticks += Stopwatch.GetTimestamp() - __state;
                a.Calls++;
            }
        }
    }
}
