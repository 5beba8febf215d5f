/*
 * Loads the character balance JSON from streaming assets once, validates it and caches it together
 * with a fingerprint of the raw text. Parsing takes two passes. First, the DataContract JSON
 * reader exposes the document as XML so the code can confirm that key numeric fields exist and are
 * JSON numbers; JsonUtility would leave missing fields at their default values. Second,
 * JsonUtility fills CharacterBalanceData, and ValidateConfiguration checks ranges, the links
 * between items, slots and starter catalogs, and finally a freshly built profile against
 * CharacterRules. The remaining types are serializable data shapes for attributes, stat modifiers,
 * profiles and equipment.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;
using System.Text;
using UnityEngine;
namespace LabScavs {
public static class CharacterBalance {
    private static CharacterBalanceData current; private static string fingerprint;
    public static CharacterBalanceData Current => EnsureLoaded();
    public static string Fingerprint => EnsureLoaded() != null ? fingerprint : null;
    public static string FilePath => Path.Combine(Application.streamingAssetsPath, "Balance/character-balance.json");
    private static CharacterBalanceData EnsureLoaded() {
        // Loading is lazy. If reading, parsing or validating throws, current stays null, so the
        // next access retries the whole load, and the fingerprint is set only after validation
        // succeeds.
        if (current != null) return current;
        string text = File.ReadAllText(FilePath); var data = ParseConfiguration(text);
        // The discarded read exists only to run the skill catalog getter before equipment
        // validation uses the generation data.
        _ = SkillCatalog.Current; var generation = EquipmentGeneration.Current;
        generation.ValidateEquipment(data); fingerprint = TuningJson.Fingerprint(text, null); return current = data;
    }
    public static CharacterBalanceData ParseConfiguration(string json) {
        // The JSON reader turns each value into an element with a type attribute, so checking for
        // "number" tells a real number apart from a string or an absent key.
        using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max)) {
            var root = XElement.Load(reader); var defaults = root.Element("defaultAttributes");
            foreach (string name in new[] { "strength", "agility", "perception", "intelligence", "constitution", "charisma" }) {
                // Each default attribute must also parse as an int, so a value such as 3.5 is
                // rejected here before JsonUtility reads it.
                if (defaults?.Element(name) == null || (string)defaults.Element(name).Attribute("type") != "number"
                    || !int.TryParse(defaults.Element(name).Value, out _)) throw new InvalidDataException("Missing or invalid default attribute: " + name);
            }
            var conversion = root.Element("defenseConversionConstant");
            if (conversion == null || (string)conversion.Attribute("type") != "number") throw new InvalidDataException("Missing or invalid defenseConversionConstant.");
            var scaling = root.Element("scaling")?.Element("charismaResistance");
            if (scaling == null || (string)scaling.Attribute("type") != "number") throw new InvalidDataException("Missing or invalid charismaResistance scaling.");
        }
        var data = JsonUtility.FromJson<CharacterBalanceData>(json);
        ValidateConfiguration(data); return data;
    }
    public static void ValidateConfiguration(CharacterBalanceData data) {
        // schemaVersion must be exactly 5, maxNameLength must be 1 to 16, and "nearest-half-up" is
        // the only rounding mode accepted.
        if (data == null || data.schemaVersion != 5 || data.attributePoints < 0 || data.attributePoints > 1000
            || data.maxNameLength < 1 || data.maxNameLength > 16
            || !Positive(data.baseMoveSpeed) || !Positive(data.conversionConstant)
            || !Positive(data.defenseConversionConstant) || data.damageRounding != "nearest-half-up" || data.baseStats == null
            || !Positive(data.baseStats.maxHealth) || data.scaling == null
            || data.unarmed == null || data.items == null || data.starterItemIds == null
            || data.legacyStarterItemIds == null || data.previousStarterItemIds == null
            || data.previousV3StarterItemIds == null || data.retiredItems == null || data.slots == null)
            throw new InvalidDataException("Character balance JSON is invalid.");
        // The defaults must fit the point budget with no negative attribute. For example, a budget
        // of 30 with defaults summing to 31 throws.
        if (data.defaultAttributes == null || data.defaultAttributes.Total > data.attributePoints
            || Enumerable.Range(0, 6).Any(i => data.defaultAttributes.Get(i) < 0))
            throw new InvalidDataException("Default attribute allocation is invalid.");
        // The dash duration may not exceed its cooldown: a 1.5 cooldown with a 0.2 duration
        // passes, while a 2 duration fails.
        if (data.dash == null || !Positive(data.dash.baseCooldown) || !Positive(data.dash.distance)
            || !Positive(data.dash.duration) || data.dash.duration > data.dash.baseCooldown)
            throw new InvalidDataException("Dash configuration is invalid.");
        // The projectile colour is an RGB triple with each component from 0 to 1.
        if (data.magicProjectileColor == null || data.magicProjectileColor.Length != 3
            || data.magicProjectileColor.Any(x => !Finite(x) || x < 0f || x > 1f))
            throw new InvalidDataException("Magic projectile presentation is invalid.");
        ValidateModifiers(data.baseStats);
        foreach (float scale in new[] { data.scaling.strengthAttack, data.scaling.agilityMoveSpeed,
            data.scaling.perceptionCriticalChance, data.scaling.constitutionHealth, data.scaling.charismaResistance })
            if (!Finite(scale) || scale < 0f) throw new InvalidDataException("Attribute scaling is invalid.");
        // There must be exactly three named slots whose sorted ids are accessory, armor and
        // weapon. Comparing the sorted ids also rules out duplicates, while the order in the file
        // does not matter.
        if (data.slots.Length != 3 || data.slots.Any(s => s == null || string.IsNullOrEmpty(s.name))
            || !data.slots.Select(s => s.id).OrderBy(id => id).SequenceEqual(new[] { "accessory", "armor", "weapon" }))
            throw new InvalidDataException("Equipment slots are invalid.");
        // The unarmed entry goes through the same checks as the catalog items.
        foreach (var item in data.items.Concat(new[] { data.unarmed })) {
            if (item == null || string.IsNullOrEmpty(item.id) || string.IsNullOrEmpty(item.name)
                || !data.slots.Any(s => s.id == item.slot) || item.modifiers == null)
                throw new InvalidDataException("Equipment configuration is invalid.");
            if (item.slot == "weapon") {
                // The weapon name must parse to a defined WeaponKind and convert back to the
                // identical text, so numeric strings such as "2" and near-miss spellings are
                // rejected.
                if (!Positive(item.range) || !Positive(item.attackInterval)
                    || !Enum.TryParse(item.weapon, out WeaponKind kind) || !Enum.IsDefined(typeof(WeaponKind), kind)
                    || kind.ToString() != item.weapon)
                    throw new InvalidDataException("Weapon configuration is invalid.");
                if (item.attackShape != "Sector" && item.attackShape != "Line" && item.attackShape != "Projectile")
                    throw new InvalidDataException("Weapon shape is invalid.");
                // A sector needs an arc in (0, 360], a line needs a positive width, and a
                // projectile needs positive speed and radius. Magic weapons must also be
                // projectiles with positive base damage and lifetime.
                if ((item.attackShape == "Sector" && (!Positive(item.arcDegrees) || item.arcDegrees > 360f))
                    || (item.attackShape == "Line" && !Positive(item.lineWidth))
                    || (item.IsProjectile && (!Positive(item.projectileSpeed) || !Positive(item.projectileRadius)))
                    || (item.IsMagic && (!item.IsProjectile || !Positive(item.baseDamage) || !Positive(item.projectileLifetime))))
                    throw new InvalidDataException("Weapon geometry or projectile configuration is invalid.");
            } else if (!string.IsNullOrEmpty(item.weapon) || item.range != 0f || item.attackInterval != 0f)
                throw new InvalidDataException("Non-weapon equipment cannot define an attack.");
        }
        // Unarmed must be a weapon of kind Unarmed whose id is not in the items list, and
        // initialWeaponId must name a weapon item. Legacy starter ids must be unique and must all
        // still appear among the current starter ids.
        if (data.unarmed.slot != "weapon" || data.unarmed.Kind != WeaponKind.Unarmed
            || data.items.Any(i => i.id == data.unarmed.id) || data.Item(data.initialWeaponId)?.slot != "weapon"
            || data.legacyStarterItemIds.Distinct().Count() != data.legacyStarterItemIds.Length
            || data.legacyStarterItemIds.Any(id => !data.starterItemIds.Contains(id)))
            throw new InvalidDataException("Legacy or unarmed equipment configuration is invalid.");
        // Retired entries need an id and a valid slot, must not share an id with a live item, and
        // must be unique among themselves.
        if (data.retiredItems.Any(x => x == null || string.IsNullOrEmpty(x.id) || !data.slots.Any(slot => slot.id == x.slot) || data.Item(x.id) != null)
            || data.retiredItems.Select(x => x.id).Distinct().Count() != data.retiredItems.Length)
            throw new InvalidDataException("Retired equipment catalog is invalid.");
        // Each older starter list must be free of duplicates and may refer only to live or retired
        // items.
        foreach (var catalog in new[] { data.legacyStarterItemIds, data.previousStarterItemIds, data.previousV3StarterItemIds })
            if (catalog.Distinct().Count() != catalog.Length || catalog.Any(id => data.Item(id) == null && !data.retiredItems.Any(x => x.id == id)))
                throw new InvalidDataException("Legacy catalog is invalid.");
        foreach (var item in data.items)
            if (item.level != 0 || !Finite(item.reservedMaxMana) || item.reservedMaxMana < 0f
                || string.IsNullOrEmpty(item.icon) || !item.icon.StartsWith("Equipment/", StringComparison.Ordinal) || item.icon.Contains(".."))
                throw new InvalidDataException("Basic equipment level, icon or reserved design is invalid.");
        foreach (var item in data.items.Concat(new[] { data.unarmed })) ValidateModifiers(item.modifiers);
        // The last check builds a new profile from this data and runs it through CharacterRules,
        // so the starter setup must itself produce a valid character.
        if (data.items.Select(i => i.id).Distinct().Count() != data.items.Length
            || data.starterItemIds.Distinct().Count() != data.starterItemIds.Length
            || !CharacterRules.Validate(CharacterRules.NewProfile(data), data, out _))
            throw new InvalidDataException("Starter equipment configuration is invalid.");
    }
    private static void ValidateModifiers(StatModifiers stats) {
        // Only finiteness is checked here, so negative modifiers are allowed.
        foreach (float value in new[] { stats.strength, stats.agility, stats.perception,
            stats.intelligence, stats.charisma,
            stats.constitution, stats.maxHealth, stats.attack, stats.armor,
            stats.criticalChance, stats.criticalDamage, stats.moveSpeedMultiplier,
            stats.skillCooldownMultiplier, stats.dashCooldownMultiplier,
            stats.magicDefense, stats.physicalReduction, stats.magicReduction,
            stats.resistance, stats.threatMultiplier })
            if (!Finite(value)) throw new InvalidDataException("Character stats must be finite.");
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Positive(float value) => value > 0f && !float.IsInfinity(value) && !float.IsNaN(value);
}
[Serializable] public sealed class BaseAttributes {
    public int strength, agility, perception, intelligence, constitution, charisma;
    /// <summary>
    /// Each term is widened to long before adding, so six int.MaxValue values sum without wrapping.
    /// </summary>
    public long Total => (long)strength + agility + perception + intelligence + constitution + charisma;
    /// <summary>
    /// Indexes 0 to 5 map to strength, agility, perception, intelligence, constitution and
    /// charisma. Get returns charisma for any other index, while Set ignores indexes outside that
    /// range.
    /// </summary>
    public int Get(int index) { return index == 0 ? strength : index == 1 ? agility : index == 2 ? perception : index == 3 ? intelligence : index == 4 ? constitution : charisma; }
    public void Set(int index, int value) { if (index == 0) strength = value; else if (index == 1) agility = value; else if (index == 2) perception = value; else if (index == 3) intelligence = value; else if (index == 4) constitution = value; else if (index == 5) charisma = value; }
}
[Serializable] public sealed class StatModifiers {
    public float strength, agility, perception, intelligence, constitution, charisma, maxMana, maxHealth, attack,
        armor, criticalChance, criticalDamage, moveSpeedMultiplier,
        skillCooldownMultiplier, dashCooldownMultiplier,
        magicDefense, physicalReduction, magicReduction, resistance,
        threatMultiplier, attackSpeed;
}
[Serializable] public sealed class CharacterProfile {
    public int version = 4; public string name, weaponId, armorId, accessoryId;
    public string[] inventoryIds;
    public BaseAttributes attributes = new BaseAttributes();
    public string playerId, weaponInstance, armorInstance, accessoryInstance;
    public EquipmentInstance[] instances; public string[] inventoryInstances, appliedSettlements;
    public int gold;
    public string dungeonRunId;
    public EquipmentInstance[] dungeonEntry;
    public CharacterAppearance appearance;
    /// <summary>
    /// The JSON round trip produces new instances of the serializable nested objects and arrays, so
    /// editing the copy leaves this profile unchanged.
    /// </summary>
    public CharacterProfile Copy()
        => JsonUtility.FromJson<CharacterProfile>(JsonUtility.ToJson(this));
}
[Serializable] public sealed class EquipmentDefinition {
    public string id, name, slot, qualityName, weapon; public int qualityRank, level; public string icon;
    public float reservedMaxMana;
    public float range, attackInterval, arcDegrees, lineWidth, baseDamage,
        projectileSpeed, projectileRadius, projectileLifetime;
    public string attackShape; public bool firstTargetOnly;
    public bool IsProjectile => attackShape == "Projectile";
    public bool IsMagic => Kind == WeaponKind.Spellbook || Kind == WeaponKind.CrystalOrb;
    /// <summary>
    /// The weapon string is parsed on every access, and Enum.Parse throws when the string is null
    /// or not a WeaponKind name. IsMagic relies on this property, so it throws in the same cases.
    /// </summary>
    public WeaponKind Kind => (WeaponKind)Enum.Parse(typeof(WeaponKind), weapon);
    public StatModifiers modifiers = new StatModifiers();
}
[Serializable] public sealed class RetiredEquipmentDefinition { public string id, slot; }
[Serializable] public sealed class EquipmentSlotDefinition { public string id, name; }
}
