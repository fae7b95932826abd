// Stand-in for UnityEngine.UI (Unity UI package): a scroll view holding its normalized position; setting it moves the content inside the viewport.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private float m_DecelerationRate = 0.135f;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        private Vector2 m_NormalizedPosition = new Vector2(0f, 1f);

        public RectTransform content
        {
            get => m_Content;
            set => m_Content = value;
        }

        public RectTransform viewport
        {
            get => m_Viewport;
            set => m_Viewport = value;
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set => m_VerticalScrollbar = value;
        }

        public float decelerationRate
        {
            get => m_DecelerationRate;
            set => m_DecelerationRate = value;
        }

        public float scrollSensitivity
        {
            get => m_ScrollSensitivity;
            set => m_ScrollSensitivity = value;
        }

        /// <summary>
        /// Stored rather than derived: moving the content by other means leaves it unchanged, where
        /// the package computes it from the content's place in the viewport.
        /// </summary>
        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            set => SetNormalized(new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y)));
        }

        public float verticalNormalizedPosition
        {
            get => m_NormalizedPosition.y;
            set => SetNormalized(new Vector2(m_NormalizedPosition.x, Mathf.Clamp01(value)));
        }

        // The wheel moves the content by scrollDelta * scrollSensitivity units: up shows what is above.
        public virtual void OnScroll(PointerEventData data)
        {
            RectTransform view = m_Viewport != null ? m_Viewport : transform as RectTransform;
            if (!IsActive() || m_Content == null || view == null)
            {
                return;
            }
            // There are no horizontal or vertical switches: each axis scrolls when its content
            // overflows, and there is no elastic or inertial movement as in the package.
            Vector2 hidden = m_Content.rect.size - view.rect.size;
            Vector2 delta = data.scrollDelta * m_ScrollSensitivity;
            Vector2 position = m_NormalizedPosition;
            if (hidden.y > 0f)
            {
                position.y = Mathf.Clamp01(position.y + delta.y / hidden.y);
            }
            if (hidden.x > 0f)
            {
                position.x = Mathf.Clamp01(position.x - delta.x / hidden.x);
            }
            SetNormalized(position);
        }

        // Content anchored top-left: x runs from 0 to -hidden width, y from 0 (top, normalized 1) to the hidden height.
        private void SetNormalized(Vector2 position)
        {
            if (position == m_NormalizedPosition)
            {
                return;
            }
            m_NormalizedPosition = position;
            RectTransform view = m_Viewport != null ? m_Viewport : transform as RectTransform;
            if (m_Content != null && view != null)
            {
                Vector2 hidden = m_Content.rect.size - view.rect.size;
                Vector2 anchored = m_Content.anchoredPosition;
                if (hidden.x > 0f)
                {
                    anchored.x = -position.x * hidden.x;
                }
                if (hidden.y > 0f)
                {
                    anchored.y = (1f - position.y) * hidden.y;
                }
                m_Content.anchoredPosition = anchored;
            }
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.value = position.y;
            }
        }
    }
}
