// Stand-in for the engine: Application, SystemInfo and Screen. With -batchmode on the command line the process is a
// server (batch mode, no graphics device, unfocused); otherwise a player with a 1920x1080 screen.
using System;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
        LinuxServer = 41,
        WindowsServer = 42,
        OSXServer = 43,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void ResetStatics()
        {
            logMessageReceived = null;
            targetFrameRate = -1;
            runInBackground = false;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handler = logMessageReceived;
            if (handler != null)
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        public static bool isBatchMode
        {
            get
            {
                var args = EngineLoop.CommandLine;
                if (args == null) return false;
                foreach (var a in args)
                    if (string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        public static bool isFocused => !isBatchMode;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// Always a Linux value here, whatever the host; Unity reports the platform actually
        /// running.
        /// </summary>
        public static RuntimePlatform platform => isBatchMode ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Player_Data");
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, ".local", "share", "the-game");
            }
        }

        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            EngineLoop.QuitRequested = true;
            EngineLoop.ExitCode = exitCode;
        }

        /// <summary>
        /// Does nothing in this stub; Unity sets how much stack trace is logged for that log type.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => Application.isBatchMode ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => Application.isBatchMode ? "Null Device" : "Stand-in Vulkan Device";
    }

    public static class Screen
    {
        public static int width => Application.isBatchMode ? 640 : 1920;
        public static int height => Application.isBatchMode ? 480 : 1080;
    }
}
