/*
 * Shifts an object along world X by a serialized offset chosen for the closest screen aspect
 * (16:9, 16:10 or 21:9), and applies the shift again on every enable.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class PerScreenAspectTransform : MonoBehaviour
    {
        [SerializeField]
        private float offset1610;
        [SerializeField]
        private float offset1609;
        [SerializeField]
        private float offset2109;

        private Vector3 _origin = default;
        private bool _originSet = false;

        /// <summary>
        /// The first enable records the origin, so later enables offset from it instead of
        /// stacking: with origin x = 3 and offset1609 = 2, the result is x = 5 every time. Any
        /// other aspect leaves the position as it is.
        /// </summary>
        private void OnEnable()
        {
            if (!_originSet)
            {
                _originSet = true;
                _origin = transform.position;
            }

            switch (CanvasUtility.GetClosestScreenAspect())
            {
                case CanvasUtility.ScreenAspect.SixteenToNine:
                    transform.position = _origin + (Vector3.right * offset1609);
                    break;
                case CanvasUtility.ScreenAspect.SixteenToTen:
                    transform.position = _origin + (Vector3.right * offset1610);
                    break;
                case CanvasUtility.ScreenAspect.TwentyOneToNine:
                    transform.position = _origin + (Vector3.right * offset2109);
                    break;
            }
        }
    }
}
