// Stand-in for the account service: the battle server's internal routes (/internal/...), behind the
// battle service key. A claim spends a ticket and gives a lease on the account; the lease locks the
// account until it is released. Dungeon ledgers are kept per run with a revision that never goes
// back; saving one moves entry equipment out of the account (as the game's local store does) and
// applies each settlement receipt once. Arenas are started with leased members, then completed
// (gold to every member) or cancelled; a lease in an unfinished arena cannot be released.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LabScavs;
using UnityEngine;

namespace AccountService
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Arena gold for each member of the winning team and of the other teams.
        /// </summary>
        public const int ArenaWinnerGold = 50, ArenaLoserGold = 20;

        [Serializable] private sealed class ClaimRequest { public string ticket, compatibility, operationId; }
        [Serializable] private sealed class ClaimResponse { public string leaseId; public AccountSnapshot account; }
        [Serializable] private sealed class ReleaseRequest { public string leaseId, operationId; }
        [Serializable] private sealed class RunRequest { public DungeonLedgerData ledger; public string[] leases; }
        [Serializable] private sealed class LoadRequest { public string runId; }
        [Serializable] private sealed class LedgerResponse { public DungeonLedgerData ledger; }
        [Serializable] private sealed class ArenaMember { public string leaseId, playerId; public int team; }
        [Serializable] private sealed class ArenaStartRequest { public string matchId, compatibility; public ArenaMember[] members; }
        [Serializable] private sealed class ArenaFinishRequest { public string matchId; public int winnerTeam; public ArenaAccountTeam[] teams; }
        [Serializable] private sealed class ArenaIdRequest { public string matchId; }
        [Serializable] private sealed class ArenaRecovery : ArenaAccountResult { public ArenaMember[] members; }
        [Serializable] private sealed class RecoveryResponse { public DungeonLedgerData[] runs; public string[] leases; public ArenaRecovery[] arenas; }

        private sealed class Run { public int Revision; public string Ledger; }
        private sealed class Arena { public ArenaAccountResult Result; public ArenaMember[] Members; public Account[] Accounts; }

        private readonly Dictionary<string, Account> leases = new Dictionary<string, Account>();
        private readonly Dictionary<string, string> claims = new Dictionary<string, string>();
        private readonly Dictionary<string, Run> runs = new Dictionary<string, Run>();
        private readonly Dictionary<string, Arena> arenas = new Dictionary<string, Arena>();

        private void Trusted(string bearer)
        {
            byte[] given = Encoding.UTF8.GetBytes(bearer ?? ""), expected = Encoding.UTF8.GetBytes(serviceKey);
            if (!CryptographicOperations.FixedTimeEquals(given, expected))
                throw new ServiceError(401, "untrusted", "战斗服身份无效。");
        }

        private static bool Hex32(string id) => id != null && Guid.TryParseExact(id, "N", out _) && id == id.ToLowerInvariant();

        /// <summary>
        /// Unfinished runs, every lease still held, and arenas neither settled nor cancelled.
        /// </summary>
        private string Recovery()
        {
            return JsonUtility.ToJson(new RecoveryResponse
            {
                runs = runs.Values.Select(r => JsonUtility.FromJson<DungeonLedgerData>(r.Ledger))
                    .Where(l => !l.testRun && l.accounts.Any(a => !a.exited)).ToArray(),
                leases = leases.Keys.ToArray(),
                arenas = arenas.Values.Where(a => a.Result.status == "active" || a.Result.status == "result")
                    .Select(a => Recovered(a)).ToArray()
            });
        }

        private static ArenaRecovery Recovered(Arena arena)
        {
            ArenaRecovery recovery = JsonUtility.FromJson<ArenaRecovery>(JsonUtility.ToJson(arena.Result));
            recovery.members = arena.Members;
            return recovery;
        }

        /// <summary>
        /// A ticket is spent by its first claim; the same operation id gets the same answer again.
        /// </summary>
        private string Claim(ClaimRequest request)
        {
            if (string.IsNullOrEmpty(request.operationId) || request.operationId.Length > 64)
                throw new ServiceError(400, "operation", "缺少操作编号。");
            if (claims.TryGetValue(request.operationId, out string earlier)) return earlier;
            if (string.IsNullOrEmpty(request.ticket) || !tickets.TryGetValue(request.ticket, out Ticket ticket))
                throw new ServiceError(403, "ticket", "入场凭证无效或已使用，请重新进入。");
            tickets.Remove(request.ticket);
            if (ticket.Expires <= Now()) throw new ServiceError(403, "ticket_expired", "入场凭证已过期，请重新进入。");
            if (request.compatibility != ticket.Compatibility || request.compatibility != CharacterBalance.Fingerprint)
                throw new ServiceError(409, "incompatible", "角色数值版本与服务器不同，请更新客户端。");
            Account account = ticket.Account;
            if (account.Lease != "") throw new ServiceError(409, "locked", "账号已在其他对局中。");
            string lease = Guid.NewGuid().ToString("N");
            account.Lease = lease;
            leases[lease] = account;
            string answer = JsonUtility.ToJson(new ClaimResponse { leaseId = lease, account = Snapshot(account) });
            claims[request.operationId] = answer;
            return answer;
        }

        /// <summary>
        /// Releasing a lease that is already gone succeeds, so retries are harmless.
        /// </summary>
        private string Release(ReleaseRequest request)
        {
            if (string.IsNullOrEmpty(request.leaseId) || request.operationId != "release_" + request.leaseId)
                throw new ServiceError(400, "operation", "释放请求无效。");
            if (leases.TryGetValue(request.leaseId, out Account account))
            {
                if (arenas.Values.Any(a => a.Result.status == "active" && a.Members.Any(m => m.leaseId == request.leaseId)))
                    throw new ServiceError(409, "arena_pending", "竞技场结果未结算，账号保持锁定。");
                leases.Remove(request.leaseId);
                if (account.Lease == request.leaseId) account.Lease = "";
            }
            return JsonUtility.ToJson(new AccountFailure { message = "", error = "" });
        }

        private Account ByPlayer(string playerId) => byId.Values.FirstOrDefault(a => a.Character.playerId == playerId);

        private string SaveRun(RunRequest request)
        {
            DungeonLedgerData ledger = request.ledger;
            if (ledger == null || !Hex32(ledger.runId) || ledger.version != 1 || ledger.accounts == null || ledger.receipts == null)
                throw new ServiceError(400, "ledger", "地下城记录无效。");
            if (ledger.testRun) throw new ServiceError(400, "test_run", "测试局不写入可信账号。");
            if (runs.TryGetValue(ledger.runId, out Run stored) && ledger.revision < stored.Revision)
                throw new ServiceError(409, "stale_revision", "地下城进度版本过旧。");
            string[] held = request.leases ?? Array.Empty<string>();
            foreach (string lease in held)
                if (!leases.TryGetValue(lease, out Account holder) || !ledger.accounts.Any(a => a.playerId == holder.Character.playerId))
                    throw new ServiceError(409, "lease", "租约与地下城账号不符。");
            // Every change is worked out first and committed together, so a refusal changes nothing.
            var changes = new List<(Account account, CharacterProfile next)>();
            CharacterBalanceData data = CharacterBalance.Current;
            foreach (DungeonAccount entry in ledger.accounts)
            {
                Account account = ByPlayer(entry.playerId);
                if (account == null) continue;
                DungeonReceipt receipt = ledger.receipts.FirstOrDefault(r => r.playerId == entry.playerId);
                CharacterProfile next;
                try
                {
                    if (receipt != null) next = CharacterInstances.Apply(account.Character, receipt, data);
                    else if (!entry.exited && held.Contains(account.Lease) && string.IsNullOrEmpty(account.Character.dungeonRunId))
                        next = Enter(account.Character, ledger.runId, entry.entryIds ?? Array.Empty<string>());
                    else continue;
                }
                catch (Exception error) when (error is ArgumentException || error is OverflowException)
                {
                    throw new ServiceError(409, "settlement", "结算凭据无效：" + error.Message);
                }
                if (JsonUtility.ToJson(next) != JsonUtility.ToJson(account.Character)) changes.Add((account, next));
            }
            foreach (var change in changes) Commit(change.account, change.next);
            runs[ledger.runId] = new Run { Revision = ledger.revision, Ledger = JsonUtility.ToJson(ledger) };
            return JsonUtility.ToJson(new AccountFailure { message = "", error = "" });
        }

        /// <summary>
        /// The carried equipment leaves the account for the run, kept as its entry record, until a
        /// receipt brings back what survived.
        /// </summary>
        private static CharacterProfile Enter(CharacterProfile original, string run, string[] ids)
        {
            CharacterProfile p = original.Copy();
            EquipmentInstance[] entry = ids.Select(id => CharacterInstances.Find(p, id)).ToArray();
            if (entry.Any(i => i == null)) throw new ArgumentException("入场装备已变化。");
            p.dungeonRunId = run;
            p.dungeonEntry = entry.Select(i => i.Copy()).ToArray();
            p.instances = p.instances.Where(i => !ids.Contains(i.instanceId)).ToArray();
            p.inventoryInstances = p.inventoryInstances.Where(id => !ids.Contains(id)).ToArray();
            foreach (string slot in new[] { "weapon", "armor", "accessory" })
                if (ids.Contains(CharacterInstances.EquippedInstance(p, slot))) CharacterInstances.SetSlot(p, slot, "");
            CharacterInstances.Project(p);
            return p;
        }

        private string LoadRun(LoadRequest request)
        {
            if (request.runId == null || !runs.TryGetValue(request.runId, out Run run))
                throw new ServiceError(404, "not_found", "没有这局地下城的记录。");
            return JsonUtility.ToJson(new LedgerResponse { ledger = JsonUtility.FromJson<DungeonLedgerData>(run.Ledger) });
        }

        private string ArenaStart(ArenaStartRequest request)
        {
            if (string.IsNullOrEmpty(request.matchId) || request.matchId.Length > 64)
                throw new ServiceError(400, "match", "比赛编号无效。");
            ArenaMember[] members = request.members ?? Array.Empty<ArenaMember>();
            if (arenas.TryGetValue(request.matchId, out Arena existing))
            {
                // A retried start of the same roster gets the same answer.
                if (existing.Result.status == "active" && JsonUtility.ToJson(new ArenaStartRequest { matchId = request.matchId, compatibility = request.compatibility, members = existing.Members })
                    == JsonUtility.ToJson(request)) return JsonUtility.ToJson(existing.Result);
                throw new ServiceError(409, "match_exists", "比赛编号已存在。");
            }
            if (request.compatibility != CharacterBalance.Fingerprint)
                throw new ServiceError(409, "incompatible", "角色数值版本与账号服务不同。");
            if (members.Length < 2 || members.Length > 8 || members.Any(m => m == null || m.team <= 0) ||
                members.Select(m => m.leaseId).Distinct().Count() != members.Length || members.Select(m => m.team).Distinct().Count() < 2)
                throw new ServiceError(400, "roster", "竞技场初始参赛名单无效。");
            var accounts = new Account[members.Length];
            for (int i = 0; i < members.Length; i++)
            {
                if (!leases.TryGetValue(members[i].leaseId ?? "", out accounts[i]) || accounts[i].Character.playerId != members[i].playerId)
                    throw new ServiceError(409, "lease", "参赛账号的租约无效。");
                if (arenas.Values.Any(a => a.Result.status == "active" && a.Members.Any(m => m.leaseId == members[i].leaseId)))
                    throw new ServiceError(409, "busy", "参赛账号已在另一场竞技场中。");
            }
            var arena = new Arena
            {
                Members = members, Accounts = accounts,
                Result = new ArenaAccountResult { matchId = request.matchId, status = "active", pending = "", settled = false, rewards = Array.Empty<ArenaAccountReward>() }
            };
            arenas[request.matchId] = arena;
            return JsonUtility.ToJson(arena.Result);
        }

        private Arena FindArena(string matchId)
        {
            if (matchId == null || !arenas.TryGetValue(matchId, out Arena arena))
                throw new ServiceError(404, "not_found", "没有这场竞技场比赛。");
            return arena;
        }

        /// <summary>
        /// Settles once: the teams must be exactly the roster's, and the winner must have the most
        /// wins. A repeated completion gets the stored settlement.
        /// </summary>
        private string ArenaComplete(ArenaFinishRequest request)
        {
            Arena arena = FindArena(request.matchId);
            if (arena.Result.settled) return JsonUtility.ToJson(arena.Result);
            if (arena.Result.status == "cancelled") throw new ServiceError(409, "cancelled", "比赛已取消。");
            ArenaAccountTeam[] teams = request.teams ?? Array.Empty<ArenaAccountTeam>();
            int[] roster = arena.Members.Select(m => m.team).Distinct().OrderBy(t => t).ToArray();
            ArenaAccountTeam winner = teams.FirstOrDefault(t => t != null && t.team == request.winnerTeam);
            if (teams.Any(t => t == null || t.wins < 0) || !teams.Select(t => t.team).OrderBy(t => t).SequenceEqual(roster) ||
                winner == null || teams.Any(t => t != winner && t.wins >= winner.wins))
                throw new ServiceError(400, "result", "竞技场终局成绩无效。");
            var rewards = new ArenaAccountReward[arena.Members.Length];
            for (int i = 0; i < arena.Members.Length; i++)
            {
                int gold = arena.Members[i].team == request.winnerTeam ? ArenaWinnerGold : ArenaLoserGold;
                CharacterProfile next = arena.Accounts[i].Character.Copy();
                next.gold = checked(next.gold + gold);
                Commit(arena.Accounts[i], next);
                rewards[i] = new ArenaAccountReward { playerId = arena.Members[i].playerId, team = arena.Members[i].team, gold = gold, equipment = Array.Empty<EquipmentInstance>() };
            }
            arena.Result.result = new ArenaAccountScore { winnerTeam = request.winnerTeam, teams = teams };
            arena.Result.rewards = rewards;
            arena.Result.status = "settled";
            arena.Result.settled = true;
            return JsonUtility.ToJson(arena.Result);
        }

        private string ArenaCancel(ArenaIdRequest request)
        {
            Arena arena = FindArena(request.matchId);
            if (arena.Result.settled) throw new ServiceError(409, "settled", "比赛已结算，不能取消。");
            arena.Result.status = "cancelled";
            return JsonUtility.ToJson(arena.Result);
        }

        private string ArenaState(ArenaIdRequest request) => JsonUtility.ToJson(FindArena(request.matchId).Result);
    }
}
