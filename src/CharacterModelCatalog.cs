/*
 * Loads the character model catalog from tuning JSON, rejects any catalog that breaks its
 * structural rules, and checks appearances against the loaded models. Current parses on first read
 * and caches the result in a static field, so later Find and Accepts calls work on data that
 * Parse's checks already passed.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
namespace LabScavs
{
    [Serializable] public sealed class CharacterModelDefinition
    {
        public string id; public string name; public string prefabResource; public string paletteFile; public float lengthScale; public bool available;
        public string[] partIds; public string[] partLabels;
    }

    [Serializable] public sealed class CharacterModelCatalogData
    {
        public int schemaVersion; public string defaultModel; public CharacterModelDefinition[] models;
        /// <summary>
        /// Linear search by exact id that returns null when nothing matches; a null or empty id
        /// can't match because Parse requires every id to be non-empty.
        /// </summary>
        public CharacterModelDefinition Find(string id) { return models.FirstOrDefault(x => x.id == id); }
        public bool Accepts(CharacterAppearance appearance)
        {
            // A null appearance passes, while a supplied one must name an available model and
            // carry one color entry per part.
            if (appearance == null) return true;
            CharacterModelDefinition model = Find(appearance.model);
            // Exactly one color entry is needed per model part; an empty entry keeps the palette's swatch.
            return model != null && model.available && appearance.colors != null && appearance.colors.Length == model.partIds.Length;
        }
    }

    public static class CharacterModelCatalog
    {
        static CharacterModelCatalogData current;
        /// <summary>
        /// If Parse throws, nothing is stored in current, so the next read tries the file again.
        /// </summary>
        public static CharacterModelCatalogData Current { get { return current ?? (current = Parse(TuningJson.Read("character-models.json"))); } }
        public static CharacterModelCatalogData Parse(string json)
        {
            CharacterModelCatalogData result = JsonUtility.FromJson<CharacterModelCatalogData>(json);
            // Rejects the catalog unless every one of these holds: schema is 1; every model has an
            // id, a name, a finite positive lengthScale and part ids matching labels in count with
            // no repeats; available models also have a prefab, a palette and at least one part;
            // ids are unique; and defaultModel names an available model. Example: partIds [a,a]
            // gives a distinct count of 1 against a length of 2, so the catalog fails.
            if (result == null || result.schemaVersion != 1 || result.models == null || result.models.Length == 0 ||
                result.models.Any(x => x == null || string.IsNullOrEmpty(x.id) || string.IsNullOrEmpty(x.name) || float.IsNaN(x.lengthScale) || float.IsInfinity(x.lengthScale) || x.lengthScale <= 0 || x.partIds == null || x.partLabels == null || x.partIds.Length != x.partLabels.Length || x.partIds.Distinct(StringComparer.Ordinal).Count() != x.partIds.Length || x.available && (string.IsNullOrEmpty(x.prefabResource) || string.IsNullOrEmpty(x.paletteFile) || x.partIds.Length == 0)) ||
                result.models.Select(x => x.id).Distinct(StringComparer.Ordinal).Count() != result.models.Length || result.Find(result.defaultModel)?.available != true)
                throw new InvalidDataException("Invalid character model catalog.");
            return result;
        }
    }
}
