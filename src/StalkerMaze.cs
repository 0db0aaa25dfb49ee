/*
 * Models a square maze of Size by Size tiles centred on a root transform. Walls are given as two
 * boolean arrays: east[x,y] opens tile (x,y) to (x+1,y), and north[x,y] opens it to (x,y+1). World
 * points are mapped into the root's local space to find tiles, tile centres and the gaps between
 * tiles. A breadth-first search gives step counts, which Path walks downhill to trace a shortest
 * route.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>
    /// A square grid maze laid out around a root transform: which tile a point is
    /// on, where tiles are, and the shortest way between two tiles.
    /// </summary>
    internal sealed class StalkerMaze
    {
        /// <summary>
        /// The order matters: Path takes the first direction that fits, so ties go +x, then -x, +y,
        /// -y.
        /// </summary>
        static readonly Vector2Int[] Ways = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };

        readonly bool[,] east;
        readonly bool[,] north;
        readonly Transform root;
        readonly float tile;
        readonly float half;
        public readonly int Size;

        public StalkerMaze(bool[,] east, bool[,] north, Transform root, float tile)
        {
            this.east = east;
            this.north = north;
            this.root = root;
            this.tile = tile;
            // Size comes from the first dimension of east, so the grid is treated as square.
            Size = east.GetLength(0);
            // For example, Size 8 with tile 3 gives half 12, so the maze spans local x and z from
            // -12 to 12.
            half = Size * tile / 2f;
        }

        public bool Contains(Vector3 world)
        {
            var local = root.InverseTransformPoint(world);
            // Points up to 6 units past the maze's edges count as inside, as long as their local
            // height is between -3 and 8.
            return Mathf.Abs(local.x) < half + 6f && Mathf.Abs(local.z) < half + 6f && local.y > -3f && local.y < 8f;
        }

        /// <summary>
        /// The closet is the part of that margin lying past the maze's far z edge.
        /// </summary>
        public bool InCloset(Vector3 world) => Contains(world) && root.InverseTransformPoint(world).z > half + 0.1f;

        public Vector2Int TileOf(Vector3 world)
        {
            var local = root.InverseTransformPoint(world);
            // Out-of-range points clamp to the border: with half 12 and tile 3, local x 4 gives
            // floor(16/3) = 5, and local x -13 gives -1, clamped to 0.
            return new Vector2Int(
                Mathf.Clamp(Mathf.FloorToInt((local.x + half) / tile), 0, Size - 1),
                Mathf.Clamp(Mathf.FloorToInt((local.z + half) / tile), 0, Size - 1));
        }

        /// <summary>
        /// With half 12 and tile 3, tile x 5 centres at 5.5 * 3 - 12 = 4.5 along local x, at the
        /// root's height.
        /// </summary>
        public Vector3 Centre(Vector2Int t) =>
            root.TransformPoint(new Vector3((t.x + 0.5f) * tile - half, 0f, (t.y + 0.5f) * tile - half));

        public Vector3 Gap(Vector2Int a, Vector2Int b) => (Centre(a) + Centre(b)) / 2f;

        /// <summary>
        /// Each wall is stored once, on the west or south tile of the pair, so a step in -x or -y
        /// reads the neighbour's flag. Steps off the grid are closed.
        /// </summary>
        bool Open(Vector2Int t, Vector2Int way)
        {
            var next = t + way;
            if (next.x < 0 || next.y < 0 || next.x >= Size || next.y >= Size) return false;
            if (way.x == 1) return east[t.x, t.y];
            if (way.x == -1) return east[next.x, next.y];
            if (way.y == 1) return north[t.x, t.y];
            return north[next.x, next.y];
        }

        /// <summary>
        /// A breadth-first search from one tile gives every tile's fewest steps to it. Tiles it
        /// can't reach keep -1.
        /// </summary>
        public int[,] Distances(Vector2Int from)
        {
            var steps = new int[Size, Size];
            for (int x = 0; x < Size; x++)
                for (int y = 0; y < Size; y++)
                    steps[x, y] = -1;
            var queue = new Queue<Vector2Int>();
            steps[from.x, from.y] = 0;
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var here = queue.Dequeue();
                foreach (var way in Ways)
                {
                    var next = here + way;
                    if (Open(here, way) && steps[next.x, next.y] < 0)
                    {
                        steps[next.x, next.y] = steps[here.x, here.y] + 1;
                        queue.Enqueue(next);
                    }
                }
            }
            return steps;
        }

        public List<Vector2Int> Path(Vector2Int from, Vector2Int to)
        {
            var path = new List<Vector2Int>();
            // Distances are measured from the goal, so stepping from the start to any open
            // neighbour one step lower ends at the goal.
            var steps = Distances(to);
            // An unreachable start gives an empty list; a start equal to the goal gives a list
            // holding just that tile.
            if (steps[from.x, from.y] < 0) return path;
            var here = from;
            path.Add(here);
            while (here != to)
            {
                foreach (var way in Ways)
                {
                    var next = here + way;
                    // Each reachable tile other than the goal has an open neighbour one step
                    // lower, because the counts came from the same Open checks.
                    if (Open(here, way) && steps[next.x, next.y] == steps[here.x, here.y] - 1)
                    {
                        here = next;
                        break;
                    }
                }
                path.Add(here);
            }
            return path;
        }
    }
}
