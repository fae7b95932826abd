/*
 * Hosts the train-station screen's subviews and keeps a parallel set of tab objects in sync with
 * the active subview. The two shoulder-switch inputs cycle through subviews with wraparound. Order
 * finalization and hiding the summary are forwarded to the active subview only when it is an
 * `HUDShopView`.
 */
using Base.Core;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class CUITrainStation : HUDView
    {
        [SerializeField]
        private GameObject[] childviewTabs;

        protected override void OnActivate()
        {
            ToggleChildviewTabs(0);
        }

        /// <summary>
        /// Activates only the tab object at `index` and deactivates all the others, so exactly one
        /// tab is shown when `index` is in range and none otherwise.
        /// </summary>
        private void ToggleChildviewTabs(int index)
        {
            for (int i = 0; i < childviewTabs.Length; i++)
            {
                childviewTabs[i].gameObject.SetActive(i == index);
            }
        }

        /// <summary>
        /// Updates the tabs only when the given view belongs to this screen and is the one
        /// currently active.
        /// </summary>
        public void ToggleChildviewTab(HUDView subView)
        {
            if (!subViews.Contains(subView) || ActiveSubview != subView)
            {
                return;
            }
            ToggleChildviewTabs(_activeSubView);
        }

        /// <summary>
        /// Both switch inputs are consumed in every phase by returning true, but only the performed
        /// phase cycles the subview; all other input goes to the base view.
        /// </summary>
        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (type == INPT_Switch2Right)
            {
                if (context.performed)
                {
                    CycleSubView(1);
                }
                return true;
            }

            if (type == INPT_Switch2Left)
            {
                if (context.performed)
                {
                    CycleSubView(-1);
                }
                return true;
            }

            return base.TryInvokeInput(type, context);
        }

        /// <summary>
        /// Wraps at both ends; for example, with 3 subviews, +1 from index 2 goes to 0 and −1 from
        /// index 0 goes to 2.
        /// </summary>
        private void CycleSubView(int direction)
        {
            var next = _activeSubView + direction;

            if (next >= subViews.Length)
            {
                next = 0;
            }
            if (next < 0)
            {
                next = subViews.Length - 1;
            }

            ActivateSubView(next);
        }

        /// <summary>
        /// Only a shop subview can finalize an order; with any other subview active, the call does
        /// nothing.
        /// </summary>
        public void FinalizeOrder()
        {
            if (ActiveSubview is not HUDShopView)
            {
                return;
            }

            (ActiveSubview as HUDShopView).FinalizeOrder();
        }

        public void HideSummaryWindow()
        {
            if (ActiveSubview is not HUDShopView)
            {
                return;
            }

            (ActiveSubview as HUDShopView).HideSummaryWindow();
        }


        protected override void OnDeactivate() 
        {

        }

        protected override void OnRefresh()
        {
        }
    }
}
