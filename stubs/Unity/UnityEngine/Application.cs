// Stands in for the Unity engine: application settings, the data folder and quitting.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        static string _persistentDataPath;

        public static event Action quitting;

        public static bool isPlaying { get; internal set; }
        public static bool isEditor => false;
        /// The window's focus; the start program changes it through EngineHost.SetFocus.
        public static bool isFocused { get; internal set; } = true;
        public static bool isMobilePlatform => false;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// The player's version: the entry assembly's.
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

        public static string unityVersion => "stand-in " + typeof(Application).Assembly.GetName().Version;

        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// The folder named by CONFLUX_DATA, else "ConfluxData" under the current directory.
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath != null) return _persistentDataPath;
                var path = Environment.GetEnvironmentVariable("CONFLUX_DATA");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Directory.GetCurrentDirectory(), "ConfluxData");
                path = Path.GetFullPath(path);
                Directory.CreateDirectory(path);
                return _persistentDataPath = path;
            }
        }

        public static void Quit() => Quit(0);

        /// Asks the player loop to end; the start program sees EngineHost.QuitRequested and ends with the code.
        public static void Quit(int exitCode)
        {
            if (EngineHost.QuitRequested) return;
            EngineHost.ExitCode = exitCode;
            EngineHost.QuitRequested = true;
        }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

    }
}
