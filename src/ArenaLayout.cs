namespace LabScavs
{
    /// <summary>
    /// One generated arena: the grid, one character per cell row by row ('.' floor, '#' crate,
    /// '~' water), the spawn cell of each player, and what the search spent finding them.
    /// </summary>
    public sealed class ArenaLayout
    {
        public int Seed;
        public string Cells;
        /// <summary>Spawn cell per player, in the order of the teams passed to the generator.</summary>
        public int[] Spawns;
        public int MapAttempts;
        public int SearchNodes;
        public int SpawnNodes;
    }
}
