/*
 * Limits repeated boss stuns by scaling each new stun's length by a ratio that depends on how many
 * stuns already succeeded in the current window and epoch. TryPreview builds a proposal without
 * changing state. CommitSuccessful applies it only if it is still current, and any commit or Reset
 * makes older proposals stale.
 */
namespace LabScavs {
    public sealed class NpcBossStunPolicy {
        public int SuccessfulCount => successful;
        public double WindowStarted => windowStart;
        public void Reset() {
            successful = 0; windowStart = double.NaN; epoch = -1; revision++;
        }
        // Not mutating.
        public bool TryPreview(NpcBossStunSettings settings, double now,
            int currentEpoch, float resistanceAdjustedSeconds, double oldEnd,
            out NpcBossStunProposal proposal) {
            proposal = default;
            if (!settings.Valid || !double.IsFinite(now) || !double.IsFinite(oldEnd) ||
                !float.IsFinite(resistanceAdjustedSeconds) || resistanceAdjustedSeconds <= 0)
                return false;
            // The count carries over only within the same epoch and while now is in [windowStart,
            // windowStart + WindowSeconds). Otherwise counting restarts at 0 with a new window
            // starting now.
            bool resume = epoch == currentEpoch && !double.IsNaN(windowStart) &&
                now >= windowStart && now < windowStart + settings.WindowSeconds;
            int before = resume ? successful : 0;
            double start = resume ? windowStart : now;
            float ratio = settings.Ratio(before);
            proposal = new NpcBossStunProposal(this, revision, oldEnd,
                now + resistanceAdjustedSeconds * ratio, now, start, ratio,
                currentEpoch, before);
            return true;
        }
        public bool CommitSuccessful(NpcBossStunProposal proposal, double actualEnd) {
            // Rejects proposals from another policy or an older revision. It also rejects an
            // actualEnd that does not pass the previous end or falls short of the proposed end,
            // with a tolerance of 1e-8.
            if (proposal.Owner != this || proposal.Revision != revision || !proposal.Extends ||
                !double.IsFinite(actualEnd) || actualEnd <= proposal.BeforeEnd ||
                actualEnd + 0.00000001d < proposal.ProposedEnd) return false;
            epoch = proposal.Epoch; windowStart = proposal.WindowStart;
            successful = proposal.SuccessfulBefore + 1; revision++;
            return true;
        }
        /// <summary>
        /// revision rises on every Reset and every successful commit, which invalidates any
        /// proposal made earlier.
        /// </summary>
        private int revision, successful;
        private int epoch = -1;
        private double windowStart = double.NaN;
    }
}
