/*
 * First-person camera state for a tent interior that eases a virtual camera transform toward a
 * target pose. Initialize builds a copy of the scene pivot, a camera transform parented to it and
 * a free target transform. SetTarget copies a scene transform's pose into the target, and Update
 * lerps toward it until the positions roughly match. OnEnter snaps to the default target, and
 * OnExit restores the pivot from the scene.
 */
using System;
using UnityEngine;
using Base;

namespace FieldHospital
{
	[Serializable]
	public class InteriorFPCamera : CameraState
	{
		[SerializeField] private Transform pivot;
		[SerializeField] private Transform defaultPivotTarget;
		protected global::VirtualTransform Target { get; private set; }

		protected bool targetReached;

		private VirtualTransform _pivot;

		public override Vector3 CameraPivot => _pivot.position;

		public override void Initialize()
		{
			base.Initialize();
			_pivot = new VirtualTransform(pivot.position, pivot.rotation, Vector3.one, null);
			base.targetTransform = new VirtualTransform(Vector3.zero, Quaternion.identity, Vector3.one, _pivot);
			Target = new VirtualTransform(Vector3.zero, Quaternion.identity, Vector3.one, null);
			targetReached = true;
		}

		public override void OnEnter()
		{
			base.OnEnter();
			SetDefaultTarget();
			SnapToPosition();
			// Cleared after the snap so Update runs one check. Because the snap already matches
			// the target, that first check simply sets the flag back to true.
			targetReached = false;
		}

		public override void OnExit()
		{
			base.OnExit();

			// Resets the runtime pivot to the scene pivot's current pose, ready for the next
			// entry.
			_pivot.position = pivot.position;
			_pivot.rotation = pivot.rotation;
			targetReached = true;

			// make body mesh visible at full during first frame of gameplay (avoids transition artifacts when entering this state)
			PlayerHuman.ActivateActorVisualsRefreshGracePeriod(0.1f);
		}

		private void SnapToPosition()
		{
			base.targetTransform.position = Target.position;
			base.targetTransform.rotation = Target.rotation;
		}

		public override void Update(float deltaTime)
		{
			if(targetReached)
			{
				return;
			}

			// Only position is compared, so rotation stops easing once the position is close, even
			// if the angle still differs slightly.
			if(!MathUtility.IsApproximately(base.targetTransform.position, Target.position))
			{
				// A blend factor of deltaTime*3 covers a fraction of the remaining gap each frame,
				// about 5% at 60 fps, so the motion slows as it nears the target.
				base.targetTransform.position = Vector3.Lerp(base.targetTransform.position, Target.position, deltaTime * 3f);
				base.targetTransform.rotation = Quaternion.Lerp(base.targetTransform.rotation, Target.rotation, deltaTime * 3f);
			}
			else
			{
				targetReached = true;
			}
		}

		protected void SetDefaultTarget()
		{
			SetTarget(defaultPivotTarget);
		}		

		protected void SetTarget(Transform target)
		{
			Target.position = target.position;
			Target.rotation = target.rotation;
		}
	}
}
