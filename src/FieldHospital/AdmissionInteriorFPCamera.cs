/*
 * Lets the admission UI choose where the interior camera glides while this state is active, by
 * passing a focus string that maps to a pivot. The handler is subscribed in OnEnter and removed in
 * OnExit.
 */
using System;
using UnityEngine;
using Base;

namespace FieldHospital
{
    [Serializable]
    public class AdmissionInteriorFPCamera : InteriorFPCamera
    {
        [SerializeField] private Transform patientInspectPivot;
        [SerializeField] private Transform doctorLineupPivot;

        public override void OnEnter()
        {
            base.OnEnter();
            Events.UI.Other.OnAdmissionInteriorFocusChange += OnFocusChange;
        }

        public override void OnExit()
        {
            base.OnExit();
            Events.UI.Other.OnAdmissionInteriorFocusChange -= OnFocusChange;
        }

        public void OnFocusChange(string focus)
        {
			switch(focus)
			{
				case "patientInspect":
					SetTarget(patientInspectPivot);
					break;
				case "pending":
				case "denied":
					SetTarget(doctorLineupPivot);
					break;
				// Any other focus string, null included, sends the camera back to the default
				// pivot.
				default:
					SetDefaultTarget();
					break;
			}
            // If the camera is away from the new target, this clears targetReached so the base
            // Update starts easing again. If it already sits there, the camera stays settled.
            targetReached = MathUtility.IsApproximately(base.targetTransform.position, Target.position);
        }
    }
}
