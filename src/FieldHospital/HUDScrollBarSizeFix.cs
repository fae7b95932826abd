/*
 * Pins the attached Scrollbar's handle size to 0.1. It applies this on enable and again every
 * LateUpdate, so changes made earlier in the frame are overridden.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    [RequireComponent(typeof(Scrollbar))]
    public class HUDScrollBarSizeFix : MonoBehaviour
    {
        private Scrollbar scroll;
        private void Awake()
        {
            scroll = GetComponent<Scrollbar>();
        }

        private void OnEnable()
        {
            SetSize();
        }

        private void LateUpdate()
        {
            SetSize();
        }

        private void SetSize()
        {
            scroll.size = .1f;
        }
    }
}
