/*
 * Sums threat per actor through StatRules.AddedThreat, so negative or non-finite amounts throw,
 * and reports the actors tied for the top.
 */
using System.Collections.Generic;
using System.Linq;

namespace LabScavs
{
    /// <summary>Threat accumulated per actor.</summary>
    public sealed class ThreatTable
    {
        private readonly Dictionary<ulong, float> values = new();
        /// <summary>
        /// Unknown actors read as 0 without being added.
        /// </summary>
        public float this[ulong actor] => values.TryGetValue(actor, out var threat) ? threat : 0;
        public bool Contains(ulong actor) => values.ContainsKey(actor);

        public void RecordDamage(ulong attacker, float baseThreat, float multiplier) => Add(attacker, baseThreat, multiplier);
        /// Adds healing threat only when the healed ally already appears in this table.
        public bool RecordAllyHealing(ulong healer, ulong healedAlly, float baseThreat, float multiplier)
        {
            if (!Contains(healedAlly)) return false;
            Add(healer, baseThreat, multiplier);
            return true;
        }
        private void Add(ulong actor, float basis, float multiplier)
        {
            float added = StatRules.AddedThreat(basis, multiplier);
            // Only positive amounts create an entry, so an actor recorded with a zero multiplier
            // stays absent and can't enable healing threat.
            if (added > 0) values[actor] = this[actor] + added;
        }

        public ulong[] HighestThreatActors()
        {
            if (values.Count == 0) return System.Array.Empty<ulong>();
            float highest = values.Values.Max();
            // Exact equality works because highest is one of the stored values; all tied actors
            // return, in no guaranteed order.
            return values.Where(pair => pair.Value == highest).Select(pair => pair.Key).ToArray();
        }

        public void Clear() => values.Clear();
    }
}
