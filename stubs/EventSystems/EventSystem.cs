// Stand-in for UnityEngine.EventSystems (Unity UI package): the event system's selection and pointer state; nothing is polled from hardware.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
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

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == _selected)
            {
                return;
            }
            _selected = selected;
            if (selected != null)
            {
                BaseEventData pointer = new BaseEventData(this);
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
