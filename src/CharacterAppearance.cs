/*
 * Holds a character's chosen model id and per-region hex colour overrides, and resolves them
 * against a palette tied to that model's definition. An empty or missing colours entry means the
 * region uses the palette's original swatch, and ColorFor falls back to that swatch and then to
 * white. Palettes are read from the definition's palette file on first use, validated, and then
 * cached by file name for the rest of the process. A preset either supplies a full colour set or
 * restores the originals, and the per-region choice lists are built from all presets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    [Serializable]
    public sealed partial class CharacterAppearance
    {
        public string model = "anime-girl";
        public string[] colors = new string[8];
        public CharacterModelDefinition Definition => CharacterSpatialRules.Model(this);
        public string[] RegionIds { get { var d = Definition; return d.partIds; } }
        public string[] RegionLabels { get { var d = Definition; return d.partLabels; } }
        public static readonly string[] PartIds = { "Hair", "Eyes", "Top", "Shorts", "Belt", "Stocking", "Lime", "Green" };
        public static readonly string[] PartLabels = { "头发", "眼睛", "上衣", "短裤", "腰带", "长袜", "护腿", "饰带" };
        private static readonly Dictionary<string, Palette> palettes =
            new Dictionary<string, Palette>();
        private static Palette PaletteFor(CharacterModelDefinition definition)
        {
            // Only palettes that pass validation are added to the cache, so an invalid file throws
            // again on every later call rather than being remembered.
            Palette cached; if (palettes.TryGetValue(definition.paletteFile, out cached)) return cached;
            if (string.IsNullOrEmpty(definition.paletteFile)) throw new InvalidDataException("Model palette is not available.");
            var candidate = JsonUtility.FromJson<Palette>(TuningJson.Read(definition.paletteFile));
            // The swatch count must equal the model's part count, and presets with restoreOriginal
            // need no colours array of their own.
            if (candidate?.originalSwatches == null || candidate.originalSwatches.Length != definition.partIds.Length
                || !candidate.originalSwatches.All(Hex) || candidate.presets == null || candidate.presets.Length == 0
                || candidate.presets.Any(p => p == null || string.IsNullOrEmpty(p.name)
                    || (!p.restoreOriginal && (p.colors == null || p.colors.Length != definition.partIds.Length || !p.colors.All(Hex)))))
                throw new InvalidDataException("Invalid character model palette.");
            palettes.Add(definition.paletteFile, candidate); return candidate;
        }
        private static CharacterModelDefinition Female => CharacterModelCatalog.Current.Find("anime-girl");
        private Palette OwnPalette => PaletteFor(Definition);
        public static string[] PresetNames => PaletteFor(Female).presets.Select(p => p.name).ToArray();
        public string[] ModelPresetNames => OwnPalette.presets.Select(p => p.name).ToArray();
        /// <summary>
        /// Builds the options for one region: each preset contributes its colour for that part, or
        /// the original swatch if it restores originals. Case-insensitive de-duplication means
        /// "FF0000" and "ff0000" give a single choice, and an out-of-range part gives an empty
        /// list.
        /// </summary>
        private static string[] Choices(Palette palette, int count, int part)
        {
            if (part < 0 || part >= count) return Array.Empty<string>();
            return palette.presets.Select(p => p.restoreOriginal ? palette.originalSwatches[part] : p.colors[part])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Any hex string that fails to parse decodes to white, so the returned array always
        /// matches the choice count.
        /// </summary>
        private static Color[] Decode(string[] choices) => choices.Select(hex => ColorUtility.TryParseHtmlString("#" + hex, out var color) ? color : Color.white).ToArray();
        public static Color[] PresetColorsForPart(int index) => Decode(Choices(PaletteFor(Female), Female.partIds.Length, index));
        public Color[] ModelPresetColorsForPart(int index) => Decode(Choices(OwnPalette, RegionIds.Length, index));
        public bool ApplyPartPresetColor(int index, int choiceIndex)
        {
            var palette = OwnPalette; var choices = Choices(palette, RegionIds.Length, index); if (choiceIndex < 0 || choiceIndex >= choices.Length) return false;
            if (colors == null || colors.Length != RegionIds.Length) colors = new string[RegionIds.Length];
            // A choice equal to the original swatch is stored as an empty string, so the region
            // falls back to the default. Any other choice is stored in upper case.
            colors[index] = string.Equals(choices[choiceIndex], palette.originalSwatches[index], StringComparison.OrdinalIgnoreCase)
                ? "" : choices[choiceIndex].ToUpperInvariant();
            return true;
        }
        public static CharacterAppearance Ensure(CharacterProfile profile)
            => profile.appearance ?? (profile.appearance = new CharacterAppearance { model = CharacterModelCatalog.Current.defaultModel });
        public Color ColorFor(int index)
        {
            if (HasColor(index) && ColorUtility.TryParseHtmlString("#" + colors[index], out Color color)) return color;
            return index >= 0 && index < RegionIds.Length && ColorUtility.TryParseHtmlString("#" +
                OwnPalette.originalSwatches[index], out color) ? color : Color.white;
        }
        public bool HasColor(int index) => colors != null && index >= 0 && index < colors.Length && !string.IsNullOrEmpty(colors[index]);
        public void SetColor(int index, Color color)
        {
            if (index < 0 || index >= RegionIds.Length) return;
            if (colors == null || colors.Length != RegionIds.Length) colors = new string[RegionIds.Length];
            colors[index] = ColorUtility.ToHtmlStringRGB(color);
        }
        public bool SelectModel(string id)
        {
            var definition = CharacterModelCatalog.Current.Find(id); if (definition?.available != true) return false;
            // Reselecting the current model keeps the overrides. Switching models replaces them
            // with an empty array sized to the new definition's part count.
            if (model == id) return true; model = id; colors = new string[definition.partIds.Length]; return true;
        }
        public void Reset() { model = Definition.id; colors = new string[Definition.partIds.Length]; }
        public void ApplyPreset(int preset)
        {
            // Reset runs before the range check, so an out-of-range preset index still clears
            // every region back to its originals. The preset's array is cloned, so later SetColor
            // calls do not change the cached palette.
            var palette = OwnPalette; Reset(); if (preset < 0 || preset >= palette.presets.Length) return;
            if (!palette.presets[preset].restoreOriginal) colors = (string[])palette.presets[preset].colors.Clone();
        }
        public static bool Validate(CharacterAppearance value)
            => CharacterModelCatalog.Current.Accepts(value);
        /// <summary>
        /// Example: model "anime-girl" with colours ["", "FF0000"] gives the key
        /// "anime-girl|,FF0000".
        /// </summary>
        public string Key => model + "|" + string.Join(",", colors ?? Array.Empty<string>());
        [Serializable] private sealed class Preset { public string name; public string[] colors; public bool restoreOriginal; }
        [Serializable] private sealed class Palette { public string[] originalSwatches; public Preset[] presets; }
    }
}
