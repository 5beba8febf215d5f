/*
 * Runs one game room on the server and mirrors its state to clients through Netcode lists and
 * variables. Client requests such as choosing a mode, team, readiness, practice or a return to the
 * lobby pass through Try methods. Each checks the server flag, room membership, phase and a
 * request epoch, and the room raises that epoch on most state changes so late requests fail.
 * LateUpdate drives the phases on the server: Lobby, then a SkillSelection or Preparing countdown,
 * then Combat, then Results, then SkillSelection again. Update rebuilds or refreshes the arena and
 * dungeon visuals on every peer and runs the timed ticks on the server only.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;

namespace LabScavs
{
    public sealed partial class NetworkRoom : NetworkBehaviour
    {
        /// <summary>
        /// Remaining hits per arena crate, by crate index. BeginArena and RestoreCrates fill it
        /// with the rule's hit count, each accepted hit lowers one entry, and a crate at zero
        /// rejects further hits.
        /// </summary>
        NetworkList<byte> crateHits;
        /// <summary>
        /// Win count per team number, read through Wins. BeginArena sizes it to maxPlayers + 1
        /// entries so a team number from 0 to maxPlayers indexes it directly.
        /// </summary>
        NetworkList<int> teamWins;
/// <summary>
/// initialCode, initialLeader and initialOrigin hold the values from InitializeServer until
/// OnNetworkSpawn copies them into the networked variables. arenaScene is the local visual built
/// from the current grid string.
/// </summary>
ArenaScene arenaScene; [SerializeField] RoomTuning tuning; RoomDirectory directory; string initialCode; ulong initialLeader; Vector3 initialOrigin; int arenaScoredRound; double arenaAccountRetryAt; bool arenaRegistered;
        CombatStatisticsSnapshot clientStatistics; long statisticsSerial; bool statisticsLifecycleBound;
        NetworkList<DungeonGroundState> dungeonGround; int dungeonGapWaveSerial; [SerializeField] GameObject dungeonPracticePrefab;
        int dungeonMissileSequence; int dungeonShockwaveSerial; int dungeonTarWarningSequence;
        GoblinCoordination goblinCoordination; [SerializeField] GameObject goblinPrefab;
        bool dungeonChanging; DungeonInventory dungeonInventory; DungeonScene dungeonScene;
        DungeonOutcome dungeonSafeOutcome; DungeonOutcome dungeonPendingEnd; double dungeonSaveRetry; bool dungeonSavePending;
        RoomPhase dungeonResumePhase; double dungeonStageSince; DungeonStatisticsContext dungeonStatisticsContext;
        /// <summary>
        /// The network lists are created here, before the object spawns, so Netcode can register
        /// them with this behaviour on the server and on clients.
        /// </summary>
        void Awake()
        {
            crateHits = new NetworkList<byte>();
            teamWins = new NetworkList<int>();
            dungeonGround = new NetworkList<DungeonGroundState>();
        }
public GameMode Mode => mode.Value;
        public string ArenaGrid => arenaGrid.Value.ToString();
        public int ArenaSeed => arenaSeed.Value;
        public string StartError => startError.Value.ToString();
        /// <summary>
        /// True only for the first skill pick of an arena or dungeon match: BeginArena enters
        /// SkillSelection with round 0, and StartRound raises the round before every later round.
        /// </summary>
        public bool OpeningLearning => (Mode == GameMode.Arena || Mode == GameMode.Dungeon) && Round == 0 && Phase == RoomPhase.SkillSelection;
        public bool AllowsPractice => Mode == GameMode.TrainingGround || (Mode == GameMode.Arena && ArenaRules.Current.allowPracticeLearning);
        /// <summary>
        /// Out-of-range team numbers read as 0 wins, including the NPC team, which is maxPlayers +
        /// 1 and so falls past the last slot.
        /// </summary>
        public int Wins(int team) => team >= 0 && team < teamWins.Count ? teamWins[team] : 0;
        public int CrateRemaining(int index) => index >= 0 && index < crateHits.Count ? crateHits[index] : 0;
        /// <summary>
        /// Only the leader, in the lobby and with the current epoch, may switch among the three
        /// listed modes. Choosing the mode already set returns true without changing the epoch. A
        /// real change raises the epoch, clears the start error and unreadies everyone, and Dungeon
        /// also moves every member to team 1.
        /// </summary>
        public bool TryMode(RoomMember member, GameMode value, int requestEpoch)
        {
            if (!IsServer || member.Room != this || member.OwnerClientId != Leader || Phase != RoomPhase.Lobby || Epoch != requestEpoch || (value != GameMode.TrainingGround && value != GameMode.Arena && value != GameMode.Dungeon)) return false;
            if (Mode == value) return true;
            mode.Value = value;
            epoch.Value++;
            startError.Value = default;
            foreach (var item in Members)
            {
                if (value == GameMode.Dungeon) item.ServerSelection(1, item.ColorIndex);
                item.ServerReady(false);
            }
            directory?.SyncMode(this);
            return true;
        }
        /// <summary>
        /// Tries to start an arena match from the lobby. Each of the three gates (team count,
        /// layout generation, account entry) sets a start error and unreadies everyone on failure,
        /// which stops LateUpdate from retrying every frame until players ready again.
        /// </summary>
        bool BeginArena()
        {
            var members = Members;
            var rules = ArenaRules.Current;
            int teams = members.Select(p => p.Team).Distinct().Count();
            if (teams < rules.minTeams || teams > rules.maxTeams)
            {
                startError.Value = "竞技场需要 " + rules.minTeams + "–" + rules.maxTeams + " 支队伍";
                foreach (var item in members) item.ServerReady(false);
                return false;
            }
            var generator = new ArenaGenerator(rules);
            // Random.Range with int bounds excludes the upper bound, so the seed falls between 1
            // and int.MaxValue - 1. The team array follows the Members order, so layout.Spawns[i]
            // matches members[i] below.
            if (!generator.Generate(UnityEngine.Random.Range(1, int.MaxValue), members.Select(p => p.Team).ToArray(), out var layout))
            {
                startError.Value = "地图与出生点生成失败，请重新准备";
                foreach (var item in members) item.ServerReady(false);
                return false;
            }
            if (!BeginArenaSeriesServer())
            {
                startError.Value = "竞技场账号入场暂未确认，请稍后重新准备";
                foreach (var item in members) item.ServerReady(false);
                return false;
            }
            startError.Value = default;
            arenaSeed.Value = layout.Seed;
            arenaGrid.Value = layout.Cells;
            teamWins.Clear();
            // Example: with maxPlayers 4 this adds five zero entries, indexes 0 to 4.
            for (int team = 0; team <= tuning.maxPlayers; team++) teamWins.Add(0);
            crateHits.Clear();
            for (int i = 0; i < rules.crateCells; i++) crateHits.Add((byte)rules.crateHits);
            RefreshArenaScene();
            round.Value = 0;
            winner.Value = 0;
            npcHasTeam.Value = false;
            epoch.Value++;
            ClearLearningRequests();
            foreach (var item in members) item.ServerClearSkills();
            // Spawn positions come from the layout relative to Origin, so rooms placed at
            // different offsets don't overlap.
            for (int i = 0; i < members.Length; i++)
            {
                members[i].SetSpawnServer(Origin + generator.Position(layout.Spawns[i]));
                members[i].ServerReset();
                members[i].ResetArenaLearning();
                members[i].AddRerollsServer(rules.initialRerolls);
                members[i].BeginArenaLearning(rules.openingSelections);
            }
            PublishArenaStartedServer();
            phase.Value = RoomPhase.SkillSelection;
            TracePhase("OpeningSkills");
            return true;
        }
        /// <summary>
        /// Clears all arena match state and puts each member back at its lobby spawn slot. An empty
        /// grid makes RefreshArenaScene destroy the arena visual.
        /// </summary>
        void ResetArenaMatch()
        {
            ResetArenaSeriesServer();
            arenaGrid.Value = default; crateHits.Clear(); teamWins.Clear(); arenaSeed.Value = 0; startError.Value = default;
            foreach (var member in Members)
            {
                member.ResetArenaLearning();
                member.SetSpawnServer(Origin + tuning.spawnPositions[member.InitialSlot]);
            }
            RefreshArenaScene();
        }
        /// <summary>
        /// Refills every crate at the start of each round. The list stays empty outside the arena,
        /// so other modes return at once.
        /// </summary>
        void RestoreCrates()
        {
            if (Mode != GameMode.Arena) return;
            for (int i = 0; i < crateHits.Count; i++) crateHits[i] = (byte)ArenaRules.Current.crateHits;
            arenaScene?.Refresh();
        }
        /// <summary>
        /// In Dungeon mode the call goes to the barrel handler before any other check. In the arena
        /// only Attack damage counts, and each accepted call removes exactly one hit.
        /// </summary>
        public bool HitCrateServer(RoomMember source, int index, DamageSource kind, int requestEpoch)
        {
            if (Mode == GameMode.Dungeon) return HitDungeonBarrelServer(source, index, kind, requestEpoch);
            if (!IsServer || Mode != GameMode.Arena || source == null || source.Room != this || !source.CanAct(requestEpoch) || kind != DamageSource.Attack || index < 0 || index >= crateHits.Count || crateHits[index] == 0) return false;
            crateHits[index]--;
            arenaScene?.Refresh();
            return true;
        }
        /// <summary>
        /// Runs every frame on every peer. It rebuilds only when the grid string differs from the
        /// one last rendered, or when a non-empty grid has lost its visual. Otherwise it just
        /// refreshes the existing scene.
        /// </summary>
        void RefreshArenaScene()
        {
            string grid = ArenaGrid;
            if (renderedGrid == grid && (grid.Length == 0 || arenaScene != null)) { arenaScene?.Refresh(); return; }
            // Destroy takes effect at the end of the frame, so the old visual is deactivated first
            // to stop it rendering alongside the new one.
            if (arenaScene != null) { arenaScene.gameObject.SetActive(false); Destroy(arenaScene.gameObject); }
            renderedGrid = grid; arenaScene = null;
            if (grid.Length > 0)
            {
                var visual = new GameObject("Arena " + Code);
                visual.transform.position = Origin;
                arenaScene = visual.AddComponent<ArenaScene>();
                arenaScene.Build(this, grid);
            }
        }
        /// <summary>
        /// The scene refreshes run on every peer. The ticks inside the server branch change shared
        /// state, so only the server runs them.
        /// </summary>
        void Update()
        {
            if (!IsSpawned) return;
            RefreshArenaScene();
            RefreshDungeonScene();
            RefreshDungeonEnvironment();
            RefreshDungeonTarWarnings();
            if (IsServer)
            {
                TickDungeonMissiles();
                TickDungeonEnvironment();
                TickArenaAccountServer();
            }
        }
        public override void OnNetworkDespawn()
        {
            DisposeDungeonScene();
            ClearDungeonMissiles();
            ClearDungeonEnvironment(); ClearDungeonFireAreasServer(); ClearDungeonFireAreaViews();
            ClearDungeonShockwavesServer(); ClearDungeonShockwaveViews(); ClearDungeonGapWavesServer(); ClearDungeonGapWaveViews();
            if (arenaScene != null) { arenaScene.gameObject.SetActive(false); Destroy(arenaScene.gameObject); }
            // Clearing the rendered grid makes a later RefreshArenaScene build a new visual, not
            // trust the destroyed one.
            renderedGrid = "";
        }
        /// <summary>
        /// Adds threat for damage during Combat, grouped by victim team and keyed by attacker
        /// network id. Same-team hits, units from other rooms and non-positive intent are ignored.
        /// StartRound clears all totals.
        /// </summary>
        public void RecordTeamDamageThreat(NetworkObject attacker, NetworkObject victim, float intent)
        {
            if (!IsServer || attacker == null || victim == null || Phase != RoomPhase.Combat || intent <= 0f || CombatUnits.Room(attacker) != this || CombatUnits.Room(victim) != this) return;
            int? team = CombatUnits.Team(victim);
            if (!team.HasValue || CombatUnits.Team(attacker) == team) return;
            if (!priestTeamThreat.TryGetValue(team.Value, out var source)) { source = new Dictionary<ulong, float>(); priestTeamThreat[team.Value] = source; }
            source.TryGetValue(attacker.NetworkObjectId, out var value);
            source[attacker.NetworkObjectId] = value + StatRules.AddedThreat(intent, CombatUnits.ThreatMultiplier(attacker));
        }
        /// <summary>
        /// Returns 0 when the team or the enemy has no recorded threat.
        /// </summary>
        public float TeamDamageThreat(int team, NetworkObject enemy)
        {
            if (enemy == null || !priestTeamThreat.TryGetValue(team, out var source) || !source.TryGetValue(enemy.NetworkObjectId, out var value)) return 0f;
            return value;
        }
        /// <summary>
        /// Uses long arithmetic, then clamps to int.MaxValue. Example: base health 100, 3
        /// completions, 50 per round gives 100 + 150 = 250.
        /// </summary>
        public int DummyMaxHealth => (int)Math.Min(int.MaxValue, Mathf.RoundToInt(CharacterBalance.Current.baseStats.maxHealth) + (long)trainingCompletions.Value * tuning.trainingDummyHealthPerRound);
        public bool PracticeLearning => practiceLearning.Value;
        public int LearningRequests => Members.Count(member => member.PracticeRequested);
        public RoomTuning Tuning => tuning;
        public string Code => code.Value.ToString();
        public Vector3 Origin => origin.Value;
        public ulong Leader => leader.Value;
        public RoomPhase Phase => phase.Value;
        public int Epoch => epoch.Value;
        public int Round => round.Value;
        public int Winner => winner.Value;
        /// <summary>
        /// The NPC team exists only while npcHasTeam is set, and it takes the first number above
        /// any player team.
        /// </summary>
        public int? NpcTeam => npcHasTeam.Value ? tuning.maxPlayers + 1 : null;
        public float ResultsRemaining => Mathf.Max(0f, (float)(resultsUntil.Value - NetworkManager.ServerTime.Time));
        public bool NextRoundPending => Phase == RoomPhase.Preparing;
        /// <summary>
        /// Searches the whole scene on every access, keeping spawned members of this room and
        /// sorting by OwnerClientId. Index order is therefore the same across calls, and index 0 is
        /// the lowest client id.
        /// </summary>
        public RoomMember[] Members => FindObjectsByType<RoomMember>(FindObjectsSortMode.None).Where(p => p.IsSpawned && p.Room == this).OrderBy(p => p.OwnerClientId).ToArray();
        public TrainingDummy Dummy => FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None).FirstOrDefault(d => d.Room == this);
        public void Configure(RoomTuning values) => tuning = values;
        /// <summary>
        /// Server-side setup that must run before spawn. The values only reach the networked
        /// variables in OnNetworkSpawn.
        /// </summary>
        public void InitializeServer(RoomDirectory owner, string roomCode, ulong creator, Vector3 offset)
        {
            directory = owner;
            initialCode = roomCode;
            initialLeader = creator;
            initialOrigin = offset;
        }
        /// <summary>
        /// Only the server writes the initial state. The epoch starts at 1, so any request carrying
        /// the default epoch 0 fails.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (!IsServer) return;
            code.Value = initialCode;
            leader.Value = initialLeader;
            origin.Value = initialOrigin;
            phase.Value = RoomPhase.Lobby;
            resultsUntil.Value = 0;
            TracePhase("Lobby");
            epoch.Value = 1;
        }
        /// <summary>
        /// In Dungeon the requested team is replaced with 1 before validation. A real change raises
        /// the epoch and unreadies everyone so all players confirm again. Repeating the current
        /// choice returns true and changes nothing.
        /// </summary>
        public bool TryChoose(RoomMember member, int team, int color, int requestEpoch)
        {
            if (Mode == GameMode.Dungeon) team = 1;
            if (!IsServer || member.Room != this || phase.Value != RoomPhase.Lobby || requestEpoch != Epoch ||
                !RoomRules.ValidTeam(team, Members.Length) || color < 0 || color >= tuning.playerColors.Length) return false;
            if (member.Team == team && member.ColorIndex == color) return true;
            epoch.Value++;
            startError.Value = default;
            member.ServerSelection(team, color);
            foreach (var item in Members) item.ServerReady(false);
            return true;
        }
        /// <summary>
        /// Readiness changes don't raise the epoch, so other members' pending requests stay valid.
        /// </summary>
        public bool TryReady(RoomMember member, bool value, int requestEpoch)
        {
            if (!IsServer || member.Room != this || Phase != RoomPhase.Lobby || requestEpoch != Epoch || !RoomRules.ValidTeam(member.Team, Members.Length)) return false;
            member.ServerReady(value);
            return true;
        }
        /// <summary>
        /// Only marks the member. LateUpdate starts practice learning once every member has asked.
        /// </summary>
        public bool TryRequestLearning(RoomMember member, int requestEpoch)
        {
            if (!IsServer || member.Room != this || !AllowsPractice || Phase != RoomPhase.Combat || requestEpoch != Epoch) return false;
            member.ServerPracticeRequest(true);
            return true;
        }
        void ClearLearningRequests()
        {
            practiceLearning.Value = false;
            foreach (var member in Members) member.ServerPracticeRequest(false);
        }
        /// <summary>
        /// Pauses combat for a practice skill pick: it stops every player, removes arrows and opens
        /// selection in practice mode. Round and results state stay as they are.
        /// </summary>
        void BeginPracticeLearning()
        {
            epoch.Value++;
            practiceLearning.Value = true;
            resultsUntil.Value = 0;
            phase.Value = RoomPhase.SkillSelection;
            ClearArrows();
            foreach (var member in Members)
            {
                member.GetComponent<NetworkPlayer>().ServerStop();
                member.ServerBeginSelection(practice: true);
            }
        }
        /// <summary>
        /// Returns to Combat without raising the round, so the interrupted round goes on.
        /// </summary>
        void ResumePractice()
        {
            epoch.Value++;
            ClearLearningRequests();
            phase.Value = RoomPhase.Combat;
        }
        /// <summary>
        /// A dungeon may only return once its stage is Complete or Failed, and this check runs
        /// before the server check. In the arena, if the account can't be closed, the room stays
        /// where it is and the call can be retried.
        /// </summary>
        public bool TryReturn(RoomMember member, int requestEpoch)
        {
            if (Mode == GameMode.Dungeon && DungeonStage != DungeonStage.Complete && DungeonStage != DungeonStage.Failed) return false;
            if (!IsServer || member.Room != this || member.OwnerClientId != Leader || requestEpoch != Epoch || Phase == RoomPhase.Lobby) return false;
            if (Mode == GameMode.Arena && !CloseArenaAccountServer()) return false;
            ReturnToLobby();
            return true;
        }
        /// <summary>
        /// The default leaving id means nobody is leaving. The leader passes to the lowest
        /// remaining client id. In the lobby, members whose team no longer fits the smaller count
        /// move to team 1, and everyone is unreadied.
        /// </summary>
        public void MembershipChanged(ulong leaving = ulong.MaxValue)
        {
            if (!IsServer) return;
            var remaining = Members.Where(p => p.OwnerClientId != leaving).ToArray();
            if (remaining.Length == 0) return;
            if (Leader == leaving) leader.Value = remaining[0].OwnerClientId;
            if (Phase == RoomPhase.Lobby) epoch.Value++;
            if (Phase == RoomPhase.Lobby)
                foreach (var item in remaining)
                {
                    if (!RoomRules.ValidTeam(item.Team, remaining.Length)) item.ServerSelection(1, item.ColorIndex);
                    item.ServerReady(false);
                }
        }
        /// <summary>
        /// Resets the room to the lobby. If an arena account fails to close, nothing changes. A
        /// running dungeon with an inventory and members ends as Abandoned before its stage, ground
        /// and scene are cleared.
        /// </summary>
        public void ReturnToLobby()
        {
            if (!IsServer) return;
            if (Mode == GameMode.Arena && !CloseArenaAccountServer()) return;
            if (Mode == GameMode.Dungeon) { if (dungeonInventory != null && DungeonMembers.Length != 0) DungeonEnd(DungeonOutcome.Abandoned); dungeonNode.Value = default; dungeonStage.Value = DungeonStage.Inactive; dungeonInventory = null; dungeonGround.Clear(); DisposeDungeonScene(); }
            phase.Value = RoomPhase.Lobby;
            resultsUntil.Value = 0;
            TracePhase("Lobby");
            ClearLearningRequests();
            round.Value = 0;
            trainingCompletions.Value = 0;
            winner.Value = 0;
            ResetArenaMatch();
            epoch.Value++;
            ClearArrows();
            foreach (var item in Members)
            {
                item.ServerReady(false);
                item.ServerClearSkills();
                if (!RoomRules.ValidTeam(item.Team, Members.Length)) item.ServerSelection(1, item.ColorIndex);
                item.ServerReset();
            }
            Dummy?.ServerReset();
        }
        /// <summary>
        /// With prepare, the round opens in Preparing with a deadline. Without it, combat starts at
        /// once, as happens for training straight from the lobby. Training with a single team sets
        /// the NPC team so the dummy acts as the opponent.
        /// </summary>
        void StartRound(bool prepare = false)
        {
            ClearLearningRequests();
            resultsUntil.Value = 0;
            epoch.Value++;
            round.Value++;
            winner.Value = 0;
            npcHasTeam.Value = Mode == GameMode.TrainingGround && Members.Select(p => p.Team).Distinct().Count() == 1;
            priestTeamThreat.Clear();
            RestoreCrates();
            ClearArrows();
            foreach (var item in Members)
            {
                item.ServerReset();
                item.GetComponent<NetworkSkills>().BeginRoundServer();
                item.GetComponent<NetworkPlayer>().BeginRoundServer();
            }
            Dummy?.ServerReset();
            phase.Value = prepare ? RoomPhase.Preparing : RoomPhase.Combat;
            // Example: server time 100.0 with 5 preparation seconds sets the deadline to 105.0.
            if (prepare) resultsUntil.Value = NetworkManager.ServerTime.Time + (Mode == GameMode.Arena ? ArenaRules.Current.preparationSeconds : tuning.nextRoundDelaySeconds);
            TracePhase(prepare ? "RoundCountdown" : "Combat");
        }
        void TracePhase(string transition)
        {
            // Invariant culture and the round-trip "R" format keep the logged times the same on
            // every machine.
            if (LobbySmokeProbe.Enabled)
                Debug.Log(FormattableString.Invariant($"ROOM_TIMING room={Code} round={Round} event={transition} at={NetworkManager.ServerTime.Time:R} until={resultsUntil.Value:R}"));
        }
        /// <summary>
        /// Despawns only this room's spawned arrows. Clients return at once.
        /// </summary>
        public void ClearArrows()
        {
            if (!IsServer) return;
            foreach (var arrow in FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None))
                if (arrow.Room == this && arrow.IsSpawned) arrow.NetworkObject.Despawn(true);
        }
        /// <summary>
        /// The server's per-frame phase machine. Dungeon mode outside the lobby goes entirely to
        /// TickDungeon.
        /// </summary>
        void LateUpdate()
        {
            if (!IsSpawned || !IsServer) return;
            var members = Members;
            if (members.Length == 0) return;
            if (Mode == GameMode.Dungeon && Phase != RoomPhase.Lobby) { TickDungeon(); return; }
            if (Phase == RoomPhase.Lobby)
            {
                // The start needs the directory's population for this code to equal the spawned
                // members, so a client whose member hasn't spawned yet holds the start back.
                if (directory != null && directory.Population(Code) == members.Length && members.All(p => p.Ready && RoomRules.ValidTeam(p.Team, members.Length)))
                {
                    if (Mode == GameMode.Arena) BeginArena(); else if (Mode == GameMode.Dungeon) BeginDungeon(); else StartRound();
                }
                return;
            }
            if (Phase == RoomPhase.Combat)
            {
                // Collects the team of every living member, plus the NPC team while the dummy
                // lives. A non-negative result from Survivor is taken as the winning team.
                // Example: living teams [2, 2] plus a living NPC team gives no winner, while [2,
                // 2] alone does.
                var teams = members.Where(p => p.Health > 0).Select(p => p.Team).ToList();
                if (NpcTeam != null && Dummy != null && Dummy.Health > 0) teams.Add(NpcTeam.Value);
                int survivor = RoomRules.Survivor(teams);
                if (survivor >= 0)
                {
                    ClearLearningRequests();
                    winner.Value = survivor;
                    bool seriesOver = RecordArenaRoundServer(survivor);
                    phase.Value = RoomPhase.Results;
                    epoch.Value++;
                    resultsUntil.Value = NetworkManager.ServerTime.Time + (Mode == GameMode.Arena ? ArenaRules.Current.resultsSeconds : tuning.resultsSeconds);
                    TracePhase("Results");
                    foreach (var item in members) item.GetComponent<NetworkPlayer>().ServerStop();
                    ClearArrows();
                    if (seriesOver) FinishArenaSeriesServer();
                }
                else if (AllowsPractice && members.All(member => member.PracticeRequested)) BeginPracticeLearning();
            }
            else if (Phase == RoomPhase.Results && NetworkManager.ServerTime.Time >= resultsUntil.Value)
            {
                // A stored arena series result holds the room in Results until the leader returns
                // to the lobby.
                if (ArenaComplete) return;
                // Without an NPC, fewer than two teams can't produce a winner, so the room returns
                // to the lobby. The same check guards SkillSelection and Preparing.
                if (!NpcTeam.HasValue && members.Select(p => p.Team).Distinct().Count() < 2) { ReturnToLobby(); return; }
                epoch.Value++;
                foreach (var item in members)
                    if (Mode == GameMode.Arena) item.BeginArenaLearning(ArenaRules.Current.roundSelections);
                    else item.ServerBeginSelection(false);
                resultsUntil.Value = 0;
                phase.Value = RoomPhase.SkillSelection;
                TracePhase("SkillSelection");
            }
            else if (Phase == RoomPhase.SkillSelection)
            {
                if (PracticeLearning)
                {
                    // Practice selection ends when everyone has finished, then combat resumes
                    // without a new round.
                    if (members.All(member => member.SelectionComplete)) ResumePractice();
                    return;
                }
                if (!NpcTeam.HasValue && members.Select(p => p.Team).Distinct().Count() < 2) { ReturnToLobby(); return; }
                if (members.All(member => member.SelectionComplete))
                {
                    if (Mode == GameMode.TrainingGround) trainingCompletions.Value++;
                    StartRound(prepare: true);
                }
                else resultsUntil.Value = 0;
            }
            else if (Phase == RoomPhase.Preparing)
            {
                if (!NpcTeam.HasValue && members.Select(p => p.Team).Distinct().Count() < 2) { ReturnToLobby(); return; }
                // Combat starts once the server time reaches the deadline StartRound set.
                if (NetworkManager.ServerTime.Time >= resultsUntil.Value)
                {
                    resultsUntil.Value = 0;
                    epoch.Value++;
                    phase.Value = RoomPhase.Combat;
                TracePhase("Combat");
                }
            }
        }
        public ArenaRewardState ArenaRewardsState => arenaRewardState.Value;
        /// <summary>
        /// Deserializes the JSON on every access and returns null when none has been published.
        /// </summary>
        public ArenaRewardView ArenaRewards => arenaRewards.Value.IsEmpty ? null : JsonUtility.FromJson<ArenaRewardView>(arenaRewards.Value.ToString());
        public string ArenaMatchId => arenaMatchId.Value.ToString();
        public bool ArenaComplete => Mode == GameMode.Arena && !arenaMatchResult.Value.IsEmpty;
        public ArenaMatchResult ArenaFinalResult => arenaMatchResult.Value.IsEmpty ? null : JsonUtility.FromJson<ArenaMatchResult>(arenaMatchResult.Value.ToString());
        /// <summary>
        /// Built only on the server while a match id is set. Each roster entry is copied, so
        /// changes to the result don't reach the stored roster.
        /// </summary>
        public ArenaMatchResult ArenaInitialRoster => IsServer && ArenaMatchId != "" ? new ArenaMatchResult{matchId=ArenaMatchId,roomCode=Code,seed=ArenaSeed,winsToFinish=ArenaRules.Current.winsToFinish,players=arenaRoster.Select(p=>p.Copy()).ToArray()} : null;
        public event Action<NetworkRoom, ArenaMatchResult> ArenaSeriesStarted, ArenaSeriesFinished;
    }
}
