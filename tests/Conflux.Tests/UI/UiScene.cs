using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Conflux.Game;
using Conflux.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Conflux.Tests.UI
{
    /// The smallest scenes the screens need, on the engine stand-in: the engine boots once a test
    /// process, each test loads its own scene, and an exception logged in a frame fails the step.
    static class UiScene
    {
        static int _scenes;
        static readonly ErrorLog Log = new ErrorLog(Console.Error);

        static UiScene()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CONFLUX_DATA")))
            {
                string data = Path.Combine(Path.GetTempPath(), "conflux-ui-tests-" + Environment.ProcessId);
                Environment.SetEnvironmentVariable("CONFLUX_DATA", data);
                AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(data, true); } catch (IOException) { } };
            }
            Console.SetError(Log);
        }

        /// Builds a scene with build (fields wired there), makes it the only one and runs one frame.
        /// The player's keys start from the defaults.
        public static void Load(Action build)
        {
            Preferences.Current.bindings = string.Empty;
            if (!EngineHost.Booted)
            {
                EngineHost.RegisterScene("ui-test-boot", null);
                EngineHost.Boot(typeof(SimRunner).Assembly, typeof(MenuView).Assembly,
                    typeof(Conflux.Presentation.RoomView).Assembly);
            }
            string name = "ui-test-" + ++_scenes;
            EngineHost.RegisterScene(name, build);
            SceneManager.LoadScene(name);
            Step();
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Log.Errors.Clear();
                EngineHost.Step();
                if (Log.Errors.Count > 0) throw new Exception("Logged in the frame:\n" + string.Join("\n", Log.Errors));
            }
        }

        /// Presses a key for a frame, then lets it go.
        public static void Tap(string key)
        {
            InputHost.Press(key);
            Step();
            InputHost.Release(key);
            Step();
        }

        public static void Wire(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f == null) continue;
                f.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// The game's "Player" map with its default keys (Move's parts up, down, left, right).
        public static InputActionAsset Controls()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            InputActionMap map = asset.AddActionMap(LocalPlayerInput.ActionMapName);
            map.AddAction("Move").AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            map.AddAction("Point", binding: "<Pointer>/position");
            foreach ((string action, string key) in new[]
            {
                ("Tree", "<Keyboard>/tab"), ("Interact", "<Keyboard>/f"), ("Cancel", "<Keyboard>/escape"),
                ("Primary", "<Mouse>/leftButton"), ("Secondary", "<Mouse>/rightButton"), ("SlotQ", "<Keyboard>/q"),
                ("SlotE", "<Keyboard>/e"), ("Dash", "<Keyboard>/space"), ("Ultimate", "<Keyboard>/r"), ("Inspect", "<Keyboard>/leftAlt"),
            })
                map.AddAction(action, InputActionType.Button, key);
            return asset;
        }

        /// The player's object: input and runner, in the hub (with a small hall) or in a solo run.
        public static SimRunner Runner(SceneMode mode)
        {
            var player = new GameObject("Player");
            var input = player.AddComponent<LocalPlayerInput>();
            Wire(input, "_controls", Controls());
            var runner = player.AddComponent<SimRunner>();
            Wire(runner, "_input", input);
            Wire(runner, "_mode", mode);
            if (mode == SceneMode.Hub)
            {
                var hub = ScriptableObject.CreateInstance<HubData>();
                hub.Configure(new[] { new HubData.Wall { Min = new Vector2(-10f, -10f), Max = new Vector2(10f, -9f) } },
                    Vector2.zero, new[] { new Vector2(-3f, 3f), new Vector2(0f, 3f), new Vector2(3f, 3f) }, new Vector2(0f, 8f));
                Wire(runner, "_hub", hub);
            }
            return runner;
        }

        /// A shown UI document on its own object, with the view T wired to the runner.
        public static T View<T>(SimRunner runner) where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            go.AddComponent<UIDocument>().panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            T view = go.AddComponent<T>();
            Wire(view, "_runner", runner);
            return view;
        }

        // Passes the log on, and keeps the exceptions and errors logged since the last step.
        sealed class ErrorLog : TextWriter
        {
            readonly TextWriter _inner;
            public readonly List<string> Errors = new List<string>();

            public ErrorLog(TextWriter inner) { _inner = inner; }

            public override Encoding Encoding => _inner.Encoding;
            public override void Write(char value) => _inner.Write(value);

            public override void WriteLine(string value)
            {
                _inner.WriteLine(value);
                if (value != null && (value.StartsWith("Exception: ") || value.StartsWith("Error: "))) Errors.Add(value);
            }
        }
    }
}
