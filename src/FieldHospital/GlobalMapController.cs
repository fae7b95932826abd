/*
 * Camera state for the global map. Entering it sets the far clip plane to 100, hides the clouds
 * and raises the map toggle event with true. Leaving sets the plane back to 1000, shows the clouds
 * and raises the event with false.
 */
using Base;
using static FieldHospital.Events;

namespace FieldHospital
{
    public class GlobalMapController : Base.CustomGlobalCameraState<GlobalMapFirstPersonStatic>
    {
        protected override void OnActivate()
        {
            RTSCamera.GameCamera.farClipPlane = 100f;
            DayTimeController.ToggleClouds(false);
            Gameplay.Map.OnGlobalMapToggle.Invoke(true);
        }

        protected override void OnDeactivate()
        {
            RTSCamera.GameCamera.farClipPlane = 1000f;
            DayTimeController.ToggleClouds(true);
            Gameplay.Map.OnGlobalMapToggle.Invoke(false);
        }
    }
}
