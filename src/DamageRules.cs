/*
 * Turns a raw hit into damage and rules on dash requests. Resolve decides whether a hit is
 * critical from a roll the server supplies and scales the amount. Mitigate then takes a percentage
 * off that amount using defense and subtracts a flat reduction. DashGate accepts dashes from one
 * owner only, in rising sequence order, and only once a cooldown has passed.
 */
using UnityEngine;

namespace LabScavs {
    public static class DamageRules {
        public static DamageResult Mitigate(DamageResult incoming,
            float armor, float magicDefense,
            float physicalReduction, float magicReduction, float defenseConstant
        ) {
            // Magic damage is checked against magic defense and magic reduction; every other kind
            // uses armor and physical reduction.
            bool magic = incoming.Kind == DamageKind.Magic;
            float defense = magic ? magicDefense : armor;
            float flat = magic ? magicReduction : physicalReduction;
            // The percentage comes off first and the flat amount after. A negative flat reduction
            // counts as zero, and the result is floored at zero. Example: with raw 100, a
            // Remaining fraction of 0.6 and flat 10, the result is 100 × 0.6 − 10 = 50.
            return new(
                Mathf.Max(0, incoming.RawAmount * StatRules.Remaining(defense, defenseConstant) -
                              Mathf.Max(0, flat)),
                incoming.Kind, incoming.Critical, incoming.Source, incoming.IsSkill,
                incoming.CriticalMultiplier, incoming.StatisticsId);
        }

        public static DamageResult Resolve(
            DerivedStats stats, float amount, float serverRoll,
            DamageSource source, DamageKind kind = DamageKind.Physical,
            bool allowNonAttackCritical = false, bool skillOrigin = false) {
            // A hit can be critical only if its amount is positive and its source is Attack,
            // unless allowNonAttackCritical is set. The test is strict: a roll of 0.2 against a
            // chance of 0.25 is critical.
            bool critical = amount > 0 &&
                            (source == DamageSource.Attack || allowNonAttackCritical) &&
                            serverRoll < stats.criticalChance;
            // Negative amounts become zero. criticalDamage is stored as the multiplier even when
            // the hit is not critical.
            return new(Mathf.Max(0, amount) * (critical ? stats.criticalDamage : 1),
                kind, critical, source, skillOrigin, stats.criticalDamage);
        }
    }

    public sealed class DashGate {
        readonly ulong owner;
        uint lastSequence;
        bool hasSequence;

        public DashGate(ulong owner) { this.owner = owner; }
        public double NextAllowedTime { get; private set; }
        public void Refresh(double now) { NextAllowedTime = now; }

        public bool TryAccept(ulong sender, uint sequence, Vector2 intent, double now,
            float cooldown, out Vector3 direction) {
            direction = Vector3.zero;
            // The signed difference lets the sequence wrap around: after 4294967295, sequence 0
            // gives a difference of 1 and is accepted. Repeated or older sequences are rejected.
            if (sender != owner || hasSequence &&
                unchecked((int)(sequence - lastSequence)) <= 0) return false;
            // The sequence is recorded before the direction and cooldown checks. A request refused
            // for cooldown still uses up its number and cannot be sent again.
            hasSequence = true;
            lastSequence = sequence;
            if (!AttackGate.TryDirection(intent, out direction) ||
                float.IsNaN(cooldown) || float.IsInfinity(cooldown) || cooldown <= 0 ||
                double.IsNaN(now) || double.IsInfinity(now) || now < NextAllowedTime)
                return false;
            NextAllowedTime = now + cooldown;
            return true;
        }
    }
}
