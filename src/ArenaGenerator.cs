/*
 * Builds a seeded grid arena of floor ('.'), crate ('#') and water ('~') cells, then picks a spawn
 * cell for each player. The constructor precomputes per-cell neighbour, gap-zone and region tables
 * that every later step reads. TryMap splits the crate and water totals into modules, assigns each
 * module to a region, and places them by backtracking Search, whose finished grids must pass
 * Validate. TrySpawns then chooses spawn cells, by exhaustive pair scan for two players or by
 * constraint search refined by Compact otherwise, ranking plans with Cost. Generate retries map
 * plus spawns with shifted seeds until both succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace LabScavs
{
    public sealed class ArenaGenerator
    {
        /// <summary>
        /// Rules are validated once here and only read afterwards; no field is changed after
        /// construction.
        /// </summary>
        readonly ArenaRuleData r;
        /// <summary>
        /// Cell count; cells are indexed row-major as row * columns + column.
        /// </summary>
        readonly int n;
        /// <summary>
        /// Up to four orthogonal neighbours per cell, used for connectivity and for growing module
        /// shapes.
        /// </summary>
        readonly int[][] adjacent;
        /// <summary>
        /// Every in-grid cell within Chebyshev distance gapCells, the cell itself included;
        /// gapCells 1 gives up to 9 cells.
        /// </summary>
        readonly int[][] near;
        /// <summary>
        /// Per region, only the cells at least boundaryCells from the outer edge, i.e. the cells
        /// where modules may be placed.
        /// </summary>
        readonly int[][] regions;
        /// <summary>
        /// Region index for every cell, boundary cells included.
        /// </summary>
        readonly int[] region;

        public ArenaGenerator(ArenaRuleData rules)
        {
            r = rules;
            r.Validate();
            n = r.columns * r.rows;
            region = new int[n];
            adjacent = new int[n][];
            near = new int[n][];
            for (int i = 0; i < n; i++)
            {
                var column = i % r.columns;
                var row = i / r.columns;
                var nearby = new List<int>();
                var block = new List<int>();
                if (column > 0) nearby.Add(i - 1);
                if (column < r.columns - 1) nearby.Add(i + 1);
                if (row > 0) nearby.Add(i - r.columns);
                if (row < r.rows - 1) nearby.Add(i + r.columns);
                adjacent[i] = nearby.ToArray();
                for (var dy = -r.gapCells; dy <= r.gapCells; dy++)
                    for (var dx = -r.gapCells; dx <= r.gapCells; dx++)
                        if (column + dx >= 0 && column + dx < r.columns && row + dy >= 0 && row + dy < r.rows) block.Add((row + dy) * r.columns + column + dx);
                near[i] = block.ToArray();
            }
            // regionHeights by regionWidths tile the grid, so region index z runs left to right,
            // then top to bottom.
            var areas = new List<int[]>();
            var y = 0;
            foreach (var height in r.regionHeights)
            {
                var x = 0;
                foreach (var width in r.regionWidths)
                {
                    var floor = new List<int>();
                    var z = areas.Count;
                    for (var cy = y; cy < y + height; cy++)
                        for (var cx = x; cx < x + width; cx++)
                        {
                            var i = cy * r.columns + cx;
                            region[i] = z;
                            // Boundary cells get a region number but stay out of the floor list,
                            // so Search never places a module on them.
                            if (Edge(i) >= r.boundaryCells) floor.Add(i);
                        }
                    areas.Add(floor.ToArray());
                    x += width;
                }
                y += height;
            }
            regions = areas.ToArray();
        }

        /// <summary>
        /// Distance to the nearest grid edge: 10 columns, 8 rows, cell 23 is column 3, row 2,
        /// giving min(3, 6, 2, 5) = 2.
        /// </summary>
        int Edge(int i)
        {
            return Math.Min(Math.Min(i % r.columns, r.columns - 1 - i % r.columns), Math.Min(i / r.columns, r.rows - 1 - i / r.columns));
        }

        /// <summary>
        /// World position of a cell centre with the grid centred on the origin; 10 columns,
        /// cellSize 2, cell 0 gives x = (0.5 - 5) * 2 = -9.
        /// </summary>
        public Vector3 Position(int cell)
        {
            return new Vector3((cell % r.columns + .5f - r.columns * .5f) * r.cellSize, r.spawnHeight, (cell / r.columns + .5f - r.rows * .5f) * r.cellSize);
        }

        int DistanceSquared(int a, int b)
        {
            var dx = a % r.columns - b % r.columns;
            var dy = a / r.columns - b / r.columns;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Fisher–Yates shuffle driven only by the given Random, so the same seed yields the same
        /// order.
        /// </summary>
        static void Shuffle<T>(T[] values, Random random)
        {
            for (var i = values.Length - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (values[i], values[j]) = (values[j], values[i]);
            }
        }

        /// <summary>
        /// Splits cells into 4-connected groups by breadth-first flood fill, using the list itself
        /// as the queue.
        /// </summary>
        List<int[]> Components(IEnumerable<int> cells)
        {
            var left = new HashSet<int>(cells);
            var result = new List<int[]>();
            while (left.Count > 0)
            {
                // Seeding each flood from the smallest remaining cell makes the component order
                // independent of hash set ordering.
                var queue = new List<int> { left.Min() };
                left.Remove(queue[0]);
                for (var at = 0; at < queue.Count; at++)
                {
                    foreach (var next in adjacent[queue[at]])
                        if (left.Remove(next)) queue.Add(next);
                }
                result.Add(queue.ToArray());
            }
            return result;
        }

        public bool Validate(string cells, out string error)
        {
            error = "Invalid grid";
            // The string must hold exactly n characters, each one of the three cell kinds.
            if (cells == null || cells.Length != n || cells.Any(ch => ch != '.' && ch != '#' && ch != '~')) return false;
            var walls = Components(Enumerable.Range(0, n).Where(i => cells[i] == '#'));
            var water = Components(Enumerable.Range(0, n).Where(i => cells[i] == '~'));
            // A module is one 4-connected group of a single kind; each kind must match its cell
            // total and have a module count within the min/max range.
            if (walls.Sum(a => a.Length) != r.crateCells || water.Sum(a => a.Length) != r.waterCells || walls.Count < r.minModules || walls.Count > r.maxModules || water.Count < r.minModules || water.Count > r.maxModules)
            {
                error = "Counts";
                return false;
            }
            // Walls and water are listed together so the gap rule also applies between the two
            // kinds.
            var modules = walls.Concat(water).ToArray();
            var seen = new int[regions.Length];
            for (var m = 0; m < modules.Length; m++)
            {
                if (modules[m].Any(i => Edge(i) < r.boundaryCells)) { error = "Boundary"; return false; }
                if (modules[m].Select(i => region[i]).Distinct().Count() != 1) { error = "Region boundary"; return false; }
                seen[region[modules[m][0]]]++;
                // Any two cells of different modules within Chebyshev distance gapCells fail,
                // diagonals included; with gapCells 1, cells (2,2) and (3,3) fail while (2,2) and
                // (4,3) pass.
                for (var prior = 0; prior < m; prior++)
                    foreach (var a in modules[m])
                        foreach (var b in modules[prior])
                            if (Math.Max(Math.Abs(a % r.columns - b % r.columns), Math.Abs(a / r.columns - b / r.columns)) <= r.gapCells) { error = "Gap"; return false; }
            }
            // Every region must hold at least one module.
            if (seen.Any(x => x < 1)) { error = "Region coverage"; return false; }
            // Floor must form one 4-connected piece; a grid with no floor yields zero components
            // and fails too.
            if (Components(Enumerable.Range(0, n).Where(i => cells[i] == '.')).Count != 1) { error = "Unreachable floor"; return false; }
            error = "";
            return true;
        }

        sealed class Part { public char Kind; public int Size; public int Region; }
        sealed class Candidate { public int[] Cells; public int Cost; public int Tie; }

        /// <summary>
        /// Splits total into count sizes of at least 1: total 7, count 3 starts at [1,1,1] and adds
        /// 4 random increments, e.g. [3,1,3].
        /// </summary>
        List<Part> Parts(int total, int count, char kind, Random random)
        {
            var sizes = Enumerable.Repeat(1, count).ToArray();
            for (var i = count; i < total; i++) sizes[random.Next(count)]++;
            return sizes.Select(x => new Part { Size = x, Kind = kind }).ToList();
        }

        /// <summary>
        /// Samples random connected shapes of part.Size inside the free cells and returns distinct
        /// ones, cheapest first.
        /// </summary>
        List<Candidate> Candidates(Part part, int[] free, int[] blocked, Random random)
        {
            var allowed = new HashSet<int>(free);
            var seen = new HashSet<string>();
            var result = new List<Candidate>();
            for (var sample = 0; sample < r.candidateSamples; sample++)
            {
                // Each sample starts at a random free cell and grows by one random frontier cell
                // at a time; sorting before collecting neighbours keeps the draw independent of
                // hash set order.
                var cells = new HashSet<int> { free[random.Next(free.Length)] };
                while (cells.Count < part.Size)
                {
                    var next = cells.OrderBy(x => x).SelectMany(i => adjacent[i]).Distinct().Where(i => !cells.Contains(i) && allowed.Contains(i)).ToArray();
                    if (next.Length == 0) break;
                    cells.Add(next[random.Next(next.Length)]);
                }
                // Samples that reach a dead end short of Size are dropped, so fewer than
                // candidateSamples shapes, or none, may come back.
                if (cells.Count != part.Size) continue;
                var order = cells.OrderBy(x => x).ToArray();
                // Shapes grown in different orders share the same sorted key and are kept once.
                if (!seen.Add(string.Join(",", order))) continue;
                // Cost counts distinct cells in the shape's gap zone that are still unblocked and
                // off the boundary, i.e. how much usable space placing it would newly consume.
                result.Add(new Candidate { Cells = order, Cost = order.SelectMany(i => near[i]).Distinct().Count(i => blocked[i] == 0 && Edge(i) >= r.boundaryCells), Tie = random.Next() });
            }
            return result.OrderBy(x => x.Cost).ThenBy(x => x.Tie).ToList();
        }

        /// <summary>
        /// Backtracking placement: grid and blocked are changed in place and restored on failure,
        /// and hold the placed layout on success; nodes counts tried placements across the whole
        /// recursion.
        /// </summary>
        bool Search(char[] grid, int[] blocked, List<Part> parts, Random random, ref int nodes)
        {
            // Partial checks ignore floor connectivity and merging of same-kind modules, so each
            // complete placement still goes through full Validate.
            if (parts.Count == 0) return Validate(new string(grid), out _);
            if (nodes >= r.searchNodes) return false;
            var free = regions.Select(z => z.Where(i => blocked[i] == 0).ToArray()).ToArray();
            var needs = regions.Select((z, i) => parts.Where(p => p.Region == i).Sum(p => p.Size)).ToArray();
            // Prunes when a region cannot hold its remaining parts: fewer free cells than needed,
            // or its largest connected free patch is smaller than its largest part.
            for (var i = 0; i < regions.Length; i++)
                if (needs[i] > 0 && (free[i].Length < needs[i] || Components(free[i]).Max(a => a.Length) < parts.Where(p => p.Region == i).Max(p => p.Size))) return false;
            // Most constrained first: a region with 12 free for 6 needed (ratio 2) goes before one
            // with 30 free for 10 (ratio 3); needs is nonzero here because every part has size at
            // least 1.
            var part = parts.OrderBy(p => (double)free[p.Region].Length / needs[p.Region]).ThenByDescending(p => p.Size).ThenBy(p => p.Region).First();
            var rest = parts.Where(p => p != part).ToList();
            foreach (var c in Candidates(part, free[part.Region], blocked, random))
            {
                if (nodes >= r.searchNodes) break;
                nodes++;
                // blocked counts overlapping gap zones instead of flagging them, so undoing one
                // module frees only cells no other placed module still covers.
                foreach (var i in c.Cells) { grid[i] = part.Kind; foreach (var j in near[i]) blocked[j]++; }
                if (Search(grid, blocked, rest, random, ref nodes)) return true;
                foreach (var i in c.Cells) { grid[i] = '.'; foreach (var j in near[i]) blocked[j]--; }
            }
            return false;
        }

        /// <summary>
        /// A count of 0 means draw it from [minModules, maxModules]; Next's upper bound is
        /// exclusive, hence the + 1.
        /// </summary>
        public bool TryMap(int seed, out ArenaLayout layout, int wallCount = 0, int waterCount = 0)
        {
            layout = null;
            var random = new Random(seed);
            var walls = wallCount > 0 ? wallCount : random.Next(r.minModules, r.maxModules + 1);
            var water = waterCount > 0 ? waterCount : random.Next(r.minModules, r.maxModules + 1);
            if (walls < r.minModules || walls > r.maxModules || water < r.minModules || water > r.maxModules) return false;
            for (var attempt = 0; attempt < r.mapAttempts; attempt++)
            {
                // Each attempt gets its own Random derived from seed and attempt number, so any
                // attempt is reproducible on its own.
                var mapRandom = new Random(seed + attempt * 104729);
                var grid = Enumerable.Repeat('.', n).ToArray();
                var blocked = new int[n];
                // Largest parts first, so the biggest modules take the dedicated one-per-region
                // slots below.
                var parts = Parts(r.crateCells, walls, '#', mapRandom).Concat(Parts(r.waterCells, water, '~', mapRandom)).OrderByDescending(p => p.Size).ToList();
                var order = Enumerable.Range(0, regions.Length).ToArray();
                Shuffle(order, mapRandom);
                var used = new int[regions.Length];
                var extras = new HashSet<int>();
                for (var at = 0; at < parts.Count; at++)
                {
                    int z;
                    // The first regions.Length parts go one per region in shuffled order.
                    if (at < regions.Length) z = order[at];
                    else
                    {
                        // Each later part picks randomly among the extraRegionChoices regions with
                        // the lowest fill after adding it, and a region takes at most one such
                        // part; floor 20 used 6 versus floor 30 used 6, part 4, gives 0.5 versus
                        // 0.33, so the second ranks first.
                        var choices = Enumerable.Range(0, regions.Length).Where(x => !extras.Contains(x)).OrderBy(x => (double)(used[x] + parts[at].Size) / regions[x].Length).Take(r.extraRegionChoices).ToArray();
                        z = choices[mapRandom.Next(choices.Length)];
                        extras.Add(z);
                    }
                    parts[at].Region = z;
                    used[z] += parts[at].Size;
                }
                var nodes = 0;
                // A failed search, by dead end or node budget, moves on to the next attempt with
                // freshly split parts.
                if (!Search(grid, blocked, parts, mapRandom, ref nodes)) continue;
                layout = new ArenaLayout { Seed = seed, Cells = new string(grid), MapAttempts = attempt + 1, SearchNodes = nodes };
                return true;
            }
            return false;
        }

        public bool ValidateSpawns(string cells, int[] teams, int[] spawns)
        {
            // Needs 2 to 8 players, positive team ids, and a distinct team count within the rules'
            // limits.
            if (teams == null || spawns == null || teams.Length != spawns.Length || teams.Length < 2 || teams.Length > 8 || teams.Any(t => t < 1) || teams.Distinct().Count() < r.minTeams || teams.Distinct().Count() > r.maxTeams) return false;
            for (var i = 0; i < teams.Length; i++)
            {
                if (spawns[i] < 0 || spawns[i] >= n || cells[spawns[i]] != '.') return false;
                for (var prior = 0; prior < i; prior++)
                {
                    var distance = DistanceSquared(spawns[i], spawns[prior]);
                    // Compares squared distances: allies must be within allySpawnCells, enemies at
                    // least enemySpawnCells apart; with 5, offset (3,4) gives 25 and passes, (3,3)
                    // gives 18 and fails; shared cells always fail.
                    if (distance == 0 || (teams[i] == teams[prior] ? distance > r.allySpawnCells * r.allySpawnCells : distance < r.enemySpawnCells * r.enemySpawnCells)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds one feasible plan by backtracking with forward checking; plan is indexed by
        /// player, with -1 meaning unassigned.
        /// </summary>
        bool FindSpawns(ArenaLayout layout, int[] teams, Random random, ref int nodes, out int[] assigned)
        {
            var cells = Enumerable.Range(0, n).Where(i => layout.Cells[i] == '.').ToArray();
            Shuffle(cells, random);
            var plan = Enumerable.Repeat(-1, teams.Length).ToArray();
            var playerOrder = Enumerable.Range(0, teams.Length).ToArray();
            Shuffle(playerOrder, random);
            // Local budget counter, written back to nodes after the search whatever the result.
            var visited = nodes;
            bool Valid(int p, int a, int q, int b)
            {
                if (a == b) return false;
                return teams[p] != teams[q] ? DistanceSquared(a, b) >= r.enemySpawnCells * r.enemySpawnCells : DistanceSquared(a, b) <= r.allySpawnCells * r.allySpawnCells;
            }
            // domains[q] holds the cells still compatible with every player assigned so far.
            bool Search(int depth, int[][] domains)
            {
                if (depth == teams.Length) return true;
                if (visited >= r.spawnSearchNodes) return false;
                var chosen = -1;
                int[] values = null;
                // Picks the unassigned player with the smallest domain; only a strictly smaller
                // one replaces the pick, so the shuffled playerOrder breaks ties; an empty domain
                // is a dead end.
                foreach (var p in playerOrder)
                {
                    if (plan[p] >= 0) continue;
                    var candidates = domains[p];
                    if (candidates.Length == 0) return false;
                    if (values == null || candidates.Length < values.Length) { chosen = p; values = candidates; }
                }
                // Each value filters the other open domains against it, values that empty any
                // domain are dropped, and the rest are ordered by summed log(size + 1), preferring
                // values that leave the most combined options.
                var ordered = values!.Select(cell => new { Cell = cell, Domains = domains.Select((d, q) => plan[q] >= 0 || q == chosen ? d : d.Where(b => Valid(chosen, cell, q, b)).ToArray()).ToArray() })
                    .Where(v => Enumerable.Range(0, teams.Length).All(q => plan[q] >= 0 || q == chosen || v.Domains[q].Length > 0))
                    .OrderByDescending(v => Enumerable.Range(0, teams.Length).Where(q => plan[q] < 0 && q != chosen).Sum(q => Math.Log(v.Domains[q].Length + 1))).ToArray();
                foreach (var value in ordered)
                {
                    // Every tried value costs one node; hitting spawnSearchNodes stops the search.
                    if (++visited > r.spawnSearchNodes) break;
                    plan[chosen] = value.Cell;
                    if (Search(depth + 1, value.Domains)) return true;
                    plan[chosen] = -1;
                }
                return false;
            }
            // Every player starts with the same shuffled list of all floor cells.
            var done = Search(0, teams.Select(_ => cells).ToArray());
            nodes = visited;
            assigned = plan;
            return done;
        }

        /// <summary>
        /// Plans rank by Spread first, then Center; lower is better.
        /// </summary>
        struct SpawnCost
        {
            public double Spread, Center;
            public bool BetterThan(SpawnCost other)
            {
                // The 1e-7 tolerance sends near-equal spreads on to Center; a full tie is not
                // better, so the earlier plan stays.
                return Spread < other.Spread - 1e-7 || (Math.Abs(Spread - other.Spread) < 1e-7 && Center < other.Center - 1e-7);
            }
        }

        /// <summary>
        /// Center sums each spawn's squared offset from grid centre divided by its team size;
        /// Spread sums squared enemy-pair distances divided by both team sizes, so larger teams do
        /// not dominate.
        /// </summary>
        SpawnCost Cost(int[] teams, int[] plan, int[] sizes)
        {
            var cost = new SpawnCost();
            for (var i = 0; i < plan.Length; i++)
            {
                var x = plan[i] % r.columns + .5 - r.columns * .5;
                var y = plan[i] / r.columns + .5 - r.rows * .5;
                cost.Center += (x * x + y * y) / sizes[i];
                for (var prior = 0; prior < i; prior++)
                    if (teams[i] != teams[prior]) cost.Spread += (double)DistanceSquared(plan[i], plan[prior]) / (sizes[i] * sizes[prior]);
            }
            return cost;
        }

        /// <summary>
        /// Steepest-descent local search: each pass tries translating units onto every floor cell
        /// and applies only the single best valid improvement.
        /// </summary>
        int[] Compact(ArenaLayout layout, int[] teams, int[] plan, Random random, int[] sizes)
        {
            var cells = Enumerable.Range(0, n).Where(i => layout.Cells[i] == '.').ToArray();
            Shuffle(cells, random);
            // Units are each player alone, each team of two or more, and all players together;
            // moving a group keeps its internal distances.
            var units = Enumerable.Range(0, teams.Length).Select(i => new[] { i }).ToList();
            foreach (var team in teams.Distinct())
            {
                var group = Enumerable.Range(0, teams.Length).Where(i => teams[i] == team).ToArray();
                if (group.Length > 1) units.Add(group);
            }
            units.Add(Enumerable.Range(0, teams.Length).ToArray());
            var unitOrder = units.ToArray();
            Shuffle(unitOrder, random);
            for (var pass = 0; pass < r.spawnOptimizationPasses; pass++)
            {
                var best = plan;
                var bestCost = Cost(teams, plan, sizes);
                foreach (var unit in unitOrder)
                    foreach (var target in cells)
                    {
                        // The offset moves the unit's first member onto target; bounds are checked
                        // on column and row so a shift cannot wrap across rows.
                        var dx = target % r.columns - plan[unit[0]] % r.columns;
                        var dy = target / r.columns - plan[unit[0]] / r.columns;
                        if (dx == 0 && dy == 0) continue;
                        var candidate = (int[])plan.Clone();
                        var ok = true;
                        foreach (var i in unit)
                        {
                            var x = plan[i] % r.columns + dx;
                            var y = plan[i] / r.columns + dy;
                            if (x < 0 || x >= r.columns || y < 0 || y >= r.rows) { ok = false; break; }
                            candidate[i] = y * r.columns + x;
                        }
                        // ValidateSpawns rechecks floor cells and every distance rule on the whole
                        // moved plan.
                        if (!ok || !ValidateSpawns(layout.Cells, teams, candidate)) continue;
                        var cost = Cost(teams, candidate, sizes);
                        if (cost.BetterThan(bestCost)) { best = candidate; bestCost = cost; }
                    }
                // best still being the same array means no move improved, so passes stop early.
                if (best == plan) break;
                plan = best;
            }
            return plan;
        }

        /// <summary>
        /// On success stores the best plan in layout.Spawns; layout.SpawnNodes is written either
        /// way.
        /// </summary>
        public bool TrySpawns(ArenaLayout layout, int[] teams, int seed)
        {
            if (layout == null || layout.Cells == null || layout.Cells.Length != n || teams == null || teams.Length < 2 || teams.Length > 8 || teams.Any(t => t < 1) || teams.Distinct().Count() < r.minTeams || teams.Distinct().Count() > r.maxTeams) return false;
            var random = new Random(seed);
            // sizes[i] is the size of player i's team; teams {1,1,2} give {2,2,1}.
            var sizes = teams.Select(t => teams.Count(q => q == t)).ToArray();
            int[] best = null;
            var bestCost = new SpawnCost { Spread = double.PositiveInfinity, Center = double.PositiveInfinity };
            var nodes = 0;
            // Two players: every floor pair at enemy distance is scored and nodes counts the
            // scored pairs; the prior shuffle makes the winner among equal costs depend on the
            // seed.
            if (teams.Length == 2)
            {
                var cells = Enumerable.Range(0, n).Where(i => layout.Cells[i] == '.').ToArray();
                Shuffle(cells, random);
                for (var a = 0; a < cells.Length; a++)
                    for (var b = a + 1; b < cells.Length; b++)
                    {
                        if (DistanceSquared(cells[a], cells[b]) < r.enemySpawnCells * r.enemySpawnCells) continue;
                        var candidate = new[] { cells[a], cells[b] };
                        var score = Cost(teams, candidate, sizes);
                        nodes++;
                        if (score.BetterThan(bestCost)) { best = candidate; bestCost = score; }
                    }
            }
            else
            {
                // Restarts draw fresh shuffles from the same Random and end when restarts run out
                // or the shared node budget is spent.
                for (var restart = 0; restart < r.spawnOptimizationRestarts && nodes < r.spawnSearchNodes; restart++)
                {
                    if (!FindSpawns(layout, teams, random, ref nodes, out var candidate)) continue;
                    candidate = Compact(layout, teams, candidate, random, sizes);
                    var score = Cost(teams, candidate, sizes);
                    if (score.BetterThan(bestCost)) { best = candidate; bestCost = score; }
                }
            }
            layout.SpawnNodes = nodes;
            if (best == null) return false;
            // A best plan that fails the rules throws instead of returning false.
            if (!ValidateSpawns(layout.Cells, teams, best)) throw new InvalidOperationException("Invalid arena spawn solution.");
            layout.Spawns = best;
            return true;
        }

        /// <summary>
        /// Tries TryMap then TrySpawns with one seed, shifting it by 7919 per joint attempt; the
        /// returned layout is the map with spawns filled in.
        /// </summary>
        public bool Generate(int seed, int[] teams, out ArenaLayout layout)
        {
            layout = null;
            for (var attempt = 0; attempt < r.jointAttempts; attempt++)
            {
                var currentSeed = seed + attempt * 7919;
                if (TryMap(currentSeed, out var map) && TrySpawns(map, teams, currentSeed))
                {
                    layout = map;
                    return true;
                }
            }
            return false;
        }
    }
}
