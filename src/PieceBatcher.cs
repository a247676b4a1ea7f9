using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PieceBatcher
{
    // ============================= Data structs =============================

    internal struct GroupKey : IEquatable<GroupKey>
    {
        public int MatId;           // material.GetInstanceID()
        public Material Mat;         // to build the batched material
        public int Layer;
        public uint RenderingLayerMask; // srp-batcher / light-layer separation
        public ShadowCastingMode Cast;
        public bool Receive;
        public LightProbeUsage Lp;
        public ReflectionProbeUsage Rp;
        public MotionVectorGenerationMode Mv; // differs → own batch
        public bool Occl;               // allowOcclusionWhenDynamic
        public int Signature;           // vertex-layout signature (UV count present)

        public static GroupKey Of(MeshRenderer r, Material m, int signature)
        {
            return new GroupKey {
                MatId = m.GetInstanceID(), Mat = m, Layer = r.gameObject.layer,
                RenderingLayerMask = r.renderingLayerMask,
                Cast = r.shadowCastingMode, Receive = r.receiveShadows,
                Lp = r.lightProbeUsage, Rp = r.reflectionProbeUsage,
                Mv = r.motionVectorGenerationMode, Occl = r.allowOcclusionWhenDynamic,
                Signature = signature
            };
        }

        /// <summary>
        /// Equality uses every field except Mat; two keys with the same MatId count as one group.
        /// </summary>
        public bool Equals(GroupKey o)
        {
            return MatId == o.MatId && Layer == o.Layer && RenderingLayerMask == o.RenderingLayerMask
                && Cast == o.Cast && Receive == o.Receive
                && Lp == o.Lp && Rp == o.Rp && Mv == o.Mv && Occl == o.Occl && Signature == o.Signature;
        }

        public override bool Equals(object obj) { return obj is GroupKey && Equals((GroupKey)obj); }

        public override int GetHashCode()
        {
            // Wraps on overflow in the default unchecked context. Mat is left out, as Equals
            // compares MatId instead.
            return ((((((((MatId * 31 + Layer) * 31 + (int)RenderingLayerMask) * 31 + (int)Cast) * 31
                + (Receive ? 1 : 0)) * 31 + (int)Lp) * 31 + (int)Rp) * 31 + (int)Mv)
                * 31 + (Occl ? 1 : 0)) * 31 + Signature;
        }
    }

    // One renderer of a piece after filtering + transform capture.
    internal sealed class PartPlan
    {
        public Entry E;
        public MeshRenderer R;
        public MeshData D;
        public Matrix4x4 M;          // local → cell-origin space of the source mesh
        public Matrix4x4 Nm;         // inverse-transpose normal matrix
        public bool Flip;            // negative scale → winding reversal
        public GroupKey[] Keys;      // one per submesh actually drawn
        public LODGroup Lod;         // LODGroup whose LOD0 holds R; its other LODs are hidden with it
        public bool Accepted;        // decided by StartJob (MinParts, whole LOD0)
    }

    // A piece (WearNTear instance) as tracked by the batcher.
    internal sealed class Entry
    {
        public WearNTear Wnt;
        public GameObject Root;      // Wnt.gameObject
        public Transform Tr;
        public Vector3 Pos;          // captured at add time
        public Cell Cell;            // full 3D cell
        public string Prefab;        // canonical name for the rule engine

        public readonly List<Renderer> Hidden = new List<Renderer>();       // currently VISIBLE combined renderers I hide
        public readonly List<GameObject> LodExtra = new List<GameObject>();  // currently enabled sibling renderer GOs
        public readonly List<Group> Groups = new List<Group>();              // groups this entry has ranges in

        public bool Combined;        // currently accounted as combined
        public bool Highlighted;     // material-instance lockout (cached AABB test)
        public bool MaterialTouched; // permanent, set by the hook
        public bool Ineligible;      // prefab on no-merge list
        public bool Checked;         // prefab cached → eligibility decided
        public bool Moved;           // ever moved in-game (permanent)
        public int Gen;              // invalidates stale watchers

        /// <summary>
        /// Any one of these flags keeps the piece out of combining. Moved and MaterialTouched are
        /// never cleared here.
        /// </summary>
        public bool Excluded { get { return Highlighted || MaterialTouched || Ineligible || Moved; } }

        // Parts cached by StartJob, Index set by Register
        public List<PartPlan> Parts;
        public int Index;            // position in Batcher's entry list (for swap-pop)
    }

    // One combined mesh instance = one material/state key inside one cell.
    internal sealed class Group
    {
        public GroupKey Key;
        public Cell Cell;
        public GameObject Go;        // "_PieceBatch" child of the cell
        public Mesh Mesh;
        public readonly List<RangeRef> Ranges = new List<RangeRef>();
        public int[] Master;          // full-range index snapshot for the carve builder
        public int VertexCount;
    }

    // The run of one entry's triangles in a group's master index list.
    internal struct RangeRef
    {
        public Entry E;
        public int Start;
        public int Count;
    }

    internal sealed class Cell
    {
        public long Key;
        public Vector3 Origin;        // cell-origin the vertices are relative to
        public readonly List<Entry> Entries = new List<Entry>();
        public readonly List<Group> Groups = new List<Group>();
        public bool Dirty;
        public float DirtyTime;
        public int Version;
        /// <summary>
        /// A result whose Version no longer matches the cell's is discarded.
        /// </summary>
        public RebuildJob Job;        // in-flight rebuild (stale results are dropped)
    }

    // Mutable staging for one group on the worker.
    internal sealed class GroupBuilder
    {
        public GroupKey Key;
        public MeshData First;
        public readonly List<Vector3> Pos = new List<Vector3>();
        public readonly List<Vector3> Nrm = new List<Vector3>();
        public readonly List<Vector4> Tan = new List<Vector4>();
        public readonly List<Color32> Col = new List<Color32>();
        public readonly List<Vector4>[] Uv = { new List<Vector4>(), new List<Vector4>(),
                                               new List<Vector4>(), new List<Vector4>() };  // UV0..UV3
        public readonly List<int> Idx = new List<int>();
        public readonly List<RangeRef> Ranges = new List<RangeRef>();
        public int Parts;
        public int[] Master;

        public void Add(PartPlan p, int sub)
        {
            var d = p.D;
            // Only the first part's MeshData is kept; later parts do not replace it.
            if (First == null)
            {
                First = d;
            }

            var m = p.M;
            int vBase = Pos.Count;
            int iBase = Idx.Count;
            var dpos = d.Pos;
            // Every vertex of the source mesh is appended on each call, even if this submesh uses
            // only some of them. vBase offsets the indices onto this copy.
            for (int i = 0; i < dpos.Length; i++) Pos.Add(m.MultiplyPoint3x4(dpos[i]));
            if (d.Nrm != null)
            {
                var nm = p.Nm;
                var dn = d.Nrm;
                // Normals go through the inverse-transpose so they stay perpendicular under
                // non-uniform scale. Renormalizing removes the scale left in the result.
                for (int i = 0; i < dn.Length; i++) Nrm.Add(nm.MultiplyVector(dn[i]).normalized);
            }
            if (d.Tan != null)
            {
                foreach (var t in d.Tan)
                {
                    // Tangents lie in the surface, so they use the model matrix itself, not the
                    // normal matrix.
                    var tv = m.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                    // w sets the bitangent's sign. Negating it under a mirrored transform keeps
                    // tangent space matching the reversed winding.
                    Tan.Add(new Vector4(tv.x, tv.y, tv.z, p.Flip ? -t.w : t.w));
                }
            }
            // The optional lists stay in step with Pos only if every part added to one builder has
            // the same optional attributes. Otherwise indices point at the wrong colour or UV.
            if (d.Col != null) Col.AddRange(d.Col);
            for (int u = 0; u < 4; u++)
            {
                if (d.Uv[u] != null) Uv[u].AddRange(d.Uv[u]);   // UV0..UV3
            }

            var dtris = d.Sub[sub];
            if (!p.Flip)
            {
                for (int i = 0; i < dtris.Length; i++) Idx.Add(dtris[i] + vBase);
            }
            else
            {
                // mirrored transform reverses handedness: flip triangle winding
                for (int i = 0; i + 2 < dtris.Length; i += 3)
                {
                    Idx.Add(dtris[i] + vBase);
                    Idx.Add(dtris[i + 2] + vBase);
                    Idx.Add(dtris[i + 1] + vBase);
                }
            }
            // Start and Count are offsets into Idx. For example, a 36-index part added after 120
            // indices gives Start 120, Count 36.
            Ranges.Add(new RangeRef { E = p.E, Start = iBase, Count = Idx.Count - iBase });
            Parts++;
        }
    }

    internal sealed class RebuildJob
    {
        public Cell Cell;
        public int Version;
        public int MaxVertices;
        public List<PartPlan> Parts = new List<PartPlan>();
        public Dictionary<Entry, HashSet<Renderer>> ToHide = new Dictionary<Entry, HashSet<Renderer>>();
        public Dictionary<Entry, HashSet<Renderer>> ToHideExtra = new Dictionary<Entry, HashSet<Renderer>>();
        public List<GroupBuilder> Builders = new List<GroupBuilder>();   // filled by the worker
        /// <summary>
        /// The worker sets this and the main thread polls it. volatile makes the write visible
        /// without a lock.
        /// </summary>
        public volatile bool Done;
        public Exception Error;
        public double WorkerMs;
        public double CollectMs;
    }

    // ============================ Watcher behaviour ============================

    internal sealed class Watcher : MonoBehaviour
    {
        public Entry E;
        public int Gen;

        private void OnDisable()
        {
            // Quit and clear disable every piece, so a per-part reaction there would only add
            // work.
            if (Batcher.Quitting || Batcher.Clearing) return;
            // A watcher left from an earlier registration carries an older Gen and is ignored.
            if (E == null || !E.Combined || E.Gen != Gen) return;
            Batcher.OnPartDisabled(E);
        }
    }
}
