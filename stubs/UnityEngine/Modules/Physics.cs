// Stand-in for UnityEngine (Unity physics module): colliders by their shapes, Rigidbody as a holder, and Physics casts that find only the colliders present.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class PhysicMaterial : Object
    {
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        // The shape in the collider's local space, as a box; subclasses with other shapes refine the tests.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        public virtual Bounds bounds => Bounds.Transformed(transform, LocalBox);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IntersectRay(ray, maxDistance, out float distance))
            {
                return false;
            }
            hitInfo.m_Collider = this;
            hitInfo.distance = distance;
            hitInfo.point = ray.GetPoint(distance);
            return true;
        }

        // Slab test against the local box: local points are affine in t, so t stays a world distance.
        internal virtual bool IntersectRay(Ray ray, float maxDistance, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Bounds box = LocalBox;
            Vector3 mn = box.min;
            Vector3 mx = box.max;
            float tMin = 0f;
            float tMax = maxDistance;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (mn[i] - o[i]) / d[i];
                float t2 = (mx[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            distance = tMin;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (radius * 2f));

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f));

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 m = ray.origin - c;
            float b = Vector3.Dot(m, ray.direction);
            float cc = Vector3.Dot(m, m) - r * r;
            distance = 0f;
            if (cc > 0f && b > 0f)
            {
                return false;
            }
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            distance = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            if (distance > maxDistance)
            {
                return false;
            }
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        /// <summary>
        /// A ray is tested against this box, so it hits the capsule's corner regions too; Unity
        /// tests the rounded capsule shape.
        /// </summary>
        internal override Bounds LocalBox
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Rays are tested against the mesh's bounding box only, and an unset mesh gives a
        /// zero-size box; Unity's MeshCollider tests the mesh triangles.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        private TerrainData Data => terrainData ?? GetComponent<Terrain>()?.terrainData;

        internal override Bounds LocalBox
        {
            get
            {
                TerrainData data = Data;
                return data == null ? base.LocalBox : new Bounds(data.size * 0.5f, data.size);
            }
        }

        public override Bounds bounds
        {
            get
            {
                TerrainData data = Data;
                return data == null ? base.bounds : new Bounds(transform.position + data.size * 0.5f, data.size);
            }
        }

        // Marches along the ray above the heightfield, then bisects the step where it goes below.
        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance)
        {
            distance = 0f;
            TerrainData data = Data;
            if (data == null)
            {
                return false;
            }
            Vector3 origin = transform.position;
            Bounds box = bounds;
            if (!box.IntersectRay(ray, out float enter) || enter > maxDistance)
            {
                return false;
            }
            float end = Math.Min(maxDistance, 1e6f);
            float step = Math.Max(0.05f, Math.Min(data.size.x / Math.Max(1, data.heightmapResolution - 1), data.size.z / Math.Max(1, data.heightmapResolution - 1)) * 0.5f);
            float prev = enter;
            float prevAbove = Above(data, origin, ray.GetPoint(prev));
            if (prevAbove <= 0f && box.Contains(ray.GetPoint(prev)) && Inside(data, origin, ray.GetPoint(prev)))
            {
                distance = prev;
                return true;
            }
            for (float t = prev + step; t <= end + step; t += step)
            {
                float tt = Math.Min(t, end);
                Vector3 p = ray.GetPoint(tt);
                if (!Inside(data, origin, p) && tt > enter + step && !box.Contains(p))
                {
                    return false;
                }
                float above = Above(data, origin, p);
                if (above <= 0f && Inside(data, origin, p))
                {
                    float lo = prev;
                    float hi = tt;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Above(data, origin, ray.GetPoint(mid)) > 0f)
                        {
                            lo = mid;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }
                    distance = hi;
                    return true;
                }
                prev = tt;
                if (tt >= end)
                {
                    break;
                }
            }
            return false;
        }

        private static bool Inside(TerrainData data, Vector3 origin, Vector3 p)
        {
            return p.x >= origin.x && p.z >= origin.z && p.x <= origin.x + data.size.x && p.z <= origin.z + data.size.z;
        }

        private static float Above(TerrainData data, Vector3 origin, Vector3 p)
        {
            float h = data.GetInterpolatedHeight((p.x - origin.x) / data.size.x, (p.z - origin.z) / data.size.z);
            return p.y - (origin.y + h);
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The transform moves at once; Unity's MovePosition and MoveRotation take effect during
        /// the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (ray.direction == Vector3.zero)
            {
                return hits;
            }
            // The global setting, as Unity's default, hits triggers.
            bool triggers = query != QueryTriggerInteraction.Ignore;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || collider.isTrigger && !triggers || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (collider.Raycast(ray, out RaycastHit hit, maxDistance))
                {
                    hits.Add(hit);
                }
            }
            // Hits are sorted nearest first, so RaycastAll and RaycastNonAlloc return them in
            // distance order; Unity gives no order for these.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }
            return count;
        }
    }
}
