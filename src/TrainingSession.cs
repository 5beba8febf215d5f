using System;
using System.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Starts every session: reads the command line, checks the data the menu needs, sets up
    /// accounts, and starts a host, client or server with the join payload and the approval
    /// callback. Lives on the session object beside NetworkManager, RoomDirectory and RoomScreen.
    /// </summary>
    public sealed class TrainingSession : MonoBehaviour
    {
        private const string Idle = "Choose how to play.";
        private static string[] arguments;

        [SerializeField] private PrototypeTuning movement;
        [SerializeField] private CombatTuning combat;
        private NetworkManager manager;
        private RoomDirectory directory;
        private RoomScreen screen;
        private string invite = "";
        private bool leaving;
        private bool authorityFailed;

        public PrototypeTuning Movement => movement;
        public CombatTuning Combat => combat;
        public string Status { get; private set; } = Idle;
        public bool RoomCreate { get; set; }
        public string RoomCode { get; set; } = "";
        /// <summary>
        /// Connections this server refused, counted when each approval finishes.
        /// </summary>
        public int RejectedConnections { get; private set; }
        /// <summary>
        /// False while the balance, skills, equipment, models, profile or tunings failed to load;
        /// Status then holds the reason and the menu shows only that.
        /// </summary>
        public bool CharacterDataReady { get; private set; }

        public static bool SmokeEnabled => !string.IsNullOrEmpty(Argument("-labscavs-network-smoke"));
        public static bool RoomSmokeEnabled => !string.IsNullOrEmpty(Argument("-labscavs-room-smoke"));

        /// <summary>
        /// The token after the flag; "" when the flag ends the command line, null when it is
        /// absent.
        /// </summary>
        public static string Argument(string flag)
        {
            string[] arguments = EngineLoop.CommandLine;
            int index = Array.IndexOf(arguments, flag);
            if (index < 0) return null;
            return index + 1 < arguments.Length ? arguments[index + 1] : "";
        }

        /// <summary>
        /// Set while the session object is built, before it wakes; one instance of each tuning is
        /// shared with the room directory and the prefabs.
        /// </summary>
        public void Configure(PrototypeTuning movementValues, CombatTuning combatValues)
        {
            movement = movementValues;
            combat = combatValues;
        }

        private void Awake()
        {
            manager = GetComponent<NetworkManager>();
            directory = GetComponent<RoomDirectory>();
            screen = GetComponent<RoomScreen>();
            manager.NetworkConfig.ConnectionApproval = true;
            manager.ConnectionApprovalCallback = Approve;
            manager.OnClientConnectedCallback += Connected;
            manager.OnClientDisconnectCallback += Disconnected;
            CharacterDataReady = LoadData();
            if (CharacterDataReady) Time.fixedDeltaTime = movement.fixedDeltaTime;
            if (Argument("-labscavs-mode") == "server")
            {
                // The authority must be ready before any approval; a server whose configured
                // authority failed does not start, so no player is admitted without it.
                if (!AccountAuthority.Configured) return;
                AccountAuthority authority = gameObject.AddComponent<AccountAuthority>();
                try { authority.Initialize(); }
                catch (Exception failure)
                {
                    authorityFailed = true;
                    // A data failure keeps showing its own reason.
                    if (CharacterDataReady) Status = "Account authority failed: " + failure.Message;
                    Destroy(authority);
                }
                return;
            }
            // The client must exist before RoomScreen starts, which reads AccountClient.Online.
            AccountClient client = null;
            try
            {
                AccountSettings settings = AccountClient.ReadSettings();
                if (!settings.enabled)
                {
                    // Offline, a run left unfinished is settled from its local ledger before the menu shows.
                    if (CharacterDataReady && !DungeonStore.RecoverLocal(out string error)) Status = error;
                    return;
                }
                client = gameObject.AddComponent<AccountClient>();
                client.Initialize(settings);
            }
            catch (Exception failure)
            {
                // A client left half initialised would still count as online.
                if (client != null) Destroy(client);
                if (CharacterDataReady) Status = "Account settings are invalid: " + failure.Message;
            }
        }

        /// <summary>
        /// Balance pulls in skills, enchantments, equipment generation and models; each throws
        /// with its own reason. The tunings were loaded when created, so only an unusable one is
        /// read again, for its reason. Rooms switch the shared combat tuning to the room file.
        /// </summary>
        private bool LoadData()
        {
            try
            {
                _ = CharacterBalance.Current;
                _ = CharacterStore.Current;
                if (!movement.IsUsable) movement.ReloadFromJson();
                combat.UseRoomJson();
                if (!directory.Tuning.IsUsable) directory.Tuning.ReloadFromJson();
                return true;
            }
            catch (Exception failure)
            {
                Status = "Game data could not load: " + failure.Message;
                return false;
            }
        }

        /// <summary>
        /// The flags start host, server or client on their own. One frame passes first, so
        /// RoomDirectory has subscribed to the connection callbacks before the host's own client
        /// connects.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            string mode = Argument("-labscavs-mode");
            if (mode != "host" && mode != "server" && mode != "client") yield break;
            RoomCreate = mode == "host";
            RoomCode = RoomJoinData.Normalize(Argument("-labscavs-code") ?? "TEST");
            Begin(mode, Argument("-labscavs-url") ?? "", Environment.GetEnvironmentVariable("LABSCAVS_JOIN_CODE") ?? "");
        }

        private void OnGUI()
        {
            screen.Draw(Status);
            AccountClient.Instance?.DrawSyncWarning();
        }

        /// <summary>
        /// Starts at once, so IsHost or IsClient can be read right after. A host without an
        /// address plays alone on loopback; a server or host with one listens on its port. The
        /// invite is both what this peer sends and what it expects from others.
        /// </summary>
        public void Begin(string role, string address, string invite)
        {
            if (manager.IsListening || manager.ShutdownInProgress || !CharacterDataReady) return;
            if (role == "server" && authorityFailed) return;
            this.invite = invite ?? "";
            leaving = false;
            Uri endpoint = null;
            string error;
            if ((role == "client" || !string.IsNullOrEmpty(address))
                && !PlaytestConnection.TryEndpoint(address, out endpoint, out error))
            {
                Status = error;
                return;
            }
            if (role != "server")
            {
                // Online, the account is refreshed and a battle ticket fetched before the payload
                // is built, since the payload carries the ticket.
                if (AccountClient.Instance != null && !AccountClient.Instance.PrepareAdmission(out error))
                {
                    Status = error;
                    return;
                }
                manager.NetworkConfig.ConnectionData = RoomJoinData.Payload(this.invite, RoomCreate, RoomCode, CharacterStore.Current);
            }
            ushort port = endpoint != null ? (ushort)endpoint.Port : combat.port;
            UnityTransport transport = (UnityTransport)manager.NetworkConfig.NetworkTransport;
            transport.UseWebSockets = true;
            transport.MaxPacketQueueSize = directory.Tuning.transportPacketQueueCapacity;
            // TLS ends in front of a server, so only a client to a wss address encrypts.
            transport.UseEncryption = role == "client" && endpoint.Scheme == "wss";
            if (transport.UseEncryption) transport.SetClientSecrets(endpoint.DnsSafeHost);
            if (role == "client") transport.SetConnectionData(endpoint.DnsSafeHost, port);
            else transport.SetConnectionData("127.0.0.1", port, role == "host" && endpoint == null ? "127.0.0.1" : "0.0.0.0");
            // The status is set first: a refusal during the start replaces it with the reason.
            Status = role == "client" ? "Connecting to " + endpoint.DnsSafeHost + "…"
                : role == "server" ? "Server listening on port " + port + "."
                : "Hosting room " + RoomCode + ".";
            bool started = role == "host" ? manager.StartHost()
                : role == "server" ? manager.StartServer()
                : manager.StartClient();
            if (!started) Status = "The network session could not start.";
        }

        /// <summary>
        /// Also cancels a connection still pending. RoomDirectory resets the rooms once the
        /// shutdown completes.
        /// </summary>
        public void Leave()
        {
            leaving = true;
            Status = Idle;
            manager.Shutdown();
        }

        /// <summary>
        /// The avatar is spawned by RoomDirectory, never by Netcode. With an account authority the
        /// claim runs as a coroutine and keeps the connection pending.
        /// </summary>
        private void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            response.CreatePlayerObject = false;
            if (AccountAuthority.Current != null)
            {
                StartCoroutine(Counted(AccountAuthority.Current.Approve(request, response, directory, invite), response));
                return;
            }
            response.Approved = directory.Reserve(request.ClientNetworkId, request.Payload, invite, out string error);
            response.Reason = error;
            if (!response.Approved) RejectedConnections++;
        }

        private IEnumerator Counted(IEnumerator approval, NetworkManager.ConnectionApprovalResponse response)
        {
            while (approval.MoveNext()) yield return approval.Current;
            if (!response.Approved) RejectedConnections++;
        }

        private void Connected(ulong client)
        {
            if (client != manager.LocalClientId) return;
            Status = "Connected to room " + RoomCode + ".";
        }

        /// <summary>
        /// A server hears of every client; only this peer's own connection changes the status. A
        /// refused client shows the server's reason.
        /// </summary>
        private void Disconnected(ulong client)
        {
            if (leaving || (manager.IsServer && client != manager.LocalClientId)) return;
            Status = string.IsNullOrEmpty(manager.DisconnectReason) ? "Disconnected." : manager.DisconnectReason;
        }
    }
}
