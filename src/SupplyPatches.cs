/*
 * Two prefixes skip DamagePlayer and KillPlayer entirely when ShopPlugin.ProtectsFromImpact says
 * the player is protected from that cause; KillPlayer always passes fallDamage as false. A
 * transpiler on DamagePlayer routes the upper bound of the health clamp through HealthCap, so the
 * plugin can change the maximum used when health is stored.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ZabkowySklep
{
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    internal static class SupplyDamagePatch
    {
        private static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool fallDamage)
        {
            return ShopPlugin.Instance?.ProtectsFromImpact(__instance, causeOfDeath, fallDamage) != true;
        }

        // The upper bound of the health clamp passes through HealthCap.
        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo health = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.health));
            MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(int), typeof(int), typeof(int) });
            // Stops one short of the end so the next instruction can be checked, and patches only
            // the first matching clamp.
            for (int index = 0; index < code.Count - 1; index++)
            {
                if (code[index].Calls(clamp) && code[index + 1].StoresField(health))
                {
                    CodeInstruction player = new CodeInstruction(OpCodes.Ldarg_0);
                    player.labels.AddRange(code[index].labels);
                    code[index].labels.Clear();
                    // The stack holds value, min and max; HealthCap(max, player) replaces max. The
                    // labels move to the inserted load.
                    code.Insert(index, player);
                    code.Insert(index + 1, CodeInstruction.Call(typeof(SupplyDamagePatch), nameof(HealthCap)));
                    break;
                }
            }

            return code;
        }

        private static int HealthCap(int max, PlayerControllerB player)
        {
            // Without a plugin instance, or when the plugin yields null, the vanilla bound stays.
            return ShopPlugin.Instance?.HotDogDamageCap(player, max) ?? max;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    internal static class SupplyImpactPatch
    {
        private static bool Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            return ShopPlugin.Instance?.ProtectsFromImpact(__instance, causeOfDeath, false) != true;
        }
    }
}
