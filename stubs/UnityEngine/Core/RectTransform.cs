// Stand-in for UnityEngine (Unity engine core): RectTransform, anchors, pivot and size computed against the parent's rect (no layout pass).
namespace UnityEngine
{
    /// <summary>
    /// Keeps anchors, pivot, size delta and anchored position, and derives rect, local position and
    /// corners from them against the parent's rect at every read, with no layout pass.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        private Vector2 m_AnchoredPosition;

        internal override void CopyFrom(Transform source)
        {
            base.CopyFrom(source);
            RectTransform rt = source as RectTransform;
            if (rt != null)
            {
                m_AnchorMin = rt.m_AnchorMin;
                m_AnchorMax = rt.m_AnchorMax;
                m_SizeDelta = rt.m_SizeDelta;
                m_Pivot = rt.m_Pivot;
                m_AnchoredPosition = rt.m_AnchoredPosition;
            }
            else
            {
                LocalPositionValue = source.m_LocalPosition;
            }
        }

        // The anchored position is what a RectTransform keeps; its local position follows the parent's rect.
        internal override Vector3 LocalPositionValue
        {
            get
            {
                Vector2 reference = AnchorReference;
                return new Vector3(m_AnchoredPosition.x + reference.x, m_AnchoredPosition.y + reference.y, m_LocalPosition.z);
            }
            set
            {
                Vector2 reference = AnchorReference;
                m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                m_LocalPosition = value;
            }
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set
            {
                m_AnchorMin = value;
                hasChanged = true;
            }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set
            {
                m_AnchorMax = value;
                hasChanged = true;
            }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set
            {
                m_Pivot = value;
                hasChanged = true;
            }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set
            {
                m_SizeDelta = value;
                hasChanged = true;
            }
        }

        private Vector2 ParentSize
        {
            get
            {
                RectTransform p = m_Parent as RectTransform;
                return p != null ? p.rect.size : Vector2.zero;
            }
        }

        // The anchor reference point, in the parent's local space.
        private Vector2 AnchorReference
        {
            get
            {
                RectTransform p = m_Parent as RectTransform;
                if (p == null)
                {
                    return Vector2.zero;
                }
                Rect pr = p.rect;
                Vector2 anchor = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
                return new Vector2(pr.x + pr.width * anchor.x, pr.y + pr.height * anchor.y);
            }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set
            {
                m_AnchoredPosition = value;
                hasChanged = true;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = new Vector3(r.x, r.y + r.height, 0f);
            fourCornersArray[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            fourCornersArray[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        /// <summary>
        /// A null array or one shorter than four throws here, unlike Unity, which logs an error and
        /// returns without filling it.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
            }
        }
    }
}
