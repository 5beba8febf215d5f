/*
 * Priest presentation settings with load-time validation, plus the catalog of priest skill ids and
 * their parameter contracts. Validate rejects missing settings, sizes that are not finite and
 * positive, fewer than 8 wave segments, an icon list that is not exactly six non-blank names, and
 * colors that are not three components within 0 to 1. PriestSkills classifies ids through simple
 * predicates. Contracts yields one Contract per skill, recording whether its effect is active, its
 * required target-mode string and its exact parameter keys. ValidateParameters checks that a
 * loaded SkillDefinition matches these and that its values stay within range.
 */
using System;
using System.IO;
using System.Linq;

namespace LabScavs
{
    [Serializable] public sealed class PriestSettings {
        public float[] lightColor, darkColor; public float effectSeconds, stationaryRadius, projectileRadius; public int waveVisualSegments;
        public float healingProjectileDiameter, smiteProjectileWidth, smiteProjectileLength;
        public float beaconHeight, beaconThickness, beaconVerticalLength, beaconHorizontalLength, beaconCrossOffset, infusionWidth, infusionHeight;
        public float sanctuaryAlpha;
        public string[] blessingStatusIcons;
        public string notes;
        public static void Validate(PriestSettings p) {
            // Any single failing check throws the same InvalidDataException, whose message does
            // not say which field failed.
            if (p == null || new[] { p.effectSeconds, p.stationaryRadius, p.projectileRadius, p.healingProjectileDiameter, p.smiteProjectileWidth, p.smiteProjectileLength,
                    p.beaconHeight, p.beaconThickness, p.beaconVerticalLength, p.beaconHorizontalLength, p.beaconCrossOffset, p.infusionWidth, p.infusionHeight,
                p.sanctuaryAlpha }.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v <= 0) || p.waveVisualSegments < 8 ||
                p.blessingStatusIcons == null || p.blessingStatusIcons.Length != 6 || p.blessingStatusIcons.Any(string.IsNullOrWhiteSpace) ||
                new[] { p.lightColor, p.darkColor }.Any(c => c == null || c.Length != 3 || c.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v < 0 || v > 1)))
                throw new InvalidDataException("Invalid priest presentation.");
        }
    }
    public static class PriestSkills {
        public const string Prayer = "priest.prayer", Grace = "priest.divine-grace", Touch = "priest.healing-touch", Protection = "priest.protection", Strength = "priest.strength-blessing",
            Agility = "priest.agility-blessing", Wisdom = "priest.wisdom-blessing", Wave = "priest.healing-wave", Infusion = "priest.holy-infusion", Smite = "priest.divine-smite",
            Haste = "priest.divine-haste", Cleanse = "priest.cleanse", Nova = "priest.holy-nova", Sanctuary = "priest.sanctuary", Beacon = "priest.hope-beacon";
        /// <summary>
        /// Ordinal prefix match, so case differs and null ids are treated as not priest.
        /// </summary>
        public static bool IsPriest(string id) => id != null && id.StartsWith("priest.", StringComparison.Ordinal);
        public static bool Ground(string id) => id == Sanctuary;
        public static bool Friendly(string id) => id == Protection || id == Infusion || id == Cleanse;
        public static bool ThroughWalls(string id) => id == Infusion || id == Sanctuary;
        /// <summary>
        /// Skills without a manaCost parameter cost 0 instead of failing the lookup.
        /// </summary>
        public static float Cost(SkillDefinition skill, int rank) => skill.parameters.Any(p => p.key == "manaCost") ? skill.Number("manaCost", rank) : 0;
        /// <summary>
        /// Builds a new array with new Contract objects on every access.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ISkillImplementation> Contracts { get {
            return new ISkillImplementation[] {
                new Contract(Prayer,false,"自身","cooldown","maxMana","manaRestore","intervalNumerator"),
                new Contract(Grace,false,"自身","cooldown","magicDefense"),
                new Contract(Touch,false,"指向性","cooldown","range","healing","charismaMultiplier","projectileSpeed","lifetime"),
                new Contract(Protection,true,"指向性","cooldown","range","charisma","duration"), new Contract(Strength,false,"自身","cooldown","attack"),
                new Contract(Agility,false,"自身","cooldown","agility"), new Contract(Wisdom,false,"自身","cooldown","intelligence"),
                new Contract(Wave,true,"自身","cooldown","manaCost","radius","healing","charismaMultiplier","projectileSpeed"),
                new Contract(Infusion,true,"指向性","cooldown","manaCost","range","healing","charismaMultiplier"),
                new Contract(Smite,false,"指向性","cooldown","range","damage","charismaMultiplier","projectileSpeed","lifetime"),
                new Contract(Haste,false,"自身","cooldown","attackSpeed"),
                new Contract(Cleanse,true,"指向性","cooldown","manaCost","range"),
                new Contract(Nova,true,"自身","cooldown","manaCost","radius","healing","charismaMultiplier","projectileSpeed"),
                new Contract(Sanctuary,true,"非指向性","cooldown","manaCost","range","radius","healing","charismaMultiplier","magicReduction","duration","tickSeconds"),
                new Contract(Beacon,false,"自身","cooldown","healthThreshold","healingMultiplier")
            }; } }
        private sealed class Contract : ISkillImplementation {
            private readonly string mode; private readonly string[] keys;
            /// <summary>
            /// Each contract is exactly one of active or passive.
            /// </summary>
            public string Id { get; } public bool HasActiveEffect { get; } public bool HasPassiveEffect => !HasActiveEffect;
            public Contract(string id, bool active, string target, params string[] numbers) { Id = id; HasActiveEffect = active; mode = target; keys = numbers; }
            public void ValidateParameters(SkillDefinition s) {
                // Beacon must have max level 1 and every other skill 3. Keys are compared as
                // sorted sequences, so their order does not matter, but a missing, extra or
                // duplicate key fails. Beacon, for example, must have exactly cooldown,
                // healthThreshold and healingMultiplier.
                if (s.MaxLevel != (Id == Beacon ? 1 : 3) || s.cooldownMode != "有限" || s.targetMode != mode ||
                    !s.parameters.Select(p => p.key).OrderBy(k => k).SequenceEqual(keys.OrderBy(k => k)))
                    throw new System.IO.InvalidDataException("Priest skill contract mismatch: " + Id);
                // Every value must be finite and non-negative. The listed keys must also be
                // strictly positive, and healthThreshold must not exceed 1, so 0.3 passes while 0
                // and 1.2 throw.
                foreach (var p in s.parameters) foreach (var v in p.values) if (float.IsNaN(v) || float.IsInfinity(v) || v < 0 || (new[]{"range","radius","duration","tickSeconds","lifetime","projectileSpeed","intervalNumerator","stationarySeconds","healingMultiplier","healthThreshold"}.Contains(p.key) && v <= 0) || (p.key == "healthThreshold" && v > 1)) throw new System.IO.InvalidDataException("Invalid priest parameter: " + Id + "." + p.key);
            }
        }
    }
}
