/*
 * Player agent that drives the UI input map and picks between gamepad and keyboard-and-mouse
 * input. On the first initialization in a session, the choice comes from the saved
 * "LastController" preference or from whether a gamepad is connected. Later instances keep the
 * current mode. Each update switches modes when the other device is used.
 */
namespace FieldHospital
{
    using Base;
    using FMODUnity;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;

    public class PlayerUI : PlayerAgent
    {
        public PlayerUIController Controller { get; private set; }
        public override void Initialize(string name, int id, Color playerColor)
        {
            base.Initialize(name, id, playerColor);
            Controller = new PlayerUIController(this);

            if(_initializedControlsOnce)
            {
                // A static flag survives across instances, so later UI players keep whichever mode
                // is already active.
                if(GamepadInUse)
                {
                    SetInputToGamepad();
                }
                else
                {
                    SetInputToKeyboardAndMouse();
                }
            }
            else
            {
                if(PlayerPrefs.HasKey("LastController"))
                {
                    // The saved preference selects gamepad only if a gamepad is actually
                    // connected; otherwise input falls back to keyboard and mouse.
                    if(PlayerPrefs.GetInt("LastController") == 1 && Gamepad.current != null)
                    {
                        SetInputToGamepad();
                    }
                    else
                    {
                        SetInputToKeyboardAndMouse();
                    }
                }
                else if(Gamepad.current != null)
                {
                    SetInputToGamepad();
                }
                else
                {
                    SetInputToKeyboardAndMouse();
                }

                _initializedControlsOnce = true;
            }
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Controller.Dispose();
            // Callbacks are cleared so the input map no longer points at this destroyed agent.
            Input.UI.SetCallbacks(null);
        }

        protected override void EnableAllControllers()
        {
            base.EnableAllControllers();
            
            Controller.Enable();
            Input.UI.Enable();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            ProcessEnabledInputs();
        }

        protected override void DisableAllControllers()
        {
            base.DisableAllControllers();
            Controller.Disable();
            Input.UI.Disable();
        }

        public static void CreateInstance()
        {
            var instance = new GameObject("Player UI Controller").AddComponent<PlayerUI>();

            // Before the agent is added, PlayersCount equals the new agent's index. With two
            // players present, this UI agent gets id 2.
            instance.Initialize(instance.name, PlayersManager.PlayersCount, Color.white);
            instance.InitializeControllers();

            PlayersManager.AddPlayer(instance);
        }

        private void ProcessEnabledInputs()
        {
            // A held keyboard key takes priority over gamepad buttons in the same frame. Input is
            // switched only when the chosen mode differs from the current one.
            var useGamepad = GamepadInUse;
            if(Keyboard.current != null && Keyboard.current.anyKey.isPressed)
            {
                useGamepad = false;
            }
            else if(AnyGamepadButtonPressed)
            {
                useGamepad = true;
            }

            if(useGamepad == GamepadInUse)
            {
                return;
            }

            if(useGamepad)
            {
                SetInputToGamepad();
            }
            else
            {
                SetInputToKeyboardAndMouse();
            }
        }

        private static bool _initializedControlsOnce;
    }
}
