// Stand-in for UnityEngine.InputSystem (Input System package): the devices the game reads. A mouse and a keyboard are present; a gamepad only once one is made current.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        protected InputDevice(string name) : base(name, name, null)
        {
        }

        public double lastUpdateTime { get; internal set; }

        public virtual void MakeCurrent()
        {
        }

        // Finds a direct control by its name (case-insensitive), as a binding path's last part names it.
        internal InputControl FindControl(string controlName)
        {
            foreach (InputControl control in m_Children)
            {
                if (string.Equals(control.name, controlName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return control;
                }
            }
            return null;
        }

        internal override void SetValueFromObject(object value)
        {
        }
    }

    public class Pointer : InputDevice
    {
        protected Pointer(string name) : base(name)
        {
            position = new Vector2Control("position", "Position", this);
        }

        public Vector2Control position { get; }
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// This is never null here, since it starts as a new Mouse and only MakeCurrent sets it. In
        /// the Input System it is null while no mouse is present.
        /// </summary>
        public static Mouse current { get; private set; } = new Mouse();

        public Mouse() : base("Mouse")
        {
            leftButton = new ButtonControl("leftButton", "Left Button", this);
            rightButton = new ButtonControl("rightButton", "Right Button", this);
        }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public override void MakeCurrent()
        {
            current = this;
        }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// This is likewise never null, unlike in the Input System when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; private set; } = new Keyboard();

        public Keyboard() : base("Keyboard")
        {
            anyKey = new ButtonControl("anyKey", "Any Key", this);
            leftShiftKey = new KeyControl("leftShift", "Left Shift", this);
        }

        public ButtonControl anyKey { get; }

        public KeyControl leftShiftKey { get; }

        internal void RefreshAnyKey()
        {
            bool pressed = false;
            foreach (InputControl control in m_Children)
            {
                pressed |= control is KeyControl key && key.isPressed;
            }
            anyKey.SetPressed(pressed);
        }

        public override void MakeCurrent()
        {
            current = this;
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }

        public Gamepad() : base("Gamepad")
        {
            buttonSouth = new ButtonControl("buttonSouth", "Button South", this);
            dpad = new DpadControl("dpad", "D-Pad", this);
        }

        public ButtonControl buttonSouth { get; }

        public DpadControl dpad { get; }

        public override void MakeCurrent()
        {
            current = this;
        }

        internal static void Unplug()
        {
            current = null;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
    }
}
