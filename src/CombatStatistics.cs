/*
 * Serializable data types for a match's combat statistics: a snapshot holds each player's
 * received, lost and prevented totals, and each player carries per-source physical, magic, healing
 * and life-loss counts.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    [Serializable] public sealed class CombatStatisticsSource
    {
        public string id; public long physicalDamage, magicDamage, healing, directLifeLoss;
        public double damageIntent, healingIntent;
        /// <summary>
        /// Shallow clone; every field is a value or a string, so the copy shares nothing mutable.
        /// </summary>
        public CombatStatisticsSource Copy() => (CombatStatisticsSource)MemberwiseClone();
    }
    [Serializable] public sealed class CombatStatisticsPlayer
    {
        public ulong clientId; public string playerId, name; public int team;
        public long physicalReceived, magicReceived, lifeLost;
        public long summonPhysicalReceived, summonMagicReceived, summonLifeLost;
        public double defensePrevented, flatPrevented, shieldPrevented, dodgePrevented, immunePrevented, survivalPrevented, physicalPrevented, magicPrevented;
        /// <summary>
        /// Starts empty rather than null so Copy can map it on a new instance.
        /// </summary>
        public CombatStatisticsSource[] sources = Array.Empty<CombatStatisticsSource>();
        public CombatStatisticsPlayer Copy()
        {
            var result = (CombatStatisticsPlayer)MemberwiseClone();
            // Sources are cloned one by one so edits to the copy's entries don't reach the
            // original.
            result.sources = sources.Select(s => s.Copy()).ToArray(); return result;
        }
    }
    [Serializable] public sealed class CombatStatisticsSnapshot
    {
        public int schemaVersion = 1;
        public string matchId, mode;
        public bool frozen;
        public long revision;
        public CombatStatisticsPlayer[] players = Array.Empty<CombatStatisticsPlayer>();
    }
}
