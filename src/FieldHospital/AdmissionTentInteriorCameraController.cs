/*
 * Camera controller for the admission tent interior. After the shared activation and deactivation
 * steps, it switches the admission table manager singleton on or off.
 */
using Base;

namespace FieldHospital
{
    public class AdmissionTentInteriorCameraController : TentInteriorCameraControllerBase<AdmissionInteriorFPCamera>
    {
        protected override void OnActivate()
        {
            base.OnActivate();
            MonoSingleton<AdmissionTableManager>.Instance.Activate();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            MonoSingleton<AdmissionTableManager>.Instance.Deactivate();
        }
    }
}
