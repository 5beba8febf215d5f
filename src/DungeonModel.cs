/*
 * Builds a grid-based map for one dungeon node from a seed, then checks it. Generate calls Build
 * repeatedly with increasing attempt numbers, each feeding a differently keyed DungeonRandom, and
 * keeps the first layout that passes Validate and ValidateBodies; a last fallback build at maximum
 * size must pass or generation throws. Build carves a shape into a wall-filled character grid,
 * places entrance, spawns, exit, service point and group anchors on cells with body clearance,
 * optionally overlays combat terrain, and traces the floor outline. The validators use flood fills
 * to confirm reachability and, for bodies wider than the standard .71 radius, that standing floor
 * forms one connected region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    public static class DungeonMap
    {
        /// <summary>
        /// Indexed by the outline number chosen in Build, so the order must match the branches of
        /// the inside test: 0 is the ellipse test, 7 the two-lobe test, 8 the final default branch.
        /// </summary>
        public static readonly string[] ShapeIds = { "Ellipse", "Irregular", "BroadL", "Trapezoid", "Waisted", "CrossCourt", "TeeCourt", "OffsetLobes", "Inlet" };
        /// <summary>
        /// Throws ArgumentOutOfRangeException outside 1–8 players, and InvalidOperationException
        /// when even the fallback fails, with the validators' reason appended.
        /// </summary>
        public static DungeonLayout Generate(int seed, DungeonNode node, int players, DungeonRulesData rules)
        {
            if (players < 1 || players > 8) throw new ArgumentOutOfRangeException("players");
            for (int attempt = 0; attempt < rules.map.attempts; attempt++)
            {
                var candidate = Build(seed, node, players, rules, attempt, false);
                // Combat nodes need some terrain profile to have applied; a layout left at "Open"
                // is rejected here, though the fallback skips this check.
                if (node.Combat && candidate.terrain == "Open") continue;
                string ignored;
                // Fewer group anchors than base groups means Build ran out of spread-out
                // positions; the count check runs before the costlier flood-fill validators.
                if (candidate.groups.Length == DungeonRoute.BaseGroups(seed, node, rules).Length && Validate(candidate, players, out ignored) && ValidateBodies(candidate, node, rules, out ignored)) return candidate;
            }
            // The fallback uses attempt 0 but the maximum span and a depth ratio of 1.
            var fallback = Build(seed, node, players, rules, 0, true);
            string error;
            if (!Validate(fallback, players, out error) || fallback.groups.Length != DungeonRoute.BaseGroups(seed, node, rules).Length || !ValidateBodies(fallback, node, rules, out error)) throw new InvalidOperationException("地下城地图无法生成：" + error);
            return fallback;
        }
        static DungeonLayout Build(int seed, DungeonNode node, int players, DungeonRulesData rules, int attempt, bool fallback)
        {
            var m = rules.map;
            // Keyed by attempt, so each retry draws a new span, contour jitter, exit direction and
            // group shuffle, while outline and orientation use node-only keys and stay the same
            // across retries.
            var random = new DungeonRandom(seed, "map/" + node.id + "/" + attempt);
            var groups = DungeonRoute.BaseGroups(seed, node, rules); int requiredTargets = groups.Length;
            // radii[i] is the widest body in group i; it later sizes the clearance of anchor i, so
            // group order and anchor order must stay aligned.
            var radii = groups.Select(g => g.units.Max(id => GoblinData.Current.Unit(id).BodyRadius)).ToArray();
            float largestRadius = radii.Length == 0 ? 0 : radii.Max();
            // The span range is chosen for Boss, then Elite, then any other combat node, then
            // service nodes.
            float minimum = node.kind == "Boss" ? m.bossMinSpan : node.kind == "Elite" ? m.eliteMinSpan : node.Combat ? m.normalMinSpan : m.serviceMinSpan;
            float maximum = node.kind == "Boss" ? m.bossMaxSpan : node.kind == "Elite" ? m.eliteMaxSpan : node.Combat ? m.normalMaxSpan : m.serviceMaxSpan;
            int outline = DungeonTerrain.Weighted(new DungeonRandom(seed, "map/outline/" + node.id), m.outlineWeights);
            float widthMeters = fallback ? maximum : Mathf.Lerp(minimum, maximum, random.Value);
            if (outline == 2 || outline == 4 || outline == 5 || outline == 6 || outline == 8) widthMeters *= m.concaveSpanMultiplier;
            // The square root applies to both sides, since depth is derived from width, so area
            // scales by areaScale: 2 gives sides ×1.414 and area ×2.
            widthMeters *= Mathf.Sqrt(m.areaScale);
            float depthMeters = widthMeters * (fallback ? 1 : Mathf.Lerp(m.depthRatioMin, m.depthRatioMax, random.Value));
            int orientation = DungeonTerrain.Weighted(new DungeonRandom(seed, "map/orientation/" + node.id), m.orientationWeights);
            float spanX = orientation % 2 == 0 ? widthMeters : depthMeters;
            float spanZ = orientation % 2 == 0 ? depthMeters : widthMeters;
            // Padding adds wall cells on every side; a 20 m span with 2 m cells and padding 1
            // gives 10 + 2 = 12 columns.
            int columns = Mathf.CeilToInt(spanX / m.cellSize) + 2 * m.boundaryPaddingCells;
            int rows = Mathf.CeilToInt(spanZ / m.cellSize) + 2 * m.boundaryPaddingCells;
            // '#' marks wall and '.' floor; the carving loop below never touches the outermost
            // ring.
            char[] cellsRaw = Enumerable.Repeat('#', columns * rows).ToArray();
            // Each octagon vertex is pulled inward by a random fraction of contourJitter, so the
            // Irregular outline varies per attempt.
            var contourRadius = Enumerable.Range(0, 8).Select(i => 1 - m.contourJitter * random.Value).ToArray();
            Vector2[] octagon = Enumerable.Range(0, 8).Select(i => new Vector2(Mathf.Cos(i * Mathf.PI / 4) * contourRadius[i], Mathf.Sin(i * Mathf.PI / 4) * contourRadius[i])).ToArray();
            // rooms is one rectangle covering the whole grid; terrain starts as "Open" and changes
            // only when a combat profile applies.
            var layout = new DungeonLayout { seed = seed, version = rules.generatorVersion, nodeId = node.id, columns = columns, rows = rows, cellSize = m.cellSize, fallback = fallback, shape = ShapeIds[outline], orientationQuarterTurns = orientation, terrain = "Open", rooms = new[] { new RectInt(0, 0, columns, rows) } };
            for (int row = 1; row < rows - 1; row++) for (int column = 1; column < columns - 1; column++)
            {
                var position = layout.Position(column, row); float x = position.x, z = position.z;
                // Rotates the cell into the shape's frame. Odd turns swap the axes, matching the
                // spanX/spanZ swap above.
                if (orientation == 1) { x = position.z; z = -position.x; }
                else if (orientation == 2) { x = -position.x; z = -position.z; }
                else if (orientation == 3) { x = -position.z; z = position.x; }
                // Normalises so the half-width and half-depth map to 1; x = 5 with a 20 m width
                // gives u = 0.5.
                float u = x / (widthMeters * .5f), v = z / (depthMeters * .5f);
                // Each branch tests one ShapeIds entry in unit space: Trapezoid (3) narrows from
                // |u| < 1 at v = -1 to |u| < .6 at v = 1, Waisted (4) is narrowest, |u| < .5, at v
                // = 0, and OffsetLobes (7) is the union of two diagonally offset ellipses.
                bool inside = outline == 7 ? (u + .35f) * (u + .35f) / .42249995f + (v + .25f) * (v + .25f) / .5625f <= 1 || (u - .35f) * (u - .35f) / .42249995f + (v - .25f) * (v - .25f) / .5625f <= 1 : outline == 6 ? Mathf.Abs(u) < 1 && Mathf.Abs(v) < 1 && (v > .25f || Mathf.Abs(u) < .38f) : outline == 5 ? Mathf.Abs(u) < 1 && Mathf.Abs(v) < 1 && (Mathf.Abs(u) < .4f || Mathf.Abs(v) < .4f) : outline == 4 ? Mathf.Abs(v) < 1 && Mathf.Abs(u) < .5f + .5f * Mathf.Abs(v) : outline == 3 ? Mathf.Abs(v) < 1 && Mathf.Abs(u) < .8f - .2f * v : outline == 2 ? Mathf.Abs(u) < 1 && Mathf.Abs(v) < 1 && (u <= .05f || (v <= .05f)) : outline == 1 ? Inside(octagon, new Vector2(u, v)) : outline == 0 ? u * u + v * v <= 1 : Mathf.Abs(u) < 1 && Mathf.Abs(v) < 1 && (u <= -.15f || u >= .45f || v >= -.1f);
                if (inside) cellsRaw[row * columns + column] = '.';
            }
            layout.cells = new string(cellsRaw);
            var candidates = new List<Vector3>();
            // Every cell centre with standard-body clearance; these feed entrance, exit, group and
            // rally selection.
            for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++) if (layout.Clear(layout.Position(column, row), .71f)) candidates.Add(layout.Position(column, row));
            var direction = Quaternion.Euler(0, random.Index(4) * 90, 0); Vector3 forward = direction * Vector3.forward, right = Vector3.Cross(Vector3.up, forward); layout.exitDirection = forward;
            // Places players in rows of four across right at -1.5, -0.5, 0.5 and 1.5 spacings,
            // each further row one spacing behind; player 5 (i = 4) starts the second row at -1.5
            // spacings.
            Func<Vector3, Vector3[]> squad = center => Enumerable.Range(0, players).Select(i => center + right * ((i % 4 - 1.5f) * m.spawnSpacing) - forward * ((i / 4) * m.spawnSpacing) + Vector3.up * m.spawnHeight).ToArray();
            // Picks the rearmost candidate along forward, nearest the centre line on ties, whose
            // whole squad fits and which has .9 clearance two spacings ahead, where service sits;
            // if none qualifies, FirstOrDefault yields Vector3.zero.
            layout.entrance = candidates.OrderBy(p => Vector3.Dot(p, forward)).ThenBy(p => Mathf.Abs(Vector3.Dot(p, right))).FirstOrDefault(p => squad(p).All(s => layout.Clear(s, .71f)) && layout.Clear(p + forward * m.spawnSpacing * 2, .9f));
            layout.spawns = squad(layout.entrance);
            // The exit is the frontmost candidate; First throws if no cell has clearance at all.
            layout.exit = candidates.OrderByDescending(p => Vector3.Dot(p, forward)).ThenBy(p => Mathf.Abs(Vector3.Dot(p, right))).First();
            layout.service = layout.entrance + forward * m.spawnSpacing * 2;
            if (node.Combat)
            {
                var profileRandom = new DungeonRandom(seed, "terrain/profile/" + node.id);
                var profile = m.terrain.layouts[DungeonTerrain.Weighted(profileRandom, m.terrain.layouts.Select(p => p.weight).ToArray())];
                // The chosen profile is tried first; other positive-weight profiles are shuffled
                // in as backups only when some unit is wider than the standard .71 radius.
                DungeonTerrainProfile[] order = new[] { profile }.Concat(largestRadius <= .71f ? Enumerable.Empty<DungeonTerrainProfile>() : m.terrain.layouts.Where(p => p != profile && p.weight > 0).OrderBy(_ => profileRandom.Next())).ToArray();
                // Snapshot of the carved grid, so each profile starts from the same cells.
                string cells = layout.cells;
                foreach (var option in order)
                {
                    layout.cells = cells; layout.structureCells = 0;
                    // The chosen profile keeps the plain key; backups append their id, so each
                    // gets its own geometry stream.
                    var geometryRandom = new DungeonRandom(seed, "terrain/geometry/" + node.id + "/" + attempt + (option == profile ? "" : "/" + option.id));
                    if (!DungeonTerrain.Apply(layout, m, geometryRandom, option, largestRadius)) continue;
                    layout.terrain = option.id; break;
                }
                // Terrain can block cells, so candidates are filtered again before group and rally
                // placement.
                candidates = candidates.Where(p => layout.Clear(p, .71f)).ToList();
            }
            var groupCandidates = new List<Vector3>();
            // Shuffled with the attempt-keyed random; only cells more than 7 m from the entrance
            // are considered.
            foreach (var p in candidates.Where(p => Vector3.Distance(p, layout.entrance) > 7).OrderBy(_ => random.Next()))
            {
                if (groupCandidates.Count == requiredTargets) break;
                // An anchor needs room for its group's widest body plus the passage margin, three
                // spawn spacings from earlier anchors and over 2 m from the exit; if too few pass,
                // groups comes out short and Generate rejects the layout.
                if (layout.Clear(p, radii[groupCandidates.Count] + m.largeBodyPassageMargin) && groupCandidates.All(g => Vector3.Distance(p, g) >= m.spawnSpacing * 3) && Vector3.Distance(p, layout.exit) > 2) groupCandidates.Add(p);
            }
            // Rally points are up to 12 candidates farthest from the world origin, excluding those
            // within 6 m of the entrance.
            layout.groups = groupCandidates.ToArray(); layout.rallyPoints = candidates.Where(p => Vector3.Distance(p, layout.entrance) > 6).OrderByDescending(p => p.sqrMagnitude).Take(12).ToArray(); layout.contour = Contour(layout);
            return layout;
        }
        public static bool ValidateBodies(DungeonLayout map, DungeonNode node, DungeonRulesData rules, out string reason)
        {
            // This default reason is returned when the group counts differ.
            reason = "大体型没有连通的合法站立/出生空间";
            var groups = DungeonRoute.BaseGroups(map.seed, node, rules);
            if (groups.Length != map.groups.Length) return false;
            // Radii at or below .71 are covered by Validate; Distinct runs one flood fill per
            // radius, not one per unit.
            foreach (float radius in groups.SelectMany(g => g.units).Select(id => GoblinData.Current.Unit(id).BodyRadius).Where(r => r > .71f).Distinct())
            {
                if (!BodyFloorConnected(map, radius)) { reason = "大体型站立格不连通，半径=" + radius; return false; }
                // Group i's anchor is map.groups[i], so a group holding a unit of this radius
                // needs that clearance at its own anchor.
                for (int i = 0; i < groups.Length; i++) if (groups[i].units.Any(id => GoblinData.Current.Unit(id).BodyRadius == radius) && !map.Clear(map.groups[i], radius)) { reason = "大体型出生锚点没有身体空间"; return false; }
            }
            reason = ""; return true;
        }
        public static bool BodyFloorConnected(DungeonLayout map, float radius)
        {
            int total; int largestCount = BodyFloorConnectivity(map, radius, out total);
            // True only for non-empty floor forming a single region, where the largest region
            // equals the total.
            return largestCount == total && total > 0;
        }
        /// <summary>
        /// Counts cells clear for radius and returns the size of the largest 4-connected region;
        /// neighbours join only if ClearSegment lets the body move between their centres.
        /// </summary>
        public static int BodyFloorConnectivity(DungeonLayout map, float radius, out int total)
        {
            var remaining = new HashSet<Vector2Int>();
            for (int row = 0; row < map.rows; row++) for (int column = 0; column < map.columns; column++) if (map.Clear(map.Position(column, row), radius)) remaining.Add(new Vector2Int(column, row));
            total = remaining.Count; if (total == 0) return 0;
            var unseen = new HashSet<Vector2Int>(remaining); int largestCount = 0;
            var directions = new[] { Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down };
            while (unseen.Count > 0)
            {
                // Each region is seeded from its lowest row, then lowest column, so the order of
                // visiting doesn't depend on HashSet order.
                var first = unseen.OrderBy(p => p.y).ThenBy(p => p.x).First();
                var seen = new HashSet<Vector2Int> { first };
                var queue = new Queue<Vector2Int>(); queue.Enqueue(first); unseen.Remove(first);
                while (queue.Count > 0)
                {
                    var cell = queue.Dequeue();
                    foreach (var step in directions)
                    {
                        var next = cell + step;
                        if (!remaining.Contains(next) || seen.Contains(next) || !map.ClearSegment(map.Position(cell.x, cell.y), map.Position(next.x, next.y), radius)) continue;
                        seen.Add(next); unseen.Remove(next); queue.Enqueue(next);
                    }
                }
                largestCount = Mathf.Max(largestCount, seen.Count);
            }
            return largestCount;
        }
        static bool Inside(Vector2[] polygon, Vector2 p)
        {
            bool inside = false;
            // Even-odd ray cast: toggles for each polygon edge crossed by a ray from p toward +x,
            // so an odd count means inside.
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                if ((polygon[i].y > p.y) != (polygon[j].y > p.y) && p.x < (polygon[j].x - polygon[i].x) * (p.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x) inside = !inside;
            return inside;
        }
        static Vector3[] Contour(DungeonLayout map)
        {
            // Maps each boundary corner to the next corner along the outline; pinched is set when
            // a corner would start two edges, as where floor cells touch only diagonally.
            var edges = new Dictionary<Vector2Int, Vector2Int>(); bool pinched = false;
            // Cells outside the grid count as wall, so floor at the grid edge still gets a
            // boundary.
            bool Floor(int x, int z) => x >= 0 && z >= 0 && x < map.columns && z < map.rows && map.cells[z * map.columns + x] != '#';
            void Edge(int ax, int az, int bx, int bz) { var a = new Vector2Int(ax, az); if (edges.ContainsKey(a)) pinched = true; else edges.Add(a, new Vector2Int(bx, bz)); }
            for (int z = 0; z < map.rows; z++) for (int x = 0; x < map.columns; x++) if (Floor(x, z))
                {
                    // Adds one side per wall-facing neighbour, running counter-clockwise around
                    // the cell in x/z grid space; sides shared by two floor cells are never added.
                    if (!Floor(x, z - 1)) Edge(x, z, x + 1, z);
                    if (!Floor(x + 1, z)) Edge(x + 1, z, x + 1, z + 1);
                    if (!Floor(x, z + 1)) Edge(x + 1, z + 1, x, z + 1);
                    if (!Floor(x - 1, z)) Edge(x, z + 1, x, z);
                }
            // A null contour makes Validate reject the layout.
            if (pinched) return null;
            // Walks from the lowest corner; only the loop through it is traced, so holes or
            // separate islands add no points, and the count guard stops a walk that never returns
            // to the start.
            var result = new List<Vector3>(); var start = edges.Keys.OrderBy(p => p.y).ThenBy(p => p.x).First(); var cell = start;
            // Converts corners to metres centred on the grid; corner x = 0 with 12 columns of 2 m
            // becomes -12.
            do { result.Add(new Vector3((cell.x - map.columns / 2f) * map.cellSize, 0, (cell.y - map.rows / 2f) * map.cellSize)); cell = edges[cell]; } while (cell != start && result.Count <= edges.Count);
            // Repeats the first point to close the polyline; a single floor cell yields 5 points,
            // the minimum Validate accepts.
            result.Add(result[0]); return result.ToArray();
        }
        public static bool Validate(DungeonLayout layout, int players, out string error)
        {
            error = "出生容量或战场轮廓不足";
            if (layout.spawns.Length != players || layout.contour == null || layout.contour.Length < 5) return false;
            error = "出生点重叠或未留身体空间";
            // 1.42 is twice the .71 body radius, so no two spawn bodies overlap.
            for (int i = 0; i < players; i++) { if (!layout.Clear(layout.spawns[i], .71f)) return false; for (int j = 0; j < i; j++) if (Vector3.Distance(layout.spawns[i], layout.spawns[j]) < 1.42f) return false; }
            error = "必要目标或服务点不可达";
            // Every placed point must be reachable from the entrance for a standard body.
            foreach (var target in layout.spawns.Concat(layout.groups).Concat(layout.rallyPoints).Concat(new[] { layout.service, layout.exit })) if (!layout.Reachable(layout.entrance, target, .71f)) return false;
            error = "战场有不可达干地";
            // Then every dry cell must lie in the entrance's 4-connected dry region; the entrance
            // cell is seeded even if it is not dry itself.
            var start = layout.Cell(layout.entrance); var seen = new HashSet<Vector2Int> { start }; var queue = new Queue<Vector2Int>(); queue.Enqueue(start);
            var directions = new[] { Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down };
            while (queue.Count > 0) { var c = queue.Dequeue(); foreach (var d in directions) { var n = c + d; if (layout.Dry(n.x, n.y) && seen.Add(n)) queue.Enqueue(n); } }
            for (int z = 0; z < layout.rows; z++) for (int x = 0; x < layout.columns; x++) if (layout.Dry(x, z) && !seen.Contains(new Vector2Int(x, z))) return false;
            error = ""; return true;
        }
    }

    [Serializable] public sealed class DungeonHeldItem { public string id, definition, slot; public int index; public bool ownEntry; public EquipmentInstance equipment; }
    /// <summary>
    /// items starts as an empty array, so a newly constructed pack has an empty item list rather
    /// than null.
    /// </summary>
    [Serializable] public sealed class DungeonPack { public int revision, gold; public DungeonHeldItem[] items = Array.Empty<DungeonHeldItem>(); }
    [Serializable] public sealed class DungeonEntryEnvelope { public EquipmentInstance[] items; }
}
