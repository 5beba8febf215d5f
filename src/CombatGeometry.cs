/*
 * Combat hit and blocking geometry. Each unit is reduced to a vertical circle footprint from a
 * CharacterController, an upright capsule or a sphere collider, and hit tests can widen it by a
 * tuning multiplier. Sector, line and projectile tests work out a contact point or distance
 * directly from that circle. ClearPath and ProjectileContacts use raycasts and sphere casts
 * against the combat mask so that walls can block. CanHitWithSword pairs a sector contact with
 * ClearPath, and ClampKnockbackStep shortens a push so the body stops before obstacles.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    /// <summary>Exact swept hit and line queries.</summary>
    public static class CombatGeometry
    {
        /// <summary>
        /// Tolerance for boundary comparisons and near-zero vectors.
        /// </summary>
        const float Epsilon = 0.00001f;
        public static float HitRadiusMultiplier(Collider body)
        {
            // Tuning is looked up from the player, then the dummy, then a hound's owning player,
            // then the goblin. With no tuning the multiplier is 1.
            var source = body.GetComponent<NetworkPlayer>()?.Tuning ?? body.GetComponent<TrainingDummy>()?.Tuning
                ?? body.GetComponent<NetworkHound>()?.Owner?.GetComponent<NetworkPlayer>()?.Tuning ?? body.GetComponent<NetworkGoblin>()?.Tuning;
            return source != null ? source.unitHitRadiusMultiplier : 1f;
        }
        /// <summary>
        /// Hit tests use this widened radius, while blocking and knockback use the physical one.
        /// </summary>
        public static bool TryFootprint(Collider body, out Vector3 center, out float radius)
        {
            if (!TryPhysicalFootprint(body, out center, out radius)) return false;
            radius *= HitRadiusMultiplier(body);
            return true;
        }
        public static bool TryPhysicalFootprint(Collider body, out Vector3 center, out float radius)
        {
            center = Vector3.zero;
            radius = 0f;
            if (body == null || !body.gameObject.activeInHierarchy) return false;
            Vector3 scale = body.transform.lossyScale;
            // The larger of the x and z scales is used. For example, radius 0.5 at scale (2,1,3)
            // gives 1.5.
            float horizontal = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // Only Y-axis capsules (direction 1) count. Other capsules and other collider types
            // return false.
            if (body is CharacterController character) { center = body.transform.TransformPoint(character.center); radius = character.radius * horizontal; }
            else if (body is CapsuleCollider capsule && capsule.direction == 1) { center = body.transform.TransformPoint(capsule.center); radius = capsule.radius * horizontal; }
            else if (body is SphereCollider sphere) { center = body.transform.TransformPoint(sphere.center); radius = sphere.radius * Mathf.Max(horizontal, Mathf.Abs(scale.y)); }
            else return false;
            // A zero radius is treated as having no footprint.
            return radius > 0f;
        }
        public static float ClampKnockbackStep(Collider body, Vector3 direction, float step)
        {
            // A body without a footprint is not moved.
            if (!TryPhysicalFootprint(body, out var center, out float radius)) return 0f;
            float feet = body.bounds.min.y;
            // The cast starts from a sphere resting on the collider's lowest point.
            center.y = feet + radius;
            float distance = step;
            // Ignored hits are the body itself, combat targets, colliders lying wholly below the
            // feet, and floor-like surfaces with a normal y of 0.5 or more. The push stops 0.001
            // short of the first hit that remains.
            foreach (var hit in Physics.SphereCastAll(center, radius, direction, step, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider != body && !CombatTargets.IsTarget(hit.collider) && hit.collider.bounds.max.y > feet + Epsilon && hit.normal.y < 0.5f)
                    distance = Mathf.Min(distance, Mathf.Max(0f, hit.distance - 0.001f));
            return distance;
        }
        public static float DistanceToBody(Vector3 point, Collider body)
        {
            if (!TryFootprint(body, out var center, out float radius)) return float.PositiveInfinity;
            // Measures the horizontal distance to the circle's edge, with 0 inside. For example, a
            // center at (3,0,4) with radius 1 from the origin gives 4.
            return Mathf.Max(0f, new Vector2(center.x - point.x, center.z - point.z).magnitude - radius);
        }
        /// <summary>
        /// A negative range never hits.
        /// </summary>
        public static bool InCircle(Vector3 origin, Collider body, float range) =>
            range >= 0f && DistanceToBody(origin, body) <= range + Epsilon;
        public static bool TrySectorContact(Vector3 origin, Vector3 facing, Collider body, float range, float angle, out Vector3 contact)
        {
            contact = origin;
            if (range < 0f || angle <= 0f || !TryFootprint(body, out var center, out float radius)) return false;
            Vector3 target = center - origin;
            target.y = 0f;
            facing.y = 0f;
            if (facing.sqrMagnitude <= Epsilon) return false;
            facing.Normalize();
            float distance = target.magnitude;
            Vector3 closest;
            // When the center is inside the cone, at the origin, or the sector is a full circle,
            // the nearest sector point lies toward the center, clamped to range. For example, a
            // center 10 away with range 4 gives a point 4 along that direction.
            if (angle >= 360f || distance <= Epsilon || Vector3.Angle(facing, target) <= angle * 0.5f)
                closest = distance <= Epsilon ? Vector3.zero : target * (Mathf.Min(distance, range) / distance);
            else
            {
                // Otherwise the nearest sector point lies on one of the two edge rays. The target
                // is projected onto each ray, clamped to [0, range], and the nearer projection is
                // kept.
                Vector3 right = Quaternion.AngleAxis(-angle * 0.5f, Vector3.up) * facing;
                Vector3 left = Quaternion.AngleAxis(angle * 0.5f, Vector3.up) * facing;
                Vector3 fromFirst = right * Mathf.Clamp(Vector3.Dot(target, right), 0f, range);
                Vector3 fromSecond = left * Mathf.Clamp(Vector3.Dot(target, left), 0f, range);
                closest = (target - fromFirst).sqrMagnitude <= (target - fromSecond).sqrMagnitude ? fromFirst : fromSecond;
            }
            // The body is hit when the nearest sector point lies within its radius.
            if ((target - closest).sqrMagnitude > (radius + Epsilon) * (radius + Epsilon)) return false;
            // The contact is where the ray from the origin toward the nearest point first enters
            // the circle, clamped to [0, b]. For example, a center 5 ahead with radius 1 gives a
            // contact at 4. When b is 0, the contact stays at the origin.
            float b = closest.magnitude;
            if (b > Epsilon)
            {
                Vector3 axis = closest / b;
                float inward = Vector3.Dot(target, axis), sideSq = Mathf.Max(0f, target.sqrMagnitude - inward * inward);
                contact = origin + axis * Mathf.Clamp(inward - Mathf.Sqrt(Mathf.Max(0f, radius * radius - sideSq)), 0f, b);
            }
            return true;
        }
        public static bool InSector(Vector3 origin, Vector3 facing, Collider body, float range, float angle) =>
            TrySectorContact(origin, facing, body, range, angle, out _);
        public static bool ClearPath(Vector3 origin, Vector3 contact, Collider intended, CombatTuning tuning, RoomMember source = null, bool wallsOnly = true)
        {
            // For widened bodies the contact can lie outside the real collider. It is pulled back
            // onto the physical edge at the origin's height so the ray can reach the collider.
            if (intended != null && HitRadiusMultiplier(intended) > 1f && TryPhysicalFootprint(intended, out var center, out float radius))
            {
                Vector3 perimeter = contact - center;
                perimeter.y = 0f;
                if (perimeter.sqrMagnitude > radius * radius) { contact = center + perimeter.normalized * radius; contact.y = origin.y; }
            }
            Vector3 delta = contact - origin;
            // A contact at the origin counts as clear.
            if (delta.sqrMagnitude <= Epsilon * Epsilon) return true;
            // Hits are sorted nearest first because RaycastAll returns them in no particular
            // order.
            foreach (var hit in Physics.RaycastAll(origin, delta.normalized, delta.magnitude, tuning.combatMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (CombatTargets.Ignore(source, hit.collider)) continue;
                if (hit.collider == intended) return true;
                // With wallsOnly, other targets are passed through and only non-targets block.
                // Otherwise any other collider blocks.
                if (!wallsOnly || !CombatTargets.IsTarget(hit.collider)) return false;
            }
            return true;
        }
        public static bool TryLineContact(Vector3 origin, Vector3 facing, Collider body, float range, float width, out Vector3 contact)
        {
            contact = origin;
            if (range <= 0f || width <= 0f || !TryFootprint(body, out var center, out float radius)) return false;
            facing.y = 0f;
            if (facing.sqrMagnitude <= Epsilon) return false;
            facing.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, facing), target = center - origin;
            float lateral = Vector3.Dot(target, right), forward = Vector3.Dot(target, facing);
            // Clamps the center into a rectangle that is width wide and runs from the origin out
            // to range.
            float cl = Mathf.Clamp(lateral, -width * 0.5f, width * 0.5f), cf = Mathf.Clamp(forward, 0f, range);
            if ((lateral - cl) * (lateral - cl) + (forward - cf) * (forward - cf) > (radius + Epsilon) * (radius + Epsilon)) return false;
            // Finds where the circle's edge meets the clamped lateral line. For example, a center
            // 5 ahead with lateral 0 and radius 1 gives a depth of 4.
            float depth = Mathf.Max(0f, forward - Mathf.Sqrt(Mathf.Max(0f, radius * radius - (lateral - cl) * (lateral - cl))));
            contact = origin + right * cl + facing * Mathf.Min(depth, range);
            return true;
        }
        public static bool TryProjectileContact(Vector3 origin, Vector3 direction, float step, float projectileRadius, Collider body, out float distance)
        {
            distance = 0f;
            // Only horizontal projectile directions are accepted.
            if (step < 0f || projectileRadius < 0f || Mathf.Abs(direction.y) > Epsilon || !TryPhysicalFootprint(body, out var center, out float radius)) return false;
            // Controllers and capsules use their scaled height, and a sphere uses its diameter.
            float height = body is CharacterController c ? c.height * Mathf.Abs(body.transform.lossyScale.y) : body is CapsuleCollider p ? p.height * Mathf.Abs(body.transform.lossyScale.y) : 2f * radius;
            // dy is the vertical distance from the projectile's height to the capsule's central
            // segment, and is 0 within it.
            float half = Mathf.Max(0f, height * 0.5f - radius), dy = origin.y - Mathf.Clamp(origin.y, center.y - half, center.y + half);
            // The slice radius is the body-plus-projectile radius at this height. For example,
            // accepted 1 with dy 0.6 gives 0.64, which is a slice radius of 0.8.
            float accepted = radius * HitRadiusMultiplier(body) + projectileRadius, sliceRadiusSq = accepted * accepted - dy * dy;
            if (sliceRadiusSq < 0f) return false;
            Vector3 offset = origin - center; offset.y = 0f; direction.y = 0f;
            // With no horizontal direction only a start overlap counts, and distance stays 0.
            if (direction.sqrMagnitude <= Epsilon) return offset.sqrMagnitude <= sliceRadiusSq;
            direction.Normalize();
            float c2 = offset.sqrMagnitude - sliceRadiusSq;
            // A projectile already inside the slice hits at distance 0.
            if (c2 <= 0f) return true;
            float b = Vector3.Dot(offset, direction), disc = b * b - c2;
            if (disc < 0f) return false;
            // Uses the first ray–circle root, and a root outside [0, step] misses.
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > step + Epsilon) return false;
            distance = Mathf.Clamp(t, 0f, step);
            return true;
        }
        /// <summary>All overlapping walls and target units along a projectile step.</summary>
        public static List<(Collider collider, float distance)> ProjectileContacts(Vector3 origin, float radius, Vector3 direction, float step, CombatTuning tuning, RoomMember source, IEnumerable<Collider> units = null, bool wallsBlock = true)
        {
            var contacts = new List<(Collider collider, float distance)>();
            // Colliders already overlapping at the start are reported at distance 0. A collider
            // can appear both here and in the sweep.
            foreach (var collider in Physics.OverlapSphere(origin, radius, tuning.combatMask, QueryTriggerInteraction.Ignore))
                if (units == null || !CombatTargets.IsTarget(collider)) { if (wallsBlock || CombatTargets.IsTarget(collider)) contacts.Add((collider, 0f)); }
            foreach (var hit in Physics.SphereCastAll(origin, radius, direction, step, tuning.combatMask, QueryTriggerInteraction.Ignore))
                if (units == null || !CombatTargets.IsTarget(hit.collider)) { if (wallsBlock || CombatTargets.IsTarget(hit.collider)) contacts.Add((hit.collider, hit.distance)); }
            // A unit must be enabled, non-trigger, on a layer in the mask and hit directly. With
            // wallsBlock it also needs a clear path to its hit point.
            if (units != null) foreach (var unit in units)
                if (unit != null && unit.enabled && !unit.isTrigger && (tuning.combatMask.value & (1 << unit.gameObject.layer)) != 0 && TryProjectileContact(origin, direction, step, radius, unit, out float d) && (!wallsBlock || ClearPath(origin, origin + direction * d, unit, tuning, source, true)))
                    contacts.Add((unit, d));
            return contacts;
        }
        public static bool CanHitWithSword(Vector3 origin, Vector3 direction, Collider target, CombatTuning tuning, RoomMember source = null, float range = -1f)
        {
            // A range of 0 or less falls back to the tuning's sword range. ClearPath runs with
            // wallsOnly false, so any other collider blocks the swing, including another unit.
            if (target != null && target.enabled && TrySectorContact(origin, direction, target, range > 0f ? range : tuning.swordRange, tuning.swordArcDegrees, out var contact))
                return ClearPath(origin, contact, target, tuning, source, false);
            return false;
        }
    }
}
