/*
 * Serializable shapes for an arena reward view: a list of players, each with gold and an equipment
 * count.
 */
using System;

namespace LabScavs
{
    [Serializable]
    public sealed class ArenaRewardView
    {
        public ArenaRewardLine[] players;
    }

    [Serializable]
    public sealed class ArenaRewardLine
    {
        public string playerId;
        public int gold, equipmentCount;
    }
}
