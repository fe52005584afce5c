// Stand-in for the LethalCompanyInputUtils mod (LethalCompanyInputUtils.Api): a plug-in's
// LcInputActions describes its actions to an InputActionMapBuilder, which builds them into one
// map of Asset; the actions are then enabled and OnAssetLoaded is called.
using BepInEx;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    public abstract class LcInputActions
    {
        protected LcInputActions(BepInPlugin plugin)
        {
            Plugin = plugin;
            InputActionMap map = new InputActionMap(plugin.GUID);
            CreateInputActions(new InputActionMapBuilder(map));
            Asset = new InputActionAsset();
            Asset.AddActionMap(map);
            Asset.Enable();
            OnAssetLoaded();
        }

        public BepInPlugin Plugin { get; }
        public InputActionAsset Asset { get; }
        public bool Enabled => Asset.actionMaps.Count > 0 && Asset.actionMaps[0].actions.Count > 0 && Asset.actionMaps[0].actions[0].enabled;
        public void Enable() => Asset.Enable();
        public void Disable() => Asset.Disable();

        public virtual void CreateInputActions(in InputActionMapBuilder builder) { }
        public virtual void OnAssetLoaded() { }
    }

    public class InputActionMapBuilder
    {
        // What a binding path holds when a device has no key for the action.
        public const string UnboundGamepadPath = "<InputUtils-Gamepad-Not-Bound>";
        private readonly InputActionMap map;
        internal InputActionMapBuilder(InputActionMap map) { this.map = map; }
        public InputActionBindingBuilder NewActionBinding() => new InputActionBindingBuilder(map);
    }

    public class InputActionBindingBuilder
    {
        private readonly InputActionMap map;
        private string id, bindingName, kbmPath, gamepadPath;
        private InputActionType type = InputActionType.Button;
        internal InputActionBindingBuilder(InputActionMap map) { this.map = map; }
        public InputActionBindingBuilder WithActionId(string actionId) { id = actionId; return this; }
        public InputActionBindingBuilder WithBindingName(string name) { bindingName = name; return this; }
        public InputActionBindingBuilder WithActionType(InputActionType actionType) { type = actionType; return this; }
        public InputActionBindingBuilder WithKbmPath(string path) { kbmPath = path; return this; }
        public InputActionBindingBuilder WithGamepadPath(string path) { gamepadPath = path; return this; }
        public InputActionBindingBuilder WithGamepadPathUnbound() => WithGamepadPath(InputActionMapBuilder.UnboundGamepadPath);

        public InputAction Finish()
        {
            InputAction action = map.AddAction(id ?? throw new System.InvalidOperationException("An action needs an id."), type);
            if (kbmPath != null) action.AddBinding(kbmPath, "KeyboardAndMouse");
            if (gamepadPath != null) action.AddBinding(gamepadPath, "Gamepad");
            return action;
        }
    }
}

// The binding path enums of the input mod; the plug-in opens the namespace and writes its paths
// as strings, so it holds only the keyboard enum, with the keys the plug-in binds.
namespace LethalCompanyInputUtils.BindingPathEnums
{
    public enum KeyboardControl { F1, F2 }
}
