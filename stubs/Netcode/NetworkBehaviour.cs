// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): the networked object types that
// the game's classes derive from. The network session itself comes with NetworkManager.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public ulong NetworkObjectId { get; set; }
        public bool IsSpawned { get; set; }
    }
}
