/*
 * Small extension helpers for Unity vectors, transforms, colours and UI selectables. Each method
 * reads only its arguments and keeps no state, so they can be called in any order.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Base
{
    public static class VectorExtensions
    {
        /// <summary>
        /// Gives the horizontal distance on the XZ plane and ignores height. For example, from
        /// (0,5,0) to (3,-2,4) it returns sqrt(9+16) = 5.
        /// </summary>
        public static float FlatDistanceTo(this Vector3 from, Vector3 to)
        {
            return Mathf.Sqrt(from.FlatSqrDistanceTo(to));
        }

        /// <summary>
        /// Gives the squared XZ distance without the square root, which is enough when only
        /// comparing distances. The example above gives 25.
        /// </summary>
        public static float FlatSqrDistanceTo(this Vector3 from, Vector3 to)
        {
            float x = to.x - from.x;
            float z = to.z - from.z;
            return x * x + z * z;
        }

        public static bool IsSameAs(this Vector3 a, Vector3 b, float tolerance = 0.01f)
        {
            return a.IsApproximately(b, tolerance);
        }
    }

    public static class TransformHierarchyExtensions
    {
        /// <summary>Puts transform where target is (world position and rotation, and the scale if asked).</summary>
        public static void Copy(this Transform transform, Transform target, bool includeScale)
        {
            transform.SetPositionAndRotation(target.position, target.rotation);
            if (includeScale)
            {
                // This copies the local scale, so target's visible size is only matched when both
                // transforms' parents scale alike.
                transform.localScale = target.localScale;
            }
        }

        public static bool IsAmongChildrenOf(this Transform transform, Transform parent)
        {
            // Walks up the parent chain starting at transform itself, so a transform counts as
            // among its own children. A null parent never matches, so the result is false.
            for (var current = transform; current != null; current = current.parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether transform is nearer to target than other is.</summary>
        public static bool IsCloserToThan(this Transform transform, Transform target, Transform other)
        {
            // Compares squared 3D distances, so no square root is needed; equal distances return
            // false.
            return (transform.position - target.position).sqrMagnitude < (other.position - target.position).sqrMagnitude;
        }

        public static T GetComponentInSelfOrParent<T>(this Component component) where T : Component
        {
            // Unity's GetComponentInParent checks the component's own GameObject before its
            // ancestors, which is what gives the self-or-parent behaviour.
            return component.GetComponentInParent<T>();
        }
    }

    public static class ColorExtensions
    {
        /// <summary>Scales the colour by factor; a negative factor lightens it toward white by that much.</summary>
        public static Color Darken(this Color color, float factor)
        {
            // A negative factor lerps toward white with t = -factor, which Color.Lerp clamps to 1.
            // For example, -0.25 moves a quarter of the way to white, while -2 gives pure white.
            if (factor < 0f)
            {
                var light = Color.Lerp(color, Color.white, -factor);
                // Color.Lerp blends alpha too, so the original alpha is put back.
                light.a = color.a;
                return light;
            }
            // A positive factor scales RGB without clamping: 0.5 turns (1, 0.8, 0.2) into (0.5,
            // 0.4, 0.1), and a factor above 1 brightens. Alpha is kept.
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }

        public static bool CompareRGB(this Color a, Color b)
        {
            // Only RGB is compared, so colours that differ only in alpha count as equal.
            return Mathf.Approximately(a.r, b.r) && Mathf.Approximately(a.g, b.g) && Mathf.Approximately(a.b, b.b);
        }

        public static string ColorToHash(this Color color)
        {
            // Each channel is clamped to 0..1 and rounded to 0..255, then written as six uppercase
            // hex digits with no leading '#'. For example, (1, 0.2, 0) gives FF3300.
            int r = Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f);
            int g = Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f);
            int b = Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f);
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
    }

    public static class SelectableExtensions
    {
        public static Selectable GetNeighborInDirection(this Selectable selectable, Direction direction)
        {
            if (selectable == null)
            {
                return null;
            }
            var navigation = selectable.navigation;
            switch (direction)
            {
                case Direction.Up:
                    return navigation.selectOnUp;
                case Direction.Down:
                    return navigation.selectOnDown;
                case Direction.Left:
                    return navigation.selectOnLeft;
                case Direction.Right:
                    return navigation.selectOnRight;
                default:
                    // Any other direction, such as Center, returns the selectable itself.
                    return selectable;
            }
        }

        /// <summary>The navigation direction leading from selectable to neighbor, or the side it lies on.</summary>
        public static Direction GetNeighborDirection(this Selectable selectable, Selectable neighbor)
        {
            // Explicit navigation links are checked first, in Up, Down, Left, Right order. A
            // neighbor linked on two sides therefore reports whichever comes first.
            foreach (var direction in new[] { Direction.Up, Direction.Down, Direction.Left, Direction.Right })
            {
                if (neighbor != null && selectable.GetNeighborInDirection(direction) == neighbor)
                {
                    return direction;
                }
            }
            if (neighbor == null)
            {
                return Direction.Center;
            }
            // When no link matches, the side comes from world positions: the larger axis of the
            // offset decides, ties go horizontal and zero counts as positive. For example, an
            // offset of (-30, 10) gives Left.
            var offset = neighbor.transform.position - selectable.transform.position;
            if (Mathf.Abs(offset.x) >= Mathf.Abs(offset.y))
            {
                return offset.x >= 0 ? Direction.Right : Direction.Left;
            }
            return offset.y >= 0 ? Direction.Up : Direction.Down;
        }
    }
}
