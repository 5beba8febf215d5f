/*
 * Runs the room's dungeon hazards. It builds local views for fire jars and flame devices from the
 * replicated prop list. On the server it keeps ground fire areas that burn enemies on each tick,
 * and elder goblin gap waves that grow as rings and damage units outside the gap. Server methods
 * check mode, phase, epoch and finite inputs, update the groundFire store or the dungeonGapWaves
 * list, and then call server-only RPCs that create or destroy the matching client views kept in
 * groundFireViews. RPC handlers and ticks check the epoch again, so effects from another epoch are
 * dropped. Fire areas start from a snapshot taken by TryCaptureDungeonFireSourceServer, and both
 * tick methods take the current time from their caller.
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
        /// Views are rebuilt only when the render key changes. The key is the replicated
        /// environment name, or empty outside dungeon combat and preparation, so leaving those
        /// phases removes every view and builds none. Prop changes under the same key do not cause
        /// a rebuild here.
        /// </summary>
        private void RefreshDungeonEnvironment()
        {
            var props = DungeonEnvironmentProps;
            string key = dungeonEnvironment.Value.ToString();
            if ((Mode != GameMode.Dungeon) || (Phase != RoomPhase.Combat && Phase != RoomPhase.Preparing)) key = "";
            if (key != renderedEnvironment)
            {
                // Views are deactivated before Destroy because Unity destroys objects at the end
                // of the frame, so otherwise they would stay visible and active for the rest of
                // that frame.
                foreach (var old in dungeonEnvironmentViews.Values)
                    if (old) { old.SetActive(false); Destroy(old); }
                dungeonEnvironmentViews.Clear(); renderedEnvironment = key;
                // Closed fire jars are skipped, but closed flame devices still get a view. Props
                // from another epoch are skipped, and an empty key builds nothing.
                foreach (var p in props.Where(p =>
                    (!p.closed || p.kind == 1) &&
                    p.epoch == Epoch && key.Length > 0))
                {
                    var r = DungeonRules.Current.environment;
                    var obj = GameObject.CreatePrimitive(p.kind == 0 ?
                        PrimitiveType.Cube : PrimitiveType.Cylinder);
                    obj.name = p.kind == 0 ? "Destructible fire jar" : "Closable flame device";
                    // A primitive's pivot is at its centre, so it is raised by half its height to
                    // stand on the prop position.
                    obj.transform.position = p.position + Vector3.up *
                        (p.kind == 0 ? r.barrelHeight * .5f : r.flameHeight * .5f);
                    // A Unity cube is one unit tall and a cylinder is two, so the cylinder's Y
                    // scale is halved. For example, a flameHeight of 2 gives a scale of 1, which
                    // makes a column 2 units tall centred 1 unit up.
                    obj.transform.localScale = p.kind == 0 ?
                        new(r.barrelWidth, r.barrelHeight, r.barrelWidth) :
                        new(r.flameWidth, r.flameHeight * .5f, r.flameWidth);
                    // Only fire jars stay hittable, through an ArenaCrate keyed by the prop index.
                    // Flame devices lose their collider, so physics queries do not find them.
                    if (p.kind == 0) obj.AddComponent<ArenaCrate>().Configure(this, p.index);
                    else { obj.GetComponent<Collider>().enabled = false; Destroy(obj.GetComponent<Collider>()); }
                    var rend = obj.GetComponent<Renderer>();
                    // Headless builds (Null graphics device) skip Shader.Find and material
                    // creation and only hide the renderer.
                    if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    {
                        // Each view owns a disposable material instance.
                        var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                        rend.sharedMaterial = m;
                        obj.AddComponent<DungeonMaterialLifetime>().Material = m;
                        // Jars use the barrel colour. Devices use the fire-area colour in phase 1,
                        // the warning colour in phase 0 and the rest colour in any other phase.
                        m.color = p.kind == 0 ? ColorFrom(r.barrelColor) :
                            ColorFrom(p.phase == 1 ? DungeonRules.Current.presentation.fireAreaColor : p.phase == 0 ? r.warningColor : r.restColor);
                        // Only a device in phase 0 gets a full 360-degree ring at flameRadius. The
                        // ring is parented with its world position kept, so it goes away with the
                        // device view.
                        if (p.kind == 1 && p.phase == 0)
                        {
                            var line = DungeonVisuals.Range(p.position, Vector3.forward, r.flameRadius, 360,
                                DungeonRules.Current.presentation.telegraphWidth, ColorFrom(r.warningColor));
                            line.name = "Flame device warmup boundary"; line.transform.SetParent(obj.transform, true);
                            CombatEffectMaterial.Apply(line);
                        }
                    }
                    else rend.enabled = false;
                    dungeonEnvironmentViews[p.index] = obj;
                }
            }
        }
        /// <summary>
        /// Needs at least four floats in RGBA order; a shorter array throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static Color ColorFrom(float[] c) => new(c[0], c[1], c[2], c[3]);
        /// <summary>
        /// Draws one IMGUI label per jar or device. It uses the same closed and epoch filter as the
        /// views, but it does not check the phase or the render key.
        /// </summary>
        public void DrawDungeonEnvironmentLabels(Camera camera, RoomMember peer,
            float scale, string selected, GUIStyle style)
        {
            var r = DungeonRules.Current.environment;
            foreach (var p in DungeonEnvironmentProps.Where(p =>
                (!p.closed || p.kind == 1) && p.epoch == Epoch))
            {
                var screen = camera.WorldToScreenPoint(p.position + Vector3.up * r.labelHeight);
                // A depth of zero or less means the point is behind the camera, where the
                // projected x and y would land mirrored on the screen.
                if (screen.z <= 0) continue;
                // The prop whose Id equals selected is drawn in yellow. The previous GUI colour is
                // restored afterwards so later IMGUI calls are unaffected.
                var old = GUI.color; GUI.color = selected == p.Id ? Color.yellow : Color.white;
                // Jar labels include p.hits. Device labels show a state chosen first by closed and
                // then by phase 1, 0 or other, and get the interact-key prefix only when the
                // device is selected.
                string text = p.kind == 0 ?
                    "火罐 · " + p.hits + "次攻击" :
                    (selected == p.Id ? "[F] 关闭 · " : "") +
                    "喷火机关 · " + (p.closed ? "已关闭" : p.phase == 1 ? "喷火" : p.phase == 0 ? "预热" : "冷却");
                // Screen Y runs from the bottom and GUI Y from the top, so Y is flipped with
                // Screen.height. Both axes are divided by the UI scale, and the 200 by 28 rect is
                // centred horizontally with its top 20 units above the point.
                UiTheme.DrawText(new Rect(screen.x / scale - 100,
                    (Screen.height - screen.y) / scale - 20, 200, 28), text, style);
                GUI.color = old;
            }
        }
        /// <summary>
        /// A ring that only shows a burst, sent by the server. Clients in another epoch, outside
        /// combat or without graphics ignore it.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonEnvironmentBurstRpc(
            Vector3 point, float radius, int epoch)
        {
            if (epoch != Epoch || Phase != RoomPhase.Combat ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            var rules = DungeonRules.Current;
            var line = DungeonVisuals.Range(point, Vector3.forward, radius, 360,
                rules.presentation.telegraphWidth,
                ColorFrom(rules.presentation.fireAreaColor));
            line.name = "Fire jar actual explosion";
            CombatEffectMaterial.Apply(line);
            dungeonWarnings.Add(line.gameObject);
            Destroy(line.gameObject, rules.environment.burstSeconds);
        }
        /// <summary>
        /// Only the server has the real ground fire state; clients get an empty array.
        /// </summary>
        public DungeonFireAreaState[] DungeonFireAreas => IsServer ?
            groundFire.Areas : Array.Empty<DungeonFireAreaState>();
        /// <summary>
        /// Counts only views whose Unity objects still exist, so destroyed entries that are still
        /// in the dictionary are not counted.
        /// </summary>
        public int DungeonFireAreaViewCount => groundFireViews.Values.Count(v => v);
        public event Action<NetworkRoom, DungeonFireAreaState, ulong, double> DungeonGroundFireApplied;
        /// <summary>
        /// Stores the caster's id, team, definition and skill while it is alive and in combat. A
        /// fire area created later can then be credited to it and checked against the room and
        /// epoch even if the caster has died.
        /// </summary>
        public bool TryCaptureDungeonFireSourceServer(
            NetworkGoblin source, string skillId,
            out DungeonFireSourceSnapshot snapshot)
        {
            snapshot = default;
            if (!IsServer || !IsSpawned || Phase != RoomPhase.Combat ||
                !source || !source.IsSpawned || source.Room != this || source.Health <= 0)
                return false;
            snapshot = new DungeonFireSourceSnapshot(NetworkObjectId, Epoch,
                source.NetworkObjectId, CombatUnits.Team(source),
                source.Definition.id, skillId);
            return true;
        }
        public bool TryCreateDungeonFireAreaServer(DungeonFireSourceSnapshot source,
            Vector3 center, float radius, DungeonFireAreaSettings settings,
            double now) => TryCreateDungeonFireAreaServer(
                source, center, radius, settings, now, out _);
        /// <summary>
        /// Returns false with areaId -1, and does not throw, unless this is a spawned dungeon
        /// server in combat, the snapshot matches this room and epoch, the inputs are finite, the
        /// radius is positive and the centre is clear in the layout.
        /// </summary>
        public bool TryCreateDungeonFireAreaServer(DungeonFireSourceSnapshot source,
            Vector3 center, float radius, DungeonFireAreaSettings settings,
            double now, out int areaId)
        {
            areaId = -1;
            if (!IsServer || !IsSpawned || Mode != GameMode.Dungeon || Phase != RoomPhase.Combat ||
                source.RoomId != NetworkObjectId || source.Epoch != Epoch || DungeonLayout == null ||
                !settings.Valid || !double.IsFinite(now) || !float.IsFinite(center.x) ||
                !float.IsFinite(center.z) || !float.IsFinite(radius) || radius <= 0 ||
                !DungeonLayout.Clear(center - Origin)) return false;
            // Combat tuning comes from the first member's NetworkPlayer; a room with no members
            // gets no tuning, so no fire can be placed.
            var tuning = Members.FirstOrDefault()?.GetComponent<NetworkPlayer>().Tuning;
            if (tuning == null) return false;
            // The probe sits at attack height above the room origin and ignores triggers. It fails
            // if any combat-mask collider that is not a combat target touches that point.
            var testAt = center; testAt.y = Origin.y + tuning.attackHeight;
            if (Physics.OverlapSphere(testAt, .001f, tuning.combatMask,
                    QueryTriggerInteraction.Ignore)
                .Any(body => !CombatTargets.IsTarget(body))) return false;
            // groundFire decides whether to accept the area and assigns its id. Clients are told
            // only after it succeeds, and they get the stored expiry time Until.
            if (!groundFire.TryAdd(source, center, radius, now, settings,
                    out var area)) return false;
            areaId = area.Id;
            DungeonGroundFireStartRpc(area.Id, center, radius, now, area.Until,
                Epoch);
            return true;
        }
        public bool RemoveDungeonFireAreaServer(int areaId)
        {
            if (!IsServer) return false;
            // The area is looked up before removal because the end RPC needs its source epoch. The
            // RPC is skipped once the room is despawned.
            var area = groundFire.Areas.FirstOrDefault(a => a.Id == areaId);
            if (area == null || !groundFire.Remove(areaId)) return false;
            if (IsSpawned) DungeonGroundFireEndRpc(area.Id, area.Source.Epoch);
            return true;
        }
        /// <summary>
        /// Areas only burn while the room is spawned, in dungeon mode and in combat. The callback
        /// checks that again, together with victim legality, at the moment of each tick.
        /// </summary>
        public void TickDungeonFireAreasServer(double now)
        {
            if (!IsServer) return;
            // Taken before Advance so that areas which expire or are dropped during it can be
            // found afterwards and ended on clients.
            var before = groundFire.Areas;
            bool active = IsSpawned && Mode == GameMode.Dungeon &&
                Phase == RoomPhase.Combat;
            groundFire.Advance(now, Epoch, active, FireVictims, (area, id, tick) =>
            {
                // Advance may pass ids of units that have since despawned or become illegal
                // targets, so the unit is checked again before stacks are applied.
                if (!IsSpawned || Phase != RoomPhase.Combat ||
                    Epoch != area.Source.Epoch ||
                    !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var unit) ||
                    !FireVictimLegal(area, unit)) return;
                var control = unit.GetComponent<NetworkControl>();
                control.BurnGoblinServer(this, area.Source.SourceId, area.Settings.BurnStacks);
                // Only report when the unit is still alive and this source's
                // burn still holds the stacks.
                if (CombatUnits.Health(unit) <= 0 || control.BurnStacks <= 0 ||
                    control.BurnSource != area.Source.SourceId) return;
                // Each observer is called on its own, so a handler that throws only logs a warning
                // and does not stop the other handlers or the tick.
                if (DungeonGroundFireApplied != null)
                    foreach (var observer in DungeonGroundFireApplied.GetInvocationList())
                    {
                        try { ((Action<NetworkRoom, DungeonFireAreaState, ulong, double>)observer)(
                            this, area, id, tick); }
                        catch (Exception) { Debug.LogWarning("Ground fire observer failed."); }
                    }
            });
            // For example, if areas 3 and 5 existed before and only 5 remains, area 3 gets an end
            // RPC with its own source epoch.
            var still = new HashSet<int>(groundFire.Areas.Select(a => a.Id));
            foreach (var ended in before.Where(a => !still.Contains(a.Id)))
                if (IsSpawned) DungeonGroundFireEndRpc(ended.Id,
                    ended.Source.Epoch);
        }
        private IEnumerable<ulong> FireVictims(DungeonFireAreaState area) =>
            CombatUnits.All(this).Where(unit => FireVictimLegal(area, unit))
                .Select(unit => unit.NetworkObjectId);
        /// <summary>
        /// A victim must be a live, spawned member or hound in this room. It must not be on the
        /// source's team when that team is known, must accept new debuffs and must not be an exited
        /// member. It must also touch the circle, with a clear path from the centre.
        /// </summary>
        private bool FireVictimLegal(DungeonFireAreaState area,
            NetworkObject victim)
        {
            if (!victim || !victim.IsSpawned ||
                CombatUnits.Room(victim) != this ||
                CombatUnits.Health(victim) <= 0 ||
                (!victim.GetComponent<RoomMember>() &&
                    !victim.GetComponent<NetworkHound>()) ||
                (area.Source.Team.HasValue &&
                    CombatUnits.Team(victim) == area.Source.Team) ||
                victim.GetComponent<NetworkControl>() is not {} control ||
                control.BlocksNewDebuffs) return false;
            var memberHit = victim.GetComponent<RoomMember>();
            if (memberHit && memberHit.DungeonExited) return false;
            var body = victim.GetComponent<Collider>();
            var tuning = Members.FirstOrDefault()?.GetComponent<NetworkPlayer>().Tuning;
            if (!body || tuning == null) return false;
            // Contact is tested at attack height above the room origin, the same height the
            // creation probe uses.
            var center = area.Center; center.y = Origin.y + tuning.attackHeight;
            var normal = victim.transform.position -
                center; normal.y = 0;
            // A victim standing on the exact centre has no horizontal direction, so forward is
            // used to keep the normal non-zero.
            if (normal.sqrMagnitude <= .00001f) normal = Vector3.forward;
            return CombatGeometry.TrySectorContact(
                center, normal, body, area.Radius, 360, out var hit) &&
                CombatGeometry.ClearPath(center, hit, body, tuning);
        }
        /// <summary>
        /// The list is taken before Clear so that each removed area can still be ended on clients
        /// with its own epoch.
        /// </summary>
        public void ClearDungeonFireAreasServer()
        {
            if (!IsServer) return;
            var old = groundFire.Areas; groundFire.Clear();
            foreach (var area in old) if (IsSpawned)
                    DungeonGroundFireEndRpc(area.Id, area.Source.Epoch);
        }
        /// <summary>
        /// Cleans up local views only and leaves server state alone. It loops over a copy of the
        /// values and then clears the dictionary; views that are already destroyed are skipped.
        /// </summary>
        public void ClearDungeonFireAreaViews()
        {
            foreach (var view in groundFireViews.Values.ToArray())
                if (view) Destroy(view.gameObject);
            groundFireViews.Clear();
        }
        /// <summary>
        /// Any existing view with the same id is destroyed first, so a repeated start never leaves
        /// two visuals. Clients without graphics, in another epoch or outside combat skip this.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonGroundFireStartRpc(int id, Vector3 center,
            float radius, double started, double until, int epoch)
        {
            if (!IsSpawned || Phase != RoomPhase.Combat || Epoch != epoch ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;
            if (groundFireViews.Remove(id, out var old) && old)
                Destroy(old.gameObject);
            var go = new GameObject("Persistent NPC red ground fire");
            var view = go.AddComponent<DungeonFireAreaView>();
            view.Initialize(this, id, center, radius, until, epoch);
            groundFireViews[id] = view;
        }
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonGroundFireEndRpc(int id, int epoch)
        {
            // The epoch check stops a late end from an old epoch removing a newer view that has
            // the same id.
            if (groundFireViews.TryGetValue(id, out var view) && view &&
                view.Epoch == epoch)
            {
                groundFireViews.Remove(id); Destroy(view.gameObject);
            }
        }
        /// <summary>
        /// Removes the entry only if it still points at this exact view, so cleanup from a replaced
        /// view cannot drop the view that replaced it.
        /// </summary>
        internal void RemoveDungeonFireView(int id, DungeonFireAreaView view)
        {
            if (groundFireViews.TryGetValue(id, out var old) && old == view)
                groundFireViews.Remove(id);
        }
        public DungeonGapWaveState[] DungeonGapWaves => IsServer ?
            dungeonGapWaves.ToArray() : Array.Empty<DungeonGapWaveState>();
        public event Action<NetworkRoom, DungeonGapWaveState, ulong> DungeonGapWaveContact;
        /// <summary>
        /// The wave becomes dangerous only after ReleaseAt, and until then channelStillValid must
        /// return true on each tick.
        /// </summary>
        public bool TryQueueDungeonGapWaveServer(NetworkGoblin source,
            Vector3 center, Vector3 fixedGapDirection,
            DungeonGapWaveSettings settings, DamageResult damage, double now,
            Func<bool> channelStillValid, out int waveId)
        {
            waveId = -1;
            // Flattened onto the horizontal plane. A zero or almost vertical input becomes close
            // to zero and is rejected below.
            var gapDirection = Vector3.ProjectOnPlane(fixedGapDirection, Vector3.up);
            // Only a live goblin_elder in this room may queue a wave, and only with non-critical,
            // positive, finite magic skill damage and a clear centre.
            if (!IsServer || !IsSpawned || Mode != GameMode.Dungeon ||
                Phase != RoomPhase.Combat || !source || !source.IsSpawned ||
                source.Room != this || source.Health <= 0 ||
                source.Definition.id != "goblin_elder" || !settings.Valid ||
                !double.IsFinite(now) || !float.IsFinite(gapDirection.x) ||
                !float.IsFinite(gapDirection.z) || gapDirection.sqrMagnitude <= .00001f ||
                channelStillValid == null ||
                damage.Kind != DamageKind.Magic || !damage.IsSkill ||
                damage.Critical || !float.IsFinite(damage.RawAmount) || damage.RawAmount <= 0 ||
                !float.IsFinite(center.x) || !float.IsFinite(center.y) ||
                !float.IsFinite(center.z) || DungeonLayout == null ||
                !DungeonLayout.Clear(center - Origin)) return false;
            // The serial is increased before use, so the first wave id is 1 and -1 never names a
            // wave.
            var wave = new DungeonGapWaveState(
                ++dungeonGapWaveSerial, source, center, gapDirection, settings, damage,
                now, Epoch, channelStillValid);
            dungeonGapWaves.Add(wave); waveId = wave.Id;
            // Clients get the ring geometry and release time in advance for the charging cue;
            // damage is applied only on the server.
            DungeonGapWaveCueRpc(wave.Id, center, wave.GapDirection,
                settings.Ring.Radius, settings.Ring.Speed, settings.Ring.Thickness,
                settings.GapDegrees, wave.ReleaseAt, Epoch);
            return true;
        }
        /// <summary>
        /// If the room is not a spawned dungeon in combat, the time is not finite or there is no
        /// tuning, every wave is cleared. Otherwise pending waves wait for release, and launched
        /// waves grow and hit each eligible unit at most once.
        /// </summary>
        public void TickDungeonGapWavesServer(double now)
        {
            if (!IsServer) return;
            if (!IsSpawned || Mode != GameMode.Dungeon ||
                Phase != RoomPhase.Combat || !double.IsFinite(now))
            {
                ClearDungeonGapWavesServer(); return;
            }
            var tuning = Members.FirstOrDefault()?
                .GetComponent<NetworkPlayer>().Tuning;
            if (tuning == null)
            {
                ClearDungeonGapWavesServer(); return;
            }
            // Loops over a copy because RemoveDungeonGapWaveServer changes the list inside the
            // loop.
            foreach (var wave in dungeonGapWaves.ToArray())
            {
            if (wave.Epoch != Epoch) { RemoveDungeonGapWaveServer(wave.Id); continue; }
            NetworkObject sourceObject = NetworkManager.SpawnManager.SpawnedObjects
                .TryGetValue(wave.SourceId, out var foundSource) ? foundSource : null;
            // Charging publishes cues but must remain spatially inert until the
            // release time has passed. Once released, a death, room exit, or
            // stun/knockback does not delete the wave.
            if (!wave.Launched)
            {
                var sourceIdentity = sourceObject ?
                    sourceObject.GetComponent<NetworkGoblin>() : null;
                var sourceStatus = sourceIdentity ?
                    sourceIdentity.GetComponent<NetworkControl>() : null;
                bool castStillValid = sourceIdentity &&
                    sourceIdentity.Health > 0 && sourceIdentity.Room == this &&
                    sourceStatus && !sourceStatus.Stunned &&
                    !sourceStatus.BeingKnockedBack;
                // An exception from the caller's channel check counts as an interrupted cast.
                if (castStillValid) try
                    {
                        castStillValid = wave.pendingAllowed();
                    }
                    catch (Exception) { castStillValid = false; }
                // A wave still pending after ReleaseAt plus its travel time is dropped instead of
                // being launched late.
                if (!castStillValid ||
                    now >= wave.ReleaseAt + wave.Settings.Ring.TravelSeconds)
                { RemoveDungeonGapWaveServer(wave.Id); continue; }
                if (now < wave.ReleaseAt) continue;
                // The channel callback is cleared at launch because it is no longer used.
                wave.Launched = true; wave.Started = now; wave.pendingAllowed = null;
                DungeonGapWaveStartRpc(wave.Id, now, wave.Epoch);
            }
            // If the time is earlier than Started, the radius would be negative, so the wave is
            // removed.
            if (now < wave.Started)
            { RemoveDungeonGapWaveServer(wave.Id); continue; }
            // For example, a Speed of 10 and 0.4 s since Started give a front of 4. With a
            // Ring.Radius of 6 the front is capped after 0.6 s.
            float frontRadius = Mathf.Min(wave.Settings.Ring.Radius,
                (float)(now - wave.Started) * wave.Settings.Ring.Speed);
            var center = wave.Center; center.y = Origin.y + tuning.attackHeight;
            foreach (var unit in CombatUnits.All(this).ToArray())
            {
                // wave.hits keeps each unit to one hit per wave, even as later sweeps pass over it
                // again.
                if (wave.hits.Contains(unit.NetworkObjectId) ||
                    CombatUnits.Health(unit) <= 0) continue;
                bool memberOrHound = unit.GetComponent<RoomMember>() ||
                    unit.GetComponent<NetworkHound>();
                if (!memberOrHound) continue;
                if (wave.SourceTeam.HasValue && CombatUnits.Team(unit) == wave.SourceTeam)
                    continue;
                if (unit.TryGetComponent<RoomMember>(out var member) && member.DungeonExited)
                    continue;
                var body = unit.GetComponent<Collider>();
                // The contact sweep runs from last tick's Front to the new front, so a fast ring
                // cannot jump past a unit between ticks. Units inside the gap direction are not
                // hit.
                if (!DungeonGapWaveGeometry.TrySweptContact(center, body,
                        wave.Front, frontRadius, wave.GapDirection,
                        wave.Settings, out var hit) ||
                    !CombatGeometry.ClearPath(center, hit, body, tuning)) continue;
                wave.hits.Add(unit.NetworkObjectId);
                // sourceObject may be null once the caster is gone, and the launched wave still
                // deals its damage.
                GoblinCombat.Damage(this, sourceObject, unit, wave.Damage, wave.Epoch);
                if (DungeonGapWaveContact != null)
                    foreach (var observer in DungeonGapWaveContact.GetInvocationList())
                    {
                        try { ((Action<NetworkRoom, DungeonGapWaveState, ulong>)observer)(
                                this, wave, unit.NetworkObjectId); }
                        catch (Exception) { Debug.LogWarning("Gap wave observer failed."); }
                    }
            }
            // Saves the radius reached on this tick as the inner edge of the next sweep; the wave
            // ends once the front reaches Ring.Radius.
            wave.Front = frontRadius;
            if (frontRadius >= wave.Settings.Ring.Radius) RemoveDungeonGapWaveServer(wave.Id);
            }
        }
        /// <summary>
        /// Cancels only this source's waves that are still charging; launched waves keep
        /// travelling.
        /// </summary>
        public void CancelPendingDungeonGapWavesServer(ulong sourceId)
        {
            if (!IsServer) return;
            foreach (var wave in dungeonGapWaves.Where(
                    w => w.SourceId == sourceId && !w.Launched).ToArray())
                RemoveDungeonGapWaveServer(wave.Id);
        }
    }
}
