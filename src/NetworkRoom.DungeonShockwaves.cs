/*
 * Runs the dungeon's server-side shockwave simulation and the client visuals for shockwaves and
 * goblin missiles. It also plans spawn points for an encounter so that units do not overlap. The
 * server creates a wave with TryQueueDungeonShockwaveServer or TryEmitDungeonShockwaveServer and
 * advances it in TickDungeonShockwavesServer. It deletes the wave with
 * RemoveDungeonShockwaveServer, which also tells clients to drop the view. Clients keep views
 * keyed by id in dungeonShockwaveViews and dungeonMissileViews; cue RPCs create them and end RPCs
 * destroy them. Waves and most RPCs carry the room Epoch, and work from a stale epoch is dropped.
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
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonMissileRpc(int id, Vector3 start, Vector3 direction, float distance, float speed, float radius, bool tar, bool fire, double started, int epoch)
        {
            // Instances with no graphics device skip all visuals.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // Skips stale epochs and missiles whose flight has already ended; e.g. started 10,
            // distance 12 and speed 8 end at 11.5 server time.
            if (Epoch != epoch || Phase != RoomPhase.Combat || NetworkManager.ServerTime.Time >= started + distance / speed) return;
            var projectile = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            projectile.name = tar ? "Tar fire jar" : fire ? "Goblin straight fire bolt" : "Goblin arrow";
            // The sphere is only visual, so its collider is disabled at once and then destroyed,
            // keeping it out of physics until Destroy takes effect.
            projectile.GetComponent<Collider>().enabled = false; Destroy(projectile.GetComponent<Collider>());
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { color = fire ? new Color(1, .3f, .05f) : new Color(.8f, .65f, .3f) };
            projectile.GetComponent<Renderer>().sharedMaterial = material;
            projectile.AddComponent<DungeonMaterialLifetime>().Material = material;
            projectile.transform.position = start;
            // The radius is scaled by two because the primitive sphere's scale sets its diameter.
            projectile.transform.localScale = Vector3.one * radius * 2f;
            var view = projectile.AddComponent<DungeonMissileVisual>();
            view.Configure(this, start, direction, distance, speed, tar, started);
            // Registered by id so DungeonMissileEndRpc can find and destroy it.
            dungeonMissileViews[id] = view;
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonMissileEndRpc(int id, Vector3 position, float radius, double endedAt, int epoch)
        {
            // The flight view is removed before the phase and epoch checks, so it is cleared even
            // for an older epoch.
            if (dungeonMissileViews.Remove(id, out var view) && view != null) Destroy(view.gameObject);
            if (Phase != RoomPhase.Combat || Epoch != epoch) return;
            // Time left to show the impact area; e.g. endedAt 10, impact seconds 1.5 and server
            // time 10.4 leave 1.1 seconds, while late messages give zero or less and draw nothing.
            float remaining = (float)(endedAt + DungeonRules.Current.presentation.npcMissileImpactSeconds - NetworkManager.ServerTime.Time);
            if (radius > 0 && remaining > 0 && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                var color = DungeonRules.Current.presentation.fireAreaColor;
                // fireAreaColor is read as four components, and the 360-degree range draws a full
                // circle.
                var visual = DungeonVisuals.Range(position, Vector3.forward, radius, 360, DungeonRules.Current.presentation.telegraphWidth, new Color(color[0], color[1], color[2], color[3]));
                dungeonWarnings.Add(visual.gameObject); Destroy(visual.gameObject, remaining);
            }
        }
        /// <summary>
        /// Only the server holds wave state; callers get a copied array, and clients always get an
        /// empty one.
        /// </summary>
        public DungeonShockwaveState[] DungeonShockwaves => IsServer ? dungeonShockwaves.ToArray() : Array.Empty<DungeonShockwaveState>();
        /// <summary>
        /// Raised on the server once per target hit, after damage is applied.
        /// </summary>
        public event Action<NetworkRoom, DungeonShockwaveState, ulong> DungeonShockwaveContact;
        public bool TryQueueDungeonShockwaveServer(NetworkGoblin source, Vector3 center, DungeonShockwaveSettings settings, DamageResult damage, double now, out int waveId)
        {
            waveId = -1;
            // Rejects the wave unless the server is in dungeon combat, the source is alive and in
            // this room, the settings are valid, time, damage and center are finite, damage is
            // positive and the center is clear in the layout.
            if (!IsServer || !IsSpawned || Mode != GameMode.Dungeon || Phase != RoomPhase.Combat || source == null || !source.IsSpawned || source.Room != this || source.Health <= 0 || !settings.Valid || !double.IsFinite(now) || !float.IsFinite(damage.RawAmount) || damage.RawAmount <= 0 || !float.IsFinite(center.x) || !float.IsFinite(center.y) || !float.IsFinite(center.z) || DungeonLayout == null || !DungeonLayout.Clear(center - Origin)) return false;
            // The serial is pre-incremented, so each queued wave gets a fresh id in this room.
            var wave = new DungeonShockwaveState(++dungeonShockwaveSerial, source, center, settings, damage, now, Epoch);
            dungeonShockwaves.Add(wave); waveId = wave.Id;
            // Clients get the release time so their view can show the delay before the wave
            // starts.
            DungeonShockwaveCueRpc(wave.Id, center, settings.Radius, settings.Speed, settings.Thickness, wave.ReleaseAt, Epoch);
            return true;
        }
        public bool TryEmitDungeonShockwaveServer(NetworkGoblin source, Vector3 center, DungeonShockwaveSettings settings, DamageResult damage, IEnumerable<ulong> excludedTargets, double now, out int waveId)
        {
            waveId = -1;
            // Only zero-delay waves can launch at once; delayed waves wait for the tick.
            if (settings.Delay != 0 || !TryQueueDungeonShockwaveServer(source, center, settings, damage, now, out waveId)) return false;
            // Copied because an out parameter cannot be used inside the lambda below.
            int emittedId = waveId;
            var wave = dungeonShockwaves.First(w => w.Id == emittedId);
            if (excludedTargets != null) wave.excluded.UnionWith(excludedTargets);
            // A launched wave skips the source checks that the tick applies to pending waves.
            wave.Launched = true; wave.Started = now;
            DungeonShockwaveStartRpc(wave.Id, now, wave.Epoch);
            return true;
        }
        public void TickDungeonShockwavesServer(double now)
        {
            if (!IsServer) return;
            // Leaving dungeon combat drops all waves, which also ends their client views.
            if (!IsSpawned || Mode != GameMode.Dungeon || Phase != RoomPhase.Combat || !double.IsFinite(now)) { ClearDungeonShockwavesServer(); return; }
            // Attack height and path tuning come from the first member's player; with no members,
            // all waves are cleared.
            var tuning = Members.FirstOrDefault()?.GetComponent<NetworkPlayer>().Tuning; if (tuning == null) { ClearDungeonShockwavesServer(); return; }
            // Iterates a copy because removals change the list during the loop.
            foreach (var wave in dungeonShockwaves.ToArray())
            {
                if (wave.Epoch != Epoch) { RemoveDungeonShockwaveServer(wave.Id); continue; }
                // sourceObject may be null once the source despawns; launched waves keep
                // travelling and pass it as is to the damage call.
                NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(wave.SourceId, out var sourceObject);
                if (!wave.Launched)
                {
                    var source = sourceObject != null ? sourceObject.GetComponent<NetworkGoblin>() : null;
                    var control = source != null ? source.GetComponent<NetworkControl>() : null;
                    // A pending wave is dropped when its source is dead, gone, in another room,
                    // stunned or knocked back, or when the full travel time after release has
                    // already passed.
                    if (source == null || source.Health <= 0 || source.Room != this || control == null || control.Stunned || control.BeingKnockedBack || now >= wave.ReleaseAt + wave.Settings.TravelSeconds) { RemoveDungeonShockwaveServer(wave.Id); continue; }
                    if (now < wave.ReleaseAt) continue;
                    wave.Launched = true; wave.Started = now;
                    DungeonShockwaveStartRpc(wave.Id, now, wave.Epoch);
                }
                // A start time later than now ends the wave.
                if (now < wave.Started) { RemoveDungeonShockwaveServer(wave.Id); continue; }
                // The front grows linearly and stops at the radius; e.g. speed 8 gives 4 after 0.5
                // s, and radius 6 is reached after 0.75 s, when the wave is removed below.
                var front = Mathf.Min(wave.Settings.Radius, (float)(now - wave.Started) * wave.Settings.Speed);
                // Contacts are tested at attack height above the room origin, not at the queued
                // center's height.
                var center = wave.Center; center.y = Origin.y + tuning.attackHeight;
                foreach (var target in CombatUnits.All(this).ToArray())
                {
                    // Each target is hit at most once per wave, and only living room members and
                    // hounds can be hit.
                    if (wave.hits.Contains(target.NetworkObjectId) || wave.excluded.Contains(target.NetworkObjectId) || CombatUnits.Health(target) <= 0 || target.GetComponent<RoomMember>() == null && target.GetComponent<NetworkHound>() == null) continue;
                    // Units on the source's team are spared when that team is known.
                    if (wave.SourceTeam.HasValue && CombatUnits.Team(target) == wave.SourceTeam) continue;
                    if (target.TryGetComponent<RoomMember>(out var member) && member.DungeonExited) continue;
                    var collider = target.GetComponent<Collider>();
                    // The contact test sweeps from last tick's front to this one, so a fast wave
                    // cannot pass a target between ticks, and a blocked path cancels the hit. Each
                    // observer runs in its own try block, so one that throws stops neither the
                    // others nor the tick.
                    if (DungeonShockwaveGeometry.TrySweptContact(center, collider, wave.Front, front, wave.Settings, out var contact) && CombatGeometry.ClearPath(center, contact, collider, tuning)) { wave.hits.Add(target.NetworkObjectId); GoblinCombat.Damage(this, sourceObject, target, wave.Damage, wave.Epoch); if (DungeonShockwaveContact != null) foreach (Action<NetworkRoom, DungeonShockwaveState, ulong> observer in DungeonShockwaveContact.GetInvocationList()) { try { observer(this, wave, target.NetworkObjectId); } catch (Exception) { Debug.LogWarning("Shockwave observer failed."); } } }
                }
                // The front is stored for the next tick's sweep.
                wave.Front = front; if (front >= wave.Settings.Radius) RemoveDungeonShockwaveServer(wave.Id);
            }
        }
        public void CancelPendingDungeonShockwavesServer(ulong sourceId)
        {
            // Only pending waves are cancelled; travelling waves continue.
            if (IsServer) foreach (var wave in dungeonShockwaves.Where(w => w.SourceId == sourceId && !w.Launched).ToArray()) RemoveDungeonShockwaveServer(wave.Id);
        }
        public bool RemoveDungeonShockwaveServer(int waveId)
        {
            if (!IsServer) return false; var wave = dungeonShockwaves.FirstOrDefault(w => w.Id == waveId); if (wave == null) return false;
            // Frees the coordination danger entry held under this wave's id and epoch; the end RPC
            // is sent only while the object is spawned.
            dungeonShockwaves.Remove(wave); goblinCoordination?.ReleaseWaveDanger(wave.Id, wave.Epoch); if (IsSpawned) DungeonShockwaveEndRpc(wave.Id, wave.Epoch); return true;
        }
        public void ClearDungeonShockwavesServer() { if (IsServer) foreach (var wave in dungeonShockwaves.ToArray()) RemoveDungeonShockwaveServer(wave.Id); }
        /// <summary>
        /// Client-side reset that destroys every shockwave view regardless of epoch.
        /// </summary>
        public void ClearDungeonShockwaveViews() { foreach (var view in dungeonShockwaveViews.Values.ToArray()) if (view != null) Destroy(view.gameObject); dungeonShockwaveViews.Clear(); }
        /// <summary>
        /// Removes the entry only when it still points at this view, so a replaced view cannot
        /// unregister the newer one under the same id.
        /// </summary>
        internal void ForgetDungeonShockwaveView(int id, DungeonShockwaveView view) { if (dungeonShockwaveViews.TryGetValue(id, out var current) && current == view) dungeonShockwaveViews.Remove(id); }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonShockwaveCueRpc(int id, Vector3 center, float radius, float speed, float thickness, double release, int epoch)
        {
            if (!IsSpawned || Phase != RoomPhase.Combat || Epoch != epoch || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // A repeated cue for the same id replaces the existing view.
            if (dungeonShockwaveViews.Remove(id, out var current) && current != null) Destroy(current.gameObject);
            var view = new GameObject("Delayed brute outward shockwave").AddComponent<DungeonShockwaveView>();
            // The view gets the release time directly, so its settings carry a delay of 0.
            view.Initialize(this, id, center, new DungeonShockwaveSettings(0, radius, speed, thickness), release, epoch); dungeonShockwaveViews[id] = view;
        }

        /// <summary>
        /// Starts the view at the server's start time; ignored when the view is missing or from
        /// another epoch.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonShockwaveStartRpc(int id, double started, int epoch) { if (dungeonShockwaveViews.TryGetValue(id, out var view) && view != null && view.Epoch == epoch) view.StartWave(started); }
        /// <summary>
        /// Ends only a view from the matching epoch, so an old end message cannot remove a newer
        /// wave's view.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonShockwaveEndRpc(int id, int epoch) { if (dungeonShockwaveViews.TryGetValue(id, out var view) && view != null && view.Epoch == epoch) { dungeonShockwaveViews.Remove(id); Destroy(view.gameObject); } }

        public bool TryPlanDungeonEncounter(string[][] groups, out Vector3[][] placements)
        {
            // placements is shaped like groups even when planning fails, and is null when groups
            // is null.
            placements = groups?.Select(g => new Vector3[g.Length]).ToArray();
            // Each group of unit names must match one layout group anchor.
            if (!IsServer || groups == null || DungeonLayout == null || groups.Length != DungeonLayout.groups.Length) return false;
            var rules = DungeonRules.Current; var requests = new List<InitialSpawnRequest>();
            for (int group = 0; group < groups.Length; group++) for (int member = 0; member < groups[group].Length; member++)
            {
                var unit = GoblinData.Current.Unit(groups[group][member]); if (unit == null) return false;
                var request = new InitialSpawnRequest { group = group, member = member, radius = unit.BodyRadius, center = Origin + DungeonLayout.groups[group] };
                // A unit with no legal candidate makes the whole plan fail.
                request.candidates = InitialSpawnCandidates(request, rules).ToArray(); if (request.candidates.Length == 0) return false; requests.Add(request);
            }
            // Large bodies and units with few candidates go first to prune the search early; group
            // and member keep the order fixed.
            var ordered = requests.OrderByDescending(r => r.radius).ThenBy(r => r.candidates.Length).ThenBy(r => r.group).ThenBy(r => r.member).ToArray();
            // One budget counts every candidate tried across the whole backtracking search.
            int budget = rules.ai.initialSpawnSearchBudget;
            bool Assign(int index)
            {
                if (index == ordered.Length) return true; var request = ordered[index];
                foreach (var candidate in request.candidates)
                {
                    if (--budget < 0) return false; bool legal = true;
                    // Rejects a candidate closer horizontally to a placed unit than their summed
                    // radii; e.g. radii 0.5 and 0.7 give 1.44 squared, so points 1.1 apart (1.21)
                    // overlap.
                    for (int i = 0; i < index; i++) if (Vector3.ProjectOnPlane(candidate - ordered[i].point, Vector3.up).sqrMagnitude < (request.radius + ordered[i].radius) * (request.radius + ordered[i].radius)) { legal = false; break; }
                    if (!legal) continue; request.point = candidate;
                    // If deeper placement fails, the loop tries this unit's next candidate.
                    if (Assign(index + 1)) return true;
                }
                return false;
            }
            // Results are written back by the original group and member index.
            if (!Assign(0)) return false; foreach (var request in requests) placements[request.group][request.member] = request.point; return true;
        }
        private IEnumerable<Vector3> InitialSpawnCandidates(InitialSpawnRequest request, DungeonRulesData rules)
        {
            var points = new List<Vector3>();
            // Spiral candidates turn by a fixed angle per step, offset by member index, and their
            // distance grows with the square root of the step; e.g. step 4 with spacing 1.5 sits 3
            // units out.
            for (int i = 0; i < rules.ai.rallyPlacementAttempts; i++) { float angle = (i + request.member) * 137.50777f, distance = Mathf.Sqrt(i) * rules.map.spawnSpacing; var p = request.center + Quaternion.Euler(0, angle, 0) * Vector3.forward * distance; p.y = rules.map.spawnHeight; if (InitialSpawnPointLegal(p, request, rules)) points.Add(p); }
            var dryPoints = new List<Vector3>();
            for (int row = 0; row < DungeonLayout.rows; row++) for (int column = 0; column < DungeonLayout.columns; column++) if (DungeonLayout.Dry(column, row)) { var p = Origin + DungeonLayout.Position(column, row); p.y = rules.map.spawnHeight; dryPoints.Add(p); }
            // Dry layout cells come nearest first, ties going to larger x and then larger z; each
            // must be legal and at least 3 units (squared 9) horizontally from every kept point.
            foreach (var point in dryPoints.OrderBy(p => Vector3.ProjectOnPlane(p - request.center, Vector3.up).sqrMagnitude).ThenBy(p => -p.x).ThenBy(p => -p.z)) if (points.Count < rules.ai.initialSpawnCandidateLimit && InitialSpawnPointLegal(point, request, rules) && !points.Any(existing => Vector3.ProjectOnPlane(point - existing, Vector3.up).sqrMagnitude < 9)) points.Add(point);
            // The spiral loop does not check the limit, so the list is trimmed here.
            return points.Take(rules.ai.initialSpawnCandidateLimit);
        }
    }
}
