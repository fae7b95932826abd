/*
 * Minimal child panel whose only action is GoInside, which requests the screen named by
 * commonViewName; its lifecycle hooks are empty and OnAction is overridden to ignore action input.
 */
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDBuildingCustomView : HUDView
    {
        [SerializeField]
        private string commonViewName;

        protected override void OnActivate() { }

        protected override void OnRefresh() { }

        protected override void OnDeactivate() { }

        public override void OnAction(InputAction.CallbackContext context) { }

        public void GoInside()
        {
            Events.UI.Other.OnCallCUI.Invoke(commonViewName);
        }
    }
}
