/*
 * Shared base for tent interior camera controllers. Activation enters the wrapped camera state,
 * cuts the game camera's far clip to 25 and hides clouds. Deactivation exits the state, restores
 * the far clip to 1000 and shows clouds again.
 */
using UnityEngine;
using Base;

namespace FieldHospital
{
	public abstract class TentInteriorCameraControllerBase<T> : CustomGlobalCameraState<T> where T : CameraState
	{
		[SerializeField] private GameObject toRefreshOnAwake;

		public override void Awake() 
		{
			base.Awake();
			// Switching the object on and then off once makes its components go through activation
			// during Awake, and it is left inactive.
			toRefreshOnAwake.SetActive(true);
			toRefreshOnAwake.SetActive(false);
		}

		protected override void OnActivate()
		{
			cameraState.OnEnter();
			RTSCamera.GameCamera.farClipPlane = 25;

			DayTimeController.ToggleClouds(false);
		}

		protected override void OnDeactivate()
		{
			cameraState.OnExit();
			RTSCamera.GameCamera.farClipPlane = 1000;

			DayTimeController.ToggleClouds(true);
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			cameraState.OnExit();
		}
	}
}
