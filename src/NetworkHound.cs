/*
 * Runs a summoned companion whose movement, targeting and attacks are decided only on the server,
 * while every peer shows its health, hits and attack arcs. Initialize must be called before the
 * object is spawned, because OnNetworkSpawn copies the staged owner id and rank into replicated
 * variables and then sizes the body, stats, health and lifetime from skill numbers at that rank.
 * Each server frame, Update picks a target, steers or slides around walls, and on cooldown hands a
 * resolved hit to the target's own damage method. Incoming healing, damage and life loss change
 * the replicated health and send RPCs that show numbers, and LateUpdate despawns the hound once
 * health is zero.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;

namespace LabScavs
{
    [RequireComponent(typeof(CharacterController))]
    public sealed partial class NetworkHound : NetworkBehaviour
    {
        /// <summary>
        /// NetworkObjectId of the creating member; only the server writes it, and the Owner getter
        /// reads it on every peer.
        /// </summary>
        private readonly NetworkVariable<ulong> ownerId = new NetworkVariable<ulong>();
        /// <summary>
        /// Skill level passed to every Skill.Number lookup, so the body size, stats, ranges and
        /// timings on clients follow this replicated value.
        /// </summary>
        private readonly NetworkVariable<int> rank = new NetworkVariable<int>();
        private readonly NetworkVariable<int> health = new NetworkVariable<int>();
        /// <summary>
        /// Server time after which Update despawns the hound.
        /// </summary>
        private readonly NetworkVariable<double> expires = new NetworkVariable<double>();
        /// <summary>
        /// Horizontal normal of the last side collision; it is cleared before each movement so only
        /// hits from that move count.
        /// </summary>
        private Vector3 wallNormal;
        /// <summary>
        /// Server-only cooldown deadline in server time; it is never replicated.
        /// </summary>
        private double nextAttack;
        private ulong initialOwner;
        private int initialRank;
        private CharacterController body;
        /// <summary>
        /// Null until spawn, which is why MaxHealth falls back to 1.
        /// </summary>
        private DerivedStats stats;
        private CharacterProfile statProfile;
        private RoomMember owner;

        // Returns the room member who created this hound, resolving it from the replicated owner id.
        public RoomMember Owner
        {
            get
            {
                // Only a found member is cached, so the lookup is retried on later reads until the
                // owner's object is spawned on this peer.
                if (owner == null && IsSpawned &&
                    NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(ownerId.Value, out NetworkObject networkObject))
                {
                    owner = networkObject.GetComponent<RoomMember>();
                }
                return owner;
            }
        }
        public NetworkRoom Room => Owner?.Room;
        public int Health => health.Value;
        public int AttackVisualEvents { get; private set; }
        public DerivedStats Stats => stats;
        public int MaxHealth => stats?.maxHealth ?? 1;
        /// <summary>
        /// Looked up in the catalog on every access rather than stored.
        /// </summary>
        private SkillDefinition Skill => SkillCatalog.Current.Find("hunter.bloodhound");

        // Stores the hunter and rank before NGO creates the networked object.
        public void Initialize(RoomMember source, int level)
        {
            // Keeps only the id, which the Owner getter later resolves through the spawn manager.
            initialOwner = source.NetworkObjectId;
            initialRank = level;
        }

        // Applies replicated combat settings on every peer and server health settings on the host.
        public override void OnNetworkSpawn()
        {
            NetworkPresentation.Configure(this);
            // Only the server may write network variables; clients receive these values through
            // replication.
            if (IsServer)
            {
                ownerId.Value = initialOwner;
                rank.Value = initialRank;
            }
            CharacterBalanceData balance = CharacterBalance.Current;
            // The profile has no weapon, the starter items and default attributes, so the stats
            // depend only on the balance data plus the rank-based blessing.
            CharacterProfile profile = CharacterRules.NewProfile(balance);
            profile.weaponId = "";
            profile.inventoryIds = System.Linq.Enumerable.ToArray(balance.starterItemIds);
            profile.attributes = new BaseAttributes();
            statProfile = profile;
            // Has to run after statProfile is set, because it returns early on null, and before
            // health is set from stats.maxHealth.
            RecalculateBlessings();
            body = GetComponent<CharacterController>();
            body.radius = Skill.Number("bodyRadius", rank.Value);
            body.height = Skill.Number("bodyHeight", rank.Value);
            // Raising the center by half the height puts the bottom of the capsule at the
            // transform's origin.
            body.center = Vector3.up * body.height * 0.5f;
            // The controller is enabled only on the server, since only the server moves the hound.
            body.enabled = IsServer;
            if (IsServer)
            {
                health.Value = stats.maxHealth;
                // For example, at server time 100 with a rank duration of 20, the hound expires at
                // 120.
                expires.Value = NetworkManager.ServerTime.Time + Skill.Number("duration", rank.Value);
            }
            if (Owner != null)
            {
                // A property block tints each renderer with the owner's color without creating new
                // material instances.
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                properties.SetColor("_BaseColor", Owner.VisualColor);
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
                {
                    renderer.SetPropertyBlock(properties);
                }
            }
        }

        // Rebuilds local movement statistics after a replicated Blessing state change.
        public void RecalculateBlessings()
        {
            // Guards against calls made before OnNetworkSpawn has built the profile.
            if (statProfile == null)
            {
                return;
            }
            StatModifiers blessing = new StatModifiers
            {
                strength = Skill.Number("strength", rank.Value),
                agility = Skill.Number("agility", rank.Value),
                constitution = Skill.Number("constitution", rank.Value),
                intelligence = Skill.Number("intelligence", rank.Value),
                perception = Skill.Number("perception", rank.Value),
                charisma = Skill.Number("charisma", rank.Value)
            };
            // The same blessing values are also handed to NetworkControl when that component is
            // present.
            GetComponent<NetworkControl>()?.AddBlessingBonus(blessing);
            stats = CharacterRules.Calculate(statProfile, CharacterBalance.Current, blessing);
        }

        // Adds authority-calculated health, limits it to the local bloodhound maximum, and shows it for valid allies.
        public int ApplyServerHealing(RoomMember healer, float intent, int epoch, string statisticsSource = "healing.other")
        {
            // Healing is refused on clients, on a dead hound, from a null healer, across rooms or
            // teams, from a healer that cannot act in this epoch, and for a NaN, infinite or
            // non-positive intent.
            if (!IsServer || Health <= 0 || healer == null || healer.Room != Room ||
                healer.Team != Owner.Team || !healer.CanAct(epoch) || float.IsNaN(intent) ||
                float.IsInfinity(intent) || intent <= 0f)
            {
                return 0;
            }
            // The intent is adjusted by HealingOutput before it is recorded and rounded.
            intent = CombatUnits.HealingOutput(healer, this, intent);
            CombatUnits.RecordNpcHealing(healer, this, intent);
            // Rounds half up and caps at the missing health: with max 50, health 45 and intent
            // 7.4, FloorToInt(7.9) gives 7, and min(5, 7) heals 5.
            int healed = Mathf.Min(MaxHealth - Health, Mathf.FloorToInt(intent + 0.5f));
            health.Value += healed;
            // Recorded even when the hound was already full and healed is 0.
            Room.RecordCombatHealingServer(healer, statisticsSource, intent, healed);
            if (healed > 0)
            {
                HealRpc(healed, epoch);
            }
            return healed;
        }

        public int HealingEventCount { get; private set; }
        public int LastHealing { get; private set; }

        // Shows validated healing on every peer while the target stores only its authoritative current health.
        [Rpc(SendTo.Everyone)]
        private void HealRpc(int amount, int epoch)
        {
            // These counters change on every peer, so each client tracks how many healing events
            // it has shown.
            HealingEventCount++;
            LastHealing = amount;
            DamageNumbers.ShowHealing(Room, epoch, transform.position, amount);
        }

        // Shows a confirmed hit on every peer; the shared health itself is already replicated.
        [Rpc(SendTo.Everyone)]
        private void HitRpc(int amount, DamageKind kind, bool critical, int epoch)
        {
            DamageNumbers.Show(Room, epoch, transform.position, new DamageResult(amount, kind, critical));
        }

        // Despawns the hound on the host once its health is gone.
        private void LateUpdate()
        {
            // Death is handled here rather than inside the damage methods, so the remaining work
            // of a damaging frame finishes before despawn.
            if (IsSpawned && IsServer && Health <= 0)
            {
                NetworkObject.Despawn();
            }
        }

        // Moves toward the hunter and performs a full-circle direct attack against the nearest enemy on the host.
        private void Update()
        {
            // Clients never simulate the hound; they only receive its state and RPCs.
            if (!IsSpawned || !IsServer)
            {
                return;
            }
            NetworkRoom room = Room;
            double now = NetworkManager.ServerTime.Time;
            // Despawns when the owner or room is gone, the lifetime has run out, or combat effects
            // are off outside practice learning.
            if (Owner == null || room == null || now >= expires.Value ||
                (!RoomRules.CombatEffectsAllowed(room) && !room.PracticeLearning))
            {
                NetworkObject.Despawn();
                return;
            }
            // In practice learning with combat effects off, the hound stays spawned but idles.
            if (Health <= 0 || !RoomRules.CombatEffectsAllowed(room))
            {
                return;
            }
            NetworkControl control = GetComponent<NetworkControl>();
            // Stun and knockback skip both movement and attacks for the frame.
            if (control.Stunned || control.BeingKnockedBack)
            {
                return;
            }
            IEnumerable<NetworkObject> candidates = EnemyCandidates();
            RoomMember forced = control.TauntTarget;
            // Descending order on a bool puts bleeding targets first, then the nearest body, then
            // the lowest object id, so ties always resolve the same way.
            NetworkObject target = candidates
                .OrderByDescending(spawned => spawned.GetComponent<NetworkControl>()?.BleedRemaining > 0f)
                .ThenBy(spawned => CombatGeometry.DistanceToBody(transform.position, spawned.GetComponent<Collider>()))
                .ThenBy(spawned => spawned.NetworkObjectId)
                .FirstOrDefault();
            // Without a target, the hound heads toward its owner.
            Vector3 focus = target != null ? target.transform.position : Owner.transform.position;
            // If no direction can be formed, for example when the focus point coincides with the
            // hound, the whole frame is skipped.
            if (!SkillAim.TryDirection(transform.position, focus, out Vector3 forward))
            {
                return;
            }
            transform.rotation = Quaternion.LookRotation(forward);
            // With a target, being in reach means a real hit could land within range; without one,
            // it means being within followDistance of the owner.
            bool inReach = target != null
                ? CombatGeometry.InCircle(transform.position, target.GetComponent<Collider>(),
                    Skill.Number("range", rank.Value)) && ClearAttackPath(target, forward)
                : (focus - transform.position).magnitude <= Skill.Number("followDistance", rank.Value);
            if (!inReach && !control.Rooted)
            {
                // The step is base speed times the clamped stat multiplier and control multiplier:
                // 5 × 1.2 × 1 × 0.02 s moves 0.12 units.
                MoveAroundObstacle(forward, CharacterBalance.Current.baseMoveSpeed *
                    Mathf.Max(0f, Stats.moveSpeedMultiplier) * control.MovementMultiplier * Time.deltaTime);
            }
            // The hound can move on the same frame it is still cooling down, but it attacks only
            // once reach and the cooldown allow it.
            if (target == null || !inReach || now < nextAttack)
            {
                return;
            }
            // A taunt replaces the chosen target only at attack time; if the taunter is not a
            // valid candidate in range, no attack happens and the cooldown is not spent.
            if (forced != null)
            {
                // candidates is a lazy query, so enumerating it here runs the map and range
                // filters again.
                target = candidates.FirstOrDefault(spawned => spawned == forced.NetworkObject);
                if (target == null || !CombatGeometry.InCircle(transform.position, target.GetComponent<Collider>(),
                        Skill.Number("range", rank.Value)) ||
                    !SkillAim.TryDirection(transform.position, target.transform.position, out forward))
                {
                    return;
                }
            }
            // Attack height comes from the owner's combat tuning, not from the hound's own
            // settings.
            Vector3 origin = transform.position + Vector3.up * Owner.GetComponent<NetworkPlayer>().Tuning.attackHeight;
            Collider candidateBody = target.GetComponent<Collider>();
            // A 360-degree sector accepts contact in any direction; the returned tip must then
            // have a clear path from the origin.
            if (!CombatGeometry.TrySectorContact(origin, forward, candidateBody,
                    Skill.Number("range", rank.Value), 360f, out Vector3 swordTip) ||
                !CombatGeometry.ClearPath(origin, swordTip, candidateBody,
                    Owner.GetComponent<NetworkPlayer>().Tuning, Owner, true))
            {
                return;
            }
            // The interval is divided by 1 plus attack speed: an interval of 1.5 with attackSpeed
            // 0.5 gives a cooldown of 1.0 s.
            nextAttack = now + Skill.Number("attackInterval", rank.Value) / (1f + Stats.attackSpeed);
            AttackVisualRpc(origin, forward, room.Epoch);
            // Each hit rolls UnityEngine.Random.value, so critical outcomes differ from attack to
            // attack.
            DamageResult damage = DamageRules.Resolve(Stats, Stats.attack, UnityEngine.Random.value,
                DamageSource.Attack, DamageKind.Physical, false, false).WithStatisticsId("hunter.bloodhound");
            // The first matching component receives the hit, credited to the owner with the hound
            // as threat actor and ownerTriggers false.
            if (target.TryGetComponent(out RoomMember member))
            {
                member.ApplyServerDamage(Owner, damage, room.Epoch, false, NetworkObject);
            }
            else if (target.TryGetComponent(out TrainingDummy dummy))
            {
                dummy.ApplyServerDamage(damage, Owner, false, NetworkObject);
            }
            else if (target.TryGetComponent(out NetworkHound hound))
            {
                hound.ApplyServerDamage(Owner, damage, room.Epoch, false, NetworkObject);
            }
            else if (target.TryGetComponent(out NetworkGoblin goblin))
            {
                goblin.ApplyServerDamage(Owner, damage, room.Epoch, false, NetworkObject);
            }
        }

        // Lists the hunter's enemies on the current map that lie within the search range.
        private IEnumerable<NetworkObject> EnemyCandidates()
        {
            // Only the owner's enemies that are on the current map and whose bodies touch the
            // searchRange circle qualify.
            return SkillTargets.Enemies(Owner).Where(target => IsCurrentMapTarget(target) &&
                CombatGeometry.InCircle(transform.position, target.GetComponent<Collider>(),
                    Skill.Number("searchRange", rank.Value)));
        }

        // Prevents current-map dungeon monsters from being found through adjacent active room registrations.
        private bool IsCurrentMapTarget(NetworkObject target)
        {
            // Rejects the hound itself, unspawned objects and objects that belong to another room.
            if (target == null || target == NetworkObject || !target.IsSpawned || CombatUnits.Room(target) != Room)
            {
                return false;
            }
            Collider body = target.GetComponent<Collider>();
            if (body == null || !body.enabled || !target.gameObject.activeInHierarchy)
            {
                return false;
            }
            // Positions are compared relative to the room origin, and non-finite offsets are
            // rejected before any cell or bounds math.
            Vector3 offset = target.transform.position - Room.Origin;
            if (!float.IsFinite(offset.x) || !float.IsFinite(offset.z))
            {
                return false;
            }
            if (Room.Mode == GameMode.Dungeon)
            {
                // No target counts while the dungeon map is changing.
                if (Room.DungeonMapTransitioning)
                {
                    return false;
                }
                DungeonLayout layout = Room.DungeonLayout;
                Vector2Int cell = layout.Cell(offset);
                // A target counts if its cell is dry or is an in-bounds cell marked '~'.
                return layout.Dry(cell.x, cell.y) || (cell.x >= 0 && cell.y >= 0 && cell.x < layout.columns &&
                    cell.y < layout.rows && layout.cells[cell.y * layout.columns + cell.x] == '~');
            }
            if (Room.Mode == GameMode.Arena)
            {
                ArenaRuleData arena = ArenaRules.Current;
                // Arena bounds are half the grid size: 20 columns of cell size 2 allow |x| < 20.
                return Mathf.Abs(offset.x) < arena.columns * arena.cellSize * 0.5f &&
                       Mathf.Abs(offset.z) < arena.rows * arena.cellSize * 0.5f;
            }
            // Other modes use a square of the half-size from the owner's motor tuning.
            float size = Owner.GetComponent<PlayerMotor>().Tuning.arenaHalfSize;
            return Mathf.Abs(offset.x) < size && Mathf.Abs(offset.z) < size;
        }

        // Tells every client in this room when the body sword starts its attack animation.
        [Rpc(SendTo.Everyone)]
        private void AttackVisualRpc(Vector3 origin, Vector3 direction, int epoch)
        {
            // Each receiving peer checks its own room state, so a stale epoch or disabled combat
            // effects drop the visual.
            if (Room == null || Room.Epoch != epoch || !RoomRules.CombatEffectsAllowed(Room) || Owner == null)
            {
                return;
            }
            // Counts only arcs that were actually drawn.
            AttackVisualEvents++;
            CombatVisuals.SwordArc(origin, direction, Owner.GetComponent<NetworkPlayer>().Tuning,
                Skill.Number("range", rank.Value), Owner, Skill.Number("attackVisualDegrees", rank.Value), false);
        }

        // Rejects a target when any obstacle is between the bloodhound torso and the aimed body-sword hit zone.
        private bool ClearAttackPath(NetworkObject target, Vector3 direction)
        {
            // Uses the same geometry as the attack in Update, so the hound stops approaching only
            // where a hit could connect.
            CombatTuning tuning = Owner.GetComponent<NetworkPlayer>().Tuning;
            Vector3 origin = transform.position + Vector3.up * tuning.attackHeight;
            Collider body = target.GetComponent<Collider>();
            return CombatGeometry.TrySectorContact(origin, direction, body,
                       Skill.Number("range", rank.Value), 360f, out Vector3 swordTip) &&
                   CombatGeometry.ClearPath(origin, swordTip, body, tuning, Owner, true);
        }

        // Remembers the most recent wall normal to push the movement around the obstacle.
        private void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // Target colliders and surfaces facing mostly upward (normal.y of 0.5 or more) are
            // ignored, so only walls steer the slide.
            if (!CombatTargets.IsTarget(hit.collider) && hit.normal.y < 0.5f)
            {
                wallNormal = hit.normal;
                wallNormal.y = 0f;
                wallNormal.Normalize();
            }
        }

        // Retries one directional obstacle with only its tangent.
        private void MoveAroundObstacle(Vector3 direction, float step)
        {
            Vector3 before = transform.position;
            // OnControllerColliderHit runs during Move, so clearing first leaves only this move's
            // wall normal.
            wallNormal = Vector3.zero;
            // The small downward term keeps the controller pressed toward the ground during each
            // move.
            CollisionFlags flags = body.Move(direction * step + Vector3.down * Time.deltaTime);
            Vector3 moved = transform.position - before;
            moved.y = 0f;
            // No slide is attempted unless a side was hit and less than half the step was covered.
            if ((flags & CollisionFlags.Sides) == 0 || moved.magnitude >= step * 0.5f)
            {
                return;
            }
            // The tangent runs along the wall, or perpendicular to the heading when no wall normal
            // was recorded.
            Vector3 tangent = Vector3.Cross(Vector3.up, wallNormal.sqrMagnitude > 0f ? wallNormal : direction).normalized;
            float side = Vector3.Dot(tangent, direction);
            // The slide direction follows the heading when they align by more than 0.5; otherwise
            // the parity of the object id picks a side that stays the same for each hound.
            tangent *= Mathf.Abs(side) > 0.5f ? Mathf.Sign(side) : NetworkObjectId % 2 == 0 ? 1 : -1;
            // Only the remaining distance is retried: with step 0.2 and 0.05 moved, the slide
            // covers 0.15.
            body.Move(tangent * Mathf.Max(0f, step - moved.magnitude));
        }

        // Applies one authoritative sword hit from a room member and disables the hound when health reaches zero.
        public bool ApplyServerDamage(RoomMember source, DamageResult damage, int epoch,
            bool ownerTriggers = true, NetworkObject threatActor = null)
        {
            // Hits are refused outside combat, for a stale epoch, across rooms, between teams that
            // cannot damage each other, or from an owner-triggered source that cannot act.
            if (!IsServer || Health <= 0 || source == null || source.Room != Room ||
                Room.Phase != RoomPhase.Combat || Room.Epoch != epoch || ownerTriggers && !source.CanAct(epoch) ||
                !RoomRules.CanDamage(source.Team, Owner.Team))
            {
                return false;
            }
            // Threat is recorded before mitigation, so hits that resolve to nothing still count.
            Room.RecordTeamDamageThreat(threatActor ?? source.NetworkObject, NetworkObject,
                EquipmentCombatRules.Intent(ownerTriggers ? source.Character : null, damage, source.Stats));
            // The source's character is passed only for owner-triggered hits, so only those can
            // apply equipment effects.
            EquipmentHit resolved = EquipmentCombatRules.Resolve(ownerTriggers ? source.Character : null,
                source.Stats, damage, Stats.armor, Stats.magicDefense, Stats.physicalReduction, Stats.magicReduction,
                CharacterBalance.Current.defenseConversionConstant, false);
            if (resolved.Amount <= 0)
            {
                // A fully absorbed hit is still recorded, with zero health lost.
                Room.RecordCombatHitServer(threatActor ?? source.NetworkObject, this, damage, resolved, resolved, 0, 0);
                return false;
            }
            // Health loss is capped at the remaining health: 10 health and a 25 hit lose 10,
            // although the RPCs below show the full resolved parts.
            int amount = Mathf.Min(Health, resolved.Amount);
            health.Value -= amount;
            Room.RecordCombatHitServer(threatActor ?? source.NetworkObject, this, damage, resolved, resolved, amount, amount);
            if (ownerTriggers)
            {
                // Lets the source's skills react to a hit it dealt itself.
                source.GetComponent<NetworkSkills>()?.OnAttackDealt(resolved.Event, amount, body, epoch,
                    resolved.Magic, resolved.MagicLost(amount));
            }
            if (resolved.Primary.Amount > 0)
            {
                // Physical and magic parts are shown as separate numbers.
                HitRpc(resolved.Primary.Amount, resolved.Primary.Kind, resolved.Primary.Critical, epoch);
            }
            if (resolved.Magic.Amount > 0)
            {
                HitRpc(resolved.Magic.Amount, DamageKind.Magic, resolved.Magic.Critical, epoch);
            }
            if (Health <= 0)
            {
                // At zero health the body stops colliding and control state resets; despawn
                // follows in LateUpdate.
                body.enabled = false;
                GetComponent<NetworkControl>().ResetServer();
            }
            return true;
        }

        // Applies the uncapped Bloodhound unfocus cost to its shared body.
        public int ApplyServerLifeLoss(float amount)
        {
            // Life loss skips team, epoch and mitigation checks and rounds half up: 3.5 removes 4,
            // capped at current health.
            if (!IsServer || Room?.Phase != RoomPhase.Combat || Health <= 0 || float.IsNaN(amount) ||
                float.IsInfinity(amount) || amount <= 0f)
            {
                return 0;
            }
            int removed = Mathf.Min(Health, Mathf.FloorToInt(amount + 0.5f));
            health.Value -= removed;
            if (Health <= 0)
            {
                body.enabled = false;
                GetComponent<NetworkControl>().ResetServer();
            }
            return removed;
        }

        // Applies a goblin barrage to the bloodhound and disables it when its shared health reaches zero.
        public bool ApplyGoblinDamage(NetworkRoom room, NetworkObject source, DamageResult damage, int epoch)
        {
            // Refused outside combat, for a stale epoch or another room, and when the hound is on
            // the room's NPC team.
            if (!IsServer || Health <= 0 || room != Room || room.Epoch != epoch || room.Phase != RoomPhase.Combat ||
                CombatUnits.Team(this) == room.NpcTeam)
            {
                return false;
            }
            if (source != null)
            {
                // Threat uses the raw, unmitigated amount.
                Room.RecordTeamDamageThreat(source, NetworkObject, damage.RawAmount);
            }
            DamageResult unmitigated = damage;
            // This result is only used in the combat record; the health loss comes from
            // DamageRules.Mitigate below.
            EquipmentHit reduction = EquipmentCombatRules.Resolve(null, null, unmitigated, Stats.armor,
                Stats.magicDefense, Stats.physicalReduction, Stats.magicReduction,
                CharacterBalance.Current.defenseConversionConstant, false);
            damage = DamageRules.Mitigate(damage, Stats.armor, Stats.magicDefense, Stats.physicalReduction,
                Stats.magicReduction, CharacterBalance.Current.defenseConversionConstant);
            // The hit is recorded before the zero check, so an absorbed barrage still appears with
            // no health lost.
            int healthLost = Mathf.Min(Health, damage.Amount);
            Room.RecordCombatHitServer(source, this, unmitigated, reduction, reduction, healthLost, healthLost);
            if (damage.Amount <= 0)
            {
                return false;
            }
            health.Value -= Mathf.Min(Health, damage.Amount);
            // Peers see the mitigated amount, not the amount clamped to remaining health.
            HitRpc(damage.Amount, damage.Kind, damage.Critical, epoch);
            if (Health <= 0)
            {
                body.enabled = false;
                GetComponent<NetworkControl>().ResetServer();
            }
            return true;
        }

        // Draws the shared red and green health bar over the bloodhound while its authoritative countdown is active.
        public void DrawHealthBar()
        {
            // Nothing is drawn for a dead hound, when combat effects are off, or without a main
            // camera.
            if (!IsSpawned || Health <= 0 || !RoomRules.CombatEffectsAllowed(Room) || Camera.main == null)
            {
                return;
            }
            Vector3 point = Camera.main.WorldToScreenPoint(transform.position +
                Vector3.up * (Skill.Number("bodyHeight", rank.Value) + 0.5f));
            // Negative depth means the point is behind the camera.
            if (point.z < 0f)
            {
                return;
            }
            CombatTuning tuning = Owner.GetComponent<NetworkPlayer>().Tuning;
            // Screen points count y from the bottom, so the bar's top is flipped against the
            // screen height.
            Rect bar = new Rect(point.x - tuning.dummyHealthBarWidth * 0.5f,
                Screen.height - point.y, tuning.dummyHealthBarWidth, tuning.dummyHealthBarHeight);
            // The bar uses the owner's color so allies can tell whose hound it is.
            HealthBarDisplay.Draw(bar, Health, MaxHealth, 0f, Owner.VisualColor, tuning.healthBackgroundColor);
            // Timed statuses are drawn from NetworkControl against the same bar rectangle.
            TimedStatusHud.Draw(bar, null, GetComponent<NetworkControl>());
        }
    }
}
