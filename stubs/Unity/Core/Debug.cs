// Stand-in for the engine: Debug writes to the console (log and warnings to stdout, errors to stderr) and raises
// Application.logMessageReceived for each message.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public enum StackTraceLogType
    {
        None = 0,
        ScriptOnly = 1,
        Full = 2,
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
    }

    internal sealed class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
    }

    public static class Debug
    {
        private static Logger s_Logger = new Logger();
        private static readonly object s_Lock = new object();

        internal static void ResetStatics() { s_Logger = new Logger(); }

        public static ILogger unityLogger => s_Logger;
        // A development build is the stand-in's Debug configuration; a Release build is not one.
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif

        private static bool Passes(LogType type)
        {
            if (!s_Logger.logEnabled) return false;
            // The filter lets through its own type and the more severe ones (lower values, Exception aside).
            return type == LogType.Exception || type <= s_Logger.filterLogType;
        }

        internal static void Write(LogType type, string message, string stackTrace)
        {
            if (!Passes(type)) return;
            lock (s_Lock)
            {
                if (type == LogType.Log || type == LogType.Warning) Console.Out.WriteLine(message);
                else Console.Error.WriteLine(message);
            }
            Application.RaiseLog(message, stackTrace, type);
        }

        private static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message), "");
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), "");
        public static void LogError(object message) => Write(LogType.Error, Text(message), "");

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
            if (s_Logger.logEnabled && exception.StackTrace != null)
                lock (s_Lock) Console.Error.WriteLine(exception.StackTrace);
        }
    }
}
