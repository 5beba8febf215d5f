/*
 * Keeps rating and threat arithmetic in one place, rejecting non-finite or out-of-range inputs
 * with ArgumentOutOfRangeException.
 */
using System;
using UnityEngine;

namespace LabScavs
{
    /// <summary>Explicit mathematics for character ratings.
    /// A rating reduces what remains through a constant: constant / (constant + rating).</summary>
    public static class StatRules
    {
        /// <summary>
        /// Negative ratings count as zero, so results lie in (0, 1]; constant 100 and rating 50
        /// leave 100 / 150 ≈ 0.67.
        /// </summary>
        public static float Remaining(float rating, float constant)
        {
            if (float.IsNaN(rating) || float.IsInfinity(rating) || constant <= 0 || float.IsNaN(constant) || float.IsInfinity(constant))
                throw new ArgumentOutOfRangeException();
            return constant / (constant + Mathf.Max(0, rating));
        }

        /// <summary>
        /// With constant 100 and resistance 50, a 6-second effect lasts 4 seconds; negative
        /// durations become 0.
        /// </summary>
        public static float NegativeEffectDuration(float duration, float resistance, float constant) =>
            Mathf.Max(0, duration) * Remaining(resistance, constant);

        public static float AddedThreat(float baseThreat, float multiplier)
        {
            if (float.IsNaN(baseThreat) || float.IsInfinity(baseThreat) || baseThreat < 0 ||
                float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier < 0)
                throw new ArgumentOutOfRangeException();
            return baseThreat * multiplier;
        }
    }
}
