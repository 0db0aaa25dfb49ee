// Stand-in for the Unity engine: the physics scene's broad phase. Each collider is filed in the
// 4 m cells its world box covers, so that a query looks only at the colliders near it (a room with
// thousands of colliders costs a ray no more than a bare one). A collider is filed again after it,
// its transform or a transform above it changes; a very large one, a mesh collider, and a query
// reaching too many cells fall back to looking at everything.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysicsGrid
    {
        private const float CellSize = 4f;
        private const long MostCellsFiled = 512;
        private const long MostCellsSearched = 4096;

        private static readonly Dictionary<(int, int, int), List<Collider>> cells = new Dictionary<(int, int, int), List<Collider>>();
        private static readonly HashSet<Collider> everywhere = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<Collider> stale = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
        private static int query;

        // A collider to file again before the next query: new, resized or moved.
        internal static void Stale(Collider c) => stale.Add(c);

        // A transform changed: every collider on it and below it moved.
        internal static void Moved(Transform t)
        {
            if (t.m_GameObject is null) return;
            foreach (Component c in t.m_GameObject.components)
                if (c is Collider collider) stale.Add(collider);
            foreach (Transform child in t.children) Moved(child);
        }

        // A destroyed collider leaves the grid.
        internal static void Drop(Collider c)
        {
            stale.Remove(c);
            Unfile(c);
        }

        private static void Unfile(Collider c)
        {
            everywhere.Remove(c);
            if (c.filedIn == null) return;
            foreach (List<Collider> list in c.filedIn)
                for (int i = list.Count - 1; i >= 0; i--)
                    if (ReferenceEquals(list[i], c)) list.RemoveAt(i);
            c.filedIn = null;
        }

        // The colliders that may reach into the box min-max (each once), or null: look at every one.
        internal static List<Collider> Near(Vector3 min, Vector3 max)
        {
            foreach (Collider c in stale) File(c);
            stale.Clear();
            if (!Span(min, max, MostCellsSearched, out Vector3Int lo, out Vector3Int hi)) return null;
            int mark = ++query;
            var found = new List<Collider>(everywhere);
            for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                    for (int z = lo.z; z <= hi.z; z++)
                    {
                        if (!cells.TryGetValue((x, y, z), out List<Collider> list)) continue;
                        foreach (Collider c in list)
                        {
                            if (c.seenBy == mark) continue;
                            c.seenBy = mark;
                            found.Add(c);
                        }
                    }
            // In the order of Collider.All (creation), as a full search would meet them.
            found.Sort((p, q) => p.GetInstanceID().CompareTo(q.GetInstanceID()));
            return found;
        }

        private static void File(Collider c)
        {
            Unfile(c);
            if (c == null || c.m_GameObject is null) return;
            if (c is MeshCollider || !c.HasShape)
            {
                everywhere.Add(c);
                return;
            }
            Bounds box = c.Shape().Bounds;
            if (!Span(box.min, box.max, MostCellsFiled, out Vector3Int lo, out Vector3Int hi))
            {
                everywhere.Add(c);
                return;
            }
            c.filedIn = new List<List<Collider>>();
            for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                    for (int z = lo.z; z <= hi.z; z++)
                    {
                        if (!cells.TryGetValue((x, y, z), out List<Collider> list))
                            cells[(x, y, z)] = list = new List<Collider>();
                        list.Add(c);
                        c.filedIn.Add(list);
                    }
        }

        // The cells a box covers; false when it is not finite or covers more than most.
        private static bool Span(Vector3 min, Vector3 max, long most, out Vector3Int lo, out Vector3Int hi)
        {
            lo = hi = default;
            for (int i = 0; i < 3; i++)
                if (!float.IsFinite(min[i]) || !float.IsFinite(max[i]) || System.Math.Abs(min[i]) > 1e6f || System.Math.Abs(max[i]) > 1e6f)
                    return false;
            lo = new Vector3Int(Mathf.FloorToInt(min.x / CellSize), Mathf.FloorToInt(min.y / CellSize), Mathf.FloorToInt(min.z / CellSize));
            hi = new Vector3Int(Mathf.FloorToInt(max.x / CellSize), Mathf.FloorToInt(max.y / CellSize), Mathf.FloorToInt(max.z / CellSize));
            return (long)(hi.x - lo.x + 1) * (hi.y - lo.y + 1) * (hi.z - lo.z + 1) <= most;
        }
    }
}
