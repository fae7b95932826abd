/*
 * Turns callbacks from the General and RadialUI input action maps into game events and game-speed
 * changes, holding no per-instance state. Initialize wires this object to both maps, and only
 * after that do the input system's calls reach the handlers below. The speed keys lift the manual
 * pause and set a speed preset. The quest, log and radial buttons fire one event on press and
 * another on release, after checks on HUD state, dialogue pause and gamepad use. Shortcut actions
 * forward a fixed string id to the radial shortcut event. The only shared state is the static
 * BlockTimeReduceIncrease flag, which Initialize clears.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class PlayerGeneralController : PlayerController<PlayerHuman>, PlayerInput.IGeneralActions, PlayerInput.IRadialUIActions
    {
        public PlayerGeneralController(PlayerHuman agent) : base(agent)
        {
        }

        #region Fields And Properties
        /// <summary>
        /// Static, so every controller instance shares one value; this class only writes it,
        /// clearing it in Initialize.
        /// </summary>
        public static bool BlockTimeReduceIncrease { get; set; }
        #endregion

        #region Initialization

        public override void Initialize()
        {
            // Cleared on each Initialize, so a true value set before this controller was created
            // does not carry into it.
            BlockTimeReduceIncrease = false;
            // SetCallbacks routes each action of the map to the matching On* method here; both
            // maps must be wired, or none of that map's handlers is ever called.
            PlayerAgent.Input.General.SetCallbacks(this);
            PlayerAgent.Input.RadialUI.SetCallbacks(this);
        }

        public override void Dispose()
        {
        }
        #endregion

        #region Input Signals Callbacks

        public void OnCancel(InputAction.CallbackContext context)
        {
            // Acting only on the performed phase makes one press fire the event once; started and
            // canceled callbacks are ignored.
            if (context.performed)
            {
                Events.Player.Input.OnCancel.Invoke();
            }
        }

        public void OnTimeScalePause(InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                // Paired with the speed keys below, which unpause the same MANUAL type before
                // changing speed.
                Base.GameSpeedManager.Pause(Base.GameSpeedManager.PauseType.MANUAL);
            }
        }

        public void OnTimeScale1(InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                // Unpausing before setting the preset means a speed key pressed while manually
                // paused both resumes and changes speed.
                Base.GameSpeedManager.Unpause(Base.GameSpeedManager.PauseType.MANUAL);
                Base.GameSpeedManager.TimePreset = Base.GameSpeedManager.Preset.NORMAL;
            }
        }

        public void OnTimeScale2(InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                Base.GameSpeedManager.Unpause(Base.GameSpeedManager.PauseType.MANUAL);
                Base.GameSpeedManager.TimePreset = Base.GameSpeedManager.Preset.FASTER;
            }
        }

        public void OnTimeScale3(InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                Base.GameSpeedManager.Unpause(Base.GameSpeedManager.PauseType.MANUAL);
                Base.GameSpeedManager.TimePreset = Base.GameSpeedManager.Preset.FASTEST;
            }
        }

        public override void OnEnable()
        {
        }
        public override void OnDisable()
        {
        }

        public void OnShowQuestsToggle(InputAction.CallbackContext context)
        {
            // This check comes before the phase test, so while a HUD view is open or dpad
            // navigation is blocked both the press and the release are dropped.
            if (HUDView.Current != null || HUDRadialView.BlockHUDDpadNavigation)
            {
                return;
            }

            // Hold-to-show: performed turns the quest side HUD on and canceled, the release, turns
            // it off.
            if (context.performed)
            {
                Events.Gameplay.Quest.OnToggleQuestsSideHUDOn.Invoke();
            }
            if (context.canceled)
            {
                Events.Gameplay.Quest.OnToggleQuestsSideHUDOff.Invoke();
            }
        }

        public void OnShowLogToggle(InputAction.CallbackContext context)
        {
            if (HUDView.Current != null || HUDRadialView.BlockHUDDpadNavigation)
            {
                return;
            }

            // Same hold pattern as the quest toggle, using the log events.
            if (context.performed)
            {
                Events.UI.Other.OnToggleLogOn.Invoke();
            }
            if (context.canceled)
            {
                Events.UI.Other.OnToggleLogOff.Invoke();
            }
        }

        public void OnRadialUI(InputAction.CallbackContext context)
        {
            // Radial buttons do nothing while a DialogueUI pause marker is set or when the gamepad
            // is not the active device; both checks run before either phase is looked at.
            if (Base.GameSpeedManager.CheckPauseMarker(Base.GameSpeedManager.PauseType.DialogueUI))
            {
                return;
            }
            if (!Base.PlayerAgentBase.GamepadInUse)
            {
                return;
            }

            // The bool tells listeners whether the button went down (true) or was released
            // (false); other phases send nothing.
            if (context.performed)
            {
                Events.UI.Radials.OnCUIRadial.Invoke(true);
            }
            else if (context.canceled)
            {
                Events.UI.Radials.OnCUIRadial.Invoke(false);
            }
        }

        public void OnRadialSpecific(InputAction.CallbackContext context)
        {
            if (Base.GameSpeedManager.CheckPauseMarker(Base.GameSpeedManager.PauseType.DialogueUI))
            {
                return;
            }
            if (!Base.PlayerAgentBase.GamepadInUse)
            {
                return;
            }

            if (context.performed)
            {
                Events.UI.Radials.OnSpecificRadial.Invoke(true);
            }
            else if (context.canceled)
            {
                Events.UI.Radials.OnSpecificRadial.Invoke(false);
            }
        }

        public void OnRadialTimescale(InputAction.CallbackContext context)
        {
            if (Base.GameSpeedManager.CheckPauseMarker(Base.GameSpeedManager.PauseType.DialogueUI))
            {
                return;
            }
            if (!Base.PlayerAgentBase.GamepadInUse)
            {
                return;
            }

            if (context.performed)
            {
                Events.UI.Radials.OnTimescaleRadial.Invoke(true);
            }
            else if (context.canceled)
            {
                Events.UI.Radials.OnTimescaleRadial.Invoke(false);
            }
        }

        public void OnNavigateGamepad(InputAction.CallbackContext context)
        {
            // No phase check: every callback is forwarded with its stick value, and false marks it
            // as stick input rather than dpad.
            Events.UI.Radials.OnRadialNavigateGamepad.Invoke(context.ReadValue<Vector2>(), false);
        }

        public void OnNavigateGamepadDpad(InputAction.CallbackContext context)
        {
            // Same event as the stick handler, with true marking the value as coming from the
            // dpad.
            Events.UI.Radials.OnRadialNavigateGamepad.Invoke(context.ReadValue<Vector2>(), true);
        }

        public void OnNavigateMouse(InputAction.CallbackContext context)
        {
        }

        public void OnSC_cui_workersAssignment(InputAction.CallbackContext context)
        {
            // Each shortcut fires only on performed and passes a fixed id string to
            // OnRadialShortcut; listeners receive the string exactly as written.
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_workers");
        }

        public void OnSC_cui_workersList(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_workers_list");
        }

        public void OnSC_cui_patients(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_patients");
        }

        public void OnSC_cui_upgrades(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_upgrades");
        }

        public void OnSC_cui_trains_resources(InputAction.CallbackContext context)
        {
            // This id and the next two share the "cui_trains/" prefix and are passed whole, slash
            // included.
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_trains/cui_order");
        }

        public void OnSC_cui_trains_personel(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_trains/cui_personel");
        }

        public void OnSC_cui_trains_schedule(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_trains/cui_trainSchedule");
        }

        public void OnSC_cui_warehouse(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_warehouse");
        }

        public void OnSC_cui_cemetery(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_cemetery");
        }

        public void OnSC_cui_kitchen(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("cui_kitchen");
        }

        public void OnSC_CCS(InputAction.CallbackContext context)
        {
            // From here on the ids no longer follow the "cui_" pattern; each is still forwarded
            // unchanged.
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("AdmissionInterior");
        }

        public void OnSC_Rehab(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("RehabInterior");
        }

        public void OnSC_scouts(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("GlobalMap");
        }

        public void OnSC_goToTrenches(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("JumpTrenches");
        }

        public void OnSC_goToCamp(InputAction.CallbackContext context)
        {
            if (context.performed) Events.UI.Radials.OnRadialShortcut.Invoke("JumpCity");
        }
        #endregion
    }
}
