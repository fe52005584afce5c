// Stand-in for the gym mod (CompanyGym), loaded by the example only for `gym`: from a training
// level of its own (`gym=<level>`, 10 by default) it computes each player's trained jump force and
// health cap, and applies them as a gym mod does, with Harmony patches that Apply puts on a game's
// player type: the jump and the fall clamp use the trained force, and DamagePlayer's health clamp
// has the cap as upper bound. The player comes as an object and the type by name: the example
// runs each player's game, with its own copy of the game's classes, in one process, and this one
// assembly serves both.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CompanyGym
{
    public static class GymTrainingPatches
    {
        public static int TrainingLevel = 10;

        // Each level adds 5% to the player's jump force.
        public static float JumpForce(object player) => (float)player.GetType().GetField("jumpForce").GetValue(player) * (1f + 0.05f * TrainingLevel);

        public static int LocalMaxHealth(object player) => HealthCap(100, player);

        // Each level adds 10 health to the base.
        public static int HealthCap(int baseHealth, object player) => baseHealth + 10 * TrainingLevel;

        // Patches one game's player type.
        public static void Apply(Type playerType)
        {
            var harmony = new Harmony("galtavo.companygym");
            var trained = new HarmonyMethod(typeof(GymTrainingPatches), nameof(TrainedJump));
            harmony.Patch(AccessTools.Method(playerType, "Update"), transpiler: trained);
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(playerType, "PlayerJump")), transpiler: trained);
            harmony.Patch(AccessTools.Method(playerType, "DamagePlayer"), transpiler: new HarmonyMethod(typeof(GymTrainingPatches), nameof(CappedHealth)));
        }

        // Each read of the player's jumpForce becomes its trained force.
        private static IEnumerable<CodeInstruction> TrainedJump(IEnumerable<CodeInstruction> instructions) =>
            instructions.Select(instruction => instruction.opcode == OpCodes.Ldfld && ((FieldInfo)instruction.operand).Name == "jumpForce"
                ? new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GymTrainingPatches), nameof(JumpForce))).WithLabels(instruction.labels) : instruction);

        // The upper bound of the clamp whose result is stored as health passes through HealthCap.
        private static IEnumerable<CodeInstruction> CappedHealth(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            for (int at = 0; at < code.Count - 1; at++)
            {
                if (code[at].operand is MethodInfo { Name: "Clamp" } clamp && clamp.ReturnType == typeof(int) && code[at + 1].operand is FieldInfo { Name: "health" })
                {
                    code.InsertRange(at, new[] { new CodeInstruction(OpCodes.Ldarg_0), CodeInstruction.Call(typeof(GymTrainingPatches), nameof(HealthCap)) });
                    break;
                }
            }
            return code;
        }
    }
}
