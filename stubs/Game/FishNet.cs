// Stand-in for FishNet, the game's networking: the host sets who is server and client; spawning
// marks an object spawned.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; }
        public static bool IsClient { get; set; }
        public static Managing.Server.ServerManager ServerManager { get; set; }
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection : Il2CppSystem.Object { }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager : Il2CppSystem.Object
    {
        /// <summary>
        /// Only marks the object spawned, whereas FishNet's Spawn also initializes it and
        /// replicates it to clients.
        /// </summary>
        public void Spawn(Object.NetworkObject networkObject, Connection.NetworkConnection ownerConnection, Scene scene) => networkObject.IsSpawned = true;
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour { }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public ulong _SceneId_k__BackingField;
    }
}
