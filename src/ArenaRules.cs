using UnityEngine;

namespace LabScavs
{
    /// <summary>Loads and validates the arena rules.</summary>
    public static class ArenaRules
    {
        static ArenaRuleData current;

        /// <summary>
        /// Parsed and validated on first access and reused after that. If the file is missing or
        /// invalid this throws and nothing is cached, so the next access reads the file again.
        /// </summary>
        public static ArenaRuleData Current => current ?? (current = Load(TuningJson.Read("arena-rules.json")));

        static ArenaRuleData Load(string json)
        {
            var rules = JsonUtility.FromJson<ArenaRuleData>(json);
            if (rules == null) throw new System.IO.InvalidDataException("Invalid arena rules.");
            rules.Validate();
            return rules;
        }
    }
}
