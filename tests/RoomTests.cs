using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

// Rooms of several players: the host's own connection, the approval's refusals, peers joining and acting in the lobby,
// the round's start, a peer leaving, and the menu's connection form. Peers are the stand-in's in-process clients,
// connected with the game's own join payload; their calls run as that client (NetworkManager.ActAs).
public class RoomTests
{
    private const string Invite = "secret";

    private static NetworkManager Manager => NetworkManager.Singleton;

    // Starts a host of room TEST with the server invite, as the flags and LABSCAVS_JOIN_CODE do, until its player is spawned.
    private static TrainingSession Host()
    {
        string before = Environment.GetEnvironmentVariable("LABSCAVS_JOIN_CODE");
        Environment.SetEnvironmentVariable("LABSCAVS_JOIN_CODE", Invite);
        try
        {
            TrainingSession session = TestWorld.Start("-labscavs-mode", "host", "-labscavs-code", "TEST");
            Assert.True(TestWorld.Until(() => Manager.LocalClient.PlayerObject != null, 10), session.Status);
            return session;
        }
        finally { Environment.SetEnvironmentVariable("LABSCAVS_JOIN_CODE", before); }
    }

    // A fresh client's join request, as TrainingSession.Begin builds it from a new character.
    private static byte[] Payload(string invite, bool create, string code, string name = "Peer")
    {
        CharacterProfile character = CharacterRules.NewProfile(CharacterBalance.Current);
        character.name = name;
        return RoomJoinData.Payload(invite, create, code, CharacterInstances.Upgrade(character, CharacterBalance.Current));
    }

    private static RoomMember Member(ulong client) => Manager.ConnectedClients[client].PlayerObject.GetComponent<RoomMember>();

    private static ulong Join(string code = "TEST", bool create = false)
    {
        ulong id = Manager.ConnectPeer(Payload(Invite, create, code));
        Assert.True(Manager.ConnectedClientsIds.Contains(id), Manager.PeerDisconnectReason(id));
        return id;
    }

    // Clicks the first control of that kind whose text holds the given text, as the player's click line does.
    private static void ClickOn(string kind, string text)
    {
        Click(GuiScreen.Find(kind, text) ?? throw new InvalidOperationException("No " + kind + " " + text + " on:\n" + GuiScreen.Print()));
    }

    private static void Click(GuiControl control) => TestWorld.ClickAt(control.Center);

    [Fact]
    public void TheHostsOwnConnectionIsApprovedAndItsPlayerSpawnsInItsRoom()
    {
        TrainingSession session = Host();
        RoomDirectory directory = session.GetComponent<RoomDirectory>();
        RoomMember self = Member(NetworkManager.ServerClientId);
        Assert.Equal("TEST", directory.LocalRoom.Code);
        Assert.Same(directory.LocalRoom, self.Room);
        Assert.True(self.IsLeader);
        Assert.Equal(1, directory.Population("TEST"));
        Assert.Equal(RoomPhase.Lobby, self.Room.Phase);
        Assert.Equal(0, session.RejectedConnections);
        Assert.Equal("Connected to room TEST.", session.Status);
        TestWorld.Frames(1);
        Assert.NotNull(GuiScreen.Find("Label", "TEST  /  1 / 8"));
    }

    [Fact]
    public void EachRefusalHasTheGamesMessageAndIsCounted()
    {
        TrainingSession session = Host();
        string Refused(byte[] payload)
        {
            ulong id = Manager.ConnectPeer(payload);
            Assert.DoesNotContain(id, Manager.ConnectedClientsIds);
            return Manager.PeerDisconnectReason(id);
        }
        Assert.Equal("Wrong invite code or incompatible client.", Refused(Payload("nope", false, "TEST")));
        Assert.Equal("Room not found. Check the room code.", Refused(Payload(Invite, false, "NOPE")));
        Assert.Equal("Room already exists. Choose Join room.", Refused(Payload(Invite, true, "TEST")));
        for (int i = 1; i < 8; i++) Join();
        Assert.Equal("Room is full (8 players).", Refused(Payload(Invite, false, "TEST")));
        // A peer's own room starts when its only member is ready; then it takes no one in.
        ulong leader = Join("SIDE", true);
        NetworkManager.ActAs(leader, () => Member(leader).SetReady(true));
        Assert.True(TestWorld.Until(() => Member(leader).Room.Phase != RoomPhase.Lobby, 5));
        Assert.Equal("Room is playing. Ask the host to return to lobby.", Refused(Payload(Invite, false, "SIDE")));
        Assert.Equal(5, session.RejectedConnections);
        Assert.Equal(8, session.GetComponent<RoomDirectory>().Population("TEST"));
    }

    [Fact]
    public void APeersCallsActOnlyForItsOwnMember()
    {
        Host();
        RoomMember host = Member(NetworkManager.ServerClientId);
        ulong peer = Join();
        RoomMember guest = Member(peer);
        Assert.False(guest.IsLeader);
        // Through the host's member, the peer is not its owner: the server refuses and counts it.
        NetworkManager.ActAs(peer, () => host.Choose(2, 3));
        NetworkManager.ActAs(peer, () => host.SetReady(true));
        Assert.Equal((1, 0, false, 2), (host.Team, host.ColorIndex, host.Ready, host.RejectedRequests));
        // Through its own member it may choose, but the mode is the leader's.
        NetworkManager.ActAs(peer, () => guest.Choose(2, 3));
        NetworkManager.ActAs(peer, () => guest.ChooseMode(GameMode.Arena));
        Assert.Equal((2, 3, 1), (guest.Team, guest.ColorIndex, guest.RejectedRequests));
        Assert.Equal(GameMode.TrainingGround, host.Room.Mode);
    }

    [Fact]
    public void LobbyChoicesAndEveryoneReadyStartTheRound()
    {
        Host();
        RoomMember host = Member(NetworkManager.ServerClientId);
        ulong peer = Join();
        RoomMember guest = Member(peer);
        NetworkRoom room = host.Room;
        TestWorld.Frames(1);
        // The local player chooses through the lobby's grid and buttons; the peer through its member's calls.
        ClickOn("Grid", "队伍 2");
        ClickOn("Button", "绿");
        NetworkManager.ActAs(peer, () => guest.Choose(1, 4));
        Assert.Equal((2, 2, 1, 4), (host.Team, host.ColorIndex, guest.Team, guest.ColorIndex));
        ClickOn("Button", "竞技场");
        Assert.Equal(GameMode.Arena, room.Mode);
        NetworkManager.ActAs(peer, () => guest.SetReady(true));
        // A member's change clears everyone's ready flag.
        ClickOn("Button", "黄");
        Assert.False(guest.Ready);
        NetworkManager.ActAs(peer, () => guest.SetReady(true));
        ClickOn("Button", "准备出发");
        Assert.True(TestWorld.Until(() => room.Phase != RoomPhase.Lobby, 5), room.StartError);
        Assert.Equal(RoomPhase.SkillSelection, room.Phase);
        Assert.True(room.OpeningLearning);
    }

    [Fact]
    public void APeerLeavingDespawnsItsPlayerAndTheLastOneFreesTheRoom()
    {
        TrainingSession session = Host();
        RoomDirectory directory = session.GetComponent<RoomDirectory>();
        ulong first = Join("SIDE", true);
        ulong second = Join("SIDE");
        RoomMember leaving = Member(first);
        NetworkRoom room = leaving.Room;
        Manager.DisconnectPeer(first);
        TestWorld.Frames(1);
        Assert.True(leaving == null);
        Assert.Single(room.Members);
        Assert.Equal(second, room.Leader);
        Assert.Equal(1, directory.Population("SIDE"));
        Manager.DisconnectPeer(second);
        TestWorld.Frames(1);
        Assert.True(room == null);
        Assert.Equal(0, directory.Population("SIDE"));
        Join("SIDE", true);
    }

    [Fact]
    public void TheConnectionFormIsSavedAfterAPauseAndFoundAgainAfterARestart()
    {
        TestWorld.Start();
        string profile = Path.Combine(TestWorld.Folder, "character.json");
        // The address through its paste button (trimmed, one line), the invite typed.
        GUIUtility.systemCopyBuffer = " wss://rooms.example.org:7777/\n";
        ClickOn("Button", "粘贴");
        Click(GuiScreen.Controls.First(c => c.Name == "server-invite"));
        WindowInput.Type("hunter2");
        TestWorld.Frames(1);
        Assert.NotNull(GuiScreen.Find("TextField", "wss://rooms.example.org:7777/"));
        // The save waits half a second of real time after the last edit.
        string path = ConnectionPreferences.FilePath;
        Assert.Equal(Path.ChangeExtension(profile, "connection.json"), path);
        var clock = Stopwatch.StartNew();
        while (!File.Exists(path) && clock.Elapsed.TotalSeconds < 3) TestWorld.Frames(1);
        ConnectionPreferences saved = ConnectionPreferences.Load(path);
        Assert.Equal(("wss://rooms.example.org:7777/", "hunter2"), (saved.address, saved.invite));
        TestWorld.Start("-labscavs-character-profile", profile);
        Assert.NotNull(GuiScreen.Find("TextField", "wss://rooms.example.org:7777/"));
        Assert.Equal("*******", GuiScreen.Controls.First(c => c.Name == "server-invite").Text);
        Assert.Equal("已保存连接信息；服务器可用性尚未验证。", GuiScreen.Find("Label", "已保存连接信息").Text);
    }

    [Fact]
    public void AMenuStartedClientCanBeCancelledOrEndsWithTheFailure()
    {
        TrainingSession session = TestWorld.Start("-labscavs-url", "wss://rooms.example.org:7777/");
        ClickOn("Button", "加入房间");
        Assert.True(Manager.IsClient);
        Assert.Equal("Connecting to rooms.example.org…", session.Status);
        TestWorld.Frames(1);
        ClickOn("Button", "取消连接");
        Assert.True(TestWorld.Until(() => !Manager.IsListening, 5));
        Assert.Equal("Choose how to play.", session.Status);
        ClickOn("Button", "创建房间");
        Assert.True(TestWorld.Until(() => session.Status == "No server at rooms.example.org:7777.", 120), session.Status);
        Assert.False(Manager.IsListening);
    }
}
