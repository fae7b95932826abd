// Stand-in for UnityEngine.EventSystems (Unity UI package): the event system's selection and pointer state; nothing is polled from hardware.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        private GameObject _selected;

        public GameObject currentSelectedGameObject => _selected;

        // Stand-in's own (not Unity API): what IsPointerOverGameObject answers, set by a host or test playing the mouse.
        public bool pointerOverGameObject { get; set; }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }

        public bool IsPointerOverGameObject()
        {
            return pointerOverGameObject;
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            return pointerOverGameObject;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selected == _selected)
            {
                return;
            }
            GameObject previous = _selected;
            _selected = selected;
            if (previous != null)
            {
                foreach (Component component in previous.GetComponents<Component>())
                {
                    if (component is IDeselectHandler handler)
                    {
                        handler.OnDeselect(pointer);
                    }
                }
            }
            if (selected != null && _selected == selected)
            {
                foreach (Component component in selected.GetComponents<Component>())
                {
                    if (component is ISelectHandler handler)
                    {
                        handler.OnSelect(pointer);
                    }
                }
            }
        }
    }
}
