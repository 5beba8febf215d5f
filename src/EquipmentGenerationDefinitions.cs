/*
 * Plain data shapes for enchantment parameters, enchantments, grades, drop distributions,
 * difficulties and shop levels.
 */
namespace LabScavs
{
    /// <summary>
    /// The verification fixtures use mean as the pinned value.
    /// </summary>
    public sealed class EnchantmentParameterDefinition { public string key, unit, role; public int mean; public bool randomized; }
    /// <summary>
    /// The first allowed equipment id is the default base for legendary fixtures.
    /// </summary>
    public sealed class EnchantmentDefinition { public string id, name, grade, effect; public int distributionFlag; public EnchantmentParameterDefinition[] parameters; public string[] allowedEquipmentIds; }
    public sealed class EquipmentGradeDefinition { public int level; public int ordinaryCount, legendaryCount, baseValue; }
    public sealed class EquipmentGradeDistribution { public string id, source; public int firstLayer, lastLayer; public int[] gradeWeights; }
    public sealed class EquipmentDifficultyDefinition { public string id; public int promotionChancePercent, promotionLevels; }
    public sealed class EquipmentShopLevel { public int level, offerCount; public int? nextUpgradeCost; public int[] gradeWeights; }
}
