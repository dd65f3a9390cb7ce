using Conflux.Characters;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.UI;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Conflux.Start
{
    /// <summary>
    /// The assets the scenes share, each made once like the project's asset files, in its plainest
    /// working form: tables and libraries left empty where the views take an absent entry, and a
    /// blank placeholder where art is loaded that is missing here.
    /// </summary>
    public static class Assets
    {
        static HubData _hub;
        static InputActionAsset _controls;
        static PanelSettings _panel;
        static PlayerView _caster;
        static EnemyPrefabs _enemies;
        static EffectLibrary _effects;
        static SoundBank _sounds;
        static AudioMixer _mixer;
        static AbilityIcons _abilityIcons;
        static StatusIcons _statusIcons;
        static RunIcons _runIcons;

        /// <summary>The materials and textures the views load by path, as blank placeholders.</summary>
        public static void RegisterResources()
        {
            foreach (string material in new[] { "RoomBackdrop", "RoomFoundation", "FloorTreatments", "MarkedGround", "WardenNovaDome" })
                EngineHost.RegisterResource(material, new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = material });
            EngineHost.RegisterResource(GameCursor.ResourceName, new Texture2D(32, 32) { name = GameCursor.ResourceName });
        }

        /// <summary>
        /// The town: a walled square, the spawn in the middle, the three class pedestals south of
        /// it, the rift to the north, the practice portal further south, the Waystone and the Ledger
        /// west and east, the companion board and the wardrobe in the southern corners.
        /// </summary>
        public static HubData Hub
        {
            get
            {
                if (_hub != null) return _hub;
                _hub = ScriptableObject.CreateInstance<HubData>();
                _hub.name = "Hub";
                _hub.Configure(
                    walls: new[]
                    {
                        Wall(-17f, -17f, 17f, -16f), Wall(-17f, 16f, 17f, 17f),
                        Wall(-17f, -16f, -16f, 16f), Wall(16f, -16f, 17f, 16f),
                    },
                    playerSpawn: Vector2.zero,
                    pedestals: new[] { new Vector2(-4f, -4f), new Vector2(0f, -4f), new Vector2(4f, -4f) },
                    rift: new Vector2(0f, 9f),
                    waystone: new Vector2(-9f, 0f),
                    ledger: new Vector2(9f, 0f),
                    practicePortal: new Vector2(0f, -11f),
                    companions: new Vector2(-9f, -9f),
                    wardrobe: new Vector2(9f, -9f));
                return _hub;
            }
        }

        static HubData.Wall Wall(float minX, float minY, float maxX, float maxY)
            => new HubData.Wall { Min = new Vector2(minX, minY), Max = new Vector2(maxX, maxY) };

        /// <summary>
        /// The "Player" action map: Move on WASD (its composite first, so the parts are bindings 1 to 4
        /// as RebindSlots reads them), Point on the pointer, and the buttons on keys and mouse buttons.
        /// </summary>
        public static InputActionAsset Controls
        {
            get
            {
                if (_controls != null) return _controls;
                _controls = ScriptableObject.CreateInstance<InputActionAsset>();
                _controls.name = "Controls";
                InputActionMap map = _controls.AddActionMap(LocalPlayerInput.ActionMapName);
                map.AddAction("Move", InputActionType.Value).AddCompositeBinding("2DVector")
                    .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                    .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
                map.AddAction("Point", InputActionType.Value, "<Pointer>/position");
                map.AddAction("Tree", InputActionType.Button, "<Keyboard>/tab");
                map.AddAction("Interact", InputActionType.Button, "<Keyboard>/f");
                map.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape");
                map.AddAction("Primary", InputActionType.Button, "<Mouse>/leftButton");
                map.AddAction("Secondary", InputActionType.Button, "<Mouse>/rightButton");
                map.AddAction("SlotQ", InputActionType.Button, "<Keyboard>/q");
                map.AddAction("SlotE", InputActionType.Button, "<Keyboard>/e");
                map.AddAction("Dash", InputActionType.Button, "<Keyboard>/space");
                map.AddAction("Ultimate", InputActionType.Button, "<Keyboard>/r");
                map.AddAction("Inspect", InputActionType.Button, "<Keyboard>/alt");
                return _controls;
            }
        }

        /// <summary>The screen's panel.</summary>
        public static PanelSettings Panel => _panel != null ? _panel : _panel = Named(ScriptableObject.CreateInstance<PanelSettings>(), "Screen");

        /// <summary>A caster's body: the view on a rig whose animator has no controller.</summary>
        public static PlayerView Caster
        {
            get
            {
                if (_caster != null) return _caster;
                GameObject go = EngineHost.CreatePrefab("Caster");
                Animator animator = go.AddComponent<Animator>();
                CharacterAnimator driver = go.AddComponent<CharacterAnimator>().Set("_animator", animator);
                return _caster = go.AddComponent<PlayerView>().Set("_animator", driver);
            }
        }

        /// <summary>No enemy body is authored here; an enemy without one is simulated and not drawn.</summary>
        public static EnemyPrefabs Enemies => _enemies != null ? _enemies : _enemies = Named(ScriptableObject.CreateInstance<EnemyPrefabs>(), "Enemies");

        /// <summary>No effect is authored here; the library's callers take every entry as optional.</summary>
        public static EffectLibrary Effects => _effects != null ? _effects : _effects = Named(ScriptableObject.CreateInstance<EffectLibrary>(), "Effects");

        /// <summary>No sound is authored here; the game plays silent.</summary>
        public static SoundBank Sounds => _sounds != null ? _sounds : _sounds = Named(ScriptableObject.CreateInstance<SoundBank>(), "Sounds");

        /// <summary>The mixer with the groups the audio view routes through.</summary>
        public static AudioMixer Mixer => _mixer ??= new AudioMixer("Master", "Master/Sfx", "Master/Stings", "Master/UI", "Master/Music");

        public static AbilityIcons AbilityIcons => _abilityIcons != null ? _abilityIcons : _abilityIcons = Named(ScriptableObject.CreateInstance<AbilityIcons>(), "Ability icons");
        public static StatusIcons StatusIcons => _statusIcons != null ? _statusIcons : _statusIcons = Named(ScriptableObject.CreateInstance<StatusIcons>(), "Status icons");
        public static RunIcons RunIcons => _runIcons != null ? _runIcons : _runIcons = Named(ScriptableObject.CreateInstance<RunIcons>(), "Run icons");

        static T Named<T>(T asset, string name) where T : Object
        {
            asset.name = name;
            return asset;
        }
    }
}
