/*
 * Shared test fixture: the first Reset writes the config, starts the host once, stores the first
 * pb answer and remembers the existing root objects. Every Reset then shuts the scene down,
 * destroys roots added since, and restores all settings. Helpers place wall pieces, optionally
 * with two LOD levels, and run frames until the batcher reports no pending work. Static state is
 * shared, so tests run serially.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PieceBatcher.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PieceBatcher.Tests
{
    // Мир тестов, как его собирает пример: плагин грузится один раз на процесс, как в игре, с
    // конфигом, записанным до старта. Перед каждым тестом мир выгружается (ZNetScene.Shutdown),
    // лишние объекты удаляются, настройки возвращаются.
    // работа скриптов Update: 1 мс каждый кадр
    internal sealed class Busy : MonoBehaviour
    {
        private void Update()
        {
            // Spins on a stopwatch instead of sleeping, so each Update of an object with this
            // component takes at least one millisecond of frame time.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < 1.0)
            {
            }
        }
    }

    internal static class World
    {
        public const string ExcludedInFile = "excluded_piece";
        public static string FirstAnswer;
        /// <summary>
        /// Null until the first Reset; afterwards the roots present right after start, which every
        /// Reset keeps.
        /// </summary>
        private static HashSet<GameObject> s_base;

        public static void Reset()
        {
            if (s_base == null)
            {
                string cfg = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.Guid + ".cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(cfg));
                // Written before Host.Start so the plugin binds ExcludePrefabs from the file, not
                // from its default.
                File.WriteAllText(cfg, "[Filters]\nExcludePrefabs = " + ExcludedInFile + "\n");
                Host.Start();
                FirstAnswer = Host.Run("pb");
                s_base = new HashSet<GameObject>(Roots());
            }
            ZNetScene.instance.Shutdown();
            foreach (GameObject go in Roots()) if (!s_base.Contains(go)) UnityEngine.Object.Destroy(go);
            // The plugin lives for the whole process, so any setting a test changed must be
            // restored here.
            Batcher.Quitting = false;
            Plugin.Enabled.Value = true;
            Plugin.RebuildDelay.Value = 0f;
            Plugin.MinParts.Value = 2;
            Plugin.MaxVertices.Value = 100000;
            Plugin.CellSize.Value = 32f;
            Plugin.Shaders.Value = "Custom/Piece";
            Plugin.ExcludePrefabs.Value = ExcludedInFile;
            Plugin.Verbose.Value = false;
            Plugin.LoopProbes.Value = false;
        }

        public static WearNTear Piece(float x, float z, Material material = null)
        {
            WearNTear w = Host.Piece("wood_wall", new Vector3(x, 1f, z));
            if (material != null) R(w.m_new).sharedMaterial = material;
            return w;
        }

        private static IEnumerable<GameObject> Roots()
        {
            // ToList takes a snapshot, so Reset can destroy objects while looping over it.
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null).Select(t => t.gameObject).ToList();
        }

        // не меньше 10 кадров, пока батчер не закончит пересборки, и ещё один
        public static void Settle()
        {
            // Runs at least 10 frames, then stops once nothing waits or runs in the background;
            // 3000 frames with 1 ms sleeps cap the wait, and reaching the cap fails nothing here.
            for (int i = 0; i < 3000 && (i < 10 || !Batcher.Stats().Contains("ждут пересборки 0, в фоне 0")); i++)
            {
                EngineStandIn.RunFrame();
                Thread.Sleep(1);
            }
            EngineStandIn.RunFrame();
        }

        public static WearNTear LodPiece(float x, Material lod0Extra, out Renderer far)
        {
            WearNTear w = Piece(x, 1f);
            // The lod1 child is the only renderer of the far level, returned through far; level 0
            // holds the piece's renderer plus an optional trim part.
            GameObject lod1 = Host.Part(w.gameObject, "lod1", Host.PieceMaterial);
            far = R(lod1);
            List<Renderer> lod0 = new List<Renderer> { R(w.m_new) };
            if (lod0Extra != null) lod0.Add(R(Host.Part(w.gameObject, "trim", lod0Extra)));
            w.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, lod0.ToArray()), new LOD(0.1f, new Renderer[] { R(lod1) }) });
            return w;
        }

        public static MeshFilter[] Batches()
        {
            // Batch objects are found only by the PB_ name prefix.
            return UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Where(f => f.gameObject.name.StartsWith("PB_")).ToArray();
        }

        public static List<Vector3> Vertices(Mesh m)
        {
            List<Vector3> v = new List<Vector3>();
            m.GetVertices(v);
            return v;
        }

        public static List<int> Triangles(Mesh m)
        {
            List<int> t = new List<int>();
            m.GetTriangles(t, 0);
            return t;
        }

        public static MeshRenderer R(GameObject go) => go.GetComponent<MeshRenderer>();

        /// <summary>
        /// A piece counts as merged once its own renderer is disabled.
        /// </summary>
        public static bool Merged(WearNTear w) => !R(w.m_new).enabled;
    }
}
