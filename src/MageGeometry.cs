/*
 * Geometry checks for mage skills: line of sight, valid ground points, and the nearest standable
 * point for a warp. `ClearLine` and `VisibleFrom` test sight at the caster's attack height, and
 * `VisibleFrom` first finds a contact point on the target's collider. `GroundPoint` accepts a
 * point only if nothing that is not a target occupies the spot above it and an upward-facing
 * surface lies at or below it. `NearestStandable` runs a best-first grid search limited to the
 * collider under the body, then bisects toward the requested point.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    public static class MageGeometry
    {
        /// <summary>
        /// Both endpoints are moved to the caster's feet height plus the attack height, so any
        /// height difference between origin and contact is ignored. These are local copies of the
        /// Vector3 structs, so the caller's values are unchanged.
        /// </summary>
        public static bool ClearLine(RoomMember source, Vector3 origin, Vector3 contact, Collider body)
        {
            float height = source.GetComponent<NetworkPlayer>().Tuning.attackHeight;
            origin.y = contact.y = source.transform.position.y + height;
            return CombatGeometry.ClearPath(origin, contact, body, source.GetComponent<NetworkPlayer>().Tuning, source, true);
        }
        public static bool VisibleFrom(RoomMember source, Vector3 origin, Unity.Netcode.NetworkObject target)
        {
            Collider body = target.GetComponent<Collider>();
            Vector3 offset = target.transform.position - origin;
            offset.y = 0f;
            // A target directly above or below the origin on the horizontal plane counts as
            // visible without a ray test.
            if (offset.sqrMagnitude < .000001f)
            {
                return true;
            }
            // Uses a full 360° sector with unlimited range only to find a contact point on the
            // target's collider. Sight is then tested to that point rather than to the target's
            // centre.
            return CombatGeometry.TrySectorContact(origin, offset, body, float.MaxValue, 360f, out Vector3 point)
                && ClearLine(source, origin, point, body);
        }
        public static bool GroundPoint(RoomMember source, Vector3 point)
        {
            float height = source.GetComponent<NetworkPlayer>().Tuning.attackHeight;
            // Rejects the point when a collider other than a target occupies the tiny sphere at
            // attack height above it and reaches higher than the point.
            foreach (Collider hit in Physics.OverlapSphere(point + Vector3.up * height, .001f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (!CombatTargets.IsTarget(hit) && hit.bounds.max.y > point.y + .001f)
                {
                    return false;
                }
            }
            // The downward ray skips the water layers and needs a surface that is not a target and
            // has normal.y above 0.5, meaning a slope under 60°. That surface must lie no more
            // than 0.01 above the point.
            return Physics.RaycastAll(point + Vector3.up * height, Vector3.down, height + .1f,
                ~DashWaterTraversal.WaterMask, QueryTriggerInteraction.Ignore)
                .Any(h => h.normal.y > .5f && !CombatTargets.IsTarget(h.collider) && h.point.y <= point.y + .01f);
        }

        public static bool Standable(CharacterController body, Vector3 point)
        {
            return DashWaterTraversal.CanCross(body, point, Vector3.forward, 0f, false);
        }

        // Deterministic ascending surface search. Distance ties prefer the
        // lower X offset, then the lower Z offset.
        public static bool NearestStandable(CharacterController body, Vector3 requested,
            NetworkRoom room, out Vector3 result)
        {
            // Result starts as the requested point, so a false return leaves it unchanged.
            result = requested;
            if (Standable(body, requested))
            {
                return true;
            }
            // The support is the nearest upward-facing collider, excluding targets and the body
            // itself, hit by a ray that starts one radius above the feet. The search below stays
            // inside this collider's bounds, and without a support the method returns false.
            Collider support = Physics.RaycastAll(body.transform.position + Vector3.up * body.radius,
                Vector3.down, body.height, ~DashWaterTraversal.WaterMask, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider != body && !CombatTargets.IsTarget(h.collider) && h.normal.y > .5f
                    && h.point.y <= body.transform.position.y + body.skinWidth)
                .OrderBy(h => h.distance).FirstOrDefault().collider;
            if (support == null)
            {
                return false;
            }
            Bounds b = support.bounds;
            float step = SkillCatalog.Current.Data.mage.warpSearchStep;
            // Example: support bounds x from 0 to 10, radius 0.5 and requested x 12 give anchor x
            // 9.5. The requested height is kept.
            Vector3 anchor = new(Mathf.Clamp(requested.x, b.min.x + body.radius, b.max.x - body.radius), requested.y,
                Mathf.Clamp(requested.z, b.min.z + body.radius, b.max.z - body.radius));
            var seen = new HashSet<Vector2Int>();
            // Candidates are ordered by squared distance to the requested point, not to the
            // anchor. The `seen` set means no two queued candidates can compare as equal.
            var queue = new SortedSet<Candidate>(Comparer<Candidate>.Create((a, c) =>
            {
                int d = a.Distance.CompareTo(c.Distance);
                return d != 0 ? d : a.X != c.X ? a.X.CompareTo(c.X) : a.Z.CompareTo(c.Z);
            }));
            void Enqueue(int x, int z)
            {
                Vector3 p = anchor + new Vector3(x * step, 0f, z * step);
                // Cells outside the support bounds, shrunk by the body radius, are dropped, which
                // keeps the grid finite.
                if (p.x < b.min.x + body.radius || p.x > b.max.x - body.radius
                    || p.z < b.min.z + body.radius || p.z > b.max.z - body.radius || !seen.Add(new Vector2Int(x, z)))
                {
                    return;
                }
                queue.Add(new Candidate(x, z, (p - requested).sqrMagnitude));
            }
            Enqueue(0, 0);
            // The first CharacterController-valid boundary crossing is an inner
            // point supported by the actual ledge. No outside sample is exposed.
            while (queue.Count > 0)
            {
                Candidate current = queue.Min;
                queue.Remove(current);
                Vector3 candidate = anchor + new Vector3(current.X * step, 0f, current.Z * step);
                if (Standable(body, candidate))
                {
                    Vector3 outside = requested;
                    Vector3 inside = candidate;
                    // Sixteen halvings shrink the gap to 1/65536 of its starting size. Example: a
                    // gap of 2 ends below 0.00004.
                    for (int i = 0; i < 16; ++i)
                    {
                        Vector3 mid = (outside + inside) * .5f;
                        if (Standable(body, mid))
                        {
                            inside = mid;
                        }
                        else
                        {
                            outside = mid;
                        }
                    }
                    result = inside;
                    return true;
                }
                // Expands all eight neighbouring cells.
                for (int dx = -1; dx <= 1; ++dx)
                {
                    for (int dz = -1; dz <= 1; ++dz)
                    {
                        if (dx != 0 || dz != 0)
                        {
                            Enqueue(current.X + dx, current.Z + dz);
                        }
                    }
                }
            }
            // Every in-bounds cell was tried and none was standable.
            return false;
        }
        /// <summary>
        /// X and Z are grid offsets in search steps from the anchor, and Distance is the squared
        /// distance to the requested point.
        /// </summary>
        private readonly struct Candidate
        {
            public readonly int X, Z;
            public readonly float Distance;
            public Candidate(int x, int z, float distance) { X = x; Z = z; Distance = distance; }
        }
    }
}
