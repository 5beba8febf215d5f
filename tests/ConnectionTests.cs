/*
 * Checks PlaytestConnection's two gates for joining: approval of a join payload against the
 * server's invite and the room's size, and parsing of a server address into an endpoint. An invite
 * padded with spaces still passes. Unencrypted addresses pass only for loopback.
 */
using LabScavs;
using Xunit;

public class ConnectionTests
{
    [Fact]
    public void ApprovalChecksTheInviteBeforeTheRoomsCapacity()
    {
        Assert.True(PlaytestConnection.Approve(PlaytestConnection.Payload(" TEST "), "TEST", 1, 8, out string reason));
        // The room is at 8 of 8 here, yet the reason given is the invite, so the invite is checked
        // before capacity.
        Assert.False(PlaytestConnection.Approve(PlaytestConnection.Payload("OTHER"), "TEST", 8, 8, out reason));
        Assert.Equal("Wrong invite code or incompatible client.", reason);
        Assert.False(PlaytestConnection.Approve(PlaytestConnection.Payload("TEST"), "TEST", 8, 8, out reason));
        Assert.Equal("Training room is full.", reason);
    }

    [Fact]
    public void PlainWebSocketsAreOnlyAllowedOnLoopback()
    {
        // An https address comes back with the wss scheme, and port 7777 is kept.
        Assert.True(PlaytestConnection.TryEndpoint("https://example.org:7777/room", out var endpoint, out _));
        Assert.Equal("wss", endpoint.Scheme);
        Assert.Equal(7777, endpoint.Port);
        Assert.True(PlaytestConnection.TryEndpoint("ws://127.0.0.1:7777/", out _, out _));
        Assert.False(PlaytestConnection.TryEndpoint("ws://example.org:7777/", out _, out string error));
        Assert.Equal("Internet connections require WSS (encrypted).", error);
    }
}
