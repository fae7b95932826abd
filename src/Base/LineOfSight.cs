/*
 * Tests whether a point lies in a view cone around a transform: within Range, within Angle of its
 * forward direction, and not blocked on a raised raycast. GetMatrix gives the transform's matrix
 * scaled by Range, rebuilt only after the transform moves. EnableRenderer and DisableRenderer add
 * this instance to LineOfSightRenderer or remove it.
 */
using UnityEngine;
using Melravex;
using Melravex.Graphic;

namespace Base
{
    public class LineOfSight {
        public float Angle {
            get; set;
        }

        public float Range {
            get; set;
        }

        public Color Color {
            get; set;
        }

        public int Priority {
            get; set;
        }

        Transform transform;
        Matrix4x4 localToWorld = Matrix4x4.identity;

        public LineOfSight(Transform position, float angle, float range) {
            this.Angle = angle;
            this.Range = range;
            this.transform = position;
        }

        /// <summary>
        /// Cheap checks run first: squared distance against (Range + rangeMargin)², e.g. Range 10
        /// and margin 2 compare against 144, then the angle, and only then a raycast.
        /// </summary>
        public bool IsInSight(Vector3 targetPos, int owner = -1, float rangeMargin = 0f) {
            // distance in sphere check
            // compare sqrdistance for faster check

            float max = Range + rangeMargin;
            max *= max;
            if(Vector3.SqrMagnitude(targetPos-transform.position) > max) {
                return false;
            }

            // Angle is measured from forward in degrees, and Vector3.Angle returns 0..180, so a
            // cone of Angle 45 spans 90 degrees in total; a target exactly at Angle is rejected.
            if(Vector3.Angle(targetPos-transform.position, transform.forward) >= Angle) {
                return false;
            }

            // Both ends are lifted 2 units before the ray is cast, and a hit on any
            // VisibilityObstacles collider short of the target blocks sight.
            Vector3 start = transform.position;
            start.y += 2;

            targetPos.y += 2;

            //raycast for obstacles:
            Vector3 direction = targetPos - start;
            if(Physics.Raycast(new Ray(start, direction), direction.magnitude, LayerMaskUtility.VisibilityObstacles)) {
                return false;
            }

            return true;
        }

        public Matrix4x4 GetMatrix() {
            if(transform == null) {
                return Matrix4x4.identity;
            }

            // Clearing hasChanged makes the cached matrix reused until the transform moves again;
            // the unit scale becomes Range on every axis.
            if(transform.hasChanged) {
                localToWorld = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one * Range);

                transform.hasChanged = false;
            }

            return localToWorld;
        }

        public void EnableRenderer() {
            Melravex.Graphic.LineOfSightRenderer.RegisterLOS(this);
        }

        public void DisableRenderer() {
            Melravex.Graphic.LineOfSightRenderer.UnregisterLOS(this);
        }
    }
}
