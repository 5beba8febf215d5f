using System;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Disables managed log delivery and stack-trace capture for every log
    /// type in player builds. The editor keeps normal logging.
    /// </summary>
    public static class PlayerLoggingPolicy
    {
        /// <summary>
        /// This runs before the splash screen, ahead of any scene script's logging. Stack traces
        /// are switched off for every LogType as well.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void Initialize()
        {
            if (Application.isEditor)
            {
                return;
            }
            Debug.unityLogger.logEnabled = false;
            foreach (LogType type in Enum.GetValues(typeof(LogType)))
            {
                Application.SetStackTraceLogType(type, StackTraceLogType.None);
            }
        }
    }
}
