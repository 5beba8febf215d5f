/*
 * Loads the skill catalog JSON from streaming assets, checks it strictly, and then answers lookups
 * and "which skills can be learned now" queries. Parse first runs CheckJsonShape, which reads the
 * text as typed XML to reject missing, duplicated or mistyped fields. It then deserializes with
 * JsonUtility and checks ranges and input keys, the per-profession presentation blocks, each
 * skill's fields and parameters, code bindings for implemented skills, and whether prerequisites
 * exist and are free of cycles. The Serializable classes mirror the JSON layout, and
 * SkillDefinition.Number resolves one parameter for a given level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    /// <summary>技能 JSON、职业依赖和主动/被动一致性的严格目录。</summary>
    public sealed partial class SkillCatalog
    {
        /// <summary>
        /// Filled by Current on first successful parse. Later reads reuse it without touching the
        /// file. A parse that throws leaves it null, so the next access reads and parses again.
        /// </summary>
        private static SkillCatalog current;
        /// <summary>
        /// Keyed by skill id with ordinal comparison. It holds only skills that passed every check
        /// in Parse.
        /// </summary>
        private readonly Dictionary<string, SkillDefinition> definitions;
        public static string FilePath => Path.Combine(Application.streamingAssetsPath, "Balance/skills.json");
        /// <summary>
        /// Uses the registered implementations, so any skill marked implemented in the file must
        /// have a matching binding there, or the first access throws.
        /// </summary>
        public static SkillCatalog Current => current ??= Parse(File.ReadAllText(FilePath), SkillImplementations.Registered);
        public SkillCatalogData Data { get; }
        /// <summary>
        /// Under schema 2 this also equals the number of configured active keys, because Parse
        /// requires the two to match.
        /// </summary>
        public int MaxActiveSkills => Data.rules.maxActiveSkills;

        private SkillCatalog(SkillCatalogData data, Dictionary<string, SkillDefinition> definitions)
        {
            Data = data;
            this.definitions = definitions;
        }

        /// <summary>校验内建目录及代码绑定。</summary>
        public static SkillCatalog Parse(string json, IReadOnlyDictionary<string, ISkillImplementation> implementations)
        {
            // The shape check runs before JsonUtility because JsonUtility leaves absent or
            // unreadable fields at their default values. Catching them here stops a missing field
            // from passing as 0 or null.
            CheckJsonShape(json);
            SkillCatalogData data;
            // An ArgumentException from deserialization is rewrapped, so callers only have to
            // handle InvalidDataException for bad data.
            try { data = JsonUtility.FromJson<SkillCatalogData>(json); }
            catch (ArgumentException error) { throw new InvalidDataException("技能 JSON 格式错误。", error); }
            // Only schema versions 1 and 2 are accepted. The prerequisite policy must equal the
            // fixed text exactly.
            if (data == null || (data.schemaVersion != 1 && data.schemaVersion != 2)
                || data.rules == null || data.rules.maxActiveSkills < 1 || data.rules.prerequisitePolicy != "仅抽取和获取时检查" || data.skills == null)
                throw new InvalidDataException("技能目录版本、规则或 skills 列表无效。");
            // This null check comes after the data checks, so bad JSON with a null map still
            // reports InvalidDataException first.
            if (implementations == null) throw new ArgumentNullException(nameof(implementations));
            if (data.schemaVersion == 2)
            {
                // Schema 2 input rules: there must be exactly maxActiveSkills distinct active
                // keys, so a limit of 4 needs four different key names. The training key must
                // parse as a Key other than None and must not be an active key. The cancel key
                // must be a keyboard key distinct from both. Every colour needs three finite
                // components in [0,1], and the status font size must be 8 to 32.
                if (!Positive(data.rules.targetSearchRadius) || data.rules.activeKeys == null || data.rules.activeKeys.Length != data.rules.maxActiveSkills
                    || data.rules.activeKeys.Distinct().Count() != data.rules.activeKeys.Length
                    || !Enum.TryParse(data.rules.trainingLearnKey, out Key trainingKey) || trainingKey == Key.None || data.rules.activeKeys.Contains(data.rules.trainingLearnKey)
                    || !SkillInput.IsKeyboard(data.rules.cancelAimKey) || data.rules.cancelAimKey == data.rules.trainingLearnKey || data.rules.activeKeys.Contains(data.rules.cancelAimKey)
                    || data.rules.activeKeys.Any(k => !SkillInput.IsValid(k)) || data.presentation == null || !Positive(data.presentation.statusIconSize) || data.presentation.statusGap < 0
                    || data.presentation.statusFontSize < 8 || data.presentation.statusFontSize > 32
                    || new[] { data.presentation.tauntStatusIcon, data.presentation.rageStatusIcon, data.presentation.stunStatusIcon, data.presentation.shieldStatusIcon, data.presentation.dashIcon }.Any(string.IsNullOrWhiteSpace)
                    || data.presentation.circleSegments < 8
                    || data.presentation.swordCount < 1 || !Positive(data.presentation.lastStandRadius)
                    || !Positive(data.presentation.rageRadius) || !Positive(data.presentation.rushTrailSeconds) || !Positive(data.presentation.rushTrailWidth)
                    || !Positive(data.presentation.tauntHeight) || !Positive(data.presentation.bashSeconds)
                    || !Positive(data.presentation.shieldRadius) || !Positive(data.presentation.whirlwindSeconds) || !Positive(data.presentation.targetRadius)
                    || !Positive(data.presentation.lineWidth) || !Positive(data.presentation.whirlwindHeight) || !Positive(data.presentation.spearWidthScale)
                    || !Positive(data.presentation.spearLengthScale) || !Positive(data.presentation.shieldOpacity) || data.presentation.shieldOpacity > 1
                    || new[] { data.presentation.shieldColor, data.presentation.warriorColor, data.presentation.targetColor }.Any(c => c == null || c.Length != 3 || c.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v < 0 || v > 1)))
                    throw new InvalidDataException("技能输入或表现配置无效。");
            }
            // Hunter visuals are required in either schema as soon as any id starts with
            // "hunter.". A schema 1 file with hunter skills but no presentation block is therefore
            // rejected.
            if (data.skills.Any(s => s != null && s.id != null && s.id.StartsWith("hunter.", StringComparison.Ordinal)))
            {
                if (data.presentation == null || new[] { data.presentation.hunterColor, data.presentation.poisonColor, data.presentation.boltColor }
                    .Any(c => c == null || c.Length != 3 || c.Any(v => float.IsNaN(v) || float.IsInfinity(v) || v < 0 || v > 1))
                    || !Positive(data.presentation.hunterFlashSeconds) || !Positive(data.presentation.rainVisualInterval) || !Positive(data.presentation.rainVisualHeight)
                    || !Positive(data.presentation.rainVisualSpeed) || !Positive(data.presentation.cloudArrowLength) || !Positive(data.presentation.longshotArcHeight))
                    throw new InvalidDataException("猎人表现配置无效。");
            }
            // Mage and priest settings are validated only when the catalog contains skills of that
            // profession.
            if (data.skills.Any(s => s != null && MageSkills.IsMage(s.id)))
                MageSettings.Validate(data.mage);
            if (data.skills.Any(s => s != null && PriestSkills.IsPriest(s.id)))
                PriestSettings.Validate(data.priest);
            var defs = new Dictionary<string, SkillDefinition>(StringComparer.Ordinal);
            foreach (var skill in data.skills)
            {
                // Duplicates are found because defs grows inside this loop. The second occurrence
                // of an id fails.
                if (skill == null || !ValidId(skill.id) || defs.ContainsKey(skill.id)) throw new InvalidDataException("技能 ID 缺失、格式错误或重复。");
                // Description allows tabs and line breaks. The two asset/implementation ids only
                // need to be non-null at this point; implemented skills face a stricter check
                // below.
                if (!Text(skill.name) || !Text(skill.profession) || !Description(skill.visual) || !Description(skill.effect)
                    || skill.type is not ("主动" or "被动") || !ValidPrerequisites(skill.prerequisite) || skill.status is not ("草稿" or "已实现")
                    || skill.implementationId == null || skill.visualAssetId == null || skill.parameters == null)
                    throw new InvalidDataException("技能字段缺失或类型/状态无效：" + skill.id);
                // maxUpgrades of 0 to 100 gives a MaxLevel of 1 to 101.
                if (data.schemaVersion == 2 && (skill.maxUpgrades < 0 || skill.maxUpgrades > 100 || !Text(skill.iconResource) || skill.targetMode is not ("自身" or "指向性" or "非指向性") || skill.cooldownMode is not ("有限" or "无限")))
                    throw new InvalidDataException("技能等级、图标或目标/冷却模式无效：" + skill.id);
                // Parameter keys must be unique within a skill but may repeat across skills.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var n in skill.parameters)
                {
                    // Under schema 2 the values array must hold exactly one entry per level. For
                    // example, maxUpgrades 2 needs three values. The scalar value is still checked
                    // for being finite; when it is absent from the JSON it stays 0 and passes.
                    if (n == null || n.key == null || !Regex.IsMatch(n.key, "^[a-z][a-zA-Z0-9_.-]*$") || !keys.Add(n.key) || !Text(n.unit)
                        || float.IsNaN(n.value) || float.IsInfinity(n.value)
                        || (data.schemaVersion == 2 && (n.values == null || n.values.Length != skill.MaxLevel || n.values.Any(v => float.IsNaN(v) || float.IsInfinity(v)))))
                        throw new InvalidDataException("技能数值重复、缺少单位或不是有限值：" + skill.id);
                }
                // Draft skills skip code binding, so they can be listed before any implementation
                // exists.
                if (skill.status == "已实现")
                {
                    // The binding's own Id must match the key it was registered under, so a map
                    // entry pointing at the wrong implementation is caught.
                    if (!implementations.TryGetValue(skill.implementationId, out var logic) || logic == null || logic.Id != skill.implementationId)
                        throw new InvalidDataException("已实现技能缺少代码绑定：" + skill.id);
                    // An implementation with an active effect counts as active even if it also has
                    // passive effects. One with neither kind is rejected.
                    string expectedType = logic.HasActiveEffect ? "主动" : "被动";
                    if ((!logic.HasActiveEffect && !logic.HasPassiveEffect) || skill.type != expectedType || !Text(skill.visualAssetId))
                        throw new InvalidDataException("主动/被动分类与代码不符，或缺少特效标识：" + skill.id);
                    // Implementation-specific parameter checks run last and may throw on their
                    // own.
                    logic.ValidateParameters(skill);
                }
                // A skill is stored only after all of its checks succeed.
                defs.Add(skill.id, skill);
            }
            // Prerequisites are resolved in a second pass, after every id is known, so a skill may
            // name one listed later in the file. An implemented skill may not depend on a draft.
            foreach (var skill in defs.Values)
                foreach (var id in skill.PrerequisiteIds)
                {
                    if (!defs.TryGetValue(id, out var required)) throw new InvalidDataException("前置技能不存在：" + skill.id + " -> " + id);
                    if (skill.status == "已实现" && required.status != "已实现") throw new InvalidDataException("已实现技能不能依赖未实现的前置：" + skill.id);
                }
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            var visited = new HashSet<string>(StringComparer.Ordinal);
            // This runs after the existence pass, so the definitions[id] lookups inside the cycle
            // check cannot miss.
            foreach (var skill in defs.Values) CheckPrerequisiteCycles(skill, defs, visiting, visited);
            return new SkillCatalog(data, defs);
        }

        /// <summary>
        /// Any parse failure of the prerequisite text becomes false. Every referenced id must also
        /// match the id pattern.
        /// </summary>
        private static bool ValidPrerequisites(string value)
        {
            try { return SkillPrerequisites.Parse(value).Ids.All(ValidId); }
            catch (InvalidDataException) { return false; }
        }

        /// <summary>
        /// Depth-first search: visiting holds the current path and visited holds fully explored
        /// skills. If a requires b and b requires a, the search adds a, recurses into b, adds b,
        /// then fails to re-add a and throws naming a. Visited skills return at once, so each one
        /// is expanded only once. Recursion depth equals the longest prerequisite chain.
        /// </summary>
        private static void CheckPrerequisiteCycles(
            SkillDefinition skill,
            Dictionary<string, SkillDefinition> definitions,
            HashSet<string> visiting,
            HashSet<string> visited)
        {
            if (visited.Contains(skill.id)) return;
            if (!visiting.Add(skill.id)) throw new InvalidDataException("技能前置循环：" + skill.id);
            foreach (string id in skill.PrerequisiteIds)
                CheckPrerequisiteCycles(definitions[id], definitions, visiting, visited);
            visiting.Remove(skill.id);
            visited.Add(skill.id);
        }

        /// <summary>拒绝类型不匹配，同时保留 JsonUtility 的未知字段兼容。</summary>
        private static void CheckJsonShape(string json)
        {
            // Errors from the reader are rewrapped as InvalidDataException. InvalidDataException
            // raised by the checks inside does not match the filter and propagates unchanged.
            try
            {
                // The JSON-to-XML reader tags each element with a type attribute (object, array,
                // string, number, boolean, null) and names array items "item". The checks below
                // compare against those tags. Max quotas lift the reader's size limits.
                using var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max);
                var root = XElement.Load(reader);
                RequireKind(root, "object");
                // The version must be integer text. For example, 2.0 is a JSON number but fails
                // int.TryParse and is rejected.
                if (!int.TryParse(Required(root, "schemaVersion", "number").Value, out int schema))
                    throw new InvalidDataException("技能目录版本必须是整数。");
                var rules = Required(root, "rules", "object");
                if (!int.TryParse(Required(rules, "maxActiveSkills", "number").Value, out _)) throw new InvalidDataException("主动槽上限必须是整数。");
                Required(rules, "prerequisitePolicy", "string");
                // Schema 2 fields are checked only when the version is 2. Any other version passes
                // this shape check and is then rejected by Parse.
                if (schema == 2)
                {
                    Required(rules, "targetSearchRadius", "number");
                    Required(rules, "trainingLearnKey", "string"); Required(rules, "cancelAimKey", "string");
                    // Only the element kinds are checked here. The key count and key names are
                    // checked in Parse.
                    foreach (var key in Required(rules, "activeKeys", "array").Elements()) RequireKind(key, "string");
                    var pres = Required(root, "presentation", "object");
                    foreach (var name in new[] { "tauntStatusIcon", "rageStatusIcon", "stunStatusIcon", "shieldStatusIcon", "dashIcon" }) Required(pres, name, "string");
                    Required(pres, "statusIconSize", "number"); Required(pres, "statusGap", "number");
                    if (!int.TryParse(Required(pres, "statusFontSize", "number").Value, out _)) throw new InvalidDataException("Status font size must be an integer.");
                    foreach (var n in new[] {"lastStandRadius","shieldRadius","shieldOpacity","whirlwindSeconds","whirlwindHeight","targetRadius","lineWidth","spearWidthScale","spearLengthScale","rageRadius","rushTrailSeconds","rushTrailWidth","tauntHeight","bashSeconds"}) Required(pres, n, "number");
                    foreach (var n in new[] { "circleSegments", "swordCount" })
                        if (!int.TryParse(Required(pres, n, "number").Value, out _)) throw new InvalidDataException("表现数量必须为整数。");
                    // Colour arrays must contain only numbers here. Their length of three is
                    // enforced in Parse.
                    foreach (var n in new[] { "shieldColor", "warriorColor", "targetColor" })
                        foreach (var c in Required(pres, n, "array").Elements()) RequireKind(c, "number");
                }
                // Only the named fields are required, so extra unknown fields in skills remain
                // allowed.
                foreach (var skill in Required(root, "skills", "array").Elements())
                {
                    RequireKind(skill, "object");
                    foreach (var name in new[] {"id","name","profession","type","prerequisite","visual","effect","status","implementationId","visualAssetId"}) Required(skill, name, "string");
                    if (schema == 2)
                    {
                        if (!int.TryParse(Required(skill, "maxUpgrades", "number").Value, out _)) throw new InvalidDataException("可升级次数必须为整数。");
                        foreach (var name in new[] {"iconResource","targetMode","cooldownMode"}) Required(skill, name, "string");
                    }
                    foreach (var n in Required(skill, "parameters", "array").Elements())
                    {
                        RequireKind(n, "object"); Required(n, "key", "string"); Required(n, "unit", "string");
                        // Schema 1 parameters carry one scalar value. Schema 2 parameters carry a
                        // values array that is checked for length in Parse.
                        if (schema == 1) Required(n, "value", "number");
                        else foreach (var v in Required(n, "values", "array").Elements()) RequireKind(v, "number");
                    }
                }
            }
            catch (Exception error) when (error is XmlException || error is System.Runtime.Serialization.SerializationException || error is ArgumentException)
            { throw new InvalidDataException("技能 JSON 格式或字段类型错误。", error); }
        }

        /// <summary>
        /// Exactly one child must exist, so a key that appears twice in one object is rejected just
        /// like a missing key.
        /// </summary>
        private static XElement Required(XElement parent, string name, string kind)
        {
            XElement[] matches = parent.Elements(name).ToArray();
            if (matches.Length != 1) throw new InvalidDataException("技能 JSON 字段缺失或重复：" + name);
            RequireKind(matches[0], kind); return matches[0];
        }
        /// <summary>
        /// An element with no type attribute reads as null and never matches, so it is also
        /// rejected.
        /// </summary>
        private static void RequireKind(XElement element, string kind)
            { if ((string)element.Attribute("type") != kind) throw new InvalidDataException("技能 JSON 字段类型错误：" + element.Name + "，应为 " + kind); }

        /// <summary>
        /// Returns null for a null or unknown id instead of throwing.
        /// </summary>
        public SkillDefinition Find(string id) => id != null && definitions.TryGetValue(id, out var skill) ? skill : null;
        /// <summary>
        /// False for drafts and for unknown ids.
        /// </summary>
        public bool IsImplemented(string id) => Find(id)?.status == "已实现";
        /// <summary>返回指定职业当前可新获得的技能。</summary>
        public SkillDefinition[] EligibleNewSkills(string profession, IReadOnlyCollection<string> owned)
        {
            // An invalid owned set becomes an ArgumentException carrying the validator's message.
            if (!SkillAcquisition.ValidateOwned(this, owned, out string error)) throw new ArgumentException(error);
            var ids = new HashSet<string>(owned, StringComparer.Ordinal);
            // Walks the skills in file order and keeps those whose profession matches ordinally
            // and for which an acquisition plan succeeds against a copy of the owned ids.
            return Data.skills.Where(s => s.IsFamilyAvailable(profession) && SkillAcquisition.TryPlan(this, ids, s.id, null, out _, out _)).ToArray();
        }
        /// <summary>
        /// Rejects NaN, infinities, zero and negatives.
        /// </summary>
        private static bool Positive(float n) => !float.IsNaN(n) && !float.IsInfinity(n) && n > 0;
        /// <summary>
        /// Ids must be all lowercase. Parameter keys, by contrast, may contain uppercase after
        /// their first character.
        /// </summary>
        private static bool ValidId(string value) => value != null && Regex.IsMatch(value, "^[a-z][a-z0-9_.-]*$");
        /// <summary>拒绝控制字符，同时保留常用排版空白。</summary>
        private static bool Description(string value) => !string.IsNullOrWhiteSpace(value)
            && !value.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t');
    }

    /// <summary>
    /// Field names match JSON keys because JsonUtility binds by name. Keys present in the file but
    /// absent here are ignored.
    /// </summary>
    [Serializable]
    public sealed class SkillCatalogData
    {
        public int schemaVersion;
        public string notes;
        public SkillCatalogRules rules;
        public SkillPresentation presentation;
        /// <summary>
        /// The mage and priest blocks may be absent when no skills of that profession are listed.
        /// </summary>
        public MageSettings mage;
        public PriestSettings priest;
        public SkillDefinition[] skills;
    }
    /// <summary>
    /// The last three fields are read only under schema 2.
    /// </summary>
    [Serializable] public sealed class SkillCatalogRules
    {
        public int maxActiveSkills;
        public string prerequisitePolicy;
        public float targetSearchRadius;
        public string[] activeKeys;
        public string trainingLearnKey;
        public string cancelAimKey;
    }
    [Serializable] public sealed class SkillPresentation
    {
        public float shieldRadius; public float shieldOpacity; public float whirlwindSeconds; public float whirlwindHeight;
        public float targetRadius; public float lineWidth; public int circleSegments; public int swordCount;
        /// <summary>
        /// The hunter colours and timings are validated only when hunter skills exist.
        /// </summary>
        public float spearWidthScale; public float spearLengthScale; public float lastStandRadius; public float[] hunterColor; public float[] poisonColor; public float[] boltColor;
        public float hunterFlashSeconds; public float rainVisualInterval; public float rainVisualHeight; public float rainVisualSpeed; public float cloudArrowLength; public float longshotArcHeight;
        public float rageRadius; public float rushTrailSeconds; public float rushTrailWidth; public float tauntHeight; public float bashSeconds; public float[] shieldColor; public float[] warriorColor; public float[] targetColor;
        public string tauntStatusIcon; public string rageStatusIcon; public string stunStatusIcon; public string shieldStatusIcon; public string dashIcon;
        public float statusIconSize; public float statusGap; public int statusFontSize;
    }
    [Serializable]
    public sealed class SkillDefinition
    {
        /// <summary>
        /// The prerequisite text is reparsed on every call to PrerequisiteIds or HasPrerequisite.
        /// PrerequisiteIds returns a new array each time.
        /// </summary>
        public string id, name, profession, type, prerequisite, visual, effect, status;
        public string implementationId, visualAssetId;
        public string iconResource, targetMode, cooldownMode;
        public int maxUpgrades;
        public SkillNumber[] parameters;
        /// <summary>
        /// Schema 1 skills leave maxUpgrades at 0, so they always have a single level.
        /// </summary>
        public int MaxLevel => maxUpgrades + 1;
        public string[] PrerequisiteIds
            => SkillPrerequisites.Parse(prerequisite).Ids.ToArray();
        public bool HasPrerequisite(Func<string, bool> owns)
            => SkillPrerequisites.Parse(prerequisite).Satisfied(owns);
        /// <summary>
        /// True when the skill belongs to the given profession (ordinal compare).
        /// </summary>
        public bool IsFamilyAvailable(string family) => profession == family;
        /// <summary>
        /// The level is 1-based. When values is null or empty, as in schema 1, the scalar value is
        /// returned for every level. With values [10,15,20], level 2 returns 15. The first
        /// parameter with a matching key wins, and an unknown key throws.
        /// </summary>
        public float Number(string key, int level = 1)
        {
            if (level < 1 || level > MaxLevel) throw new ArgumentOutOfRangeException(nameof(level));
            foreach (var n in parameters)
                if (n.key == key) return n.values == null || n.values.Length == 0 ? n.value : n.values[level - 1];
            throw new ArgumentException("Missing skill parameter: " + id + "." + key);
        }
    }
    /// <summary>
    /// value serves schema 1. values holds one entry per level under schema 2.
    /// </summary>
    [Serializable] public sealed class SkillNumber { public string key, unit; public float value; public float[] values; }
    [Serializable] public struct SkillRank
    {
        public string id; public int level;
        /// <summary>
        /// The constructor stores id and level as given, without checking them against the catalog.
        /// </summary>
        public SkillRank(string id, int level) { this.id = id; this.level = level; }
    }
}
