// Stand-in for the Unity engine: Physics queries (no simulation), RaycastHit and LayerMask. The
// queries test the enabled colliders of active objects by layer mask and trigger rule. Every
// shape is convex, so the distance from a moving point to it is convex along the way: the first
// touch is found by a golden-section search for the nearest approach and a bisection before it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only collider, point, normal and distance are carried here; Unity's RaycastHit also has
    /// members such as transform, rigidbody and triangleIndex, which this stub lacks.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// The layer names are a fixed table here, whereas Unity reads them from the project's tag
        /// and layer settings.
        /// </summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar",
            "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll",
            "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain",
            "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "CompanyCruiser",
            "Vehicle"
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);
        private const int AllLayers = -1;

        // Distances this small count as touching (float rounding leaves inside points a hair away);
        // far from the origin the allowance grows with the coordinates, whose rounding grows too.
        private const float Touch = 1e-5f;
        private const float TouchPerUnit = 5e-7f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Does nothing in this stub; in Unity it pushes pending Transform changes to the physics
        /// engine before queries run.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        private static int swept = -1;

        // The colliders a query reaching into the box min-max may touch.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction rule, Vector3 min, Vector3 max)
        {
            // Destroyed colliders are swept out once a frame (Usable passes over them meanwhile).
            if (swept != Time.frameCount)
            {
                swept = Time.frameCount;
                Collider.All.RemoveAll(c =>
                {
                    if (c != null) return false;
                    PhysicsGrid.Drop(c);
                    return true;
                });
            }
            // UseGlobal always counts triggers here and only Ignore leaves them out, unlike Unity,
            // where UseGlobal follows Physics.queriesHitTriggers.
            bool triggers = rule != QueryTriggerInteraction.Ignore;
            List<Collider> found = new List<Collider>();
            Vector3 margin = Vector3.one * 0.01f;
            foreach (Collider c in PhysicsGrid.Near(min - margin, max + margin) ?? Collider.All)
                if (c.Usable && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    found.Add(c);
            return found;
        }

        private static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction rule)
        {
            List<Collider> found = new List<Collider>();
            Vector3 ab = b - a;
            foreach (Collider c in Candidates(layerMask, rule, Vector3.Min(a, b) - Vector3.one * radius, Vector3.Max(a, b) + Vector3.one * radius))
            {
                PhysicsShape shape = c.Shape();
                // A shape whose whole reach is farther than the radius is passed over unsearched.
                Vector3 centre = (shape.a + shape.b) * 0.5f;
                float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(centre - a, ab) / ab.sqrMagnitude);
                if ((a + ab * t - centre).magnitude > shape.Reach + radius) continue;
                if (shape.Distance(Nearest(shape, a, b)) <= radius) found.Add(c);
            }
            return found;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (RaycastHit h in hits)
                if (h.distance < hitInfo.distance) hitInfo = h;
            return true;
        }

        // Sweeps the capsule a-b of the given radius (a ray when radius is 0 and a = b) along
        // direction. A collider already touched at the start is not reported, as in Unity.
        // SphereCastAll also returns what the sphere overlaps at the start: distance 0, point zero,
        // normal against the sweep.
        private static List<RaycastHit> Cast(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction rule, bool overlaps = false)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            Vector3 reach = dir * maxDistance;
            Vector3 min = Vector3.Min(Vector3.Min(a, b), Vector3.Min(a, b) + reach) - Vector3.one * radius;
            Vector3 max = Vector3.Max(Vector3.Max(a, b), Vector3.Max(a, b) + reach) + Vector3.one * radius;
            foreach (Collider c in Candidates(layerMask, rule, min, max))
            {
                PhysicsShape shape = c.Shape();
                if (!Window(shape, a, b, radius, dir, maxDistance, out float from, out float to)) continue;
                Func<float, float> gap = t => shape.Distance(Nearest(shape, a + dir * t, b + dir * t)) - radius;
                float touch = Touch + TouchPerUnit * Mathf.Max(Largest(a), Largest(shape.a));
                if (gap(0f) <= touch)
                {
                    if (overlaps) hits.Add(new RaycastHit { collider = c, point = Vector3.zero, normal = -dir, distance = 0f });
                    continue;
                }
                float lo = from, hi = to;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = lo + (hi - lo) * 0.382f, m2 = lo + (hi - lo) * 0.618f;
                    if (gap(m1) <= gap(m2)) hi = m2;
                    else lo = m1;
                }
                float nearest = (lo + hi) * 0.5f;
                if (gap(nearest) > touch) continue;
                lo = 0f;
                hi = nearest;
                for (int i = 0; i < 60; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (gap(mid) <= touch) hi = mid;
                    else lo = mid;
                }
                Vector3 centre = Nearest(shape, a + dir * hi, b + dir * hi);
                Vector3 point = shape.Closest(centre);
                Vector3 normal = radius > 0f && (centre - point).sqrMagnitude > 1e-8f
                    ? (centre - point).normalized
                    : shape.Normal(centre);
                hits.Add(new RaycastHit { collider = c, point = point, normal = normal, distance = hi });
            }
            return hits;
        }

        private static float Largest(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));

        // The point of the segment a-b nearest to the shape.
        private static Vector3 Nearest(PhysicsShape shape, Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return a;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) * 0.382f, m2 = lo + (hi - lo) * 0.618f;
                if (shape.Distance(Vector3.Lerp(a, b, m1)) <= shape.Distance(Vector3.Lerp(a, b, m2))) hi = m2;
                else lo = m1;
            }
            return Vector3.Lerp(a, b, (lo + hi) * 0.5f);
        }

        // The part [from, to] of the sweep within reach of the shape's bounding sphere, if any.
        private static bool Window(PhysicsShape shape, Vector3 a, Vector3 b, float radius, Vector3 dir, float maxDistance,
            out float from, out float to)
        {
            Vector3 centre = (shape.a + shape.b) * 0.5f, o = (a + b) * 0.5f;
            float reach = shape.Reach + (b - a).magnitude * 0.5f + radius + 1e-3f;
            float along = Vector3.Dot(centre - o, dir);
            float aside = (centre - o).sqrMagnitude - along * along;
            from = to = 0f;
            if (aside > reach * reach) return false;
            float half = Mathf.Sqrt(reach * reach - aside);
            from = Mathf.Max(0f, along - half);
            to = Mathf.Min(maxDistance, along + half);
            return from <= to;
        }
    }
}
