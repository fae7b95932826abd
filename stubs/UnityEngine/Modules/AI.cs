// Stand-in for UnityEngine.AI (Unity navigation module): the whole ground is walkable; agents move straight to their destination at their speed each frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public int mask { get; set; }
    }

    public static class NavMesh
    {
        private static readonly List<string> Areas = new List<string> { "Walkable", "Not Walkable", "Jump" };

        public static int pathfindingIterationsPerFrame { get; set; } = 100;

        // Areas beyond the three built-in ones are numbered in the order their names are first asked for.
        public static int GetAreaFromName(string areaName)
        {
            lock (Areas)
            {
                int index = Areas.IndexOf(areaName);
                // Unity returns -1 for a name missing from the project's area list. This stub
                // instead adds the name and returns its new index. It gives -1 only for a null or
                // empty name, or once 32 areas exist.
                if (index < 0 && !string.IsNullOrEmpty(areaName) && Areas.Count < 32)
                {
                    Areas.Add(areaName);
                    index = Areas.Count - 1;
                }
                return index;
            }
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // The navmesh's area at a point is the one a modifier volume over it was baked with, else Walkable.
            int area = 0;
            foreach (Unity.AI.Navigation.NavMeshModifierVolume volume in Object.FindObjectsOfType<Unity.AI.Navigation.NavMeshModifierVolume>())
            {
                Vector3 local = volume.transform.InverseTransformPoint(sourcePosition) - volume.center;
                if (Mathf.Abs(local.x) <= volume.size.x / 2f && Mathf.Abs(local.y) <= volume.size.y / 2f && Mathf.Abs(local.z) <= volume.size.z / 2f)
                {
                    area = volume.area;
                }
            }
            // Unity returns false when no navmesh of areaMask lies within maxDistance, and
            // otherwise puts the nearest navmesh point in hit. This stub ignores both arguments,
            // always succeeds and returns the source point itself.
            hit = new NavMeshHit { position = sourcePosition, mask = 1 << area };
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        private readonly Dictionary<int, float> areaCosts = new Dictionary<int, float>();
        private Vector3 m_Destination;
        private bool m_HasPath;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float radius { get; set; } = 0.5f;
        public int areaMask { get; set; } = -1;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }

        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isOnOffMeshLink => false;
        public bool pathPending => false;
        public bool hasPath => m_HasPath;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                return false;
            }
            m_Destination = target;
            m_HasPath = true;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            m_HasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        public void SetAreaCost(int areaIndex, float areaCost) => areaCosts[areaIndex] = areaCost;

        private void Update()
        {
            if (!m_HasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 position = transform.position;
            Vector3 offset = m_Destination - position;
            float distance = offset.magnitude;
            // Unlike Unity, the agent moves at full speed from its first frame and faces its
            // heading at once. Acceleration, radius, areaMask and the costs from SetAreaCost are
            // never applied.
            float step = speed * Time.deltaTime;
            if (distance <= 1e-4f || step >= distance)
            {
                transform.position = m_Destination;
                velocity = Vector3.zero;
                m_HasPath = false;
                return;
            }
            Vector3 direction = offset / distance;
            velocity = direction * speed;
            transform.position = position + direction * step;
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.LookRotation(flat);
            }
        }
    }

    public enum NavMeshObstacleShape
    {
        Capsule = 0,
        Box = 1
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 1f;
        public bool carving { get; set; }
    }
}

namespace Unity.AI.Navigation
{
    // Stand-in for the AI Navigation package's modifier volume: a box (center and size in its own space) whose navmesh is baked with its area.
    public class NavMeshModifierVolume : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Vector3 center { get; set; }
        public UnityEngine.Vector3 size { get; set; } = new UnityEngine.Vector3(4f, 3f, 4f);
        public int area { get; set; }
    }
}
