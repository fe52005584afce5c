// Stand-in for the gym mod (CompanyGym), loaded by the example only for `gym`: from a training
// level of its own (`gym=<level>`, 10 by default) it computes each player's trained jump force and
// health cap. It does not itself change the game's jump or health. The player comes as an object:
// the example runs each player's game, with its own copy of the game's classes, in one process, and
// this one assembly serves both.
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
    }
}
