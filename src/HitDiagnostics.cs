/*
 * Runs only when the scene loads with the smoke probe enabled and the trace argument set to
 * "true". Start opens two JSON-lines files, named by role, in the folder given on the command
 * line. LateUpdate writes one frame line per frame. RecordAttack appends server attack events
 * through the static active instance. Update polls a command file, carries out move, aim or shoot
 * for the local player, and replaces the reply file by writing a temporary file and renaming it.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Unity.Netcode;

namespace LabScavs {
    // Opt-in diagnostics for lobby smoke tests: records combat frames and attack
    // events, and answers scripted move/aim/shoot commands read from files.
    public sealed class HitDiagnostics : MonoBehaviour {
        /// <summary>
        /// Gives the static RecordAttack a writer. It is cleared on destroy only if it still points
        /// here.
        /// </summary>
        static HitDiagnostics active;
        StreamWriter writer, events;
        string folder;
        string role;
        /// <summary>
        /// Commands with an id at or below this are ignored, so a command file left in place runs
        /// once. Callers must raise the id for each new command.
        /// </summary>
        int lastId;
        /// <summary>
        /// When above zero, a move command is in progress until this unscaled time.
        /// </summary>
        float moveUntil;
        float nextMove;
        Vector2 movement;

        public static void RecordAttack(NetworkPlayer player, uint sequence,
                bool worldPoint, Vector3 intent, Vector3 direction) {
            // Writes only for server-side players, and only while diagnostics are active.
            if (active?.events == null || !player.IsServer) return;
            active.events.WriteLine(JsonUtility.ToJson(new AttackEvent {
                utc = Utc(),
                serverTime = player.NetworkManager.ServerTime.Time,
                owner = player.OwnerClientId,
                sequence = sequence,
                worldPoint = worldPoint,
                intent = intent,
                direction = direction,
                origin = player.transform.position + Vector3.up * player.Tuning.attackHeight
            }));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create() {
            if (LobbySmokeProbe.Enabled &&
                TrainingSession.Argument("-labscavs-hit-trace") == "true")
                new GameObject("Hit diagnostics").AddComponent<HitDiagnostics>();
        }

        void Start() {
            folder = TrainingSession.Argument("-labscavs-lobby-smoke");
            role = TrainingSession.Argument("-labscavs-lobby-role");
            // AutoFlush puts each line on disk as it is written, so the files can be read while
            // the game runs.
            writer = new StreamWriter(Path.Combine(folder, role + "-hit-trace.jsonl")) {
                AutoFlush = true
            };
            events = new StreamWriter(Path.Combine(folder, role + "-hit-events.jsonl")) {
                AutoFlush = true
            };
            active = this;
        }

        void Update() {
            var manager = NetworkManager.Singleton;
            var owner = manager?.LocalClient?.PlayerObject?.GetComponent<NetworkPlayer>();
            if (owner == null || !owner.IsSpawned) return;
            // Movement is resent every inputSendInterval. After moveUntil passes, one zero input
            // is sent and the move ends. Example: duration 1 and interval 0.05 give about 20
            // sends, then the stop.
            if (moveUntil > 0 && Time.unscaledTime >= nextMove) {
                bool moving = Time.unscaledTime < moveUntil;
                owner.SubmitMovement(moving ? movement : Vector2.zero, Vector2.up);
                nextMove = Time.unscaledTime + owner.Tuning.inputSendInterval;
                if (!moving) moveUntil = 0;
            }

            string request = Path.Combine(folder, role + "-hit-command.json");
            if (!File.Exists(request)) return;
            Request command;
            // If the file is being written, the read fails and the command is tried again next
            // frame.
            try { command = JsonUtility.FromJson<Request>(File.ReadAllText(request)); }
            catch (IOException) { return; }
            if (command == null || command.id <= lastId) return;
            lastId = command.id;

            var reply = new Reply {
                id = command.id, utc = Utc(), serverTime = manager.ServerTime.Time,
                origin = owner.transform.position, error = ""
            };
            if (command.action == "move") {
                movement = new(command.x, command.z);
                moveUntil = Time.unscaledTime + command.duration;
                // Resetting nextMove starts sending on the next Update.
                nextMove = 0;
            } else if (command.action == "shoot" || command.action == "aim") {
                // The target is the first spawned room member whose owner client id matches.
                var target = FindObjectsByType<RoomMember>(FindObjectsSortMode.None)
                    .FirstOrDefault(p => p.OwnerClientId == command.target);
                if (target == null || Camera.main == null) reply.error = "Target/camera missing";
                else {
                    reply.target = target.transform.position;
                    reply.point = target.transform.position +
                        new Vector3(command.x, command.height, command.z);
                    reply.screen = Camera.main.WorldToScreenPoint(reply.point);
                    // angleDifference measures how far the direction TryPrimaryScreenAim reports
                    // lies from the direction toward the point CombatAim.TryPoint resolves for the
                    // same screen position.
                    owner.TryPrimaryScreenAim(Camera.main, reply.screen, out var acknowledged);
                    CombatAim.TryPoint(Camera.main, reply.screen, owner.transform.position,
                        owner.Tuning.attackHeight, out var finalPoint);
                    SkillAim.TryDirection(owner.transform.position, finalPoint, out var projected);
                    reply.angleDifference = Vector3.Angle(acknowledged, projected);
                    reply.direction = command.screenAim
                        ? acknowledged : (reply.point - owner.transform.position).normalized;
                    // The reported direction is flattened to the horizontal plane.
                    reply.direction.y = 0;
                    reply.direction.Normalize();
                    if (command.action == "shoot") {
                        // Without a skill, the player fires at the screen-resolved point or at the
                        // raw offset point. With a skill, the cast is aimed at the screen-resolved
                        // point.
                        if (string.IsNullOrEmpty(command.skill)) owner.FireAt(
                            command.screenAim ? finalPoint : reply.point);
                        else owner.GetComponent<NetworkSkills>().Cast(
                            command.skill, ulong.MaxValue,
                            finalPoint, null);
                    }
                }
            }

            string response = Path.Combine(folder, role + "-hit-response.json");
            // Writing to .tmp, deleting the old reply and then moving means a reader never sees a
            // half-written reply. File.Move fails if the destination already exists, which is why
            // the old reply is deleted first.
            File.WriteAllText(response + ".tmp", JsonUtility.ToJson(reply));
            if (File.Exists(response)) File.Delete(response);
            File.Move(response + ".tmp", response);
        }

        /// <summary>
        /// Seconds since the Unix epoch, with a fraction.
        /// </summary>
        static double Utc() => (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

        void LateUpdate() {
            var manager = NetworkManager.Singleton;
            // Frames are written only while the network manager is listening.
            if (writer == null || manager == null || !manager.IsListening) return;
            writer.WriteLine(JsonUtility.ToJson(new Frame {
                utc = Utc(),
                serverTime = manager.ServerTime.Time,
                authority = manager.IsServer,
                units = FindObjectsByType<RoomMember>(FindObjectsSortMode.None)
                    .Where(p => p.IsSpawned).Select(p => new Unit {
                    id = p.OwnerClientId,
                    position = p.transform.position,
                    health = p.Health,
                    attacks = p.GetComponent<NetworkPlayer>().AcceptedAttacks
                }).ToArray(),
                projectiles = FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None)
                    .Where(p => p.IsSpawned).Select(p => new Projectile {
                    id = p.NetworkObjectId,
                    position = p.transform.position,
                    forward = p.transform.forward
                }).ToArray()
            }));
        }

        /// <summary>
        /// Closing both writers ends the trace files.
        /// </summary>
        void OnDestroy() {
            if (active == this) active = null;
            writer?.Dispose();
            events?.Dispose();
        }

        [Serializable] class Unit {
            public ulong id;
            public Vector3 position;
            public int health;
            public int attacks;
        }

        [Serializable] class Projectile {
            public ulong id;
            public Vector3 position, forward;
        }

        [Serializable] class Frame {
            public double utc, serverTime;
            public bool authority;
            public Unit[] units;
            public Projectile[] projectiles;
        }

        [Serializable] class Request {
            public int id;
            public string action, skill;
            public ulong target;
            public float x, z, duration, height;
            public bool screenAim;
        }

        [Serializable] class Reply {
            public int id;
            public double utc, serverTime;
            public Vector3 origin, target, point, direction, screen;
            public string error;
            public float angleDifference;
        }

        [Serializable] class AttackEvent {
            public double utc, serverTime;
            public ulong owner;
            public uint sequence;
            public bool worldPoint;
            public Vector3 origin, intent, direction;
        }
    }
}
