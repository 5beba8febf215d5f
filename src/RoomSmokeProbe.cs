/*
 * Runs an automated multiplayer room check when TrainingSession.RoomSmokeEnabled is set, with an
 * output directory and a role taken from TrainingSession.Argument. Start branches by role: reject
 * roles check the status text, the server waits and tallies, and other peers move, attack and
 * watch each other. Meanwhile Update fills the shared Report each frame. Marker files in the
 * output directory pace the run against an outside process. Both pass and fail end in Finish,
 * which writes role.json and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed class RoomSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Written with JsonUtility, which serializes these public fields.
        /// </summary>
        [Serializable] private sealed class Report
        {
            public string role, failure;
            public bool passed, sawTwoPlayers, sawRemoteMovement, sawRemoteAttack, disconnected;
            public int maximumPlayers, distinctPlayers, rejectedConnections;
            public ulong owner;
        }

        private string output, role;
        private NetworkManager manager;
        private TrainingSession session;
        private Report report;
        private readonly HashSet<ulong> seen = new();
        /// <summary>
        /// First position seen per owner id, the baseline for the 0.5-unit movement test.
        /// </summary>
        private readonly Dictionary<ulong, Vector3> starts = new();

        private IEnumerator Start()
        {
            if (!TrainingSession.RoomSmokeEnabled) yield break;
            output = Path.GetFullPath(TrainingSession.Argument("-labscavs-room-smoke"));
            role = TrainingSession.Argument("-labscavs-room-role");
            Directory.CreateDirectory(output);
            manager = GetComponent<NetworkManager>();
            session = GetComponent<TrainingSession>();
            report = new Report { role = role };
            // Fails the whole run after 120 real seconds, whatever wait is pending.
            StartCoroutine(Watchdog());

            if (role.StartsWith("reject"))
            {
                yield return Await(() => session.Status.Contains("Wrong invite") || session.Status.Contains("room is full"), "expected rejection");
                // reject-code must see the wrong-invite text and other reject roles the room-full
                // text, with no connection or player object; Fail throws, so Finish(true) runs
                // only when this holds.
                if (!(role == "reject-code" ? session.Status.Contains("Wrong invite") : session.Status.Contains("room is full")) ||
                    manager.IsConnectedClient || manager.LocalClient?.PlayerObject != null)
                    Fail("incorrect rejection");
                Finish(true);
                yield break;
            }

            yield return Await(() => manager.IsListening, "listening");
            if (manager.IsServer)
            {
                // An empty JSON file marks the server ready, then it waits up to 115 seconds for a
                // finish-authority file.
                File.WriteAllText(Path.Combine(output, "authority-ready.json"), "{}");
                yield return Await(() => File.Exists(Path.Combine(output, "finish-authority")), "finish signal", 115);
                yield return Await(() => manager.ConnectedClientsIds.Count == 0, "all players disconnected");
                report.distinctPlayers = seen.Count;
                report.rejectedConnections = session.RejectedConnections;
                report.disconnected = true;
                // At most two players at once yet three distinct owners implies a player left and
                // another joined; exactly two rejections must also be counted.
                Finish(report.maximumPlayers == 2 && report.distinctPlayers == 3 && report.rejectedConnections == 2 &&
                    report.sawRemoteMovement && report.sawRemoteAttack);
                yield break;
            }

            yield return Await(() => manager.LocalClient?.PlayerObject != null, "player spawn");
            var own = manager.LocalClient.PlayerObject.GetComponent<NetworkPlayer>();
            own.AutomatedInput = true;
            report.owner = own.OwnerClientId;
            yield return Await(() => Players().Length == 2, "two player visibility");
            report.sawTwoPlayers = true;

            // Moves away from x = 0 for 0.55 real seconds at the tuned send interval, then sends a
            // zero move.
            float until = Time.realtimeSinceStartup + 0.55f;
            Vector2 direction = own.transform.position.x < 0 ? Vector2.left : Vector2.right;
            while (Time.realtimeSinceStartup < until)
            {
                own.SubmitMovement(direction, Vector2.down);
                yield return new WaitForSeconds(own.Tuning.inputSendInterval);
            }
            own.SubmitMovement(Vector2.zero, Vector2.down);

            // peer-b attacks with the sword and the others with the bow, so both weapon kinds get
            // exercised.
            own.SelectWeapon(role == "peer-b" ? WeaponKind.Sword : WeaponKind.Bow);
            yield return new WaitForSeconds(0.5f);
            own.Fire(Vector2.down);
            // peer-c needs no remote movement, only its own accepted attack and one seen on
            // another player.
            yield return Await(() => own.AcceptedAttacks > 0 && report.sawRemoteAttack && (role == "peer-c" || report.sawRemoteMovement),
                "replicated movement and attacks");

            File.WriteAllText(Path.Combine(output, role + "-ready.json"), JsonUtility.ToJson(report, true));
            // Ending the frame first lets the screenshot see a fully rendered frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, role + ".png"));
            yield return Await(() => File.Exists(Path.Combine(output, "finish-" + role)), "finish signal", 95);
            report.distinctPlayers = seen.Count;
            manager.Shutdown();
            yield return Await(() => !manager.IsListening && !manager.ShutdownInProgress, "disconnect");
            report.disconnected = true;
            Finish(true);
        }

        private NetworkPlayer[] Players() =>
            FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None);

        private void Update()
        {
            if (report == null || manager == null || !manager.IsListening) return;
            var players = Players();
            // Counts every NetworkPlayer found, spawned or not.
            report.maximumPlayers = Mathf.Max(report.maximumPlayers, players.Length);
            foreach (var player in players)
            {
                if (!player.IsSpawned) continue;
                seen.Add(player.OwnerClientId);
                if (!starts.ContainsKey(player.OwnerClientId)) starts[player.OwnerClientId] = player.transform.position;
                // The server counts every player and a client only the others, so a peer's own
                // actions never meet its checks; moving from (2, 0, 0) to (2.6, 0, 0) is 0.6
                // units, enough.
                if ((manager.IsServer || !player.IsOwner))
                {
                    if (Vector3.Distance(starts[player.OwnerClientId], player.transform.position) > .5f) report.sawRemoteMovement = true;
                    if (player.AcceptedAttacks > 0) report.sawRemoteAttack = true;
                }
            }
        }

        /// <summary>
        /// Polls once per frame against a real-time deadline, 25 seconds unless given, and calls
        /// Fail with the label on timeout.
        /// </summary>
        private IEnumerator Await(Func<bool> condition, string label, float seconds = 25)
        {
            float deadline = Time.realtimeSinceStartup + seconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup > deadline) { Fail("Timeout: " + label); yield break; }
                yield return null;
            }
        }

        private IEnumerator Watchdog()
        {
            yield return new WaitForSecondsRealtime(120);
            Fail("Watchdog");
        }

        /// <summary>
        /// Writes the failing report and quits with code 1 before throwing the message.
        /// </summary>
        private void Fail(string message)
        {
            report.failure = message;
            Finish(false);
            throw new InvalidOperationException(message);
        }

        private void Finish(bool passed)
        {
            report.passed = passed;
            File.WriteAllText(Path.Combine(output, role + ".json"), JsonUtility.ToJson(report, true));
            manager.Shutdown();
            Application.Quit(passed ? 0 : 1);
        }
    }
}
