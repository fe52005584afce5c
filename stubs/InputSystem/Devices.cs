// Stand-in for Unity's Input System devices and controls (Keyboard, Mouse, InputControl and the
// button, key, axis and vector controls): no hardware is read; the host presses keys and buttons
// and moves the mouse, and a press counts as "this frame" in the frame in which it was made. A press,
// or a mouse movement or scroll that is not zero, also performs every enabled action bound to the
// control's path, such as "<Keyboard>/f1"; a release cancels them.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal InputControl(string name, InputDevice device) { this.name = name; this.device = device; }
        public string name { get; }
        public InputDevice device { get; }
        public string path => "<" + device.GetType().Name + ">/" + name;
    }

    public class InputDevice
    {
        internal ButtonControl Button(string name) => new ButtonControl(name, this);
        internal KeyControl Key(string name) => new KeyControl(name, this);
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; }
        public Keyboard()
        {
            eKey = Key("e"); escapeKey = Key("escape"); enterKey = Key("enter"); numpadEnterKey = Key("numpadEnter");
            digit1Key = Key("1"); digit2Key = Key("2"); f1Key = Key("f1"); f2Key = Key("f2"); spaceKey = Key("space");
            leftCtrlKey = Key("leftCtrl"); gKey = Key("g");
        }
        public KeyControl f1Key { get; }
        public KeyControl f2Key { get; }
        public KeyControl spaceKey { get; }
        public KeyControl eKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl enterKey { get; }
        public KeyControl numpadEnterKey { get; }
        public KeyControl digit1Key { get; }
        public KeyControl digit2Key { get; }
        public KeyControl leftCtrlKey { get; }
        public KeyControl gKey { get; }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; }
        public Mouse() { leftButton = Button("leftButton"); scroll = new Vector2Control("scroll", this); delta = new Vector2Control("delta", this); }
        public ButtonControl leftButton { get; }
        public Vector2Control scroll { get; }
        public Vector2Control delta { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private int pressedFrame = -1;
        internal ButtonControl(string name, InputDevice device) : base(name, device) { }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public void Press() { pressedFrame = Time.frameCount; InputAction.PressBound(this); }
        public void Release() => InputAction.PressBound(this, false);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, InputDevice device) : base(name, device) { }
    }

    public class AxisControl : InputControl
    {
        private float value;
        internal AxisControl(string name, InputDevice device) : base(name, device) { }
        public float ReadValue() => value;
        public void Set(float newValue) => value = newValue;
    }

    public class Vector2Control : InputControl
    {
        internal Vector2Control(string name, InputDevice device) : base(name, device)
        { x = new AxisControl(name + "/x", device); y = new AxisControl(name + "/y", device); }
        public AxisControl x { get; }
        public AxisControl y { get; }
        public Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        public void Set(Vector2 value)
        {
            x.Set(value.x);
            y.Set(value.y);
            if (value != Vector2.zero) InputAction.PressBound(this);
        }
    }
}
