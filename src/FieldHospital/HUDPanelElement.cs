using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    /// <summary>
    /// An element contained in a HUDPanelView.
    ///
    /// Includes implementations for controlling HUDControllables, 
    /// among other things.
    /// </summary>
    public abstract class HUDPanelElement : MonoBehaviour, IAutoPoolable, IHUDControl
    {
        /// <summary>
        /// When left empty, the element's own RectTransform is used as the control position.
        /// </summary>
        [SerializeField] private RectTransform overrideControlPosition;

        /// <summary>Position on screen for control knut</summary>
        public RectTransform ControlPos =>
                overrideControlPosition == null ? transform as RectTransform : overrideControlPosition;
        
        /// <summary>Controllable attached to this</summary>
        public HUDControllableElement Controllable { get; private set; }

        /// <summary>Elements controllable selectable</summary>
        public Selectable Selectable => Controllable != null ? Controllable.Selectable : null;
        
        /// <summary>Scale of control knut</summary>
        public float ControlScale => 1.0f;

        /// <summary>Elements button, if it has one</summary>
        public HUDButton Button => Controllable as HUDButton;

        /// <summary>If true, something else is responsible for internal control handling of element</summary>
        public bool DontUseControl => false;
        
        // === COMPONENT(S) ===
        /// <summary>Panel HUD was contained in. Owner of this element</summary>
        protected HUDPanelView parentView;

        /// <summary>Ensure hud parents not doubly initialized</summary>
        private bool everInitialized;
        
        // === INIT ===
        /// <summary>Set up this element. Can be overridden, be sure to call base.</summary>
        public virtual void Initialize(HUDPanelView parentView)
        {
            // parentView must be non-null. Its ParentView becomes the controllable's parent.
            this.parentView = parentView;
            InitializeHUDParent(parentView.ParentView);
        }

        /// <summary>
        /// Can be called directly without Initialize. In that case parentView stays unset, and
        /// OnOutsideSelection cannot forward.
        /// </summary>
        public void InitializeHUDParent(HUDView parentView)
        {
            // IF not initialized
            if (!everInitialized)
            {
                // We're initialized
                everInitialized = true;
            
                // Looked up on this GameObject only, not on children.
                Controllable = GetComponent<HUDControllableElement>();
            
                // Setup controllable element
                if (Controllable)
                {
                    Controllable.Initialize();

                    // Outside selection handlers
                    if (Button)
                    {
                        // Only HUDButton controllables get the outside-selection callback, which
                        // forwards to parentView.
                        Button.SetOnOutsideSelect(OnOutsideSelection);
                    }
                }
                else
                {
                    Debug.LogError(name + " has no Controllable element attached to it! It will not work properly with gameoad.", gameObject);
                }
            }
            
            // Assign new parent
            if (Controllable)
            {
                // Runs on every call, so a reused element follows its new view.
                Controllable.SetParent(parentView);
            }
        }

        /// <summary>Activate this element (when player positions cursor over it, for instance)</summary>
        public virtual void Activate()
        {
            if (Controllable)
            {
                Controllable.Activate();    
            }
        }
        
        /// <summary>Deactivate this element (when player removes cursor from this element)</summary>
        public virtual void Deactivate()
        {
            if (Controllable)
            {
                Controllable.Deactivate();
            }
        }

        // === GETTER(S) AND SETTER(S)
        /// <summary>Is this elements button markable?</summary>
        public bool IsMarkable
        {
            set
            {
                if (Button)
                {
                    Button.Markable = value;   
                }
            }
            // False when there is no button, and the setter is then a no-op.
            get => Button && Button.Markable;
        }

        /// <summary>Is this elements button marked currently?</summary>
        public bool IsMarked
        {
            set
            {
                if (Button)
                {
                    Button.IsMarked = value;   
                }
            }
            get => Button && Button.IsMarked;
        }

        // === CALL(S) ==
        /// <summary>This element is selected</summary>
        public virtual void Select()
        {
            if (Controllable)
            {
                Controllable.ForceSelect();
            }
        }
        
        public abstract void Deselect();
        
        /// <summary>An action has occurred over this element</summary>
        public abstract void OnAction(string id);

        /// <summary>Selection has happened outside this element!</summary>
        private void OnOutsideSelection()
        {
            // Needs Initialize(HUDPanelView) to have set parentView.
            parentView.OnOutsideSelection(this);
        }
        #region Poolable

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
        #endregion
    }
}
