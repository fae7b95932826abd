/*
 * Building panel whose height eases each frame toward an expanded or a wrapped size. Hovering a
 * slot expands this panel and wraps every expandable sibling that shares its transform parent.
 * KeedExpand lets a subclass keep the panel open.
 */
using UnityEngine;

namespace FieldHospital
{
    public abstract class CUIWorkersAssignmentBuildingExpandable : CUIWorkersAssignmentBuilding
    {
        [SerializeField]
        private float sizeExpanded;
        [SerializeField]
        private float sizeWrapped;

        protected virtual bool KeedExpand => false;

        private bool _expanded;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Enabling resets the logical state to wrapped; the visible height still eases there
            // over the next frames in Update.
            SetExpanded(false);
        }

        protected virtual void Update()
        {
            float targetSize;
            if (KeedExpand)
            {
                targetSize = sizeExpanded;
            }
            else
            {
                targetSize = _expanded ? sizeExpanded : sizeWrapped;
            }
            
            Vector2 size = (transform as RectTransform).sizeDelta;
            // Covers a fraction of the remaining distance each frame, about a sixth at 60 frames
            // per second. Unscaled time keeps it moving while the time scale is zero, and Lerp's
            // clamp snaps to the target when a frame takes 0.1 seconds or more.
            SetSize(Mathf.Lerp(size.y, targetSize, Time.unscaledDeltaTime * 10f));
        }

        protected void SetSize(float ySize)
        {
            RectTransform rt = transform as RectTransform;
            Vector2 size = rt.sizeDelta;
            size.y = ySize;
            rt.sizeDelta = size;
        }

        public virtual void ExpandMeAndWrapSiblings()
        {
            if (Parent == null)
            {
                return;
            }

            foreach (var assignmentBuilding in Parent.assignmentBuildings)
            {
                CUIWorkersAssignmentBuildingExpandable expandable = assignmentBuilding as CUIWorkersAssignmentBuildingExpandable;
                if (expandable == null)
                {
                    continue;
                }
                if (assignmentBuilding.transform.parent != transform.parent)
                {
                    continue;
                }
                
                expandable.SetExpanded(expandable == this);
            }
        }

        public virtual void SetExpanded(bool state)
        {
            _expanded = state;
        }

        public override void OnSlotHover()
        {
            base.OnSlotHover();
            ExpandMeAndWrapSiblings();
        }
    }
}
