/*
 * Declares the state of the partial NetworkRoom behaviour. Fields wrapped in NetworkVariable are
 * replicated by Netcode for GameObjects: with default permissions only the server writes them, and
 * every client reads the same value. The plain strings, dictionaries, lists and sets are held by
 * each instance on its own and are never sent over the network. Many of these local fields hold
 * per-id views, warnings or timings kept beside the replicated data. Two small helpers read team
 * membership and stored statistics chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    // Replicated multiplayer session state.
    public sealed partial class NetworkRoom : NetworkBehaviour
    {
        /// <summary>
        /// Replicated fields given a constructor argument start from that value on every peer, so a
        /// new session begins in TrainingGround mode, the Lobby phase and the Practice reward
        /// state.
        /// </summary>
        readonly NetworkVariable<GameMode> mode = new(GameMode.TrainingGround);
        /// <summary>
        /// Each FixedString type has a fixed byte capacity a few bytes under its named size, so the
        /// grid, notices, match ids and results must fit as UTF-8 within it.
        /// </summary>
        readonly NetworkVariable<FixedString512Bytes> arenaGrid = new();
        readonly NetworkVariable<FixedString128Bytes> startError = new();
        readonly NetworkVariable<int> arenaSeed = new();
        string renderedGrid = "";
        /// <summary>
        /// Nested map keyed first by an int and then by a ulong id; like every field here that is
        /// not a NetworkVariable, it exists only on the local peer.
        /// </summary>
        readonly Dictionary<int, Dictionary<ulong, float>> priestTeamThreat = new();
        readonly NetworkVariable<FixedString32Bytes> code = new();
        readonly NetworkVariable<Vector3> origin = new();
        readonly NetworkVariable<ulong> leader = new();
        readonly NetworkVariable<RoomPhase> phase = new(RoomPhase.Lobby);
        readonly NetworkVariable<int> epoch = new();
        readonly NetworkVariable<int> round = new();
        readonly NetworkVariable<int> winner = new();
        readonly NetworkVariable<bool> npcHasTeam = new();
        readonly NetworkVariable<double> resultsUntil = new();
        readonly NetworkVariable<int> trainingCompletions = new();
        readonly NetworkVariable<bool> practiceLearning = new();
        readonly NetworkVariable<FixedString64Bytes> arenaMatchId = new();
        readonly NetworkVariable<FixedString4096Bytes> arenaMatchResult = new();
        /// <summary>
        /// Starts as an empty array rather than null, so it can be enumerated before any roster is
        /// assigned.
        /// </summary>
        ArenaMatchPlayer[] arenaRoster = Array.Empty<ArenaMatchPlayer>();
        readonly NetworkVariable<ArenaRewardState> arenaRewardState = new(ArenaRewardState.Practice);
        readonly NetworkVariable<FixedString4096Bytes> arenaRewards = new();
        readonly CombatStatisticsRecorder combatStatistics = new();
        readonly Dictionary<ulong, double> statisticsRequests = new();
        readonly Dictionary<int, string> statisticsChunks = new();
        long receivingStatisticsSerial = -1;
        readonly NetworkVariable<DungeonJsonState> dungeonShop = new();
        readonly NetworkVariable<int> dungeonDifficulty = new();
        readonly NetworkVariable<DungeonJsonState> dungeonEnvironment = new();
        readonly List<DungeonEnvironmentProp> dungeonEnvironmentProps = new();
        readonly Dictionary<int, GameObject> dungeonEnvironmentViews = new();
        string renderedEnvironment = "";
        readonly Dictionary<int, int> dungeonFlameAreaHandles = new();
        readonly DungeonFireAreaScheduler groundFire = new();
        readonly Dictionary<int, DungeonFireAreaView> groundFireViews = new();
        readonly List<DungeonGapWaveState> dungeonGapWaves = new();
        readonly Dictionary<int, DungeonGapWaveView> dungeonGapWaveViews = new();
        /// <summary>
        /// Defaults to ulong.MaxValue instead of 0; in Netcode 0 is the server's client id, so this
        /// starting value does not name the host.
        /// </summary>
        readonly NetworkVariable<ulong> dungeonPracticeId = new(ulong.MaxValue);
        readonly HashSet<string> dungeonExitReadied = new();
        readonly List<GoblinMissile> dungeonMissiles = new();
        readonly Dictionary<int, DungeonMissileVisual> dungeonMissileViews = new();
        readonly List<GameObject> dungeonWarnings = new();
        readonly List<DungeonShockwaveState> dungeonShockwaves = new();
        readonly Dictionary<int, DungeonShockwaveView> dungeonShockwaveViews = new();
        readonly Dictionary<int, double> dungeonTarWarningUntil = new();
        readonly Dictionary<int, GameObject> dungeonTarWarningViews = new();
        readonly NetworkVariable<DungeonStage> dungeonStage = new(DungeonStage.Inactive);
        readonly NetworkVariable<int> dungeonSeed = new();
        readonly NetworkVariable<int> dungeonEntrants = new();
        readonly NetworkVariable<FixedString64Bytes> dungeonNode = new();
        readonly NetworkVariable<FixedString64Bytes> dungeonRun = new();
        readonly NetworkVariable<FixedString512Bytes> dungeonNotice = new();
        readonly NetworkVariable<FixedString512Bytes> dungeonVisited = new();
        readonly NetworkVariable<double> dungeonStarted = new();
        readonly NetworkVariable<double> dungeonEnded = new();
        readonly NetworkVariable<bool> dungeonCleared = new();
        readonly Dictionary<ulong, string> dungeonParticipants = new();
        readonly Dictionary<string, int> dungeonSlots = new();
        readonly HashSet<string> dungeonEntryAcks = new();
        string renderedDungeon = "";
        readonly Dictionary<string, double> dungeonTimings = new();

        // True when the object's team differs from the allied NPC's team.
        private bool OutsideNpcTeam(NetworkObject o)
        {
            return CombatUnits.Team(o) != NpcTeam;
        }
        private string StatisticsChunk(int i)
        {
            // Uses the dictionary indexer, so an index that has not been stored throws
            // KeyNotFoundException instead of returning null; callers need that chunk present
            // before asking for it.
            return statisticsChunks[i];
        }
    }
}
