/*
 * Reads jump force and health caps from the optional gym mod through delegates bound by reflection
 * when the class is first used. Each delegate is null when the type or method is absent, and each
 * method then falls back to vanilla values.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ZabkowySklep
{
    // Gym exposes its API as ordinary static methods. Binding by name
    // avoids a hard dependency on it.
    internal static class GymCompatibility
    {
        private static readonly Type GymPatches = AccessTools.TypeByName("CompanyGym.GymTrainingPatches");
        private static readonly Func<PlayerControllerB, float> GymJump = Bind<Func<PlayerControllerB, float>>("JumpForce");
        private static readonly Func<PlayerControllerB, int> LocalHealth = Bind<Func<PlayerControllerB, int>>("LocalMaxHealth");
        /// <summary>
        /// Takes a base health and the player, and returns that player's cap.
        /// </summary>
        private static readonly Func<int, PlayerControllerB, int> RemoteHealth = Bind<Func<int, PlayerControllerB, int>>("HealthCap");

        private static T Bind<T>(string name) where T : Delegate
        {
            // DeclaredMethod only finds methods declared on the type itself, not inherited ones.
            MethodInfo method = GymPatches == null ? null : AccessTools.DeclaredMethod(GymPatches, name);
            return method == null ? null : AccessTools.MethodDelegate<T>(method);
        }

        // Divides the desired power by the factor Gym already applies.
        internal static float AdditionalJumpFactor(PlayerControllerB player, float desired)
        {
            float current = player.jumpForce;
            // With no gym delegate, or a zero base force, the factor cannot be measured, so the
            // full desired factor applies.
            if (current <= 0f || GymJump == null)
            {
                return desired;
            }

            // Example: jumpForce 13 and a gym jump of 19.5 give a gym factor of 1.5, so a desired
            // 3 becomes 2. A gym factor of 4 against a desired 3 gives 0.75, which is raised to 1.
            // Gym factors below 1 count as 1.
            return Mathf.Max(1f, desired / Mathf.Max(1f, GymJump(player) / current));
        }

        // Gym's health cap, never below the vanilla 100.
        internal static int NormalHealth(PlayerControllerB player)
        {
            int vanilla = 100;
            int current;
            // The local player uses the local cap; anyone else gets the cap computed from a base
            // of 100. Either path yields 100 when its delegate is missing.
            if (player == ShopPlugin.LocalPlayer && LocalHealth != null)
            {
                current = LocalHealth(player);
            }
            else
            {
                current = RemoteHealth == null ? 100 : RemoteHealth(100, player);
            }

            return Mathf.Max(vanilla, current);
        }
    }
}
