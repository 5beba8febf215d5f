using System;
using System.IO;
using System.Linq;
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// The solo dungeon "黑锅寨": entered from the menu as the player does, then driven through the game's own dungeon
// commands (RoomMember.DungeonInteract, the calls DungeonUi's buttons and keys make) and the game's damage calls.
public class DungeonTests
{
    readonly ITestOutputHelper output;
    public DungeonTests(ITestOutputHelper output) { this.output = output; }

    static RoomMember Self => NetworkManager.Singleton.LocalClient?.PlayerObject?.GetComponent<RoomMember>();
    static NetworkRoom Room => Self?.Room;

    // The menu's path: 黑锅寨 单人探索, the first difficulty (selected by default), 进入地下城; then the entry
    // record is saved and the opening skill selection begins.
    static NetworkRoom Enter(params string[] args)
    {
        TestWorld.Start(args);
        TestWorld.Click("黑锅寨");
        TestWorld.Click("进入地下城");
        Assert.True(TestWorld.Until(() => Room?.DungeonStage == DungeonStage.Opening, 300), Room?.DungeonNotice);
        return Room;
    }

    // Skips every pending skill selection (the 跳过 button's call).
    static void SkipLearning()
    {
        for (int i = 0; i < 4 && Room.Phase == RoomPhase.SkillSelection && !Self.SelectionComplete; i++)
        {
            Self.SkipSkills();
            TestWorld.Frames(1);
        }
    }

    static NetworkGoblin[] Goblins(NetworkRoom room) => UnityEngine.Object.FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None)
        .Where(g => g.IsSpawned && g.Room == room && g.Health > 0).ToArray();

    // Waits for the node's combat, then kills every goblin through the game's damage call.
    static void ClearCombat(NetworkRoom room)
    {
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Combat, 600), room.DungeonStage + " " + room.DungeonNotice);
        for (int round = 0; round < 20 && Goblins(room).Length > 0; round++)
        {
            foreach (NetworkGoblin goblin in Goblins(room))
                CombatTargets.Damage(Self, goblin.GetComponent<Collider>(), new DamageResult(100000f, DamageKind.Physical, false, DamageSource.Attack), room.Epoch);
            TestWorld.Frames(1);
        }
    }

    static void Command(DungeonCommand command, string item = "", int index = 0, int shopRevision = 0)
    {
        Self.DungeonInteract(command, item, index, shopRevision);
        TestWorld.Frames(1);
    }

    // From a loot or service node: ready, learn (skipped), then vote the given next node.
    static void LeaveFor(NetworkRoom room, string next)
    {
        Command(DungeonCommand.Ready);
        Assert.True(TestWorld.Until(() => room.Phase == RoomPhase.SkillSelection || room.DungeonStage == DungeonStage.RouteVote, 120), room.DungeonStage + " " + Self.DungeonMessage);
        SkipLearning();
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.RouteVote, 120), room.DungeonStage.ToString());
        Command(DungeonCommand.Vote, next);
        Assert.True(TestWorld.Until(() => room.DungeonNode?.id == next, 120), room.DungeonStage + " " + room.DungeonNotice);
    }

    [Fact]
    public void Probe()
    {
        NetworkRoom room = Enter();
        SkipLearning();
        ClearCombat(room);
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Loot, 60));
        LeaveFor(room, room.DungeonRouteOptions[0]);
        ClearCombat(room);
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Loot, 60));
        LeaveFor(room, "camp3");
        TestWorld.Frames(200);
        output.WriteLine(room.DungeonStage + " " + room.DungeonNotice);
        var layout = room.DungeonLayout;
        output.WriteLine("layout " + (layout == null ? "null" : layout.rows + "x" + layout.columns));
        var tuning = UnityEngine.Object.FindFirstObjectByType<TrainingSession>() != null ? ((CombatTuning)null) : null;
        int dry = 0, placed = 0, blocked = 0;
        for (int r = 0; r < layout.rows; r++) for (int c = 0; c < layout.columns; c++) if (layout.Dry(c, r))
        {
            dry++;
            var cand = room.Origin + layout.Position(c, r);
            if (Vector3.Distance(cand, room.Origin + layout.service) < DungeonRules.Current.map.spawnSpacing * 2f) continue;
            if (!room.FindDungeonPlacement(cand, 0.5f, 0, out var point, 0f)) continue;
            placed++;
            var hits = Physics.OverlapCapsule(point + Vector3.up * 0.5f, point + Vector3.up * (2f - 0.5f), 0.5f, 1, QueryTriggerInteraction.Ignore);
            if (hits.Length > 0) { blocked++; if (blocked < 4) output.WriteLine("hit " + point + " " + string.Join(",", hits.Select(h => h.name + " " + h.bounds))); }
        }
        output.WriteLine($"dry {dry} placed {placed} blocked {blocked}");
    }
}
