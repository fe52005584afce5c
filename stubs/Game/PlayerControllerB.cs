// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): a plain component that
// holds the player's state; the game's own logic is not rebuilt.
using Unity.Netcode;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
    }
}
