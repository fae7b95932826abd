/*
 * Gives scene paths whose positions are addressed by the distance travelled from the start. Each
 * BezierSpline4Point part is a cubic curve whose arc length comes from a cached table of 100 chord
 * lengths. GetPoint walks the parts, subtracting their lengths, and turns the remaining distance
 * into a curve parameter through that table. FindClosestPoint combines a coarse scan of the same
 * samples with a ternary search along the distance. Vector5 carries a point plus width and speed
 * channels, with conversions from the Vector3 and Vector4 forms.
 */
using System;
using UnityEngine;

namespace Base
{
    /// <summary>A point with two extra channels: w (width) and u (speed factor).</summary>
    [Serializable]
    public struct Vector5
    {
        public float x;

        public float y;

        public float z;

        public float w;

        public float u;

        public Vector5(float x, float y, float z, float w, float u)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
            this.u = u;
        }

        /// <summary>
        /// Adds and scales all five channels, so a blend such as (1 - t) * a + t * b interpolates
        /// width and speed too; only float * Vector5 is defined, not Vector5 * float.
        /// </summary>
        public static Vector5 operator +(Vector5 a, Vector5 b) => new Vector5(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w, a.u + b.u);

        public static Vector5 operator *(float f, Vector5 a) => new Vector5(a.x * f, a.y * f, a.z * f, a.w * f, a.u * f);

        /// <summary>
        /// Drops w and u.
        /// </summary>
        public static explicit operator Vector3(Vector5 v) => new Vector3(v.x, v.y, v.z);

        public static explicit operator Vector5(Vector3 v) => new Vector5(v.x, v.y, v.z, 0f, 0f);

        // A Vector4 path point keeps its speed factor in w; it becomes u here.
        public static explicit operator Vector5(Vector4 v) => new Vector5(v.x, v.y, v.z, 0f, v.w);
    }

    /// <summary>A path in the scene, measured in distance along it from its start.</summary>
    public abstract class BezierSpline : MonoBehaviour
    {
        [SerializeField]
        private bool stopOnObstacles = true;

        [NonSerialized]
        protected float _totalLength;

        public bool StopOnObstacles => stopOnObstacles;

        /// <summary>
        /// The GameObject's name.
        /// </summary>
        public string SerializationName => name;

        public abstract float GetTotalLength();

        public abstract Vector3 GetPoint(float distance);

        public abstract Vector3 GetStart();

        public abstract Vector3 GetEnding();

        public abstract Vector3 FindClosestPoint(Vector3 reference, out float distance);
    }

    /// <summary>A chain of cubic bezier parts (points local to the transform; a point's w is the speed factor there).</summary>
    public class BezierSpline4Point : BezierSpline
    {
        private const int Samples = 100;

        [Serializable]
        public struct BezierPart
        {
            public Vector4 start;

            public Vector3 startTangent;

            public Vector3 endTangent;

            public Vector4 end;

            public Vector3 Evaluate(float t)
            {
                t = Mathf.Clamp01(t);
                float s = 1f - t;
                // Cubic Bernstein form: the tangents act as the two inner control points in the
                // same local space, not as offsets, and start and end lose their w.
                return s * s * s * (Vector3)start + 3f * s * s * t * startTangent + 3f * s * t * t * endTangent + t * t * t * (Vector3)end;
            }
        }

        [SerializeField]
        private BezierPart[] parts = new BezierPart[0];

        [NonSerialized]
        private float[][] _lookups;

        private float[] Lookup(int index)
        {
            // The cache is rebuilt only when the number of parts changes; moving a part's points
            // while the count stays the same keeps its old table.
            if (_lookups == null || _lookups.Length != parts.Length)
            {
                _lookups = new float[parts.Length][];
            }
            if (_lookups[index] == null)
            {
                var lookup = new float[Samples + 1];
                var previous = parts[index].Evaluate(0f);
                for (int i = 1; i <= Samples; i++)
                {
                    var point = parts[index].Evaluate((float)i / Samples);
                    // Entry i is the summed chord length from t = 0 to t = i/100, so entry 0 stays
                    // 0 and entry 100 is the part's length.
                    lookup[i] = lookup[i - 1] + Vector3.Distance(previous, point);
                    previous = point;
                }
                _lookups[index] = lookup;
            }
            return _lookups[index];
        }

        public float GetPartLength(int index) => Lookup(index)[Samples];

        private float ParameterAt(int index, float distance)
        {
            var lookup = Lookup(index);
            for (int i = 1; i <= Samples; i++)
            {
                // Finds the first sample at or past distance and interpolates linearly inside that
                // chord. Example: lookup[10] = 5, lookup[11] = 5.6 and distance 5.3 give f = 0.5
                // and t = 10.5 / 100 = 0.105.
                if (lookup[i] >= distance)
                {
                    float span = lookup[i] - lookup[i - 1];
                    float f = span > 0f ? (distance - lookup[i - 1]) / span : 0f;
                    return (i - 1 + f) / Samples;
                }
            }
            // Distances past the part's length map to its end.
            return 1f;
        }

        public override float GetTotalLength()
        {
            float total = 0f;
            for (int i = 0; i < parts.Length; i++)
            {
                total += GetPartLength(i);
            }
            _totalLength = total;
            return total;
        }

        public override Vector3 GetPoint(float distance)
        {
            if (parts.Length == 0)
            {
                return transform.position;
            }
            // Negative distances count as the start. Lengths come from local points, so distance
            // is in local units while the returned point is in world space.
            distance = Mathf.Max(0f, distance);
            for (int i = 0; i < parts.Length; i++)
            {
                float length = GetPartLength(i);
                // A distance exactly on a boundary resolves to the end of the earlier part.
                if (distance <= length)
                {
                    return transform.TransformPoint(parts[i].Evaluate(ParameterAt(i, distance)));
                }
                distance -= length;
            }
            // Past the total length, the path's last end is returned.
            return GetEnding();
        }

        public override Vector3 GetStart() => parts.Length == 0 ? transform.position : transform.TransformPoint((Vector3)parts[0].start);

        public override Vector3 GetEnding() => parts.Length == 0 ? transform.position : transform.TransformPoint((Vector3)parts[parts.Length - 1].end);

        /// <summary>The end point of the part holding distance; remaining is what is left of it and of the next part.</summary>
        public Vector4 GetNextPartEnd(float distance, out float remaining, out bool finished)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                float length = GetPartLength(i);
                if (distance <= length)
                {
                    // Example: parts of length 4 and 6 with distance 3 give the end of part 0 and
                    // remaining 1 + 6 = 7; distance 9 falls 5 into part 1, giving remaining 1.
                    remaining = length - distance + (i < parts.Length - 1 ? GetPartLength(i + 1) : 0f);
                    // Only the last part can finish, and only within 0.01 of its end.
                    finished = i == parts.Length - 1 && remaining <= 0.01f;
                    // This is the local Vector4, not transformed to world space, so w still
                    // carries the speed factor.
                    return parts[i].end;
                }
                distance -= length;
            }
            remaining = 0f;
            finished = true;
            return parts.Length > 0 ? parts[parts.Length - 1].end : Vector4.zero;
        }

        /// <summary>The point of the path nearest to reference, and its distance along the path.</summary>
        public override Vector3 FindClosestPoint(Vector3 reference, out float distance)
        {
            distance = 0f;
            if (parts.Length == 0)
            {
                return transform.position;
            }
            float best = float.MaxValue;
            float offset = 0f;
            for (int i = 0; i < parts.Length; i++)
            {
                var lookup = Lookup(i);
                for (int s = 0; s <= Samples; s++)
                {
                    // Squared world distance skips the square root. Sample 0 of a part repeats
                    // sample 100 of the one before, and the strict comparison below keeps the
                    // earlier one.
                    float d = (transform.TransformPoint(parts[i].Evaluate((float)s / Samples)) - reference).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        distance = offset + lookup[s];
                    }
                }
                offset += lookup[Samples];
            }
            // Refine between the neighbouring samples.
            float step = GetTotalLength() / (parts.Length * Samples);
            // The window spans one average sample spacing on each side. Example: total length 50
            // over 2 parts gives 50 / 200 = 0.25. GetTotalLength has just refreshed _totalLength
            // for the upper bound.
            float low = Mathf.Max(0f, distance - step);
            float high = Mathf.Min(_totalLength, distance + step);
            // Ternary search: each round keeps the two thirds on the side of the nearer probe, so
            // 20 rounds shrink the window to about 0.0003 of its width; it assumes a single
            // minimum inside the window.
            for (int k = 0; k < 20; k++)
            {
                float a = low + (high - low) / 3f;
                float b = high - (high - low) / 3f;
                if ((GetPoint(a) - reference).sqrMagnitude < (GetPoint(b) - reference).sqrMagnitude)
                {
                    high = b;
                }
                else
                {
                    low = a;
                }
            }
            distance = (low + high) * 0.5f;
            return GetPoint(distance);
        }
    }
}
