/*
 * Holds the enchantment catalog and equipment-generation settings, with lookups by id and by grade
 * level.
 */
using System.Linq;

namespace LabScavs
{
    public sealed class EnchantmentCatalogData
    {
        public EnchantmentDefinition[] enchantments; public int ordinaryLevelCost, legendaryLevelCost, benefitDeviationPercent, existingPoolWeight, newPoolWeight, benefitMin, probabilityMin, probabilityMax;
        public string[] probabilityKeys; public string ordinaryNameTemplate, legendaryNameTemplate;
        /// <summary>
        /// Returns null for an unknown id. Callers that read fields straight off the result fail on
        /// such ids.
        /// </summary>
        public EnchantmentDefinition Find(string id) => enchantments.FirstOrDefault(x => x.id == id);
    }
    public sealed class EquipmentGenerationData
    {
        public int maximumEquipmentLevel, priceDeviationPercent, sellPercent, maximumShopLevel, shopAutomaticHour, shopAutomaticMinute, shopRefreshFirstCost, shopRefreshIncrement;
        public int dungeonShopOfferCount, dungeonShopRefreshCost;
        public EquipmentGradeDefinition[] grades; public EquipmentShopLevel[] shopLevels; public EquipmentGradeDistribution[] dungeonDistributions; public EquipmentGradeDistribution[] dungeonNormalDropDistributions; public EquipmentDifficultyDefinition[] dungeonDifficulties;
        /// <summary>
        /// Returns null when no grade has this level. The first match wins if levels repeat.
        /// </summary>
        public EquipmentGradeDefinition Grade(int level) => grades.FirstOrDefault(x => x.level == level);
    }
}
