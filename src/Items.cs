/*
 * Loads the equipment icon art catalog from the equipment-art.json tuning file and checks it
 * before use. The serializable classes mirror the JSON shape so JsonUtility can fill them.
 * ParseConfiguration first checks the overlay settings. It then cross-checks the legendary masks
 * against the legendary enchantments, the levels against the maximum equipment level, and the
 * foregrounds against every balance item in three tiers. Any mismatch throws InvalidDataException.
 * The lookup methods then search the checked arrays.
 */
using UnityEngine;

namespace LabScavs
{
    [System.Serializable]
    public sealed class LegendaryMaskArt
    {
        public string id;
        public string resource;
        public string source;
        public string tint;
        public float scale;
        public float sourceRadius;
        /// <summary>
        /// Set by ParseConfiguration from the parsed tint string; as a property rather than a
        /// field, JsonUtility does not read it from the JSON.
        /// </summary>
        public Color Color { get; internal set; }
    }

    [System.Serializable]
    public sealed class EquipmentLevelArt
    {
        public int level;
        public string tier;
        public string background;
        public string frame;
        /// <summary>
        /// Must be true exactly when the generation grade for this level has a legendaryCount above
        /// zero, or parsing fails.
        /// </summary>
        public bool legendaryOverlay;
    }

    [System.Serializable]
    public sealed class EquipmentForegroundArt
    {
        public string id;
        public string tier;
        public string resource;
        public string source;
        public float scale;
    }

    [System.Serializable]
    public sealed class EquipmentBackgroundArt
    {
        public string id;
        public string resource;
        public string source;
    }

    [System.Serializable]
    public sealed class EquipmentIconArt
    {
        public int schemaVersion;
        public float overlayOpacity;
        public string overlayProjection;
        public float overlayInset;
        public float overlayEdgeSoftness;
        public int overlayTextureSize;
        public LegendaryMaskArt[] legendaryMasks;
        public EquipmentLevelArt[] levels;
        public EquipmentForegroundArt[] foregrounds;
        public EquipmentBackgroundArt[] backgrounds;
        static EquipmentIconArt current;
        /// <summary>
        /// Parsed on first access and cached; if parsing throws, current stays null, so the next
        /// access reads and parses the file again.
        /// </summary>
        public static EquipmentIconArt Current { get { return current ?? (current = ParseConfiguration(TuningJson.Read("equipment-art.json"))); } }
        public LegendaryMaskArt Find(string id) { return System.Linq.Enumerable.FirstOrDefault(legendaryMasks, x => x.id == id); }
        /// <summary>
        /// Throws ArgumentException for an unlisted level, while Find and Foreground return null
        /// when nothing matches.
        /// </summary>
        public EquipmentLevelArt Level(int level) { return System.Linq.Enumerable.FirstOrDefault(levels, x => x.level == level) ?? throw new System.ArgumentException("Unknown equipment visual level."); }
        public EquipmentForegroundArt Foreground(string id, string tier) { return System.Linq.Enumerable.FirstOrDefault(foregrounds, x => x.id == id && x.tier == tier); }
        /// <summary>
        /// Uses First, so an unknown id throws InvalidOperationException instead of returning null.
        /// </summary>
        public EquipmentBackgroundArt Background(string id) { return System.Linq.Enumerable.First(backgrounds, x => x.id == id); }
        public static EquipmentIconArt ParseConfiguration(string json)
        {
            var art = JsonUtility.FromJson<EquipmentIconArt>(json);
            // Inset must lie in [0, 0.5), and softness must stay below 1 - 2 × inset; inset 0.2
            // caps softness below 0.6. Texture size must be a power of two from 64 to 1024.
            // Opacity must lie in (0, 1]. Mask ids must be distinct, and null masks count as null
            // ids, so two null masks also fail the distinct count.
            if (art == null || art.schemaVersion != 2 || art.overlayProjection != "radial-to-diamond" ||
                !Finite(art.overlayInset) || art.overlayInset < 0 || art.overlayInset >= .5f ||
                !Finite(art.overlayEdgeSoftness) || art.overlayEdgeSoftness <= 0 ||
                art.overlayEdgeSoftness >= 1 - 2 * art.overlayInset || art.overlayTextureSize < 64 ||
                art.overlayTextureSize > 1024 || !Mathf.IsPowerOfTwo(art.overlayTextureSize) ||
                !Finite(art.overlayOpacity) || art.overlayOpacity <= 0 || art.overlayOpacity > 1 ||
                art.legendaryMasks == null ||
                System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(art.legendaryMasks, x => x == null ? null : x.id))) != art.legendaryMasks.Length)
                throw new System.IO.InvalidDataException("Invalid equipment art configuration.");
            var legendary = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(EquipmentGeneration.Current.Enchantments.enchantments, e => e.grade == "legendary"),
                e => e.id), x => x);
            // Comparing sorted id lists means each legendary enchantment has exactly one mask and
            // no mask names any other id.
            if (!System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(art.legendaryMasks, x => x == null ? null : x.id), x => x), legendary))
                throw new System.IO.InvalidDataException("Legendary overlay catalog mismatch.");
            foreach (var mask in art.legendaryMasks)
            {
                Color tint;
                // Besides the path checks, scale must be exactly 1, sourceRadius must lie in (0,
                // 2], and tint must parse as an HTML color string.
                if (string.IsNullOrEmpty(mask.resource) || !mask.resource.StartsWith("Equipment/Enchantments/", System.StringComparison.Ordinal) ||
                    mask.resource.Contains("..") || string.IsNullOrEmpty(mask.source) ||
                    mask.source.Contains("..") || mask.scale != 1 || !Finite(mask.sourceRadius) ||
                    mask.sourceRadius <= 0 || mask.sourceRadius > 2 ||
                    !ColorUtility.TryParseHtmlString(mask.tint, out tint))
                    throw new System.IO.InvalidDataException("Invalid legendary mask art: " + mask.id);
                mask.Color = tint;
            }
            var generation = EquipmentGeneration.Current.Generation;
            // Sorted levels must equal 0..maximumEquipmentLevel, so a maximum of 4 needs levels 0
            // through 4, each once; a null entry maps to -1 and fails. There must be exactly five
            // backgrounds with distinct ids, and foreground id/tier pairs must be unique.
            if (art.levels == null ||
                !System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(art.levels, x => x == null ? -1 : x.level), x => x), System.Linq.Enumerable.Range(0, generation.maximumEquipmentLevel + 1)) ||
                art.backgrounds == null || art.backgrounds.Length != 5 ||
                System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(art.backgrounds, x => x == null ? null : x.id))) != art.backgrounds.Length ||
                art.foregrounds == null ||
                System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(art.foregrounds, x => (x == null ? null : x.id) + "/" + (x == null ? null : x.tier)))) != art.foregrounds.Length)
                throw new System.IO.InvalidDataException("Invalid equipment foreground/background/level mapping.");
            foreach (var bg in art.backgrounds)
                if (string.IsNullOrEmpty(bg.id) || !Resource(bg.resource) || !Source(bg.source)) throw new System.IO.InvalidDataException("Invalid equipment background.");
            // Runs after the backgrounds are checked, so each level's background id must name one
            // of those five entries.
            foreach (var entry in art.levels)
                if (!System.Linq.Enumerable.Contains(new[] { "plain", "good", "fine" }, entry.tier) ||
                    !System.Linq.Enumerable.Contains(new[] { "silver", "gold", "prismatic" }, entry.frame) ||
                    !System.Linq.Enumerable.Any(art.backgrounds, x => x.id == entry.background) ||
                    entry.legendaryOverlay != (generation.Grade(entry.level).legendaryCount > 0))
                    throw new System.IO.InvalidDataException("Invalid equipment level layers.");
            // Builds the expected id/tier keys; 10 items give 30 keys, from "id/plain" through
            // "id/fine".
            var expectedForegrounds = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.SelectMany(CharacterBalance.Current.items, x => System.Linq.Enumerable.Select(new[] { "plain", "good", "fine" }, t => x.id + "/" + t)), x => x);
            if (!System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(art.foregrounds, x => x.id + "/" + x.tier), x => x), expectedForegrounds))
                throw new System.IO.InvalidDataException("Equipment foreground coverage mismatch.");
            foreach (var fg in art.foregrounds)
                if (!Resource(fg.resource) || !Source(fg.source) || !Finite(fg.scale) || fg.scale <= 0 || fg.scale > 1) throw new System.IO.InvalidDataException("Invalid equipment foreground.");
            return art;
        }
        /// <summary>
        /// Resource and Source both need a non-empty path with their fixed prefix and no "..".
        /// </summary>
        static bool Resource(string path) { return !string.IsNullOrEmpty(path) && path.StartsWith("Equipment/", System.StringComparison.Ordinal) && !path.Contains(".."); }
        static bool Source(string path) { return !string.IsNullOrEmpty(path) && path.StartsWith("Art/SkillIcons/Equipment/", System.StringComparison.Ordinal) && !path.Contains(".."); }
        /// <summary>
        /// Rejects NaN and both infinities; the range checks above cannot do this alone, because
        /// comparisons with NaN are false.
        /// </summary>
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
