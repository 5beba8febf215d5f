/*
 * Collects combat statistics on the server and delivers them to clients on request. Recording
 * starts and freezes with the arena and dungeon lifecycle events. While the room is in combat, the
 * Record methods translate hits, avoided hits, healing and life loss into calls on the server's
 * recorder, attributing each to a client id. A client asks through an RPC; the server rate-limits
 * the request per sender, serializes a snapshot to JSON and sends it back in numbered chunks. The
 * client reassembles the chunks by serial and index, stores the snapshot in clientStatistics and
 * notifies observers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class NetworkRoom
    {
        public event Action<NetworkRoom, CombatStatisticsSnapshot> CombatStatisticsChanged;
        /// <summary>
        /// The server reads the live recorder; clients get the last snapshot they fully received.
        /// </summary>
        public CombatStatisticsSnapshot CombatStatistics => IsServer
            ? combatStatistics.Snapshot()
            : clientStatistics;

        void OnEnable()
        {
            // Unity calls OnEnable every time the component is enabled, so this flag keeps the
            // lifecycle handlers from being added more than once.
            if (statisticsLifecycleBound) return;
            statisticsLifecycleBound = true;
            ArenaSeriesStarted += (_, context) => StartCombatStatistics(context.matchId, "Arena", context.players.Select(p =>
                new CombatStatisticsPlayer { clientId = p.clientId, playerId = p.playerId,
                    name = p.name, team = p.team }));
            DungeonStatisticsStarted += (_, context) => StartCombatStatistics(context.runId, "Dungeon", context.players.Select(p =>
                new CombatStatisticsPlayer { clientId = p.clientId, playerId = p.playerId,
                    name = p.name, team = p.team }));
            ArenaSeriesFinished += (_, context) => FreezeCombatStatisticsServer();
            DungeonStatisticsFinished += (_, context) => FreezeCombatStatisticsServer();
        }

        void StartCombatStatistics(string id, string mode, IEnumerable<CombatStatisticsPlayer> roster)
        {
            if (!IsServer) return;
            combatStatistics.Begin(id, mode, roster);
            // Per-sender request times are reset along with the recorder for each new match or
            // run.
            statisticsRequests.Clear();
        }

        void FreezeCombatStatisticsServer()
        {
            if (!IsServer) return;
            combatStatistics.Freeze();
            PublishCombatStatistics(combatStatistics.Snapshot());
        }

        void PublishCombatStatistics(CombatStatisticsSnapshot snapshot)
        {
            // Each observer is called on its own, and exceptions are ignored so one observer
            // cannot block the others.
            if (CombatStatisticsChanged == null) return;
            foreach (Action<NetworkRoom, CombatStatisticsSnapshot> observer in CombatStatisticsChanged.GetInvocationList())
            { try { observer(this, snapshot); } catch (Exception) { } }
        }

        /// <summary>
        /// A player maps to its own owner client id and a hound to its owner's client id. Anything
        /// else, or null, gives null.
        /// </summary>
        static ulong? StatisticsOwner(Component actor)
        {
            if (actor == null) return null;
            var member = actor.GetComponent<RoomMember>();
            return member != null ? member.OwnerClientId
                : actor.GetComponent<NetworkHound>()?.Owner?.OwnerClientId;
        }

        public void RecordCombatHitServer(Component actor, Component victim,
            DamageResult incoming, EquipmentHit mitigated, EquipmentHit absorbed, int lost, int normalLoss)
        {
            if (!IsServer || Phase != RoomPhase.Combat) return;
            // lost is split into a magic part (magicLost) and a remaining part. For example, lost
            // 30 with magicLost 10 records 20 and 10.
            int magicLost = absorbed.MagicLost(lost);
            double primaryAbsorbed = Math.Max(0f, mitigated.Primary.RawAmount - absorbed.Primary.RawAmount);
            double magicAbsorbed = Math.Max(0f, mitigated.Magic.RawAmount - absorbed.Magic.RawAmount);
            int normalMagic = absorbed.MagicLost(normalLoss);
            // normalLoss is split the same way. With normalLoss 50, normalMagic 15 and the 20
            // above, normalActual is 50-15-20 = 15 and magicPrevented is 15-10 = 5; the overall
            // prevented value passed is 50-30 = 20.
            double normalActual = Math.Max(0, normalLoss - normalMagic - (lost - magicLost));
            double magicPrevented = Math.Max(0, normalMagic - magicLost);
            combatStatistics.Hit(StatisticsOwner(actor), StatisticsOwner(victim),
                incoming.StatisticsId, incoming.Kind, lost - magicLost, magicLost,
                mitigated.StatisticsIntent, mitigated.DefensePrevented, mitigated.FlatPrevented,
                primaryAbsorbed + magicAbsorbed, 0, mitigated.ImmunePrevented, Math.Max(0, normalLoss - lost),
                victim != null && victim.GetComponent<NetworkHound>() != null,
                mitigated.PhysicalPrevented + (incoming.Kind == DamageKind.Physical ? primaryAbsorbed + normalActual : 0),
                mitigated.MagicPrevented + magicAbsorbed + magicPrevented
                    + (incoming.Kind == DamageKind.Magic ? primaryAbsorbed + normalActual : 0));
        }

        public void RecordCombatAvoidedServer(Component actor, Component victim, DamageResult incoming,
            double intent, bool dodge)
        {
            // A fully avoided hit records no loss. intent goes to the dodge slot if dodge is true
            // and to the immune slot otherwise.
            if (!IsServer || Phase != RoomPhase.Combat) return;
            combatStatistics.Hit(StatisticsOwner(actor), StatisticsOwner(victim), incoming.StatisticsId,
                incoming.Kind, 0, 0, intent, 0, 0, 0, dodge ? intent : 0, dodge ? 0 : intent, 0, false,
                incoming.Kind == DamageKind.Physical ? incoming.RawAmount : 0,
                incoming.Kind == DamageKind.Magic ? intent : Math.Max(0, intent - incoming.RawAmount));
        }

        public void RecordCombatHealingServer(RoomMember actor, string source, double intent, int restored)
        {
            if (IsServer && Phase == RoomPhase.Combat)
                combatStatistics.Heal(StatisticsOwner(actor), source, intent, restored);
        }

        public void RecordCombatLifeLossServer(Component actor, Component victim, string source, int lost)
        {
            if (IsServer && Phase == RoomPhase.Combat)
                combatStatistics.LifeLoss(StatisticsOwner(actor), StatisticsOwner(victim), source, lost,
                    victim != null && victim.GetComponent<NetworkHound>() != null);
        }

        public void RequestCombatStatistics()
        {
            if (IsSpawned && IsClient) RequestCombatStatisticsRpc();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void RequestCombatStatisticsRpc(RpcParams rpc = default)
        {
            ulong sender = rpc.Receive.SenderClientId;
            // Only current room members may request statistics.
            if (!IsServer || !Members.Any(p => p.OwnerClientId == sender)) return;
            // Once 8 senders are tracked, a new sender triggers pruning of entries for clients who
            // are no longer members. The map can still exceed 8 if every tracked sender is a
            // member.
            if (statisticsRequests.Count >= 8 && !statisticsRequests.ContainsKey(sender))
                foreach (ulong id in statisticsRequests.Keys.Where(id => !Members.Any(p => p.OwnerClientId == id)).ToArray())
                    statisticsRequests.Remove(id);
            double now = NetworkManager.ServerTime.Time;
            // Each sender gets at most one response every 0.5 seconds of server time.
            if (statisticsRequests.TryGetValue(sender, out double last) && now - last < 0.5) return;
            statisticsRequests[sender] = now;
            string json = JsonUtility.ToJson(combatStatistics.Snapshot());
            const int size = 2048;
            // This is ceiling division. For example, 5000 characters give 3 chunks of 2048, 2048
            // and 904.
            int count = (json.Length + size - 1) / size;
            // A fresh serial per response lets the client drop chunks from older responses.
            long serial = ++statisticsSerial;
            for (int i = 0; i < count; i++)
                CombatStatisticsChunkRpc(serial, i, count, json.Substring(i * size, Math.Min(size, json.Length - i * size)),
                    RpcTarget.Single(sender, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
        void CombatStatisticsChunkRpc(long serial, int index, int count, string chunk, RpcParams rpc = default)
        {
            // The checks reject stale serials, impossible indexes and oversized chunks, capping a
            // response at 512 chunks of 2048 characters. These limits match what the server sends.
            if (serial < receivingStatisticsSerial || count < 1 || count > 512 || index < 0 || index >= count
                || chunk == null || chunk.Length > 2048) return;
            // A newer serial discards any partially received older response.
            if (serial != receivingStatisticsSerial)
            {
                statisticsChunks.Clear();
                receivingStatisticsSerial = serial;
            }
            // Chunks are keyed by index, so a repeated index overwrites instead of counting twice,
            // and assembly waits for every distinct index.
            statisticsChunks[index] = chunk;
            if (statisticsChunks.Count != count) return;
            var snapshot = JsonUtility.FromJson<CombatStatisticsSnapshot>(string.Concat(Enumerable.Range(0, count).Select(i => statisticsChunks[i])));
            // A snapshot with more players than the recorder allows is rejected, and
            // clientStatistics keeps its previous value.
            if (snapshot == null || snapshot.players.Length > CombatStatisticsRecorder.MaximumPlayers) return;
            clientStatistics = snapshot;
            statisticsChunks.Clear();
            PublishCombatStatistics(snapshot);
        }
    }
}
