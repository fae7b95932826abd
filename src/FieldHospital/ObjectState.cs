/*
 * Serializable pairing of a GameObject with whether it should be active.
 */
using UnityEngine;

namespace FieldHospital
{
    [System.Serializable]
    internal struct ObjectState
    {
        public GameObject objectRef;
        public bool shouldBeActive;
    }
}
