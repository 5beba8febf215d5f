/*
 * Runs timed ground-fire zones and expanding ring waves with a safe corridor, along with their
 * on-screen views and the serializable records for dungeon run state. The fire scheduler holds
 * zone states and, on each Advance, fires at most one damage opportunity per due zone through
 * caller-supplied eligibility and apply callbacks; it clears everything when combat ends or time
 * goes backwards. The gap-wave geometry checks whether a target's footprint meets the ring band
 * swept between two front radii outside the corridor wedge. The two view behaviours draw zones and
 * waves clipped against walls, and destroy themselves once their room, epoch, phase or deadline no
 * longer matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;

namespace LabScavs
{
    /// <summary>
    /// Identifies who created a fire zone and in which room epoch; the scheduler drops zones whose
    /// Epoch differs from the epoch passed to Advance.
    /// </summary>
    public readonly struct DungeonFireSourceSnapshot
    {
        public readonly ulong RoomId, SourceId;
        public readonly int Epoch;
        public readonly int? Team;
        public readonly string UnitId, SkillId;
        public DungeonFireSourceSnapshot(ulong roomId, int epoch, ulong sourceId, int? team, string unitId, string skillId)
        {
            RoomId = roomId; Epoch = epoch; SourceId = sourceId; Team = team;
            // Null ids are stored as empty strings, so readers never see null here.
            UnitId = unitId ?? ""; SkillId = skillId ?? "";
        }
    }

    /// <summary>
    /// Immutable description of one fire zone plus its mutable next tick time; for example
    /// created=0, Duration=2, TickSeconds=0.5 gives Until=2 and a first tick at 0.5.
    /// </summary>
    public sealed class DungeonFireAreaState
    {
        public readonly int Id;
        public readonly DungeonFireSourceSnapshot Source;
        public readonly Vector3 Center;
        public readonly float Radius;
        public readonly double Created, Until;
        public readonly DungeonFireAreaSettings Settings;
        internal double NextTick;

        internal DungeonFireAreaState(int id, DungeonFireSourceSnapshot source, Vector3 center, float radius, double created, DungeonFireAreaSettings settings)
        {
            Id = id; Source = source; Center = center; Radius = radius;
            Created = created; Settings = settings; Until = created + settings.Duration;
            // The moment which scheduled the zone is not a periodic damage opportunity.
            NextTick = created + settings.TickSeconds;
        }
    }

    /// <summary>
    /// Owns every active fire zone and a per-player record of the last tick applied, so overlapping
    /// zones cannot damage a player twice for the same tick.
    /// </summary>
    public sealed class DungeonFireAreaScheduler
    {
        // Floating-point timestamps can be fractionally earlier even when the configured
        // monotonic deadline has been reached, so every boundary gets one shared epsilon.
        const double Epsilon = 0.00000001;
        readonly List<DungeonFireAreaState> areas = new List<DungeonFireAreaState>();
        /// <summary>
        /// Keyed by player id; holds the cadence and absolute tick index (opportunity / cadence) of
        /// the last damage applied to that player.
        /// </summary>
        readonly Dictionary<ulong, ValueTuple<double, long>> appliedTicks =
            new Dictionary<ulong, ValueTuple<double, long>>();
        int sequence;
        /// <summary>
        /// NaN means no advance time is known yet; TryAdd seeds it, and Clear resets it.
        /// </summary>
        double previousAdvance = double.NaN;

        /// <summary>
        /// Returns a copy, so callers can enumerate it while zones are added or removed.
        /// </summary>
        public DungeonFireAreaState[] Areas { get { return areas.ToArray(); } }

        /// <summary>
        /// Rejects invalid settings, non-finite time or centre, and non-positive radius, returning
        /// false with a null area; ids come from a counter that starts at 1 and is never reset by
        /// Clear.
        /// </summary>
        public bool TryAdd(
            DungeonFireSourceSnapshot source, Vector3 center, float radius, double now,
            DungeonFireAreaSettings settings, out DungeonFireAreaState area)
        {
            area = null;
            if (!settings.Valid || !double.IsFinite(now) || !float.IsFinite(radius) || radius <= 0f
            || !float.IsFinite(center.x) || !float.IsFinite(center.y) || !float.IsFinite(center.z))
            { return false; }
            area = new DungeonFireAreaState(++sequence, source, center, radius, now, settings);
            areas.Add(area);
            // Seeding the baseline here lets the first Advance measure the gap since the zone was
            // added.
            if (double.IsNaN(previousAdvance)) { previousAdvance = now; }
            return true;
        }

        public void Clear()
        {
            areas.Clear(); appliedTicks.Clear(); previousAdvance = double.NaN;
        }

        /// <summary>
        /// Returns true if any zone with that id existed; unknown ids are ignored.
        /// </summary>
        public bool Remove(int areaId) { return areas.RemoveAll(area => area.Id == areaId) > 0; }

        /// <summary>
        /// Call once per simulation step with a non-decreasing time. A due zone fires only its
        /// latest tick at or before min(now, Until), so ticks missed by a long step are skipped
        /// rather than replayed. The apply callback may remove zones; the loop tolerates that.
        /// </summary>
        public void Advance(
            double now, int epoch, bool combat,
            Func<DungeonFireAreaState, IEnumerable<ulong>> eligible,
            Action<DungeonFireAreaState, ulong, double> apply)
        {
            // Leaving combat, a non-finite time, or a clock that moves backwards discards all
            // zones and tick history.
            if (!combat || !double.IsFinite(now) || (!double.IsNaN(previousAdvance) && now < previousAdvance))
            { Clear(); return; }
            double lastAdvance = previousAdvance;
            previousAdvance = now;
            HashSet<ulong> firedThisAdvance = new HashSet<ulong>();
            // A sorted snapshot is iterated so removals inside the loop and the apply callback
            // cannot break enumeration; earlier-due zones claim players first.
            foreach (var area in areas.OrderBy(area => area.NextTick).ThenBy(area => area.Id).ToArray())
            {
                // Skips zones removed by an earlier apply callback in this same advance.
                if (!areas.Contains(area)) { continue; }
                // A stale server epoch or an observation take that spans several periods
                // cannot prove uninterrupted residency; neither repairs old opportunities.
                if (area.Source.Epoch != epoch || (now > area.Until + Epsilon && (area.NextTick > area.Until + Epsilon
                || double.IsNaN(lastAdvance) || now - lastAdvance > area.Settings.TickSeconds + Epsilon)))
                { areas.Remove(area); continue; }
                // Not yet due: nothing fires and NextTick stays put.
                if (now + Epsilon < area.NextTick) { continue; }
                double cadence = area.Settings.TickSeconds;
                // Steps NextTick forward by whole cadences up to min(now, Until). Example:
                // NextTick=2, cadence=1, now=4.5, Until=10 gives floor(2.5)=2 steps, so
                // opportunity=4, index=4, and NextTick becomes 5; ticks 2 and 3 are not applied.
                double opportunity = area.NextTick + Math.Floor((Math.Min(now, area.Until) - area.NextTick + Epsilon) / cadence) * cadence;
                // Derived from absolute time, so two zones with the same cadence whose
                // opportunities land on the same multiple share an index.
                long index = (long)Math.Floor((opportunity + Epsilon) / cadence);
                area.NextTick = opportunity + cadence;
                // Duplicates are removed and ids sorted, so apply order is deterministic.
                foreach (var player in eligible(area).Distinct().OrderBy(id => id).ToArray())
                {
                    // A player damaged by any zone earlier in this advance is skipped for every
                    // other zone.
                    if (firedThisAdvance.Contains(player)) { continue; }
                    // An advance can complete an interval which began before the exact
                    // opportunity. Those observations are real but may damage the target
                    // only once, no matter whether the area persists.
                    ValueTuple<double, long> prior;
                    if (appliedTicks.TryGetValue(player, out prior) && prior.Item1 == cadence && prior.Item2 == index) { continue; }
                    firedThisAdvance.Add(player); appliedTicks[player] = new ValueTuple<double, long>(cadence, index);
                    apply(area, player, opportunity);
                    // Stops if the callback removed this zone; remaining players get nothing from
                    // it.
                    if (!areas.Contains(area)) { break; }
                }
                // A zone whose last tick has been reached is dropped after firing it.
                if (now + Epsilon >= area.Until) { areas.Remove(area); }
            }
            // With no zones left, tick history is cleared, so a later zone at the same index can
            // damage again.
            if (areas.Count == 0) { appliedTicks.Clear(); }
        }
    }

    /// <summary>
    /// Draws a fire zone's outline with each vertex pulled in to the nearest wall, and destroys
    /// itself when the room despawns, leaves combat, changes epoch, or server time reaches the
    /// zone's end.
    /// </summary>
    public sealed class DungeonFireAreaView : MonoBehaviour
    {
        NetworkRoom room;
        int id;
        public int Epoch { get; private set; }
        double until;
        LineRenderer edge;
        Vector3 center;
        float radius;
        Vector3[] perimeter;

        /// <summary>
        /// Must be called right after adding the component; Update and RefreshBoundary dereference
        /// room and edge.
        /// </summary>
        public void Initialize(NetworkRoom owner, int areaId, Vector3 position, float reach, double ends, int epoch)
        {
            room = owner; id = areaId; until = ends; Epoch = epoch;
            center = position; radius = reach;
            var color = DungeonRules.Current.presentation.fireAreaColor;
            edge = DungeonVisuals.Range(center, Vector3.forward, radius, 360f,
                DungeonRules.Current.presentation.telegraphWidth,
                new Color(color[0], color[1], color[2], color[3]));
            edge.name = "Active red ground fire edge"; edge.transform.SetParent(transform, false);
            // The unclipped circle is captured once, so each refresh clips from the full radius
            // instead of from the previous frame's shortened points.
            perimeter = new Vector3[edge.positionCount]; edge.GetPositions(perimeter);
            RefreshBoundary();
        }

        /// <summary>
        /// Uses the first room member's tuning for ray height and wall tests; with no member or no
        /// tuning the outline is left unchanged.
        /// </summary>
        void RefreshBoundary()
        {
            // Projection only; it never changes which capability ticks damage.
            var first = room.Members.FirstOrDefault();
            var tuning = first?.GetComponent<NetworkPlayer>().Tuning;
            if (tuning == null) { return; }
            var rayOrigin = new Vector3(center.x, room.Origin.y + tuning.attackHeight, center.z);
            for (int vertex = 0; vertex < edge.positionCount; vertex++)
            {
                var outward = Vector3.ProjectOnPlane(perimeter[vertex] - center, Vector3.up).normalized;
                float limit = SkillTargets.WallDistance(rayOrigin, outward, radius, tuning);
                var position = center + outward * limit;
                // Keeps the original vertex height and moves only the horizontal distance.
                position.y = perimeter[vertex].y;
                edge.SetPosition(vertex, position);
            }
        }

        void Update()
        {
            if (room == null || !room.IsSpawned || room.Phase != RoomPhase.Combat
            || room.Epoch != Epoch || room.NetworkManager.ServerTime.Time >= until) { Destroy(gameObject); return; }
            RefreshBoundary();
        }
        /// <summary>
        /// Tells the room to drop its reference to this view.
        /// </summary>
        void OnDestroy() { if (room != null) { room.RemoveDungeonFireView(id, this); } }
    }

    /// <summary>
    /// Ring wave settings plus the angular width of the safe corridor.
    /// </summary>
    public readonly struct DungeonGapWaveSettings
    {
        public readonly DungeonShockwaveSettings Ring;
        public readonly float GapDegrees;

        public DungeonGapWaveSettings(float delay, float radius, float speed, float thickness, float gapDegrees)
        {
            Ring = new DungeonShockwaveSettings(delay, radius, speed, thickness); GapDegrees = gapDegrees;
        }
        public bool Valid
        {
            // The corridor must be strictly between 0 and 360 degrees, so some ring always
            // remains.
            get { return Ring.Valid && float.IsFinite(GapDegrees) && GapDegrees > 0f && GapDegrees < 360f; }
        }
    }

    public static class DungeonGapWaveGeometry
    {
        /// <summary>
        /// Returns true with a contact point when the target's footprint touches the ring band
        /// swept from previousFront to front outside the corridor. Example: previousFront=3,
        /// front=4, thickness=1, radius=10 gives a band from 2 to 4.
        /// </summary>
        public static bool TrySweptContact(
            Vector3 origin, Collider body, float previousFront, float front,
            Vector3 fixedGapDirection,
            DungeonGapWaveSettings settings, out Vector3 contact)
        {
            contact = origin;
            // Requires 0 <= previousFront <= radius and a front that has not shrunk; the body must
            // yield a footprint.
            if (!settings.Valid || !float.IsFinite(previousFront) || !float.IsFinite(front)
            || previousFront < 0f || previousFront > settings.Ring.Radius || front < previousFront
            || !CombatGeometry.TryFootprint(body, out var targetCenter, out var targetRadius)) { return false; }
            // The resolver may ignore the target's direction, but it must not falsely escape
            // standing in the corridor when origin and target centers coincide within tolerance.
            var gap = Vector3.ProjectOnPlane(fixedGapDirection, Vector3.up);
            // A vertical or near-zero corridor direction gives no usable bearing, so no contact is
            // reported.
            if (!float.IsFinite(gap.x) || !float.IsFinite(gap.z) || gap.sqrMagnitude <= 0.00001f) { return false; }
            gap.Normalize();

            float bandInner = Mathf.Max(0f, previousFront - settings.Ring.Thickness);
            float bandOuter = Mathf.Min(settings.Ring.Radius, front);
            // Only possible when previousFront exceeds the wave radius by more than the thickness.
            if (bandInner > bandOuter) { return false; }

            var offset = Vector3.ProjectOnPlane(targetCenter - origin, Vector3.up);
            float centerDistance = offset.magnitude;
            Vector3 nearestOffset;
            const float Epsilon = 0.00001f;
            // Vector3.Angle is unsigned, so the corridor spans half its width on each side.
            // Outside it the nearest band point lies along the target's own bearing: with a 60°
            // corridor, a target 45° off at distance 5 and band 2..4 is nearest at 4, touching if
            // its radius is at least 1.
            if (centerDistance > Epsilon
            && Vector3.Angle(gap, offset) >= settings.GapDegrees * 0.5f) { nearestOffset = offset / centerDistance * Mathf.Clamp(centerDistance, bandInner, bandOuter); }
            else
            {
                // Inside the corridor, or at the origin, the closest band material lies on one of
                // the two corridor edges.
                var right = Quaternion.Euler(0f, settings.GapDegrees * 0.5f, 0f) * gap;
                var left = Quaternion.Euler(0f, -settings.GapDegrees * 0.5f, 0f) * gap;
                var rightPoint = right * Mathf.Clamp(Vector3.Dot(offset, right), bandInner, bandOuter);
                var leftPoint = left * Mathf.Clamp(Vector3.Dot(offset, left), bandInner, bandOuter);
                // Both boundary rays use the same annular clamp.
                nearestOffset = (offset - rightPoint).sqrMagnitude <= (offset - leftPoint).sqrMagnitude ? rightPoint : leftPoint;
            }
            // The small epsilon keeps exact tangency counted as contact.
            if ((offset - nearestOffset).sqrMagnitude > targetRadius * targetRadius + Epsilon) { return false; }
            contact = origin + nearestOffset;
            return true;
        }
    }

    /// <summary>
    /// Client-side drawing of a gap wave: a thin outline at full radius while waiting, then a
    /// growing band of arc segments that leaves the corridor empty.
    /// </summary>
    public sealed class DungeonGapWaveView : MonoBehaviour
    {
        NetworkRoom room;
        int id;
        public int Epoch { get; private set; }
        Vector3 center, gap;
        DungeonGapWaveSettings settings;
        double release, started;
        bool launched;
        readonly List<LineRenderer> pieces = new List<LineRenderer>();

        public Vector3 GapDirection { get { return gap; } }
        public float GapDegrees { get { return settings.GapDegrees; } }
        public bool Launched { get { return launched; } }
        /// <summary>
        /// Zero before launch; afterwards elapsed server time times speed, clamped to 0..radius.
        /// </summary>
        public float FrontRadius
        {
            get
            {
                return launched && room != null ? Mathf.Min(settings.Ring.Radius,
                Mathf.Max(0f, (float)(room.NetworkManager.ServerTime.Time - started) * settings.Ring.Speed)) : 0f;
            }
        }

        public void Initialize(NetworkRoom owner, int waveId, Vector3 origin, Vector3 direction,
        DungeonGapWaveSettings value, double at, int epoch)
        {
            room = owner; id = waveId; center = origin; gap = direction; settings = value; release = at; Epoch = epoch;
            var color = HunterVisualsHelper.Color(MageVisuals.Rgb("mage.arcane-wisdom"));
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { color = color };
            gameObject.AddComponent<DungeonMaterialLifetime>().Material = material;
            // Segment count scales with the visible sweep, with a minimum of two; for example 64
            // circle segments and a 90° gap give 48.
            int visible = Mathf.Max(2, Mathf.CeilToInt(SkillCatalog.Current.Data.presentation.circleSegments * (360f - settings.GapDegrees) / 360f));
            // One arc segment per visible sector. Collider membership never comes from these lines.
            for (int i = 0; i < visible; i++)
            {
                var child = new GameObject("Elder gap-wave visible arc");
                child.transform.SetParent(transform, false);
                // The renderer's Y is only its width axis. Authored Z makes an annulus, not
                // a floating wall, and Z=0 preserves the project's flat-floor convention.
                child.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                var renderer = child.AddComponent<LineRenderer>();
                renderer.useWorldSpace = true; renderer.alignment = LineAlignment.TransformZ; renderer.positionCount = 2;
                renderer.sharedMaterial = material; renderer.startColor = renderer.endColor = color;
                pieces.Add(renderer);
            }
            RenderBand();
        }

        /// <summary>
        /// Only the first call records the launch time; later calls are ignored.
        /// </summary>
        public void StartWave(double at)
        {
            if (launched) { return; }
            launched = true; started = at; RenderBand();
        }

        /// <summary>
        /// Like the fire view, needs a room member's tuning and draws nothing new without it.
        /// </summary>
        void RenderBand()
        {
            var first = room.Members.FirstOrDefault();
            var tuning = first?.GetComponent<NetworkPlayer>().Tuning;
            if (tuning == null) { return; }
            float outer = launched ? FrontRadius : settings.Ring.Radius;
            // Before launch the band is a telegraph-width outline at the full radius; after launch
            // it is at most the ring thickness and never wider than the front.
            float inner = launched ? Mathf.Min(settings.Ring.Thickness, outer) : DungeonRules.Current.presentation.telegraphWidth;
            float annularInner = Mathf.Max(0f, outer - inner);
            var rayOrigin = new Vector3(center.x, room.Origin.y + tuning.attackHeight, center.z);
            for (int i = 0; i < pieces.Count; i++)
            {
                float sweep = 360f - settings.GapDegrees;
                // Span its whole slice, not just one corner, so a clipped band visibly
                // meets the corridor boundary.
                var slotStart = Quaternion.Euler(0f, settings.GapDegrees * 0.5f + sweep * i / pieces.Count, 0f) * gap;
                var slotEnd = Quaternion.Euler(0f, settings.GapDegrees * 0.5f + sweep * (i + 1) / pieces.Count, 0f) * gap;
                var midpoint = (slotStart + slotEnd).normalized;
                float startLimit = SkillTargets.WallDistance(rayOrigin, slotStart, outer, tuning);
                float endLimit = SkillTargets.WallDistance(rayOrigin, slotEnd, outer, tuning);
                float midpointLimit = SkillTargets.WallDistance(rayOrigin, midpoint, outer, tuning);
                var piece = pieces[i];
                // A slot is hidden when a wall at either end or its middle lies inside the band's
                // inner edge, so no band is drawn past walls.
                piece.enabled = inner > 0f && startLimit >= annularInner
                    && endLimit >= annularInner && midpointLimit >= annularInner;
                if (!piece.enabled) { continue; }
                float limit = Mathf.Min(outer, Mathf.Min(startLimit, Mathf.Min(endLimit, midpointLimit)));
                float band = Mathf.Max(0f, limit - annularInner);
                // Slots are lateral neighbours, not an overlapping radial stack.
                piece.startWidth = piece.endWidth = band;
                // The line runs along the band's middle radius, and its width covers the band from
                // the inner edge to the clipped limit.
                var start = center + slotStart * (annularInner + band * 0.5f);
                var end = center + slotEnd * (annularInner + band * 0.5f); start.y = end.y = room.Origin.y + 0.06f;
                piece.SetPosition(0, start);
                piece.SetPosition(1, end);
            }
        }

        /// <summary>
        /// Lifetime ends one travel time after launch, or after the planned release if never
        /// launched.
        /// </summary>
        void Update()
        {
            if (room == null || !room.IsSpawned || room.Epoch != Epoch || room.Phase != RoomPhase.Combat
            || room.NetworkManager.ServerTime.Time >= (launched ? started : release) + settings.Ring.TravelSeconds)
            { Destroy(gameObject); return; }
            RenderBand();
        }
        void OnDestroy() { if (room != null) { room.ForgetDungeonGapWaveView(id, this); } }
    }

    /// <summary>
    /// Server-side record of one gap wave: fixed at creation, then updated with launch time, front
    /// radius and the set of hit targets.
    /// </summary>
    public sealed class DungeonGapWaveState
    {
        public readonly int Id, Epoch;
        public readonly ulong SourceId;
        public readonly int? SourceTeam;
        public readonly Vector3 Center, GapDirection;
        public readonly DungeonGapWaveSettings Settings;
        public readonly DamageResult Damage;
        public readonly double ReleaseAt;
        internal readonly HashSet<ulong> hits = new HashSet<ulong>();
        internal Func<bool> pendingAllowed;

        public bool Launched { get; internal set; }
        public double Started { get; internal set; }
        public float Front { get; internal set; }
        /// <summary>
        /// Returns a sorted copy of the hit ids.
        /// </summary>
        public ulong[] HitTargets { get { return hits.OrderBy(id => id).ToArray(); } }

        internal DungeonGapWaveState(int id, NetworkGoblin source, Vector3 center, Vector3 direction,
        DungeonGapWaveSettings settings, DamageResult damage, double now, int epoch, Func<bool> allowed)
        {
            Id = id; Epoch = epoch; SourceId = source.NetworkObjectId; SourceTeam = CombatUnits.Team(source);
            Center = center;
            // The corridor is kept horizontal by dropping the vertical part of the given
            // direction.
            GapDirection = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // Launch is due one configured delay after creation.
            Settings = settings; Damage = damage; ReleaseAt = now + settings.Ring.Delay; pendingAllowed = allowed;
        }
    }

    /// <summary>
    /// Serializable snapshot of a dungeon run: accounts, items, money, rewards, receipts and shop
    /// contents.
    /// </summary>
    [Serializable]
    public sealed class DungeonLedgerData
    {
        public int version = 1, seed, revision;
        public string difficultyId = "normal";
        public string[] visited = Array.Empty<string>();
        public List<DungeonAccount> accounts = new List<DungeonAccount>();
        public List<DungeonItem> items = new List<DungeonItem>();
        public List<DungeonMoneyBag> money = new List<DungeonMoneyBag>();
        public List<DungeonReward> rewards = new List<DungeonReward>();
        public List<DungeonReceipt> receipts = new List<DungeonReceipt>();
        public string runId, shopNode;
        public bool testRun;
        public int shopRevision;
        public string[] shop = Array.Empty<string>();
        public EquipmentInstance[] shopInstances = Array.Empty<EquipmentInstance>();
    }

    [Serializable]
    public sealed class DungeonItem
    {
        public string instanceId, definitionId, entryOwner, holder, slot, nodeId, privateOwner, source;
        public DungeonItemLocation location; public Vector3 position; public int bagIndex = -1;
        public EquipmentInstance equipment;
        /// <summary>
        /// Without a stored payload, builds one from the two ids; with a payload whose ids differ
        /// from this record, throws InvalidOperationException instead of returning it.
        /// </summary>
        public EquipmentInstance Instance
        {
            get
            {
                if (equipment == null)
                { return EquipmentGenerator.NormalizeLegacy(new EquipmentInstance { instanceId = instanceId, definitionId = definitionId }); }
                if (equipment.instanceId != instanceId || equipment.definitionId != definitionId) { throw new InvalidOperationException("Equipment payload identity changed."); }
                return EquipmentGenerator.NormalizeLegacy(equipment);
            }
        }
    }
    /// <summary>
    /// A money pickup with an amount, position, and a flag set once it is taken.
    /// </summary>
    [Serializable] public sealed class DungeonMoneyBag { public string id, owner, nodeId; public int amount; public Vector3 position; public bool claimed; }
    /// <summary>
    /// A reward tied to a node and owner; the parallel arrays are read by code outside this file.
    /// </summary>
    [Serializable] public sealed class DungeonReward
    {
        public string nodeId, owner; public int gold;
        public string[] definitions; public EquipmentInstance[] instances;
        public bool generated;
        public ulong[] carriers; public bool[] earned, emitted;
    }

    /// <summary>
    /// One player's per-run balance and progress; hasSequence marks whether sequence holds a value.
    /// </summary>
    [Serializable]
    public sealed class DungeonAccount
    {
        public string playerId;
        public int gold, revision;
        public uint sequence;
        public bool hasSequence, exited;
        public DungeonOutcome outcome;
        public string[] entryIds;
        public string[] campUsed = Array.Empty<string>();
    }

    /// <summary>
    /// A settlement outcome for one player, including entries to remove and the equipment held in
    /// each slot.
    /// </summary>
    [Serializable]
    public sealed class DungeonReceipt
    {
        public string runId, settlementId, playerId;
        public DungeonOutcome outcome;
        public bool testRun;
        public int gold;
        public string[] removeEntryIds;
        public EquipmentInstance[] held;
        public string weaponInstance, armorInstance, accessoryInstance;
    }
}
