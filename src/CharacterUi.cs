/*
 * Turns equipment definitions, equipment instances and character profiles into display text and
 * colours for the UI, and supplies the UI font. EquipmentLines builds grouped stat rows from an
 * item's modifiers, its instance enchantments and its price. EquipmentStats and the
 * EquipmentDetails overloads wrap those rows. EquipmentComparisonChanges and BaseOnlyStats work on
 * copies of a profile and compare or recalculate stats through CharacterRules. The font is loaded
 * on first use and kept in a static field shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    public static class CharacterUi
    {
        public const string BuildLabel = "男角色 · 装备交互 · 普通掉落";
        /// <summary>
        /// Cached result of the Font getter; null until the first read.
        /// </summary>
        static Font font;

        public const string FontResource = "Fonts/NotoSansCJKsc-Regular";
        public static string EquipmentStats(EquipmentDefinition item)
        { return string.Join("\n", EquipmentLines(item, null, false)); }

        /// <summary>
        /// Each row carries a group used only for ordering: 0 magic basic attack, 1 core
        /// attributes, 2 stats, 3 notes and unmatched enchantments, 4 value and sale price.
        /// </summary>
        public static string[] EquipmentLines(EquipmentDefinition item, EquipmentInstance instance = null, bool includeValue = true)
        {
            if (item == null) return Array.Empty<string>();
            StatModifiers m = item.modifiers;
            List<(int group,string text)> rows=new List<(int,string)>();
            if(item.slot=="weapon"&&item.IsMagic)rows.Add((0,"普攻 "+item.baseDamage.ToString("0.##")+" 魔法伤害"));
            Add(1,"力量",m.strength);Add(1,"敏捷",m.agility);Add(1,"感知",m.perception);Add(1,"智力",m.intelligence);Add(1,"体质",m.constitution);Add(1,"魅力",m.charisma);
            Add(2,"最大生命",m.maxHealth);Add(2,"攻击力",m.attack);Add(2,"暴击率",m.criticalChance,true);Add(2,"暴击伤害",m.criticalDamage,true);
            Add(2,"护甲",m.armor);Add(2,"魔抗",m.magicDefense);Add(2,"物理减伤",m.physicalReduction);Add(2,"魔法减伤",m.magicReduction);Add(2,"抗性",m.resistance);
            Add(2,"移动速度",m.moveSpeedMultiplier,true);Add(2,"技能冷却倍率",m.skillCooldownMultiplier,true);Add(2,"冲刺冷却倍率",m.dashCooldownMultiplier,true);
            // The item's reservedMaxMana is folded into the modifier's maxMana, so both appear as
            // one row.
            Add(2,"仇恨倍率",m.threatMultiplier,true);Add(2,"攻击速度",m.attackSpeed,true);Add(2,"最大法术力",m.maxMana+item.reservedMaxMana);
            // Attack speed is shown as the reciprocal of the interval; an interval of 0.5 displays
            // as 2.
            if(item.slot=="weapon"){rows.Add((2,"攻击距离 "+item.range.ToString("0.##")+" U"));rows.Add((2,"基础攻击速度 "+(1f/item.attackInterval).ToString("0.##")+" 次/秒"));if(item.IsMagic)rows.Add((3,"魔法普攻可暴击，不受攻击力加成"));}
            // Enchantment text is placed by its leading label, so a strength enchantment sorts
            // beside the strength modifier.
            if(instance!=null)foreach(string line in EquipmentGenerator.EnchantmentDetails(instance))rows.Add((EquipmentLineCategory(line),"附魔："+line));
            // The unarmed definition gets no price rows. With no instance, a new instance holding
            // only the definition id is priced.
            if (includeValue && item.id != CharacterBalance.Current.unarmed.id)
            {
                var shown = instance ?? new EquipmentInstance { definitionId = item.id };
                rows.Add((4,"价值 "+EquipmentGenerator.Value(shown)+" 金币"));
                rows.Add((4,"出售 "+EquipmentGenerator.SellValue(shown)+" 金币"));
            }
            // OrderBy is stable, so rows keep their insertion order within a group.
            return rows.OrderBy(x=>x.group).Select(x=>x.text).ToArray();
            void Add(int group,string label,float amount,bool percent=false)
            {
                // Zero amounts produce no row. A percent value of 0.15 becomes "+15%". Negative
                // numbers keep the minus sign from formatting.
                if(amount!=0)rows.Add((group,label+" "+(amount>0?"+":"")+(amount*(percent?100:1)).ToString("0.##")+(percent?"%":"")));
            }
        }

        /// <summary>
        /// The label must be followed by a space and is matched ordinally. Core attributes give 1,
        /// the listed stat labels give 2, and anything else gives 3.
        /// </summary>
        static int EquipmentLineCategory(string line)
        {
            if(new[]{"力量","敏捷","感知","智力","体质","魅力"}.Any(x=>line.StartsWith(x+" ",StringComparison.Ordinal)))return 1;
            if(!new[]{"攻击力","护甲","魔抗","暴击率","暴击伤害","攻击速度增加","移动速度增加","冲刺冷却减少","最大生命","物理减伤","魔法减伤","抗性","灼烧抗性","霜寒抗性","仇恨增加"}.Any(x=>line.StartsWith(x+" ",StringComparison.Ordinal)))return 3;
            return 2;
        }

        public static string EquipmentDetails(EquipmentDefinition item, string slot)
        {
            return item == null ? slot + " · 未携带" :
                item.name + " · " + slot + " · " + item.level + "级\n" + string.Join("\n", EquipmentLines(item));
        }

        public static string EquipmentDetails(EquipmentDefinition item, string slot, EquipmentInstance instance)
        {
            // When an instance exists, the generator's text replaces the definition-based text and
            // the slot is not used.
            return instance == null ? EquipmentDetails(item, slot) : EquipmentGenerator.Details(instance, null);
        }

        public static string EquipmentComparisonChanges(CharacterProfile profile, EquipmentInstance candidate)
        {
            var data = CharacterBalance.Current; var before = profile.Copy(); before.name = "Preview";
            // Profiles with version 5 equip by instance id, others by definition id. If equipping
            // fails, the method returns an empty string.
            var after = before.Copy(); bool equipped = after.version == 5 ?
                CharacterInstances.EquipInstance(after, candidate.instanceId, data) :
                CharacterRules.Equip(after, candidate.definitionId, data); if (!equipped) return "";
            var a = CharacterRules.Calculate(before, data, null); var b = CharacterRules.Calculate(after, data, null);
            var changes = new List<string>();
            string[] attributeLabels = new[] { "力量", "敏捷", "感知", "智力", "体质", "魅力" };
            for (int i = 0; i < 6; i++) Change(attributeLabels[i], CharacterRules.Attribute(a, i), CharacterRules.Attribute(b, i));
            Change("最大生命", a.maxHealth, b.maxHealth); Change("攻击力", a.attack, b.attack);
            Change("攻击距离", a.attackRange, b.attackRange); Change("攻击速度", 1f / a.attackInterval, 1f / b.attackInterval);
            Change("暴击率", a.criticalChance, b.criticalChance, true); Change("暴击伤害", a.criticalDamage, b.criticalDamage, true);
            Change("护甲", a.armor, b.armor); Change("魔抗", a.magicDefense, b.magicDefense);
            Change("物理减伤", a.physicalReduction, b.physicalReduction); Change("魔法减伤", a.magicReduction, b.magicReduction);
            Change("抗性", a.resistance, b.resistance);
            Change("移动速度", a.moveSpeedMultiplier, b.moveSpeedMultiplier, true); Change("技能冷却倍率", a.skillCooldownMultiplier, b.skillCooldownMultiplier, true);
            Change("冲刺冷却倍率", a.dashCooldownMultiplier, b.dashCooldownMultiplier, true); Change("仇恨系数", a.threatMultiplier, b.threatMultiplier, true);
            Change("最大法术力", a.maxMana, b.maxMana);
            return "换装后变化\n" + (changes.Count == 0 ? "属性无变化" : string.Join("\n", changes));
            // Percent stats are reported in points: crit chance going from 0.05 to 0.10 shows
            // "+5". Pairs that Mathf.Approximately treats as equal are skipped.
            void Change(string label,float x,float y,bool percent=false){float d=(y-x)*(percent?100:1);if(!Mathf.Approximately(x,y))changes.Add(label+" "+(d>0?"+":"")+d.ToString("0.##")+(percent?"个百分点":""));}
        }

        public static DerivedStats BaseOnlyStats(CharacterProfile profile, CharacterBalanceData data)
        {
            var copy = profile.Copy(); copy.name = "Preview";
            // Every slot listed in the balance data is unequipped on the copy, so the calculation
            // reflects base stats only.
            foreach (var slot in data.slots) CharacterRules.Unequip(copy, slot.id, data);
            return CharacterRules.Calculate(copy, data, null);
        }

        public static string DefenseHelp(bool magic, float rating, CharacterBalanceData data)
        {
            string word = magic ? "魔抗" : "护甲", damage = magic ? "魔法" : "物理";
            string constant = data.defenseConversionConstant.ToString("0.##");
            // The displayed percentage is (1 − remaining) × 100, taken from StatRules.Remaining
            // rather than from the formula text.
            float remaining = StatRules.Remaining(rating, data.defenseConversionConstant);
            return damage + "伤害 × " + constant + "/(" + constant + "+" + word + ")，再扣固定减伤，最低0；当前比例减伤 " + ((1 - remaining) * 100).ToString("0.##") + "%。";
        }
        public static Color StatColor(float current, float baseline, bool lowerIsBetter = false)
        {
            // lowerIsBetter flips the comparison, so a smaller cooldown multiplier still gets the
            // "higher" colour.
            if (Mathf.Approximately(current, baseline)) return Color.white;
            return (lowerIsBetter ? current < baseline : current > baseline) ? UiTuning.Current.StatHigherColor : UiTuning.Current.StatLowerColor;
        }

        /// <summary>
        /// Only the macOS player appends the extra suffix.
        /// </summary>
        public static string ClientLabel => BuildLabel + (Application.platform == RuntimePlatform.OSXPlayer ? " · Mac UI2" : "");

        public static Font Font
        {
            get
            {
                // Once a font is cached, including the built-in fallback, the resource load and
                // the error log are not repeated.
                if (font != null) return font;
                font = Resources.Load<Font>(FontResource);
                if (font == null)
                {
                    Debug.LogError("Bundled UI font is missing; falling back to the built-in Latin font.");
                    font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                return font;
            }
        }
    }
}
