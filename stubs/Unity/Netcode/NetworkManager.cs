// Stand-in for the engine: Netcode's NetworkManager for one world per process. The host or server runs here;
// other players are in-process peers that the stand-in connects (ConnectPeer), disconnects (DisconnectPeer)
// and acts for (ActAs). A client started against another address has no wire and ends disconnected.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public sealed class ConnectionApprovalRequest
        {
            public ulong ClientNetworkId { get; internal set; }
            public byte[] Payload { get; internal set; }
        }

        public sealed class ConnectionApprovalResponse
        {
            public bool Approved;
            // The game spawns avatars itself (RoomDirectory) and always sets this false; no player prefab exists.
            public bool CreatePlayerObject;
            // While true the connection waits; it is checked again at the start of each frame.
            public bool Pending;
            public string Reason;
        }

        sealed class PendingApproval
        {
            public ulong ClientId;
            public ConnectionApprovalResponse Response;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        // The client the current call is made for (ActAs); null outside ActAs.
        static ulong? acting;

        bool server;
        bool client;
        bool listening;
        bool shuttingDown;
        bool localConnected;
        bool clientFailurePending;
        double clientFailureAt;
        ulong nextPeerId = 1;
        NetworkClient localClient = new NetworkClient(ServerClientId);
        readonly Dictionary<ulong, NetworkClient> connectedClients = new Dictionary<ulong, NetworkClient>();
        readonly List<ulong> connectedClientsIds = new List<ulong>();
        readonly List<NetworkClient> connectedClientsList = new List<NetworkClient>();
        readonly List<PendingApproval> pendingApprovals = new List<PendingApproval>();
        readonly Dictionary<ulong, string> peerReasons = new Dictionary<ulong, string>();

        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();
        public string DisconnectReason { get; private set; } = "";

        public bool IsServer => server;
        public bool IsHost => server && client;
        public bool IsClient => client || acting.HasValue;
        public bool IsListening => listening;
        public bool ShutdownInProgress => shuttingDown;
        public bool IsConnectedClient => acting.HasValue ? connectedClients.ContainsKey(acting.Value) : localConnected;
        public ulong LocalClientId => acting ?? localClient.ClientId;

        public NetworkClient LocalClient
        {
            get
            {
                if (acting.HasValue && connectedClients.TryGetValue(acting.Value, out NetworkClient peer)) return peer;
                return localClient;
            }
        }

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => connectedClients;
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => connectedClientsList;

        // The loop's simulated clock.
        public NetworkTime ServerTime => new NetworkTime(Time.timeAsDouble);

        void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            if (listening) FinishShutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            if (!BeginStart()) return false;
            server = true;
            client = true;
            // The host's own client goes through approval with its own ConnectionData.
            BeginApproval(ServerClientId, NetworkConfig.ConnectionData);
            return true;
        }

        public bool StartServer()
        {
            if (!BeginStart()) return false;
            server = true;
            return true;
        }

        // No wire here: the client tries for a second of the loop's clock (so a player can still cancel) and then
        // ends disconnected with a reason.
        public bool StartClient()
        {
            if (!BeginStart()) return false;
            client = true;
            clientFailurePending = true;
            clientFailureAt = Time.timeAsDouble + 1;
            return true;
        }

        bool BeginStart()
        {
            if (listening || shuttingDown)
            {
                Debug.LogWarning("[Netcode] Cannot start while the NetworkManager is already running.");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null) NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();
            if (NetworkConfig.NetworkTransport == null) NetworkConfig.NetworkTransport = gameObject.AddComponent<UnityTransport>();
            SpawnManager = new NetworkSpawnManager();
            localClient = new NetworkClient(ServerClientId);
            DisconnectReason = "";
            peerReasons.Clear();
            nextPeerId = 1;
            listening = true;
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!listening || shuttingDown) return;
            // Completed at the end of the frame, as the engine does.
            shuttingDown = true;
        }

        // Stand-in only: connects an in-process peer with its payload and returns its client id at once. The
        // approval callback runs now (Pending is honoured across frames); once approved the peer joins
        // ConnectedClientsIds and OnClientConnectedCallback runs. A refused peer's reason is PeerDisconnectReason(id).
        public ulong ConnectPeer(byte[] payload)
        {
            if (!listening || !server || shuttingDown)
                throw new InvalidOperationException("A peer can only connect to a running host or server.");
            ulong id = nextPeerId++;
            BeginApproval(id, payload);
            return id;
        }

        // Stand-in only: the peer leaves. Its owned objects are despawned and destroyed, then
        // OnClientDisconnectCallback runs. A peer still waiting for approval is dropped the same way.
        public void DisconnectPeer(ulong clientId)
        {
            if (clientId == ServerClientId) throw new ArgumentException("The local client is not a peer.");
            int waiting = pendingApprovals.FindIndex(p => p.ClientId == clientId);
            if (waiting >= 0)
            {
                pendingApprovals.RemoveAt(waiting);
                OnClientDisconnectCallback?.Invoke(clientId);
                return;
            }
            if (!connectedClients.ContainsKey(clientId)) return;
            RemoveClient(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        // Stand-in only: the reason a peer was refused, or null.
        public string PeerDisconnectReason(ulong clientId) => peerReasons.TryGetValue(clientId, out string reason) ? reason : null;

        // Stand-in only: runs a call on behalf of a client. During it RpcParams.Receive.SenderClientId,
        // LocalClientId, LocalClient, IsOwner and IsConnectedClient read that client, and IsClient is true.
        public static void ActAs(ulong clientId, Action call)
        {
            ulong? previous = acting;
            acting = clientId;
            try { call(); }
            finally { acting = previous; }
        }

        // The client that a call without explicit RpcParams comes from.
        internal static ulong CurrentSender => acting ?? (Singleton != null ? Singleton.localClient.ClientId : ServerClientId);

        internal bool TryGetClient(ulong clientId, out NetworkClient value) => connectedClients.TryGetValue(clientId, out value);

        void BeginApproval(ulong clientId, byte[] payload)
        {
            var request = new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload ?? Array.Empty<byte>() };
            var response = new ConnectionApprovalResponse();
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                ConnectionApprovalCallback(request, response);
            else
                response.Approved = true;
            if (response.Pending)
                pendingApprovals.Add(new PendingApproval { ClientId = clientId, Response = response });
            else
                FinishApproval(clientId, response);
        }

        void FinishApproval(ulong clientId, ConnectionApprovalResponse response)
        {
            if (!listening) return;
            if (response.Approved)
            {
                AddClient(clientId);
                OnClientConnectedCallback?.Invoke(clientId);
                return;
            }
            string reason = response.Reason ?? "";
            if (clientId == localClient.ClientId && client)
            {
                // The host's own client was refused: the host stops.
                DisconnectReason = reason;
                OnClientDisconnectCallback?.Invoke(clientId);
                FinishShutdown();
                return;
            }
            peerReasons[clientId] = reason;
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        void AddClient(ulong clientId)
        {
            NetworkClient entry = clientId == localClient.ClientId ? localClient : new NetworkClient(clientId);
            if (clientId == localClient.ClientId) localConnected = true;
            connectedClients[clientId] = entry;
            connectedClientsIds.Add(clientId);
            connectedClientsList.Add(entry);
            // A newcomer observes what it may see.
            foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values.ToArray())
                obj.AddObserverOnConnect(clientId);
        }

        void RemoveClient(ulong clientId)
        {
            foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values.ToArray())
                if (obj != null && obj.IsSpawned && obj.OwnerClientId == clientId) obj.Despawn(true);
            if (connectedClients.Remove(clientId, out NetworkClient entry))
            {
                connectedClientsIds.Remove(clientId);
                connectedClientsList.Remove(entry);
                entry.PlayerObject = null;
            }
            foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values)
                obj.RemoveObserver(clientId);
        }

        void FinishShutdown()
        {
            shuttingDown = true;
            pendingApprovals.Clear();
            clientFailurePending = false;
            // Despawning may spawn or despawn others; a few rounds settle it.
            for (int round = 0; round < 4 && SpawnManager.SpawnedObjects.Count > 0; round++)
                foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values.ToArray())
                    if (obj.IsSpawned) obj.Despawn(true);
            SpawnManager.SpawnedObjects.Clear();
            connectedClients.Clear();
            connectedClientsIds.Clear();
            connectedClientsList.Clear();
            localClient.PlayerObject = null;
            localConnected = false;
            server = false;
            client = false;
            listening = false;
            shuttingDown = false;
        }

        void BeforeFrame()
        {
            if (clientFailurePending && Time.timeAsDouble >= clientFailureAt)
            {
                clientFailurePending = false;
                UnityTransport transport = NetworkConfig.NetworkTransport as UnityTransport;
                DisconnectReason = transport == null || string.IsNullOrEmpty(transport.ConnectionData.Address)
                    ? "No server to connect to."
                    : $"No server at {transport.ConnectionData.Address}:{transport.ConnectionData.Port}.";
                shuttingDown = true;
                OnClientDisconnectCallback?.Invoke(localClient.ClientId);
                FinishShutdown();
                return;
            }
            for (int i = 0; i < pendingApprovals.Count; i++)
            {
                PendingApproval waiting = pendingApprovals[i];
                if (waiting.Response.Pending) continue;
                pendingApprovals.RemoveAt(i--);
                FinishApproval(waiting.ClientId, waiting.Response);
                if (!listening) return;
            }
        }

        void AfterFrame()
        {
            if (shuttingDown && listening) FinishShutdown();
        }

        internal static void RunBeforeFrame() { if (Singleton != null) Singleton.BeforeFrame(); }
        internal static void RunAfterFrame() { if (Singleton != null) Singleton.AfterFrame(); }
    }

    static class NetcodeHooks
    {
        // Approvals left pending and a client's failed start are settled at the start of a frame; a shutdown
        // completes at its end.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            EngineHooks.BeforeFrame += NetworkManager.RunBeforeFrame;
            EngineHooks.AfterFrame += NetworkManager.RunAfterFrame;
        }
    }

    public sealed class NetworkClient
    {
        internal NetworkClient(ulong clientId) { ClientId = clientId; }
        public ulong ClientId { get; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public sealed class NetworkConfig
    {
        public ushort ProtocolVersion;
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public sealed class NetworkSpawnManager
    {
        ulong nextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong NextId() => nextId++;
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }
}
