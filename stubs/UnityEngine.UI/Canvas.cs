// Stand-in for the Unity UI module (UnityEngine.Canvas, UnityEngine.CanvasGroup) and UnityEngine.UI.GraphicRaycaster: canvas state and a raycast over the graphics' rectangles.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        [SerializeField] private float m_ScaleFactor = 1f;

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set => m_ScaleFactor = value > 0f ? value : 1f;
        }

        // Nothing is laid out or drawn by the stand-in, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set => m_BlocksRaycasts = value;
        }

        public bool ignoreParentGroups
        {
            get => m_IgnoreParentGroups;
            set => m_IgnoreParentGroups = value;
        }
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour
    {
        // Hits every raycast-target graphic under this canvas whose rectangle (position, rect and scale, no rotation) holds the pointer; topmost (last drawn) first.
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            Vector2 point = eventData.position;
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic graphic = graphics[i];
                RectTransform rt = graphic.rectTransform;
                if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || rt == null || !BlocksRaycasts(rt))
                {
                    continue;
                }
                Vector3 scale = rt.lossyScale;
                Vector2 origin = rt.position;
                Rect rect = rt.rect;
                Vector2 min = origin + new Vector2(rect.xMin * scale.x, rect.yMin * scale.y);
                Vector2 max = origin + new Vector2(rect.xMax * scale.x, rect.yMax * scale.y);
                if (point.x >= Mathf.Min(min.x, max.x) && point.x <= Mathf.Max(min.x, max.x) && point.y >= Mathf.Min(min.y, max.y) && point.y <= Mathf.Max(min.y, max.y))
                {
                    // Only gameObject is filled; the package's results also carry the module,
                    // depth, distance and index it sorts hits by.
                    resultAppendList.Add(new RaycastResult { gameObject = graphic.gameObject });
                }
            }
        }

        private static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.blocksRaycasts)
                    {
                        return false;
                    }
                    if (group.ignoreParentGroups)
                    {
                        return true;
                    }
                }
            }
            return true;
        }
    }
}
