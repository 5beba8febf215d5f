/*
 * Persists a per-profile zoom, frames an orthographic camera over the local player's room, and
 * keeps the server's room registry. RoomDirectory owns a RoomCamera and feeds it each LateUpdate
 * with the room, the player's render position and whether scrolling is blocked. RoomCamera turns
 * wheel input into zoom through CameraFraming, saves it through CameraPreference, and uses
 * CameraFraming's pitch and edge math to place the camera. On the server a client must be reserved
 * before its connect callback spawns an avatar, and removing a room's last reservation destroys
 * the room.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
[System.Serializable] public sealed class CameraPreference
{
    public int schemaVersion = 1;
    public float zoom = 1;
    /// <summary>
    /// A profile at saves/profile.json gives saves/profile.camera.json beside it.
    /// </summary>
    public static string FilePath => Path.ChangeExtension(CharacterStore.ProfilePath, "camera.json");
    /// <summary>
    /// Returns 1 when the file is missing, unreadable or malformed, has another schemaVersion, or
    /// holds a non-finite or non-positive zoom. A stored zoom is clamped into the tuning range.
    /// </summary>
    public static float Read(string path, CameraTuning tuning)
    {
        try
        {
            if (!File.Exists(path)) return 1;
            CameraPreference value = JsonUtility.FromJson<CameraPreference>(File.ReadAllText(path));
            return value != null && value.schemaVersion == 1 && !float.IsNaN(value.zoom)
                && !float.IsInfinity(value.zoom) && value.zoom > 0
                ? Mathf.Clamp(value.zoom, tuning.minZoom, tuning.maxZoom)
                : 1;
        }
        catch (IOException) { return 1; }
        catch (System.ArgumentException) { return 1; }
    }
    /// <summary>
    /// Writes a .tmp sibling and then swaps it in, with File.Replace keeping the old file as .bak.
    /// I/O and permission failures are only logged.
    /// </summary>
    public static void Save(string path, float zoom)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonUtility.ToJson(new CameraPreference { zoom = zoom }, true));
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }
        catch (IOException) { Debug.LogWarning("Camera preference could not be saved; current session zoom retained."); }
        catch (System.UnauthorizedAccessException) { Debug.LogWarning("Camera preference could not be saved; current session zoom retained."); }
    }
}
public static class CameraFraming
{
    /// <summary>
    /// Zoom changes multiplicatively, so equal scrolls in and out cancel before clamping. For
    /// example, wheelUnit 120, wheelStep 0.1 and scroll 120 multiply zoom by e^0.1 ≈ 1.105.
    /// </summary>
    public static float ScrollZoom(float current, float scroll, CameraTuning data)
        => Mathf.Clamp(current * Mathf.Exp(scroll / data.wheelUnit * data.wheelStep), data.minZoom, data.maxZoom);
    /// <summary>
    /// Past flatZoomStart, blends the offset's elevation toward closePitchDegrees and its length
    /// toward nearOrbitDistance, keeping its horizontal heading.
    /// </summary>
    public static Vector3 Offset(Vector3 original, float zoom, CameraTuning data)
    {
        float blend = NearBlend(zoom, data);
        if (blend <= 0) return original;
        float radius = new Vector2(original.x, original.z).magnitude;
        float pitch = Mathf.Lerp(Mathf.Atan2(original.y, radius) * Mathf.Rad2Deg, data.closePitchDegrees, blend) * Mathf.Deg2Rad;
        Vector3 direction = new Vector3(original.x, 0, original.z).normalized * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
        return direction * Mathf.Lerp(original.magnitude, data.nearOrbitDistance, blend);
    }
    /// <summary>
    /// Gives 0 at or below flatZoomStart and 1 at maxZoom, with SmoothStep between. Valid keeps
    /// flatZoomStart below maxZoom.
    /// </summary>
    public static float NearBlend(float zoom, CameraTuning data)
        => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(data.flatZoomStart, data.maxZoom, zoom));
    /// <summary>
    /// Soft clamp into [low, high]: within distance of a bound, the value follows a quadratic that
    /// meets the identity with equal slope and flattens to the bound. With low 0, high 10 and
    /// blendDistance 2, value 1 gives 1.125, 0 gives 0.5 and -3 gives 0. Capping distance at half
    /// the range keeps the two zones apart, and an empty range hard-clamps.
    /// </summary>
    public static float EdgeFocus(float value, float low, float high, float blendDistance)
    {
        float distance = Mathf.Min(blendDistance, (high - low) * 0.5f);
        if (distance <= 0) return Mathf.Clamp(value, low, high);
        if (value < low + distance)
        {
            float blend = Mathf.Clamp01((value - low + distance) / (2 * distance));
            return low + distance * blend * blend;
        }
        if (value > high - distance)
        {
            float blend = Mathf.Clamp01((value - high + distance) / (2 * distance));
            return high - distance * (1 - blend) * (1 - blend);
        }
        return value;
    }
    /// <summary>
    /// Projects the contour and the player onto the camera's right and up axes, then compares the
    /// outline's box plus fitMargin with the orthographic frame shrunk by the insets. An axis that
    /// fits centres on the box. Otherwise the player is eased or clamped into the range of centres
    /// that keeps the window inside the outline plus margin. Returns the world point at the
    /// player's height that projects to that centre; fits needs both axes to fit.
    /// </summary>
    public static Vector3 Focus(Vector3[] contour, Vector3 player, Quaternion rotation, float size, float aspect,
        CameraTuning data, out bool fits, bool smoothEdges = true)
    {
        Vector3 right = rotation * Vector3.right;
        Vector3 up = rotation * Vector3.up;
        Vector2 min = Vector2.one * float.PositiveInfinity, max = Vector2.one * float.NegativeInfinity;
        foreach (Vector3 point in contour)
        {
            Vector2 local = new Vector2(Vector3.Dot(right, point), Vector3.Dot(up, point));
            min = Vector2.Min(min, local);
            max = Vector2.Max(max, local);
        }
        // Insets are fractions of the frame: size 5, aspect 2 and insetLeft 0.1 put the left edge
        // at 10 × (0.2 − 1) = −8 instead of −10.
        float left = size * aspect * (2 * data.insetLeft - 1), viewRight = size * aspect * (1 - 2 * data.insetRight);
        float bottom = size * (2 * data.insetBottom - 1), top = size * (1 - 2 * data.insetTop);
        Vector2 lens = new Vector2((viewRight - left) * 0.5f, (top - bottom) * 0.5f);
        Vector2 visibleCentre = new Vector2((viewRight + left) * 0.5f, (top + bottom) * 0.5f);
        Vector2 rectangleCentre = (min + max) * 0.5f;
        Vector2 extents = (max - min) * 0.5f + Vector2.one * data.fitMargin;
        bool horizontal = extents.x <= lens.x, vertical = extents.y <= lens.y;
        fits = horizontal && vertical;
        // Offsetting by visibleCentre lines the player up with the inset window's centre; it is
        // removed again after clamping.
        Vector2 target = new Vector2(Vector3.Dot(right, player), Vector3.Dot(up, player)) + visibleCentre;
        // Ring bounds are only used on axes that do not fit, where minRing stays below maxRing.
        float minRingX = min.x - data.fitMargin + lens.x, maxRingX = max.x + data.fitMargin - lens.x;
        float minRingY = min.y - data.fitMargin + lens.y, maxRingY = max.y + data.fitMargin - lens.y;
        target.x = horizontal ? rectangleCentre.x : smoothEdges ? EdgeFocus(target.x, minRingX, maxRingX, data.edgeBlendDistance) : Mathf.Clamp(target.x, minRingX, maxRingX);
        target.y = vertical ? rectangleCentre.y : smoothEdges ? EdgeFocus(target.y, minRingY, maxRingY, data.edgeBlendDistance) : Mathf.Clamp(target.y, minRingY, maxRingY);
        target -= visibleCentre;
        // Removes player.y's share so that right.x·X + right.z·Z = target.x and up.x·X + up.z·Z =
        // target.y, which are solved below by Cramer's rule.
        target -= new Vector2(right.y, up.y) * player.y;
        float determinant = right.x * up.z - right.z * up.x;
        return new Vector3((target.x * up.z - target.y * right.z) / determinant, player.y, (target.y * right.x - target.x * up.x) / determinant);
    }
    public static Vector3[] Rectangle(Bounds bounds) => new Vector3[]
    {
        new Vector3(bounds.min.x, 0, bounds.min.z), new Vector3(bounds.max.x, 0, bounds.min.z),
        new Vector3(bounds.max.x, 0, bounds.max.z), new Vector3(bounds.min.x, 0, bounds.max.z)
    };
}
/// <summary>
/// Eases a displayed position toward received samples. It jumps straight to the sample on the first
/// call, on snap, on an epoch change, when time runs backwards or pauses past
/// positionVisualResetSeconds, or when the lag exceeds positionVisualSnapDistance. A zero gap
/// leaves it unchanged.
/// </summary>
public sealed class PlayerVisualPosition
{
    Vector3 shown;
    double previousTime;
    int previousEpoch;
    bool initialized;
    public Vector3 Sample(Vector3 received, double now, int epoch, CameraTuning data, bool snap = false)
    {
        double gap = now - previousTime;
        if (!initialized || snap || epoch != previousEpoch || gap < 0 || gap > data.positionVisualResetSeconds
            || Vector3.Distance(shown, received) > data.positionVisualSnapDistance)
            shown = received;
        else if (gap > 0)
        {
            // Frame-rate independent: response 10 over a 0.1 s gap covers 1 − e^−1 ≈ 63% of the
            // distance, and the lag is then capped at positionVisualMaxOffset.
            shown = Vector3.Lerp(shown, received, 1 - Mathf.Exp(-data.positionVisualResponse * (float)gap));
            shown = received + Vector3.ClampMagnitude(shown - received, data.positionVisualMaxOffset);
        }
        previousTime = now;
        previousEpoch = epoch;
        initialized = true;
        return shown;
    }
}
/// <summary>
/// The constructor throws if CameraTuning.Load rejects the tuning, then restores the saved zoom.
/// </summary>
public sealed class RoomCamera
{
    public float Zoom => zoom;
    public bool Fits { get; private set; }
    readonly CameraTuning tuning = CameraTuning.Load();
    /// <summary>
    /// zoom is the wheel target; size is the applied orthographic size, eased toward cameraSize /
    /// zoom.
    /// </summary>
    float zoom, size;
    Vector3 correction, lastFocus;
    bool initialized;
    public RoomCamera() { zoom = CameraPreference.Read(CameraPreference.FilePath, tuning); }
    /// <summary>
    /// Saves only on a real change, so scrolling against a zoom limit does not rewrite the file.
    /// </summary>
    public void Scroll(float amount, bool blocked)
    {
        if (blocked) return;
        float next = CameraFraming.ScrollZoom(zoom, amount, tuning);
        if (!Mathf.Approximately(next, zoom))
        {
            zoom = next;
            CameraPreference.Save(CameraPreference.FilePath, zoom);
        }
    }
    public void Apply(Camera camera, NetworkRoom room, Vector3 player, PrototypeTuning movement, bool blockScroll)
    {
        if (!blockScroll && Application.isFocused && Mouse.current != null)
            Scroll(Mouse.current.scroll.ReadValue().y, false);
        Vector3[] contour;
        if (room.Mode == GameMode.Dungeon)
        {
            // Without a dungeon region, this frame returns early and leaves the camera and size as
            // they were.
            if (!room.TryGetDungeonPlayableRegion(out contour, out _)) return;
        }
        else
        {
            // Arena rooms span columns and rows times cellSize. Other non-dungeon rooms are a
            // square of twice arenaHalfSize, centred on the room origin.
            Vector3 size = room.Mode == GameMode.Arena
                ? new Vector3(ArenaRules.Current.columns * ArenaRules.Current.cellSize, 0, ArenaRules.Current.rows * ArenaRules.Current.cellSize)
                : new Vector3(movement.arenaHalfSize * 2, 0, movement.arenaHalfSize * 2);
            contour = CameraFraming.Rectangle(new Bounds(room.Origin, size));
        }
        float desired = movement.cameraSize / zoom;
        // cameraSize 10 at zoom 2 gives size 5; the first Apply after construction or Leave jumps
        // straight there.
        size = initialized ? Mathf.Lerp(size, desired, 1 - Mathf.Exp(-tuning.zoomResponse * Time.unscaledDeltaTime)) : desired;
        // Uses the animated zoom, cameraSize / size, so pitch and distance follow the size
        // transition.
        Vector3 offset = CameraFraming.Offset(movement.cameraPosition, movement.cameraSize / size, tuning);
        Quaternion rotation = Quaternion.LookRotation(-offset);
        // Aims higher, up to half body height, only as the near blend grows.
        player.y = movement.bodyHeight * 0.5f * CameraFraming.NearBlend(movement.cameraSize / size, tuning);
        Vector3 tracked = CameraFraming.Focus(contour, player, rotation, size, camera.aspect, tuning, out bool edgeFits);
        Vector3 ideal = tracked - player;
        if (edgeFits)
            lastFocus = initialized ? Vector3.Lerp(lastFocus, tracked, 1 - Mathf.Exp(-tuning.edgeResponse * Time.unscaledDeltaTime)) : tracked;
        else
        {
            // When fitting stops, correction is reseeded from the last focus so the view does not
            // jump.
            if (Fits && initialized) correction = lastFocus - player;
            correction = initialized ? Vector3.Lerp(correction, ideal, 1 - Mathf.Exp(-tuning.edgeResponse * Time.unscaledDeltaTime)) : ideal;
            // The eased guess is hard-clamped and correction is re-derived from it, so it cannot
            // drift past the room edge.
            lastFocus = CameraFraming.Focus(contour, player + correction, rotation, size, camera.aspect, tuning, out _, false);
            correction = lastFocus - player;
        }
        Fits = edgeFits;
        initialized = true;
        camera.transform.SetPositionAndRotation(lastFocus + offset, rotation);
        camera.orthographicSize = size;
    }
    /// <summary>
    /// Makes the next Apply snap size and focus instead of easing from a previous room.
    /// </summary>
    public void Leave() { initialized = false; }
}

/// <summary>
/// On the server, maps room codes to entries and client ids to room codes, characters and pending
/// dungeon receipts. On every peer it also drives the main camera for the local room.
/// </summary>
public sealed class RoomDirectory : MonoBehaviour
{
    [SerializeField] RoomTuning tuning;
    [SerializeField] GameObject roomPrefab, playerPrefab, dummyPrefab, arenaTemplate;
    readonly Dictionary<string, Entry> rooms = new();
    readonly Dictionary<ulong, string> membership = new();
    readonly Dictionary<ulong, CharacterProfile> characters = new();
    readonly Dictionary<ulong, DungeonReceipt> pendingDungeonReceipts = new();
    readonly HashSet<ulong> activeClients = new();
    Unity.Netcode.NetworkManager manager;
    Vector3 cameraBase;
    RoomCamera roomCamera;
    public RoomCamera CameraView => roomCamera;
    NetworkRoom viewing;
    bool wasListening;

    public RoomTuning Tuning => tuning;
    public NetworkRoom LocalRoom => manager != null && manager.LocalClient?.PlayerObject != null ? manager.LocalClient.PlayerObject.GetComponent<RoomMember>()?.Room : null;

    /// <summary>
    /// Reservations maps each client id to its reservation time. Their count is the population, and
    /// reaching zero destroys the room. Slot sets the origin along x.
    /// </summary>
    sealed class Entry
    {
        public NetworkRoom Room;
        public GameObject Arena;
        public readonly Dictionary<ulong, double> Reservations = new();
        public int Slot;
    }
    public void Configure(RoomTuning values, GameObject room, GameObject player, GameObject dummy, GameObject arena)
    { tuning = values; roomPrefab = room; playerPrefab = player; dummyPrefab = dummy; arenaTemplate = arena; }
    /// <summary>
    /// cameraBase remembers the base camera pose, so a room is viewed by adding its origin. Without
    /// a main camera, roomCamera and CameraView stay null.
    /// </summary>
    void Awake()
    {
        manager = GetComponent<Unity.Netcode.NetworkManager>();
        tuning.ReloadFromJson();
        PrototypeTuning movement = GetComponent<TrainingSession>().Movement;
        GrayboxLayout.Apply(arenaTemplate.transform, movement);
        if (Camera.main != null)
        {
            Camera.main.transform.position = movement.cameraPosition;
            Camera.main.transform.LookAt(Vector3.zero);
            Camera.main.orthographicSize = movement.cameraSize;
            cameraBase = Camera.main.transform.position;
            roomCamera = new RoomCamera();
        }
    }
    void Start()
    {
        manager.OnClientConnectedCallback += Connected;
        manager.OnClientDisconnectCallback += Disconnected;
    }
    public int Population(string code) => rooms.TryGetValue(code, out Entry value) ? value.Reservations.Count : 0;
    public bool InRoom(ulong client, string code) => membership.TryGetValue(client, out string current) && current == code;
    public void Scope(Unity.Netcode.NetworkObject obj, string code) => obj.CheckObjectVisibility = client => InRoom(client, code);
    public bool Reserve(ulong client, byte[] payload, string invite, out string error)
    {
        if (!RoomJoinData.Parse(payload, invite, out var create, out var code, out var profile, out error))
            return false;
        return ReserveCanonical(client, create, code, profile, out error);
    }
    /// <summary>
    /// A character with a dungeon run id is refused while it is still a dungeon member of a room on
    /// that run, or when no recoverable receipt exists here. Otherwise the receipt is applied and
    /// kept for delivery when the avatar spawns. Any recovery exception refuses the reservation.
    /// </summary>
    public bool ReserveCanonical(ulong client, bool create, string code, CharacterProfile character, out string error)
    {
        error = "";
        if (membership.ContainsKey(client)) { error = "Already in a room."; return false; }
        if (!string.IsNullOrEmpty(character.dungeonRunId))
        {
            if (rooms.Values.Any(e => e.Room.DungeonRun == character.dungeonRunId
                && e.Room.DungeonMembers.Any(p => p.Character.playerId == character.playerId)))
            { error = "同一角色仍在上一局，请等待旧连接退出后重试。"; return false; }
            try
            {
                DungeonReceipt receipt = DungeonStore.Recover(character.dungeonRunId, character.playerId, null);
                if (receipt == null)
                { error = "本服务器没有上一局记录，请连接原服务器完成结算。"; return false; }
                character = CharacterInstances.Session(CharacterInstances.Apply(character, receipt, CharacterBalance.Current));
                pendingDungeonReceipts[client] = receipt;
            }
            catch (System.Exception) { error = "结算记录暂时不可写，请稍后重试；原档保留。"; return false; }
        }
        if (create)
        {
            if (rooms.ContainsKey(code)) { error = "Room already exists. Choose Join room."; return false; }
            if (rooms.Count >= tuning.maxRooms) { error = "Test server room limit reached."; return false; }
            // Picks the lowest free slot: with slots 0 and 2 taken, a new room gets slot 1 at 1 ×
            // arenaSpacing along x.
            int slot = 0;
            while (rooms.Values.Any(e => e.Slot == slot)) slot++;
            Vector3 origin = Vector3.right * slot * tuning.arenaSpacing;
            // Recorded before spawning so Scope's visibility check already includes the creator.
            membership[client] = code;
            NetworkRoom room = Instantiate(roomPrefab).GetComponent<NetworkRoom>();
            Scope(room.NetworkObject, code);
            room.InitializeServer(this, code, client, origin);
            room.NetworkObject.Spawn();
            GameObject arena = Instantiate(arenaTemplate, origin, Quaternion.identity);
            arena.SetActive(true);
            Entry entry = new Entry { Room = room, Arena = arena, Slot = slot };
            entry.Reservations.Add(client, Time.realtimeSinceStartupAsDouble);
            rooms.Add(code, entry);
            TrainingDummy dummy = Instantiate(dummyPrefab, origin + GetComponent<TrainingSession>().Combat.dummyPosition, Quaternion.identity)
                .GetComponent<TrainingDummy>();
            Scope(dummy.NetworkObject, code);
            dummy.SetRoom(room);
            dummy.NetworkObject.Spawn();
        }
        else
        {
            if (!rooms.TryGetValue(code, out Entry entry)) { error = "Room not found. Check the room code."; return false; }
            // Joins are lobby-only, capped at maxPlayers, and clear every member's ready flag.
            if (entry.Room.Phase != RoomPhase.Lobby) { error = "Room is playing. Ask the host to return to lobby."; return false; }
            if (entry.Reservations.Count >= tuning.maxPlayers) { error = $"Room is full (8 players)."; return false; }
            membership[client] = code;
            entry.Reservations.Add(client, Time.realtimeSinceStartupAsDouble);
            foreach (RoomMember reset in entry.Room.Members)
                reset.ServerReady(false);
        }
        characters[client] = character;
        error = "";
        return true;
    }
    /// <summary>
    /// Training mode shows the room's arena and ensures a dummy exists; other modes hide the arena
    /// and despawn the dummy.
    /// </summary>
    public void SyncMode(NetworkRoom room)
    {
        if (!manager.IsServer || !rooms.TryGetValue(room.Code, out Entry entry)) return;
        bool training = room.Mode == GameMode.TrainingGround;
        entry.Arena.SetActive(training);
        TrainingDummy dummy = room.Dummy;
        if (!training && dummy != null && dummy.IsSpawned) dummy.NetworkObject.Despawn();
        if (training && dummy == null)
        {
            dummy = Instantiate(dummyPrefab, room.Origin + GetComponent<TrainingSession>().Combat.dummyPosition, Quaternion.identity)
                .GetComponent<TrainingDummy>();
            Scope(dummy.NetworkObject, room.Code);
            dummy.SetRoom(room);
            dummy.NetworkObject.Spawn();
        }
    }
    /// <summary>
    /// Takes the first spawn position that no member holds. The avatar spawns without observers and
    /// is then shown to room members, and the new client is shown each existing member.
    /// </summary>
    void Connected(ulong client)
    {
        if (!manager.IsServer || !membership.TryGetValue(client, out string code)) return;
        activeClients.Add(client);
        Entry entry = rooms[code];
        var occupied = entry.Room.Members.Select(p => p.SpawnPosition).ToArray();
        int spawn = 0;
        while (occupied.Contains(entry.Room.Origin + tuning.spawnPositions[spawn])) spawn++;
        GameObject avatar = Instantiate(playerPrefab, entry.Room.Origin + tuning.spawnPositions[spawn], Quaternion.identity);
        Unity.Netcode.NetworkObject networkObject = avatar.GetComponent<Unity.Netcode.NetworkObject>();
        Scope(networkObject, code);
        networkObject.SpawnWithObservers = false;
        networkObject.CheckObjectVisibility = observer => InRoom(observer, code) && activeClients.Contains(observer);
        avatar.GetComponent<RoomMember>().InitializeServer(entry.Room, spawn, characters[client]);
        networkObject.SpawnAsPlayerObject(client);
        foreach (ulong observer in manager.ConnectedClientsIds)
            if (InRoom(observer, code) && !networkObject.IsNetworkVisibleTo(observer)) networkObject.NetworkShow(observer);
        foreach (RoomMember member in entry.Room.Members)
            if (!member.NetworkObject.IsNetworkVisibleTo(client)) member.NetworkObject.NetworkShow(client);
        entry.Room.MembershipChanged(ulong.MaxValue);
        if (pendingDungeonReceipts.Remove(client, out DungeonReceipt receipt))
            avatar.GetComponent<RoomMember>().DungeonReceipt(receipt);
    }
    void Disconnected(ulong client) { if (manager.IsServer) Remove(client); }
    /// <summary>
    /// Once the last reservation is gone, despawns the dummy and the room, destroys the arena
    /// instance, and frees the code and its slot.
    /// </summary>
    void Remove(ulong client)
    {
        activeClients.Remove(client);
        characters.Remove(client);
        pendingDungeonReceipts.Remove(client);
        if (!membership.Remove(client, out string code) || !rooms.TryGetValue(code, out Entry entry)) return;
        entry.Reservations.Remove(client);
        entry.Room.DungeonLeaving(client);
        if (entry.Reservations.Count == 0) entry.Room.ArenaLastMemberLeavingServer();
        AccountAuthority.Current?.Disconnected(client);
        entry.Room.MembershipChanged(client);
        if (entry.Reservations.Count != 0) return;
        entry.Room.ClearArrows();
        TrainingDummy dummy = entry.Room.Dummy;
        if (dummy != null && dummy.IsSpawned) dummy.NetworkObject.Despawn();
        if (entry.Room.IsSpawned) entry.Room.NetworkObject.Despawn();
        Destroy(entry.Arena);
        rooms.Remove(code);
    }
    void Update()
    {
        // On the server the template stays hidden, since each room has its own arena. Reservations
        // whose client is not connected expire after reservationTimeout seconds; the loops iterate
        // copies because Remove edits the collections.
        if (manager.IsServer)
        {
            arenaTemplate.SetActive(false);
            foreach (var entry in rooms.ToArray())
                foreach (var reservation in entry.Value.Reservations.ToArray())
                    if (!manager.ConnectedClients.ContainsKey(reservation.Key) &&
                        Time.realtimeSinceStartupAsDouble - reservation.Value > tuning.reservationTimeout)
                        Remove(reservation.Key);
        }
        var room = LocalRoom;
        // On a local room change, clients move the shared template to the room's origin, and the
        // camera is offset from cameraBase.
        if (room != null && room != viewing)
        {
            viewing = room;
            if (!manager.IsServer)
            {
                arenaTemplate.SetActive(true);
                arenaTemplate.transform.position = room.Origin;
            }
            if (Camera.main != null) Camera.main.transform.position = cameraBase + room.Origin;
        }
        if (room != null && !manager.IsServer) arenaTemplate.SetActive(room.Mode == GameMode.TrainingGround);
        // When listening has stopped outside a shutdown in progress, clears room state, resets the
        // template and camera, and makes the next camera snap.
        if (wasListening && !manager.IsListening && !manager.ShutdownInProgress)
        {
            foreach (Entry entry in rooms.Values)
                if (entry.Arena != null) Destroy(entry.Arena);
            rooms.Clear();
            membership.Clear();
            activeClients.Clear();
            characters.Clear();
            viewing = null;
            arenaTemplate.transform.position = Vector3.zero;
            arenaTemplate.SetActive(true);
            if (Camera.main != null)
            {
                Camera.main.transform.position = cameraBase;
                Camera.main.transform.LookAt(Vector3.zero);
                roomCamera?.Leave();
            }
        }
        wasListening = manager.IsListening;
    }
    /// <summary>
    /// The focus prefers RenderPosition, then the player transform, then the room origin. Scrolling
    /// is blocked in the lobby, while combat input is blocked, or while the pointer is over UI
    /// controls.
    /// </summary>
    void LateUpdate()
    {
        NetworkRoom room = LocalRoom;
        Camera camera = Camera.main;
        if (room == null || camera == null) return;
        PrototypeTuning movement = GetComponent<TrainingSession>().Movement;
        Unity.Netcode.NetworkObject localObject = manager.LocalClient?.PlayerObject;
        Vector3 target = localObject?.GetComponent<NetworkPlayer>()?.RenderPosition
            ?? localObject?.transform.position ?? room.Origin;
        bool blockScroll = room.Phase == RoomPhase.Lobby || RoomScreen.CombatInputBlocked
            || DungeonUi.BlocksCombat
            || (Mouse.current != null && RoomScreen.PointerOverControls(Mouse.current.position.ReadValue()));
        roomCamera?.Apply(camera, room, target, movement, blockScroll);
    }
}
}
