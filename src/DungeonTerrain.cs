/*
 * Carves one terrain feature plus scattered obstacle clusters into a dungeon's character grid,
 * where '.' is floor, 'X' blocks and '~' is water. Weighted draws an index in proportion to its
 * weight. Apply builds a profile-shaped feature as offsets around the map center and turns it by a
 * random quarter turn. It then shifts the feature to the clear spot where most of its cells are
 * allowed and writes it one 4-connected piece at a time, followed by random clusters. Every write
 * goes through ApplyScreenMask, which keeps a change only if passages stay at least gap cells wide
 * and all floor stays reachable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
public static class DungeonTerrain
{
    /// <summary>
    /// These identifiers match the cases in Apply's profile switch; any other id leaves the feature
    /// empty.
    /// </summary>
    public static readonly string[] ProfileIds =
    {
        "StaggeredCover", "TwinPools", "SplitChannel", "StoneSpines", "SunkenCourt"
    };

    /// <summary>
    /// Subtracts each weight from a draw below the total until it goes negative. With weights
    /// {3,1}, draws 0–2 give index 0 and a draw of 3 gives index 1.
    /// </summary>
    public static int Weighted(DungeonRandom random, int[] weights)
    {
        var target = random.Index(weights.Sum());
        for (var i = 0; i < weights.Length; i++)
        {
            target -= weights[i];
            if (target < 0) return i;
        }
        // Reached only if the draw never drops below zero, as with an empty array.
        throw new InvalidOperationException("Empty terrain weights.");
    }

    /// <summary>
    /// Returns true when enough structure cells and enough blocked cells in total were written; it
    /// also stores the structure count on the map.
    /// </summary>
    public static bool Apply(DungeonLayout map, DungeonMapRules rules, DungeonRandom random,
        DungeonTerrainProfile profile, float requiredBodyRadius = 0f)
    {
        // Spawns, entrance and exit keep a clearance ring that no terrain cell may enter.
        var protectedPoints = map.spawns.Concat(new[] { map.entrance, map.exit }).ToArray();
        // areaScale is an area factor, so its square root gives a linear factor: areaScale 4 gives
        // scale 2.
        var scale = Mathf.Sqrt(rules.areaScale);
        // The floor count is taken before any terrain is written, so maxBlockedFraction is
        // measured against the untouched map.
        var originalFloor = map.cells.Count(c => c == '.');
        var usableColumns = map.columns - rules.boundaryPaddingCells * 2;
        var usableRows = map.rows - rules.boundaryPaddingCells * 2;
        var rotation = random.Index(4);
        // The passage must fit the body's diameter plus a margin on each side. For example, radius
        // 1, margin 0.5 and cell size 1 give ceil(3/1) = 3 cells, unless passageCells is larger.
        var gap = Mathf.Max(rules.terrain.passageCells, Mathf.CeilToInt((2f * requiredBodyRadius +
            rules.largeBodyPassageMargin * 2f) / map.cellSize));
        // Quarter turns of local feature coordinates; the result is added to the map center.
        Vector2Int Rotate(int x, int z)
        {
            switch (rotation)
            {
                case 1: return new Vector2Int(-z, x);
                case 2: return new Vector2Int(-x, -z);
                case 3: return new Vector2Int(z, -x);
                default: return new Vector2Int(x, z);
            }
        }
        var center = new Vector2Int(map.columns / 2, map.rows / 2);
        var feature = new Dictionary<Vector2Int, char>();
        void Rectangle(int x, int z, int w, int h, char kind)
        {
            for (var dz = 0; dz < h; dz++)
                for (var dx = 0; dx < w; dx++)
                    feature[center + Rotate(x + dx, z + dz)] = kind;
        }
        // On a 90° or 270° turn, local x runs along map rows, so the spans trade places before
        // shapes are sized.
        if (rotation % 2 != 0) (usableColumns, usableRows) = (usableRows, usableColumns);
        var maximumStructureCells = rules.terrain.maximumStructureSpan * scale / map.cellSize;
        usableColumns = Mathf.RoundToInt(Mathf.Min(usableColumns, maximumStructureCells) *
            rules.terrain.structureSpanRatio);
        usableRows = Mathf.RoundToInt(Mathf.Min(usableRows, maximumStructureCells) *
            rules.terrain.structureSpanRatio);
        // At least 2 cells long and 1 cell wide, so no profile degenerates to nothing through
        // rounding.
        var length = Mathf.Max(2, Mathf.RoundToInt(usableColumns * profile.lengthRatio));
        var width = Mathf.Max(1, Mathf.RoundToInt(profile.widthCells * scale));

        switch (profile.id)
        {
            case "StaggeredCover":
                // Bars are spaced at least gap plus width apart, so a full passage fits between
                // neighbours.
                var staggeredSpacing = Mathf.Max(gap + width, usableRows / 4);
                // True when 3*scale rounds below 3. Small maps then get two staggered bars instead
                // of three.
                if (Mathf.RoundToInt(3f * scale) < 3)
                {
                    Rectangle(-usableColumns / 4 - length / 2, -staggeredSpacing / 2, length, width, 'X');
                    Rectangle(usableColumns / 5 - length / 2, (staggeredSpacing + 1) / 2, length, width, 'X');
                }
                else
                {
                    Rectangle(-usableColumns / 4 - length / 2, -staggeredSpacing, length, width, 'X');
                    Rectangle(usableColumns / 5 - length / 2, -width / 2, length, width, 'X');
                    Rectangle(-usableColumns / 5 - length / 2, staggeredSpacing, length, width, 'X');
                }
                break;
            case "TwinPools":
                var poolLength = Mathf.Max(1, Mathf.RoundToInt(length * scale));
                // The left pool ends just before -gap/2 and the right one starts at (gap+1)/2,
                // which leaves exactly gap open columns: gap 3 leaves columns -1..1.
                Rectangle(-gap / 2 - poolLength, -usableRows / 5 - width / 2, poolLength, width, '~');
                Rectangle((gap + 1) / 2, usableRows / 5 - width / 2, poolLength, width, '~');
                break;
            case "SplitChannel":
                // A minimum of 2*gap+3 leaves at least one water cell at each end and in the
                // middle, around two gap-wide openings.
                length = Mathf.Max(gap * 2 + 3, Mathf.Max(Mathf.RoundToInt((gap * 2 + 5) * scale), length));
                for (var x = -length / 2; x < (length + 1) / 2; x++)
                {
                    // Each opening is gap cells wide, set one cell in from its end. With length 9
                    // and gap 3, x runs -4..4 and the openings are -3..-1 and 1..3, so water
                    // remains at -4, 0 and 4.
                    var leftOpen = -length / 2 + 1 + gap / 2;
                    var rightOpen = (length + 1) / 2 - 1 - (gap + 1) / 2;
                    if ((x < leftOpen - gap / 2 || x >= leftOpen + (gap + 1) / 2) &&
                        (x < rightOpen - gap / 2 || x >= rightOpen + (gap + 1) / 2)) Rectangle(x, -width / 2, 1, width, '~');
                }
                break;
            case "StoneSpines":
                var spineLength = Mathf.Max(gap + 2, Mathf.RoundToInt(usableRows * profile.lengthRatio));
                var spineGap = Mathf.Max(Mathf.RoundToInt((gap / 2 + 2) * scale), usableColumns / 5);
                // On shrunken maps the second spine starts one column nearer the center.
                var leftSpine = spineGap - (scale < 1f ? 1 : 0);
                // Flag that the spine halves with positive z can each move one column inward and
                // still leave at least gap open columns between them.
                var rightSpine = spineGap + leftSpine - width - 2 >= gap ? 1 : 0;
                // Rows within the central gap band are skipped, so each spine has a passage
                // through its middle.
                for (var z = -spineLength / 2; z < (spineLength + 1) / 2; z++)
                    if (z < -gap / 2 || z >= (gap + 1) / 2)
                    {
                        Rectangle(-spineGap + (z <= 0 ? 0 : rightSpine), z, width, 1, 'X');
                        Rectangle(leftSpine + (z <= 0 ? 0 : -rightSpine), z, width, 1, 'X');
                    }
                break;
            case "SunkenCourt":
                length = Mathf.Max(gap + 3, length);
                // Only cells outside both the central column band and the central row band become
                // water. This leaves four water blocks separated by a gap-wide cross.
                for (var z = -width / 2; z < (width + 1) / 2; z++)
                    for (var x = -length / 2; x < (length + 1) / 2; x++)
                        if ((x < -gap / 2 || x >= (gap + 1) / 2) && (z < -gap / 2 || z >= (gap + 1) / 2)) Rectangle(x, z, 1, 1, '~');
                break;
        }

        var offsets = new List<Vector2Int>();
        // Candidate anchors are interior cells clear at radius 0.71, stored as offsets from the
        // center the feature was built around.
        for (var z = 1; z < map.rows - 1; z++)
            for (var x = 1; x < map.columns - 1; x++)
                if (map.Clear(map.Position(x, z), 0.71f)) offsets.Add(new Vector2Int(x, z) - center);
        // Ranks anchors by how many feature cells would be allowed there, then by distance from
        // center, then by a random tie value, keeping only placementAttempts of them.
        var ranked = offsets.Select(offset => new
        {
            offset,
            count = feature.Keys.Count(local => ObstacleCandidate(local + offset)),
            tie = random.Next()
        }).OrderByDescending(p => p.count).ThenBy(p => p.offset.sqrMagnitude)
            .ThenBy(p => p.tie).Take(rules.terrain.placementAttempts).ToArray();
        if (ranked.Length > 0)
        {
            var best = ranked[0].count;
            var candidates = ranked.Where(p => p.count == best).ToArray();
            // Picks uniformly among the kept anchors that share the best count. With no anchors,
            // the feature stays centered.
            var offset = candidates[random.Index(candidates.Length)].offset;
            feature = feature.ToDictionary(pair => pair.Key + offset, pair => pair.Value);
        }

        var remainingCells = new HashSet<Vector2Int>(feature.Keys);
        var structureCells = 0;
        while (remainingCells.Count > 0)
        {
            // Takes the lowest-row, then lowest-column, cell left and flood-fills its 4-connected
            // neighbours. Each disconnected piece of the feature is therefore accepted or rejected
            // on its own.
            var pending = remainingCells.OrderBy(c => c.y).ThenBy(c => c.x).First();
            remainingCells.Remove(pending);
            var queue = new Queue<Vector2Int>();
            var screenMask = new Dictionary<Vector2Int, char>();
            queue.Enqueue(pending);
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                screenMask[cell] = feature[cell];
                foreach (var step in new[] { Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down })
                    if (remainingCells.Remove(cell + step)) queue.Enqueue(cell + step);
            }
            // Counting the change in terrain cells means a rejected piece, or cells
            // ApplyScreenMask drops, add nothing.
            var before = map.cells.Count(TerrainCell);
            ApplyScreenMask(screenMask);
            structureCells += map.cells.Count(TerrainCell) - before;
        }
        // Each cluster gets up to placementAttempts tries and stops at its first accepted mask.
        // With no candidate cell left, that cluster is abandoned.
        for (var cluster = 0; cluster < rules.obstacleClusters; cluster++)
        for (var attempt = 0; attempt < rules.terrain.placementAttempts; attempt++)
        {
            var candidates = new List<Vector2Int>();
            for (var z = 1; z < map.rows - 1; z++)
                for (var x = 1; x < map.columns - 1; x++)
                    if (ObstacleCandidate(new Vector2Int(x, z))) candidates.Add(new Vector2Int(x, z));
            if (candidates.Count == 0) break;
            var pending = candidates[random.Index(candidates.Count)];
            var cells = random.Range(1, rules.obstacleCellsMax + 1);
            // A cluster is a straight run of one symbol, horizontal or vertical.
            var axis = random.Index(2) == 0 ? Vector2Int.right : Vector2Int.up;
            var symbol = random.Value < rules.waterChance ? '~' : 'X';
            var mask = new Dictionary<Vector2Int, char>();
            for (var i = 0; i < cells; i++) mask[pending + axis * i] = symbol;
            if (ApplyScreenMask(mask)) break;
        }

        map.structureCells = structureCells;
        // Coverage compares the cells written against the full feature size. The blocked total
        // also counts clusters.
        return structureCells > 0 && structureCells >= feature.Count * rules.terrain.minimumStructureCoverage &&
            map.cells.Count(TerrainCell) >= rules.terrain.minimumBlockedCells;

        bool ObstacleCandidate(Vector2Int cell)
        {
            // A cell qualifies if it is dry, clear, and outside every protected point's ring. It
            // must also be away from the service point, unless a large body is placed on a combat
            // node.
            return map.Dry(cell.x, cell.y) && map.Clear(map.Position(cell.x, cell.y), rules.cellSize * 1.5f) &&
                protectedPoints.All(p => Vector3.ProjectOnPlane(p - map.Position(cell.x, cell.y), Vector3.up)
                    .magnitude > rules.terrain.spawnClearance * scale + rules.cellSize * 0.5f) &&
                ((requiredBodyRadius > 0.71f && DungeonRules.Current.Node(map.nodeId)?.Combat == true) ||
                    Vector3.ProjectOnPlane(map.service - map.Position(cell.x, cell.y), Vector3.up).magnitude >
                    rules.cellSize + 0.71f);
        }
        bool TerrainCell(char c) { return c == 'X' || c == '~'; }

        bool ApplyScreenMask(Dictionary<Vector2Int, char> proposed)
        {
            // Works on a copy so a rejected mask leaves map.cells untouched. Proposed cells that
            // fail ObstacleCandidate are dropped, so part of a mask can still apply.
            var candidate = map.cells.ToCharArray();
            foreach (var pair in proposed)
                if (ObstacleCandidate(pair.Key)) candidate[pair.Key.y * map.columns + pair.Key.x] = pair.Value;
            if (new string(candidate) == map.cells) return false;
            // Rejects once total terrain would exceed the allowed share of the original floor.
            if (candidate.Count(TerrainCell) > originalFloor * rules.terrain.maxBlockedFraction) return false;
            var cardinal = new[] { Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down };
            bool Floor(int x, int z) { return x >= 0 && z >= 0 && x < map.columns && z < map.rows && candidate[z * map.columns + x] == '.'; }
            for (var z = 1; z < map.rows - 1; z++)
                for (var x = 1; x < map.columns - 1; x++)
                {
                    // Only changed cells are checked. From each one, a floor run in any direction
                    // must be zero cells or at least gap cells long. With gap 3, new cell, floor,
                    // floor, then a wall is rejected.
                    if (candidate[z * map.columns + x] == map.cells[z * map.columns + x]) continue;
                    foreach (var direction in cardinal)
                    {
                        var opening = 0;
                        for (var step = 1; step <= gap; step++)
                        {
                            if (Floor(x + direction.x * step, z + direction.y * step)) opening++;
                            else
                            {
                                if (opening > 0 && opening < gap) return false;
                                break;
                            }
                        }
                    }
                }
            // Breadth-first fill over floor from the entrance cell.
            var entrance = map.Cell(map.entrance);
            var queue = new Queue<Vector2Int>();
            var reached = new HashSet<Vector2Int> { entrance };
            queue.Enqueue(entrance);
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                foreach (var step in cardinal)
                {
                    var next = cell + step;
                    if (Floor(next.x, next.y) && reached.Add(next)) queue.Enqueue(next);
                }
            }
            // Every floor cell must be reached; an isolated pocket rejects the mask.
            if (reached.Count != candidate.Count(c => c == '.')) return false;
            var previous = map.cells;
            // The candidate is committed here so DungeonMap can test body connectivity on it. The
            // previous grid is kept for rollback.
            map.cells = new string(candidate);
            if (requiredBodyRadius > 0.71f && !DungeonMap.BodyFloorConnected(map, requiredBodyRadius))
            {
                // Repair candidates are only the cells this mask turned from floor into terrain.
                var removable = Enumerable.Range(0, candidate.Length)
                    .Where(i => previous[i] == '.' && candidate[i] != '.').ToList();
                // Each round reopens one cell, trying every candidate, until the large body
                // connects or the repair budget runs out.
                for (var repair = 0; repair < rules.terrain.largeBodyRepairCells &&
                        !DungeonMap.BodyFloorConnected(map, requiredBodyRadius); repair++)
                {
                    var bestIndex = -1;
                    var bestScore = -1;
                    var bestGap = 0;
                    foreach (var index in removable)
                    {
                        var previousCell = candidate[index];
                        candidate[index] = '.';
                        map.cells = new string(candidate);
                        var score = DungeonMap.BodyFloorConnectivity(map, requiredBodyRadius, out var candidateGap);
                        // Keeps the highest connectivity score, breaking ties toward the smaller
                        // reported gap. Each trial cell is restored before the next one is tried.
                        if (score > bestScore || (score == bestScore && candidateGap < bestGap))
                        {
                            bestIndex = index;
                            bestScore = score;
                            bestGap = candidateGap;
                        }
                        candidate[index] = previousCell;
                    }
                    if (bestIndex < 0) break;
                    candidate[bestIndex] = '.';
                    removable.Remove(bestIndex);
                    map.cells = new string(candidate);
                }
                // Rolls back if the body still cannot cross, or if repair reopened every new cell
                // so nothing actually changed.
                if (!DungeonMap.BodyFloorConnected(map, requiredBodyRadius) || map.cells == previous)
                {
                    map.cells = previous;
                    return false;
                }
            }
            return true;
        }
    }
}
}
