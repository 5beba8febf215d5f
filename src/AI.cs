/*
 * Coordinates the goblins of one networked room. It hands out formation stations around a target,
 * caps how many major-danger attacks may threaten each player at once, and picks approach and
 * retreat points that the dungeon grid can path to. Stations and dangers live in this object and
 * are pruned lazily by the danger and station queries, so they lapse when their owner dies, the
 * room epoch changes or combat ends. CommitChiefLeapWaveDanger only succeeds on an unreleased
 * danger that TryRetainChiefLeapDanger or TryDanger left, and ReleaseWaveDanger later removes it
 * by wave id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    // Formation stations and major-danger reservations for the goblins of one room.
    public sealed class GoblinCoordination
    {
        readonly NetworkRoom room;
        /// <summary>
        /// Read through DungeonRules.Current on every access, so rule changes apply at the next
        /// call.
        /// </summary>
        DungeonCoordinationRules Rules => DungeonRules.Current.ai.coordination;
        /// <summary>
        /// Keyed by the goblin's NetworkObjectId, so each goblin holds at most one station.
        /// </summary>
        readonly Dictionary<ulong, Station> stations = new Dictionary<ulong, Station>();
        readonly List<Danger> dangers = new List<Danger>();
        /// <summary>
        /// Cached room roster ordered by NetworkObjectId, which keeps role indices stable between
        /// refreshes; rosterAt is the next refresh time, and -1 forces a scan on first use.
        /// </summary>
        NetworkGoblin[] roster = Array.Empty<NetworkGoblin>();
        double rosterAt = -1;
        public GoblinCoordination(NetworkRoom room) { this.room = room; }

        NetworkGoblin[] Roster(double now)
        {
            if (now >= rosterAt)
            {
                roster = UnityEngine.Object.FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None)
                    .Where(g => g.IsSpawned && g.Room == room).OrderBy(g => g.NetworkObjectId).ToArray();
                rosterAt = now + DungeonRules.Current.ai.decisionSeconds;
            }
            // Filtering runs on every call, so a goblin that died or despawned since the last scan
            // drops out at once.
            return roster.Where(g => g != null && g.IsSpawned && g.Health > 0).ToArray();
        }

        void Prune(double now)
        {
            // Keys are copied to an array first because the dictionary cannot change while it is
            // being enumerated.
            foreach (var id in stations.Where(p => p.Value.owner == null || !p.Value.owner.IsSpawned || p.Value.owner.Health <= 0
                || p.Value.epoch != room.Epoch || room.Phase != RoomPhase.Combat).Select(p => p.Key).ToArray()) stations.Remove(id);
            // A danger whose wave was released outlives its owner until expiry, epoch change or
            // end of combat; an unreleased one dies with its owner.
            dangers.RemoveAll(d => (!d.releasedWave && (d.owner == null || !d.owner.IsSpawned || d.owner.Health <= 0)) ||
                d.until <= now || d.epoch != room.Epoch || room.Phase != RoomPhase.Combat);
        }
        public void Release(NetworkGoblin owner)
        {
            if (owner == null) return;
            stations.Remove(owner.NetworkObjectId);
            // Released wave dangers stay, since only ReleaseWaveDanger or pruning removes them.
            dangers.RemoveAll(d => d.owner == owner && !d.releasedWave);
        }
        public void Clear() { stations.Clear(); dangers.Clear(); roster = Array.Empty<NetworkGoblin>(); rosterAt = -1; }
        /// <summary>
        /// Counts every live danger listing the player, released waves included.
        /// </summary>
        public int DangerCount(RoomMember player, double now) { Prune(now); return dangers.Count(d => d.players.Contains(player.NetworkObjectId)); }

        /// <summary>
        /// Returns true when the attack may start. Non-major skills and disabled coordination pass
        /// without a reservation. Otherwise the attack is refused if any player it could reach
        /// already sits in majorDangersPerPlayer dangers: with a limit of 2, a player inside two
        /// live dangers blocks a third. An attack reaching no one is recorded with an empty list
        /// and succeeds.
        /// </summary>
        public bool TryDanger(NetworkGoblin owner, GoblinSkill skill, NetworkObject target, double now, float seconds)
        {
            if (!Rules.enabled || !skill.majorDanger) return true;
            Prune(now);
            if (owner == null || owner.Health <= 0 || room.Phase != RoomPhase.Combat) return false;
            // Range 2 with radius 1 and shockwave 3 gives reach 5; boss cleave and elder ritual
            // may widen it to their wave radius.
            float reach = skill.range + Mathf.Max(skill.radius, skill.shockWaveRadius);
            if (owner.Definition.bossCombo?.enabled == true && skill.id == "npc_goblin_cleave") reach = Mathf.Max(reach, owner.Definition.bossCombo.waveRadius);
            if (owner.Definition.elderRitual?.enabled == true && skill.id == "npc_goblin_ritual") reach = Mathf.Max(reach, GoblinData.Current.Skill("npc_goblin_elder_wave").radius);
            // The chosen target counts even when it is outside the reach circle.
            var affected = room.Members.Where(p => p.Health > 0 && !p.DungeonExited && (p.NetworkObject == target ||
                CombatGeometry.InCircle(owner.transform.position, p.GetComponent<Collider>(), reach))).Select(p => p.NetworkObjectId).Distinct().ToArray();
            if (affected.Any(p => dangers.Count(d => d.players.Contains(p)) >= Rules.majorDangersPerPlayer)) return false;
            dangers.Add(new Danger { owner = owner, players = affected, until = now + seconds, epoch = room.Epoch });
            return true;
        }

        /// <summary>
        /// Atomically replaces the Chief's exclusive victim ownership with its prepared wave ownership.
        /// It must not transiently expose both windows to unrelated major-danger accounting.
        /// </summary>
        public bool TryRetainChiefLeapDanger(NetworkGoblin owner, GoblinSkill skill, NetworkObject target, double now, float seconds)
        {
            if (!Rules.enabled) return true;
            if (!room.IsServer || owner == null || !owner.IsServer || owner.Definition.id != "goblin_chief" ||
                skill?.id != "npc_goblin_chief_leap" || owner.Health <= 0 || room.Phase != RoomPhase.Combat ||
                !double.IsFinite(now) || !float.IsFinite(seconds) || seconds <= 0f) return false;
            Prune(now);
            // Earlier unreleased reservations of this Chief, which are merged into the new one.
            var heldDangers = dangers
                .Where(d => d.owner == owner && !d.releasedWave && d.epoch == room.Epoch).ToArray();
            float reach = skill.range + Mathf.Max(skill.radius, skill.shockWaveRadius);
            // Unions players in reach now with everyone the held reservations already cover, so no
            // one drops out of the count in the swap.
            var affected = room.Members
                .Where(p => p.Health > 0 && !p.DungeonExited && (p.NetworkObject == target ||
                    CombatGeometry.InCircle(owner.transform.position, p.GetComponent<Collider>(), reach)))
                .Select(p => p.NetworkObjectId)
                .Concat(heldDangers.SelectMany(d => d.players))
                .Distinct().ToArray();
            // `MajorDangersPerPlayer` is an allowance above the Chief's own held danger.
            if (affected.Any(p => dangers.Count(d => !heldDangers.Contains(d) && d.players.Contains(p)) >=
                Rules.majorDangersPerPlayer)) return false;
            // The expiry never shortens: with held until 12 and now 10, seconds 1 keeps 12, while
            // seconds 5 gives 15.
            double retained = Math.Max(now + seconds, heldDangers.Length == 0 ? now : heldDangers.Max(d => d.until));
            // Removal and add run only after every check passed, so a refusal leaves the held
            // reservations untouched.
            foreach (var held in heldDangers) dangers.Remove(held);
            dangers.Add(new Danger { owner = owner, players = affected, until = retained, epoch = room.Epoch });
            return true;
        }

        /// <summary>
        /// Marks the Chief's first unreleased reservation of this epoch as a released wave tagged
        /// with waveId, so it survives the Chief's death and Release(owner). Fails when no such
        /// reservation exists.
        /// </summary>
        public bool CommitChiefLeapWaveDanger(NetworkGoblin owner, int waveId, double until)
        {
            if (!Rules.enabled) return true;
            if (!room.IsServer || owner == null || !owner.IsServer || waveId < 0 || !double.IsFinite(until)) return false;
            var danger = dangers.FirstOrDefault(d => d.owner == owner && !d.releasedWave && d.epoch == room.Epoch);
            if (danger == null) return false;
            danger.releasedWave = true;
            danger.waveId = waveId;
            danger.until = Math.Max(danger.until, until);
            return true;
        }

        public void ReleaseWaveDanger(int waveId, int epoch)
        {
            // Both wave id and epoch must match for removal.
            dangers.RemoveAll(d => d.releasedWave && d.waveId == waveId && d.epoch == epoch);
        }

        /// <summary>
        /// Picks and reserves a standing point around the target for positionHoldSeconds. Returns
        /// false when coordination is off, the owner is not server-side, the target or layout is
        /// missing, or no budgeted candidate is reachable.
        /// </summary>
        public bool TryStation(NetworkGoblin owner, NetworkObject target, double now, out Vector3 point)
        {
            point = default;
            Prune(now);
            if (!Rules.enabled || !owner.IsServer || target == null || room.DungeonLayout == null) return false;
            // A held station is reused while the target, hold time, target drift within
            // targetMoveThreshold and legality all still hold.
            if (stations.TryGetValue(owner.NetworkObjectId, out var hold) && hold.target == target && now < hold.until &&
                Horizontal(hold.targetAt - target.transform.position) <= Rules.targetMoveThreshold && Legal(owner, target, hold.point, now)) { point = hold.point; return true; }
            stations.Remove(owner.NetworkObjectId);
            var all = Roster(now);
            var front = all.Where(g => g.Group == owner.Group && g.Definition.formationRole == "Front").ToArray();
            // Outward runs from the target toward the centroid of the group's Front formation
            // origins, or the owner's own origin without a front line; it is flattened and falls
            // back to world forward when nearly zero.
            Vector3 outward = (front.Length == 0 ? owner.FormationOrigin : front.Aggregate(Vector3.zero,(sum,g)=>sum+g.FormationOrigin)/front.Length) - target.transform.position;
            outward.y = 0; if (outward.sqrMagnitude < .001f) outward = Vector3.forward; outward.Normalize();
            string role = owner.Definition.formationRole;
            // Peers share the role across the whole roster, not only the owner's group.
            var peers = all.Where(g => g.Definition.formationRole == role).ToArray(); int index = Array.IndexOf(peers, owner), count = Mathf.Max(1, peers.Length);
            // Flankers alternate sides by index parity; Front and Crossfire spread evenly, so
            // three peers with frontAngle 30 get -30, 0 and 30; lone peers and other roles stand
            // on the outward line.
            float angle = role == "Flank" ? (index % 2 == 0 ? 1 : -1) * Rules.flankAngle : (role == "Front" || role == "Crossfire") ? (count == 1 ? 0 : Mathf.Lerp(-Rules.frontAngle, Rules.frontAngle, Mathf.Max(0, index) / (float)(count - 1))) : 0;
            CombatGeometry.TryPhysicalFootprint(target.GetComponent<Collider>(), out _, out float targetRadius);
            float bodyClearance = owner.Definition.BodyRadius + targetRadius + Rules.bodySpacing;
            // Min 4 and max 8 with target radius 0.5 give 6.5; without a minDistance the goblin
            // uses a fraction of its range, never inside body clearance.
            float distance = owner.Definition.minDistance > 0 ? (owner.Definition.minDistance + owner.Definition.maxDistance) * .5f + targetRadius :
                Mathf.Max(bodyClearance, owner.Definition.range * Rules.frontRangeFraction + targetRadius);
            Vector3 anchor = target.transform.position; NetworkGoblin support = null;
            // Rear goblins stand rearOffset beyond the front line's average horizontal distance,
            // clamped to their own band.
            if (role == "Rear" && front.Length > 0) distance = Mathf.Clamp(front.Average(g => Horizontal(g.transform.position-target.transform.position)) + Rules.rearOffset, owner.Definition.minDistance + targetRadius, owner.Definition.maxDistance + targetRadius);
            // Healers anchor on the ally with the lowest health fraction, nearest on ties, instead
            // of on the target.
            if (role == "Healer") { support = all.Where(g => g != owner).OrderBy(g=>(float)g.Health/g.MaxHealth).ThenBy(g=>Horizontal(g.transform.position-owner.transform.position)).FirstOrDefault(); if (support != null) { anchor = support.transform.position; distance = Rules.rearOffset; } }
            var candidates = new List<KeyValuePair<Vector3,float>>();
            for (int ring = 0; ring < Rules.candidateRings; ring++) for (int radial = 0; radial < Rules.candidateAngles; radial++)
            {
                // Ring radii alternate by whole steps: ring 1 is +1 ringStep, ring 2 is -1, ring 3
                // is +2, ring 4 is -2. With 8 angles the headings step 45 degrees from the role
                // angle.
                float withAngle = angle + 360f*radial/Rules.candidateAngles, radius = distance + (ring == 0 ? 0 : (ring % 2 == 1 ? 1 : -1) * ((ring+1)/2) * Rules.ringStep);
                // Target clearance is skipped for a healer anchored on an ally.
                if (radius < bodyClearance && support == null) continue;
                Vector3 p = anchor + Quaternion.Euler(0, withAngle, 0) * outward * radius; p.y = owner.transform.position.y;
                if (!Legal(owner, target, p, now, support)) continue;
                // Lower scores win, favouring short walks and small turns off the role angle.
                float score = Horizontal(p-owner.transform.position)*Rules.movementWeight + Mathf.Abs(Mathf.DeltaAngle(angle,withAngle))*Rules.angleWeight;
                // Crossfire goblins pay for standing within rangedSeparation of another crossfire
                // goblin's station, or its position without one, and for an angle under frontAngle
                // between them as seen from the target.
                if (role == "Crossfire") foreach (var ally in all.Where(g=>g!=owner && g.Definition.formationRole==role)) { Vector3 reserved = stations.TryGetValue(ally.NetworkObjectId, out var s) ? s.point : ally.transform.position; score += Mathf.Max(0, Rules.rangedSeparation-Horizontal(p-reserved)) + Mathf.Max(0,Rules.frontAngle-Vector3.Angle(p-target.transform.position,reserved-target.transform.position))*Rules.angleWeight; }
                candidates.Add(new KeyValuePair<Vector3,float>(p,score));
            }
            // Only the cheapest pathCandidateBudget points are path-checked, which bounds
            // pathfinding cost.
            foreach (var candidate in candidates.OrderBy(p => p.Value).Take(Rules.pathCandidateBudget))
                if (Reachable(owner, candidate.Key)) { point=candidate.Key; stations[owner.NetworkObjectId] = new Station{owner=owner,target=target,targetAt=target.transform.position,point=point,until=now+Rules.positionHoldSeconds,epoch=room.Epoch}; return true; }
            return false;
        }

        /// <summary>
        /// Uses the target point when it is free and reachable; otherwise tries free layout cells
        /// nearest the point, path-checking at most pathCandidateBudget. Layout queries take
        /// positions relative to room.Origin.
        /// </summary>
        public bool TryApproach(NetworkGoblin owner, Vector3 targetPoint, out Vector3 point)
        {
            point = default;
            DungeonLayout layout = room.DungeonLayout;
            if (layout == null) return false;
            if (layout.Clear(targetPoint - room.Origin, owner.Definition.BodyRadius) && Reachable(owner, targetPoint)) { point = targetPoint; return true; }
            var starts = new List<Vector3>();
            for (int row = 0; row < layout.rows; row++) for (int column = 0; column < layout.columns; column++)
                { Vector3 p = room.Origin + layout.Position(column,row); p.y = owner.transform.position.y; if (layout.Clear(p - room.Origin, owner.Definition.BodyRadius)) starts.Add(p); }
            foreach (var candidate in starts.OrderBy(p => Horizontal(p-targetPoint)).Take(Rules.pathCandidateBudget)) if (Reachable(owner,candidate)) { point=candidate; return true; }
            return false;
        }

        public bool TryRetreat(NetworkGoblin owner, NetworkObject target, Vector3 anchor, out Vector3 point)
        {
            point = default;
            DungeonLayout layout = room.DungeonLayout;
            // Falls back from the target-to-owner direction to the formation origin, then world
            // forward.
            Vector3 away = owner.transform.position - target.transform.position; away.y = 0; if (away.sqrMagnitude < .001f) away = owner.FormationOrigin - target.transform.position; if (away.sqrMagnitude < .001f) away = Vector3.forward; away.Normalize();
            // Tries straight away, then ±frontAngle, then ±flankAngle, each one navigationStep
            // from the owner; the first acceptable step wins.
            foreach (float angle in new[] { 0, Rules.frontAngle, -Rules.frontAngle, Rules.flankAngle, -Rules.flankAngle })
            {
                Vector3 candidate = owner.transform.position + Quaternion.Euler(0, angle, 0) * away * DungeonRules.Current.map.navigationStep;
                // A step must stay within rangedRetreatLimit of the anchor, be free of walls, keep
                // bodySpacing from other combat units and be pathable.
                if (Horizontal(candidate - anchor) <= DungeonRules.Current.ai.rangedRetreatLimit && layout.Clear(candidate - room.Origin, owner.Definition.BodyRadius) &&
                    !CombatUnits.All(room).Where(o=>o!=owner.NetworkObject).Any(o=>CombatGeometry.TryPhysicalFootprint(o.GetComponent<Collider>(), out Vector3 p, out float r) && Horizontal(candidate-p)<owner.Definition.BodyRadius+r+Rules.bodySpacing) &&
                    Reachable(owner, candidate)) { point = candidate; return true; }
            }
            return false;
        }
        bool Reachable(NetworkGoblin owner, Vector3 point) => room.DungeonLayout.Path(owner.transform.position-room.Origin,point-room.Origin,owner.Definition.BodyRadius,DungeonRules.Current.map.navigationBudget).Length>0;
        /// <summary>
        /// A point is legal when free of walls, of other units' footprints and of other unexpired
        /// stations, and when it has sight to the target within range. Healers instead need sight
        /// within ritual range to another goblin, or only to the patient when one is passed.
        /// </summary>
        bool Legal(NetworkGoblin owner, NetworkObject target, Vector3 point, double now, NetworkGoblin patient = null)
        {
            float bodyRadius = owner.Definition.BodyRadius;
            if (!room.DungeonLayout.Clear(point - room.Origin, bodyRadius)) return false;
            foreach (var other in CombatUnits.All(room).Where(o=>o!=owner.NetworkObject))
                if (CombatGeometry.TryPhysicalFootprint(other.GetComponent<Collider>(), out Vector3 p, out float r) && Horizontal(point-p) < bodyRadius+r+Rules.bodySpacing) return false;
            foreach (var station in stations.Values.Where(s=>s.owner!=owner && s.until>now)) if (Horizontal(point-station.point)<bodyRadius+station.owner.Definition.BodyRadius+Rules.bodySpacing) return false;
            if (owner.Definition.formationRole == "Healer")
            {
                GoblinSkill ritual = GoblinData.Current.Skill("npc_goblin_ritual");
                return Roster(now).Any(g => g != owner && (patient == null || g == patient) && Sight(owner, point, g.NetworkObject, ritual.range));
            }
            return Sight(owner, point, target, owner.Definition.range);
        }
        static bool Sight(NetworkGoblin owner, Vector3 from, NetworkObject target, float range)
        {
            var collider = target.GetComponent<Collider>();
            // Traced from attack height; the 360 degree sector leaves only range and a clear path
            // to decide.
            Vector3 origin = from + Vector3.up * owner.Tuning.attackHeight;
            return CombatGeometry.TrySectorContact(origin, target.transform.position-origin, collider, range, 360, out Vector3 contact) &&
                CombatGeometry.ClearPath(origin, contact, collider, owner.Tuning);
        }
        /// <summary>
        /// Distance in the ground plane, ignoring height.
        /// </summary>
        static float Horizontal(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up).magnitude;
        /// <summary>
        /// targetAt records the target's position at reservation, for the drift check.
        /// </summary>
        sealed class Station { public NetworkGoblin owner; public NetworkObject target; public Vector3 targetAt, point; public double until; public int epoch; }
        /// <summary>
        /// players holds NetworkObjectIds; releasedWave and waveId are set by
        /// CommitChiefLeapWaveDanger.
        /// </summary>
        sealed class Danger { public NetworkGoblin owner; public ulong[] players; public double until; public int epoch; public bool releasedWave; public int waveId; }
    }

    [Serializable] public sealed class GoblinCooldownOverride { public string id; public float seconds; }
    [Serializable] public sealed class GoblinEliteCombo { public bool enabled; public float minLeapDistance,afterLandingSweepDelay,recovery,routeSeparation,volleyDelay; public int routeCandidateAngles; }
    /// <summary>
    /// When enabled, TryDanger widens the ritual's reach to the elder wave skill's radius.
    /// </summary>
    [Serializable] public sealed class GoblinElderRitual { public bool enabled; public float channelSeconds,healInterval; public int healTicks; }
    /// <summary>
    /// When enabled, waveRadius widens the cleave's reach in TryDanger.
    /// </summary>
    [Serializable] public sealed class GoblinBossCombo { public bool enabled; public string waveStatisticsId; public float reverseWindup,reverseAttackMultiplier,reverseTurn,waveWindup,waveRadius,waveSpeed,waveThickness,waveAttackMultiplier,recovery; }
}
