/*
 * xUnit tests that merged pieces follow what happens to them afterwards. They cover removal and
 * damage, a container's open state, a deactivated part, moved, highlighted and Ashlands-tinted
 * pieces, destruction fragments, and world unload and quit. Each test checks merge state through
 * World helpers and the "pb" and "pb cell" replies after frames run.
 */
using System.Linq;
using PieceBatcher.Example;
using UnityEngine;
using Xunit;

namespace PieceBatcher.Tests
{
    public class FollowTests
    {
        /// <summary>
        /// Destructible.CreateFragments puts every object it makes on the "effect" layer, so this
        /// lists exactly the fragments in the scene.
        /// </summary>
        private static MeshRenderer[] Fragments()
        {
            return Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => r.gameObject.layer == LayerMask.NameToLayer("effect")).ToArray();
        }

        [Fact]
        public void RemovedPiecesAreCutOutThenRebuiltAndAnEmptyCellGoes()
        {
            World.Reset();
            WearNTear[] p = { World.Piece(1f, 1f), World.Piece(3f, 1f), World.Piece(5f, 1f) };
            World.Settle();
            Mesh m = Assert.Single(World.Batches()).sharedMesh;
            // A 10 s delay holds the rebuild back, so the next frame shows only the cut-out: the
            // same Mesh object keeps the indices of two cubes, 2 × 36.
            Plugin.RebuildDelay.Value = 10f;
            p[0].Remove();
            EngineStandIn.RunFrame();
            Assert.Equal(2 * 36, World.Triangles(m).Count);
            Plugin.RebuildDelay.Value = 0f;
            World.Settle();
            // Once the delay is 0, the cell is rebuilt from the two remaining pieces, 2 × 24
            // vertices.
            Assert.Equal(48, Assert.Single(World.Batches()).sharedMesh.vertexCount);

            p[1].Remove();
            // Health goes from 1 to 0, which is not above 0, so the piece is destroyed rather than
            // shown worn, leaving the cell empty.
            p[2].ApplyDamage(1f);
            World.Settle();
            Assert.Empty(World.Batches());
            Assert.Equal("в этой ячейке деталей нет", Host.Run("pb cell"));
            Assert.Contains("деталей 0, склеено 0 (рендереров выключено 0), ячеек 0", Host.Run("pb"));
        }

        [Fact]
        public void DamageAndContainersRebuildWithTheVariantNowShownEvenMidRebuild()
        {
            World.Reset();
            WearNTear a = World.Piece(1f, 1f);
            World.Piece(3f, 1f);
            // These pieces and the chest at x 35 share the cell starting at 32.
            World.Piece(33f, 1f);
            WearNTear chest = Host.Piece("piece_chest_wood", new Vector3(35f, 1f, 1f));
            Container c = chest.gameObject.AddComponent<Container>();
            c.m_open = Host.Part(chest.gameObject, "open", Host.PieceMaterial);
            c.m_closed = Host.Part(chest.gameObject, "closed", Host.PieceMaterial);
            c.SetInUse(false);
            // One frame starts a rebuild, so the damage and the container change below land while
            // it is under way.
            EngineStandIn.RunFrame();
            // Health 0.5 is at most 0.75 and above 0.25, so the worn variant is shown and the new
            // one hidden.
            a.ApplyDamage(0.5f);
            c.SetInUse(true);
            World.Settle();
            // The worn variant now shown is merged with its renderer off; the new variant's
            // renderer is enabled again but its object is inactive, so it draws nothing.
            Assert.False(World.R(a.m_worn).enabled);
            Assert.True(World.R(a.m_new).enabled);
            Assert.False(a.m_new.activeSelf);
            // Likewise, the open variant is merged and the now-inactive closed one gets its
            // renderer back.
            Assert.False(World.R(c.m_open).enabled);
            Assert.True(World.R(c.m_closed).enabled);
            Assert.Contains("деталей 4, склеено 4", Host.Run("pb"));
        }

        [Fact]
        public void ADeactivatedRendererReleasesThePieceWhichIsRebuiltWithoutIt()
        {
            World.Reset();
            WearNTear a = World.Piece(1f, 1f);
            World.Piece(3f, 1f);
            GameObject torch = Host.Part(a.gameObject, "torch", Host.PieceMaterial);
            World.Settle();
            // The torch adds a third 24-vertex part, giving 72.
            Assert.Equal(72, Assert.Single(World.Batches()).sharedMesh.vertexCount);
            torch.SetActive(false);
            // Right after the torch is deactivated, the piece is released and its own renderer
            // draws again, before any frame runs.
            Assert.True(World.R(a.m_new).enabled);
            World.Settle();
            Assert.True(World.Merged(a));
            Assert.Equal(48, Assert.Single(World.Batches()).sharedMesh.vertexCount);
        }

        [Fact]
        public void MovedHighlightedAndAshlandsPiecesDrawThemselves()
        {
            World.Reset();
            WearNTear[] p = { World.Piece(1f, 1f), World.Piece(3f, 1f), World.Piece(5f, 1f), World.Piece(7f, 1f), World.Piece(9f, 1f) };
            World.Settle();
            p[0].transform.position = new Vector3(1.5f, 1f, 1f);
            p[1].Highlight();
            Assert.True(World.R(p[1].m_new).enabled);
            // A piece set only to 0 stays merged, while p[3], set to 1 and back to 0, is expected
            // to draw itself like the moved and highlighted ones.
            p[2].SetAshlandsMaterialValue(0f);
            p[3].SetAshlandsMaterialValue(1f);
            p[3].SetAshlandsMaterialValue(0f);
            World.Settle();
            Assert.Equal(new[] { false, false, true, false, true }, p.Select(World.Merged));
            Assert.Contains("деталей 5, склеено 2, временно сами 3", Host.Run("pb cell"));

            p[1].ResetHighlight();
            World.Settle();
            // ResetHighlight lets the piece rejoin the batch on the next rebuild.
            Assert.True(World.Merged(p[1]));
        }

        [Fact]
        public void MergedPiecesDestroyedInViewMakeFragmentsFromTheirOwnRenderers()
        {
            World.Reset();
            Renderer far;
            WearNTear near = World.LodPiece(1f, null, out far);
            WearNTear behind = World.Piece(1f, -60f);
            World.Piece(3f, 1f);
            // Each near or far piece gets a partner in its cell, so both cells have something to
            // merge.
            World.Piece(3f, -60f);
            World.Settle();
            Assert.True(World.Merged(near) && World.Merged(behind));
            near.Remove();
            MeshRenderer fragment = Assert.Single(Fragments());
            // The one fragment stands at the removed piece's position, made from its own renderer
            // rather than from the batch.
            Assert.Equal(new Vector3(1f, 1f, 1f), fragment.transform.position);
            behind.Remove();
            // The piece at z −60 is outside Camera.main's frustum, so its renderer is not visible,
            // and CreateFragments, which by default takes only visible renderers, adds nothing.
            Assert.Single(Fragments());
        }

        [Fact]
        public void WorldUnloadClearsFirstAndQuittingIsNoted()
        {
            World.Reset();
            World.Piece(1f, 1f);
            World.Piece(3f, 1f);
            World.Settle();
            int rebuilds = Batcher.RebuildCount;
            ZNetScene.instance.Shutdown();
            World.Settle();
            // After ZNetScene.Shutdown has destroyed the pieces, settling must clear the batches
            // without starting any rebuild.
            Assert.Equal(rebuilds, Batcher.RebuildCount);
            Assert.Empty(World.Batches());
            string stats = Host.Run("pb");
            Assert.StartsWith("PieceBatcher вкл: деталей 0, склеено 0 (рендереров выключено 0), ячеек 0, мешей 0", stats);
            Assert.Contains("мешей в кэше 0", stats);

            EngineStandIn.Quit();
            // Quit sends OnApplicationQuit, and the batcher is expected to note it.
            Assert.True(Batcher.Quitting);
        }
    }
}
