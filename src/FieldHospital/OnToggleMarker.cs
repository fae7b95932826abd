/*
 * Announces a flow marker as on while this object is enabled and off when it is disabled, using
 * the serialized marker text or, if that is empty, the GameObject name.
 */
using UnityEngine;

namespace FieldHospital
{
    public class OnToggleMarker : MonoBehaviour
    {
        [SerializeField] private string marker;

        private string Marker => !string.IsNullOrEmpty(marker) ? marker : name;

        private void OnEnable()
        {
            Events.Gameplay.Flow.OnToggleMarker.Invoke(Marker, true);
        }

        private void OnDisable()
        {
            Events.Gameplay.Flow.OnToggleMarker.Invoke(Marker, false);
        }
    }
}
