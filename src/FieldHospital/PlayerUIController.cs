/*
 * Routes every callback of the input system's UI action map to the current HUD view and to a
 * broadcast event. OnEnable registers this controller as the map's callback receiver. Most
 * handlers forward the callback context to HUDView.Current when HUDAcceptsInputs is true, then
 * fire Events.UI.Input.OnAction or OnAxis with a fixed key, whether or not the view took it.
 * Cancel and Start share the _blockIGMToggle flag, so a Cancel that a view or a camera state
 * consumed stops the next keyboard Start from also toggling the in-game menu.
 */
using Base;
using FSM;
using UnityEngine;
using UnityEngine.InputSystem;



namespace FieldHospital
{
    /// <summary>
    /// Implements PlayerInput.IUIActions, so it needs one public handler for each action in the UI
    /// map; adding an action to the map needs a matching handler here.
    /// </summary>
    public class PlayerUIController : PlayerController<PlayerUI>, PlayerInput.IUIActions
    {
        public PlayerUIController(PlayerUI player) : base(player) { }

        public override void Initialize() { }

        public override void Dispose() { }


        /* CONTROLLER */


        public override void OnEnable()
        {
            // From here on, each handler runs for every phase the input system reports (started,
            // performed, canceled) unless it checks context.performed itself.
            PlayerAgent.Input.UI.SetCallbacks(this);
        }

        public override void OnDisable() { }

        /// <summary>
        /// The view call is skipped when no view accepts input, but the broadcast below always
        /// fires, so listeners still see the action while a tooltip is open or the view is not
        /// interactible.
        /// </summary>
        public void OnAction(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnAction(context);
            Events.UI.Input.OnAction.Invoke("Action", context);
        }
        public void OnAction_Mouse(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnAction_Mouse(context);
            Events.UI.Input.OnAction.Invoke("Action_Mouse", context);
        }
        public void OnAction_Hold(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnAction_Hold(context);
            Events.UI.Input.OnAction.Invoke("Action_Hold", context);
        }
        public void OnAction_Mouse_Hold(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnAction_Mouse_Hold(context);
            Events.UI.Input.OnAction.Invoke("Action_Mouse_Hold", context);
        }

        public void OnOtherAction_Mouse(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnOtherAction_Mouse(context);
            Events.UI.Input.OnAction.Invoke("OtherAction_Mouse", context);
        }

        public void OnOtherAction_Mouse_Hold(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnOtherAction_Mouse_Hold(context);
            Events.UI.Input.OnAction.Invoke("OtherAction_Mouse_Hold", context);
        }

        public void OnMouseMiddle(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnMouseMiddle(context);
            Events.UI.Input.OnAction.Invoke("MouseMiddle", context);
        }

        /// <summary>
        /// Set by OnCancel and read and cleared by OnStart; it carries over between the two
        /// handlers.
        /// </summary>
        bool _blockIGMToggle = false;
        public void OnCancel(InputAction.CallbackContext context)
        {
            // HUDAcceptsCancel can be true through the GlobalMap camera state alone, with no
            // current view, so the view is null-checked before use.
            if (HUDAcceptsCancel)
            {
                if(HUDView.Current != null)
                {
                   HUDView.Current.OnCancel(context);
                    // The flag is set in any phase that reaches here, not only performed.
                    _blockIGMToggle = true; 
                }

                //this is a hack to fix the escape key issue where it closes GlobalMap
                if (!PlayerAgent.GamepadInUse)
                {
                    // Any non-empty custom camera state blocks the menu toggle on keyboard and
                    // mouse, even when no view handled the cancel.
                    if (string.IsNullOrEmpty(RTSCamera.CurrentCustomState) == false)
                        _blockIGMToggle = true;
                }
            }
            // Broadcast fires even when HUDAcceptsCancel is false.
            Events.UI.Input.OnAction.Invoke("Cancel", context);
        }
        public void OnOtherInput1(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnOtherInput1(context);
            Events.UI.Input.OnAction.Invoke("OtherInput1", context);
        }
        public void OnOtherInput1_Hold(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnOtherInput1_Hold(context);
            Events.UI.Input.OnAction.Invoke("OtherInput1_Hold", context);
        }
        public void OnOtherInput2(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnOtherInput2(context);
            Events.UI.Input.OnAction.Invoke("OtherInput2", context);
        }
        public void OnOtherInput2_Hold(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnOtherInput2_Hold(context);
            Events.UI.Input.OnAction.Invoke("OtherInput2_Hold", context);
        }

        public void OnSwitchLeft(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnSwitchLeft(context);
            Events.UI.Input.OnAction.Invoke("SwitchLeft", context);
        }
        public void OnSwitchRight(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnSwitchRight(context);
            Events.UI.Input.OnAction.Invoke("SwitchRight", context);
        }
        public void OnSwitch2Left(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnSwitch2Left(context);
            Events.UI.Input.OnAction.Invoke("Switch2Left", context);
        }
        public void OnSwitch2Right(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnSwitch2Right(context);
            Events.UI.Input.OnAction.Invoke("Switch2Right", context);
        }

        /// <summary>
        /// The scroll handlers report through OnAxis rather than OnAction.
        /// </summary>
        public void OnScroll1(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnScroll1(context);
            Events.UI.Input.OnAxis.Invoke("Scroll1", context);
        }
        public void OnScroll2(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnScroll2(context);
            Events.UI.Input.OnAxis.Invoke("Scroll2", context);
        }
        /// <summary>
        /// Pointer position goes only to the view; nothing is broadcast for it.
        /// </summary>
        public void OnMousePos(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnMousePos(context);
        }
        public void OnScrollMouse(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnScrollMouse(context);
            Events.UI.Input.OnAxis.Invoke("ScrollMouse", context);
        }
        public void OnNavigate(InputAction.CallbackContext context)
        {
            // Tells the D-pad from other navigation sources by the control's display name, so a
            // control with any other name counts as analog.
            bool dpad = context.control.displayName == "D-Pad";
            if (HUDAcceptsInputs)
            {
                // Holds back only D-pad navigation while HUDRadialView.BlockHUDDpadNavigation is
                // set; other navigation still reaches the view.
                if (!dpad || (dpad && !HUDRadialView.BlockHUDDpadNavigation))
                    HUDView.Current.OnNavigate(context);
            }
            // Broadcast key depends on the source, and it fires even when the view call was
            // blocked.
            if (dpad)
                Events.UI.Input.OnAxis.Invoke("NavigateDPad", context);
            else
                Events.UI.Input.OnAxis.Invoke("NavigateAnalog", context);

        }
        public void OnSelect(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnSelect(context);
            Events.UI.Input.OnAction.Invoke("Select", context);
        }

        public void OnStart(InputAction.CallbackContext context)
        {
            // Only the performed phase toggles the menu, so the flag is not cleared by started or
            // canceled.
            if (!context.performed)
                return;
            // Example: on keyboard and mouse, a Cancel closes a panel and sets the flag; the next
            // performed Start sends no OnIGM and clears the flag, so the Start after it opens the
            // menu. With a gamepad the flag is ignored.
            if (PlayerAgent.GamepadInUse || !_blockIGMToggle)
                Events.Player.Input.OnIGM.Invoke();
            // Cleared even when OnIGM fired, so the flag never blocks more than one Start.
            _blockIGMToggle = false;
        }

        public void OnSkipDialogue(InputAction.CallbackContext context)
        {
            if (GameSave.LoadPending)
            {
                return;
            }
            // dont skip dialogue if we're loading a new scene or in the menu
            if (SceneLoader.IsLoadingScene)
            {
                return;
            }

            // Fires when no view is open or the open view is neither HUDIGM nor CommonUI.
            if (HUDView.Current == null || (!(HUDView.Current is HUDIGM) && !(HUDView.Current is CommonUI)))
            {
                if (context.performed)
                {
                    Events.Player.Input.OnSkipDialogue.Invoke();
                }

            }
        }

        public void OnSkipCinematic(InputAction.CallbackContext context)
        {
            // A null current view is not HUDIGM, so skipping works with no view open.
            if (!(HUDView.Current is HUDIGM) && context.performed)
            {
                Events.Player.Input.OnSkipCinematic.Invoke();
            }
        }

        public void OnOnEmergencyInput(InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                Events.Player.Input.OnEmergencyInput.Invoke();
            }
        }

        public void OnScrollCredits(InputAction.CallbackContext context)
        {
            // Only broadcast, never forwarded to the view, and only while a view accepts input.
            if (HUDAcceptsInputs)
                Events.UI.Input.OnAction.Invoke("OnScrollCredits", context);
        }

        public void OnUI_Quit(InputAction.CallbackContext context)
        {
            if (HUDAcceptsInputs)
                HUDView.Current.OnUI_Quit(context);
            Events.UI.Input.OnAction.Invoke("UI_Quit", context);
        }

        private bool HUDAcceptsInputs
        {
            // Input reaches a view only while one exists, it is interactible, and no tooltip is
            // shown.
            get { return HUDView.Current && HUDView.Current.IsInteractible && !TooltipManager.AreTooltipsVisible; }
        }

        /// <summary>
        /// Cancel is also accepted when no view takes input, provided the camera exists and its
        /// custom state is exactly "GlobalMap".
        /// </summary>
        private bool HUDAcceptsCancel =>
            HUDAcceptsInputs || RTSCamera.Instance != null && RTSCamera.CurrentCustomState == "GlobalMap";
    }
}
