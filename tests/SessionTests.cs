using LabScavs;
using Unity.Netcode;
using UnityEngine;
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
        TrainingSession session = TestWorld.Start("-batchmode", "-labscavs-mode", "server");
        Assert.True(TestWorld.Until(() => NetworkManager.Singleton.IsListening));
        Assert.True(NetworkManager.Singleton.IsServer);
        Assert.False(NetworkManager.Singleton.IsHost);
        Assert.Empty(GuiScreen.Controls);
    }

    [Fact]
    public void AClientWithNoServerShowsTheFailure()
    {
        TrainingSession session = TestWorld.Start("-labscavs-mode", "client", "-labscavs-url", "ws://127.0.0.1:7777/");
        Assert.True(TestWorld.Until(() => session.Status.Contains("No server at 127.0.0.1:7777")), session.Status);
        Assert.False(NetworkManager.Singleton.IsListening);
    }
}
