/*
 * Server-driven hunter ground area that acts either as a bear trap or as an arrow rain. Initialize
 * stores the owner, rank and kind in plain fields on the server before spawning. OnNetworkSpawn
 * copies them into server-written network variables so clients can read them, then derives the
 * radius, expiry and first tick. On the server, Update despawns the area when its owner or room is
 * gone, or when combat is off outside practice learning. Otherwise a trap strikes the nearest
 * enemy once and disappears, while rain slows enemies inside it and damages them each tick until
 * expiry. Clients only draw the ring and the falling arrows.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed class NetworkHunterArea : NetworkBehaviour
    {
        private readonly NetworkVariable<ulong> ownerId = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> rank = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> trap = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> expires = new(writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server-only time of the next rain damage tick, in server time.
        /// </summary>
        private double nextTick;
        private ulong initialOwner;
        private int initialRank;
        private bool initialTrap;
        private float radius;
        private float rainDamage;
        private GameObject ring;
        /// <summary>
        /// Null before spawn or once the owner's network object is no longer spawned.
        /// </summary>
        private RoomMember Owner => IsSpawned && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(ownerId.Value, out var o) ? o.GetComponent<RoomMember>() : null;
        public NetworkRoom Room => Owner?.Room;
        public bool IsTrap => trap.Value;
        private SkillDefinition Skill => SkillCatalog.Current.Find(IsTrap ? "hunter.bear-trap" : "hunter.arrow-rain");
        /// <summary>
        /// Rain damage is fixed here from the caster's attack at cast time. For example, damage 10
        /// plus attack 20 × attackMultiplier 0.5 gives 20 per tick. Trap damage is instead read
        /// when the trap triggers.
        /// </summary>
        public void Initialize(RoomMember source, int level, bool isTrap) {
            initialOwner = source.NetworkObjectId;
            initialRank = level;
            initialTrap = isTrap;
            if (!isTrap) {
                var skill = SkillCatalog.Current.Find("hunter.arrow-rain");
                rainDamage = skill.Number("damage", level) + source.Stats.attack * skill.Number("attackMultiplier", level);
            }
        }
        public override void OnNetworkSpawn() {
            // The variables must be set before the next line, because the radius reads IsTrap and
            // rank.Value.
            if (IsServer){ ownerId.Value = initialOwner; rank.Value = initialRank; trap.Value = initialTrap; }
            radius = IsTrap ? CharacterSpatialRules.ReferenceBodyRadius(Owner) * Skill.Number("bodyRadiusRatio", rank.Value) : Skill.Number("radius", rank.Value);
            // The first rain tick falls one tickSeconds after spawn, not at spawn.
            if (IsServer){ expires.Value = NetworkManager.ServerTime.Time + Skill.Number("duration", rank.Value); if (!IsTrap) nextTick = NetworkManager.ServerTime.Time + Skill.Number("tickSeconds", rank.Value); }
            // A null color makes Ring fall back to the hunter presentation color, so only the trap
            // takes the owner's color.
            if (IsClient && !Application.isBatchMode) { ring = HunterVisualsHelper.Ring(IsTrap ? "Bear trap" : "Arrow rain", radius, IsTrap ? Owner.VisualColor : null); ring.transform.SetParent(transform, false); if (IsTrap) CreateTrapTeeth(); }
        }
        private void CreateTrapTeeth() {
            for (var i = 0; i < 8; i++) {
                var tooth = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                Destroy(tooth.GetComponent<Collider>());
                tooth.transform.SetParent(ring.transform, false);
                // Eight teeth spaced by π/4 (45°) around the ring edge.
                var angle = i * Mathf.PI / 4f;
                tooth.transform.localPosition = new Vector3(Mathf.Sin(angle) * radius, .08f, Mathf.Cos(angle) * radius);
                tooth.transform.localScale = new Vector3(.07f, .15f, .07f);
                var block = new MaterialPropertyBlock(); block.SetColor("_BaseColor", Owner.VisualColor);
                CombatEffectMaterial.Apply(tooth.GetComponent<Renderer>());
                tooth.GetComponent<Renderer>().SetPropertyBlock(block);
            }
        }
        /// <summary>
        /// Controls this rain slowed on the previous frame, kept so that those who leave the circle
        /// get their slow cleared.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<NetworkControl> slowed = new();
        private float nextArrow;
        private void Update() {
            if (!IsSpawned) return;
            // Clients skip all game logic and only spawn arrow visuals.
            if (!IsServer) { RainVisual(); return; }
            var owner = Owner; var room = owner?.Room;
            if (owner == null || room == null || (!RoomRules.CombatEffectsAllowed(room) && !room.PracticeLearning)) { NetworkObject.Despawn(); return; }
            var now = NetworkManager.ServerTime.Time;
            // In practice learning with combat off, the area stays alive but deals no damage.
            if (RoomRules.CombatEffectsAllowed(room)) {
                var enemies = SkillTargets.Enemies(owner)
                    .Where(t => CombatGeometry.InCircle(transform.position, t.GetComponent<Collider>(), radius))
                    .ToArray();
                if (IsTrap) {
                    if (now < expires.Value && enemies.Length > 0) {
                        // Nearest by distance to the body surface, with ties broken by
                        // NetworkObjectId so every run picks the same victim.
                        var victim = enemies
                            .OrderBy(t => CombatGeometry.DistanceToBody(transform.position, t.GetComponent<Collider>()))
                            .ThenBy(t => t.NetworkObjectId).First();
                        SkillTargets.Damage(owner, victim, new(Skill.Number("damage", rank.Value), DamageKind.Physical, false, DamageSource.Skill, false, statisticsId: Skill.id), room.Epoch);
                        if (CombatUnits.Health(victim) > 0)
                            victim.GetComponent<NetworkControl>()?.RootServer(Skill.Number("root", rank.Value));
                        // A trap is spent after one hit. With no enemy in range it simply waits
                        // until expiry.
                        NetworkObject.Despawn();
                        return;
                    }
                } else {
                    var currentlySlowed = new System.Collections.Generic.HashSet<NetworkControl>(enemies.Select(t => t.GetComponent<NetworkControl>()).Where(c => c != null));
                    // Slows are set and cleared under this area's NetworkObjectId, so zero here
                    // removes only this area's slow.
                    foreach (var c in slowed) if (c != null && !currentlySlowed.Contains(c)) c.SetSlowServer(NetworkObjectId, 0);
                    foreach (var c in currentlySlowed) c.SetSlowServer(NetworkObjectId, Skill.Number("slow", rank.Value));
                    slowed.Clear(); slowed.UnionWith(currentlySlowed);
                    // Catches up on every tick missed since the last frame, but not ticks past
                    // expiry. With tickSeconds 0.5, a spawn at 10 and expiry at 13, ticks land at
                    // 10.5, 11 … 13, six in all; the 1e-8 tolerance keeps the tick exactly at 13.
                    while (nextTick <= now + 1e-8 && nextTick <= expires.Value + 1e-8) { nextTick += Skill.Number("tickSeconds", rank.Value); foreach (var t in enemies) SkillTargets.Damage(owner, t, new(rainDamage, DamageKind.Physical, false, DamageSource.Skill, false, statisticsId: Skill.id), room.Epoch); }
                }
            } else if (!IsTrap) { while (nextTick <= now) nextTick += Skill.Number("tickSeconds", rank.Value); foreach(var c in slowed) if (c != null) c.SetSlowServer(NetworkObjectId, 0); slowed.Clear(); }
            if (now >= expires.Value) NetworkObject.Despawn();
            else RainVisual();
        }
        private void RainVisual() {
            if (!IsClient || Application.isBatchMode || IsTrap || Time.time < nextArrow || !RoomRules.CombatEffectsAllowed(Room)) return;
            nextArrow = Time.time + SkillCatalog.Current.Data.presentation.rainVisualInterval;
            var point = Random.insideUnitCircle * radius;
            var arrow = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            Destroy(arrow.GetComponent<Collider>()); arrow.layer = 2;
            arrow.transform.position = transform.position + new Vector3(point.x, SkillCatalog.Current.Data.presentation.rainVisualHeight, point.y);
            arrow.transform.localScale = new Vector3(.04f, .5f, .04f);
            var block = new MaterialPropertyBlock(); block.SetColor("_BaseColor", HunterVisualsHelper.Color(SkillCatalog.Current.Data.presentation.hunterColor));
            CombatEffectMaterial.Apply(arrow.GetComponent<Renderer>());
            arrow.GetComponent<Renderer>().SetPropertyBlock(block);
            arrow.AddComponent<HunterFallingArrow>();
        }
        /// <summary>
        /// The server lifts any slows still held so that despawning leaves no enemy slowed, and
        /// clients destroy their ring.
        /// </summary>
        public override void OnNetworkDespawn() { if (IsServer) foreach (var c in slowed) if (c != null && c.IsSpawned) c.SetSlowServer(NetworkObjectId, 0); slowed.Clear(); if (ring != null) Destroy(ring); }
    }
}
