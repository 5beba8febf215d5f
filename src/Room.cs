/*
 * Builds and checks the handshake payload a client sends to create or join a room, and holds the
 * mode names and team and phase rules that room code relies on. The client calls Payload, and the
 * server runs Parse, which checks the size and field shape, approves the version tag and invite
 * through PlaytestConnection, then decodes and validates the character sent as base64 JSON.
 * TryTicket reads only the account ticket from the same payload. In debug builds, when an
 * environment variable names an output file, RoomMotionProbe records one sample per frame during
 * arena combat and writes a CSV after 25 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs {
public static class RoomJoinData {
    /// <summary>
    /// Parse rejects anything above 65,536 bytes before decoding it; Payload itself does not check
    /// this limit.
    /// </summary>
    public const int MaximumPayloadBytes = 64 * 1024;
    /// <summary>
    /// Lowercase letters fail this check, so codes should go through Normalize first: " ab-1 "
    /// becomes "AB-1", which passes.
    /// </summary>
    public static bool ValidCode(string room) { return room != null && Regex.IsMatch(room, "^[A-Z0-9_-]{1,12}$"); }
    public static string Normalize(string room) { return (room ?? "").Trim().ToUpperInvariant(); }
    /// <summary>
    /// Produces five '|'-separated fields: version tag, trimmed invite, "create" or "join",
    /// normalized room, and base64 JSON of the request; the base64 alphabet contains no '|', so the
    /// last field stays whole.
    /// </summary>
    public static byte[] Payload(string invite, bool create, string room, CharacterProfile profile = null, string ticket = null) {
        var request = new CharacterRequest { balance = CharacterBalance.Fingerprint, character = CharacterInstances.Session(profile ?? CharacterRules.NewProfile(CharacterBalance.Current)), ticket = ticket ?? AccountClient.Ticket };
        string character = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonUtility.ToJson(request)));
        return Encoding.UTF8.GetBytes("LabScavs-playtest-1|" + (invite ?? "").Trim() + "|" + (create ? "create" : "join") + "|" + Normalize(room) + "|" + character);
    }
    public static bool Parse(byte[] payload, string invite, out bool create, out string room, out string error) {
        return Parse(payload, invite, out create, out room, out CharacterProfile _, out error);
    }
    /// <summary>
    /// If anything throws (missing field, bad base64, bad JSON), it returns false and the ticket
    /// stays empty; otherwise the ticket must be exactly 43 characters from [A-Za-z0-9_-].
    /// </summary>
    public static bool TryTicket(byte[] payload, out string ticket) {
        ticket = "";
        try {
            string[] parts = Encoding.UTF8.GetString(payload).Split('|');
            CharacterRequest request = JsonUtility.FromJson<CharacterRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(parts[4])));
            ticket = request.ticket;
            return ticket != null && Regex.IsMatch(ticket, "^[A-Za-z0-9_-]{43}$");
        } catch (Exception) { return false; }
    }
    /// <summary>
    /// The error starts as the generic message, so every early return carries it; the outputs are
    /// set only on the final success line.
    /// </summary>
    public static bool Parse(byte[] payload, string invite, out bool create, out string room, out CharacterProfile character, out string error) {
        create = false; room = ""; character = null; error = "Invalid room request or incompatible client.";
        if (payload == null || payload.Length > MaximumPayloadBytes) return false;
        string[] parts = Encoding.UTF8.GetString(payload).Split('|');
        // The room code is checked exactly as sent, with no normalization here, so it relies on
        // Payload having normalized it.
        if (parts.Length != 5 || (parts[2] != "create" && parts[2] != "join") || !ValidCode(parts[3])) return false;
        // Only the version tag and invite are joined back together for approval; the character is
        // decoded after approval succeeds.
        if (!PlaytestConnection.Approve(Encoding.UTF8.GetBytes(parts[0] + "|" + parts[1]), invite, 0, 1, out error)) return false;
        try {
            CharacterRequest request = JsonUtility.FromJson<CharacterRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(parts[4])));
            // A null request or a balance fingerprint that differs from the server's is refused
            // with its own message.
            if (request == null || request.balance != CharacterBalance.Fingerprint) { error = "角色数值版本与服务器不同，请更新客户端。"; return false; }
            if (!CharacterRules.Validate(request.character, CharacterBalance.Current, out error)) return false;
            character = request.character;
        } catch (Exception exception) when (exception is FormatException || exception is ArgumentException) { error = "Invalid character data."; return false; }
        create = parts[2] == "create"; room = parts[3]; error = ""; return true;
    }
    /// <summary>
    /// Because JsonUtility serializes it, these public field names are the JSON keys.
    /// </summary>
    [Serializable] private sealed class CharacterRequest { public string balance; public CharacterProfile character; public string ticket; }
}

/// <summary>
/// A high execution order makes LateUpdate run after most scripts, so it reads positions already
/// set for the frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class RoomMotionProbe : MonoBehaviour {
    struct Sample { public float elapsed, frameMs, x, z, cameraError, screenX, screenY; public ulong rtt; }
    readonly List<Sample> samples = new List<Sample>(4096);
    double started = -1, previous;
    /// <summary>
    /// Both the camera callback and LateUpdate call Capture, and this frame stamp keeps it to at
    /// most one sample per frame.
    /// </summary>
    int sampledFrame = -1;
    string output; bool done;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install() {
        string path = Environment.GetEnvironmentVariable("LABSCAVS_MOTION_OUTPUT");
        // The probe installs only in debug builds with the variable set, and the path is made
        // absolute immediately.
        if (!Debug.isDebugBuild || string.IsNullOrEmpty(path)) return;
        var probe = new GameObject("Room motion telemetry").AddComponent<RoomMotionProbe>();
        probe.output = Path.GetFullPath(path);
        UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += probe.OnCamera;
    }
    /// <summary>
    /// Removes the static render-event handler so it is not called after this object is destroyed.
    /// </summary>
    void OnDestroy() { UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= OnCamera; }
    void OnCamera(UnityEngine.Rendering.ScriptableRenderContext context, Camera camera) { if (camera == Camera.main) Capture(camera); }
    void LateUpdate() { Capture(Application.isBatchMode ? null : Camera.main); }
    void Capture(Camera camera) {
        if (done || sampledFrame == Time.frameCount) return;
        var manager = NetworkManager.Singleton;
        if (!manager || !manager.IsListening) return;
        RoomMember member = manager.LocalClient?.PlayerObject?.GetComponent<RoomMember>();
        // With no local player, as on a server with no local client, the first connected client
        // with a player object is used.
        if (!member && manager.IsServer) foreach (NetworkClient client in manager.ConnectedClientsList) if (client.PlayerObject) { member = client.PlayerObject.GetComponent<RoomMember>(); break; }
        if (!member?.Room || member.Room.Mode != GameMode.Arena || member.Room.Phase != RoomPhase.Combat) return;
        double now = Time.realtimeSinceStartupAsDouble;
        // The first qualifying call only starts the clock and takes no sample, so the first
        // frameMs is measured from it.
        if (started < 0) { started = now; previous = now; return; }
        sampledFrame = Time.frameCount;
        Vector3 position = member.transform.position;
        Vector3 screen = camera ? camera.WorldToScreenPoint(position) : Vector3.zero;
        Vector3 groundPosition = new Vector3(position.x, 0f, position.z);
        TrainingSession session = FindFirstObjectByType<TrainingSession>();
        // Expected camera position is the movement offset plus the player's position with y set to
        // zero: for a player at (3,1,4) and offset (0,10,-6), that is (3,10,-2).
        float cameraError = camera ? Vector3.Distance(camera.transform.position, session.Movement.cameraPosition + groundPosition) : 0f;
        // The server records an RTT of 0, and clients ask the transport for the value for client
        // id 0.
        samples.Add(new Sample { elapsed = (float)(now - started), frameMs = (float)((now - previous) * 1000), x = position.x, z = position.z, cameraError = cameraError, screenX = screen.x, screenY = screen.y, rtt = manager.IsServer ? 0 : manager.NetworkConfig.NetworkTransport.GetCurrentRtt(0) });
        previous = now;
        // After 25 seconds of real time, Save sets done, which stops all further sampling.
        if (now - started >= 25) Save();
    }
    void Save() {
        done = true;
        var text = new StringBuilder("elapsed,frameMs,x,z,cameraError,screenX,screenY,rtt\n");
        // Invariant culture keeps '.' as the decimal mark, so the commas separate only columns.
        foreach (Sample sample in samples) text.AppendFormat(CultureInfo.InvariantCulture, "{0:F6},{1:F4},{2:F6},{3:F6},{4:F6},{5:F4},{6:F4},{7}\n", sample.elapsed, sample.frameMs, sample.x, sample.z, sample.cameraError, sample.screenX, sample.screenY, sample.rtt);
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        File.WriteAllText(output, text.ToString());
    }
}

public static class GameModes {
    /// <summary>
    /// Any value other than Arena or Dungeon gets the third name.
    /// </summary>
    public static string Name(GameMode mode) { return mode == GameMode.Arena ? "竞技场" : (mode == GameMode.Dungeon ? "地下城" : "训练场"); }
    public static string Purpose(GameMode mode) { return mode == GameMode.Arena ? "PvP" : (mode == GameMode.Dungeon ? "PvE" : "训练假人 / 多轮构筑"); }
}

public static class RoomRules {
    /// <summary>
    /// The attacker's team must be positive, and target team 0 is allowed: (1,0) gives true, while
    /// (0,2), (2,2) and (1,-1) give false.
    /// </summary>
    public static bool CanDamage(int attackerTeam, int targetTeam) { return attackerTeam > 0 && targetTeam >= 0 && attackerTeam != targetTeam; }
    public static bool ValidTeam(int team, int playerCount) { return team >= 1 && team <= playerCount; }
    /// <summary>
    /// Returns 0 when there are no positive teams, that team when all of them match, and -1 once
    /// two differ: [0,2,2] gives 2, [1,2] gives -1.
    /// </summary>
    public static int Survivor(IEnumerable<int> aliveTeams) {
        int survivor = 0;
        foreach (int team in aliveTeams) {
            if (team <= 0) continue;
            if (survivor != 0 && survivor != team) return -1;
            survivor = team;
        }
        return survivor;
    }
    /// <summary>
    /// A request from an older epoch fails even during combat.
    /// </summary>
    public static bool CanAct(RoomPhase phase, int currentEpoch, int requestEpoch, int health) { return phase == RoomPhase.Combat && currentEpoch == requestEpoch && health > 0; }
    /// <summary>
    /// Same as CanAct, except that DungeonService also counts when servicePractice is true.
    /// </summary>
    public static bool CanUseActions(RoomPhase phase, int currentEpoch, int requestEpoch, int health, bool servicePractice) { return ((phase == RoomPhase.Combat) || (phase == RoomPhase.DungeonService && servicePractice)) && currentEpoch == requestEpoch && health > 0; }
    public static bool CombatEffectsAllowed(NetworkRoom room) {
        // Unity's bool conversion makes a missing or destroyed room return false.
        return room && (room.Phase == RoomPhase.Combat || room.DungeonCanPractice);
    }
}
}
