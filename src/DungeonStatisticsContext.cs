/*
 * Holds a serializable record of one dungeon run: its id, its outcome and the players who took
 * part, each with a client id, player id, name and team. Copy builds an independent duplicate of
 * the record.
 */
using System;
using System.Linq;

namespace LabScavs {
    [Serializable]
    public sealed class DungeonStatisticsPlayer {
        public ulong clientId;
        public string playerId, name;
        public int team;
        public DungeonStatisticsPlayer Copy() => new DungeonStatisticsPlayer {
            clientId = clientId, playerId = playerId, name = name, team = team
        };
    }
    [Serializable]
    public sealed class DungeonStatisticsContext {
        public string runId;
        public DungeonOutcome outcome;
        public DungeonStatisticsPlayer[] players = Array.Empty<DungeonStatisticsPlayer>();
        /// <summary>
        /// Copies every player entry one by one, so changing the copy's player entries leaves this
        /// context untouched. The array is rebuilt, so a copied context never shares an array with
        /// its source.
        /// </summary>
        public DungeonStatisticsContext Copy() => new DungeonStatisticsContext {
            runId = runId, outcome = outcome,
            players = players.Select(p => p.Copy()).ToArray()
        };
    }
}
