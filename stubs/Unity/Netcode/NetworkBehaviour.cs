// Stand-in for the engine: Netcode's NetworkBehaviour. Roles read the one NetworkManager of the process;
// IsOwner compares the owner with the local client, or with the client the stand-in acts for (ActAs).
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObject == null) networkObject = GetComponentInParent<NetworkObject>(true);
                return networkObject;
            }
        }

        public bool IsServer { get { NetworkManager manager = NetworkManager; return manager != null && manager.IsServer; } }
        public bool IsClient { get { NetworkManager manager = NetworkManager; return manager != null && manager.IsClient; } }
        public bool IsOwner { get { NetworkObject obj = NetworkObject; return obj != null && obj.IsOwner; } }
        public bool IsSpawned { get { NetworkObject obj = NetworkObject; return obj != null && obj.IsSpawned; } }
        public ulong NetworkObjectId { get { NetworkObject obj = NetworkObject; return obj != null ? obj.NetworkObjectId : 0; } }
        public ulong OwnerClientId { get { NetworkObject obj = NetworkObject; return obj != null ? obj.OwnerClientId : 0; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
