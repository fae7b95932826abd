/*
 * Shows the button-prompt icon for a UI input action and, for "_Hold" actions, a fill bar that
 * grows while the button is held. The icon comes from an explicit or overridden binding string, or
 * else from the action's binding that matches the current binding mask; that display string is
 * looked up as a sprite. It refreshes when the controller state changes, and after an enable when
 * an earlier refresh found no sprite. Hold mode subscribes to the base action to start and stop
 * the fill, and to the "_Hold" action to play the completion sound.
 */
using System;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDDummyControlHelper : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField, InputMapping("UI")] private string input;
        [SerializeField] private Image holdFill;

        // Optional, if specified, binding will not be checked automatically.
        [SerializeField] private string binding;

        [SerializeField] private float fillDelay;

        private string _binding;
        private string _input;

        /// <summary>
        /// Set in Awake when the input name ends in "_Hold"; it turns on the subscriptions and the
        /// hold sounds.
        /// </summary>
        private bool _isHeld;
        /// <summary>
        /// A negative value means idle, and Update does nothing. A value of zero or more is the
        /// seconds held since HoldStart.
        /// </summary>
        private float _holdValue;

        private bool _refreshedOnce;

        private void Awake()
        {
            _binding = binding;

            // We need to subscribe in our own because when "enabled" state is local to "gameObject".
            Base.Events.Generic.OnControllerStateChange += RefreshState;

            // Hold Detection! Hacky!!!!!
            if (input.EndsWith("_Hold"))
            {
                // _input is the base action whose press starts and release ends the hold, while
                // input keeps the full "_Hold" name for the completion event.
                _input = input.Replace("_Hold", "");
                _isHeld = true;
            }
            else _input = input;

            RefreshState();
        }

        private void OnDestroy()
        {
            Base.Events.Generic.OnControllerStateChange -= RefreshState;
        }

        private void OnEnable()
        {
            // An earlier refresh may have found no sprite, for example when the matching binding
            // was missing at the time, so enabling tries again.
            if (_refreshedOnce && image != null && image.sprite == null) RefreshState();
            
            // Every enable starts with the fill hidden and the hold loop sound stopped, so a hold
            // interrupted by disabling is not resumed.
            HoldEnd();
            if (!_isHeld) return;

            Events.UI.Input.OnAction.Subscribe(_input, OnInput);
            Events.UI.Input.OnAction.Subscribe(input, OnHold);
        }

        private void OnDisable()
        {
            if (!_isHeld) return;

            Events.UI.Input.OnAction.Unsubscribe(_input, OnInput);
            Events.UI.Input.OnAction.Unsubscribe(input, OnHold);
            // Stops the loop sound, which would otherwise keep playing because HoldEnd is not
            // called here.
            SceneAudioManager.Stop2DSound("UI_InputHoldLoop");
        }

        private void Update()
        {
            if (_holdValue < 0) return;

            _holdValue += Time.unscaledDeltaTime;
            // The fill stays at or below zero until fillDelay passes, then reaches 1 when the hold
            // time equals 1. With fillDelay 0.2 and 0.6 s held, (0.6 - 0.2) / 0.8 gives 0.5.
            var fillValue = _holdValue - fillDelay;
            fillValue /= 1 - fillDelay;
            holdFill.fillAmount = fillValue;
        }

        public void OverrideBinding(string binding)
        {
            // A non-empty binding bypasses the action lookup; an empty one falls back to the
            // automatic binding.
            _binding = binding;
            RefreshState();
        }

        public void ResetFill()
        {
            holdFill.fillAmount = 0;
        }

        private void RefreshState()
        {
            if (image == null) return;

            var disp = _binding;
            if (String.IsNullOrEmpty(disp))
            {
                var action = PlayerAgent.Input.asset.FindAction(_input, false);
                if (action == null) return;

                // Index 0 is used when the action has one binding or none of its bindings' groups
                // match the active mask.
                int bindingIndex = 0;
                if (action.bindings.Count > 1)
                {
                    for (var i = 0; i < action.bindings.Count; i++)
                    {
                        var mask = InputBinding.MaskByGroup(action.bindings[i].groups);
                        if (mask != PlayerAgent.Input.bindingMask) continue;

                        bindingIndex = i;
                        break;
                    }
                }

                action.GetBindingDisplayString(bindingIndex, out _, out disp, default);
            }

            var sprite = HUDControlsHelperContainer.FindSprite(disp);
            // The image is hidden when no sprite matches the display string.
            image.gameObject.SetActive(sprite != null);
            image.sprite = sprite;

            if (!_refreshedOnce) _refreshedOnce = true;
        }

        private void OnInput(string action, InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                HoldStart();
                return;
            }

            if (context.canceled)
            {
                HoldEnd();
            }
        }

        private void OnHold(string action, InputAction.CallbackContext context)
        {
            if (!context.performed) return;

            SceneAudioManager.Play2DSound("UI_InputHoldLoopEnd");
        }

        private void HoldStart()
        {
            if (holdFill) holdFill.gameObject.SetActive(true);
            // Any non-negative value starts the timer in Update.
            _holdValue = 0.0001f;
            SceneAudioManager.Play2DSound("UI_InputHoldLoop");
        }

        private void HoldEnd()
        {
            if (holdFill) holdFill.gameObject.SetActive(false);
            _holdValue = -1;
            SceneAudioManager.Stop2DSound("UI_InputHoldLoop");
        }
    }
}
