/*
 * Tabbed staff list in which each child tab object matches a subview at the same index. Switching
 * by an explicit call or by left/right switch input activates that subview and shows only its tab.
 * Cycling wraps around at either end, and activation only resets the tab highlight to the first
 * tab.
 */
using FieldHospital;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class CUIStaffList : HUDView
    {
        [SerializeField] private GameObject[] childviewTabs;

        protected override void OnActivate()
        {
            ToggleChildviewTabs(0);
        }

        public void ActivateChildView(int index)
        {
            ActivateSubView(index);
            ToggleChildviewTabs(index);
        }

        private void ToggleChildviewTabs(int index)
        {
            for (int i = 0; i < childviewTabs.Length; i++)
            {
                // Exactly one tab stays active, the one at the given index; an index outside the
                // array hides every tab.
                childviewTabs[i].gameObject.SetActive(i == index);
            }
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (type == INPT_Switch2Right)
            {
                if (context.performed)
                    CycleWorkerType(1);
                // The input is consumed in every phase, so the base view never sees it, but only
                // the performed phase cycles, so one press moves one step.
                return true;
            }

            if (type == INPT_Switch2Left)
            {
                if (context.performed)
                    CycleWorkerType(-1);
                return true;
            }

            return base.TryInvokeInput(type, context);
        }

        private void CycleWorkerType(int direction)
        {
            // Wraps in both directions: with three subviews, active 2 plus 1 gives 3, which
            // becomes 0; active 0 minus 1 gives -1, which becomes 2.
            int newIndex = _activeSubView + direction;

            if (newIndex >= subViews.Length)
                newIndex = 0;

            if (newIndex < 0)
                newIndex = subViews.Length - 1;

            ActivateChildView(newIndex);
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }
    }
}
