/*
 * Camera controller for the rehab tent interior, using the plain interior camera state. After the
 * shared activation and deactivation steps, it switches the rehab table manager singleton on or
 * off.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class RehabTentInteriorCameraController : TentInteriorCameraControllerBase<InteriorFPCamera>
    {
        protected override void OnActivate()
        {
            base.OnActivate();
            MonoSingleton<RehabTableManager>.Instance.Activate();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            MonoSingleton<RehabTableManager>.Instance.Deactivate();
        }
    }
}
