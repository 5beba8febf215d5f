/*
 * Holds the hunter skill ids and validates skill data against a fixed contract for each id. Each
 * contract pins whether the skill is active or passive, its target-mode string, and the exact set
 * of parameter keys it expects. `ValidateParameters` throws InvalidDataException on any mismatch
 * or out-of-range value, checking every level of every parameter. `PoisonClock` keeps count of
 * poison stacks and runs two independent timers: one for periodic loss ticks and one for stack
 * decay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LabScavs
{
    public static class HunterSkills
    {
        public const string Aim = "hunter.aim";
        public const string Shuttle = "hunter.shuttle";
        public const string Run = "hunter.run-and-gun";
        public const string Precision = "hunter.precision-shooting";
        public const string Longshot = "hunter.longshot";
        public const string Solitary = "hunter.solitary-hunt";
        public const string Eye = "hunter.keen-eye";
        public const string Pursuit = "hunter.pursuit";
        public const string Cloud = "hunter.cloud-arrow";
        public const string Rain = "hunter.arrow-rain";
        public const string Bolt = "hunter.heavy-bolt";
        public const string Trap = "hunter.bear-trap";
        public const string Poison = "hunter.poison-dart";
        public const string Hound = "hunter.bloodhound";
        public const string Bleed = "hunter.bleeding-shot";

        /// <summary>
        /// True only for arrow rain and bear trap.
        /// </summary>
        public static bool Ground(string id) => id == Rain || id == Trap;

        /// <summary>
        /// Builds a new array of contracts on each access.
        /// </summary>
        public static IEnumerable<ISkillImplementation> Contracts
        {
            get
            {
                return new ISkillImplementation[]
                {
                    new Contract(Aim,false,"自身","cooldown","stationarySeconds","perception"),
                    new Contract(Shuttle,false,"自身","cooldown","dashReduction"),
                    new Contract(Run,false,"自身","cooldown"),
                    new Contract(Precision,false,"自身","cooldown","criticalChance"),
                    new Contract(Longshot,true,"自身","cooldown","duration","rangeBonus","damagePerDistance"),
                    new Contract(Solitary,false,"自身","cooldown","radius","attack"),
                    new Contract(Eye,false,"自身","cooldown","perception"),
                    new Contract(Pursuit,false,"自身","cooldown","agility"),
                    new Contract(Cloud,true,"非指向性","cooldown","range","projectileSpeed","width","attackMultiplier"),
                    new Contract(Rain,true,"非指向性","cooldown","range","radius","duration","tickSeconds","damage","attackMultiplier","slow"),
                    new Contract(Bolt,true,"指向性","cooldown","range","projectileSpeed","damage","knockback","knockbackSpeed","stun"),
                    new Contract(Trap,true,"非指向性","cooldown","range","duration","bodyRadiusRatio","damage","root"),
                    new Contract(Poison,true,"指向性","cooldown","range","projectileSpeed","stacks","healthFraction","tickSeconds","decaySeconds"),
                    new Contract(Hound,true,"自身","cooldown","duration","strength","agility","constitution","intelligence","perception","charisma","range","attackInterval","attackVisualDegrees","searchRange","bodyRadius","bodyHeight","followDistance","spawnOffset"),
                    new Contract(Bleed,false,"自身","cooldown","chance","duration","healthFraction","tickSeconds","healingMultiplier")
                };
            }
        }

        private sealed class Contract : ISkillImplementation
        {
            private readonly string mode;
            private readonly string[] keys;
            public string Id { get; }
            public bool HasActiveEffect { get; }
            /// <summary>
            /// Defined as the complement of HasActiveEffect, so each contract is exactly one of
            /// active or passive.
            /// </summary>
            public bool HasPassiveEffect => !HasActiveEffect;

            /// <summary>
            /// The key order given here does not matter, because validation sorts both key lists
            /// before comparing them.
            /// </summary>
            public Contract(string id, bool active, string mode, params string[] keys)
            {
                Id = id;
                HasActiveEffect = active;
                this.mode = mode;
                this.keys = keys;
            }

            public void ValidateParameters(SkillDefinition skill)
            {
                // Both key lists are sorted and compared element by element, so order is ignored
                // but a duplicate key in the data causes a mismatch. Example: data keys [range,
                // cooldown] match contract keys [cooldown, range].
                if (skill.cooldownMode != "有限" || skill.targetMode != mode
                    || !skill.parameters.Select(p => p.key).OrderBy(x => x).SequenceEqual(keys.OrderBy(x => x)))
                {
                    throw new InvalidDataException("猎人技能绑定字段不匹配：" + Id);
                }
                foreach (SkillNumber p in skill.parameters)
                {
                    // Checks every level from 1 to MaxLevel. When MaxLevel is below 1, no values
                    // are checked.
                    for (int level = 1; level <= skill.MaxLevel; level++)
                    {
                        float v = skill.Number(p.key, level);
                        // Every value must be finite and at least 0. The listed keys (durations,
                        // intervals, ranges, speeds and sizes) must be strictly positive, because
                        // && binds tighter than ||.
                        if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f
                            || new[] { "duration","range","radius","projectileSpeed","width","tickSeconds","decaySeconds","stationarySeconds","attackInterval","searchRange","knockbackSpeed","bodyRadiusRatio","bodyRadius","bodyHeight","followDistance","spawnOffset"}.Contains(p.key) && v <= 0f)
                        {
                            throw new InvalidDataException("猎人技能数值无效：" + Id + "." + p.key);
                        }
                        // With the non-negative check above, these ratios must lie in 0 to 1
                        // inclusive.
                        if (new[] { "chance", "healthFraction", "healingMultiplier" }.Contains(p.key) && v > 1f)
                        {
                            throw new InvalidDataException("技能比例必须在0到1之间：" + Id);
                        }
                        if (p.key == "attackVisualDegrees")
                        {
                            // Allows 0 to 360, excluding 0 and including 360.
                            if (v <= 0f || v > 360f)
                            {
                                throw new InvalidDataException("猎犬攻击弧线角度必须在0到360之间：" + Id);
                            }
                        }
                        if (p.key == "stacks")
                        {
                            // Example: 2.5 fails the floor test and 0 fails the lower bound.
                            if (v < 1 || v != Math.Floor(v))
                            {
                                throw new InvalidDataException("中毒层数必须为正整数。");
                            }
                        }
                    }
                }
            }
        }
    }

    // Discrete loss ticks and stack decays run on separate timers.
    public sealed class PoisonClock
    {
        /// <summary>
        /// The intervals are captured only when the first stacks arrive on an empty clock.
        /// </summary>
        private double lossInterval;
        private double decayInterval;
        public int Stacks { get; private set; }
        public double NextLoss { get; private set; }
        public double NextDecay { get; private set; }

        /// <summary>
        /// Calls with non-positive stacks or intervals are ignored. Adding stacks to a clock that
        /// already has some keeps the current schedule and intervals. Example: Add(3, 10, 1, 4) on
        /// an empty clock sets NextLoss 11 and NextDecay 14. The checked sum throws
        /// OverflowException if the stack count overflows int.
        /// </summary>
        public void Add(int stacks, double now, double lossSeconds, double decaySeconds)
        {
            if (stacks <= 0 || lossSeconds <= 0d || decaySeconds <= 0d)
            {
                return;
            }
            if (Stacks == 0)
            {
                lossInterval = lossSeconds;
                decayInterval = decaySeconds;
                NextLoss = now + lossInterval;
                NextDecay = now + decayInterval;
            }
            Stacks = checked(Stacks + stacks);
        }

        /// <summary>
        /// Plays every event due by `now` in time order, with a tolerance of 1e-8, and passes the
        /// current stack count to `loss`. Example: 3 stacks, loss interval 1, decay interval 4,
        /// started at 10, then Advance(14). Losses fire at 11, 12, 13 and 14 with 3 stacks each,
        /// then the decay at 14 drops the count to 2. NextLoss is now 15 and NextDecay is 18.
        /// </summary>
        public void Advance(double now, Action<int> loss)
        {
            while (Stacks > 0)
            {
                // Equality with a floating timer is expected. If both times are
                // due, the loss is evaluated first.
                if (NextLoss <= NextDecay + 1e-8d && NextLoss <= now + 1e-8d)
                {
                    loss(Stacks);
                    // When the callback has emptied the clock, the loop stops without scheduling
                    // another loss.
                    if (Stacks <= 0)
                    {
                        break;
                    }
                    NextLoss += lossInterval;
                }
                else if (NextDecay <= now + 1e-8d)
                {
                    // When this removes the last stack, the loop ends. The stale times are
                    // replaced by the next Add, because it starts a fresh schedule when Stacks is
                    // 0.
                    --Stacks;
                    // If the last stack equally triggers both events, the
                    // discrete loss is followed immediately by this decay.
                    NextDecay += decayInterval;
                }
                else
                {
                    break;
                }
            }
        }

        public void Clear()
        {
            // Zeroing Stacks makes the next Add pick up new intervals and restart both timers.
            Stacks = 0;
            NextLoss = NextDecay = 0d;
        }
    }
}
