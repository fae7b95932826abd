/*
 * Shows a target object while the pointer is over this UI element and hides it on exit, with an
 * option to start hidden.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace FieldHospital
{
    public class HUDPopupRevealer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private GameObject target = default;
        [SerializeField] private bool hideOnAwake = false;

        private void Awake()
        {
            // Without hideOnAwake, the target keeps its scene state until the first pointer exit.
            if (hideOnAwake) {
                target.SetActive(false);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            target.SetActive(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            target.SetActive(false);
        }
    }
}
