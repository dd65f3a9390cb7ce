/*
 * Hosts up to four isolated preview worlds at once. Each one holds a slot, its own sim origin, a
 * camera, a floor and a render texture, and mirrors its world's events into views drawn only on
 * layer 31. Begin claims a slot, builds the target, camera, floor and character views, then hooks
 * the render pipeline; End undoes all of that and frees the slot, and OnDestroy calls End. Each
 * Step advances the world, turns its frame events into view changes through Handle, syncs
 * effigies, orbits and storm, then adopts new scene roots near the stage. LateUpdate keeps every
 * adopted object on the preview layer, and BeginRender masks that layer off every camera that is
 * not a sandbox camera.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Conflux.Presentation
{
    /// Runs an isolated preview world and draws it on its own layer into a
    /// render texture. Every view it shows is adopted, together with any new
    /// scene root that appears on the stage, so ending the sandbox removes the
    /// whole stage with it.
    public sealed class PreviewSandbox : MonoBehaviour
    {
        /// <summary>
        /// Frame target size; 512 by 288 gives a 16:9 aspect.
        /// </summary>
        public const int Width = 512;
        public const int Height = 288;
        /// Masked off every other camera, so the preview draws only into its
        /// own target.
        public const int Layer = 31;
        public const string LayerName = "Preview";
        /// <summary>
        /// Passed to PreviewWorld as the caster id on every Begin.
        /// </summary>
        public const int CasterId = 1;
        /// <summary>
        /// Size of the shared slot table; a fifth Begin while four sandboxes are running gets null.
        /// </summary>
        public const int MaxSandboxes = 4;
        /// <summary>
        /// Pitch is the camera angle in degrees handed to CameraRig. Reach is both the half-width
        /// of the square OnStage area and the reach registered with the chain pool.
        /// </summary>
        private const float Pitch = 55f;
        private const float Reach = 30f;
        private const float FloorShade = 0.5f;
        private const int FloorColumns = 7;
        private const int FloorRows = 6;
        private const int WideColumns = 9;
        private const int WideRows = 7;
        /// <summary>
        /// Stage distances at or above this switch the floor to the 9 by 7 grid; the 10.5 default
        /// distance keeps the 7 by 6 grid.
        /// </summary>
        private const float WideFrom = 12.5f;
        /// <summary>
        /// Spacing between floor tiles, and the scale of the fallback plane.
        /// </summary>
        private const float Tile = 4f;
        /// <summary>
        /// Summed across every sandbox instance, so dividing by the counts gives averages;
        /// ResetTimings zeroes all four.
        /// </summary>
        public static double UpdateMs, RenderMs;
        public static int UpdateCount, RenderCount;
        /// <summary>
        /// One flag per slot, shared by all instances; Begin claims a slot and End frees it.
        /// </summary>
        private static readonly bool[] Used = new bool[MaxSandboxes];

        private PreviewWorld _world;
        private PreviewAssets _assets;
        /// <summary>
        /// -1 means no slot is held; End frees a slot only when this is non-negative.
        /// </summary>
        private int _slot = -1;
        /// <summary>
        /// Set by EndRender once the sandbox camera has drawn; Step uses it to keep a paused
        /// preview's camera on until that first frame exists.
        /// </summary>
        private bool _rendered;
        /// <summary>
        /// Set false to pause: Step stops advancing and LateUpdate stops re-layering. Begin sets it
        /// back to true.
        /// </summary>
        public bool Live { get; set; } = true;
        private Camera _camera;
        private RenderTexture _target;
        private GameObject _floor;
        private ChainEffectPool _chains;
        private PlayerView _player;
        private readonly List<PlayerView> _allies = new List<PlayerView>();
        private HitSparks _sparks;
        private readonly SparkGate _sparkGate = new SparkGate();
        private DeathShards _deathShards;
        private GroundMarks _marks;
        private UltimateFacetLooks _looks;
        /// <summary>
        /// Stage of each lightning rod strike, keyed by the strike event's Subject and consumed
        /// when an effect with that OwnerId spawns.
        /// </summary>
        private readonly Dictionary<int, int> _lightningRodStages = new Dictionary<int, int>();
        private readonly Dictionary<int, EnemyView> _enemies = new Dictionary<int, EnemyView>();
        private readonly Dictionary<int, EffectView> _effects = new Dictionary<int, EffectView>();
        private readonly Dictionary<int, EffigyView> _effigies = new Dictionary<int, EffigyView>();
        private readonly Dictionary<int, OrbitView> _orbits = new Dictionary<int, OrbitView>();
        private readonly EffigySummonMarks _summonMarks = new EffigySummonMarks();
        /// <summary>
        /// Scratch id list for removals made after enumeration; also lent to OrbitView.Sync.
        /// </summary>
        private readonly List<int> _gone = new List<int>();
        /// <summary>
        /// Everything End destroys. Adopt adds without duplicates, and LateUpdate drops entries
        /// that have been destroyed.
        /// </summary>
        private readonly List<GameObject> _owned = new List<GameObject>();
        private readonly List<GameObject> _roots = new List<GameObject>();
        /// <summary>
        /// Scene roots present before the world advances, so Step can tell which roots appeared
        /// during the step.
        /// </summary>
        private readonly HashSet<GameObject> _before = new HashSet<GameObject>();
        private readonly List<Transform> _children = new List<Transform>();
        private readonly Stopwatch _watch = new Stopwatch();
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so slot flags left in static memory
        /// by an earlier play session are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => System.Array.Clear(Used, 0, Used.Length);

        public static void ResetTimings()
        {
            UpdateMs = RenderMs = 0;
            UpdateCount = RenderCount = 0;
        }
        /// Optional sound for the preview; stopped and cleared by End.
        public PreviewAudio Audio { get; set; }
        /// Where the casting character stands, for anchoring a tooltip above
        /// it. The stage origin until anything is cast.
        public Vector3 CasterPosition => _player != null ? _player.transform.position : StageOrigin;
        /// Restarts the preview world.
        public void Restart() => _world?.Restart();
        public RenderTexture Texture => _target;
        public Camera SandboxCamera => _camera;
        public SimWorld World => _world?.World;
        public PreviewWorld Preview => _world;
        /// <summary>
        /// 0 when no preview world is running.
        /// </summary>
        public int LoopTick => _world?.LoopTick ?? 0;
        /// World position of the preview world's origin, or zero before Begin.
        public Vector3 StageOrigin => _world != null ? SimSpace.ToWorld(_world.Origin, 0) : Vector3.zero;

        /// Begins with the assets found in the scene.
        public RenderTexture Begin(PreviewStage stage) => Begin(stage, PreviewAssets.FromScene());
        /// Returns the frame target, or null when the stage is missing, the
        /// assets are incomplete or every sandbox slot is already busy.
        public RenderTexture Begin(PreviewStage stage, PreviewAssets assets)
        {
            // Tears down any previous run first, so a second Begin frees the old slot before
            // claiming a new one, even if the new Begin then fails.
            End();
            // Checked before a slot is claimed, so a rejected Begin holds no slot.
            if (stage == null || !assets.Complete)
            {
                return null;
            }
            // Takes the lowest free slot, and the _slot < 0 condition stops the loop once one is
            // claimed. Example: with slots 0 and 1 busy, slot 2 is taken.
            for (int i = 0; i < MaxSandboxes && _slot < 0; i++)
            {
                if (!Used[i])
                {
                    Used[i] = true;
                    _slot = i;
                }
            }
            if (_slot < 0)
            {
                return null;
            }
            _assets = assets;
            _looks = new UltimateFacetLooks(assets.Effects, transform);
            Live = true;
            _rendered = false;
            // Each slot gets its own sim origin, 200 apart on x: slot 0 is at (2000, 2000) and
            // slot 3 at (2600, 2000).
            _world = new PreviewWorld(stage, new Vec2((SimScalar)(2000 + 200 * _slot), (SimScalar)2000), CasterId);
            // 24-bit depth with sRGB colour; Create allocates the texture before the camera
            // targets it.
            _target = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "Preview sandbox " + _slot
            };
            _target.Create();
            // The camera needs _target and _world, and the floor needs _world and _assets, so both
            // are built after those are set.
            BuildCamera(stage);
            BuildFloor();
            _chains = new GameObject("Preview sandbox chains " + _slot).AddComponent<ChainEffectPool>();
            _chains.transform.SetParent(transform, false);
            // Registers this stage's origin and Reach with the pool; End removes it again with
            // RemoveStage.
            ChainEffectPool.AddStage(_chains, StageOrigin, Reach);
            // Owned like any spawned effect, so End removes the pool too.
            Adopt(_chains.gameObject);
            // Every Instantiate goes through Adopt, which puts the copy on the preview layer and
            // lists it for End.
            _player = Adopt(Object.Instantiate(_assets.Player));
            _player.Seated = false;
            _player.Bind(_world.Loop, _world.PlayerId);
            _player.Dress(stage.Class);
            // Each ally gets its own player view, bound to its own id and dressed in the class
            // that its run entry records.
            foreach (int id in _world.AllyIds)
            {
                PlayerView ally = Adopt(Object.Instantiate(_assets.Player));
                ally.Seated = false;
                ally.Bind(_world.Loop, id);
                ally.Dress(_world.World.Run.Players.Find(p => p.PlayerId == id).Class);
                _allies.Add(ally);
            }
            // Each optional effect prefab is copied only if the library has it; otherwise its
            // field stays null.
            if (_assets.Effects.HitSparks != null)
            {
                _sparks = Adopt(Object.Instantiate(_assets.Effects.HitSparks));
            }
            if (_assets.Effects.DeathShards != null)
            {
                _deathShards = Adopt(Object.Instantiate(_assets.Effects.DeathShards));
            }
            if (_assets.Effects.GroundMarks != null)
            {
                _marks = Adopt(Object.Instantiate(_assets.Effects.GroundMarks));
            }
            if (_assets.Effects.CastBursts != null)
            {
                _player.Bursts = Adopt(Object.Instantiate(_assets.Effects.CastBursts));
            }
            // Views for enemies already present at start. Later spawns arrive through EnemySpawned
            // or through the catch-up loop in Step.
            foreach (EnemyState enemy in _world.World.Enemies)
            {
                ShowEnemy(enemy.Id);
            }
            // Hooked last, after every object exists; End unhooks first.
            RenderPipelineManager.beginCameraRendering += BeginRender;
            RenderPipelineManager.endCameraRendering += EndRender;
            return _target;
        }

        public void End()
        {
            // Unhooking first keeps render callbacks away from a half-torn-down sandbox. Removing
            // a delegate that was never added does nothing, so End also works before any Begin.
            RenderPipelineManager.beginCameraRendering -= BeginRender;
            RenderPipelineManager.endCameraRendering -= EndRender;
            if (Audio != null)
            {
                Audio.Stop();
                Audio = null;
            }
            if (_chains != null)
            {
                ChainEffectPool.RemoveStage(_chains);
            }
            foreach (GameObject owned in _owned)
            {
                // Entries may already be destroyed; Unity's overloaded null check skips them.
                if (owned != null)
                {
                    Kill(owned);
                }
            }
            _owned.Clear();
            // The views in these maps are dropped here, not destroyed; the adopted ones were
            // already killed above.
            _enemies.Clear();
            _effects.Clear();
            _effigies.Clear();
            _orbits.Clear();
            _allies.Clear();
            _lightningRodStages.Clear();
            // Reset so that after the next Begin, SyncStorm starts from no storm shown.
            _storm = false;
            _looks?.Dispose();
            _looks = null;
            _player = null;
            _sparks = null;
            _deathShards = null;
            _marks = null;
            _chains = null;
            if (_floor != null)
            {
                Kill(_floor);
            }
            if (_camera != null)
            {
                Kill(_camera.gameObject);
            }
            if (_target != null)
            {
                // Release frees the GPU memory before the texture object itself is destroyed.
                _target.Release();
                Kill(_target);
            }
            _floor = null;
            _camera = null;
            _target = null;
            _world = null;
            // The slot is freed last, after every resource it held is gone.
            if (_slot >= 0)
            {
                Used[_slot] = false;
            }
            _slot = -1;
        }

        /// <summary>
        /// Frees the slot and the texture when the component goes away, even if End was never
        /// called.
        /// </summary>
        private void OnDestroy() => End();

        /// The rig runs outside play mode in the editor, where Destroy is
        /// an error rather than a quiet removal.
        private static void Kill(Object o)
        {
            if (Application.isPlaying)
            {
                Destroy(o);
            }
            else
            {
                DestroyImmediate(o);
            }
        }

        /// Whether a camera draws the preview layer and nothing else.
        private static bool IsSandboxCamera(Camera camera)
        {
            // int.MinValue has only bit 31 set, which matches Layer. This is therefore true for
            // every sandbox camera and false for any camera that also draws other layers.
            return camera != null && camera.cullingMask == int.MinValue;
        }

        private void BuildCamera(PreviewStage stage)
        {
            // Parented under the sandbox, so the camera moves and dies with it.
            GameObject rig = new GameObject("Preview sandbox camera " + _slot);
            rig.transform.SetParent(transform, false);
            _camera = rig.AddComponent<Camera>();
            _camera.cullingMask = int.MinValue;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.07f, 0.07f, 0.09f);
            _camera.fieldOfView = 40;
            _camera.nearClipPlane = 0.3f;
            _camera.farClipPlane = 60;
            _camera.targetTexture = _target;
            // A lower depth orders this camera before cameras with higher depth.
            _camera.depth = -10;
            UniversalAdditionalCameraData data = _camera.GetUniversalAdditionalCameraData();
            UniversalAdditionalCameraData main = Camera.main != null ? Camera.main.GetUniversalAdditionalCameraData() : null;
            // Post-processing follows the main camera when there is one, and stays on when there
            // is none.
            data.renderPostProcessing = main == null || main.renderPostProcessing;
            if (main != null)
            {
                // Field of view, volume mask and antialiasing are copied from the main camera; the
                // 40 set above remains only when there is no main camera.
                _camera.fieldOfView = Camera.main.fieldOfView;
                data.volumeLayerMask = main.volumeLayerMask;
                data.antialiasing = main.antialiasing;
            }
            Vector3 focus = SimSpace.ToWorld(_world.Origin + stage.Focus, 0);
            // A zero or negative stage distance falls back to 10.5.
            float distance = stage.Distance > 0 ? stage.Distance : 10.5f;
            rig.transform.SetPositionAndRotation(CameraRig.DesiredPosition(focus, Pitch, distance),
                CameraRig.DesiredRotation(Pitch));
        }

        private void BuildFloor()
        {
            _floor = new GameObject("Preview sandbox floor " + _slot);
            // Centred on the stage focus, then pushed 4 units along world forward.
            _floor.transform.SetPositionAndRotation(SimSpace.ToWorld(_world.Origin + _world.Stage.Focus, 0) +
                Vector3.forward * 4f, Quaternion.identity);
            bool wide = _world.Stage.Distance >= WideFrom;
            int columns = wide ? WideColumns : FloorColumns;
            int rows = wide ? WideRows : FloorRows;
            ThemeKit kit = _assets.Floor;
            // Uses the first large floor piece of the theme kit. With no kit or an empty
            // FloorLarge, default leaves the piece unset, and a grey plane is built instead.
            ThemePiece piece = kit != null && kit.FloorLarge.Length > 0 ? kit.FloorLarge[0] : default;
            if (piece.IsSet)
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Half of the kit's floor tint, carried on one block shared by every tile.
                block.SetColor(BaseColorId, kit.FloorTint * FloorShade);
                // Each slot is lowered by this scaled height, so the piece's y at Bottom + Size.y
                // lands at the floor's height.
                float drop = (piece.Bottom + piece.Size.y) * piece.Scale.y;
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < columns; col++)
                    {
                        // An outer slot carries the scale and the grid offset. The inner tile
                        // keeps the prefab's own local position and rotation, turned by Yaw.
                        Transform slot = new GameObject("Tile").transform;
                        slot.SetParent(_floor.transform, false);
                        GameObject tile = Object.Instantiate(piece.Prefab.gameObject, slot, false);
                        Quaternion turn = Quaternion.Euler(0, piece.Yaw, 0);
                        tile.transform.localPosition = turn * piece.Prefab.transform.localPosition;
                        tile.transform.localRotation = turn * piece.Prefab.transform.localRotation;
                        // The grid is centred on the floor origin. With 7 columns, x runs from -12
                        // to 12 in steps of 4; with 6 rows, z runs from -10 to 10.
                        Vector3 desired = new Vector3((col - (columns - 1) * 0.5f) * Tile, 0,
                            (row - (rows - 1) * 0.5f) * Tile);
                        Vector3 scale = piece.Scale;
                        // The tile's geometric centre, not its pivot, lands on
                        // the grid point.
                        Vector3 centre = Vector3.Scale(piece.Centre, scale);
                        slot.localScale = scale;
                        slot.localPosition = new Vector3(desired.x - centre.x, -drop, desired.z - centre.z);
                        foreach (Renderer renderer in slot.GetComponentsInChildren<Renderer>(true))
                        {
                            // Material properties ride the block, so the shared
                            // floor material is never mutated.
                            renderer.SetPropertyBlock(block);
                        }
                    }
                }
            }
            else
            {
                GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Plane);
                // The collider is removed, so only the visual plane remains.
                Kill(slab.GetComponent<Collider>());
                slab.transform.SetParent(_floor.transform, false);
                slab.transform.localScale = new Vector3(Tile, 1, Tile);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor(BaseColorId, new Color(0.22f, 0.22f, 0.25f));
                slab.GetComponent<Renderer>().SetPropertyBlock(block);
            }
            // One pass layers every tile. The floor is not in _owned, so LateUpdate never
            // re-layers it and End kills it separately.
            SetLayer(_floor);
        }

        private void Update() => Step(Time.deltaTime);

        /// Advances the preview world and mirrors its events. While not live,
        /// the camera stays on until one frame has been rendered.
        public void Step(float seconds)
        {
            // Nothing runs before Begin or after End.
            if (_world == null)
            {
                return;
            }
            if (_camera != null)
            {
                _camera.enabled = Live || !_rendered;
            }
            if (!Live)
            {
                return;
            }
            _watch.Restart();
            // Snapshot of the root objects before the world advances; _roots is reused as a
            // scratch list.
            SceneManager.GetActiveScene().GetRootGameObjects(_roots);
            _before.Clear();
            foreach (GameObject root in _roots)
            {
                _before.Add(root);
            }
            // Advancing fills the loop's FrameEvents, which are handled in order right after.
            _world.Advance(seconds);
            IReadOnlyList<SimEvent> events = _world.Loop.FrameEvents;
            for (int i = 0; i < events.Count; i++)
            {
                SimEvent e = events[i];
                Handle(e);
            }
            // Audio steps after events are handled, so it sees the same frame the views just
            // mirrored.
            Audio?.Step(_world.Loop, _world.PlayerId, seconds);
            SyncEffigies(seconds);
            SyncOrbits();
            SyncStorm();
            // Any live enemy still without a view gets one here.
            foreach (EnemyState enemy in _world.World.Enemies)
            {
                // Dead enemies without a view are not shown, and ShowEnemy skips ids that already
                // have one.
                if (enemy.Alive)
                {
                    ShowEnemy(enemy.Id);
                }
            }
            // New scene roots on the stage were spawned by the preview's views.
            SceneManager.GetActiveScene().GetRootGameObjects(_roots);
            foreach (GameObject root in _roots)
            {
                // Only roots that are new this step and lie within Reach of the stage origin are
                // adopted; roots spawned elsewhere are left alone.
                if (!_before.Contains(root) && OnStage(root.transform.position))
                {
                    Adopt(root);
                }
            }
            _watch.Stop();
            // Accumulated only for live steps, because paused steps return before the stopwatch
            // starts.
            UpdateMs += _watch.Elapsed.TotalMilliseconds;
            UpdateCount++;
        }

        private void LateUpdate()
        {
            // Paused sandboxes skip re-layering.
            if (_world == null || !Live)
            {
                return;
            }
            // After every view's Update has run: drop destroyed objects and
            // keep the rest on the preview layer.
            for (int i = _owned.Count - 1; i >= 0; i--)
            {
                if (_owned[i] == null)
                {
                    _owned.RemoveAt(i);
                }
                else
                {
                    SetLayer(_owned[i]);
                }
            }
        }

        private void BeginRender(ScriptableRenderContext context, Camera camera)
        {
            // For this sandbox's own camera, only the start time is recorded; EndRender adds the
            // elapsed time.
            if (camera == _camera)
            {
                _renderStart = Stopwatch.GetTimestamp();
                return;
            }
            // Every other camera keeps the preview layer masked off.
            if (!IsSandboxCamera(camera))
            {
                // Runs for each camera on every render, so a camera created later, or a mask reset
                // later, is corrected before it draws.
                camera.cullingMask &= ~(1 << Layer);
            }
        }

        private void EndRender(ScriptableRenderContext context, Camera camera)
        {
            if (camera != _camera)
            {
                return;
            }
            _rendered = true;
            // Converts timestamp ticks to milliseconds. Example: 20,000 ticks at a frequency of
            // 10,000,000 per second is 2 ms.
            RenderMs += (Stopwatch.GetTimestamp() - _renderStart) * 1000.0 / Stopwatch.Frequency;
            RenderCount++;
        }

        /// <summary>
        /// Written by BeginRender and read by EndRender for the same camera.
        /// </summary>
        private double _renderStart;

        /// <summary>
        /// Mirrors one sim event into views. Every object a case creates is passed through Adopt,
        /// so it lands on the preview layer and is removed by End.
        /// </summary>
        private void Handle(in SimEvent e)
        {
            SimWorld world = _world.World;
            GameLoop loop = _world.Loop;
            EffectLibrary library = _assets.Effects;
            switch (e.Type)
            {
                case SimEventType.EnemySpawned:
                    ShowEnemy(e.Subject);
                    break;
                case SimEventType.EnemyDied:
                    // Removing the view from _enemies first means later events for this id find no
                    // view.
                    _sparkGate.Forget(e.Subject);
                    if (_enemies.Remove(e.Subject, out EnemyView dead) && dead != null)
                    {
                        EffectMoments.Died(library, world, dead);
                        dead.Die(_deathShards, _sparks, 1f);
                    }
                    break;
                case SimEventType.EnemyHit:
                    // Hits on enemies without a view are ignored entirely.
                    if (!_enemies.TryGetValue(e.Subject, out EnemyView hurt) || hurt == null)
                    {
                        break;
                    }
                    hurt.NoteDamage(e.Element, e.Reaction, e.Owner);
                    // When e.Other is the id of a shown effect, that effect reacts to striking
                    // this enemy.
                    if (_effects.TryGetValue(e.Other, out EffectView source))
                    {
                        EffectMoments.AreaStruck(source, hurt);
                    }
                    // Status damage only flickers the enemy. Other damage plays the hit, plus
                    // sparks when the spark gate allows this enemy at the current time.
                    if (FeedbackRules.IsStatusDamage(e))
                    {
                        hurt.StatusFlicker(FeedbackRules.StatusFlickerColour(e));
                    }
                    else
                    {
                        hurt.Hit(e);
                        if (_sparks != null && _sparkGate.Allow(e.Subject, Time.time))
                        {
                            _sparks.Play(hurt.Chest, FeedbackRules.SparkColour(e), e.Reaction != ReactedState.None,
                                ElementPalette.For(e.Reaction), 10);
                        }
                    }
                    break;
                case SimEventType.AbilityCast:
                    // Only the mirrored player's casts animate a view; other subjects are ignored.
                    if (_player != null && e.Subject == _world.PlayerId)
                    {
                        _player.Cast(e.Other);
                        _player.CastFeedback(e.Element, EffectLook.CastWeight(e.Ability), 1, e.Other);
                    }
                    break;
                case SimEventType.UltimateCast:
                    if (_player != null && e.Subject == _world.PlayerId)
                    {
                        Element selected = AbilityCatalog.Get(e.Ability).Element;
                        _player.Ultimate(selected, EffectLook.CastWeight(e.Ability), 1);
                        _player.Flash(ElementPalette.For(selected), 0.35f, 1);
                    }
                    break;
                case SimEventType.PlayerDashed:
                    if (_player != null && e.Subject == _world.PlayerId)
                    {
                        _player.Dash(1);
                    }
                    break;
                case SimEventType.EffigySummoned:
                    // Noted before the effigy lookup, so the mark is recorded even when no effigy
                    // is found.
                    _summonMarks.Summoned(e.Other);
                    EffigyState summoned = world.FindEffigy(e.Subject);
                    if (summoned == null)
                    {
                        break;
                    }
                    // A summon on an effigy that already has a view replays the summon on that
                    // view instead of creating another.
                    if (_effigies.TryGetValue(e.Subject, out EffigyView existing) && existing != null)
                    {
                        existing.PlaySummon((float)e.ReactionAmount);
                    }
                    else
                    {
                        _effigies[e.Subject] = Adopt(EffigyView.Create(library, transform, summoned, (float)e.ReactionAmount, 1f));
                    }
                    break;
                case SimEventType.EffigyHit:
                    if (_effigies.TryGetValue(e.Subject, out EffigyView struck) && struck != null)
                    {
                        struck.Hit(e.Owner != 0);
                    }
                    break;
                case SimEventType.EffigyEnded:
                    // Removed from the map before ending, so later hits on this id find no view.
                    if (_effigies.Remove(e.Subject, out EffigyView ender) && ender != null)
                    {
                        EffectMoments.EffigyEnded(library, world, e, ender, 1f);
                        ender.End(EffigyLook.EndingOf(e));
                    }
                    break;
                case SimEventType.EffectSpawned:
                    EffectState phase = loop.FindEffect(e.Subject);
                    // The checks run in order and each match stops there. A pulse therefore never
                    // also gets a generic view, and stormlines get no view here at all.
                    if (phase != null && EffectLook.EffigyPulse(phase))
                    {
                        // When Claim returns true, the pulse is not played.
                        if (_summonMarks.Claim(phase))
                            break;
                        EffigyView.PlayPulse(_effigies, world, phase);
                        break;
                    }
                    if (phase != null && EffectLook.IsFireDance(phase))
                    {
                        _looks.FireDance(phase, loop.EventWorld.Tick, 1f);
                        break;
                    }
                    if (phase != null && EffectLook.IsIcebreak(phase))
                    {
                        // The callback stays true only while this sandbox still draws the same
                        // PreviewWorld with the same loop. A wave that outlives End or a new Begin
                        // can therefore tell it is stale.
                        PreviewWorld drawing = _world;
                        _looks.IcebreakWave(phase, loop.EventWorld.Tick, 1,
                            () => ReferenceEquals(_world, drawing) && ReferenceEquals(_world.Loop, loop));
                        break;
                    }
                    if (phase != null && EffectLook.IsStormline(phase))
                    {
                        break;
                    }
                    // Effects with no prefab in the library get no view and no _effects entry.
                    EffectView phaseView = phase != null ? library.For(phase, world) : null;
                    if (phaseView == null)
                    {
                        break;
                    }
                    EffectView shown = Adopt(Object.Instantiate(phaseView));
                    shown.BindGround(library);
                    SkyBolt phaseBolt;
                    // Persistent ground enables friendly ground copies under this sandbox and
                    // adopts each one, so they join the preview layer and End's cleanup.
                    if (EffectLook.PersistentGround(phase))
                    {
                        // The friendly ground copies belong to the preview too.
                        HostileGroundUnion.EnableFriendly(loop, transform);
                        foreach (HostileGroundUnion holding in HostileGroundUnion.FriendlyOf(loop))
                        {
                            Adopt(holding);
                        }
                    }
                    shown.Show(loop, phase, 1f);
                    if (EffectLook.IsGlacialDraw(phase, loop.EventWorld))
                    {
                        Adopt(_looks.GlacialDraw(shown, 1f));
                    }
                    // A stage recorded by a LightningRodStrike for this effect's owner ramps the
                    // bolt and is then removed, so each stage is applied at most once. A strike
                    // that arrives after the effect spawns is not applied here.
                    if (EffectLook.IsLightningRod(phase, loop.EventWorld) &&
                        shown.TryGetComponent(out phaseBolt) &&
                        _lightningRodStages.Remove(phase.OwnerId, out int phaseStage))
                    {
                        phaseBolt.SetRamp(phaseStage);
                    }
                    // Overwrites any earlier view stored under the same id.
                    _effects[e.Subject] = shown;
                    break;
                case SimEventType.EffectEnded:
                    // The out value is null when no view exists. The moments below still run,
                    // using the effect state looked up after its end.
                    _effects.Remove(e.Subject, out EffectView ended);
                    if (ended != null)
                    {
                        ended.End();
                    }
                    EffectMoments.Impact(library, loop.FindEffect(e.Subject), world, ended, 1f, null);
                    EffectMoments.EndMark(_marks, loop.FindEffect(e.Subject), 1, 0f);
                    // Adopt accepts a null result, so nothing is added when there is no landing to
                    // show.
                    Adopt(_looks.FirestormLanded(loop.FindEffect(e.Subject), 1f));
                    break;
                case SimEventType.ArcStruck:
                    // An arc needs its source view; a missing target view is passed on as null.
                    if (!_enemies.TryGetValue(e.Subject, out EnemyView from))
                    {
                        break;
                    }
                    _enemies.TryGetValue(e.Other, out EnemyView to);
                    EffectMoments.ArcStruck(library, from, to, e.Position, e.Element, 1f);
                    break;
                case SimEventType.ShockSpread:
                    _enemies.TryGetValue(e.Subject, out EnemyView pierced);
                    _enemies.TryGetValue(e.Other, out EnemyView reached);
                    EffectMoments.ShockSpread(library, reached, pierced, true, true, 1f);
                    break;
                case SimEventType.Reaction:
                    PlayReaction(e.Reaction, e.Position);
                    // Area reactions skip this. Otherwise, effects stored under either id record
                    // the world point of the reaction.
                    if (!e.FromArea)
                    {
                        // Effects on either side mark where the reaction happened.
                        if (_effects.TryGetValue(e.Subject, out EffectView bubble))
                            bubble.SetReactionPoint(SimSpace.ToWorld(e.Position, 1));
                        if (_effects.TryGetValue(e.Other, out EffectView hold))
                            hold.SetReactionPoint(SimSpace.ToWorld(e.Position, 1));
                    }
                    break;
                case SimEventType.EnemyExploded:
                    PlayReaction(ReactedState.Conflux, e.Position,
                        (float)(e.ReactionAmount > SimScalar.Zero ? e.ReactionAmount : Tuning.VolatileExplosionRadius));
                    break;
                case SimEventType.FirestormMeteor:
                case SimEventType.HeatShockPulse:
                    Adopt(_looks.ForEvent(e, 1f));
                    break;
                case SimEventType.LightningRodStrike:
                    // Saved so the rod effect that spawns later for this owner can pick up its
                    // stage.
                    _lightningRodStages[e.Subject] = e.Other;
                    Adopt(_looks.ForEvent(e, 1f));
                    break;
                case SimEventType.FacetMoment:
                    // The player view is passed only when the event's subject is the mirrored
                    // player.
                    EffectMoments.FacetMoment(library, world, e, e.Subject == _world.PlayerId ? _player : null, _enemies, 1f);
                    break;
            }
        }

        /// <summary>
        /// Makes sure each world effigy has a view, turns every view each step, and ends views
        /// whose effigy has left the world.
        /// </summary>
        private void SyncEffigies(float seconds)
        {
            SimWorld world = _world.World;
            foreach (EffigyState effigy in world.Effigies)
            {
                if (!_effigies.TryGetValue(effigy.Id, out EffigyView view) || view == null)
                {
                    // Effigies that arrive without a summon event get a view with a summon amount
                    // of 0.
                    _effigies[effigy.Id] = Adopt(EffigyView.Create(_assets.Effects, transform, effigy, 0, 1f));
                }
            }
            foreach (KeyValuePair<int, EffigyView> pair in _effigies)
            {
                if (pair.Value != null)
                {
                    pair.Value.Face(_world.Loop.EventWorld, _enemies, seconds, _world.PlayerId);
                }
            }
            // After the first loop every world effigy id is a key, so equal counts leave no extra
            // keys to prune.
            if (_effigies.Count == world.Effigies.Count)
            {
                return;
            }
            // Ids are collected first, because removing entries while enumerating the dictionary
            // would throw.
            _gone.Clear();
            foreach (KeyValuePair<int, EffigyView> pair in _effigies)
            {
                if (pair.Value == null || world.FindEffigy(pair.Key) == null)
                {
                    _gone.Add(pair.Key);
                }
            }
            foreach (int id in _gone)
            {
                if (_effigies[id] != null)
                {
                    // Stale views vanish rather than play an event-driven ending.
                    _effigies[id].End(EffigyLook.Ending.Vanish);
                }
                _effigies.Remove(id);
            }
        }

        /// A held orb orbits its caster. The live loop follows the player's
        /// own view; here the caster is the sandbox's mirrored player.
        private void SyncOrbits()
        {
            SimWorld world = _world.World;
            // Skips Sync entirely when there is nothing to create or remove.
            if (world.Orbits.Count == 0 && _orbits.Count == 0)
            {
                return;
            }
            OrbitView.Sync(_orbits, _assets.Effects, transform, world, _world.Loop.MotionTick,
                id => _player != null && id == _world.PlayerId ? _player.transform.position : (Vector3?)null,
                _ => 1f, _gone);
            // Re-adopting each step picks up orbs that Sync created; Adopt ignores the ones
            // already owned.
            foreach (OrbitView orbit in _orbits.Values)
            {
                Adopt(orbit);
            }
        }

        /// Whether the mirrored player's storm is currently shown.
        private bool _storm;

        private void SyncStorm()
        {
            PlayerState player = _world.World.FindPlayer(_world.PlayerId);
            // The storm is active while TempestEndTick is later than the world tick. Example: an
            // end tick of 120 is active at tick 119 and inactive at tick 120.
            bool active = player != null && player.TempestEndTick > _world.World.Tick;
            // Only changes reach the view. With no player view, _storm is left as it was.
            if (active == _storm || _player == null)
            {
                return;
            }
            _storm = active;
            _player.SetStorm(active);
        }

        private void ShowEnemy(int id)
        {
            // Idempotent: an id that already has a view keeps it.
            if (_enemies.ContainsKey(id))
            {
                return;
            }
            EnemyState state = _world.World.FindEnemy(id);
            EnemyView prefab = state != null ? _assets.Enemies.For(state.Kind) : null;
            // Unknown ids, and kinds without a prefab, get no entry, so Step's catch-up loop
            // retries live ones every frame.
            if (prefab == null)
            {
                return;
            }
            // Spawned at the enemy's sim position and facing, so the first frame matches the
            // world.
            EnemyView view = Adopt(Object.Instantiate(prefab, SimSpace.ToWorld(state.Position, 0),
                ViewMotion.Facing(state.Facing, Quaternion.identity)));
            view.Bind(_world.Loop, id);
            _enemies[id] = view;
        }

        private void PlayReaction(ReactedState state, Vec2 at, float splashRadius = 0)
        {
            OneShotEffect prefab = _assets.Effects.Reaction(state);
            if (prefab == null)
            {
                return;
            }
            OneShotEffect instance = Adopt(Object.Instantiate(prefab, SimSpace.ToWorld(at, 1), Quaternion.identity));
            // Only a positive radius resizes the instance. Calls from the Reaction case pass none
            // and keep the prefab's size.
            if (splashRadius > 0)
            {
                instance.SizeToSplash(splashRadius);
            }
        }

        /// <summary>
        /// Returns the same component, so calls can wrap Instantiate inline.
        /// </summary>
        private T Adopt<T>(T component) where T : Component
        {
            if (component != null)
            {
                Adopt(component.gameObject);
            }
            return component;
        }

        private void Adopt(GameObject go)
        {
            // Null and duplicate objects are ignored; Contains is a linear scan of _owned.
            if (go == null || _owned.Contains(go))
            {
                return;
            }
            _owned.Add(go);
            SetLayer(go);
        }

        private void SetLayer(GameObject go)
        {
            // Covers the object itself and inactive children, and refills the shared _children
            // list instead of allocating a new one.
            go.GetComponentsInChildren(true, _children);
            foreach (Transform child in _children)
            {
                // Assigns only where the layer differs.
                if (child.gameObject.layer != Layer)
                {
                    child.gameObject.layer = Layer;
                }
            }
        }

        /// Scene roots on the stage that never reached the preview layer.
        public int CountStrays()
        {
            // Counts on-stage roots whose own layer differs from Layer; their children are not
            // inspected.
            int strays = 0;
            SceneManager.GetActiveScene().GetRootGameObjects(_roots);
            foreach (GameObject root in _roots)
            {
                if (OnStage(root.transform.position) && root.layer != Layer)
                {
                    strays++;
                }
            }
            return strays;
        }

        private bool OnStage(Vector3 p)
        {
            Vector3 origin = StageOrigin;
            // A square test on x and z that ignores height. The bound is strict, so a point
            // exactly Reach away is off stage, while one 29.9 off on x and 0 on z is on it.
            return Mathf.Abs(p.x - origin.x) < Reach && Mathf.Abs(p.z - origin.z) < Reach;
        }
    }
}
