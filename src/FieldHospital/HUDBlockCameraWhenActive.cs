/*
 * Blocks main camera panning while this object is enabled and lifts the block when it is disabled.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDBlockCameraWhenActive : MonoBehaviour
    {
        private void OnEnable()
        {
            Base.CameraMainControls.PanningBlocked = true;
        }

        private void OnDisable()
        {
            Base.CameraMainControls.PanningBlocked = false;
        }
    }
}
