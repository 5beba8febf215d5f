/*
 * Deterministic, seed-driven dungeon routing sits alongside an expanding shockwave hazard. Each
 * routing call builds its own DungeonRandom from the seed and a fixed stream label, so repeated
 * calls with the same seed agree: Elites shuffles the pool, Elite picks an entry by node layer,
 * and BaseGroups and Groups turn that into unit lists. The shockwave side pairs validated settings
 * with a swept-band contact test, a client view and an authority state record. The view reads
 * server time, epoch and phase from its NetworkRoom, and destroys itself once these no longer
 * match.
 */
using System.Linq;

namespace LabScavs
{
    // Directed route math: server-owned and schema neutral.
    public static class DungeonRoute
    {
        /// <summary>
        /// Draws without replacement: each pass picks a random index among the remaining entries
        /// and removes it, so the result is a seed-determined permutation of elitePool. Duplicate
        /// pool entries stay separate, and an empty pool gives an empty array.
        /// </summary>
        public static string[] Elites(int seed, DungeonRulesData r)
        {
            var pool = r.elitePool.ToList();
            var rng = new DungeonRandom(seed, "route/elites");
            var result = new System.Collections.Generic.List<string>();
            while (pool.Count > 0)
            {
                int i = rng.Index(pool.Count);
                result.Add(pool[i]);
                pool.RemoveAt(i);
            } return result.ToArray();
        }
        /// <summary>
        /// Uses its own stream label, so this draw does not depend on the elite shuffle; it is true
        /// when the seeded value falls below thirdEliteChance.
        /// </summary>
        public static bool ThirdElite(int seed, DungeonRulesData r) =>
            new DungeonRandom(seed, "route/third-elite").Value < r.thirdEliteChance;
        /// <summary>
        /// Every next node passes except layer-9 Elite nodes, which are offered only when
        /// ThirdElite holds for this seed.
        /// </summary>
        public static string[] Options(int seed, DungeonNode node, DungeonRulesData r) =>
            node.next.Where(id => r.Node(id).layer != 9 || r.Node(id).kind != "Elite"
                || ThirdElite(seed, r)).ToArray();
        /// <summary>
        /// Layer 4 takes the first shuffled elite, layer 6 the second, and any other elite layer
        /// the third, so other layers need at least three pool entries. Non-elite nodes get null.
        /// </summary>
        public static string Elite(int seed, DungeonNode node, DungeonRulesData r) =>
            node.kind != "Elite" ? null : Elites(seed, r)[node.layer == 4 ? 0
                : node.layer == 6 ? 1 : 2];
        /// <summary>
        /// For elite nodes, Single requires exactly one variant whose elite equals the drawn one;
        /// zero or several matches throw.
        /// </summary>
        public static DungeonGroup[] BaseGroups(int seed, DungeonNode node, DungeonRulesData r)
        {
            var encounter = r.Encounter(node.encounter);
            return node.kind != "Elite" ? encounter.groups
                : encounter.variants.Single(v => v.elite == Elite(seed, node, r)).groups;
        }
        public static string[][] Groups(int seed, DungeonNode node, int players, DungeonRulesData r)
        {
            // ToArray gives fresh unit arrays, so appending reinforcements below never writes into
            // the rules data.
            var groups = BaseGroups(seed, node, r)
                .Select(g => g.units.ToArray()).ToArray();
            var encounter = r.Encounter(node.encounter);
            var reinforcement = encounter.reinforcement;
            // Reinforcements go only into the first group. Example: minPlayers 3, count 2, players
            // 3 appends two copies of the unit to groups[0]; with players 2 nothing changes.
            if (encounter.HasReinforcement && players >= reinforcement.minPlayers)
                groups[0] = groups[0].Concat(
                    Enumerable.Repeat(reinforcement.unit, reinforcement.count)).ToArray();
            return groups;
        }
        // Majority; leader breaks ties only when present, active and eligible.
        public static string Decide(System.Collections.Generic.IReadOnlyDictionary<ulong, string> votes,
            ulong[] members, ulong leader, string[] options, string tieChoice = null)
        {
            // Any member without a vote, or with a vote outside options, blocks the decision.
            // Votes from non-members are ignored because counting runs over members only.
            if (members.Length == 0 || members.Any(p =>
                !votes.ContainsKey(p) || !options.Contains(votes[p]))) return null;
            // Example: options A and B, votes A, A, B gives counts A=2 and B=1, so A wins. Votes A
            // and B give a 1–1 tie, so the tie branch decides.
            var counts = options.ToDictionary(o => o,
                o => members.Count(p => votes[p] == o));
            int max = counts.Values.Max();
            var best = options.Where(o => counts[o] == max).ToArray();
            if (best.Length == 1) return best[0];
            // A tie resolves only if the leader is a member and tieChoice is among the tied
            // options; otherwise there is no decision.
            return members.Contains(leader) && best.Contains(tieChoice) ? tieChoice : null;
        }
    }

    public readonly struct DungeonShockwaveSettings
    {
        public readonly float Delay, Radius, Speed, Thickness;
        public DungeonShockwaveSettings(float delay, float radius, float speed, float thickness)
        {
            Delay = delay; Radius = radius; Speed = speed; Thickness = thickness;
        }
        /// <summary>
        /// The delay must be finite and non-negative; radius, speed and thickness must be finite
        /// and positive, and the band may not be thicker than the radius.
        /// </summary>
        public bool Valid => float.IsFinite(Delay) && Delay >= 0 && float.IsFinite(Radius)
            && Radius > 0 && float.IsFinite(Speed) && Speed > 0 && float.IsFinite(Thickness)
            && Thickness > 0 && Thickness <= Radius;
        /// <summary>
        /// Example: radius 10 at speed 5 takes 2 seconds; Valid guarantees a positive speed, so
        /// this stays finite.
        /// </summary>
        public double TravelSeconds => Radius / Speed;
    }

    public static class DungeonShockwaveGeometry
    {
        // Conservative actor footprint intersected with the swept annulus front.
        public static bool TrySweptContact(UnityEngine.Vector3 origin, UnityEngine.Collider body,
            float previousFront, float front, DungeonShockwaveSettings settings,
            out UnityEngine.Vector3 contact)
        {
            // On every rejection, contact is left at the origin.
            contact = origin;
            if (!settings.Valid || !float.IsFinite(previousFront)
                || !float.IsFinite(front) || previousFront < 0
                || previousFront > settings.Radius || front < previousFront
                || !CombatGeometry.TryFootprint(body, out var center, out float radius)) return false;
            // Distance is measured in the horizontal plane only, so the body's height does not
            // matter.
            var flat = UnityEngine.Vector3.ProjectOnPlane(center - origin, UnityEngine.Vector3.up);
            float distance = flat.magnitude;
            // The swept band runs from the previous front's trailing edge out to the current
            // front, capped at the radius. Example: previousFront 4, front 6, thickness 1 gives
            // the band 3 to 6.
            float inner = UnityEngine.Mathf.Max(0f, previousFront - settings.Thickness);
            float outer = UnityEngine.Mathf.Min(settings.Radius, front);
            // The body's footprint spans distance ± radius and must overlap the band. A body at
            // distance 7 with radius 0.5 starts at 6.5, beyond the outer edge of 6, so it is
            // missed.
            if (distance + radius < inner || UnityEngine.Mathf.Max(0f, distance - radius) > outer) return false;
            // A body centred on the origin has no horizontal direction, so forward is used
            // instead.
            var direction = distance > .00001f ? flat / distance : UnityEngine.Vector3.forward;
            // Contact lies on the ray toward the body, at its nearest edge but never inside the
            // band's inner edge.
            contact = origin + direction * UnityEngine.Mathf.Max(inner,
                UnityEngine.Mathf.Max(0f, distance - radius));
            return true;
        }
    }

    // Client-local visual lifecycle; it never owns timing or damage authority.
    public sealed class DungeonShockwaveView : UnityEngine.MonoBehaviour
    {
        private NetworkRoom room;
        private int id;
        private UnityEngine.Vector3 center;
        private DungeonShockwaveSettings settings;
        /// <summary>
        /// release is the scheduled launch time passed in; started is the server time actually
        /// given to StartWave.
        /// </summary>
        private double release, started;
        private bool launched;
        private UnityEngine.LineRenderer cue, centerMark;
        private readonly System.Collections.Generic.List<UnityEngine.LineRenderer> front =
            new System.Collections.Generic.List<UnityEngine.LineRenderer>();
        public int Epoch { get; private set; }
        public bool Launched => launched;
        /// <summary>
        /// Elapsed server time since launch times speed, clamped to the range 0 to Radius. Example:
        /// speed 5 after 1.2 s gives 6, then clamps to 5 if Radius is 5.
        /// </summary>
        public float FrontRadius => !launched || room == null
            ? 0f : UnityEngine.Mathf.Min(settings.Radius,
                UnityEngine.Mathf.Max(0f, (float)(room.NetworkManager.ServerTime.Time - started)
                    * settings.Speed));
        public UnityEngine.Vector3 Center => center;

        public void Initialize(NetworkRoom owner, int waveId, UnityEngine.Vector3 origin,
            DungeonShockwaveSettings value, double releaseAt, int epoch)
        {
            room = owner; id = waveId; center = origin; settings = value; release = releaseAt;
            Epoch = epoch;
            cue = DungeonVisuals.Range(center, UnityEngine.Vector3.forward, settings.Radius, 360f,
                DungeonRules.Current.presentation.telegraphWidth, UnityEngine.Color.red);
            cue.name = "Delayed shockwave skill warning";
            cue.transform.SetParent(transform, false);
            // Draw exactly the authority's swept boundary: obstacles and walls
            // clip the warning instead of showing an unreachable full annulus.
            var tuning = room.Members.FirstOrDefault()?.GetComponent<NetworkPlayer>().Tuning;
            // Without any member's tuning, the warning ring stays unclipped at full radius.
            if (tuning == null) return;
            var wallCenter = center;
            // Wall probes run at attack height above the room origin, not at the ring's drawn
            // height.
            wallCenter.y = room.Origin.y + tuning.attackHeight;
            // Each ring vertex is pulled inward along its horizontal direction to the wall
            // distance, keeping its original height.
            for (int i = 0; i < cue.positionCount; i++)
            {
                var point = cue.GetPosition(i);
                var direction = UnityEngine.Vector3.ProjectOnPlane(point - center,
                    UnityEngine.Vector3.up).normalized;
                var clipped = center + direction * SkillTargets.WallDistance(
                    wallCenter, direction, settings.Radius, tuning);
                clipped.y = point.y;
                cue.SetPosition(i, clipped);
            }
        }

        public void StartWave(double at)
        {
            // Repeat launches are ignored, so started is fixed by the first call.
            if (launched) return;
            launched = true; started = at;
            if (cue != null) Destroy(cue.gameObject);
            const string shader = "Universal Render Pipeline/Unlit";
            int segments = SkillCatalog.Current.Data.presentation.circleSegments;
            var material = new UnityEngine.Material(UnityEngine.Shader.Find(shader))
                { color = UnityEngine.Color.white };
            // All front segments share this one material, which is handed to the lifetime
            // component on this object.
            gameObject.AddComponent<DungeonMaterialLifetime>().Material = material;
            for (int i = 0; i < segments; i++)
            {
                var child = new UnityEngine.GameObject("White shockwave front segment");
                child.transform.SetParent(transform, false);
                // Rotating 90° about X points the transform's Z axis downward, so TransformZ
                // alignment lays each segment flat on the ground.
                child.transform.rotation = UnityEngine.Quaternion.Euler(90, 0, 0);
                var line = child.AddComponent<UnityEngine.LineRenderer>();
                line.useWorldSpace = true; line.alignment = UnityEngine.LineAlignment.TransformZ;
                line.sharedMaterial = material;
                line.startColor = line.endColor = UnityEngine.Color.white;
                // Segments start hidden; RenderFront decides visibility from walls and radius.
                line.positionCount = 2; line.enabled = false;
                front.Add(line);
            }
            centerMark = DungeonVisuals.Range(center, UnityEngine.Vector3.forward,
                DungeonRules.Current.presentation.telegraphWidth, 360f,
                DungeonRules.Current.presentation.telegraphWidth, UnityEngine.Color.white);
            centerMark.name = "Shockwave fixed center";
            centerMark.transform.SetParent(transform, false);
            // Drawing immediately avoids one frame with no visible front after the cue is
            // destroyed.
            RenderFront();
        }

        /// <summary>
        /// Each segment is a chord between two evenly spaced angles, drawn as a line whose width
        /// equals the visible part of the band.
        /// </summary>
        private void RenderFront()
        {
            float radius = FrontRadius;
            // Capping thickness at the radius keeps the inner edge at zero or above; at launch the
            // radius is 0, so every segment stays hidden.
            float thickness = UnityEngine.Mathf.Min(settings.Thickness, radius);
            var tuning = room.Members.FirstOrDefault()?.GetComponent<NetworkPlayer>().Tuning;
            if (tuning == null) return;
            var wallCenter = center;
            wallCenter.y = room.Origin.y + tuning.attackHeight;
            for (int segment = 0; segment < front.Count; segment++)
            {
                var a = UnityEngine.Quaternion.Euler(0, 360f * segment / front.Count, 0)
                    * UnityEngine.Vector3.forward;
                var b = UnityEngine.Quaternion.Euler(0, 360f * (segment + 1)
                    / front.Count, 0) * UnityEngine.Vector3.forward;
                var middle = (a + b).normalized;
                float inner = UnityEngine.Mathf.Max(0f, radius - thickness);
                float wallA = SkillTargets.WallDistance(wallCenter, a, radius, tuning);
                float wallB = SkillTargets.WallDistance(wallCenter, b, radius, tuning);
                float wallM = SkillTargets.WallDistance(wallCenter, middle, radius, tuning);
                var line = front[segment];
                // A wall closer than the inner edge at either end or the middle means the wave is
                // blocked there, so the segment is hidden.
                line.enabled = thickness > 0f && wallA >= inner && wallB >= inner && wallM >= inner;
                if (!line.enabled) continue;
                // The outer edge is trimmed to the nearest of the three wall samples.
                float visibleOuter = UnityEngine.Mathf.Min(radius, UnityEngine.Mathf.Min(wallA, wallB, wallM));
                float visibleWidth = UnityEngine.Mathf.Max(0f, visibleOuter - inner);
                line.startWidth = line.endWidth = visibleWidth;
                // Example: radius 6, thickness 1 and distant walls give inner 5 and width 1, so
                // the chord is drawn at 5.5.
                var p0 = center + a * (inner + visibleWidth * .5f);
                var p1 = center + b * (inner + visibleWidth * .5f);
                p0.y = p1.y = room.Origin.y + 0.06f; line.SetPosition(0, p0); line.SetPosition(1, p1);
            }
        }

        private void Update()
        {
            if (room == null || !room.IsSpawned || room.Epoch != Epoch
                || room.Phase != RoomPhase.Combat)
                { Destroy(gameObject); return; }
            // Before launch the lifetime counts from the scheduled release, so a view whose launch
            // never arrives still expires.
            if (room.NetworkManager.ServerTime.Time
                    >= (launched ? started : release) + settings.TravelSeconds)
                { Destroy(gameObject); return; }
            if (launched) RenderFront();
        }

        /// <summary>
        /// Lets the room drop its reference to this view under its id.
        /// </summary>
        private void OnDestroy() { if (room != null) room.ForgetDungeonShockwaveView(id, this); }
    }

    // Authority-owned expanding hazard. Hits are limited to active enemy teams.
    public sealed class DungeonShockwaveState
    {
        public readonly int Id, Epoch;
        public readonly ulong SourceId;
        public readonly int? SourceTeam;
        public readonly UnityEngine.Vector3 Center;
        public readonly DungeonShockwaveSettings Settings;
        public readonly DamageResult Damage;
        public readonly double ReleaseAt;
        public bool Launched { get; internal set; }
        public double Started { get; internal set; }
        public float Front { get; internal set; }
        /// <summary>
        /// Both target lists are returned as new arrays sorted by id.
        /// </summary>
        public ulong[] ExcludedTargets => excluded.OrderBy(id => id).ToArray();
        public ulong[] HitTargets => hits.OrderBy(id => id).ToArray();
        internal readonly System.Collections.Generic.HashSet<ulong> hits =
            new System.Collections.Generic.HashSet<ulong>();
        internal readonly System.Collections.Generic.HashSet<ulong> excluded =
            new System.Collections.Generic.HashSet<ulong>();
        internal DungeonShockwaveState(int id, NetworkGoblin source, UnityEngine.Vector3 center,
            DungeonShockwaveSettings settings, DamageResult damage, double now, int epoch)
        {
            Id = id; Epoch = epoch; SourceId = source.NetworkObjectId; SourceTeam = CombatUnits.Team(source);
            Center = center; Settings = settings; Damage = damage;
            // SourceTeam comes from CombatUnits.Team and may be null. Launched, Started and Front
            // are set later by internal code.
            ReleaseAt = now + settings.Delay;
        }
    }
}
