/*
 * Tracks timed status effects on a networked combat unit: root, bleed, poison, stacked slows,
 * knockback, stun, taunt, burn, frost, and blessings. The server owns all changes. Expiry times
 * are stored as absolute server times in network variables, so every peer can work out the time
 * remaining by subtraction. On the server, Update tick-processes blessings and ailments each frame
 * while the unit lives, and resets everything each frame once health reaches zero. Clients only
 * draw the blessing ring and the taunt indicator. Each apply method first settles any ticks
 * already due under the old parameters, then checks health again, and only then changes state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class NetworkControl : NetworkBehaviour
    {
        /// <summary>
        /// End times are absolute server times. A past or zero value reads as no effect, because
        /// the Remaining properties clamp to zero.
        /// </summary>
        private readonly NetworkVariable<double> rootEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<double> bleedEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<int> poisonStacks = new NetworkVariable<int>();
        private readonly NetworkVariable<float> slow = new NetworkVariable<float>();
        /// <summary>
        /// The clock is advanced and read only on the server. poisonStacks copies its Stacks after
        /// each change so that clients can see the count.
        /// </summary>
        private readonly PoisonClock poisonClock = new PoisonClock();
        /// <summary>
        /// Holds one slow fraction per caller-chosen key. Setting a key again replaces its value
        /// instead of adding to it.
        /// </summary>
        private readonly Dictionary<ulong, float> slows = new Dictionary<ulong, float>();
        /// <summary>
        /// Server time of the next bleed tick. Zero means none is scheduled, which stops TickBleed
        /// from running.
        /// </summary>
        private double nextBleed;
        private float bleedFraction;
        private float bleedInterval, healingMultiplier = 1f;
        private float poisonFraction;
        /// <summary>
        /// Knockback state: the direction away from the source, the distance still to travel (used
        /// up frame by frame), the speed, and the stun given if a wall stops the push.
        /// </summary>
        private Vector3 knockDirection;
        private float knockRemaining, knockSpeed, knockStun;

        private readonly NetworkVariable<double> stunEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<double> tauntEnd = new NetworkVariable<double>();
        /// <summary>
        /// ulong.MaxValue marks no taunter (or no burn source). Cleanse and clear paths write it
        /// back.
        /// </summary>
        private readonly NetworkVariable<ulong> taunter = new NetworkVariable<ulong>(ulong.MaxValue);
        private readonly NetworkVariable<int> burnStacks = new NetworkVariable<int>();
        private readonly NetworkVariable<int> frostStacks = new NetworkVariable<int>();
        private readonly NetworkVariable<ulong> burnSource = new NetworkVariable<ulong>(ulong.MaxValue);
        private readonly PoisonClock burnClock = new PoisonClock();
        /// <summary>
        /// Each entry is a timed bonus with an absolute end time. The list is built in Awake, and
        /// the server prunes expired entries in TickBlessings.
        /// </summary>
        private NetworkList<BlessingInstance> blessings;
        private GameObject priestBlessingRing;

        public int PoisonStacks => poisonStacks.Value;

        /// <summary>
        /// Returns 0 when not spawned. For example, an end of 105.0 at server time 103.5 gives 1.5,
        /// and any time after 105 gives 0.
        /// </summary>
        public float RootRemaining =>
            IsSpawned
                ? Mathf.Max(0f, (float)(rootEnd.Value - NetworkManager.ServerTime.Time))
                : 0f;

        public float BleedRemaining =>
            IsSpawned
                ? Mathf.Max(0f, (float)(bleedEnd.Value - NetworkManager.ServerTime.Time))
                : 0f;

        public bool Rooted => RootRemaining > 0f;

        public float Slow => slow.Value;
        public bool BeingKnockedBack => knockRemaining > 0f;

        /// <summary>
        /// The bleed's healing multiplier applies only while the bleed runs. Otherwise healing is
        /// unscaled at 1.
        /// </summary>
        public float HealingMultiplier =>
            BleedRemaining > 0f ? healingMultiplier : 1f;

        /// <summary>
        /// Extends a root and never shortens one. With an end of 110, a time of 100 and 4 adjusted
        /// seconds, the max of 110 and 104 keeps 110.
        /// </summary>
        public void RootServer(float seconds)
        {
            if (!IsServer || BlocksNewDebuffs || seconds <= 0f)
                return;

            rootEnd.Value = Math.Max(
                rootEnd.Value,
                NetworkManager.ServerTime.Time + Adjusted(seconds)
            );
        }

        /// <summary>
        /// The number of stacks comes from the poison-dart skill data for the given rank.
        /// </summary>
        public void PoisonServer(int rank) =>
            ApplyPoisonServer(
                (int)SkillCatalog.Current
                    .Find("hunter.poison-dart")
                    .Number("stacks", rank),
                rank
            );

        /// <summary>
        /// Adds a fixed number of stacks, using the rank 1 values for fraction, tick interval and
        /// decay.
        /// </summary>
        public void PoisonLayersServer(int stacks) => ApplyPoisonServer(stacks, 1);

        /// <summary>
        /// Advances the clock before changing poisonFraction, so that ticks already due are paid at
        /// the old fraction. That advance can kill the unit, hence the second health check. The new
        /// fraction then covers all future ticks. Only the decay time is scaled by resistance; the
        /// tick interval is not.
        /// </summary>
        private void ApplyPoisonServer(int stacks, int rank)
        {
            if (
                !IsServer
                || BlocksNewDebuffs
                || CombatUnits.Health(this) <= 0
                || stacks <= 0
            )
                return;

            SkillDefinition skill = SkillCatalog.Current.Find("hunter.poison-dart");
            double now = NetworkManager.ServerTime.Time;

            poisonClock.Advance(now, PoisonLoss);
            if (CombatUnits.Health(this) <= 0)
                return;

            poisonFraction = skill.Number("healthFraction", rank);
            poisonClock.Add(
                stacks,
                now,
                skill.Number("tickSeconds", rank),
                Adjusted(skill.Number("decaySeconds", rank))
            );
            poisonStacks.Value = poisonClock.Stacks;
        }

        public void BleedServer(int rank) =>
            ApplyBleedServer(
                SkillCatalog.Current.Find("hunter.bleeding-shot").Number("duration", rank),
                rank
            );

        public void BleedDurationServer(float seconds) => ApplyBleedServer(seconds, 1);

        /// <summary>
        /// Settles due bleed ticks first. A fresh bleed (now at or past bleedEnd) schedules its
        /// first tick one interval from now, while a running bleed keeps its cadence. bleedEnd is
        /// replaced, not maxed. For example, an end of 110 at time 100 with a new 5 adjusted
        /// seconds becomes 105.
        /// </summary>
        private void ApplyBleedServer(float seconds, int rank)
        {
            if (!IsServer || BlocksNewDebuffs || CombatUnits.Health(this) <= 0 || seconds <= 0f)
                return;

            SkillDefinition skill = SkillCatalog.Current.Find("hunter.bleeding-shot");
            double now = NetworkManager.ServerTime.Time;

            TickBleed(now);
            if (CombatUnits.Health(this) <= 0)
                return;

            bleedFraction = skill.Number("healthFraction", rank);
            bleedInterval = skill.Number("tickSeconds", rank);
            healingMultiplier = skill.Number("healingMultiplier", rank);

            if (now >= bleedEnd.Value)
                nextBleed = now + bleedInterval;

            bleedEnd.Value = now + Adjusted(seconds);
        }

        /// <summary>
        /// A positive value sets the key and a zero or negative value removes it. Removal is still
        /// allowed while new debuffs are blocked. Slows combine multiplicatively after each passes
        /// through Adjusted and is clamped to 0..1. For example, 0.3 and 0.5 leave 0.7 × 0.5 = 0.35
        /// of speed, so slow becomes 0.65.
        /// </summary>
        public void SetSlowServer(ulong key, float value)
        {
            if (!IsServer)
                return;

            if (value > 0f && BlocksNewDebuffs)
                return;

            if (value > 0f)
                slows[key] = value;
            else
                slows.Remove(key);

            float combined = 1f;

            foreach (float item in slows.Values.OrderByDescending(x => x))
                combined *= 1f - Mathf.Clamp01(Adjusted(item));

            combined = 1f - combined;

            // Leaves the variable and the stats alone when the combined value has not meaningfully
            // changed.
            if (Mathf.Approximately(combined, slow.Value))
                return;

            slow.Value = combined;
            GetComponent<RoomMember>()?.RecalculateStatsServer(false);
        }

        /// <summary>
        /// Service-practice training dummies ignore knockback entirely; this is checked before the
        /// server guard. The push is refused when there is no usable direction from the source to
        /// this unit.
        /// </summary>
        public void KnockbackServer(
            Vector3 source,
            float distance,
            float speed,
            float stun = 0
        )
        {
            if (
                TryGetComponent(out TrainingDummy trainingDummy)
                && trainingDummy.IsServicePractice
            )
                return;

            if (
                !IsServer
                || BlocksNewDebuffs
                || CombatUnits.Health(this) <= 0
                || !SkillAim.TryDirection(
                    source,
                    transform.position,
                    out knockDirection
                )
            )
                return;

            // A new knockback replaces any one in progress instead of adding distance to it.
            knockRemaining = distance;
            knockSpeed = speed;
            knockStun = stun;

            // A zero-distance knockback still stops movement through ServerStop, but it does not
            // interrupt channels, storms or goblin actions.
            if (distance > 0f)
            {
                GetComponent<NetworkSkills>()?.CancelMageChannelServer();
                GetComponent<NetworkSkills>()?.InterruptStormServer();
                GetComponent<NetworkGoblin>()?.InterruptServer();
            }

            GetComponent<NetworkPlayer>()?.ServerStop();
        }

        /// <summary>
        /// These counters rise inside ConfirmLifeLossRpc, so they count only on instances that
        /// receive that RPC.
        /// </summary>
        public int PoisonLossEvents { get; private set; }
        public int BleedLossEvents { get; private set; }
        public int PoisonLifeLost { get; private set; }
        public int BleedLifeLost { get; private set; }

        /// <summary>
        /// Needs a room; without one nothing is lost or recorded. Burn loss is credited to the burn
        /// source if that object is still spawned. The loss is recorded under a name such as
        /// "status.bleed" even when zero, but the RPC is sent only when some life was actually
        /// lost.
        /// </summary>
        private void LoseLifeServer(float amount, LifeLossKind kind)
        {
            if (!IsServer)
                return;
            NetworkRoom room = CombatUnits.Room(this);
            if (room == null)
                return;
            Component source = null;
            if (
                kind == LifeLossKind.Burn
                && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(
                    BurnSource,
                    out NetworkObject src
                )
            )
                source = src;
            int lost = CombatUnits.LoseLife(this, amount);
            room.RecordCombatLifeLossServer(
                source,
                this,
                "status." + kind.ToString().ToLowerInvariant(),
                lost
            );
            if (lost > 0)
                ConfirmLifeLossRpc(lost, kind, transform.position, room.Epoch);
        }

        /// <summary>
        /// Poison and bleed losses are counted where they are shown; burn is counted on the server
        /// by BurnLoss.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void ConfirmLifeLossRpc(
            int amount,
            LifeLossKind kind,
            Vector3 position,
            int epoch
        )
        {
            if (kind == LifeLossKind.Poison)
            {
                PoisonLossEvents++;
                PoisonLifeLost += amount;
            }
            else if (kind == LifeLossKind.Bleed)
            {
                BleedLossEvents++;
                BleedLifeLost += amount;
            }
            // Every kind, burn included, gets a floating number, but only poison and bleed are
            // counted above.
            DamageNumbers.ShowLifeLoss(
                CombatUnits.Room(this),
                epoch,
                position,
                amount,
                kind
            );
        }

        /// <summary>
        /// Called by the poison clock with the number of stacks ticking. For example, max health
        /// 200, 3 stacks and an adjusted fraction of 0.02 lose 12.
        /// </summary>
        private void PoisonLoss(int stacks)
        {
            if (CombatUnits.HostileEffectsAllowed(this))
                LoseLifeServer(
                    CombatUnits.MaxHealth(this) * stacks * Adjusted(poisonFraction),
                    LifeLossKind.Poison
                );
        }

        /// <summary>
        /// Catches up on all missed ticks, with a small tolerance for rounding, and never past
        /// bleedEnd. With an interval of 1, next at 101, end at 103.5 and now 103.2, it ticks at
        /// 101, 102 and 103, leaving next at 104. The loop stops early if the unit dies.
        /// </summary>
        private void TickBleed(double now)
        {
            while (
                nextBleed > 0d
                && nextBleed <= now + 1e-8
                && nextBleed <= bleedEnd.Value + 1e-8
            )
            {
                nextBleed += bleedInterval;

                if (CombatUnits.HostileEffectsAllowed(this))
                    LoseLifeServer(
                        CombatUnits.MaxHealth(this) * Adjusted(bleedFraction),
                        LifeLossKind.Bleed
                    );

                if (CombatUnits.Health(this) <= 0)
                    break;
            }
        }

        /// <summary>
        /// Server only. Poison, bleed and mage ailments are settled before knockback moves the
        /// unit.
        /// </summary>
        private void TickAilments()
        {
            if (!IsServer)
                return;

            double now = NetworkManager.ServerTime.Time;

            poisonClock.Advance(now, PoisonLoss);
            poisonStacks.Value = poisonClock.Stacks;
            TickBleed(now);
            TickMageAilments(now);

            // Knockback moves the unit only during the combat phase. In any other phase the
            // remaining distance stays pending.
            if (
                knockRemaining <= 0f
                || CombatUnits.Room(this)?.Phase != RoomPhase.Combat
            )
                return;

            // For example, at speed 10 and a frame time of 0.02 the step is 0.2, capped by the
            // distance left.
            float distance = Mathf.Min(knockRemaining, knockSpeed * Time.deltaTime);
            Collider collider = GetComponent<Collider>();
            float allowed = CombatGeometry.ClampKnockbackStep(
                collider,
                knockDirection,
                distance
            );
            // A wall hit means the geometry allowed less than the requested step by more than a
            // small tolerance. It ends the push and stuns for knockStun; StunServer ignores a stun
            // of zero or less.
            bool wallHit = allowed + 0.0001f < distance;
            // An enabled CharacterController moves through Move so that collisions apply.
            // Otherwise the transform is shifted directly.
            CharacterController controller = collider as CharacterController;
            if (controller != null && controller.enabled)
                controller.Move(knockDirection * allowed);
            else
                transform.position += knockDirection * allowed;
            // The distance left shrinks by the distance actually moved, not by the distance
            // requested.
            knockRemaining = Mathf.Max(0f, knockRemaining - allowed);
            if (wallHit)
            {
                knockRemaining = 0f;
                StunServer(knockStun);
            }
        }

        /// <summary>
        /// Clears root, bleed, poison, knockback and slows. Stun, taunt and mage ailments are
        /// cleared separately by CleanseServer. Stats are recalculated only if a slow was active.
        /// </summary>
        private void ClearAilments()
        {
            rootEnd.Value = bleedEnd.Value = 0d;
            poisonClock.Clear();
            poisonStacks.Value = 0;
            nextBleed = 0d;
            knockRemaining = 0f;
            slows.Clear();
            bool changed = slow.Value != 0f;
            slow.Value = 0f;
            if (changed)
                GetComponent<RoomMember>()?.RecalculateStatsServer(false);
        }
        
        /// <summary>
        /// The ring is created the first time it is needed, then only switched on or off.
        /// OnNetworkDespawn destroys it.
        /// </summary>
        private void PriestBlessingVisuals(bool active)
        {
            bool protectedAlly = active && BlessingValue(BlessingKind.Charisma) > 0f;
            if (protectedAlly && priestBlessingRing == null)
                priestBlessingRing = PriestVisuals.AttachedRing(
                    transform,
                    "Protection blessing"
                );
            if (priestBlessingRing != null)
                priestBlessingRing.SetActive(protectedAlly);
        }

        /// <summary>
        /// The list is built here, before spawning. Every change to it, on any peer, refreshes
        /// blessing stats.
        /// </summary>
        private void Awake()
        {
            blessings = new NetworkList<BlessingInstance>();
            blessings.OnListChanged += (NetworkListEvent<BlessingInstance> _) => RefreshBlessingStats();
        }

        /// <summary>
        /// Only the server recalculates room stats, while a hound component updates on every peer.
        /// </summary>
        private void RefreshBlessingStats()
        {
            if (!IsSpawned)
                return;
            if (IsServer)
                GetComponent<RoomMember>()?.RecalculateStatsServer(false);
            GetComponent<NetworkHound>()?.RecalculateBlessings();
        }

        /// <summary>
        /// Kinds do not stack: the strongest unexpired blessing of the kind wins. For example,
        /// Attack blessings of 5 and 8 give 8.
        /// </summary>
        public float BlessingValue(BlessingKind kind)
        {
            if (!IsSpawned || blessings == null)
                return 0f;
            float amount = 0f;
            double now = NetworkManager.ServerTime.Time;
            foreach (BlessingInstance blessing in blessings)
                if (blessing.Kind == (int)kind && blessing.End > now)
                    amount = Mathf.Max(amount, blessing.Amount);
            return amount;
        }

        /// <summary>
        /// Reports the latest end among unexpired blessings that match the winning amount. With no
        /// match, end stays 0 and the result clamps to 0.
        /// </summary>
        public float BlessingRemaining(BlessingKind kind)
        {
            if (!IsSpawned || blessings == null)
                return 0f;
            float amount = BlessingValue(kind);
            double end = 0d;
            double now = NetworkManager.ServerTime.Time;
            foreach (BlessingInstance blessing in blessings)
                if (blessing.Kind == (int)kind && blessing.Amount == amount && blessing.End > now)
                    end = Math.Max(end, blessing.End);
            return Mathf.Max(0f, (float)(end - now));
        }

        /// <summary>
        /// end is an absolute server time. A Sanctuary entry is keyed by source and token: an
        /// existing one is overwritten only when it differs, which avoids a needless list-change
        /// event. Every other kind is appended, duplicates included.
        /// </summary>
        public void AddBlessingServer(
            BlessingKind kind,
            float amount,
            double end,
            ulong source,
            int token = 0
        )
        {
            if (!IsServer || amount <= 0f || end <= NetworkManager.ServerTime.Time || CombatUnits.Health(this) <= 0)
                return;
            var next = new BlessingInstance
            {
                Kind = (int)kind,
                Amount = amount,
                End = end,
                Source = source,
                Token = token,
            };
            if (kind == BlessingKind.Sanctuary)
            {
                for (int index = 0; index < blessings.Count; index++)
                {
                    BlessingInstance current = blessings[index];
                    if (
                        current.Kind == (int)kind
                        && current.Source == source
                        && current.Token == token
                    )
                    {
                        if (!current.Equals(next))
                            blessings[index] = next;
                        return;
                    }
                }
            }
            blessings.Add(next);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip the next entry.
        /// </summary>
        public void RemoveSanctuaryServer(ulong source, int token)
        {
            if (!IsServer)
                return;
            for (int index = blessings.Count - 1; index >= 0; index--)
                if (
                    blessings[index].Kind == (int)BlessingKind.Sanctuary
                    && blessings[index].Source == source
                    && blessings[index].Token == token
                )
                    blessings.RemoveAt(index);
        }

        /// <summary>
        /// Haste feeds attack speed and Sanctuary feeds magic reduction. Every other kind feeds the
        /// stat of the same name.
        /// </summary>
        public void AddBlessingBonus(StatModifiers bonus)
        {
            bonus.charisma += BlessingValue(BlessingKind.Charisma);
            bonus.attack += BlessingValue(BlessingKind.Attack);
            bonus.agility += BlessingValue(BlessingKind.Agility);
            bonus.intelligence += BlessingValue(BlessingKind.Intelligence);
            bonus.attackSpeed += BlessingValue(BlessingKind.Haste);
            bonus.magicReduction += BlessingValue(BlessingKind.Sanctuary);
        }

        /// <summary>
        /// Removes entries whose end has passed, walking backwards so that removal is safe.
        /// </summary>
        private void TickBlessings()
        {
            if (!IsServer)
                return;
            for (int index = blessings.Count - 1; index >= 0; index--)
                if (blessings[index].End <= NetworkManager.ServerTime.Time)
                    blessings.RemoveAt(index);
        }

        /// <summary>
        /// Everything except blessings is cleared; blessings are only dropped by ResetServer.
        /// </summary>
        public void CleanseServer()
        {
            if (!IsServer)
                return;
            ClearMageAilments();
            ClearAilments();
            stunEnd.Value = tauntEnd.Value = 0d;
            taunter.Value = ulong.MaxValue;
        }

        public float StunRemaining =>
            IsSpawned ? Mathf.Max(0f, (float)(stunEnd.Value - NetworkManager.ServerTime.Time)) : 0f;

        public float TauntRemaining =>
            IsSpawned ? Mathf.Max(0f, (float)(tauntEnd.Value - NetworkManager.ServerTime.Time)) : 0f;

        public double StunEnd => stunEnd.Value;
        public double TauntEnd => tauntEnd.Value;

        /// <summary>
        /// The comparison is strict, so a stun ends exactly at stunEnd.
        /// </summary>
        public bool Stunned =>
            IsSpawned && NetworkManager.ServerTime.Time < stunEnd.Value;

        /// <summary>
        /// Returns null when the taunt has expired, when the taunter is not a spawned object, or
        /// when the taunter is dead or in another room.
        /// </summary>
        public RoomMember TauntTarget
        {
            get
            {
                if (
                    !IsSpawned
                    || NetworkManager.ServerTime.Time >= tauntEnd.Value
                    || !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(
                        taunter.Value,
                        out NetworkObject source
                    )
                )
                    return null;

                RoomMember sourceMember = source.GetComponent<RoomMember>();
                NetworkRoom room = CombatUnits.Room(this);

                return
                    sourceMember != null
                    && sourceMember.Health > 0
                    && sourceMember.Room == room
                    ? sourceMember
                    : null;
            }
        }

        /// <summary>
        /// A goblin that is a boss stun target must accept a proposal first; if it refuses, nothing
        /// happens and nothing is interrupted. In all other cases the stun only extends.
        /// Interruptions run whenever the stun is accepted, even if the end time did not move.
        /// </summary>
        public void StunServer(float seconds)
        {
            if (!IsServer || BlocksNewDebuffs || seconds <= 0f)
                return;

            NetworkGoblin goblin = GetComponent<NetworkGoblin>();
            if (goblin != null && goblin.IsBossStunTarget)
            {
                if (!goblin.TryBossStunServer(
                    Adjusted(seconds),
                    stunEnd.Value,
                    out NpcBossStunProposal proposal
                ))
                    return;
                stunEnd.Value = Math.Max(stunEnd.Value, proposal.ProposedEnd);
                goblin.CommitBossStunServer(proposal, stunEnd.Value);
            }
            else
                stunEnd.Value = Math.Max(
                    stunEnd.Value,
                    NetworkManager.ServerTime.Time + Adjusted(seconds)
                );
            GetComponent<NetworkSkills>()?.CancelMageChannelServer();
            GetComponent<NetworkSkills>()?.InterruptStormServer();
            GetComponent<NetworkGoblin>()?.InterruptServer();
        }

        /// <summary>
        /// Replaces both the taunter and the end time, so a newer taunt can shorten an older one.
        /// </summary>
        public void TauntServer(RoomMember source, float seconds)
        {
            if (!IsServer || BlocksNewDebuffs || source == null || seconds <= 0f)
                return;

            taunter.Value = source.NetworkObjectId;
            tauntEnd.Value =
                NetworkManager.ServerTime.Time + Adjusted(seconds);
        }
        /// <summary>
        /// Scales a value by general resistance alone. StatusAdjusted also adds the named special
        /// resistance from equipment.
        /// </summary>
        private float Adjusted(float seconds) => StatusAdjusted(seconds, null);
        
        private float StatusAdjusted(float seconds, string special)
        {
            float resistance = CombatUnits.Resistance(this)
                + (special == null
                    ? 0f
                    : EquipmentCombatRules.SpecialResistance(
                        GetComponent<RoomMember>()?.Character,
                        special
                    ));
            return StatRules.NegativeEffectDuration(
                seconds,
                resistance,
                CharacterBalance.Current.conversionConstant
            );
        }

        /// <summary>
        /// Also resets boss stun state and drops every blessing. Update calls this each frame while
        /// the unit is dead.
        /// </summary>
        public void ResetServer()
        {
            if (!IsServer)
                return;

            GetComponent<NetworkGoblin>()?.ResetBossStunServer();
            CleanseServer();
            blessings.Clear();
        }

        /// <summary>
        /// On the server, a dead unit is reset and a living one has blessings and ailments ticked.
        /// Visuals run only on clients that render, so a host does both.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned)
                return;

            bool alive = CombatUnits.Health(this) > 0;
            if (IsServer && !alive)
                ResetServer();
            if (IsServer && alive)
            {
                TickBlessings();
                TickAilments();
            }
            if (!IsClient || Application.isBatchMode)
                return;

            PriestBlessingVisuals(
                alive
                    && RoomRules.CombatEffectsAllowed(CombatUnits.Room(this))
            );

            // The anger indicator appears only while a valid taunt target exists. It is created on
            // first use and turned each frame to face the main camera.
            bool angry =
                alive && TauntTarget != null;
            if (angry && anger == null)
                anger = SkillVisuals.Anger(transform);
            if (anger != null)
            {
                anger.SetActive(angry);
                if (Camera.main != null)
                    anger.transform.rotation = Camera.main.transform.rotation;
            }
        }

        private GameObject anger;

        public override void OnNetworkDespawn()
        {
            if (anger != null)
                Destroy(anger);
            if (priestBlessingRing != null)
                Destroy(priestBlessingRing);
        }

        public int BurnStacks => burnStacks.Value;
        public int FrostStacks => frostStacks.Value;
        public ulong BurnSource => burnSource.Value;
        public int BurnLifeLost { get; private set; }

        /// <summary>
        /// Reads as false when there is no NetworkSkills component.
        /// </summary>
        public bool BlocksNewDebuffs => GetComponent<NetworkSkills>()
            ?.BlocksNewDebuffs == true;

        public float MovementMultiplier =>
            CombinedSlowMultiplier(CombatUnits.Resistance(this));

        /// <summary>
        /// Returns the fraction of movement speed that is left, where 1 means unslowed. Each stored
        /// slow is scaled by what resistance leaves, and frost adds (1 − frost) raised to the stack
        /// count, slotted in by size. For example, slows of 0.4 and 0.1 with a frost of 0.2 and 2
        /// stacks give 0.6 × 0.64 × 0.9 = 0.3456.
        /// </summary>
        public float CombinedSlowMultiplier(float resistance)
        {
            float remaining = StatRules.Remaining(
                resistance,
                CharacterBalance.Current.conversionConstant
            );
            List<float> values = new List<float>(System.Linq.Enumerable.Select(
                slows.Values,
                v => Mathf.Clamp01(v * remaining)
            ));
            MageSettings mage = SkillCatalog.Current.Data.mage;
            float frostResistance = resistance
                + EquipmentCombatRules.SpecialResistance(
                    GetComponent<RoomMember>()?.Character,
                    "frostResistance"
                );
            float frost = FrostStacks > 0
                ? Mathf.Clamp01(
                    mage.frostSlowPerStack
                        * StatRules.Remaining(
                            frostResistance,
                            CharacterBalance.Current.conversionConstant
                        )
                )
                : 0f;
            float multiplier = 1f;
            bool frostPlaced = false;
            foreach (float value in values.OrderByDescending(v => v))
            {
                if (!frostPlaced && frost >= value)
                {
                    multiplier *= Mathf.Pow(1f - frost, FrostStacks);
                    frostPlaced = true;
                }
                multiplier *= 1f - value;
            }
            if (!frostPlaced)
                multiplier *= Mathf.Pow(1f - frost, FrostStacks);
            return multiplier;
        }

        /// <summary>
        /// The source must be in this unit's room. Due burn ticks are paid first, and the latest
        /// applier becomes the burn source. Decay time is scaled by burning resistance; the tick
        /// interval is not.
        /// </summary>
        public void BurnServer(RoomMember source, int stacks)
        {
            if (
                !IsServer
                || BlocksNewDebuffs
                || stacks <= 0
                || CombatUnits.Health(this) <= 0
                || source == null
                || source.Room != CombatUnits.Room(this)
            )
                return;
            MageSettings settings = SkillCatalog.Current.Data.mage;
            double now = NetworkManager.ServerTime.Time;
            burnClock.Advance(now, BurnLoss);
            if (CombatUnits.Health(this) <= 0)
                return;
            burnSource.Value = source.NetworkObjectId;
            burnClock.Add(
                stacks,
                now,
                settings.burnTickSeconds,
                StatusAdjusted(
                    settings.stackDecaySeconds,
                    "burningResistance"
                )
            );
            burnStacks.Value = burnClock.Stacks;
        }

        /// <summary>
        /// Settles due frost decay and burn ticks first. Only when frost starts from zero are the
        /// decay interval and first decay time fixed. The checked addition throws on overflow. With
        /// frostfire, all burn stacks are consumed as magic damage: for example, 4 stacks at 6 per
        /// burn deal 24.
        /// </summary>
        public void FrostServer(RoomMember source, int stacks)
        {
            if (
                !IsServer
                || BlocksNewDebuffs
                || stacks <= 0
                || CombatUnits.Health(this) <= 0
                || source == null
                || source.Room != CombatUnits.Room(this)
            )
                return;
            double now = NetworkManager.ServerTime.Time;
            TickMageAilments(now);
            if (CombatUnits.Health(this) <= 0)
                return;
            if (FrostStacks == 0)
            {
                frostDecay = StatusAdjusted(
                    SkillCatalog.Current.Data.mage.stackDecaySeconds,
                    "frostResistance"
                );
                nextFrostDecay = now + frostDecay;
            }
            frostStacks.Value = checked(FrostStacks + stacks);
            GetComponent<RoomMember>()?.RecalculateStatsServer(false);
            int frostfire = source.SkillLevel("mage.frostfire");
            if (frostfire > 0 && BurnStacks > 0)
            {
                int stored = BurnStacks;
                burnClock.Clear();
                burnStacks.Value = 0;
                burnSource.Value = ulong.MaxValue;
                SkillDefinition skill = SkillCatalog.Current.Find("mage.frostfire");
                SkillTargets.Damage(
                    source,
                    NetworkObject,
                    new DamageResult(
                        stored * skill.Number("damagePerBurn", frostfire),
                        DamageKind.Magic,
                        false,
                        DamageSource.Skill,
                        false,
                        0f,
                        skill.id
                    ),
                    source.Epoch
                );
            }
        }

        /// <summary>
        /// Unlike poison and bleed, burn life lost is counted here on the server, from the drop in
        /// health.
        /// </summary>
        private void BurnLoss(int stacks)
        {
            if (!CombatUnits.HostileEffectsAllowed(this))
                return;
            int before = CombatUnits.Health(this);
            LoseLifeServer(
                stacks
                    * StatusAdjusted(
                        SkillCatalog.Current.Data.mage.burnDamagePerStack,
                        "burningResistance"
                    ),
                LifeLossKind.Burn
            );
            BurnLifeLost += Mathf.Max(0, before - CombatUnits.Health(this));
        }

        /// <summary>
        /// Does the same as BurnServer but takes a raw source id and a room, and also requires the
        /// combat phase.
        /// </summary>
        public void BurnGoblinServer(
            NetworkRoom room,
            ulong sourceId,
            int stacks
        )
        {
            if (
                !IsServer
                || BlocksNewDebuffs
                || stacks <= 0
                || CombatUnits.Health(this) <= 0
                || room != CombatUnits.Room(this)
                || room.Phase != RoomPhase.Combat
            )
                return;
            MageSettings settings = SkillCatalog.Current.Data.mage;
            double now = NetworkManager.ServerTime.Time;
            burnClock.Advance(now, BurnLoss);
            if (CombatUnits.Health(this) <= 0)
                return;
            burnSource.Value = sourceId;
            burnClock.Add(
                stacks,
                now,
                settings.burnTickSeconds,
                StatusAdjusted(
                    settings.stackDecaySeconds,
                    "burningResistance"
                )
            );
            burnStacks.Value = burnClock.Stacks;
        }

        /// <summary>
        /// Frost loses one stack per frostDecay seconds. The interval is set only when stacks rise
        /// from zero.
        /// </summary>
        private double nextFrostDecay;
        private float frostDecay;
        /// <summary>
        /// Removes one frost stack for each interval that has passed. For example, with a decay of
        /// 2, the next decay at 50 and now at 53.5, it removes stacks at 50 and 52, leaving the
        /// next decay at 54. Stats are recalculated only if the count changed.
        /// </summary>
        private void TickMageAilments(double now)
        {
            burnClock.Advance(now, BurnLoss);
            burnStacks.Value = burnClock.Stacks;
            int before = FrostStacks;
            while (FrostStacks > 0 && nextFrostDecay <= now + 1e-8)
            {
                frostStacks.Value--;
                nextFrostDecay += frostDecay;
            }
            if (before != FrostStacks)
                GetComponent<RoomMember>()?.RecalculateStatsServer(false);
        }

        /// <summary>
        /// Clears burn, its source, and frost, recalculating stats only if frost had been active.
        /// </summary>
        private void ClearMageAilments()
        {
            burnClock.Clear();
            burnStacks.Value = 0;
            burnSource.Value = ulong.MaxValue;
            bool frosty = FrostStacks > 0;
            frostStacks.Value = 0;
            nextFrostDecay = 0d;
            if (frosty)
                GetComponent<RoomMember>()?.RecalculateStatsServer(false);
        }
    }
}
