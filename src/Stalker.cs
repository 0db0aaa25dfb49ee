/*
 * Checks each shotgun blast fired by the local player against every stalker's box hitbox, using a
 * cone that widens along the barrel, and strikes any stalker it catches in the open. Other hits
 * reach a stalker through its hitbox component, which flags whether the hitter held a shotgun. The
 * maze class maps world points to tiles of a square grid placed around a root transform. It finds
 * breadth-first distances through open walls and builds paths by stepping one distance lower each
 * move until the goal is reached.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BagOfHolding
{
    /// <summary>Pellets that land on the body are handled there. Aiming off to one side is only a near miss, and against
    /// something this close a near miss still means pellets in it: a wide cone, checked along the ray.</summary>
    [HarmonyPatch]
    internal static class StalkerShotPatches
    {
        private const float Reach = 15f, Spread = 2.6f;

        [HarmonyPatch(typeof(ShotgunItem), "ShootGun"), HarmonyPostfix]
        private static void Shot(ShotgunItem __instance, Vector3 shotgunPosition, Vector3 shotgunForward)
        {
            PlayerControllerB shooter = __instance.playerHeldBy;
            // Shots held by anyone else return at once, so each client tests only its own shots.
            if (shooter == null || shooter != WheelController.LocalPlayer) return;

            Vector3 forward = shotgunForward.normalized;
            // Iterates a snapshot of the list, so the enumeration is not broken if the list
            // changes during Struck.
            foreach (var walk in StalkerWalk.All.ToArray())
            {
                if (walk == null) continue;
                BoxCollider box = walk.GetComponentInChildren<StalkerHitbox>()?.GetComponent<BoxCollider>();
                if (box == null) continue;

                float along = Vector3.Dot(box.bounds.center - shotgunPosition, forward);
                // A centre up to half a metre behind the muzzle still counts; beyond Reach the
                // stalker is ignored.
                if (along < -0.5f || along > Reach) continue;

                // The point on the barrel's line level with the box, clamped so it never falls
                // behind the muzzle.
                Vector3 ahead = shotgunPosition + forward * Mathf.Max(0f, along);
                Vector3 near = box.ClosestPoint(ahead);
                // Allowed miss grows with distance: at along 7.5 the fraction is 0.5, so the limit
                // is Lerp(0.6, 2.6, 0.5) = 1.6 metres.
                if (Vector3.Distance(near, ahead) > Mathf.Lerp(0.6f, Spread, Mathf.Clamp01(along / Reach))) continue;
                // Anything solid on these layers between muzzle and hitbox stops the blast;
                // triggers are ignored.
                if (Physics.Linecast(shotgunPosition, near, 2305, QueryTriggerInteraction.Ignore)) continue;
                walk.Struck(shooter, true);
            }
        }
    }

    internal sealed class StalkerHitbox : MonoBehaviour, IHittable
    {
        public StalkerWalk Walk;
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            if (Walk == null) return false;
            bool shotgun = playerWhoHit != null && playerWhoHit.currentlyHeldObjectServer is ShotgunItem;
            Walk.Struck(playerWhoHit, shotgun);
            // Reports the hit as landed whenever a walk is attached.
            return true;
        }
    }

    /// <summary>The circuit as a square grid of tiles with open or shut walls between them: distances by breadth-first
    /// search, paths read off downhill.</summary>
    internal sealed class StalkerMaze
    {
        /// <summary>
        /// east[x,y] is true when tile (x,y) opens to (x+1,y); north[x,y] when it opens to (x,y+1).
        /// </summary>
        private readonly bool[,] east, north;
        private readonly Transform root;
        private readonly float tile;
        private readonly float half;
        public readonly int Size;

        public StalkerMaze(bool[,] east, bool[,] north, Transform root, float tile)
        {
            this.east = east;
            this.north = north;
            this.root = root;
            this.tile = tile;
            // The grid is square, so Size is read from the first dimension only.
            Size = east.GetLength(0);
            half = Size * tile / 2f;
        }

        public bool Contains(Vector3 world)
        {
            Vector3 ds = root.InverseTransformPoint(world);
            // Accepts points up to 6 units outside the square and between -3 and 8 in root-local
            // height.
            return Mathf.Abs(ds.x) < half + 6f && Mathf.Abs(ds.z) < half + 6f && ds.y > -3f && ds.y < 8f;
        }
        /// <summary>
        /// The closet lies past the north edge but inside the 6-unit margin that Contains allows.
        /// </summary>
        public bool InCloset(Vector3 world) { return Contains(world) && root.InverseTransformPoint(world).z > half + 0.1f; }
        public Vector2Int TileOf(Vector3 world)
        {
            Vector3 ds = root.InverseTransformPoint(world);
            // With Size 8 and tile 4, half is 16; local x -16.5 gives floor(-0.125) = -1, which is
            // clamped to tile 0.
            return new Vector2Int(Mathf.Clamp(Mathf.FloorToInt((ds.x + half) / tile), 0, Size - 1), Mathf.Clamp(Mathf.FloorToInt((ds.z + half) / tile), 0, Size - 1));
        }
        public Vector3 Centre(Vector2Int t) { return root.TransformPoint(new Vector3((t.x + 0.5f) * tile - half, 0f, (t.y + 0.5f) * tile - half)); }
        /// <summary>The opening between two squares one step apart, level with the floor whichever way the walk runs.</summary>
        public Vector3 Gap(Vector2Int a, Vector2Int b) { return (Centre(a) + Centre(b)) / 2f; }

        private bool Open(Vector2Int t, Vector2Int way)
        {
            var beyond = t + way;
            // Edges of the grid count as shut walls.
            if (beyond.x < 0 || beyond.y < 0 || beyond.x >= Size || beyond.y >= Size) return false;
            if (way.x == 1) return east[t.x, t.y];
            // West and south moves read the neighbour's east or north flag, so a wall is open the
            // same way from both sides.
            if (way.x == -1) return east[beyond.x, beyond.y];
            if (way.y == 1) return north[t.x, t.y];
            return north[beyond.x, beyond.y];
        }

        public int[,] Distances(Vector2Int from)
        {
            var distances = new int[Size, Size];
            for (int i = 0; i < Size; i++)
                for (int j = 0; j < Size; j++) distances[i, j] = -1;
            var queue = new Queue<Vector2Int>();
            distances[from.x, from.y] = 0; queue.Enqueue(from);
            while (queue.Count > 0)
            {
                Vector2Int here = queue.Dequeue();
                foreach (var way in Ways)
                {
                    Vector2Int beyond = here + way;
                    if (Open(here, way) && distances[beyond.x, beyond.y] < 0)
                    { distances[beyond.x, beyond.y] = distances[here.x, here.y] + 1; queue.Enqueue(beyond); }
                }
            }
            return distances;
        }

        /// <summary>Walked once, off a four-neighbour flow field, and read off downhill.</summary>
        public List<Vector2Int> Path(Vector2Int from, Vector2Int to)
        {
            var way = new List<Vector2Int>();
            int[,] distances = Distances(to);
            // An unreachable start gives an empty path.
            if (distances[from.x, from.y] < 0) return way;
            var here = from; way.Add(here);
            while (here != to)
            {
                foreach (var step in Ways)
                {
                    Vector2Int there = here + step;
                    if (Open(here, step) && distances[there.x, there.y] == distances[here.x, here.y] - 1)
                    { here = there; break; }
                }
                way.Add(here);
            }
            return way;
        }

        /// <summary>
        /// This order settles ties between equally short steps: east first, then west, north,
        /// south.
        /// </summary>
        private static readonly Vector2Int[] Ways = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
    }
}
