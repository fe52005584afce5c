/*
 * Registers two button actions through LethalCompanyInputUtils, bound to F1 and F2 on keyboard and
 * left unbound on gamepad. It exposes the actions and a readable key name for the HUD.
 */
using BepInEx;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace ZabkowySklep;

/// <summary>Its own F1/F2 actions; gamepad paths are left unbound.</summary>
internal sealed class AbilityInput(BepInPlugin plugin) : LcInputActions(plugin) {
    internal InputAction First { get; private set; }
    internal InputAction Second { get; private set; }

    public override void OnAssetLoaded() {
        // These ids must match the ones registered in CreateInputActions, and passing true makes a
        // missing one throw.
        First = Asset.FindAction("Ability1", true);
        Second = Asset.FindAction("Ability2", true);
    }

    public override void CreateInputActions(in InputActionMapBuilder builder) {
        builder.NewActionBinding().WithActionId("Ability1").WithBindingName(ShopLanguage.T("Shop ability 1"))
            .WithActionType(InputActionType.Button).WithKbmPath("<Keyboard>/f1").WithGamepadPathUnbound().Finish();
        builder.NewActionBinding().WithActionId("Ability2").WithBindingName(ShopLanguage.T("Shop ability 2"))
            .WithActionType(InputActionType.Button).WithKbmPath("<Keyboard>/f2").WithGamepadPathUnbound().Finish();
    }

    /// <summary>The first real binding; an unused rebinding slot is shown as Unbound.</summary>
    internal string BindingName(bool first) {
        InputAction action = first ? First : Second;
        // Bindings are scanned in order, skipping empty paths and InputUtils placeholder paths, so
        // the first real key's display string is returned. If there is none, the translated
        // Unbound text is returned.
        for (int index = 0; index < action.bindings.Count; index++) {
            string path = action.bindings[index].effectivePath;
            if (!string.IsNullOrEmpty(path) && !path.StartsWith("<InputUtils-", System.StringComparison.Ordinal))
                return action.GetBindingDisplayString(index, InputBinding.DisplayStringOptions.DontIncludeInteractions);
        }
        return ShopLanguage.T("Unbound");
    }
}
