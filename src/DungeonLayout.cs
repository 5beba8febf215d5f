/*
 * Stores a level as a grid and answers movement questions on it. The cells string holds one
 * character per cell, row by row, and only '.' is walkable. Position and Cell convert between cell
 * indices and world coordinates centred on the origin. Clear tests a disk at one point, and
 * ClearSegment tests a disk moving along a segment. Path runs a breadth-first search over walkable
 * cells, checks each step with ClearSegment, and then drops waypoints that can be skipped in a
 * straight line.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    [Serializable]
    public sealed class DungeonLayout
    {
        public int seed, version, columns, rows, structureCells, orientationQuarterTurns;
        public string nodeId, cells;
        public bool fallback;
        public Vector3 entrance, exit, service;
        public Vector3[] spawns, groups, rallyPoints;
        public RectInt[] rooms;
        public Vector3[] contour;
        public Vector3 exitDirection;
        public string shape, terrain;
        public float cellSize;
        /// <summary>
        /// Returns the cell centre on the y = 0 plane. For example, with columns 4 and cellSize 2,
        /// x = 0 gives (0 + .5 - 2) * 2 = -3.
        /// </summary>
        public Vector3 Position(int x, int z) => new Vector3((x + .5f - columns / 2f) * cellSize, 0, (z + .5f - rows / 2f) * cellSize);
        /// <summary>
        /// This is the inverse of Position, flooring so every point inside a cell maps to that
        /// cell. The result can lie outside the grid.
        /// </summary>
        public Vector2Int Cell(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x / cellSize + columns / 2f), Mathf.FloorToInt(p.z / cellSize + rows / 2f));
        /// <summary>
        /// Out-of-range cells count as not dry, so the grid edges act as walls.
        /// </summary>
        public bool Dry(int x, int z) => x >= 0 && z >= 0 && x < columns && z < rows && cells[z * columns + x] == '.';
        /// <summary>
        /// Expects contour to hold at least one point, because contour[0] seeds the bounds.
        /// </summary>
        public Bounds PlayableBounds { get { var b = new Bounds(contour[0], Vector3.zero); foreach (var p in contour) b.Encapsulate(p); return b; } }

        /// <summary>
        /// Returns false when any blocked cell's square lies within radius of p. Only the cells
        /// inside the square of half-width radius around p are scanned.
        /// </summary>
        public bool Clear(Vector3 p, float radius = 0)
        {
            var a = Cell(p - new Vector3(radius, 0, radius));
            var b = Cell(p + new Vector3(radius, 0, radius));
            for (var z = a.y; z <= b.y; z++) for (var x = a.x; x <= b.x; x++) if (!Dry(x, z))
            {
                var q = Position(x, z);
                // This is p's distance outside the cell's x span, and it is zero when p lies
                // within that span.
                var dx = Mathf.Max(0, Mathf.Abs(p.x - q.x) - cellSize / 2);
                var dz = Mathf.Max(0, Mathf.Abs(p.z - q.z) - cellSize / 2);
                if (dx * dx + dz * dz <= radius * radius) return false;
            }
            return true;
        }

        public bool Reachable(Vector3 from, Vector3 to, float radius)
        {
            if (!Clear(from, radius) || !Clear(to, radius)) return false;
            // A budget above the cell count cannot cut the search short, since each cell is
            // enqueued at most once.
            return Path(from, to, radius, columns * rows + 1).Length > 0;
        }
        public bool ClearSegment(Vector3 from, Vector3 to, float radius)
        {
            if (!Clear(from, radius) || !Clear(to, radius)) return false;
            Vector2 a = new(from.x, from.z), b = new(to.x, to.z), d = b - a;
            float PointDistance(Vector2 p)
            {
                // Projects p onto the segment, clamped to its ends. A zero-length segment uses a.
                var t = d.sqrMagnitude > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0;
                return (p - a - d * t).sqrMagnitude;
            }
            var lo = Cell(Vector3.Min(from, to) - new Vector3(radius, 0, radius));
            var hi = Cell(Vector3.Max(from, to) + new Vector3(radius, 0, radius));
            for (var z = lo.y; z <= hi.y; z++) for (var x = lo.x; x <= hi.x; x++)
            {
                if (Dry(x, z)) continue;
                var c = Position(x, z);
                Vector2 min = new(c.x - cellSize * .5f, c.z - cellSize * .5f), max = min + Vector2.one * cellSize;
                // Liang-Barsky: exact segment-to-AABB overlap, with nearest feature distance
                float near = 0, far = 1;
                // Narrows [near, far] to the part of the segment inside the cell's span on one
                // axis. When the segment is parallel to that axis, it only checks that it starts
                // inside the span.
                bool Slab(float start, float direction, float lower, float upper)
                {
                    if (Mathf.Abs(direction) < .000001f) return start >= lower && start <= upper;
                    var t1 = (lower - start) / direction; var t2 = (upper - start) / direction;
                    near = Mathf.Max(near, Mathf.Min(t1, t2)); far = Mathf.Min(far, Mathf.Max(t1, t2)); return near <= far;
                }
                float EndDistance(Vector2 p) => (p - new Vector2(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y))).sqrMagnitude;
                // When both axes overlap, the segment passes through the blocked cell.
                if (Slab(a.x, d.x, min.x, max.x) && Slab(a.y, d.y, min.y, max.y)) return false;
                // Otherwise the closest approach is at a segment endpoint or at a box corner.
                if (Mathf.Min(EndDistance(a), EndDistance(b), PointDistance(min), PointDistance(max), PointDistance(new Vector2(min.x, max.y)), PointDistance(new Vector2(max.x, min.y))) <= radius * radius) return false;
            }
            return true;
        }
        public Vector3[] Path(Vector3 from, Vector3 to, float radius, int budget)
        {
            var start = Cell(from); var finish = Cell(to);
            if (!Clear(from, radius) || !Clear(to, radius)) return Array.Empty<Vector3>();
            // A straight, unobstructed move needs no search.
            if (ClearSegment(from, to, radius)) return new[] { to };
            var sc = start.y * columns + start.x; var fc = finish.y * columns + finish.x;
            // The start and finish share a cell, but the straight line between them is blocked.
            if (sc == fc) return Array.Empty<Vector3>();
            // Maps each reached cell to the cell it was reached from. The start maps to itself.
            var previous = new Dictionary<int, int> { [sc] = sc };
            var open = new Queue<int>(); open.Enqueue(sc);
            int[] dx = { 1, 0, -1, 0 }, dz = { 0, 1, 0, -1 };
            // Running out of budget leaves the finish unreached, so Path returns empty.
            while (open.Count > 0 && budget-- > 0)
            {
                int c = open.Dequeue(); if (c == fc) break;
                for (var d = 0; d < 4; d++)
                {
                    var x = c % columns + dx[d]; var z = c / columns + dz[d]; var n = z * columns + x;
                    if (!Dry(x, z) || previous.ContainsKey(n)) continue;
                    // Steps leaving the start or entering the finish use the true endpoints
                    // instead of cell centres.
                    if (!ClearSegment(c == sc ? from : Position(c % columns, c / columns), n == fc ? to : Position(x, z), radius)) continue;
                    previous.Add(n, c); open.Enqueue(n);
                }
            }
            if (!previous.ContainsKey(fc)) return Array.Empty<Vector3>();
            List<Vector3> reversed = new() { to };
            for (var c = previous[fc]; c != sc; c = previous[c]) reversed.Add(Position(c % columns, c / columns));
            reversed.Reverse();
            List<Vector3> smooth = new(); var anchor = from;
            // From the anchor, takes the farthest later waypoint in straight sight. For example,
            // if from can see C in [A, B, C, to], the result is [C, to].
            for (var index = 0; index < reversed.Count;) { int jump = reversed.Count - 1; while (jump > index && !ClearSegment(anchor, reversed[jump], radius)) jump--; if (!ClearSegment(anchor, reversed[jump], radius)) return Array.Empty<Vector3>(); smooth.Add(reversed[jump]); anchor = reversed[jump]; index = jump + 1; }
            return smooth.ToArray();
        }
    }
}
