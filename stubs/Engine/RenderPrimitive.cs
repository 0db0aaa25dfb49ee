// Stand-in for the Unity engine: PrimitiveType and GameObject.CreatePrimitive. A primitive gets a
// MeshFilter with the shared mesh of its kind (Unity's sizes), a MeshRenderer with the default
// material and the matching collider.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Plane (4) is not offered here.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Quad = 5
    }

    public sealed partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (PrimitiveMeshes.TryGetValue(type, out Mesh cached) && cached != null) return cached;
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 face in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                        Face(v, n, uv, tris, face * 0.5f, face);
                    break;
                case PrimitiveType.Quad:
                    Face(v, n, uv, tris, Vector3.zero, Vector3.back);
                    break;
                // The sphere, capsule and cylinder are turned from profiles over 24 segments, so
                // their vertex and triangle counts differ from Unity's built-in meshes, though
                // their sizes match.
                case PrimitiveType.Sphere:
                    List<Vector4> ball = new List<Vector4>();
                    for (int i = 0; i <= 12; i++)
                    {
                        float a = Mathf.PI * (i / 12f - 0.5f);
                        ball.Add(new Vector4(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f, Mathf.Cos(a), Mathf.Sin(a)));
                    }
                    Lathe(v, n, uv, tris, ball);
                    break;
                case PrimitiveType.Capsule:
                    List<Vector4> pill = new List<Vector4>();
                    for (int i = 0; i <= 12; i++)
                    {
                        float a = Mathf.PI * (i / 12f - 0.5f);
                        if (i == 6) pill.Add(new Vector4(0.5f, -0.5f, 1f, 0f));
                        pill.Add(new Vector4(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f + (i < 6 ? -0.5f : 0.5f), Mathf.Cos(a), Mathf.Sin(a)));
                    }
                    Lathe(v, n, uv, tris, pill);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, n, uv, tris, new List<Vector4>
                    {
                        new Vector4(0f, -1f, 0f, -1f), new Vector4(0.5f, -1f, 0f, -1f), new Vector4(0.5f, -1f, 1f, 0f),
                        new Vector4(0.5f, 1f, 1f, 0f), new Vector4(0.5f, 1f, 0f, 1f), new Vector4(0f, 1f, 0f, 1f)
                    });
                    break;
            }
            Mesh mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            PrimitiveMeshes[type] = mesh;
            return mesh;
        }

        // A unit square facing along normal, centred at centre.
        private static void Face(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris, Vector3 centre,
            Vector3 normal)
        {
            Vector3 up = Mathf.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up;
            Vector3 side = Vector3.Cross(normal, up);
            int start = v.Count;
            for (int i = 0; i < 4; i++)
            {
                float x = (i & 1) == 0 ? -0.5f : 0.5f, y = (i & 2) == 0 ? -0.5f : 0.5f;
                v.Add(centre + side * x + up * y);
                n.Add(normal);
                uv.Add(new Vector2(x + 0.5f, y + 0.5f));
            }
            tris.AddRange(new[] { start, start + 2, start + 1, start + 1, start + 2, start + 3 });
        }

        // Turns a profile (x = radius, y = height, z and w = the normal's radial and upward parts)
        // around the Y axis.
        private static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris, List<Vector4> profile)
        {
            const int Segments = 24;
            int start = v.Count;
            for (int i = 0; i < profile.Count; i++)
            {
                for (int s = 0; s <= Segments; s++)
                {
                    float a = 2f * Mathf.PI * s / Segments;
                    float c = Mathf.Cos(a), sn = Mathf.Sin(a);
                    Vector4 p = profile[i];
                    v.Add(new Vector3(p.x * c, p.y, p.x * sn));
                    n.Add(new Vector3(p.z * c, p.w, p.z * sn).normalized);
                    uv.Add(new Vector2((float)s / Segments, (float)i / (profile.Count - 1)));
                }
            }
            for (int i = 0; i + 1 < profile.Count; i++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    int a = start + i * (Segments + 1) + s, b = a + Segments + 1;
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
        }
    }
}
