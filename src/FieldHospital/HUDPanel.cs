using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    /// <summary>
    /// A representation of what is shown on the screen.
    ///
    /// Contains HUDPanelElements, and is controlled by HUDPanelViews.
    /// </summary>
    public class HUDPanel : MonoBehaviour, IAutoPoolable
    {
        #region Enumerator(s)
        // What direction is this currently sliding to?
        public enum SlideDirection {Left, Center, Right};
        #endregion

        // == CONSTANT(S) ==
        /// <summary>How fast this slider slides to its destination?</summary>
        private static float SLIDE_SPEED = 40.0f;

        // == PUBLIC VARIABLE(S) ==
        /// <summary>How many PanelElements can be in this panel</summary>
        public int Capacity {get; private set;}
        
        /// <summary>What element is currently selected (if any)</summary>
        public HUDPanelElement Current
        {
            get
            {
                // Returns null for -1 (no selection) and for an index left over after the element
                // list shrank.
                if (_currentElement < 0 || _currentElement >= _elements.Count)
                {
                    return null;
                }

                return _elements[_currentElement];
            }
        }

        /// <summary>Whether or not this pqnel is full</summary>
        public bool IsFull => _elements.Count >= Capacity;

        // == PRIVATE VARIABLE(S) ==
        /// <summary>What PanelElements are contained in this panel?</summary>
        private List<HUDPanelElement> _elements;

        /// <summary>Easy reference to RectTransform</summary>
        private RectTransform _rectTransform;

        /// <summary>What is this panels target position?</summary>
        private Vector3 _targetPos;
        
        /// <summary>What is the current selected element (index)?</summary>
        private int _currentElement;

        public PoolableObject Poolable { get; private set; }

        // == UNITY CALL(S) ==
        private void Awake()
        {
            // The list is created here, so AddElement, Current and Dispose all need Awake to have
            // run first.
            _elements = new List<HUDPanelElement>();
            _rectTransform = GetComponent<RectTransform>();
        }

        // == INIT ==
        /// <summary>This panel is initialized. Create it's rect based on parent</summary>
        public void Initialize(RectTransform parent, int capacity)
        {
            // Create size based on parent
            _rectTransform.sizeDelta = parent.rect.size;

            // Capacity only feeds IsFull. AddElement itself never checks it.
            Capacity = capacity;

            // -1 means nothing is selected. Current returns null for it.
            _currentElement = -1;
        }

        // == FREQUENT CALL(S) ==
        private void Update()
        {
            // IF this panel is NOT at the destination spot
            if (!_rectTransform.anchoredPosition.Equals((Vector2)_targetPos))
            {
                // Move toward it
                _rectTransform.anchoredPosition = Vector3.MoveTowards
                            (_rectTransform.anchoredPosition, _targetPos, SLIDE_SPEED);
            }
        }

        // === GETTER(S) AND SETTER(S) ===
        /// <summary>Assign an element to this panel</summary>
        public void AddElement(HUDPanelElement element)
        {
            // Reparents only when needed. LocalReset follows SetParent so the reset is relative to
            // this panel.
            if (element.transform.parent != transform)
            {
                element.transform.SetParent(transform);
                element.transform.LocalReset();
            }

            // No duplicate or capacity check is made here. Callers can use ContainsElement and
            // IsFull.
            _elements.Add(element);
        }   

        public bool ContainsElement(HUDPanelElement element)
        {
            return _elements.Contains(element);
        }

        /// <summary>Slide in a direction relative to where the view is</summary>
        public void Slide(SlideDirection direction, bool immediate)
        {
            switch (direction)
            {
                case SlideDirection.Left:
                {
                    // Example: a panel 800 wide targets x = -800, exactly one panel width off to
                    // the left.
                    _targetPos.x = -_rectTransform.sizeDelta.x;
                    break;
                }
                case SlideDirection.Center:
                {
                    _targetPos.x = 0;
                    break;
                }
                case SlideDirection.Right:
                {
                    _targetPos.x = _rectTransform.sizeDelta.x;
                    break;
                }
            }

            // Otherwise Update moves SLIDE_SPEED units per frame, so an 800 wide slide takes 20
            // frames.
            if (immediate)
            {
                _rectTransform.anchoredPosition = _targetPos;
            }
        }

        /// <summary>
        /// Links buttons vertically in a loop: down from the last element goes to the first, and up
        /// from the first goes to the last. With one element, both point to itself.
        /// </summary>
        public void RefreshNavigation()
        {
            // For all elements
            for (int i = 0 ; i < _elements.Count ; ++i)
            {
                // Every element must be a HUDPriorityElement, because any other type gives null
                // here.
                HUDPriorityElement element = _elements[i] as HUDPriorityElement;
                
                // Example with 3 elements: index 2 goes down to 0, and index 0 goes up to 2.
                int nextIndex = (i == _elements.Count - 1) ? 0 : i + 1;
                int previousIndex = (i == 0) ? _elements.Count - 1 : i - 1;

                HUDPriorityElement nextElement = _elements[nextIndex] as HUDPriorityElement;
                HUDPriorityElement previousElement = _elements[previousIndex] as HUDPriorityElement;
                
                // Rebind all buttons
                for (int j = 0 ; j < element.Buttons.Length ; ++j)
                {
                    // Button j is linked to button j of each neighbour, so neighbours need at
                    // least as many buttons.
                    Selectable currentSelectable = element.Buttons[j].Button.Selectable;
                    Navigation nav = currentSelectable.navigation;

                    nav.selectOnDown = nextElement.Buttons[j].Button.Selectable;
                    nav.selectOnUp = previousElement.Buttons[j].Button.Selectable;

                    // Navigation is a struct, so the edited copy must be assigned back.
                    currentSelectable.navigation = nav;
                }
            }
        }

        #region Navigation

        /// <summary>Select a panel element by index</summary>
        public void SelectElement(int index)
        {
            // Selecting the already selected index does nothing, so Select is not called twice.
            if (_currentElement == index)
            {
                return;
            }

            // Indexes past the end are ignored. A negative index deselects the current element and
            // leaves Current null.
            if (index >= _elements.Count)
            {
                return;
            }

            if (Current != null)
            {
                Current.Deselect();
            }

            _currentElement = index;

            if (Current != null)
            {
                Current.Select();
            }
        }   

        /// <summary>Deselect whatever element is currently selected</summary>
        public void Deselect()
        {
            if (Current != null)
            {
                Current.Deselect();
            }

            _currentElement = -1;
        }
        #endregion

        #region Poolable
        /// <summary>Objects in this panel are returned, panel is reset</summary>
        public void Dispose()
        {
            // Elements go back to the pool. _currentElement is kept, but Current returns null once
            // the list is empty.
            for (int i = 0 ; i < _elements.Count ; ++i)
            {
                ObjectPool.ReturnToPool(_elements[i].Poolable);
            }

            _elements.Clear();

            // Only the target is recentred. Update then slides the panel back over the following
            // frames.
            _targetPos.x = 0;
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
        #endregion
    }
}
