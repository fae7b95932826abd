/*
 * Adapts the RTS camera to the input system. InitializeInputs registers this object as the handler
 * for the player's camera action map, and each callback reads the action value and forwards it to
 * the matching RTSCamera method. Ground height comes from the terrain manager.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Base;

namespace FieldHospital
{
	public class RTSCameraFH : RTSCamera, PlayerInput.ICameraActions
	{
		public override void InitializeInputs()
		{
			PlayerAgent.Input.Camera.SetCallbacks(this);
		}

		public void OnPan(InputAction.CallbackContext context)
		{
			base.OnPan(context.ReadValue<Vector2>());
		}

		public void OnRotate(InputAction.CallbackContext context)
		{
			base.OnRotate(context.ReadValue<Vector2>());
		}

		public void OnZoom(InputAction.CallbackContext context)
		{
			base.OnZoom(context.ReadValue<float>());
		}

		public void OnRotationButton(InputAction.CallbackContext context)
		{
			// Only the performed and canceled phases pass. The base receives true on press and
			// false on release, and started is ignored.
			if(!context.performed && !context.canceled)
			{
				return;
			}

			base.OnRotationButton(context.performed);
		}

		public void OnFreeMove(InputAction.CallbackContext context)
		{
			base.OnFreeMove(context.ReadValue<Vector2>());
		}

		public void OnMousePos(InputAction.CallbackContext context)
		{
			// On cancel the pointer position is sent as zero instead of being read.
			base.OnMousePos(context.canceled ? Vector2.zero : context.ReadValue<Vector2>());
		}

		public override float GetTargetHeightAt(Vector3 pos)
		{
			return TerrainManager.GetHeightAtLoc(pos);
		}
	}
}
