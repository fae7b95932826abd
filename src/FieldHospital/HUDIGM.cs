/*
 * In-game menu view that opens and closes on the menu input, with a short debounce, and can open
 * straight onto a compendium entry. While it is the current view it pauses the game for UI, blocks
 * camera panning and rotation, and hides the simple HUD. It records the earlier camera and input
 * states so OnStopBeingCurrent restores only what it changed. The toggled flag follows OnActivate
 * and OnDeactivate and decides whether the next toggle opens or closes the menu.
 */
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDIGM : HUDView
    {
        protected override bool RememberCaller
        {
            get
            {
                return true;
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            // These subscriptions are paired with the removals in OnDestroy.
            Events.Player.Input.OnIGM += OnIGMToggle;
            Events.UI.Other.OnCompendiumCall += OpenCompendium;
            toggled = false;
            // Minimum unscaled seconds between two accepted toggles.
            timeBetweenToggles = 0.4f;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.Player.Input.OnIGM -= OnIGMToggle;
            Events.UI.Other.OnCompendiumCall -= OpenCompendium;
        }

        private void OnIGMToggle()
        {
            // The debounce uses unscaled time so it still runs while paused. A toggle at 10.0 sets
            // the next allowed time to 10.4, so a repeat at 10.2 is ignored.
            if (Time.unscaledTime < timeToToggle)
            {
                return;
            }
            timeToToggle = Time.unscaledTime + timeBetweenToggles;
            if (toggled)
            {
                Deactivate();
                return;
            }
            Activate();
        }

        protected override void PostActivate()
        {
            base.PostActivate();
            closeWithCompendium = false;
        }

        /// <summary>
        /// Opens the menu and activates every HUDCompendium among the sub views on the given entry.
        /// The flag set here, after Activate, makes the next Cancel close the whole menu.
        /// </summary>
        private void OpenCompendium(string compendiumKey)
        {
            Activate();
            foreach (HUDView view in subViews)
            {
                HUDCompendium hudcompendium = view as HUDCompendium;
                if (hudcompendium != null)
                {
                    ActivateSubView(hudcompendium);
                    hudcompendium.OnEntryPicked(compendiumKey);
                    closeWithCompendium = true;
                }
            }
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (type == "Start")
            {
                OnIGMToggle();
                return true;
            }
            // After closing the menu, Cancel still goes on to the base handler, so it is not
            // consumed here.
            if (type == INPT_Cancel && closeWithCompendium)
            {
                Deactivate();
            }
            return base.TryInvokeInput(type, context);
        }

        protected override void OnRefresh()
        {
        }

        protected override void OnActivate()
        {
            toggled = true;
        }

        protected override void OnDeactivate()
        {
            toggled = false;
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            GameSpeedManager.Pause(GameSpeedManager.PauseType.UI, false);
            PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            // The states are saved before they are changed, so leaving the menu does not unblock
            // camera controls that were already blocked.
            wasControlsLocked = playerGameAgent.InputsDisabled;
            panningWasBlocked = CameraMainControls.PanningBlocked;
            rotationWasBlocked = CameraMainControls.RotationBlocked;
            CameraMainControls.PanningBlocked = true;
            CameraMainControls.RotationBlocked = true;
            Base.Events.Generic.UI.OnToggleSimple(false);
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.UI);
            if (!panningWasBlocked)
            {
                CameraMainControls.PanningBlocked = false;
            }
            if (!rotationWasBlocked)
            {
                CameraMainControls.RotationBlocked = false;
            }
            (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).InputsDisabled = wasControlsLocked;
            // While the RTS camera has a custom state, the simple HUD stays hidden.
            if (!string.IsNullOrEmpty(RTSCamera.CurrentCustomState))
            {
                return;
            }
            Base.Events.Generic.UI.OnToggleSimple(true);
        }

        public override void OnCancel(InputAction.CallbackContext context)
        {
            // When the global map is active, its exit input is flagged as blocked before the base
            // cancel runs.
            if (GlobalMapManager.IsActive)
            {
                GlobalMapManager.BlockExitInput = true;
            }
            base.OnCancel(context);
        }

        [SerializeField]
        private Image backgroundToggleImage;

        private bool toggled;

        /// <summary>
        /// True only after the menu was opened for a compendium entry; cleared in PostActivate.
        /// </summary>
        private bool closeWithCompendium;

        private float timeToToggle;

        private float timeBetweenToggles;

        private bool wasControlsLocked;

        private bool panningWasBlocked;

        private bool rotationWasBlocked;
    }
}
