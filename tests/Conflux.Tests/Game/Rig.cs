using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Conflux.Tests.UI;
using UnityEngine;

namespace Conflux.Tests.Game
{
    /// <summary>
    /// What the game's tests need around the engine (UiScene): fresh data and services folders, the
    /// launch flags the game reads, frames that run its awaits, and the run service stand-in.
    /// </summary>
    static class Rig
    {
        /// <summary>
        /// The stand-ins keep the first data folder and sign-in they see for the whole process, so
        /// both folders are fresh ones named before any test runs.
        /// </summary>
        [ModuleInitializer]
        internal static void FreshFolders()
        {
            foreach (string name in new[] { "CONFLUX_DATA", "CONFLUX_SERVICES" })
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                    Environment.SetEnvironmentVariable(name, Fresh(name.ToLowerInvariant()));
        }

        public static string Fresh(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "conflux-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        static readonly FieldInfo CommandLine = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>Launch the game with these flags, as far as it reads them; disposing drops them again.</summary>
        public static IDisposable Flags(params string[] flags)
        {
            string[] before = Environment.GetCommandLineArgs();
            string[] launched = new string[before.Length + flags.Length];
            before.CopyTo(launched, 0);
            flags.CopyTo(launched, before.Length);
            CommandLine.SetValue(null, launched);
            return new Undo(() => CommandLine.SetValue(null, before));
        }

        sealed class Undo : IDisposable
        {
            readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        /// <summary>The engine started as the program starts it, before anything the game does.</summary>
        public static void Booted()
        {
            if (!EngineHost.Booted) UiScene.Load(() => { });
        }

        /// <summary>From here on the game's awaits resume on the frames, as in the engine.</summary>
        public static void OnFrames()
        {
            var frames = (SynchronizationContext)typeof(EngineHost).Assembly.GetType("UnityEngine.FrameSynchronizationContext")
                .GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            SynchronizationContext.SetSynchronizationContext(frames);
        }

        /// <summary>Step frames until <paramref name="done"/> holds, two minutes at most; whether it did.</summary>
        public static bool Until(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) return false;
                UiScene.Step();
                Thread.Sleep(1);
            }
            return true;
        }

        public static T Await<T>(Task<T> task)
        {
            if (!Until(() => task.IsCompleted)) throw new TimeoutException("The game's task never completed.");
            return task.GetAwaiter().GetResult();
        }

        static string _runService;

        /// <summary>The run service stand-in, started in this process on a free port of 127.0.0.1.</summary>
        public static string RunService()
        {
            if (_runService != null) return _runService;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var entry = Assembly.Load("RunService").EntryPoint;
            var serve = new Thread(() => entry.Invoke(null, new object[] { new[] { port.ToString(), Fresh("run-service") } }))
                { IsBackground = true, Name = "Run service stand-in" };
            serve.Start();
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var probe = new TcpClient();
                    probe.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (attempt < 200) { Thread.Sleep(25); }
            }
            return _runService = "http://127.0.0.1:" + port;
        }
    }
}
