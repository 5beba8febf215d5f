/*
 * Covers the arena mode at three levels. One test runs a full series in a hosted room: a second
 * peer joins through `NetworkManager.ConnectPeer`, and `ActAs` sends calls as that peer. The test
 * drives phases until `ArenaComplete`. The other tests call `ArenaGenerator` and
 * `ArenaSeriesRules` directly. They check that map generation is repeatable and valid, that rounds
 * are recorded correctly, and that unusable rule data is rejected.
 */
using System;
using System.IO;
using System.Linq;
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The arena: a series between two teams on a hosted room, the map generation and the series rules.
public sealed class ArenaTests
{
    /// <summary>
    /// Returns null until that client's `RoomMember` exists and is spawned, which is why callers
    /// poll with `?.`.
    /// </summary>
    static RoomMember Member(ulong id) => UnityEngine.Object.FindObjectsByType<RoomMember>(FindObjectsSortMode.None).FirstOrDefault(m => m.OwnerClientId == id && m.IsSpawned);

    [Fact]
    public void ASeriesBetweenTwoTeamsRunsToItsSummary()
    {
        TestWorld.Start("-labscavs-mode", "host");
        Assert.True(TestWorld.Until(() => Member(0)?.Room != null));
        RoomMember leader = Member(0); NetworkRoom room = leader.Room;
        // The peer joins with the host room's code and a fresh profile built from the current
        // balance; the returned id is the one `AsPeer` acts as.
        ulong peerId = NetworkManager.Singleton.ConnectPeer(RoomJoinData.Payload("", false, room.Code, CharacterRules.NewProfile(CharacterBalance.Current)));
        // When the join times out, the assertion message is the reason the peer was disconnected.
        Assert.True(TestWorld.Until(() => Member(peerId)?.Room == room), NetworkManager.Singleton.PeerDisconnectReason(peerId));
        RoomMember peer = Member(peerId);
        // Runs the call as if it came from the peer's client, so ownership checks see the peer
        // rather than the host.
        void AsPeer(Action call) => NetworkManager.ActAs(peerId, call);
        leader.ChooseMode(GameMode.Arena);
        // One team only: the start is refused with the game's own message.
        leader.Choose(1, 0); AsPeer(() => peer.Choose(1, 1));
        leader.SetReady(true); AsPeer(() => peer.SetReady(true)); TestWorld.Frames(5);
        Assert.Equal(RoomPhase.Lobby, room.Phase);
        // The refusal text must contain the team-count range as written, with an en dash.
        Assert.Contains("2–8", room.StartError);
        AsPeer(() => peer.Choose(2, 1));
        leader.SetReady(true); AsPeer(() => peer.SetReady(true)); TestWorld.Frames(5);
        Assert.NotEqual(RoomPhase.Lobby, room.Phase);
        // Every `#` cell of the grid becomes one `ArenaCrate` in this room, so both counts must
        // equal `crateCells`.
        Assert.Equal(ArenaRules.Current.crateCells, room.ArenaGrid.Count(c => c == '#'));
        Assert.Equal(ArenaRules.Current.crateCells, UnityEngine.Object.FindObjectsByType<ArenaCrate>(FindObjectsSortMode.None).Count(c => c.Room == room));
        // 2000 passes of three frames each cap the run at 6000 frames, so a stalled series fails
        // the assert below instead of hanging.
        for (int guard = 0; !room.ArenaComplete && guard < 2000; guard++)
        {
            if (room.Phase == RoomPhase.SkillSelection)
            {
                if (!leader.SelectionComplete) leader.SkipSkills();
                if (!peer.SelectionComplete) AsPeer(peer.SkipSkills);
            }
            else if (room.Phase == RoomPhase.Combat) peer.ApplyServerDamage(leader, new DamageResult(100000), room.Epoch, true);
            TestWorld.Frames(3);
        }
        Assert.True(room.ArenaComplete, room.Phase + " round " + room.Round + " wins " + room.Wins(1) + "-" + room.Wins(2));
        // Because team 1 wins every round, it stops at exactly `winsToFinish`.
        Assert.Equal(ArenaRules.Current.winsToFinish, room.Wins(1));
        TestWorld.Frames(2);
        Assert.NotNull(GuiScreen.Find(null, "竞技场结束"));
    }

    [Theory]
    [InlineData(new[] { 1, 2 })]
    [InlineData(new[] { 1, 2, 3, 4, 5, 6, 7, 8 })]
    public void TheSameSeedGivesTheSameValidMapAndSpawns(int[] teams)
    {
        var rules = ArenaRules.Current;
        // Two separate generators with seed 424242 must produce identical cells and spawns.
        Assert.True(new ArenaGenerator(rules).Generate(424242, teams, out var first));
        Assert.True(new ArenaGenerator(rules).Generate(424242, teams, out var second));
        Assert.Equal(first.Cells, second.Cells);
        Assert.Equal(first.Spawns, second.Spawns);
        var generator = new ArenaGenerator(rules);
        Assert.True(generator.Validate(first.Cells, out var error), error);
        Assert.True(generator.ValidateSpawns(first.Cells, teams, first.Spawns));
        Assert.Equal(rules.waterCells, first.Cells.Count(c => c == '~'));
        // A duplicated team number makes generation fail and leaves the layout null.
        Assert.False(new ArenaGenerator(rules).Generate(7, new[] { 1, 1 }, out var layout));
        Assert.Null(layout);
    }

    [Fact]
    public void TheSeriesEndsAtWinsToFinishAndRefusesARepeatedRound()
    {
        var rules = ArenaRules.Current;
        var scores = new int[9]; int processed = 0;
        // Team 1 wins rounds 1 to `winsToFinish`−1. For example, with `winsToFinish` 3, rounds 1
        // and 2 are accepted but do not finish the series, and each grants the loser
        // `loserRerolls`.
        for (int round = 1; round < rules.winsToFinish; round++)
        {
            var decision = ArenaSeriesRules.Record(scores, new[] { 1, 2 }, 1, round, ref processed, rules);
            Assert.True(decision.accepted); Assert.False(decision.complete);
            Assert.Equal(rules.loserRerolls, decision.loserRefresh);
        }
        // Resubmitting a round number that `processed` already passed is refused.
        Assert.False(ArenaSeriesRules.Record(scores, new[] { 1, 2 }, 1, rules.winsToFinish - 1, ref processed, rules).accepted);
        var last = ArenaSeriesRules.Record(scores, new[] { 1, 2 }, 1, rules.winsToFinish, ref processed, rules);
        Assert.True(last.complete); Assert.Equal(1, last.winner);
    }

    [Fact]
    public void RulesTheGeneratorCannotUseAreRefused()
    {
        foreach (var change in new Action<ArenaRuleData>[] { r => r.regionWidths = new[] { 1 }, r => r.maxModules = 99, r => r.columns = 100 })
        {
            // The JSON round trip gives a separate copy, so each change leaves
            // `ArenaRules.Current` untouched.
            var rules = JsonUtility.FromJson<ArenaRuleData>(JsonUtility.ToJson(ArenaRules.Current)); change(rules);
            Assert.Throws<InvalidDataException>(() => new ArenaGenerator(rules));
        }
    }
}
