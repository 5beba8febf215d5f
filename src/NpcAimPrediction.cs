/*
 * Predicts where an NPC should aim at a moving target, using planar motion only.
 * NpcAimObservationHistory keeps the two latest timestamped positions per id. TryLock turns them
 * into a velocity lead, bounded by NpcAimPredictionSettings and the attack range, and checks the
 * result with a caller-supplied legality test. A successful lock returns an NpcLockedAimStage,
 * whose CanRelease limits firing to a time window and a matching epoch. Observe calls must come
 * before TryLock for a lead to exist; otherwise the observed position itself is used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs {
    public readonly struct NpcAimPredictionSettings {
        public readonly float Seconds;
        public readonly float MaxDistance;
        public readonly float MaxObservedSpeed;
        public readonly float MaxSampleAge;
        public NpcAimPredictionSettings(float seconds, float maxDistance,
            float maxObservedSpeed, float maxSampleAge) {
            Seconds = seconds; MaxDistance = maxDistance;
            MaxObservedSpeed = maxObservedSpeed; MaxSampleAge = maxSampleAge;
        }
        /// <summary>
        /// Derives the speed cap as distance over time. Seconds 0.5 and maxDistance 3 give 6. When
        /// either value is 0 the cap becomes float.MaxValue. Min keeps a tiny seconds value from
        /// producing infinity, which Valid would reject.
        /// </summary>
        public static NpcAimPredictionSettings FromLeadBounds(float seconds,
            float maxDistance, float maxSampleAge) =>
            new NpcAimPredictionSettings(seconds, maxDistance,
                seconds > 0 && maxDistance > 0
                    ? (float)Math.Min(float.MaxValue, (double)maxDistance / seconds)
                    : float.MaxValue,
                maxSampleAge);
        /// <summary>
        /// Seconds and MaxDistance may be 0, which means no lead. The speed cap and the sample age
        /// must be strictly positive.
        /// </summary>
        public bool Valid =>
            float.IsFinite(Seconds) && Seconds >= 0 &&
            float.IsFinite(MaxDistance) && MaxDistance >= 0 &&
            float.IsFinite(MaxObservedSpeed) && MaxObservedSpeed > 0 &&
            float.IsFinite(MaxSampleAge) && MaxSampleAge > 0;
    }

    // One aim point locked on a target. It may be released once the warning has
    // passed, while the action still lasts and the epoch is unchanged.
    public readonly struct NpcLockedAimStage {
        public readonly ulong TargetId;
        public readonly int Epoch;
        public readonly Vector3 Origin;
        public readonly Vector3 Point;
        // Unit planar shooting direction from Origin to Point.
        public readonly Vector3 Direction;
        public readonly double LockedAt;
        public readonly double ReleaseAt;
        internal NpcLockedAimStage(ulong target, int epoch, Vector3 origin,
            Vector3 point, double now, float warning) {
            TargetId = target; Epoch = epoch; Origin = origin; Point = point;
            // The vertical offset is dropped. TryLock rejects near-zero planar distances, so a
            // stage it builds always has a non-zero direction.
            Direction = Vector3.ProjectOnPlane(point - origin, Vector3.up).normalized;
            LockedAt = now; ReleaseAt = now + warning;
        }
        /// <summary>
        /// Both bounds are inclusive. A lock at 10 with a 0.8 s warning can be released from 10.8
        /// through actionEnds, as long as the epoch is unchanged.
        /// </summary>
        public bool CanRelease(double now, int epoch, double actionEnds) =>
            double.IsFinite(now) && double.IsFinite(actionEnds) && epoch == Epoch &&
            now >= ReleaseAt && now <= actionEnds;
    }

    // Timestamped observations per id; duplicate and non-monotonic frames are
    // ignored, and the last two observations give the planar lead.
    public sealed class NpcAimObservationHistory {
        public NpcAimObservationHistory() { }
        public void Clear() { samples.Clear(); }
        public void Forget(ulong id) { samples.Remove(id); }
        public bool Observe(ulong id, Vector3 position, double now) =>
            Observe(id, position, now, 0);
        public bool Observe(ulong id, Vector3 position, double now,
            float minimumInterval) {
            // Non-finite input or a negative interval is rejected without touching stored samples.
            if (!Finite(position) || !double.IsFinite(now) ||
                !float.IsFinite(minimumInterval) || minimumInterval < 0)
                return false;
            // The first sample for an id only sets last. No pair exists yet, so no lead is
            // possible.
            if (!samples.TryGetValue(id, out var item)) {
                samples[id] = new Samples { last = position, lastAt = now };
                return true;
            }
            // A timestamp that is not newer is ignored. So is a gap shorter than the minimum
            // interval, with a tolerance of 1e-8. This keeps the later velocity division from
            // using a zero or negative time.
            if (now <= item.lastAt || now - item.lastAt <
                    minimumInterval - 0.00000001d)
                return false;
            // The latest sample shifts into previous, so only the two most recent accepted samples
            // are kept.
            item.previous = item.last;
            item.previousAt = item.lastAt;
            item.last = position;
            item.lastAt = now;
            item.pair = true;
            return true;
        }
        // Leads the observed position by the recent planar velocity and clamps it
        // to range; falls back to the observed position when the lead is not legal.
        public bool TryLock(ulong target, int epoch, Vector3 origin,
            Vector3 observedPosition, float range,
            NpcAimPredictionSettings settings, double now,
            float warningSeconds, System.Func<Vector3, bool> legalPoint,
            out NpcLockedAimStage stage) {
            stage = default;
            if (!settings.Valid || !Finite(origin) ||
                !Finite(observedPosition) ||
                !double.IsFinite(now) || !float.IsFinite(range) || range <= 0 ||
                !float.IsFinite(warningSeconds) || warningSeconds <= 0 ||
                legalPoint == null)
                return false;
            Vector3 point = observedPosition;
            // A lead is used only when both samples exist, the latest is not in the future and is
            // at most MaxSampleAge old, and the two samples are at most MaxSampleAge apart.
            if (samples.TryGetValue(target, out var item) && item.pair &&
                item.lastAt <= now && now - item.lastAt <= settings.MaxSampleAge &&
                item.lastAt - item.previousAt <= settings.MaxSampleAge) {
                // Example: a move from (0,0,0) at t = 1 to (2,0,0) at t = 1.5 gives a velocity of
                // (4,0,0). With Seconds 0.5 the lead is 2, before clamping to MaxDistance.
                Vector3 velocity = Vector3.ProjectOnPlane(item.last - item.previous, Vector3.up) /
                    (float)(item.lastAt - item.previousAt);
                velocity = Vector3.ClampMagnitude(velocity, settings.MaxObservedSpeed);
                point += Vector3.ClampMagnitude(velocity * settings.Seconds, settings.MaxDistance);
            }
            Vector3 planar = Vector3.ProjectOnPlane(point - origin, Vector3.up);
            // Clamping to range puts the point at origin height, because only the planar direction
            // is kept.
            if (planar.magnitude > range) point = origin + planar.normalized * range;
            // An illegal lead point falls back to the observed position, clamped to range in the
            // same way.
            if (!legalPoint(point)) {
                Vector3 observed = Vector3.ProjectOnPlane(observedPosition - origin, Vector3.up);
                point = observed.magnitude > range ? origin + observed.normalized * range : observedPosition;
            }
            // Fails if even the fallback point is illegal, or if it lies within about 0.003 units
            // of the origin in the plane.
            if (!legalPoint(point) ||
                Vector3.ProjectOnPlane(point - origin, Vector3.up).sqrMagnitude <= 0.00001f)
                return false;
            stage = new NpcLockedAimStage(target, epoch, origin, point, now, warningSeconds);
            return true;
        }
        public static bool TryImpactTime(Vector3 launch, Vector3 landing,
            float speed, double released, out double impact) {
            impact = 0;
            if (!Finite(launch) || !Finite(landing) || !float.IsFinite(speed) ||
                speed <= 0 || !double.IsFinite(released))
                return false;
            // Travel time uses planar distance only. Ten units at speed 20, released at 5, gives
            // an impact at 5.5.
            impact = released + Vector3.ProjectOnPlane(landing - launch, Vector3.up).magnitude / speed;
            return true;
        }

        private static bool Finite(Vector3 p) =>
            float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
        private sealed class Samples {
            public Vector3 previous, last;
            public double previousAt, lastAt;
            /// <summary>
            /// Stays false until a second sample is accepted for this id.
            /// </summary>
            public bool pair;
        }
        private readonly Dictionary<ulong, Samples> samples =
            new Dictionary<ulong, Samples>();
    }
}
