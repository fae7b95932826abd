/*
 * Runs a standalone button with no parent view. While enabled it subscribes directly to the global
 * UI input events, plays click and hover sounds, and fires UnityEvents. Gamepad navigation between
 * such buttons works by enabling the neighbour and disabling itself. Only enabled instances are
 * subscribed, so the enabled component acts as the focused button, and the configured action
 * reaches only that one.
 */
using Base;
using FMODUnity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Events;

namespace FieldHospital
{
    [RequireComponent(typeof(Button))]
    public class HUDButtonSolo : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField, InputMapping("UI", InputActionType.Button)]
        private string input;
        [SerializeField]
        private UnityEvent onClick;
        [SerializeField]
        private UnityEvent onSelect, onDeselect;
        [SerializeField]
        private HUDControllableElement.ClickSound clickSound;
        [SerializeField]
        private string clickSoundCustom;
        [SerializeField]
        private HUDControllableElement.ClickSound hoverSound;
        [SerializeField]
        private string hoverSoundCustom;
        [SerializeField]
        private HUDControllableElement.ClickSound dehoverSound;
        [SerializeField]
        private string dehoverSoundCustom;

        private Button _button;
        private string _clickSound;
        private bool _initialized;

        private string _hoverSound, _dehoverSound;

        /// <summary>
        /// Neighbours taken from the Button's navigation targets. They stay null when no target is
        /// set or the target has no HUDButtonSolo.
        /// </summary>
        HUDButtonSolo _btnRight, _btnLeft, _btnUp, _btnDown;

        private void OnEnable()
        {
            // Initialization runs before subscribing, so sounds and neighbours are ready before
            // the first event. Later enables skip it through _initialized.
            TryInitialize();
            Events.UI.Input.OnAction.Subscribe(input, OnAction);
            Events.UI.Input.OnAxis.Subscribe("NavigateAnalog", OnNavigate);
            Events.UI.Input.OnAxis.Subscribe("NavigateDPad", OnNavigate);
            // Notifies the tutorial each time an allowed control becomes enabled, including when
            // navigation moves focus onto it.
            if (TutorialManager.IsActive && TutorialManager.IsControlAvailable(gameObject))
            {
                Events.Player.Tutorial.OnMarkerHUDRefresh.Invoke();
            }
        }

        private void OnDisable()
        {
            // Unsubscribing here is what takes an unfocused button out of input handling after
            // OnNavigate disables it.
            Events.UI.Input.OnAction.Unsubscribe(input, OnAction);
            Events.UI.Input.OnAxis.Unsubscribe("NavigateAnalog", OnNavigate);
            Events.UI.Input.OnAxis.Unsubscribe("NavigateDPad", OnNavigate);
        }

        private void TryInitialize()
        {
            if (_initialized) return;
            _initialized = true;

            _clickSound = HUDControllableElement.GetClickSoundAsString(clickSound);
            _button = GetComponent<Button>();
            // Only OnButtonClicked stays on the Button, so pointer clicks always pass the gamepad
            // check.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(OnButtonClicked);


            // Neighbours are read once, at first enable; navigation changes made later in the
            // Button are not picked up.
            var navigation = _button.navigation;
            _btnRight = navigation.selectOnRight ? navigation.selectOnRight.GetComponent<HUDButtonSolo>() : null;
            _btnLeft = navigation.selectOnLeft ? navigation.selectOnLeft.GetComponent<HUDButtonSolo>() : null;
            _btnUp = navigation.selectOnUp ? navigation.selectOnUp.GetComponent<HUDButtonSolo>() : null;
            _btnDown = navigation.selectOnDown ? navigation.selectOnDown.GetComponent<HUDButtonSolo>() : null;



            _hoverSound = HUDControllableElement.GetClickSoundAsString(hoverSound);
            _dehoverSound = HUDControllableElement.GetClickSoundAsString(dehoverSound);
        }

        private void OnButtonClicked()
        {
            // Mouse clicks are ignored while a gamepad is in use, because gamepad presses arrive
            // through OnAction.
            if (PlayerAgentBase.GamepadInUse) return;


            OnClick();
        }

        private void OnAction(string id, InputAction.CallbackContext context)
        {
            if (!context.performed) return;

            OnClick();
        }

        private void OnNavigate(string id, InputAction.CallbackContext context)
        {
            if (!context.performed) return;
            var read = context.ReadValue<Vector2>();
            HUDButtonSolo sl = null;
            // An axis must pass 0.9 in magnitude, and x is checked before y. A diagonal of (0.95,
            // 0.95) therefore moves right, and (0.5, 0.95) moves up.
            if (read.x > .9f) sl = _btnRight;
            else if (read.x < -.9f) sl = _btnLeft;
            else if (read.y > .9f) sl = _btnUp;
            else if (read.y < -.9f) sl = _btnDown;
            if(sl == null) return;

            // The neighbour is enabled before this one is disabled, so its OnEnable subscribes it
            // before this instance unsubscribes.
            sl.enabled = true;
            enabled = false;
        }

        private void OnClick()
        {
            if (TutorialManager.IsActive)
            {
                // Blocked tutorial controls do nothing, not even playing a sound.
                if (!TutorialManager.IsControlAvailable(gameObject)) return;
                Events.Player.Tutorial.OnMarkerClick.Invoke();
            }

            if (string.IsNullOrEmpty(clickSoundCustom))
            {
                if (!string.IsNullOrEmpty(_clickSound)) SceneAudioManager.Play2DSound(_clickSound);
            }
            else FMODUnity.RuntimeManager.PlayOneShot(clickSoundCustom);
            
            onClick?.Invoke();
        }

        /// <summary>
        /// onSelect and onDeselect fire on pointer hover and exit, not on navigation focus.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(hoverSoundCustom))
            {
                if (!string.IsNullOrEmpty(_hoverSound)) SceneAudioManager.Play2DSound(_hoverSound);
            }
            else FMODUnity.RuntimeManager.PlayOneShot(hoverSoundCustom);
            
            onSelect?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(dehoverSoundCustom))
            {
                if (!string.IsNullOrEmpty(_dehoverSound)) SceneAudioManager.Play2DSound(_dehoverSound);
            }
            else FMODUnity.RuntimeManager.PlayOneShot(dehoverSoundCustom);

            onDeselect?.Invoke();
        }
    }
}
