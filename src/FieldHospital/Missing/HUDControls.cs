/*
 * Connects Unity's EventSystem (pointer enter and exit, UI selection) and gamepad navigation to
 * view-based selection. Mouse hover, UI selection and navigation all go through ForceSelect, which
 * lets the parent HUDView select when there is one, selects directly otherwise, and then calls the
 * outside-select callback. HUDDraggable follows the mouse while pressed, tells its view of the
 * start, each update and the drop, then snaps back. HUDControlsHelperInstance pins a pooled prompt
 * image onto a target, and HUDInitializer briefly activates hidden branches so their views and
 * elements can initialize.
 */
using System;
using Base;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    // Base of every HUD element a view can select and send input to (gamepad focus, mouse hover, registered inputs).
    public abstract class HUDControllableElement : MonoBehaviour, IHUDControl, IPointerEnterHandler, IPointerExitHandler, ISelectHandler
    {
        /// <summary>
        /// GetClickSoundAsString turns these into names: None gives "", UIClick gives "UIClick".
        /// </summary>
        public enum ClickSound
        {
            None,
            UIClick,
            UIFailed
        }

        [SerializeField] private RectTransform controlPosition;
        [SerializeField] private float controlScale = 1f;
        [SerializeField] private bool dontUseControl;
        [SerializeField] protected bool blockAnalogNavigation;

        /// <summary>
        /// Set only by the base Initialize, so an override that skips base makes every
        /// TryInitialize run Initialize again.
        /// </summary>
        private bool _initialized;
        private bool _isSelected;
        private Action _onOutsideSelect;
        private HUDView _parentView;
        private Selectable _selectable;
        private HUDScrollElement _scrollElement;

        public Action<bool> onSelect;
        public Action onDeselect;
        public Action onDehover;

        /// <summary>
        /// Looked up once, inactive parents included, and cached; a null result is looked up again
        /// on the next access.
        /// </summary>
        public HUDView ParentView => _parentView != null ? _parentView : (_parentView = GetComponentInParent<HUDView>(true));
        public Selectable Selectable => _selectable != null ? _selectable : (_selectable = GetComponent<Selectable>());
        public HUDScrollElement ScrollElement => _scrollElement != null ? _scrollElement : (_scrollElement = GetComponentInParent<HUDScrollElement>(true));
        public bool IsSelected => _isSelected;

        /// <summary>
        /// Falls back to the element's own transform, which is null when that is not a
        /// RectTransform.
        /// </summary>
        public RectTransform ControlPos => controlPosition != null ? controlPosition : transform as RectTransform;
        public float ControlScale => controlScale;
        public bool DontUseControl => dontUseControl;

        public static string GetClickSoundAsString(ClickSound sound)
        {
            return sound == ClickSound.None ? "" : sound.ToString();
        }

        public void TryInitialize()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }

        public virtual void Initialize()
        {
            _initialized = true;
        }

        public virtual void SetParent(HUDView parent)
        {
            // Overrides the lookup ParentView would do.
            _parentView = parent;
        }

        public void SetOnOutsideSelect(Action onOutsideSelect)
        {
            _onOutsideSelect = onOutsideSelect;
        }

        public abstract void Activate();

        public abstract void Deactivate();

        public abstract void Refresh();

        public abstract void OnAction(InputAction.CallbackContext context);

        public abstract void OnInput(string id, InputAction.CallbackContext context);

        public virtual void Select(bool withMouse)
        {
            // The flag is set before the callback, so handlers already see IsSelected true.
            _isSelected = true;
            onSelect?.Invoke(withMouse);
        }

        public virtual void Deselect()
        {
            _isSelected = false;
            onDeselect?.Invoke();
        }

        // Selection made from outside the owner's own navigation (code, mouse, neighbour link): the owner is told through SetOnOutsideSelect.
        public void ForceSelect(bool withMouse = false)
        {
            // With a parent view, the view does the selecting; without one, Select runs only if
            // not already selected. The callback runs on both paths, even when nothing changed.
            if (ParentView != null)
            {
                ParentView.Select(this, withMouse);
            }
            else if (!_isSelected)
            {
                Select(withMouse);
            }
            _onOutsideSelect?.Invoke();
        }

        public virtual void OnNavigate(Vector2 delta, bool dPad)
        {
            // Analog stick navigation can be blocked while the d-pad still works.
            if (blockAnalogNavigation && !dPad)
            {
                return;
            }
            Selectable next = GetSelectableFromInput(delta);
            // A missing or inactive neighbour leaves the selection where it is.
            if (next == null || !next.gameObject.activeInHierarchy)
            {
                return;
            }
            // A neighbour that is a HUD element is selected through ForceSelect so its view is
            // told; a plain Selectable uses Unity's own Select.
            HUDControllableElement element = next.GetComponent<HUDControllableElement>();
            if (element != null)
            {
                element.ForceSelect();
            }
            else
            {
                next.Select();
            }
        }

        // The neighbour that the Selectable's navigation links in the direction of the input.
        protected Selectable GetSelectableFromInput(Vector2 delta)
        {
            if (Selectable == null)
            {
                return null;
            }
            Navigation navigation = Selectable.navigation;
            // The dominant axis picks the direction: (0.6, -0.8) is vertical with y below 0,
            // giving selectOnDown.
            if (IsInputHorizontal(delta))
            {
                return delta.x > 0f ? navigation.selectOnRight : navigation.selectOnLeft;
            }
            return delta.y > 0f ? navigation.selectOnUp : navigation.selectOnDown;
        }

        // The UI selection (EventSystem) moved onto this element's Selectable.
        public void OnSelect(BaseEventData eventData)
        {
            // Skipped when already selected, so a UI selection that follows one of our own
            // selections does not run ForceSelect again.
            if (!_isSelected)
            {
                ForceSelect();
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            // While a gamepad is in use, hovering neither highlights nor takes focus.
            if (PlayerAgentBase.GamepadInUse)
            {
                return;
            }
            OnHover();
            // Hover selects with withMouse true unless the Selectable is not interactable; an
            // element with no Selectable counts as selectable.
            if (!_isSelected && (Selectable == null || Selectable.interactable))
            {
                ForceSelect(true);
            }
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            if (PlayerAgentBase.GamepadInUse)
            {
                return;
            }
            OnDehover();
        }

        protected virtual void OnHover()
        {
        }

        protected virtual void OnDehover()
        {
            onDehover?.Invoke();
        }

        protected bool IsInputHorizontal(Vector2 delta)
        {
            // Strict comparison: on a tie, such as (0.5, 0.5) or a zero delta, input counts as
            // vertical.
            return Mathf.Abs(delta.x) > Mathf.Abs(delta.y);
        }

        protected bool InputValid(string input)
        {
            // "---" counts as no input, like null or empty.
            return !string.IsNullOrEmpty(input) && input != "---";
        }
    }

    // An element the mouse can drag over its view (press, move, release); the view decides what a drop means from the pointer position.
    public abstract class HUDDraggable : HUDControllableElement, IPointerDownHandler, IPointerUpHandler
    {
        private bool _dragging;
        /// <summary>
        /// Where the element sat when the press began, restored when the drag ends.
        /// </summary>
        private Vector3 _startPosition;

        public virtual bool IsDraggable => true;

        public override void Activate()
        {
            // Nothing of its own to show: subclasses fill in their content.
        }

        public override void Deactivate()
        {
            // Deactivating mid-drag snaps the element back without reporting a drop.
            OnDragEnd();
        }

        public override void Refresh()
        {
            // Nothing of its own to refresh: subclasses fill in their content.
        }

        public override void OnAction(InputAction.CallbackContext context)
        {
            // Dragging is done with the pointer (OnPointerDown/Up); a pad action means nothing to the element itself.
        }

        public override void OnInput(string id, InputAction.CallbackContext context)
        {
            // Same: no registered input of its own.
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Ignores a second press, a non-draggable element, and an element with no view to
            // report to.
            if (_dragging || !IsDraggable || ParentView == null)
            {
                return;
            }
            _dragging = true;
            _startPosition = transform.position;
            ParentView.OnDraggableStart(this);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (!_dragging)
            {
                return;
            }
            // The drop is reported while the element still sits under the pointer; OnDragEnd then
            // puts it back, so the element never stays where it was dropped.
            ParentView.OnDraggableDrop(this);
            OnDragEnd();
        }

        public void OnDragEnd()
        {
            // A second call, such as Deactivate after a release, does nothing.
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            transform.position = _startPosition;
        }

        protected virtual void Update()
        {
            if (!_dragging || ParentView == null)
            {
                return;
            }
            if (Mouse.current != null)
            {
                // The mouse's screen position goes straight into transform.position; with no
                // mouse, the element stays put but the view is still told of the update.
                transform.position = Mouse.current.position.ReadValue();
            }
            ParentView.OnDraggableUpdate(this);
        }
    }

    // The button prompt shown next to a control for the current device.
    public class HUDControlsHelperInstance : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private Image image;

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            // The pool hands over the handle this instance keeps.
            Poolable = poolable;
        }

        public void Attach(Sprite sprite, RectTransform target, Vector2 offset, float scale)
        {
            if (image == null)
            {
                // Falls back to the Image on the same object when none was assigned.
                image = GetComponent<Image>();
            }
            image.sprite = sprite;
            RectTransform rect = transform as RectTransform;
            rect.SetParent(target, false);
            // The offset is a normalized anchor on the target: (1, 0.5) pins the prompt to the
            // target's right middle, and a zero anchoredPosition puts the pivot exactly there.
            rect.anchorMin = offset;
            rect.anchorMax = offset;
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one * scale;
        }
    }

    // Put on the HUD root: initializes every view and element below it (active or not) once, after their Awake. As in
    // Unity, a view initializes with its object active (what it looks up below itself, a layout group, is found only
    // there): a hidden view or element is shown for its initialization and hidden again after.
    public class HUDInitializer : MonoBehaviour
    {
        private void Start()
        {
            System.Collections.Generic.List<GameObject> shown = new System.Collections.Generic.List<GameObject>();
            // Objects this pass turns on, so that exactly these are turned off again at the end.
            foreach (Component component in GetComponentsInChildren<Component>(true))
            {
                if (!(component is IHUDInitializable) && !(component is HUDControllableElement))
                {
                    continue;
                }
                // Climbs from the component until its object is active in the hierarchy, turning
                // on each object that is off itself. For an off A holding B holding element C,
                // only A is turned on and recorded.
                for (Transform t = component.transform; !t.gameObject.activeInHierarchy; t = t.parent)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        shown.Add(t.gameObject);
                        t.gameObject.SetActive(true);
                    }
                }
            }
            // Views and other initializables run first, elements after, all while the branch is
            // active.
            foreach (IHUDInitializable initializable in GetComponentsInChildren<IHUDInitializable>(true))
            {
                if (!initializable.DontInitialize)
                {
                    initializable.Initialize();
                }
            }
            // TryInitialize skips elements already initialized, such as one a view initialized
            // above.
            foreach (HUDControllableElement element in GetComponentsInChildren<HUDControllableElement>(true))
            {
                element.TryInitialize();
            }
            foreach (GameObject hidden in shown)
            {
                hidden.SetActive(false);
            }
        }
    }

    [Serializable]
    public struct HUDButtonTransition
    {
        public GameObject active;
        public GameObject inactive;
        public GameObject selected;
        public GameObject marked;
    }
}
