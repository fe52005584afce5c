/*
 * Lets soda foam block enemy sight. It patches EnemyAI's line-of-sight methods, chosen by name,
 * and swaps their Physics.Linecast calls for wrappers. A wrapper reports a hit when the physics
 * query hits geometry, or when it hits nothing and ShopPlugin.FoamBlocksSight reports foam between
 * the two points. Only the two Linecast overloads with a layer mask and a trigger mode are
 * matched; any other overload keeps its normal behaviour.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ZabkowySklep
{
    [HarmonyPatch]
    internal static class SodaFoamVision
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            HashSet<string> names = new HashSet<string>
            {
                "CheckLineOfSightForPlayer",
                "CheckLineOfSightForClosestPlayer",
                "GetAllPlayersInLineOfSight",
                "GetAllPlayersInLineOfSightNonAlloc",
                "CheckLineOfSightForPosition"
            };

            // Only methods declared on EnemyAI itself are considered. Every overload with a listed
            // name is patched.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(EnemyAI)))
            {
                if (names.Contains(method.Name))
                {
                    yield return method;
                }
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo simple = AccessTools.Method(typeof(Physics), nameof(Physics.Linecast),
                new[] { typeof(Vector3), typeof(Vector3), typeof(int), typeof(QueryTriggerInteraction) });
            MethodInfo detailed = AccessTools.Method(typeof(Physics), nameof(Physics.Linecast),
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(int), typeof(QueryTriggerInteraction) });

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(simple))
                {
                    // Only the operand changes. The wrappers mirror the Linecast signatures, so
                    // the arguments already on the stack fit unchanged.
                    instruction.operand = AccessTools.Method(typeof(SodaFoamVision), nameof(Linecast));
                }
                else if (instruction.Calls(detailed))
                {
                    instruction.operand = AccessTools.Method(typeof(SodaFoamVision), nameof(LinecastWithHit));
                }

                yield return instruction;
            }
        }

        private static bool Linecast(Vector3 from, Vector3 to, int mask, QueryTriggerInteraction triggers)
        {
            // The foam check runs only when geometry has not already blocked the line.
            return Physics.Linecast(from, to, mask, triggers) || ShopPlugin.Instance?.FoamBlocksSight(from, to) == true;
        }

        private static bool LinecastWithHit(Vector3 from, Vector3 to, out RaycastHit hit, int mask, QueryTriggerInteraction triggers)
        {
            // hit is filled only by the physics query; a foam block doesn't add to it.
            return Physics.Linecast(from, to, out hit, mask, triggers) || ShopPlugin.Instance?.FoamBlocksSight(from, to) == true;
        }
    }
}
