/*
 * Gathers the enchantments on a profile's equipped weapon, armor and accessory, and folds the
 * always-on ones into a stat bonus. Only version 5 profiles count; any other version yields no
 * enchantments and a weighted level of 0. StaticBonus takes only stat-bonus and
 * attack-self-loss-and-stat effects. It adds flat stats directly and converts percent parameters
 * to fractions. Combat-time effects are read separately through Carried by EquipmentCombatRules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LabScavs
{
    public sealed class EquipmentStatBonus
    {
        public readonly StatModifiers flat = new StatModifiers();
        public float movementIncrease;
        public float threatIncrease;
        /// <summary>
        /// Starts at 1 because it is a multiplier, not a sum.
        /// </summary>
        public float dashRemaining = 1f;
    }

    public static class EquipmentEffects
    {
        public static IEnumerable<EquipmentEnchantment> Carried(CharacterProfile profile)
        {
            if (profile.version != 5) return Enumerable.Empty<EquipmentEnchantment>();
            // Empty slots and ids with no matching instance are skipped, and a null enchantment
            // array counts as empty.
            return new[] { profile.weaponInstance, profile.armorInstance, profile.accessoryInstance }
                .Select(id => CharacterInstances.Find(profile, id))
                .Where(x => x != null)
                .SelectMany(x => x.enchantments ?? Array.Empty<EquipmentEnchantment>());
        }

        public static int WeightedLevel(CharacterProfile profile)
        {
            if (profile.version != 5) return 0;
            // An empty or unresolved slot adds 0 to the sum.
            return new[] { profile.weaponInstance, profile.armorInstance, profile.accessoryInstance }.Sum(id => CharacterInstances.Find(profile, id)?.level ?? 0);
        }

        public static EquipmentStatBonus StaticBonus(CharacterProfile profile)
        {
            var bonus = new EquipmentStatBonus(); var catalog = EquipmentGeneration.Current.Enchantments;
            foreach (var roll in Carried(profile)) { var definition = catalog.Find(roll.id); if (definition.effect != "stat-bonus" && definition.effect != "attack-self-loss-and-stat") continue;
                foreach (var p in roll.parameters) switch (p.key)
                {
                    // Resistances are read at combat time through SpecialResistance; these keys
                    // add nothing here.
                    case "burningResistance": case "frostResistance": case "selfHealthLoss": break;
                    case "strength": bonus.flat.strength += p.value; break;
                    case "agility": bonus.flat.agility += p.value; break;
                    case "perception": bonus.flat.perception += p.value; break;
                    case "intelligence": bonus.flat.intelligence += p.value; break;
                    case "constitution": bonus.flat.constitution += p.value; break;
                    case "charisma": bonus.flat.charisma += p.value; break;
                    case "attack": bonus.flat.attack += p.value; break;
                    case "armor": bonus.flat.armor += p.value; break;
                    case "magicDefense": bonus.flat.magicDefense += p.value; break;
                    case "maxHealth": bonus.flat.maxHealth += p.value; break;
                    case "physicalReduction": bonus.flat.physicalReduction += p.value; break;
                    case "magicReduction": bonus.flat.magicReduction += p.value; break;
                    case "resistance": bonus.flat.resistance += p.value; break;
                    // Percent parameters become fractions. Example: 15 becomes 0.15.
                    case "criticalChance": bonus.flat.criticalChance += p.value / 100f; break;
                    case "criticalDamage": bonus.flat.criticalDamage += p.value / 100f; break;
                    case "attackSpeedIncrease": bonus.flat.attackSpeed += p.value / 100f; break;
                    case "moveSpeedIncrease": bonus.movementIncrease += p.value / 100f; break;
                    case "threatIncrease": bonus.threatIncrease += p.value / 100f; break;
                    // Reductions multiply rather than add. Example: two 20% rolls give 0.8 × 0.8 =
                    // 0.64 remaining, not 0.6.
                    case "dashCooldownReduction": bonus.dashRemaining *= 1f - p.value / 100f; break;
                    // Any new static parameter key must get a case here, or this method throws for
                    // every profile that carries it.
                    default: throw new InvalidOperationException("Unsupported static equipment parameter: " + p.key);
                }
            }
            return bonus;
        }
    }
}
