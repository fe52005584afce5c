/*
 * Transpiles Jump_performed so the IEnumerator returned by PlayerJump passes through BoostJump
 * before it is used. BoostJump takes a powered jump if one is available, or otherwise applies the
 * ordinary multiplier. WithBoost wraps the original coroutine, raises player.jumpForce only inside
 * each MoveNext, and restores it afterwards, so code running between steps sees the normal value.
 * A powered jump is reported to ShopPlugin while it takes effect and is reset to 1 when the
 * wrapper ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ZabkowySklep
{
    [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    internal static class PoweredJumpPatch
    {
        // Wraps the jump coroutine as soon as it is created.
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ApplyBoostAtTakeoff(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo jumpMethod = AccessTools.Method(typeof(PlayerControllerB), "PlayerJump");
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                // After the call, the stack holds the jump IEnumerator; pushing the player and
                // calling BoostJump(jump, player) replaces it in place, so the next instruction
                // consumes the wrapper.
                if (instruction.Calls(jumpMethod))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(PoweredJumpPatch), nameof(BoostJump));
                }
            }
        }

        private static IEnumerator BoostJump(IEnumerator jump, PlayerControllerB player)
        {
            ShopPlugin plugin = ShopPlugin.Instance;
            if (!plugin)
            {
                return jump;
            }

            // A powered jump takes precedence over the ordinary multiplier.
            if (plugin.TryTakePoweredJump(player, out float powered))
            {
                return WithBoost(jump, player, powered, true);
            }

            float ordinary = plugin.OrdinaryJumpMultiplier(player);
            // Written as !(> 1) so that NaN also keeps the unwrapped jump.
            if (!(ordinary > 1f))
            {
                return jump;
            }

            return WithBoost(jump, player, ordinary, false);
        }

        // Raises the jump force only while the original coroutine advances.
        private static IEnumerator WithBoost(IEnumerator jump, PlayerControllerB player, float multiplier, bool powered)
        {
            try
            {
                // Unity's null check ends the loop when the player object is destroyed, which
                // still runs the outer finally.
                while (player)
                {
                    // The base force is read fresh each step, so changes made elsewhere between
                    // steps are kept.
                    float normal = player.jumpForce;
                    bool more;
                    try
                    {
                        // Example: a multiplier of 2 with a gym factor of 1.5 raises the force by
                        // about 1.33, so the combined result is 2.
                        player.jumpForce = normal * GymCompatibility.AdditionalJumpFactor(player, multiplier);
                        more = jump.MoveNext();
                        // Powered state is reported only once fallValue exceeds the normal force,
                        // that is, once the boosted take-off has happened.
                        if (powered && more && player.fallValue > normal)
                        {
                            ShopPlugin.Instance?.SetPoweredJump(player, multiplier);
                        }
                    }
                    finally
                    {
                        // Restores the force even if MoveNext throws.
                        player.jumpForce = normal;
                    }

                    if (!more)
                    {
                        yield break;
                    }

                    yield return jump.Current;
                }
            }
            finally
            {
                // Runs when the coroutine completes, fails, or is disposed early. It clears
                // powered state and disposes the inner coroutine.
                if (powered)
                {
                    ShopPlugin.Instance?.SetPoweredJump(player, 1f);
                }

                (jump as IDisposable)?.Dispose();
            }
        }
    }
}
