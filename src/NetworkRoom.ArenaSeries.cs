/*
 * Runs a server-side arena series and keeps it in step with an optional account service. A series
 * starts by closing any earlier registration, taking a roster snapshot, minting a match id and,
 * when the service is configured, registering the match. Rounds are scored through
 * ArenaSeriesRules, and the finished result is stored as JSON in a synced value and then submitted
 * for rewards. The match is cancelled if registration fails or the series is abandoned. A failed
 * submit or cancel leaves the reward state at Pending or CancelPending, and TickArenaAccountServer
 * retries it once arenaAccountRetryAt has passed.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class NetworkRoom
    {
        bool BeginArenaSeriesServer()
        {
            // The previous match must be settled or cancelled before its id and roster are
            // overwritten; if that cannot happen yet, the new series does not start.
            if (!IsServer || !CloseArenaAccountServer()) return false;
            arenaScoredRound = 0;
            arenaMatchResult.Value = default;
            arenaRewards.Value = default;
            arenaRewardState.Value = ArenaRewardState.Practice;
            // The "N" format gives 32 hex digits without hyphens.
            arenaMatchId.Value = Guid.NewGuid().ToString("N");
            // The roster is frozen here, so members who join later are not part of the registered
            // match or its result.
            arenaRoster = Members.Select(p => new ArenaMatchPlayer
            {
                clientId = p.OwnerClientId, playerId = p.Character.playerId, name = p.Character.name, team = p.Team
            }).ToArray();
            if (AccountAuthority.Configured)
            {
                if (AccountAuthority.Current == null) return false;
                // This is set before the request, so a failure that may have reached the service
                // is treated as registered and gets cancelled.
                arenaRegistered = true;
                try
                {
                    var response = AccountAuthority.Current.ArenaRegister(
                        ArenaMatchId, arenaRoster.Select(p => p.clientId).ToArray(), arenaRoster.Select(p => p.team).ToArray());
                    if (response == null || response.matchId != ArenaMatchId || response.status != "active")
                        throw new InvalidOperationException();
                    arenaRewardState.Value = ArenaRewardState.Registered;
                }
                catch (Exception exception)
                {
                    // A bare IOException is taken to mean the request never got through, so there
                    // is nothing to cancel. CloseArenaAccountServer then sees arenaRegistered
                    // false and resets the state from CancelPending to Practice.
                    if (exception is System.IO.IOException && exception.InnerException == null) arenaRegistered = false;
                    arenaRewardState.Value = ArenaRewardState.CancelPending;
                    CloseArenaAccountServer();
                    return false;
                }
            }
            return true;
        }

        void PublishArenaStartedServer()
        {
            PublishArenaLifecycle(ArenaSeriesStarted, ArenaInitialRoster);
        }

        /// <summary>
        /// Each subscriber gets its own call and its own result.Copy(), so a handler that throws is
        /// logged and the rest still run.
        /// </summary>
        void PublishArenaLifecycle(Action<NetworkRoom, ArenaMatchResult> handlers, ArenaMatchResult result)
        {
            if (handlers == null) return;
            foreach (Action<NetworkRoom, ArenaMatchResult> handler in handlers.GetInvocationList())
            {
                try { handler(this, result.Copy()); }
                catch (Exception) { Debug.LogWarning("ARENA_LIFECYCLE_CONSUMER_FAILED"); }
            }
        }

        bool RecordArenaRoundServer(int team)
        {
            if (!IsServer || Mode != GameMode.Arena || Phase != RoomPhase.Combat || ArenaComplete || ArenaMatchId == "")
                return false;
            // The synced team wins are copied into a plain array, which Record may change; only
            // the winning slot is written back.
            int[] wins = Enumerable.Range(0, teamWins.Count).Select(i => teamWins[i]).ToArray();
            var decision = ArenaSeriesRules.Record(
                wins, arenaRoster.Select(p => p.team).Distinct().ToArray(), team, Round, ref arenaScoredRound, ArenaRules.Current);
            if (!decision.accepted) return false;
            if (decision.winner > 0)
            {
                // Only the scoring team's count changes. Every member then gets rerolls:
                // winnerRefresh if on that team, otherwise loserRefresh.
                teamWins[team] = wins[team];
                foreach (RoomMember peer in Members)
                    peer.AddRerollsServer(peer.Team == team ? decision.winnerRefresh : decision.loserRefresh);
            }
            return decision.complete;
        }

        void FinishArenaSeriesServer()
        {
            // Finishing needs a winner that has reached winsToFinish, and a series that is still
            // running.
            if (!IsServer || ArenaComplete || ArenaMatchId == "" ||
                Winner <= 0 || Wins(Winner) < ArenaRules.Current.winsToFinish) return;
            var result = new ArenaMatchResult
            {
                matchId = ArenaMatchId, roomCode = Code, seed = ArenaSeed, rounds = Round,
                winnerTeam = Winner, winsToFinish = ArenaRules.Current.winsToFinish,
                players = arenaRoster.Select(p =>
                {
                    // Each player's wins are the team total, so all players on a team carry the
                    // same wins value.
                    var copy = p.Copy(); copy.wins = Wins(p.team); return copy;
                }).ToArray()
            };
            // The serialized result must fit in 4096 bytes.
            arenaMatchResult.Value = new FixedString4096Bytes(JsonUtility.ToJson(result));
            // Subscribers are notified before the account submit, so they see the result even if
            // the service is unreachable.
            PublishArenaLifecycle(ArenaSeriesFinished, result);
            if (arenaRegistered)
            {
                arenaRewardState.Value = ArenaRewardState.Pending;
                SubmitArenaResultServer();
            }
        }

        /// <summary>
        /// Submits the stored final result and turns the service reply into a synced reward
        /// summary. It does nothing unless the series is complete, registered and Pending.
        /// </summary>
        void SubmitArenaResultServer()
        {
            if (!IsServer || !ArenaComplete || !arenaRegistered ||
                ArenaRewardsState != ArenaRewardState.Pending) return;
            // The retry time is set before the call, so a throw or an unsettled reply is retried
            // by TickArenaAccountServer after accountRetrySeconds.
            arenaAccountRetryAt = NetworkManager.ServerTime.Time + ArenaRules.Current.accountRetrySeconds;
            try
            {
                var result = ArenaFinalResult;
                int[] teams = result.players.Select(p => p.team).Distinct().ToArray();
                var response = AccountAuthority.Current.ArenaFinish(
                    result.matchId, result.winnerTeam, teams, teams.Select(t => result.players.First(p => p.team == t).wins).ToArray());
                if (response == null || response.matchId != result.matchId || !response.settled ||
                    response.status != "settled") return;
                // Only gold and the number of equipment items are kept per player; a null rewards
                // array gives an empty list.
                arenaRewards.Value = new FixedString4096Bytes(JsonUtility.ToJson(new ArenaRewardView
                {
                    players = (response.rewards ?? Array.Empty<ArenaAccountReward>()).Select(p => new ArenaRewardLine
                    {
                        playerId = p.playerId, gold = p.gold, equipmentCount = p.equipment?.Length ?? 0
                    }).ToArray()
                }));
                arenaRewardState.Value = ArenaRewardState.Settled;
            }
            catch (Exception) { }
        }

        void TickArenaAccountServer()
        {
            if (!IsServer || NetworkManager.ServerTime.Time < arenaAccountRetryAt) return;
            if (ArenaRewardsState == ArenaRewardState.Pending) SubmitArenaResultServer();
            else if (ArenaRewardsState == ArenaRewardState.CancelPending) CloseArenaAccountServer();
        }

        /// <summary>
        /// Returns true once nothing is left open with the service. A completed match can only be
        /// settled, not cancelled. An incomplete one is cancelled, with a 404 treated as already
        /// gone. Any other failure leaves CancelPending for a retry.
        /// </summary>
        bool CloseArenaAccountServer()
        {
            if (!arenaRegistered || ArenaMatchId == "" || ArenaRewardsState == ArenaRewardState.Settled)
            {
                // A Settled state is kept so the reward view stays visible.
                if (!arenaRegistered) arenaRewardState.Value = ArenaRewardState.Practice;
                return true;
            }
            if (ArenaComplete)
            {
                SubmitArenaResultServer();
                return ArenaRewardsState == ArenaRewardState.Settled;
            }
            arenaAccountRetryAt = NetworkManager.ServerTime.Time + ArenaRules.Current.accountRetrySeconds;
            try
            {
                var response = AccountAuthority.Current.ArenaCancel(ArenaMatchId);
                if (response == null || response.matchId != ArenaMatchId || response.status != "cancelled") return false;
                arenaRegistered = false;
                arenaRewardState.Value = ArenaRewardState.Practice;
                return true;
            }
            catch (Exception exception)
            {
                if (exception.InnerException is AccountRequestException account && account.Status == 404)
                {
                    arenaRegistered = false;
                    arenaRewardState.Value = ArenaRewardState.Practice;
                    return true;
                }
                arenaRewardState.Value = ArenaRewardState.CancelPending;
                return false;
            }
        }

        /// <summary>
        /// When the last member leaves, this makes a final attempt to settle or cancel the match.
        /// </summary>
        public void ArenaLastMemberLeavingServer()
        {
            if (IsServer && Mode == GameMode.Arena) CloseArenaAccountServer();
        }

        /// <summary>
        /// Clears all arena state locally and makes no account request, unlike
        /// CloseArenaAccountServer.
        /// </summary>
        void ResetArenaSeriesServer()
        {
            if (!IsServer) return;
            arenaMatchId.Value = default;
            arenaMatchResult.Value = default;
            arenaScoredRound = 0;
            arenaRoster = Array.Empty<ArenaMatchPlayer>();
            arenaRegistered = false;
            arenaRewards.Value = default;
            arenaRewardState.Value = ArenaRewardState.Practice;
            arenaAccountRetryAt = 0;
        }
    }
}
