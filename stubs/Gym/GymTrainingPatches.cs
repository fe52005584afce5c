// Stand-in for the gym mod (CompanyGym), loaded by the example only for `gym`: from a training
// level of its own (`gym=<level>`, 10 by default) it computes each player's trained jump force and
// health cap. It does not itself change the game's jump or health.
using GameNetcodeStuff;

namespace CompanyGym
{
    public static class GymTrainingPatches
    {
        public static int TrainingLevel = 10;

        // Each level adds 5% to the player's jump force.
        public static float JumpForce(PlayerControllerB player) => player.jumpForce * (1f + 0.05f * TrainingLevel);

        public static int LocalMaxHealth(PlayerControllerB player) => HealthCap(100, player);

        // Each level adds 10 health to the base.
        public static int HealthCap(int baseHealth, PlayerControllerB player) => baseHealth + 10 * TrainingLevel;
    }
}
