// Stand-in for the engine: Netcode's NetworkObject in one world. Spawn assigns ids from 1, registers the object
// in SpawnManager.SpawnedObjects and runs OnNetworkSpawn at once; Despawn runs OnNetworkDespawn and, with
// destroy, destroys the object; destroying a spawned object despawns it. Observers are a plain set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Plays a Netcode object inside one process. Spawning checks the manager, records the owner
    /// and observers, and calls each behaviour's spawn hook, logging any exception it throws.
    /// Despawning unwinds this once, even when re-entered.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);

        public VisibilityDelegate CheckObjectVisibility;
        public bool SpawnWithObservers = true;

        readonly HashSet<ulong> observers = new HashSet<ulong>();
        NetworkBehaviour[] behaviours = Array.Empty<NetworkBehaviour>();
        bool despawning;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored here. In Netcode it decides whether the object is destroyed
        /// when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false);

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true);

        void SpawnInternal(ulong owner, bool player)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects.");
            if (!manager.IsServer)
                throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned)
                throw new InvalidOperationException("Object is already spawned.");
            NetworkObjectId = manager.SpawnManager.NextId();
            OwnerClientId = owner;
            IsPlayerObject = player;
            IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            if (player && manager.TryGetClient(owner, out NetworkClient client)) client.PlayerObject = this;
            observers.Clear();
            if (SpawnWithObservers)
                foreach (ulong id in manager.ConnectedClientsIds)
                    if (CheckObjectVisibility == null || CheckObjectVisibility(id)) observers.Add(id);
            // Every NetworkBehaviour of this object and of its children that no nearer NetworkObject holds.
            behaviours = GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                try { behaviour.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError("[Netcode] Despawn called on an object that is not spawned.");
                return;
            }
            DespawnInternal();
            if (destroy) Destroy(gameObject);
        }

        void DespawnInternal()
        {
            // A Despawn or Destroy from inside OnNetworkDespawn does not run it twice.
            if (despawning) return;
            despawning = true;
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                try { behaviour.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            IsSpawned = false;
            NetworkManager manager = NetworkManager;
            if (manager != null)
            {
                if (manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject registered) && ReferenceEquals(registered, this))
                    manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                if (IsPlayerObject && manager.TryGetClient(OwnerClientId, out NetworkClient client) && ReferenceEquals(client.PlayerObject, this))
                    client.PlayerObject = null;
            }
            observers.Clear();
            despawning = false;
        }

        void OnDestroy()
        {
            if (IsSpawned) DespawnInternal();
        }

        public void NetworkShow(ulong clientId)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            // This only adds the client to the set. In Netcode, showing an object to a client also
            // spawns it on that client.
            observers.Add(clientId);
        }

        public bool IsNetworkVisibleTo(ulong clientId) => observers.Contains(clientId);

        internal void AddObserverOnConnect(ulong clientId)
        {
            if (SpawnWithObservers && (CheckObjectVisibility == null || CheckObjectVisibility(clientId))) observers.Add(clientId);
        }

        internal void RemoveObserver(ulong clientId) => observers.Remove(clientId);
    }
}
