/*
 * Applies equipment enchantments to combat: conditional stat bonuses, dodge rolls, armor and
 * magic-defense ignore, and extra magic damage on attacks. Every query goes through Effects, which
 * filters the profile's carried enchantments by their catalog effect name. Resolve mitigates the
 * incoming damage and the extra magic bonus separately. It splits what was prevented into defense,
 * flat, immunity, physical and magic parts, and returns them in an EquipmentHit for statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Holds a resolved hit: the mitigated primary damage, the mitigated extra magic, the
    /// unmitigated incoming damage, and the prevented amounts.
    /// </summary>
    public readonly struct EquipmentHit
    {
        public readonly DamageResult Primary, Magic, Original;
        public readonly double StatisticsIntent, DefensePrevented, FlatPrevented, ImmunePrevented, PhysicalPrevented, MagicPrevented;
        public EquipmentHit(DamageResult primary, DamageResult magic, DamageResult original, double intent = 0, double defense = 0, double flat = 0, double immune = 0, double physicalPrevented = 0, double magicPrevented = 0)
        { Primary = primary; Magic = magic; Original = original; StatisticsIntent = intent; DefensePrevented = defense; FlatPrevented = flat; ImmunePrevented = immune; PhysicalPrevented = physicalPrevented; MagicPrevented = magicPrevented; }
        /// <summary>
        /// checked makes an int overflow of the combined amount throw instead of wrapping.
        /// </summary>
        public int Amount => checked(Primary.Amount + Magic.Amount);
        /// <summary>
        /// Sums both raw amounts but takes kind, critical flag and source from the original hit.
        /// </summary>
        public DamageResult Event => new DamageResult(Primary.RawAmount + Magic.RawAmount, Original.Kind, Original.Critical, Original.Source, Original.IsSkill, Original.CriticalMultiplier, Original.StatisticsId);
        /// <summary>
        /// Primary damage absorbs the loss first. Example: Primary 30, Magic 10, totalLost 35 gives
        /// min(10, max(0, 5)) = 5.
        /// </summary>
        public int MagicLost(int totalLost) => Mathf.Min(Magic.Amount, Mathf.Max(0, totalLost - Primary.Amount));
    }

    public static class EquipmentCombatRules
    {
        /// <summary>
        /// Single throws when the key is missing or appears twice.
        /// </summary>
        public static int Parameter(EquipmentEnchantment roll, string key) => roll.parameters.Single(p => p.key == key).value;
        public static IEnumerable<EquipmentEnchantment> Effects(CharacterProfile profile, string effect) => profile == null ? Enumerable.Empty<EquipmentEnchantment>() : EquipmentEffects.Carried(profile).Where(roll => EquipmentGeneration.Current.Enchantments.Find(roll.id).effect == effect);
        public static void AddConditional(StatModifiers bonus, CharacterProfile profile, int health, int maximum)
        {
            if (health <= 0 || maximum <= 0) return;
            // Compares health as a percent in doubles, strictly below the threshold. Example:
            // health 40, maximum 100, healthBelow 50 gives 4000 < 5000, so the bonus applies. Keys
            // other than the three stats, such as healthBelow, are ignored.
            foreach (var effect in Effects(profile, "below-health-stat-bonus")) if (health * 100d < maximum * (double)Parameter(effect, "healthBelow")) foreach (var p in effect.parameters) switch (p.key)
            {
                case "attack": bonus.attack += p.value; break;
                case "armor": bonus.armor += p.value; break;
                case "magicDefense": bonus.magicDefense += p.value; break;
            }
        }

        public static bool HasConditional(CharacterProfile profile) => Effects(profile, "below-health-stat-bonus").Any();

        /// <summary>
        /// Sums every carried parameter with this key, whatever its enchantment effect.
        /// </summary>
        public static float SpecialResistance(CharacterProfile profile, string key) => profile == null ? 0 : EquipmentEffects.Carried(profile).SelectMany(e => e.parameters).Where(p => p.key == key).Sum(p => (float)p.value);

        public static bool Dodge(CharacterProfile target, DamageResult incoming, Func<float> nextRoll)
        {
            if (!incoming.IsAttack) return false;
            bool dodged = false;
            // Each dodge effect rolls on its own, and |= still calls nextRoll after a success, so
            // one roll is used per effect. Example: dodgeChance 25 and roll 0.2 gives 20 < 25, a
            // dodge.
            foreach (var effect in Effects(target, "attack-dodge")) dodged |= nextRoll() * 100f < Parameter(effect, "dodgeChance");
            return dodged;
        }

        public static float ExtraMagic(CharacterProfile source, DamageResult incoming, DerivedStats stats)
        {
            if (!incoming.IsAttack) return 0;
            // A critical hit scales the bonus by the hit's multiplier when positive, else by the
            // stats' criticalDamage, else by 1. Example: magicDamage 10 at multiplier 1.5 gives
            // 15.
            return Effects(source, "attack-extra-magic-damage").Sum(e => (float)Parameter(e, "magicDamage")) * (incoming.Critical ? (incoming.CriticalMultiplier > 0 ? incoming.CriticalMultiplier : (stats != null ? stats.criticalDamage : 1f)) : 1f);
        }

        public static float Intent(CharacterProfile source, DamageResult incoming, DerivedStats stats) => incoming.RawAmount + Mathf.Max(0f, ExtraMagic(source, incoming, stats));

        public static EquipmentHit Resolve(CharacterProfile source, DerivedStats sourceStats, DamageResult incoming, float armor, float magicDefense, float physicalReduction, float magicReduction, float constant, bool magicImmune = false)
        {
            // Armor ignore applies only to attacks; magic-defense ignore, on the next line, only
            // to skills. Both are clamped so defense never drops below zero.
            var ignore = incoming.IsAttack ? Effects(source, "attack-ignore-armor").Sum(e => (float)Parameter(e, "armorIgnore")) : 0f;
            var ignoreMagic = incoming.IsSkill ? Effects(source, "skill-ignore-magic-defense").Sum(e => (float)Parameter(e, "magicDefenseIgnore")) : 0f;
            // Immunity zeroes magic-kind primary damage without calling Mitigate.
            var primary = magicImmune && incoming.Kind == DamageKind.Magic ? new DamageResult(0, incoming.Kind, false, incoming.Source, incoming.IsSkill, 0, null) : DamageRules.Mitigate(incoming, Mathf.Max(0, armor - ignore), Mathf.Max(0, magicDefense - ignoreMagic), physicalReduction, magicReduction, constant);
            var bonus = new DamageResult(magicImmune ? 0 : ExtraMagic(source, incoming, sourceStats), DamageKind.Magic, incoming.Critical, incoming.Source, incoming.IsSkill, incoming.CriticalMultiplier, null);
            bonus = DamageRules.Mitigate(bonus, armor, Mathf.Max(0, magicDefense - ignoreMagic), physicalReduction, magicReduction, constant);
            // The raw amount scaled by the defense curve alone; the gap down to the fully
            // mitigated amount is counted as flat prevention below.
            float primaryBlocked = incoming.RawAmount * StatRules.Remaining(Mathf.Max(0, incoming.Kind == DamageKind.Magic ? magicDefense - ignoreMagic : armor - ignore), constant);
            float extraBlocked = ExtraMagic(source, incoming, sourceStats) * StatRules.Remaining(Mathf.Max(0, magicDefense - ignoreMagic), constant);
            // Immunity counts magic-kind primary damage plus all extra magic as prevented by
            // immunity.
            double immune = (magicImmune && incoming.Kind == DamageKind.Magic ? incoming.RawAmount : 0) + (magicImmune ? ExtraMagic(source, incoming, sourceStats) : 0);
            double defense = (magicImmune && incoming.Kind == DamageKind.Magic ? 0 : Mathf.Max(0f, incoming.RawAmount - primaryBlocked)) + (magicImmune ? 0 : Mathf.Max(0f, ExtraMagic(source, incoming, sourceStats) - extraBlocked));
            double flat = (magicImmune && incoming.Kind == DamageKind.Magic ? 0 : Mathf.Max(0f, primaryBlocked - primary.RawAmount)) + (magicImmune ? 0 : Mathf.Max(0f, extraBlocked - bonus.RawAmount));
            double physicalPrevented = Mathf.Max(0f, incoming.RawAmount - primary.RawAmount);
            double magicPrevented = Mathf.Max(0f, ExtraMagic(source, incoming, sourceStats) - bonus.RawAmount);
            // Primary prevention is credited to physical for physical hits and to magic for magic
            // hits, where it adds to the bonus prevention.
            return new EquipmentHit(primary, bonus, incoming, incoming.RawAmount + ExtraMagic(source, incoming, sourceStats), defense, flat, immune, incoming.Kind == DamageKind.Physical ? physicalPrevented : 0d, (incoming.Kind == DamageKind.Magic ? physicalPrevented : 0d) + magicPrevented);
        }
    }
}
