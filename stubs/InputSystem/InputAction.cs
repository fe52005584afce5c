// Stand-in for Unity's Input System actions (UnityEngine.InputSystem: InputAction, InputBinding,
// InputActionMap, InputActionAsset): actions hold their bindings and remember the frame in which
// they were last pressed; a pressed device control presses the actions bound to its path, and a
// released one cancels them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        [Flags] public enum DisplayStringOptions { DontUseShortDisplayNames = 1, DontOmitDevice = 2, DontIncludeInteractions = 4, IgnoreBindingOverrides = 8 }
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string interactions { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public class InputAction
    {
        private static readonly List<InputAction> all = new List<InputAction>();
        private readonly List<InputBinding> bindingList = new List<InputBinding>();
        private int pressedFrame = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value) { this.name = name; this.type = type; all.Add(this); }
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(bindingList.ToArray());
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void AddBinding(string path, string groups = null) => bindingList.Add(new InputBinding { path = path, groups = groups, name = name });
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public bool WasPressedThisFrame() => enabled && pressedFrame == Time.frameCount;

        // The key bound to this action went down in the current frame (the frame loop reports it).
        public void Press(InputControl control = null)
        {
            if (!enabled) return;
            pressedFrame = Time.frameCount;
            performed?.Invoke(new CallbackContext(this, InputActionPhase.Performed, control));
        }

        internal static void PressBound(InputControl control, bool pressed = true)
        {
            foreach (InputAction action in all.ToArray())
                if (action.bindingList.Any(b => string.Equals(b.effectivePath, control.path, StringComparison.OrdinalIgnoreCase)))
                {
                    if (pressed) action.Press(control);
                    else if (action.enabled) action.canceled?.Invoke(new CallbackContext(action, InputActionPhase.Canceled, control));
                }
        }

        // "<Keyboard>/f1" shows as "F1": the control's name, capitalised.
        public string GetBindingDisplayString(int bindingIndex, InputBinding.DisplayStringOptions options = 0)
        {
            // The options are ignored, and the text is only what follows the last slash with its
            // first letter raised, so "<Keyboard>/numpadEnter" gives "NumpadEnter"; Unity builds
            // the string from the control's display name and honours the options.
            string path = bindingList[bindingIndex].effectivePath ?? string.Empty;
            string control = path.Substring(path.LastIndexOf('/') + 1);
            return control.Length == 0 ? string.Empty : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }

        public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

        public readonly struct CallbackContext
        {
            private readonly InputActionPhase phase;
            public CallbackContext(InputAction action, InputActionPhase phase, InputControl control = null) { this.action = action; this.phase = phase; this.control = control; }
            public InputAction action { get; }
            public InputControl control { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
        }
    }

    public class InputActionMap
    {
        internal readonly List<InputAction> actionList = new List<InputAction>();
        public InputActionMap(string name) { this.name = name; }
        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(actionList.ToArray());
        /// <summary>
        /// The name is not checked here, whereas Unity's AddAction throws for a null or empty name
        /// and for a name already in the map.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value)
        {
            InputAction action = new InputAction(name, type);
            actionList.Add(action);
            return action;
        }
        /// <summary>
        /// Only names are matched here, ignoring case, whereas Unity's FindAction also accepts an
        /// action's id.
        /// </summary>
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false) =>
            actionList.FirstOrDefault(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException($"No action '{nameOrId}' in map '{name}'.") : null);
        public void Enable() { foreach (InputAction action in actionList) action.Enable(); }
        public void Disable() { foreach (InputAction action in actionList) action.Disable(); }
    }

    public class InputActionAsset
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();
        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(maps.ToArray());
        public void AddActionMap(InputActionMap map) => maps.Add(map);
        /// <summary>
        /// Only a bare action name is found, since each map compares it whole, whereas Unity's
        /// asset also accepts "map/action".
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null)
            ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in the asset.") : null);
        public void Enable() { foreach (InputActionMap map in maps) map.Enable(); }
        public void Disable() { foreach (InputActionMap map in maps) map.Disable(); }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly T[] items;
        public ReadOnlyArray(T[] items) { this.items = items ?? new T[0]; }
        public int Count => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
