// Stand-in for UnityEngine.InputSystem (Input System package): actions with started/performed/canceled events and ReadValue; Trigger/Release are the stand-in's way for a host or test to act as the player.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            private readonly InputAction _action;
            private readonly InputActionPhase _phase;
            private readonly object _value;
            private readonly InputControl _control;
            private readonly double _time;
            private readonly double _startTime;

            internal CallbackContext(InputAction action, InputActionPhase phase, object value, InputControl control, double time, double startTime)
            {
                _action = action;
                _phase = phase;
                _value = value;
                _control = control;
                _time = time;
                _startTime = startTime;
            }

            public InputAction action => _action;

            public bool started => _phase == InputActionPhase.Started;

            public bool performed => _phase == InputActionPhase.Performed;

            public bool canceled => _phase == InputActionPhase.Canceled;

            public InputControl control => _control;

            public double duration => _time - _startTime;

            public TValue ReadValue<TValue>() where TValue : struct
            {
                return Convert<TValue>(_value);
            }
        }

        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private InputControl _standInControl;
        private ButtonControl[] _standInButtons;
        private object _value;
        private double _startTime;
        private int _pressFrame = -1;
        private int _releaseFrame = -1;
        private int _performFrame = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding))
            {
                AddBinding(new InputBinding { path = binding });
            }
        }

        public event Action<CallbackContext> started;

        public event Action<CallbackContext> performed;

        public event Action<CallbackContext> canceled;

        public string name { get; }

        public InputActionType type { get; }

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());

        // Every control the bindings' paths name on the devices present now (Mouse, Keyboard, Gamepad), plus the controls the stand-in actuated.
        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                List<InputControl> list = new List<InputControl>();
                foreach (InputBinding binding in _bindings)
                {
                    AddControl(list, Resolve(binding.effectivePath));
                }
                AddControl(list, activeControl);
                foreach (ButtonControl button in _standInButtons ?? Array.Empty<ButtonControl>())
                {
                    AddControl(list, button);
                }
                return new ReadOnlyArray<InputControl>(list.ToArray());
            }
        }

        public InputControl activeControl { get; private set; }

        public bool enabled => phase != InputActionPhase.Disabled;

        public InputActionPhase phase { get; private set; }

        internal void AddBinding(InputBinding binding)
        {
            binding.action = name;
            _bindings.Add(binding);
        }

        public void Enable()
        {
            if (phase == InputActionPhase.Disabled)
            {
                phase = InputActionPhase.Waiting;
            }
        }

        // Disabling an action in progress cancels it, as in the Input System.
        public void Disable()
        {
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed)
            {
                Release();
            }
            phase = InputActionPhase.Disabled;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            return Convert<TValue>(_value);
        }

        /// <summary>
        /// The options argument is ignored here. The result is the resolved control's displayName,
        /// or else the raw path after the first '/'. The Input System formats the string according
        /// to those options.
        /// </summary>
        public string GetBindingDisplayString(int bindingIndex, out string deviceLayoutName, out string controlPath, InputBinding.DisplayStringOptions options = default)
        {
            deviceLayoutName = null;
            controlPath = null;
            if (bindingIndex < 0 || bindingIndex >= _bindings.Count)
            {
                return "";
            }
            string path = _bindings[bindingIndex].effectivePath ?? "";
            int slash = path.IndexOf('/');
            if (path.StartsWith("<") && path.IndexOf('>') > 0)
            {
                deviceLayoutName = path.Substring(1, path.IndexOf('>') - 1);
            }
            controlPath = slash >= 0 ? path.Substring(slash + 1) : path;
            InputControl control = Resolve(path);
            return control != null ? control.displayName : controlPath;
        }

        // Stand-in's own (not Input System API): the player actuates the action. Fires started then performed
        // (performed only while already actuated); a button or a null value reads 1f. A control given takes the value too and becomes context.control.
        public void Trigger(object value = null, InputControl control = null)
        {
            if (phase == InputActionPhase.Disabled)
            {
                return;
            }
            _value = value ?? 1f;
            if (control == null && _value is Vector2 direction)
            {
                control = PressStandInButtons(direction);
            }
            activeControl = control ?? StandInControl();
            activeControl.SetValueFromObject(_value);
            double now = Time.realtimeSinceStartupAsDouble;
            if (phase == InputActionPhase.Waiting)
            {
                _startTime = now;
                _pressFrame = Time.frameCount;
                if (type != InputActionType.PassThrough)
                {
                    phase = InputActionPhase.Started;
                    started?.Invoke(new CallbackContext(this, InputActionPhase.Started, _value, activeControl, now, _startTime));
                    if (phase != InputActionPhase.Started)
                    {
                        return;
                    }
                }
            }
            phase = InputActionPhase.Performed;
            _performFrame = Time.frameCount;
            performed?.Invoke(new CallbackContext(this, InputActionPhase.Performed, _value, activeControl, now, _startTime));
        }

        // Stand-in's own (not Input System API): the player lets go. Fires canceled and the value goes back to its default.
        public void Release()
        {
            if (phase != InputActionPhase.Started && phase != InputActionPhase.Performed)
            {
                return;
            }
            InputControl control = activeControl;
            _value = null;
            control?.SetValueFromObject(null);
            PressStandInButtons(Vector2.zero);
            _releaseFrame = Time.frameCount;
            phase = InputActionPhase.Canceled;
            canceled?.Invoke(new CallbackContext(this, InputActionPhase.Canceled, null, control, Time.realtimeSinceStartupAsDouble, _startTime));
            if (phase == InputActionPhase.Canceled)
            {
                phase = InputActionPhase.Waiting;
            }
            activeControl = null;
        }

        // Without a device control, the action reports a control of its own named after it.
        private InputControl StandInControl()
        {
            if (_standInControl == null)
            {
                _standInControl = type == InputActionType.Button ? new ButtonControl(name) : new AxisControl(name);
            }
            return _standInControl;
        }

        // A direction without a device control acts like a keyboard composite: buttons Up, Down, Left and Right follow it; the first one pressed is the control.
        private ButtonControl PressStandInButtons(Vector2 direction)
        {
            if (_standInButtons == null)
            {
                if (direction == Vector2.zero)
                {
                    return null;
                }
                _standInButtons = new[] { new ButtonControl("up", "Up"), new ButtonControl("down", "Down"), new ButtonControl("left", "Left"), new ButtonControl("right", "Right") };
            }
            bool[] pressed = { direction.y > 0.5f, direction.y < -0.5f, direction.x < -0.5f, direction.x > 0.5f };
            ButtonControl first = null;
            for (int i = 0; i < 4; i++)
            {
                _standInButtons[i].SetPressed(pressed[i]);
                first = first ?? (pressed[i] ? _standInButtons[i] : null);
            }
            return first ?? _standInButtons[0];
        }

        private static void AddControl(List<InputControl> list, InputControl control)
        {
            if (control != null && !list.Contains(control))
            {
                list.Add(control);
            }
        }

        private static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<") || path.IndexOf('>') < 0)
            {
                return null;
            }
            string layout = path.Substring(1, path.IndexOf('>') - 1);
            // Only these layouts resolve, and only to the current device of each kind. A path
            // matches by its last segment alone against the device's direct controls, while the
            // Input System matches whole paths across every device.
            InputDevice device = layout == "Mouse" || layout == "Pointer" ? Mouse.current : layout == "Keyboard" ? Keyboard.current : layout.Contains("Gamepad") ? Gamepad.current : null;
            return device?.FindControl(path.Substring(path.LastIndexOf('/') + 1));
        }

        /// <summary>
        /// Here a value of another type reads as default(TValue), and float and bool convert into
        /// each other. In the Input System, ReadValue with a type that does not match the control's
        /// value type throws an InvalidOperationException.
        /// </summary>
        internal static TValue Convert<TValue>(object value) where TValue : struct
        {
            if (value is TValue typed)
            {
                return typed;
            }
            if (value is float f && typeof(TValue) == typeof(bool))
            {
                return (TValue)(object)(f >= 0.5f);
            }
            if (value is bool b && typeof(TValue) == typeof(float))
            {
                return (TValue)(object)(b ? 1f : 0f);
            }
            return default;
        }
    }
}
