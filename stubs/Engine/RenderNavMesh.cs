// Stand-in for the Unity engine: UnityEngine.AI. No navigation mesh is built: every point is on
// it, a path is the straight line between its ends and nothing blocks a NavMesh ray. Built data
// (NavMeshBuilder, NavMeshData, NavMeshDataInstance) is only kept.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathInvalid = 2
    }

    public enum NavMeshCollectGeometry
    {
        PhysicsColliders = 1
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }

    // A collider taken into a build, with its transform then.
    public struct NavMeshBuildSource
    {
        internal Collider collider;
        internal Matrix4x4 transform;
    }

    public struct NavMeshBuildMarkup
    {
    }

    public sealed class NavMeshData : Object
    {
        internal int agentTypeID;
        internal Bounds sourceBounds;
        internal NavMeshBuildSettings settings;
        internal List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();

        public NavMeshData(int agentTypeID)
        {
            this.agentTypeID = agentTypeID;
        }

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;

        public bool valid => data != null && NavMesh.Added.Contains(data);

        public void Remove()
        {
            NavMesh.Added.Remove(data);
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly List<NavMeshData> Added = new List<NavMeshData>();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        // True when the way is blocked, which it never is here.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition };
            return false;
        }

        /// <summary>
        /// Every agent type gets these same fixed settings here, where Unity returns the ones set
        /// up for that type in the project.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.4f
        };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            Added.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }
    }

    public static class NavMeshBuilder
    {
        // The enabled colliders on the layers of includedLayerMask whose bounds meet includedWorldBounds.
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            // The geometry kind, default area and markups are ignored; only colliders are
            // gathered, each with no area of its own.
            results.Clear();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c.enabled && !c.isTrigger && (includedLayerMask & (1 << c.gameObject.layer)) != 0
                    && c.bounds.Intersects(includedWorldBounds))
                    results.Add(new NavMeshBuildSource { collider = c, transform = c.transform.localToWorldMatrix });
            }
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            NavMeshData data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            UpdateNavMeshData(data, buildSettings, sources, localBounds);
            return data;
        }

        private static void UpdateNavMeshData(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.settings = buildSettings;
            data.sources = new List<NavMeshBuildSource>(sources);
            data.sourceBounds = localBounds;
        }

        /// <summary>
        /// The update runs at once and the returned operation is already done, where Unity builds
        /// in the background.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            UpdateNavMeshData(data, buildSettings, sources, localBounds);
            return new AsyncOperation { isDone = true };
        }
    }

    /// <summary>
    /// Has none of Unity's agent members, so nothing moves an agent here.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
    }
}
