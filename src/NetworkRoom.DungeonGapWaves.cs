using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace LabScavs {
public sealed partial class NetworkRoom : NetworkBehaviour {
    /// <summary>
    /// Server-only removal by id: takes the first wave with a matching Id, drops it from
    /// dungeonGapWaves and tells clients to end it, returning false on a client or when no wave has
    /// that id.
    /// </summary>
    public bool RemoveDungeonGapWaveServer(int id) {
        if (!IsServer) return false;
        var wave = dungeonGapWaves.FirstOrDefault(w => w.Id == id);
        if (wave == null) return false;
        dungeonGapWaves.Remove(wave);
        wave.pendingAllowed = null;
        // The end RPC carries the wave's own Epoch, so a client destroys only a view that was cued
        // in that same epoch; an unspawned room sends nothing and only the server list changes.
        if (IsSpawned) DungeonGapWaveEndRpc(id, wave.Epoch);
        return true;
    }
    public void ClearDungeonGapWavesServer() {
        if (!IsServer) return;
        // Iterates a ToArray snapshot because each RemoveDungeonGapWaveServer call removes from
        // dungeonGapWaves, and changing a List while enumerating it throws.
        foreach (var wave in dungeonGapWaves.ToArray()) RemoveDungeonGapWaveServer(wave.Id);
    }
    public void ClearDungeonGapWaveViews() {
        // Local view cleanup with no server check, so it runs on any peer; snapshotting the values
        // lets the dictionary be cleared after every GameObject is queued for destruction, and
        // entries already destroyed by Unity are skipped.
        foreach (var view in dungeonGapWaveViews.Values.ToArray()) if (view != null) Destroy(view.gameObject);
        dungeonGapWaveViews.Clear();
    }
    internal void ForgetDungeonGapWaveView(int id, DungeonGapWaveView view) {
        // Removes the entry only when it still points at this exact view, so an old view for an id
        // that a later cue has replaced cannot unregister the newer view.
        if (dungeonGapWaveViews.TryGetValue(id, out var current) && current == view) dungeonGapWaveViews.Remove(id);
    }
    [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
    void DungeonGapWaveCueRpc(int id, Vector3 center, Vector3 direction, float radius, float speed, float thickness, float gap, double release, int epoch) {
        // A cue is ignored unless the room is spawned, in Dungeon combat and in the epoch it was
        // sent for, and it is skipped on a device with no graphics, where nothing would be drawn.
        if (!IsSpawned || Mode != GameMode.Dungeon || Phase != RoomPhase.Combat || Epoch != epoch || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // A repeated cue for the same id replaces the earlier view instead of leaving two on
        // screen.
        if (dungeonGapWaveViews.Remove(id, out var previous) && previous != null) Destroy(previous.gameObject);
        var view = new GameObject("Elder fixed-gap magic wave").AddComponent<DungeonGapWaveView>();
        view.Initialize(this, id, center, direction, new DungeonGapWaveSettings(0f, radius, speed, thickness, gap), release, epoch);
        dungeonGapWaveViews[id] = view;
    }
    [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
    void DungeonGapWaveStartRpc(int id, double started, int epoch) {
        // Starting needs a registered, live view whose epoch matches both the RPC and the room, so
        // a start that arrives late for an earlier epoch's wave does nothing.
        if (IsSpawned && Mode == GameMode.Dungeon && Phase == RoomPhase.Combat && Epoch == epoch && dungeonGapWaveViews.TryGetValue(id, out var view) && view != null && view.Epoch == epoch) view.StartWave(started);
    }
    [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
    void DungeonGapWaveEndRpc(int id, int epoch) {
        // Checks the view's epoch rather than the room phase, so an end still removes its view
        // after combat has ended, while an end stamped with an older epoch leaves a newer view
        // with the same id alone.
        if (!dungeonGapWaveViews.TryGetValue(id, out var view) || view == null || view.Epoch != epoch) return;
        dungeonGapWaveViews.Remove(id);
        Destroy(view.gameObject);
    }
    public int DungeonPracticeMaxHealth => DungeonRules.Current.practice.maxHealth;
    public float DungeonPracticeRespawnSeconds => DungeonRules.Current.practice.respawnSeconds;
    /// <summary>
    /// Practice is allowed only at a service node during the DungeonService phase, with no map
    /// transition, pending save or pending outcome, and only in the Service, CampVote or RouteVote
    /// stage.
    /// </summary>
    public bool DungeonCanPractice => Mode == GameMode.Dungeon && DungeonIsServiceNode && !DungeonMapTransitioning && !dungeonSavePending && dungeonPendingEnd == DungeonOutcome.None && Phase == RoomPhase.DungeonService
        && (DungeonStage == DungeonStage.Service || DungeonStage == DungeonStage.CampVote || DungeonStage == DungeonStage.RouteVote);
    public bool IsDungeonPracticeDummy(TrainingDummy dummy) {
        // The practice dummy is recognised by the network id stored in dungeonPracticeId;
        // DespawnDungeonPractice sets that to ulong.MaxValue when no dummy exists.
        return dummy != null && dummy.IsSpawned && dummy.Room == this && dummy.NetworkObjectId == dungeonPracticeId.Value;
    }
    bool SpawnDungeonPractice() {
        if (dungeonPracticePrefab == null || DungeonLayout == null) return false;
        var tuning = dungeonPracticePrefab.GetComponent<TrainingDummy>().Tuning;
        var dry = new List<Vector3>();
        // Collects the world position of every dry layout cell, row by row, as spawn candidates.
        for (var row = 0; row < DungeonLayout.rows; row++) for (var column = 0; column < DungeonLayout.columns; column++) if (DungeonLayout.Dry(column, row)) dry.Add(Origin + DungeonLayout.Position(column, row));
        // Tries candidates nearest the room origin first; a cell 3 units away is tested before one
        // 5 units away.
        foreach (var candidate in dry.OrderBy(p => (p - Origin).sqrMagnitude)) {
            // Skips cells closer than twice the map spawn spacing to the service point, and cells
            // where no placement for the dummy's body radius is found.
            if (Vector3.Distance(candidate, Origin + DungeonLayout.service) < DungeonRules.Current.map.spawnSpacing * 2f || !FindDungeonPlacement(candidate, tuning.dummyBodyRadius, 0, out var point, 0f)) continue;
            // Rejects the point when a capsule the size of the dummy body overlaps any non-trigger
            // collider on the combat mask.
            if (Physics.CheckCapsule(
                point + Vector3.up * tuning.dummyBodyRadius,
                point + Vector3.up * (tuning.dummyBodyHeight - tuning.dummyBodyRadius),
                tuning.dummyBodyRadius,
                tuning.combatMask,
                QueryTriggerInteraction.Ignore))
                continue;
            var dummy = Instantiate(dungeonPracticePrefab, point, Quaternion.identity).GetComponent<TrainingDummy>();
            // Scoping, SetRoom and the Spawn call come before the id is recorded and ServerReset
            // runs, so the dummy is tied to this room before it exists on the network.
            directory?.Scope(dummy.NetworkObject, Code);
            dummy.SetRoom(this);
            dummy.NetworkObject.Spawn();
            dungeonPracticeId.Value = dummy.NetworkObjectId;
            dummy.ServerReset();
            return true;
        }
        // Returns false when no dry cell passes every test; nothing is spawned and
        // dungeonPracticeId is left unchanged.
        return false;
    }
    void DespawnDungeonPractice() {
        if (!IsServer) return;
        // The stored id is reset even when the object was already gone, so IsDungeonPracticeDummy
        // stops matching.
        if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(dungeonPracticeId.Value, out var dummy) && dummy.IsSpawned) dummy.Despawn();
        dungeonPracticeId.Value = ulong.MaxValue;
    }
    bool TryDungeonContinue(RoomMember peer) {
        // Continuing is refused for peers outside this room, peers who have exited, while a save
        // or end is pending, or outside the Loot, Service and FinalLoot stages.
        if (!IsServer || peer == null || peer.Room != this || peer.DungeonExited || dungeonSavePending || dungeonPendingEnd != DungeonOutcome.None ||
            (DungeonStage != DungeonStage.Loot && DungeonStage != DungeonStage.Service && DungeonStage != DungeonStage.FinalLoot)) return false;
        // Returns true only when the peer actually changes from not ready to ready.
        if (peer.DungeonReady) return false;
        peer.DungeonSetReady(true);
        return true;
    }
    void TickDungeonExit() {
        if (!IsServer || !DungeonExitOpen ||
            (DungeonStage != DungeonStage.Loot && DungeonStage != DungeonStage.Service && DungeonStage != DungeonStage.FinalLoot)) return;
        // Living, non-exited, not-ready peers whose body overlaps the exit zone are readied
        // automatically.
        foreach (var peer in DungeonMembers) if (peer.Health > 0 && !peer.DungeonExited && !peer.DungeonReady && DungeonBodyAtExit(peer)) {
            // Key example: playerId "p1" in Loot with no camp decision gives "p1/Loot/False"; each
            // peer is auto-readied once per stage and camp state, so un-readying while still
            // standing at the exit does not ready them again.
            var key = peer.Character.playerId + "/" + DungeonStage + "/" + peer.DungeonCampDecided;
            if (!dungeonExitReadied.Contains(key) && TryDungeonContinue(peer)) dungeonExitReadied.Add(key);
        }
    }
    void ResetDungeonCampExitRetry() {
        // Clears the "id/Service/True" keys of camp-decided peers so that standing at the exit
        // during Service can ready them again.
        foreach (var peer in DungeonMembers.Where(p => p.DungeonCampDecided)) dungeonExitReadied.Remove(
            peer.Character.playerId + "/" + DungeonStage.Service + "/True");
    }
    bool DungeonBodyAtExit(RoomMember peer) {
        var collider = peer.GetComponent<Collider>();
        if (collider == null || !collider.enabled || !CombatGeometry.TryPhysicalFootprint(
            collider, out var bodyCenter, out var bodyRadius)) return false;
        // Falls back to world forward when the exit direction is nearly zero, so the projections
        // below stay defined.
        var direction = DungeonLayout.exitDirection.sqrMagnitude > 0.001f ? DungeonLayout.exitDirection.normalized : Vector3.forward;
        var local = bodyCenter - Origin - DungeonLayout.exit;
        // Lateral and forward give the distance from the body center to a rectangle exitWidth wide
        // and exitTriggerDepth deep around the exit; with width 4, lateral offset 3 gives 3 - 2 =
        // 1.
        var lateral = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(local, Vector3.Cross(Vector3.up, direction))) -
            DungeonRules.Current.presentation.exitWidth * 0.5f);
        var forward = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(local, direction)) - DungeonRules.Current.practice.exitTriggerDepth * 0.5f);
        // The body circle touches the rectangle when that distance is within its radius; a gap of
        // 1 against radius 0.6 fails, and the collider must also span the floor-to-exitHeight
        // band.
        return lateral * lateral + forward * forward <= bodyRadius * bodyRadius &&
               collider.bounds.min.y <= Origin.y + DungeonRules.Current.presentation.exitHeight &&
               collider.bounds.max.y >= Origin.y;
    }
    public void LaunchGoblinMissile(NetworkGoblin source, Vector3 direction, Vector3 destination, float range, float speed,
        float radius, DamageResult damage, float explosion, int burn, string skillId = "", int tarWarning = -1) {
        // Launches are refused outside combat, for a dead or foreign goblin, or at zero speed.
        if (!IsServer || Phase != RoomPhase.Combat || source == null || source.Room != this || source.Health <= 0 || speed <= 0f) return;
        // Flattens the aim onto the ground plane; a purely vertical aim leaves almost no vector
        // and the launch is dropped.
        direction = Vector3.ProjectOnPlane(direction, Vector3.up);
        if (direction.sqrMagnitude < 0.00001f) return;
        direction.Normalize();
        var origin = source.transform.position + Vector3.up * source.Tuning.attackHeight;
        // Explosive missiles travel the flat distance to their destination, so a target 6 away
        // with range 10 blasts after 6; others fly the full range.
        var travel = explosion > 0f ? Vector3.ProjectOnPlane(destination - source.transform.position, Vector3.up).magnitude : range;
        var missile = new GoblinMissile { id = ++dungeonMissileSequence, source = source.NetworkObjectId, epoch = Epoch, position = origin,
            direction = direction, remaining = travel, speed = speed, radius = radius, damage = damage, explosion = explosion, burn = burn,
            tarWarning = tarWarning };
        var spell = GoblinData.Current.Skill(skillId);
        // Ground fire is captured at launch, not on impact, and only for an explosive
        // tarGroundFire goblin whose spell leaves fire.
        if (explosion > 0f && source.Definition.tarGroundFire && spell != null && spell.leavesGroundFire &&
            TryCaptureDungeonFireSourceServer(source, skillId, out var fireSource)) {
            missile.groundFireCaptured = true;
            missile.fireSource = fireSource;
            missile.fireSettings = new DungeonFireAreaSettings(spell.groundFireDuration, spell.groundFireTickSeconds, spell.groundFireBurnStacks);
        }
        dungeonMissiles.Add(missile);
        // Clients get the launch server time and epoch so their view can place the missile on the
        // same path.
        DungeonMissileRpc(missile.id, origin, direction, travel, speed, radius, explosion > 0f, damage.Kind == DamageKind.Magic,
            NetworkManager.ServerTime.Time, Epoch);
    }
    void TickDungeonMissiles() {
        if (dungeonMissiles.Count == 0) return;
        // Collision tuning comes from the first member's player component; with no members,
        // missiles are kept but do not move.
        var tuning = Members.FirstOrDefault()?.GetComponent<NetworkPlayer>().Tuning;
        if (tuning == null) return;
        // Iterates a snapshot because EndDungeonMissile removes from dungeonMissiles.
        foreach (var missile in dungeonMissiles.ToArray()) {
            // A phase change or new epoch ends the missile without impact.
            if (Phase != RoomPhase.Combat || Epoch != missile.epoch) { EndDungeonMissile(missile, false); continue; }
            // Movement this frame is capped by what remains: speed 12 over 0.05 s gives 0.6, but
            // only 0.4 is used if 0.4 remains.
            var step = Mathf.Min(missile.remaining, missile.speed * Time.deltaTime);
            var hit = false;
            NetworkObject target = null;
            foreach (var contact in CombatGeometry.ProjectileContacts(missile.position, missile.radius, missile.direction, step, tuning,
                null, CombatUnits.All(this).Select(n => n.GetComponent<Collider>()), true).OrderBy(c => c.Item2).ThenBy(c => c.Item1.GetInstanceID())) {
                var collider = contact.Item1;
                // Ignores colliders whose top is below the missile's bottom.
                if (collider.bounds.max.y <= missile.position.y - missile.radius) continue;
                if (CombatTargets.IsTarget(collider)) {
                    // Explosive missiles pass through units, as do foreign, dead or NPC-team
                    // units; any other non-target collider stops the missile.
                    if (missile.explosion > 0f || CombatUnits.Room(collider) != this || CombatUnits.Health(collider) <= 0 || CombatUnits.Team(collider) == NpcTeam) continue;
                    target = collider.GetComponent<NetworkObject>();
                }
                // Shortens the step to the first contact so the missile stops at it.
                step = contact.Item2; hit = true; break;
            }
            missile.position += missile.direction * step;
            missile.remaining -= step;
            NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(missile.source, out var goblinObject);
            // Only a direct hit on a target deals damage; burn is added when the target survives
            // and the missile carries burn.
            if (hit && target != null && GoblinCombat.Damage(this, goblinObject, target, missile.damage, missile.epoch) &&
                CombatUnits.Health(target) > 0 && missile.burn > 0) target.GetComponent<NetworkControl>()?.BurnGoblinServer(this, missile.source, missile.burn);
            if (hit || missile.remaining <= 0.00001f) {
                // The blast and ground fire happen only when an explosive missile uses up its
                // travel; stopping on a blocking collider ends it without them.
                if (missile.explosion > 0f && !hit) {
                    foreach (var unit in CombatUnits.All(this).Where(n => CombatUnits.Team(n) != NpcTeam).ToArray()) {
                        var collider = unit.GetComponent<Collider>(); var to = unit.transform.position - missile.position; to.y = 0f;
                        // A unit exactly at the blast center gets an arbitrary direction so the
                        // full-circle sector test still works.
                        if (to.sqrMagnitude <= 0.00001f) to = Vector3.forward;
                        // Damages each non-NPC unit inside the explosion radius that has a clear
                        // path from the blast point.
                        if (CombatGeometry.TrySectorContact(missile.position, to, collider, missile.explosion, 360f, out var contact) &&
                            CombatGeometry.ClearPath(missile.position, contact, collider, tuning, null, true)) {
                            GoblinCombat.Damage(this, goblinObject, unit, missile.damage, missile.epoch);
                            if (CombatUnits.Health(unit) > 0) unit.GetComponent<NetworkControl>()?.BurnGoblinServer(this, missile.source, missile.burn);
                        }
                    }
                    if (missile.groundFireCaptured) TryCreateDungeonFireAreaServer(missile.fireSource, missile.position,
                        missile.explosion, missile.fireSettings, NetworkManager.ServerTime.Time);
                }
                // Impact is false only for an explosive missile that hit something, so its end
                // message carries a radius of 0 and no blast is shown.
                EndDungeonMissile(missile, !hit || missile.explosion <= 0f);
            }
        }
    }
    /// <summary>
    /// Ends a missile: removes it, clears its tar warning and, when spawned, sends the end
    /// position, blast radius and epoch to clients.
    /// </summary>
    void EndDungeonMissile(GoblinMissile missile, bool impact) {
        dungeonMissiles.Remove(missile);
        EndDungeonTarWarning(missile.tarWarning);
        if (IsSpawned) DungeonMissileEndRpc(missile.id, missile.position,
            impact ? missile.explosion : 0f, NetworkManager.ServerTime.Time, missile.epoch);
    }
    void ClearDungeonMissiles() {
        // Destroys this peer's missile views and warning markers, then, only on a spawned server,
        // ends each live missile so clients are told.
        foreach (var view in dungeonMissileViews.Values) if (view != null) Destroy(view.gameObject);
        dungeonMissileViews.Clear();
        foreach (var marker in dungeonWarnings) if (marker != null) Destroy(marker);
        dungeonWarnings.Clear();
        foreach (var missile in dungeonMissiles.ToArray()) if (IsSpawned && IsServer) EndDungeonMissile(missile, false);
        dungeonMissiles.Clear();
        ClearDungeonTarWarnings();
    }
    public void DungeonWarning(Vector3 point, float radius, double until) {
        if (IsServer) DungeonWarningRpc(point, radius, until, Epoch);
    }
    public void DungeonFireWarning(Vector3 point, float radius, double until) {
        if (IsServer) DungeonFireWarningRpc(point, radius, until, Epoch);
    }
    [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
    void DungeonFireWarningRpc(Vector3 point, float radius, double until, int epoch) {
        if (Epoch != epoch || Phase != RoomPhase.Combat || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        var color = DungeonRules.Current.presentation.fireAreaColor;
        // The fire area color is read as four components in red, green, blue, alpha order.
        var warning = DungeonVisuals.Range(point, Vector3.forward, radius, 360f, DungeonRules.Current.presentation.telegraphWidth,
            new Color(color[0], color[1], color[2], color[3]));
        warning.name = "NPC red fire area warning";
        dungeonWarnings.Add(warning.gameObject);
        // The marker lives until the server time in until, with a 0.01 s floor so an expired
        // warning vanishes at once.
        Destroy(warning.gameObject, Mathf.Max(0.01f, (float)(until - NetworkManager.ServerTime.Time)));
    }
    [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
    void DungeonWarningRpc(Vector3 point, float radius, double until, int epoch) {
        // Unlike the fire warning, this one checks only batch mode and epoch, not the room phase.
        if (UnityEngine.Application.isBatchMode || Epoch != epoch) return;
        var warning = DungeonVisuals.Range(point, Vector3.forward, radius, 360f, DungeonRules.Current.presentation.telegraphWidth, new Color(1f, 0.5f, 0.1f));
        dungeonWarnings.Add(warning.gameObject);
        Destroy(warning.gameObject, Mathf.Max(0.01f, (float)(until - NetworkManager.ServerTime.Time)));
    }
}
}
