using System;
using System.IO;
using System.Linq;
using Unity.Collections;

namespace LabScavs
{
    /// <summary>
    /// The arena's rules as read from arena-rules.json: the grid, the generator's budgets, the
    /// spawn distances and the series rules.
    /// </summary>
    [Serializable]
    public sealed class ArenaRuleData
    {
        public int columns;
        public int rows;
        public float cellSize;
        public float spawnHeight;
        public int[] regionWidths;
        public int[] regionHeights;
        public int boundaryCells;
        public int gapCells;
        public int crateCells;
        public int waterCells;
        public int minModules;
        public int maxModules;
        public int candidateSamples;
        public int searchNodes;
        public int mapAttempts;
        public int extraRegionChoices;
        public int jointAttempts;
        public int minTeams;
        public int maxTeams;
        public int allySpawnCells;
        public int enemySpawnCells;
        public int spawnSearchNodes;
        public int spawnOptimizationPasses;
        public int spawnOptimizationRestarts;
        public int crateHits;
        public int winsToFinish;
        public int winnerRerolls;
        public int loserRerolls;
        public int initialRerolls;
        public int openingSelections;
        public int roundSelections;
        public float preparationSeconds;
        public float resultsSeconds;
        public float accountRetrySeconds;
        public bool allowPracticeLearning;
        public float boundaryThickness;
        public bool nearBoundaryVisible;

        /// <summary>
        /// Throws unless the generator can work with these rules. The region blocks must tile the
        /// grid exactly, since every cell is given a region. Modules keep at least one cell apart,
        /// so two of them never merge into one group. Every module part holds at least one
        /// cell, so each total must cover maxModules parts. The first parts go one per region, so
        /// 2 × minModules parts must cover every region; each later part goes to a region that has
        /// no extra yet, so 2 × maxModules parts may not exceed twice the regions. The grid is sent
        /// as a FixedString512Bytes of one byte per cell, and crate hits are counted in a byte.
        /// </summary>
        public void Validate()
        {
            bool Finite(float value) => float.IsFinite(value);
            int regions = (regionWidths?.Length ?? 0) * (regionHeights?.Length ?? 0);
            if (columns < 1 || rows < 1 || columns * rows > FixedString512Bytes.UTF8MaxLengthInBytes || !Finite(cellSize) || cellSize <= 0f || !Finite(spawnHeight) ||
                regionWidths == null || regionHeights == null || regions == 0 || regionWidths.Any(w => w < 1) || regionHeights.Any(h => h < 1) ||
                regionWidths.Sum() != columns || regionHeights.Sum() != rows || boundaryCells < 0 || gapCells < 1 ||
                minModules < 1 || maxModules < minModules || crateCells < maxModules || waterCells < maxModules ||
                2 * minModules < regions || maxModules > regions || crateCells + waterCells >= columns * rows ||
                candidateSamples < 1 || searchNodes < 1 || mapAttempts < 1 || extraRegionChoices < 1 || jointAttempts < 1 ||
                minTeams < 2 || maxTeams < minTeams || maxTeams > 8 || allySpawnCells < 1 || enemySpawnCells < 1 ||
                spawnSearchNodes < 1 || spawnOptimizationPasses < 0 || spawnOptimizationRestarts < 1 ||
                crateHits < 1 || crateHits > byte.MaxValue || winsToFinish < 1 || winnerRerolls < 0 || loserRerolls < 0 || initialRerolls < 0 ||
                openingSelections < 1 || roundSelections < 1 || !Finite(preparationSeconds) || preparationSeconds < 0f ||
                !Finite(resultsSeconds) || resultsSeconds <= 0f || !Finite(accountRetrySeconds) || accountRetrySeconds <= 0f ||
                !Finite(boundaryThickness) || boundaryThickness <= 0f)
                throw new InvalidDataException("Invalid arena rules.");
        }
    }
}
