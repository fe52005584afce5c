// Stand-in for Unity's Input System devices and controls (Keyboard, Mouse, InputControl and the
// button, key, axis and vector controls): no hardware is read; the host presses keys and buttons
// and sets the scroll, and a press counts as "this frame" in the frame in which it was made. A press
// also performs every enabled action bound to the control's path, such as "<Keyboard>/f1".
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
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; }
        public Mouse() { leftButton = Button("leftButton"); scroll = new Vector2Control("scroll", this); }
        public ButtonControl leftButton { get; }
        public Vector2Control scroll { get; }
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
    }
}
