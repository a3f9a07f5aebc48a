// Plain stand-in for the Unity engine (not the real thing): navigation queries over collider tops, and runtime bakes that only register.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathInvalid = 2 }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public enum NavMeshCollectGeometry { PhysicsColliders = 1 }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Component component { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshBuildMarkup { }

    public sealed class NavMeshData : Object { }

    /// <summary>The handle of added navigation data.</summary>
    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public bool valid => data != null && NavMesh.Added.Contains(data);
    }

    /// <summary>
    /// The top face of every enabled, solid collider that no rigidbody carries counts as walkable;
    /// added data is only kept in a list.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> Added = new List<NavMeshData>();

        /// <summary>The nearest point on a walkable top within maxDistance of the point.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != null) continue;
                Bounds b = c.bounds;
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d > best) continue;
                best = d;
                hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, hit = true };
            }
            return hit.hit;
        }

        /// <summary>A straight path of two corners when both ends lie on walkable tops.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            NavMeshHit b = default;
            bool ok = SamplePosition(sourcePosition, out NavMeshHit a, 1f, areaMask) && SamplePosition(targetPosition, out b, 1f, areaMask);
            path.corners = ok ? new[] { a.position, b.position } : new Vector3[0];
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return ok;
        }

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings { agentTypeID = agentTypeID };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            Added.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => Added.Remove(handle.data);
    }

    public static class NavMeshBuilder
    {
        /// <summary>Lists the solid colliders under the root on the given layers.</summary>
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (Collider c in root.GetComponentsInChildren<Collider>())
                if (!c.isTrigger && (includedLayerMask & (1 << c.gameObject.layer)) != 0)
                    results.Add(new NavMeshBuildSource { component = c, area = defaultArea });
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds,
            Vector3 position, Quaternion rotation) => new NavMeshData();
    }
}
