// Stand-in for the Unity engine's rendering side (UnityEngine.CoreModule and friends): meshes that keep
// what is set, materials and shaders by name, renderers with their bounds and visibility (set at the
// end of each frame from Camera.main's frustum), LOD groups, cameras, lights, particle systems and
// FrameTimingManager. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Rendering state lives in plain fields: meshes keep copies of what is set, and renderers
    /// build world bounds from their MeshFilter's mesh and transform.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object }
    public enum MeshTopology { Triangles }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Mesh : Object
    {
        private Vector3[] m_pos = new Vector3[0];
        private Vector3[] m_nrm;
        private Vector4[] m_tan;
        private Color32[] m_col;
        private readonly Vector4[][] m_uv = new Vector4[4][];
        private readonly int[] m_uvDim = new int[4];
        private readonly List<int[]> m_sub = new List<int[]>();

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public int vertexCount => m_pos.Length;
        public int subMeshCount => m_sub.Count;

        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public void SetVertices(List<Vector3> v)
        {
            m_pos = v.ToArray();
            Bounds b = new Bounds(m_pos.Length > 0 ? m_pos[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in m_pos) b.Encapsulate(p);
            bounds = b;
        }

        public void SetNormals(List<Vector3> v) { m_nrm = v.ToArray(); }
        public void SetTangents(List<Vector4> v) { m_tan = v.ToArray(); }
        public void SetColors(List<Color32> v) { m_col = v.ToArray(); }
        public void SetUVs(int channel, List<Vector2> v) { SetUVs(channel, v.ConvertAll(a => new Vector4(a.x, a.y, 0f, 0f)), 2); }
        public void SetUVs(int channel, List<Vector3> v) { SetUVs(channel, v.ConvertAll(a => new Vector4(a.x, a.y, a.z, 0f)), 3); }
        public void SetUVs(int channel, List<Vector4> v) { SetUVs(channel, v, 4); }

        private void SetUVs(int channel, List<Vector4> v, int dim)
        {
            m_uv[channel] = v.ToArray();
            m_uvDim[channel] = dim;
        }

        /// <summary>
        /// The calculateBounds argument is ignored in this stub, unlike Unity, which recomputes
        /// bounds when it is true; here bounds come only from SetVertices.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            while (m_sub.Count <= submesh) m_sub.Add(new int[0]);
            m_sub[submesh] = (int[])triangles.Clone();
        }

        /// <summary>
        /// This stub only changes the flag, and the Get methods still return the data, unlike
        /// Unity, where a mesh marked no longer readable frees its CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        public bool HasVertexAttribute(VertexAttribute a)
        {
            switch (a)
            {
                case VertexAttribute.Position: return m_pos.Length > 0;
                case VertexAttribute.Normal: return m_nrm != null;
                case VertexAttribute.Tangent: return m_tan != null;
                case VertexAttribute.Color: return m_col != null;
                default: return m_uv[a - VertexAttribute.TexCoord0] != null;
            }
        }

        // texture coordinates only
        public int GetVertexAttributeDimension(VertexAttribute a) => m_uvDim[a - VertexAttribute.TexCoord0];

        public void GetVertices(List<Vector3> list) { Fill(list, m_pos); }
        public void GetNormals(List<Vector3> list) { Fill(list, m_nrm); }
        public void GetTangents(List<Vector4> list) { Fill(list, m_tan); }
        public void GetColors(List<Color32> list) { Fill(list, m_col); }
        public void GetUVs(int channel, List<Vector4> list) { Fill(list, m_uv[channel]); }
        public void GetTriangles(List<int> list, int submesh) { Fill(list, m_sub[submesh]); }

        private static void Fill<T>(List<T> list, T[] a)
        {
            list.Clear();
            if (a != null) list.AddRange(a);
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// This stub gives a shader for any name, creating and caching it on the first call, unlike
        /// Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!s_shaders.TryGetValue(name, out s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        public uint renderingLayerMask = 1;
        public bool allowOcclusionWhenDynamic = true;

        public bool isVisible { get; internal set; }

        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }

        // the corners of the mesh's bounds through the transform
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default(Bounds);
                Vector3 e = local.extents;
                Bounds b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center
                        + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    // keeps its LODs; the stand-in draws nothing, so it switches no renderer by distance
    public sealed class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) { m_lods = (LOD[])lods.Clone(); }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        /// <summary>
        /// This stub takes any enabled camera, with none of the MainCamera tag check that Unity's
        /// Camera.main makes.
        /// </summary>
        public static Camera main => Array.Find(FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.enabled);
    }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public void Play() { isPlaying = true; }
        /// <summary>
        /// This stub only counts emitted particles and never removes them, unlike Unity, where
        /// particles die after their lifetime.
        /// </summary>
        public void Emit(int count) { particleCount += count; }
    }

    public sealed class Rigidbody : Component
    {
    }

    public sealed class Animator : Behaviour
    {
    }

    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    // the main thread's time of the last frame, as EngineStandIn.RunFrame measured it; no render thread, no GPU
    public static class FrameTimingManager
    {
        internal static double s_lastFrameMs = -1.0;
        private static double s_captured = -1.0;

        public static void CaptureFrameTimings() { s_captured = s_lastFrameMs; }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (numFrames == 0 || s_captured < 0.0) return 0;
            timings[0] = new FrameTiming { cpuFrameTime = s_captured, cpuMainThreadFrameTime = s_captured };
            return 1;
        }
    }
}
