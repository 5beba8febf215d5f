/*
 * Loads two JSON balance texts, an enchantment catalog and an equipment-generation table, by
 * turning them into XML trees with the framework's JSON reader and reading typed fields from them.
 * Parse first checks that every rule-naming string holds the single value the code accepts, then
 * builds the data objects and checks their ranges, ids and cross-links, and finally hashes both
 * raw texts into a fingerprint. Current builds one cached instance from the StreamingAssets
 * Balance folder on first access. ValidateEquipment is a separate check against an equipment
 * catalog that runs on an already parsed instance. Every failed check throws InvalidDataException
 * through Require.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Immutable from outside: all three properties have private setters and are set only by the
    /// object initializer in Parse.
    /// </summary>
    public sealed class EquipmentGeneration
    {
        /// <summary>
        /// Stays null until the first read of Current; Parse itself never assigns it, so instances
        /// from direct Parse calls are not cached.
        /// </summary>
        static EquipmentGeneration current;
        public EnchantmentCatalogData Enchantments { get; private set; }
        public EquipmentGenerationData Generation { get; private set; }
        /// <summary>
        /// Uppercase hex SHA-256 of both raw texts joined by a fixed separator, 64 characters long;
        /// any byte change in either file, including whitespace or key order, gives a different
        /// value.
        /// </summary>
        public string Fingerprint { get; private set; }
        public static EquipmentGeneration Current
        {
            get
            {
                // If reading a file or Parse throws, current stays null, so the next access tries
                // the whole load again.
                if (current == null)
                {
                    string directory = Path.Combine(Application.streamingAssetsPath, "Balance");
                    current = Parse(File.ReadAllText(Path.Combine(directory, "enchantments.json")), File.ReadAllText(Path.Combine(directory, "equipment-generation.json")));
                }
                return current;
            }
        }
        public static EquipmentGeneration Parse(string enchantmentJson, string generationJson)
        {
            XElement enchantmentRoot = Root(enchantmentJson), r = Root(generationJson);
            // Both files must declare schemaVersion 1; any other value rejects the load before any
            // field is read.
            Require(Int(enchantmentRoot, "schemaVersion") == 1 && Int(r, "schemaVersion") == 1, "Unsupported equipment JSON schema.");
            XElement levelCosts = Object(enchantmentRoot, "levelCosts"), benefits = Object(enchantmentRoot, "randomBenefits"), draw = Object(enchantmentRoot, "ordinaryDraw"), naming = Object(enchantmentRoot, "naming"), modification = Object(enchantmentRoot, "modification");
            // Both flags must be present and false; a true value in either one rejects the
            // catalog.
            Require(!Bool(modification, "enabled") && !Bool(modification, "appendAllowed"), "Equipment modification is not implemented.");
            // Each rule string here and in the next checks must equal its one accepted value
            // exactly, so spelling or case changes in the data fail the load.
            Require(Text(benefits, "distribution") == "normal" && Text(benefits, "sampling") == "independent-per-benefit" && Text(benefits, "rounding") == "nearest-half-up", "Unsupported random equipment rules.");
            XElement bounds = Object(benefits, "bounds");
            Require(Text(bounds, "applyTo") == "randomized-benefit" && Text(bounds, "application") == "after-rounding" && !Bool(bounds, "redraw"), "Unsupported equipment benefit bounds.");
            Require(Text(draw, "withinPool") == "equal-per-distinct-id" && Bool(draw, "duplicatesAllowed") && Int(draw, "emptyPoolWeight") == 0 && Text(draw, "emptyPoolBehavior") == "renormalize-nonempty-pools" && Text(draw, "allEmptyBehavior") == "reject-generation", "Unsupported ordinary pool semantics.");
            // Each parameter's values array must hold exactly one integer, which becomes its mean;
            // the built arrays keep the order of the JSON.
            EnchantmentCatalogData catalog = new EnchantmentCatalogData { ordinaryLevelCost = Int(levelCosts, "ordinary"), legendaryLevelCost = Int(levelCosts, "legendary"), benefitDeviationPercent = Int(benefits, "standardDeviationPercent"), benefitMin = Int(bounds, "benefitMin"), probabilityMin = Int(bounds, "probabilityMin"), probabilityMax = Int(bounds, "probabilityMax"), probabilityKeys = Strings(bounds, "probabilityKeys"), existingPoolWeight = Int(draw, "existingLegalPoolWeight"), newPoolWeight = Int(draw, "newLegalPoolWeight"), ordinaryNameTemplate = Text(naming, "ordinaryTemplate"), legendaryNameTemplate = Text(naming, "legendaryTemplate"), enchantments = Array(enchantmentRoot, "enchantments").Select(x => new EnchantmentDefinition { id = Text(x, "id"), name = Text(x, "name"), grade = Text(x, "grade"), effect = Text(x, "effect"), distributionFlag = Int(x, "distributionFlag"), allowedEquipmentIds = Strings(x, "allowedEquipmentIds"), parameters = Array(x, "parameters").Select(p => new EnchantmentParameterDefinition { key = Text(p, "key"), unit = Text(p, "unit"), role = Text(p, "role"), mean = OnlyInteger(p, "values"), randomized = Bool(p, "randomized") }).ToArray() }).ToArray() };
            Require(catalog.ordinaryLevelCost > 0 && catalog.legendaryLevelCost > 0 && catalog.benefitDeviationPercent > 0 && catalog.existingPoolWeight > 0 && catalog.newPoolWeight > 0, "Invalid enchantment weights.");
            // Bounds must chain as 0 <= benefitMin <= probabilityMin <= probabilityMax <= 100. The
            // sorted keys must equal the three names, so they can appear in any order but none may
            // repeat or be missing.
            Require(catalog.benefitMin >= 0 && catalog.probabilityMin >= catalog.benefitMin && catalog.probabilityMax >= catalog.probabilityMin && catalog.probabilityMax <= 100 && catalog.probabilityKeys.OrderBy(x => x).SequenceEqual(new[] { "criticalChance", "dodgeChance", "triggerChance" }), "Invalid equipment benefit/probability bounds.");
            // Enchantment ids are compared with ordinal string equality, so ids differing only in
            // case count as distinct.
            Require(catalog.enchantments.Length > 0 && catalog.enchantments.Select(x => x.id).Distinct().Count() == catalog.enchantments.Length, "Duplicate/empty enchantment catalog.");
            foreach (EnchantmentDefinition enchantment in catalog.enchantments)
            {
                // Each enchantment needs a known grade, a 0 or 1 flag, and non-empty,
                // duplicate-free lists of equipment ids and parameter keys.
                Require((enchantment.grade == "ordinary" || enchantment.grade == "legendary") && (enchantment.distributionFlag == 0 || enchantment.distributionFlag == 1) && enchantment.allowedEquipmentIds.Length > 0 && enchantment.allowedEquipmentIds.Distinct().Count() == enchantment.allowedEquipmentIds.Length && enchantment.parameters.Length > 0 && enchantment.parameters.Select(p => p.key).Distinct().Count() == enchantment.parameters.Length, "Invalid enchantment definition: " + enchantment.id);
                foreach (EnchantmentParameterDefinition p in enchantment.parameters)
                    Require(new[] { "benefit", "cost", "condition", "timing" }.Contains(p.role) && (!p.randomized || (p.role == "benefit" && enchantment.distributionFlag == 1 && p.mean != 0)), "Invalid random parameter: " + enchantment.id + "/" + p.key);
            }
            // normalDropGradeDistributions is optional, so Element is used instead of Object and
            // the result may be null.
            XElement quality = Object(r, "qualityPrice"), shop = Object(r, "mainMenuShop"), automatic = Object(shop, "automaticRefresh"), manual = Object(shop, "manualRefresh"), dungeon = Object(r, "dungeon"), normalDrops = dungeon.Element("normalDropGradeDistributions");
            Require(Text(r, "enchantmentCatalog") == "enchantments.json" && Text(quality, "qualityBasis") == "rounded-final-benefits" && Text(quality, "rounding") == "nearest-half-up" && Text(quality, "fixedEnchantments") == "excluded" && Text(quality, "legendaryQualityWeight") == "same-as-ordinary" && Bool(quality, "keepIntermediatePrecision") && !Bool(quality, "independentPriceRoll") && Int(quality, "noRandomEnchantmentsZ") == 0, "Unsupported equipment price rules.");
            EquipmentGenerationData generation = new EquipmentGenerationData { maximumEquipmentLevel = Int(r, "maximumEquipmentLevel"), priceDeviationPercent = Int(quality, "standardDeviationPercent"), sellPercent = Int(quality, "sellPercent"), grades = Array(r, "grades").Select(x => new EquipmentGradeDefinition { level = Int(x, "level"), ordinaryCount = Int(x, "ordinaryCount"), legendaryCount = Int(x, "legendaryCount"), baseValue = Int(x, "baseValue") }).ToArray(), maximumShopLevel = Int(shop, "maximumLevel"), shopAutomaticHour = Int(automatic, "hour"), shopAutomaticMinute = Int(automatic, "minute"), shopRefreshFirstCost = Int(manual, "firstCost"), shopRefreshIncrement = Int(manual, "increment"), shopLevels = Array(shop, "levels").Select(x => new EquipmentShopLevel { level = Int(x, "level"), offerCount = Int(x, "offerCount"), nextUpgradeCost = NullableInt(x, "nextUpgradeCost"), gradeWeights = Integers(x, "gradeWeights") }).ToArray(), dungeonShopOfferCount = Int(dungeon, "shopOfferCount"), dungeonShopRefreshCost = Int(dungeon, "shopRefreshCost"), dungeonDistributions = Array(dungeon, "gradeDistributions").Select(x => new EquipmentGradeDistribution { id = Text(x, "id"), source = Text(x, "source"), firstLayer = Int(x, "firstLayer"), lastLayer = Int(x, "lastLayer"), gradeWeights = Integers(x, "gradeWeights") }).ToArray(), dungeonNormalDropDistributions = normalDrops == null ? System.Array.Empty<EquipmentGradeDistribution>() : Array(dungeon, "normalDropGradeDistributions").Select(x => new EquipmentGradeDistribution { id = Text(x, "id"), source = Text(x, "source"), firstLayer = Int(x, "firstLayer"), lastLayer = Int(x, "lastLayer"), gradeWeights = Integers(x, "gradeWeights") }).ToArray(), dungeonDifficulties = Array(dungeon, "difficulties").Select(x => new EquipmentDifficultyDefinition { id = Text(x, "id"), promotionChancePercent = Int(x, "promotionChancePercent"), promotionLevels = Int(x, "promotionLevels") }).ToArray() };
            // Grades must cover every level from 0 to the maximum once each; with
            // maximumEquipmentLevel 3 there must be four grades with levels 0, 1, 2 and 3 in any
            // order.
            Require(generation.maximumEquipmentLevel >= 0 && generation.grades.Length == generation.maximumEquipmentLevel + 1 && generation.grades.Select(x => x.level).OrderBy(x => x).SequenceEqual(Enumerable.Range(0, generation.maximumEquipmentLevel + 1)) && generation.priceDeviationPercent >= 0 && generation.sellPercent >= 0 && generation.sellPercent <= 100, "Invalid equipment grade/price configuration.");
            foreach (EquipmentGradeDefinition grade in generation.grades)
                Require(grade.ordinaryCount >= 0 && grade.legendaryCount >= 0 && grade.baseValue > 0 && grade.level == checked(grade.ordinaryCount * catalog.ordinaryLevelCost + grade.legendaryCount * catalog.legendaryLevelCost), "Grade composition mismatch.");
            // Shop levels run from 1 to the maximum, unlike grades which start at 0, and the
            // automatic refresh time must be a valid hour and minute of the day.
            Require(generation.maximumShopLevel > 0 && generation.shopLevels.Length == generation.maximumShopLevel && generation.shopLevels.Select(x => x.level).OrderBy(x => x).SequenceEqual(Enumerable.Range(1, generation.maximumShopLevel)) && generation.shopAutomaticHour >= 0 && generation.shopAutomaticHour < 24 && generation.shopAutomaticMinute >= 0 && generation.shopAutomaticMinute < 60 && generation.shopRefreshFirstCost >= 0 && generation.shopRefreshIncrement >= 0 && generation.dungeonShopOfferCount > 0 && generation.dungeonShopRefreshCost >= 0, "Invalid shop configuration.");
            foreach (EquipmentShopLevel level in generation.shopLevels)
            {
                // One weight is needed per grade, so a table with levels 0 to 3 needs exactly four
                // weights.
                Weights(level.gradeWeights, generation.maximumEquipmentLevel + 1);
                // Every level below the top needs a positive upgrade cost, and the top level must
                // have null, since there is nothing to upgrade to.
                Require(level.offerCount > 0 && (level.level != generation.maximumShopLevel ? (level.nextUpgradeCost.GetValueOrDefault() > 0 && level.nextUpgradeCost.HasValue) : !level.nextUpgradeCost.HasValue), "Invalid shop level.");
            }
            foreach (EquipmentGradeDistribution distribution in generation.dungeonDistributions)
            {
                Weights(distribution.gradeWeights, generation.maximumEquipmentLevel + 1);
                // Layer ranges are inclusive and 1-based; a row with firstLayer equal to lastLayer
                // covers a single layer.
                Require(distribution.firstLayer > 0 && distribution.lastLayer >= distribution.firstLayer, "Invalid dungeon progress range.");
            }
            Require(generation.dungeonDistributions.Length > 0 && generation.dungeonDistributions.Select(x => x.id).Distinct().Count() == generation.dungeonDistributions.Length && generation.dungeonDifficulties.Length > 0 && generation.dungeonDifficulties.Select(x => x.id).Distinct().Count() == generation.dungeonDifficulties.Length, "Duplicate/empty dungeon generation catalog.");
            // Promotion chance is a whole percent from 0 to 100 and promotion must raise the grade
            // by at least one level.
            foreach (EquipmentDifficultyDefinition difficulty in generation.dungeonDifficulties)
                Require(difficulty.promotionChancePercent >= 0 && difficulty.promotionChancePercent <= 100 && difficulty.promotionLevels > 0, "Invalid difficulty promotion.");
            // Any supplied section is a complete normal-only replacement set.
            if (normalDrops != null)
            {
                // Only non-shop base rows can be overridden; shop rows keep their base weights.
                EquipmentGradeDistribution[] defaults = generation.dungeonDistributions.Where(x => x.source != "shop").ToArray();
                // Override count and distinct ids must both equal the base count, so each base row
                // has exactly one override and none is repeated.
                Require(generation.dungeonNormalDropDistributions.Length == defaults.Length && generation.dungeonNormalDropDistributions.Length > 0 && generation.dungeonNormalDropDistributions.Select(x => x.id).Distinct().Count() == defaults.Length, "Normal drop overrides must cover each base drop row exactly once.");
                foreach (EquipmentGradeDistribution distribution in generation.dungeonNormalDropDistributions)
                {
                    Weights(distribution.gradeWeights, generation.maximumEquipmentLevel + 1);
                    // An override may change only gradeWeights: its id, source and layer range
                    // must match a base row exactly.
                    Require(new[] { "normal", "elite", "boss" }.Contains(distribution.source) && defaults.Any(base0 => base0.id == distribution.id && base0.source == distribution.source && base0.firstLayer == distribution.firstLayer && base0.lastLayer == distribution.lastLayer), "Invalid normal-only drop override: " + distribution.id);
                }
            }
            // The separator between the two texts keeps different splits of the same characters
            // from hashing alike.
            using (SHA256 sha = SHA256.Create()) return new EquipmentGeneration { Enchantments = catalog, Generation = generation, Fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(enchantmentJson + "\nequipment-generation.json\n" + generationJson))).Replace("-", "") };
        }
        /// <summary>
        /// Run after Parse with the equipment catalog; the draw rules reject generation when every
        /// pool is empty, so this check refuses any item that a grade could give slots with no
        /// legal enchantment.
        /// </summary>
        public void ValidateEquipment(CharacterBalanceData equipment)
        {
            // Every equipment id named by any enchantment must exist in the catalog.
            foreach (EnchantmentDefinition enchantment in Enchantments.enchantments) foreach (string id in enchantment.allowedEquipmentIds) Require(equipment.Item(id) != null, "Unknown allowed equipment: " + id);
            foreach (EquipmentDefinition item in equipment.items) foreach (EquipmentGradeDefinition grade in Generation.grades)
            {
                // A grade with no ordinary slots needs no ordinary pool, so level 0, with both
                // counts zero, never fails here.
                Require(grade.ordinaryCount == 0 || Enchantments.enchantments.Any(e => e.grade == "ordinary" && e.allowedEquipmentIds.Contains(item.id)), "Empty ordinary legal pool: " + item.id);
                Require(grade.legendaryCount == 0 || Enchantments.enchantments.Any(e => e.grade == "legendary" && e.allowedEquipmentIds.Contains(item.id)), "Empty legendary legal pool: " + item.id);
            }
        }
        /// <summary>
        /// The JSON reader gives each element a type attribute and names object members after their
        /// keys. Objects are scanned for repeated member names, and every number anywhere in the
        /// tree must parse as an int, so a fraction fails the load even in an unread field.
        /// </summary>
        static XElement Root(string json) { using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max)) { XElement root = XElement.Load(reader); Require(Type(root) == "object", "Equipment JSON root must be object."); foreach (XElement node in root.DescendantsAndSelf()) { if (Type(node) == "object") Require(node.Elements().Select(x => x.Name.LocalName).Distinct().Count() == node.Elements().Count(), "Duplicate JSON field."); if (Type(node) == "number") ParseInt(node); } return root; } }
        /// <summary>
        /// The null-conditional lets callers pass a missing element and get null back rather than
        /// an exception.
        /// </summary>
        static string Type(XElement e) => (string)e?.Attribute("type");
        /// <summary>
        /// A null parent is reported the same way as a missing key.
        /// </summary>
        static XElement Required(XElement e, string key) { XElement value = e?.Element(key); if (value == null) throw new InvalidDataException("Missing equipment field: " + key); return value; }
        static XElement Object(XElement e, string key) { XElement v = Required(e, key); Require(Type(v) == "object", "Expected object: " + key); return v; }
        static XElement[] Array(XElement e, string key) { XElement v = Required(e, key); Require(Type(v) == "array", "Expected array: " + key); return v.Elements().ToArray(); }
        /// <summary>
        /// Empty and whitespace-only strings are both rejected here, while Strings below rejects
        /// only empty ones.
        /// </summary>
        static string Text(XElement e, string key) { XElement v = Required(e, key); Require(Type(v) == "string" && !string.IsNullOrWhiteSpace(v.Value), "Expected string: " + key); return v.Value; }
        /// <summary>
        /// The boolean text must be exactly lowercase true or false.
        /// </summary>
        static bool Bool(XElement e, string key) { XElement v = Required(e, key); Require(Type(v) == "boolean" && (v.Value == "true" || v.Value == "false"), "Expected boolean: " + key); return v.Value == "true"; }
        /// <summary>
        /// Only an optional sign and digits pass: "-5" is accepted, while "1.0", "1e3" or values
        /// beyond the int range fail TryParse and are rejected.
        /// </summary>
        static int ParseInt(XElement x) { Require(Type(x) == "number" && int.TryParse(x.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _), "Equipment numbers must be integers."); return int.Parse(x.Value, CultureInfo.InvariantCulture); }
        static int Int(XElement e, string key) => ParseInt(Required(e, key));
        /// <summary>
        /// The key must exist; an explicit JSON null gives no value, and any other type goes
        /// through Int and must be an integer.
        /// </summary>
        static int? NullableInt(XElement e, string key) => Type(Required(e, key)) == "null" ? new int?() : Int(e, key);
        static int[] Integers(XElement e, string key) => Array(e, key).Select(ParseInt).ToArray();
        /// <summary>
        /// A values array of [12] gives 12; an empty array or one with two entries fails.
        /// </summary>
        static int OnlyInteger(XElement e, string key) { int[] values = Integers(e, key); Require(values.Length == 1, "Each equipment parameter requires exactly one mean."); return values[0]; }
        static string[] Strings(XElement e, string key) => Array(e, key).Select(x => { Require(Type(x) == "string" && !string.IsNullOrEmpty(x.Value), "Invalid string array."); return x.Value; }).ToArray();
        /// <summary>
        /// The sum is taken in long so that several large weights cannot overflow int before the
        /// positive-total check; at least one weight must be above zero.
        /// </summary>
        static void Weights(int[] weights, int count) { Require(weights.Length == count && weights.All(x => x >= 0) && weights.Sum(x => (long)x) > 0, "Invalid grade weights."); }
        /// <summary>
        /// Every validation failure ends here as InvalidDataException carrying the given message.
        /// </summary>
        static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    }
}
