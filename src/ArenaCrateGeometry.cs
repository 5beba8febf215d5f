/*
 * Finds where attacks meet crates. Bodies gathers the colliders of active crates in one room.
 * InCircle tests horizontal distance to a collider. Contact moves a box's footprint into a 2D
 * frame, with x across the facing and y along it, clips it to a line or cone with Clip, and
 * returns the footprint point nearest the origin.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Solid crate geometry for attacks: which crates a blast radius reaches, and the
    /// nearest point of a crate's box inside a line or cone.
    /// </summary>
    public static class ArenaCrateGeometry
    {
        public static Collider[] Bodies(NetworkRoom room)
        {
            return Object.FindObjectsByType<ArenaCrate>(FindObjectsSortMode.None).Where(c => c.Room == room && c.gameObject.activeInHierarchy).Select(c => c.GetComponent<Collider>()).ToArray();
        }

        public static bool InCircle(Vector3 origin, Collider body, float radius)
        {
            var flat = origin;
            flat.y = body.bounds.center.y;
            var p = body.ClosestPoint(flat);
            p.y = origin.y;
            // The query is made at the collider's centre height and then flattened back, so only
            // horizontal distance counts. The small epsilon admits points lying exactly on the
            // radius.
            return (p - origin).sqrMagnitude <= radius * radius + .00001f;
        }

        // Sutherland–Hodgman: clips the polygon against one half-plane.
        static List<Vector2> Clip(List<Vector2> polygon, Vector2 normal, float limit)
        {
            var output = new List<Vector2>();
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                float aa = Vector2.Dot(a, normal) - limit, bb = Vector2.Dot(b, normal) - limit;
                if (aa <= 0f) { output.Add(a); }
                // Keeps vertices with dot(p, normal) <= limit and inserts the crossing point on
                // each edge that changes side. For example, aa = 1 and bb = -3 give t = 0.25.
                if (aa <= 0f != bb <= 0f) { output.Add(Vector2.LerpUnclamped(a, b, aa / (aa - bb))); }
            }
            return output;
        }

        // The box's footprint, in the facing's basis, is clipped to the line or cone and
        // its nearest point to the origin is taken; cones wider than 180° are split in two.
        public static bool Contact(Vector3 origin, Vector3 facing, BoxCollider box, float range, bool line, float width, float angle, out Vector3 contact)
        {
            contact = origin;
            if (range <= 0f || box == null || !box.enabled || facing.sqrMagnitude <= 0f) { return false; }
            // A cone between 180° and 360° becomes two half-width cones rotated by ±angle/4; for
            // example, 270° gives two 135° cones at ±67.5°. The nearer hit wins. At 360° or more,
            // no clipping is done below.
            if (!line && angle > 180f && angle < 360f)
            {
                bool first = Contact(origin, Quaternion.AngleAxis(-angle / 4f, Vector3.up) * facing, box, range, line, width, angle / 2f, out var firstContact);
                bool second = Contact(origin, Quaternion.AngleAxis(angle / 4f, Vector3.up) * facing, box, range, line, width, angle / 2f, out var secondContact);
                if (!first && !second) { return false; }
                contact = first && (!second || (firstContact - origin).sqrMagnitude < (secondContact - origin).sqrMagnitude) ? firstContact : secondContact;
                return true;
            }
            facing.y = 0f;
            facing.Normalize();
            // Cross(up, facing) is the sideways axis, which becomes x in the 2D frame.
            var across = Vector3.Cross(Vector3.up, facing);
            var half = box.size * .5f;
            var polygon = new List<Vector2>();
            foreach (var corner in new[] { new Vector3(-half.x, 0f, -half.z), new Vector3(half.x, 0f, -half.z), new Vector3(half.x, 0f, half.z), new Vector3(-half.x, 0f, half.z) })
            {
                var delta = box.transform.TransformPoint(box.center + corner) - origin;
                polygon.Add(new Vector2(Vector3.Dot(delta, across), Vector3.Dot(delta, facing)));
            }
            if (line)
            {
                polygon = Clip(polygon, Vector2.right, width / 2f);
                polygon = Clip(polygon, Vector2.left, width / 2f);
                polygon = Clip(polygon, Vector2.down, 0f);
                // A line is the strip |x| <= width/2, 0 <= y <= range.
                polygon = Clip(polygon, Vector2.up, range);
            }
            else if (angle < 360f)
            {
                float limit = angle / 2f * Mathf.Deg2Rad;
                polygon = Clip(polygon, new Vector2(Mathf.Cos(limit), -Mathf.Sin(limit)), 0f);
                // Each half-plane keeps points on its side of one cone edge; for example, 90°
                // keeps |x| <= y.
                polygon = Clip(polygon, new Vector2(-Mathf.Cos(limit), -Mathf.Sin(limit)), 0f);
            }
            if (polygon.Count == 0) { return false; }
            var nearest = polygon[0];
            bool left = false, right = false;
            for (int i = 0; i < polygon.Count; i++)
            {
                var p = polygon[i];
                var q = polygon[(i + 1) % polygon.Count];
                var edge = q - p;
                float cross = p.x * q.y - p.y * q.x;
                if (cross > .00001f) { left = true; }
                if (cross < -.00001f) { right = true; }
                float t = edge.sqrMagnitude <= 0f ? 0f : Mathf.Clamp01(-Vector2.Dot(p, edge) / edge.sqrMagnitude);
                var candidate = p + edge * t;
                if (candidate.sqrMagnitude < nearest.sqrMagnitude) { nearest = candidate; }
            }
            // When no two edges wind in opposite senses around the origin, the origin lies inside
            // or on the polygon, so the contact is the origin itself.
            if (polygon.Count >= 3 && !(left && right)) { nearest = Vector2.zero; }
            // Only cones check distance here; the clip has already limited a line's forward reach
            // to range.
            if (!line && nearest.sqrMagnitude > range * range + .00001f) { return false; }
            contact = origin + across * nearest.x + facing * nearest.y;
            return true;
        }
    }
}
