/*
 * Runs one goblin NPC in a dungeon room: the server decides and executes its actions, writes the
 * networked state, and every peer draws the cues. On the server, each Update first drops actions
 * whose room, phase or epoch has changed and handles crowd control. It then runs the due beats of
 * the current action, re-chooses a target by threat every decision interval, and tries a rally, a
 * skill, a basic attack or movement, in that order. Actions are built from Begin, which opens the
 * action and its telegraph, and At, which schedules beats on server time; CancelAction unwinds
 * leaps, combos, tar warnings, shockwaves and coordination claims. Damage, healing and life loss
 * enter through the public server methods, which update threat, rally progress and chief phases
 * and call Die; LateUpdate despawns the goblin once its health is zero.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using System.Linq;

namespace LabScavs
{
    [RequireComponent(typeof(CharacterController), typeof(NetworkControl))]
    public sealed partial class NetworkGoblin : NetworkBehaviour
    {
        /// <summary>
        /// One scheduled effect of the running action. The at field is a server-time timestamp; At
        /// adds beats, Update removes and invokes them once due, and Begin, CancelAction and
        /// despawn clear the list so no beat outlives its action.
        /// </summary>
        private sealed class Beat
        {
            public double at;
            public System.Action effect;
        }
        /// <summary>
        /// Enemy picked on each decision tick. It stays null when no valid enemy exists, and Update
        /// then walks the goblin back to its spawn position.
        /// </summary>
        NetworkObject target;
        /// <summary>
        /// Server-time timestamps: when the next target choice runs, when the basic attack is ready
        /// again, and when the running action finishes.
        /// </summary>
        double nextDecision, nextAttack, actionEnd;
        /// <summary>
        /// The action flag blocks new decisions while set. The rally flag marks that the running
        /// action is a rally cast, so that cancelling it also interrupts the rally schedule.
        /// </summary>
        bool action, rallyAction;
        Vector3[] rallyPositions;
        int rallyWave;
        Vector3 retreatOrigin;
        LineRenderer telegraph;
        double telegraphEnd;
        bool rallyRecovery;
        /// <summary>
        /// Room epoch captured by Begin; Update cancels the action when the room epoch moves on, so
        /// beats from an earlier reset never fire.
        /// </summary>
        int actionEpoch;
        LineRenderer bossRecoveryRing;
        RoomPhase bossControlRoomPhase;
        const string ChiefLeapId = "npc_goblin_chief_leap";
        bool chiefLeapActive, chiefLeapHasSafe;
        NetworkObject chiefLeapTarget;
        int chiefLeapStage;
        double chiefLeapLockedAt;
        Vector3 chiefLeapLastSafe;
        LineRenderer chiefLeapWavePreview;
        Vector3 chiefLeapPreviewAt;
        int chiefRetinueCount;
        double chiefPhaseRefreshAt;
        LineRenderer chiefPhaseRing;
        bool elderRitualChannel;
        int elderRitualEpoch;
        NetworkObject bruteComboTarget, activeComboTarget;
        bool comboTargetLocked, bruteFollowSweep;
        bool leapWarning, leapFlying;
        RoomMember leapTarget;
        Vector3 leapFrom, leapLocked;
        LineRenderer leapRing;
        Vector3 renderedLeapMarker;
        Transform visualRoot;
        Animator modelAnimator;
        Vector3 previousModelPosition;
        string modelState, previousModelAction;
        float modelMotionSpeed;
        LineRenderer pursuitLines, moraleLink;
        double nextAimObservation;
        /// <summary>
        /// IDs of tar warnings that were opened but not yet thrown. ThrowTrackedTar removes an ID
        /// when it throws, and cancel or despawn end the rest, so no ground warning is left behind
        /// without a projectile.
        /// </summary>
        private readonly HashSet<int> pendingTarWarnings = new();
        private readonly List<Beat> beats = new();
        /// <summary>
        /// Maps a skill id to the server time when it is ready again; a missing entry counts as
        /// ready.
        /// </summary>
        private readonly Dictionary<string, double> cooldowns = new();
        private readonly GoblinRally rally = new();
        /// <summary>
        /// Server time when rally positions were first found blocked, or -1 when no blocked streak
        /// is running.
        /// </summary>
        private double rallyBlockedAt = -1;
        /// <summary>
        /// The recovery end time only counts while the epoch stored next to it matches the room
        /// epoch, so a room reset ends recovery without any write.
        /// </summary>
        private readonly NetworkVariable<double> bossRecoveryUntil = new(0, writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> bossRecoveryEpoch = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NpcBossStunPolicy bossStunPolicy = new();
        /// <summary>
        /// Starting at -1 makes the first RefreshBossControlScope see a scope change and reset the
        /// stun policy.
        /// </summary>
        private int bossControlEpoch = -1, bossControlStage = -1;
        /// <summary>
        /// Diagnostic reason for the latest chief leap refusal, exposed through ChiefLeapRejection.
        /// </summary>
        private string lastChiefLeapReject = "not attempted";
        /// <summary>
        /// Leap landing point, timing and epoch are replicated so every peer can draw the landing
        /// ring and the jump arc. A leapStarted of zero means the leap is still in its warning
        /// phase.
        /// </summary>
        private readonly NetworkVariable<Vector3> leapMarker = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> leapUntil = new(writePerm: NetworkVariableWritePermission.Server),
            leapStarted = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> leapEpoch = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly List<GameObject> strikeViews = new();
        private readonly NpcAimObservationHistory stagedAimHistory = new();
        private int aimObservationEpoch = -1;
        /// <summary>
        /// The chief and summoner IDs default to ulong.MaxValue, which the code treats as no owner.
        /// </summary>
        private readonly NetworkVariable<ulong> roomId = new(writePerm: NetworkVariableWritePermission.Server),
            chiefId = new(ulong.MaxValue, writePerm: NetworkVariableWritePermission.Server),
            summonerId = new(ulong.MaxValue, writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> summonCasts = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<FixedString64Bytes> definition = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> health = new(writePerm: NetworkVariableWritePermission.Server),
            maximum = new(writePerm: NetworkVariableWritePermission.Server),
            group = new(writePerm: NetworkVariableWritePermission.Server),
            wave = new(-1, writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> active = new(writePerm: NetworkVariableWritePermission.Server),
            morale = new(writePerm: NetworkVariableWritePermission.Server), carriesReward = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<double> pursuitUntil = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<FixedString64Bytes> actionLabel = new(writePerm: NetworkVariableWritePermission.Server);
        private readonly List<Material> materials = new();
        private readonly HashSet<ulong> discovered = new();
        public ThreatTable Threat { get; } = new();
        /// <summary>
        /// Opens a ground warning for a tar throw and returns its ID. Impact time is worked out
        /// from the throw start (now plus windup) and the projectile speed. It returns -1 when no
        /// impact time can be computed; an ID that is zero or above is tracked until the throw or a
        /// cancel.
        /// </summary>
        int TarWarning(Vector3 point, GoblinSkill skill)
        {
            if (!NpcAimObservationHistory.TryImpactTime(transform.position, point, skill.projectileSpeed, Now + skill.windup, out double impact)) return -1;
            int warning = Room.BeginDungeonTarWarning(point, skill.radius, impact);
            if (warning >= 0) pendingTarWarnings.Add(warning);
            return warning;
        }
        /// <summary>
        /// Throws a tar jar whose warning was opened earlier. The whole action is cancelled if the
        /// locked target is gone. Otherwise the warning is re-timed from the real launch moment,
        /// untracked, and handed to the missile, which carries the warning ID.
        /// </summary>
        void ThrowTrackedTar(NetworkObject original, Vector3 point, GoblinSkill skill, int warning)
        {
            if (!OriginalSegmentTargetAlive(original)) { CancelAction(); return; }
            pendingTarWarnings.Remove(warning);
            if (NpcAimObservationHistory.TryImpactTime(transform.position, point, skill.projectileSpeed, Now, out double impact))
                Room.UpdateDungeonTarWarning(warning, point, skill.radius, impact);
            Room.LaunchGoblinMissile(this, point - transform.position, point, skill.range, skill.projectileSpeed, skill.projectileRadius,
                new DamageResult(skill.damage, DamageKind.Magic, source: DamageSource.Skill), skill.radius, (int)skill.burn, skill.id, warning);
        }
        /// <summary>
        /// Ends every open tar warning. The null-conditional on Room still clears the set when the
        /// room has disappeared.
        /// </summary>
        void ClearPendingTarWarnings()
        {
            foreach (int warning in pendingTarWarnings) Room?.EndDungeonTarWarning(warning);
            pendingTarWarnings.Clear();
        }
        /// <summary>
        /// External entry point for interrupting the goblin. It does nothing on clients or while
        /// idle.
        /// </summary>
        public void InterruptServer() { if (IsServer && action) CancelAction(); }
        /// <summary>
        /// Only chiefs track rally thresholds; the current health and maximum are passed so that
        /// the rally state can notice crossed thresholds.
        /// </summary>
        void ObserveRally()
        { if (Definition?.role == "Chief") rally.Observe(Health, MaxHealth, GoblinData.Current.Skill("npc_goblin_rally").thresholds); }
        /// <summary>
        /// Per-frame driver. Cue refresh runs on every peer; everything after the server gate is
        /// authority logic. Its early returns make the order matter: control effects, combo
        /// validation and leap upkeep run before any new decision.
        /// </summary>
        void Update()
        {
            if (!IsSpawned) return;
            RefreshLeapVisual();
            RefreshBossRecovery();
            RefreshBossControlScope();
            if (telegraph != null && Now >= telegraphEnd) ClearTelegraph();
            // Runs before the health check, so even a dead goblin's action is cancelled when the
            // room leaves combat or resets.
            if (IsServer && action && (Room == null || Room.Phase != RoomPhase.Combat || Room.Epoch != actionEpoch))
            { CancelAction(); return; }
            // Clients, dead goblins and rooms outside combat stop here; they only keep the visuals
            // updated above.
            if (!IsServer || Health <= 0 || Room == null || Room.Phase != RoomPhase.Combat) return;
            ObserveStagedAim();
            // While stunned or knocked back, a running action is cancelled (boss recovery survives
            // the cancel). An idle goblin gives back its coordination claims instead, so others
            // can take its formation slot.
            if (control.Stunned || control.BeingKnockedBack)
            { if (action) CancelAction(); else Room.DungeonCoordination.Release(this); return; }
            // When the locked combo target is lost, ValidateComboTarget has already cancelled the
            // action, so the rest of the tick is skipped.
            if (action && !ValidateComboTarget()) return;
            // During a leap warning the landing point is searched again every frame; if no legal
            // landing remains, the leap is dropped.
            if (leapWarning && !UpdateLeapWarning()) { CancelAction(); return; }
            if (leapFlying) TickLeapFlight();
            // CancelAction sets this flag when it stops a rally. It is used once here, applying
            // the rally retry delay again from the current time.
            if (rallyRecovery) { rallyRecovery = false; rally.Interrupt(Now, GoblinData.Current.Skill("npc_goblin_rally").retrySeconds); }
            if (Definition.role == "Chief")
            {
                ObserveRally();
                GoblinSkill moraleSkill = GoblinData.Current.Skill("npc_goblin_morale");
                // Retinue chiefs take morale from their phase refresh. Other chiefs have morale
                // while any ally naming this goblin as its chief is visible within the morale
                // skill range.
                if (UsesChiefRetinue) RefreshChiefPhasesServer();
                else morale.Value = Allies.Any(g => g.ChiefId == NetworkObjectId && Visible(g.NetworkObject, moraleSkill.range));
            }
            if (action)
            {
                // The due beats are copied to an array first, so effects that schedule new beats
                // do not change the list being looped over. A beat added here runs on a later
                // frame even if it is already due. Sorting by due time keeps the schedule order
                // when several beats fall in one frame.
                foreach (var beat in beats.Where(b => b.at <= Now).OrderBy(b => b.at).ToArray())
                {
                    beats.Remove(beat);
                    beat.effect();
                    // An effect may cancel the action, kill the goblin or see a room reset.
                    // Stopping here keeps the rest of the snapshot from running against a dead
                    // action.
                    if (!action || Health <= 0 || Room.Epoch != actionEpoch) return;
                }
                // The action lasts until actionEnd even after its last beat; chained combos and
                // boss recovery extend actionEnd to hold the goblin in place.
                if (Now < actionEnd) return;
                action = false;
                rallyAction = false;
                activeComboTarget = null;
                comboTargetLocked = false;
                actionLabel.Value = default;
                ClearTelegraphRpc();
            }
            // Target choice runs once per decision interval. Every valid enemy is discovered
            // without sharing, and a taunt source is discovered with sharing so the whole group
            // wakes.
            if (Now >= nextDecision)
            {
                nextDecision = Now + DungeonRules.Current.ai.decisionSeconds;
                var enemies = Enemies.Where(CurrentMapEnemy).ToArray();
                foreach (var enemy in enemies) Discover(enemy, false);
                if (control.TauntTarget != null) Discover(control.TauntTarget.NetworkObject, true);
                var taunt = control.TauntTarget;
                // A valid taunt source always wins. Otherwise the order is highest threat, then
                // the current target (so ties do not flip), then the nearest, then the lowest
                // object ID so every run breaks ties the same way.
                target = taunt != null && CurrentMapEnemy(taunt.NetworkObject) ? taunt.NetworkObject : enemies
                    .OrderByDescending(o => Threat[CombatUnits.ThreatKey(o)])
                    .ThenByDescending(o => o == target)
                    .ThenBy(o => (o.transform.position - transform.position).sqrMagnitude)
                    .ThenBy(o => o.NetworkObjectId).FirstOrDefault();
            }
            // Goblins stay idle until Discover or Activate marks them active.
            if (!Active) return;
            if (target == null) { Move(home); return; }
            float distance = CombatGeometry.DistanceToBody(transform.position, target.GetComponent<Collider>());
            // When rangedAttackFirst is off, a unit inside its minimum distance backs off through
            // coordination before it thinks about attacking. The same check after the attack
            // attempts covers the rangedAttackFirst case.
            if (!DungeonRules.Current.ai.rangedAttackFirst && Definition.minDistance > 0 && distance < Definition.minDistance && !control.Rooted && CoordinateMovement(true)) return;
            if (Definition.role == "Chief" && TryRally()) return;
            if (TrySkill()) return;
            // A basic attack needs range, line of sight and the attack interval to have passed; it
            // begins the action and ends the tick.
            if (distance <= Definition.range && Visible(target, Definition.range) && Now >= nextAttack) { BeginAttack(); return; }
            if (Definition.minDistance > 0 && distance < Definition.minDistance && !control.Rooted && CoordinateMovement(true)) return;
            // Coordination usually owns movement. The manual retreat or approach below runs only
            // when coordination is disabled or finds no station, retreat or approach point.
            if (CoordinateMovement()) return;
            // Manual retreat: each tick steps one navigationStep straight away from the target,
            // but only while the point stays within rangedRetreatLimit of where the retreat began
            // and the layout is clear. For example, with a step of 0.5 and a limit of 3, the
            // goblin stops about six steps from its start.
            if (Definition.minDistance > 0 && distance < Definition.minDistance)
            {
                // A zero vector means no retreat is in progress; the first retreating tick records
                // its start point here.
                if (retreatOrigin == Vector3.zero) retreatOrigin = transform.position;
                Vector3 retreat = (transform.position - target.transform.position).normalized;
                retreat.y = 0; Vector3 point = transform.position + retreat * DungeonRules.Current.map.navigationStep;
                if ((point - retreatOrigin).magnitude <= DungeonRules.Current.ai.rangedRetreatLimit && Room.DungeonLayout.Clear(point - Room.Origin, Definition.BodyRadius)) Move(point);
            }
            else if (distance > Definition.maxDistance || !Visible(target)) { retreatOrigin = Vector3.zero; Move(target.transform.position); }
        }
        /// <summary>
        /// A valid enemy is spawned, in this room, alive, not on the NPC team, and standing on a
        /// clear cell of the current dungeon layout.
        /// </summary>
        bool CurrentMapEnemy(NetworkObject unit) => unit != null && unit.IsSpawned && CombatUnits.Room(unit) == Room && CombatUnits.Health(unit) > 0 && CombatUnits.Team(unit) != Room.NpcTeam && Room.DungeonLayout != null && Room.DungeonLayout.Clear(unit.transform.position - Room.Origin);
        /// <summary>
        /// Opens an action: it records the epoch, drops any leftover beats, sets the end time and
        /// replicated label, and faces the direction when it is not near zero. The telegraph
        /// expires at the windup end; with indicator false the old telegraph is cleared instead.
        /// </summary>
        void Begin(float windup, float duration, Vector3 direction, float range, float angle, string label, bool indicator = true)
        {
            action = true; actionEpoch = Room.Epoch; beats.Clear(); actionEnd = Now + duration; actionLabel.Value = label;
            if (direction.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(direction.normalized);
            if (indicator) TelegraphRpc(transform.position, direction, range, angle, Now + windup, label, Room.Epoch); else ClearTelegraphRpc();
        }
        /// <summary>
        /// Schedules an effect at a delay relative to the current server time.
        /// </summary>
        void At(float delay, System.Action effect) => beats.Add(new() { at = Now + delay, effect = effect });
        Vector3 Aim() => target == null ? transform.forward : Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up).normalized;
        /// <summary>
        /// A skill is ready when it has no cooldown entry or its ready time has passed.
        /// </summary>
        bool Ready(string id) => !cooldowns.TryGetValue(id, out double until) || Now >= until;
        /// <summary>
        /// The ready time is the unit's cooldown for the skill scaled by the stat multiplier. For
        /// example, a cooldown of 8 s with a multiplier of 0.75 is ready again 6 s later.
        /// </summary>
        void Spend(GoblinSkill s) => cooldowns[s.id] = Now + Definition.Cooldown(s) * Stats.skillCooldownMultiplier;
        /// <summary>
        /// Stops the running action and undoes everything it started outside this object: leap
        /// state, combo locks, the elder channel, tar warnings, queued shockwaves and coordination
        /// claims.
        /// </summary>
        void CancelAction()
        {
            // Checked first because CancelEliteCombos resets recovery when it is not kept. An
            // active boss recovery keeps the action open until the recovery ends, so crowd control
            // cannot cut the recovery window short.
            bool preserveBoss = BossRecoveryActive;
            if (rallyAction) { rally.Interrupt(Now, GoblinData.Current.Skill("npc_goblin_rally").retrySeconds); rallyRecovery = true; }
            CancelLeap(); CancelEliteCombos(preserveBoss);
            ClearPendingTarWarnings();
            Room?.CancelPendingDungeonShockwavesServer(NetworkObjectId);
            Room?.DungeonCoordination.Release(this);
            // With recovery kept, the action stays on and its end is moved to the recovery end;
            // otherwise the goblin is free for new decisions on the next tick.
            action = preserveBoss; rallyAction = false; beats.Clear(); if (preserveBoss) actionEnd = bossRecoveryUntil.Value;
            // NetworkVariable writes and RPCs are only issued by a spawned server instance.
            if (IsSpawned && IsServer) { actionLabel.Value = preserveBoss ? (FixedString64Bytes)"收招" : default; ClearTelegraphRpc(); }
        }
        /// <summary>
        /// Basic attack: the facing is captured at the start so the hit lands where the telegraph
        /// pointed. The attack interval starts now, and the hit resolves once at the windup end.
        /// </summary>
        void BeginAttack()
        {
            var definition = Definition; var facing = Aim(); nextAttack = Now + Stats.attackInterval;
            Begin(definition.windup, definition.windup + definition.recovery, facing, definition.range, definition.angle, "普攻", definition.basicTelegraph);
            At(definition.windup, () => {
                // A unit with basicMagicDamage uses that value as the base in place of attack
                // power and is then turned into magic damage, keeping the rolled amount and
                // critical flag.
                var damage = DamageRules.Resolve(Stats, definition.basicMagicDamage > 0 ? definition.basicMagicDamage : Stats.attack, UnityEngine.Random.value, DamageSource.Attack, DamageKind.Physical);
                if (definition.basicMagicDamage > 0) damage = new DamageResult(damage.RawAmount, DamageKind.Magic, damage.Critical, DamageSource.Attack);
                // Units with a projectile speed shoot a missile along the locked facing; others
                // strike the locked sector directly.
                if (definition.projectileSpeed > 0) Room.LaunchGoblinMissile(this, facing, Vector3.zero, definition.range, definition.projectileSpeed, definition.projectileRadius, damage, 0, (int)definition.basicBurn);
                else Strike(facing, definition.range, definition.angle, damage, cue: definition.basicCue);
            }); }
        /// <summary>
        /// Tries the unit's skills in definition order and starts the first one whose conditions
        /// hold. Every branch either returns true after starting an action or continues to the next
        /// skill; false means nothing started.
        /// </summary>
        bool TrySkill()
        {
            foreach (string id in Definition.skills)
            {
                var s = GoblinData.Current.Skill(id);
                // The chief leap does its own readiness checks and records why it was refused, so
                // it skips the generic cooldown gate.
                if (id == ChiefLeapId) { if (TryChiefLeapSlam(s)) return true; continue; }
                // Skills with a cooldown of zero or less are never cast from here.
                if (s.cooldown <= 0 || !Ready(id)) continue;
                if (id == "npc_goblin_leap_slam")
                {
                    // Elite-combo units use the distance-gated brute leap that can chain sweeps;
                    // others use the plain leap.
                    if (Definition.eliteCombo?.enabled == true ? TryBruteDistanceAction(s) : TryLeapSlam(s)) return true;
                    continue;
                }
                // Range and sight are measured against the target's collider surface, not its
                // center.
                float d = CombatGeometry.DistanceToBody(transform.position, target.GetComponent<Collider>());
                // Ritual and scout summoning are not aimed at the target, so they skip the range
                // and sight gate and apply their own conditions.
                if (id != "npc_goblin_ritual" && id != "npc_goblin_call_scouts" && (d < s.minRange || d > s.range || !Visible(target, s.range))) continue;
                var facing = Aim(); var unit = Definition;
                // Pursuit has no hit. With a range of zero Begin draws no telegraph, and at windup
                // end the replicated pursuit window opens, which Recalculate reads as bonus
                // agility.
                if (id == "npc_goblin_pursuit")
                {
                    if (!CanNavigate(target.transform.position)) continue;
                    Spend(s); Begin(s.windup, s.windup, facing, 0, 0, s.name);
                    At(s.windup, () => pursuitUntil.Value = Now + s.duration);
                    return true;
                }
                // Bosses with an enabled combo replace the plain cleave with the staged boss
                // sequence.
                if ((id == "npc_goblin_sweep" || id == "npc_goblin_cleave") && unit.bossCombo?.enabled == true && id == "npc_goblin_cleave")
                {
                    if (BeginBossSequence(s)) return true;
                    continue;
                }
                if (id == "npc_goblin_sweep" || id == "npc_goblin_cleave")
                {
                    // Unit overrides win over skill values. For example, 2 hits with a 0.4 s gap,
                    // a 0.6 s windup and a 0.8 s unit recovery give a total of 0.6 + 0.4 + 0.8 =
                    // 1.8 s.
                    int count = unit.sweepHits > 0 ? unit.sweepHits : s.hits;
                    float sweepGap = unit.sweepHits > 0 ? unit.sweepGap : 0, total = s.windup + sweepGap * (count - 1) + (unit.skillRecovery > 0 ? unit.skillRecovery : s.recovery);
                    // The danger slot is reserved before Spend, so a refused reservation costs no
                    // cooldown.
                    if (!ReserveDanger(s, total)) continue;
                    Spend(s); Begin(s.windup, total, facing, s.range, s.angle, s.name);
                    // Skills with separate cues lock each sweep direction only after the previous
                    // pulse.
                    if (s.separateSweepCues) { BeginSweepStages(s, facing, count, sweepGap); return true; }
                    for (int i = 0; i < count; i++)
                    {
                        // Each hit turns by i times sweepTurn from the locked facing; with a turn
                        // of 180 the second hit faces straight back. The direction is a fresh
                        // local on each pass, so every beat keeps its own value.
                        Vector3 direction = Quaternion.Euler(0, i * unit.sweepTurn, 0) * facing;
                        At(s.windup + i * sweepGap, () => Strike(direction, s.range, s.angle,
                            new(Stats.attack * s.attackMultiplier, source: DamageSource.Skill), s.knockback, s.knockbackSpeed, s.hitCue));
                    }
                    // At the first hit the goblin turns and draws a new telegraph for the reverse
                    // sweep, which lasts one gap.
                    if (count > 1) At(s.windup, () =>
                    {
                        Vector3 reverse = Quaternion.Euler(0, unit.sweepTurn, 0) * facing;
                        transform.rotation = Quaternion.LookRotation(reverse);
                        TelegraphRpc(transform.position, reverse, s.range, s.angle, Now + sweepGap, s.name + " · 回扫", Room.Epoch);
                    });
                    return true;
                }
                if (id == "npc_goblin_volley" || id == "npc_goblin_tar_volley")
                {
                    // Re-aiming volleys lock a predicted point before each shot; the fixed volley
                    // below keeps one facing for every shot.
                    if (s.reaimEachShot) { if (BeginStagedVolley(s)) return true; continue; }
                    // For example, 3 shots 0.3 s apart with a 0.5 s windup and 0.4 s recovery make
                    // 0.5 + 0.6 + 0.4 = 1.5 s.
                    float total = s.windup + (s.hits - 1) * s.interval + s.recovery;
                    if (!ReserveDanger(s, total)) continue;
                    Spend(s); Begin(s.windup, total, facing, s.range, 0, s.name);
                    // Every shot uses the facing captured at cast time. Tar volley shots deal the
                    // skill's flat magic damage; other volleys scale with attack.
                    for (int i = 0; i < s.hits; i++) At(s.windup + i * s.interval, () =>
                        Room.LaunchGoblinMissile(this, facing, Vector3.zero, s.range, s.projectileSpeed,
                            s.projectileRadius, id == "npc_goblin_tar_volley" ? new(s.damage, DamageKind.Magic, source: DamageSource.Skill) : new(Stats.attack * s.attackMultiplier, source: DamageSource.Skill), 0, (int)s.burn));
                    return true;
                }
                if (id == "npc_goblin_tar_fire")
                {
                    // Elite tar casters use the two-route combo in place of the plain tracked
                    // throws.
                    if (Definition.eliteCombo?.enabled == true)
                    {
                        if (TryPriestRouteCombo(s)) return true;
                        continue;
                    }
                    // The target is captured so that later beats keep aiming at the same unit even
                    // if the decision tick changes the target.
                    NetworkObject locked = target;
                    Vector3 first = locked.transform.position;
                    if (!LegalTar(first, s)) continue;
                    int count = unit.tarShots > 0 ? unit.tarShots : s.hits;
                    // Locks are tarLockGap apart, so the total covers the windup, the gaps between
                    // locks and the recovery.
                    float total = s.windup + (count - 1) * unit.tarLockGap + s.recovery;
                    if (!ReserveDanger(s, total)) continue;
                    Spend(s); Begin(s.windup, total, facing, 0, 0, s.name);
                    // The first warning opens at cast time, with impact predicted from windup plus
                    // travel time.
                    int firstWarning = TarWarning(first, s);
                    At(s.windup, () =>
                    {
                        ThrowTrackedTar(locked, first, s, firstWarning);
                    });
                    // A second point is locked tarLockGap after the cast from the target's new
                    // position and thrown one windup later.
                    if (count > 1)
                        At(unit.tarLockGap, () =>
                        {
                            // The second cue lives only as long as the original target.
                            if (locked == null || CombatUnits.Health(locked) <= 0 || !Visible(locked, s.range)) return;
                            Vector3 second = locked.transform.position;
                            if (!LegalTar(second, s)) return;
                            int secondWarning = TarWarning(second, s);
                            At(s.windup, () => { ThrowTrackedTar(locked, second, s, secondWarning); });
                        });
                    return true;
                }
                if (id == "npc_goblin_ritual")
                {
                    // Elder units run a channelled ritual with waves; the plain ritual below stuns
                    // once and then heals in pulses.
                    if (Definition.elderRitual?.enabled == true) { if (BeginElderRitual(s)) return true; continue; }
                    // The plain ritual only starts if some other visible ally is missing health.
                    if (!Allies.Any(g => g != this && g.Health < g.MaxHealth && Visible(g.NetworkObject, s.range))) continue;
                    if (!ReserveDanger(s, s.windup + s.duration)) continue;
                    Spend(s); Begin(s.windup, s.windup + s.duration, facing, s.range, 360, s.name);
                    At(s.windup, () => { foreach (var enemy in Enemies.Where(e => Visible(e, s.range))) enemy.GetComponent<NetworkControl>()?.StunServer(s.stun); });
                    // Heal pulses come hits times, interval apart, starting one interval after the
                    // windup; unit healing overrides skill healing when it is positive.
                    for (int i = 1; i <= s.hits; i++) At(s.windup + i * s.interval, () =>
                    { foreach (var g in Allies.Where(g => g != this && Visible(g.NetworkObject, s.range)).ToArray()) { g.Heal(unit.healing > 0 ? unit.healing : s.healing); RitualPulseRpc(g.NetworkObjectId);} });
                    return true;
                }
                if (id == "npc_goblin_call_scouts")
                {
                    if (TryScoutSummon(s)) return true;
                    continue;
                }
            }
            return false;
        }
        /// <summary>
        /// Both limits must hold. For example, with maxSummonCasts 2 and 1 cast used, 1 living
        /// summon, 2 per cast and a limit of 4, 1 + 2 = 3 stays within the limit, so the cast is
        /// allowed.
        /// </summary>
        bool ScoutCapacity(GoblinSkill s) => SummonCasts < s.maxSummonCasts && Allies.Count(g => g.SummonerId == NetworkObjectId) + Definition.SummonCount(s) <= Definition.SummonLimit(s);
        /// <summary>
        /// Summons a batch of one unit type at positions the room approves. Warnings appear at cast
        /// time, and the spawn happens at windup end after everything is checked again.
        /// </summary>
        bool TryScoutSummon(GoblinSkill s)
        {
            if (!ScoutCapacity(s)) return false;
            var units = Enumerable.Repeat(s.summonUnit, Definition.SummonCount(s)).ToArray();
            if (!Room.TryRallyPositions(this, units, out var positions)) return false;
            Spend(s); Begin(s.windup, s.windup + s.recovery, transform.forward, 0, 0, s.name);
            foreach (var p in positions) Room.DungeonWarning(p, GoblinData.Current.Unit(s.summonUnit).BodyRadius, Now + s.windup);
            At(s.windup, () =>
            {
                // Capacity, epoch, phase and position legality are checked again at release,
                // because allies may have died, spawned or moved during the windup.
                if (!IsServer || !IsSpawned || Health <= 0 || Room?.Phase != RoomPhase.Combat || Room.Epoch != actionEpoch || !ScoutCapacity(s) || !Room.RallyPositionsLegal(this, units, positions)) return;
                var spawned = new System.Collections.Generic.List<NetworkGoblin>();
                // When any spawn throws, the goblins already spawned are despawned and the cast is
                // not counted, so a batch never half-appears.
                try { for (int i = 0; i < units.Length; i++) spawned.Add(Room.SpawnGoblin(units[i], positions[i], Group, ChiefId, summoner: NetworkObjectId)); }
                catch (System.Exception ex)
                {
                    foreach (var victim in spawned) if (victim.IsSpawned) victim.NetworkObject.Despawn();
                    Debug.LogError("GOBLIN_SUMMON_ABORT " + ex.GetType().Name);
                    return;
                }
                summonCasts.Value++;
                Debug.Log($"GOBLIN_SCOUT_SUMMON source={NetworkObjectId} cast={SummonCasts} count={spawned.Count}");
            });
            return true;
        }
        /// <summary>
        /// A tar point must lie on a clear layout cell, within range, and before the first wall
        /// seen from attack height; the 0.001 slack keeps a point exactly at the wall distance
        /// legal.
        /// </summary>
        bool LegalTar(Vector3 position, GoblinSkill s)
        { return Room.DungeonLayout.Clear(position - Room.Origin) && Vector3.Distance(transform.position, position) <= s.range && SkillTargets.WallDistance(transform.position + Vector3.up * Tuning.attackHeight, position - transform.position, s.range, Tuning) + .001f >= Vector3.Distance(transform.position, position); }
        /// <summary>
        /// Untracked tar throw that opens no warning.
        /// </summary>
        void ThrowTar(Vector3 point, GoblinSkill s) => Room.LaunchGoblinMissile(this, point - transform.position, point, s.range, s.projectileSpeed, s.projectileRadius, new DamageResult(s.damage, DamageKind.Magic, source: DamageSource.Skill), s.radius, (int)s.burn, s.id);
        /// <summary>
        /// Sector melee hit from attack height. Each enemy is damaged when the sector touches its
        /// collider and the path to that contact is clear. Only the default cue name draws the
        /// sector on clients.
        /// </summary>
        void Strike(Vector3 facing, float range, float angle, DamageResult damage, float knock = 0, float speed = 0, string cue = "Arc")
        {
            Vector3 origin = transform.position + Vector3.up * Tuning.attackHeight;
            if (cue == "Arc") StrikeCueRpc(origin, facing, range, angle, false, Room.Epoch);
            // The enemy list is copied because damage can kill or despawn units during the loop.
            foreach (var enemy in Enemies.ToArray())
            {
                Collider body = enemy.GetComponent<Collider>();
                if (CombatGeometry.TrySectorContact(origin, facing, body, range, angle, out Vector3 contact)
                    && CombatGeometry.ClearPath(origin, contact, body, Tuning))
                {
                    GoblinCombat.Damage(Room, NetworkObject, enemy, damage, Room.Epoch);
                    // Knockback only applies to enemies that survived the hit.
                    if (knock > 0 && CombatUnits.Health(enemy) > 0) enemy.GetComponent<NetworkControl>()?.KnockbackServer(transform.position, knock, speed);
                }
            }
        }
        /// <summary>
        /// Starts a chief rally wave. The rally state decides whether a wave is pending; the room
        /// supplies entry points; the wave spawns at windup end only if those points are still
        /// legal.
        /// </summary>
        bool TryRally()
        {
            // The second argument tells the rally state whether living wave-0 minions of this
            // chief remain. Retinue chiefs count only minions that EffectiveChiefMinion accepts.
            var skill = GoblinData.Current.Skill("npc_goblin_rally"); int pending = rally.Next(Now, Allies.Any(g => g.ChiefId == NetworkObjectId && g.Wave == 0 && (!UsesChiefRetinue || EffectiveChiefMinion(g))));
            if (pending < 0) return false;
            // With no legal entry points, the first blocked time is recorded. Once blocking lasts
            // rallyFailureSeconds, the room is told that generation failed. Every blocked try
            // pushes the rally back by its retry delay.
            if (!Room.TryRallyPositions(this, skill.waves[pending].units, out var positions)) { if (rallyBlockedAt < 0) rallyBlockedAt = Now; if (Now - rallyBlockedAt >= DungeonRules.Current.ai.rallyFailureSeconds) Room.DungeonGenerationFailure("头目援军没有合法入场位置"); rally.Interrupt(Now, skill.retrySeconds); return false; }
            rallyBlockedAt = -1; rallyPositions = positions; rallyWave = pending;
            // The rally flag is set after Begin, and Begin does not touch it.
            Begin(skill.windup, skill.windup, transform.forward, 0, 0, skill.name); rallyAction = true;
            foreach (var p in positions) Room.DungeonWarning(p, Definition.BodyRadius, Now + skill.windup);
            At(skill.windup, () =>
            {
                if (!IsServer || !IsSpawned || Health <= 0 || Room?.Phase != RoomPhase.Combat || Room.Epoch != actionEpoch) return;
                // A member may move/disconnect between cue and release; never spawn unopposed.
                if (!Room.RallyPositionsLegal(this, skill.waves[pending].units, rallyPositions)) { rally.Interrupt(Now, skill.retrySeconds); return; }
                // Only a successful Commit spawns the wave. Each spawn names this chief as owner,
                // takes the wave index and has no summoner.
                if (rally.Commit(pending)) for(int i=0;i<positions.Length;i++)
                    Room.SpawnGoblin(skill.waves[pending].units[i], positions[i], Group, NetworkObjectId, pending, ulong.MaxValue);
                // A forced refresh makes the new minions count toward the guard phase at once.
                RefreshChiefPhasesServer(force: true);
            });
            return true;
        }
        /// <summary>
        /// Runs on every client and the host. It replaces the previous telegraph, and draws nothing
        /// in headless mode, for zero radius, for a stale epoch or once the end time has passed.
        /// Update later removes the line when telegraphEnd passes.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
        void TelegraphRpc(Vector3 origin, Vector3 direction, float radius, float angle, double until, string label, int epoch)
        { ClearTelegraph();
            if (GraphicsDeviceType.Null == SystemInfo.graphicsDeviceType || radius <= 0 || Room?.Epoch != epoch || until <= Now) return;
            telegraph = DungeonVisuals.Range(origin, direction, radius, angle, DungeonRules.Current.presentation.telegraphWidth, Color.red);
            telegraphEnd = until; telegraph.name = "NPC skill warning · " + label; }
        [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
        void ClearTelegraphRpc() => ClearTelegraph();
        /// <summary>
        /// Local-only removal of the current telegraph line.
        /// </summary>
        void ClearTelegraph()
        {
            if (telegraph != null) Object.Destroy(telegraph.gameObject);
            telegraph = null;
        }
        /// <summary>
        /// Non-chiefs are stage 0. A chief is stage 1 until the first rally threshold is reached,
        /// stage 2 until the second one is reached, and stage 3 after that.
        /// </summary>
        public int BossStage => Definition?.role != "Chief" ? 0 :
            (!GoblinRally.ReachedThreshold(Health, MaxHealth, GoblinData.Current.Skill("npc_goblin_rally").thresholds[1]) ?
             (!GoblinRally.ReachedThreshold(Health, MaxHealth, GoblinData.Current.Skill("npc_goblin_rally").thresholds[0]) ? 1 : 2) : 3);
        /// <summary>
        /// Recovery counts only while the goblin is alive, spawned and in combat, in the epoch
        /// stored when recovery began.
        /// </summary>
        public bool BossRecoveryActive => IsSpawned && Health > 0 && Room?.Phase == RoomPhase.Combat &&
            Room.Epoch == bossRecoveryEpoch.Value && bossRecoveryUntil.Value > Now;
        public float BossRecoveryRemaining => BossRecoveryActive ? (float)(bossRecoveryUntil.Value - Now) : 0;
        /// <summary>
        /// Chief combo: a cleave at every stage; stage 2 and up add a reverse sweep, and stage 3
        /// adds a white shockwave. The stage is captured at the start, so losing health mid-combo
        /// does not change the chain. Each segment checks the original target first and ends in
        /// boss recovery.
        /// </summary>
        bool BeginBossSequence(GoblinSkill cleave)
        {
            NetworkObject original = target;
            if (!OriginalSegmentTargetAlive(original)) return false;
            var cfg = Definition.bossCombo; int phase = BossStage;
            Vector3 first = Aim();
            // For example, with windup 0.8, reverse windup 0.5, wave windup 0.7 and recovery 1.5,
            // a stage-3 chief reserves 3.5 s.
            float total = cleave.windup + (phase >= 2 ? cfg.reverseWindup : 0) +
                (phase >= 3 ? cfg.waveWindup : 0) + cfg.recovery;
            if (!ReserveDanger(cleave, total)) return false;
            Spend(cleave); Begin(cleave.windup, total, first, cleave.range, cleave.angle, cleave.name);
            LockComboTarget(original);
            PublishCombo("Chief", "CleaveWarning", original, Now + cleave.windup, transform.position, phase);
            PublishSegment(cleave, 1, phase, original.NetworkObjectId, transform.position, first,
                Now, Now + cleave.windup);
            At(cleave.windup, () =>
            {
                // Losing the original target cancels the rest of the chain, including the pending
                // recovery.
                if (!OriginalSegmentTargetAlive(original)) { CancelAction(); return; }
                Strike(first, cleave.range, cleave.angle,
                    new(Stats.attack * cleave.attackMultiplier, source: DamageSource.Skill),
                    cleave.knockback, cleave.knockbackSpeed, cleave.hitCue);
                PublishSegment(cleave, 1, phase, original.NetworkObjectId, transform.position, first,
                    Now - cleave.windup, Now, true);
                if (phase == 1) { BeginBossRecovery(original, phase); return; }
                Vector3 reverse = Quaternion.Euler(0, cfg.reverseTurn, 0) * first;
                transform.rotation = Quaternion.LookRotation(reverse);
                double reverseLocked = Now;
                // After each segment actionEnd is worked out again from the current time, so late
                // beats cannot cut the remaining segments short.
                actionEnd = Now + cfg.reverseWindup + (phase >= 3 ? cfg.waveWindup : 0) + cfg.recovery;
                TelegraphRpc(transform.position, reverse, cleave.range, cleave.angle,
                    Now + cfg.reverseWindup, cleave.name + " · 回扫", Room.Epoch);
                PublishCombo("Chief", "ReverseWarning", original, Now + cfg.reverseWindup, transform.position, phase);
                PublishSegment(cleave, 2, phase, original.NetworkObjectId, transform.position, reverse,
                    reverseLocked, Now + cfg.reverseWindup);
                At(cfg.reverseWindup, () =>
                {
                    if (!OriginalSegmentTargetAlive(original)) { CancelAction(); return; }
                    Strike(reverse, cleave.range, cleave.angle,
                        new(Stats.attack * cfg.reverseAttackMultiplier, source: DamageSource.Skill),
                        0, 0, cleave.hitCue);
                    PublishSegment(cleave, 2, phase, original.NetworkObjectId, transform.position, reverse,
                        reverseLocked, Now, true);
                    // Stage 2 stops after the reverse sweep; only stage 3 goes on to the wave.
                    if (phase == 2) { BeginBossRecovery(original, phase); return; }
                    Vector3 center = transform.position; double waveLocked = Now;
                    actionEnd = Now + cfg.waveWindup + cfg.recovery;
                    TelegraphRpc(center, Vector3.forward, cfg.waveRadius, 360,
                        Now + cfg.waveWindup, "白色冲击波", Room.Epoch);
                    PublishCombo("Chief", "WaveWarning", original, Now + cfg.waveWindup, center, phase);
                    PublishSegment(cleave, 3, phase, original.NetworkObjectId, center, Vector3.forward,
                        waveLocked, Now + cfg.waveWindup);
                    At(cfg.waveWindup, () =>
                    {
                        if (!OriginalSegmentTargetAlive(original)) { CancelAction(); return; }
                        // The shockwave is queued with zero delay from the point where the goblin
                        // stood when the wave was telegraphed.
                        Room.TryQueueDungeonShockwaveServer(this, center, new DungeonShockwaveSettings(
                            0, cfg.waveRadius, cfg.waveSpeed, cfg.waveThickness), new DamageResult(
                            Stats.attack * cfg.waveAttackMultiplier, source: DamageSource.Skill,
                            statisticsId: cfg.waveStatisticsId), Now, out _);
                        PublishSegment(cleave, 3, phase, original.NetworkObjectId, center, Vector3.forward,
                            waveLocked, Now, true);
                        BeginBossRecovery(original, phase);
                    });
                });
            });
            return true;
        }
        void BeginBossRecovery(NetworkObject original, int phase)
        {
            BeginBossRecoveryCore(original, phase, Definition.bossCombo.recovery, true);
        }
        /// <summary>
        /// Ends a combo in replicated recovery: the telegraph is cleared and the epoch and end time
        /// are stored. The combo target is unlocked so ValidateComboTarget cannot cancel during
        /// recovery, and actionEnd is stretched so no new action starts until the recovery ends.
        /// </summary>
        void BeginBossRecoveryCore(NetworkObject original, int phase, float seconds, bool publish)
        {
            ClearTelegraphRpc();bossRecoveryEpoch.Value=Room.Epoch;
            bossRecoveryUntil.Value=Now+seconds;LockComboTarget(null);
            actionEnd=bossRecoveryUntil.Value;actionLabel.Value="收招";
            if(publish)PublishCombo("Chief","Recovery",original,actionEnd,transform.position,phase);
        }
        /// <summary>
        /// The NetworkVariable is reset only by a spawned server; the ring is destroyed on every
        /// peer.
        /// </summary>
        void ResetBossRecovery()
        { if(IsServer&&IsSpawned)bossRecoveryUntil.Value=0; if(bossRecoveryRing!=null)Object.Destroy(bossRecoveryRing.gameObject);bossRecoveryRing=null; }
        /// <summary>
        /// Every rendering peer draws a body-sized ring during recovery. It is built once, parented
        /// with its world position kept so it follows the body, and destroyed as soon as recovery
        /// ends.
        /// </summary>
        void RefreshBossRecovery()
        {
            if (Application.isBatchMode || !IsSpawned) return;
            if (!BossRecoveryActive)
            { if (bossRecoveryRing != null) Object.Destroy(bossRecoveryRing.gameObject); bossRecoveryRing = null; return; }
            if (bossRecoveryRing == null)
            {
                var presentation = DungeonRules.Current.presentation;
                float[] c = presentation.npcMeleeColor;
                bossRecoveryRing = DungeonVisuals.Range(transform.position, Vector3.forward,
                    Definition.BodyRadius, 360, presentation.npcCueWidth, new(c[0], c[1], c[2], c[3]));
                bossRecoveryRing.name = "Boss recovery · output opportunity";
                bossRecoveryRing.transform.SetParent(transform, true);
            }
        }
        public int BossSuccessfulStuns => Definition?.role == "Chief" ? bossStunPolicy.SuccessfulCount : 0;
        public double BossStunWindowStarted => bossStunPolicy.WindowStarted;
        public bool IsBossStunTarget => IsSpawned && Definition?.role == "Chief";
        // Stun scaling restarts for each fight, boss stage and room phase.
        void RefreshBossControlScope()
        {
            // Only a spawned server chief tracks stun scope. Death or a lost room resets it
            // outright.
            if (!IsServer || !IsSpawned || Definition?.role != "Chief") return;
            if (Room == null || Health <= 0) { ResetBossStunServer(); return; }
            // A change of epoch, boss stage or room phase resets the stun policy and records the
            // new scope.
            if (bossControlEpoch != Room.Epoch || bossControlStage != BossStage ||
                bossControlRoomPhase != Room.Phase)
            {
                bossStunPolicy.Reset();
                bossControlEpoch = Room.Epoch;
                bossControlStage = BossStage; bossControlRoomPhase = Room.Phase;
            }
        }
        /// <summary>
        /// Asks the stun policy for a scaled stun length without applying it. The scope is
        /// refreshed first, so the preview uses the current fight and stage. The caller must report
        /// the applied end through CommitBossStunServer for the stun to count.
        /// </summary>
        public bool TryBossStunServer(float resistanceAdjustedSeconds, double oldEnd,
            out NpcBossStunProposal proposal)
        {
            proposal = default;
            if (!IsServer || !IsBossStunTarget || Health <= 0 || Room?.Phase != RoomPhase.Combat)
                return false;
            RefreshBossControlScope();
            DungeonBossStunRules policy = DungeonRules.Current.ai.bossStun;
            return bossStunPolicy.TryPreview(new NpcBossStunSettings(policy.windowSeconds,
                policy.ratios, policy.minimumRatio), Now, Room.Epoch,
                resistanceAdjustedSeconds, oldEnd, out proposal);
        }
        public void CommitBossStunServer(NpcBossStunProposal proposal, double actualEnd)
        {
            if (IsServer && IsBossStunTarget) bossStunPolicy.CommitSuccessful(proposal, actualEnd);
        }
        /// <summary>
        /// Resetting the stored scope to -1 makes the next refresh record the scope again.
        /// </summary>
        public void ResetBossStunServer()
        {
            if (!IsServer) return;
            bossStunPolicy.Reset();
            bossControlEpoch = bossControlStage = -1;
        }
        /// <summary>
        /// The chief leap belongs to the chief unit id, not to every unit with the chief role.
        /// </summary>
        bool IsChiefLeap => Definition?.id == "goblin_chief";
        bool ChiefLeapTargetLegal(NetworkObject original) => OriginalSegmentTargetAlive(original) &&
            original.GetComponent<RoomMember>()?.DungeonExited != true;
        /// <summary>
        /// Server gate for the chief leap. Each refusal records its reason, and the cheap checks
        /// come before the landing search. On success the replicated warning phase begins, and
        /// LaunchLeap fires at windup end.
        /// </summary>
        bool TryChiefLeapSlam(GoblinSkill skill)
        {
            if (!IsServer || !IsSpawned || !IsChiefLeap || skill?.id != ChiefLeapId ||
                Health <= 0 || Room?.Phase != RoomPhase.Combat) return RejectChiefLeap("authority/scope/dead");
            // The phases are refreshed by force first, so the guard check sees the current retinue
            // and rally state.
            RefreshChiefPhasesServer(force: true);
            if (UsesChiefRetinue && !ChiefEnraged) return RejectChiefLeap("guard: living retinue or rally pending");
            if (action || BossRecoveryActive) return RejectChiefLeap("action/recovery");
            if (control.Stunned || control.Rooted || control.BeingKnockedBack) return RejectChiefLeap("control");
            if (!Ready(skill.id)) return RejectChiefLeap("cooldown");
            if (!ChiefLeapTargetLegal(target)) return RejectChiefLeap("target invalid");
            float distance = CombatGeometry.DistanceToBody(transform.position, target.GetComponent<Collider>());
            if (distance < skill.minRange) return RejectChiefLeap("below minimum range");
            if (distance > skill.range) return RejectChiefLeap("beyond maximum range");
            if (!ChiefLeapDepartureLegal(transform.position)) return RejectChiefLeap("current point: physical body/terrain collision");
            // Before the landing search the body gets a downward move of one frame step (the
            // longer of the frame and fixed step), so the search starts from the settled position.
            float dt = Mathf.Max(Time.deltaTime, Time.fixedDeltaTime);
            body.Move(Vector3.down * dt);
            if (!TryChiefLeapLanding(target, skill, out Vector3 landing)) return false;
            // After-landing time covers the shockwave delay plus its travel to the outer radius.
            // For example, a delay of 0.3 s, radius 6 and speed 12 give 0.8 s, and the total is
            // windup + flight + the longer of recovery and 0.8 s.
            float afterLand = skill.shockWaveDelay + skill.shockWaveRadius / skill.shockWaveSpeed;
            float total = skill.windup + skill.duration + Mathf.Max(skill.recovery, afterLand);
            if (!Room.DungeonCoordination.TryDanger(this, skill, target, Now, total))
                return RejectChiefLeap("danger budget");
            // The leap records its target, the boss stage and the departure point as the first
            // safe point to fall back to.
            chiefLeapTarget = target; chiefLeapStage = BossStage; chiefLeapActive = true;
            chiefLeapLastSafe = transform.position; chiefLeapHasSafe = true;
            leapFrom = transform.position; leapLocked = landing;
            Spend(skill);
            Begin(skill.windup, total, landing - transform.position, 0, 0, skill.name);
            LockComboTarget(chiefLeapTarget);
            leapWarning = true; leapFlying = false;
            // A leapStarted of zero marks the warning phase for LeapWarningActive and for the arc
            // visual.
            leapStarted.Value = 0; leapEpoch.Value = Room.Epoch;
            leapMarker.Value = landing; leapUntil.Value = Now + skill.windup + skill.duration;
            PublishCombo("Chief", "LeapWarning", chiefLeapTarget, Now + skill.windup, landing, chiefLeapStage);
            lastChiefLeapReject = "started";
            At(skill.windup, LaunchLeap);
            return true;
        }
        /// <summary>
        /// Searches rings around the target for a landing point. It starts at the first ring
        /// outside both body radii plus spacing: with radii 0.8 and 0.4, spacing 0.3 and a step of
        /// 0.5, that is ring 3 at 1.5 m. Rings have max(8, ring*8) sectors, the first facing the
        /// chief. The first point that passes hit, endpoint and route checks wins.
        /// </summary>
        bool TryChiefLeapLanding(NetworkObject original, GoblinSkill skill, out Vector3 landing)
        {
            landing = default;
            if (!ChiefLeapTargetLegal(original)) return RejectChiefLeap("target invalid");
            if (control.Stunned || control.Rooted || control.BeingKnockedBack) return RejectChiefLeap("control");
            if (!Visible(original, skill.range)) return RejectChiefLeap("line of sight/range");
            if (!ChiefLeapDepartureLegal(transform.position)) return RejectChiefLeap("current point: physical body/terrain collision");
            Collider targetBody = original.GetComponent<Collider>();
            if (!CombatGeometry.TryPhysicalFootprint(targetBody, out Vector3 targetPoint,
                out float targetRadius)) return false;
            // The target point is flattened to the chief's height, so ring distances are
            // horizontal.
            targetPoint.y = transform.position.y;
            Vector3 away = Vector3.ProjectOnPlane(transform.position - targetPoint, Vector3.up).normalized;
            // A chief standing on the target point falls back to world forward so the ring still
            // has a start direction.
            if (away.sqrMagnitude < 0.001f) away = Vector3.forward;
            float clearance = body.radius + targetRadius + DungeonRules.Current.ai.coordination.bodySpacing;
            int firstRing = Mathf.Max(1, Mathf.CeilToInt(clearance / skill.landingSearchStep));
            int convertible = 0, endpointSafe = 0;
            for (int ring = firstRing; ring <= skill.landingSearchRings; ring++)
            {
                int sectors = Mathf.Max(8, ring * 8);
                for (int sector = 0; sector < sectors; sector++)
                {
                    Vector3 point = targetPoint + Quaternion.Euler(0, 360f * sector / sectors, 0) *
                        away * (ring * skill.landingSearchStep);
                    // A candidate must lie within skill range and let the impact circle reach the
                    // target with a clear path; passing this counts as convertible.
                    if (Vector3.ProjectOnPlane(point - transform.position, Vector3.up).magnitude >
                        skill.range || !ChiefLeapLandingCanHit(point, targetBody, skill.radius)) continue;
                    convertible++;
                    if (!ChiefLeapPointLegal(point)) continue;
                    endpointSafe++;
                    if (ChiefLeapSegmentLegal(transform.position, point, skill)) { landing = point; return true; }
                }
            }
            // The counters pick the most specific refusal: nothing in range or reach, every
            // endpoint occupied, or every route obstructed.
            return RejectChiefLeap(convertible == 0 ? "no endpoint within range/impact geometry" :
                endpointSafe == 0 ? "endpoint: body/terrain/spacing occupied" : "whole route: physical obstruction");
        }
        /// <summary>
        /// Impact test from the landing point at attack height, covering the full circle of the
        /// skill radius.
        /// </summary>
        bool ChiefLeapLandingCanHit(Vector3 point, Collider targetBody, float radius)
        {
            Vector3 origin = point + Vector3.up * Tuning.attackHeight;
            return CombatGeometry.TrySectorContact(origin, Vector3.forward, targetBody, radius,
                360, out Vector3 contact) && CombatGeometry.ClearPath(origin, contact, targetBody,
                Tuning);
        }
        /// <summary>
        /// A point is legal to stand on mid-flight when the layout is clear for the body radius and
        /// no unit or obstacle overlaps the body.
        /// </summary>
        bool ChiefLeapDepartureLegal(Vector3 point) =>
            Room?.DungeonLayout != null && Room.DungeonLayout.Clear(point - Room.Origin, body.radius) &&
                LeapBodyFree(point);
        /// <summary>
        /// Landing adds body spacing against every other combat unit's footprint on top of the
        /// mid-flight checks.
        /// </summary>
        bool ChiefLeapPointLegal(Vector3 point)
        {
            if (Room?.DungeonLayout == null || !Room.DungeonLayout.Clear(point - Room.Origin, body.radius) ||
                !LeapBodyFree(point)) return false;
            float spacing = DungeonRules.Current.ai.coordination.bodySpacing;
            return !CombatUnits.All(Room).Where(o => o != NetworkObject).Any(o =>
                CombatGeometry.TryPhysicalFootprint(o.GetComponent<Collider>(), out Vector3 center, out float radius) &&
                Vector3.ProjectOnPlane(center - point, Vector3.up).magnitude < body.radius + radius + spacing);
        }
        /// <summary>
        /// The whole flight route must pass four checks: sampled layout and wall sight, a layout
        /// segment for the body radius, a physics capsule sweep along the horizontal route, and
        /// body spacing against every other unit along that route.
        /// </summary>
        bool ChiefLeapSegmentLegal(Vector3 from, Vector3 to, GoblinSkill skill)
        {
            if (Room?.DungeonLayout == null || !LeapPathLegal(from, to, skill) ||
                !Room.DungeonLayout.ClearSegment(from - Room.Origin, to - Room.Origin, body.radius)) return false;
            Vector3 route = Vector3.ProjectOnPlane(to - from, Vector3.up);
            float routeLength = route.magnitude;
            // The capsule spans the body from foot plus radius to height minus radius and sweeps
            // the horizontal route only.
            if (routeLength > .001f)
                foreach (var hit in Physics.CapsuleCastAll(
                    from + Vector3.up * body.radius, from + Vector3.up * (body.height - body.radius),
                    body.radius, route / routeLength, routeLength, Tuning.combatMask,
                    QueryTriggerInteraction.Ignore))
                {
                    Collider collider = hit.collider;
                    // The goblin's own collider and its children never block it. Combat units are
                    // skipped here because the spacing loop below handles them.
                    if (collider == body || collider.transform.IsChildOf(transform) ||
                        CombatTargets.IsTarget(collider)) continue;
                    // Non-Grounded APIs do not expose *where* during a move the body strikes.
                    // A wall or object is horizontal unless it is only the support below the
                    // permitted entry/landing height; raising the leap is never used to pass.
                    if (collider.bounds.max.y <= Mathf.Min(from.y, to.y) + .001f) continue;
                    return false;
                }
            foreach (var occupant in CombatUnits.All(Room).Where(o => o != NetworkObject))
            {
                if (!CombatGeometry.TryPhysicalFootprint(occupant.GetComponent<Collider>(),
                    out Vector3 center, out float radius)) continue;
                Vector3 relative = Vector3.ProjectOnPlane(center - from, Vector3.up);
                // Finds the point on the route closest to each occupant. For a route 10 m east and
                // an occupant 4 m east and 1 m north, t is 0.4 and the gap is 1 m, so the route is
                // blocked when the required minimum is over 1 m.
                float t = routeLength * routeLength > 1e-6f ? Mathf.Clamp01(Vector3.Dot(relative, route) /
                    (routeLength * routeLength)) : 0;
                float minimum = body.radius + radius + DungeonRules.Current.ai.coordination.bodySpacing;
                // Closeness at the very start (t of zero) only blocks when the end is nearer to
                // the occupant than the start, so a body already crowded at departure may still
                // leap away.
                if ((relative - route * t).sqrMagnitude < minimum * minimum && (t > 1e-6f ||
                    (relative - route).sqrMagnitude < relative.sqrMagnitude - 1e-6f)) return false;
            }
            return true;
        }
        /// <summary>
        /// Runs every frame during the warning; the landing point is searched again and the
        /// replicated marker follows it.
        /// </summary>
        bool UpdateChiefLeapWarning()
        {
            if (!chiefLeapActive || (!leapWarning) ||
                !TryChiefLeapLanding(chiefLeapTarget, LeapSkill, out Vector3 landing)) return false;
            leapLocked = landing; leapMarker.Value = landing; return true;
        }
        /// <summary>
        /// At windup end the chief leap is checked again and its danger slot is kept for flight
        /// plus the longer of recovery and wave travel. The goblin then switches to flight and
        /// landing is scheduled at the flight duration.
        /// </summary>
        void LaunchChiefLeap()
        {
            if (!chiefLeapActive || !leapWarning || Health <= 0 || Room?.Phase != RoomPhase.Combat ||
                Room.Epoch != leapEpoch.Value || !UpdateChiefLeapWarning()) { CancelAction(); return; }
            GoblinSkill skill = LeapSkill;
            float total = skill.duration + Mathf.Max(skill.recovery, skill.shockWaveRadius / skill.shockWaveSpeed);
            if (!Room.DungeonCoordination.TryRetainChiefLeapDanger(this, skill, chiefLeapTarget, Now, total))
            { CancelAction(); return; }
            leapWarning = false; leapFlying = true; leapFrom = transform.position;
            leapStarted.Value = Now; leapUntil.Value = Now + skill.duration;
            actionEnd = Now + skill.duration + skill.recovery;
            chiefLeapLockedAt = Now;
            PublishCombo("Chief", "LeapLocked", chiefLeapTarget, leapUntil.Value, leapLocked, chiefLeapStage);
            PublishSegment(skill, 1, 1, chiefLeapTarget.NetworkObjectId, leapLocked, transform.forward,
                Now, leapUntil.Value);
            At(skill.duration, LandLeap);
        }
        /// <summary>
        /// During flight the chief moves to the straight-line point for elapsed time. Any loss of
        /// target, control effect, epoch change or illegal landing or route cancels the leap, and
        /// each successful step is recorded as the last safe point.
        /// </summary>
        void TickChiefLeapFlight()
        {
            if (!chiefLeapActive || !leapFlying) return;
            GoblinSkill skill = LeapSkill;
            if (!ChiefLeapTargetLegal(chiefLeapTarget) || control.Stunned || control.Rooted ||
                control.BeingKnockedBack || Room.Epoch != leapEpoch.Value ||
                !ChiefLeapPointLegal(leapLocked) ||
                !ChiefLeapSegmentLegal(transform.position, leapLocked, skill)) { CancelAction(); return; }
            // For example, 0.3 s into a 0.6 s flight gives t of 0.5, halfway between departure and
            // landing.
            float t = Mathf.Clamp01((float)(Now - leapStarted.Value) / skill.duration);
            Vector3 expected = Vector3.Lerp(leapFrom, leapLocked, t);
            if (!ChiefLeapDepartureLegal(expected) ||
                !ChiefLeapSegmentLegal(transform.position, expected, skill)) { CancelAction(); return; }
            if (!MoveChiefLeapBody(expected, skill)) { CancelAction(); return; }
            chiefLeapLastSafe = transform.position; chiefLeapHasSafe = true;
        }
        /// <summary>
        /// Landing moves the body to the locked point and keeps the danger slot for the
        /// after-landing span. It emits the shockwave with the enemies chosen at this moment and
        /// commits its danger, then applies primary damage and publishes the landing.
        /// </summary>
        void LandChiefLeap()
        {
            if (!chiefLeapActive || !leapFlying) return;
            GoblinSkill skill = LeapSkill;
            if (Health <= 0 || Room?.Phase != RoomPhase.Combat || Room.Epoch != leapEpoch.Value ||
                !ChiefLeapTargetLegal(chiefLeapTarget) || control.Stunned || control.Rooted ||
                control.BeingKnockedBack || !ChiefLeapPointLegal(leapLocked) ||
                !ChiefLeapSegmentLegal(transform.position, leapLocked, skill)) { CancelAction(); return; }
            if (!MoveChiefLeapBody(leapLocked, skill, landing: true)) { CancelAction(); return; }
            // Room, epoch, stage and target are captured, so the later loops compare against the
            // values present at the moment of landing.
            NetworkRoom room = Room; int epoch = room.Epoch;
            int stage = chiefLeapStage; NetworkObject original = chiefLeapTarget;
            ulong id = original.NetworkObjectId;
            double locked = chiefLeapLockedAt;
            Vector3 landing = leapLocked, center = landing + Vector3.up * Tuning.attackHeight;
            float afterLand = skill.shockWaveRadius / skill.shockWaveSpeed;
            if (!room.DungeonCoordination.TryRetainChiefLeapDanger(this, skill, original,
                Now, Mathf.Max(skill.recovery, afterLand))) { CancelAction(); return; }
            // Membership is chosen only after the last server move/collision arbitration
            // and immediately before committing. Later membership is not revalidated.
            NetworkObject[] enemies = Enemies.Where(CurrentMapEnemy).GroupBy(enemy =>
                enemy.NetworkObjectId).Select(group => group.First()).Where(
                    enemy => { RoomMember member = enemy.GetComponent<RoomMember>();
                        // Members who left the dungeon or cannot act in this epoch are excluded
                        // from the wave's member list.
                        if (member != null && (member.DungeonExited || !member.CanAct(epoch))) return false;
                        Collider targetBody = enemy.GetComponent<Collider>();
                        return CombatGeometry.TrySectorContact(center, Vector3.forward, targetBody,
                                skill.radius, 360, out Vector3 contact) && CombatGeometry.ClearPath(center,
                                contact, targetBody, Tuning); }).ToArray();
            DamageResult shockWave = new DamageResult(Stats.attack * skill.shockWaveAttackMultiplier,
                source: DamageSource.Skill, statisticsId: skill.shockWaveStatisticsId);
            // A refused emission cancels the leap before any damage is dealt.
            if (!room.TryEmitDungeonShockwaveServer(this, landing, new DungeonShockwaveSettings(
                skill.shockWaveDelay, skill.shockWaveRadius, skill.shockWaveSpeed, skill.shockWaveThickness),
                    shockWave,
                    enemies.Select(enemy => enemy.NetworkObjectId), Now, out int sequence))
            { CancelAction(); return; }
            // When the wave's danger cannot be committed, the emitted wave is removed again, so no
            // shockwave exists without its reservation.
            if (!room.DungeonCoordination.CommitChiefLeapWaveDanger(this, sequence, Now + afterLand))
            { room.RemoveDungeonShockwaveServer(sequence); CancelAction(); return; }
            leapFlying = false; leapWarning = false; leapUntil.Value = 0; leapStarted.Value = 0;
            // Recovery starts without its own event because the landing snapshots below publish
            // it.
            BeginBossRecoveryCore(original, stage, skill.recovery, false);
            DamageResult primary = new DamageResult(Stats.attack * skill.attackMultiplier,
                source: DamageSource.Skill, statisticsId: skill.statisticsId);
            // Damage can end the fight or kill the chief mid-loop; the loop stops once room,
            // epoch, phase or health no longer match the captured state.
            foreach (var enemy in enemies)
            {
                if (Health <= 0 || Room != room || room.Phase != RoomPhase.Combat ||
                    room.Epoch != epoch) break;
                if (enemy == null || !enemy.IsSpawned || !CurrentMapEnemy(enemy)) continue;
                Collider targetBody = enemy.GetComponent<Collider>();
                if (CombatGeometry.TrySectorContact(center, Vector3.forward, targetBody, skill.radius, 360,
                    out Vector3 contact) && CombatGeometry.ClearPath(center, contact, targetBody,
                    Tuning)) GoblinCombat.Damage(room, NetworkObject, enemy,
                        primary, epoch);
            }
            // Cues and events are published only while the landing context is still current.
            if (IsSpawned && Health > 0 && Room == room && room.Phase == RoomPhase.Combat && room.Epoch == epoch)
            {
                StrikeCueRpc(center, Vector3.forward, skill.radius, 360, true, epoch);
                PublishSegment(skill, 1, 1, id, landing, transform.forward, locked, Now, true);
                PublishComboSnapshot("Chief", "LeapLanded", id, actionEnd, landing, stage);
                PublishComboSnapshot("Chief", "Recovery", id, actionEnd, transform.position, stage);
            }
            chiefLeapActive = false; chiefLeapTarget = null; chiefLeapHasSafe = false;
        }
        /// <summary>
        /// Moves the body with one CharacterController move. It succeeds when the final spot is
        /// safe and within 1 mm of the destination horizontally. A second move is tried only when
        /// the first one ended higher than it began and both ends and the joining segment are
        /// legal.
        /// </summary>
        bool MoveChiefLeapBody(Vector3 destination, GoblinSkill skill, bool landing = false)
        {
            Vector3 before = transform.position;
            bool Safe(Vector3 point) => (landing ? ChiefLeapPointLegal(point) :
                ChiefLeapDepartureLegal(point)) && ChiefLeapSegmentLegal(before, point, skill);
            body.Move(destination - before);
            if (Safe(transform.position) && Vector3.ProjectOnPlane(transform.position - destination,
                Vector3.up).magnitude <= .001f) return true;
            // Non-Grounded APIs expose no terrain. When Move stopped below the support
            // plane, a vertical-only correction is valid only if both endpoints and both
            // straight components are physically and spacing legal; no support is invented.
            if (transform.position.y <= before.y + .001f || !Safe(transform.position) ||
                !Safe(destination) || !ChiefLeapSegmentLegal(transform.position, destination,
                skill)) return false;
            body.Move(destination - transform.position);
            return Safe(transform.position) && Vector3.ProjectOnPlane(transform.position - destination,
                Vector3.up).magnitude <= .001f;
        }
        /// <summary>
        /// When a cancel leaves the chief on an illegal spot, it moves back to the last safe point,
        /// provided that point and the route to it are legal. The leap state is cleared in every
        /// case.
        /// </summary>
        void CancelChiefLeap()
        {
            if (chiefLeapActive && IsServer && IsSpawned && Health > 0 &&
                body.enabled && Room?.Phase == RoomPhase.Combat &&
                Room.Epoch == leapEpoch.Value && chiefLeapHasSafe && !ChiefLeapPointLegal(transform.position) &&
                ChiefLeapPointLegal(chiefLeapLastSafe) && ChiefLeapSegmentLegal(transform.position,
                chiefLeapLastSafe, LeapSkill))
                body.Move(chiefLeapLastSafe - transform.position);
            chiefLeapActive = false; chiefLeapTarget = null; chiefLeapHasSafe = false;
        }
        /// <summary>
        /// Draws the outer edge of the coming shockwave around the leap marker. It is built once
        /// with its own material, which the lifetime component owns, and translated by the marker's
        /// horizontal movement instead of rebuilt.
        /// </summary>
        void RefreshChiefLeapWavePreview(bool show)
        {
            if (!show) { ClearChiefLeapWavePreview(); return; }
            if (chiefLeapWavePreview == null)
            {
                var presentation = DungeonRules.Current.presentation;
                float[] c = presentation.npcMeleeColor;
                Color color = new(c[0], c[1], c[2], LeapSkill.shockWavePreviewAlpha);
                chiefLeapWavePreview = DungeonVisuals.Range(leapMarker.Value, Vector3.forward,
                    LeapSkill.shockWaveRadius, 360, presentation.telegraphWidth, color);
                chiefLeapWavePreview.name = "Chief leap future wave outer extent";
                var lifetime = chiefLeapWavePreview.GetComponent<DungeonMaterialLifetime>();
                Object.Destroy(lifetime.Material);
                lifetime.Material = CombatEffectMaterial.Create();
                lifetime.Material.SetColor("_BaseColor", color);
                chiefLeapWavePreview.sharedMaterial = lifetime.Material;
                chiefLeapPreviewAt = leapMarker.Value;
            }
            Vector3 delta = leapMarker.Value - chiefLeapPreviewAt; delta.y = 0;
            if (delta.sqrMagnitude > 1e-6f) { for (int i = 0; i < chiefLeapWavePreview.positionCount; i++)
                    chiefLeapWavePreview.SetPosition(i, chiefLeapWavePreview.GetPosition(i) + delta);
                chiefLeapPreviewAt = leapMarker.Value; }
        }
        void ClearChiefLeapWavePreview()
        { if (chiefLeapWavePreview != null) Object.Destroy(chiefLeapWavePreview.gameObject);
            chiefLeapWavePreview = null; }
        /// <summary>
        /// Guard while morale holds, rage once it is lost (which unlocks the leap), and Defeated at
        /// zero health.
        /// </summary>
        public bool UsesChiefRetinue => Definition?.role == "Chief" && Definition.retinuePhases;
        public bool ChiefEnraged => UsesChiefRetinue && Health > 0 && !Morale;
        public int ChiefRetinueCount => UsesChiefRetinue ? chiefRetinueCount : 0;
        public string ChiefPhase => UsesChiefRetinue ? (Health <= 0 ? "Defeated" : Morale ? "Guard" : "Rage") : "None";
        public string ChiefLeapRejection => lastChiefLeapReject;
        // Matching membership and owned minions proves retinue origin. A reused
        // diagnostic/retinue slot with a foreign owner is never inherited.
        public void AssignChiefRetinueServer(IEnumerable<NetworkGoblin> roster)
        {
            // Claims same-room, spawned, non-chief goblins that have no chief yet; goblins already
            // owned by another chief are left alone.
            if (!IsServer || !IsSpawned || !UsesChiefRetinue) return;
            foreach (var npc in roster.Where(n => n != null && n != this && n.IsSpawned
                && n.Room == Room && n.Definition.role != "Chief" && n.ChiefId == ulong.MaxValue))
                npc.chiefId.Value = NetworkObjectId;
            RefreshChiefPhasesServer(force: true);
        }
        /// <summary>
        /// Counts a minion toward the guard only while it is alive, owned by this chief, has an
        /// enabled body on a clear cell, and can be reached. Reach is measured from any living
        /// member still in the dungeon, or from the map entrance when none remain.
        /// </summary>
        bool EffectiveChiefMinion(NetworkGoblin npc)
        {
            // A released or blocked victim must not make the elite immortal because
            // the corpse remains a nominee. Resolve the same alternative-path rule
            // used by discovery, but do not mutate state merely to answer the query.
            var map = Room?.DungeonLayout;
            if (npc == null || npc == this || !npc.IsSpawned || npc.Room != Room ||
                npc.ChiefId != NetworkObjectId || npc.Health <= 0 || npc.Definition.role == "Chief" ||
                npc.body == null || !npc.body.enabled || map == null ||
                !map.Clear(npc.transform.position - Room.Origin, npc.body.radius)) return false;
            var members = Room.Members.Where(p => p.Health > 0 && !p.DungeonExited).ToArray();
            return members.Length == 0 ? map.Reachable(map.entrance, npc.transform.position - Room.Origin, npc.body.radius) : members.Any(p =>
                map.Reachable(p.transform.position - Room.Origin, npc.transform.position - Room.Origin,
                    p.GetComponent<CharacterController>().radius));
        }

        /// <summary>
        /// Recounts effective minions at most once per decision interval unless forced. Morale
        /// (guard) holds while a minion lives, a rally is pending or a rally is being cast.
        /// Entering guard during a leap warning cancels the leap; flight is not affected.
        /// </summary>
        public void RefreshChiefPhasesServer(bool force = false)
        {
            if (!IsServer || !IsSpawned || !UsesChiefRetinue || Health <= 0 ||
                MaxHealth <= 0 || Room?.DungeonLayout == null) return;
            if (!force && Now < chiefPhaseRefreshAt) return;
            chiefPhaseRefreshAt = Now + DungeonRules.Current.ai.decisionSeconds;
            ObserveRally();
            chiefRetinueCount = Allies.Count(EffectiveChiefMinion);
            morale.Value = chiefRetinueCount > 0 || rally.Pending || rallyAction;
            if (Morale) lastChiefLeapReject = chiefRetinueCount > 0 ? "guard: living owned minions" : "guard: rally queued/in progress";
            if (Morale && chiefLeapActive && leapWarning) CancelAction();
        }
        /// <summary>
        /// A minion's death makes its chief recount its retinue at once.
        /// </summary>
        void NotifyChiefRetinueDeath()
        {
            if (!IsServer || ChiefId == ulong.MaxValue) return;
            if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(ChiefId, out var chief))
                chief.GetComponent<NetworkGoblin>()?.RefreshChiefPhasesServer(force: true);
        }
        /// <summary>
        /// On a chief's death every owned non-chief minion is set to zero health with its body
        /// disabled before any of them runs Die. As a result, each Die and the recounts it triggers
        /// already see all minions dead.
        /// </summary>
        void ClearOwnedRetinueOnChiefDeath()
        {
            if (!UsesChiefRetinue || !IsServer || Room == null) return;
            NetworkGoblin[] minions = Allies.Where(n => n != this && n.ChiefId == NetworkObjectId &&
                n.Definition.role != "Chief").ToArray();
            foreach (var npc in minions) { npc.health.Value = 0; npc.body.enabled = false; }
            // Kill lifecycle comes from Health; this explicit step also closes the
            // elite/team reward lock during contact loss, flight and finite recovery.
            foreach (var npc in minions) npc.Die();
            chiefRetinueCount = 0; morale.Value = false;
        }
        /// <summary>
        /// Stores the reason and returns false, so refusals read as one-line returns.
        /// </summary>
        bool RejectChiefLeap(string reason) { lastChiefLeapReject = reason; return false; }
        /// <summary>
        /// Draws a body-sized ring whose color shows guard or rage. It is built once under the body
        /// and its points are converted to local space so it turns with the goblin. The ring is
        /// hidden when the unit has no retinue or is not live.
        /// </summary>
        void RefreshChiefPhaseVisual(bool live)
        {
            if (!UsesChiefRetinue || !live)
            { if (chiefPhaseRing != null) chiefPhaseRing.gameObject.SetActive(false); return; }
            if (chiefPhaseRing == null)
            {
                chiefPhaseRing = DungeonVisuals.Range(transform.position, Vector3.forward,
                    Definition.BodyRadius, 360, DungeonRules.Current.presentation.npcCueWidth, Color.white);
                chiefPhaseRing.name = "Chief phase: guard/rage";
                chiefPhaseRing.transform.SetParent(transform, false);
                chiefPhaseRing.transform.localPosition = Vector3.zero;
                // World-space points are converted once under the turning body.
                Vector3[] local = new Vector3[chiefPhaseRing.positionCount];
                for (int i = 0; i < local.Length; i++) local[i] = chiefPhaseRing.transform.InverseTransformPoint(chiefPhaseRing.GetPosition(i));
                chiefPhaseRing.useWorldSpace = false;
                chiefPhaseRing.SetPositions(local);
            }
            float[] c = Morale ? Definition.retinueGuardColor : Definition.retinueRageColor;
            Color color = new(c[0], c[1], c[2], c[3]);
            chiefPhaseRing.startColor = chiefPhaseRing.endColor = color;
            chiefPhaseRing.sharedMaterial.SetColor("_BaseColor", color);
            chiefPhaseRing.gameObject.SetActive(true);
        }
        internal Vector3 FormationOrigin => home;
        /// <summary>
        /// Asks room coordination for a formation slot relative to the current target.
        /// </summary>
        public bool FormationStation(out Vector3 point) => Room.DungeonCoordination.TryStation(this, target, Now, out point);
        /// <summary>
        /// Returns true when coordination handles movement this tick, even if the goblin has
        /// already arrived. The formation station is tried first, then a retreat from the recorded
        /// origin or an approach to the target.
        /// </summary>
        bool CoordinateMovement(bool retreat = false)
        {
            if (!DungeonRules.Current.ai.coordination.enabled) return false;
            if (retreat && retreatOrigin == Vector3.zero) retreatOrigin = transform.position;
            if (!retreat) retreatOrigin = Vector3.zero;
            if (!FormationStation(out Vector3 point))
                if (!(retreat ? Room.DungeonCoordination.TryRetreat(this, target, retreatOrigin, out point) :
                          Room.DungeonCoordination.TryApproach(this, target.transform.position, out point))) return false;
            // The goblin stays still once within arrivalDistance of the chosen point, which keeps
            // it from jittering on the spot.
            if (Vector3.ProjectOnPlane(point - transform.position, Vector3.up).magnitude >
                DungeonRules.Current.ai.coordination.arrivalDistance) Move(point);
            return true;
        }
        /// <summary>
        /// Projectile skills add travel time across full range to the danger span. For example,
        /// range 12 at speed 20 adds 0.6 s.
        /// </summary>
        bool ReserveDanger(GoblinSkill skill, float duration)
        {
            float arrival = skill.projectileSpeed > 0 ? skill.range / skill.projectileSpeed : 0;
            return Room.DungeonCoordination.TryDanger(this, skill, target, Now, duration + arrival);
        }
        /// <summary>
        /// Bends a movement step away from crowding. A step is refused when the layout blocks it,
        /// or when it ends inside another unit's spacing while moving closer; moving apart is
        /// always allowed. If the plain step fails, front and flank angles are tried, and a zero
        /// step is returned when none is clear.
        /// </summary>
        Vector3 AvoidCrowd(Vector3 movement)
        {
            if (movement.sqrMagnitude < .000001f || !DungeonRules.Current.ai.coordination.enabled) return movement;
            var others = CombatUnits.All(Room).Where(o => o != NetworkObject).Select(o => o.GetComponent<Collider>()).ToArray();
            bool Clear(Vector3 step)
            {
                Vector3 destination = transform.position + step;
                if (!Room.DungeonLayout.ClearSegment(transform.position-Room.Origin,
                    destination-Room.Origin,Definition.BodyRadius)) return false;
                foreach (var other in others)
                    if (CombatGeometry.TryPhysicalFootprint(other, out Vector3 center, out float radius))
                {
                    float before = Vector3.ProjectOnPlane(transform.position - center, Vector3.up).sqrMagnitude;
                    float after = Vector3.ProjectOnPlane(destination - center, Vector3.up).sqrMagnitude;
                    float spacing = Definition.BodyRadius + radius + DungeonRules.Current.ai.coordination.bodySpacing;
                    if (after < spacing * spacing && after < before - .000001f) return false;
                }
                return true;
            }
            if (Clear(movement)) return movement;
            // Even object IDs try the positive angles first and odd IDs the negative ones, so
            // neighboring goblins turn in opposite directions.
            float turnSign = NetworkObjectId % 2 == 0 ? 1 : -1;
            var coordination = DungeonRules.Current.ai.coordination;
            float[] biasedAngles = { coordination.frontAngle * turnSign, -coordination.frontAngle * turnSign,
                coordination.flankAngle * turnSign, -coordination.flankAngle * turnSign };
            foreach (float angle in biasedAngles) { Vector3 adjusted = Quaternion.Euler(0, angle, 0) * movement; if (Clear(adjusted)) return adjusted; }
            return Vector3.zero;
        }
        /// <summary>
        /// Elder ritual: it needs a living original target, a visible wounded ally and a danger
        /// slot long enough for the last wave to reach its radius. At windup end it stuns visible
        /// enemies, queues gap waves toward the target, schedules heal ticks and stretches the
        /// action to the channel length.
        /// </summary>
        bool BeginElderRitual(GoblinSkill ritual)
        {
            NetworkObject original = target;
            var cfg = Definition.elderRitual;
            var wave = GoblinData.Current.Skill("npc_goblin_elder_wave");
            if (!OriginalSegmentTargetAlive(original) || !Allies.Any(g => g != this &&
                g.Health < g.MaxHealth && Visible(g.NetworkObject, ritual.range)) || !ReserveDanger(ritual,
                ritual.windup + wave.firstDelay + (wave.hits - 1) * wave.interval +
                wave.radius / wave.waveSpeed)) return false;
            Spend(ritual); Begin(ritual.windup, ritual.windup + cfg.channelSeconds, Aim(),
                ritual.range, 360, ritual.name); LockComboTarget(original); elderRitualChannel = true;
            elderRitualEpoch = Room.Epoch;
            At(ritual.windup, () =>
            {
                if (!ElderChannelAllowed()) { CancelAction(); return; }
                NetworkObject[] enemies = Enemies.Where(CurrentMapEnemy).Where(e =>
                    Visible(e, ritual.range)).ToArray();
                foreach (var enemy in enemies) enemy.GetComponent<NetworkControl>()?.StunServer(ritual.stun);
                Vector3 center = transform.position;
                Vector3 direction = Vector3.ProjectOnPlane(original.transform.position - center,
                    Vector3.up).normalized;
                if (direction.sqrMagnitude < .0001f) direction = transform.forward;
                PublishCombo("Elder", "ChannelStarted", original, Now + cfg.channelSeconds,
                    center, 0);
                DamageResult damage = new(wave.damage, DamageKind.Magic, source: DamageSource.Skill,
                    statisticsId: wave.statisticsId);
                // Each wave is queued with its own delay and with ElderChannelAllowed as a
                // callback, so the room can check whether the channel still holds.
                for (int i = 0; i < wave.hits; i++)
                    Room.TryQueueDungeonGapWaveServer(this, center, direction, new DungeonGapWaveSettings(
                        wave.firstDelay + i * wave.interval, wave.radius, wave.waveSpeed,
                        wave.waveThickness, wave.gapDegrees), damage, Now, () => ElderChannelAllowed(),
                        out _);
                // Heal ticks come healInterval apart, counted from the windup end, and each one
                // checks the channel first.
                for (int i = 1; i <= cfg.healTicks; i++)
                    At(i * cfg.healInterval, () =>
                    {
                        if (!ElderChannelAllowed()) { CancelAction(); return; }
                        foreach (var ally in Allies.Where(g => g != this && Visible(g.NetworkObject,
                            ritual.range)).ToArray())
                        { ally.Heal(Definition.healing); RitualPulseRpc(ally.NetworkObjectId); }
                        PublishCombo("Elder", "HealTick", original, actionEnd, center, 0);
                    });
                actionEnd=Now+cfg.channelSeconds;
            });
            return true;
        }
        /// <summary>
        /// The channel holds only while the action runs in the same epoch before its end, the
        /// original target stays valid, and the elder is neither stunned nor knocked back.
        /// </summary>
        bool ElderChannelAllowed() => elderRitualChannel && action && IsSpawned && Health > 0 &&
            Room?.Phase == RoomPhase.Combat && Room.Epoch == elderRitualEpoch && Now < actionEnd &&
            OriginalSegmentTargetAlive(activeComboTarget) && !control.Stunned && !control.BeingKnockedBack;
        void CancelElderRitualPending()
        { elderRitualChannel = false;
            Room?.CancelPendingDungeonGapWavesServer(NetworkObjectId); }
        /// <summary>
        /// Locking a null target also clears the locked flag.
        /// </summary>
        void LockComboTarget(NetworkObject original) { activeComboTarget = original; comboTargetLocked = original != null; }
        public event System.Action<NetworkGoblin, GoblinComboEvent> ComboObserved;
        /// <summary>
        /// A missing target is published as ulong.MaxValue.
        /// </summary>
        void PublishCombo(string kind, string stage, NetworkObject original, double until,
            Vector3 point, int bossStage = 0) => PublishComboSnapshot(kind, stage,
            original != null ? original.NetworkObjectId : ulong.MaxValue, until, point, bossStage);
        void PublishComboSnapshot(string kind, string stage, ulong originalId, double until,
            Vector3 point, int bossStage)
        {
            if (ComboObserved == null) return;
            GoblinComboEvent evt = new(kind, stage, Room.Epoch, bossStage, originalId,
                Now, until, point);
            // Each observer is called on its own, so one that throws only logs a warning and
            // cannot stop the other observers or the combat step.
            foreach (var handler in ComboObserved.GetInvocationList().Cast<System.Action<NetworkGoblin, GoblinComboEvent>>())
            {
                try { handler(this, evt); }
                catch (System.Exception) { Debug.LogWarning("NPC combo observer failed."); }
            }
        }
        /// <summary>
        /// Returns false when the target is closer than minLeapDistance, so TrySkill moves on to
        /// later skills such as the sweep. The leap chains sweeps only when the sweep is off
        /// cooldown.
        /// </summary>
        bool TryBruteDistanceAction(GoblinSkill leap)
        {
            var cfg = Definition.eliteCombo;
            // Brute prefers an unexpected leap only from a genuine distance. Once a
            // target is already close enough for this multi-hit sweep, use the sweep.
            if (target == null || CombatGeometry.DistanceToBody(transform.position, target.GetComponent<Collider>()) <
                cfg.minLeapDistance) return false;
            bool sweepAvailable = Ready("npc_goblin_sweep");
            return TryLeapSlamCore(leap, sweepAvailable, target);
        }
        /// <summary>
        /// Runs at landing for a chained brute leap. The action is stretched to cover the pause,
        /// sweep windup, gap and recovery; for example 0.4 + 0.6 + 0.4 + 0.8 = 2.2 s. After the
        /// pause the sweep direction is locked toward the original target.
        /// </summary>
        void BruteLandedFollowup()
        {
            if (!bruteFollowSweep) return;
            NetworkObject original = bruteComboTarget;
            var cfg = Definition.eliteCombo;
            GoblinSkill sweep = GoblinData.Current.Skill("npc_goblin_sweep");
            actionEnd = Now + cfg.afterLandingSweepDelay + sweep.windup + Definition.sweepGap + cfg.recovery;
            PublishCombo("Brute", "WaveThenSweeps", original, Now + cfg.afterLandingSweepDelay, leapLocked);
            At(cfg.afterLandingSweepDelay, () =>
            {
                if (!OriginalSegmentTargetAlive(original)) { CancelAction(); return; }
                // Lock the sweep direction toward the original target after the landing pause.
                Vector3 locked = Vector3.ProjectOnPlane(original.transform.position - transform.position, Vector3.up).normalized;
                if (locked.sqrMagnitude < .0001f) locked = transform.forward;
                TelegraphRpc(transform.position, locked, sweep.range, sweep.angle, Now + sweep.windup,
                    sweep.name + " · 连段", Room.Epoch);
                PublishCombo("Brute", "DoubleSweep", original, actionEnd, transform.position);
                BeginComboSweepStages(sweep, locked, Definition.sweepHits, Definition.sweepGap, true, original);
            });
        }
        /// <summary>
        /// Two-route tar combo. The first jar aims at the target's current spot; a second jar is
        /// locked tarLockGap later at a point that still leaves the target an escape path. An
        /// optional volley follows when it is off cooldown, and its time is included in the
        /// reservation.
        /// </summary>
        bool TryPriestRouteCombo(GoblinSkill fire)
        {
            NetworkObject original = target;
            var cfg = Definition.eliteCombo;
            if (!OriginalSegmentTargetAlive(original) || !LegalTar(original.transform.position, fire) ||
                !TryPriestSecondPoint(original, original.transform.position, fire, out Vector3 second))
                return false;
            GoblinSkill volley = GoblinData.Current.Skill("npc_goblin_tar_volley");
            bool followup = Ready(volley.id);
            // For example, 2 shots with a 0.5 s lock gap, a 0.7 s windup and 0.6 s recovery end
            // the throws at 1.8 s; the volley part is added only when the volley is ready.
            float firstEnd = fire.windup + (Definition.tarShots - 1) * Definition.tarLockGap + fire.recovery;
            float total = firstEnd + (followup ? cfg.volleyDelay + volley.windup + (volley.hits - 1) * volley.interval + volley.recovery : 0);
            if (!ReserveDanger(fire, total)) return false;
            Spend(fire); Vector3 first = original.transform.position;
            Begin(fire.windup, total, Aim(), 0, 0, fire.name + " · 两路");
            LockComboTarget(original);
            int firstWarning = TarWarning(first, fire);
            PublishCombo("TarPriest", "FirstJarLocked", original, Now + fire.windup, first);
            At(fire.windup, () => {
                if (!LegalTar(first, fire)) { CancelAction(); return; }
                ThrowTrackedTar(original, first, fire, firstWarning);
            });
            // The second route is chosen again from the target's position at that moment, relative
            // to the first jar, and the combo is cancelled if no point keeps an escape route.
            At(Definition.tarLockGap, () =>
            {
                Vector3 second;
                if (!OriginalSegmentTargetAlive(original) || !Visible(original, fire.range) ||
                    !TryPriestSecondPoint(original, first, fire, out second))
                { CancelAction(); return; }
                int warning = TarWarning(second, fire);
                PublishCombo("TarPriest", "SecondRouteLocked", original, Now + fire.windup, second);
                At(fire.windup, () =>
                {
                    if (!LegalTar(second, fire)) { CancelAction(); return; }
                    ThrowTrackedTar(original, second, fire, warning);
                });
            });
            // The volley's cooldown is spent only when its first stage locks successfully.
            if (followup) At(firstEnd + cfg.volleyDelay, () =>
            {
                if (!TryLockVolley(original, volley, volley.windup, out NpcLockedAimStage stage))
                { CancelAction(); return; }
                Spend(volley); PublishCombo("TarPriest", "Volley", original,
                    Now + volley.windup, transform.position);
                LockVolleyStage(original, volley, stage, 1);
            });
            return true;
        }
        /// <summary>
        /// Tries candidate second points in order. The first is the target's own spot if it lies at
        /// least routeSeparation from the first jar. Then come routeCandidateAngles points on a
        /// circle of that radius around the first jar, starting 90 degrees off the throw direction
        /// and stepping around in the ID-biased turn direction. With 4 angles that is 90, 180, 270
        /// and 360 degrees.
        /// </summary>
        bool TryPriestSecondPoint(NetworkObject original, Vector3 first, GoblinSkill fire,
            out Vector3 second)
        {
            second = default;
            if (!OriginalSegmentTargetAlive(original)) return false;
            var cfg = Definition.eliteCombo;
            Vector3 locked = original.transform.position;
            List<Vector3> candidates = new();
            if (Vector3.ProjectOnPlane(locked - first, Vector3.up).magnitude >= cfg.routeSeparation)
                candidates.Add(locked);
            Vector3 side = Vector3.ProjectOnPlane(first - transform.position, Vector3.up).normalized;
            if (side.sqrMagnitude < .0001f) side = Vector3.forward;
            float turn = NetworkObjectId % 2 == 0 ? 1 : -1;
            for (int i = 0; i < cfg.routeCandidateAngles; i++)
                candidates.Add(first + Quaternion.Euler(0, turn * (90f + 360f * i /
                    cfg.routeCandidateAngles), 0) * side * cfg.routeSeparation);
            foreach (Vector3 point in candidates)
                if (LegalTar(point, fire) && PriestEscapeRoute(original, first, point, fire.radius))
                { second = point; return true; }
            return false;
        }
        /// <summary>
        /// Breadth-first search over grid states of cell and safe flag, where safe means the target
        /// has already left both danger circles. Unsafe states may move through danger; once safe,
        /// a step may not cross a circle. The search succeeds only on reaching the exit in a safe
        /// state.
        /// </summary>
        bool PriestEscapeRoute(NetworkObject original, Vector3 first, Vector3 second, float radius)
        {
            DungeonLayout map = Room.DungeonLayout;
            Vector3 positionLocal = original.transform.position - Room.Origin, exit = map.exit;
            CombatGeometry.TryPhysicalFootprint(original.GetComponent<Collider>(),
                out Vector3 targetPhysicalPoint, out float targetRadius);
            // All geometry from here on is in layout-local coordinates.
            first -= Room.Origin; second -= Room.Origin;
            // Danger circles are widened by the target's footprint radius, so the body, not only
            // its center, must stay clear.
            float dangerRadius = radius + targetRadius;
            bool Inside(Vector3 point) => Vector3.ProjectOnPlane(point - first, Vector3.up).sqrMagnitude <=
                dangerRadius * dangerRadius || Vector3.ProjectOnPlane(point - second, Vector3.up).sqrMagnitude <=
                dangerRadius * dangerRadius;
            bool SegmentSafe(Vector3 start, Vector3 end)
            {
                foreach (Vector3 danger in new[] { first, second })
                {
                    Vector3 segment = end - start; segment.y = 0;
                    float denominator = segment.sqrMagnitude, t = denominator > 0 ? Mathf.Clamp01(
                        Vector3.Dot(danger - start, segment) / denominator) : 0;
                    Vector3 nearest = start + segment * t;
                    if (Vector3.ProjectOnPlane(nearest - danger, Vector3.up).sqrMagnitude <=
                        dangerRadius * dangerRadius) return false;
                }
                return true;
            }
            // The Brute sweep remains an independent claim. The priest must have a
            // currently clear man-sized route outside either temporarily impassable area.
            if (!map.Clear(positionLocal, targetRadius) || !map.Clear(exit, targetRadius) || Inside(exit))
                return false;
            // The exit must be clear and outside both circles, or no path can count as an escape.
            Vector2Int originCell = map.Cell(positionLocal), goal = map.Cell(exit);
            var state = new Queue<(Vector2Int cell, bool safe)>();
            var visited = new HashSet<(Vector2Int, bool)>();
            var start = (originCell, !Inside(positionLocal));
            state.Enqueue(start); visited.Add(start);
            Vector2Int[] steps = { Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down };
            while (state.Count > 0)
            {
                var current = state.Dequeue();
                if (current.cell == goal && current.safe) return true;
                // The starting cell uses the target's exact position, while other cells use their
                // centers; the goal step ends at the exact exit point.
                Vector3 from = current.cell == originCell ? positionLocal : map.Position(current.cell.x, current.cell.y);
                foreach (var direction in steps)
                {
                    Vector2Int next = current.cell + direction; if (!map.Dry(next.x, next.y)) continue;
                    Vector3 to = next == goal ? exit : map.Position(next.x, next.y);
                    if (!map.ClearSegment(from, to, targetRadius)) continue;
                    if (current.safe && !SegmentSafe(from, to)) continue;
                    // A state becomes safe once a step ends outside both circles, and stays safe
                    // afterwards.
                    var successor = (next, current.safe || !Inside(to));
                    if (visited.Add(successor)) state.Enqueue(successor);
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false only when it cancels: the combo target was locked and is no longer valid
        /// while the goblin is not in flight.
        /// </summary>
        bool ValidateComboTarget()
        {
            if (!comboTargetLocked || OriginalSegmentTargetAlive(activeComboTarget)) return true;
            if (leapFlying)
            {
                // A committed leap still lands once its target is gone; only the follow-up sweep is dropped.
                bruteFollowSweep = false; activeComboTarget = null; comboTargetLocked = false; return true;
            }
            CancelAction();
            return false;
        }
        /// <summary>
        /// Clears every combo lock and the elder channel; boss recovery is reset unless the caller
        /// keeps it.
        /// </summary>
        void CancelEliteCombos(bool keepBossRecovery)
        { bruteFollowSweep = false; bruteComboTarget = null; activeComboTarget = null;
            comboTargetLocked = false; if (!keepBossRecovery) ResetBossRecovery();
            CancelElderRitualPending(); }
        /// <summary>
        /// The leap cue is live while the goblin is alive and in combat, in the leap's epoch,
        /// before the replicated end time; every peer reads it from NetworkVariables.
        /// </summary>
        bool LeapCueActive => IsSpawned && Health > 0 && Room != null && Room.Phase == RoomPhase.Combat &&
            Room.Epoch == leapEpoch.Value && leapUntil.Value > Now;
        public bool LeapWarningActive => LeapCueActive && leapStarted.Value <= 0;
        public bool LeapFlightActive => LeapCueActive && leapStarted.Value > 0;
        public Vector3 LeapLanding => leapMarker.Value;
        public Vector3 LeapVisualOffset => visualRoot == null ? Vector3.zero : visualRoot.localPosition;
        /// <summary>
        /// The chief uses its own leap skill and every other unit uses the brute leap.
        /// </summary>
        GoblinSkill LeapSkill => GoblinData.Current.Skill(IsChiefLeap ? ChiefLeapId : "npc_goblin_leap_slam");
        bool TryLeapSlam(GoblinSkill skill) => TryLeapSlamCore(skill, false, null);
        /// <summary>
        /// Brute leap. Only the brute unit leaps, and a passed original target limits the search to
        /// that member. Candidates are tried taunt source first, then by threat, distance and ID;
        /// the first with a legal landing and a danger slot is locked in.
        /// </summary>
        bool TryLeapSlamCore(GoblinSkill skill, bool followSweep, NetworkObject original)
        {
            if (Definition.id != "goblin_brute" || control.Rooted || !Ready(skill.id)) return false;
            foreach (var candidate in Enemies.Where(CurrentMapEnemy).Select(o => o.GetComponent<RoomMember>()).Where(
                p => p != null && !p.DungeonExited && (original == null || p.NetworkObject == original))
                .OrderByDescending(p => p == control.TauntTarget).ThenByDescending(p => Threat[CombatUnits.ThreatKey(p)])
                .ThenBy(p => (p.transform.position - transform.position).sqrMagnitude).ThenBy(p => p.NetworkObjectId))
            {
                if (!TryLeapLanding(candidate, skill, out var landing)) continue;
                GoblinSkill sweep = GoblinData.Current.Skill("npc_goblin_sweep");
                // A chained sweep reserves pause, windup, gap and recovery after landing; a plain
                // leap reserves shockwave delay plus travel to the outer radius.
                float afterLand = followSweep ? Definition.eliteCombo.afterLandingSweepDelay + sweep.windup + Definition.sweepGap + Definition.eliteCombo.recovery :
                    skill.shockWaveDelay + skill.shockWaveRadius / skill.shockWaveSpeed;
                if (!Room.DungeonCoordination.TryDanger(this, skill, candidate.NetworkObject, Now,
                    skill.windup + skill.duration + afterLand)) continue;
                leapTarget = candidate; leapFrom = transform.position;
                // A chained leap also spends the sweep cooldown, so the sweep cannot be cast again
                // on its own during the combo.
                leapLocked = landing; Spend(skill); if (followSweep) Spend(sweep);
                // The action ends at landing here; BruteLandedFollowup stretches it when sweeps
                // follow.
                Begin(skill.windup, skill.windup + skill.duration, landing - transform.position, 0, 0, skill.name);
                bruteComboTarget = original; bruteFollowSweep = followSweep;
                LockComboTarget(original);
                if (original != null) PublishCombo("Brute", followSweep ? "LeapWaveSweeps" : "LeapWave",
                    original, Now + skill.windup + skill.duration + afterLand, landing);
                leapWarning = true; leapEpoch.Value = Room.Epoch; leapMarker.Value = landing;
                leapUntil.Value = Now + skill.windup + skill.duration;
                At(skill.windup, LaunchLeap); return true;
            }
            return false;
        }
        /// <summary>
        /// Ring 0 is the target's own spot with a single sector, so the brute first tries to land
        /// right on top of the target and widens outward only if that fails.
        /// </summary>
        bool TryLeapLanding(RoomMember candidate, GoblinSkill skill, out Vector3 landing)
        {
            landing = default;
            if (candidate == null || !CurrentMapEnemy(candidate.NetworkObject) || candidate.DungeonExited ||
                control.Rooted || !CombatGeometry.InCircle(transform.position, candidate.GetComponent<Collider>(), skill.range) ||
                !Visible(candidate.NetworkObject, skill.range)) return false;
            Vector3 target = candidate.transform.position; target.y = transform.position.y;
            Vector3 away = Vector3.ProjectOnPlane(transform.position - target, Vector3.up).normalized;
            if (away.sqrMagnitude < .001f) away = Vector3.forward;
            for (int ring = 0; ring <= skill.landingSearchRings; ring++)
            {
                int sectors = ring == 0 ? 1 : Mathf.Max(8, ring * 8);
                for (int sector = 0; sector < sectors; sector++)
                {
                    Vector3 point = target + Quaternion.Euler(0, 360f * sector / sectors, 0) *
                        away * (ring * skill.landingSearchStep);
                    if (Vector3.ProjectOnPlane(point - transform.position, Vector3.up).magnitude > skill.range ||
                        !LeapPathLegal(transform.position, point, skill) || !LeapBodyFree(point)) continue;
                    landing = point; return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Samples the straight route at pathSampleStep intervals with the body radius. For
        /// example, 5 m with a 0.5 m step checks 11 points including both ends. The route also
        /// needs no wall before its end, seen from attack height.
        /// </summary>
        bool LeapPathLegal(Vector3 from, Vector3 to, GoblinSkill skill)
        {
            DungeonLayout map = Room?.DungeonLayout;
            if (map == null) return false;
            float distance = Vector3.ProjectOnPlane(to - from, Vector3.up).magnitude;
            int samples = Mathf.Max(1, Mathf.CeilToInt(distance / skill.pathSampleStep));
            for (int i = 0; i <= samples; i++)
                if (!map.Clear(Vector3.Lerp(from, to, i / (float)samples) - Room.Origin, Definition.BodyRadius)) return false;
            return distance < .001f || SkillTargets.WallDistance(from + Vector3.up * Tuning.attackHeight,
                to - from, distance, Tuning) + .001f >= distance;
        }
        /// <summary>
        /// A point is free when no other unit's footprint overlaps the body radius (no extra
        /// spacing), and no physics collider other than the goblin's own body or a combat target
        /// rises above the point inside the body capsule.
        /// </summary>
        bool LeapBodyFree(Vector3 point)
        {
            if (CombatUnits.All(Room).Any(o => o != NetworkObject && CombatGeometry.TryPhysicalFootprint(
                o.GetComponent<Collider>(), out Vector3 otherPoint, out float otherRadius) &&
                Vector3.ProjectOnPlane(otherPoint - point, Vector3.up).magnitude < Definition.BodyRadius + otherRadius)) return false;
            return !Physics.OverlapCapsule(point + Vector3.up * Definition.BodyRadius, point + Vector3.up *
                (Definition.BodyHeight - Definition.BodyRadius), Definition.BodyRadius, Tuning.combatMask,
                QueryTriggerInteraction.Ignore).Any(o => o != body && CombatTargets.IsTarget(o) == false &&
                o.bounds.max.y > point.y + .001f);
        }
        /// <summary>
        /// Chief leaps use the chief rules; others search again around the same locked member.
        /// </summary>
        bool UpdateLeapWarning()
        {
            if (IsChiefLeap) return UpdateChiefLeapWarning();
            if (!TryLeapLanding(leapTarget, LeapSkill, out Vector3 landing)) return false;
            leapLocked = landing; leapMarker.Value = landing; return true;
        }
        /// <summary>
        /// The brute leap launches only when it is still uncontrolled and alive and a landing still
        /// exists. The action then ends at landing, and LandLeap is scheduled for that moment.
        /// </summary>
        void LaunchLeap()
        {
            if (IsChiefLeap) { LaunchChiefLeap(); return; }
            if (!leapWarning || Health <= 0 || control.Stunned || control.Rooted || control.BeingKnockedBack || !UpdateLeapWarning()) { CancelAction(); return; }
            leapWarning = false; leapFlying = true; leapFrom = transform.position;
            leapStarted.Value = Now; leapUntil.Value = Now + LeapSkill.duration; actionEnd = leapUntil.Value;
            At(LeapSkill.duration, LandLeap);
        }
        /// <summary>
        /// The brute flight steers toward the straight-line point for elapsed time and cancels when
        /// the body trails that point by more than its radius.
        /// </summary>
        void TickLeapFlight()
        {
            if (IsChiefLeap) { TickChiefLeapFlight(); return; }
            if (!leapFlying) return;
            if (control.Rooted || Room.Epoch != leapEpoch.Value || !LeapPathLegal(transform.position, leapLocked, LeapSkill)) { CancelAction(); return; }
            float t = Mathf.Clamp01((float)(Now - leapStarted.Value) / LeapSkill.duration);
            Vector3 expected = Vector3.Lerp(leapFrom, leapLocked, t);
            body.Move(expected - transform.position);
            if (Vector3.ProjectOnPlane(transform.position - expected, Vector3.up).sqrMagnitude > Definition.BodyRadius * Definition.BodyRadius) CancelAction();
        }
        /// <summary>
        /// Brute landing: the body snaps to the locked point and the landing is rejected if it ends
        /// more than one body radius away. Every enemy the impact circle reaches is hit, survivors
        /// with a RoomMember are knocked back from the landing point, and the optional shockwave
        /// and sweep follow.
        /// </summary>
        void LandLeap()
        {
            if (IsChiefLeap) { LandChiefLeap(); return; }
            if (!leapFlying) return;
            if (Health <= 0 || Room.Phase != RoomPhase.Combat || Room.Epoch != leapEpoch.Value ||
                control.Stunned || control.Rooted || control.BeingKnockedBack || !LeapPathLegal(
                transform.position, leapLocked, LeapSkill) || !LeapBodyFree(leapLocked)) { CancelAction(); return; }
            body.Move(leapLocked - transform.position);
            if (Vector3.ProjectOnPlane(transform.position - leapLocked, Vector3.up).magnitude > Definition.BodyRadius)
            { CancelAction(); return; }
            leapFlying = false; leapWarning = false; leapUntil.Value = 0; leapStarted.Value = 0;
            var skill = LeapSkill; Vector3 center = leapLocked + Vector3.up * Tuning.attackHeight;
            var damage = new DamageResult(Stats.attack * skill.attackMultiplier, source: DamageSource.Skill);
            // Victims are copied before damage, since hits can kill or remove units.
            NetworkObject[] victims = Enemies.Where(CurrentMapEnemy).ToArray();
            for (int i = 0; i < victims.Length; i++)
            {
                var victim = victims[i]; var body = victim.GetComponent<Collider>();
                if (CombatGeometry.TrySectorContact(center, Vector3.forward, body, skill.radius, 360, out Vector3 contact)
                    && CombatGeometry.ClearPath(center, contact, body, Tuning))
                {
                    var member = victim.GetComponent<RoomMember>();
                    GoblinCombat.Damage(Room, NetworkObject, victim, damage, Room.Epoch);
                    if (member != null && member.Health > 0) victim.GetComponent<NetworkControl>()?.KnockbackServer(leapLocked, skill.knockback, skill.knockbackSpeed);
                }
            }
            if (skill.hitCue == "Impact") StrikeCueRpc(center, Vector3.forward, skill.radius, 360, true, Room.Epoch);
            if (Definition.landingShockWave) Room.TryQueueDungeonShockwaveServer(this, leapLocked,
                new DungeonShockwaveSettings(skill.shockWaveDelay, skill.shockWaveRadius,
                skill.shockWaveSpeed, skill.shockWaveThickness), new DamageResult(
                Stats.attack * skill.shockWaveAttackMultiplier, source: DamageSource.Skill,
                statisticsId: "npc.brute.shockwave"), Now, out _);
            // BruteLandedFollowup returns at once unless sweeps were chained.
            BruteLandedFollowup();
        }
        /// <summary>
        /// Clears leap flags on every peer; only the spawned server writes the replicated timing
        /// back to zero, which ends the cue for everyone.
        /// </summary>
        void CancelLeap()
        {
            if (IsChiefLeap) CancelChiefLeap();
            leapWarning = false; leapFlying = false; leapTarget = null;
            if (IsSpawned && IsServer) { leapUntil.Value = 0; leapStarted.Value = 0; }
            if (visualRoot != null) visualRoot.localPosition = Vector3.zero;
        }
        /// <summary>
        /// Every rendering peer draws a red landing ring at the replicated marker and moves it by
        /// the marker's horizontal change. During flight the visual root rises on a sine arc that
        /// peaks at arcHeight halfway through the flight.
        /// </summary>
        void RefreshLeapVisual()
        {
            if (Application.isBatchMode || !IsSpawned) return;
            bool active = LeapCueActive;
            if (IsChiefLeap) RefreshChiefLeapWavePreview(active);
            if (!active) { ClearLeapWarning(); return; }
            if (leapRing == null)
            {
                leapRing = DungeonVisuals.Range(leapMarker.Value, Vector3.forward, LeapSkill.radius, 360,
                    DungeonRules.Current.presentation.telegraphWidth, Color.red);
                // Normalize ownership with every other NPC cue; a silent leak would
                // consume the renderer budget without leaving a reportable clear failure.
                var lifetime = leapRing.GetComponent<DungeonMaterialLifetime>();
                Object.Destroy(lifetime.Material);
                lifetime.Material = CombatEffectMaterial.Create();
                lifetime.Material.SetColor("_BaseColor", Color.red);
                leapRing.sharedMaterial = lifetime.Material;
                renderedLeapMarker = leapMarker.Value;
            }
            Vector3 delta = leapMarker.Value - renderedLeapMarker;
            delta.y = 0;
            if (delta.sqrMagnitude > .000001f)
            {
                for (int i = 0; i < leapRing.positionCount; i++)
                    leapRing.SetPosition(i, leapRing.GetPosition(i) + delta);
                renderedLeapMarker = leapMarker.Value;
            }
            if (visualRoot != null)
                visualRoot.localPosition = leapStarted.Value > 0
                    ? Vector3.up * Mathf.Sin(Mathf.PI * Mathf.Clamp01((float)(Now - leapStarted.Value) / LeapSkill.duration)) * LeapSkill.arcHeight
                    : Vector3.zero;
        }
        void ClearLeapWarning()
        {
            if (IsChiefLeap) ClearChiefLeapWavePreview();
            if (leapRing != null) Object.Destroy(leapRing.gameObject);
            leapRing = null;
            if (visualRoot != null) visualRoot.localPosition = Vector3.zero;
        }
        /// <summary>
        /// Reports a model id only when a painted model with an Animator was built.
        /// </summary>
        public string PaintedModelId => modelAnimator != null ? DungeonKitArt.NpcModel(Definition.id) : null;
        public string PaintedMotionState => modelState;
        /// <summary>
        /// Tries to build painted art under the visual root and returns false when none exists, so
        /// BuildVisual falls back to primitives. With a humanoid Animator, a weapon chosen by role
        /// is attached to the hand bone.
        /// </summary>
        bool BuildPaintedModel()
        {
            var model = DungeonKitArt.Npc(Definition, visualRoot);
            if (model == null) return false;
            modelAnimator = model.GetComponentInChildren<Animator>();
            previousModelPosition = transform.position;
            if (modelAnimator != null)
            {
                // Body movement remains procedural; the Animator owns only the
                // presentation pose and must never translate the character.
                modelAnimator.applyRootMotion = false;
                var hand = modelAnimator.GetBoneTransform(Definition.role == "Archer"
                    ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                if (hand != null) {
                    WeaponKind kind = Definition.role == "Archer" ? WeaponKind.Bow
                        : Definition.role == "Shaman" || Definition.role == "Doctor" ? WeaponKind.Staff
                        : Definition.id == "goblin_scout" ? WeaponKind.Dagger : WeaponKind.Sword;
                    GameObject weapon = kind == WeaponKind.Sword || kind == WeaponKind.Dagger
                        ? WorldArt.Model("Sword", hand, Vector3.zero,
                            new Vector3(.16f, kind == WeaponKind.Dagger ? .45f : .8f, .1f))
                        : WeaponVisuals.Create(hand, kind);
                    if (weapon != null) {
                        // The weapon's scale is divided by the bone's world scale so rig scaling
                        // does not change the weapon's size. It is then scaled by the ratio of
                        // body height to unit height. A bone scale of 0.01 multiplies the weapon
                        // by 100 before that ratio.
                        Vector3 boneScale = hand.lossyScale;
                        weapon.transform.localScale = Vector3.Scale(weapon.transform.localScale,
                            new Vector3(1f / Mathf.Max(.001f, Mathf.Abs(boneScale.x)),
                                1f / Mathf.Max(.001f, Mathf.Abs(boneScale.y)),
                                1f / Mathf.Max(.001f, Mathf.Abs(boneScale.z)))) *
                            (Definition.BodyHeight / Definition.height);
                        weapon.transform.localPosition = Vector3.zero;
                        weapon.transform.localRotation = Quaternion.Euler(ArtTuning.Current.swordGripRotation);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Picks the animation state from replicated state on every peer. Horizontal speed is
        /// smoothed with a factor of 1 - exp(-12 dt), about 0.18 per frame at 60 fps, so the run
        /// state does not flicker.
        /// </summary>
        void RefreshModelMotion()
        {
            if (modelAnimator == null || !IsSpawned) return;
            var art = DungeonArtTuning.Current;
            float rawSpeed = Vector3.ProjectOnPlane(transform.position - previousModelPosition,
                Vector3.up).magnitude / Mathf.Max(Time.deltaTime, .001f);
            previousModelPosition = transform.position;
            modelMotionSpeed = Mathf.Lerp(modelMotionSpeed, rawSpeed, 1 - Mathf.Exp(-12 * Time.deltaTime));
            bool paused = Health <= 0 || control.Stunned || control.BeingKnockedBack;
            bool idle = paused || Room?.Phase != RoomPhase.Combat;
            // Dead, controlled, out-of-combat or recovering units idle; a basic attack uses a role
            // attack clip; any other label casts; otherwise the unit runs above the move
            // threshold.
            string motion = idle || BossRecoveryActive ? "Idle"
                : actionLabel.Value.ToString() == "普攻"
                ? (Definition.role == "Archer" ? "AttackBow" :
                    Definition.role == "Shaman" || Definition.role == "Doctor" ? "Cast" : "AttackSlash")
                : !string.IsNullOrEmpty(actionLabel.Value.ToString()) ? "Cast"
                : modelMotionSpeed > art.moveThreshold ? "Run" : "Idle";
            // A new non-empty label restarts the clip even when the state name is unchanged, so
            // back-to-back casts replay.
            bool restart = actionLabel.Value.ToString() != previousModelAction && !string.IsNullOrEmpty(actionLabel.Value.ToString());
            if (motion != modelState || restart)
            {
                modelAnimator.CrossFadeInFixedTime(motion, art.motionBlendSeconds);
                modelState = motion;
            }
            previousModelAction = actionLabel.Value.ToString();
            // Paused units freeze the animator; running playback follows speed relative to
            // runReferenceSpeed, clamped between 0.5 and 2.
            modelAnimator.speed = paused ? 0 : motion == "Run"
                ? Mathf.Clamp(modelMotionSpeed / art.runReferenceSpeed, .5f, 2) : 1;
        }
        /// <summary>
        /// Elites and chiefs use the full bar width; ordinary units are scaled down.
        /// </summary>
        public float HudBarWidth => DungeonRules.Current.presentation.healthBarWidth * (Definition.elite || Definition.role == "Chief" ? 1 : DungeonRules.Current.presentation.ordinaryHealthBarScale);
        public string HudCaption => Definition.name + (DungeonRules.Current.presentation.showRewardMarker && carriesReward.Value ? " ◆战利品" : "")
            + (UsesChiefRetinue ? (Morale ? " ◆防御 · 小弟/召援" : " ◆愤怒 · 跳砸启用")
                : Morale ? " ◆气势" : "");
        /// <summary>
        /// Draws a strike or impact cue on every peer for the current combat epoch and keeps it so
        /// leaving combat can clear it.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
        void StrikeCueRpc(Vector3 origin, Vector3 facing, float radius, float angle, bool impact, int epoch)
        {
            if (Room?.Epoch != epoch || Room.Phase != RoomPhase.Combat || GraphicsDeviceType.Null == SystemInfo.graphicsDeviceType) return;
            LineRenderer view = NpcImpactVisuals.Draw(origin, facing, radius, angle, impact, DungeonRules.Current.presentation);
            strikeViews.Add(view.gameObject);
        }
        void ClearStrikeViews()
        { foreach (var view in strikeViews) if (view != null) Object.Destroy(view); strikeViews.Clear(); }
        /// <summary>
        /// Runs on every peer. Destroyed cue objects are pruned and all cues are cleared outside
        /// combat. The guard ring, pursuit streaks and the morale link to the nearest visible owned
        /// ally are then updated.
        /// </summary>
        void RefreshStatusVisuals()
        {
            strikeViews.RemoveAll(view => view == null);
            if (Room?.Phase != RoomPhase.Combat) ClearStrikeViews();
            if (Application.isBatchMode || !IsSpawned) return;
            bool live = Health > 0 && Room?.Phase == RoomPhase.Combat;
            RefreshChiefPhaseVisual(live);
            if (live && Now < pursuitUntil.Value)
            {
                if (pursuitLines == null) pursuitLines = StatusLine("追赶速度线", new Color(.3f, .9f, .35f));
                Vector3 origin = transform.position + Vector3.up * .08f, forward = transform.forward, side = transform.right * Definition.BodyRadius;
                // Six points form three parallel streaks at the left, center and right of the
                // body, each running from behind to just ahead of it.
                pursuitLines.positionCount = 6; pursuitLines.SetPositions(new[] { origin - side - forward, origin - side + forward * .3f,
                    origin - forward, origin + forward * .3f, origin + side - forward, origin + side + forward * .3f });
                pursuitLines.gameObject.SetActive(true);
            }
            else if (pursuitLines != null) pursuitLines.gameObject.SetActive(false);
            var moraleAlly = live && Morale ? Allies.Where(g => g.ChiefId == NetworkObjectId && Visible(g.NetworkObject, GoblinData.Current.Skill("npc_goblin_morale").range)).OrderBy(g => (g.transform.position - transform.position).sqrMagnitude).FirstOrDefault() : null;
            if (moraleAlly != null)
            {
                if (moraleLink == null) moraleLink = StatusLine("气势高涨援军连线", new Color(.8f, .8f, .65f));
                moraleLink.positionCount = 2; moraleLink.SetPositions(new[] { transform.position + Vector3.up * .4f, moraleAlly.transform.position + Vector3.up * .4f });
                moraleLink.gameObject.SetActive(true);
            }
            else if (moraleLink != null) moraleLink.gameObject.SetActive(false);
        }
        /// <summary>
        /// Builds a line parented to the body with its world position kept; callers overwrite its
        /// points.
        /// </summary>
        LineRenderer StatusLine(string name, Color color)
        {
            LineRenderer line = DungeonVisuals.Range(transform.position, Vector3.forward, 1, 0,
                DungeonRules.Current.presentation.telegraphWidth, color);
            line.name = name; line.transform.SetParent(transform, true); return line;
        }
        /// <summary>
        /// Draws a short heal line to the ally on every peer where that ally is spawned, and
        /// destroys it after ritualPulseSeconds.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
        void RitualPulseRpc(ulong targetId)
        {
            if (Application.isBatchMode || !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out var ally)) return;
            // Unloaded allies must receive neither an arc nor a material.
            var line = StatusLine("巫毒治疗脉冲", new Color(.55f, 1f, .65f));
            line.positionCount = 2; line.SetPositions(new[] { transform.position + Vector3.up * .7f, ally.transform.position + Vector3.up * .7f });
            Object.Destroy(line.gameObject, DungeonRules.Current.presentation.ritualPulseSeconds);
        }
        public event System.Action<NetworkGoblin, GoblinSegmentEvent> SegmentObserved;

        // Re-anchor after a full client reset; a stale epoch must never reach combat.
        void ObserveStagedAim()
        {
            // Only units whose definition sets observedSegmentAim sample enemy motion.
            if (!Definition.observedSegmentAim) return;
            // A new epoch drops every sample and samples again at once.
            if (aimObservationEpoch != Room.Epoch) { stagedAimHistory.Clear(); aimObservationEpoch = Room.Epoch; nextAimObservation = 0; }
            if (Now < nextAimObservation) return;
            nextAimObservation = Now + DungeonRules.Current.ai.aiming.sampleSeconds;
            foreach (var enemy in Enemies.Where(CurrentMapEnemy))
                stagedAimHistory.Observe(enemy.NetworkObjectId, enemy.transform.position, Now,
                    DungeonRules.Current.ai.aiming.sampleSeconds);
        }
        /// <summary>
        /// The enemy lock holds only while the unit is spawned and still a valid enemy on this map.
        /// </summary>
        bool OriginalSegmentTargetAlive(NetworkObject locked) => locked != null && locked.IsSpawned &&
            CurrentMapEnemy(locked);
        /// <summary>
        /// Locks a predicted aim point for one volley stage. The warning length is passed as the
        /// lead time, and a predicted point counts only if it sits on a clear layout cell before
        /// the first wall.
        /// </summary>
        bool TryLockVolley(NetworkObject locked, GoblinSkill skill, float warning, out NpcLockedAimStage aim)
        {
            aim = default;
            if (!OriginalSegmentTargetAlive(locked) || !Visible(locked, skill.range)) return false;
            var aiming = DungeonRules.Current.ai.aiming;
            var settings = new NpcAimPredictionSettings(aiming.predictionSeconds,
                aiming.predictionMaxDistance, aiming.maxObservedSpeed, aiming.maxSampleAge);
            return stagedAimHistory.TryLock(locked.NetworkObjectId, Room.Epoch, transform.position,
                locked.transform.position, skill.range, settings, Now, warning,
                point => Room.DungeonLayout.Clear(point - Room.Origin) &&
                    SkillTargets.WallDistance(transform.position + Vector3.up * Tuning.attackHeight,
                        point - transform.position, skill.range, Tuning) + .001f >=
                    Vector3.ProjectOnPlane(point - transform.position, Vector3.up).magnitude, out aim);
        }
        void PublishSegment(GoblinSkill skill, int ordinal, int count, ulong actor, Vector3 origin,
            Vector3 direction, double locked, double release, bool released = false)
        {
            if (SegmentObserved == null) return;
            GoblinSegmentEvent evt = new(skill.id, ordinal, count, Room.Epoch, actor, origin,
                direction, locked, release, released);
            foreach (var handler in SegmentObserved.GetInvocationList().Cast<System.Action<NetworkGoblin, GoblinSegmentEvent>>())
            {
                try { handler(this, evt); }
                catch (System.Exception) { Debug.LogWarning("NPC segment observer failed."); }
            }
        }
        /// <summary>
        /// Staged volley: Begin draws no telegraph because each stage draws its own.
        /// </summary>
        bool BeginStagedVolley(GoblinSkill skill)
        {
            NetworkObject original = target;
            if (!TryLockVolley(original, skill, skill.windup, out NpcLockedAimStage first)) return false;
            float total = skill.windup + (skill.hits - 1) * skill.interval + skill.recovery;
            if (!ReserveDanger(skill, total)) return false;
            Spend(skill); Begin(skill.windup, total, first.Direction, 0, 0, skill.name, false);
            LockVolleyStage(original, skill, first, 1);
            return true;
        }
        /// <summary>
        /// One volley stage: it faces the locked direction, recomputes actionEnd, telegraphs and
        /// publishes the lock, then fires at ReleaseAt and locks the next stage. For example, with
        /// ReleaseAt 0.5 s ahead, 3 hits, ordinal 1, a 0.4 s interval and 0.6 s recovery, the end
        /// is 0.5 + 0.8 + 0.6 = 1.9 s ahead.
        /// </summary>
        void LockVolleyStage(NetworkObject original, GoblinSkill skill, NpcLockedAimStage stage, int ordinal)
        {
            transform.rotation = Quaternion.LookRotation(stage.Direction);
            actionEnd = stage.ReleaseAt + (skill.hits - ordinal) * skill.interval + skill.recovery;
            TelegraphRpc(stage.Origin, stage.Direction, skill.range, 0, stage.ReleaseAt,
                skill.name + " · " + ordinal + "/" + skill.hits, Room.Epoch);
            PublishSegment(skill, ordinal, skill.hits, original.NetworkObjectId,
                stage.Origin, stage.Direction, stage.LockedAt, stage.ReleaseAt);
            At((float)(stage.ReleaseAt - Now), () =>
            {
                // The stage's CanRelease check and the original target must both still hold, or
                // the volley stops.
                if (!OriginalSegmentTargetAlive(original) || !stage.CanRelease(Now, Room.Epoch, actionEnd))
                { CancelAction(); return; }
                DamageResult damage = skill.id == "npc_goblin_tar_volley" ? new(skill.damage,
                    DamageKind.Magic, source: DamageSource.Skill) :
                    new(Stats.attack * skill.attackMultiplier, source: DamageSource.Skill);
                // Once release predicate returns true, its directional snapshot is consumed;
                // the existing missile authority owns this single travel.
                Room.LaunchGoblinMissile(this, stage.Direction, Vector3.zero, skill.range,
                    skill.projectileSpeed, skill.projectileRadius, damage, 0, (int)skill.burn);
                PublishSegment(skill, ordinal, skill.hits, original.NetworkObjectId,
                    stage.Origin, stage.Direction, stage.LockedAt, Now, true);
                // The last stage ends the chain; otherwise the next stage locks with one interval
                // of warning.
                if (ordinal >= skill.hits) return;
                if (!TryLockVolley(original, skill, skill.interval, out NpcLockedAimStage next))
                { CancelAction(); return; }
                LockVolleyStage(original, skill, next, ordinal + 1);
            });
        }
        void BeginSweepStages(GoblinSkill skill, Vector3 first, int count, float gap)
        {
            BeginComboSweepStages(skill, first, count, gap, false, null);
        }
        /// <summary>
        /// Two-stage sweep. The first direction is locked now; the second direction and its
        /// telegraph begin only after the first pulse. With requireOriginal set, each pulse first
        /// checks the combo target and cancels if it is gone.
        /// </summary>
        void BeginComboSweepStages(GoblinSkill skill, Vector3 first, int count, float gap,
            bool requireOriginal, NetworkObject comboTarget)
        {
            // Events name the combo target when one is given, otherwise the current target.
            ulong originalId = (comboTarget ?? target).NetworkObjectId;
            Vector3 origin = transform.position; double locked = Now;
            PublishSegment(skill, 1, count, originalId, origin, first, locked, Now + skill.windup);
            At(skill.windup, () =>
            {
                if (requireOriginal && !OriginalSegmentTargetAlive(comboTarget)) { CancelAction(); return; }
                // Keep the locked first direction after the short post-landing pause.
                Strike(first, skill.range, skill.angle,
                    new(Stats.attack * skill.attackMultiplier, source: DamageSource.Skill),
                    skill.knockback, skill.knockbackSpeed, skill.hitCue);
                PublishSegment(skill, 1, count, originalId, origin, first, locked, Now, true);
                if (count <= 1) return;
                // Second cue: its warning begins only after the first pulse.
                Vector3 reverse = Quaternion.Euler(0, Definition.sweepTurn, 0) * first;
                transform.rotation = Quaternion.LookRotation(reverse);
                double secondLocked = Now;
                // Combos end on the elite recovery; plain sweeps use unit recovery when positive,
                // otherwise skill recovery.
                actionEnd = Now + gap + (requireOriginal ? Definition.eliteCombo.recovery :
                    Definition.skillRecovery > 0 ? Definition.skillRecovery : skill.recovery);
                TelegraphRpc(transform.position, reverse, skill.range, skill.angle, Now + gap,
                    skill.name + " · 2/" + count, Room.Epoch);
                PublishSegment(skill, 2, count, originalId, transform.position, reverse,
                    secondLocked, Now + gap);
                At(gap, () =>
                { if (requireOriginal && !OriginalSegmentTargetAlive(comboTarget)) { CancelAction(); return; }
                    Strike(reverse, skill.range, skill.angle,
                        new(Stats.attack * skill.attackMultiplier, source: DamageSource.Skill),
                        skill.knockback, skill.knockbackSpeed, skill.hitCue);
                    PublishSegment(skill, 2, count, originalId, transform.position, reverse,
                        secondLocked, Now, true); });
            });
        }
        /// <summary>
        /// Resolved from the replicated room ID on every read; null before spawn or when the room
        /// object is gone.
        /// </summary>
        public NetworkRoom Room => IsSpawned && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(roomId.Value, out var room) ? room.GetComponent<NetworkRoom>() : null;
        public GoblinDefinition Definition => GoblinData.Current.Unit(definition.Value.ToString());
        public int Health => health.Value; public int MaxHealth => maximum.Value; public int Group => group.Value;
        public int Wave => wave.Value; public ulong ChiefId => chiefId.Value;
        public bool Active => active.Value; public bool Morale => morale.Value;
        public ulong SummonerId => summonerId.Value;
        public int SummonCasts => summonCasts.Value;

        /// <summary>
        /// Every read refreshes chief phases (throttled) and recalculates, so morale and pursuit
        /// bonuses show up as soon as they change.
        /// </summary>
        public DerivedStats Stats
        {
            get
            {
                RefreshChiefPhasesServer();
                Recalculate();
                return stats;
            }
        }
        /// <summary>
        /// Cached after the first non-null lookup, which comes from the first room member's player
        /// or else from a training session.
        /// </summary>
        public CombatTuning Tuning => combatTuning ??= Room?.Members.FirstOrDefault()?.GetComponent<NetworkPlayer>().Tuning ?? FindFirstObjectByType<TrainingSession>()?.Combat;
        /// <summary>
        /// Scans the scene on every call and includes this goblin itself; callers exclude it where
        /// needed.
        /// </summary>
        public IEnumerable<NetworkGoblin> Allies => FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None).Where(g => g.IsSpawned && g.Room == Room && g.Health > 0);
        public IEnumerable<NetworkObject> Enemies => CombatUnits.All(Room).Where(o => CombatUnits.Team(o) != Room.NpcTeam);
        double Now => NetworkManager.ServerTime.Time;
        NetworkRoom initialRoom; GoblinDefinition initialDefinition; int initialGroup, initialWave;
        float initialHealthMultiplier;
        ulong initialChief;
        ulong initialSummoner;

        /// <summary>
        /// Stores spawn parameters locally. OnNetworkSpawn copies them into NetworkVariables on the
        /// server, so this has to run before spawning.
        /// </summary>
        public void Initialize(NetworkRoom room, GoblinDefinition unit, int groupId, float healthMultiplier, ulong chief = ulong.MaxValue, int summonedWave = -1, ulong summoner = ulong.MaxValue)
        {
            initialRoom = room; initialDefinition = unit; initialGroup = groupId; initialHealthMultiplier = healthMultiplier;
            initialChief = chief; initialWave = summonedWave; initialSummoner = summoner;
        }

        CharacterController body;
        NetworkControl control;
        DerivedStats stats;
        Vector3 home;
        CombatTuning combatTuning;
        Vector3[] path;
        int pathIndex;
        double repathAt;
        Vector3 lastDestination;

        /// <summary>
        /// The server publishes identity and ownership first, because the rest reads Definition
        /// from the replicated id. The body is then sized to the unit, health is set, and the
        /// visual is built.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                roomId.Value = initialRoom.NetworkObjectId; definition.Value = initialDefinition.id; group.Value = initialGroup;
                chiefId.Value = initialChief; wave.Value = initialWave; summonerId.Value = initialSummoner;
            }
            NetworkPresentation.Configure(this);
            body = GetComponent<CharacterController>(); control = GetComponent<NetworkControl>(); home = transform.position;
            var unit = Definition; body.radius = unit.BodyRadius; body.height = unit.BodyHeight;
            body.center = Vector3.up * unit.BodyHeight * .5f;
            // The step height never exceeds the body radius.
            body.stepOffset = Mathf.Min(body.stepOffset, unit.BodyRadius);
            Recalculate();
            // Maximum health is derived stat health times the room multiplier, rounded, and at
            // least 1; for example 200 * 1.5 gives 300.
            if (IsServer) { maximum.Value = Mathf.Max(1, Mathf.RoundToInt(stats.maxHealth * initialHealthMultiplier)); health.Value = MaxHealth; }
            BuildVisual();
        }

        /// <summary>
        /// Rebuilds derived stats from base modifiers plus unit, difficulty, hide, morale and
        /// pursuit bonuses. After spawn, maximum health stays at the replicated value.
        /// </summary>
        void Recalculate()
        {
            var unit = Definition;
            if (unit == null) return;
            var data = CharacterBalance.Current;
            // The JSON round trip makes a separate copy, so adding bonuses never changes the
            // shared base stats.
            var modifiers = JsonUtility.FromJson<StatModifiers>(JsonUtility.ToJson(data.baseStats));
            modifiers.armor += unit.armor + (Room?.Difficulty.armor ?? 0);
            modifiers.magicDefense += unit.magicDefense + (Room?.Difficulty.magicDefense ?? 0);
            if (unit.skills.Contains("npc_goblin_hide")) modifiers.armor += unit.hideArmor > 0 ? unit.hideArmor : GoblinData.Current.Skill("npc_goblin_hide").armor;
            if (Morale)
            {
                var morale = GoblinData.Current.Skill("npc_goblin_morale");
                modifiers.armor += morale.armor;
                modifiers.magicDefense += morale.magicDefense;
            }
            if (IsSpawned && Now < pursuitUntil.Value) modifiers.agility += GoblinData.Current.Skill("npc_goblin_pursuit").agility;
            // Every combat entity must have the same additive attribute pool.
            stats = CharacterRules.CalculateUnit(unit.attributes, modifiers, data, unit.range, unit.attackInterval);
            if (MaxHealth > 0) stats.maxHealth = MaxHealth;
        }

        /// <summary>
        /// Marks the goblin active and, when sharing, passes the discovery one level to same-group
        /// allies with sharing off, so the spread stops there.
        /// </summary>
        public void Discover(NetworkObject target, bool share = true)
        {
            if (!IsServer || target == null || CombatUnits.Room(target) != Room || CombatUnits.Team(target) == Room.NpcTeam) return;
            discovered.Add(target.NetworkObjectId);
            active.Value = true;
            if (share) foreach (var ally in Allies.Where(g => g.Group == Group && g != this)) ally.Discover(target, false);
        }

        public void Activate() { if (IsServer) active.Value = true; }
        public void MarkRewardCarrier() { if (IsServer) carriesReward.Value = true; }

        /// <summary>
        /// Healing done to an enemy of this goblin adds threat to the healer; the healer is
        /// discovered when the threat table accepts the record.
        /// </summary>
        public void RecordHealing(RoomMember healer, Component recipient, float intent)
        {
            if (!IsServer || healer == null || recipient == null || healer.Room != Room || !Active || Health <= 0) return;
            if (Threat.RecordAllyHealing(CombatUnits.ThreatKey(healer), CombatUnits.ThreatKey(recipient),
                intent, healer.Stats.threatMultiplier)) Discover(healer.NetworkObject);
        }

        public void AddTauntThreatServer(RoomMember source, float amount)
        { if (IsServer && source?.Room == Room && Health > 0)
        { Threat.RecordDamage(CombatUnits.ThreatKey(source), amount, source.Stats.threatMultiplier);
            Discover(source.NetworkObject); } }

        /// <summary>
        /// Accepts damage only on the server, from a living non-NPC source in the same room, epoch
        /// and combat phase, with positive intent. It records threat and resolves mitigation, caps
        /// the loss at current health, shows numbers, updates rally and chief phases, and calls Die
        /// at zero. Returns true when accepted, even if nothing was applied.
        /// </summary>
        public bool ApplyServerDamage(RoomMember source, DamageResult damage, int epoch, bool ownerTriggers = true, NetworkObject threatActor = null)
        {
            if (!IsServer || source == null || Room == null || source.Room != Room || Room.Epoch != epoch
                || Room.Phase != RoomPhase.Combat || Health <= 0 || (ownerTriggers && !source.CanAct(epoch))
                || CombatUnits.Team(source) == Room.NpcTeam
                || EquipmentCombatRules.Intent(ownerTriggers ? source.Character : null, damage, source.Stats) <= 0) return false;
            // A team-authorized melee segment attributes first-attack world effects
            // to its original source, while retaining its strike footprint locally.
            NetworkObject threatController = threatActor != null ? threatActor : source.NetworkObject;
            // Threat and discovery go to the threat actor when given, so team-authorized strikes
            // credit their source.
            Discover(threatController);
            float intent = EquipmentCombatRules.Intent(ownerTriggers ? source.Character : null, damage,
                source.Stats);
            Threat.RecordDamage(CombatUnits.ThreatKey(threatController), intent,
                CombatUnits.ThreatMultiplier(threatController));
            Room.RecordTeamDamageThreat(threatController, NetworkObject, intent);
            var result = EquipmentCombatRules.Resolve(ownerTriggers ? source.Character : null, source.Stats, damage, Stats.armor, Stats.magicDefense, Stats.physicalReduction, Stats.magicReduction, CharacterBalance.Current.defenseConversionConstant);
            // Applied damage never exceeds current health, so health stops at zero.
            int applied = Mathf.Min(Health, result.Amount);
            health.Value -= applied;
            Room.RecordCombatHitServer(threatController, this, damage, result, result, applied, applied);
            if (ownerTriggers) source.GetComponent<NetworkSkills>()?.OnAttackDealt(result.Event, applied, body, epoch, result.Magic, result.MagicLost(applied));
            if (result.Primary.Amount > 0) HitRpc(result.Primary.Amount, result.Primary.Kind, result.Primary.Critical, epoch);
            if (result.Magic.Amount > 0) HitRpc(result.Magic.Amount, DamageKind.Magic, result.Magic.Critical, epoch);
            ObserveRally();
            RefreshChiefPhasesServer(force: true);
            if (Health <= 0) Die();
            return true;
        }

        /// <summary>
        /// Removes health directly, rounding half up: 2.5 removes 3, while 2.4 removes 2.
        /// Non-finite or non-positive amounts do nothing.
        /// </summary>
        public int ApplyServerLifeLoss(float amount)
        {
            // Consumes only current combat HP. No physical hit, armor, damage number,
            // or threat attribution is invented here.
            if (!IsServer || Health <= 0 || Room?.Phase != RoomPhase.Combat ||
                !float.IsFinite(amount) || amount <= 0) return 0;
            int applied = Mathf.Min(Health, Mathf.FloorToInt(amount + .5f));
            health.Value -= applied;
            ObserveRally();
            RefreshChiefPhasesServer(force: true);
            if (Health <= 0) Die();
            return applied;
        }

        /// <summary>
        /// Scales by the healing multiplier, rounds half up and caps at missing health. For
        /// example, 10 at 1.2 with 5 missing heals 5, and with 20 missing heals 12.
        /// </summary>
        public int Heal(float amount)
        {
            if (!IsServer || Health <= 0 || Room?.Phase != RoomPhase.Combat || !float.IsFinite(amount) ||
                amount <= 0) return 0;
            int applied = Mathf.Min(MaxHealth - Health, Mathf.FloorToInt(amount * control.HealingMultiplier + .5f));
            health.Value += applied;
            if (applied > 0) HealRpc(applied, Room.Epoch);
            return applied;
        }

        bool deathCommitted;
        /// <summary>
        /// Runs once per goblin and only at zero health. It disables the body, cancels the action
        /// and resets control, clears the owned retinue, tells its own chief to recount, and
        /// reports the kill to the room.
        /// </summary>
        void Die()
        {
            if (!IsServer || !IsSpawned || deathCommitted || Health > 0) return;
            deathCommitted = true;
            body.enabled = false; CancelAction(); control.ResetServer(); ClearOwnedRetinueOnChiefDeath(); NotifyChiefRetinueDeath();
            Room.DungeonMonsterKilled(this);
        }

        void LateUpdate()
        {
            // Server NGO despawn is valid once coherent death state is committed.
            if (IsSpawned && IsServer && Health <= 0) { NetworkObject.Despawn(); return; }
            // Presentation runs every frame on every peer after Update.
            RefreshStatusVisuals();
            RefreshModelMotion();
        }

        [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
        void HealRpc(int amount, int epoch)
        {
            // Same retained-epoch guard as combat and server presentation RPCs.
            DamageNumbers.ShowHealing(Room, epoch, transform.position, amount);
        }

        [Rpc(SendTo.ClientsAndHost, RequireOwnership = false)]
        void HitRpc(int amount, DamageKind kind, bool critical, int epoch)
        {
            // Shows a confirmed hit; DamageNumbers drops it under a stale epoch.
            DamageNumbers.Show(Room, epoch, transform.position, new DamageResult(amount, kind, critical));
        }

        /// <summary>
        /// A target is visible inside the range circle when the horizontal ray from eye height
        /// reaches its collider with a clear path; a target directly above or below the eye counts
        /// as visible.
        /// </summary>
        public bool Visible(NetworkObject target, float range = float.MaxValue)
        {
            if (target == null || !CombatGeometry.InCircle(transform.position, target.GetComponent<Collider>(), range)) return false;
            Vector3 eye = transform.position + Vector3.up * Tuning.attackHeight,
                direction = target.transform.position - eye;
            direction.y = 0;
            return direction.sqrMagnitude <= .000001f || CombatGeometry.TrySectorContact(eye, direction,
                target.GetComponent<Collider>(), range, 360, out Vector3 contact) && CombatGeometry.ClearPath(
                    eye, contact, target.GetComponent<Collider>(), Tuning);
        }

        /// <summary>
        /// Reachability on the layout with this unit's body radius.
        /// </summary>
        bool CanNavigate(Vector3 point) => Room.DungeonLayout != null && Room.DungeonLayout.Reachable(
            transform.position - Room.Origin, point - Room.Origin, Definition.BodyRadius);

        /// <summary>
        /// Moves one frame toward a destination. A direct clear segment is used as is; otherwise a
        /// layout path is computed again when the old one is gone, or once the decision interval
        /// has passed and the destination moved over 1 m or the next node is blocked. Each outcome
        /// is recorded with the diagnosis probe.
        /// </summary>
        void Move(Vector3 destination)
        {
            if (control.Rooted || control.Stunned || control.BeingKnockedBack)
            { NpcFrameDiagnosisProbe.RecordMove(this, destination, Vector3.zero, Vector3.zero,
                transform.position, transform.position, "control"); return; }
            var map=Room.DungeonLayout; if(map==null){NpcFrameDiagnosisProbe.RecordMove(this,destination,Vector3.zero,Vector3.zero,transform.position,transform.position,"no-layout");return;}
            Vector3 from=transform.position-Room.Origin,to=destination-Room.Origin;
            // Short direct segments remain on the unchanged local steering path. A
            // sampled legal route is used only when the ordinary center segment is
            // blocked, including a valid notch around the player's body corridor.
            if (map.ClearSegment(from, to, Definition.BodyRadius))
            { path=new[]{to}; pathIndex=0; lastDestination=destination; }
            else if (path == null || path.Length == 0 || pathIndex >= path.Length ||
                (Now >= repathAt && ((destination - lastDestination).sqrMagnitude > 1 ||
                !map.ClearSegment(from, path[pathIndex], Definition.BodyRadius))))
            {
                path=map.Path(transform.position-Room.Origin,destination-Room.Origin,
                    Definition.BodyRadius,DungeonRules.Current.map.navigationBudget);
                pathIndex=0; lastDestination=destination;
                repathAt=Now+DungeonRules.Current.ai.decisionSeconds;
            }
            if(path==null||path.Length==0){NpcFrameDiagnosisProbe.RecordMove(this,destination,Vector3.zero,Vector3.zero,transform.position,transform.position,"empty-path");return;}
            // Skips ahead to the furthest path node that can be reached in a straight line.
            for (int i = path.Length - 1; i > pathIndex; i--)
                if (map.ClearSegment(from, path[i], Definition.BodyRadius)) { pathIndex = i; break; }
            Vector3 target=Room.Origin+path[Mathf.Min(pathIndex,path.Length-1)]; target.y=transform.position.y;
            // Per-frame distance is base move speed times the stat and control multipliers times
            // frame time.
            float distance=CharacterBalance.Current.baseMoveSpeed*Stats.moveSpeedMultiplier*control.MovementMultiplier*Time.deltaTime;
            Vector3 rawStep=target-transform.position;
            Vector3 step=Vector3.ClampMagnitude(rawStep,distance),start=transform.position;
            Vector3 unavoidedStep=step;
            step=AvoidCrowd(step);
            // A crowd separator may choose a more oblique step, but it is subordinate to
            // the physical route. Never rotate into a wall/void corner or bypass push.
            if(!map.ClearSegment(from,from+step,Definition.BodyRadius))
            { path=null; NpcFrameDiagnosisProbe.RecordMove(this,destination,unavoidedStep,step,start,transform.position,"segment-rejected"); return; }
            // The body only turns and moves when a real step remains. The extra downward component
            // keeps the controller pressed to the ground.
            if (rawStep.sqrMagnitude > .00001f)
            {
                transform.rotation = Quaternion.LookRotation(rawStep.normalized);
                body.Move(step + Vector3.down * Time.deltaTime);
            }
            NpcFrameDiagnosisProbe.RecordMove(this,destination,unavoidedStep,step,start,transform.position,
                rawStep.sqrMagnitude>.00001f?"body-move":"node-arrived");
            // Within 1 cm of a node the path index advances.
            if ((target - transform.position).sqrMagnitude < .0001f && pathIndex < path.Length - 1) pathIndex++;
        }

        bool LocalOnly => UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Builds the visual only on rendering peers. Painted art is tried first; otherwise a
        /// tinted primitive figure with a role prop and an elite crest is assembled under the
        /// visual root.
        /// </summary>
        void BuildVisual()
        {
            if (LocalOnly) return;
            visualRoot=new GameObject("Goblin visual").transform;
            visualRoot.SetParent(transform,false);
            // Painted third-person art remains presentation-only. Rewards, physical
            // claims, leap/wave authority and all AI decisions keep the procedural body.
            if (BuildPaintedModel()) return;
            var goblin = Definition;var presentation=DungeonRules.Current.presentation;
            float scale=goblin.BodyHeight/goblin.height;
            float[] tone = goblin.role=="Scout"?presentation.scoutColor:goblin.role=="Warrior"
                ?presentation.warriorColor:goblin.role=="Archer"?presentation.archerColor
                :goblin.role=="Shaman"?presentation.shamanColor:goblin.role=="Doctor"?presentation.doctorColor
                :presentation.chiefColor;var material=new Material(Shader.Find("Universal Render Pipeline/Lit")){color=new Color(tone[0],tone[1],tone[2],tone.Length>3?tone[3]:1)};
            // Each piece has its collider removed, so visuals never take part in physics or hit
            // tests.
            void Piece(string name,PrimitiveType type,Vector3 position,Vector3 scale){
                var p=GameObject.CreatePrimitive(type);p.name=name;p.transform.SetParent(visualRoot,false);p.transform.localPosition=position;p.transform.localScale=scale;
                p.GetComponent<Collider>().enabled=false;Destroy(p.GetComponent<Collider>());p.GetComponent<Renderer>().sharedMaterial=material;}
            materials.Add(material);
            Piece("Goblin silhouette",PrimitiveType.Capsule,Vector3.up*goblin.BodyHeight*.5f,new Vector3(goblin.BodyRadius*2,goblin.BodyHeight*.5f,goblin.BodyRadius*2));
            if(goblin.role=="Archer")Piece("Bow",PrimitiveType.Cube,new Vector3(goblin.BodyRadius,goblin.BodyHeight*.5f,goblin.BodyRadius),new Vector3(.12f*scale,goblin.BodyHeight*.6f,.12f*scale));
            else if(goblin.role=="Shaman"||goblin.role=="Doctor")Piece("Ritual staff",PrimitiveType.Cylinder,new Vector3(goblin.BodyRadius*1.4f,goblin.BodyHeight*.6f,0),new Vector3(.12f*scale,goblin.BodyHeight*.6f,.12f*scale));
            else Piece("Blade",PrimitiveType.Cube,new Vector3(goblin.BodyRadius*1.2f,goblin.BodyHeight*.5f,goblin.BodyRadius),new Vector3(.12f*scale,.2f*scale,goblin.BodyRadius*2));
            if(goblin.elite||goblin.role=="Chief")Piece("Crest",PrimitiveType.Cube,Vector3.up*(goblin.BodyHeight+.1f*scale),new Vector3(goblin.BodyRadius*1.6f,.25f*scale,goblin.BodyRadius*.6f));
        }

        /// <summary>
        /// Draws the overhead health bar, caption, action label and skill icons through
        /// immediate-mode GUI, and only while the unit is alive, in combat and on screen.
        /// </summary>
        public void DrawHealthBar()
        {
            if (!IsSpawned || Health <= 0 || Camera.main == null || Room?.Phase != RoomPhase.Combat) return;
            Vector3 screen = Camera.main.WorldToScreenPoint(transform.position + Vector3.up * (Definition.BodyHeight + .5f) + LeapVisualOffset);
            if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height
                && Camera.main.WorldToScreenPoint(transform.position).y > Screen.height) return;
            var presentation=DungeonRules.Current.presentation;
            float width = HudBarWidth;
            var rect = new Rect(screen.x - width * .5f, Screen.height - screen.y, width, presentation.healthBarHeight);
            // The bar is clamped into fixed screen margins.
            rect.x = Mathf.Clamp(rect.x, 130, Mathf.Max(130, Screen.width - rect.width - 130));
            rect.y = Mathf.Clamp(rect.y, 70, Mathf.Max(70, Screen.height - rect.height - 25));
            HealthBarDisplay.Draw(rect, Health, MaxHealth, 0, Color.red, Tuning.healthBackgroundColor);
            TimedStatusHud.Draw(rect, null, control);
            GUI.Label(new Rect(rect.x - 30, rect.y - 22, rect.width + 130, 22), HudCaption);
            if (presentation.showActionText)
            {
                var action = actionLabel.Value.ToString();
                if (!string.IsNullOrEmpty(actionLabel.Value.ToString()))
                    GUI.Label(new Rect(rect.x - 20, rect.y - 43, rect.width + 80, 22), action);
            }
            for (int i = 0; i < Definition.skills.Length; i++)
            {
                var skill = GoblinData.Current.Skill(Definition.skills[i]);
                var icon = SkillUi.Icon(skill.icon);
                var skillRect = new Rect(rect.x - 24 * (i + 1), rect.y - 18, 22, 22);
                if (icon != null) GUI.DrawTexture(skillRect, icon, ScaleMode.ScaleToFit);
                if (skillRect.Contains(Event.current.mousePosition))
                    GUI.Label(new Rect(skillRect.x - 90, skillRect.y - 27, 200, 25), skill.name);
            }
        }

        /// <summary>
        /// When the room is a server, this ends tar warnings, queued shockwaves and gap waves owned
        /// by this goblin. On every peer it then clears local schedules, cues, materials, recovery
        /// and stun scope.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (initialRoom != null && initialRoom.IsServer)
            {
                foreach (int warning in pendingTarWarnings) initialRoom.EndDungeonTarWarning(warning);
                pendingTarWarnings.Clear();
                initialRoom.CancelPendingDungeonShockwavesServer(NetworkObjectId);
            }
            action = false; beats.Clear(); stagedAimHistory.Clear(); ClearTelegraph(); ClearLeapWarning(); ClearStrikeViews();
            foreach (var item in materials) Object.Destroy(item);
            ResetBossRecovery();
            ResetBossStunServer();
            if (initialRoom != null && initialRoom.IsServer)
                initialRoom.CancelPendingDungeonGapWavesServer(NetworkObjectId);
        }
    }
}
