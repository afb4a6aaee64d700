// Stand-in for the game's FishNet networking interop assembly, Il2CppFishNet (only what the mod uses). The stand-in game runs as a single local host.
using Il2CppFishNet.Managing;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; } = true;
        public static ServerManager ServerManager { get; } = new ServerManager();
    }
}

namespace Il2CppFishNet.Managing
{
    public class ServerManager : Il2CppSystem.Object
    {
        public void Despawn(Il2CppFishNet.Object.NetworkObject nob)
        {
            if (nob == null) return;
            nob.IsSpawned = false;
            UnityEngine.Object.Destroy(nob.gameObject);
        }
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        public bool IsSpawned { get; set; }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsClientInitialized { get; set; } = true;
    }
}
