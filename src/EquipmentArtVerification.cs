/*
 * Builds a test profile that holds one maximum-level equipment instance for each legendary
 * enchantment in the catalog. Legendary checks the enchantment id and base, generates an instance
 * from a fixed seed, and replaces its legendary roll with the requested enchantment at mean
 * parameter values. It then validates the result. Profile starts from a new upgraded profile,
 * appends those instances and their ids to the inventory, and projects the profile once both lists
 * agree.
 */
using System;
using System.Linq;

namespace LabScavs
{
    public static class EquipmentArtVerification
    {
        public static EquipmentInstance Legendary(string id, string definitionId = null)
        {
            var config = EquipmentGeneration.Current;
            var definition = config.Enchantments.Find(id) ?? throw new ArgumentException("Unknown legendary fixture.");
            if (definition.grade != "legendary") throw new ArgumentException("Unknown legendary fixture.");
            // With no base given, the first allowed equipment id is used.
            definitionId ??= definition.allowedEquipmentIds[0];
            if (!definition.allowedEquipmentIds.Contains(definitionId)) throw new ArgumentException("Illegal legendary fixture base.");
            // The fixed seed makes every call produce the same instance for the same inputs.
            var random = new Random(104);
            var instance = EquipmentGenerator.Generate(definitionId, config.Generation.maximumEquipmentLevel, "art-" + id.Replace('.', '-'), random.NextDouble, null);
            // Finds the first roll whose catalog grade is legendary; only that slot is
            // overwritten.
            var slot = Array.FindIndex(instance.enchantments, r => config.Enchantments.Find(r.id).grade == "legendary");
            // Each parameter's value is pinned to its definition mean, so the art fixture shows
            // the typical roll instead of a random one.
            instance.enchantments[slot] = new EquipmentEnchantment { id = id, parameters = definition.parameters.Select(p => new EquipmentParameter { key = p.key, value = p.mean, mean = p.mean }).ToArray() };
            if (!EquipmentGenerator.Validate(instance, CharacterBalance.Current, out string reason)) throw new ArgumentException(reason);
            return instance;
        }

        public static CharacterProfile Profile()
        {
            var balance = CharacterBalance.Current;
            var profile = CharacterInstances.Upgrade(CharacterRules.NewProfile(balance), balance);
            profile.name = "附魔图标验收";
            var fixtures = EquipmentGeneration.Current.Enchantments.enchantments.Where(e => e.grade == "legendary").Select(e => Legendary(e.id)).ToArray();
            profile.instances = profile.instances.Concat(fixtures).ToArray();
            // The instance list and the inventory id list must gain the same entries, in the same
            // order.
            profile.inventoryInstances = profile.inventoryInstances.Concat(fixtures.Select(i => i.instanceId)).ToArray();
            CharacterInstances.Project(profile);
            return profile;
        }
    }
}
