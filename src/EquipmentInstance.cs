/*
 * Holds serializable equipment data. Each Copy builds a deep copy, so editing a copy's
 * enchantments, parameters or price basis leaves the source untouched.
 */
using System;
using System.Linq;

namespace LabScavs {
    [Serializable]
    public sealed class EquipmentInstance {
        public string instanceId;
        public string definitionId;
        public int schemaVersion;
        public int level;
        public EquipmentEnchantment[] enchantments;
        public EquipmentPriceBasis priceBasis;

        public EquipmentInstance Copy() => new() {
            instanceId = instanceId,
            definitionId = definitionId,
            schemaVersion = schemaVersion,
            level = level,
            enchantments = enchantments?.Select(x => x?.Copy()).ToArray(),
            priceBasis = priceBasis?.Copy()
        };
    }

    [Serializable]
    public sealed class EquipmentEnchantment {
        public string id;
        public EquipmentParameter[] parameters;

        public EquipmentEnchantment Copy() => new() {
            id = id,
            parameters = parameters?.Select(x => x?.Copy()).ToArray()
        };

        /// <summary>
        /// A parameter with this key must exist, since First throws when nothing matches. The first
        /// matching entry wins.
        /// </summary>
        public int Number(string key) =>
            parameters.First(x => x.key == key).value;
    }

    [Serializable]
    public sealed class EquipmentParameter {
        public string key;
        public int value;
        public int mean;

        public EquipmentParameter Copy() => new() {
            key = key,
            value = value,
            mean = mean
        };
    }

    [Serializable]
    public sealed class EquipmentPriceBasis {
        public int baseValue;
        public int benefitDeviationPercent;
        public int priceDeviationPercent;
        public int sellPercent;

        /// <summary>
        /// Every field is an int, so a memberwise clone is already a full copy.
        /// </summary>
        public EquipmentPriceBasis Copy() => (EquipmentPriceBasis)MemberwiseClone();
    }
}
