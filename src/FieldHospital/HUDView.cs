namespace FieldHospital
{
    using System;
    using System.Collections.Generic;
    using Base;
    using FMOD.Studio;
    using FMODUnity;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;

    /// <summary> Base class for entire HUD menus which encompass different subviews. </summary>
    public abstract class HUDView : HUDViewBase, IHUDInitializable
    {
        /// <summary> An array of all subviews to this menu, which can be switched between. </summary>
        [SerializeField]
        protected HUDView[] subViews;

        /// <summary> The view that was active before the last switch of a subview, so we can go back to it. </summary>
        private HUDView previousView;

        /// <summary> The amount of subviews that count when switching between them with input. </summary>
        [SerializeField]
        protected int mainSubViews;

        /// <summary>
        /// Child views get this view as parent in Awake. They are activated, deactivated and given
        /// input together with this view.
        /// </summary>
        [SerializeField]
        private HUDViewChild[] childrenViews;

        /// <summary> Toggle effects to play when the view is activated. </summary>
        [SerializeField]
        private HUDToggleEffect[] activateEffects;

        /// <summary> Toggle effects to play when the view is deactivated. </summary>
        [SerializeField]
        private HUDToggleEffect[] deactivateEffects;

        /// <summary> If the subviews of the active view should be refreshed instead (ie. when the other panels keep track of data). </summary>
        [SerializeField]
        private bool viewRefreshesSubviews;

        /// <summary> The parent to nested subviews under, special behaviour set in inspector for panels. </summary>
        [SerializeField]
        protected HUDView nestedSubviewParent;

        [SerializeField]
        [Header("Default is 0.4sec for value 0")]
        private float inputBlockTime;

        [SerializeField]
        private HUDButton btnPrevSubview;

        [SerializeField]
        private HUDButton btnNextSubview;

        [SerializeField]
        protected HUDSubviewCycler _subviewCycler;

        [SerializeField]
        protected string mainViewName;
        /// <summary>
        /// Static, so it is shared by all views. Set at the start of Activate and cleared in
        /// ActivateInner once effects and subview toggles have finished.
        /// </summary>
        protected static HUDView PendingActivation;
        private HUDView _temporaryNestedSubviewParent;
        protected HUDView parent;
        protected HUDView subParent;
        protected HUDView caller;
        protected int _activeSubView;
        /// <summary>
        /// True while toggle effects are playing. Update polls them and finishes the transition
        /// once they are ready.
        /// </summary>
        private bool _activating;
        private bool _deactivating;
        /// <summary>
        /// Used with InputBlockTime to ignore actions right after activation.
        /// </summary>
        private float _activationTime;
        protected HUDDraggable _currentDraggable;
        /// <summary>
        /// Set when finishing a transition must also wait for the active subview's own transition.
        /// </summary>
        private bool _waitingForSubviewToggle;

        /// <summary> Whether this panel is a small tab panel which is not fullscreen. </summary>
        protected virtual bool IsSideView => false;

        /// <summary> Whether this view remembers its caller and goes back to it when deactivated. </summary>
        protected virtual bool RememberCaller => false;

        /// <summary> The subview these subviews should have activated by default. </summary>
        protected virtual int DefaultSubView => 0;

        /// <summary> Should this view block selection for all AI characters. </summary>
        protected virtual bool ViewBlockSelection => true;

        /// <summary> Does this view block zooming with camera, regardless of current subview state. </summary>
        protected virtual bool ViewBlocksZooming => true;

        /// <summary> Whether the view deactivates keyword support on actions. </summary>
        public virtual bool BlocksRadials => false;

        /// <summary> Whether the view deactivates DPad Radial support. </summary>
        public virtual bool BlocksDPadRadials => false;

        /// <summary> Whether activating this view should try to active its default subview. </summary>
        protected virtual bool ShouldActivateDefaultSubview => true;

        /// <summary> Whether it should select the default control when it becomes the current view instead of doing so when it's activated. </summary>
        protected virtual bool SelectDefaultControlWhenBecomingCurrent => true;

        /// <summary> Name of the view. </summary>
        public string ViewName => mainViewName;

        /// <summary> Gets the toggle effects to play when the view is activated. </summary>
        public IEnumerable<HUDToggleEffect> ActivateEffects => activateEffects;

        /// <summary> Gets the toggle effects to play when the view is deactivated. </summary>
        public IEnumerable<HUDToggleEffect> DeactivateEffects => deactivateEffects;

        /// <summary> Time it takes until an action input is registered by the view, after the view is activated. </summary>
        private float InputBlockTime => Mathf.Approximately(inputBlockTime, 0) ? 0.4f : inputBlockTime;

        /// <summary> The view that is marked as currently active. </summary>
        public static HUDView Current { get; protected set; }

        /// <summary> Gets the parent to nested subviews under, special behaviour set in inspector for panels. </summary>
        public HUDView NestedSubviewParent {
            get {
                // A temporary override wins until DeactivateInner clears it.
                if (_temporaryNestedSubviewParent != null)
                {
                    return _temporaryNestedSubviewParent;
                }

                return nestedSubviewParent;
            }
        }

        /// <summary> The parent of this view, which is activated when this view is deactivated. </summary>
        public HUDView Parent => parent;

        /// <summary> The non-nested main view that this subview belongs to, which needs to be active for this subview to be active too. </summary>
        public HUDView SubParent => subParent;

        /// <summary> The method which is called in the event of the Prev button being pressed. </summary>
        protected virtual Action OnPrevButton => subParent.PreviousSubview;

        /// <summary> The method which is called in the event of the Next button being pressed. </summary>
        protected virtual Action OnNextButton => subParent.NextSubview;

        /// <summary>
        /// Not interactible while this view or its active subview is still activating or
        /// deactivating.
        /// </summary>
        public override bool IsInteractible => IsCurrent && !_activating && !_deactivating && !SubviewToggling;

        /// <summary>
        /// A subview counts as current when its owning view is current, checked up the subParent
        /// chain.
        /// </summary>
        public bool IsCurrent => this == Current || (subParent != null && subParent.IsCurrent);

        /// <summary>
        /// Null when _activeSubView is -1, which means no subview is active.
        /// </summary>
        protected HUDView ActiveSubview => SubViewActive ? subViews[_activeSubView] : null;

        protected bool SubViewActive => _activeSubView >= 0;

        private bool SubviewToggling => SubViewActive && (ActiveSubview._deactivating || ActiveSubview._activating);

        /// <summary>
        /// Runs in Awake so child views know their parent before Initialize or Activate.
        /// </summary>
        public virtual void Awake()
        {
            for (var i = 0; i < childrenViews.Length; i++)
            {
                childrenViews[i].AssignParent(this);
            }
        }

        //_____________________ ACTIVATE & DEACTIVATE ________________________
        public override void Initialize()
        {
            base.Initialize();


            _activeSubView = -1;
            hoveredOverScrollView = null;

            // aggregate subview parent to this
            for (var i = 0; i < subViews.Length; i++)
            {
                // Subviews point back to this view through subParent and have no parent. When one
                // deactivates, DeactivateInner therefore never activates a parent for it.
                subViews[i].subParent = this;
                subViews[i].parent = null;
            }

            // A view whose subParent is already set skips the parent lookup. That holds only if
            // its owning view initialized first.
            if (subParent == null && transform.parent != null)
            {
                // The search starts from transform.parent so that this view's own component is not
                // found.
                parent = transform.parent.GetComponentInParent<HUDView>();
            }

            if (btnPrevSubview != null)
            {
                btnPrevSubview.SetOnClick(OnPrevButton);
            }

            if (btnNextSubview != null)
            {
                btnNextSubview.SetOnClick(OnNextButton);
            }

            if (_subviewCycler == null)
            {
                _subviewCycler = GetComponentInChildren<HUDSubviewCycler>();
                // Only a cycler found here is initialized. One assigned in the inspector is left
                // as it is.
                if (_subviewCycler != null) _subviewCycler.Initialize();
            }
        }

        protected override void Update()
        {
            base.Update();

            // Checked every frame. Activation finishes only when every activate effect is ready
            // and, if flagged, the active subview has finished toggling.
            if (_activating)
            {
                foreach (var effect in activateEffects)
                {
                    if (!effect.IsReady) return;
                }

                if (_waitingForSubviewToggle && SubviewToggling) return;

                _waitingForSubviewToggle = false;

                ActivateInner();
            }
            else if (_deactivating)
            {
                foreach (var effect in deactivateEffects)
                {
                    if (!effect.IsReady) return;
                }

                if (_waitingForSubviewToggle && SubviewToggling) return;

                _waitingForSubviewToggle = false;

                DeactivateInner();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (Current == this) Current = null;
            Base.Events.Generic.OnLanguageChanged -= OnLanguageRefresh;
            Base.Events.Generic.OnControllerStateChange -= OnControllerStateChange;

            if (_cachedMappings != null) _cachedMappings = null;
        }

        /// <summary> Activates the whole view and its subviews. If any activating effects are set, plays them before activating. </summary>
        public override void Activate()
        {
            // Only the first view opened sets cursor selection blocking. Views opened on top of it
            // keep that setting.
            if (Current == null) PlayerCursorController.HUDBlockSelection = ViewBlockSelection;

            // Reopening during a close forces the close effects off and cancels the deactivation.
            if (_deactivating)
            {
                for (var i = 0; i < deactivateEffects.Length; i++)
                {
                    deactivateEffects[i].ForceOff();
                }
            }

            _deactivating = false;

            // A repeated Activate while activation is still running is ignored.
            if (_activating) return;

            PendingActivation = this;

            PreActivate();

            // A side view attaches to whatever view is current and drops it again in
            // DeactivateInner.
            if (IsSideView) subParent = Current;

            // Remembers the current view as caller only when that view is not this view, its
            // parent or its subParent.
            if (RememberCaller && Current != null && Current != this && parent != Current && subParent != Current)
                caller = Current;

            // Read before SetActive(true). An object that was already active still goes through
            // the _activating path, so it finishes a frame later in Update even with no effects.
            var isActiveSelf = gameObject.activeSelf;
            gameObject.SetActive(true);

            // Only top-level views become Current. Another top-level view is closed first, unless
            // this view sits under it or remembers a caller.
            if (subParent == null)
            {
                if (!RememberCaller && Current != null && Current != this && !transform.IsAmongChildrenOf(Current.transform))
                {
                    Current.Deactivate();
                }

                if (ViewBlocksZooming) CameraMainControls.ZoomingBlocked = true;

                // Raised only on the change from no open view to one. DeactivateInner raises false
                // when Current becomes null again.
                if (Current == null)
                {
                    Events.UI.Other.OnSelectionHUDToggle.Invoke(true);
                }

                Current = this;

                if (caller) caller.OnStopBeingCurrent();
            }

            if (BlocksRadials || BlocksDPadRadials) Events.UI.Radials.OnForceRadialClose.Invoke();

            if (isActiveSelf || activateEffects.Length != 0)
            {
                _activating = true;

                for (var i = 0; i < activateEffects.Length; i++)
                {
                    activateEffects[i].Activate();
                }
            }

            ActivateInnerInitial();

            _activationTime = Time.unscaledTime;

            Events.UI.Other.OnUIToggle.Invoke(ViewName, true);

            // Removing before adding keeps repeated Activate calls from subscribing twice.
            Base.Events.Generic.OnLanguageChanged -= OnLanguageRefresh;
            Base.Events.Generic.OnLanguageChanged += OnLanguageRefresh;
        }

        /// <summary>
        /// Order: OnActivate, becoming current, HUD elements, default subview, child views, then
        /// Refresh. If effects or a subview are still toggling, ActivateInner waits for Update.
        /// </summary>
        private void ActivateInnerInitial()
        {
            hoveredOverScrollView = null;
            OnActivate();

            OnBecomeCurrent();

            if (_hudElements != null)
                for (var i = 0; i < _hudElements.Length; i++)
                {
                    if (_hudElements[i].gameObject.activeInHierarchy && _hudElements[i].ParentView == this)
                        _hudElements[i].Activate();
                }

            if (ShouldActivateDefaultSubview)
                ActivateSubView(DefaultSubView, true);
            for (var i = 0; i < childrenViews.Length; i++)
            {
                if (childrenViews[i].enabled)
                {
                    childrenViews[i].Activate();
                }
            }

            Refresh();

            if (SubviewToggling || _activating)
            {
                _waitingForSubviewToggle = true;
                return;
            }

            ActivateInner();
        }

        private void ActivateInner()
        {
            _activating = false;
            TrySelectDefaultControl();
            PostActivate();
            PendingActivation = null;
        }

        /// <summary> Deactivates the whole view and its subviews recursively, finally disabling the gameobject. If any deactivating effects are set, plays them before deactivating. </summary>
        public override void Deactivate()
        {
            // While the active subview has a nested parent, closing returns to that subview and
            // keeps this view open.
            if (ActiveSubview != null && ActiveSubview.NestedSubviewParent != null)
            {
                ActivateSubView(ActiveSubview.NestedSubviewParent);
                return;
            }

            _activating = false;

            if (_deactivating) return;

            PreDeactivate();

            Base.Events.Generic.OnLanguageChanged -= OnLanguageRefresh;

            // Deactivate effects play only when the object is active. An inactive view goes
            // straight through.
            if (gameObject.activeSelf && deactivateEffects.Length != 0)
            {
                _deactivating = true;

                for (var i = 0; i < deactivateEffects.Length; i++)
                {
                    deactivateEffects[i].Activate();
                }
            }

            DeactivateInnerInitial();

            // Control helpers go back to the pool on every deactivation and are rebuilt on the
            // next use.
            foreach (var kv in _controlHelpers)
            {
                ObjectPool.ReturnToPool(kv.Value.Poolable);
            }

            _controlHelpers.Clear();

            Events.UI.Other.OnUIToggle.Invoke(ViewName, false);
        }

        private void DeactivateInnerInitial()
        {
            Select(null);

            OnDeactivate();

            if (SubViewActive)
            {
                ActiveSubview.Deactivate();
            }

            for (var i = 0; i < childrenViews.Length; i++)
            {
                if (childrenViews[i].enabled) childrenViews[i].Deactivate();
            }

            if (_hudElements != null)
                for (var i = 0; i < _hudElements.Length; i++)
                {
                    if (_hudElements[i].gameObject.activeInHierarchy && _hudElements[i].ParentView == this)
                        _hudElements[i].Deactivate();
                }

            if (SubviewToggling || _deactivating)
            {
                _waitingForSubviewToggle = true;
                return;
            }

            DeactivateInner();
        }

        /// <summary>
        /// Decides what becomes current next: a still-active caller first, otherwise the parent is
        /// reactivated, otherwise Current is cleared.
        /// </summary>
        private void DeactivateInner()
        {
            _deactivating = false;

            var differentView = false;

            if (caller != null && caller.gameObject.activeSelf)
            {
                Current = caller;
                differentView = true;
            }
            else if (parent != null)
            {
                parent.Activate();
            }
            else if (Current == this)
            {
                Current = null;
                CameraMainControls.ZoomingBlocked = false;
                Events.UI.Other.OnSelectionHUDToggle.Invoke(false);
            }

            // Cleared so that a later close of this view does not return to an old caller.
            caller = null;

            OnStopBeingCurrent();

            if (differentView) Current.OnBecomeCurrent();

            if (Current != null && !Current.ViewBlocksZooming) CameraMainControls.ZoomingBlocked = false;

            // Ends any drag in progress before the object is disabled.
            if (_currentDraggable) _currentDraggable.OnDragEnd();

            gameObject.SetActive(false);

            _temporaryNestedSubviewParent = null;

            if (IsSideView) subParent = null;

            PostDeactivate();

            // Only when no view remains open are UI deactivation announced and cursor selection
            // unblocked.
            if (Current == null)
            {
                Events.UI.Other.OnUIDeactivated.Invoke();
                PlayerCursorController.HUDBlockSelection = false;
            }
        }

        /// <summary> Tries to select this view's default control. </summary>
        protected void TrySelectDefaultControl()
        {
            // Default control selection applies only while a gamepad is in use.
            if (!PlayerAgentBase.GamepadInUse) return;

            if (DefaultControl != null)
            {
                // Skips reselecting when the current control already holds the EventSystem
                // selection.
                if (currentControl == null || EventSystem.current.currentSelectedGameObject != currentControl.gameObject)
                    DefaultControl.ForceSelect();
            }
        }

        /// <summary> Invokes this methods on any children that are to be activated immediately with the main view. </summary>
        public virtual void OnBecomeCurrent()
        {
            // Removing before adding keeps a view that becomes current repeatedly from subscribing
            // twice.
            Base.Events.Generic.OnControllerStateChange -= OnControllerStateChange;
            Base.Events.Generic.OnControllerStateChange += OnControllerStateChange;

            if (SelectDefaultControlWhenBecomingCurrent)
            {
                TrySelectDefaultControl();
            }

            if (SubViewActive) ActiveSubview.OnBecomeCurrent();
        }

        public virtual void OnStopBeingCurrent()
        {
            ResetLastPressed();
            Base.Events.Generic.OnControllerStateChange -= OnControllerStateChange;
            if (SubViewActive) ActiveSubview.OnStopBeingCurrent();
        }

        private void OnControllerStateChange()
        {
            TrySelectDefaultControl();
        }

        public override void Refresh()
        {
            if (viewRefreshesSubviews)
            {
                // With viewRefreshesSubviews set, a refresh flows down to the active subview.
                // Otherwise a subview refreshes its owner, but not an owner that refreshes
                // subviews, which would bounce the call back and forth.
                if (_activeSubView > -1)
                {
                    subViews[_activeSubView].Refresh();
                }
            }
            else if (subParent != null && !subParent.viewRefreshesSubviews)
            {
                subParent.Refresh();
            }

            OnRefresh();

            if (_hudElements != null)
                for (var i = 0; i < _hudElements.Length; i++)
                {
                    if (_hudElements[i].gameObject.activeInHierarchy)
                        _hudElements[i].Refresh();
                }
        }

        /// <summary> Invoked when the language was changed during runtime. </summary>
        protected virtual void OnLanguageRefresh()
        {
            Refresh();
        }

        protected abstract void OnRefresh();
        protected abstract void OnActivate();
        protected abstract void OnDeactivate();

        protected virtual void PreActivate() { }
        protected virtual void PreDeactivate() { }

        protected virtual void PostActivate() { }
        protected virtual void PostDeactivate() { }


        //_____________________ SUBVIEWS ________________________

        /// <summary> Activates a subview, deactivating any active subview this view had. </summary>
        public void ActivateSubView(HUDView subview)
        {
            if (!IsSubviewAvailable(subview)) return;

            var subviewID = GetSubviewID(subview);
            if (subviewID > -1) ActivateSubView(subviewID);
        }

        /// <summary> Activates a subview, deactivating any active subview this view had. </summary>
        public void ActivateSubView(string name)
        {
            foreach (var view in subViews)
            {
                if (view.mainViewName == name)
                {
                    ActivateSubView(view);
                }
            }
        }

        public void ForceActivateSubview(HUDView subview)
        {
            if (!IsSubviewAvailable(subview)) return;

            var subviewID = GetSubviewID(subview);
            if (subviewID > -1) ActivateSubView(subviewID, true);
        }

        private int GetSubviewID(HUDView subview)
        {
            for (var i = 0; i < subViews.Length; i++)
            {
                if (subViews[i] == subview) return i;
            }

            return -1;
        }

        /// <summary> Activates a subview, but saves the previous one to go back to it. </summary>
        public void ActiveSubViewAndSavePrevious(HUDView subview)
        {
            previousView = ActiveSubview;
            ActivateSubView(subview);
        }

        /// <summary> Switches to the view saved as previous to another subview. </summary>
        public void BackToPreviousView()
        {
            if (previousView != null) ActivateSubView(previousView);
        }

        /// <summary> Returns to the subview parent by deactivating this view and activating the parent. </summary>
        public void BackToSubViewParent()
        {
            if (subParent != null)
            {
                Deactivate();
                subParent.Activate();
            }
        }

        protected int GetSubViewIndex(HUDView subview)
        {
            for (var i = 0; i < subViews.Length; i++)
            {
                if (subViews[i] == subview) return i;
            }

            return -1;
        }

        protected virtual bool AmIAvailableAsSubview => true;

        /// <summary>
        /// The subview itself decides whether it can be shown.
        /// </summary>
        protected virtual bool IsSubviewAvailable(HUDView subview) => subview.AmIAvailableAsSubview;

        /// <summary> Activates a subview, deactivating any active subview this view had. </summary>
        public virtual void ActivateSubView(int index, bool force = false)
        {
            // With no subviews the index stays -1.
            if (subViews.Length == 0)
            {
                _activeSubView = -1;
                return;
            }

            if (index < 0 || index >= subViews.Length) return;

            if (!IsSubviewAvailable(subViews[index])) return;

            // The same index is ignored unless forced, as on activation of the default subview.
            if (!force && _activeSubView == index) return;

            // The old subview starts deactivating before the new one activates.
            if (_activeSubView > -1) subViews[_activeSubView].Deactivate();

            _activeSubView = index;
            subViews[_activeSubView].Activate();

            if (_subviewCycler != null) _subviewCycler.ToggleSubviewImage(index);
        }

        protected HUDView GetSubView(int index) => subViews[index];

        /// <summary> Returns whether prev/next tabs commands need confirmation instead of direct switch, if the active tab has unsaved data. </summary>
        protected virtual bool NeedsConfirmation()
        {
            return ActiveSubview && ActiveSubview.NeedsConfirmation();
        }

        /// <summary> Asks for confirmation if the prev/next tab change should be done, if the active tab has unsaved data. </summary>
        protected virtual void QueryConfirmation(Action confirmedHandle)
        {
            if (ActiveSubview) ActiveSubview.QueryConfirmation(confirmedHandle);
            else confirmedHandle?.Invoke();
        }

        public void NextSubview() => NextSubview(false);

        public void PreviousSubview() => PreviousSubview(false);

        private void NextSubview(bool force)
        {
            if (subViews.Length == 0) return;

            // Cycling covers only the first mainSubViews entries. From a subview beyond them, the
            // prev and next inputs do nothing.
            if (_activeSubView >= mainSubViews)
            {
                return;
            }

            // After confirmation this method runs again with force set, so the check is not
            // repeated.
            if (!force && NeedsConfirmation())
            {
                QueryConfirmation(() => NextSubview(true));
                return;
            }

            var index = _activeSubView;

            // Wraps and skips unavailable subviews. With mainSubViews 3 and index 2 active, it
            // moves to 0. If it comes back to the active index, nothing switches.
            do
            {
                index++;
                if (index >= mainSubViews) index = 0;
            } while (!IsSubviewAvailable(subViews[index]));

            if (index == _activeSubView) return;

            ActivateSubView(index);
            SceneAudioManager.Play2DSound("UI_TabRight");
        }

        private void PreviousSubview(bool force)
        {
            if (subViews.Length == 0) return;

            if (_activeSubView >= mainSubViews)
            {
                return;
            }

            if (!force && NeedsConfirmation())
            {
                QueryConfirmation(() => PreviousSubview(true));
                return;
            }

            var index = _activeSubView;

            do
            {
                index--;
                // Wraps to the last main subview. With mainSubViews 3 and index 0 active, it moves
                // to 2.
                if (index < 0) index = mainSubViews - 1;
            } while (!IsSubviewAvailable(subViews[index]));

            if (index == _activeSubView) return;

            ActivateSubView(index);
            SceneAudioManager.Play2DSound("UI_TabLeft");
        }

        /// <summary> Sets a new parent to nested subviews under, which will be used by that subview instead of the original parent. </summary>
        public void OverrideNestedSubviewParent(HUDView newParent)
        {
            _temporaryNestedSubviewParent = newParent;
        }

        //_____________________ INPUT ________________________

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // Child views always receive the input and their result is ignored. Then this view is
            // tried, then the active subview.
            for (var i = 0; i < childrenViews.Length; i++)
            {
                if (childrenViews[i].enabled) childrenViews[i].TryInvokeInput(type, context);
            }

            if (base.TryInvokeInput(type, context)) return true;

            if (SubViewActive && ActiveSubview.TryInvokeInput(type, context)) return true;

            return false;
        }

        public override bool TryInvokeOnAction(InputAction.CallbackContext context)
        {
            for (var i = 0; i < childrenViews.Length; i++)
            {
                if (childrenViews[i].enabled) childrenViews[i].TryInvokeOnAction(context);
            }

            if (base.TryInvokeOnAction(context)) return true;

            if (SubViewActive && ActiveSubview.TryInvokeOnAction(context)) return true;

            return false;
        }

        public override void OnAction(InputAction.CallbackContext context)
        {
            // Actions are ignored for InputBlockTime after activation. With the default 0.4 s, a
            // view activated at 10.0 accepts actions from 10.4.
            if (_activationTime + InputBlockTime > Time.unscaledTime) return;
            base.OnAction(context);
        }

        public override void OnSwitchLeft(InputAction.CallbackContext context)
        {
            if (!context.performed) return;
            // With no main subviews this view has nothing to cycle, so the switch goes to the
            // active subview.
            if (mainSubViews == 0 && SubViewActive)
            {
                subViews[_activeSubView].OnSwitchLeft(context);
            }
            else
            {
                PreviousSubview();
            }
        }

        public override void OnSwitchRight(InputAction.CallbackContext context)
        {
            if (!context.performed) return;

            if (mainSubViews == 0 && SubViewActive)
            {
                ActiveSubview.OnSwitchRight(context);
            }
            else
            {
                NextSubview();
            }
        }

        public override void OnNavigate(InputAction.CallbackContext context)
        {
            if (SubViewActive)
            {
                ActiveSubview.OnNavigate(context);
            }
            else
            {
                base.OnNavigate(context);
            }
        }

        public override void OnMousePos(InputAction.CallbackContext context)
        {
            base.OnMousePos(context);
            if (SubViewActive)
            {
                ActiveSubview.OnMousePos(context);
            }
        }

        public override void OnScrollMouse(InputAction.CallbackContext context)
        {
            base.OnScrollMouse(context);
            if (SubViewActive)
            {
                ActiveSubview.OnScrollMouse(context);
            }
        }

        public virtual void OnDraggableStart(HUDDraggable draggable)
        {
            _currentDraggable = draggable;
        }

        public virtual void OnDraggableDrop(HUDDraggable draggable)
        {
            _currentDraggable = null;
        }

        public virtual void OnDraggableUpdate(HUDDraggable draggable) { }
    }
}
