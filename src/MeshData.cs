/*
 * Reads a readable triangle mesh into plain arrays once per mesh instance and caches the result. A
 * bit mask and a signature record which optional vertex attributes were present. MeshCache.Get is
 * the only entry point, and Read fills a MeshData through shared scratch lists. A MeshData with Ok
 * false marks a mesh that could not be read; it is cached just like a good one until Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PieceBatcher
{
    // Данные сетки, доступные для чтения. Атрибуты читаются, если они
    // есть; по сигнатуре видно, совпадает ли их набор.
    internal sealed class MeshData
    {
        /// <summary>
        /// Bit flags for MeshData.Attr. UV channel t uses AttrUv0 &lt;&lt; t, so channels 0 to 3
        /// take 8, 16, 32 and 64.
        /// </summary>
        public const int AttrNormals = 1;
        public const int AttrTangents = 2;
        public const int AttrColors = 4;
        public const int AttrUv0 = 8;

        public Vector3[] Pos;
        public Vector3[] Nrm;
        public Vector4[] Tan;
        public Color32[] Col;
        /// <summary>
        /// Per UV channel 0 to 3: the values, and their component count. The count is 0 for an
        /// absent channel and 2 to 4 otherwise.
        /// </summary>
        public Vector4[][] Uv = new Vector4[4][];
        public int[] UvDim = new int[4];
        public int[][] Sub;
        public int Attr;
        public int Signature;
        public bool Ok;
    }

    internal static class MeshCache
    {
        /// <summary>
        /// Keyed by the mesh instance ID. The scratch lists below are reused by every Read, and
        /// each result is copied out with ToArray before the list is reused.
        /// </summary>
        private static readonly Dictionary<int, MeshData> s_cache = new Dictionary<int, MeshData>();
        private static readonly List<Vector3> s_v3 = new List<Vector3>();
        private static readonly List<Vector4> s_v4 = new List<Vector4>();
        private static readonly List<Color32> s_c32 = new List<Color32>();
        private static readonly List<int> s_int = new List<int>();

        public static int Count => s_cache.Count;

        public static MeshData Get(Mesh mesh)
        {
            int id = mesh.GetInstanceID();
            if (s_cache.TryGetValue(id, out var d)) return d;
            d = Read(mesh);
            s_cache[id] = d;
            return d;
        }

        public static void Clear() => s_cache.Clear();

        private static MeshData Read(Mesh mesh)
        {
            var d = new MeshData();
            // An unreadable or empty mesh, or any non-triangle submesh, yields a MeshData with Ok
            // false and null arrays.
            if (!mesh.isReadable || mesh.vertexCount == 0 || mesh.subMeshCount == 0) return d;
            for (int s = 0; s < mesh.subMeshCount; s++)
                if (mesh.GetTopology(s) != MeshTopology.Triangles) return d;

            s_v3.Clear(); mesh.GetVertices(s_v3); d.Pos = s_v3.ToArray();
            if (mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Normal))
            {
                s_v3.Clear(); mesh.GetNormals(s_v3);
                // An attribute is kept only when it supplies exactly one value per vertex;
                // otherwise its array stays null and its bit stays clear.
                if (s_v3.Count == d.Pos.Length) { d.Nrm = s_v3.ToArray(); d.Attr |= MeshData.AttrNormals; }
            }
            if (mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Tangent))
            {
                s_v4.Clear(); mesh.GetTangents(s_v4);
                if (s_v4.Count == d.Pos.Length) { d.Tan = s_v4.ToArray(); d.Attr |= MeshData.AttrTangents; }
            }
            if (mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color))
            {
                s_c32.Clear(); mesh.GetColors(s_c32);
                if (s_c32.Count == d.Pos.Length) { d.Col = s_c32.ToArray(); d.Attr |= MeshData.AttrColors; }
            }
            for (int t = 0; t < 4; t++)
            {
                var attr = UnityEngine.Rendering.VertexAttribute.TexCoord0 + t;
                if (!mesh.HasVertexAttribute(attr)) continue;
                s_v4.Clear(); mesh.GetUVs(t, s_v4);
                if (s_v4.Count != d.Pos.Length) continue;
                d.Uv[t] = s_v4.ToArray();
                d.UvDim[t] = Mathf.Clamp(mesh.GetVertexAttributeDimension(attr), 2, 4);
                d.Attr |= MeshData.AttrUv0 << t;
            }
            d.Sub = new int[mesh.subMeshCount][];
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                s_int.Clear();
                mesh.GetTriangles(s_int, s);
                d.Sub[s] = s_int.ToArray();
            }
            // Example: normals plus a 2-component UV0 give Attr 1 | 8 = 9, and Signature 9 | (2 <<
            // 8) = 521.
            d.Signature = d.Attr | (d.UvDim[0] << 8) | (d.UvDim[1] << 10) | (d.UvDim[2] << 12) | (d.UvDim[3] << 14);
            d.Ok = true;
            return d;
        }
    }
}
