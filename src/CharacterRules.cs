/*
 * Applies balance data to character profiles by validating them, moving equipment between slots
 * and the inventory list, upgrading older profile versions and deriving combat stats. Version 4
 * profiles are handled here as plain id lists, and version 5 profiles are handed to
 * CharacterInstances for validation and equipment changes. Calculate validates the profile first,
 * then sums base stats, slot item modifiers, skill bonus and equipment bonus into one
 * StatModifiers. CalculateUnit turns attributes plus those totals into DerivedStats, which
 * WeaponDamage and AttackDamage pass to DamageRules. Where the code modifies a balance or stats
 * object, it first deep-copies it through a JsonUtility round trip, so the source object keeps its
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace LabScavs
{
    [Serializable] public sealed class AttributeScaling
    {
        public float strengthAttack; public float agilityMoveSpeed; public float perceptionCriticalChance; public float constitutionHealth;
        /// <summary>
        /// Resistance gained per charisma point in CalculateUnit; with this -1 initializer, each
        /// point of charisma lowers resistance by one unless it is set otherwise.
        /// </summary>
        public float charismaResistance = -1f;
    }

    [Serializable]
    public sealed class DashSettings
    {
        public float baseCooldown;
        public float distance;
        public float duration;
    }

    [Serializable] public sealed class CharacterBalanceData
    {
        public int schemaVersion;
        public int attributePoints;
        public int maxNameLength;
        public string notes;
        public string damageRounding;
        public string initialWeaponId;
        public string[] starterItemIds;
        /// <summary>
        /// Starter sets for older profiles: TryMigrateLegacy checks version 1 against
        /// legacyStarterItemIds, version 2 against previousStarterItemIds and version 3 against
        /// previousV3StarterItemIds.
        /// </summary>
        public string[] legacyStarterItemIds;
        public string[] previousStarterItemIds;
        public string[] previousV3StarterItemIds;
        public float baseMoveSpeed;
        /// <summary>
        /// The k in value * k / (k + points). With k = 100, 50 intelligence makes the skill
        /// cooldown multiplier 100/150, about 0.67 of its base.
        /// </summary>
        public float conversionConstant;
        public float defenseConversionConstant;
        public float[] magicProjectileColor;
        public StatModifiers baseStats;
        public BaseAttributes defaultAttributes;
        public AttributeScaling scaling;
        public DashSettings dash;
        public EquipmentSlotDefinition[] slots; public EquipmentDefinition unarmed; public EquipmentDefinition[] items; public RetiredEquipmentDefinition[] retiredItems;
        public EquipmentDefinition Item(string id) { return items.FirstOrDefault(item => item.id == id); }
        /// <summary>
        /// A null or empty weapon id resolves to the unarmed definition, so weapon lookups still
        /// get a range and an interval; Item returns null for any id that is not in items.
        /// </summary>
        public EquipmentDefinition Weapon(string id) { return string.IsNullOrEmpty(id) ? unarmed : Item(id); }
    }

    [Serializable] public sealed class DerivedStats
    {
        public int maxHealth; public int maxMana;
        public float strength; public float agility; public float perception; public float intelligence; public float constitution; public float charisma;
        public float attack; public float armor; public float criticalChance; public float criticalDamage;
        public float moveSpeedMultiplier; public float skillCooldownMultiplier; public float dashCooldownMultiplier;
        public float attackRange; public float attackInterval;
        public float magicDefense; public float physicalReduction; public float magicReduction; public float resistance;
        public float threatMultiplier;
        public float attackSpeed;
    }

    public static class CharacterRules
    {
        /// <summary>
        /// error is set before each group of checks, so a false return carries the message for the
        /// first rule that failed, and success leaves it empty. Only versions 4 and 5 are accepted.
        /// </summary>
        public static bool Validate(CharacterProfile profile, CharacterBalanceData data, out string error)
        {
            error = "角色数据不完整。";
            if (profile == null || profile.version != 4 && profile.version != 5 || profile.attributes == null || profile.inventoryIds == null) return false;
            error = "角色外观数据无效。";
            if (!CharacterAppearance.Validate(profile.appearance)) return false;
            error = "名称不能为空，不能包含控制字符或超过 " + data.maxNameLength + " 个字符。";
            // The name must be non-blank, already trimmed, no longer than maxNameLength characters
            // and 48 UTF-8 bytes, and free of control characters, '<', '>' and '|'. Example: 20
            // CJK characters take 60 UTF-8 bytes, so they fail even when maxNameLength allows 20.
            if (string.IsNullOrWhiteSpace(profile.name) || profile.name != profile.name.Trim() || profile.name.Length > data.maxNameLength || System.Text.Encoding.UTF8.GetByteCount(profile.name) > 48 || profile.name.Any(c => char.IsControl(c) || c == '<' || c == '>' || c == '|')) return false;
            error = "基础属性必须是非负整数，合计不超过 " + data.attributePoints + "。";
            // Each of the six attribute slots must be non-negative; the sum is then capped by the
            // point pool.
            for (int i = 0; i < 6; i++) if (profile.attributes.Get(i) < 0) return false;
            if (profile.attributes.Total > data.attributePoints) return false;
            error = "装备或仓库数据无效。";
            // Version 5 profiles pass the shared name and attribute rules here, then hand the
            // equipment and storage checks to CharacterInstances.
            if (profile.version == 5) return CharacterInstances.Validate(profile, data, out error);
            string[] equipped = new[] { profile.weaponId, profile.armorId, profile.accessoryId }.Where(id => !string.IsNullOrEmpty(id)).ToArray();
            string[] all = profile.inventoryIds.Concat(equipped).ToArray();
            // In version 4, inventory plus equipped ids must be exactly the starter list: the same
            // count, no repeats, and each id a starter that still has an item definition. Example:
            // with starters [a,b,c], inventory [a,b] and weapon c pass, but inventory [a,a] with
            // weapon c fails the distinct check.
            if (all.Length != data.starterItemIds.Length || all.Distinct().Count() != all.Length || all.Any(id => !data.starterItemIds.Contains(id) || data.Item(id) == null)) return false;
            // Each equipped id must resolve to an item whose own slot is the one it sits in.
            foreach (EquipmentSlotDefinition slot in data.slots) if (!string.IsNullOrEmpty(EquippedId(profile, slot.id)) && data.Item(EquippedId(profile, slot.id))?.slot != slot.id) return false;
            error = "";
            return true;
        }

        public static CharacterProfile NewProfile(CharacterBalanceData data)
        {
            // The initial weapon starts equipped and every other starter id goes to inventory,
            // which is the split Validate expects. Attributes are deep-copied so edits never reach
            // data.defaultAttributes.
            return new CharacterProfile { name = "浪客", weaponId = data.initialWeaponId, attributes = JsonUtility.FromJson<BaseAttributes>(JsonUtility.ToJson(data.defaultAttributes)), inventoryIds = data.starterItemIds.Where(id => id != data.initialWeaponId).ToArray() };
        }

        /// <summary>
        /// Only "weapon", "armor" and "accessory" map to profile fields; any other slot yields
        /// null, and callers treat that as empty through IsNullOrEmpty.
        /// </summary>
        public static string EquippedId(CharacterProfile profile, string slot) { return slot == "weapon" ? profile.weaponId : slot == "armor" ? profile.armorId : slot == "accessory" ? profile.accessoryId : null; }
        /// <summary>
        /// For the weapon slot, an empty id gives the unarmed definition; other empty slots give
        /// null.
        /// </summary>
        public static EquipmentDefinition Equipped(CharacterProfile profile, string slot, CharacterBalanceData data) { return slot == "weapon" ? data.Weapon(profile.weaponId) : data.Item(EquippedId(profile, slot)); }
        static void SetEquipped(CharacterProfile profile, string slot, string id) { if (slot == "weapon") profile.weaponId = id; else if (slot == "armor") profile.armorId = id; else if (slot == "accessory") profile.accessoryId = id; }
        /// <summary>
        /// Moves the slot's item back to inventory and clears the slot to an empty string. An
        /// unknown slot returns false; a known slot that is already empty still returns true.
        /// </summary>
        public static bool Unequip(CharacterProfile profile, string slot, CharacterBalanceData data)
        {
            if (profile.version == 5) return CharacterInstances.Unequip(profile, slot, data);
            if (!data.slots.Any(s => s.id == slot)) return false;
            string id = EquippedId(profile, slot);
            if (!string.IsNullOrEmpty(id)) profile.inventoryIds = profile.inventoryIds.Concat(new[] { id }).ToArray();
            SetEquipped(profile, slot, "");
            return true;
        }

        /// <summary>
        /// Equips an inventory item into its own slot and moves any current occupant back to
        /// inventory; an empty id unequips the weapon. Fails if the id is not in inventory, has no
        /// definition or names an undefined slot. Removing by value drops every copy of the id, and
        /// Validate's no-repeat rule keeps that to one.
        /// </summary>
        public static bool Equip(CharacterProfile profile, string id, CharacterBalanceData data)
        {
            if (profile.version == 5) return CharacterInstances.EquipDefinition(profile, id, data);
            if (string.IsNullOrEmpty(id)) return Unequip(profile, "weapon", data);
            EquipmentDefinition item = data.Item(id);
            if (!profile.inventoryIds.Contains(id) || item == null || !data.slots.Any(s => s.id == item.slot)) return false;
            string replaced = EquippedId(profile, item.slot);
            List<string> next = profile.inventoryIds.Where(entry => entry != id).ToList();
            if (!string.IsNullOrEmpty(replaced)) next.Add(replaced);
            SetEquipped(profile, item.slot, id); profile.inventoryIds = next.ToArray();
            return true;
        }

        /// <summary>
        /// Upgrades a version 1 to 3 profile to version 4 on a copy, using two validations. The
        /// first runs against a copy of data holding that version's starter list plus stub entries
        /// for retired items. The second runs against current data after retired items are
        /// unequipped and the inventory is rebuilt. migrated stays null on any failure.
        /// </summary>
        public static bool TryMigrateLegacy(CharacterProfile original, CharacterBalanceData data, out CharacterProfile migrated)
        {
            migrated = null;
            if (original == null || original.version < 1 || original.version > 3 || original.inventoryIds == null) return false;
            // A version 1 profile with armor or an accessory set is rejected outright.
            if (original.version == 1 && (!string.IsNullOrEmpty(original.armorId) || !string.IsNullOrEmpty(original.accessoryId))) return false;
            CharacterBalanceData historical = JsonUtility.FromJson<CharacterBalanceData>(JsonUtility.ToJson(data));
            historical.starterItemIds = original.version == 1 ? data.legacyStarterItemIds : original.version == 2 ? data.previousStarterItemIds : data.previousV3StarterItemIds;
            // Retired ids get stubs carrying only id and slot, so they pass the first validation's
            // item and slot checks.
            historical.items = historical.items.Concat(data.retiredItems.Select(x => new EquipmentDefinition { id = x.id, slot = x.slot })).ToArray();
            CharacterProfile copy = original.Copy(); copy.version = 4;
            if (!Validate(copy, historical, out _)) return false;
            // Slots holding an item that no longer exists in current data, such as a retired one,
            // are cleared.
            foreach (EquipmentSlotDefinition slot in data.slots) if (!string.IsNullOrEmpty(EquippedId(copy, slot.id)) && data.Item(EquippedId(copy, slot.id)) == null) SetEquipped(copy, slot.id, "");
            string[] equipped = data.slots.Select(slot => EquippedId(copy, slot.id)).Where(id => !string.IsNullOrEmpty(id)).ToArray();
            // Inventory is rebuilt rather than carried over, so the profile gets every current
            // starter it does not have equipped. Example: starters [a,b,d] with weapon a kept give
            // inventory [b,d].
            copy.inventoryIds = data.starterItemIds.Except(equipped).ToArray();
            if (!Validate(copy, data, out _)) return false;
            migrated = copy;
            return true;
        }

        /// <summary>
        /// sort 2 orders by quality rank, highest first; 1 orders by slot name; any other value
        /// orders by name. Ties are broken by name. Ids with no definition are skipped, and an
        /// empty slot filter keeps every slot.
        /// </summary>
        public static EquipmentDefinition[] Inventory(CharacterProfile profile, CharacterBalanceData data, int sort, string slot = "")
        {
            IEnumerable<EquipmentDefinition> items = profile.inventoryIds.Select(data.Item).Where(item => item != null && (string.IsNullOrEmpty(slot) || item.slot == slot));
            IOrderedEnumerable<EquipmentDefinition> sorted = sort == 2 ? items.OrderByDescending(item => item.qualityRank) : sort == 1 ? items.OrderBy(item => item.slot, StringComparer.Ordinal) : items.OrderBy(item => item.name, StringComparer.Ordinal);
            return sorted.ThenBy(item => item.name, StringComparer.Ordinal).ToArray();
        }

        public static DerivedStats Calculate(CharacterProfile profile, CharacterBalanceData data, StatModifiers skillBonus = null)
        {
            // Throws ArgumentException with Validate's message, so an invalid profile never
            // reaches the stat math.
            string error; if (!Validate(profile, data, out error)) throw new ArgumentException(error);
            // Copied so that Add's in-place sums leave data.baseStats untouched.
            StatModifiers total = JsonUtility.FromJson<StatModifiers>(JsonUtility.ToJson(data.baseStats));
            // An empty weapon slot still adds unarmed's modifiers and reservedMaxMana; other empty
            // slots add nothing.
            foreach (EquipmentSlotDefinition slot in data.slots) { EquipmentDefinition item = Equipped(profile, slot.id, data); Add(total, item != null ? item.modifiers : null); total.maxMana += item != null ? item.reservedMaxMana : 0; }
            Add(total, skillBonus);
            EquipmentStatBonus equipmentBonus = EquipmentEffects.StaticBonus(profile);
            Add(total, equipmentBonus.flat);
            // Range and attack interval come from the equipped weapon, or from unarmed when no
            // weapon is equipped.
            DerivedStats result = CalculateUnit(profile.attributes, total, data, data.Weapon(profile.weaponId).range, data.Weapon(profile.weaponId).attackInterval);
            // Equipment percentages are applied after conversion and multiply the result: a
            // movementIncrease of 0.1 turns a 1.2 multiplier into 1.32. dashRemaining scales the
            // dash cooldown directly.
            result.moveSpeedMultiplier *= 1 + equipmentBonus.movementIncrease; result.threatMultiplier *= 1 + equipmentBonus.threatIncrease; result.dashCooldownMultiplier *= equipmentBonus.dashRemaining;
            return result;
        }

        /// <summary>
        /// Total attribute points, meaning base points plus flat bonuses, raise health, attack,
        /// critical chance, move speed and resistance linearly. The skill, dash and threat
        /// multipliers shrink by k / (k + points). maxHealth is at least 1, maxMana and attack at
        /// least 0, and critical chance is clamped to the range 0 to 1.
        /// </summary>
        public static DerivedStats CalculateUnit(BaseAttributes a, StatModifiers total, CharacterBalanceData data, float range, float interval)
        {
            AttributeScaling s = data.scaling;
            float k = data.conversionConstant;
            // Example with k = 100 and 100 total agility: dashCooldownMultiplier becomes its base
            // times 100/200, which is 0.5. An attack speed of 0.25 divides the weapon interval by
            // 1.25, and negative attack speed counts as zero, so the interval never grows.
            return new DerivedStats
            {
                strength = a.strength + total.strength, constitution = a.constitution + total.constitution, agility = a.agility + total.agility,
                perception = a.perception + total.perception, intelligence = a.intelligence + total.intelligence, charisma = a.charisma + total.charisma,
                maxMana = Mathf.Max(0, Mathf.FloorToInt(total.maxMana)), maxHealth = Mathf.Max(1, Mathf.RoundToInt(total.maxHealth + (a.constitution + total.constitution) * s.constitutionHealth)),
                attack = Mathf.Max(0, total.attack + (a.strength + total.strength) * s.strengthAttack),
                armor = total.armor,
                criticalChance = Mathf.Clamp01(total.criticalChance + (a.perception + total.perception) * s.perceptionCriticalChance),
                criticalDamage = total.criticalDamage,
                moveSpeedMultiplier = total.moveSpeedMultiplier + (a.agility + total.agility) * s.agilityMoveSpeed,
                skillCooldownMultiplier = total.skillCooldownMultiplier * k / (k + a.intelligence + total.intelligence),
                dashCooldownMultiplier = total.dashCooldownMultiplier * k / (k + a.agility + total.agility),
                attackRange = range,
                attackInterval = interval / (1 + Mathf.Max(0, total.attackSpeed)),
                attackSpeed = total.attackSpeed,
                magicDefense = total.magicDefense,
                physicalReduction = total.physicalReduction,
                magicReduction = total.magicReduction,
                resistance = total.resistance + (a.charisma + total.charisma) * s.charismaResistance,
                threatMultiplier = total.threatMultiplier * k / (k + a.charisma + total.charisma)
            };
        }
        /// <summary>
        /// Sums every field into target in place, and a null bonus does nothing. A new
        /// StatModifiers field must also be added here, or it is left out of every total.
        /// </summary>
        static void Add(StatModifiers target, StatModifiers bonus)
        {
            if (bonus == null) return;
            target.strength += bonus.strength; target.constitution += bonus.constitution; target.agility += bonus.agility; target.perception += bonus.perception; target.intelligence += bonus.intelligence; target.charisma += bonus.charisma; target.maxMana += bonus.maxMana;
            target.maxHealth += bonus.maxHealth; target.attack += bonus.attack; target.armor += bonus.armor; target.criticalChance += bonus.criticalChance; target.criticalDamage += bonus.criticalDamage;
            target.moveSpeedMultiplier += bonus.moveSpeedMultiplier; target.skillCooldownMultiplier += bonus.skillCooldownMultiplier; target.dashCooldownMultiplier += bonus.dashCooldownMultiplier;
            target.magicDefense += bonus.magicDefense; target.physicalReduction += bonus.physicalReduction; target.magicReduction += bonus.magicReduction; target.resistance += bonus.resistance; target.threatMultiplier += bonus.threatMultiplier;
            target.attackSpeed += bonus.attackSpeed;
        }

        /// <summary>
        /// criticalBonus is applied to a deep copy, so the caller's stats keep their critical
        /// chance, and the raised chance is clamped to the range 0 to 1.
        /// </summary>
        public static DamageResult WeaponDamage(DerivedStats stats, EquipmentDefinition weapon, float serverRoll, float criticalBonus = 0)
        {
            DerivedStats resolvedStats = stats;
            if (criticalBonus != 0)
            {
                resolvedStats = JsonUtility.FromJson<DerivedStats>(JsonUtility.ToJson(stats));
                resolvedStats.criticalChance = Mathf.Clamp01(stats.criticalChance + criticalBonus);
            }
            // Magic weapons deal their own baseDamage as magic. Others use the attack stat as
            // physical. Both are tagged as attack damage (crits, crates, on-hit passives).
            return DamageRules.Resolve(resolvedStats, weapon.IsMagic ? weapon.baseDamage : stats.attack, serverRoll, DamageSource.Attack, weapon.IsMagic ? DamageKind.Magic : DamageKind.Physical);
        }

        /// <summary>
        /// Index 0 is strength, 1 agility, 2 perception, 3 intelligence and 4 constitution; any
        /// other index, including 5 or a negative one, returns charisma.
        /// </summary>
        public static float Attribute(DerivedStats stats, int index)
        {
            if (index == 4) return stats.constitution;
            else if (index == 3) return stats.intelligence;
            else if (index == 2) return stats.perception;
            else if (index == 1) return stats.agility;
            else if (index == 0) return stats.strength;
            return stats.charisma;
        }

        /// <summary>
        /// Always deals the attack stat as physical damage whatever the weapon, unlike
        /// WeaponDamage.
        /// </summary>
        public static DamageResult AttackDamage(DerivedStats stats, float serverRoll)
        {
            return DamageRules.Resolve(stats, stats.attack, serverRoll, DamageSource.Attack, DamageKind.Physical);
        }
    }
}
