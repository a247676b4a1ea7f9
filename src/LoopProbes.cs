/*
 * Times each subsystem of the Unity player loop by placing marker systems around it, and reports
 * the average cost per frame. Install rewrites the current loop once and gives each wrapped
 * subsystem an index. That index's Begin marker stamps a start time, and its End marker adds the
 * elapsed milliseconds to the index's total. Begin on index 0 also marks frame boundaries, so
 * whole-frame time comes from the gap between its consecutive calls. Report ranks the totals and
 * then clears them, so each report covers the time since the previous report or ResetWindow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.LowLevel;

namespace PieceBatcher
{
    // Пробы цикла кадра: на входе и выходе каждой подсистемы плеер-цикла
    // засекается время, по нему строится разбивка кадра по игровым
    // стадиям (ввод, физика, скрипты, анимация, рендер, показ кадра).
    internal static class LoopProbes
    {
        /// <summary>
        /// Empty type used only as the type tag of the marker systems. Install uses it to skip
        /// markers and Uninstall uses it to remove them.
        /// </summary>
        private sealed class Probe { }

        /// <summary>
        /// Parallel arrays indexed by probe index: display name, last Begin timestamp and
        /// accumulated milliseconds. They stay empty until Install sizes them.
        /// </summary>
        private static string[] s_names = new string[0];
        private static long[] s_begin = new long[0];
        private static double[] s_acc = new double[0];
        /// <summary>
        /// Timestamp of the last frame boundary. 0 means none has been seen yet, so the first
        /// boundary only records a start and counts no frame.
        /// </summary>
        private static long s_frameStart;
        /// <summary>
        /// Summed frame durations in milliseconds, and the number of frames they cover since the
        /// last window reset.
        /// </summary>
        private static double s_frameAcc;
        private static int s_frames;
        private static bool s_installed;


        // подсказки: что за стадия и на что жаловаться
        private static readonly Dictionary<string, string> s_hints = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Initialization.PlayerUpdateTime", "ожидание начала кадра: vsync, лимит FPS или GPU" },
            { "EarlyUpdate.UpdateInputManager", "ввод" },
            { "EarlyUpdate.ExecuteMainThreadJobs", "задачи главного потока" },
            { "FixedUpdate.PhysicsFixedUpdate", "физика PhysX" },
            { "FixedUpdate.ScriptRunBehaviourFixedUpdate", "скрипты FixedUpdate: существа, синхронизация, дым" },
            { "FixedUpdate.ScriptRunDelayedFixedFrameRate", "корутины FixedUpdate" },
            { "PreUpdate.PhysicsUpdate", "физика: синхронизация трансформов" },
            { "PreUpdate.AIUpdate", "навигация NavMesh" },
            { "Update.ScriptRunBehaviourUpdate", "скрипты Update" },
            { "Update.ScriptRunDelayedDynamicFrameRate", "корутины" },
            { "PreLateUpdate.DirectorUpdateAnimationBegin", "анимация: старт" },
            { "PreLateUpdate.DirectorUpdateAnimationEnd", "анимация: применение" },
            { "PreLateUpdate.ParticleSystemBeginUpdateAll", "частицы: старт" },
            { "PreLateUpdate.ScriptRunBehaviourLateUpdate", "скрипты LateUpdate" },
            { "PostLateUpdate.ParticleSystemEndUpdateAll", "частицы: завершение" },
            { "PostLateUpdate.UpdateAllRenderers", "рендереры: подготовка" },
            { "PostLateUpdate.UpdateAllSkinnedMeshes", "скелетные меши" },
            { "PostLateUpdate.UpdateAudio", "звук" },
            { "PostLateUpdate.PlayerUpdateCanvases", "интерфейс" },
            { "PostLateUpdate.PlayerEmitCanvasGeometry", "интерфейс: геометрия" },
            { "PostLateUpdate.FinishFrameRendering", "рендер: отсечение и подача (главный поток)" },
            { "PostLateUpdate.PresentAfterDraw", "показ кадра: ожидание GPU и потока рендера" },
            { "PostLateUpdate.UpdateCustomRenderTextures", "пользовательские текстуры" },
            { "PostLateUpdate.PhysicsSkinnedClothBeginUpdate", "ткань: старт" },
            { "PostLateUpdate.PhysicsSkinnedClothFinishUpdate", "ткань: завершение" },
        };

        public static bool Installed => s_installed;

        /// <summary>
        /// A second call while installed returns early. If the root loop has no phases, nothing is
        /// installed and Installed stays false.
        /// </summary>
        public static void Install()
        {
            if (s_installed) return;
            var root = PlayerLoop.GetCurrentPlayerLoop();
            if (root.subSystemList == null) return;
            var names = new List<string>();
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                var parent = root.subSystemList[i];
                if (parent.subSystemList == null || parent.subSystemList.Length == 0) continue;
                // Each system becomes three entries (begin marker, system, end marker), hence the
                // triple capacity. Only the direct children of each phase are wrapped; a child's
                // own nested systems stay inside it and are not timed separately.
                var list = new List<PlayerLoopSystem>(parent.subSystemList.Length * 3);
                foreach (var sys in parent.subSystemList)
                {
                    if (sys.type == typeof(Probe)) continue; // чужой остаток
                    // The index is the position in names, so markers, names and timing arrays line
                    // up. The first wrapped subsystem of the first non-empty phase gets index 0,
                    // which Begin treats as the frame boundary.
                    int idx = names.Count;
                    names.Add((parent.type != null ? parent.type.Name : "?") + "." + (sys.type != null ? sys.type.Name : "?"));
                    list.Add(Marker(idx, true));
                    list.Add(sys);
                    list.Add(Marker(idx, false));
                }
                parent.subSystemList = list.ToArray();
                // PlayerLoopSystem is a struct, so the modified copy must be written back into the
                // root array before SetPlayerLoop sees it.
                root.subSystemList[i] = parent;
            }
            s_names = names.ToArray();
            // Timing arrays and frame counters are rebuilt for the new name count, which discards
            // any earlier totals.
            s_begin = new long[s_names.Length];
            s_acc = new double[s_names.Length];
            s_frameStart = 0;
            s_frameAcc = 0;
            s_frames = 0;
            PlayerLoop.SetPlayerLoop(root);
            s_installed = true;
        }

        /// <summary>
        /// Removes every Probe-typed entry from each phase and reinstalls the loop. The name and
        /// timing arrays are left in place, and Report refuses to produce output once Installed is
        /// false.
        /// </summary>
        public static void Uninstall()
        {
            if (!s_installed) return;
            var root = PlayerLoop.GetCurrentPlayerLoop();
            if (root.subSystemList != null)
            {
                for (int i = 0; i < root.subSystemList.Length; i++)
                {
                    var parent = root.subSystemList[i];
                    if (parent.subSystemList == null) continue;
                    var list = new List<PlayerLoopSystem>(parent.subSystemList.Length);
                    foreach (var sys in parent.subSystemList)
                        if (sys.type != typeof(Probe)) list.Add(sys);
                    parent.subSystemList = list.ToArray();
                    root.subSystemList[i] = parent;
                }
                PlayerLoop.SetPlayerLoop(root);
            }
            s_installed = false;
        }

        private static PlayerLoopSystem Marker(int index, bool begin)
        {
            // Each call gets its own index parameter, so every closure keeps its own probe number.
            return new PlayerLoopSystem
            {
                type = typeof(Probe),
                updateDelegate = begin ? (PlayerLoopSystem.UpdateFunction)(() => Begin(index)) : () => End(index),
            };
        }

        private static void Begin(int i)
        {
            long now = Stopwatch.GetTimestamp();
            // Index 0 runs first in each loop pass, so its Begin separates frames. For example, at
            // 10,000,000 ticks per second, two index-0 stamps 166,667 ticks apart add 16.7 ms and
            // one frame.
            if (i == 0)
            {
                if (s_frameStart != 0)
                {
                    s_frameAcc += (now - s_frameStart) * 1000.0 / Stopwatch.Frequency;
                    s_frames++;
                }
                s_frameStart = now;
            }
            s_begin[i] = now;
        }

        private static void End(int i)
        {
            // Pairs with the Begin of the same index, which ran just before the wrapped system,
            // and converts the tick difference to milliseconds.
            s_acc[i] += (Stopwatch.GetTimestamp() - s_begin[i]) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Starts a new averaging window without touching s_frameStart, so the frame in progress
        /// still ends at the next boundary.
        /// </summary>
        public static void ResetWindow()
        {
            Array.Clear(s_acc, 0, s_acc.Length);
            s_frameAcc = 0;
            s_frames = 0;
        }

        public static string Report(int top = 14)
        {
            if (!s_installed) return "пробы цикла кадра выключены (LoopProbes в конфиге)";
            // With fewer than 10 completed frames no report is made, and the accumulated data is
            // kept.
            if (s_frames < 10) return "пробы цикла кадра: мало данных, подожди секунду и повтори";
            var order = new int[s_names.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Sorts probe indices rather than the totals, in descending order of accumulated time,
            // so names and totals stay paired.
            Array.Sort(order, (a, b) => s_acc[b].CompareTo(s_acc[a]));
            double frameMs = s_frameAcc / s_frames, sumProbes = 0;
            foreach (double v in s_acc) sumProbes += v;
            // sumProbes becomes the per-frame total over all probes. The gap between it and
            // frameMs is frame time not covered by any wrapped subsystem.
            sumProbes /= s_frames;
            var sb = new StringBuilder();
            sb.Append($"цикл кадра за {s_frames} кадров: кадр {frameMs:0.0} мс, из них подсистемы {sumProbes:0.0} мс, " +
                      $"прочее {frameMs - sumProbes:0.0} мс. Самое тяжёлое: ");
            int shown = 0;
            foreach (int idx in order)
            {
                double ms = s_acc[idx] / s_frames;
                // Because the order is descending, the first entry under 0.05 ms ends the list.
                // For example, 120 ms accumulated over 60 frames shows as 2.00 ms.
                if (ms < 0.05) break;
                if (shown >= top) break;
                string hint = s_hints.TryGetValue(s_names[idx], out var h) ? " (" + h + ")" : "";
                sb.Append($"{(shown > 0 ? "; " : "")}{s_names[idx]}{hint} {ms:0.00} мс");
                shown++;
            }
            // сброс окна
            Array.Clear(s_acc, 0, s_acc.Length);
            s_frameAcc = 0;
            s_frames = 0;
            return sb.ToString();
        }
    }
}
