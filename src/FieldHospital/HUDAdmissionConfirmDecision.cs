/*
 * A yes/no prompt. ShowPrompt stores the callback and activates the view, which shows the
 * container. Confirm and Cancel deactivate the view, hiding the container, and then report true or
 * false to the stored callback.
 */
namespace FieldHospital
{
    using System;
    using UnityEngine;

    public class HUDAdmissionConfirmDecision : HUDView
    {
        [SerializeField] private GameObject container;
        private Action<bool> queryParent;

        protected override void OnRefresh() 
        {

        }

        protected override void OnActivate()
        {
            TogglePrompt(true);
        }

        protected override void OnDeactivate() 
        {
            TogglePrompt(false);
        }

        protected override bool RememberCaller => true;

        private void TogglePrompt(bool toggle)
        {
            container.SetActive(toggle);
        }

        public void Confirm()
        {
            // Deactivate runs before the callback, so the prompt is already hidden when the caller
            // reacts to the answer.
            Deactivate();
            queryParent?.Invoke(true);
        }

        public void Cancel()
        {
            Deactivate();
            queryParent?.Invoke(false);
        }

        public void ShowPrompt(Action<bool> confirmAction)
        {
            queryParent = confirmAction;
            Activate();
        }
    }
}
