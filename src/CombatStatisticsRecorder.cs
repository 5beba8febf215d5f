/*
 * Accumulates per-player combat statistics for one match: damage and healing broken down by
 * source, plus damage received and damage prevented. Begin sets up the roster and starts a match,
 * Hit, Heal and LifeLoss add to the counters, and Freeze locks the totals. Each change bumps
 * revision. Snapshot hands out copies sorted by client id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LabScavs
{
    public sealed class CombatStatisticsRecorder
    {
        /// <summary>
        /// The source cap includes the shared "other" bucket, so a player holds at most 128
        /// sources.
        /// </summary>
        public const int MaximumPlayers = 8, MaximumSources = 128;
        readonly Dictionary<ulong, CombatStatisticsPlayer> players = new Dictionary<ulong, CombatStatisticsPlayer>();
        /// <summary>
        /// revision counts changes since Begin, including the one from Freeze.
        /// </summary>
        string matchId, mode; bool frozen; long revision;

        public void Begin(string id, string gameMode, IEnumerable<CombatStatisticsPlayer> roster)
        {
            // Calling Begin again with the same id does nothing, so repeated calls do not wipe the
            // match in progress.
            if (string.IsNullOrEmpty(id) || id == matchId) return;
            // Taking one more than the limit is enough to detect an oversized roster without
            // enumerating all of it.
            var list = roster.Take(MaximumPlayers + 1).ToArray();
            // The check throws before any state is cleared, so a rejected roster leaves the
            // previous match intact.
            if (list.Length > MaximumPlayers || list.Select(p => p.clientId).Distinct().Count() != list.Length) throw new ArgumentException("Invalid statistics roster");
            players.Clear(); matchId = id; mode = gameMode; frozen = false; revision = 0;
            foreach (var p in list) players.Add(p.clientId, new CombatStatisticsPlayer { clientId = p.clientId, playerId = p.playerId, name = p.name, team = p.team });
        }
        public void Freeze()
        {
            if (matchId == null || frozen) return;
            frozen = true; revision++;
        }
        CombatStatisticsSource Source(ulong? actor, string id)
        {
            CombatStatisticsPlayer player;
            if (frozen || actor == null || !players.TryGetValue(actor.Value, out player)) return null;
            // Empty ids and ids longer than 96 characters are counted under "other".
            if (string.IsNullOrEmpty(id) || id.Length > 96) id = "other";
            var source = player.sources.FirstOrDefault(s => s.id == id);
            if (source != null) return source;
            // Once 127 sources exist, new ids fall into "other". That bucket is created as the
            // 128th entry if it is not there yet.
            if (player.sources.Length >= MaximumSources - 1) id = "other";
            source = player.sources.FirstOrDefault(s => s.id == id); if (source != null) return source;
            source = new CombatStatisticsSource { id = id }; player.sources = player.sources.Concat(new[] { source }).ToArray(); return source;
        }
        /// <summary>
        /// Turns NaN, infinities and negative values into 0, so the floating-point totals only
        /// grow.
        /// </summary>
        static double Safe(double amount) => double.IsNaN(amount) || double.IsInfinity(amount) ? 0 : Math.Max(0, amount);
        /// <summary>
        /// Saturating add that ignores non-positive amounts. For example, long.MaxValue - 5 plus 10
        /// stays at long.MaxValue.
        /// </summary>
        static long Add(long current, long amount) => amount <= 0 ? current : current <= long.MaxValue - amount ? current + amount : long.MaxValue;
        public void Hit(ulong? actor, ulong? victim, string id, DamageKind kind, int primaryLost, int magicLost, double intent, double defense = 0, double flat = 0, double shield = 0, double dodge = 0, double immune = 0, double survival = 0, bool summonVictim = false, double physicalPrevented = 0, double magicPrevented = 0)
        {
            if (frozen || matchId == null) return;
            var source = Source(actor, id);
            // primaryLost counts as physical or magic depending on kind. magicLost always counts
            // as magic.
            if (source != null) { if (kind == DamageKind.Physical) source.physicalDamage = Add(source.physicalDamage, primaryLost); else source.magicDamage = Add(source.magicDamage, primaryLost); source.magicDamage = Add(source.magicDamage, magicLost); source.damageIntent += Safe(intent); }
            CombatStatisticsPlayer victimPlayer;
            if (victim != null && players.TryGetValue(victim.Value, out victimPlayer))
            {
                long physical = kind == DamageKind.Physical ? Math.Max(0, primaryLost) : 0;
                long magic = (kind == DamageKind.Magic ? Math.Max(0, primaryLost) : 0) + Math.Max(0, magicLost);
                // Damage to a summon goes only into the summon counters. The prevention values
                // apply only when the player's own character is hit.
                if (summonVictim) { victimPlayer.summonPhysicalReceived = Add(victimPlayer.summonPhysicalReceived, physical); victimPlayer.summonMagicReceived = Add(victimPlayer.summonMagicReceived, magic); }
                else { victimPlayer.physicalReceived = Add(victimPlayer.physicalReceived, physical); victimPlayer.magicReceived = Add(victimPlayer.magicReceived, magic); victimPlayer.defensePrevented += Safe(defense); victimPlayer.flatPrevented += Safe(flat); victimPlayer.shieldPrevented += Safe(shield); victimPlayer.dodgePrevented += Safe(dodge); victimPlayer.immunePrevented += Safe(immune); victimPlayer.survivalPrevented += Safe(survival); victimPlayer.physicalPrevented += Safe(physicalPrevented); victimPlayer.magicPrevented += Safe(magicPrevented); }
            }
            // revision increases even when neither actor nor victim is on the roster.
            revision++;
        }
        public void Heal(ulong? actor, string id, double intent, int restored)
        {
            // Source returns null when the statistics are frozen or the actor is not on the
            // roster, so those heals are dropped.
            var source = Source(actor, id); if (source == null) return;
            source.healing = Add(source.healing, restored); source.healingIntent += Safe(intent); revision++;
        }
        public void LifeLoss(ulong? actor, ulong? victim, string id, int lost, bool summonVictim = false)
        {
            if (frozen || matchId == null || lost <= 0) return;
            var source = Source(actor, id); if (source != null) source.directLifeLoss = Add(source.directLifeLoss, lost);
            CombatStatisticsPlayer player; if (victim != null && players.TryGetValue(victim.Value, out player)) { if (summonVictim) player.summonLifeLost = Add(player.summonLifeLost, lost); else player.lifeLost = Add(player.lifeLost, lost); }
            revision++;
        }
        /// <summary>
        /// Players are ordered by clientId, and each is copied through Copy before it goes into the
        /// snapshot.
        /// </summary>
        public CombatStatisticsSnapshot Snapshot() => new CombatStatisticsSnapshot { matchId = matchId, mode = mode, frozen = frozen, revision = revision, players = players.Values.OrderBy(p => p.clientId).Select(p => p.Copy()).ToArray() };
    }
}
