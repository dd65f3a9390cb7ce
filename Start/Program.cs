using System;
using System.IO;
using UnityEngine;

namespace Conflux.Start
{
    /// <summary>
    /// The start program: the engine's part of starting the game. It registers the scenes,
    /// boots the engine stand-in with the game's assemblies and runs its player loop. The game reads
    /// its own flags from the command line; a trailing script file (or else stdin) gives the typed
    /// input that stands in for the keyboard, mouse and screen.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = ScriptPath(args);
            Scenes.Touch = Environment.GetEnvironmentVariable("CONFLUX_TOUCH") == "1";
            Scenes.UiKit = Environment.GetEnvironmentVariable("CONFLUX_UI_KIT") == "1";
            Scenes.Register();
            EngineHost.Boot(Scenes.GameAssemblies);
            var typed = script != null ? TypedInput.FromFile(script) : TypedInput.FromStdin();
            var loop = new FrameLoop(typed, Console.Out)
            {
                Paced = Environment.GetEnvironmentVariable("CONFLUX_FRAME_PACING") != "off"
            };
            int code = loop.Run();
            // Threads of the services (sockets, uploads) must not hold the process open.
            Environment.Exit(code);
            return code;
        }

        // The game's flags that take a value; a file named right after one is that flag's value.
        static readonly string[] ValueFlags =
        {
            "-conflux-profile", "-conflux-run-service", "-conflux-smoke-solo-run",
            "-conflux-smoke-run-status", "-conflux-smoke-class", "-conflux-stress-boss"
        };

        /// <summary>The last argument when it names an existing file and is no flag's value.</summary>
        public static string ScriptPath(string[] args)
        {
            if (args.Length == 0) return null;
            string last = args[args.Length - 1];
            if (!File.Exists(last)) return null;
            if (args.Length > 1 && Array.IndexOf(ValueFlags, args[args.Length - 2]) >= 0) return null;
            return last;
        }
    }
}
