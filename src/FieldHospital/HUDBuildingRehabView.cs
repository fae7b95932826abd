/*
 * HUD panel for the rehab building that shows nothing of its own; its action input switches the
 * RTS camera into the "RehabInterior" custom state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace FieldHospital
{
	public class HUDBuildingRehabView : HUDView
	{
		protected override void OnActivate()
		{
		}

		protected override void OnRefresh()
		{
		}

		protected override void OnDeactivate()
		{
		}

		public override void OnAction(InputAction.CallbackContext context)
		{
			base.OnAction(context);
			GoInside();
		}

		public void GoInside()
		{
            Base.RTSCamera.ToggleCustomState("RehabInterior");
		}
	}
}
