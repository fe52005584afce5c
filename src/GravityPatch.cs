/*
 * Rewrites PlayerControllerB.Update so its CharacterController.Move calls, isGrounded reads and
 * Transform.localEulerAngles writes go through static helpers that also receive the player. Those
 * helpers let ShopPlugin take over movement, grounding and body rotation while gravity is
 * attached, and fall back to the original behaviour otherwise. The upper bound of the fall-speed
 * clamp is routed through JumpLimit. Two prefixes cover the rest: while attached, smooth look
 * input is replaced by the normal look calculation, and a performed jump may release the player
 * instead of jumping.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ZabkowySklep
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class GravityMovementPatch
    {
        /// <summary>
        /// Orders this transpiler ahead of the one registered under the named Harmony ID, so that
        /// one receives IL whose calls are already redirected.
        /// </summary>
        [HarmonyBefore("galtavo.companygym")]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Copied into a list because instructions are inserted while it is scanned.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo move = AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move));
            MethodInfo grounded = AccessTools.PropertyGetter(typeof(CharacterController), nameof(CharacterController.isGrounded));
            MethodInfo rotate = AccessTools.PropertySetter(typeof(Transform), nameof(Transform.localEulerAngles));
            FieldInfo fall = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.fallValue));
            MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(float), typeof(float), typeof(float) });

            // The helpers advance index past what they insert, so it ends on the rewritten call
            // and the loop's increment moves beyond it; the new calls target this class and never
            // match again.
            for (int index = 0; index < code.Count; index++)
            {
                CodeInstruction instruction = code[index];
                if (instruction.Calls(move))
                {
                    ReplaceCall(code, ref index, nameof(Move));
                }
                else if (instruction.Calls(grounded))
                {
                    ReplaceCall(code, ref index, nameof(Grounded));
                }
                else if (instruction.Calls(rotate))
                {
                    ReplaceCall(code, ref index, nameof(SetLocalEulerAngles));
                }
                // The upper bound of the fall clamp passes through JumpLimit.
                else if (instruction.Calls(clamp) && index + 1 < code.Count && code[index + 1].StoresField(fall))
                {
                    // The stack here holds value, min and max for Mathf.Clamp; pushing the player
                    // and calling JumpLimit(max, player) replaces only max. The labels move to the
                    // inserted load so branches into the clamp still run the new code.
                    CodeInstruction player = new CodeInstruction(OpCodes.Ldarg_0);
                    player.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    code.Insert(index++, player);
                    code.Insert(index++, CodeInstruction.Call(typeof(GravityMovementPatch), nameof(JumpLimit)));
                }
            }

            return code;
        }

        /// <summary>
        /// The original call's receiver and arguments are already on the stack, so pushing `this`
        /// (the player in Update) afterwards makes them the helper's parameters in order:
        /// controller.Move(motion) becomes Move(controller, motion, player). The opcode becomes
        /// Call because the helpers are static.
        /// </summary>
        private static void ReplaceCall(List<CodeInstruction> code, ref int index, string method)
        {
            CodeInstruction instruction = code[index];
            CodeInstruction player = new CodeInstruction(OpCodes.Ldarg_0);
            player.labels.AddRange(instruction.labels);
            instruction.labels.Clear();
            code.Insert(index++, player);
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(GravityMovementPatch), method);
        }

        private static CollisionFlags Move(CharacterController controller, Vector3 motion, PlayerControllerB player)
        {
            // Runs the vanilla Move when there is no plugin instance or MoveWithGravity yields
            // null.
            return ShopPlugin.Instance?.MoveWithGravity(controller, motion, player) ?? controller.Move(motion);
        }

        private static bool Grounded(CharacterController controller, PlayerControllerB player)
        {
            // An attached player counts as grounded even when the controller reports otherwise.
            return controller.isGrounded || ShopPlugin.Instance?.IsGravityAttached(player) == true;
        }

        private static void SetLocalEulerAngles(Transform target, Vector3 value, PlayerControllerB player)
        {
            // Drops writes only to the player's own transform while attached, so Update cannot
            // overwrite the orientation set for wall walking; other transforms are unaffected.
            if (target != player.transform || ShopPlugin.Instance?.IsGravityAttached(player) != true)
            {
                target.localEulerAngles = value;
            }
        }

        private static float JumpLimit(float normalLimit, PlayerControllerB player)
        {
            return ShopPlugin.Instance?.PoweredJumpLimit(player, normalLimit) ?? normalLimit;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "CalculateSmoothLookingInput")]
    internal static class GravityLookPatch
    {
        /// <summary>
        /// Open-instance delegate to the private method: the player is passed as the first
        /// argument.
        /// </summary>
        private static readonly System.Action<PlayerControllerB, Vector2> NormalLook =
            AccessTools.MethodDelegate<System.Action<PlayerControllerB, Vector2>>(
                AccessTools.Method(typeof(PlayerControllerB), "CalculateNormalLookingInput"), null, true);

        private static bool Prefix(PlayerControllerB __instance, Vector2 inputVector)
        {
            if (ShopPlugin.Instance?.IsGravityAttached(__instance) != true)
            {
                return true;
            }

            // Returning false skips the smooth look calculation entirely.
            NormalLook(__instance, inputVector);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    internal static class GravityReleasePatch
    {
        private static bool Prefix(PlayerControllerB __instance, UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // Only a performed context that TryReleaseGravity accepts cancels the vanilla jump;
            // other phases and failed releases jump normally.
            return !context.performed || ShopPlugin.Instance?.TryReleaseGravity(__instance) != true;
        }
    }
}
