/*
 * Collects runtime diagnostics and formats them as Russian-language status strings. Tick is meant
 * to run every frame: it records the unscaled frame delta in a 600-slot ring buffer and asks the
 * engine to capture frame timings. FrameLine reads that buffer for average and 99th-percentile
 * frame times, garbage collections since its previous call, and the latest engine CPU/GPU timings.
 * SceneLine counts active renderers, lights, particle systems and several game object totals. Once
 * any FrameTimingManager call throws, s_timingFailed stops both Tick and FrameLine from calling it
 * again.
 */
using System;
using System.Text;
using UnityEngine;

namespace PieceBatcher
{
    internal static class Diag
    {
        /// <summary>
        /// Ring buffer capacity; at 60 FPS, 600 samples cover about ten seconds.
        /// </summary>
        private const int N = 600;
        private static readonly float[] s_frames = new float[N];
        /// <summary>
        /// Next slot to write; s_count is the number of filled slots, capped at N.
        /// </summary>
        private static int s_idx;
        private static int s_count;
        /// <summary>
        /// Reused one-element buffer for GetLatestTimings, so no array is allocated per call.
        /// </summary>
        private static readonly FrameTiming[] s_timings = new FrameTiming[1];
        private static bool s_timingFailed;

        public static void Tick()
        {
            s_frames[s_idx] = Time.unscaledDeltaTime;
            // After slot 599 the index wraps to 0 and overwrites the oldest sample.
            s_idx = (s_idx + 1) % N;
            if (s_count < N) s_count++;
            if (!s_timingFailed)
            {
                try { FrameTimingManager.CaptureFrameTimings(); }
                catch (Exception) { s_timingFailed = true; }
            }
        }

        /// <summary>
        /// Gen-0 collection count and time at the previous FrameLine call; a time of zero means
        /// there was no previous call, so the GC part is omitted.
        /// </summary>
        private static int s_gcLast;
        private static float s_gcLastTime;

        public static string FrameLine()
        {
            if (s_count < 10) return "кадры: мало данных";
            var sorted = new float[s_count];
            // Before the buffer fills, slots 0..s_count-1 are exactly the written ones; after it
            // fills, ring order is irrelevant because the copy is sorted.
            Array.Copy(s_frames, sorted, s_count);
            float sum = 0f;
            // The sum is taken before sorting and doubles as the seconds of play the samples span.
            foreach (float d in sorted) sum += d;
            Array.Sort(sorted);
            float avg = sum / s_count;
            // Ascending sort puts slow frames at the end; with 600 samples, (int)(0.99*599)=593,
            // the seventh-slowest frame.
            float p99 = sorted[Mathf.Clamp((int)(0.99f * (s_count - 1)), 0, s_count - 1)];
            var sb = new StringBuilder();
            // FPS is the inverse of the mean delta, not the mean of per-frame FPS.
            sb.Append($"кадры за {sum:0.0} с: среднее {1f / avg:0} FPS ({avg * 1000f:0.0} мс), " +
                      $"1% худших {1f / p99:0} FPS ({p99 * 1000f:0.0} мс)");
            int gc = GC.CollectionCount(0);
            if (s_gcLastTime > 0f)
                sb.Append($"; сборок мусора {gc - s_gcLast} за {Time.unscaledTime - s_gcLastTime:0} с");
            s_gcLast = gc;
            s_gcLastTime = Time.unscaledTime;

            if (!s_timingFailed)
            {
                try
                {
                    // Returns how many timings were written; zero means none have been captured
                    // yet.
                    if (FrameTimingManager.GetLatestTimings(1, s_timings) > 0)
                    {
                        var ft = s_timings[0];
                        sb.Append($"; движок: CPU {ft.cpuFrameTime:0.0} мс " +
                            $"(главный поток {ft.cpuMainThreadFrameTime:0.0}, поток рендера {ft.cpuRenderThreadFrameTime:0.0}), " +
                            $"GPU {ft.gpuFrameTime:0.0} мс");
                    }
                }
                catch (Exception) { s_timingFailed = true; }
            }

            return sb.ToString();
        }

        public static string SceneLine()
        {
            int renderers = 0, visible = 0, onPieceLayer = 0;
            // Returns -1 if no such layer exists, in which case no object matches and onPieceLayer
            // stays 0.
            int pieceLayer = LayerMask.NameToLayer("piece");
            // Scans every loaded object on each call, so the cost grows with scene size.
            foreach (var r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                renderers++;
                if (r.isVisible) visible++;
                if (r.gameObject.layer == pieceLayer) onPieceLayer++;
            }
            int skinned = 0;
            foreach (var s in UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsSortMode.None))
                if (s.enabled && s.gameObject.activeInHierarchy) skinned++;
            int lights = 0, shadowLights = 0;
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Zero-intensity lights are skipped as well as disabled ones.
                if (!l.enabled || !l.gameObject.activeInHierarchy || l.intensity <= 0f) continue;
                lights++;
                if (l.shadows != LightShadows.None) shadowLights++;
            }
            int systems = 0;
            foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
                if (ps.isPlaying && ps.particleCount > 0) systems++;
            int creatures = Character.GetAllCharacters().Count;
            long smoke = Smoke.GetTotalSmoke();
            int wear = WearNTear.GetAllInstances().Count;
            int netObjs = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : 0;

            // источники света под управлением LightLod игры
            int gameLights = 0, gameShadowLights = 0;
            try
            {
                // Reads a non-public static field by reflection; if it is missing or of another
                // type, the result is null and the count stays 0.
                var lodLights = HarmonyLib.AccessTools.Field(typeof(LightLod), "m_lights")?.GetValue(null) as System.Collections.Generic.HashSet<LightLod>;
                var lightField = HarmonyLib.AccessTools.Field(typeof(LightLod), "m_light");
                if (lodLights != null && lightField != null)
                {
                    foreach (var lod in lodLights)
                    {
                        // Unity's overloaded equality also treats destroyed components as null
                        // here.
                        if (lod == null) continue;
                        var l = lightField.GetValue(lod) as Light;
                        if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                        gameLights++;
                        if (l.shadows != LightShadows.None) gameShadowLights++;
                    }
                }
            }
            catch (Exception) { gameLights = -1; }

            return $"сцена: рендереров {renderers} (в кадре {visible}, " +
                $"на слое piece {onPieceLayer}), скелетных {skinned}, " +
                $"источников света {lights} (с тенями {shadowLights}; " +
                $"точечных игры {gameLights}, из них с тенями {gameShadowLights}), " +
                $"частиц {systems}, существ {creatures}, дыма {smoke}, " +
                $"деталей WearNTear {wear}, сетевых объектов {netObjs}";
        }
    }
}
