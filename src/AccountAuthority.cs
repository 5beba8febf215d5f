/*
 * Keeps the server side of account custody for battles. Initialize reads the internal URL and key
 * from the environment, settles runs, leases and arenas left by a previous process, then publishes
 * itself as Current. Approve redeems a connecting client's ticket for a lease and stores it in
 * claims under the network client id. Disconnects and rejected approvals release leases, and a
 * failed release is queued in pendingReleases for Update to retry. Save and Load move dungeon
 * ledgers through the account service, attaching leases of claimed players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class AccountAuthority : MonoBehaviour
    {
        /// <summary>
        /// Set only at the end of a successful Initialize and cleared in OnDestroy, so it stays
        /// null while startup recovery runs or if it throws.
        /// </summary>
        public static AccountAuthority Current { get; private set; }
        public static bool Configured =>
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LABSCAVS_ACCOUNT_INTERNAL_URL"));

        private string endpoint;
        private string key;
        private Task releaseRetry;
        private float nextReleaseRetry;
        /// <summary>
        /// Claims from approved connections keyed by network client id; their lease ids are passed
        /// to the release retry as protected.
        /// </summary>
        private readonly Dictionary<ulong, ClaimResponse> claims = new Dictionary<ulong, ClaimResponse>();
        private readonly AccountLeaseReleases pendingReleases = new AccountLeaseReleases();
        /// <summary>
        /// Last saved form of each run, keyed by run id, which Save uses to keep revision numbers
        /// stable for unchanged content.
        /// </summary>
        private readonly Dictionary<string, Checkpoint> checkpoints = new Dictionary<string, Checkpoint>();

        [Serializable]
        private sealed class ArenaMember
        {
            public string leaseId;
            public string playerId;
            public int team;
        }
        [Serializable]
        private sealed class ArenaStartRequest
        {
            public string matchId;
            public string compatibility;
            public ArenaMember[] members;
        }
        [Serializable]
        private sealed class ArenaFinishRequest
        {
            public string matchId;
            public int winnerTeam;
            public ArenaAccountTeam[] teams;
        }
        [Serializable]
        private sealed class ArenaIdRequest { public string matchId; }
        [Serializable]
        private sealed class ArenaRecovery : ArenaAccountResult
        {
            public ArenaMember[] members;
        }

        public void Initialize()
        {
            if (Application.platform == RuntimePlatform.LinuxServer)
            {
                Debug.unityLogger.logEnabled = true;
            }
            endpoint = AccountHttp.Endpoint(Environment.GetEnvironmentVariable("LABSCAVS_ACCOUNT_INTERNAL_URL"));
            // The endpoint must parse as an absolute URI with a loopback host; anything else stops
            // startup with an IOException.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || !uri.IsLoopback)
            {
                throw new IOException("战斗服资产接口必须使用回环地址。");
            }
            key = Environment.GetEnvironmentVariable("LABSCAVS_BATTLE_SERVICE_KEY");
            if (string.IsNullOrEmpty(key) || key.Length < 32)
            {
                throw new IOException("可信战斗身份未配置。");
            }
            var recovery = AccountHttp.Call<RecoveryResponse>(endpoint, "/internal/battle/recovery", key, new LoadRequest());
            foreach (var old in recovery.runs)
            {
                var inventory = new DungeonInventory(old, CharacterBalance.Current, DungeonRules.Current);
                // Every account that had not exited is settled as Abandoned, then the ledger is
                // saved with an empty lease list.
                foreach (var account in old.accounts.Where(a => !a.exited).ToArray())
                {
                    inventory.Settle(account.playerId, DungeonOutcome.Abandoned);
                }
                AccountHttp.Call<AccountFailure>(endpoint, "/internal/dungeon/save", key,
                    new RunRequest { ledger = old, leases = Array.Empty<string>() });
            }
            // Leases of unresolved arena matches stay held; every other recovered lease is
            // released, and a failed release throws out of Initialize before Current is set.
            var arenaCovered = RecoverArenas(recovery.arenas);
            foreach (var lease in recovery.leases)
            {
                if (!arenaCovered.Contains(lease)) { Release(lease); }
            }
            Current = this;
            gameObject.AddComponent<AccountServerMetrics>().Initialize();
        }

        /// <summary>
        /// Approval is held pending while the ticket is redeemed across frames; a payload that
        /// fails room parsing or has no ticket is rejected at once with the parser's reason or a
        /// login prompt.
        /// </summary>
        public IEnumerator Approve(NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response, RoomDirectory directory, string invite)
        {
            response.Pending = true;
            response.CreatePlayerObject = false;
            if (!RoomJoinData.Parse(request.Payload, invite, out var create, out var room, out var _, out var reason) ||
                !RoomJoinData.TryTicket(request.Payload, out var ticket))
            {
                response.Approved = false;
                response.Reason = string.IsNullOrEmpty(reason) ? "请登录账号后重新进入。" : reason;
                response.Pending = false;
                yield break;
            }
            // Each approval attempt gets a fresh operation id of 32 hex digits without hyphens,
            // sent with the balance fingerprint.
            var body = new ClaimRequest
            {
                ticket = ticket,
                compatibility = CharacterBalance.Fingerprint,
                operationId = Guid.NewGuid().ToString("N")
            };
            var task = AccountHttp.Send(endpoint, "/internal/battle/claim", key, JsonUtility.ToJson(body));
            while (!task.IsCompleted) { yield return null; }
            if (task.IsFaulted)
            {
                var message = "账号服务暂时不可用，请重试。";
                // An AccountRequestException body is read as an AccountFailure to show the
                // service's message; a parse error keeps the generic text.
                if (task.Exception.GetBaseException() is AccountRequestException failure)
                {
                    try { message = JsonUtility.FromJson<AccountFailure>(failure.Response).message; } catch { }
                }
                response.Approved = false;
                response.Reason = message;
                response.Pending = false;
                yield break;
            }
            var result = JsonUtility.FromJson<ClaimResponse>(task.Result);
            // If this instance is not acting as server, the lease just claimed is returned
            // straight away.
            if (!GetComponent<NetworkManager>().IsServer)
            {
                ReleaseOrDefer(result.leaseId);
                yield break;
            }
            var character = CharacterInstances.Session(result.account.character);
            // The room directory decides admission; on success the claim is stored for later arena
            // and save calls, otherwise the lease goes back.
            response.Approved = directory.ReserveCanonical(request.ClientNetworkId, create, room, character,
                out reason);
            if (response.Approved)
            {
                claims[request.ClientNetworkId] = result;
            }
            else
            {
                ReleaseOrDefer(result.leaseId);
            }
            response.Reason = reason;
            response.Pending = false;
        }

        private void Release(string lease)
        {
            try
            {
                // The operation id derives from the lease id, so every release attempt for one
                // lease sends the same id.
                AccountHttp.Call<AccountFailure>(endpoint, "/internal/battle/release", key, new ReleaseRequest
                {
                    leaseId = lease, operationId = "release_" + lease
                });
            }
            catch (Exception)
            {
                throw new IOException("账号资产仍锁定，等待可信恢复。");
            }
        }

        public void Disconnected(ulong client)
        {
            if (!claims.Remove(client, out var result))
            {
                return;
            }
            ReleaseOrDefer(result.leaseId);
        }
        /// <summary>
        /// A failed release is queued and the timer reset to zero, so the next Update pass retries
        /// without waiting out the throttle.
        /// </summary>
        private void ReleaseOrDefer(string lease)
        {
            try { Release(lease); }
            catch (IOException)
            {
                pendingReleases.Add(lease);
                nextReleaseRetry = 0;
                Debug.LogWarning("ACCOUNT_LEASE_PENDING_RELEASE");
            }
        }
        private void Update()
        {
            // Nothing runs before Initialize sets the endpoint, before the throttle deadline, or
            // while the previous retry task is unfinished.
            if (string.IsNullOrEmpty(endpoint) || Time.realtimeSinceStartup < nextReleaseRetry ||
                (releaseRetry != null && !releaseRetry.IsCompleted))
            {
                return;
            }
            var leases = pendingReleases.Snapshot();
            if (leases.Length == 0) { return; }
            nextReleaseRetry = Time.realtimeSinceStartup + 5;
            // Leases held by connected clients go to Retry as protected, and each queued lease
            // gets a prebuilt body whose operation id matches Release.
            var protectedLeases = new HashSet<string>(claims.Values.Select(claim => claim.leaseId));
            var bodies = leases.ToDictionary(lease => lease, lease => JsonUtility.ToJson(
                new ReleaseRequest { leaseId = lease, operationId = "release_" + lease }));
            releaseRetry = pendingReleases.Retry(
                lease => AccountHttp.Send(endpoint, "/internal/battle/release", key, bodies[lease]),
                protectedLeases, 8);
        }

        public void Save(DungeonLedgerData data)
        {
            // The caller's revision is zeroed only while serializing, so contents compare without
            // it; finally restores it even if serialization throws.
            var caller = data.revision;
            string contents;
            try { data.revision = 0; contents = JsonUtility.ToJson(data); }
            finally { data.revision = caller; }
            if (checkpoints.TryGetValue(data.runId, out var last))
            {
                // Unchanged contents keep the stored revision, while changed contents take the
                // larger of the caller's value and the last revision plus one. With last 4 and
                // caller 2, changed data gives 5 and the same data gives 4. A run's first save
                // keeps the caller's value.
                data.revision = last.contents == contents
                    ? last.revision
                    : Math.Max(caller, last.revision + 1);
            }
            checkpoints[data.runId] = new Checkpoint { revision = data.revision, contents = contents };
            // Each ledger account is matched to a claim by player id; an account with no connected
            // claim contributes no lease.
            var leases = data.accounts.Select(a => claims.Values.FirstOrDefault(c => c.account.character.playerId ==
                a.playerId)?.leaseId).Where(s => s != null).ToArray();
            try
            {
                var request = new RunRequest { ledger = data, leases = leases };
                // A TaskCanceledException gets one repeat; any other failure, or a second one,
                // becomes an IOException.
                try
                {
                    AccountHttp.Call<AccountFailure>(endpoint, "/internal/dungeon/save", key, request);
                }
                catch (TaskCanceledException)
                {
                    AccountHttp.Call<AccountFailure>(endpoint, "/internal/dungeon/save", key, request);
                }
            }
            catch (Exception)
            {
                throw new IOException("可信地下城进度暂时无法保存。");
            }
        }

        public DungeonLedgerData Load(string run)
        {
            try
            {
                return AccountHttp.Call<LedgerResponse>(endpoint, "/internal/dungeon/load", key,
                    new LoadRequest { runId = run }).ledger;
            }
            catch (AccountRequestException failure) when (failure.Status == 404)
            {
                return null;
            }
            catch (Exception)
            {
                throw new IOException("可信地下城进度暂时无法读取。");
            }
        }
        private sealed class Checkpoint
        {
            public int revision;
            public string contents;
        }

        [Serializable]
        private sealed class ClaimRequest
        {
            public string ticket, compatibility, operationId;
        }
        [Serializable]
        private sealed class ClaimResponse
        {
            public string leaseId;
            public AccountSnapshot account;
        }
        [Serializable]
        private sealed class ReleaseRequest
        {
            public string leaseId, operationId;
        }

        [Serializable]
        private sealed class RunRequest
        {
            public DungeonLedgerData ledger;
            public string[] leases;
        }
        [Serializable]
        private sealed class LoadRequest
        {
            public string runId;
        }
        [Serializable]
        private sealed class LedgerResponse
        {
            public DungeonLedgerData ledger;
        }
        [Serializable]
        private sealed class RecoveryResponse
        {
            public DungeonLedgerData[] runs;
            public string[] leases;
            public ArenaRecovery[] arenas;
        }

        /// <summary>
        /// Clears Current only when it still points here, so destroying a stale instance leaves a
        /// newer one registered.
        /// </summary>
        private void OnDestroy()
        {
            if (Current == this) { Current = null; }
        }
    }
}
