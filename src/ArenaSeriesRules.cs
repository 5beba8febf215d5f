/*
 * Validates one round outcome of a team series and applies it in place: it checks the inputs,
 * advances the caller-held processedRound counter, increments the winner's score and reports
 * whether the series has ended, along with the reroll grants for each side. Scores are indexed by
 * team number, so index 0 is never a team, and a winner of 0 records a round that no team won.
 */
using System.Linq;

namespace LabScavs
{
    public static class ArenaSeriesRules
    {
        public static ArenaRoundDecision Record(int[] scores, int[] teams,
            int winner, int round, ref int processedRound, ArenaRuleData rules)
        {
            // Any failed check returns default, whose accepted is false, and leaves scores and
            // processedRound untouched. Rounds must strictly increase, so a second round 3 after
            // round 3 is rejected, and a listed team already at winsToFinish blocks further
            // rounds.
            if (scores == null || teams == null || rules == null || round < 1 ||
                round <= processedRound || rules.winsToFinish < 1 ||
                teams.Length < rules.minTeams || teams.Length > rules.maxTeams ||
                teams.Distinct().Count() != teams.Length ||
                teams.Any(t => t <= 0 || t >= scores.Length || scores[t] < 0 ||
                               scores[t] >= rules.winsToFinish) ||
                winner < 0 || (winner > 0 && !teams.Contains(winner)))
                return default;
            processedRound = round;
            if (winner == 0) return new ArenaRoundDecision { accepted = true };
            scores[winner]++;
            // Example: with winsToFinish 3, team 2 at 2 wins reaching 3 gives complete true and
            // both refresh counts 0.
            bool complete = scores[winner] >= rules.winsToFinish;
            return new ArenaRoundDecision { accepted = true, complete = complete,
                winner = winner, winnerRefresh = complete ? 0 : rules.winnerRerolls,
                loserRefresh = complete ? 0 : rules.loserRerolls };
        }
    }

    [System.Serializable]
    public sealed class ArenaMatchPlayer
    {
        public ulong clientId;
        public string playerId;
        public string name;
        public int team;
        public int wins;
        public ArenaMatchPlayer Copy() => (ArenaMatchPlayer)MemberwiseClone();
    }

    [System.Serializable]
    public sealed class ArenaMatchResult
    {
        public string matchId;
        public string roomCode;
        public int seed;
        public int rounds;
        public int winnerTeam;
        public int winsToFinish;
        public ArenaMatchPlayer[] players;
        public ArenaMatchResult Copy() => new ArenaMatchResult {
            matchId = matchId, roomCode = roomCode, seed = seed, rounds = rounds,
            winnerTeam = winnerTeam, winsToFinish = winsToFinish,
            players = players?.Select(p => p.Copy()).ToArray() };
    }
}
