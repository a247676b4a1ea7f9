/*
 * xUnit tests of which pieces get merged and how merged meshes are built. They cover shader and
 * render-queue filters, excluded prefabs and components, parented pieces, the MinParts and
 * MaxVertices limits with index formats, LOD groups, mirrored winding, the rebuild delay with
 * discarded results, "pb off", "pb on" and "pb rebuild", and changed settings. Pieces come in
 * pairs or larger groups per cell so that a cell has enough parts to merge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PieceBatcher.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace PieceBatcher.Tests
{
    public class RulesTests
    {
        [Fact]
        public void OnlyListedShadersAtOpaqueQueuesAreMerged()
        {
            World.Reset();
            Material other = new Material(Shader.Find("Custom/Other"));
            // Queue 3000 is Unity's Transparent queue, outside the opaque range.
            Material transparent = new Material(Shader.Find("Custom/Piece")) { renderQueue = 3000 };
            WearNTear[] p = { World.Piece(1f, 1f), World.Piece(3f, 1f), World.Piece(5f, 1f, other), World.Piece(7f, 1f, other),
                              World.Piece(9f, 1f, transparent), World.Piece(11f, 1f, transparent) };
            World.Settle();
            Assert.Equal(new[] { true, true, false, false, false, false }, p.Select(World.Merged));
        }

        [Fact]
        public void ExcludedPrefabsIneligibleComponentsAndParentedPiecesAreLeftAlone()
        {
            World.Reset();
            WearNTear[] ok = { World.Piece(1f, 1f), World.Piece(3f, 1f) };
            WearNTear excluded = Host.Piece(World.ExcludedInFile, new Vector3(5f, 1f, 1f));
            WearNTear door = Host.Piece("wood_door", new Vector3(7f, 1f, 1f));
            door.gameObject.AddComponent<Door>();
            WearNTear child = World.Piece(9f, 1f);
            // Passing true keeps the piece where it was in the world while it becomes a child of
            // the ship object.
            child.transform.SetParent(new GameObject("ship").transform, true);
            World.Settle();
            Assert.True(ok.All(World.Merged));
            Assert.False(World.Merged(excluded) || World.Merged(door) || World.Merged(child));
            // Five pieces in the cell: the two plain ones merged and the excluded, door and
            // parented pieces counted as not eligible.
            Assert.Contains("деталей 5, склеено 2, временно сами 0, не подлежат 3", Host.Run("pb cell"));
        }

        [Fact]
        public void MinPartsAndMaxVerticesDecideTheGroupsAndWideMeshesUse32BitIndices()
        {
            World.Reset();
            // Cell 0 has two pieces, fewer than 3, so it stays unmerged; cell 32 has three, 72
            // vertices over the limit of 50, so it is split into meshes of 48 and 24.
            Plugin.MinParts.Value = 3;
            Plugin.MaxVertices.Value = 50;
            WearNTear[] two = { World.Piece(1f, 1f), World.Piece(3f, 1f) };
            WearNTear[] three = { World.Piece(33f, 1f), World.Piece(35f, 1f), World.Piece(37f, 1f) };
            World.Settle();
            Assert.DoesNotContain(two, World.Merged);
            Assert.True(three.All(World.Merged));
            Assert.Equal(new[] { 24, 48 }, World.Batches().Select(b => b.sharedMesh.vertexCount).OrderBy(n => n));
            Assert.All(World.Batches(), b => Assert.Equal(IndexFormat.UInt16, b.sharedMesh.indexFormat));

            Plugin.MaxVertices.Value = 100000;
            Mesh wide = new Mesh();
            // Three meshes of 22000 vertices give 66000, more than the 65536 vertices 16-bit
            // indices can address, so the cell 64 batch must switch to UInt32.
            wide.SetVertices(Enumerable.Range(0, 22000).Select(i => new Vector3(i * 1e-4f, 0f, 0f)).ToList());
            wide.SetTriangles(new[] { 0, 1, 2 }, 0, true);
            for (int i = 0; i < 3; i++) World.Piece(65f + 2f * i, 1f).m_new.GetComponent<MeshFilter>().sharedMesh = wide;
            World.Settle();
            Mesh m = World.Batches().Single(b => b.gameObject.name.StartsWith("PB_64_")).sharedMesh;
            Assert.Equal(66000, m.vertexCount);
            Assert.Equal(IndexFormat.UInt32, m.indexFormat);

            // у склеенной детали добавилась принятая часть: пересборка скрывает обе и оставляет их в мешах
            Material trim = new Material(Shader.Find("Custom/Piece"));
            WearNTear[] walls = { World.Piece(97f, 1f), World.Piece(99f, 1f), World.Piece(101f, 1f) };
            GameObject first = Host.Part(walls[0].gameObject, "trim", trim);
            Host.Part(walls[1].gameObject, "trim", trim);
            World.Settle();
            WearNTear last = World.Piece(103f, 1f);
            // The fourth wall and its trim join cell 96 and force a rebuild of the merged walls.
            Host.Part(last.gameObject, "trim", trim);
            World.Settle();
            int t = World.Triangles(Host.Cube).Count;
            Assert.True(World.Merged(walls[0]) && !World.R(first).enabled);
            // One mesh per material: the four bodies in the piece material give 4t indices and the
            // three trims give 3t.
            Assert.Equal(new[] { 3 * t, 4 * t }, World.Batches().Where(b => b.gameObject.name.StartsWith("PB_96_")).Select(b => World.Triangles(b.sharedMesh).Count).OrderBy(n => n));
        }

        [Fact]
        public void LodGroupsMergeLod0AndHideTheRestOnlyWhenAllOfLod0IsAccepted()
        {
            World.Reset();
            Renderer far1, far2, far3;
            WearNTear[] whole = { World.LodPiece(1f, null, out far1), World.LodPiece(3f, null, out far2) };
            World.Piece(33f, 1f);
            WearNTear partial = World.LodPiece(35f, new Material(Shader.Find("Custom/Other")), out far3);
            World.Settle();
            Assert.True(whole.All(World.Merged));
            Assert.False(far1.enabled || far2.enabled);
            // Only LOD0 of the two whole pieces is merged, 2 × 24 vertices, and their far
            // renderers are turned off.
            Assert.Equal(48, World.Batches().Single(b => b.gameObject.name.StartsWith("PB_0_")).sharedMesh.vertexCount);
            Assert.False(World.Merged(partial));
            // The partial piece has a LOD0 renderer with an unlisted shader, so it stays unmerged
            // and keeps its far renderer.
            Assert.True(far3.enabled);
        }

        [Fact]
        public void MirroredPiecesFlipTheirWinding()
        {
            World.Reset();
            World.Piece(1f, 1f);
            // Scale x −1 mirrors the piece.
            World.Piece(3f, 1f).transform.localScale = new Vector3(-1f, 1f, 1f);
            World.Settle();
            List<int> cube = World.Triangles(Host.Cube), got = World.Triangles(Assert.Single(World.Batches()).sharedMesh);
            int n = cube.Count, v = Host.Cube.vertexCount;
            Assert.Equal(cube, got.Take(n));
            for (int i = 0; i < n; i += 3)
                Assert.Equal(new[] { cube[i] + v, cube[i + 2] + v, cube[i + 1] + v }, got.Skip(n + i).Take(3));
        }

        [Fact]
        public void RebuildDelayHoldsACellBackAndStaleResultsAreDiscarded()
        {
            World.Reset();
            Plugin.RebuildDelay.Value = 0.3f;
            Stopwatch sw = Stopwatch.StartNew();
            EngineStandIn.RunFrame();
            WearNTear a = World.Piece(1f, 1f);
            World.Piece(3f, 1f);
            // About 150 ms of frames is half the 0.3 s delay, so the cell must still be waiting.
            while (sw.ElapsedMilliseconds < 150)
            {
                EngineStandIn.RunFrame();
                Thread.Sleep(5);
            }
            Assert.False(World.Merged(a));
            Assert.EndsWith("ждёт пересборки", Host.Run("pb cell"));
            World.Settle();
            Assert.True(World.Merged(a));
            // The merge came only after the full delay.
            Assert.True(sw.ElapsedMilliseconds >= 300);

            Plugin.RebuildDelay.Value = 0f;
            int discarded = Batcher.DiscardedCount;
            WearNTear c = World.Piece(5f, 1f);
            EngineStandIn.RunFrame();
            // Added after a rebuild started in the previous frame, this piece makes that result
            // stale, so exactly one more result is discarded.
            World.Piece(7f, 1f);
            World.Settle();
            Assert.True(World.Merged(c));
            Assert.Contains("(выброшено " + (discarded + 1) + ")", Host.Run("pb"));
        }

        [Fact]
        public void PbOffOnAndRebuild()
        {
            World.Reset();
            WearNTear[] p = { World.Piece(1f, 1f), World.Piece(3f, 1f), World.Piece(33f, 1f), World.Piece(35f, 1f) };
            World.Settle();
            Host.Run("pb off");
            Assert.DoesNotContain(p, World.Merged);
            Assert.Empty(World.Batches());
            Assert.StartsWith("PieceBatcher выкл: деталей 4, склеено 0", Host.Run("pb"));

            // Even with a 10 s delay, "pb on" followed by Settle brings all four pieces back.
            Plugin.RebuildDelay.Value = 10f;
            Host.Run("pb on");
            World.Settle();
            Assert.True(p.All(World.Merged));
            Assert.Equal(2, World.Batches().Length);

            int rebuilds = Batcher.RebuildCount;
            Host.Run("pb rebuild");
            World.Settle();
            // Two cells, 0 and 32, give two rebuilds.
            Assert.Equal(rebuilds + 2, Batcher.RebuildCount);
            Assert.True(p.All(World.Merged));
        }

        [Fact]
        public void ChangedSettingsRebuildFromScratchAndVerboseLogsEachCell()
        {
            World.Reset();
            WearNTear[] p = { World.Piece(1f, 1f), World.Piece(3f, 1f), World.Piece(20f, 1f), World.Piece(22f, 1f) };
            World.Settle();
            Assert.Single(World.Batches());

            // At 16 m, pieces at 20 and 22 move to their own cell, so one batch becomes two.
            Plugin.CellSize.Value = 16f;
            World.Settle();
            Assert.Equal(2, World.Batches().Length);
            Assert.Contains("ячейка 0,0 (16 м): деталей 2, склеено 2", Host.Run("pb cell"));

            Plugin.ExcludePrefabs.Value = "wood_wall";
            World.Settle();
            // Every test piece is excluded by this name, so nothing stays merged.
            Assert.DoesNotContain(p, World.Merged);
            Plugin.ExcludePrefabs.Value = "";
            Plugin.Shaders.Value = "Custom/Other";
            World.Settle();
            // The pieces use Custom/Piece, which is no longer listed.
            Assert.DoesNotContain(p, World.Merged);

            Plugin.Shaders.Value = "Custom/Piece";
            Plugin.Verbose.Value = true;
            // The verbose log goes to System.Console.Error, which is process-wide, so the writer
            // is swapped for the capture and always restored in the finally block.
            TextWriter stderr = System.Console.Error;
            StringWriter log = new StringWriter();
            System.Console.SetError(log);
            try
            {
                World.Settle();
            }
            finally
            {
                System.Console.SetError(stderr);
            }
            Assert.Contains("ячейка 0,0: деталей 2, склеено 2, мешей 1, вершин 48", log.ToString());
            Assert.Contains("ячейка 16,0: деталей 2, склеено 2, мешей 1, вершин 48", log.ToString());
        }
    }
}
