/*
 * Checks the plugin end to end: one test reads what the single start-up left behind (config file,
 * Harmony patch owners, first pb answer), the other places two walls in one cell, runs frames
 * until batching settles, then checks the merged mesh and pb report against the pieces'
 * transforms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using PieceBatcher.Example;
using UnityEngine;
using Xunit;

namespace PieceBatcher.Tests
{
    public class StartTests
    {
        [Fact]
        public void Load_BindsSettingsAppliesHooksAndKnowsPb()
        {
            World.Reset();
            // World.Reset wrote only ExcludePrefabs into this file before start, so a Shaders line
            // shows the other settings were bound and saved while the file's own exclude value was
            // kept.
            string cfg = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Contains("Shaders = Custom/Piece", cfg);
            Assert.Contains("ExcludePrefabs = " + World.ExcludedInFile, cfg);
            Assert.Equal(World.ExcludedInFile, Plugin.ExcludePrefabs.Value);
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(WearNTear), "Awake")).Owners);
            // FirstAnswer was captured right after start, before any piece existed, so all counts
            // are zero and there is no frame data yet.
            Assert.StartsWith("PieceBatcher вкл: деталей 0, склеено 0", World.FirstAnswer);
            Assert.EndsWith("\nкадры: мало данных", World.FirstAnswer);
        }

        [Fact]
        public void Batching_MergesPiecesThroughTheirMatricesRelativeToTheCell()
        {
            World.Reset();
            WearNTear a = Host.Piece("wood_wall", new Vector3(40f, 1f, 3f));
            WearNTear b = Host.Piece("wood_wall", new Vector3(44f, 2f, 5f));
            b.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            b.transform.localScale = new Vector3(2f, 1f, 1f);
            World.Settle();

            MeshFilter batch = Assert.Single(World.Batches());
            // With cell size 32, both pieces (x 40 and 44, z under 32) fall in the cell starting
            // at (32,0,0), and batch vertices are stored relative to that corner.
            Vector3 origin = new Vector3(32f, 0f, 0f);
            Assert.Equal(origin, batch.transform.position);
            List<Vector3> cube = World.Vertices(Host.Cube), got = World.Vertices(batch.sharedMesh);
            Assert.Equal(2 * cube.Count, got.Count);
            for (int i = 0; i < got.Count; i++)
            {
                // Vertices of a come first, then those of b.
                WearNTear w = i < cube.Count ? a : b;
                Vector3 want = w.m_new.transform.localToWorldMatrix.MultiplyPoint3x4(cube[i % cube.Count]) - origin;
                Assert.True((want - got[i]).sqrMagnitude < 1e-8f);
            }
            int corner = cube.FindIndex(v => v.x > 0f && v.y > 0f && v.z > 0f);
            // b sits at (12,2,5) from the corner; a (0.5,0.5,0.5) corner stretched to x=1 and
            // turned 90° about y becomes (0.5,0.5,-1), giving (12.5,2.5,4).
            Assert.True((got[cube.Count + corner] - new Vector3(12.5f, 2.5f, 4f)).sqrMagnitude < 1e-8f);
            Assert.False(World.R(a.m_new).enabled);
            Assert.False(World.R(b.m_new).enabled);

            string answer = Host.Run("pb");
            // 48 vertices is twice the 24 of one cube.
            Assert.StartsWith("PieceBatcher вкл: деталей 2, склеено 2 (рендереров выключено 2), ячеек 1, мешей 1, вершин 48", answer);
            Assert.Contains("\nкадры за ", answer);
            Assert.Equal(answer.Split('\n')[0], Host.Run("pb stats").Split('\n')[0]);
        }
    }
}
