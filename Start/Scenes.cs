using System.Reflection;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.Start
{
    /// <summary>
    /// The two scenes the game loads by name, and the UI kit's design rig, built in code from the project's own components with
    /// their serialized fields wired, as the scene files of the editor would hold them.
    /// </summary>
    public static class Scenes
    {
        /// <summary>The assemblies whose [RuntimeInitializeOnLoadMethod] methods the engine runs.</summary>
        public static Assembly[] GameAssemblies => new[]
        {
            typeof(Conflux.Core.CooldownTimer).Assembly,
            typeof(Conflux.Sim.ClassId).Assembly,
            typeof(Conflux.Net.AuthorityGameNetwork).Assembly,
            typeof(Conflux.Net.Transport.RelayTransport).Assembly,
            typeof(CameraRig).Assembly,
            typeof(SimRunner).Assembly,
            typeof(WorldView).Assembly,
            typeof(MenuView).Assembly,
        };

        /// <summary>
        /// The game's touch preview (its "Android preview for desktop and CI"): the touch controls
        /// instead of keyboard and mouse. Boot clears the preview, so each scene sets it as it builds.
        /// </summary>
        public static bool Touch { get; set; }

        /// <summary>The UI kit's design rig opens instead of the Hub.</summary>
        public static bool UiKit { get; set; }

        /// <summary>The design rig's scene, the engine's own in the editor.</summary>
        public const string UiKitSceneName = "UiKit";

        /// <summary>
        /// The resources the game loads by path, then "Hub" first (or the design rig when asked):
        /// the engine loads it at boot.
        /// </summary>
        public static void Register()
        {
            Assets.RegisterResources();
            if (UiKit) EngineHost.RegisterScene(UiKitSceneName, BuildUiKit);
            EngineHost.RegisterScene(SimRunner.HubSceneName, BuildHub);
            EngineHost.RegisterScene(SimRunner.RunSceneName, BuildRoom);
        }

        /// <summary>
        /// The town: the camera, the player with the hub's flow, the world and station views, the
        /// audio, and the screen with the hub's panels over the HUD and menus.
        /// </summary>
        static void BuildHub()
        {
            if (Touch) MobileInputMode.Preview = true;
            HubData hub = Assets.Hub;
            CameraRig rig = MainCamera(SimSpace.ToWorld(hub.PlayerSpawn));
            SimRunner runner = Player(SceneMode.Hub, hub);
            WorldView world = World(runner, rig);
            HubFlow flow = runner.gameObject.AddComponent<HubFlow>()
                .Set("_runner", runner).Set("_input", runner.Input).Set("_world", world);
            HubStationsView stations = new GameObject("Stations").AddComponent<HubStationsView>()
                .Set("_runner", runner).Set("_world", world);
            Audio(runner, world, rig);
            GameObject ui = Screen(runner, null, world);
            ui.AddComponent<HubView>().Set("_flow", flow).Set("_stations", stations).Set("_runIcons", Assets.RunIcons);
        }

        /// <summary>
        /// A dungeon room (and the practice arena): the camera, the player, the room and world views,
        /// the service and practice props, the audio, and the screen with the HUD, screens and menus.
        /// </summary>
        static void BuildRoom()
        {
            if (Touch) MobileInputMode.Preview = true;
            CameraRig rig = MainCamera(Vector3.zero);
            SimRunner runner = Player(SceneMode.Run, null);
            RoomView room = new GameObject("Room").AddComponent<RoomView>().Set("_runner", runner);
            WorldView world = World(runner, rig);
            new GameObject("Service props").AddComponent<RunProps>().Set("_runner", runner)
                .Set("_stall", Placeholder("Merchant stall")).Set("_campfire", Placeholder("Campfire"));
            PracticeProps practice = new GameObject("Practice props").AddComponent<PracticeProps>().Set("_runner", runner)
                .Set("_shrine", Placeholder("Shrine")).Set("_lever", Placeholder("Lever"))
                .Set("_leverLit", Placeholder("Lever lit")).Set("_leverUnlit", Placeholder("Lever unlit"))
                .Set("_spawner", Placeholder("Spawner")).Set("_rack", Placeholder("Rack"))
                .Set("_pedestals", new[] { Placeholder("Pedestal 1"), Placeholder("Pedestal 2"), Placeholder("Pedestal 3") });
            Audio(runner, world, rig);
            GameObject ui = Screen(runner, room, world);
            ui.AddComponent<PracticeLabels>().Set("_runner", runner).Set("_props", practice).Set("_runIcons", Assets.RunIcons);
        }

        /// <summary>The design rig: one UI document with the kit's pages, its icon sets wired.</summary>
        static void BuildUiKit()
        {
            var go = new GameObject("UI kit");
            go.AddComponent<UIDocument>().panelSettings = Assets.Panel;
            go.AddComponent<UiKitView>().Set("_abilities", Assets.AbilityIcons).Set("_statuses", Assets.StatusIcons)
                .Set("_run", Assets.RunIcons);
        }

        /// <summary>The main camera, on the hero camera's rig, placed over the point the scene opens at.</summary>
        static CameraRig MainCamera(Vector3 over)
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.SetPositionAndRotation(CameraRig.DesiredPosition(over, 55f, 25f), CameraRig.DesiredRotation(55f));
            go.AddComponent<Camera>();
            go.AddComponent<AudioListener>();
            return go.AddComponent<CameraRig>();
        }

        /// <summary>The local player: its input seat and the runner that owns the simulation.</summary>
        static SimRunner Player(SceneMode mode, HubData hub)
        {
            var go = new GameObject("Player");
            var input = go.AddComponent<LocalPlayerInput>().Set("_controls", Assets.Controls);
            return go.AddComponent<SimRunner>().Set("_input", input).Set("_mode", mode).Set("_hub", hub);
        }

        /// <summary>The world's view: the casters, enemies and effects of the runner's simulation.</summary>
        static WorldView World(SimRunner runner, CameraRig rig)
            => new GameObject("World").AddComponent<WorldView>()
                .Set("_runner", runner).Set("_playerPrefab", Assets.Caster).Set("_enemyPrefabs", Assets.Enemies)
                .Set("_effects", Assets.Effects).Set("_cameraRig", rig);

        /// <summary>The sound of the world and the screens; it builds its own music player.</summary>
        static void Audio(SimRunner runner, WorldView world, CameraRig rig)
            => new GameObject("Audio").AddComponent<AudioView>()
                .Set("_runner", runner).Set("_world", world).Set("_camera", rig.GetComponent<Camera>())
                .Set("_bank", Assets.Sounds).Set("_mixer", Assets.Mixer);

        /// <summary>
        /// The screen: one UI document carrying the HUD, the screens, the menu, the player
        /// bars and the enemy and reaction overlays (they find each other on it).
        /// </summary>
        static GameObject Screen(SimRunner runner, RoomView room, WorldView world)
        {
            var go = new GameObject("UI");
            go.AddComponent<UIDocument>().panelSettings = Assets.Panel;
            go.AddComponent<HudView>().Set("_runner", runner).Set("_icons", Assets.AbilityIcons).Set("_runIcons", Assets.RunIcons)
                .Set("_roomView", room);
            go.AddComponent<ScreensView>().Set("_runner", runner).Set("_abilityIcons", Assets.AbilityIcons)
                .Set("_runIcons", Assets.RunIcons).Set("_statusIcons", Assets.StatusIcons);
            go.AddComponent<MenuView>().Set("_runner", runner);
            go.AddComponent<PlayerBars>().Set("_runner", runner).Set("_world", world).Set("_icons", Assets.StatusIcons);
            go.AddComponent<EnemyOverlay>().Set("_runner", runner).Set("_icons", Assets.StatusIcons);
            go.AddComponent<ReactionLabels>().Set("_runner", runner);
            return go;
        }

        /// <summary>A blank stand-in for a prop whose art is missing.</summary>
        static GameObject Placeholder(string name) => new GameObject(name);
    }
}
