// Stand-in for UnityEngine.InputSystem (Input System package): controls holding the state a device reports; SetValue is the stand-in's way to report it.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> m_Children = new List<InputControl>();

        protected InputControl(string name, string displayName, InputDevice device)
        {
            this.name = name;
            this.displayName = displayName ?? name;
            this.device = device ?? this as InputDevice;
            device?.m_Children.Add(this);
        }

        public string name { get; }

        public string displayName { get; }

        public InputDevice device { get; }

        // Stand-in's own: sets the state from a boxed value of the control's type (used when an action is triggered through this control).
        internal abstract void SetValueFromObject(object value);
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected TValue m_Value;

        protected InputControl(string name, string displayName, InputDevice device) : base(name, displayName, device)
        {
        }

        public TValue ReadValue()
        {
            return m_Value;
        }

        // Stand-in's own (not Input System API): the device reports this value now.
        public virtual void SetValue(TValue value)
        {
            m_Value = value;
            if (device != null)
            {
                device.lastUpdateTime = Time.realtimeSinceStartupAsDouble;
            }
        }

        internal override void SetValueFromObject(object value)
        {
            if (value is TValue typed)
            {
                SetValue(typed);
            }
            else if (value == null)
            {
                SetValue(default);
            }
            else if (value is float f && this is InputControl<float> axis)
            {
                axis.SetValue(f);
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name, string displayName = null, InputDevice device = null) : base(name, displayName, device)
        {
        }
    }

    public class ButtonControl : AxisControl
    {
        private int _pressFrame = -1;
        private int _releaseFrame = -1;

        public ButtonControl(string name, string displayName = null, InputDevice device = null) : base(name, displayName, device)
        {
        }

        /// <summary>
        /// This stub uses a fixed 0.5 threshold. The Input System takes it from the button's
        /// pressPoint, or from InputSettings.defaultButtonPressPoint when that is unset.
        /// </summary>
        public bool isPressed => m_Value >= 0.5f;

        private int _pressEpoch;
        private int _releaseEpoch;

        public bool wasPressedThisFrame => _pressFrame == Time.frameCount && _pressEpoch == Time.s_ClockEpoch;

        public bool wasReleasedThisFrame => _releaseFrame == Time.frameCount && _releaseEpoch == Time.s_ClockEpoch;

        public override void SetValue(float value)
        {
            bool was = isPressed;
            base.SetValue(value);
            if (!was && isPressed)
            {
                _pressFrame = Time.s_InFrame ? Time.frameCount : Time.frameCount + 1;
                _pressEpoch = Time.s_ClockEpoch;
            }
            else if (was && !isPressed)
            {
                _releaseFrame = Time.s_InFrame ? Time.frameCount : Time.frameCount + 1;
                _releaseEpoch = Time.s_ClockEpoch;
            }
        }

        // Stand-in's own: press (true) or release (false) the button.
        public void SetPressed(bool pressed)
        {
            SetValue(pressed ? 1f : 0f);
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name, string displayName = null, InputDevice device = null) : base(name, displayName, device)
        {
        }

        public override void SetValue(float value)
        {
            base.SetValue(value);
            (device as Keyboard)?.RefreshAnyKey();
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name, string displayName = null, InputDevice device = null) : base(name, displayName, device)
        {
        }
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl(string name, string displayName, InputDevice device) : base(name, displayName, device)
        {
            up = new ButtonControl("up", "D-Pad Up", device);
            down = new ButtonControl("down", "D-Pad Down", device);
            left = new ButtonControl("left", "D-Pad Left", device);
            right = new ButtonControl("right", "D-Pad Right", device);
        }

        public ButtonControl up { get; }

        public ButtonControl down { get; }

        public ButtonControl left { get; }

        public ButtonControl right { get; }

        // The direction buttons follow the vector, as the pad's switches would.
        public override void SetValue(Vector2 value)
        {
            // Setting a direction button by itself leaves the vector unchanged here, while the
            // Input System reads the d-pad's vector from its four buttons.
            base.SetValue(value);
            up.SetPressed(value.y > 0.5f);
            down.SetPressed(value.y < -0.5f);
            left.SetPressed(value.x < -0.5f);
            right.SetPressed(value.x > 0.5f);
        }
    }
}
