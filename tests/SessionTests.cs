/*
 * Starts the game through TestWorld with different command-line flags and checks where each start
 * leads: the main menu, a dedicated server, a client that cannot reach its server, and the graybox
 * playground's keys. SessionDataTests breaks the shared balance file and its static cache, then
 * restores both in a finally block. It depends on the tests running one at a time.
 */
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class SessionTests
{
    [Fact]
    public void ThePlayerStartsToTheMainMenu()
    {
        TrainingSession session = TestWorld.Start();
        Assert.True(session.CharacterDataReady, session.Status);
        foreach (string entry in new[] { "训练场", "黑锅寨", "角色与仓库", "商店", "创建房间", "加入房间" })
            Assert.NotNull(GuiScreen.Find("Button", entry));
        Assert.NotNull(GuiScreen.Find("TextField", "TEST"));
        Assert.False(NetworkManager.Singleton.IsListening);
    }

    [Fact]
    public void AServerStartsFromItsFlagsAndListens()
    {
        // A dedicated server is not a host, so it has no local player and draws no GUI controls.
        TrainingSession session = TestWorld.Start("-batchmode", "-labscavs-mode", "server");
        Assert.True(TestWorld.Until(() => NetworkManager.Singleton.IsListening));
        Assert.True(NetworkManager.Singleton.IsServer);
        Assert.False(NetworkManager.Singleton.IsHost);
        Assert.Empty(GuiScreen.Controls);
    }

    [Fact]
    public void AClientWithNoServerShowsTheFailure()
    {
        // Plain ws on loopback passes the endpoint check, so the status reports the missing server
        // rather than an address error.
        TrainingSession session = TestWorld.Start("-labscavs-mode", "client", "-labscavs-url", "ws://127.0.0.1:7777/");
        Assert.True(TestWorld.Until(() => session.Status.Contains("No server at 127.0.0.1:7777")), session.Status);
        Assert.False(NetworkManager.Singleton.IsListening);
    }

    [Fact]
    public void ThePlaygroundMovesThePlayerResetsItOnRAndQuitsOnEscape()
    {
        TestWorld.Start("-scene", "graybox");
        Assert.NotNull(GuiScreen.Find("Label", "3D movement playground"));
        PlayerMotor motor = Object.FindFirstObjectByType<PlayerMotor>();
        Vector3 spawn = motor.Tuning.spawnPosition;
        // Ten frames let the player settle on the ground. Holding W for 30 frames should then
        // carry it more than a metre along z.
        TestWorld.Frames(10);
        WindowInput.SetKey(Key.W, true);
        TestWorld.Frames(30);
        WindowInput.SetKey(Key.W, false);
        Assert.True(motor.transform.position.z > spawn.z + 1f, motor.transform.position.ToString());
        WindowInput.SetKey(Key.R, true);
        TestWorld.Frames(1);
        WindowInput.SetKey(Key.R, false);
        // R puts the player back exactly at the tuning's spawn position, compared without
        // tolerance.
        Assert.Equal(spawn, motor.transform.position);
        WindowInput.SetKey(Key.Escape, true);
        TestWorld.Frames(1);
        // Escape only sets the loop's quit request, with exit code 0. The test process keeps
        // running.
        Assert.True(EngineLoop.QuitRequested);
        Assert.Equal(0, EngineLoop.ExitCode);
    }
}

public class SessionDataTests
{
    [Fact]
    public void ADataFileThatFailsItsCheckShowsTheReasonInsteadOfTheMenu()
    {
        string path = CharacterBalance.FilePath, good = System.IO.File.ReadAllText(path);
        // The loaded balance sits in a private static field. It is cleared so the edited file is
        // read again, and the original object is put back afterward.
        var cache = typeof(CharacterBalance).GetField("current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        object loaded = cache.GetValue(null);
        try
        {
            cache.SetValue(null, null);
            // Renaming the key makes defenseConversionConstant missing, so the data check fails
            // and reports that field by name.
            System.IO.File.WriteAllText(path, good.Replace("\"defenseConversionConstant\"", "\"renamedConstant\""));
            TrainingSession session = TestWorld.Start();
            Assert.False(session.CharacterDataReady);
            Assert.Equal("Game data could not load: Missing or invalid defenseConversionConstant.", session.Status);
            Assert.NotNull(GuiScreen.Find("Label", session.Status));
            // The reason label replaces the menu, so none of its buttons are drawn.
            Assert.Null(GuiScreen.Find("Button", "训练场"));
        }
        finally
        {
            System.IO.File.WriteAllText(path, good);
            cache.SetValue(null, loaded);
        }
    }
}
