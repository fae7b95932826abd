using Base;

namespace FieldHospital
{
    public class GlobalMapController : Base.CustomGlobalCameraState<GlobalMapFirstPersonStatic>
    {
        protected override void OnActivate()
        {
            RTSCamera.GameCamera.farClipPlane = 100f;
            DayTimeController.ToggleClouds(false);
            Events.Gameplay.Map.OnGlobalMapToggle.Invoke(true);
        }

        protected override void OnDeactivate()
        {
            RTSCamera.GameCamera.farClipPlane = 1000f;
            DayTimeController.ToggleClouds(true);
            Events.Gameplay.Map.OnGlobalMapToggle.Invoke(false);
        }
    }
}
