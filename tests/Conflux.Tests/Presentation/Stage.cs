using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Conflux.Tests.Presentation
{
    /// <summary>
    /// The smallest scenes the views need, built on the engine stand-in: a scene is registered,
    /// loaded (the engine boots with the first), and the frames are stepped with the engine's log
    /// kept, so a test sees every exception the player loop caught.
    /// </summary>
    internal static class Stage
    {
        private static int _scenes;
        private static readonly StringWriter Log = new StringWriter();

        static Stage()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CONFLUX_DATA")))
                Environment.SetEnvironmentVariable("CONFLUX_DATA",
                    Path.Combine(Path.GetTempPath(), "conflux-presentation-tests-" + Environment.ProcessId));
        }

        /// <summary>Loads a new scene made by <paramref name="build"/> and runs its first frame.</summary>
        public static void Load(Action build)
        {
            string name = "PresentationTest" + ++_scenes;
            EngineHost.RegisterScene(name, build);
            var error = Console.Error;
            Console.SetError(Log);
            try
            {
                if (!EngineHost.Booted) EngineHost.Boot(typeof(WorldView).Assembly, typeof(SimRunner).Assembly);
                else
                {
                    SceneManager.LoadScene(name);
                    EngineHost.Step();
                }
            }
            finally { Console.SetError(error); }
            Steps(1);
        }

        /// <summary>Steps frames until <paramref name="done"/> holds (at most <paramref name="limit"/>).</summary>
        public static bool StepUntil(Func<bool> done, int limit = 600)
        {
            for (int i = 0; i < limit; i++)
            {
                if (done()) return true;
                Steps(1);
            }
            return done();
        }

        public static void Steps(int frames)
        {
            var error = Console.Error;
            Console.SetError(Log);
            try
            {
                for (int i = 0; i < frames; i++) EngineHost.Step();
            }
            finally { Console.SetError(error); }
            string[] logged = Logged();
            if (logged.Length > 0) throw new InvalidOperationException("Logged in the frame:\n" + string.Join("\n", logged));
        }

        /// <summary>The errors and exceptions the engine logged since the last call.</summary>
        private static string[] Logged()
        {
            string text = Log.ToString();
            Log.GetStringBuilder().Clear();
            return Regex.Matches(text, @"^(Exception|Error): .*(\n\s+at .*)*", RegexOptions.Multiline)
                .Select(m => m.Value).Distinct().ToArray();
        }

        /// <summary>Sets a serialized field, as the scene asset would.</summary>
        public static T Wire<T>(this T target, string field, object value) where T : class
        {
            var info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingFieldException(target.GetType().Name, field);
            info.SetValue(target, value);
            return target;
        }

        /// <summary>The player's "Player" map on the keyboard.</summary>
        public static InputActionAsset Controls()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            var map = asset.AddActionMap("Player");
            map.AddAction("Move").AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            map.AddAction("Point", InputActionType.Value, "<Pointer>/position");
            foreach (var (action, key) in new[] { ("Tree", "t"), ("Interact", "f"), ("Cancel", "escape"),
                ("Primary", "j"), ("Secondary", "k"), ("SlotQ", "q"), ("SlotE", "e"), ("Dash", "space"),
                ("Ultimate", "r"), ("Inspect", "leftAlt") })
                map.AddAction(action, InputActionType.Button, "<Keyboard>/" + key);
            return asset;
        }

        /// <summary>The player object: its input and the runner that steps the simulation.</summary>
        public static SimRunner Runner(SceneMode mode, HubData hub = null)
        {
            var player = new GameObject("Player");
            var input = player.AddComponent<LocalPlayerInput>().Wire("_controls", Controls());
            return player.AddComponent<SimRunner>().Wire("_input", input).Wire("_mode", mode).Wire("_hub", hub);
        }

        /// <summary>A prefab of a body with its animator rig.</summary>
        private static T Body<T>(string name) where T : MonoBehaviour
        {
            var prefab = EngineHost.CreatePrefab(name);
            var rig = prefab.AddComponent<CharacterAnimator>().Wire("_animator", prefab.AddComponent<Animator>());
            return prefab.AddComponent<T>().Wire("_animator", rig);
        }

        /// <summary>A solo run with its bots, drawn by the world view; <paramref name="more"/> adds the
        /// views a test needs.</summary>
        public static (SimRunner Runner, WorldView World) Run(Action<SimRunner, WorldView> more = null)
        {
            SimRunner runner = null;
            WorldView world = null;
            Load(() =>
            {
                runner = Runner(SceneMode.Run);
                world = World(runner);
                more?.Invoke(runner, world);
            });
            return (runner, world);
        }

        /// <summary>A kit for every theme: the floor tiles and each door's portal, blank.</summary>
        public static ThemeKit[] Kits()
        {
            foreach (string material in new[] { "RoomBackdrop", "RoomFoundation", "FloorTreatments" })
                EngineHost.RegisterResource(material, new Material(Shader.Find(material)));
            var tile = EngineHost.CreatePrefab("Floor tile");
            var portal = EngineHost.CreatePrefab("Portal");
            return Enum.GetValues<RoomTheme>().Select(theme =>
            {
                var kit = ScriptableObject.CreateInstance<ThemeKit>();
                kit.Theme = theme;
                kit.FloorSmall = new ThemePiece { Prefab = tile };
                kit.RiftPortal = portal;
                return kit;
            }).ToArray();
        }

        /// <summary>The floor tiles standing in a room view.</summary>
        public static int Tiles(RoomView room)
            => room.GetComponentsInChildren<Transform>().Count(t => t.name == "Floor tile" && t.parent.name == "Room pieces");

        /// <summary>The floor cells of a layout.</summary>
        public static int Cells(RoomLayout layout)
        {
            int cells = 0;
            for (int row = 0; row < layout.Grid.Rows; row++)
                for (int column = 0; column < layout.Grid.Columns; column++)
                    if (layout.Grid.IsFloor(column, row)) cells++;
            return cells;
        }

        /// <summary>The world view with blank prefabs for the player and every enemy kind.</summary>
        public static WorldView World(SimRunner runner)
        {
            var playerPrefab = Body<PlayerView>("Caster");
            var enemyPrefab = Body<EnemyView>("Enemy");
            var enemies = ScriptableObject.CreateInstance<EnemyPrefabs>();
            enemies.Configure(Enum.GetValues<EnemyKind>()
                .Select(kind => new EnemyPrefabs.Entry { Kind = kind, Prefab = enemyPrefab }).ToArray());
            return new GameObject("World").AddComponent<WorldView>()
                .Wire("_runner", runner).Wire("_playerPrefab", playerPrefab).Wire("_enemyPrefabs", enemies)
                .Wire("_effects", ScriptableObject.CreateInstance<EffectLibrary>());
        }
    }
}
