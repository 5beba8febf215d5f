using System.IO;
using System.Text.Json;
using LabScavs;
using Xunit;

// The lobby probe as a harness drives it: a host with the probe on, commands written to its command file one at a
// time, each answered by a response snapshot that carries the command's id.
public class ProbeTests
{
    static string folder;

    [Fact]
    public void CommandsFromTheFileMoveAttackAndCastThroughTheGame()
    {
        folder = Path.Combine(Path.GetTempPath(), "game-tests", "lobby-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        TestWorld.Start("-labscavs-lobby-smoke", folder, "-labscavs-mode", "host");
        Assert.True(TestWorld.Until(() => File.Exists(Path.Combine(folder, "peer-ready.json")), 3000), "the probe never reported ready");

        JsonElement ready = Run(1, "{\"id\":1,\"action\":\"ready\",\"ready\":true,\"settle\":1.0}");
        Assert.Equal("Combat", ready.GetProperty("phase").GetString());
        JsonElement start = Self(ready).GetProperty("position");

        JsonElement moved = Run(2, "{\"id\":2,\"action\":\"move\",\"x\":1,\"z\":0,\"duration\":0.5}");
        Assert.True(moved.GetProperty("strideDistance").GetSingle() > 0.5f);
        Assert.True(Self(moved).GetProperty("position").GetProperty("x").GetSingle() > start.GetProperty("x").GetSingle() + 0.5f);
        Assert.NotEmpty(moved.GetProperty("motionSamples").EnumerateArray());

        JsonElement attacked = Run(3, "{\"id\":3,\"action\":\"attack\",\"x\":0,\"z\":0,\"count\":1}");
        Assert.Equal(1, Self(attacked).GetProperty("attacks").GetInt32());

        // No skill is learned yet, so the server refuses the cast and counts it.
        JsonElement cast = Run(4, "{\"id\":4,\"action\":\"cast\",\"skill\":\"warrior.shield-wall\"}");
        Assert.Equal(0, Self(cast).GetProperty("casts").GetInt32());
        Assert.Equal(1, Self(cast).GetProperty("castRejected").GetInt32());

        Run(5, "{\"id\":5,\"action\":\"no-such-action\"}");
        using (JsonDocument failed = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "peer-failed.json"))))
            Assert.Equal("Unknown action no-such-action", failed.RootElement.GetProperty("error").GetString());
    }

    // Writes the command file and runs frames until the response for this id is in place.
    static JsonElement Run(int id, string command)
    {
        string path = Path.Combine(folder, "peer-command.json");
        File.WriteAllText(path + ".tmp", command);
        File.Move(path + ".tmp", path, true);
        string response = Path.Combine(folder, "peer-response.json");
        JsonElement result = default;
        Assert.True(TestWorld.Until(() =>
        {
            if (!File.Exists(response)) return false;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(response));
            if (document.RootElement.GetProperty("command").GetInt32() != id) return false;
            result = document.RootElement.Clone();
            return true;
        }, 3000), "no response to command " + id);
        return result;
    }

    static JsonElement Self(JsonElement snapshot)
    {
        ulong self = snapshot.GetProperty("self").GetUInt64();
        foreach (JsonElement peer in snapshot.GetProperty("peers").EnumerateArray())
            if (peer.GetProperty("id").GetUInt64() == self) return peer;
        throw new Xunit.Sdk.XunitException("the local player is not in the snapshot");
    }
}
