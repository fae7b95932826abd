using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    /// <summary>
    /// Contains HUDPanelElements. The root of all HUDPanelElements.
    ///
    /// This can be inherited to lay out elements in varying ways.
    /// <para></para>
    /// 
    /// Think of Carousels from video games, that's what this is for.
    /// </summary>
    public class HUDPanelView : HUDControllableElement
    {
        // == PUBLIC VARIABLE(S) ==
        /// <summary>What is the currently selected panel?</summary>
        public HUDPanel CurrentPanel
        {
            get
            {
                // Returns null when there are no panels, for example after ClearContents leaves
                // index 0 over an empty list.
                if (_currentPanel < 0 || _currentPanel >= _panels.Count)
                {
                    return null;
                }

                return _panels[_currentPanel];
            }
        }
        
        // == COMPONENT(S) ==
        /// <summary>Where do the panels appear?</summary>
        [SerializeField] private RectTransform viewport;

        /// <summary>Panel switch indicator</summary>
        [SerializeField] private HUDPanelSwitchSlider panelSwitch; 
        
        // == PRIVATE VARIABLE(S) ==
        /// <summary>What panels contain those elements?</summary>
        private List<HUDPanel> _panels;

        /// <summary>Easy access for elements</summary>
        private List<HUDPanelElement> _elements;
        
        /// <summary>What is the index of currently selected panel?</summary>
        private int _currentPanel;

        /// <summary>Protect for double init</summary>
        private bool _wasInitialized;

        /// <summary>
        /// Set by RefreshNavigation and consumed in the next Update, so several requests in one
        /// frame cause one refresh.
        /// </summary>
        private bool _navigationRefreshQueued;

        /// <summary>How many elements fit in one panel</summary>
        private int panelCapacity;
        
        // == INIT ==
        /// <summary>Setup data this will need to function before anything is added</summary>
        private void InitializeData()
        {
            // Initialize may run more than once. The lists are created only once, so existing
            // contents survive.
            if (_wasInitialized)
            {
                return;
            }

            _wasInitialized = true;

            _panels = new List<HUDPanel>();
            _elements = new List<HUDPanelElement>();
        }
        
        public override void Initialize()
        {
            base.Initialize();
            InitializeData();
        }

        public override void Activate()
        {
            // Subscribed here and unsubscribed in Deactivate. The two must stay paired, or the
            // handlers would fire twice.
            Events.UI.Input.OnAction.Subscribe("Switch2Left", SlideLeft);
            Events.UI.Input.OnAction.Subscribe("Switch2Right", SlideRight);
            
            // Resets the index only. Panel positions are whatever the last AddElement or
            // ChangePanel left.
            _currentPanel = 0;
        }
        
        public override void Deactivate()
        {
            Events.UI.Input.OnAction.Unsubscribe("Switch2Left", SlideLeft);
            Events.UI.Input.OnAction.Unsubscribe("Switch2Right", SlideRight);

            // Deactivation empties the view, so elements have to be added again after each
            // Activate.
            ClearContents();
        }

        // === FREQUNT CALL(S) ===
        private void Update()
        {
            // IF we wanted to refresh navigation
            if (_navigationRefreshQueued)
            {
                // Reset it
                _navigationRefreshQueued = false;
                
                // And do it
                RefreshNavigation_Inner();
            }
        }
        
        /// <summary>Redetermine how navigation works, as panel contents change, this is necessary</summary>
        public void RefreshNavigation()
        {
            // IF there's nothing to refresh
            if (_elements.Count == 0)
            {
                // Don't refresh
                return;
            }
            
            // We should refresh this frame
            _navigationRefreshQueued = true;
        }
        
        // Actual logic for above
        private void RefreshNavigation_Inner()
        {
            // For all panels inside
            for (int i = 0 ; i < _panels.Count ; ++i)
            {
                _panels[i].RefreshNavigation();
            }
        }
        
        // === GETTER(S) AND SETTER(S) ===

        /// <summary>Wipe all panels inside this view, clean of objects, and panels</summary>
        public void ClearContents()
        {
            for (int i = 0 ; i < _panels.Count ; ++i)
            {
                // Disposed before going back to the pool, so a reused panel starts empty.
                _panels[i].Dispose();
                
                // Return to pool
                ObjectPool.ReturnToPool(_panels[i].Poolable);
            }
            
            _panels.Clear();
            _elements.Clear();
            _currentPanel = 0;
        }

        /// <summary>
        /// Add an element to this view. This will create more panels, if there isn't enough room for the element.
        /// </summary>
        public void AddElement(HUDPanelElement element)
        {
            // Elements fill panels in order. A new panel is created only when every existing one
            // is full.
            for (int i = 0 ; i < _panels.Count ; ++i)
            {
                // Assign to first non-full panel
                if (!_panels[i].IsFull)
                {
                    _panels[i].AddElement(element);
                    _elements.Add(element);

                    // The element is initialized after it sits in both a panel and _elements, so
                    // it can find its place.
                    element.Initialize(this);
                    
                    return;
                }
            }
            
            // Otherwise create a new panel
            HUDPanel panel = ObjectPool.GetFromPool("UI_Panel").GetComponent<HUDPanel>();
            
            // Parent
            panel.transform.SetParent(viewport);
            panel.transform.LocalReset();

            if (panelCapacity == 0)
            {
                // Computed once, from the first element that forces a panel, by integer division.
                // For example, a 600-high viewport and 140-high elements give 4. Later elements
                // are assumed to be the same height.
                panelCapacity = (int)(viewport.rect.height / element.GetComponent<RectTransform>().rect.height);
            }
            
            // Init
            panel.Initialize(viewport, panelCapacity);
            
            // Save
            _panels.Add(panel);

            // Keeps the switch indicator's count equal to _panels.Count.
            panelSwitch.SetPanelCount(_panels.Count);
            
            // Assign
            panel.AddElement(element);
            _elements.Add(element);
            
            element.Initialize(this);
            
            // IF this isn't the first panel, slide it to the right so it can enter view
            if (_panels.Count != 1)
            {
                 // Make it slide to right immediately, so that it can slide to center gradually later
                panel.Slide(HUDPanel.SlideDirection.Right, true);
            }
            else
            {
                // Current panel starts at automatic element, so that player isn't moving cursor back after first menu open
                _panels[_currentPanel].SelectElement(0);
            }
        }

        // == NAVIGATION ==
        public void SlideLeft(string action, InputAction.CallbackContext context)
        {
            // What panel we're going to?
            int newIndex = _currentPanel - 1;
            
            // IF there is no such panel
            if (newIndex < 0)
            {
                // Stop
                return;
            }
            
            // Change panel
            ChangePanel(newIndex);

            // Show that this happened
            panelSwitch.Switch(HUDPanelSwitchSlider.SwitchDirection.Left);
        }
        
        /// <summary>
        /// Neither direction wraps: left stops at panel 0 and right stops at the last panel.
        /// </summary>
        public void SlideRight(string action, InputAction.CallbackContext context)
        {
            // What panel we're going to?
            int newIndex = _currentPanel + 1;

            // IF there is no such panel
            if (newIndex > _panels.Count - 1)
            {
                // Stop
                return;
            }
            
            // Change panel
            ChangePanel(newIndex);

            // Show that this happened
            panelSwitch.Switch(HUDPanelSwitchSlider.SwitchDirection.Right);
        }
        
        /// <summary>This changes panel to another one instead, and refreshes viewport visuals</summary>
        public void ChangePanel(int index, bool immediate = false, bool slideAll = false)
        {
            // IF we don't wanna reset panel positions
            if (!slideAll)
            {
                // IF we're going to the right of current panel
                if (index > _currentPanel)
                {
                    // For all panels between current and target
                    // set them to the left (as we're sliding in the right)
                    for (int i = _currentPanel ; i < index ; ++i)
                    {
                        // Without slideAll, only the panels passed over move. Panels outside that
                        // span are assumed to already be on the correct side.
                        _panels[i].Slide(HUDPanel.SlideDirection.Left, immediate);
                    }

                    // Set target panel at center
                    _panels[index].Slide(HUDPanel.SlideDirection.Center, immediate);
                }
                // IF we're going left from current, or staying center
                else
                {
                    // The target panel is centred even when the index is unchanged.
                    _panels[index].Slide(HUDPanel.SlideDirection.Center, immediate);

                    // For all panels between target and current
                    // set them to the right (as we're sliding in the left)
                    for (int i = index + 1 ; i <= _currentPanel ; ++i)
                    {
                        _panels[i].Slide(HUDPanel.SlideDirection.Right, immediate);
                    }
                }
            }
            // IF we DO want to slide all panels
            else
            {
                // Every panel is placed relative to the index. This is used when jumping to a
                // panel whose neighbours may be anywhere.
                for (int i = 0 ; i < _panels.Count ; ++i)
                {
                    // IF panel is before index
                    if (i < index)
                    {
                        _panels[i].Slide(HUDPanel.SlideDirection.Left, immediate);
                    }
                    // IF panel is after index
                    else if (i > index)
                    {
                        _panels[i].Slide(HUDPanel.SlideDirection.Right, immediate);
                    }
                    else
                    {
                        _panels[index].Slide(HUDPanel.SlideDirection.Center, immediate);
                    }
                }
            }

            // IF same panel, selection stays as it is
            if (_currentPanel == index)
            {
                // Positions have been refreshed, but the selection is left as it is.
                return;
            }
            
            // IMPORTANT: Only do after all checks
            // Deselect current panel's element
            _panels[_currentPanel].Deselect();

            // Deselect has to use the old index, so it must come before this assignment.
            _currentPanel = index;

            // IMPORTANT: Only set current after all checks
            // Very useful for selections outside any element
            _panels[_currentPanel].SelectElement(0);
        }

        /// <summary>Selection occurred outside of any element</summary>
        public void OnOutsideSelection(HUDPanelElement element)
        {
            // If no panel holds the element, nothing changes.
            for (int i = 0 ; i < _panels.Count ; ++i)
            {
                // IF this panel contains element, focus to it
                if (_panels[i].ContainsElement(element))
                {
                    // Focus to that panel, immediately
                    ChangePanel(i, true, true);
                    
                    return;
                }
            }
        }

        /// <summary>
        /// The view itself takes no selection or input. The panels and their elements handle them.
        /// </summary>
        public override void Deselect()
        {
            
        }

        public override void OnAction(InputAction.CallbackContext context)
        {
            
        }

        public override void OnInput(string id, InputAction.CallbackContext context)
        {
            
        }
        
        #region Unecessary overrides

        public override void Refresh()
        {
            
        }

        public override void Select(bool withMouse)
        {
            
        }
        #endregion
    }
}
