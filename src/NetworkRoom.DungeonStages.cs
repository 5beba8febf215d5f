/*
 * Runs dungeon mode for a networked room on the server. It checks where units may first spawn, and
 * it moves the run through its stages: entry acknowledgements, opening skill picks, node
 * preparation, combat, loot or service, learning, votes and final loot. Between those steps it
 * saves the run ledger held in dungeonInventory. It also sends clients tar warning rings that are
 * only visual, keyed by id and epoch. BeginDungeon must set up the ledger before TickDungeon can
 * progress. SetDungeonStage is the single place that changes stage and phase, and it increments
 * the epoch, which makes warning messages sent in earlier stages stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class NetworkRoom : NetworkBehaviour
    {
        /// <summary>
        /// Works in layout-local space by subtracting Origin. A point is rejected if it is blocked,
        /// unreachable from the request centre, or inside a box in front of the exit. It is also
        /// rejected if it is within rallySpawnDistance of a living member, or if it overlaps any
        /// combat unit's footprint.
        /// </summary>
        private bool InitialSpawnPointLegal(Vector3 point, InitialSpawnRequest request, DungeonRulesData rules)
        {
            if (!DungeonLayout.Clear(point - Origin, request.radius) ||
                !DungeonLayout.Reachable(request.center - Origin, point - Origin, request.radius)) return false;
            Vector3 fromExit = point - Origin - DungeonLayout.exit;
            Vector3 exitDirection = DungeonLayout.exitDirection;
            // The exit box is skipped when no usable exit direction exists. Example with radius
            // 0.5 and exitWidth 2: points less than 0.6 from the exit along its direction and less
            // than 1.5 sideways are rejected.
            if (exitDirection.sqrMagnitude > 0.001f &&
                Mathf.Abs(Vector3.Dot(fromExit, exitDirection)) < request.radius + 0.1f &&
                Mathf.Abs(Vector3.Dot(fromExit, Vector3.Cross(Vector3.up, exitDirection))) <
                request.radius + rules.presentation.exitWidth * 0.5f) return false;
            // Distances are measured on the horizontal plane, so height differences are ignored.
            // Knocked-out members with zero health do not block.
            if (DungeonMembers.Any(p => p.Health > 0 &&
                    Vector3.ProjectOnPlane(p.transform.position - point, Vector3.up).magnitude < rules.ai.rallySpawnDistance))
                return false;
            // Units whose collider gives no footprint do not block. Squared distances avoid a
            // square root. Example: radius 0.5 against footprint 1 blocks within 1.5, which is
            // compared as 2.25.
            return !CombatUnits.All(this).Any(o =>
                CombatGeometry.TryPhysicalFootprint(o.GetComponent<Collider>(), out Vector3 center, out float footprintRadius) &&
                Vector3.ProjectOnPlane(center - point, Vector3.up).sqrMagnitude <
                (request.radius + footprintRadius) * (request.radius + footprintRadius));
        }

        /// <summary>
        /// Raised on the server whenever a warning is begun or refreshed, but not when it ends.
        /// </summary>
        public event Action<NetworkRoom, int, Vector3, float, double> DungeonTarWarningChanged;
        /// <summary>
        /// The server counts live expiry timers, while a pure client counts the ring objects it has
        /// spawned.
        /// </summary>
        public int DungeonTarWarningCount => IsServer ? dungeonTarWarningUntil.Count : dungeonTarWarningViews.Count;

        // Server-only pure-blast presentation for NPC red fire zones.  The
        // returned identifier is deliberately separate from the combat entity:
        // creating, refreshing, serializing or removing this warning has no
        // health, contact, spawn or AI side effect.
        public int BeginDungeonTarWarning(Vector3 point, float radius, double until)
        {
            // Returns -1 outside server combat. Update and End treat that id as a no-op, so
            // callers can pass it back without checking.
            if (!IsServer || Phase != RoomPhase.Combat) return -1;
            // Pre-increment makes the first id 1, which keeps valid ids apart from the -1 failure
            // value.
            int id = ++dungeonTarWarningSequence;
            UpdateDungeonTarWarning(id, point, radius, until);
            return id;
        }

        public void UpdateDungeonTarWarning(int id, Vector3 point, float radius, double until)
        {
            if (!IsServer || id < 0 || Phase != RoomPhase.Combat) return;
            // Writing by key lets the same id be refreshed with a new expiry. The RPC carries the
            // current Epoch so clients ignore it after a stage change.
            dungeonTarWarningUntil[id] = until;
            DungeonTarWarningRpc(id, point, radius, until, Epoch, false);
            // Each observer is invoked separately, so one that throws only logs a warning and does
            // not stop later observers or the update itself.
            if (DungeonTarWarningChanged != null)
                foreach (Action<NetworkRoom, int, Vector3, float, double> observer
                         in DungeonTarWarningChanged.GetInvocationList())
                {
                    try { observer(this, id, point, radius, until); }
                    catch (Exception) { Debug.LogWarning("NPC tar warning observer failed."); }
                }
        }

        public void EndDungeonTarWarning(int id)
        {
            // Remove returning false makes repeated or unknown ends silent. The RPC is sent only
            // while the object is spawned.
            if (!IsServer || !dungeonTarWarningUntil.Remove(id)) return;
            if (IsSpawned) DungeonTarWarningRpc(id, Vector3.zero, 0f, 0d, Epoch, true);
        }

        /// <summary>
        /// Called on every peer. The server expires timers that have passed, or all of them once
        /// the phase leaves combat. Every peer then prunes ring views that are gone or outside
        /// combat.
        /// </summary>
        private void RefreshDungeonTarWarnings()
        {
            double now = NetworkManager.ServerTime.Time;
            // ToArray takes a snapshot of the keys, because EndDungeonTarWarning removes entries
            // from the dictionary being enumerated.
            if (IsServer)
                foreach (int id in dungeonTarWarningUntil
                         .Where(p => p.Value <= now || Phase != RoomPhase.Combat)
                         .Select(p => p.Key).ToArray())
                    EndDungeonTarWarning(id);
            // A ring destroyed by its delayed Destroy compares equal to null through Unity's
            // equality, so its stale entry is dropped here.
            foreach (int id in dungeonTarWarningViews
                     .Where(p => p.Value == null || Phase != RoomPhase.Combat)
                     .Select(p => p.Key).ToArray())
            {
                if (dungeonTarWarningViews[id] != null) Destroy(dungeonTarWarningViews[id]);
                dungeonTarWarningViews.Remove(id);
            }
        }

        /// <summary>
        /// SetActive(false) hides each ring at once, because Destroy only takes effect at the end
        /// of the frame.
        /// </summary>
        private void ClearDungeonTarWarnings()
        {
            if (IsServer)
                foreach (int id in dungeonTarWarningUntil.Keys.ToArray()) EndDungeonTarWarning(id);
            foreach (GameObject view in dungeonTarWarningViews.Values)
                if (view != null) { view.SetActive(false); Destroy(view); }
            dungeonTarWarningViews.Clear();
        }

        /// <summary>
        /// Runs on clients and the host, and only the server may invoke it.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonTarWarningRpc(int id, Vector3 point, float radius, double until, int epoch, bool ended)
        {
            // Messages from another epoch are dropped, so a warning sent before a stage change
            // cannot appear after it.
            if (epoch != Epoch) return;
            // Any existing ring for this id is destroyed first, so an update replaces the ring and
            // an end message just removes it.
            if (dungeonTarWarningViews.Remove(id, out GameObject old) && old != null) Destroy(old);
            // No ring is created for an ended warning, outside combat, for an already expired
            // time, or when there is no graphics device.
            if (ended || Phase != RoomPhase.Combat || until <= NetworkManager.ServerTime.Time ||
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            DungeonPresentation presentation = DungeonRules.Current.presentation;
            // The colour array is read as four components in RGBA order.
            float[] c = presentation.fireAreaColor;
            LineRenderer ring = DungeonVisuals.Range(
                point, Vector3.forward, radius, 360f, presentation.telegraphWidth,
                new Color(c[0], c[1], c[2], c[3]));
            ring.name = "NPC red fire area warning · " + id;
            dungeonTarWarningViews[id] = ring.gameObject;
            // The ring destroys itself after the time remaining until expiry, measured in server
            // time. Example: until 52.5 at time 50 gives 2.5 seconds.
            Destroy(ring.gameObject, (float)(until - NetworkManager.ServerTime.Time));
        }

        /// <summary>
        /// Created lazily on first access and then reused for this room.
        /// </summary>
        public GoblinCoordination DungeonCoordination => goblinCoordination ??= new GoblinCoordination(this);

        public DungeonStage DungeonStage => dungeonStage.Value;
        /// <summary>
        /// The node is looked up by the synced id string in the current rules. Callers use ?.
        /// because the lookup result may be null.
        /// </summary>
        public DungeonNode DungeonNode => DungeonRules.Current.Node(dungeonNode.Value.ToString());
        public string DungeonRun => dungeonRun.Value.ToString();
        public int DungeonSeed => dungeonSeed.Value;
        public string DungeonNotice => dungeonNotice.Value.ToString();
        /// <summary>
        /// The visited nodes are synced as one '|'-joined string and split here on every access.
        /// </summary>
        public string[] DungeonVisited => dungeonVisited.Value.ToString().Split('|');

        /// <summary>
        /// Returns 0 before spawn. Once dungeonEnded is set the value freezes. Example: started
        /// 100, now 130 gives 30; ended at 125 gives 25.
        /// </summary>
        public float DungeonElapsed => !IsSpawned ? 0f :
            (float)((dungeonEnded.Value > 0d ? dungeonEnded.Value : NetworkManager.ServerTime.Time) - dungeonStarted.Value);

        public DungeonLayout DungeonLayout { get; private set; }
        public DungeonInventory DungeonInventory => dungeonInventory;

        /// <summary>
        /// Allowed only on the server, in dungeon skill selection outside practice, for a peer of
        /// this room that is still choosing, and with no save or end pending. The stage must be
        /// Opening or Learning. The ledger decides the reroll, and success is saved and synced at
        /// once.
        /// </summary>
        public bool TryDungeonSkillReroll(RoomMember peer, int successful, Func<bool> replace)
        {
            if (!IsServer || Mode != GameMode.Dungeon || Phase != RoomPhase.SkillSelection || PracticeLearning ||
                peer?.Room != this || peer.SelectionComplete || peer.DungeonExited || dungeonSavePending ||
                dungeonPendingEnd != DungeonOutcome.None ||
                (DungeonStage != DungeonStage.Opening && DungeonStage != DungeonStage.Learning) ||
                dungeonInventory == null || !dungeonInventory.TrySkillReroll(peer.Character.playerId, successful, replace))
                return false;
            SaveAndSyncDungeon();
            return true;
        }

        public bool DungeonIsServiceNode =>
            Mode == GameMode.Dungeon && (DungeonNode?.kind == "Shop" || DungeonNode?.kind == "Camp");

        /// <summary>
        /// True only for combat nodes, so service nodes never count as cleared.
        /// </summary>
        public bool DungeonEncounterCleared =>
            Mode == GameMode.Dungeon && (DungeonNode?.Combat ?? false) && dungeonCleared.Value;

        /// <summary>
        /// True while a node change is in progress or the local layout was built for a different
        /// node than the synced one. This lets clients wait until their layout catches up.
        /// </summary>
        public bool DungeonMapTransitioning =>
            dungeonChanging || DungeonLayout == null || DungeonLayout.nodeId != DungeonNode?.id;

        /// <summary>
        /// Options are derived from the seed and the node, so every peer computes the same list.
        /// </summary>
        public string[] DungeonRouteOptions => DungeonNode != null
            ? DungeonRoute.Options(DungeonSeed, DungeonNode, DungeonRules.Current)
            : Array.Empty<string>();

        /// <summary>
        /// Service nodes open the exit during Service, CampVote and RouteVote. Cleared combat nodes
        /// open it during Loot, Learning, RouteVote and FinalLoot. The exit is never open during a
        /// transition or while a save or end is pending.
        /// </summary>
        public bool DungeonExitOpen =>
            !DungeonMapTransitioning && !dungeonSavePending && dungeonPendingEnd == DungeonOutcome.None &&
            ((DungeonIsServiceNode &&
              new[] { DungeonStage.Service, DungeonStage.CampVote, DungeonStage.RouteVote }.Contains(DungeonStage)) ||
             (DungeonEncounterCleared &&
              new[] { DungeonStage.Loot, DungeonStage.Learning, DungeonStage.RouteVote, DungeonStage.FinalLoot }
                  .Contains(DungeonStage)));

        /// <summary>
        /// Opening allows changes even while the map is transitioning. Other stages need a settled
        /// layout and Preparing, Learning or an open exit.
        /// </summary>
        public bool DungeonCanAdjustActiveLoadout =>
            Mode == GameMode.Dungeon && !dungeonChanging && !dungeonSavePending &&
            dungeonPendingEnd == DungeonOutcome.None &&
            (DungeonStage == DungeonStage.Opening ||
             (!DungeonMapTransitioning && (DungeonStage == DungeonStage.Preparing ||
                                           DungeonStage == DungeonStage.Learning || DungeonExitOpen)));

        /// <summary>
        /// On failure both outputs stay empty or default. On success the contour and bounds are
        /// shifted from layout space into world space by Origin.
        /// </summary>
        public bool TryGetDungeonPlayableRegion(out Vector3[] contour, out Bounds bounds)
        {
            contour = Array.Empty<Vector3>();
            bounds = default;
            // DungeonMapTransitioning is true when DungeonLayout is null, so the short-circuit
            // guards the dereferences after it. Contours with fewer than five points are rejected.
            if (Mode != GameMode.Dungeon || DungeonMapTransitioning || DungeonLayout.contour == null ||
                DungeonLayout.contour.Length < 5) return false;
            contour = DungeonLayout.contour.Select(p => Origin + p).ToArray();
            bounds = DungeonLayout.PlayableBounds;
            bounds.center += Origin;
            return true;
        }

        /// <summary>
        /// Movement is allowed only in Combat, Loot, Service and FinalLoot, and never while a save
        /// or end is pending.
        /// </summary>
        public bool DungeonCanMove =>
            !dungeonSavePending && dungeonPendingEnd == DungeonOutcome.None &&
            (DungeonStage == DungeonStage.Combat || DungeonStage == DungeonStage.Loot ||
             DungeonStage == DungeonStage.Service || DungeonStage == DungeonStage.FinalLoot);

        /// <summary>
        /// Once a ledger exists, a member with no account gives null?.exited, and null == false is
        /// false, so that member is excluded along with members who exited.
        /// </summary>
        public RoomMember[] DungeonMembers => Members
            .Where(p => !p.DungeonExited &&
                        (dungeonInventory == null || dungeonInventory.Account(p.Character.playerId)?.exited == false))
            .ToArray();

        /// <summary>
        /// BeginDungeon refuses to start while the main prefab is unset.
        /// </summary>
        public void ConfigureDungeon(GameObject prefab, GameObject practicePrefab = null)
        {
            goblinPrefab = prefab;
            dungeonPracticePrefab = practicePrefab;
        }

        /// <summary>
        /// Each refusal sets startError and unreadies every member, leaving no ledger behind.
        /// </summary>
        private void BeginDungeon()
        {
            RoomMember[] players = Members;
            if (goblinPrefab == null)
            {
                startError.Value = "地下城 NPC 预制体缺失";
                foreach (RoomMember member in players) member.ServerReady(false);
                return;
            }
            // A member whose character still carries a run id from an earlier run blocks the
            // start.
            if (players.Any(p => !string.IsNullOrEmpty(p.Character.dungeonRunId)))
            {
                startError.Value = "仍有上一局携带物品等待结算";
                foreach (RoomMember member in players) member.ServerReady(false);
                return;
            }
            dungeonParticipants.Clear(); dungeonSlots.Clear(); dungeonEntryAcks.Clear(); dungeonTimings.Clear();
            dungeonNode.Value = default; dungeonVisited.Value = default; dungeonPendingEnd = DungeonOutcome.None;
            dungeonSavePending = false;
            dungeonCleared.Value = false;
            // The "N" format gives a 32-digit GUID without hyphens.
            dungeonRun.Value = Guid.NewGuid().ToString("N");
            // The integer Range excludes its upper bound, so the seed lies between 1 and
            // int.MaxValue - 1.
            dungeonSeed.Value = UnityEngine.Random.Range(1, int.MaxValue);
            dungeonEntrants.Value = players.Length;
            // A smoke run needs no account authority, a debug build and the smoke argument. It
            // marks the ledger as a test run.
            bool localSmoke = AccountAuthority.Current == null && Debug.isDebugBuild &&
                              !string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-dungeon-smoke"));
            if (localSmoke || (AccountProbe.AcceptanceEnabled && DungeonProbe.Enabled &&
                               AccountAuthority.Current == null))
            {
                // A seed argument that does not parse leaves the random seed in place.
                if (int.TryParse(TrainingSession.Argument("-labscavs-dungeon-seed"), out int probeSeed))
                    dungeonSeed.Value = probeSeed;
            }
            dungeonInventory = new DungeonInventory(new DungeonLedgerData
            {
                runId = DungeonRun, seed = DungeonSeed, testRun = localSmoke, difficultyId = Difficulty.id
            }, CharacterBalance.Current, DungeonRules.Current);
            // A member's list index becomes its slot. A repeated playerId rejects the whole start
            // and discards the ledger.
            for (int i = 0; i < players.Length; i++)
            {
                RoomMember member = players[i];
                member.DungeonUpgradeCharacter();
                CharacterProfile profile = member.Character;
                if (dungeonSlots.ContainsKey(profile.playerId))
                {
                    startError.Value = "同一角色实例不能重复进入";
                    foreach (RoomMember rejected in players) rejected.ServerReady(false);
                    dungeonInventory = null;
                    return;
                }
                dungeonParticipants[member.OwnerClientId] = profile.playerId;
                dungeonSlots[profile.playerId] = i;
                dungeonInventory.Enter(profile.playerId,
                    CharacterInstances.Entry(profile, CharacterBalance.Current));
            }
            try { DungeonStore.Save(dungeonInventory.Data); }
            catch (Exception)
            {
                // The run is not real until its inventory is on disk.
                startError.Value = "无法保存地下城账本，未开始本局";
                foreach (RoomMember member in players) member.ServerReady(false);
                dungeonInventory = null; return;
            }
            // Timers and state start only after the ledger is saved, so an aborted start leaves no
            // run running.
            dungeonStarted.Value = NetworkManager.ServerTime.Time;
            dungeonEnded.Value = 0d;
            round.Value = 0;
            npcHasTeam.Value = true;
            winner.Value = 0;
            ClearLearningRequests();
            priestTeamThreat.Clear();
            BeginDungeonStatisticsServer(players);
            dungeonNotice.Value = localSmoke ? "验证局：不会写入角色奖励" : "入场携带物品正在记录";
            // Entering waits for a DungeonEntryAck from each member after DungeonBeginLocal.
            SetDungeonStage(DungeonStage.Entering, RoomPhase.DungeonService);
            foreach (RoomMember member in players) member.DungeonBeginLocal(DungeonRun, localSmoke);
            SyncDungeonInventory();
        }

        public void DungeonEntryAck(RoomMember peer, string run, bool okay, string reason)
        {
            // Stale acks for another run or stage, or from another room, are ignored. One failed
            // ack abandons the whole run.
            if (!IsServer || run != DungeonRun || DungeonStage != DungeonStage.Entering || peer.Room != this) return;
            if (!okay) { dungeonNotice.Value = "入场存档失败：" + reason; DungeonEnd(DungeonOutcome.Abandoned); return; }
            dungeonEntryAcks.Add(peer.Character.playerId);
        }

        /// <summary>
        /// Runs on the server every tick. A deferred end or save blocks all stage progress until
        /// its retry time arrives.
        /// </summary>
        private void TickDungeon()
        {
            RoomMember[] players = DungeonMembers;
            double now = NetworkManager.ServerTime.Time;
            if (Phase != RoomPhase.Combat)
            {
                // Outside combat the hazards tick here, before the early returns, so they still
                // advance while a retry is pending.
                TickDungeonFireAreasServer(now);
                TickDungeonShockwavesServer(now);
                TickDungeonGapWavesServer(now);
            }
            if (dungeonPendingEnd != DungeonOutcome.None)
            {
                if (now >= dungeonSaveRetry) DungeonEnd(dungeonPendingEnd);
                return;
            }
            if (dungeonSavePending)
            {
                if (now >= dungeonSaveRetry) SaveAndSyncDungeon();
                return;
            }
            TickDungeonExit();
            if (DungeonStage == DungeonStage.Entering)
            {
                // All returns true for an empty array, so Entering with no members proceeds at
                // once. Otherwise the run times out after reservationTimeout from stage start.
                if (players.All(p => dungeonEntryAcks.Contains(p.Character.playerId)))
                {
                    foreach (RoomMember player in players)
                    {
                        player.ServerSelection(1, player.ColorIndex);
                        player.ServerClearSkills(); player.ServerReset();
                        player.BeginArenaLearning(DungeonRules.Current.openingSelections);
                    }
                    SetDungeonStage(DungeonStage.Opening, RoomPhase.SkillSelection);
                }
                else if (now - dungeonStageSince > tuning.reservationTimeout)
                {
                    dungeonNotice.Value = "入场记录超时，已终止本局"; DungeonEnd(DungeonOutcome.Abandoned);
                }
                return;
            }
            // The opening picks lead into the fixed first node once every member has finished
            // choosing.
            if (DungeonStage == DungeonStage.Opening && players.All(p => p.SelectionComplete))
            {
                LoadDungeonNode("scouts");
                return;
            }
            // Preparing lasts until resultsUntil. Combat nodes then enter combat, and other nodes
            // enter service.
            if (DungeonStage == DungeonStage.Preparing && now >= resultsUntil.Value)
            {
                resultsUntil.Value = 0;
                SetDungeonStage(DungeonNode.Combat ? DungeonStage.Combat : DungeonStage.Service, DungeonNode.Combat ? RoomPhase.Combat : RoomPhase.DungeonService);
                StartDungeonEnvironmentCombat();
                return;
            }
            else if (DungeonStage == DungeonStage.Combat)
            {
                // The run is lost when no members remain or all of them are knocked out.
                if (players.Length == 0 || players.All(p => p.Health <= 0))
                {
                    DungeonEnd(DungeonOutcome.Defeat);
                    return;
                }
                else if (FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None)
                    .Where(g => g.IsSpawned && g.Room == this && g.Health > 0).ToArray().Length == 0)
                {
                    dungeonCleared.Value = true;
                    StopDungeonTransient();
                    // A boss clear restores knocked-out members, releases their pending rewards at
                    // their positions and stores Victory for FinalLoot. Other clears go to Loot.
                    if (DungeonNode.kind == "Boss")
                    {
                        // Knocked-out players are restored before the final loot.
                        foreach (RoomMember member in players)
                        {
                            if (member.Health <= 0) member.DungeonCampRestore();
                            dungeonInventory.ReleasePending(member.Character.playerId,
                                DungeonNode.id, DungeonRewardPosition(member));
                        }
                        dungeonSafeOutcome = DungeonOutcome.Victory;
                        SetDungeonStage(DungeonStage.FinalLoot, RoomPhase.DungeonService);
                    }
                    else SetDungeonStage(DungeonStage.Loot, RoomPhase.DungeonService);
                    SaveAndSyncDungeon();
                    return;
                }
            }
            else if ((DungeonStage == DungeonStage.Loot || DungeonStage == DungeonStage.Service) &&
                     players.Length > 0 && players.All(p => p.DungeonReady))
            {
                if (DungeonNode.kind == "Camp") SetDungeonStage(DungeonStage.CampVote, RoomPhase.DungeonService);
                else
                {
                    BeginDungeonLearning();
                }
            }
            // This check is not chained to the ones above, so Learning can advance in the same
            // tick it was checked.
            if (DungeonStage == DungeonStage.Learning)
            {
                if (players.All(p => p.SelectionComplete)) SetDungeonStage(DungeonStage.RouteVote, RoomPhase.DungeonService);
            }
            if (DungeonStage == DungeonStage.CampVote || DungeonStage == DungeonStage.RouteVote) ResolveDungeonVote();
            // FinalLoot ends the run with the stored outcome once every member is ready.
            if (DungeonStage == DungeonStage.FinalLoot && players.Length > 0 && players.All(p => p.DungeonReady))
                DungeonEnd(dungeonSafeOutcome);
            // In combat the hazards tick after the stage logic, but the early returns above skip
            // them.
            if (Phase == RoomPhase.Combat)
            {
                TickDungeonFireAreasServer(now);
                TickDungeonShockwavesServer(now);
                TickDungeonGapWavesServer(now);
            }
        }

        private void BeginDungeonLearning()
        {
            RoomMember[] players = DungeonMembers;
            // At a camp, every member must use or decline the supply. Otherwise the run goes back
            // to Service and the camp exit retry is reset.
            if (DungeonNode.kind == "Camp" && players.Any(p => !p.DungeonCampDecided))
            {
                dungeonNotice.Value = "所有人须使用补给或明确放弃本次补给";
                ResetDungeonCampExitRetry();
                SetDungeonStage(DungeonStage.Service, RoomPhase.DungeonService);
                return;
            }
            dungeonInventory.LeaveNode(DungeonNode.id);
            StopDungeonTransient();
            // Nodes with no selections skip Learning and go straight to RouteVote. Either way the
            // ledger is saved.
            if (DungeonNode.selections > 0)
            {
                foreach (RoomMember member in players) member.BeginArenaLearning(DungeonNode.selections);
                SetDungeonStage(DungeonStage.Learning, RoomPhase.SkillSelection);
            }
            else SetDungeonStage(DungeonStage.RouteVote, RoomPhase.DungeonService);
            SaveAndSyncDungeon();
        }

        private void SetDungeonStage(DungeonStage stage, RoomPhase roomPhase)
        {
            double now = NetworkManager.ServerTime.Time;
            // Time is added to the outgoing stage's total only when a previous start time exists.
            // Example: entered Combat at 40 and changed at 95 adds 55 to "Combat".
            if (dungeonStageSince > 0d)
            {
                string previous = DungeonStage.ToString();
                dungeonTimings.TryGetValue(previous, out double total);
                dungeonTimings[previous] = total + now - dungeonStageSince;
            }
            dungeonStageSince = now;
            // Incrementing the epoch makes tar warning messages sent before this change ignored on
            // clients.
            dungeonStage.Value = stage; phase.Value = roomPhase; epoch.Value++;
            foreach (RoomMember member in DungeonMembers)
            {
                // Votes are reset on every stage change, so no vote carries over into the next
                // stage.
                member.DungeonResetVote();
                member.GetComponent<NetworkPlayer>().ServerStop();
            }
            Debug.Log("DUNGEON_STAGE run=" + DungeonRun + " seed=" + DungeonSeed +
                      " node=" + dungeonNode.Value + " stage=" + stage +
                      " elapsed=" + DungeonElapsed.ToString("F3"));
        }
    }
}
