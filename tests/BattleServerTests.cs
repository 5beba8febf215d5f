using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// A battle server with the account service's authority: rooms of players admitted by their battle tickets.
public sealed class BattleServerTests : IClassFixture<AccountStandIn>
{
    private readonly string url;

    public BattleServerTests(AccountStandIn standIn)
    {
        url = standIn.Server.Url;
    }

    [Fact]
    public void AnArenaOfTwoTicketedPlayersIsStartedAndSettledThroughTheAccountService()
    {
        byte[] alice = Join(true), bob = Join(false);
        try
        {
            Environment.SetEnvironmentVariable("LABSCAVS_ACCOUNT_INTERNAL_URL", url);
            Environment.SetEnvironmentVariable("LABSCAVS_BATTLE_SERVICE_KEY", AccountStandIn.Key);
            TrainingSession session = TestWorld.Start("-batchmode", "-labscavs-mode", "server");
            NetworkManager server = NetworkManager.Singleton;
            Assert.True(TestWorld.Until(() => server.IsListening), session.Status);
            RoomMember leader = Admit(alice), other = Admit(bob);
            NetworkRoom room = leader.Room;
            Assert.Same(room, other.Room);

            NetworkManager.ActAs(leader.OwnerClientId, () => leader.ChooseMode(GameMode.Arena));
            NetworkManager.ActAs(other.OwnerClientId, () => other.Choose(2, other.ColorIndex));
            foreach (RoomMember member in new[] { leader, other }) NetworkManager.ActAs(member.OwnerClientId, () => member.SetReady(true));
            Assert.True(Wait(() => room.Phase != RoomPhase.Lobby), room.StartError);
            Assert.Equal(ArenaRewardState.Registered, room.ArenaRewardsState);
            Assert.True(Wait(() =>
            {
                if (room.Phase == RoomPhase.SkillSelection)
                    foreach (RoomMember member in new[] { leader, other })
                        if (!member.SelectionComplete) NetworkManager.ActAs(member.OwnerClientId, member.SkipSkills);
                if (room.Phase == RoomPhase.Combat) other.ApplyServerDamage(leader, new DamageResult(100000), room.Epoch, true);
                return room.ArenaRewardsState == ArenaRewardState.Settled;
            }, 60), room.Phase + " round " + room.Round + " wins " + room.Wins(1) + "-" + room.Wins(2) + " " + room.ArenaRewardsState);
            Assert.Equal(1, room.ArenaFinalResult.winnerTeam);
            Assert.Equal(new[] { 50, 20 }, room.ArenaRewards.players.Select(p => p.gold).ToArray());
        }
        finally
        {
            Environment.SetEnvironmentVariable("LABSCAVS_ACCOUNT_INTERNAL_URL", null);
            Environment.SetEnvironmentVariable("LABSCAVS_BATTLE_SERVICE_KEY", null);
        }
    }

    // A new player signs up as the login screen's 注册并登录 does, gets a battle ticket, and builds its join payload.
    private byte[] Join(bool create)
    {
        TestWorld.Start("-labscavs-account-url", url);
        AccountClient client = AccountClient.Instance;
        var credentials = new AccountCredentials { username = "b" + Guid.NewGuid().ToString("N").Substring(0, 16), password = "secret-123" };
        client.StartCoroutine((IEnumerator)typeof(AccountClient).GetMethod("Request", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(client, new object[] { "/api/auth/register", credentials, true }));
        Assert.True(Wait(() => !client.Busy && client.LoggedIn), client.Notice);
        Assert.True(client.PrepareAdmission(out string error), error);
        return RoomJoinData.Payload("", create, "ARENA", CharacterStore.Current);
    }

    // The server claims the payload's ticket before it admits the player to the room.
    private static RoomMember Admit(byte[] payload)
    {
        NetworkManager server = NetworkManager.Singleton;
        ulong id = server.ConnectPeer(payload);
        Assert.True(Wait(() => server.ConnectedClientsIds.Contains(id)), server.PeerDisconnectReason(id));
        return server.ConnectedClients[id].PlayerObject.GetComponent<RoomMember>();
    }

    // Runs frames until the condition holds or the real time runs out: the stand-in answers on its own thread.
    private static bool Wait(Func<bool> condition, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            EngineLoop.RunFrame();
            Thread.Sleep(1);
        }
        return true;
    }
}
