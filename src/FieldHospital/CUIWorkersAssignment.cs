/*
 * Tabbed workers panel that pairs each job key with a sub-view and a tab button. The active job is
 * kept in the static TargetJob, so it is shared by all instances and kept between openings until
 * the view is destroyed. Opening shows the sub-view whose job matches TargetJob, or the first
 * entry when none matches. Switching by index, by job name or through the left and right switch
 * inputs clears every tab's highlight, records the new job and highlights its tab.
 */
using System;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CUIWorkersAssignment : HUDView
    {
        /// <summary>
        /// Serialized pairing of a job key with the sub-view shown for it and the tab button that
        /// selects it; array order defines both tab order and the job IDs.
        /// </summary>
        [Serializable]
        private struct ChildView
        {
            [GameDataSheetKey("TEC_Units")]
            public string job;
            public HUDView view;
            public HUDButton button;
        }

        [SerializeField]
        private ChildView[] childViews;
        [SerializeField]
        private GameObject title;
        [SerializeField]
        private Image toggleButtonImage;
        [SerializeField]
        private HUDDummyControlHelper toggleButton;

        public static string TargetJob;

        private Color enableButtonColor = new(1,1,1);
        private Color disableButtonColor = new(0.5f,0.5f,0.5f);

        #region Accessors

        protected override int DefaultSubView => GetJobID(TargetJob);

        public bool ToggleShiftAvalilable => toggleButton != null && toggleButton.enabled;

        #endregion

        #region HUDView
        protected override void OnActivate()
        {
            title.SetActive(true);
        }

        protected override void PostActivate()
        {
            base.PostActivate();

            // Runs after base activation so the tab of the initially opened job gets highlighted;
            // an unknown job maps to index 0, the same fallback DefaultSubView uses.
            MarkButton(childViews[GetJobID(TargetJob)].button, true);
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            TargetJob = "";
        }
        #endregion

        public void ToggleShiftButton(bool state)
        {
            if (toggleButtonImage == null || toggleButton == null)
            {
                return;
            }
            
            // A disabled shift button is tinted half grey and its helper turned off; ResetFill is
            // called whether enabling or disabling.
            toggleButtonImage.color = state ? enableButtonColor : disableButtonColor;
            toggleButton.enabled = state;
            toggleButton.ResetFill();
        }

        public void ToggleTittleOff()
        {
            title.SetActive(false); 
        }
        
        public override void ActivateSubView(int index, bool force = false)
        {
            base.ActivateSubView(index, force);

            ResetButtonsActivity();

            TargetJob = childViews[index].job;

            MarkButton(childViews[index].button, true);
        }

        public void ActivateChildView(string forJob)
        {
            ResetButtonsActivity();

            TargetJob = forJob;

            int id = GetJobID(forJob);
            ActivateSubView(childViews[id].view);

            MarkButton(childViews[id].button, true);
        }

        /// <summary>
        /// Both switch inputs are reported as handled in every phase, so they never reach the base
        /// handler, but only the performed phase changes the job.
        /// </summary>
        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (type == INPT_Switch2Left)
            {
                if (context.performed)
                {
                    CycleJob(-1);
                }
                return true;
            }
            else if (type == INPT_Switch2Right)
            {
                if (context.performed)
                {
                    CycleJob(1);
                }
                return true;
            }
            return base.TryInvokeInput(type, context);
        }

        /// <summary>
        /// Steps to the neighbouring job and wraps at both ends: with three views, +1 from index 2
        /// gives 0 and -1 from index 0 gives 2.
        /// </summary>
        private void CycleJob(int direction)
        {
            int id = GetJobID(TargetJob);
            id += direction;
            if (id >= childViews.Length)
            {
                id = 0;
            }
            if (id < 0)
            {
                id = childViews.Length - 1;
            }

            ActivateChildView(childViews[id].job);
        }

        protected override void OnRefresh()
        {
        }

        private void ResetButtonsActivity()
        {
            for(int i = 0; i < childViews.Length; ++i)
            {
                MarkButton(childViews[i].button, false);
            }
        }

        /// <summary>
        /// The active tab shows active visuals and has its Button disabled so it cannot be clicked
        /// again; inactive tabs get their Button re-enabled.
        /// </summary>
        private void MarkButton(HUDButton button, bool state)
        {
            button.SetActivityVisuals(state);

            button.Button.enabled = !state;
        }

        /// <summary>
        /// Linear search by job key; an unknown job returns 0, so callers get a valid index as long
        /// as childViews is not empty.
        /// </summary>
        private int GetJobID(string job)
        {
            for (int i = 0; i < childViews.Length; ++i)
            {
                if (childViews[i].job == job)
                {
                    return i;
                }
            }
            return 0;
        }
    }
}
