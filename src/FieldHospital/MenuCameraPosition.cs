/*
 * Holds a serialized orthographic size for a menu camera spot; Size exposes that integer as a
 * float.
 */
using UnityEngine;

namespace FieldHospital
{
    public class MenuCameraPosition : MonoBehaviour
    {
        [SerializeField] private int _ortographicSize = 90;

        public float Size => _ortographicSize;
        
        public MenuCameraPosition(Vector3 position, int ortographicSize)
        {
            _ortographicSize = ortographicSize;
            transform.position = position;
        }
    }
}
