/*
 * Bends player movement, grounding, rotation, camera and looking around a gravity attachment kept
 * by the shop plugin. The LateUpdate prefix restores the camera and crew pose before the game's
 * code runs, and the postfix blends them after it. The Update transpiler reroutes three engine
 * calls and the jump clamp through static helpers that also receive the player. Each helper falls
 * back to the game's behaviour when the plugin is absent.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZabkowySklep;

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate))]
static class GravityCameraPatch
{
    static void Prefix(PlayerControllerB __instance)
    {
        ShopPlugin.Instance?.RestoreGravityCamera(__instance);
        ShopPlugin.Instance?.RestoreCrewPose(__instance);
    }
    static void Postfix(PlayerControllerB __instance)
    {
        ShopPlugin.Instance?.BlendGravityCamera(__instance);
        ShopPlugin.Instance?.UpdateCrewPose(__instance);
    }
}

// PlayerControllerB.Update clamps the vertical velocity with jumpForce as the upper limit.
// Only that upper limit is replaced; the lower limit stays as it is.
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
static class GravityMovementPatch
{
    /// <summary>
    /// Scans the instructions once. Every matched call gets `this` pushed as an extra last argument
    /// and is redirected to a helper with the matching parameters.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var move = AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move));
        var grounded = AccessTools.PropertyGetter(typeof(CharacterController), nameof(CharacterController.isGrounded));
        var eulerAngles = AccessTools.PropertySetter(typeof(Transform), nameof(Transform.localEulerAngles));
        var jumpForce = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.jumpForce));
        var clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(float), typeof(float), typeof(float) });
        for (var i = 0; i < code.Count; i++)
        {
            var instruction = code[i];
            if (instruction.Calls(move)) ReplaceCall(code, ref i, nameof(Move));
            else if (instruction.Calls(grounded)) ReplaceCall(code, ref i, nameof(Grounded));
            else if (instruction.Calls(eulerAngles)) ReplaceCall(code, ref i, nameof(SetLocalEulerAngles));
            else if (instruction.Calls(clamp) && i > 0 && code[i - 1].LoadsField(jumpForce))
            {
                // Before the clamp the stack holds value, min and jumpForce. Pushing `this` and
                // calling JumpLimit replaces jumpForce with the new upper limit. Both inserts
                // advance i, so it points at the clamp again and the loop steps past it.
                code.Insert(i++, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
                code.Insert(i++, CodeInstruction.Call(typeof(GravityMovementPatch), nameof(JumpLimit)));
            }
        }
        return code;
    }
    /// <summary>
    /// Inserts ldarg_0 right before the call, after its original arguments are already on the
    /// stack. The call's labels move onto it, so branches still enter before the added load. The
    /// instance call becomes a static call, and the old receiver becomes the helper's first
    /// parameter.
    /// </summary>
    static void ReplaceCall(List<CodeInstruction> code, ref int index, string method)
    {
        var instruction = code[index];
        var state = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
        state.labels.AddRange(instruction.labels);
        instruction.labels.Clear();
        code.Insert(index++, state);
        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(GravityMovementPatch), method);
    }
    static CollisionFlags Move(CharacterController controller, Vector3 motion, PlayerControllerB player)
    {
        // A null result, or no plugin instance, falls back to the normal Move.
        return ShopPlugin.Instance?.MoveWithGravity(controller, motion, player) ?? controller.Move(motion);
    }
    static bool Grounded(CharacterController controller, PlayerControllerB player)
    {
        return controller.isGrounded || ShopPlugin.Instance?.IsGravityAttached(player) == true;
    }
    /// <summary>
    /// Only the player's own transform keeps its rotation while attached; any other transform is
    /// still set.
    /// </summary>
    static void SetLocalEulerAngles(Transform target, Vector3 value, PlayerControllerB player)
    {
        if (target != player.transform || ShopPlugin.Instance?.IsGravityAttached(player) != true) target.localEulerAngles = value;
    }

    static float JumpLimit(float normalLimit, PlayerControllerB player)
    {
        return ShopPlugin.Instance?.PoweredJumpLimit(player, normalLimit) ?? normalLimit;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.CalculateSmoothLookingInput))]
static class GravityLookPatch
{
    static readonly Action<PlayerControllerB, Vector2> NormalLook = AccessTools.MethodDelegate<Action<PlayerControllerB, Vector2>>(AccessTools.Method(typeof(PlayerControllerB), "CalculateNormalLookingInput"));

    /// <summary>
    /// While attached, the smoothing path is replaced by the game's private normal look
    /// calculation, which is bound once as a delegate.
    /// </summary>
    static bool Prefix(PlayerControllerB __instance, Vector2 inputVector)
    {
        if (ShopPlugin.Instance?.IsGravityAttached(__instance) != true) return true;
        NormalLook(__instance, inputVector);
        return false;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Jump_performed))]
static class GravityReleasePatch
{
    /// <summary>
    /// Only the performed phase is checked. When the plugin releases the attachment, that same
    /// press does not also jump.
    /// </summary>
    static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext context) =>
        !context.performed || ShopPlugin.Instance?.TryReleaseGravity(__instance) != true;
}
