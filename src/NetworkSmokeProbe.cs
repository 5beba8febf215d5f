/*
 * Runs a scripted network check when smoke mode is on. Both sides first wait for the network to
 * listen and for the training dummy to spawn. The client then drives its own player through
 * movement, sword, bow, obstacle, defeat and replay steps, while the server only watches. The
 * server samples dummy health and the remote player's attack counters in Update and judges the run
 * after the client disconnects. Await, MoveTo and a 120-second watchdog turn timeouts into Fail,
 * which records state, writes the report, shuts down and throws. Each side writes a JSON report to
 * the output directory and quits with code 0 on pass and 1 on failure.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed class NetworkSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Serialized with JsonUtility, so only these public fields appear in the report. Every
        /// flag starts false and is set only by the step that proves it.
        /// </summary>
        [System.Serializable]
        sealed class Report
        {
            public string role;
            public bool passed;
            public string failure;
            public bool movement;
            public bool sword;
            public bool bow;
            public bool rangeAndFacing;
            public bool blockedArrow;
            public bool repeatAndCooldown;
            public bool dummyRecovered;
            public bool disconnect;
            public int hits;
            public int defeats;
            public int accepted;
            public int rejected;
            public string graphics;
            public int health;
            public Vector3 playerPosition;
        }

        /// <summary>
        /// Every dummy health value the server has observed. This lets a short-lived value, such as
        /// health just after the sword hit, be checked after health has moved on.
        /// </summary>
        readonly HashSet<int> healthSeen = new HashSet<int>();
        Report report;
        string output;
        NetworkManager manager;
        NetworkPlayer player;
        TrainingDummy dummy;
        /// <summary>
        /// Position of the first non-server player when the server first sees it. It is the
        /// baseline for the server's movement check and is reported as playerPosition.
        /// </summary>
        Vector3 remoteStart;
        bool sawRemote;
        bool remoteDisconnected;
        bool completed;
        /// <summary>
        /// Running maxima of the remote player's counters, kept because that player object is gone
        /// by the time the server reports.
        /// </summary>
        int maxAccepted;
        int maxRejected;

        /// <summary>
        /// Returns at once unless smoke mode is enabled. The smoke argument names the output
        /// directory, and the mode argument names the role, defaulting to "host".
        /// </summary>
        IEnumerator Start()
        {
            if (!TrainingSession.SmokeEnabled) { yield break; }
            output = Path.GetFullPath(TrainingSession.Argument("-labscavs-network-smoke"));
            Directory.CreateDirectory(output);
            manager = GetComponent<NetworkManager>();
            report = new Report
            {
                role = TrainingSession.Argument("-labscavs-mode") ?? "host",
                graphics = SystemInfo.graphicsDeviceType.ToString()
            };
            // Started before the first wait so that a hang at any later step ends the run after
            // 120 seconds of real time.
            StartCoroutine(Watchdog());
            yield return Await(() => manager.IsListening, "network start");
            if (manager.IsServer)
            { File.WriteAllText(Path.Combine(output, report.role + "-ready.json"), "{}"); }
            yield return Await(() =>
            {
                // The dummy is looked up again on each poll because it may not exist or be spawned
                // yet.
                dummy = Object.FindFirstObjectByType<TrainingDummy>();
                return dummy != null && dummy.IsSpawned;
            }, "dummy spawn");
            // A host counts as a server here, so it observes rather than drives.
            if (manager.IsServer) { yield return ObserveServer(); }
            else { yield return DriveClient(); }
        }

        IEnumerator ObserveServer()
        {
            manager.OnClientDisconnectCallback += OnDisconnected;
            yield return Await(() => sawRemote, "remote player connection", 25f);
            // Allows 100 seconds for the client's whole scenario. The watchdog still caps the full
            // run at 120 seconds.
            yield return Await(() => remoteDisconnected, "remote completion and disconnect", 100f);
            // The short pause lets the final replicated dummy state arrive before it is read.
            yield return new WaitForSeconds(0.4f);
            // Checks for exact health steps. For example, with 100 health, 30 sword damage and 20
            // bow damage, the sword step needs 70 to have been seen and the bow step needs 50.
            report.sword = healthSeen.Contains(dummy.Tuning.dummyHealth - dummy.Tuning.swordDamage);
            report.bow = healthSeen.Contains(dummy.Tuning.dummyHealth - dummy.Tuning.swordDamage - dummy.Tuning.bowDamage);
            // The client produces three rejections: an immediate duplicate replay, a second swing
            // during cooldown, and a late replay after recovery.
            report.repeatAndCooldown = maxRejected >= 3;
            // The dummy must have been defeated exactly once and be back at full health.
            report.dummyRecovered = dummy.Defeats == 1 && dummy.Health == dummy.Tuning.dummyHealth;
            // Once the remote player has left, a host still has its own player, so one object is
            // expected there and none on a dedicated server.
            report.disconnect = Object.FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None).Length == (manager.IsHost ? 1 : 0);
            report.hits = dummy.Hits;
            report.defeats = dummy.Defeats;
            report.health = dummy.Health;
            report.playerPosition = remoteStart;
            report.accepted = maxAccepted;
            report.rejected = maxRejected;
            // The pass also needs exactly five dummy hits, which matches the client's own check
            // before it reports.
            report.passed = report.movement && report.sword && report.bow && report.repeatAndCooldown
                && report.dummyRecovered && report.disconnect && report.rangeAndFacing && report.blockedArrow && report.hits == 5;
            Complete();
        }

        void OnDisconnected(ulong id)
        {
            // Any disconnect other than the server's own client id is taken as the remote client
            // finishing.
            if (id != NetworkManager.ServerClientId) { remoteDisconnected = true; }
        }

        void Update()
        {
            // Sampling runs only on the server, after Start has set up the report and the dummy
            // has spawned.
            if (report == null || manager == null || !manager.IsServer || dummy == null || !dummy.IsSpawned) { return; }
            healthSeen.Add(dummy.Health);
            foreach (var remote in Object.FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None))
            {
                // Skips the host's own player, so only the remote client's player is tracked.
                if (!remote.IsSpawned || remote.OwnerClientId == NetworkManager.ServerClientId) { continue; }
                if (!sawRemote) { remoteStart = remote.transform.position; sawRemote = true; }
                // Movement counts once the player is more than one unit from where it was first
                // seen.
                if (Vector3.Distance(remoteStart, remote.transform.position) > 1f) { report.movement = true; }
                maxAccepted = Mathf.Max(maxAccepted, remote.AcceptedAttacks);
                maxRejected = Mathf.Max(maxRejected, remote.RejectedAttacks);
                // Infers the range and facing checks from counts. The first swing, the swing
                // behind and the out-of-range swing make three accepted attacks, so three accepted
                // with still only one hit means both misses landed nothing.
                if (remote.AcceptedAttacks >= 3 && dummy.Hits == 1) { report.rangeAndFacing = true; }
                // The bow hit and the shot from behind the obstacle bring accepted attacks to
                // five. If there are still only two hits and no arrow exists, the second arrow was
                // stopped.
                if (remote.AcceptedAttacks >= 5 && dummy.Hits == 2
                    && Object.FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Length == 0)
                { report.blockedArrow = true; }
            }
        }

        IEnumerator DriveClient()
        {
            // Waits until this client owns a spawned player object.
            yield return Await(() => manager.LocalClient != null && manager.LocalClient.PlayerObject != null, "owning player");
            player = manager.LocalClient.PlayerObject.GetComponent<NetworkPlayer>();
            player.AutomatedInput = true;
            Vector3 start = player.transform.position;
            yield return MoveTo(new Vector3(0, 0, -4.8f));
            report.movement = Vector3.Distance(start, player.transform.position) > 1f;
            int maxHealth = dummy.Tuning.dummyHealth;
            player.SelectWeapon(WeaponKind.Sword);
            yield return Await(() => player.Weapon == WeaponKind.Sword, "sword selection");
            // Keeps the first request id so it can be replayed later.
            uint first = player.Fire(AimAtDummy());
            // Replays the same id at once and then fires again within cooldown. Both must be
            // rejected, so health drops by only one sword hit and RejectedAttacks reaches two.
            player.ReplayForVerification(first, Vector2.up);
            player.Fire(AimAtDummy());
            int swordHealth = maxHealth - dummy.Tuning.swordDamage;
            yield return Await(() => dummy.Health == swordHealth && player.RejectedAttacks >= 2,
                "sword damage and duplicate/cooldown rejection");
            report.sword = true;
            // Expects the swing visual to appear on this client under the name "Sword swing".
            yield return Await(() => GameObject.Find("Sword swing") != null, "replicated sword visual");
            yield return Capture("sword.png");
            yield return Await(() => player.CooldownRemaining <= 0, "sword cooldown");
            // Negating the aim points away from the dummy, so this swing must leave health
            // unchanged.
            player.Fire(-AimAtDummy());
            yield return new WaitForSeconds(dummy.Tuning.swordCooldown + 0.2f);
            Require(dummy.Health == swordHealth, "sword hit behind player");
            // From z = -8 the dummy should be out of sword range.
            yield return MoveTo(new Vector3(0, 0, -8f));
            player.Fire(AimAtDummy());
            yield return new WaitForSeconds(dummy.Tuning.swordCooldown + 0.2f);
            Require(dummy.Health == swordHealth, "sword hit beyond range");
            report.rangeAndFacing = true;

            player.SelectWeapon(WeaponKind.Bow);
            yield return Await(() => player.Weapon == WeaponKind.Bow, "bow selection");
            player.Fire(AimAtDummy());
            yield return Await(() => Object.FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Length > 0,
                "replicated arrow visual");
            yield return Capture("arrow.png");
            // Expects one bow hit on top of the sword hit.
            int bowHealth = swordHealth - dummy.Tuning.bowDamage;
            yield return Await(() => dummy.Health == bowHealth, "arrow damage");
            report.bow = true;

            // Routes via x = 3.2 to the far side at z = 4. From there the check expects the shot
            // to be stopped before it reaches the dummy.
            yield return MoveTo(new Vector3(3.2f, 0, -5f));
            yield return MoveTo(new Vector3(3.2f, 0, 4f));
            yield return MoveTo(new Vector3(0, 0, 4f));
            player.Fire(AimAtDummy());
            // A fixed 1.2-second wait gives the arrow time to land or be stopped.
            yield return new WaitForSeconds(1.2f);
            Require(dummy.Health == bowHealth, "arrow passed through obstacle");
            report.blockedArrow = true;
            // Returns the same way to z = -6 for the defeat loop.
            yield return MoveTo(new Vector3(3.2f, 0, 4f));
            yield return MoveTo(new Vector3(3.2f, 0, -6f));
            yield return MoveTo(new Vector3(0, 0, -6f));
            // Fires until health reaches zero, clamping the expected value at 0. For example, with
            // 30 health left and 20 bow damage, it expects 10 and then 0.
            int remaining = bowHealth;
            while (remaining > 0)
            {
                yield return Await(() => player.CooldownRemaining <= 0, "bow cooldown");
                player.Fire(AimAtDummy());
                remaining = Mathf.Max(0, remaining - dummy.Tuning.bowDamage);
                yield return Await(() => dummy.Health == remaining, "dummy damage " + remaining);
            }
            // After reaching zero, the dummy must count one defeat and return to full health.
            yield return Await(() => dummy.Defeats == 1 && dummy.Health == maxHealth, "dummy recovery");
            report.dummyRecovered = true;
            yield return Await(() => player.CooldownRemaining <= 0, "post-recovery cooldown");
            // A replay of the first id after recovery must still be rejected, and it must leave
            // health at full and hits at five.
            player.ReplayForVerification(first, Vector2.up);
            yield return Await(() => player.RejectedAttacks >= 3, "late replay rejection");
            Require(dummy.Health == maxHealth && dummy.Hits == 5, "replayed request changed health");
            report.repeatAndCooldown = true;
            report.hits = dummy.Hits;
            report.defeats = dummy.Defeats;
            report.accepted = player.AcceptedAttacks;
            report.rejected = player.RejectedAttacks;
            // Moves aside before the final screenshot is taken.
            yield return MoveTo(new Vector3(-2f, 0, -5f));
            yield return new WaitForEndOfFrame();
            string image = Path.Combine(output, "client.png");
            ScreenCapture.CaptureScreenshot(image);
            yield return Await(() => File.Exists(image), "render screenshot");
            report.passed = report.movement && report.sword && report.bow && report.rangeAndFacing
                && report.blockedArrow && report.repeatAndCooldown && report.dummyRecovered;
            // Shutting down disconnects from the server, which is what ends the server's wait.
            manager.Shutdown();
            yield return new WaitForSeconds(0.5f);
            report.disconnect = !manager.IsListening;
            report.passed &= report.disconnect;
            // Reports full health, since the recovery check has already passed.
            report.health = maxHealth;
            report.playerPosition = player != null ? player.transform.position : Vector3.zero;
            File.WriteAllText(Path.Combine(output, "client.json"), JsonUtility.ToJson(report, true));
            // Marks the run complete so the watchdog stays silent. On success the client writes
            // client.json itself and does not call Complete.
            completed = true;
            Application.Quit(report.passed ? 0 : 1);
        }

        /// <summary>
        /// Waits for the end of the frame so the rendered image is captured, then polls until the
        /// screenshot file exists because writing it is not immediate.
        /// </summary>
        IEnumerator Capture(string name)
        {
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(output, name);
            ScreenCapture.CaptureScreenshot(path);
            yield return Await(() => File.Exists(path), "screenshot " + name);
        }

        /// <summary>
        /// Flattens the player-to-dummy offset onto the XZ plane and normalizes it. If the two
        /// positions coincide, the result is the zero vector.
        /// </summary>
        Vector2 AimAtDummy()
        {
            Vector3 delta = dummy.transform.position - player.transform.position;
            return new Vector2(delta.x, delta.z).normalized;
        }

        /// <summary>
        /// Steers the player toward the target for at most 12 seconds. Input is 0.35 times the
        /// remaining XZ offset, clamped to length 1, so 2 units away gives 0.7 and 4 units gives 1.
        /// Inside 0.15 it stops, waits two input timeouts, and requires the player to have settled
        /// within 0.45.
        /// </summary>
        IEnumerator MoveTo(Vector3 target)
        {
            float deadline = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < deadline)
            {
                Vector3 delta = target - player.transform.position;
                var horizontal = new Vector2(delta.x, delta.z);
                if (horizontal.magnitude < 0.15f)
                {
                    player.SubmitMovement(Vector2.zero, Vector2.up);
                    yield return new WaitForSeconds(player.Tuning.inputTimeout * 2f);
                    Vector3 error = target - player.transform.position;
                    Require(new Vector2(error.x, error.z).magnitude < 0.45f, "movement failed to settle near target");
                    yield break;
                }
                player.SubmitMovement(Vector2.ClampMagnitude(horizontal * 0.35f, 1f), Vector2.up);
                yield return new WaitForSeconds(player.Tuning.inputSendInterval);
            }
            Fail("movement could not reach " + target + " from " + player.transform.position);
        }

        /// <summary>
        /// Polls once per frame against a real-time deadline, so the 10-second default is
        /// unaffected by the game's time scale.
        /// </summary>
        IEnumerator Await(System.Func<bool> condition, string label, float timeout = 10f)
        {
            float deadline = Time.realtimeSinceStartup + timeout;
            while (!condition())
            {
                // Fail throws, so the coroutine ends here.
                if (Time.realtimeSinceStartup > deadline) { Fail("timeout: " + label); yield break; }
                yield return null;
            }
        }

        IEnumerator Watchdog()
        {
            yield return new WaitForSecondsRealtime(120f);
            if (!completed) { Fail("scenario watchdog"); }
        }

        void Require(bool valid, string failure)
        {
            if (!valid) { Fail(failure); }
        }

        /// <summary>
        /// Records whatever state exists, using -1 for dummy values when there is no dummy. It then
        /// writes the report and quits. The throw stops the running coroutine.
        /// </summary>
        void Fail(string message)
        {
            report.failure = message;
            report.health = dummy != null ? dummy.Health : -1;
            report.hits = dummy != null ? dummy.Hits : -1;
            report.defeats = dummy != null ? dummy.Defeats : -1;
            if (player != null)
            {
                report.accepted = player.AcceptedAttacks;
                report.rejected = player.RejectedAttacks;
                report.playerPosition = player.transform.position;
            }
            report.passed = false;
            Complete();
            throw new System.InvalidOperationException("Network smoke failed: " + message);
        }

        /// <summary>
        /// Shared end step for the server path and for failures. It writes the role-named report,
        /// logs a PASS or FAIL line, shuts the network down and quits with 0 or 1.
        /// </summary>
        void Complete()
        {
            completed = true;
            File.WriteAllText(Path.Combine(output, report.role + ".json"), JsonUtility.ToJson(report, true));
            Debug.Log("LABSCAVS_NETWORK_SMOKE " + report.role + " " + (report.passed ? "PASS" : "FAIL"));
            manager.Shutdown();
            Application.Quit(report.passed ? 0 : 1);
        }
    }
}
