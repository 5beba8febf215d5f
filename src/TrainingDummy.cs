/*
 * Runs a networked training target whose health, hit count, defeat count and room are written only
 * by the server and read by every peer through network variables. Damage enters on the server
 * through ApplyServerDamage or ApplyServerLifeLoss, which record threat, resolve defenses, lower
 * health and schedule a revive when health reaches zero. Confirmed hits reach clients through an
 * RPC that shows damage numbers, while a health-change callback drives the hit flash. Update
 * revives the dummy when it is outside a room or in a practice window, and keeps the collider and
 * tint in step with health. SetRoom must run before spawning, because the room is copied into the
 * network variable only at spawn.
 */
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace LabScavs
{
    /// <summary>Server-authoritative training target.</summary>
    public sealed partial class TrainingDummy : NetworkBehaviour
    {
        [SerializeField] private CombatTuning tuning;
        [SerializeField] private Renderer[] surfaces;
        /// <summary>
        /// Server time at which a defeated dummy may come back; Update reads it only while health
        /// is zero.
        /// </summary>
        private double reviveAt;
        private Vector3 initialPosition;
        private float flashUntil;
        private Collider body;
        private MaterialPropertyBlock propertyBlock;
        private GUIStyle healthText;

        private readonly NetworkVariable<int> health = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> hits = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> defeats = new(writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// ulong.MaxValue means no room; Room then finds no spawned object under that id and yields
        /// null.
        /// </summary>
        private readonly NetworkVariable<ulong> roomObject = new(ulong.MaxValue, writePerm: NetworkVariableWritePermission.Server);
        private ulong initialRoom = ulong.MaxValue;
        public ThreatTable Threat { get; } = new();
        private readonly NetworkVariable<float> lastDamageIntent = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<float> lastSourceThreat = new(writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Resolved on each access by looking the id up among spawned objects, so it is null before
        /// spawn or once that object is gone.
        /// </summary>
        public NetworkRoom Room => IsSpawned && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(roomObject.Value, out var o) ? o.GetComponent<NetworkRoom>() : null;
        public void SetRoom(NetworkRoom room) => initialRoom = room.NetworkObjectId;
        public int Health => health.Value;
        public float LastDamageIntent => lastDamageIntent.Value;
        public float LastSourceThreat => lastSourceThreat.Value;
        public void RecordServerHealing(RoomMember healer, Component recipient, float healIntent)
        {
            // Healing threat counts only during combat, with healer and recipient both in this
            // dummy's room and on the same team; anything else returns silently.
            if (!IsServer || Room == null || Room.Phase != RoomPhase.Combat || healer == null || recipient == null ||
                healer.Room != Room || CombatUnits.Room(recipient) != Room || healer.Team != CombatUnits.Team(recipient)) return;
            Threat.RecordAllyHealing(healer.OwnerClientId, CombatUnits.ThreatKey(recipient), healIntent, healer.Stats.threatMultiplier);
            lastSourceThreat.Value = Threat[healer.OwnerClientId];
        }
        public void AddTauntThreatServer(RoomMember source, float basis)
        {
            // A dead dummy takes no taunt threat; when neither source nor dummy has a room the
            // room check still passes.
            if (!IsServer || source == null || source.Room != Room || Health <= 0) return;
            Threat.RecordDamage(source.OwnerClientId, basis, source.Stats.threatMultiplier);
            lastSourceThreat.Value = Threat[source.OwnerClientId];
        }
        public bool IsServicePractice => Room != null && Room.IsDungeonPracticeDummy(this);
        /// <summary>
        /// Outside any room damage is always allowed; inside one it needs the combat phase, or a
        /// practice dummy whose room has practice open.
        /// </summary>
        private bool DamageAllowed =>
            Room == null || Room.Phase == RoomPhase.Combat || (IsServicePractice && Room.DungeonCanPractice);
        /// <summary>
        /// Precedence is practice health, then the room's dummy health, then the tuning value for a
        /// room-less dummy.
        /// </summary>
        public int MaxHealth => IsServicePractice ? Room.DungeonPracticeMaxHealth :
            Room != null ? Room.DummyMaxHealth : tuning.dummyHealth;
        public int Hits => hits.Value;
        public int DamageEventCount { get; private set; }
        public DamageResult LastDamage { get; private set; }
        public int Defeats => defeats.Value;
        public CombatTuning Tuning => tuning;
        /// <summary>
        /// Dead overrides flashing, and flashing overrides the normal colour.
        /// </summary>
        public Color VisualColor => Health == 0 ? tuning.dummyDeadColor :
            Time.time < flashUntil ? tuning.dummyFlashColor : tuning.dummyColor;

        public void Configure(CombatTuning values, Renderer[] visuals) { tuning = values; surfaces = visuals; }

        public override void OnNetworkSpawn()
        {
            NetworkPresentation.Configure(this);
            body = GetComponent<Collider>();
            initialPosition = transform.position;
            if (body is CapsuleCollider capsule)
            {
                capsule.height = tuning.dummyBodyHeight;
                capsule.radius = tuning.dummyBodyRadius;
                capsule.center = Vector3.up * tuning.dummyBodyHeight * 0.5f;
            }
            propertyBlock = new MaterialPropertyBlock();
            health.OnValueChanged += OnHealthChanged;
            // Only the server sets the room and full health; clients just subscribe, so every peer
            // sees the same starting value.
            if (IsServer) { roomObject.Value = initialRoom; health.Value = MaxHealth; }
        }

        public override void OnNetworkDespawn() => health.OnValueChanged -= OnHealthChanged;

        private void OnHealthChanged(int before, int after)
        {
            // Only decreases flash, so a revive or reset raising health does not trigger a hit
            // effect.
            if (after < before)
            {
                flashUntil = Time.time + tuning.hitFlashSeconds;
                if (IsClient && Room != null)
                    HitBurst.Show(transform.position + Vector3.up * tuning.attackHeight, Room.Tuning);
            }
        }

        public bool ApplyServerDamage(int damage) =>
            ApplyServerDamage(new DamageResult(damage, DamageKind.Physical, false, DamageSource.Other));

        public bool ApplyServerDamage(
            DamageResult damage, RoomMember source = null, bool ownerTriggers = true, NetworkObject threatActor = null)
        {
            // The same intent calculation runs again below for threat; a zero or negative intent
            // rejects the hit before any state changes.
            if (!IsServer || !IsSpawned || !DamageAllowed ||
                EquipmentCombatRules.Intent(ownerTriggers ? source?.Character : null, damage, source?.Stats) <= 0f || health.Value <= 0)
                return false;
            // A practice dummy accepts damage only from a spawned source in its own room that can
            // act in the current epoch, so anonymous damage is refused.
            if (IsServicePractice && (source == null || !source.IsSpawned || source.Room != Room || !source.CanAct(Room.Epoch)))
                return false;
            // Threat is keyed by the acting object, which may be a separate threatActor, while the
            // displayed source threat is read by the source's client id.
            if (Room != null && source != null && source.Room == Room && source.CanAct(Room.Epoch))
            {
                var actor = threatActor ?? source.NetworkObject;
                float intent = EquipmentCombatRules.Intent(
                    ownerTriggers ? source.Character : null, damage, source.Stats);
                Threat.RecordDamage(CombatUnits.ThreatKey(actor), intent,
                    CombatUnits.ThreatMultiplier(actor));
                Room.RecordTeamDamageThreat(actor, NetworkObject, intent);
                lastDamageIntent.Value = intent;
                lastSourceThreat.Value = Threat[source.OwnerClientId];
            }
            // Room dummies defend with the base character stats; a room-less dummy uses a default
            // StatModifiers.
            var dummyDefenses = Room != null ? CharacterBalance.Current.baseStats : new StatModifiers();
            var effective = EquipmentCombatRules.Resolve(
                ownerTriggers ? source?.Character : null, source?.Stats, damage,
                dummyDefenses.armor, dummyDefenses.magicDefense,
                dummyDefenses.physicalReduction, dummyDefenses.magicReduction,
                CharacterBalance.Current.defenseConversionConstant);
            // A fully absorbed hit is still reported to the room with zero landed, but returns
            // false and does not count as a hit.
            if (effective.Amount <= 0)
            {
                Room?.RecordCombatHitServer(
                    threatActor ?? source?.NetworkObject, this, damage,
                    effective, effective, 0, 0);
                return false;
            }
            // Damage is clamped to remaining health: with 30 health and 45 effective, 30 lands and
            // health becomes 0.
            int landed = Mathf.Min(health.Value, effective.Amount);
            health.Value -= landed;
            Room?.RecordCombatHitServer(
                threatActor ?? source?.NetworkObject, this, damage,
                effective, effective, landed, landed);
            // On-hit skill effects fire only when the owner's triggers are enabled.
            if (ownerTriggers)
                source?.GetComponent<NetworkSkills>()?.OnAttackDealt(
                    effective.Event, landed, GetComponent<Collider>(), Room != null ? Room.Epoch : 0,
                    effective.Magic, effective.MagicLost(landed));
            if (Room != null)
            {
                // The primary and magic parts are confirmed as separate RPCs so each shows its own
                // number.
                if (effective.Primary.Amount > 0)
                    ConfirmDamageRpc(effective.Primary.Amount, effective.Primary.Kind, effective.Primary.Critical,
                        transform.position, Room.Epoch);
                if (effective.Magic.Amount > 0)
                    ConfirmDamageRpc(effective.Magic.Amount, DamageKind.Magic, effective.Magic.Critical,
                        transform.position, Room.Epoch);
            }
            hits.Value++;
            // On defeat the collider is turned off at once and the revive time is set from the
            // practice or tuning delay.
            if (health.Value == 0)
            {
                defeats.Value++;
                reviveAt = NetworkManager.ServerTime.Time +
                    (IsServicePractice ? Room.DungeonPracticeRespawnSeconds : tuning.dummyRespawnSeconds);
                body.enabled = false;
            }
            return true;
        }

        /// <summary>
        /// Runs on every client and on the host; the counters it updates are local to each peer.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void ConfirmDamageRpc(int amount, DamageKind kind, bool critical,
            Vector3 position, int epoch)
        {
            DamageEventCount++;
            LastDamage = new DamageResult(amount, kind, critical);
            DamageNumbers.Show(Room, epoch, position, LastDamage);
        }

        /// <summary>
        /// Returns the whole points removed; the amount is rounded half up, so 2.5 removes 3 and
        /// 2.4 removes 2.
        /// </summary>
        public int ApplyServerLifeLoss(float amount)
        {
            // Unlike ApplyServerDamage this requires a room and rejects NaN and infinite amounts.
            if (!IsServer || !IsSpawned || Room == null || !DamageAllowed ||
                Health <= 0 || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f)
                return 0;
            int landed = Mathf.Min(Health, Mathf.FloorToInt(amount + .5f));
            health.Value -= landed;
            if (Health == 0)
            {
                defeats.Value++;
                body.enabled = false;
                // Defeat here also resets the control component, clearing effects it holds.
                GetComponent<NetworkControl>()?.ResetServer();
                reviveAt = NetworkManager.ServerTime.Time +
                    (IsServicePractice ? Room.DungeonPracticeRespawnSeconds : tuning.dummyRespawnSeconds);
            }
            return landed;
        }

        /// <summary>
        /// Full server-side restore, including counters and threat, which the revive in Update
        /// leaves untouched.
        /// </summary>
        public void ServerReset()
        {
            if (!IsServer) return;
            health.Value = MaxHealth; hits.Value = 0; defeats.Value = 0;
            transform.position = initialPosition;
            // Sending the move as a teleport makes clients jump to the start point instead of
            // interpolating there.
            GetComponent<NetworkTransform>()?.Teleport(transform.position, transform.rotation, transform.localScale);
            GetComponent<NetworkControl>()?.ResetServer();
            Threat.Clear();
            lastDamageIntent.Value = 0f; lastSourceThreat.Value = 0f;
            body.enabled = true;
        }

        private void Update()
        {
            if (!IsSpawned) return;
            // Inside a room outside practice, a defeated dummy stays down until ServerReset.
            if (IsServer && (Room == null || (IsServicePractice && Room.DungeonCanPractice)) && health.Value == 0 &&
                NetworkManager.ServerTime.Time >= reviveAt)
            {
                health.Value = MaxHealth; GetComponent<NetworkControl>()?.ResetServer(); Threat.Clear();
            }
            // Runs on every peer so clients also stop colliding with a dead dummy.
            body.enabled = health.Value > 0;
            // A property block tints the renderers without creating per-object material copies.
            propertyBlock.SetColor("_BaseColor", VisualColor);
            foreach (var renderer in surfaces) renderer.SetPropertyBlock(propertyBlock);
        }

        private void OnGUI()
        {
            // Room dummies draw nothing from their own OnGUI.
            if (Room == null) DrawHealthBar();
        }

        public void DrawHealthBar()
        {
            // In a room the bar shows only during preparing and combat, or while practice is open
            // for a practice dummy.
            if (!IsSpawned || Camera.main == null || (Room != null && Room.Phase != RoomPhase.Combat &&
                Room.Phase != RoomPhase.Preparing && !(IsServicePractice && Room.DungeonCanPractice))) return;
            Vector3 s = Camera.main.WorldToScreenPoint(
                transform.position + Vector3.up * tuning.dummyHealthBarHeightOffset);
            // A negative depth means the point is behind the camera, where projected coordinates
            // would mirror onto the screen.
            if (s.z < 0) return;
            float x = s.x - tuning.dummyHealthBarWidth * 0.5f;
            // Screen space has y going up while GUI space has it going down, hence the flip.
            float y = Screen.height - s.y;
            HealthBarDisplay.Draw(
                new Rect(x, y, tuning.dummyHealthBarWidth, tuning.dummyHealthBarHeight),
                Health, MaxHealth, 0f, Room != null ? VisualColor : tuning.dummyHealthColor,
                tuning.healthBackgroundColor);
            // Created lazily inside GUI drawing, since GUI.skin can only be read there.
            if (healthText == null)
            {
                healthText = new GUIStyle(GUI.skin.label)
                {
                    font = CharacterUi.Font,
                    fontSize = UiTuning.Current.healthLabel,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    padding = new RectOffset()
                };
            }
            // The downed label differs for room dummies outside practice, which wait for the next
            // round, from those that recover on a timer.
            string label = Health > 0
                ? "训练假人  " + Health + " / " + MaxHealth
                : Room != null && !IsServicePractice ? "倒地 · 下一轮复活" : "倒地 · 恢复中";
            var size = healthText.CalcSize(new GUIContent(label));
            GUI.Label(new Rect(s.x - (size.x + 8f) * 0.5f, y - size.y - 3f,
                size.x + 8f, size.y), label, healthText);
            // Timed statuses are drawn over the bar only for living dummies in a room.
            if (Health > 0 && Room != null)
                TimedStatusHud.Draw(new Rect(x, y, tuning.dummyHealthBarWidth, tuning.dummyHealthBarHeight),
                    null, GetComponent<NetworkControl>());
        }
    }
}
