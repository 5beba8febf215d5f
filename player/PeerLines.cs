// The player's "peer" lines: standing in for other players' machines on a host or server. A peer is an
// in-process client that the stand-in's NetworkManager connects with its own join payload (built by the game's
// RoomJoinData, with a fresh character named NAME), so the game's approval (TrainingSession.Approve,
// RoomDirectory.Reserve) decides; its lobby choices then run the RoomMember calls that a client's lobby
// buttons make, on that peer's behalf (NetworkManager.ActAs), so the room sees that peer as the sender.
//   peer create NAME CODE [INVITE]  connects a peer that creates room CODE (INVITE: the server's invite, default none)
//   peer join NAME CODE [INVITE]    connects a peer that joins room CODE
//   peer team NAME N                chooses team N (1 up to the number of members), as the lobby's team grid
//   peer color NAME N               chooses colour N (0-based, in the lobby's order), as the colour buttons
//   peer ready NAME [on|off]        gets ready (default on) or not, as 准备出发 / 取消准备
//   peer skip NAME                  skips the current skill learning, as 跳过
//   peer leave NAME                 the peer leaves (its connection ends, as 离开房间 does on its machine)
// Each prints one line: "peer NAME: ..." with the client id or the refusal reason, or the member's state after the call
// ("refused by the room" when the room rejected it).
using System;
using System.Collections.Generic;
using System.Globalization;
using LabScavs;
using Unity.Netcode;

public static class PeerLines
{
    // Peer names to their client ids and connections (null while the approval is pending); a later session's client
    // of the same id is another peer.
    private static readonly Dictionary<string, (ulong id, NetworkClient client)> s_Peers = new Dictionary<string, (ulong, NetworkClient)>(StringComparer.OrdinalIgnoreCase);

    // Handles one "peer" line, split into words; returns the number of frames to run before the next line (0: at once).
    public static int Handle(string[] words)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (words.Length < 3) return Usage();
        string command = words[1].ToLowerInvariant();
        string name = words[2];
        if (manager == null || !manager.IsServer || !manager.IsListening)
            return Say(name, "peers connect only to a running host or server");
        switch (command)
        {
            case "create":
            case "join":
                if (words.Length < 4) return Usage();
                Connect(manager, command == "create", name, words[3], words.Length > 4 ? words[4] : "");
                return 0;
            case "leave":
                if (!Connected(manager, name, out ulong leaving, out _)) return Say(name, "not connected");
                manager.DisconnectPeer(leaving);
                s_Peers.Remove(name);
                return Say(name, "left (client " + leaving + ")");
        }
        if (!Peer(manager, name, out ulong id, out RoomMember member)) return 0;
        int number = 0;
        bool on = true;
        switch (command)
        {
            case "team":
            case "color":
                if (words.Length < 4 || !int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return Usage();
                break;
            case "ready":
                if (words.Length > 3 && words[3] != "on" && words[3] != "off") return Usage();
                on = words.Length < 4 || words[3] == "on";
                break;
            case "skip":
                break;
            default:
                return Usage();
        }
        int rejected = member.RejectedRequests;
        NetworkManager.ActAs(id, () =>
        {
            switch (command)
            {
                case "team": member.Choose(number, member.ColorIndex); break;
                case "color": member.Choose(member.Team, number); break;
                case "ready": member.SetReady(on); break;
                case "skip": member.SkipSkills(); break;
            }
        });
        return Say(name, (member.RejectedRequests != rejected ? "refused by the room; " : "") + State(member));
    }

    // Connects a peer with the payload a client of that name would send, and reports the approval's outcome.
    private static void Connect(NetworkManager manager, bool create, string name, string code, string invite)
    {
        if (Connected(manager, name, out ulong old, out _))
        {
            Say(name, "already connected as client " + old);
            return;
        }
        CharacterProfile character = CharacterRules.NewProfile(CharacterBalance.Current);
        character.name = name;
        byte[] payload;
        try
        {
            payload = RoomJoinData.Payload(invite, create, code, CharacterInstances.Upgrade(character, CharacterBalance.Current));
        }
        catch (ArgumentException e)
        {
            Say(name, "no valid character: " + e.Message);
            return;
        }
        ulong id = manager.ConnectPeer(payload);
        string reason = manager.PeerDisconnectReason(id);
        if (reason != null)
        {
            Say(name, "refused: " + reason);
            return;
        }
        s_Peers[name] = (id, manager.ConnectedClients.TryGetValue(id, out NetworkClient client) ? client : null);
        if (client == null)
        {
            Say(name, "waiting for approval as client " + id);
            return;
        }
        RoomMember member = client.PlayerObject?.GetComponent<RoomMember>();
        Say(name, (create ? "created" : "joined") + " room " + RoomJoinData.Normalize(code) + " as client " + id + (member != null ? "; " + State(member) : ""));
    }

    // The connected peer of that name and its member, or false with the reason printed.
    private static bool Peer(NetworkManager manager, string name, out ulong id, out RoomMember member)
    {
        member = null;
        if (!Connected(manager, name, out id, out NetworkClient client))
        {
            string reason = s_Peers.ContainsKey(name) ? manager.PeerDisconnectReason(id) : null;
            Say(name, reason != null ? "refused: " + reason : "not connected");
            return false;
        }
        member = client.PlayerObject?.GetComponent<RoomMember>();
        if (member != null && member.Room != null) return true;
        Say(name, "client " + id + " has no room member");
        return false;
    }

    // Whether the peer of that name is connected in this session (a pending approval that has since passed counts).
    private static bool Connected(NetworkManager manager, string name, out ulong id, out NetworkClient client)
    {
        client = null;
        if (!s_Peers.TryGetValue(name, out var peer)) { id = 0; return false; }
        id = peer.id;
        if (!manager.ConnectedClients.TryGetValue(id, out client) || (peer.client != null && peer.client != client)) return false;
        s_Peers[name] = (id, client);
        return true;
    }

    private static string State(RoomMember member)
    {
        NetworkRoom room = member.Room;
        return "client " + member.OwnerClientId + ", team " + member.Team + ", colour " + member.ColorIndex
            + (member.Ready ? ", ready" : ", not ready") + (member.IsLeader ? ", leader" : "")
            + (room == null ? "" : "; room " + room.Code + " " + GameModes.Name(room.Mode)
                + (room.Mode == GameMode.Dungeon ? " difficulty " + room.DungeonDifficultyIndex : "") + " " + room.Phase + ", " + room.Members.Length + " members");
    }

    private static int Say(string name, string text)
    {
        Console.Out.WriteLine("peer " + name + ": " + text);
        Console.Out.Flush();
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: peer create|join NAME CODE [INVITE] | peer team|color NAME N | peer ready NAME [on|off] | peer skip NAME | peer leave NAME");
        return 0;
    }
}
