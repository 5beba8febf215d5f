/*
 * Runs the server side of a dungeon room: it applies player inventory and stage commands as
 * transactions against a saved ledger, and it manages two environment props per dungeon node, a
 * breakable fire barrel and a cycling flame switch. DungeonCommand checks the request's sequence
 * and revision with the ledger and takes a JSON snapshot. It then runs one command, and only on
 * success bumps revisions, saves and runs a deferred peer effect. An exception restores the
 * snapshot. Environment props are placed by BuildDungeonEnvironmentServer, stamped and started by
 * StartDungeonEnvironmentCombat, advanced by TickDungeonEnvironment, and published as one JSON
 * network value that clients parse back. The room Epoch is compared everywhere so that stale
 * requests and props are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class NetworkRoom : NetworkBehaviour
    {
        /// <summary>
        /// Handles one command from a peer. The ledger is mutated inside the try block, and
        /// peer-visible changes are held in effect until the save has succeeded. Every path that
        /// reaches the end resyncs the inventory to clients.
        /// </summary>
        public void DungeonCommand(RoomMember peer, DungeonCommand command, string item, int index, int shopRevision, uint sequence, int revision)
        {
            // Ignored with no reply unless this is the server, the peer belongs to this room, a
            // ledger exists, no save is pending and no outcome is waiting.
            if (!IsServer || peer.Room != this || dungeonInventory == null || dungeonSavePending || dungeonPendingEnd != DungeonOutcome.None) return;
            var account = dungeonInventory.Account(peer.Character.playerId);
            if (account == null) return;
            // An account that has already exited can only ask for its receipt again by sending
            // Ready. Every other command is dropped.
            if (account.exited)
            {
                if (command == LabScavs.DungeonCommand.Ready)
                {
                    var receipt = dungeonInventory.Data.receipts.FirstOrDefault(r => r.playerId == account.playerId);
                    if (receipt != null) peer.DungeonReceipt(receipt);
                }
                return;
            }
            // Accept compares the client's sequence and revision against the ledger. A rejected
            // request gets the failure text plus a full resync so the client can catch up before
            // retrying.
            if (!dungeonInventory.Accept(account.playerId, sequence, revision, out var failure))
            {
                peer.DungeonSay(failure);
                SyncDungeonInventory();
                return;
            }
            // Snapshot taken before any mutation, so the catch block can rebuild the ledger
            // exactly as it was.
            var backup = JsonUtility.ToJson(dungeonInventory.Data);
            var changed = false;
            // Side effects on the peer (ready, vote, shop, camp, receipt, flame close) are stored
            // here and run only after Save returns. If Save throws, the rollback cannot leave peer
            // state ahead of the ledger.
            Action effect = null;
            // Liveness is captured once, so every case sees the same value even if health changes
            // during the command.
            var alive = peer.Health > 0 && DungeonCanMove;
            var nodeId = DungeonNode?.id;
            try
            {
                switch (command)
                {
                    case LabScavs.DungeonCommand.Pickup:
                        if (alive)
                        {
                            // Collects everything in interaction range: ground items owned by
                            // nobody or by this player, the service point, and open flame
                            // switches.
                            var candidates = new List<(string id, Vector3 position)>();
                            foreach (var ground in DungeonGround)
                            {
                                if (!ground.owner.IsEmpty && ground.owner.ToString() != account.playerId) continue;
                                // Items with no gold value need a free bag slot (FreeSlot below
                                // zero means the bag is full). Gold can still be picked up when
                                // the bag is full.
                                if (ground.gold == 0 && dungeonInventory.FreeSlot(account.playerId) < 0) continue;
                                if (DungeonInteraction(peer, ground.position)) candidates.Add((ground.id.ToString(), ground.position));
                            }
                            if (DungeonServiceAvailable(peer) && DungeonInteraction(peer, Origin + DungeonLayout.service, true)) candidates.Add(("service", Origin + DungeonLayout.service));
                            foreach (var flame in NearbyDungeonFlameSwitches(peer))
                                candidates.Add((flame.Id, flame.position));
                            // Picks the candidate with the smallest horizontal distance, breaking
                            // ties by ordinal id so the choice is deterministic. An empty list
                            // yields a default tuple whose id is null.
                            var nearest = candidates.OrderBy(candidate => Vector3.ProjectOnPlane(candidate.position - peer.transform.position, Vector3.up).sqrMagnitude).ThenBy(candidate => candidate.id, StringComparer.Ordinal).FirstOrDefault();
                            if (nearest.id == "service")
                            {
                                // At a shop the service only opens the shop UI. changed is still
                                // set, so the revision bumps and a save happens.
                                if (DungeonNode.kind == "Shop") { changed = true; effect = peer.DungeonOpenShop; }
                                else
                                {
                                    // At a non-shop node the service uses the camp. Pending items
                                    // are then released at a reward position near the peer.
                                    changed = dungeonInventory.UseCamp(account.playerId, nodeId);
                                    if (changed)
                                    {
                                        dungeonInventory.ReleasePending(account.playerId, nodeId, DungeonRewardPosition(peer));
                                        effect = () => { peer.DungeonCampRestore(); peer.DungeonCampDecided = true; };
                                    }
                                }
                            }
                            else if (nearest.id != null && nearest.id.StartsWith("environment/", StringComparison.Ordinal))
                            {
                                // A flame candidate id such as "environment/1" yields index 1.
                                var indexValue = int.Parse(nearest.id.Substring("environment/".Length));
                                changed = true;
                                // The current epoch is captured so that CloseDungeonFlameServer's
                                // epoch check accepts this request.
                                var requestEpoch = Epoch;
                                effect = () => CloseDungeonFlameServer(peer, indexValue, requestEpoch);
                            }
                            else if (nearest.id != null)
                            {
                                // Any other id is a ground item. Pickup may fail and set failure,
                                // which is then reported to the peer.
                                changed = dungeonInventory.Pickup(account.playerId, nearest.id, nodeId, out failure);
                                if (changed && DungeonProbe.Enabled) Debug.Log($"DUNGEON_PICKUP stage={DungeonStage} node={nodeId} player={peer.OwnerClientId} item={nearest.id} position={nearest.position:F2}");
                            }
                            else failure = dungeonInventory.FreeSlot(account.playerId) < 0 ? "背包已满；仍可拾取金币" : "附近没有可拾取物品或服务";
                        }
                        break;
                    case LabScavs.DungeonCommand.Move:
                        // The inventory commands below require a living peer and a stage that lets
                        // players move. Otherwise changed stays false and a generic refusal is
                        // sent.
                        if (alive) changed = dungeonInventory.Move(account.playerId, item, index, out failure);
                        break;
                    case LabScavs.DungeonCommand.Equip:
                        // Maps the slot index: 0 to weapon, 1 to armor, 2 to accessory, anything
                        // else to an empty slot name.
                        if (alive) changed = dungeonInventory.Equip(account.playerId, item, index == 0 ? "weapon" : index == 1 ? "armor" : index == 2 ? "accessory" : "", out failure);
                        break;
                    case LabScavs.DungeonCommand.Unequip:
                        if (alive) changed = dungeonInventory.Unequip(account.playerId, item, out failure, index);
                        break;
                    case LabScavs.DungeonCommand.Drop:
                        // A drop needs a free placement near the peer. If none is found nothing
                        // changes and the generic refusal is sent.
                        if (alive && FindDungeonPlacement(peer.transform.position, 0, 0, out var position, 0)) changed = dungeonInventory.Drop(account.playerId, item, nodeId, position, out failure);
                        break;
                    case LabScavs.DungeonCommand.Ready:
                        // Readiness is accepted in the loot, service and final loot stages,
                        // whether or not the peer is alive.
                        if (DungeonStage == DungeonStage.Loot || DungeonStage == DungeonStage.Service || DungeonStage == DungeonStage.FinalLoot)
                        {
                            changed = true; effect = () => peer.DungeonSetReady(true);
                        }
                        break;
                    case LabScavs.DungeonCommand.Vote:
                    case LabScavs.DungeonCommand.Tie:
                        // The valid choices depend on the stage: the two fixed options in a camp
                        // vote, the current route options in a route vote, and none otherwise, so
                        // a vote in any other stage is refused.
                        if ((DungeonStage == DungeonStage.CampVote ? new[] { "continue", "retreat" } : DungeonStage == DungeonStage.RouteVote ? DungeonRouteOptions : Array.Empty<string>()).Contains(item))
                        {
                            // A Tie vote is a deciding vote and is only accepted from the room
                            // leader.
                            if (command != LabScavs.DungeonCommand.Tie || peer.OwnerClientId == Leader)
                            {
                                changed = true; effect = () => peer.DungeonSetVote(item, command == LabScavs.DungeonCommand.Tie);
                            }
                        }
                        break;
                    case LabScavs.DungeonCommand.CampUse:
                        // A dead peer may use the camp from anywhere. A living peer must be within
                        // interaction range of the service point.
                        if (DungeonNode?.kind == "Camp" && DungeonStage == DungeonStage.Service && (peer.Health <= 0 || DungeonInteraction(peer, Origin + DungeonLayout.service, true)))
                        {
                            changed = dungeonInventory.UseCamp(account.playerId, nodeId);
                            if (changed) { dungeonInventory.ReleasePending(account.playerId, nodeId, DungeonRewardPosition(peer)); effect = () => { peer.DungeonCampRestore(); peer.DungeonCampDecided = true; }; }
                        }
                        break;
                    case LabScavs.DungeonCommand.CampSkip:
                        // Skipping only marks the camp decision as made. The ledger is untouched,
                        // but the revision still bumps.
                        if (DungeonStage == DungeonStage.Service && DungeonNode.kind == "Camp") { changed = true; effect = () => peer.DungeonCampDecided = true; }
                        break;
                    case LabScavs.DungeonCommand.Buy:
                        // Buy, Refresh and Sell share the same gate: alive, service stage, shop
                        // node, and in range of the service point. shopRevision is passed through
                        // to the ledger call.
                        if (alive && DungeonStage == DungeonStage.Service && DungeonNode.kind == "Shop" && DungeonInteraction(peer, Origin + DungeonLayout.service, true)) changed = dungeonInventory.Buy(account.playerId, nodeId, index, shopRevision, peer.transform.position, out failure);
                        break;
                    case LabScavs.DungeonCommand.Refresh:
                        if (alive && DungeonStage == DungeonStage.Service && DungeonNode.kind == "Shop" && DungeonInteraction(peer, Origin + DungeonLayout.service, true)) changed = dungeonInventory.RefreshShop(account.playerId, nodeId, shopRevision, out failure);
                        break;
                    case LabScavs.DungeonCommand.Sell:
                        if (alive && DungeonStage == DungeonStage.Service && DungeonNode.kind == "Shop" && DungeonInteraction(peer, Origin + DungeonLayout.service, true)) changed = dungeonInventory.Sell(account.playerId, nodeId, item, out failure);
                        break;
                    case LabScavs.DungeonCommand.Abandon:
                        // Abandon is not gated by liveness or stage. The account is settled at
                        // once, and the receipt is sent only after the save.
                        var receipt = dungeonInventory.Settle(account.playerId, DungeonOutcome.Abandoned);
                        changed = true; effect = () => peer.DungeonReceipt(receipt);
                        break;
                }
                // Commit order: bump the account and ledger revisions, normalize ground items,
                // assert the ledger invariant, then save. A throw at any of these steps falls into
                // the rollback.
                if (changed)
                {
                    account.revision++;
                    dungeonInventory.Data.revision++;
                    NormalizeDungeonGround();
                    dungeonInventory.AssertInvariant();
                    DungeonStore.Save(dungeonInventory.Data);
                    if (command == LabScavs.DungeonCommand.Abandon)
                    {
                        // The run's statistics are frozen as abandoned only once every account has
                        // exited.
                        if (dungeonInventory.Data.accounts.All(p => p.exited))
                        {
                            FreezeDungeonStatisticsServer(DungeonOutcome.Abandoned);
                        }
                    }
                    effect?.Invoke();
                    // An empty message clears any earlier error text on the peer.
                    peer.DungeonSay("");
                }
                else peer.DungeonSay(string.IsNullOrEmpty(failure) ? "当前状态不允许此操作" : failure);
            }
            catch (Exception exception)
            {
                // Rebuilds the ledger from the pre-command snapshot with the current balance and
                // rules, discarding every in-memory change made by this command.
                dungeonInventory = new DungeonInventory(JsonUtility.FromJson<DungeonLedgerData>(backup), CharacterBalance.Current, DungeonRules.Current);
                peer.DungeonSay("保存失败，本次物品操作未提交");
                Debug.LogError($"DUNGEON_TRANSACTION {exception.GetType().Name}");
            }
            // Runs after both success and rollback, so clients always see the authoritative
            // ledger.
            SyncDungeonInventory();
        }

        public int DungeonDifficultyIndex => dungeonDifficulty.Value;
        /// <summary>
        /// Indexes the rules' difficulty table with the networked index. TryDungeonDifficulty only
        /// writes indices within the table's bounds.
        /// </summary>
        public DungeonDifficulty Difficulty => DungeonRules.Current.difficulties[DungeonDifficultyIndex];

        /// <summary>
        /// Only the leader can change difficulty, and only in the dungeon lobby with a matching
        /// epoch and an index within range. Choosing the current index succeeds without changing
        /// anything.
        /// </summary>
        public bool TryDungeonDifficulty(RoomMember peer, int index, int requestEpoch)
        {
            if (!IsServer || peer == null || peer.Room != this || peer.OwnerClientId != Leader || Mode != GameMode.Dungeon || Phase != RoomPhase.Lobby || Epoch != requestEpoch || index < 0 || index >= DungeonRules.Current.difficulties.Length) return false;
            if (index == DungeonDifficultyIndex) return true;
            dungeonDifficulty.Value = index;
            // Changing difficulty advances the epoch, clears the start error and unreadies every
            // member, so readiness given under the old setting no longer counts.
            epoch.Value++;
            startError.Value = default;
            foreach (var member in Members) member.ServerReady(false);
            return true;
        }

        /// <summary>
        /// Server network time, used so that phase timing agrees between the server and clients.
        /// </summary>
        private double DungeonEnvironmentTime => NetworkManager.ServerTime.Time;

        public DungeonEnvironmentProp[] DungeonEnvironmentProps
        {
            get
            {
                // Clients parse the networked JSON, and an empty value yields no props. The server
                // returns a copy of its live list.
                if (!IsServer) return dungeonEnvironment.Value.IsEmpty ? Array.Empty<DungeonEnvironmentProp>() : JsonUtility.FromJson<DungeonEnvironmentState>(dungeonEnvironment.Value.ToString()).props;
                return dungeonEnvironmentProps.ToArray();
            }
        }

        /// <summary>
        /// Returns true with no props when the current node is not listed in the environment
        /// config. Returns false when either prop cannot be placed.
        /// </summary>
        public bool BuildDungeonEnvironmentServer()
        {
            if (!IsServer || Mode != GameMode.Dungeon || DungeonLayout == null) return false;
            ClearDungeonEnvironment();
            var cfg = DungeonRules.Current.environment;
            if (!cfg.nodes.Contains(DungeonNode?.id)) return true;
            // Deep copy by JSON round trip, so that marking the barrel's cell never alters the
            // real layout.
            var shadow = JsonUtility.FromJson<DungeonLayout>(JsonUtility.ToJson(DungeonLayout));
            for (var kind = 0; kind < 2; kind++)
            {
                // Kind 0 is the barrel, which starts with the configured hit count. Kind 1 is the
                // flame switch. Phase -1 means the flame cycle has not started.
                if (!FindDungeonEnvironmentPoint(kind, shadow, out var position)) return false;
                var prop = new DungeonEnvironmentProp
                {
                    index = kind, kind = kind, hits = kind == 0 ? cfg.barrelHits : 0,
                    position = position, epoch = Epoch, phase = -1
                };
                dungeonEnvironmentProps.Add(prop);
                if (kind == 0)
                {
                    // The barrel's cell is marked as wall in the shadow, so the flame is placed in
                    // a different cell.
                    var coordinate = shadow.Cell(position - Origin);
                    var cells = shadow.cells.ToCharArray();
                    // Cells are row-major: with 10 columns, cell (3, 2) is index 2 * 10 + 3 = 23.
                    cells[coordinate.y * shadow.columns + coordinate.x] = '#';
                    shadow.cells = new string(cells);
                }
            }
            SyncDungeonEnvironment();
            return true;
        }

        private bool FindDungeonEnvironmentPoint(int kind, DungeonLayout shadow, out Vector3 point)
        {
            point = default;
            var cfg = DungeonRules.Current.environment;
            // The barrel's radius is half the diagonal of a square of side barrelWidth. For
            // example, width 1 gives about 0.707. The flame uses radius 0.
            var radius = kind == 0 ? cfg.barrelWidth * Mathf.Sqrt(0.5f) : 0f;
            var dry = new List<Vector3>();
            for (var row = 0; row < shadow.rows; row++)
                for (var column = 0; column < shadow.columns; column++)
                    if (shadow.Dry(column, row)) dry.Add(Origin + shadow.Position(column, row));
            // Dry cells are tried from farthest from the origin inward, with ties broken by z then
            // x. Only the first placementCandidates cells are considered.
            foreach (var candidate in dry.OrderByDescending(p => (p - Origin).sqrMagnitude).ThenBy(p => p.z)
                .ThenBy(p => p.x).Take(cfg.placementCandidates))
            {
                // A candidate is rejected if it is blocked by walls, near a player, too close to
                // the exit, too close to another prop, or overlapping a combat unit's footprint
                // plus bodyMargin.
                if (!shadow.Clear(candidate - Origin, radius)) continue;
                if (DungeonMembers.Any(p => Vector3.ProjectOnPlane(p.transform.position - candidate, Vector3.up).magnitude < DungeonRules.Current.ai.rallySpawnDistance)) continue;
                if (Vector3.ProjectOnPlane(candidate - Origin - DungeonLayout.exit, Vector3.up).magnitude
                    < cfg.exitClearance + radius) continue;
                if (dungeonEnvironmentProps.Any(p => Vector3.ProjectOnPlane(p.position - candidate,
                    Vector3.up).magnitude < cfg.propSpacing)) continue;
                if (CombatUnits.All(this).Any(o =>
                {
                    var footprintReady = CombatGeometry.TryPhysicalFootprint(o.GetComponent<Collider>(),
                        out var footprint, out var footprintRadius);
                    return footprintReady && Vector3.ProjectOnPlane(footprint - candidate,
                        Vector3.up).magnitude < footprintRadius + radius + cfg.bodyMargin;
                })) continue;
                if (kind == 0)
                {
                    // A barrel turns its cell into a wall. A trial copy checks that every player
                    // can still reach the exit and that every live goblin stays clear and
                    // reachable from its group.
                    var blocked = JsonUtility.FromJson<DungeonLayout>(JsonUtility.ToJson(shadow));
                    var coordinate = blocked.Cell(candidate - Origin);
                    var cells = blocked.cells.ToCharArray();
                    cells[coordinate.y * blocked.columns + coordinate.x] = '#';
                    blocked.cells = new string(cells);
                    if (DungeonMembers.Any(p => !blocked.Reachable(p.transform.position - Origin,
                        blocked.exit, p.GetComponent<CharacterController>().radius))) continue;
                    if (FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None)
                        .Where(g => g.IsSpawned && g.Room == this && g.Health > 0).Any(g =>
                            !blocked.Clear(g.transform.position - Origin, g.Definition.BodyRadius) ||
                            !blocked.Reachable(blocked.groups[g.Group],
                                g.transform.position - Origin, g.Definition.BodyRadius))) continue;
                }
                point = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only basic attacks from a peer who can act in this epoch count, and only during combat.
        /// Returns true for any accepted hit, including hits that do not break the barrel.
        /// </summary>
        public bool HitDungeonBarrelServer(RoomMember source, int index, DamageSource kind, int requestEpoch)
        {
            if (!IsServer || Mode != GameMode.Dungeon || Phase != RoomPhase.Combat ||
                source?.Room != this || !source.CanAct(requestEpoch) || kind != DamageSource.Attack) return false;
            var prop = dungeonEnvironmentProps.FirstOrDefault(p => p.index == index && p.kind == 0 &&
                !p.closed && p.epoch == Epoch);
            if (prop == null || prop.hits <= 0) return false;
            // The barrel breaks on the hit that brings hits to zero. For example, with barrelHits
            // 3 the third accepted hit breaks it.
            prop.hits--;
            if (prop.hits == 0)
            {
                prop.closed = true;
                // The view is hidden before Physics.SyncTransforms so that the following path
                // checks run against current physics state.
                if (dungeonEnvironmentViews.TryGetValue(index, out var view) && view != null) view.SetActive(false);
                Physics.SyncTransforms();
                var cfg = DungeonRules.Current.environment;
                var tuning = source.GetComponent<NetworkPlayer>().Tuning;
                // The blast center is raised by the attacker's attack height, so contact and
                // clear-path checks start from hit height rather than the floor.
                var center = prop.position + Vector3.up * tuning.attackHeight;
                foreach (var goblin in FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None)
                    .Where(g => g.IsSpawned && g.Room == this && g.Health > 0).ToArray())
                {
                    var collider = goblin.GetComponent<Collider>();
                    var direction = goblin.transform.position - center; direction.y = 0;
                    // A goblin standing exactly at the center gets a fallback direction, so the
                    // sector query never receives a zero vector.
                    if (direction.sqrMagnitude <= 0.00001f) direction = Vector3.forward;
                    // A full 360-degree sector of barrelRadius. Only goblins with contact inside
                    // it and a clear path from the center take the fixed magic damage.
                    if (CombatGeometry.TrySectorContact(center, direction, collider, cfg.barrelRadius, 360,
                            out var contact) && CombatGeometry.ClearPath(center, contact, collider, tuning))
                    {
                        goblin.ApplyServerDamage(source, new DamageResult(cfg.barrelDamage, DamageKind.Magic, false,
                            DamageSource.Skill, false, 0, "environment.fire-jar"), Epoch);
                    }
                }
                DungeonEnvironmentBurstRpc(prop.position, cfg.barrelRadius, Epoch);
            }
            SyncDungeonEnvironment();
            return true;
        }

        /// <summary>
        /// Lists open flame switches of the current epoch within the peer's interaction range. It
        /// lists none outside combat, and none when the peer is absent from the room or dead.
        /// </summary>
        public DungeonEnvironmentProp[] NearbyDungeonFlameSwitches(RoomMember peer) => DungeonEnvironmentProps.Where(p => p.kind == 1 && !p.closed && p.epoch == Epoch && Phase == RoomPhase.Combat && peer?.Room == this && peer.Health > 0 && DungeonInteraction(peer, p.position)).ToArray();

        /// <summary>
        /// Phase 3 lies outside the 0 to 2 cycle and marks the switch as closed. Its fire area is
        /// removed at the same time.
        /// </summary>
        public bool CloseDungeonFlameServer(RoomMember peer, int index, int requestEpoch)
        {
            if (!IsServer || requestEpoch != Epoch || peer?.Room != this || !peer.CanAct(requestEpoch)) return false;
            var prop = NearbyDungeonFlameSwitches(peer).FirstOrDefault(flame => flame.index == index);
            if (prop == null) return false;
            prop.closed = true;
            prop.phase = 3;
            prop.changedAt = DungeonEnvironmentTime;
            StopDungeonFlameAreaServer(index);
            SyncDungeonEnvironment();
            return true;
        }

        /// <summary>
        /// Any existing area for this index is removed first, so a switch never owns two fire
        /// areas. The handle is stored so the area can be stopped later.
        /// </summary>
        private void BeginDungeonFlameAreaServer(int index, Vector3 position, float radius, double duration)
        {
            StopDungeonFlameAreaServer(index);
            var cfg = DungeonRules.Current.environment;
            // The fire area is attributed to this room object and the NPC team.
            var snapshot = new DungeonFireSourceSnapshot(NetworkObjectId, Epoch, NetworkObjectId, NpcTeam, "environment_flame", "environment.flame");
            if (TryCreateDungeonFireAreaServer(snapshot, position, radius, new DungeonFireAreaSettings((float)duration, cfg.flameTickSeconds, cfg.flameBurnStacks), DungeonEnvironmentTime, out var handle))
                dungeonFlameAreaHandles[index] = handle;
            else Debug.LogError("DUNGEON_FLAME_AREA_REJECTED index=" + index);
        }

        private void StopDungeonFlameAreaServer(int index)
        {
            // Does nothing when the index has no active area.
            if (dungeonFlameAreaHandles.Remove(index, out var handle)) RemoveDungeonFireAreaServer(handle);
        }

        /// <summary>
        /// Restamps every prop with the new combat epoch, so the stale-epoch check in the tick
        /// keeps them. Flames restart at the warning phase.
        /// </summary>
        private void StartDungeonEnvironmentCombat()
        {
            foreach (var prop in dungeonEnvironmentProps)
            {
                prop.epoch = Epoch;
                if (prop.kind == 1)
                {
                    prop.phase = 0;
                    prop.changedAt = DungeonEnvironmentTime;
                }
            }
            if (dungeonEnvironmentProps.Count > 0) SyncDungeonEnvironment();
        }

        private void TickDungeonEnvironment()
        {
            if (!IsServer || dungeonEnvironmentProps.Count == 0) return;
            // Props from another epoch, or any phase other than preparing or combat, clear the
            // whole environment.
            if (dungeonEnvironmentProps.Any(p => p.epoch != Epoch) || (Phase != RoomPhase.Preparing && Phase != RoomPhase.Combat))
            {
                ClearDungeonEnvironment();
                return;
            }
            if (Phase != RoomPhase.Combat) return;
            var now = DungeonEnvironmentTime;
            var cfg = DungeonRules.Current.environment;
            var changed = false;
            foreach (var prop in dungeonEnvironmentProps.Where(p => p.kind == 1 && !p.closed))
            {
                if (prop.phase == -1) { prop.phase = 0; prop.changedAt = now; changed = true; }
                // The phases are warning (0), active (1) and rest (2). With warning 2, active 3
                // and rest 4, the area starts at 2 s, the rest begins at 5 s and the cycle
                // restarts at 9 s. Each tick advances a prop by at most one phase.
                var time = prop.phase == 0 ? cfg.flameWarningSeconds : prop.phase == 1 ? cfg.flameActiveSeconds : cfg.flameRestSeconds;
                if (now - prop.changedAt < time) continue;
                prop.phase = (prop.phase + 1) % 3;
                prop.changedAt = now;
                changed = true;
                // Entering the active phase creates a fire area that lasts exactly
                // flameActiveSeconds.
                if (prop.phase == 1) BeginDungeonFlameAreaServer(prop.index, prop.position, cfg.flameRadius, cfg.flameActiveSeconds);
            }
            if (changed) SyncDungeonEnvironment();
        }

        private void SyncDungeonEnvironment()
        {
            // The entire prop list is serialized into one network value. The local views are then
            // refreshed.
            dungeonEnvironment.Value = new DungeonJsonState(JsonUtility.ToJson(new DungeonEnvironmentState
            { props = dungeonEnvironmentProps.ToArray() }));
            RefreshDungeonEnvironment();
        }

        private void ClearDungeonEnvironment()
        {
            // Only the server owns the prop list, the fire areas and the network value. Server and
            // clients both destroy their local views.
            if (IsServer)
            {
                foreach (var flame in dungeonEnvironmentProps.Where(p => p.kind == 1)) StopDungeonFlameAreaServer(flame.index);
                dungeonEnvironmentProps.Clear();
                dungeonEnvironment.Value = default;
            }
            foreach (var view in dungeonEnvironmentViews.Values)
            {
                if (view != null) { view.SetActive(false); Destroy(view); }
            }
            dungeonEnvironmentViews.Clear();
            // Resetting the rendered state forces the next refresh to rebuild the views from
            // scratch.
            renderedEnvironment = "";
        }
    }
}
