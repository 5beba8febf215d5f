/*
 * Drives the game end to end against an in-process account server that one shared fixture starts
 * on a free loopback port and stops after the class's tests. Client tests start a game world
 * pointed at that server, sign in through the client's own request, and then check notices,
 * snapshots and files. Battle-server tests first build ticketed join payloads in a client world.
 * They then set environment variables, restart the world as a server, and connect peers with those
 * payloads. Each of these tests clears the variables in a finally block. Every wait pumps engine
 * frames against a real-time limit, because the server answers on its own thread.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AccountService;
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

// The account service stand-in, in-process on a free port, shared by the account tests. Every test makes its
// own accounts, so the order of the tests does not matter.
public sealed class AccountStandIn : IDisposable
{
    public const string Key = "account-tests-battle-service-key-0123456789";
    public AccountServer Server { get; }

    public AccountStandIn()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped again so the account server
        // can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = AccountServer.Start(port, Key);
    }

    /// <summary>
    /// xUnit disposes a class fixture once, after every test of the class, so one server serves
    /// them all.
    /// </summary>
    public void Dispose() => Server.Dispose();
}

public class AccountTests : IClassFixture<AccountStandIn>
{
    /// <summary>
    /// Every account these tests make uses this password, so tests can sign the same name in again
    /// later.
    /// </summary>
    private const string Password = "secret-123";
    private readonly string url;

    public AccountTests(AccountStandIn standIn)
    {
        url = standIn.Server.Url;
    }

    [Fact]
    public void ThePlayerRegistersLogsOutAndLogsInAgainOnTheLoginScreen()
    {
        // The account URL comes in as a command-line argument, as on a player's machine.
        TestWorld.Start("-labscavs-account-url", url);
        AccountClient client = AccountClient.Instance;
        Assert.NotNull(client);
        // No training-ground button is shown before an account is signed in.
        Assert.Null(GuiScreen.Find("Button", "训练场"));
        string name = NewName();

        TestWorld.Click("注册");
        // The username goes into a text field that is still empty.
        Press(GuiScreen.Find("TextField", ""));
        WindowInput.Type(name);
        TestWorld.Frames(1);
        // Both password fields get the same password. The list is copied first because the loop
        // runs frames, which may rebuild the screen's controls.
        foreach (GuiControl field in GuiScreen.Controls.Where(c => c.Kind == "PasswordField").ToArray())
        {
            Press(field);
            WindowInput.Type(Password);
            TestWorld.Frames(1);
        }
        TestWorld.Click("注册并登录");
        // The client's notice is the failure message, so a refused registration shows the server's
        // reason.
        Assert.True(Wait(() => client.LoggedIn), client.Notice);
        TestWorld.Frames(1);
        Assert.NotNull(GuiScreen.Find("Label", "账号 · " + name));
        Assert.NotNull(GuiScreen.Find("Button", "训练场"));

        // Logging out takes effect at once, with no wait, and shows the logged-out notice.
        TestWorld.Click("退出账号");
        Assert.False(client.LoggedIn);
        Assert.NotNull(GuiScreen.Find("Label", "已退出账号。"));

        // Only the password is typed again; the username check below shows the form kept the name.
        TestWorld.Click("登录");
        Press(GuiScreen.Find("PasswordField", ""));
        WindowInput.Type(Password);
        TestWorld.Frames(1);
        // More than one button reads 登录 here, so the last one drawn is pressed.
        Press(GuiScreen.Controls.Last(c => c.Kind == "Button" && c.Text == "登录"));
        Assert.True(Wait(() => client.LoggedIn), client.Notice);
        Assert.Equal(name, client.Snapshot.username);
        // The session is stored on disk in the world's folder, and later starts sign in with it.
        Assert.True(File.Exists(Path.Combine(TestWorld.Folder, "Online", "session.bin")));
    }

    [Fact]
    public void SigningInRefusesAWrongPasswordAndRestoresTheSessionAndTheServersAssets()
    {
        // A profile path in a fresh temp folder keeps the same sync file location across the
        // restarts below.
        string profile = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"), "character.json");
        AccountClient client = StartOnline(profile);
        string name = NewName();
        SignIn(client, "/api/auth/register", name, Password);
        Assert.True(client.LoggedIn, client.Notice);
        client.Logout();
        Assert.False(client.LoggedIn);
        Assert.Equal("已退出账号。", client.Notice);

        SignIn(client, "/api/auth/login", name, "wrong-password");
        Assert.False(client.LoggedIn);
        Assert.Equal("账号名或密码错误。", client.Notice);
        SignIn(client, "/api/auth/login", name, Password);
        Assert.True(client.LoggedIn, client.Notice);
        // The account id locates the sync file under the profile.
        string id = client.Snapshot.id;

        // The next start signs in with the stored session and checks the stored sync file.
        client = StartOnline(profile);
        Assert.True(Wait(() => client.LoggedIn), client.Notice);
        Assert.Equal(name, client.Snapshot.username);
        Assert.False(client.SyncTampered);

        // An altered sync file is kept aside and the server's assets come back.
        string sync = AccountSyncFile.PathFor(profile, id);
        File.WriteAllText(sync, "altered");
        client = StartOnline(profile);
        // The wait also covers Busy, because the restore of the server's assets runs after
        // sign-in.
        Assert.True(Wait(() => client.LoggedIn && !client.Busy), client.Notice);
        Assert.True(client.SyncTampered);
        Assert.Equal("检测到擅自修改的同步文件，已恢复服务器数据；异常文件已保留。", client.Notice);
        // Exactly one altered copy is kept beside the sync file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(sync), "*.tampered"));
        Assert.NotEqual("altered", File.ReadAllText(sync));
        client.Logout();
    }

    [Fact]
    public void TheCharacterIsSavedOnlineAgainstTheCurrentRevision()
    {
        AccountClient client = StartOnline();
        SignIn(client, "/api/auth/register", NewName(), Password);
        int revision = client.Snapshot.revision;
        // The edit is made on a copy, so the current profile changes only through the save.
        CharacterProfile edit = CharacterStore.Current.Copy();
        edit.name = "Tester";
        edit.attributes.strength--;
        edit.attributes.agility++;

        // Online, the store saves through the account, and the revision goes up.
        Assert.True(CharacterStore.Save(edit, out string error), error);
        Assert.True(client.Snapshot.revision > revision);
        Assert.Equal("Tester", CharacterStore.Current.name);
        Assert.Equal(edit.attributes.agility, CharacterStore.Current.attributes.agility);
        // No local character file is written while signed in.
        Assert.False(File.Exists(Path.Combine(TestWorld.Folder, "character.json")));

        // A save based on an older revision is refused with the service's message until the account is reloaded.
        edit.name = "Other";
        // Winding the local revision back makes the next save stale against the server's newer
        // revision.
        client.Snapshot.revision = revision;
        Assert.False(client.Save(edit, out error));
        Assert.Equal("角色已在别处更改，请重新载入后再保存。", error);
        // Reloading brings back the saved name and the current revision, so the same edit then
        // succeeds.
        Assert.True(client.Refresh(out error), error);
        Assert.Equal("Tester", CharacterStore.Current.name);
        Assert.True(client.Save(edit, out error), error);
        Assert.Equal("Other", CharacterStore.Current.name);
        client.Logout();
    }

    [Fact]
    public void ATimedOutRequestKeepsTheSessionAndShowsTheConnectionFailure()
    {
        AccountClient client = StartOnline();
        SignIn(client, "/api/auth/register", NewName(), Password);
        // 登录账号's call against a service that takes the connection and never answers: the game's 3 s timeout ends it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The real address is kept so the session can be tried again against it afterwards.
        string served = client.Settings.apiUrl;
        try
        {
            client.Settings.apiUrl = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            client.ReturnOnline();
            // The default ten-second wait outlasts the client's three-second timeout.
            Assert.True(Wait(() => !client.Busy), client.Notice);
            Assert.Equal("无法连接账号服务，请稍后重试；账号资产保留。", client.Notice);
        }
        finally { silent.Stop(); }

        // The stored session still signs in once the service answers.
        client.Settings.apiUrl = served;
        client.ReturnOnline();
        Assert.True(Wait(() => client.LoggedIn), client.Notice);
        client.Logout();
    }

    [Fact]
    public void JoiningARoomOnlineKeepsTheSavedConnectionForm()
    {
        string profile = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"), "character.json");
        // Example: ".../character.json" becomes ".../character.connection.json", beside the
        // profile.
        string path = Path.ChangeExtension(profile, "connection.json");
        // The folder must exist before the preferences are saved, since the game has not started
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Assert.True(new ConnectionPreferences { address = "wss://rooms.example.org:7777/", invite = "hunter2" }.Save(path));
        AccountClient client = StartOnline(profile);
        SignIn(client, "/api/auth/register", NewName(), Password);
        TestWorld.Frames(1);

        // Online the form holds the account's battle address; the user's own stays on disk.
        TestWorld.Click("加入房间");
        // Opening the form online leaves the user's saved values unchanged on disk.
        ConnectionPreferences saved = ConnectionPreferences.Load(path);
        Assert.Equal(("wss://rooms.example.org:7777/", "hunter2"), (saved.address, saved.invite));
        TestWorld.Click("取消连接");
        // Listening has to stop before the offline part opens the form again.
        Assert.True(TestWorld.Until(() => !NetworkManager.Singleton.IsListening, 5));

        // Signed out and playing offline, the form holds the user's own values again.
        client.Logout();
        client.EnterOffline();
        TestWorld.Frames(1);
        TestWorld.Click("加入房间");
        saved = ConnectionPreferences.Load(path);
        Assert.Equal(("wss://rooms.example.org:7777/", "hunter2"), (saved.address, saved.invite));
    }

    [Fact]
    public void TheShopBuysIntoTheWarehouseAndSellsFromIt()
    {
        AccountClient client = StartOnline();
        SignIn(client, "/api/auth/register", NewName(), Password);
        // The gold and inventory comparisons below hold only if the client replaces the snapshot's
        // character object with each answer instead of changing it in place.
        CharacterProfile before = client.Snapshot.character;
        // The shop route with no body only lists the offers.
        AccountShopResponse shelf = Shop(client, AccountShopPanel.ShopRoute, null, out string error, out _);
        Assert.True(shelf != null, error);
        // This is the cheapest offer the new account can afford; First throws if there is none.
        AccountShopOffer offer = shelf.shop.offers.Where(o => o.value <= before.gold).OrderBy(o => o.value).First();

        AccountShopResponse bought = Shop(client, AccountShopPanel.BuyRoute,
            new ShopChange { operationId = Guid.NewGuid().ToString("N"), offerId = offer.offerId }, out error, out _);
        Assert.True(bought != null, error);
        CharacterProfile after = client.Snapshot.character;
        Assert.Equal(before.gold - offer.value, after.gold);
        // The purchase adds exactly one instance id, the bought item.
        string item = after.inventoryInstances.Except(before.inventoryInstances).Single();
        Assert.DoesNotContain(bought.shop.offers, o => o.offerId == offer.offerId);

        AccountShopResponse sold = Shop(client, AccountShopPanel.SellRoute,
            new ShopChange { operationId = Guid.NewGuid().ToString("N"), instanceId = item }, out error, out _);
        Assert.True(sold != null, error);
        Assert.True(client.Snapshot.character.gold > after.gold);
        Assert.DoesNotContain(client.Snapshot.character.instances, i => i.instanceId == item);

        // Equipped gear is not for sale: the refusal is final and changes nothing.
        int gold = client.Snapshot.character.gold;
        // The equipped weapon's instance is offered for sale.
        Assert.Null(Shop(client, AccountShopPanel.SellRoute,
            new ShopChange { operationId = Guid.NewGuid().ToString("N"), instanceId = client.Snapshot.character.weaponInstance },
            out error, out bool uncertain));
        Assert.Equal("只能出售仓库中的装备；已装备的需先卸下。", error);
        // Uncertain is false, so the refusal is final rather than a failed request that might have
        // gone through.
        Assert.False(uncertain);
        Assert.Equal(gold, client.Snapshot.character.gold);
        client.Logout();
    }

    [Fact]
    public void TheTrainingGroundGetsATicketBeforeItConnectsOnline()
    {
        AccountClient client = StartOnline();
        SignIn(client, "/api/auth/register", NewName(), Password);
        TestWorld.Frames(1);
        // The session is looked up before the click, so its status can be read afterwards.
        TrainingSession session = UnityEngine.Object.FindFirstObjectByType<TrainingSession>();

        TestWorld.Click("训练场");
        // The ticket must be exactly 43 characters from the URL-safe base64 alphabet.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", AccountClient.Ticket);
        // The ticket travels in the connection data the client sends.
        Assert.True(RoomJoinData.TryTicket(NetworkManager.Singleton.NetworkConfig.ConnectionData, out string sent));
        Assert.Equal(AccountClient.Ticket, sent);
        // The stand-in has no wire to a battle server.
        Assert.True(TestWorld.Until(() => session.Status.Contains("No server at 127.0.0.1:18801")), session.Status);

        // Offline play needs no ticket.
        client.EnterOffline();
        // Going offline clears the ticket, and preparing admission offline sets none.
        Assert.Equal("", AccountClient.Ticket);
        Assert.True(client.PrepareAdmission(out string error), error);
        Assert.Equal("", AccountClient.Ticket);
    }

    [Fact]
    public void ABattleServerAdmitsATicketThroughAClaimAndReleasesTheLeaseOnDisconnect()
    {
        string name = NewName();
        // The payload is built in a client world before the server starts, because starting the
        // server restarts the world; the ticket stays valid on the account service.
        byte[] join = JoinWithTicket(name, "ROOM1");
        try
        {
            StartBattleServer();
            NetworkManager server = NetworkManager.Singleton;
            // A payload built without a character profile is refused with the sign-in message.
            Assert.Equal("请登录账号后重新进入。", Refusal(server.ConnectPeer(RoomJoinData.Payload("", true, "ROOM0"))));

            // The reason the peer was disconnected becomes the failure message if it is not
            // admitted.
            ulong player = server.ConnectPeer(join);
            Assert.True(Wait(() => server.ConnectedClientsIds.Contains(player)), server.PeerDisconnectReason(player));
            // A ticket is spent by its claim.
            Assert.Equal("入场凭证无效或已使用，请重新进入。", Refusal(server.ConnectPeer(join)));

            // Disconnecting the player releases the account's lease.
            server.DisconnectPeer(player);
        }
        finally { ClearServerSettings(); }

        // The lease is gone, so the account may get a ticket for its next battle.
        AccountClient client = StartOnline();
        SignIn(client, "/api/auth/login", name, Password);
        Assert.True(client.PrepareAdmission(out string error), error);
        client.Logout();
    }

    [Fact]
    public void ABattleServerReleasesTheLeasesOfItsLastRunWhenItStartsAndWritesMetrics()
    {
        string name = NewName();
        // The server below is replaced by the next world start while this player is still
        // connected.
        byte[] join = JoinWithTicket(name, "ROOM1");
        try
        {
            StartBattleServer();
            ulong player = NetworkManager.Singleton.ConnectPeer(join);
            Assert.True(Wait(() => NetworkManager.Singleton.ConnectedClientsIds.Contains(player)), NetworkManager.Singleton.PeerDisconnectReason(player));
        }
        finally { ClearServerSettings(); }

        // The server stopped without its player leaving: the account stays locked.
        AccountClient client = StartOnline();
        SignIn(client, "/api/auth/login", name, Password);
        Assert.False(client.PrepareAdmission(out string error));
        Assert.Equal("账号正在对局中，资产已锁定。", error);

        string metrics = Path.Combine(TestWorld.Folder, "metrics.json");
        try
        {
            // The path must be set before the server starts.
            Environment.SetEnvironmentVariable("LABSCAVS_BATTLE_METRICS_PATH", metrics);
            // This second server run releases the leases of the first run.
            StartBattleServer();
            // A sample covers ten seconds of real time.
            Assert.True(Wait(() => File.Exists(metrics), 20, 20));
            Assert.Contains("\"frames\"", File.ReadAllText(metrics));
        }
        finally { ClearServerSettings(); }

        client = StartOnline();
        SignIn(client, "/api/auth/login", name, Password);
        Assert.True(client.PrepareAdmission(out error), error);
        client.Logout();
    }

    [Fact]
    public void ABattleServerWithoutATrustedKeyDoesNotStart()
    {
        try
        {
            Environment.SetEnvironmentVariable("LABSCAVS_ACCOUNT_INTERNAL_URL", url);
            // This key is refused, so the server must not start.
            Environment.SetEnvironmentVariable("LABSCAVS_BATTLE_SERVICE_KEY", "short");
            TrainingSession session = TestWorld.Start("-batchmode", "-labscavs-mode", "server");
            TestWorld.Frames(5);
            Assert.Equal("Account authority failed: 可信战斗身份未配置。", session.Status);
            Assert.Null(AccountAuthority.Current);
            Assert.False(NetworkManager.Singleton.IsListening);
        }
        finally { ClearServerSettings(); }
    }

    [Serializable]
    private sealed class ShopChange
    {
        /// <summary>
        /// A field not used by a request defaults to an empty string.
        /// </summary>
        public string operationId, offerId = "", instanceId = "";
    }

    /// <summary>
    /// Example: "t" followed by the first 16 hex digits of a new GUID, 17 characters, giving a
    /// fresh name on each call.
    /// </summary>
    private static string NewName() => "t" + Guid.NewGuid().ToString("N").Substring(0, 16);

    // Starts the game as the player does against the stand-in; with a profile path, that one instead of a fresh one.
    private AccountClient StartOnline(string profile = null)
    {
        if (profile == null) TestWorld.Start("-labscavs-account-url", url);
        else TestWorld.Start("-labscavs-account-url", url, "-labscavs-character-profile", profile);
        Assert.NotNull(AccountClient.Instance);
        return AccountClient.Instance;
    }

    // Runs the client's own request that its login screen's button starts, and waits for the answer.
    private static void SignIn(AccountClient client, string route, string name, string password)
    {
        // The client's private Request method is called by reflection with a route, credentials
        // and true. Renaming it or changing its parameters breaks every sign-in here.
        MethodInfo request = typeof(AccountClient).GetMethod("Request", BindingFlags.Instance | BindingFlags.NonPublic);
        client.StartCoroutine((IEnumerator)request.Invoke(client,
            new object[] { route, new AccountCredentials { username = name, password = password }, true }));
        // Busy clears once the request has finished, whether it succeeded or failed.
        Assert.True(Wait(() => !client.Busy), client.Notice);
    }

    /// <summary>
    /// Turns the callback-based shop request into a call that returns the response once the
    /// callback has run.
    /// </summary>
    private static AccountShopResponse Shop(AccountClient client, string route, object body, out string error, out bool uncertain)
    {
        AccountShopResponse answer = null;
        string failure = null;
        bool unsure = false, done = false;
        client.ShopRequest(route, body, (response, message, maybe) => { answer = response; failure = message; unsure = maybe; done = true; });
        // The callback must arrive within the default ten seconds.
        Assert.True(Wait(() => done));
        error = failure;
        uncertain = unsure;
        return answer;
    }

    [Fact]
    public void AnArenaOfTwoTicketedPlayersIsStartedAndSettledThroughTheAccountService()
    {
        // Alice's payload creates the arena room and Bob's joins it; both are built before the
        // server starts.
        byte[] alice = JoinWithTicket(NewName(), "ARENA"), bob = JoinWithTicket(NewName(), "ARENA", false);
        try
        {
            StartBattleServer();
            RoomMember leader = Admit(alice), other = Admit(bob);
            NetworkRoom room = leader.Room;
            Assert.Same(room, other.Room);

            // ActAs makes each call as if it came from that member's client.
            NetworkManager.ActAs(leader.OwnerClientId, () => leader.ChooseMode(GameMode.Arena));
            NetworkManager.ActAs(other.OwnerClientId, () => other.Choose(2, other.ColorIndex));
            foreach (RoomMember member in new[] { leader, other }) NetworkManager.ActAs(member.OwnerClientId, () => member.SetReady(true));
            // Leaving the lobby means the match started; StartError explains a refused start.
            Assert.True(Wait(() => room.Phase != RoomPhase.Lobby), room.StartError);
            Assert.Equal(ArenaRewardState.Registered, room.ArenaRewardsState);
            // On each pumped frame, members still choosing skills skip them. In combat the leader
            // deals 100000 damage to the other player at the room's current epoch, so every round
            // goes to the leader's side until settlement, within 60 seconds.
            Assert.True(Wait(() =>
            {
                if (room.Phase == RoomPhase.SkillSelection)
                    foreach (RoomMember member in new[] { leader, other })
                        if (!member.SelectionComplete) NetworkManager.ActAs(member.OwnerClientId, member.SkipSkills);
                if (room.Phase == RoomPhase.Combat) other.ApplyServerDamage(leader, new DamageResult(100000), room.Epoch, true);
                return room.ArenaRewardsState == ArenaRewardState.Settled;
            }, 60), room.Phase + " round " + room.Round + " wins " + room.Wins(1) + "-" + room.Wins(2) + " " + room.ArenaRewardsState);
            Assert.Equal(1, room.ArenaFinalResult.winnerTeam);
            // The reward list's gold, in its order, is 50 then 20.
            Assert.Equal(new[] { 50, 20 }, room.ArenaRewards.players.Select(p => p.gold).ToArray());
        }
        finally { ClearServerSettings(); }
    }

    // Registers a player and builds the game's join payload for a new room (or to join one), holding a fresh battle ticket.
    private byte[] JoinWithTicket(string name, string room, bool create = true)
    {
        AccountClient client = StartOnline();
        SignIn(client, "/api/auth/register", name, Password);
        // Preparing admission fetches the battle ticket that the payload then carries.
        Assert.True(client.PrepareAdmission(out string error), error);
        return RoomJoinData.Payload("", create, room, CharacterStore.Current);
    }

    // The server claims the payload's ticket before it admits the player to the room.
    private static RoomMember Admit(byte[] payload)
    {
        NetworkManager server = NetworkManager.Singleton;
        ulong id = server.ConnectPeer(payload);
        // A player is admitted once its id shows among the connected clients.
        Assert.True(Wait(() => server.ConnectedClientsIds.Contains(id)), server.PeerDisconnectReason(id));
        return server.ConnectedClients[id].PlayerObject.GetComponent<RoomMember>();
    }

    private void StartBattleServer()
    {
        // The variables must be set before the world starts, because the server reads them when it
        // starts.
        Environment.SetEnvironmentVariable("LABSCAVS_ACCOUNT_INTERNAL_URL", url);
        Environment.SetEnvironmentVariable("LABSCAVS_BATTLE_SERVICE_KEY", AccountStandIn.Key);
        TrainingSession session = TestWorld.Start("-batchmode", "-labscavs-mode", "server");
        Assert.NotNull(AccountAuthority.Current);
        Assert.True(TestWorld.Until(() => NetworkManager.Singleton.IsListening), session.Status);
    }

    private static void ClearServerSettings()
    {
        // Setting a variable to null removes it from the process.
        Environment.SetEnvironmentVariable("LABSCAVS_ACCOUNT_INTERNAL_URL", null);
        Environment.SetEnvironmentVariable("LABSCAVS_BATTLE_SERVICE_KEY", null);
        Environment.SetEnvironmentVariable("LABSCAVS_BATTLE_METRICS_PATH", null);
    }

    private static string Refusal(ulong peer)
    {
        // A refused peer gets a disconnect reason and never appears among the connected clients.
        Assert.True(Wait(() => NetworkManager.Singleton.PeerDisconnectReason(peer) != null));
        Assert.DoesNotContain(peer, NetworkManager.Singleton.ConnectedClientsIds);
        return NetworkManager.Singleton.PeerDisconnectReason(peer);
    }

    // Runs frames until the condition holds or the real time runs out: the stand-in answers on its own thread.
    private static bool Wait(Func<bool> condition, double seconds = 10, int pause = 1)
    {
        // The condition is checked first, so a condition that already holds returns without
        // running a frame.
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // The limit is checked only after the condition fails; with the defaults, that is 10
            // seconds of frames 1 ms apart.
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            // Running frames lets coroutines and callbacks finish; the sleep gives the server's
            // thread time to answer.
            EngineLoop.RunFrame();
            Thread.Sleep(pause);
        }
        return true;
    }

    // Clicks a drawn control, as a player's click does.
    private static void Press(GuiControl control)
    {
        Assert.NotNull(control);
        TestWorld.ClickAt(control.Center);
    }
}
