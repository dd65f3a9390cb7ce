// Stands in for the Unity engine: the log, written to the console's error stream.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object _gate = new();

        public static bool isDebugBuild => Environment.GetEnvironmentVariable("CONFLUX_DEBUG_BUILD") == "1";

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        /// <summary>
        /// The context is ignored in this stub; Unity links the logged message to that object.
        /// </summary>
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);

        static void Write(string prefix, object message)
        {
            lock (_gate) Console.Error.WriteLine(prefix + (message?.ToString() ?? "Null"));
        }
    }
}
