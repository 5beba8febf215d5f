/*
 * Serializable reply shapes for arena calls: match id, status, settled flag, the score as winner
 * plus per-team wins, and each player's gold and equipment reward.
 */
using System;

namespace LabScavs
{
    [Serializable]
    public sealed class ArenaAccountTeam
    {
        public int team;
        public int wins;
    }

    [Serializable]
    public sealed class ArenaAccountScore
    {
        public int winnerTeam;
        public ArenaAccountTeam[] teams;
    }

    [Serializable]
    public sealed class ArenaAccountReward
    {
        public string playerId;
        public int team;
        public int gold;
        public EquipmentInstance[] equipment;
    }

    [Serializable]
    public class ArenaAccountResult
    {
        public string matchId;
        public string status;
        public string pending;
        /// <summary>
        /// ArenaCall reads this, along with a cancelled status, to reset the release timer.
        /// </summary>
        public bool settled;
        public ArenaAccountScore result;
        public ArenaAccountReward[] rewards;
    }
}
