// The player's "peer" lines: standing in for other players' machines on a host or server. A peer is an
// in-process client that the stand-in's NetworkManager connects with its own join payload (built by the game's
// RoomJoinData, with a fresh character named NAME, and the battle ticket that a signed-in client's payload carries),
// so the game's approval (TrainingSession.Approve: RoomDirectory.Reserve, or AccountAuthority's claim on a battle
// server) decides; its lobby choices, moves and attacks then run the RoomMember and NetworkPlayer calls that a client's
// buttons and keys make, on that peer's behalf (NetworkManager.ActAs), so the room sees that peer as the sender.
//   peer create NAME CODE [INVITE] [TICKET]  connects a peer that creates room CODE (INVITE: the server's invite,
//                                   default none, "-" for none before a TICKET; TICKET: from POST /api/battle/ticket)
//   peer join NAME CODE [INVITE] [TICKET]    connects a peer that joins room CODE
//   peer team NAME N                chooses team N (1 up to the number of members), as the lobby's team grid
//   peer color NAME N               chooses colour N (0-based, in the lobby's order), as the colour buttons
//   peer mode NAME MODE             the leader's mode buttons (a GameMode name: TrainingGround, Arena, Dungeon)
//   peer difficulty NAME N          the leader's dungeon difficulty buttons (0-based)
//   peer ready NAME [on|off]        gets ready (default on) or not, as 准备出发 / 取消准备
//   peer skip NAME                  skips the current skill learning, as 跳过
//   peer move NAME X Z FRAMES       holds the direction X,Z (world x and z, as W is 0 1) for FRAMES frames, then lets go
//   peer fire NAME TARGET           the primary attack with the mouse on TARGET: a peer's name, host (the host's own
//                                   player) or dummy (the room's dummy)
//   peer leave NAME                 the peer leaves (its connection ends, as 离开房间 does on its machine)
// Each prints one line: "peer NAME: ..." with the client id or the refusal reason, or the member's state after the call
// ("refused by the room" when the room rejected it); a move prints another when it lets go.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LabScavs;
using Unity.Netcode;
using UnityEngine;

public static class PeerLines
{
    // Peer names to their client ids and connections (null while the approval is pending); a later session's client
    // of the same id is another peer.
    private static readonly Dictionary<string, (ulong id, NetworkClient client)> s_Peers = new Dictionary<string, (ulong, NetworkClient)>(StringComparer.OrdinalIgnoreCase);
    // Directions held by peers and the frames left; sent again after each frame, as a client sends its keys.
    private static readonly Dictionary<string, (ulong id, NetworkPlayer player, Vector2 move, int frames)> s_Moves = new Dictionary<string, (ulong, NetworkPlayer, Vector2, int)>(StringComparer.OrdinalIgnoreCase);

    static PeerLines()
    {
        EngineHooks.AfterFrame += Hold;
    }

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
                Connect(manager, command == "create", name, words[3], words.Length > 4 && words[4] != "-" ? words[4] : "", words.Length > 5 ? words[5] : "");
                return 0;
            case "leave":
                if (!Connected(manager, name, out ulong leaving, out _)) return Say(name, "not connected");
                manager.DisconnectPeer(leaving);
                s_Peers.Remove(name);
                return Say(name, "left (client " + leaving + ")");
        }
        if (!Peer(manager, name, out ulong id, out RoomMember member)) return 0;
        NetworkPlayer player = member.GetComponent<NetworkPlayer>();
        int number = 0;
        bool on = true;
        GameMode mode = default;
        float x = 0, z = 0;
        NetworkObject target = null;
        switch (command)
        {
            case "team":
            case "color":
            case "difficulty":
                if (words.Length < 4 || !int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return Usage();
                break;
            case "mode":
                if (words.Length < 4 || !Enum.TryParse(words[3], true, out mode)) return Usage();
                break;
            case "move":
                if (words.Length < 6 || !float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(words[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    || !int.TryParse(words[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 0) return Usage();
                break;
            case "fire":
                if (words.Length < 4) return Usage();
                target = Target(manager, member, words[3]);
                if (target == null) return Say(name, "no " + words[3] + " to aim at");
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
        int rejected = member.RejectedRequests, attacks = player.AcceptedAttacks, refused = player.RejectedAttacks;
        NetworkManager.ActAs(id, () =>
        {
            switch (command)
            {
                case "team": member.Choose(number, member.ColorIndex); break;
                case "color": member.Choose(member.Team, number); break;
                case "mode": member.ChooseMode(mode); break;
                case "difficulty": member.ChooseDungeonDifficulty(number); break;
                case "ready": member.SetReady(on); break;
                case "skip": member.SkipSkills(); break;
                case "move": player.SubmitMovement(number > 0 ? new Vector2(x, z) : Vector2.zero, new Vector2(x, z)); break;
                // As NetworkPlayer.PollPrimaryAttack sends it: a directed weapon names the body under the mouse.
                case "fire":
                    if (player.DirectedAttack) player.FireDirected(target.transform.position, target.NetworkObjectId);
                    else player.FireAt(target.transform.position);
                    break;
            }
        });
        if (command == "move")
        {
            if (number > 0) s_Moves[name] = (id, player, new Vector2(x, z), number);
            else s_Moves.Remove(name);
            Say(name, (number > 0 ? "moving " + x.ToString(CultureInfo.InvariantCulture) + "," + z.ToString(CultureInfo.InvariantCulture) + " for " + number + " frames" : "stopped") + " from " + Position(player));
            return number;
        }
        if (command == "fire")
            return Say(name, (player.AcceptedAttacks != attacks ? "attack accepted" : player.RejectedAttacks != refused ? "attack refused" : "no attack sent")
                + " at " + words[3] + " " + Position(target) + ", its health " + Health(target) + "; " + State(member));
        return Say(name, (member.RejectedRequests != rejected ? "refused by the room; " : "") + State(member));
    }

    // After each frame: an approval that was pending says how it ended; the held directions are sent again, and a move
    // whose frames are over sends a stop.
    private static void Hold()
    {
        NetworkManager manager = NetworkManager.Singleton;
        foreach (var (name, peer) in new List<KeyValuePair<string, (ulong id, NetworkClient client)>>(s_Peers))
        {
            if (peer.client != null || manager == null) continue;
            string reason = manager.PeerDisconnectReason(peer.id);
            if (reason != null)
            {
                s_Peers.Remove(name);
                Say(name, "refused: " + reason);
            }
            else if (Connected(manager, name, out _, out NetworkClient client))
                Say(name, "admitted as client " + peer.id + (client.PlayerObject?.GetComponent<RoomMember>() is RoomMember member ? "; " + State(member) : ""));
        }
        foreach (var (name, held) in new List<KeyValuePair<string, (ulong id, NetworkPlayer player, Vector2 move, int frames)>>(s_Moves))
        {
            bool going = held.frames > 1 && held.player != null && manager != null && manager.ConnectedClients.ContainsKey(held.id);
            if (going) s_Moves[name] = (held.id, held.player, held.move, held.frames - 1);
            else s_Moves.Remove(name);
            if (held.player == null || !held.player.IsSpawned) continue;
            NetworkManager.ActAs(held.id, () => held.player.SubmitMovement(going ? held.move : Vector2.zero, held.move));
            if (!going) Say(name, "stopped at " + Position(held.player));
        }
    }

    // What a "fire" line aims at: another peer's player, the host's own player, or the room's dummy.
    private static NetworkObject Target(NetworkManager manager, RoomMember member, string target)
    {
        if (target.Equals("dummy", StringComparison.OrdinalIgnoreCase)) return member.Room.Dummy?.NetworkObject;
        if (target.Equals("host", StringComparison.OrdinalIgnoreCase))
            return manager.IsHost ? manager.LocalClient?.PlayerObject : null;
        return Connected(manager, target, out _, out NetworkClient client) ? client.PlayerObject : null;
    }

    private static string Health(NetworkObject target) =>
        (target.GetComponent<RoomMember>()?.Health ?? target.GetComponent<TrainingDummy>()?.Health ?? 0).ToString(CultureInfo.InvariantCulture);

    private static string Position(Component body) =>
        string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", body.transform.position.x, body.transform.position.z);

    // Connects a peer with the payload a client of that name would send, and reports the approval's outcome.
    private static void Connect(NetworkManager manager, bool create, string name, string code, string invite, string ticket)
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
            payload = RoomJoinData.Payload(invite, create, code, CharacterInstances.Upgrade(character, CharacterBalance.Current), ticket);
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
        return "client " + member.OwnerClientId + ", team " + member.Team + ", colour " + member.ColorIndex + ", at " + Position(member)
            + (member.Ready ? ", ready" : ", not ready") + (member.IsLeader ? ", leader" : "")
            + (room == null ? "" : "; room " + room.Code + " " + GameModes.Name(room.Mode)
                + (room.Mode == GameMode.Dungeon ? " difficulty " + room.DungeonDifficultyIndex : "") + " " + room.Phase + ", " + room.Members.Length + " members"
                + (room.Mode == GameMode.Arena && room.Phase != RoomPhase.Lobby ? ", round " + room.Round + ", wins " + string.Join("-", room.Members.Select(m => m.Team).Distinct().OrderBy(t => t).Select(room.Wins))
                    + (room.ArenaComplete ? ", series over, rewards " + room.ArenaRewardsState : "") : ""));
    }

    private static int Say(string name, string text)
    {
        Console.Out.WriteLine("peer " + name + ": " + text);
        Console.Out.Flush();
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: peer create|join NAME CODE [INVITE|-] [TICKET] | peer team|color|difficulty NAME N | peer mode NAME MODE"
            + " | peer ready NAME [on|off] | peer skip NAME | peer move NAME X Z FRAMES | peer fire NAME PEER|host|dummy | peer leave NAME");
        return 0;
    }
}
