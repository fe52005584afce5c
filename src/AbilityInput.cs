/*
 * Registers two button actions through LethalCompanyInputUtils, bound to F1 and F2 on the keyboard
 * and unbound on gamepad. OnAssetLoaded looks up the built actions by id, and BindingName turns an
 * action's first real binding into display text for the HUD.
 */
using BepInEx;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace ZabkowySklep;

sealed class AbilityInput : LcInputActions {
    internal AbilityInput(BepInPlugin plugin) : base(plugin) { }
    internal InputAction First { get; private set; }
    internal InputAction Second { get; private set; }

    public override void OnAssetLoaded() {
        // Passing true makes FindAction throw if an id is missing, rather than leaving the
        // property null.
        First = Asset.FindAction("Ability1", true);
        Second = Asset.FindAction("Ability2", true);
    }

    public override void CreateInputActions(in InputActionMapBuilder builder) {
        builder.NewActionBinding().WithActionId("Ability1").WithBindingName(ShopLanguage.T("Shop ability 1")).WithActionType(InputActionType.Button).WithKbmPath("<Keyboard>/f1").WithGamepadPathUnbound().Finish();
        builder.NewActionBinding().WithActionId("Ability2").WithBindingName(ShopLanguage.T("Shop ability 2")).WithActionType(InputActionType.Button).WithKbmPath("<Keyboard>/f2").WithGamepadPathUnbound().Finish();
    }

    internal string BindingName(bool first) {
        InputAction action = first ? First : Second;
        // Bindings are tried in order. Empty paths and InputUtils-prefixed paths are skipped, so
        // the first other binding's display string is returned, or "Unbound" if none is found.
        for (int index = 0; index < action.bindings.Count; index++) {
            string path = action.bindings[index].effectivePath;
            if (!string.IsNullOrEmpty(path) && !path.StartsWith("<InputUtils-", System.StringComparison.Ordinal)) return action.GetBindingDisplayString(index, InputBinding.DisplayStringOptions.DontIncludeInteractions);
        }
        return ShopLanguage.T("Unbound");
    }
}
