/*
 * Runs the server side of a dungeon run, one route node at a time. A finished vote either loads
 * the next node or ends the camp stage. Loading a node tears down the previous node's transient
 * objects, builds the new layout and moves players to spawn slots. For combat nodes it then spawns
 * the goblin groups and plans their rewards; for other nodes it spawns practice dummies. Every
 * change goes through SaveAndSyncDungeon, which pauses play while the ledger cannot be written.
 * DungeonEnd settles and saves every account and raises the statistics events, each of which fires
 * at most once per run.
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
        public event Action<NetworkRoom, DungeonStatisticsContext> DungeonStatisticsStarted;
        public event Action<NetworkRoom, DungeonStatisticsContext> DungeonStatisticsFinished;
        /// <summary>
        /// Only the server holds the context, so clients always get null. The server also gets null
        /// before the first run starts, and otherwise a fresh copy that callers may change without
        /// affecting the live roster.
        /// </summary>
        public DungeonStatisticsContext DungeonStatisticsRoster =>
            IsServer ? dungeonStatisticsContext?.Copy() : null;

        /// <summary>
        /// During CampVote the only valid ballots are "continue" and "retreat"; at other stages
        /// they are the current route options. The leader's DungeonTieChoice is passed as the
        /// tiebreak, and it is null if the leader is not among the members.
        /// </summary>
        private void ResolveDungeonVote()
        {
            var peers = DungeonMembers;
            var allowed = DungeonStage == DungeonStage.CampVote
                ? new[] { "continue", "retreat" }
                : DungeonRouteOptions;
            var ballots = peers.ToDictionary(
                p => p.OwnerClientId, p => p.DungeonVote);
            var tie = peers.FirstOrDefault(p => p.OwnerClientId == Leader)?
                .DungeonTieChoice;
            var result = DungeonRoute.Decide(
                ballots,
                peers.Select(p => p.OwnerClientId).ToArray(), Leader,
                allowed, tie);
            // An empty result leaves the vote open and changes nothing.
            if (string.IsNullOrEmpty(result)) return;
            if (DungeonStage == DungeonStage.CampVote)
            {
                // Any camp result other than "continue" is handled as a retreat.
                if (result == "continue") BeginDungeonLearning();
                else { dungeonSafeOutcome = DungeonOutcome.Retreat;
                    SetDungeonStage(DungeonStage.FinalLoot, RoomPhase.DungeonService); }
            }
            else LoadDungeonNode(result);
        }

        /// <summary>
        /// dungeonChanging stays true until the node is fully built. Each failure branch returns
        /// through DungeonGenerationFailure, which ends the run as Abandoned and clears the flag
        /// there.
        /// </summary>
        private void LoadDungeonNode(string id)
        {
            dungeonChanging = true;
            dungeonCleared.Value = false;
            // The previous node's projectiles, hounds, goblins and dummies are removed before the
            // new layout exists, so nothing from the old map carries over.
            StopDungeonTransient();
            DespawnDungeonGoblins();
            DespawnDungeonPractice();
            dungeonExitReadied.Clear();
            var node = DungeonRules.Current.Node(id);
            if (node == null) { DungeonGenerationFailure("未知路线节点"); return; }
            // The id is appended even if it is already present, so a revisited node appears twice.
            // The replicated copy is the same list joined with '|', for example "a|b|a".
            dungeonInventory.Data.visited = dungeonInventory.Data.visited
                .Concat(new[] { id }).ToArray();
            dungeonVisited.Value = string.Join("|", dungeonInventory.Data.visited);
            dungeonNode.Value = id; round.Value = node.layer;
            // This builds DungeonLayout from the node just stored in dungeonNode. If generation
            // throws, DungeonLayout stays null and the next check stops the run.
            RefreshDungeonScene();
            if (DungeonLayout == null) { DungeonGenerationFailure("地图生成失败"); return; }
            foreach (var member in DungeonMembers)
            {
                member.DungeonCampDecided = false;
                // Each member must already have an entry in dungeonSlots, and that index must lie
                // within DungeonLayout.spawns.
                member.SetSpawnServer(Origin +
                    DungeonLayout.spawns[dungeonSlots[member.Character.playerId]]);
                member.DungeonNodeTransition();
                member.GetComponent<NetworkSkills>().BeginRoundServer();
                member.GetComponent<NetworkPlayer>().BeginRoundServer();
            }
            priestTeamThreat.Clear();
            if (node.Combat)
            {
                var spawned = new List<NetworkGoblin>();
                var groups = DungeonRoute.Groups(
                    DungeonSeed, node, dungeonEntrants.Value,
                    DungeonRules.Current);
                // positions[g][i] is paired with groups[g][i]. Spawning only starts once the whole
                // plan succeeds, so a failed plan leaves no goblins behind.
                if (!TryPlanDungeonEncounter(groups, out var positions))
                {
                    DungeonGenerationFailure("敌人组没有合法出生位置"); return;
                }
                for (var g = 0; g < groups.Length; g++)
                    for (var i = 0; i < groups[g].Length; i++)
                        spawned.Add(SpawnGoblin(groups[g][i], positions[g][i], g));
                // A single retinue commander takes every spawned goblin of
                // the node as its retinue.
                var commanders = spawned.Where(g => g.UsesChiefRetinue)
                    .ToArray();
                // If there are no commanders or several, no retinue is assigned.
                if (commanders.Length == 1)
                    commanders[0].AssignChiefRetinueServer(spawned);
                // On a Boss node only goblins with the Chief role count as reward targets; on any
                // other node every spawned goblin does.
                var targets = (node.kind == "Boss"
                    ? spawned.Where(g => g.Definition.role == "Chief")
                    : spawned).Select(g => g.NetworkObjectId).ToArray();
                foreach (var member in DungeonMembers)
                    dungeonInventory.PlanMonsterRewards(
                        member.Character.playerId, node, targets);
                // A goblin is marked when any reward for this node lists its id as a carrier,
                // whichever player the reward belongs to.
                foreach (var g in spawned)
                    if (dungeonInventory.Data.rewards.Any(r =>
                        r.nodeId == node.id &&
                        r.carriers.Contains(g.NetworkObjectId)))
                        g.MarkRewardCarrier();
            }
            // A shop node opens its shop regardless of combat/service path.
            if (node.kind == "Shop") dungeonInventory.OpenShop(node.id);
            if (node.Combat)
            {
                // The preparation deadline is the server time now plus preparationSeconds, for
                // example 100 + 15 = 115. Non-combat nodes reset it to 0.
                resultsUntil.Value = base.NetworkManager.ServerTime.Time +
                                    DungeonRules.Current.preparationSeconds;
                SetDungeonStage(DungeonStage.Preparing, RoomPhase.Preparing);
                // The environment is built after the stage switches to Preparing. If building
                // fails, the stage has already been set when the run is abandoned.
                if (!BuildDungeonEnvironmentServer())
                { DungeonGenerationFailure("环境原型没有安全放置位置"); return; }
            }
            else
            {
                resultsUntil.Value = 0;
                SetDungeonStage(DungeonStage.Service,RoomPhase.DungeonService);
                if (!SpawnDungeonPractice()) { DungeonGenerationFailure("服务地图练习假人没有合法出生位置或预制体"); return; }
            }
            // The node is saved only after all spawning succeeds. Saving also moves any dropped
            // loot to legal ground.
            dungeonChanging = false; SaveAndSyncDungeon();
        }

        /// <summary>
        /// ulong.MaxValue stands for "no chief" and "no summoner", and -1 for "no wave". Health is
        /// scaled by the number of entrants: base 100, healthPerExtraPlayer 0.25 and 3 entrants
        /// give 100 × (1 + 0.25 × 2) = 150. With 1 or 0 entrants the scale is 1, because Math.Max
        /// clamps the extra count at zero.
        /// </summary>
        public NetworkGoblin SpawnGoblin(string id, Vector3 position, int group,
            ulong chief = ulong.MaxValue, int wave = -1,
            ulong summoner = ulong.MaxValue)
        {
            var unit = GoblinData.Current.Unit(id);
            // The declared spawn facing is settled before the goblin is
            // instantiated and spawned.
            var go = Instantiate(goblinPrefab, position,
                GoblinInitialFacing(unit, position));
            var g = go.GetComponent<NetworkGoblin>();
            g.Initialize(this, GoblinData.Current.Unit(id), group,
                Difficulty.health * (1f + DungeonRules.Current.healthPerExtraPlayer *
                    Math.Max(0, dungeonEntrants.Value - 1)), chief, wave, summoner);
            // Scoping comes before Spawn so that visibility is limited to this room's code from
            // the first replication.
            directory?.Scope(g.NetworkObject, Code);
            g.NetworkObject.Spawn(false);
            // A goblin spawned for a chief or a summoner begins live action here.
            if (chief != ulong.MaxValue || summoner != ulong.MaxValue) g.Activate();
            return g;
        }

        // A unit without facePlayersOnSpawn keeps identity facing. Otherwise
        // it faces the nearest living player on the horizontal plane (ties by
        // smallest NetworkObjectId); with no living player, or with another
        // facing mode, the configured fallback facing is used.
        private Quaternion GoblinInitialFacing(
            GoblinDefinition unit, Vector3 position)
        {
            if (!unit.facePlayersOnSpawn) return Quaternion.identity;
            var rules = DungeonRules.Current.ai;
            // Only the x and z of the configured vector are used, so the fallback always lies
            // flat.
            var fallback = new Vector3(
                rules.initialFacingFallback[0], 0f,
                rules.initialFacingFallback[2]);
            if (rules.initialFacingMode != "NearestLivingPlayer")
                return Quaternion.LookRotation(fallback.normalized, Vector3.up);
            var nearest = DungeonMembers
                .Where(p => p.Health > 0)
                .OrderBy(p => Vector3.ProjectOnPlane(
                    p.transform.position - position, Vector3.up).sqrMagnitude)
                .ThenBy(p => p.NetworkObjectId)
                .FirstOrDefault();
            var offset = nearest != null
                ? Vector3.ProjectOnPlane(
                    nearest.transform.position - position, Vector3.up)
                : fallback;
            // A player standing almost exactly on the spawn point gives no usable direction, so
            // the fallback is used instead.
            if (offset.sqrMagnitude < 1E-06f) offset = fallback;
            return Quaternion.LookRotation(offset.normalized, Vector3.up);
        }

        /// <summary>
        /// Candidates are tried in order and the first valid one is returned. Candidate i is
        /// rotated (i + salt) × 137.50777° around the center at a distance of √i × spawnSpacing.
        /// With spacing 2, i = 0 is the center itself and i = 4 is 4 units out. Different salts
        /// start the spiral at different angles. With the default minPlayerDistance of 0 the player
        /// test never rejects, because a distance is never below 0.
        /// </summary>
        public bool FindDungeonPlacement(Vector3 center, float radius, int salt,
            out Vector3 point, float minPlayerDistance = 0f)
        {
            // Every candidate passes one shared validity rule: map clearance
            // AND outside the exit lane AND not occupied by a living player
            // AND clear of combat unit footprints. Candidates follow a
            // deterministic spiral around the center.
            var data = DungeonRules.Current;
            for (var i = 0; i < data.ai.rallyPlacementAttempts; i++)
            {
                var a = (i + salt) * 137.50777f;
                var distance = Mathf.Sqrt(i) * data.map.spawnSpacing;
                point = center + Quaternion.Euler(0f, a, 0f) * Vector3.forward * distance;
                point.y = data.map.spawnHeight;
                // Layout queries take coordinates relative to Origin, while the returned point is
                // in world space.
                if (!DungeonLayout.Clear(point - Origin, radius)) continue;
                var candidate = point;
                var local = candidate - Origin - DungeonLayout.exit;
                var forward = DungeonLayout.exitDirection;
                // The exit lane band follows the map's exit orientation,
                // not the world axes.
                if (forward.sqrMagnitude > 0.001f &&
                    Mathf.Abs(Vector3.Dot(local, forward)) < radius + 0.1f &&
                    Mathf.Abs(Vector3.Dot(local,
                        Vector3.Cross(Vector3.up, forward))) <
                        radius + data.presentation.exitWidth * 0.5f) continue;
                if (!DungeonMembers.Any(p => p.Health > 0 && Vector3
                    .ProjectOnPlane(p.transform.position - candidate, Vector3.up)
                    .magnitude < minPlayerDistance) &&
                    !CombatUnits.All(this).Any(o =>
                        CombatGeometry.TryPhysicalFootprint(
                            o.GetComponent<Collider>(), out var c, out var r) &&
                        Vector3.ProjectOnPlane(c - candidate, Vector3.up).magnitude <
                            radius + r)) return true;
            }
            // If rallyPlacementAttempts is zero or less, no candidate is tried and the result is
            // false.
            point = default; return false;
        }
        /// <summary>
        /// Each attempt gives unit u the anchor rally point (a + u) modulo the number of rally
        /// points, so with 3 points, attempt 1 and unit 2 use point 0. The salt a + u also changes
        /// the spiral. FindDungeonPlacement does not check reachability from the chief or spacing
        /// between the new units, so RallyPositionsLegal checks the whole set afterwards. On false,
        /// positions may be partly filled from the last attempt and should be ignored.
        /// </summary>
        public bool TryRallyPositions(NetworkGoblin chief, string[] units,
            out Vector3[] positions)
        {
            positions = new Vector3[units.Length];
            var data = DungeonRules.Current;
            for (var a = 0; a < data.ai.rallyPlacementAttempts; a++)
            {
                var ok = true;
                for (var u = 0; u < units.Length; u++)
                {
                    var anchor =
                        Origin + DungeonLayout.rallyPoints[
                            (a + u) % DungeonLayout.rallyPoints.Length];
                    if (!FindDungeonPlacement(anchor,
                            GoblinData.Current.Unit(units[u]).BodyRadius, a + u,
                            out positions[u], data.ai.rallySpawnDistance))
                    { ok = false; break; }
                }
                if (ok && RallyPositionsLegal(chief, units, positions)) return true;
            }
            return false;
        }
        /// <summary>
        /// Can also be used to check a set of positions supplied from elsewhere.
        /// </summary>
        public bool RallyPositionsLegal(NetworkGoblin chief, string[] units,
            Vector3[] positions)
        {
            // Each unit must stand clear, reachable from the chief, away from
            // living players and other combat units, and apart from the units
            // placed before it.
            for (var u = 0; u < units.Length; u++)
            {
                var r = GoblinData.Current.Unit(units[u]).BodyRadius;
                var point = positions[u];
                if (!DungeonLayout.Clear(point - Origin, r) ||
                    !DungeonLayout.Reachable(chief.transform.position - Origin,
                        point - Origin, r) || DungeonMembers.Any(m =>
                        m.Health > 0 && Vector3.ProjectOnPlane(
                            m.transform.position - point, Vector3.up).magnitude <
                            DungeonRules.Current.ai.rallySpawnDistance)) return false;
                if (CombatUnits.All(this).Any(o =>
                    CombatGeometry.TryPhysicalFootprint(
                        o.GetComponent<Collider>(), out var c, out var rr) &&
                    Vector3.ProjectOnPlane(c - point, Vector3.up).magnitude <
                        r + rr)) return false;
                // Spacing between units is a full 3D distance, while the player and footprint
                // checks use horizontal distance. Radii of 0.4 and 0.6 need at least 1.0 between
                // the two units.
                for (var j = 0; j < u; j++)
                    if (Vector3.Distance(positions[j], point) <
                        r + GoblinData.Current.Unit(units[j]).BodyRadius)
                        return false;
            }
            return true;
        }

        /// <summary>
        /// On a Camp node rewards appear spawnSpacing units behind the service point along -z, for
        /// example 2 units with a spacing of 2. On any other node they appear at the exit.
        /// </summary>
        private Vector3 DungeonRewardPosition(RoomMember peer) =>
            Origin + (DungeonNode.kind == "Camp"
                ? DungeonLayout.service + Vector3.back *
                    DungeonRules.Current.map.spawnSpacing
                : DungeonLayout.exit);

        /// <summary>
        /// Kills are credited only on the server, during the Combat stage, for this room's goblins,
        /// and while an inventory exists. Every member is credited, along with whether they were
        /// alive at the time.
        /// </summary>
        public void DungeonMonsterKilled(NetworkGoblin monster)
        {
            if (!IsServer || DungeonStage != DungeonStage.Combat ||
                monster.Room != this || dungeonInventory == null) return;
            // Items and money are counted before and after only to decide whether to log a drop;
            // the count has no effect on gameplay.
            var before = dungeonInventory.Data.items.Count +
                         dungeonInventory.Data.money.Count;
            foreach (var member in DungeonMembers)
                dungeonInventory.MonsterKilled(member.Character.playerId,
                    DungeonNode.id, monster.NetworkObjectId,
                    member.Health > 0, monster.transform.position);
            SaveAndSyncDungeon();
            if (dungeonInventory.Data.items.Count +
                dungeonInventory.Data.money.Count > before)
                Debug.Log($"DUNGEON_MONSTER_DROP run={DungeonRun} " +
                          $"node={DungeonNode.id} monster={monster.NetworkObjectId} " +
                          $"position={monster.transform.position:F2}");
        }

        /// <summary>
        /// Called on every save, so ground items and unclaimed money on the current node are
        /// re-legalized each time the ledger is written.
        /// </summary>
        private void NormalizeDungeonGround()
        {
            if (DungeonLayout == null) return;
            var items = dungeonInventory.Data.items.Where(i =>
                i.location == DungeonItemLocation.Ground &&
                i.nodeId == DungeonNode.id);
            foreach (var item in items) item.position = Legal(item.position);
            var money = dungeonInventory.Data.money.Where(i =>
                !i.claimed && i.nodeId == DungeonNode.id);
            foreach (var item in money) item.position = Legal(item.position);
            // The position is kept if a 0.71-radius disc there is clear, reachable from the
            // entrance and unobstructed by physics colliders. Otherwise the nearest dry grid cell
            // that passes the same tests is chosen. If no cell qualifies, FirstOrDefault returns
            // Vector3.zero and the item moves to Origin.
            Vector3 Legal(Vector3 desired)
            {
                var local = desired - Origin;
                if (DungeonLayout.Clear(local, 0.71f) &&
                    DungeonLayout.Reachable(DungeonLayout.entrance, local, 0.71f) &&
                    !DungeonGroundObstructed(desired, 0.71f)) return desired;
                var cells = new List<Vector3>();
                for (var row = 0; row < DungeonLayout.rows; row++)
                    for (var column = 0; column < DungeonLayout.columns; column++)
                        if (DungeonLayout.Dry(column, row))
                        {
                            var p = DungeonLayout.Position(column, row);
                            if (DungeonLayout.Clear(p, 0.71f) &&
                                !DungeonGroundObstructed(Origin + p, 0.71f))
                                cells.Add(p);
                        }
                var optimum = cells.OrderBy(p => (p - local).sqrMagnitude)
                    .FirstOrDefault(p => DungeonLayout.Reachable(
                        DungeonLayout.entrance, p, 0.71f));
                return Origin + optimum;
            }
        }
        static bool DungeonGroundObstructed(Vector3 point, float clearance)
        {
            // The sphere's center is raised by its radius, so the sphere rests on the point. The
            // mask ~0 includes every layer, and triggers are skipped.
            foreach (var collider in Physics.OverlapSphere(
                point + Vector3.up * clearance, clearance, ~0,
                QueryTriggerInteraction.Ignore))
            {
                // Disabled colliders, anything whose top is at or below the point (such as the
                // floor) and combat targets do not count as obstructions.
                if (!collider.enabled ||
                    collider.bounds.max.y <= point.y ||
                    CombatTargets.IsTarget(collider)) continue;
                return true;
            }
            return false;
        }
        private void DespawnDungeonGoblins()
        {
            // Goblins that belong to other rooms are left alone.
            foreach (var g in FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None))
                if (g.IsSpawned && g.Room == this) g.NetworkObject.Despawn();
        }
        /// <summary>
        /// Clears everything that exists only while a node is active. Player movement, skills and
        /// control are reset on the server, and this room's hounds are despawned.
        /// </summary>
        private void StopDungeonTransient()
        {
            goblinCoordination?.Clear();
            ClearArrows();
            ClearDungeonMissiles();
            ClearDungeonEnvironment();
            ClearDungeonFireAreasServer();
            ClearDungeonShockwavesServer();
            ClearDungeonGapWavesServer();
            foreach (var member in DungeonMembers)
            {
                member.GetComponent<NetworkPlayer>().ServerStop();
                member.GetComponent<NetworkSkills>().ResetServer();
                member.GetComponent<NetworkControl>().ResetServer();
            }
            foreach (var hound in FindObjectsByType<NetworkHound>(
                FindObjectsSortMode.None))
                if (hound.IsSpawned && hound.Room == this) hound.NetworkObject.Despawn();
        }
        /// <summary>
        /// The notice adds a fixed suffix to the given error, and the run ends as Abandoned.
        /// </summary>
        public void DungeonGenerationFailure(string error)
        {
            dungeonNotice.Value = error + "；本局已停止，请保留日志";
            DungeonEnd(DungeonOutcome.Abandoned);
        }
        private void DungeonEnd(DungeonOutcome outcome)
        {
            // dungeonPendingEnd records the outcome and stays set if the save fails.
            if (dungeonInventory == null) return;
            dungeonChanging = false; dungeonPendingEnd = outcome;
            // Statistics are frozen before saving. The freeze accepts only the first outcome, so a
            // repeat call after a failed save does not publish again.
            FreezeDungeonStatisticsServer(outcome);
            StopDungeonTransient(); DespawnDungeonGoblins();
            DespawnDungeonPractice();
            var peers = DungeonMembers;
            // The ledger is serialized before settlement so that a failed save can be rolled back.
            // The rebuilt inventory then has no settlement, and the room retries one second later
            // in DungeonService.
            var before = JsonUtility.ToJson(dungeonInventory.Data);
            foreach (var peer in peers)
                dungeonInventory.Settle(peer.Character.playerId, outcome);
            try { DungeonStore.Save(dungeonInventory.Data); }
            catch (Exception e) when (e is System.IO.IOException ||
                e is UnauthorizedAccessException) {
                dungeonInventory = new DungeonInventory(
                    JsonUtility.FromJson<DungeonLedgerData>(before),
                    CharacterBalance.Current, DungeonRules.Current);
                phase.Value = RoomPhase.DungeonService;
                dungeonSaveRetry = base.NetworkManager.ServerTime.Time + 1;
                dungeonNotice.Value = "结算记录暂时无法写入，正在重试；请勿关闭权威端。";
                return;
            }
            dungeonPendingEnd = DungeonOutcome.None;
            // Settle must have produced a receipt for every peer, because First throws if one is
            // missing.
            foreach (var peer in peers)
                peer.DungeonReceipt(dungeonInventory.Data.receipts.First(r =>
                    r.playerId == peer.Character.playerId));
            SyncDungeonInventory();
            dungeonEnded.Value = base.NetworkManager.ServerTime.Time;
            // Only Defeat leads to Failed; Retreat and Abandoned lead to Complete.
            SetDungeonStage(outcome == DungeonOutcome.Defeat
                    ? DungeonStage.Failed : DungeonStage.Complete,
                RoomPhase.DungeonService);
            foreach (var timing in dungeonTimings)
                Debug.Log($"DUNGEON_TIMING run={DungeonRun} stage={timing.Key} seconds={timing.Value:F3}");
        }
        /// <summary>
        /// Settles only the leaving client's account, as Abandoned. The exited check prevents a
        /// second settlement for the same account.
        /// </summary>
        public void DungeonLeaving(ulong client)
        {
            if (!IsServer || dungeonInventory == null ||
                !dungeonParticipants.TryGetValue(client, out var identity)) return;
            var account = dungeonInventory.Account(identity);
            if (account == null || account.exited) return;
            dungeonInventory.Settle(identity, DungeonOutcome.Abandoned);
            // When the last account has exited, the statistics are frozen. This does nothing if an
            // outcome was already recorded.
            if (dungeonInventory.Data.accounts.All(a => a.exited))
                FreezeDungeonStatisticsServer(DungeonOutcome.Abandoned);
            SaveAndSyncDungeon();
        }
        private void BeginDungeonStatisticsServer(RoomMember[] peers)
        {
            // Repeated calls for the same run id return early, so the roster is captured once per
            // run.
            if (!IsServer || dungeonStatisticsContext?.runId == DungeonRun)
                return;
            dungeonStatisticsContext = new DungeonStatisticsContext {
                runId = DungeonRun,
                players = peers.Select(p => new DungeonStatisticsPlayer {
                    clientId = p.OwnerClientId, playerId = p.Character.playerId,
                    name = p.CharacterName, team = p.Team
                }).ToArray()
            };
            PublishDungeonStatistics(DungeonStatisticsStarted);
        }
        private void FreezeDungeonStatisticsServer(DungeonOutcome outcome)
        {
            if (!IsServer || dungeonStatisticsContext == null ||
                dungeonStatisticsContext.outcome != DungeonOutcome.None)
                return;
            dungeonStatisticsContext.outcome = outcome;
            PublishDungeonStatistics(DungeonStatisticsFinished);
        }
        // Exactly one clone crosses each observer boundary. A failing
        // diagnostic observer has no influence on persistence or inventory.
        private void PublishDungeonStatistics(
            Action<NetworkRoom, DungeonStatisticsContext> listeners)
        {
            if (listeners == null) return;
            // Each listener is called on its own, so an exception from one does not skip the
            // listeners after it.
            foreach (Action<NetworkRoom, DungeonStatisticsContext> listener in
                listeners.GetInvocationList()) {
                try { listener(this, dungeonStatisticsContext.Copy()); }
                catch (Exception) { }
            }
        }
        private void SaveAndSyncDungeon()
        {
            // Loot is normalized before the write, so the saved positions are already legal.
            NormalizeDungeonGround();
            try { DungeonStore.Save(dungeonInventory.Data); }
            catch (Exception e) when (e is System.IO.IOException ||
                e is UnauthorizedAccessException) {
                // Only the first failure in a row saves the resume phase, bumps the epoch and
                // halts players, goblins and missiles. Later failures just push the retry time
                // forward by one second.
                if (!dungeonSavePending) {
                    dungeonResumePhase = Phase;epoch.Value++;
                    foreach (var member in DungeonMembers) member.GetComponent<NetworkPlayer>().ServerStop();
                    foreach (var g in FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None))
                        if (g.IsSpawned && g.Room == this) g.InterruptServer();
                    ClearDungeonMissiles();
                }
                dungeonSavePending = true; phase.Value = RoomPhase.DungeonService;
                dungeonSaveRetry = base.NetworkManager.ServerTime.Time + 1;
                dungeonNotice.Value = "进度暂时无法保存，操作已暂停，正在重试。";
                return;
            }
            // After a failed save, the first successful one restores the saved phase and bumps the
            // epoch again. Clients are synced only after a successful save.
            if (dungeonSavePending) {
                dungeonSavePending = false;
                phase.Value = dungeonResumePhase;epoch.Value++;
                dungeonNotice.Value = "进度已保存，可以继续。";
            }
            SyncDungeonInventory();
        }
        private void RefreshDungeonScene()
        {
            // The key is "" when not in dungeon mode or with no node. Otherwise it joins the run
            // and the node id, so run r1 on node n3 gives "r1/n3". A matching key skips the
            // rebuild and keeps the current layout.
            var key = Mode != GameMode.Dungeon || dungeonNode.Value.IsEmpty
                ? "" : DungeonRun + "/" + dungeonNode.Value.ToString();
            if (key == renderedDungeon) return;
            // The object is deactivated first because Unity's Destroy takes effect only at the end
            // of the frame.
            if (dungeonScene != null) { dungeonScene.gameObject.SetActive(false); Destroy(dungeonScene.gameObject); }
            // renderedDungeon is set before generation, so a failed key is not retried until the
            // key changes. DungeonLayout stays null after a failure.
            dungeonScene = null; DungeonLayout = null; renderedDungeon = key;
            if (key == "") return;
            try {
                DungeonLayout = DungeonMap.Generate(DungeonSeed, DungeonNode,
                    dungeonEntrants.Value, DungeonRules.Current);
                var go = new GameObject("黑锅寨 / " + DungeonNode.name);
                go.transform.position = Origin;
                dungeonScene = go.AddComponent<DungeonScene>();
                dungeonScene.Build(this, DungeonLayout);
            } catch (Exception e) { Debug.LogError("DUNGEON_MAP_ERROR " + e.Message);
                // Clients only log the error; only the server sets the shared notice.
                if (IsServer) dungeonNotice.Value = "地图生成失败"; }
        }
        private void DisposeDungeonScene()
        {
            DespawnDungeonPractice();
            if (dungeonScene != null) { dungeonScene.gameObject.SetActive(false); Destroy(dungeonScene.gameObject); }
            // Resetting the key makes the next RefreshDungeonScene call rebuild the scene.
            DungeonLayout = null; renderedDungeon = "";
        }
    }
}
