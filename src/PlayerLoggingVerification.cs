/*
 * Runs a timed logging check in player builds when an output path environment variable is set,
 * then writes a JSON report and destroys itself. Create spawns the component after the first scene
 * load. Start can first begin a single-player training-ground session, then counts every message
 * reaching Application.logMessageReceived while it emits batches of log, warning and error calls,
 * and finally one exception. The report records whether managed logging was off, nothing was
 * delivered and the build is not a development build, plus network and room-member state read at
 * the end.
 */
using System;
using System.Collections;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LabScavs
{
    /// <summary>
    /// Optional QA harness. It runs only in a player build when the external
    /// harness sets an output path, sends normal Debug.Log/Warning/Error/Exception
    /// calls, and writes a JSON report of how many of them were delivered.
    /// </summary>
    public sealed class PlayerLoggingVerification : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility writes the public fields, so renaming a field changes the keys in the
        /// written report.
        /// </summary>
        [Serializable]
        sealed class Report
        {
            public bool passed;
            public bool managedLoggingEnabled;
            public bool development;
            public bool listening;
            public bool connected;
            public int attemptedMessages;
            public int deliveredMessages;
            public int members;
            public long protocol;
            public float seconds;
            public float health;
            public string version;
            public string platform;
            public string room;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Editor runs and runs without an output path create nothing.
            if (Application.isEditor
                || string.IsNullOrEmpty(Environment.GetEnvironmentVariable(
                    "LABSCAVS_LOGGING_VERIFICATION_OUTPUT")))
            {
                return;
            }
            new GameObject("Player logging delivery verification")
                .AddComponent<PlayerLoggingVerification>();
        }

        IEnumerator Start()
        {
            int delivered = 0;
            if (Environment.GetEnvironmentVariable(
                    "LABSCAVS_LOGGING_VERIFICATION_SOLO") == "true")
            {
                // Starts the player's own training-ground selection.
                yield return null;
                yield return null;
                UnityEngine.Object.FindFirstObjectByType<RoomScreen>().SinglePlayer(
                    GameMode.TrainingGround,
                    -1);
            }
            int attempted = 0;
            // The local handler counts every message regardless of type; it is attached just below
            // and removed after the exception, so only messages in that window are counted.
            void count(string message, string trace, LogType type) => delivered++;
            Application.logMessageReceived += count;
            // A missing or unparsable value gives 30 seconds; parsed values are clamped, so 2
            // becomes 5 and 500 becomes 120.
            float seconds = float.TryParse(Environment.GetEnvironmentVariable(
                "LABSCAVS_LOGGING_VERIFICATION_SECONDS"), out float configured)
                ? Mathf.Clamp(configured, 5f, 120f)
                : 30f;
            float testDeadline = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < testDeadline)
            {
                // Each frame emits 100 rounds of three messages, so attempted grows by 300 per
                // frame until the deadline passes.
                for (int i = 0; i < 100; i++)
                {
                    Debug.Log("Delivery log suppression check");
                    Debug.LogWarning("Delivery warning suppression check");
                    Debug.LogError("Delivery error suppression check");
                    attempted += 3;
                }
                yield return null;
            }
            // The handler is still attached here, so the exception counts too, and attempted is
            // raised by one to match.
            Debug.LogException(new InvalidOperationException(
                "Delivery exception suppression check"));
            attempted++;
            Application.logMessageReceived -= count;
            NetworkManager manager = NetworkManager.Singleton;
            // The null-conditional chain leaves member null without a manager, local client or
            // player object; room then becomes an empty string and health 0.
            RoomMember member = manager?.LocalClient?.PlayerObject?.GetComponent<RoomMember>();
            var report = new Report
            {
                passed = !Debug.unityLogger.logEnabled && delivered == 0 && !Debug.isDebugBuild,
                managedLoggingEnabled = Debug.unityLogger.logEnabled,
                development = Debug.isDebugBuild,
                attemptedMessages = attempted,
                deliveredMessages = delivered,
                seconds = seconds,
                version = "男角色 · 装备交互 · 普通掉落",
                platform = Application.platform.ToString(),
                protocol = manager != null ? manager.NetworkConfig.ProtocolVersion : 0,
                listening = manager != null && manager.IsListening,
                connected = manager != null && manager.IsConnectedClient,
                members = FindObjectsByType<RoomMember>(FindObjectsSortMode.None).Length,
                room = member?.Room?.NetworkObjectId.ToString() ?? "",
                health = member?.Health ?? 0
            };
            // A relative path resolves against the current working directory; its parent directory
            // is created before the file is overwritten.
            string path = Path.GetFullPath(Environment.GetEnvironmentVariable(
                "LABSCAVS_LOGGING_VERIFICATION_OUTPUT"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(report, true));
            Destroy(gameObject);
        }
    }
}
