/*
 * Wraps a Unity UI Button so that mouse clicks, gamepad actions and a held pointer all go through
 * one click path (OnClickInner) with tutorial gating, success or failure sounds, optional toggle
 * marking and UnityEvent callbacks. Initialize must run first: it redirects the Button's onClick
 * to OnButtonClicked and resolves the sound names. The ParentView registers the button's own input
 * and shows its helper prompt whenever Refresh runs. Selection, hover and marking changes all end
 * in RefreshVisuals, which toggles the GameObjects in the transition set.
 */
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Events;

namespace FieldHospital
{
    [RequireComponent(typeof(UnityEngine.UI.Button))]
    public class HUDButton : HUDControllableElement, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// UI action name for this button. When InputValid accepts it, the action reaches OnInput
        /// and the shared "Action" is ignored; otherwise the button answers the shared "Action"
        /// instead.
        /// </summary>
        [SerializeField, InputMapping("UI", InputActionType.Button)]
        private string input;
        [SerializeField] private HUDButtonTransition transition;
        [SerializeField] private UnityEvent onClick;
        [SerializeField] private UnityEvent onSelect, onDeselect, onDehover, onFailedClick;

        [SerializeField] private ClickSound buttonClickSound = ClickSound.UIClick, failedSound = ClickSound.UIFailed;

        /// <summary>
        /// A non-empty custom path is played as an FMOD one-shot and takes precedence over the
        /// matching ClickSound enum value.
        /// </summary>
        [SerializeField] private string clickSoundCustom, failedSoundCustom;

        private System.Action onClickCustom;

        private string _clickSound, _failedSound;

        public Button Button => Selectable as Button;
        /// <summary>
        /// ForceUnusable overrides ShouldBeUsable. An unusable button still runs OnClickInner, but
        /// it plays the failed sound and fires onFailedClick.
        /// </summary>
        public bool Usable => !ForceUnusable && ShouldBeUsable();

        public bool Interactable { get => Button.interactable; set => Button.interactable = value; }

        public bool LongPress = false;
        private float _pressedTimer = 0f;
        /// <summary>
        /// Long-press repeat timing in unscaled seconds: the first repeat comes after 0.5 s, and
        /// each later one comes 0.1 s after the previous.
        /// </summary>
        private const float _pressedTimerMaxInitial = 0.5f;
        private const float _pressedTimerMaxConsecutive = 0.1f;
        private bool isPressed = false;
        /// <summary>
        /// Becomes true after the first long-press repeat, which switches Update to the shorter
        /// interval.
        /// </summary>
        private bool initial = false;
        /// <summary>
        /// Tracks whether the pointer is over the button, so OnPointerUp can deselect when the
        /// press is released outside it.
        /// </summary>
        private bool isInside = false;

        public bool ForceUnusable = false;

        private bool _isMarked;
        public bool IsMarked
        {
            get => _isMarked;
            set
            {
                _isMarked = value;
                RefreshVisuals();
            }
        }

        public bool Markable { get; set; }

        /// <summary>
        /// Clearing the listeners first means re-initializing never adds a second OnButtonClicked
        /// and never keeps listeners added elsewhere.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            Button.onClick.RemoveAllListeners();
            Button.onClick.AddListener(OnButtonClicked);

            _clickSound = GetClickSoundAsString(buttonClickSound);
            _failedSound = GetClickSoundAsString(failedSound);
        }

        public override void Activate()
        {
            // Marking is switched off and cleared on every activation; callers must set Markable
            // again afterwards if they need it.
            Markable = false;
            IsMarked = false;

            if (TutorialManager.IsActive && TutorialManager.IsControlAvailable(gameObject))
            {
                Events.Player.Tutorial.OnMarkerHUDRefresh.Invoke();
            }

            SetActivityVisuals(false);
        }

        public override void Deactivate()
        {
            TryRemoveInput();
            // Interactable is restored to true on deactivation, so a disabled state does not carry
            // over to the next use.
            Interactable = true;
        }

        public void SetActivityVisuals(bool state)
        {
            if (transition.active) transition.active.SetActive(state);
            if (transition.inactive) transition.inactive.SetActive(!state);

            RefreshVisuals();
        }

        private void TryAddInput()
        {
            ParentView.RegisterInput(this, input);
            if (InputValid(input))
            {
                ParentView.TryShowHelper(input, this);
            }
        }

        private void TryRemoveInput()
        {
            ParentView.RemoveInput(this, input);
            if (InputValid(input))
            {
                ParentView.TryHideHelper(this);
            }
        }

        private void OnButtonClicked()
        {
            // Pointer clicks are ignored while a gamepad is in use. Gamepad presses arrive through
            // OnAction or OnInput instead, which stops them from being counted twice.
            if (PlayerAgentBase.GamepadInUse) return;

            if (ParentView.IsInteractible)
                OnClickInner();
        }

        protected virtual bool ShouldBeUsable()
        {
            return true;
        }

        private void OnClickInner()
        {
            // Guards against clicks that arrive through SimulateClick or long-press on an object
            // that is inactive in the hierarchy.
            if (!gameObject.activeInHierarchy) return;

            if (TutorialManager.IsActive)
            {
                // While a tutorial runs, only controls it allows respond, and those report the
                // click to the tutorial before anything else happens.
                if (!TutorialManager.IsControlAvailable(gameObject)) return;
                Events.Player.Tutorial.OnMarkerClick.Invoke();
            }

            if (Usable)
            {
                if (string.IsNullOrEmpty(clickSoundCustom))
                {
                    if (!string.IsNullOrEmpty(_clickSound)) SceneAudioManager.Play2DSound(_clickSound);
                }
                else FMODUnity.RuntimeManager.PlayOneShot(clickSoundCustom);
            }
            else
            {
                if (string.IsNullOrEmpty(failedSoundCustom))
                {
                    if (!string.IsNullOrEmpty(_failedSound)) SceneAudioManager.Play2DSound(_failedSound);
                }
                else FMODUnity.RuntimeManager.PlayOneShot(failedSoundCustom);

                onFailedClick.Invoke();
            }

            // Marking toggles on every click, whether or not the button is usable.
            if (Markable) IsMarked = !IsMarked;

            // onClick and the SetOnClick callback fire after the sound on both the usable and the
            // unusable path.
            onClick?.Invoke();
            onClickCustom?.Invoke();

            // Briefly holds off cursor selection changes so the click does not immediately move
            // the selection.
            PlayerCursorController.DelaySelection(.15f);
        }

        private void RefreshVisuals()
        {
            if (transition.selected) transition.selected.SetActive(IsSelected);
            if (transition.marked) transition.marked.SetActive(IsMarked);
        }

        public void SetOnClick(System.Action onClick)
        {
            onClickCustom = onClick;
        }

        /// <summary>
        /// Goes through Button.onClick, so it is subject to the same gamepad and
        /// ParentView.IsInteractible checks as a real click.
        /// </summary>
        public void SimulateClick()
        {
            if (Button.interactable) Button.onClick.Invoke();
        }

        // Input Handler
        public override void OnAction(InputAction.CallbackContext context)
        {
            if (!Interactable) return;
            if (!context.performed) return;
            // A button with its own valid input leaves the shared action to other elements. A
            // button whose input is "Action", or that has no valid input, responds to it here.
            if (input != "Action" && InputValid(input)) return;

            OnClickInner();
        }

        public override void OnInput(string id, InputAction.CallbackContext context)
        {
            if (!Interactable) return;
            if (!context.performed) return;

            OnClickInner();
        }

        public override void Select(bool withMouse)
        {
            base.Select(withMouse);
            // With no own input, the generic "Action" prompt is shown while the button is selected
            // and hidden again in Deselect.
            if (!InputValid(input)) ParentView.TryShowHelper("Action", this);
            onSelect?.Invoke();

            RefreshVisuals();

            if (TutorialManager.IsActive && TutorialManager.IsControlAvailable(gameObject))
            {
                Events.Player.Tutorial.OnMarkerSelect.Invoke();
            }
        }

        public override void Deselect()
        {
            base.Deselect();
            if (!InputValid(input)) ParentView.TryHideHelper(this);
            onDeselect?.Invoke();
            RefreshVisuals();
        }

        protected override void OnDehover()
        {
            base.OnDehover();
            onDehover?.Invoke();
            RefreshVisuals();
        }

        public override void Refresh()
        {
            // Removing before adding drops any earlier registration and helper, so a changed input
            // or view is picked up cleanly.
            TryRemoveInput();
            TryAddInput();
            RefreshVisuals();
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            isPressed = true;
            _pressedTimer = 0f;
            initial = false;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            isPressed = false;
            _pressedTimer = 0f;
            initial = false;
            if (!isInside)
                Button.OnDeselect(eventData);
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);
            isInside = true;
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);
            isInside = false;
        } 

        private void Update()
        {
            // Repeats only while LongPress is set and the pointer is held. For example, a 1 s hold
            // fires at about 0.5 s and then roughly every 0.1 s, which is around six clicks, each
            // passing through OnButtonClicked's checks.
            if (!LongPress || !isPressed)
                return;

            _pressedTimer += Time.unscaledDeltaTime;
            if (LongPress)
            {
                if (_pressedTimer > (initial ? _pressedTimerMaxConsecutive : _pressedTimerMaxInitial))
                {
                    initial = true;
                    OnButtonClicked();
                    _pressedTimer = 0f;
                }
            }
        }
    }
}
