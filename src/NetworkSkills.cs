/*
 * Runs one player's class skills (warrior, hunter, mage and priest) and their carried enchantment
 * effects on the server, and turns the owner's mouse and keyboard input into cast requests. On the
 * owning client, Update polls action buttons, builds aim previews and calls Cast, which sends
 * CastRpc with a sequence number and the member epoch. The server checks the sender, freshness,
 * epoch, equip state, rank, cooldown and target, runs the skill, and records its cooldown in the
 * gate and in the replicated readyTimes list. Every server Update then advances equipment clocks,
 * passive timers, queued extra strikes, mage channels and expanding priest and mage areas. Clients
 * compare replicated end times with server time to draw rings, trails and countdowns, while hooks
 * such as OnAttackDealt, OnAttackReceived, AbsorbServer and ResolveHealthLossServer feed rage,
 * bloodthirst, shields and last stand.
 */
using System.Linq;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

// 技能网络同步与输入编排；倒计时用各端共享的服务器时间估算。
namespace LabScavs
{
    /// <summary>
    /// Expects RoomMember, NetworkPlayer and usually NetworkControl on the same object; member and
    /// player are cached in OnNetworkSpawn, and most server paths use them without null checks.
    /// </summary>
    public sealed class NetworkSkills : NetworkBehaviour
    {
        /// <summary>
        /// Weapon, armor and accessory instance ids joined with "/"; when this changes, every
        /// periodic equipment clock is discarded.
        /// </summary>
        private string equipmentSignature;
        /// <summary>
        /// Clocks are keyed by position in the array of carried effects, not by enchantment id, so
        /// they are only valid while the signature and epoch stay the same.
        /// </summary>
        private readonly Dictionary<int, EquipmentPeriodicClock> equipmentClocks =
            new Dictionary<int, EquipmentPeriodicClock>();
        /// <summary>
        /// Starts at -1 so that the first combat tick sees a mismatch and captures the current
        /// epoch.
        /// </summary>
        private int equipmentEpoch = -1;

        [SerializeField] private GameObject hunterAreaPrefab;
        [SerializeField] private GameObject houndPrefab;
        /// <summary>
        /// Server time when the hunter last moved; steady aim needs a continuous stationary stretch
        /// measured from here.
        /// </summary>
        private double stationarySince;
        /// <summary>
        /// Position the horizontal movement test compares against; it is reset to the current
        /// position whenever movement or a dash is seen.
        /// </summary>
        private Vector3 stationaryAnchor;
        private bool stationaryInitialized;
        private GameObject aimRing;
        private GameObject runOutline;
        /// <summary>
        /// Replicated hunter states; the stat bonuses in AddHunterBonus read them, so each change
        /// is followed by RecalculateStatsServer.
        /// </summary>
        private readonly NetworkVariable<bool> aimActive = new NetworkVariable<bool>();
        private readonly NetworkVariable<bool> solitaryActive = new NetworkVariable<bool>();
        /// <summary>
        /// Server-time deadlines; writing 0 ends them, and clients compute the remaining time
        /// against server time.
        /// </summary>
        private readonly NetworkVariable<double> longshotEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<double> runFlashEnd = new NetworkVariable<double>();

        /// <summary>
        /// Rank captured at channel start, so later rank changes do not change the running flame
        /// jet or blizzard.
        /// </summary>
        private int channelRank;
        /// <summary>
        /// Index of the next channel tick; tick n is due at channelStart + n * tickSeconds.
        /// </summary>
        private int channelNext;
        private double channelStart;
        /// <summary>
        /// Destination chosen when arcane warp is cast; it is resolved to a standable point only
        /// when the delay runs out.
        /// </summary>
        private Vector3 warpPoint;
        /// <summary>
        /// Damage event of the innermost open MagicScope, or null outside any scope;
        /// OnMagicDamageDealt uses it to share one thermal-sense decision across the hits of one
        /// event.
        /// </summary>
        private MageDamageEvent magicEvent;
        private GameObject manaBubble;
        private GameObject channelRing;
        /// <summary>
        /// Channel code the client last drew a ring for; the ring is rebuilt only when the
        /// replicated code differs.
        /// </summary>
        private int visualChannel;
        /// <summary>
        /// Channel codes: 0 idle, 1 arcane warp waiting, 2 flame jet, 3 blizzard, as set in
        /// CastMage.
        /// </summary>
        private readonly NetworkVariable<int> mageChannel = new NetworkVariable<int>();
        private readonly NetworkVariable<double> mageChannelEnd = new NetworkVariable<double>();
        /// <summary>
        /// Server-only list of fireballs and arcane blasts that are still travelling;
        /// TickMageActions resolves and removes them.
        /// </summary>
        private readonly List<MageArea> mageAreas = new List<MageArea>();
        /// <summary>
        /// Replicated mana, kept between 0 and MaxMana by the clamps and by RestoreManaServer.
        /// </summary>
        private readonly NetworkVariable<int> mana = new NetworkVariable<int>();
        private readonly NetworkVariable<double> manaShieldEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<bool> manaShieldDebuffs = new NetworkVariable<bool>();

        /// <summary>
        /// Blade storm schedule: the hits are spread over stormDuration starting at stormStart, and
        /// stormHits set to 0 means no storm is running.
        /// </summary>
        private double stormStart;
        private int stormHits;
        private int stormNext;
        private int stormEpoch;
        /// <summary>
        /// Whirlwind rank reused for every storm hit.
        /// </summary>
        private int stormWhirlLevel;
        private float stormDuration;
        private bool stormInterruptible;
        private GameObject rageRing;
        private GameObject stormRing;
        private TrailRenderer rushTrail;
        /// <summary>
        /// Position from the previous visual frame; the rush trail emits only when the character
        /// moved since then.
        /// </summary>
        private Vector3 lastVisualPosition;
        private readonly NetworkVariable<float> rage = new NetworkVariable<float>();
        private readonly NetworkVariable<double> rageEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<double> rushEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<double> stormEnd = new NetworkVariable<double>();
        /// <summary>
        /// Move speed multiplier added while rush lasts; TickPassives zeroes it once rushEnd has
        /// passed.
        /// </summary>
        private readonly NetworkVariable<float> rushBonus = new NetworkVariable<float>();

        /// <summary>
        /// Server time of the next prayer mana restore; 0 means the timer is not armed.
        /// </summary>
        private double prayerNextRestore;
        private int prayerLevel;
        /// <summary>
        /// Set once prayer has actually restored mana, and only then does breaking prayer start its
        /// cooldown.
        /// </summary>
        private bool prayerHasRestored;
        private bool priestInitialized;
        /// <summary>
        /// Last result of SamplePriestMovement, taken at the fixed physics step and read by
        /// TickPriest.
        /// </summary>
        private bool priestMoving;
        private Vector3 priestAnchor;
        private GameObject prayerRing;
        private GameObject beaconCross;
        /// <summary>
        /// Incremented per priest area, so the sanctuary blessings of each area can be removed by
        /// their own token.
        /// </summary>
        private int priestAreaToken;
        private readonly NetworkVariable<bool> prayerActive = new NetworkVariable<bool>();
        private readonly NetworkVariable<bool> beaconActive = new NetworkVariable<bool>();
        private readonly List<PriestArea> priestAreas = new List<PriestArea>();

        [SerializeField] private GameObject spearPrefab;
        private RoomMember member;
        private NetworkPlayer player;
        /// <summary>
        /// One ready time per catalog skill, indexed by RoomMember.SkillIndex; the server fills it
        /// on spawn and writes it on every cooldown, and clients read it through Remaining.
        /// </summary>
        private NetworkList<double> readyTimes;
        /// <summary>
        /// Client-side counter, incremented on each Cast and sent with the request; the server
        /// passes it to gate.Fresh.
        /// </summary>
        private uint sequence;
        /// <summary>
        /// True when the pending hold began with a mouse click, so the release is read from the
        /// left button instead of the bound key.
        /// </summary>
        private bool mouseHeld;
        /// <summary>
        /// True while the left button belongs to the HUD or to UI controls; it stays set until the
        /// button is released or focus is lost.
        /// </summary>
        private bool primaryCaptured;
        private Vector2 dragStart;
        private bool dragMoved;
        /// <summary>
        /// Aim point found at zero height offset, used for ground skills and target picking.
        /// </summary>
        private Vector3 mouseWorld;
        /// <summary>
        /// Aim point found at attack height, used for direction-based aiming.
        /// </summary>
        private Vector3 directionalWorld;
        /// <summary>
        /// Target currently highlighted for a pending targeted skill; Release sends its id.
        /// </summary>
        private NetworkObject preview;
        private GameObject bubble;
        private GameObject highlight;
        private GameObject freePreview;
        private GameObject groundRangePreview;
        private GameObject convertedPreview;
        private readonly NetworkVariable<float> shield = new NetworkVariable<float>();
        private readonly NetworkVariable<double> shieldEnd = new NetworkVariable<double>();
        private readonly NetworkVariable<int> casts = new NetworkVariable<int>();
        private readonly NetworkVariable<int> rejected = new NetworkVariable<int>();
        /// <summary>
        /// Cooldowns and request freshness; the server checks it before each cast and passive, and
        /// readyTimes mirrors it.
        /// </summary>
        private readonly SkillCastGate gate = new SkillCastGate();
        /// <summary>
        /// Stacked shield-wall layers; Total and LastExpiry feed the replicated shield values each
        /// server frame.
        /// </summary>
        private readonly ShieldLayers layers = new ShieldLayers();
        /// <summary>
        /// Slot being held for aiming; Pending is negative when nothing is held.
        /// </summary>
        private readonly SkillHold hold = new SkillHold();
        /// <summary>
        /// Epoch the input state belongs to; a different member epoch cancels any held aim.
        /// </summary>
        private int inputEpoch = -1;

        private GameObject lastStandRing;
        private readonly NetworkVariable<int> surgeCount = new NetworkVariable<int>();
        private readonly NetworkVariable<int> extraAttacks = new NetworkVariable<int>();
        private readonly NetworkVariable<bool> lastStandUsed = new NetworkVariable<bool>();
        private readonly NetworkVariable<double> lastStandEnd = new NetworkVariable<double>();
        /// <summary>
        /// Counts weapon attacks toward the next attack-surge trigger.
        /// </summary>
        private readonly AttackSurgeCycle surgeCycle = new AttackSurgeCycle();
        /// <summary>
        /// Last-stand state: whether it was used and how long the immunity lasts.
        /// </summary>
        private readonly LastStandLife lastStandLife = new LastStandLife();
        /// <summary>
        /// Extra strikes waiting for their due time; whirlwind entries carry a positive
        /// WhirlwindRank, weapon entries carry 0.
        /// </summary>
        private readonly List<ExtraStrike> extraStrikes = new List<ExtraStrike>();

        /// <summary>
        /// Drops only queued weapon extra strikes and leaves queued whirlwind strikes in place.
        /// </summary>
        public void CancelPendingWeaponAttacksServer()
        {
            if (IsServer) extraStrikes.RemoveAll(s => s.WhirlwindRank == 0);
        }

        /// <summary>
        /// Values outside 0..MaxMana are clamped, so a negative value stores 0.
        /// </summary>
        public void SetDungeonManaServer(int value)
        {
            if (IsServer) mana.Value = Mathf.Clamp(value, 0, MaxMana);
        }
        /// <summary>
        /// Clears all periodic clocks; TickEquipmentServer rebuilds them and captures the signature
        /// and epoch on its next combat tick.
        /// </summary>
        public void ResetEquipmentTimers()
        {
            equipmentClocks.Clear();
            equipmentSignature = null;
            equipmentEpoch = -1;
        }

        /// <summary>
        /// Runs every server Update; outside combat, or when the member is dead, the clocks are
        /// reset so periodic effects start over on the next fight.
        /// </summary>
        void TickEquipmentServer()
        {
            if (!IsServer || member.Room?.Phase != RoomPhase.Combat
                || member.Health <= 0)
            {
                ResetEquipmentTimers();
                return;
            }

            var profile = member.Character;
            // A built signature is never null, so the first tick after a reset always differs from
            // the cleared field and captures the current values.
            string signature = profile.weaponInstance + "/" + profile.armorInstance +
                               "/" + profile.accessoryInstance;
            if (signature != equipmentSignature || equipmentEpoch != member.Epoch)
            {
                ResetEquipmentTimers();
                equipmentSignature = signature;
                equipmentEpoch = member.Epoch;
            }

            double now = NetworkManager.ServerTime.Time;
            // Copied to an array so that each index, and the clock stored under it, stays the same
            // for this pass.
            var effects = EquipmentEffects.Carried(profile).ToArray();
            for (int index = 0; index < effects.Length; index++)
            {
                var enchantment = effects[index];
                string effect = EquipmentGeneration.Current.Enchantments.Find(
                    enchantment.id).effect;
                bool heal = effect == "periodic-heal";
                bool mana = effect == "periodic-mana";
                // Only periodic heal and periodic mana effects have clocks; other carried effects
                // are skipped here.
                if (!heal && !mana) continue;
                // Clocks are created the first time an index is seen, then kept until the next
                // reset.
                if (!equipmentClocks.TryGetValue(index, out var clock))
                    equipmentClocks[index] = clock = new EquipmentPeriodicClock();
                // belowMaximum is true while the restored resource is below its maximum, and the
                // clock uses it to decide whether to fire.
                bool belowMaximum = heal
                    ? member.Health < member.MaxHealth
                    : Mana < MaxMana;
                // Tick decides from the current time, the interval parameter and belowMaximum
                // whether this effect fires now; when it does not, nothing is restored.
                if (!clock.Tick(now,
                        EquipmentCombatRules.Parameter(enchantment, "interval"),
                        belowMaximum))
                    continue;
                if (heal)
                    member.ApplyServerHealing(member,
                        EquipmentCombatRules.Parameter(enchantment, "heal"),
                        member.Epoch, "enchantment." + enchantment.id);
                else RestoreManaServer(
                    EquipmentCombatRules.Parameter(enchantment, "mana"));
            }
        }

        /// <summary>
        /// Called once per attack action, for example from HitWhirlwind; each
        /// "attack-self-loss-and-stat" enchantment takes selfHealthLoss from the member and records
        /// the amount ApplyServerLifeLoss reports as self-inflicted combat loss.
        /// </summary>
        public void EquipmentAttackActionServer()
        {
            if (!IsServer || member == null || !member.CanAct(member.Epoch)) return;
            foreach (var enchantment in EquipmentCombatRules.Effects(
                         member.Character, "attack-self-loss-and-stat"))
            {
                member.Room.RecordCombatLifeLossServer(member, member,
                    "enchantment." + enchantment.id,
                    member.ApplyServerLifeLoss(EquipmentCombatRules.Parameter(
                        enchantment, "selfHealthLoss")));
            }
        }
        /// <summary>
        /// Rolls the on-hit enchantments carried by the attacker against one victim; without a
        /// NetworkControl on the victim nothing is applied.
        /// </summary>
        void ApplyEquipmentHitServer(Collider target)
        {
            var control = target != null ? target.GetComponent<NetworkControl>() : null;
            if (control == null) return;
            foreach (var enchantment in EquipmentEffects.Carried(member.Character))
            {
                string effect = EquipmentGeneration.Current.Enchantments.Find(
                    enchantment.id).effect;
                if (effect != "attack-apply-burning"
                    && effect != "attack-apply-frost"
                    && effect != "attack-apply-poison"
                    && effect != "attack-apply-bleeding")
                    continue;
                // triggerChance is a percentage: Random.value * 100 lies in 0..100, so a chance of
                // 25 fires when the roll is below 25, about one hit in four, and a chance of 0
                // never fires.
                if (Random.value * 100f >= EquipmentCombatRules.Parameter(
                        enchantment, "triggerChance"))
                    continue;
                // Burn and frost are given the member as source and a stack count; poison takes
                // only a layer count and bleeding a duration.
                switch (effect)
                {
                    case "attack-apply-burning":
                        control.BurnServer(member, EquipmentCombatRules.Parameter(
                            enchantment, "stacks"));
                        break;
                    case "attack-apply-frost":
                        control.FrostServer(member, EquipmentCombatRules.Parameter(
                            enchantment, "stacks"));
                        break;
                    case "attack-apply-poison":
                        control.PoisonLayersServer(
                            EquipmentCombatRules.Parameter(enchantment, "stacks"));
                        break;
                    case "attack-apply-bleeding":
                        control.BleedDurationServer(
                            EquipmentCombatRules.Parameter(enchantment, "duration"));
                        break;
                }
            }
        }

        public bool AimActive => aimActive.Value;
        public bool SolitaryActive => solitaryActive.Value;
        /// <summary>
        /// Returns 0 before spawn; for example longshotEnd 105.0 at server time 102.5 gives 2.5.
        /// </summary>
        public float LongshotRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(longshotEnd.Value - NetworkManager.ServerTime.Time))
            : 0f;
        /// <summary>
        /// Longshot affects only projectile weapons, even while its timer runs.
        /// </summary>
        public bool LongshotAttacks => player != null
            && player.WeaponDefinition.IsProjectile && LongshotRemaining > 0f;
        /// <summary>
        /// True with either the warrior precision strike passive or any rank of hunter precision
        /// shooting.
        /// </summary>
        public bool RangedPrecision => Precision || Rank("hunter.precision-shooting") > 0;
        public float DashReduction => Value("hunter.shuttle", "dashReduction");
        public float RangedCriticalBonus =>
            Value("hunter.precision-shooting", "criticalChance");
        public float RangedRangeBonus =>
            LongshotRemaining > 0f ? Value("hunter.longshot", "rangeBonus") : 0f;
        public float DistanceDamageBonus =>
            LongshotRemaining > 0f ? Value("hunter.longshot", "damagePerDistance") : 0f;
        /// <summary>
        /// Falls back to GetComponent when member is not cached yet, for example when PassiveBonus
        /// runs before OnNetworkSpawn.
        /// </summary>
        int Rank(string id) => (member ?? GetComponent<RoomMember>()).SkillLevel(id);
        /// <summary>
        /// Gives 0 for skills the member does not own, so the bonus code can add Value results
        /// without checking ranks.
        /// </summary>
        float Value(string id, string key)
        {
            int rank = Rank(id);
            return rank <= 0 ? 0f : SkillCatalog.Current.Find(id).Number(key, rank);
        }
        public void ConfigureHunter(GameObject area, GameObject dog)
        { hunterAreaPrefab = area; houndPrefab = dog; }

        /// <summary>
        /// Adds hunter stat modifiers for PassiveBonus; aim perception counts only while aim is
        /// active, and the solitary attack bonus only while solitary hunt is active.
        /// </summary>
        void AddHunterBonus(StatModifiers bonus)
        {
            bonus.perception += Value("hunter.keen-eye", "perception")
                + (AimActive ? Value("hunter.aim", "perception") : 0f);
            bonus.agility += Value("hunter.pursuit", "agility");
            bonus.attack += SolitaryActive ? Value("hunter.solitary-hunt", "attack") : 0f;
        }
        /// <summary>
        /// Ends steady aim, starts its cooldown if the skill is still owned, and recalculates
        /// stats; it does nothing when aim is already off.
        /// </summary>
        void LoseAim(double now)
        {
            if (!AimActive) return;
            aimActive.Value = false;
            if (Rank("hunter.aim") > 0) Consume("hunter.aim", now, Rank("hunter.aim"));
            member.RecalculateStatsServer(false);
        }
        /// <summary>
        /// Server tick for steady aim, solitary hunt and longshot upkeep.
        /// </summary>
        void TickHunter(double now)
        {
            if (!stationaryInitialized)
            {
                stationaryAnchor = transform.position;
                stationarySince = now;
                stationaryInitialized = true;
            }
            // Only horizontal movement counts; the threshold of 0.000001 on the squared length is
            // 1 mm, so any step longer than that, or any dash, restarts the stationary timer and
            // drops aim.
            var offset = transform.position - stationaryAnchor;
            offset.y = 0f;
            if (offset.sqrMagnitude > 0.000001f || player.DashActive)
            {
                stationaryAnchor = transform.position;
                stationarySince = now;
                LoseAim(now);
            }
            int aim = Rank("hunter.aim");
            // Losing the aim rank switches aim off without starting a cooldown.
            if (aim <= 0)
            {
                if (AimActive)
                {
                    aimActive.Value = false;
                    member.RecalculateStatsServer(false);
                }
            }
            else if (!AimActive && member.CanAct(member.Epoch)
                && now - stationarySince >= Value("hunter.aim", "stationarySeconds")
                && gate.Available("hunter.aim", now))
            {
                aimActive.Value = true;
                member.RecalculateStatsServer(false);
            }

            // Active when no unit from CombatUnits.All other than this player has a body inside
            // the radius.
            bool solitary = Rank("hunter.solitary-hunt") > 0
                && !CombatUnits.All(member.Room).Any(target => target != NetworkObject
                    && CombatGeometry.InCircle(transform.position,
                        target.GetComponent<Collider>(),
                        Value("hunter.solitary-hunt", "radius")));
            if (solitary != SolitaryActive)
            {
                solitaryActive.Value = solitary;
                member.RecalculateStatsServer(false);
            }
            // Longshot ends at once if its rank is gone.
            if (Rank("hunter.longshot") <= 0) longshotEnd.Value = 0;
        }
        /// <summary>
        /// Server dash hook: cancels any mage channel, restarts the stationary timer and drops aim,
        /// refreshes the dash through shuttle, then tries a run-and-gun extra attack.
        /// </summary>
        public void OnDashServer()
        {
            if (!IsServer) return;
            CancelMageChannelServer();
            var now = NetworkManager.ServerTime.Time;
            stationarySince = now;
            stationaryAnchor = transform.position;
            LoseAim(now);
            int shuttle = Rank("hunter.shuttle");
            if (shuttle > 0 && gate.Available("hunter.shuttle", now))
            {
                player.RefreshDashServer();
                Consume("hunter.shuttle", now, shuttle);
            }
            int runAndGun = Rank("hunter.run-and-gun");
            // Run-and-gun is skipped while blade storm is running.
            if (runAndGun <= 0 || !gate.Available("hunter.run-and-gun", now) || StormActive) return;
            // When the member is taunted, only the taunter may be picked; if the taunter is not
            // eligible, no shot fires and no cooldown is used.
            var forced = GetComponent<NetworkControl>()?.TauntTarget;
            var eligible = SkillTargets.Enemies(member).Where(target =>
                CombatGeometry.InCircle(transform.position,
                    target.GetComponent<Collider>(), player.AttackRange)
                && (LongshotAttacks || SkillTargets.Visible(member, target)));
            // Otherwise the nearest body wins, and ties go to the lower network id so the choice
            // is deterministic.
            var selected = forced != null
                ? eligible.FirstOrDefault(target => target == forced.NetworkObject)
                : eligible.OrderBy(target => CombatGeometry.DistanceToBody(
                    transform.position, target.GetComponent<Collider>()))
                    .ThenBy(target => target.NetworkObjectId).FirstOrDefault();
            if (selected == null || !SkillAim.TryDirection(transform.position,
                    selected.transform.position, out var direction)) return;
            // A refused extra attack leaves the run-and-gun cooldown untouched.
            if (!player.ExtraAttackServer(direction, selected,
                    member.Epoch, player.DirectedAttack)) return;
            // Counts as a weapon attack, so it also advances attack surge.
            WeaponAttackStartedServer(direction, selected,
                member.Epoch, player.DirectedAttack);
            Consume("hunter.run-and-gun", now, runAndGun);
            runFlashEnd.Value = now + SkillCatalog.Current.Data.presentation.hunterFlashSeconds;
        }
        /// <summary>
        /// Rolls bleeding shot for a hit; the chance is a 0..1 fraction compared with Random.value,
        /// and the rank is passed as the bleed strength.
        /// </summary>
        void ApplyBleeding(Collider victim)
        {
            int rank = Rank("hunter.bleeding-shot");
            if (rank <= 0 || victim == null || Random.value >=
                SkillCatalog.Current.Find("hunter.bleeding-shot").Number("chance", rank))
                return;
            victim.GetComponent<NetworkControl>()?.BleedServer(rank);
        }
        /// <summary>
        /// Turns off every hunter state, and stats are recalculated only if aim or solitary was on.
        /// </summary>
        void ClearHunter()
        {
            bool changed = AimActive || SolitaryActive;
            aimActive.Value = solitaryActive.Value = false;
            longshotEnd.Value = runFlashEnd.Value = 0d;
            stationaryInitialized = false;
            if (changed) member.RecalculateStatsServer(false);
        }

        /// <summary>
        /// Projects the mouse to the player's height and checks a ground target under one of three
        /// rule sets; NaN or infinite input is always rejected.
        /// </summary>
        public bool GroundPosition(SkillDefinition skill, int rank, Vector3 mouse,
            out Vector3 position)
        {
            position = mouse;
            position.y = transform.position.y;
            if (float.IsNaN(mouse.x) || float.IsNaN(mouse.y) || float.IsNaN(mouse.z)
                || float.IsInfinity(mouse.x) || float.IsInfinity(mouse.y)
                || float.IsInfinity(mouse.z)) return false;
            var offset = position - transform.position;
            float distance = offset.magnitude;
            // Priest ground skills need a point within Range, on ground, and with no water below:
            // a ray from attack height down to 0.1 below the player's height is tested against the
            // water mask, triggers included.
            if (PriestSkills.Ground(skill.id))
                return distance <= Range(skill, rank)
                    && MageGeometry.GroundPoint(member, position)
                    && !Physics.Raycast(position + Vector3.up * player.Tuning.attackHeight,
                        Vector3.down, player.Tuning.attackHeight + 0.1f, DashWaterTraversal.WaterMask,
                        QueryTriggerInteraction.Collide);
            // Arcane warp skips the ground test here because TickMageActions later moves the point
            // to the nearest standable spot.
            if (MageSkills.Ground(skill.id))
                return distance <= Range(skill, rank)
                    && (skill.id == "mage.arcane-warp"
                        || MageGeometry.GroundPoint(member, position));
            // Other ground skills use the raw catalog range, not Range, so perception bonuses do
            // not apply.
            if (distance > skill.Number("range", rank)) return false;
            // Arrow Rain keeps its configured cast range over geometry.
            return skill.id == "hunter.arrow-rain" || distance <= 0.0001f
                || SkillTargets.WallDistance(member, offset, distance) + 0.0001f >= distance;
        }
        /// <summary>
        /// Returns false for any id that is not a hunter skill, so the CastRpc default branch can
        /// try the mage and priest handlers next.
        /// </summary>
        bool CastHunter(SkillDefinition skill, int rank, Vector3 mouse,
            Vector3 direction, NetworkObject enemy)
        {
            double now = NetworkManager.ServerTime.Time;
            switch (skill.id)
            {
                case "hunter.longshot":
                    longshotEnd.Value = now + skill.Number("duration", rank);
                    return true;
                // Both skills spawn the same area prefab; the bool marks the bear trap.
                case "hunter.arrow-rain":
                case "hunter.bear-trap":
                    if (!GroundPosition(skill, rank, mouse, out var point)) return false;
                    var area = Instantiate(hunterAreaPrefab, point, Quaternion.identity);
                    area.GetComponent<NetworkHunterArea>().Initialize(member, rank,
                        skill.id == "hunter.bear-trap");
                    SpawnInRoom(area);
                    return true;
                // The spawn offset is cut short by walls and then by the hound's body radius; for
                // example, spawnOffset 2 with a wall at 1.2 and bodyRadius 0.5 places the hound
                // 0.7 along the aim, and the result is never below 0.
                case "hunter.bloodhound":
                    var aim = player.Aim;
                    float floatingOffset = Mathf.Min(skill.Number("spawnOffset", rank),
                        SkillTargets.WallDistance(member, aim,
                            skill.Number("spawnOffset", rank)));
                    var dog = Instantiate(houndPrefab, transform.position + aim
                        * Mathf.Max(0f, floatingOffset - skill.Number("bodyRadius", rank)),
                        Quaternion.LookRotation(aim));
                    dog.GetComponent<NetworkHound>().Initialize(member, rank);
                    SpawnInRoom(dog);
                    return true;
                case "hunter.cloud-arrow":
                case "hunter.heavy-bolt":
                case "hunter.poison-dart":
                    // With a target, the direction is aimed at it; without one, the direction
                    // validated in CastRpc is used.
                    if (enemy != null && !SkillAim.TryDirection(transform.position,
                            enemy.transform.position, out direction)) return false;
                    var spear = Instantiate(spearPrefab, transform.position + Vector3.up
                        * player.Tuning.attackHeight, Quaternion.LookRotation(direction));
                    // Cloud arrow scales with attack, heavy bolt deals fixed damage, and poison
                    // dart carries 0 damage, so its effect comes only through ConfigureHunter.
                    float attack = skill.id == "hunter.cloud-arrow"
                        ? member.Stats.attack * skill.Number("attackMultiplier", rank)
                        : skill.id == "hunter.heavy-bolt" ? skill.Number("damage", rank) : 0f;
                    spear.GetComponent<NetworkArrow>().Launch(player.Tuning, direction, member,
                        member.Epoch, new DamageResult(attack, DamageKind.Physical, false, DamageSource.Skill, false, 0f, skill.id),
                        skill.Number("range", rank), skill.Number("projectileSpeed", rank), enemy,
                        skill.id == "hunter.cloud-arrow"
                            ? skill.Number("width", rank) * 0.5f : player.Tuning.arrowRadius,
                        skill.targetMode == "指向性");
                    spear.GetComponent<NetworkArrow>().ConfigureHunter(skill.id, rank);
                    SpawnInRoom(spear);
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Scopes the object to the member's room before Spawn, so the room filter is in place when
        /// the object first replicates.
        /// </summary>
        void SpawnInRoom(GameObject obj)
        {
            var networkObject = obj.GetComponent<NetworkObject>();
            FindFirstObjectByType<RoomDirectory>().Scope(networkObject, member.Room.Code);
            networkObject.Spawn();
        }
        /// <summary>
        /// Client visuals for hunter states: rings are created on first use and then only shown or
        /// hidden.
        /// </summary>
        void HunterVisuals(bool active)
        {
            if (active && AimActive && aimRing == null)
            {
                aimRing = HunterVisualsHelper.Ring("Steady aim",
                    SkillCatalog.Current.Data.presentation.rageRadius);
                aimRing.transform.SetParent(transform, false);
            }
            if (aimRing != null) aimRing.SetActive(active && AimActive);
            bool flash = active && NetworkManager.ServerTime.Time < runFlashEnd.Value;
            if (flash && runOutline == null)
            {
                runOutline = HunterVisualsHelper.Outline(
                    GetComponent<CharacterController>());
                runOutline.transform.SetParent(transform, false);
            }
            if (runOutline != null)
            {
                runOutline.SetActive(flash);
                if (Camera.main != null)
                {
                    // The outline faces the camera around the vertical axis; a camera straight
                    // overhead leaves the rotation as it is.
                    var direction = Camera.main.transform.position - transform.position;
                    direction.y = 0f;
                    if (direction.sqrMagnitude > 0f)
                        runOutline.transform.rotation = Quaternion.LookRotation(direction);
                }
            }
        }

        public int MageChannel => mageChannel.Value;
        public bool MageBusy => MageChannel != 0;
        /// <summary>
        /// Warp waiting and flame jet lock movement; a blizzard channel leaves the caster free to
        /// move.
        /// </summary>
        public bool MageMovementBlocked => MageChannel == 1 || MageChannel == 2;
        public bool MageWarpWaiting => MageChannel == 1;
        public float MageChannelRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(mageChannelEnd.Value - NetworkManager.ServerTime.Time))
            : 0f;

        /// <summary>
        /// Ends any channel and its timer without refunding mana.
        /// </summary>
        public void CancelMageChannelServer()
        {
            if (!IsServer) return;
            mageChannel.Value = 0;
            mageChannelEnd.Value = 0d;
        }
        /// <summary>
        /// Does nothing when the target is missing or has no usable direction; the bolt carries 0
        /// damage and ConfigureMage sets what its hit does.
        /// </summary>
        void LaunchMageProjectile(SkillDefinition skill, int rank, NetworkObject target)
        {
            if (target == null || !SkillAim.TryDirection(transform.position,
                    target.transform.position, out var direction)) return;
            var bolt = Instantiate(spearPrefab, transform.position + Vector3.up
                * player.Tuning.attackHeight, Quaternion.LookRotation(direction));
            var arrow = bolt.GetComponent<NetworkArrow>();
            arrow.Launch(player.Tuning, direction, member, member.Epoch,
                new DamageResult(0f, DamageKind.Magic, false, DamageSource.Skill, false, 0f, skill.id),
                Range(skill, rank), skill.Number("projectileSpeed", rank), target,
                -1f, true, skill.Number("lifetime", rank));
            arrow.ConfigureMage(skill.id, rank);
            SpawnInRoom(bolt);
        }
        /// <summary>
        /// Applies a mage projectile hit, but only while the epoch is current and the target is
        /// still an enemy.
        /// </summary>
        public void HitMageProjectile(string id, int rank, NetworkObject target, int epoch)
        {
            if (!IsServer || !member.CanAct(epoch) || target == null
                || !SkillTargets.Enemies(member).Contains(target)) return;
            var skill = SkillCatalog.Current.Find(id);
            var control = target.GetComponent<NetworkControl>();
            using (BeginMagicEvent())
            {
                float amount = id == "mage.ignite" ? 0f : skill.Number("damage", rank);
                // Ice lance adds frostDamage only when the target already has frost stacks.
                if (id == "mage.ice-lance" && control != null && control.FrostStacks > 0)
                    amount += skill.Number("frostDamage", rank);
                if (amount > 0f)
                    SkillTargets.Damage(member, target,
                        new DamageResult(amount, DamageKind.Magic, false, DamageSource.Skill, false, 0f, skill.id), epoch);
                if (id == "mage.ignite") control?.BurnServer(member,
                    (int)skill.Number("stacks", rank));
                // Frost needs a NetworkControl; the early return stops the frost call from running
                // without one.
                if (id == "mage.frost" && control == null) return;
                if (id == "mage.frost") control.FrostServer(member,
                    (int)skill.Number("stacks", rank));
            }
        }
        /// <summary>
        /// Validates and runs a mage active; mana is taken before the switch and given back in the
        /// default case, so an id nobody handles costs nothing.
        /// </summary>
        bool CastMage(SkillDefinition skill, int rank, Vector3 mouse,
            Vector3 direction, NetworkObject enemy)
        {
            if (!MageSkills.IsMage(skill.id) || skill.type != "主动" || MageBusy
                || GetComponent<NetworkControl>()?.BeingKnockedBack == true) return false;
            // The cost is truncated to an int, so 12.7 becomes 12.
            int cost = (int)skill.Number("manaCost", rank);
            // Rejects the cast when mana is short, or when arcane warp is attempted while rooted.
            if (Mana < cost || skill.id == "mage.arcane-warp"
                && GetComponent<NetworkControl>()?.Rooted == true) return false;
            var point = mouse;
            if (MageSkills.Ground(skill.id) && !GroundPosition(skill, rank, mouse, out point))
                return false;
            double now = NetworkManager.ServerTime.Time;
            mana.Value -= cost;
            switch (skill.id)
            {
                case "mage.arcane-missile":
                case "mage.ice-lance":
                    LaunchMageProjectile(skill, rank, enemy);
                    break;
                case "mage.mana-shield":
                    manaShieldEnd.Value = now + skill.Number("duration", rank);
                    manaShieldDebuffs.Value = skill.Number("blockDebuffs", rank) > 0f;
                    break;
                case "mage.arcane-warp":
                    warpPoint = point;
                    // Channel code 1: the player is stopped and the teleport happens once the
                    // delay has passed.
                    mageChannel.Value = 1;
                    channelStart = now;
                    mageChannelEnd.Value = now + skill.Number("delay", rank);
                    player.ServerStop();
                    break;
                case "mage.flame-jet":
                case "mage.blizzard":
                    mageChannel.Value = skill.id == "mage.flame-jet" ? 2 : 3;
                    channelRank = rank;
                    // The first tick fires at once below, so the next one is due at channelStart +
                    // tickSeconds.
                    channelNext = 1;
                    channelStart = now;
                    mageChannelEnd.Value = now + skill.Number("duration", rank);
                    if (skill.id == "mage.flame-jet")
                    {
                        player.ServerStop();
                        player.SetMageFacingServer(direction);
                    }
                    MageChannelTick(skill, rank);
                    break;
                case "mage.arcane-blast":
                case "mage.fireball":
                    // Fireball and arcane blast are resolved over time in TickMageActions; the RPC
                    // starts the visual now.
                    mageAreas.Add(new MageArea
                    {
                        Id = skill.id, Rank = rank, Epoch = member.Epoch,
                        Start = now, Origin = transform.position, Point = point, Direction = direction
                    });
                    MageEffectRpc(RoomMember.SkillIndex(skill.id),
                        transform.position, point, direction, rank, member.Epoch);
                    break;
                default:
                    mana.Value += cost;
                    return false;
            }
            return true;
        }
        /// <summary>
        /// One channel pulse: blizzard hits every enemy body in a circle around the caster, and
        /// flame jet hits visible bodies in a sector along player.Aim.
        /// </summary>
        void MageChannelTick(SkillDefinition skill, int rank)
        {
            using (BeginMagicEvent())
            foreach (var enemy in SkillTargets.Enemies(member).ToArray())
            {
                var body = enemy.GetComponent<Collider>();
                bool blizzard = skill.id == "mage.blizzard";
                bool hit = blizzard
                    ? CombatGeometry.InCircle(transform.position, body, skill.Number("radius", rank))
                    : CombatGeometry.InSector(transform.position, player.Aim, body,
                        skill.Number("range", rank), skill.Number("angle", rank))
                        && SkillTargets.Visible(member, enemy);
                if (!hit) continue;
                var control = enemy.GetComponent<NetworkControl>();
                // Blizzard damage counts frost stacks before this pulse adds more; for example,
                // damage 10, damagePerFrost 2 and 3 stacks give 16.
                float amount = skill.Number("damage", rank) + (blizzard
                    ? (control?.FrostStacks ?? 0) * skill.Number("damagePerFrost", rank) : 0f);
                SkillTargets.Damage(member, enemy,
                    new DamageResult(amount, DamageKind.Magic, false, DamageSource.Skill, false, 0f, skill.id),
                    member.Epoch);
                if (blizzard) control?.FrostServer(member, (int)skill.Number("stacks", rank));
                else control?.BurnServer(member, (int)skill.Number("stacks", rank));
            }
            MageEffectRpc(RoomMember.SkillIndex(skill.id), transform.position,
                transform.position, player.Aim, rank, member.Epoch);
        }
        /// <summary>
        /// Server tick for mage channels and travelling mage areas.
        /// </summary>
        void TickMageActions(double now)
        {
            if (MageBusy)
            {
                // A stun or knockback ends any channel at once.
                if (Stunned || GetComponent<NetworkControl>()?.BeingKnockedBack == true)
                    CancelMageChannelServer();
                else if (MageWarpWaiting && now >= mageChannelEnd.Value)
                {
                    // Warp moves the player to the nearest standable point to warpPoint; if the
                    // member cannot act or no point is found, the channel still ends and the mana
                    // stays spent.
                    if (member.CanAct(member.Epoch) && MageGeometry.NearestStandable(
                            GetComponent<CharacterController>(), warpPoint,
                            member.Room, out var destination))
                    {
                        var origin = transform.position;
                        player.ServerReset(destination);
                        MageEffectRpc(RoomMember.SkillIndex("mage.arcane-warp"), origin,
                            destination, Vector3.forward, Rank("mage.arcane-warp"), member.Epoch);
                    }
                    CancelMageChannelServer();
                }
                else if (mageChannel.Value == 2 || mageChannel.Value == 3)
                {
                    var skill = SkillCatalog.Current.Find(
                        mageChannel.Value == 2 ? "mage.flame-jet" : "mage.blizzard");
                    double tick = skill.Number("tickSeconds", channelRank);
                    double duration = skill.Number("duration", channelRank);
                    // Catches up every pulse that is due, within the duration; for example, tick
                    // 0.5 and duration 2 give pulses at 0, 0.5, 1.0, 1.5 and 2.0, and a 1.2 s gap
                    // between updates fires two at once. The small epsilon absorbs floating
                    // rounding.
                    while (channelNext * tick <= duration + 0.00000001
                        && channelStart + channelNext * tick <= now + 0.00000001)
                    {
                        channelNext++;
                        if (member.CanAct(member.Epoch)) MageChannelTick(skill, channelRank);
                        // Stops catching up if a pulse killed the caster or cancelled the channel.
                        if (member.Health <= 0 || !MageBusy) break;
                    }
                    if (now >= mageChannelEnd.Value) CancelMageChannelServer();
                }
            }
            // Loops over a snapshot so that areas can be removed inside the loop.
            foreach (var area in mageAreas.ToArray())
            {
                // Areas from an epoch the member can no longer act in are dropped without effect.
                if (!member.CanAct(area.Epoch)) { mageAreas.Remove(area); continue; }
                var skill = SkillCatalog.Current.Find(area.Id);
                float elapsed = (float)(now - area.Start);
                if (area.Id == "mage.fireball")
                {
                    // The fireball explodes once its front covers the distance to the target
                    // point; for example, 6 units at speed 12 takes 0.5 s. It then damages and
                    // burns every enemy in the radius that is visible from the point, once.
                    float front = elapsed * skill.Number("projectileSpeed", area.Rank)
                        + 0.0001f;
                    if (front < (area.Point - area.Origin).magnitude) continue;
                    using (BeginMagicEvent(area.Event))
                    foreach (var target in SkillTargets.Enemies(member).ToArray())
                    {
                        if (!CombatGeometry.InCircle(area.Point, target.GetComponent<Collider>(),
                                skill.Number("radius", area.Rank))
                            || !MageGeometry.VisibleFrom(member, area.Point, target))
                            continue;
                        SkillTargets.Damage(member, target, new DamageResult(skill.Number("damage", area.Rank),
                            DamageKind.Magic, false, DamageSource.Skill, false, 0f, area.Id), area.Epoch);
                        target.GetComponent<NetworkControl>()?.BurnServer(member,
                            (int)skill.Number("stacks", area.Rank));
                    }
                    MageEffectRpc(RoomMember.SkillIndex(area.Id), area.Point,
                        area.Point, Vector3.zero, area.Rank, member.Epoch);
                    mageAreas.Remove(area);
                    continue;
                }
                float range = skill.Number("range", area.Rank);
                // Arcane blast is a line that grows at projectileSpeed up to its range, and each
                // enemy is hit at most once through the Hit set.
                float front2 = Mathf.Min(range,
                        elapsed * skill.Number("projectileSpeed", area.Rank));
                var lateral = Vector3.Cross(Vector3.up, area.Direction);
                using (BeginMagicEvent(area.Event))
                foreach (var target in SkillTargets.Enemies(member).ToArray())
                {
                    var body = target.GetComponent<Collider>();
                    if (area.Hit.Contains(target.NetworkObjectId)
                        || !CombatGeometry.TryLineContact(area.Origin, area.Direction,
                            body, Mathf.Max(front2, 0.0001f),
                            skill.Number("width", area.Rank), out var contact)) continue;
                    // Bodies whose far edge is behind the front of the previous tick are skipped,
                    // so a target that steps into the line behind the front is not hit.
                    if (!CombatGeometry.TryFootprint(body, out var center, out var footprintRadius)
                        || Vector3.Dot(center - area.Origin,
                            area.Direction) + footprintRadius < area.PreviousFront) continue;
                    // The line of sight is checked from the point on the origin line at the
                    // contact's sideways offset, so walls are tested along the lane parallel to
                    // the blast.
                    var lane = area.Origin + lateral * Vector3.Dot(contact - area.Origin, lateral);
                    if (!MageGeometry.ClearLine(member, lane, contact, body)) continue;
                    area.Hit.Add(target.NetworkObjectId);
                    SkillTargets.Damage(member, target, new DamageResult(skill.Number("damage", area.Rank),
                        DamageKind.Magic, false, DamageSource.Skill, false, 0f, area.Id), area.Epoch);
                }
                area.PreviousFront = front2;
                // The area is removed once the front reaches full range.
                if (front2 >= range) mageAreas.Remove(area);
            }
        }
        /// <summary>
        /// Plays mage visuals on clients; it skips stale epochs and headless batch-mode processes.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        void MageEffectRpc(int index, Vector3 origin, Vector3 point,
            Vector3 direction, int rank, int epoch)
        {
            if (member.Room == null || member.Epoch != epoch || Application.isBatchMode) return;
            MageVisuals.Play(SkillCatalog.Current.Data.skills[index], rank, origin, point,
                direction, member);
        }

        public int Mana => mana.Value;
        /// <summary>
        /// Falls back to GetComponent when member is not cached; without stats the maximum is 0.
        /// </summary>
        public int MaxMana => (member ?? GetComponent<RoomMember>()).Stats?.maxMana ?? 0;
        public float ManaShieldRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(manaShieldEnd.Value - NetworkManager.ServerTime.Time))
            : 0f;
        public bool MagicImmune => ManaShieldRemaining > 0f;
        public bool BlocksNewDebuffs => MagicImmune && manaShieldDebuffs.Value;

        /// <summary>
        /// Pulls mana back into 0..MaxMana, for example after max mana drops.
        /// </summary>
        public void ClampManaServer()
        {
            if (IsServer) mana.Value = Mathf.Clamp(mana.Value, 0, MaxMana);
        }

        /// <summary>
        /// Returns the mana actually gained; for example, 45 of 50 with amount 10 gains 5. Clients,
        /// and non-positive amounts, gain 0.
        /// </summary>
        int RestoreManaServer(int amount)
        {
            if (!IsServer || amount <= 0) return 0;
            int before = Mana;
            mana.Value = Mathf.Min(MaxMana, Mana + amount);
            return Mana - before;
        }

        void AddMageBonus(StatModifiers bonus)
        {
            bonus.intelligence += Value("mage.arcane-wisdom", "intelligence");
            bonus.maxMana += Value("mage.mana-affinity", "maxMana");
        }
        /// <summary>
        /// Server tick for mage passives; mana affinity starts its cooldown only when it actually
        /// restored mana.
        /// </summary>
        void TickMagePassives(double now)
        {
            ClampManaServer();
            if (!member.CanAct(member.Epoch)) return;
            int rank = Rank("mage.mana-affinity");
            if (member.Room.Phase == RoomPhase.Combat && rank > 0 && Mana < MaxMana
                && gate.Available("mage.mana-affinity", now)
                && RestoreManaServer((int)Value("mage.mana-affinity", "manaRestore")) > 0)
                Consume("mage.mana-affinity", now, rank);
            if (Stunned) return;
            // Ignite and frost cast themselves at a random visible enemy in range, each on its own
            // cooldown; being stunned stops both.
            foreach (string id in new[] { "mage.ignite", "mage.frost" })
            {
                rank = Rank(id);
                if (rank <= 0 || !gate.Available(id, now)) continue;
                var skill = SkillCatalog.Current.Find(id);
                var targets = SkillTargets.Enemies(member).Where(t =>
                    CombatGeometry.InCircle(transform.position, t.GetComponent<Collider>(),
                        skill.Number("range", rank)) && SkillTargets.Visible(member, t)).ToArray();
                if (targets.Length <= 0) continue;
                LaunchMageProjectile(skill, rank, targets[Random.Range(0, targets.Length)]);
                Consume(id, now, rank);
            }
        }
        /// <summary>
        /// Returns the magic weapon bonus and starts its cooldown, or 0 when the skill is unowned,
        /// on cooldown, or the member cannot act.
        /// </summary>
        public float BeginEmpoweredAttackServer()
        {
            if (!IsServer || !member.CanAct(member.Epoch)) return 0f;
            int rank = Rank("mage.magic-weapon");
            double now = NetworkManager.ServerTime.Time;
            if (rank <= 0 || !gate.Available("mage.magic-weapon", now)) return 0f;
            float bonus = Value("mage.magic-weapon", "damage");
            Consume("mage.magic-weapon", now, rank);
            return bonus;
        }
        public DamageResult EmpowerAttack(DamageResult damage, float bonus)
        {
            // The bonus is multiplied by criticalDamage on a critical hit and the damage becomes
            // Magic; for example, raw 20, bonus 5 and a critical with criticalDamage 1.5 give
            // 27.5.
            return bonus <= 0f ? damage : new DamageResult(damage.RawAmount
                + bonus * (damage.Critical ? member.Stats.criticalDamage : 1f),
                DamageKind.Magic, damage.Critical, damage.Source, damage.IsSkill,
                damage.CriticalMultiplier, damage.StatisticsId);
        }
        /// <summary>
        /// State of one travelling fireball or arcane blast; PreviousFront and Hit carry the line
        /// sweep from tick to tick.
        /// </summary>
        sealed class MageArea
        {
            public string Id;
            public int Rank;
            public int Epoch;
            public double Start;
            public Vector3 Origin;
            public Vector3 Point;
            public Vector3 Direction;
            public float PreviousFront;
            public HashSet<ulong> Hit = new HashSet<ulong>();
            public MageDamageEvent Event = new MageDamageEvent();
        }
        /// <summary>
        /// Shared by every hit of one damage event, so thermal sense checks its cooldown once and
        /// restores mana once per event.
        /// </summary>
        public sealed class MageDamageEvent
        {
            public bool Decided;
            public bool Allowed;
            public bool Consumed;
        }
        /// <summary>
        /// Puts an event in place and puts the previous one back on dispose, so nested scopes
        /// unwind correctly.
        /// </summary>
        sealed class MagicScope : System.IDisposable
        {
            readonly NetworkSkills owner;
            readonly MageDamageEvent previous;
            public MagicScope(NetworkSkills owner, MageDamageEvent next)
            { this.owner = owner; previous = owner.magicEvent; owner.magicEvent = next; }
            public void Dispose() => owner.magicEvent = previous;
        }
        /// <summary>
        /// Without an event argument, each scope gets a fresh event.
        /// </summary>
        public System.IDisposable BeginMagicEvent(MageDamageEvent evt = null)
            => new MagicScope(this, evt ?? new MageDamageEvent());
        /// <summary>
        /// Thermal sense: magic damage that removed health from a burning enemy in range and in
        /// sight can restore mana and add burn.
        /// </summary>
        public void OnMagicDamageDealt(DamageResult damage,  int lost,
            Collider victim, int epoch)
        {
            if (!IsServer || damage.Kind != DamageKind.Magic || lost <= 0
                || victim == null || !member.CanAct(epoch)) return;
            var control = victim.GetComponent<NetworkControl>();
            int rank = Rank("mage.thermal-sense");
            if (rank <= 0 || control == null || control.BurnStacks <= 0
                || !CombatGeometry.InCircle(transform.position, victim,
                    Value("mage.thermal-sense", "range"))
                || !SkillTargets.Visible(member, victim.GetComponent<NetworkObject>()))
                return;
            // Outside any scope, every hit gets its own event and makes its own cooldown decision.
            var evt = magicEvent ?? new MageDamageEvent();
            double now = NetworkManager.ServerTime.Time;
            // The first qualifying hit in an event samples the cooldown, and later hits reuse that
            // answer even after Consume below, so every target of one blast gets burn.
            if (!evt.Decided)
            {
                evt.Decided = true;
                evt.Allowed = gate.Available("mage.thermal-sense", now);
            }
            if (!evt.Allowed) return;
            if (!evt.Consumed)
            {
                evt.Consumed = true;
                RestoreManaServer((int)Value("mage.thermal-sense", "manaRestore"));
                Consume("mage.thermal-sense", now, rank);
                MageEffectRpc(RoomMember.SkillIndex("mage.thermal-sense"), transform.position,
                    transform.position, Vector3.zero, rank, epoch);
            }
            // Burn is added on every allowed hit, while the mana restore and the visual happen
            // only once.
            control.BurnServer(member, (int)Value("mage.thermal-sense", "stacks"));
        }
        /// <summary>
        /// Client visuals for mana shield and channels; the channel ring is rebuilt only when the
        /// channel code changes.
        /// </summary>
        void MageStateVisuals(bool active)
        {
            if (active && MagicImmune && manaBubble == null)
                manaBubble = MageVisuals.Shield(transform);
            if (manaBubble != null) manaBubble.SetActive(active && MagicImmune);
            int channel = active ? MageChannel : 0;
            if (channel != visualChannel)
            {
                if (channelRing != null) Destroy(channelRing);
                channelRing = null;
                visualChannel = channel;
                // Only warp and blizzard draw a ring; flame jet has none.
                if (channel == 1 || channel == 3)
                {
                    string id = channel == 1 ? "mage.arcane-warp" : "mage.blizzard";
                    float radius = channel == 1
                        ? SkillCatalog.Current.Data.presentation.targetRadius
                        : Value(id, "radius");
                    channelRing = MageVisuals.Circle(transform.position, radius, id, 0f);
                    // World-space ground rings follow the local transform.
                    channelRing.transform.SetParent(transform, true);
                }
            }
        }
        void ClearMage()
        {
            // Mana carries over only in a dungeon while alive. Otherwise it is zeroed.
            if (member.Room?.Mode != GameMode.Dungeon || member.Health <= 0)
                mana.Value = 0;
            manaShieldEnd.Value = 0d;
            manaShieldDebuffs.Value = false;
            CancelMageChannelServer();
            mageAreas.Clear();
        }

        /// <summary>
        /// Warrior timers come from replicated server-time deadlines; before spawn they read as
        /// inactive or 0.
        /// </summary>
        public bool StormRingVisible => stormRing != null && stormRing.activeInHierarchy;
        public float Rage => rage.Value;
        public bool RushActive => IsSpawned && NetworkManager.ServerTime.Time < rushEnd.Value;
        public bool StormActive => IsSpawned && NetworkManager.ServerTime.Time < stormEnd.Value;
        public float RushRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(rushEnd.Value - NetworkManager.ServerTime.Time)) : 0f;
        public float RageRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(rageEnd.Value - NetworkManager.ServerTime.Time)) : 0f;
        public float StormRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(stormEnd.Value - NetworkManager.ServerTime.Time)) : 0f;
        public bool Precision => member != null
            && member.SkillLevel("warrior.precision-strike") > 0;
        public bool Stunned => GetComponent<NetworkControl>()?.Stunned == true;
        /// <summary>
        /// Precision strike turns spear throw into a "指向性" skill; every other skill keeps its
        /// catalog mode.
        /// </summary>
        public string TargetMode(SkillDefinition skill)
        {
            if (skill.id == "warrior.spear-throw" && Precision) return "指向性";
            return skill.targetMode;
        }
        /// <summary>
        /// Shield bash uses its radius; arcane missile and warp add perception, for example range 8
        /// plus perception 20 times perceptionRange 0.1 gives 10.
        /// </summary>
        public float Range(SkillDefinition skill, int level)
        {
            if (skill.id == "warrior.shield-bash")
                return skill.Number("radius", level);
            if (skill.id == "mage.arcane-missile" || skill.id == "mage.arcane-warp")
                return skill.Number("range", level)
                    + member.Stats.perception * skill.Number("perceptionRange", level);
            return skill.Number("range", level);
        }
        /// <summary>
        /// Combines warrior, rage, rush, hunter, mage and priest modifiers; member is set here
        /// because this may run before spawn.
        /// </summary>
        public StatModifiers PassiveBonus()
        {
            member = member ?? GetComponent<RoomMember>();
            var bonus = WarriorRules.Bonus(SkillCatalog.Current, member.OwnedRanks);
            // Attack grows linearly with current rage.
            int rank = member.SkillLevel("warrior.rage");
            if (rank > 0)
                bonus.attack += Rage * SkillCatalog.Current.Find("warrior.rage").Number("attackPerRage", rank);
            bonus.moveSpeedMultiplier += RushActive ? rushBonus.Value : 0f;
            AddHunterBonus(bonus);
            AddMageBonus(bonus);
            AddPriestBonus(bonus);
            return bonus;
        }

        /// <summary>
        /// Uses the member's current cooldown multiplier.
        /// </summary>
        void Consume(string id, double now, int rank)
        {
            ConsumeAtMultiplier(id, now, rank, member.Stats.skillCooldownMultiplier);
        }

        /// <summary>
        /// Also writes the ready time into readyTimes, so clients see the cooldown.
        /// </summary>
        void ConsumeAtMultiplier(string id, double now, int rank, float multiplier)
        {
            var skill = SkillCatalog.Current.Find(id);
            gate.Consume(id, now, skill.Number("cooldown", rank) * multiplier);
            readyTimes[RoomMember.SkillIndex(id)] = gate.ReadyAt(id);
        }

        /// <summary>
        /// Rage builds when the member loses health to an attack, at most once per rage cooldown,
        /// and may trigger rush.
        /// </summary>
        public void OnAttackReceived(DamageResult damage, int healthLost)
        {
            if (!IsServer || !damage.IsAttack || healthLost <= 0 || member.Health <= 0) return;
            int rank = member.SkillLevel("warrior.rage");
            var now = NetworkManager.ServerTime.Time;
            if (rank <= 0 || !gate.Available("warrior.rage", now)) return;
            var skill = SkillCatalog.Current.Find("warrior.rage");
            // An empty or expired rage pool restarts from 0 with a fresh timeout.
            if (rage.Value <= 0f || now >= rageEnd.Value)
            {
                rage.Value = 0f;
                rageEnd.Value = now + skill.Number("timeout", rank);
            }
            rage.Value += skill.Number("ragePerHit", rank);
            Consume(skill.id, now, rank);
            int rushRank = member.SkillLevel("warrior.rush");
            if (rushRank > 0 && gate.Available("warrior.rush", now))
            {
                var rush = SkillCatalog.Current.Find("warrior.rush");
                // Rush needs rage strictly above the threshold.
                if (rage.Value > rush.Number("rageThreshold", rushRank))
                {
                    rushBonus.Value = rush.Number("moveSpeed", rushRank);
                    rushEnd.Value = now + rush.Number("duration", rushRank);
                    Consume(rush.id, now, rushRank);
                }
            }
            member.RecalculateStatsServer(false);
        }

        /// <summary>
        /// Splits a hit into its main part and any extra magic part; for example, a physical hit
        /// losing 30 health with extraMagicLost 8 reports 22 for the main damage and 8 for the
        /// magic extra.
        /// </summary>
        public void OnAttackDealt(DamageResult damage, int healthLost,
            Collider victimBody, int epoch, DamageResult? extraMagic = null,
            int extraMagicLost = 0)
        {
            OnMagicDamageDealt(damage,
                damage.Kind == DamageKind.Magic ? healthLost : healthLost - extraMagicLost,
                victimBody, epoch);
            if (damage.Kind != DamageKind.Magic && extraMagic.HasValue)
                OnMagicDamageDealt(extraMagic.Value, extraMagicLost, victimBody, epoch);
            // Effects after this point need an attack with positive raw damage and a current
            // epoch.
            if (!IsServer || !damage.IsAttack || damage.RawAmount <= 0f
                || !member.CanAct(epoch)) return;
            ApplyEquipmentHitServer(victimBody);
            int rageRank = member.SkillLevel("warrior.rage");
            // Dealing a hit also extends existing rage.
            if (rageRank > 0 && rage.Value > 0f)
                rageEnd.Value = NetworkManager.ServerTime.Time
                    + SkillCatalog.Current.Find("warrior.rage").Number("timeout", rageRank);
            ApplyBleeding(victimBody);
            int rank = member.SkillLevel("warrior.bloodthirst");
            if (rank <= 0 || healthLost <= 0) return;
            var skill = SkillCatalog.Current.Find("warrior.bloodthirst");
            // Bloodthirst heals healthLost times lifeSteal; for example, 40 lost with lifeSteal
            // 0.1 heals 4. The range check is skipped when unlimitedRange is set.
            if (skill.Number("unlimitedRange", rank) > 0f
                || CombatGeometry.InCircle(transform.position, victimBody,
                    skill.Number("range", rank)))
                member.ApplyServerHealing(member, healthLost * skill.Number("lifeSteal", rank),
                    epoch, skill.id);
        }

        /// <summary>
        /// Without blade storm, whirlwind is a single skill hit with attack false; with it, the
        /// first storm hit is immediate and TickPassives schedules the rest.
        /// </summary>
        void StartWhirlwind(int rank, int epoch)
        {
            int storm = member.SkillLevel("warrior.blade-storm");
            if (storm <= 0) { HitWhirlwind(rank, epoch, false); return; }
            var skill = SkillCatalog.Current.Find("warrior.blade-storm");
            stormStart = NetworkManager.ServerTime.Time;
            stormDuration = skill.Number("duration", storm);
            stormEnd.Value = stormStart + stormDuration;
            stormHits = (int)skill.Number("hits", storm);
            stormNext = 1;
            stormEpoch = epoch;
            stormWhirlLevel = rank;
            stormInterruptible = skill.Number("interruptible", storm) > 0f;
            HitWhirlwind(rank, epoch, true);
        }

        /// <summary>
        /// Only an interruptible storm can be stopped, and stopping it also drops queued whirlwind
        /// extra strikes.
        /// </summary>
        public void InterruptStormServer()
        {
            if (!IsServer || !stormInterruptible) return;
            stormHits = 0;
            stormEnd.Value = 0d;
            extraStrikes.RemoveAll(strike => strike.WhirlwindRank > 0);
        }

        /// <summary>
        /// Taunts the chosen target, then adds threat to every live training dummy and goblin of
        /// the room that is in range and visible.
        /// </summary>
        void ApplyTaunt(SkillDefinition skill, int rank, NetworkObject target)
        {
            target.GetComponent<NetworkControl>()?.TauntServer(member,
                skill.Number("duration", rank));
            foreach (var dummy in FindObjectsByType<TrainingDummy>(
                         FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Dummies are checked against team rules only when the room has an NPC team.
                if (dummy.IsSpawned && dummy.Room == member.Room && dummy.Health > 0
                    && (!dummy.Room.NpcTeam.HasValue || RoomRules.CanDamage(
                        member.Team, dummy.Room.NpcTeam.Value))
                    && CombatGeometry.InCircle(transform.position,
                        dummy.GetComponent<Collider>(), skill.Number("threatRange", rank))
                    && SkillTargets.Visible(member, dummy.NetworkObject))
                    dummy.AddTauntThreatServer(member, skill.Number("threat", rank));
            }
            foreach (var goblin in FindObjectsByType<NetworkGoblin>(
                         FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!goblin.IsSpawned || goblin.Room != member.Room
                    || goblin.Health <= 0
                    || !CombatGeometry.InCircle(transform.position,
                        goblin.GetComponent<Collider>(), skill.Number("threatRange", rank))
                    || !SkillTargets.Visible(member, goblin.NetworkObject)) continue;
                goblin.AddTauntThreatServer(
                    member, skill.Number("threat", rank));
            }
        }

        /// <summary>
        /// One whirlwind pulse; attack marks it as a weapon attack, and additional marks a surge
        /// strike so it does not register surge again.
        /// </summary>
        void HitWhirlwind(int rank, int epoch, bool attack, bool additional = false)
        {
            var skill = SkillCatalog.Current.Find("warrior.whirlwind-slash");
            if (attack && !additional)
                RegisterAttack(new ExtraStrike { WhirlwindRank = rank, Epoch = epoch });
            float empower = attack ? BeginEmpoweredAttackServer() : 0f;
            using (BeginMagicEvent())
            {
                foreach (var target in SkillTargets.Enemies(member).ToArray())
                {
                    if (!CombatGeometry.InCircle(transform.position,
                            target.GetComponent<Collider>(), skill.Number("radius", rank))) continue;
                    var damage = DamageRules.Resolve(member.Stats, member.Stats.attack
                        * skill.Number("attackMultiplier", rank), Random.value,
                        attack ? DamageSource.Attack : DamageSource.Skill, DamageKind.Physical,
                        false, true).WithStatisticsId(skill.id);
                    // Each hit is rolled through DamageRules with its own Random.value and then
                    // gets the magic weapon bonus taken once per pulse.
                    SkillTargets.Damage(member, target, EmpowerAttack(damage, empower), epoch);
                }
                // Crates are hit only by attack pulses, with a 0-damage attack result.
                if (attack)
                    foreach (var crate in ArenaCrateGeometry.Bodies(member.Room))
                        if (ArenaCrateGeometry.InCircle(transform.position, crate,
                                skill.Number("radius", rank)))
                            CombatTargets.Damage(member, crate,
                                new DamageResult(0f, DamageKind.Physical,
                                    false, DamageSource.Attack, false), epoch);
                WhirlwindRpc(skill.Number("radius", rank), epoch, attack, empower > 0f);
                if (attack) EquipmentAttackActionServer();
            }
        }
        /// <summary>
        /// Server tick for passives; when dead, or when combat effects are off outside practice,
        /// all passives are cleared.
        /// </summary>
        void TickPassives()
        {
            double now = NetworkManager.ServerTime.Time;
            if (member.Health <= 0 || !RoomRules.CombatEffectsAllowed(member.Room)
                && !member.Room.PracticeLearning)
            {
                ClearPassives();
                return;
            }
            bool statChanged = false;
            if (rage.Value > 0f && now >= rageEnd.Value)
            {
                rage.Value = 0f;
                rageEnd.Value = 0d;
                statChanged = true;
            }
            if (rushBonus.Value != 0f && now >= rushEnd.Value)
            {
                rushBonus.Value = 0f;
                statChanged = true;
            }
            if (statChanged) member.RecalculateStatsServer(false);
            // Storm hits are spread evenly from start to end; for example, 5 hits over 2 s fall at
            // 0, 0.5, 1.0, 1.5 and 2.0. With a single hit the loop never runs, so there is no
            // division by zero.
            if (stormHits > 0)
            {
                stormEpoch = member.Epoch;
                while (stormNext < stormHits && now >= stormStart
                    + stormDuration * stormNext / (stormHits - 1))
                {
                    stormNext++;
                    if (member.CanAct(member.Epoch))
                        HitWhirlwind(stormWhirlLevel, stormEpoch, true);
                }
                // The storm ends once its last hit has fired.
                if (stormNext >= stormHits)
                {
                    stormHits = 0;
                    stormEnd.Value = 0d;
                }
            }
            // Extra strikes run before the class ticks, so a strike due this frame resolves before
            // new casts can queue more.
            TickExtraStrikes(now);
            TickHunter(now);
            TickMagePassives(now);
            TickMageActions(now);
            TickPriest(now);
        }
        /// <summary>
        /// Resets every passive state; stats are recalculated only if rage or rush were active.
        /// </summary>
        void ClearPassives()
        {
            ClearFinalPassiveEffects();
            ClearHunter();
            ClearMage();
            ClearPriest();
            bool changed = rage.Value != 0f || rushBonus.Value != 0f;
            rage.Value = 0f;
            rageEnd.Value = rushEnd.Value = 0d;
            rushBonus.Value = 0f;
            stormEnd.Value = 0d;
            stormHits = 0;
            if (changed) member.RecalculateStatsServer(false);
        }
        /// <summary>
        /// Client visuals for passives; each object is created once, then shown or hidden.
        /// </summary>
        void PassiveVisuals()
        {
            bool active = member.Health > 0 && RoomRules.CombatEffectsAllowed(member.Room);
            if (active && Rage > 0f && rageRing == null)
                rageRing = SkillVisuals.Rage(transform);
            if (rageRing != null) rageRing.SetActive(active && Rage > 0f);
            if (active && RushActive && rushTrail == null)
                rushTrail = SkillVisuals.Rush(transform);
            // The trail emits only while rush lasts and the character moved more than 1 mm since
            // the last frame.
            if (rushTrail != null)
                rushTrail.emitting = active && RushActive
                    && (transform.position - lastVisualPosition).sqrMagnitude > 0.000001f;
            if (active && StormActive && stormRing == null)
                stormRing = SkillVisuals.StormRing(transform,
                    SkillCatalog.Current.Find("warrior.whirlwind-slash").Number("radius",
                        member.SkillLevel("warrior.whirlwind-slash")));
            if (stormRing != null) stormRing.SetActive(active && StormActive);
            LastStandVisuals(active);
            HunterVisuals(active);
            MageStateVisuals(active);
            PriestStateVisuals(active);
            lastVisualPosition = transform.position;
        }

        public bool PrayerActive => prayerActive.Value;
        /// <summary>
        /// Prayer restores mana while the priest stands still in combat; moving, dashing or being
        /// knocked back breaks it.
        /// </summary>
        void TickPrayer(double now, bool combat, bool moving)
        {
            int rank = Rank("priest.prayer");
            // A rank change resets the timer and the restored flag.
            if (rank != prayerLevel) { prayerLevel = rank; prayerNextRestore = 0d; prayerHasRestored = false; }
            if (!combat || rank <= 0) { ClearPrayer(); return; }
            if (moving || player.DashActive || GetComponent<NetworkControl>().BeingKnockedBack)
            {
                if (PrayerActive)
                {
                    prayerActive.Value = false;
                    // Breaking prayer starts its cooldown only if it restored something.
                    if (prayerHasRestored) Consume("priest.prayer", now, rank);
                }
                prayerHasRestored = false;
                prayerNextRestore = 0d;
                return;
            }
            if (!gate.Available("priest.prayer", now))
            {
                prayerActive.Value = false;
                prayerNextRestore = 0d;
                prayerHasRestored = false;
                return;
            }
            if (!PrayerActive)
            {
                prayerActive.Value = true;
                prayerNextRestore = 0d;
                prayerHasRestored = false;
            }
            // At full mana the timer is disarmed, so after mana drops the next restore waits a
            // full interval.
            if (Mana >= MaxMana)
            {
                prayerNextRestore = 0d;
                return;
            }
            // For example, a numerator of 100 with charisma 15 and a conversion constant of 5
            // gives a 5 s interval; the first still tick only arms the timer.
            double interval = Value("priest.prayer", "intervalNumerator")
                / (member.Stats.charisma + CharacterBalance.Current.conversionConstant);
            if (prayerNextRestore <= 0d) { prayerNextRestore = now + interval; return; }
            if (now >= prayerNextRestore)
            {
                int before = Mana;
                RestoreManaServer((int)Value("priest.prayer", "manaRestore"));
                if (Mana > before) prayerHasRestored = true;
                // Rearms only while mana is still below maximum.
                prayerNextRestore = Mana < MaxMana ? now + interval : 0d;
            }
        }
        void ClearPrayer() { prayerActive.Value = false; prayerNextRestore = 0d; prayerLevel = 0; prayerHasRestored = false; }
        public bool BeaconActive => beaconActive.Value;
        /// <summary>
        /// Heals get the beacon multiplier only for recipients below the threshold fraction of max
        /// health; for example, max 200 and threshold 0.3 means below 60.
        /// </summary>
        public float OutgoingHealingMultiplier(Component recipient)
        {
            if (recipient == null || Rank("priest.hope-beacon") <= 0
                || CombatUnits.Health(recipient)
                    >= CombatUnits.MaxHealth(recipient)
                        * Value("priest.hope-beacon", "healthThreshold"))
                return 1f;
            return Value("priest.hope-beacon", "healingMultiplier");
        }
        void AddPriestBonus(StatModifiers bonus)
        {
            bonus.maxMana += Value("priest.prayer", "maxMana");
            bonus.magicDefense += Value("priest.divine-grace", "magicDefense");
        }
        /// <summary>
        /// Base amount plus charisma times charismaMultiplier.
        /// </summary>
        float PriestAmount(SkillDefinition skill, int rank, string key = "healing")
            => skill.Number(key, rank)
                + member.Stats.charisma * skill.Number("charismaMultiplier", rank);

        /// <summary>
        /// Movement is sampled at the fixed physics step, and TickPriest reads the last sample.
        /// </summary>
        void FixedUpdate()
        {
            if (IsSpawned && IsServer && member.Room != null)
                SamplePriestMovement(NetworkManager.ServerTime.Time);
        }

        /// <summary>
        /// The anchor moves with the player while moving, so each sample compares only the latest
        /// step.
        /// </summary>
        void SamplePriestMovement(double now)
        {
            if (!priestInitialized)
            {
                priestAnchor = transform.position;
                priestMoving = false;
                priestInitialized = true;
            }
            var offset = transform.position - priestAnchor;
            offset.y = 0f;
            bool moving = offset.sqrMagnitude > 0.000001f || player.DashActive
                || GetComponent<NetworkControl>().BeingKnockedBack;
            if (moving) priestAnchor = transform.position;
            priestMoving = moving;
        }

        /// <summary>
        /// Server tick for priest state, areas and auto-cast passives.
        /// </summary>
        void TickPriest(double now)
        {
            if (!priestInitialized) SamplePriestMovement(now);
            bool moving = priestMoving;
            bool combat = member.Room.Phase == RoomPhase.Combat && member.Health > 0;
            beaconActive.Value = combat && Rank("priest.hope-beacon") > 0;
            TickPrayer(now, combat, moving);
            TickPriestAreas(now, member.CanAct(member.Epoch));
            if (!member.CanAct(member.Epoch) || Stunned) return;
            foreach (string id in new[] { "priest.healing-touch", "priest.divine-smite" })
            {
                int rank = Rank(id);
                if (rank <= 0 || !gate.Available(id, now)) continue;
                // A passive with no valid target keeps its cooldown ready.
                var target = PriestPassiveTarget(id, rank);
                // Invalid passive choices do not consume their independent timers.
                if (target == null) continue;
                var skill = SkillCatalog.Current.Find(id);
                LaunchPriestProjectile(skill, rank, target);
                Consume(id, now, rank);
            }
        }
        /// <summary>
        /// Healing touch picks wounded allies other than self, lowest health first; divine smite
        /// picks enemies with positive team threat, highest threat first. Ties fall to distance,
        /// then network id.
        /// </summary>
        NetworkObject PriestPassiveTarget(string id, int rank)
        {
            var skill = SkillCatalog.Current.Find(id);
            bool healing = id == "priest.healing-touch";
            return (healing ? SkillTargets.Allies(member) : SkillTargets.Enemies(member))
                .Where(t => (!healing || t != member.NetworkObject)
                    && CombatGeometry.InCircle(transform.position,
                        t.GetComponent<Collider>(), skill.Number("range", rank))
                    && SkillTargets.Visible(member, t))
                .Where(t => healing ? CombatUnits.Health(t) < CombatUnits.MaxHealth(t)
                    : member.Room.TeamDamageThreat(member.Team, t) > 0f)
                .OrderBy(t => healing ? CombatUnits.Health(t)
                    : -member.Room.TeamDamageThreat(member.Team, t))
                .ThenBy(t => CombatGeometry.DistanceToBody(
                    transform.position, t.GetComponent<Collider>()))
                .ThenBy(t => t.NetworkObjectId).FirstOrDefault();
        }
        /// <summary>
        /// Healing touch never launches at the caster; the direction is flattened and falls back to
        /// forward when the target overlaps the caster.
        /// </summary>
        void LaunchPriestProjectile(SkillDefinition skill, int rank, NetworkObject target)
        {
            if (skill.id == "priest.healing-touch"
                && target == member.NetworkObject) return;
            var direction = target.transform.position - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.000001f) direction = Vector3.forward;
            var shot = Instantiate(spearPrefab, transform.position
                + Vector3.up * player.Tuning.attackHeight,
                Quaternion.LookRotation(direction));
            var arrow = shot.GetComponent<NetworkArrow>();
            float amount = PriestAmount(skill, rank,
                skill.id == "priest.divine-smite" ? "damage" : "healing");
            // The damage result carries 0, and ConfigurePriest supplies the heal or smite amount.
            arrow.Launch(player.Tuning, direction.normalized, member,
                member.Epoch, new DamageResult(0f, DamageKind.Magic, false, DamageSource.Skill, false, 0f, null),
                skill.Number("range", rank),
                skill.Number("projectileSpeed", rank), target,
                SkillCatalog.Current.Data.priest.projectileRadius, true,
                skill.Number("lifetime", rank));
            arrow.ConfigurePriest(skill.id, amount);
            SpawnInRoom(shot);
        }
        /// <summary>
        /// Validates and runs a priest active; friendly skills need a target among the allies, and
        /// mana is taken before the switch.
        /// </summary>
        bool CastPriest(SkillDefinition skill, int rank, Vector3 mouse,
            NetworkObject target)
        {
            if (!PriestSkills.IsPriest(skill.id) || skill.type != "主动"
                || MageBusy || GetComponent<NetworkControl>().BeingKnockedBack) return false;
            int cost = (int)PriestSkills.Cost(skill, rank);
            if (Mana < cost) return false;
            var point = transform.position;
            if (PriestSkills.Ground(skill.id)
                && !GroundPosition(skill, rank, mouse, out point)) return false;
            if (PriestSkills.Friendly(skill.id) && (target == null
                || !SkillTargets.Allies(member).Contains(target))) return false;
            mana.Value -= cost;
            double now = NetworkManager.ServerTime.Time;
            switch (skill.id)
            {
                case "priest.protection":
                    var ward = target.GetComponent<NetworkControl>();
                    double expiry = now + skill.Number("duration", rank);
                    // Protection always grants charisma, plus one blessing per owned blessing
                    // skill; BlessingKind i + 1 follows the order of rows, so both arrays must
                    // stay aligned.
                    ward.AddBlessingServer(BlessingKind.Charisma, skill.Number("charisma", rank),
                        expiry, NetworkObjectId, 0);
                    var rows = new[] { "priest.strength-blessing",
                        "priest.agility-blessing", "priest.wisdom-blessing", "priest.divine-haste" };
                    var keys = new[] { "attack", "agility", "intelligence", "attackSpeed" };
                    for (int i = 0; i < rows.Length; i++)
                        if (Rank(rows[i]) > 0) ward.AddBlessingServer((BlessingKind)(i + 1),
                            Value(rows[i], keys[i]), expiry, NetworkObjectId, 0);
                    point = target.transform.position;
                    break;
                case "priest.holy-infusion":
                    CombatUnits.Heal(member, target, PriestAmount(skill, rank), member.Epoch, skill.id);
                    point = target.transform.position;
                    break;
                case "priest.cleanse":
                    target.GetComponent<NetworkControl>().CleanseServer();
                    point = target.transform.position;
                    break;
                case "priest.healing-wave":
                case "priest.holy-nova":
                case "priest.sanctuary":
                    // Area skills resolve in TickPriestAreas, and the first pass runs at once.
                    priestAreas.Add(new PriestArea { Id = skill.id, Rank = rank,
                        Origin = point, Start = now,
                        Amount = PriestAmount(skill, rank), Token = ++priestAreaToken });
                    TickPriestAreas(now, true);
                    break;
                default: return false;
            }
            PriestEffectRpc(RoomMember.SkillIndex(skill.id), point, rank, member.Epoch);
            return true;
        }
        /// <summary>
        /// Strips this area's sanctuary blessings from recipients that still exist before dropping
        /// the area.
        /// </summary>
        void RemovePriestArea(PriestArea area)
        {
            foreach (var recipient in area.Recipients)
                if (recipient != null && recipient.IsSpawned)
                    recipient.RemoveSanctuaryServer(NetworkObjectId, area.Token);
            priestAreas.Remove(area);
        }
        /// <summary>
        /// Advances every priest area; combat false still tracks recipients and hits but grants
        /// nothing.
        /// </summary>
        void TickPriestAreas(double now, bool combat)
        {
            foreach (var area in priestAreas.ToArray())
            {
                var skill = SkillCatalog.Current.Find(area.Id);
                float radius = skill.Number("radius", area.Rank);
                if (area.Id == "priest.sanctuary")
                {
                    double expiry = area.Start + skill.Number("duration", area.Rank);
                    var allies = SkillTargets.Allies(member).Where(t =>
                        CombatGeometry.InCircle(area.Origin, t.GetComponent<Collider>(), radius)).ToArray();
                    var nearby = allies.Select(t => t.GetComponent<NetworkControl>()).ToArray();
                    // Allies who left the circle lose this area's sanctuary blessing.
                    foreach (var recipient in area.Recipients.ToArray())
                        if (recipient == null || !nearby.Contains(recipient))
                        {
                            if (recipient != null)
                                recipient.RemoveSanctuaryServer(NetworkObjectId, area.Token);
                            area.Recipients.Remove(recipient);
                        }
                    if (combat && now < expiry)
                        foreach (var control in nearby)
                        {
                            control.AddBlessingServer(BlessingKind.Sanctuary,
                                skill.Number("magicReduction", area.Rank), expiry, NetworkObjectId, area.Token);
                            area.Recipients.Add(control);
                        }
                    double interval = skill.Number("tickSeconds", area.Rank);
                    // Heals on each interval after the start; for example, duration 6 with
                    // tickSeconds 2 heals at 2, 4 and 6, and the epsilon absorbs rounding.
                    while (area.Start + area.Next * interval <= now + 0.00000001
                        && area.Next * interval <= skill.Number("duration", area.Rank) + 0.00000001)
                    {
                        area.Next++;
                        if (combat) foreach (var ally in allies)
                            CombatUnits.Heal(member, ally, area.Amount, member.Epoch, area.Id);
                    }
                    if (now >= expiry) RemovePriestArea(area);
                    continue;
                }
                // Healing wave and holy nova grow as a ring and affect each unit once; a unit that
                // was entirely inside the previous front is skipped.
                float front = Mathf.Min(radius, (float)(now - area.Start)
                    * skill.Number("projectileSpeed", area.Rank));
                foreach (var unit in CombatUnits.All(member.Room).ToArray())
                {
                    if (area.Hit.Contains(unit.NetworkObjectId)) continue;
                    var body = unit.GetComponent<Collider>();
                    float distance = CombatGeometry.DistanceToBody(area.Origin, body);
                    if (distance > front || (CombatGeometry.TryFootprint(body, out _, out float r)
                        && distance + 2f * r < area.Previous)
                        || !MageGeometry.VisibleFrom(member, area.Origin, unit)) continue;
                    area.Hit.Add(unit.NetworkObjectId);
                    if (!combat) continue;
                    // Teammates are healed; only holy nova damages others, with one shared magic
                    // event for the whole area.
                    if (CombatUnits.Team(unit) == member.Team)
                        CombatUnits.Heal(member, unit, area.Amount, member.Epoch, area.Id);
                    else if (area.Id == "priest.holy-nova")
                        using (BeginMagicEvent(area.MagicEvent))
                        SkillTargets.Damage(member, unit, new DamageResult(area.Amount, DamageKind.Magic, false, DamageSource.Skill, false, 0f, area.Id), member.Epoch);
                }
                area.Previous = front;
                if (front >= radius) RemovePriestArea(area);
            }
        }
        /// <summary>
        /// Removes all areas, so sanctuary blessings are stripped as well.
        /// </summary>
        void ClearPriest()
        {
            ClearPrayer();
            beaconActive.Value = false;
            priestInitialized = false;
            foreach (var area in priestAreas.ToArray()) RemovePriestArea(area);
        }
        void PriestStateVisuals(bool active)
        {
            if (active && PrayerActive && prayerRing == null)
                prayerRing = PriestVisuals.AttachedRing(transform, "Prayer ring");
            if (prayerRing != null) prayerRing.SetActive(active && PrayerActive);
            if (active && BeaconActive && beaconCross == null)
                beaconCross = PriestVisuals.Beacon(transform);
            if (beaconCross != null) beaconCross.SetActive(active && BeaconActive);
        }
        /// <summary>
        /// Plays priest visuals on clients, skipping stale epochs.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        void PriestEffectRpc(int index, Vector3 point, int rank, int epoch)
        {
            if (member.Room == null || member.Epoch != epoch) return;
            PriestVisuals.Cast(SkillCatalog.Current.Data.skills[index], point,
                rank, member);
        }
        /// <summary>
        /// Token tells this area's sanctuary blessings apart from those of other areas.
        /// </summary>
        sealed class PriestArea
        {
            public string Id;
            public int Rank;
            public int Token;
            public double Start;
            public Vector3 Origin;
            public float Amount;
            public float Previous;
            public int Next = 1;
            public readonly MageDamageEvent MagicEvent = new MageDamageEvent();
            public readonly HashSet<ulong> Hit = new HashSet<ulong>();
            public readonly HashSet<NetworkControl> Recipients = new HashSet<NetworkControl>();
        }

        public float ShieldRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(shieldEnd.Value
                - NetworkManager.ServerTime.Time)) : 0f;
        public bool ConsumesPrimaryInput => primaryCaptured;
        /// <summary>
        /// Reports the dragged slot only after the pointer has moved past the drag threshold.
        /// </summary>
        public int DraggingAction => dragMoved ? dragSource : -1;
        /// <summary>
        /// True when spear throw is "非指向性" in the catalog but precision made it "指向性".
        /// </summary>
        bool ConvertedFree(SkillDefinition skill) =>
            skill.id == "warrior.spear-throw" && skill.targetMode == "非指向性"
            && TargetMode(skill) == "指向性";
        SkillDefinition PendingDefinition => hold.Pending < 0 || hold.Pending >= ActiveSkills.Length
            ? null : SkillCatalog.Current.Find(ActiveSkills[hold.Pending]);
        /// <summary>
        /// Gives the length of each point on the preview line while a "指向性" aim is shown, or an
        /// empty array otherwise.
        /// </summary>
        public float[] DirectedRangeRadii
        {
            get
            {
                if (PendingDefinition == null || freePreview == null
                    || !freePreview.activeSelf
                    || TargetMode(PendingDefinition) != "指向性")
                    return System.Array.Empty<float>();
                var line = freePreview.GetComponent<LineRenderer>();
                return Enumerable.Range(0, line.positionCount)
                    .Select(i => line.GetPosition(i).magnitude).ToArray();
            }
        }
        public int PreviewLines => freePreview == null || !freePreview.activeSelf
            ? 0 : freePreview.GetComponentsInChildren<LineRenderer>().Length;
        public bool GroundRangeVisible => groundRangePreview != null
            && groundRangePreview.activeSelf;
        public float[] GroundRangeRadii
        {
            get
            {
                if (!GroundRangeVisible) return System.Array.Empty<float>();
                var line = groundRangePreview.GetComponent<LineRenderer>();
                return Enumerable.Range(0, line.positionCount)
                    .Select(i => line.GetPosition(i).magnitude).ToArray();
            }
        }
        public int AcceptedCasts => casts.Value;
        public int RejectedCasts => rejected.Value;
        public float Shield => shield.Value;
        public int PendingSlot => hold.Pending;
        /// <summary>
        /// True for "非指向性" skills, and for converted spear throw while no target is highlighted.
        /// </summary>
        public bool PendingFree => PendingDefinition != null && (TargetMode(PendingDefinition) == "非指向性"
            || (ConvertedFree(PendingDefinition) && preview == null));
        public bool FreeAimVisible => PendingFree && ((freePreview != null
            && freePreview.activeSelf) || (convertedPreview != null
            && convertedPreview.activeSelf));
        public Vector3 FreeAimDirection => FreeAimVisible ? freeDirection : Vector3.zero;
        Vector3 freeDirection;
        public ulong PreviewTarget => preview != null
            ? preview.NetworkObjectId : ulong.MaxValue;
        public string[] ActiveSkills => member.EquippedSkills;

        /// <summary>
        /// The list is created in Awake so that it exists before the object is spawned.
        /// </summary>
        void Awake() { readyTimes = new NetworkList<double>(); }

        public void Configure(GameObject spear) => spearPrefab = spear;

        /// <summary>
        /// The server adds one zero per catalog skill; clients receive the list by replication.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            member = GetComponent<RoomMember>();
            player = GetComponent<NetworkPlayer>();
            if (IsServer)
                for (int i = 0; i < SkillCatalog.Current.Data.skills.Length; i++) readyTimes.Add(0);
        }
        /// <summary>
        /// Cancels aiming and destroys every visual object this component created.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            Cancel();
            if (bubble != null) Destroy(bubble);
            if (manaBubble != null) Destroy(manaBubble);
            if (prayerRing != null) Destroy(prayerRing);
            if (beaconCross != null) Destroy(beaconCross);
            if (channelRing != null) Destroy(channelRing);
            if (highlight != null) Destroy(highlight);
            if (freePreview != null) Destroy(freePreview);
            if (convertedPreview != null) Destroy(convertedPreview);
            if (groundRangePreview != null) Destroy(groundRangePreview);
            if (lastStandRing != null) Destroy(lastStandRing);
            if (rageRing != null) Destroy(rageRing);
            if (aimRing != null) Destroy(aimRing);
            if (runOutline != null) Destroy(runOutline);
            if (stormRing != null) Destroy(stormRing);
            if (rushTrail != null) Destroy(rushTrail.gameObject);
        }

        /// <summary>
        /// Gives 0 for unknown skills, before spawn, and once the ready time has passed.
        /// </summary>
        public float Remaining(string id)
        {
            int index = RoomMember.SkillIndex(id);
            return !IsSpawned || index < 0 || index >= readyTimes.Count
                ? 0f : Mathf.Max(0f, (float)(readyTimes[index] - NetworkManager.ServerTime.Time));
        }

        /// <summary>
        /// The sequence advances even when nothing is sent, and the returned value identifies the
        /// request.
        /// </summary>
        public uint Cast(string id, ulong target = ulong.MaxValue,
            Vector3 mouse = default, Vector3? directional = null)
        {
            uint seq = ++sequence;
            if (IsSpawned && IsOwner)
                CastRpc(RoomMember.SkillIndex(id), seq, target, mouse,
                    directional ?? mouse, member.Epoch);
            return seq;
        }

        /// <summary>
        /// Resends a request with the given sequence and epoch, only when the probe is enabled.
        /// </summary>
        public void ReplayForVerification(int index, uint seq, ulong target,
            Vector3 mouse, int epoch)
        {
            if (LobbySmokeProbe.Enabled && IsSpawned && IsOwner)
                CastRpc(index, seq, target, mouse, mouse, epoch);
        }

        /// <summary>
        /// Server validation in order: sender and freshness, epoch, stun, index, then equip state,
        /// channel, storm, rank, type, implementation and cooldown. Each failure counts in rejected
        /// and consumes nothing.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        void CastRpc(int index, uint seq, ulong target,
            Vector3 mouse, Vector3 directionPoint, int epoch,
            RpcParams rpc = default)
        {
            if (!IsServer) return;
            bool fresh = rpc.Receive.SenderClientId == OwnerClientId && gate.Fresh(seq);
            var catalog = SkillCatalog.Current;
            if (!fresh || !member.CanAct(epoch) || Stunned
                || index < 0 || index >= catalog.Data.skills.Length)
            { rejected.Value++; return; }
            var skill = catalog.Data.skills[index];
            int rank = member.SkillLevel(skill.id);
            double now = NetworkManager.ServerTime.Time;
            if (!member.HasEquippedSkill(skill.id)
                || MageBusy
                || (skill.id == "warrior.whirlwind-slash" && StormActive)
                || rank <= 0 || skill.type != "主动"
                || !catalog.IsImplemented(skill.id) || !gate.Available(skill.id, now))
            { rejected.Value++; return; }
            NetworkObject enemy = null;
            if (TargetMode(skill) == "指向性")
            {
                // For "指向性" skills the server picks the nearest target to the mouse again, and it
                // must match the client's choice.
                enemy = PriestSkills.Friendly(skill.id)
                    ? SkillTargets.NearestAlly(member, mouse, Range(skill, rank),
                        PriestSkills.ThroughWalls(skill.id))
                    : SkillTargets.Nearest(member, mouse, Range(skill, rank), false);
                // If no target is found, only converted spear throw with no target id may go on.
                if ((enemy == null ? (!ConvertedFree(skill) || target != ulong.MaxValue)
                    : enemy.NetworkObjectId != target))
                { rejected.Value++; return; }
            }
            Vector3 direction = default;
            if (TargetMode(skill) == "非指向性"
                || (ConvertedFree(skill) && enemy == null))
            {
                // Free aiming needs no target id, and either a valid ground point or a valid
                // direction.
                if (target != ulong.MaxValue
                    || ((HunterSkills.Ground(skill.id) || MageSkills.Ground(skill.id)
                        || PriestSkills.Ground(skill.id))
                        ? !GroundPosition(skill, rank, mouse, out _)
                        : !SkillAim.TryDirection(transform.position, directionPoint,
                            out direction)))
                { rejected.Value++; return; }
            }
            // The multiplier is taken before the skill runs, so stat changes caused by the cast do
            // not affect its own cooldown.
            float multiplier = member.Stats.skillCooldownMultiplier;
            switch (skill.implementationId)
            {
                case "warrior.shield-wall":
                    layers.Add(skill.Number("shield", rank), now, skill.Number("duration", rank));
                    shield.Value = layers.Total(now);
                    break;
                case "warrior.whirlwind-slash":
                    StartWhirlwind(rank, epoch);
                    break;
                case "warrior.spear-throw":
                    // With a target, the spear flies toward it; the direction is flattened, and a
                    // zero result is rejected without cooldown.
                    if (enemy != null)
                        direction = (enemy.transform.position - transform.position).normalized;
                    direction.y = 0f; direction.Normalize();
                    if (direction.sqrMagnitude <= 0f) { rejected.Value++; return; }
                    var spear = Instantiate(spearPrefab, transform.position + Vector3.up * player.Tuning.attackHeight,
                        Quaternion.LookRotation(direction));
                    spear.GetComponent<NetworkArrow>().Launch(player.Tuning, direction, member, epoch,
                        WarriorRules.Damage(skill, rank, member.Stats, member.Stats.strength, Random.value),
                        skill.Number("range", rank), skill.Number("projectileSpeed", rank), enemy, -1f, false);
                    FindFirstObjectByType<RoomDirectory>().Scope(spear.GetComponent<NetworkObject>(), member.Room.Code);
                    spear.GetComponent<NetworkObject>().Spawn();
                    break;
                case "warrior.taunt":
                    ApplyTaunt(skill, rank, enemy);
                    break;
                case "warrior.shield-bash":
                    // Damage depends on strength and on the shield currently stacked.
                    float bashDamage = WarriorRules.BashAmount(skill, rank, member.Stats.strength, layers.Total(now));
                    var victims = SkillTargets.Enemies(member).ToArray();
                    for (int i = 0; i < victims.Length; i++)
                    {
                        var victim = victims[i];
                        if (!CombatGeometry.InSector(transform.position, direction,
                                victim.GetComponent<Collider>(),
                                skill.Number("radius", rank), skill.Number("angle", rank))) continue;
                        var damage = new DamageResult(bashDamage, DamageKind.Physical,
                            false, DamageSource.Skill, false, 0f, skill.id);
                        SkillTargets.Damage(member, victim, damage, epoch);
                        victim.GetComponent<NetworkControl>()?.StunServer(skill.Number("stun", rank));
                    }
                    BashRpc(direction, skill.Number("radius", rank), skill.Number("angle", rank), epoch);
                    break;
                default:
                    // Each handler returns false for ids it does not own, so the first match wins.
                    if (CastHunter(skill, rank, mouse, direction, enemy)
                        || CastMage(skill, rank, mouse, direction, enemy)
                        || CastPriest(skill, rank, mouse, enemy)) break;
                    rejected.Value++;
                    return;
            }
            // Cooldown and the accepted counter are recorded only after a successful cast.
            ConsumeAtMultiplier(skill.id, now, rank, multiplier);
            casts.Value++;
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        void WhirlwindRpc(float radius, int epoch, bool storm, bool empowered)
        {
            if (member.Room == null || member.Epoch != epoch) return;
            SkillVisuals.Whirlwind(transform, radius, !storm, empowered);
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        void BashRpc(Vector3 direction, float radius, float angle, int epoch)
        {
            if (member.Room == null || member.Epoch != epoch) return;
            SkillVisuals.Bash(transform.position, direction, radius, angle);
        }

        /// <summary>
        /// Shield layers absorb raw damage first; the remainder is returned with the other fields
        /// kept.
        /// </summary>
        public DamageResult AbsorbServer(DamageResult damage)
        {
            if (!IsServer) return damage;
            float remaining = layers.Absorb(damage.RawAmount, NetworkManager.ServerTime.Time);
            shield.Value = layers.Total(NetworkManager.ServerTime.Time);
            return new DamageResult(remaining, damage.Kind, damage.Critical, damage.Source,
                damage.IsSkill, damage.CriticalMultiplier, damage.StatisticsId);
        }

        /// <summary>
        /// Used by input to block mage and priest actives when mana is below PriestSkills.Cost.
        /// </summary>
        public bool ResourceBlocked(string id)
        {
            var skill = SkillCatalog.Current.Find(id);
            return (MageSkills.IsMage(id) || PriestSkills.IsPriest(id))
                && skill != null && skill.type == "主动"
                && Mana < PriestSkills.Cost(skill, member.SkillLevel(id));
        }

        /// <summary>
        /// Clears cooldowns, equipment clocks and last stand at the start of a round; mana and
        /// passives are left alone.
        /// </summary>
        public void BeginRoundServer()
        {
            if (!IsServer) return;
            gate.ClearCooldowns();
            ResetEquipmentTimers();
            for (int i = 0; i < readyTimes.Count; i++) readyTimes[i] = 0d;
            lastStandLife.Reset(true);
            lastStandUsed.Value = false;
            lastStandEnd.Value = 0d;
        }

        /// <summary>
        /// Clears shields and passives; a new game also zeroes mana, cooldowns and last-stand use.
        /// </summary>
        public void ResetServer(bool newGame = false)
        {
            if (!IsServer) return;
            ResetEquipmentTimers();
            layers.Clear();
            shield.Value = 0f;
            shieldEnd.Value = 0d;
            ClearPassives();
            if (!newGame) return;
            mana.Value = 0;
            ResetFinalPassivesForNewGame();
            gate.ClearCooldowns();
            for (int i = 0; i < readyTimes.Count; i++) readyTimes[i] = 0d;
        }

        /// <summary>
        /// Per frame: the server runs its ticks, clients draw visuals, and the owner reads input.
        /// </summary>
        void Update()
        {
            if (!IsSpawned || member.Room == null) return;
            if (IsServer)
            {
                TickEquipmentServer();
            }
            if (IsServer)
            {
                TickPassives();
                // Shields are wiped while dead or when combat effects are off outside practice.
                if (member.Health <= 0 || !RoomRules.CombatEffectsAllowed(member.Room)
                    && !member.Room.PracticeLearning)
                    layers.Clear();
                shield.Value = layers.Total(NetworkManager.ServerTime.Time);
                shieldEnd.Value = layers.LastExpiry(NetworkManager.ServerTime.Time);
            }
            if (IsClient && !Application.isBatchMode)
            {
                if (bubble == null) bubble = SkillVisuals.Shield(transform, player.Tuning.attackHeight);
                bubble.SetActive(Shield > 0f && member.Health > 0
                    && RoomRules.CombatEffectsAllowed(member.Room));
                PassiveVisuals();
            }
            // Input is read only on the owning client and only when it is not automated.
            if (!IsOwner || player.AutomatedInput) return;
            if (Mouse.current == null || !Mouse.current.leftButton.isPressed)
                primaryCaptured = false;
            if (inputEpoch != member.Epoch) { Cancel(); inputEpoch = member.Epoch; }
            // While preparing, buttons are polled without casting, so the action bar can still be
            // rearranged.
            if (member.Room.Phase == RoomPhase.Preparing
                && !RoomScreen.CombatInputBlocked && !DungeonUi.BlocksCombat
                && Application.isFocused)
            {
                PollButtons(false);
                return;
            }
            if (!member.CanAct(member.Epoch) || Stunned
                || RoomScreen.CombatInputBlocked || DungeonUi.BlocksCombat
                || !Application.isFocused || inputEpoch != member.Epoch)
            {
                Cancel();
                inputEpoch = member.Epoch;
                if (!member.CanAct(member.Epoch) || Stunned
                    || RoomScreen.CombatInputBlocked || DungeonUi.BlocksCombat
                    || !Application.isFocused) return;
            }
            var mouse = Mouse.current;
            if (mouse != null && Camera.main != null)
            {
                // Reads two aim points: at zero height for ground and target picking, and at
                // attack height for directions.
                CombatAim.TryPoint(Camera.main, mouse.position.ReadValue(),
                    transform.position, 0f, out mouseWorld);
                CombatAim.TryPoint(Camera.main, mouse.position.ReadValue(),
                    transform.position, player.Tuning.attackHeight,
                    out directionalWorld);
            }
            PollButtons();
        }

        /// <summary>
        /// Handles cancel, HUD drags, hotkeys and hold release; allowCast false keeps drag swaps
        /// but blocks casting.
        /// </summary>
        void PollButtons(bool allowCast = true)
        {
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            if (mouse == null || !mouse.leftButton.isPressed)
                primaryCaptured = false;
            if (SkillInput.Button(
                    SkillCatalog.Current.Data.rules.cancelAimKey, keyboard, mouse)
                    ?.wasPressedThisFrame == true)
            {
                Cancel();
                player.CancelAttackPreview();
                return;
            }
            // A click on a HUD action starts a possible drag; a click over other controls only
            // captures the button.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                int source = CombatHud.HitAction(mouse.position.ReadValue(),
                    Screen.width, Screen.height);
                Cancel();
                if (source >= 0)
                {
                    player.CancelAttackPreview();
                    primaryCaptured = true;
                    dragSource = source;
                    dragStart = mouse.position.ReadValue();
                    dragMoved = false;
                }
                else if (RoomScreen.PointerOverControls(mouse.position.ReadValue()))
                    primaryCaptured = true;
            }
            if (dragSource >= 0)
            {
                if (mouse == null) { Cancel(); return; }
                // Moving more than 6 scaled pixels turns the click into a drag.
                if (Vector2.Distance(dragStart, mouse.position.ReadValue())
                    > 6f * CombatHud.Scale(Screen.width, Screen.height))
                    dragMoved = true;
                if (mouse.leftButton.wasReleasedThisFrame)
                {
                    int source = dragSource;
                    int target = CombatHud.HitAction(mouse.position.ReadValue(),
                        Screen.width, Screen.height);
                    bool moved = dragMoved;
                    Cancel();
                    // A drag swaps slots; a release on the same slot without moving activates it
                    // and releases it at once.
                    if (moved)
                    { if (target >= 0) ActionBarBindings.Swap(source, target); }
                    else if (allowCast && target == source)
                    {
                        ActivateAction(ActionBarBindings.Current.actions[source], true);
                        RefreshPreview();
                        if (hold.Pending >= 0) Release(hold.Pending);
                    }
                }
                return;
            }
            if (!allowCast) return;
            // Four hotkeys; LeftShift also accepts the right shift key.
            for (int i = 0; i < 4; i++)
            {
                string key = ActionBarBindings.KeyAt(i);
                if (SkillInput.Button(key, keyboard, mouse)?.wasPressedThisFrame == true
                    || (key == "LeftShift" && keyboard?.rightShiftKey.wasPressedThisFrame == true))
                    ActivateAction(ActionBarBindings.Current.actions[i], false);
            }
            RefreshPreview();
            if (hold.Pending >= 0)
            {
                int pending = hold.Pending;
                string key = ActionBarBindings.KeyFor(pending);
                // The release is read from the input that started the hold.
                bool released = mouseHeld
                    ? mouse != null && mouse.leftButton.wasReleasedThisFrame
                    : SkillInput.Button(key, keyboard, mouse)?.wasReleasedThisFrame == true
                      || (key == "LeftShift" && keyboard?.rightShiftKey
                          .wasReleasedThisFrame == true);
                if (released) Release(pending);
            }
        }

        /// <summary>
        /// Action 3 is the dash; the others press skill slots.
        /// </summary>
        void ActivateAction(int action, bool viaMouse)
        {
            if (action != 3) { Press(action, viaMouse); return; }
            Cancel();
            if (!player.WeaponDefinition.IsMagic) player.CancelAttackPreview();
            var keyboard = Keyboard.current;
            // The direction comes from WASD or the arrow keys, for example D with W gives (1, 1);
            // with no key held, the aim direction is used.
            var move = keyboard == null ? Vector2.zero : new Vector2(
                (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1 : 0)
                - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1 : 0),
                (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1 : 0)
                - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1 : 0));
            player.Dash(move.sqrMagnitude > 0f ? move
                : new Vector2(player.Aim.x, player.Aim.z));
        }

        /// <summary>
        /// Drives input from a given aim point, only when the probe is enabled.
        /// </summary>
        public void PollForVerification(Vector3 aim)
        {
            if (!LobbySmokeProbe.Enabled || !IsOwner || Stunned
                || RoomScreen.CombatInputBlocked || DungeonUi.BlocksCombat
                || (!member.CanAct(member.Epoch)
                    && member.Room?.Phase != RoomPhase.Preparing)) { Cancel(); return; }
            if (inputEpoch != member.Epoch) { Cancel(); inputEpoch = member.Epoch; }
            mouseWorld = directionalWorld = aim;
            PollButtons(member.CanAct(member.Epoch));
        }

        /// <summary>
        /// Hands the left button to a UI drag.
        /// </summary>
        public void BeginUiDrag()
        {
            Cancel();
            player.CancelAttackPreview();
            primaryCaptured = true;
        }
        int dragSource = -1;
        /// <summary>
        /// Clears the hold, preview, target and drag state and hides the previews.
        /// </summary>
        public void Cancel()
        {
            hold.Cancel();
            preview = null;
            mouseHeld = false;
            freeDirection = Vector3.zero;
            dragSource = -1;
            dragMoved = false;
            if (highlight != null) highlight.SetActive(false);
            if (freePreview != null) freePreview.SetActive(false);
            if (convertedPreview != null) convertedPreview.SetActive(false);
            if (groundRangePreview != null) groundRangePreview.SetActive(false);
        }
        /// <summary>
        /// Starts aiming a slot; unusable, cooling down or mana-blocked skills are ignored, and
        /// "自身" skills cast immediately.
        /// </summary>
        void Press(int slot, bool viaMouse)
        {
            player.CancelAttackPreview();
            Cancel();
            var equipped = ActiveSkills;
            if (slot < 0 || slot >= equipped.Length) return;
            var skill = SkillCatalog.Current.Find(equipped[slot]);
            if (skill == null || !member.CanAct(member.Epoch) || MageBusy
                || Remaining(skill.id) > 0f || ResourceBlocked(skill.id)) return;
            if (TargetMode(skill) == "自身") { Cast(skill.id); return; }
            hold.Press(slot);
            mouseHeld = viaMouse;
            if (freePreview != null) Destroy(freePreview);
            int rank = member.SkillLevel(skill.id);
            // Ground skills also get a legal-range ring; the aim preview is chosen by skill
            // family, then by target mode.
            if (HunterSkills.Ground(skill.id) || MageSkills.Ground(skill.id)
                || PriestSkills.Ground(skill.id)) { if (groundRangePreview == null)
                    groundRangePreview = SkillVisuals.LegalRange(); } freePreview = PriestSkills.Ground(skill.id)
                ? PriestVisuals.Ring("Sanctuary aim",
                    skill.Number("radius", rank)) : MageSkills.IsMage(skill.id)
                ? MageVisuals.Preview(skill, rank, Range(skill, rank))
                : TargetMode(skill) == "指向性"
                ? SkillVisuals.LegalRange()
                : skill.id == "warrior.shield-bash"
                ? SkillVisuals.ConeAim(Range(skill, rank), skill.Number("angle", rank))
                : HunterSkills.Ground(skill.id) || MageSkills.Ground(skill.id)
                    || PriestSkills.Ground(skill.id)
                    ? HunterVisualsHelper.Ring("Ground skill aim",
                    skill.id == "hunter.arrow-rain"
                        ? skill.Number("radius", rank)
                        : CharacterSpatialRules.ReferenceBodyRadius(member)
                            * skill.Number("bodyRadiusRatio", rank))
                : SkillVisuals.FreeAim(Range(skill, rank),
                    skill.id == "hunter.cloud-arrow" ? skill.Number("width", rank) * 0.5f
                    : player.Tuning.arrowRadius);
            // Hidden until RefreshPreview places it.
            freePreview.SetActive(false);
        }
        /// <summary>
        /// Updates the previews for the held slot from the current aim points.
        /// </summary>
        void RefreshPreview()
        {
            var equipped = ActiveSkills;
            if (hold.Pending < 0 || hold.Pending >= equipped.Length) return;
            var skill = SkillCatalog.Current.Find(equipped[hold.Pending]);
            if (skill == null) { Cancel(); return; }
            // "非指向性" skills show either a ground marker at a valid point or an aim line along a
            // valid direction.
            if (TargetMode(skill) == "非指向性")
            {
                preview = null;
                if (HunterSkills.Ground(skill.id) || MageSkills.Ground(skill.id)
                    || PriestSkills.Ground(skill.id))
                {
                    groundRangePreview.SetActive(true);
                    SkillVisuals.UpdateLegalRange(groundRangePreview, member,
                        Range(skill, member.SkillLevel(skill.id)),
                        skill.id != "hunter.arrow-rain"
                            && !PriestSkills.ThroughWalls(skill.id));
                    bool validPoint = GroundPosition(skill, member.SkillLevel(skill.id),
                        mouseWorld, out var point);
                    freePreview.SetActive(validPoint);
                    freePreview.transform.position = point;
                    return;
                }
                bool valid = SkillAim.TryDirection(transform.position, directionalWorld,
                    out freeDirection);
                freePreview.SetActive(valid);
                if (valid) freePreview.transform.SetPositionAndRotation(transform.position
                    + Vector3.up * SkillCatalog.Current.Data.presentation.lineWidth,
                    Quaternion.LookRotation(freeDirection));
                return;
            }
            // "指向性" skills show their range and highlight the nearest valid target to the mouse.
            freePreview.SetActive(true);
            SkillVisuals.UpdateLegalRange(freePreview, member,
                Range(skill, member.SkillLevel(skill.id)),
                !PriestSkills.ThroughWalls(skill.id));
            // Self-skills return before preview state, so only offensive and
            // beneficial directed skills may draw a target highlight.
            preview = PriestSkills.Friendly(skill.id)
                ? SkillTargets.NearestAlly(member, mouseWorld,
                    Range(skill, member.SkillLevel(skill.id)),
                    PriestSkills.ThroughWalls(skill.id))
                : SkillTargets.Nearest(member, mouseWorld,
                    Range(skill, member.SkillLevel(skill.id)), false);
            // Converted spear throw shows a free aim line only while no target is found.
            if (ConvertedFree(skill))
            {
                if (convertedPreview == null)
                    convertedPreview = SkillVisuals.FreeAim(
                        Range(skill, member.SkillLevel(skill.id)), player.Tuning.arrowRadius);
                bool free = preview == null
                    && SkillAim.TryDirection(transform.position, directionalWorld, out freeDirection);
                convertedPreview.SetActive(free);
                freePreview.SetActive(!free);
                if (free) convertedPreview.transform.SetPositionAndRotation(
                    transform.position + Vector3.up
                    * SkillCatalog.Current.Data.presentation.lineWidth,
                    Quaternion.LookRotation(freeDirection));
            }
            if (highlight == null) highlight = SkillVisuals.Target();
            highlight.SetActive(preview != null);
            if (preview != null)
                highlight.transform.position = preview.transform.position
                    + Vector3.up * SkillCatalog.Current.Data.presentation.lineWidth;
        }
        /// <summary>
        /// Casts on release if the aim is still valid, then cancels in every case.
        /// </summary>
        void Release(int slot)
        {
            var equipped = ActiveSkills;
            if (hold.Release(slot) && slot >= 0 && slot < equipped.Length)
            {
                var skill = SkillCatalog.Current.Find(equipped[slot]);
                if (skill == null) { Cancel(); return; }
                if (TargetMode(skill) == "非指向性"
                    && ((HunterSkills.Ground(skill.id) || MageSkills.Ground(skill.id)
                        || PriestSkills.Ground(skill.id))
                        ? GroundPosition(skill, member.SkillLevel(skill.id), mouseWorld, out _)
                        : SkillAim.TryDirection(transform.position, directionalWorld, out _)))
                    Cast(skill.id, ulong.MaxValue,
                        (HunterSkills.Ground(skill.id) || MageSkills.Ground(skill.id)
                            || PriestSkills.Ground(skill.id))
                        ? mouseWorld : directionalWorld);
                else if (TargetMode(skill) == "指向性" && preview != null)
                    Cast(skill.id, preview.NetworkObjectId, mouseWorld);
                else if (ConvertedFree(skill) && preview == null
                    && SkillAim.TryDirection(transform.position, directionalWorld, out _))
                    Cast(skill.id, ulong.MaxValue, mouseWorld, directionalWorld);
            }
            Cancel();
        }

        /// <summary>
        /// Runs a scripted press, release or cancel with a given aim point.
        /// </summary>
        public void InputForVerification(string action, int slot, Vector3 mouse)
        {
            // A disabled option leaves the normal guarded gameplay path untouched.
            if (!LobbySmokeProbe.Enabled || !IsOwner) return;
            mouseWorld = directionalWorld = mouse;
            if (action == "skill-cancel") Cancel();
            if (action == "skill-press") Press(slot, false);
            RefreshPreview();
            if (action == "skill-release") Release(slot);
        }
        /// <summary>
        /// Losing focus drops held aims and button capture.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (!focused) { Cancel(); primaryCaptured = false; }
        }

        public int SurgeCount => surgeCount.Value;
        public int ExtraAttacks => extraAttacks.Value;
        public bool LastStandUsed => lastStandUsed.Value;
        public float LastStandRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(lastStandEnd.Value
                - NetworkManager.ServerTime.Time)) : 0f;
        public bool DamageImmune => LastStandRemaining > 0f;
        public bool Spent(string id) => id == "warrior.last-stand" && LastStandUsed;

        public void WeaponAttackStartedServer(Vector3 direction,
            NetworkObject target, int epoch, bool directed)
        {
            if (!IsServer) return;
            RegisterAttack(new ExtraStrike
            {
                Direction = direction, Target = target, Epoch = epoch, Directed = directed
            });
        }

        /// <summary>
        /// Every attacksRequired attacks queue an extra strike; for example, with 3, every third
        /// attack strikes again after extraDelay.
        /// </summary>
        void RegisterAttack(ExtraStrike strike)
        {
            int rank = member.SkillLevel("warrior.attack-surge");
            if (rank <= 0) return;
            var skill = SkillCatalog.Current.Find("warrior.attack-surge");
            bool triggered = surgeCycle.Advance((int)skill.Number("attacksRequired", rank));
            surgeCount.Value = surgeCycle.Count;
            if (!triggered) return;
            strike.Due = NetworkManager.ServerTime.Time
                + skill.Number("extraDelay", rank);
            extraStrikes.Add(strike);
        }

        /// <summary>
        /// Removes due strikes in place and advances only past entries still waiting; strikes from
        /// stale epochs are dropped.
        /// </summary>
        void TickExtraStrikes(double now)
        {
            for (int i = 0; i < extraStrikes.Count;)
            {
                var strike = extraStrikes[i];
                if (now < strike.Due) { i++; continue; }
                extraStrikes.RemoveAt(i);
                if (!member.CanAct(strike.Epoch)) continue;
                bool launched;
                if (strike.WhirlwindRank > 0)
                {
                    HitWhirlwind(strike.WhirlwindRank, strike.Epoch, true, true);
                    launched = true;
                }
                else launched = player.ExtraAttackServer(strike.Direction,
                    strike.Target, strike.Epoch, strike.Directed);
                if (launched) extraAttacks.Value++;
            }
        }
        /// <summary>
        /// Lets last stand change lethal health loss; it always uses the rank 1 values for
        /// survivalHealth and duration.
        /// </summary>
        public int ResolveHealthLossServer(int amount)
        {
            if (!IsServer) return 0;
            int rank = member.SkillLevel("warrior.last-stand");
            var skill = SkillCatalog.Current.Find("warrior.last-stand");
            int lost = lastStandLife.DamageLoss(member.Health, amount, rank > 0,
                (int)skill.Number("survivalHealth", 1), skill.Number("duration", 1),
                NetworkManager.ServerTime.Time);
            lastStandUsed.Value = lastStandLife.Used;
            lastStandEnd.Value = lastStandLife.ImmuneUntil;
            return lost;
        }

        /// <summary>
        /// Clears surge progress and the last-stand timer, but leaves its used flag for the round.
        /// </summary>
        void ClearFinalPassiveEffects()
        {
            extraStrikes.Clear();
            surgeCycle.Reset();
            surgeCount.Value = 0;
            lastStandLife.Reset(false);
            lastStandEnd.Value = 0d;
        }

        void ResetFinalPassivesForNewGame()
        {
            lastStandLife.Reset(true);
            lastStandUsed.Value = false;
            lastStandEnd.Value = 0d;
            extraAttacks.Value = 0;
        }

        void LastStandVisuals(bool active)
        {
            if (active && DamageImmune && lastStandRing == null)
                lastStandRing = SkillVisuals.LastStand(transform);
            if (lastStandRing != null) lastStandRing.SetActive(active && DamageImmune);
        }

        /// <summary>
        /// One queued extra strike; a positive WhirlwindRank makes it a whirlwind pulse, otherwise
        /// a weapon attack.
        /// </summary>
        struct ExtraStrike
        {
            public double Due;
            public int Epoch;
            public int WhirlwindRank;
            public Vector3 Direction;
            public NetworkObject Target;
            public bool Directed;
        }
    }
}
