// Stand-in for the Unity engine: Mesh (arrays, sub-meshes, bounds), MeshFilter and CombineInstance.
// Nothing is drawn; a mesh only keeps its data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt32 = 1
    }
}

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        // The arrays are replaced, never changed in place, so a copy made by Instantiate keeps its own.
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private int[][] m_SubMeshes = { new int[0] };

        /// <summary>
        /// Stored only: neither index format limits how many vertices a mesh may have here.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = (Vector2[])(value ?? new Vector2[0]).Clone();
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                // Indices are not checked against the vertex count here, unlike Unity, which
                // rejects out-of-range ones.
                m_SubMeshes = new[] { (int[])(value ?? new int[0]).Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set
            {
                int[][] subs = new int[Math.Max(value, 0)][];
                for (int i = 0; i < subs.Length; i++) subs[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : new int[0];
                m_SubMeshes = subs;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        // Only the first UV channel is kept.
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            // A sub-mesh index past the end grows subMeshCount here, where Unity rejects it with
            // an error.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            int[][] subs = (int[][])m_SubMeshes.Clone();
            subs[submesh] = triangles.ToArray();
            m_SubMeshes = subs;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[m_Vertices.Length];
            foreach (int[] sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 a = m_Vertices[sub[i]], b = m_Vertices[sub[i + 1]], c = m_Vertices[sub[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[sub[i]] += n;
                    sum[sub[i + 1]] += n;
                    sum[sub[i + 2]] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            m_Normals = sum;
        }

        // Tangents are not kept (nothing reads them).
        public void RecalculateTangents()
        {
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int[]> subs = new List<int[]>();
            List<int> merged = new List<int>();
            foreach (CombineInstance part in combine)
            {
                if (part.mesh == null) continue;
                int start = verts.Count;
                Matrix4x4 m = useMatrices ? part.transform : Matrix4x4.identity;
                foreach (Vector3 v in part.mesh.m_Vertices) verts.Add(m.MultiplyPoint3x4(v));
                foreach (Vector3 n in part.mesh.m_Normals) norms.Add(m.MultiplyVector(n).normalized);
                uvs.AddRange(part.mesh.m_UV);
                // Only the first sub-mesh of each source mesh is taken; Unity takes the sub-mesh
                // each CombineInstance names.
                int[] tris = (int[])part.mesh.m_SubMeshes[0].Clone();
                for (int i = 0; i < tris.Length; i++) tris[i] += start;
                if (mergeSubMeshes) merged.AddRange(tris);
                else subs.Add(tris);
            }
            m_Vertices = verts.ToArray();
            m_Normals = norms.Count == verts.Count ? norms.ToArray() : new Vector3[0];
            m_UV = uvs.Count == verts.Count ? uvs.ToArray() : new Vector2[0];
            m_SubMeshes = mergeSubMeshes ? new[] { merged.ToArray() } : subs.ToArray();
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
