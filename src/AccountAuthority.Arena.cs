/*
 * Sends arena match actions to the account service and settles leftover matches at startup.
 * Registration turns each client's stored claim into a member entry. Finish pairs team numbers
 * with win counts. Cancel and state send only the match id. All four go through ArenaCall, which
 * refuses to run unless the service is configured and this object's NetworkManager is acting as
 * server. RecoverArenas runs during startup to close matches left open and report which leases
 * must stay held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LabScavs
{
    public sealed partial class AccountAuthority
    {
        public ArenaAccountResult ArenaRegister(string matchId, ulong[] clients, int[] teams)
        {
            // The roster must be non-null, match teams in length, hold 2 to 8 clients and contain
            // no duplicate client ids.
            if (clients == null || teams == null || clients.Length != teams.Length ||
                clients.Length is < 2 or > 8 || clients.Distinct().Count() != clients.Length)
            {
                throw new IOException("竞技场初始参赛名单无效。");
            }
            var members = new ArenaMember[clients.Length];
            for (var i = 0; i < clients.Length; i++)
            {
                // A client with no claim from an approved connection aborts the whole registration
                // before any request is sent.
                if (!claims.TryGetValue(clients[i], out var claim))
                {
                    throw new IOException("竞技场参赛账号尚未完成可信入场。");
                }
                members[i] = new ArenaMember
                {
                    leaseId = claim.leaseId,
                    playerId = claim.account.character.playerId,
                    team = teams[i]
                };
            }
            return ArenaCall("start", new ArenaStartRequest
            {
                matchId = matchId, compatibility = CharacterBalance.Fingerprint, members = members
            });
        }

        public ArenaAccountResult ArenaFinish(string matchId, int winnerTeam, int[] teams, int[] wins)
        {
            if (teams == null || wins == null || teams.Length != wins.Length)
            {
                throw new IOException("竞技场终局成绩无效。");
            }
            return ArenaCall("complete", new ArenaFinishRequest
            {
                matchId = matchId,
                winnerTeam = winnerTeam,
                teams = teams.Select((team, i) => new ArenaAccountTeam { team = team, wins = wins[i] }).ToArray()
            });
        }

        public ArenaAccountResult ArenaCancel(string matchId) =>
            ArenaCall("cancel", new ArenaIdRequest { matchId = matchId });

        public ArenaAccountResult ArenaState(string matchId) =>
            ArenaCall("state", new ArenaIdRequest { matchId = matchId });

        private ArenaAccountResult ArenaCall(string action, object body)
        {
            if (!Configured || !GetComponent<Unity.Netcode.NetworkManager>().IsServer)
            {
                throw new IOException("竞技场正式奖励仅限可信原生服务器。");
            }
            try
            {
                ArenaAccountResult result;
                // A TaskCanceledException earns one immediate repeat of the same request; any
                // other failure, including a second cancellation, is wrapped in an IOException
                // with the cause attached.
                try
                {
                    result = AccountHttp.Call<ArenaAccountResult>(endpoint, "/internal/arena/" + action, key, body);
                }
                catch (TaskCanceledException)
                {
                    result = AccountHttp.Call<ArenaAccountResult>(endpoint, "/internal/arena/" + action, key, body);
                }
                // A settled or cancelled match resets the release timer to zero, so Update retries
                // queued lease releases on its next pass.
                if (result.settled || result.status == "cancelled")
                {
                    nextReleaseRetry = 0;
                }
                return result;
            }
            catch (Exception error)
            {
                throw new IOException("竞技场账号结果暂未确认，请保留比赛编号后重试。", error);
            }
        }

        private HashSet<string> RecoverArenas(ArenaRecovery[] matches)
        {
            var covered = new HashSet<string>();
            foreach (var match in matches ?? Array.Empty<ArenaRecovery>())
            {
                ArenaAccountResult settled = null;
                try
                {
                    // Matches still active are cancelled; any other match is completed with its
                    // stored winner and team scores.
                    settled = match.status == "active"
                        ? AccountHttp.Call<ArenaAccountResult>(endpoint, "/internal/arena/cancel", key,
                            new ArenaIdRequest { matchId = match.matchId })
                        : AccountHttp.Call<ArenaAccountResult>(endpoint, "/internal/arena/complete", key,
                            new ArenaFinishRequest { matchId = match.matchId,
                                winnerTeam = match.result.winnerTeam, teams = match.result.teams });
                }
                catch (Exception) { UnityEngine.Debug.LogWarning("ARENA_RESULT_PENDING_RECOVERY"); }
                // Members' leases count as covered when the call failed or the service answered
                // with status result, so Initialize leaves those leases held.
                if (settled == null || settled.status == "result")
                {
                    foreach (var member in match.members ?? Array.Empty<ArenaMember>())
                    {
                        covered.Add(member.leaseId);
                    }
                }
            }
            return covered;
        }
    }
}
