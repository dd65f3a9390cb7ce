/*
 * Presents a GameLoop's simulation without changing it: each frame Update takes the loop from the
 * SimRunner, reconciles the player roster in DrawPlayers, passes the frame's SimEvents through
 * HandleEvent, and then, for a loop that does not own the simulation, reconciles every view
 * against the confirmed world. Views are kept in dictionaries keyed by simulation ids. When a
 * state goes missing, its view is not removed at once: a first-missing tick is recorded, and the
 * view retires only once the loop's presentation tick reaches that tick. LateUpdate runs after all
 * of this. It moves the pings, spends one step of enemy-effect warm-up, and applies the single
 * strongest camera shake that ShakeAt gathered during the frame. A change of loop, a new room
 * marker or the end of a run clears the affected views, so nothing drawn for one world carries
 * into the next.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Net;
using Conflux.Sim;
using Callout = Conflux.Sim.Callout;

namespace Conflux.Presentation
{
    /// <summary>
    /// Reads the simulation and presents it. Owns no game logic: it draws views from the
    /// state held in the <see cref="GameLoop"/> and watches its events. The same script
    /// presents offline play, a hosted world and a client — they differ only in which
    /// loop they are pointed at, so they cannot drift apart.
    /// </summary>
    public sealed class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Source of the loop, the local player id, the scene mode and the spectating flags; Start
        /// disables the component when this or any other required reference is missing.
        /// </summary>
        [SerializeField] private SimRunner _runner;
        /// <summary>
        /// Instantiated once per player id in DrawPlayers and discarded when that player leaves the
        /// world or the loop changes.
        /// </summary>
        [SerializeField] private PlayerView _playerPrefab;
        /// <summary>
        /// Its For(kind) lookup picks the body prefab in SpawnEnemy, and the spawn reserve is built
        /// from the same table.
        /// </summary>
        [SerializeField] private EnemyPrefabs _enemyPrefabs;
        /// <summary>
        /// Effect library for every prefab drawn here; Start refuses to run without it, so later
        /// code reads it directly and only null-checks its individual entries.
        /// </summary>
        [SerializeField] private EffectLibrary _effects;
        /// <summary>
        /// Optional camera rig; every use is guarded, so a scene without it still presents the
        /// world, just without camera cues, targets or shakes.
        /// </summary>
        [SerializeField] private CameraRig _cameraRig;
        /// <summary>The loop whose finished run has already been stopped, so its combat
        /// presentation is stopped only once.</summary>
        private GameLoop _terminalDrawn;
        /// <summary>
        /// Created in Start with PrepareEnemyEffects as its callback; SpawnEnemy takes bodies from
        /// it, and warnings and pending splits ask it to prepare bodies ahead of time.
        /// </summary>
        private EnemySpawnReserve _enemyReserve;
        /// <summary>
        /// Player bodies keyed by simulation player id; DrawPlayers adds new ids and removes ids
        /// the world no longer holds.
        /// </summary>
        private readonly Dictionary<int, PlayerView> _players = new Dictionary<int, PlayerView>();
        /// <summary>
        /// Reusable effect views, grouped by family; ShowEffect takes a view from one of these four
        /// pools according to the effect's reuse family, with capacities of 8, 24, 8 and 8.
        /// </summary>
        private readonly EffectViewPool _fieldViews = new EffectViewPool(8);
        private readonly EffectViewPool _orbViews = new EffectViewPool(24);
        private readonly EffectViewPool _meteorViews = new EffectViewPool(8);
        private readonly EffectViewPool _dischargeViews = new EffectViewPool(8);
        /// <summary>
        /// Every drawn enemy body keyed by enemy id, bosses included; a boss body is also listed in
        /// one of the boss dictionaries below, so removal paths clear both.
        /// </summary>
        private readonly Dictionary<int, EnemyView> _enemies = new Dictionary<int, EnemyView>();
        /// <summary>
        /// Warden component views, taken from enemy bodies in SpawnEnemy and removed on death,
        /// retirement or a change of loop.
        /// </summary>
        private readonly Dictionary<int, WardenView> _wardens = new Dictionary<int, WardenView>();
        /// <summary>
        /// Forge component views; besides their own events they also hear anvil breaks and
        /// boss-drawn hazard strikes.
        /// </summary>
        private readonly Dictionary<int, ForgeView> _forges = new Dictionary<int, ForgeView>();
        /// <summary>
        /// Lich component views; zero-damage hits and shattered patches are forwarded to them.
        /// </summary>
        private readonly Dictionary<int, LichView> _liches = new Dictionary<int, LichView>();
        /// <summary>
        /// Paired with _overlapMarksTick: a change of either makes UpdateOverlapMarks rebuild the
        /// marks rather than refresh them.
        /// </summary>
        private int _overlapMarksSequence;
        /// <summary>
        /// Live effect views keyed by effect id; every change to it sets _overlapMarksTick to -1 so
        /// the overlap marks are rebuilt next frame.
        /// </summary>
        private readonly Dictionary<int, EffectView> _effectViews = new Dictionary<int, EffectView>();
        /// <summary>
        /// Bodies that died in the current frame; cleared at the start of each Update so a
        /// SplitPending later in the same frame can find its host's corpse.
        /// </summary>
        private readonly Dictionary<int, EnemyView> _diedThisFrame = new Dictionary<int, EnemyView>();
        /// <summary>
        /// Corpses swelling toward a split, keyed by the parent enemy id; a SplitBurst bursts and
        /// removes one, and RetireMissingSplits discards one whose split is no longer pending.
        /// </summary>
        private readonly Dictionary<int, EnemyView> _swelling = new Dictionary<int, EnemyView>();
        /// <summary>
        /// Overlap marks between drawn effect areas, rebuilt by OverlapMarks.Update whenever the
        /// world tick or confirmed sequence changes.
        /// </summary>
        private readonly Dictionary<ValueTuple<int, int, int>, OverlapMarks.Mark> _overlapMarks
            = new Dictionary<ValueTuple<int, int, int>, OverlapMarks.Mark>();
        /// <summary>
        /// Scratch list lent to OverlapMarks.Update so the rebuild allocates nothing.
        /// </summary>
        private readonly List<ValueTuple<int, int, int>> _staleOverlaps = new List<ValueTuple<int, int, int>>();
        /// <summary>
        /// Second scratch list lent to OverlapMarks.Update, holding the area views live during a
        /// rebuild.
        /// </summary>
        private readonly List<KeyValuePair<int, EffectView>> _liveAreaViews = new List<KeyValuePair<int, EffectView>>();
        /// <summary>
        /// -1 forces the next UpdateOverlapMarks call to rebuild; ShowEffect, EndEffect and the
        /// retirement paths reset it to -1.
        /// </summary>
        private int _overlapMarksTick = -1;
        /// <summary>
        /// Overlap marks computed from the world itself rather than from drawn views, updated every
        /// frame by OverlapMarks.UpdateWorld.
        /// </summary>
        private readonly Dictionary<ValueTuple<int, int, int>,
                                    OverlapMarks.Mark> _worldOverlapMarks
            = new Dictionary<ValueTuple<int, int, int>, OverlapMarks.Mark>();
        /// <summary>
        /// Scratch state kept across frames for OverlapMarks.UpdateWorld and reset alongside the
        /// world marks.
        /// </summary>
        private readonly OverlapMarks.WorldScratch _worldOverlapScratch = new OverlapMarks.WorldScratch();
        /// <summary>
        /// At most one telegraph per enemy id; ShowTelegraph ends the enemy's previous telegraph
        /// before it stores a new one.
        /// </summary>
        private readonly Dictionary<int, TelegraphView> _telegraphs = new Dictionary<int, TelegraphView>();
        /// <summary>
        /// Drawn hostile shots keyed by hostile id; ShowShot will not draw an id twice.
        /// </summary>
        private readonly Dictionary<int, HostileView> _shots = new Dictionary<int, HostileView>();
        /// <summary>
        /// Effigy views keyed by effigy id, kept in step with the world by SyncEffigies and the
        /// effigy events.
        /// </summary>
        private readonly Dictionary<int, EffigyView> _effigies = new Dictionary<int, EffigyView>();
        /// <summary>
        /// Orbit views, synced each frame by OrbitView.Sync against the world's orbits.
        /// </summary>
        private readonly Dictionary<int, OrbitView> _orbitViews = new Dictionary<int, OrbitView>();
        /// <summary>
        /// Scratch list lent to OrbitView.Sync.
        /// </summary>
        private readonly List<int> _orbitScratch = new List<int>();
        /// <summary>
        /// Per-enemy rate limiter for hit sparks, checked against Time.time and told to forget an
        /// enemy when it dies or retires.
        /// </summary>
        private readonly SparkGate _sparkGate = new SparkGate();
        /// <summary>
        /// Separate per-enemy rate limiter for pass-through impacts, so sparks and pass-throughs do
        /// not share a budget.
        /// </summary>
        private readonly SparkGate _passGate = new SparkGate();
        /// <summary>
        /// Warm-up targets written by PrepareEnemyEffects and read by PendingEnemyEffects and
        /// WarmEnemyPreparation; each is capped at 64 views.
        /// </summary>
        private int _telegraphTarget;
        private int _shooterTarget;
        private int _runnerTarget;
        private int _shielderTarget;
        private int _bruiserTarget;
        private int _chargerTarget;
        private int _ringTarget;
        /// <summary>
        /// Realtime second at which WarmEnemyPreparation may spend its next preparation step.
        /// </summary>
        private double _nextEnemyEffectAt;
        /// <summary>
        /// Set whenever new targets arrive and cleared once no pool is short of its target.
        /// </summary>
        private bool _enemyEffectsPending;
        /// <summary>
        /// Drawn hazard views keyed by hazard id; a struck generic hazard leaves this dictionary
        /// while its pooled view keeps playing.
        /// </summary>
        private readonly Dictionary<int, HazardView> _hazards = new Dictionary<int, HazardView>();
        /// <summary>
        /// Grate views in the same order as the world's grate list; DrawGrates compares the two
        /// position by position.
        /// </summary>
        private readonly List<GrateView> _grates = new List<GrateView>();
        // Stormlines can hop repeatedly in one fixed step while the view catches up afterward.
        private readonly HashSet<int> _shockTargetsThisFrame = new HashSet<int>();
        /// <summary>One dynamic bridge per logical source-target link.</summary>
        private readonly Dictionary<ValueTuple<int, int>, ArcHopView> _shockLinks
            = new Dictionary<ValueTuple<int, int>, ArcHopView>();
        /// <summary>
        /// Effect ids that dealt positive direct damage this frame; ShowEffectEndFeedback reads it
        /// to decide whether an effect that shakes only on a hit may shake.
        /// </summary>
        private readonly HashSet<int> _hitThisFrame = new HashSet<int>();
        /// <summary>
        /// Orb pickup markers keyed by pickup id.
        /// </summary>
        private readonly Dictionary<int, GameObject> _orbs = new Dictionary<int, GameObject>();
        /// <summary>
        /// First tick each drawn orb marker was missing from the confirmed pickups, for
        /// RetirementDue.
        /// </summary>
        private readonly Dictionary<int, int> _firstMissingOrbTick = new Dictionary<int, int>();
        /// <summary>
        /// Scratch set of pickup ids present in the confirmed world this pass.
        /// </summary>
        private readonly HashSet<int> _confirmedOrbIds = new HashSet<int>();
        /// <summary>
        /// Orbs ended locally on a loop that does not own the simulation; no marker is raised for
        /// these ids until the confirmed world stops listing them.
        /// </summary>
        private readonly HashSet<int> _endedOrbIds = new HashSet<int>();
        /// <summary>Players no longer in the world, gathered each frame. Reused so the
        /// scan allocates nothing.</summary>
        private readonly List<int> _departed = new List<int>();
        /// <summary>
        /// Level-up burst per player, created on first use as a child of the body and reused after
        /// that.
        /// </summary>
        private readonly Dictionary<int, LevelUpBurst> _levelUps = new Dictionary<int, LevelUpBurst>();
        /// <summary>
        /// Revive rise per player, created on the player's first revival.
        /// </summary>
        private readonly Dictionary<int, ReviveRise> _rises = new Dictionary<int, ReviveRise>();
        /// <summary>
        /// Rally buff ring per player, created on first use by either rally path.
        /// </summary>
        private readonly Dictionary<int, RallyBuffUp> _rallyBuffs = new Dictionary<int, RallyBuffUp>();
        /// <summary>
        /// Collects which players to show a rally buff for from each frame's world and events.
        /// </summary>
        private readonly RallyBuffUps _rallyBuffUps = new RallyBuffUps();
        /// <summary>
        /// Output list filled by _rallyBuffUps.Collect each frame.
        /// </summary>
        private readonly List<int> _rallied = new List<int>();
        /// <summary>
        /// Levels gained per player this frame, filled by LevelUpLook.Collect.
        /// </summary>
        private readonly Dictionary<int, int> _levelsThisFrame = new Dictionary<int, int>();
        /// <summary>
        /// Player id the aim line is bound to; -1 until the first binding, so any player id differs
        /// from it.
        /// </summary>
        private int _aimBoundTo = -1;
        /// <summary>
        /// Added to the GameObject the first frame the world has barrel spots, and kept from then
        /// on.
        /// </summary>
        private DemolitionView _demolition;
        private HitSparks _sparks;
        private KillPulse _pulse;
        private WardBreakPulse _wardPulse;
        private WardBreakPulse _rallyPulse;
        private CastBursts _castBursts;
        private GroundMarks _groundMarks;
        /// <summary>
        /// Pass-through impacts drawn this frame; Update resets it, and PassThrough stops drawing
        /// at 4.
        /// </summary>
        private int _passThroughs;
        private ViewPool<TelegraphView> _telegraphPool;
        private ViewPool<HostileView> _shotPool;
        private AttackPuffPool _puffPool;
        private AttackOneShotPool _streakPool;
        private AttackOneShotPool _heavySlashPool;
        private AttackOneShotPool _shieldSparkPool;
        private AttackOneShotPool _slamRingPool;
        private AttackOneShotPool _slamDustPool;
        private ViewPool<RushTrail> _rushTrailPool;
        private ViewPool<HazardView> _hazardPool;
        private ViewPool<GrateView> _gratePool;
        private GameLoop _drawn;
        private AimLineView _aimLine;
        private ReviveViews _revives;
        /// <summary>
        /// Lazily built delegate giving the loop's visual tick in seconds; built once so revive
        /// rises reuse it.
        /// </summary>
        private Func<float> _simClock;
        private PingGrounds _pingGrounds;
        /// <summary>
        /// Looks up a player's body by id for the revive views.
        /// </summary>
        private Func<int, PlayerView> _viewOf;
        /// <summary>
        /// The other player's body the camera is following; null means the camera follows the local
        /// Player.
        /// </summary>
        private PlayerView _watched;
        private DeathShards _deathShards;
        /// <summary>
        /// True while the runner suppresses presentation; the first unsuppressed frame after that
        /// runs the recovery path in Update.
        /// </summary>
        private bool _recoveryHidden;
        /// <summary>
        /// Camera disabled during suppression, kept so its prior enabled state can be restored.
        /// </summary>
        private Camera _recoveryCamera;
        /// <summary>
        /// The camera's enabled state before suppression, restored on recovery and on destroy.
        /// </summary>
        private bool _recoveryCameraWasEnabled;
        /// <summary>
        /// Confirmed state sequence at the last reseed; a change triggers SeedCurrentWorld.
        /// </summary>
        private int _confirmedViewSequence;
        /// <summary>
        /// Marker of the confirmed room last drawn: loop, room generation, run, layout, floor and
        /// room; any change resets the room's presentation.
        /// </summary>
        private (GameLoop, int, RunState, RoomLayout, int, int) _confirmedRoom;
        /// <summary>
        /// Presentation generation seen last frame; a change within the same room clears the pings
        /// only.
        /// </summary>
        private long _roomPresentationGeneration;
        /// <summary>
        /// Highest confirmed room outcome id already played; 0 after a room reset, so every outcome
        /// of the new room is eligible.
        /// </summary>
        private int _playedRoomOutcome;
        /// <summary>
        /// Set once this room's hazards were ended by a clear or a HazardsRemoved outcome; it then
        /// blocks redrawing hazards on a confirmed view.
        /// </summary>
        private bool _confirmedClearHazards;
        /// <summary>
        /// Parent of confirmed impacts, spawn warnings and boss-shot endings, created on demand and
        /// destroyed with all its children by ClearConfirmedBursts.
        /// </summary>
        private Transform _confirmedImpactRoot;
        private OrbitalDropView _orbitalDrop;
        private Transform _hazardImpactRoot;
        private RoomView _roomView;
        /// <summary>
        /// Bodies that died this frame, with their kinds in _breakingKinds at the same indices;
        /// ShareKillPieces removes from both lists together.
        /// </summary>
        private readonly List<EnemyView> _breakingUp = new List<EnemyView>();
        private readonly List<EnemyKind> _breakingKinds = new List<EnemyKind>();
        /// <summary>
        /// Piece counts per dying body, written by KillLook.PiecesFor; grown to twice the body
        /// count when a frame has more deaths than it can hold.
        /// </summary>
        private int[] _pieceShares = new int[16];
        /// <summary>
        /// Steps the boss opening and supplies the camera cue while the opening has focus.
        /// </summary>
        private readonly BossOpeningView _bossOpening = new BossOpeningView();
        /// <summary>
        /// World tick at the last confirmed reseed; -1 forces a reseed.
        /// </summary>
        private int _confirmedViewTick = -1;
        /// <summary>
        /// Presentation generation at the last reseed; a difference counts as a new baseline and
        /// also reaches the player status reconciliation.
        /// </summary>
        private long _confirmedViewGeneration = -1;
        /// <summary>
        /// First tick each swelling corpse's split was no longer pending.
        /// </summary>
        private readonly Dictionary<int, int> _firstMissingSplitTick = new Dictionary<int, int>();
        /// <summary>
        /// First tick each telegraphed enemy was found no longer winding up.
        /// </summary>
        private readonly Dictionary<int, int> _firstMissingTelegraphTick = new Dictionary<int, int>();
        /// <summary>
        /// First tick each drawn shot was missing from the world's hostiles.
        /// </summary>
        private readonly Dictionary<int, int> _firstMissingShotTick = new Dictionary<int, int>();
        /// <summary>
        /// First tick each drawn hazard was missing from the world's hazards.
        /// </summary>
        private readonly Dictionary<int, int> _firstMissingHazardTick = new Dictionary<int, int>();
        /// <summary>
        /// Scratch set of the world's hazard ids, rebuilt each reconcile pass.
        /// </summary>
        private readonly HashSet<int> _confirmedHazardIds = new HashSet<int>();
        /// <summary>
        /// Spawn warnings already drawn, keyed by arrival tick, kind and position, so each
        /// confirmed warning is drawn once.
        /// </summary>
        private readonly HashSet<ValueTuple<int, EnemyKind, Vec2>> _warnedSpawns
            = new HashSet<ValueTuple<int, EnemyKind, Vec2>>();
        /// <summary>
        /// Whole warning tick at which _warnedSpawns was last pruned; -1 so the first pass prunes.
        /// </summary>
        private int _prunedSpawnWarningsAt = -1;
        /// <summary>
        /// Shared scratch list of ids to retire; filled and then acted on so no dictionary is
        /// changed while it is enumerated.
        /// </summary>
        private readonly List<int> _retiredViewIds = new List<int>();
        /// <summary>Set when a player's ward shattered this frame; a stun in the same
        /// frame is then not a charger's crash.</summary>
        private bool _wardBrokeThisFrame;
        /// <summary>
        /// True when this frame has at least 64 shock spreads; each target then draws only its
        /// first hop.
        /// </summary>
        private bool _denseShockSpread;
        /// <summary>
        /// World tick at which the room was first seen cleared on a confirmed view; int.MaxValue
        /// means not yet cleared.
        /// </summary>
        private int _firstClearedTick = int.MaxValue;
        /// <summary>
        /// Single property block reused for every marker renderer.
        /// </summary>
        private MaterialPropertyBlock _markerBlock;
        /// <summary>
        /// Shader property id for the marker colour, looked up once.
        /// </summary>
        private static readonly int MarkerColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Confirmed baseline generation at the last outcome pass; -1 after a reset, so no outcome
        /// counts as immediate on the first pass of a room.
        /// </summary>
        private long _roomOutcomeBaseline = -1;
        /// <summary>
        /// Effigies whose confirmed end lies ahead of presentation time; SyncEffigies keeps their
        /// views until that end is played.
        /// </summary>
        private readonly HashSet<int> _pendingEffigyEnds = new HashSet<int>();
        /// <summary>
        /// Effigies whose confirmed summon lies ahead; SyncEffigies draws no view for them until
        /// then.
        /// </summary>
        private readonly HashSet<int> _pendingEffigySummons = new HashSet<int>();
        /// <summary>
        /// Scheduled level-up bursts as player id and unscaled time due; PlayLevelUps plays and
        /// removes the ones that are due.
        /// </summary>
        private readonly List<ValueTuple<int, float>> _levelUpQueue = new List<ValueTuple<int, float>>();
        /// <summary>
        /// Level-up crossings for a shared clear payout, as player id and seconds into the readout,
        /// held until the readout shows its pay beat.
        /// </summary>
        private readonly List<ValueTuple<int, float>> _levelUpHeld = new List<ValueTuple<int, float>>();
        /// <summary>
        /// Scratch list of effigy ids whose views end this frame.
        /// </summary>
        private readonly List<int> _gone = new List<int>();
        /// <summary>
        /// Tracks effigy summons so a summon's first pulse effect is not played twice.
        /// </summary>
        private readonly EffigySummonMarks _summonMarks = new EffigySummonMarks();
        /// <summary>
        /// Cache per prefab of whether any of its renderers sits in the ground render band, so the
        /// renderer scan runs once per prefab.
        /// </summary>
        private readonly Dictionary<EffectView, bool> _groundBandPrefabs
            = new Dictionary<EffectView, bool>();
        /// <summary>
        /// Scratch list lent to renderer scans and to DangerLook.DropToPlayerTier.
        /// </summary>
        private readonly List<Renderer> _rendererScratch = new List<Renderer>();
        /// <summary>
        /// Fire dance and icebreak effect ids, which are drawn as waves without an EffectView; kept
        /// so each wave starts once and can be retired.
        /// </summary>
        private readonly HashSet<int> _waveViews = new HashSet<int>();
        /// <summary>
        /// Lightning rod ramp stage stored from the strike event's subject and consumed by
        /// ShowEffect under the effect's owner id.
        /// </summary>
        private readonly Dictionary<int, int> _lightningRodStages = new Dictionary<int, int>();
        /// <summary>
        /// First tick each drawn enemy or telegraph owner was missing from the living enemies.
        /// </summary>
        private readonly Dictionary<int, int> _firstMissingEnemyTick = new Dictionary<int, int>();
        /// <summary>
        /// Scratch set of living enemy ids, rebuilt once per world tick.
        /// </summary>
        private readonly HashSet<int> _liveEnemyIds = new HashSet<int>();
        /// <summary>
        /// Scratch list of enemy ids due to retire.
        /// </summary>
        private readonly List<int> _retiredEnemyIds = new List<int>();
        /// <summary>
        /// World tick the living set was last built for; -1 forces a rebuild, as SpawnEnemy and
        /// ShowTelegraph do.
        /// </summary>
        private int _checkedEnemyTick = -1;
        /// <summary>
        /// First tick each drawn effect was missing from the world and from the live confirmed end
        /// records.
        /// </summary>
        private readonly Dictionary<int, int> _firstMissingEffectTick = new Dictionary<int, int>();
        /// <summary>
        /// Scratch list of effect ids to retire.
        /// </summary>
        private readonly List<int> _retiredEffectIds = new List<int>();
        /// <summary>
        /// Meteor impact views taken out of _effectViews and driven by age from their confirmed end
        /// record.
        /// </summary>
        private readonly Dictionary<int, EffectView> _confirmedBurstViews = new Dictionary<int, EffectView>();
        /// <summary>
        /// Effect ids whose confirmed end record is still inside its window in this pass.
        /// </summary>
        private readonly HashSet<int> _confirmedBurstIds = new HashSet<int>();
        /// <summary>
        /// Presentation tick of the previous confirmed effect pass; NaN until the first pass and
        /// after a clear.
        /// </summary>
        private double _lastBurstPlaybackTick = double.NaN;
        /// <summary>
        /// Non-meteor effect ids whose confirmed end was already resolved, so each is resolved only
        /// once.
        /// </summary>
        private readonly HashSet<int> _finishedConfirmedEffects = new HashSet<int>();
        /// <summary>
        /// Views ending from confirmed state, held so their leftover particles can be discarded
        /// when the room's bursts are cleared.
        /// </summary>
        private readonly Dictionary<int, EffectView> _confirmedMovingEnds = new Dictionary<int, EffectView>();
        /// <summary>The strongest on-screen shake requested this frame, applied once in
        /// LateUpdate.</summary>
        private FeedbackRules.ShakeTier _frameTier;
        /// <summary>
        /// Strongest boss shake tier requested this frame.
        /// </summary>
        private FeedbackRules.ShakeTier _frameBossTier;
        /// <summary>
        /// Set when a boss's jolting hit landed on the local player this frame.
        /// </summary>
        private bool _localBossHit;
        /// <summary>
        /// Camera on the rig, looked up on first shake and cached.
        /// </summary>
        private Camera _shakeCamera;
        /// <summary>Test observer: every applied shake with its source label and trauma. Subscribers
        /// never alter it, so the shipped build pays nothing.</summary>
        public static Action<string, FeedbackRules.ShakeTier, float> ShakeApplied;
        /// <summary>
        /// Label of the shake source that first reached this frame's tier, reported to
        /// ShakeApplied.
        /// </summary>
        private string _frameSource;
        /// <summary>The prefabs and effect library this view draws with, for previews.</summary>
        internal PlayerView PreviewPlayerPrefab => _playerPrefab;
        internal EnemyPrefabs PreviewEnemyPrefabs => _enemyPrefabs;
        internal EffectLibrary PreviewEffects => _effects;
        /// <summary>
        /// Registered with the runner as RunEndPresentationReady; reports false while any dead
        /// player's drawn body has not finished its death animation, so the run end waits for it.
        /// </summary>
        private bool RunEndReady()
        {
            foreach (PlayerState state in _runner.Loop.World.Players)
            {
                if (!state.Alive && _players.TryGetValue(state.Id, out PlayerView view) && view != null
                    && !view.DeathAnimationComplete)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Pool accessors exposed for use outside this view.
        /// </summary>
        public EffectViewPool FieldViews => _fieldViews;
        public EffectViewPool OrbViews => _orbViews;
        public EffectViewPool MeteorViews => _meteorViews;
        /// <summary>
        /// Releases everything this view created outside its own hierarchy: pooled views, confirmed
        /// bursts, shock links and ping grounds; the pools are null-checked because Start may have
        /// returned early.
        /// </summary>
        void OnDestroy()
        {
            ClearConfirmedBursts();
            ClearShockLinks();
            _fieldViews.Clear();
            _orbViews.Clear();
            _meteorViews.Clear();
            _dischargeViews.Clear();
            _facetLooks?.Dispose();
            _pingGrounds?.Dispose();
            _puffPool?.Clear();
            _streakPool?.Clear();
            _heavySlashPool?.Clear();
            _shieldSparkPool?.Clear();
            _slamRingPool?.Clear();
            _slamDustPool?.Clear();
            // Rush trail views are destroyed one by one, with Destroy in play mode and
            // DestroyImmediate in the editor, where deferred destruction does not run.
            if (_rushTrailPool != null)
            {
                foreach (RushTrail retained in _rushTrailPool.Views)
                    if (retained != null)
                        if (Application.isPlaying)
                            Destroy(retained.gameObject);
                        else
                            DestroyImmediate(retained.gameObject);
            }
            // A camera hidden for suppression is given back its earlier enabled state.
            if (_recoveryCamera != null)
                _recoveryCamera.enabled = _recoveryCameraWasEnabled;
            // Never leave the runner holding a closure into a destroyed scene's view, which
            // would otherwise keep the whole presentation alive between scene loads.
            if (_runner != null && _runner.RunEndPresentationReady == RunEndReady)
                _runner.RunEndPresentationReady = null;
        }
        /// <summary>
        /// Callback from the spawn reserve with its ready count; it sets how many attack views each
        /// pool should hold. Each target is the reserve's prepared bodies of a kind plus live
        /// bodies of that kind, capped at 64. For example, 3 prepared and 2 live bruisers with 1
        /// leaper give a slam dust target of 5 and a ring target of 6. Small runners count toward
        /// the runner target.
        /// </summary>
        private void PrepareEnemyEffects(int ready)
        {
            _telegraphTarget = Mathf.Min(64, ready + _enemies.Count);
            int shooters = _enemyReserve?.PreparedCount(EnemyKind.Spitter) ?? 0;
            int runners = _enemyReserve?.PreparedCount(EnemyKind.Runner) ?? 0;
            int shields = _enemyReserve?.PreparedCount(EnemyKind.Shielder) ?? 0;
            int bruisers = _enemyReserve?.PreparedCount(EnemyKind.Bruiser) ?? 0;
            int leapers = _enemyReserve?.PreparedCount(EnemyKind.Leaper) ?? 0;
            int chargers = _enemyReserve?.PreparedCount(EnemyKind.Charger) ?? 0;
            foreach (var enemy in _enemies.Values)
            {
                if (enemy != null && enemy.Kind == EnemyKind.Spitter) shooters++;
                if (enemy != null && (enemy.Kind == EnemyKind.Runner || enemy.Kind == EnemyKind.SmallRunner)) runners++;
                if (enemy != null && enemy.Kind == EnemyKind.Shielder) shields++;
                if (enemy != null && enemy.Kind == EnemyKind.Bruiser) bruisers++;
                if (enemy != null && enemy.Kind == EnemyKind.Leaper) leapers++;
                if (enemy != null && enemy.Kind == EnemyKind.Charger) chargers++;
            }
            _shooterTarget = Mathf.Min(64, shooters);
            _runnerTarget = Mathf.Min(64, runners);
            _shielderTarget = Mathf.Min(64, shields);
            _bruiserTarget = Mathf.Min(64, bruisers);
            _ringTarget = Mathf.Min(64, bruisers + leapers);
            _chargerTarget = Mathf.Min(64, chargers);
            _enemyEffectsPending = true;
        }
        /// <summary>
        /// Counts the non-null views in a pool; destroyed entries compare equal to null in Unity
        /// and are not counted.
        /// </summary>
        private static int PreparedViews<T>(IReadOnlyList<T> views) where T : Component
        {
            int count = 0;
            for (int i = 0; i < views.Count; i++)
                if (views[i] != null) count++;
            return count;
        }
        /// <summary>
        /// Total warm-up work still owed. A missing telegraph counts twice, once to create it and
        /// once to prepare it, and an inactive unprepared telegraph counts once; every other pool
        /// counts its shortfall. With a telegraph target of 15, 12 telegraphs present and 1 of them
        /// unprepared, the telegraphs alone owe 2×3+1 = 7.
        /// </summary>
        private int PendingEnemyEffects()
        {
            int pending = 0;
            if (_telegraphPool != null)
            {
                pending += 2 * Mathf.Max(0, _telegraphTarget
                    - PreparedViews(_telegraphPool.Views));
                foreach (TelegraphView telegraph in _telegraphPool.Views)
                    if (telegraph != null && !telegraph.gameObject.activeSelf
                        && !telegraph.Prepared) pending++;
            }
            if (_shotPool != null)
                pending += Mathf.Max(0, _shooterTarget
                    - PreparedViews(_shotPool.Views));
            if (_puffPool != null)
                pending += Mathf.Max(0, _shooterTarget
                    - PreparedViews(_puffPool.Views));
            if (_streakPool != null)
                pending += Mathf.Max(0, _runnerTarget
                    - PreparedViews(_streakPool.Views));
            if (_heavySlashPool != null)
                pending += Mathf.Max(0, _shielderTarget
                    - PreparedViews(_heavySlashPool.Views));
            if (_shieldSparkPool != null)
                pending += Mathf.Max(0, _shielderTarget
                    - PreparedViews(_shieldSparkPool.Views));
            if (_slamRingPool != null)
                pending += Mathf.Max(0, _ringTarget
                    - PreparedViews(_slamRingPool.Views));
            if (_slamDustPool != null)
                pending += Mathf.Max(0, _bruiserTarget
                    - PreparedViews(_slamDustPool.Views));
            if (_rushTrailPool != null)
                pending += Mathf.Max(0, _chargerTarget
                    - PreparedViews(_rushTrailPool.Views));
            return pending;
        }

        /// <summary>
        /// Spends at most one preparation step per call, spreading the owed work evenly over the
        /// time left before the reserve's next preparation. LateUpdate calls it each frame with
        /// realtime seconds.
        /// </summary>
        private void WarmEnemyPreparation(SimWorld world, double now)
        {
            if (_enemyReserve == null) return;
            // The version is read before WarmForWorld so the code can tell whether the reserve did
            // work of its own this call.
            int before = _enemyReserve.PreparationVersion;
            _enemyReserve.WarmForWorld(world, now);
            if (!_enemyEffectsPending) return;
            int pending = PendingEnemyEffects();
            // After one step, the next is spaced by the remaining time divided by the remaining
            // work: with 5 steps owed and 2 s left, the next step is allowed 0.5 s later.
            void ScheduleNext()
            {
                int remaining = pending - 1;
                _nextEnemyEffectAt = now + (remaining > 0
                    ? Math.Max(0.0, _enemyReserve.NextPreparationAt - now)
                        / remaining
                    : 0.0);
            }
            // No pool is short any more, so warm-up stops until the reserve reports new targets.
            if (pending == 0)
            {
                _enemyEffectsPending = false;
                return;
            }
            // The even share of the remaining time per owed step; pending is positive here because
            // zero returned above.
            double duration = pending > 0
                ? Math.Max(0.0, _enemyReserve.NextPreparationAt - now) / pending
                : 0.0;
            // The reserve worked during this call, so only the schedule is renewed and no view is
            // prepared in the same frame.
            if (before != _enemyReserve.PreparationVersion)
            {
                _nextEnemyEffectAt = now + duration;
                return;
            }
            // Min keeps an earlier deadline when the remaining time has shrunk since the schedule
            // was set.
            _nextEnemyEffectAt = Math.Min(_nextEnemyEffectAt, now + duration);
            // The small tolerance lets a step due at exactly this moment run despite
            // floating-point rounding.
            if (now + 0.000001 < _nextEnemyEffectAt) return;
            // These prepared views remain inactive until demand. Do not mutate a hierarchy while
            // the chronology owns this or a nearby fixed step.
            if (world != null)
            {
                if (world.Effects.Count > 0 || world.Hazards.Count > 0) return;
                foreach (EnemyState enemy in world.Enemies)
                    if (enemy.Alive && enemy.WindingUp) return;
            }
            // Times the preparation step for the frame spike probe; the scope closes when the
            // method returns.
            using var timingScope = FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.EnemyPreparation);
            // Telegraphs come first: an existing inactive telegraph is prepared before a new one
            // is created, and either ends this call.
            if (_telegraphPool != null)
            {
                for (int i = 0; i < _telegraphPool.Views.Count; i++)
                {
                    TelegraphView telegraph = _telegraphPool.Views[i];
                    if (telegraph != null && !telegraph.gameObject.activeSelf
                        && !telegraph.Prepared)
                    {
                        telegraph.Prepare();
                        ScheduleNext(); return;
                    }
                }
                if (PreparedViews(_telegraphPool.Views) < _telegraphTarget)
                {
                    _telegraphPool.PrepareOne(_telegraphTarget); ScheduleNext(); return;
                }
            }
            // The remaining pools each add at most one view per call, in a fixed order, and the
            // first pool still short takes the step.
            if (_shotPool != null && PreparedViews(_shotPool.Views) < _shooterTarget)
            { _shotPool.PrepareOne(_shooterTarget); ScheduleNext(); return; }
            if (_puffPool != null && PreparedViews(_puffPool.Views) < _shooterTarget)
            { _puffPool.PrepareOne(_shooterTarget); ScheduleNext(); return; }
            if (_streakPool != null && PreparedViews(_streakPool.Views) < _runnerTarget)
            { _streakPool.PrepareOne(_runnerTarget); ScheduleNext(); return; }
            if (_heavySlashPool != null && PreparedViews(_heavySlashPool.Views) < _shielderTarget)
            { _heavySlashPool.PrepareOne(_shielderTarget); ScheduleNext(); return; }
            if (_shieldSparkPool != null && PreparedViews(_shieldSparkPool.Views) < _shielderTarget)
            { _shieldSparkPool.PrepareOne(_shielderTarget); ScheduleNext(); return; }
            if (_slamRingPool != null && PreparedViews(_slamRingPool.Views) < _ringTarget)
            { _slamRingPool.PrepareOne(_ringTarget); ScheduleNext(); return; }
            if (_slamDustPool != null && PreparedViews(_slamDustPool.Views) < _bruiserTarget)
            { _slamDustPool.PrepareOne(_bruiserTarget); ScheduleNext(); return; }
            // The rush trail pool is last and schedules the next step even when it had nothing to
            // add.
            _rushTrailPool?.PrepareOne(_chargerTarget); ScheduleNext();
        }
        public ReviveViews Revives => _revives;
        /// <summary>
        /// The local body; null while this client has no body of its own on stage.
        /// </summary>
        public PlayerView Player { get; private set; }
        /// <summary>The avatar of another watchable player, if they are on stage.</summary>
        public PlayerView PlayerViewOf(int playerId)
            => _players.TryGetValue(playerId, out PlayerView view) && view != null ? view : null;
        /// <summary>The body's own transform, so surfaces tracking a member — the hub's
        /// sigils — follow the claim rather than compete with the avatar spawn.</summary>
        public Transform PlayerTransform(int playerId)
            => _players.TryGetValue(playerId, out PlayerView view) && view != null
                ? view.transform : null;
        /// <summary>
        /// Checks the serialized references, registers the run-end readiness callback and builds
        /// the reserve, pools and shared effect objects, then draws the roster. _viewOf and
        /// _revives must exist before DrawPlayers, which the revive views depend on.
        /// </summary>
        void Start()
        {
            if (_runner == null || _runner.Loop == null || _playerPrefab == null
                || _enemyPrefabs == null || _effects == null)
            {
                Debug.LogError("WorldView is missing its runner, prefabs, enemy table or effect library.", this);
                enabled = false;
                return;
            }

            // OnDestroy removes this delegate only while it is still the one registered, so a
            // newer view's callback is left alone.
            _runner.RunEndPresentationReady = RunEndReady;
            // Readiness starts with the combat scene while public contact is still warming.
            if (Application.isPlaying && _runner.Mode != SceneMode.Hub) CooldownReadout.Prepare();
            if (_effects.AimLine != null)
                _aimLine = Instantiate(_effects.AimLine);
            // The reserve's bodies live under their own child, so they move and are destroyed with
            // this view.
            var reserve = new GameObject("Enemy spawn reserve");
            reserve.transform.SetParent(transform, false);
            _enemyReserve = new EnemySpawnReserve(_enemyPrefabs, reserve.transform,
                PrepareEnemyEffects);

            if (_effects.CastBursts != null)
                _castBursts = Instantiate(_effects.CastBursts);

            if (_effects.GroundMarks != null)
                _groundMarks = Instantiate(_effects.GroundMarks);
            if (_effects.CalloutRing != null)
                _pingGrounds = new PingGrounds(transform, _effects.CalloutRing);

            if (_effects.DeathShards != null)
                _deathShards = Instantiate(_effects.DeathShards);

            _viewOf = id => _players.TryGetValue(id, out PlayerView view) ? view : null;
            _revives = new ReviveViews(_effects.ReviveRing, transform);
            DrawPlayers();
            DressHubClaims();

            if (_effects.HitSparks != null)
                _sparks = Instantiate(_effects.HitSparks);

            // The kill pulse lives on its own child object, created here instead of from a prefab.
            var pulse = new GameObject("KillPulse");
            pulse.transform.SetParent(transform, false);
            _pulse = pulse.AddComponent<KillPulse>();

            // The ward break and rally pulses are built from the same revive ring prefab, the
            // rally one with its own style and name.
            _wardPulse = WardBreakPulse.Create(_effects.ReviveRing, transform);
            _rallyPulse = WardBreakPulse.Create(_effects.ReviveRing, transform,
                WardBreakPulse.Rally, "RallyPulse");

            // A pool exists only when its prefab is assigned; every later use checks the pool for
            // null, so a missing prefab turns that effect off.
            if (_effects.Telegraph != null)
                _telegraphPool = new ViewPool<TelegraphView>(_effects.Telegraph);
            if (_effects.Shot != null)
                _shotPool = new ViewPool<HostileView>(_effects.Shot);
            if (_effects.AttackMuzzlePuff != null)
                _puffPool = new AttackPuffPool(_effects.AttackMuzzlePuff, transform);
            if (_effects.AttackStreak != null)
                _streakPool = new AttackOneShotPool(_effects.AttackStreak, transform);
            if (_effects.AttackSlashHeavy != null)
                _heavySlashPool = new AttackOneShotPool(_effects.AttackSlashHeavy, transform);
            if (_effects.AttackShieldSpark != null)
                _shieldSparkPool = new AttackOneShotPool(_effects.AttackShieldSpark, transform);
            if (_effects.AttackRing != null)
                _slamRingPool = new AttackOneShotPool(_effects.AttackRing, transform);
            if (_effects.AttackKickUp != null)
                _slamDustPool = new AttackOneShotPool(_effects.AttackKickUp, transform);
            if (_effects.AttackRushTrail != null)
                _rushTrailPool = new ViewPool<RushTrail>(_effects.AttackRushTrail);

            // An inactive HazardView made in code serves as the pool's template, so hazards need
            // no prefab in the library.
            var hazardGo = new GameObject("HazardView");
            var hazardView = hazardGo.AddComponent<HazardView>();
            hazardGo.SetActive(false);
            hazardGo.transform.SetParent(transform, false);
            _hazardPool = new ViewPool<HazardView>(hazardView);

            // Grates use the same inactive template arrangement as hazards.
            var grateGo = new GameObject("GrateView");
            var grateView = grateGo.AddComponent<GrateView>();
            grateGo.SetActive(false);
            grateGo.transform.SetParent(transform, false);
            _gratePool = new ViewPool<GrateView>(grateView);

            // Practice dummies are drawn at once, before the first frame's events.
            DrawPracticeDummies(_runner.Loop);
        }

        /// <summary>
        /// Runs from Start and at the top of every Update. A new loop discards every view drawn for
        /// the old one. The aim line follows the worn body and the enemy delivery view is
        /// refreshed. Departed players are removed and new ones are given bodies, and the local
        /// Player and the camera target are chosen last.
        /// </summary>
        private void DrawPlayers()
        {
            // A new loop brings a new roster: everything drawn from the old one goes.
            var loop = _runner.Loop;
            // _drawn is set to null on recovery from suppression, so this full reset also runs
            // after a hidden stretch.
            if (loop != _drawn)
            {
                ClearSwellingCorpses();
                foreach (PlayerView view in _players.Values) Discard(view);
                _players.Clear();
                _levelUps.Clear();
                _rises.Clear();
                _rallyBuffs.Clear();
                _levelUpQueue.Clear();
                _levelUpHeld.Clear();
                Player = null;
                _enemyReserve?.Clear();

                // Bosses belong to the old loop's simulation and go with it.
                foreach (WardenView view in _wardens.Values)
                    if (view != null) view.Discard();
                _wardens.Clear();

                foreach (ForgeView view in _forges.Values)
                    if (view != null) view.Discard();
                _forges.Clear();

                foreach (LichView view in _liches.Values)
                    if (view != null) view.Discard();
                _liches.Clear();

                ClearShockLinks();

                // Enemy bodies are discarded without a null check; boss views above are checked,
                // since they are components of the same bodies.
                foreach (EnemyView view in _enemies.Values) view.Discard();
                _enemies.Clear();
                _firstMissingEnemyTick.Clear();
                _checkedEnemyTick = -1;
                _confirmedViewTick = -1;
                _firstMissingTelegraphTick.Clear();
                _firstMissingShotTick.Clear();
                if (_cameraRig != null) _cameraRig.Cue.Clear();
                _fieldViews.Clear();
                _orbViews.Clear();
                _meteorViews.Clear();
                _dischargeViews.Clear();
                // In combat scenes the storm discharge pool is prefilled with four views after the
                // clear, so the first discharges do not instantiate.
                if (Application.isPlaying && _runner.Mode != SceneMode.Hub)
                    _dischargeViews.PrepareDischarge(_effects.ElementalView(
                        Element.Storm, EffectLook.ElementView.Burst), 4);
                foreach (EffectView view in _effectViews.Values) Discard(view);
                _effectViews.Clear();
                _firstMissingEffectTick.Clear();
                _lightningRodStages.Clear();
                _waveViews.Clear();
                _summonMarks.Reset();
                foreach (TelegraphView view in _telegraphs.Values) view.End();
                _telegraphs.Clear();
                foreach (HostileView view in _shots.Values) Discard(view);
                _shots.Clear();
                foreach (EffigyView view in _effigies.Values)
                    if (view != null) view.End(EffigyLook.Ending.Vanish);
                _effigies.Clear();
                OrbitView.Clear(_orbitViews);
                _revives?.Clear();
                ClearOrbMarkers();
                ClearOverlapMarks();
                EndHazards();
                EndGrates();
                // Recorded only after the clear, so the next call sees the same loop and skips the
                // reset.
                _drawn = loop;
                if (_aimLine != null) _aimLine.Bind(loop, _runner.PlayerId, _runner);
                _aimBoundTo = _runner.PlayerId;
                _watched = null;
            }
            if (_aimBoundTo != _runner.PlayerId)
            {
                // Worn a different body: the line now points for that one.
                _aimBoundTo = _runner.PlayerId;
                if (_aimLine != null) _aimLine.Bind(loop, _runner.PlayerId, _runner);
            }
            var world = loop.World;
            // The delivery view is added on first use and shown every frame with the shared enemy
            // dictionary.
            var enemyDelivery = GetComponent<EnemyDeliveryView>();
            if (enemyDelivery == null) enemyDelivery = gameObject.AddComponent<EnemyDeliveryView>();
            enemyDelivery.Show(loop, _enemies,
                _effects != null ? _effects.ReviveRing : null,
                _effects != null ? _effects.Telegraph : null);

            // Catch every player who left; an unchanged roster produces no work and
            // no allocation.
            _departed.Clear();
            // Departures are collected first because removing from a dictionary while enumerating
            // it throws.
            foreach (KeyValuePair<int, PlayerView> retained in _players)
                if (world.FindPlayer(retained.Key) == null) _departed.Add(retained.Key);
            foreach (int id in _departed)
            {
                // Losing the local body clears Player, so the selection below can pick a new one.
                if (_players[id] == Player) Player = null;
                Discard(_players[id]);
                _players.Remove(id);
                _levelUps.Remove(id);
                _rises.Remove(id);
                _rallyBuffs.Remove(id);
            }
            RunState run = world.Run;
            // Only ids without a body are built, so an unchanged roster costs only the lookups.
            foreach (PlayerState player in world.Players)
            {
                if (_players.ContainsKey(player.Id)) continue;

                PlayerView view = Instantiate(_playerPrefab);
                int playerId = player.Id;
                // The alpha closure captures a copy of the id rather than the loop variable.
                view.Bind(loop, playerId, () => PlayerAlpha(playerId));
                view.Bursts = _castBursts;
                UntouchableShell.Attach(view, loop, _effects.Untouchable);
                view.SeedStatuses(player, _effects.ArcMaterial);
                // The body wears the class the run gives its player.
                RunPlayer who = run?.For(playerId);
                if (who != null) view.Dress(who.Class);
                // The tempest reach is fully opaque for the local player and uses the others'
                // alpha for everyone else.
                if (_effects.TempestReach != null)
                    Instantiate(_effects.TempestReach, view.transform, false)
                        .Bind(loop, playerId, playerId == _runner.PlayerId
                            ? 1f : Preferences.OthersEffectsAlpha);
                _players[player.Id] = view;
            }
            // The worn body, if any; otherwise the run's local player, while they stand.
            if (Player == null && _players.TryGetValue(_runner.PlayerId, out PlayerView own))
            {
                Player = own;
                _watched = null;
                own.BindLocal(_runner);
                if (_cameraRig != null) _cameraRig.SetTarget(own.transform);
            }
            if (_cameraRig != null)
            {
                // While spectating or fallen the camera follows the watched player;
                // otherwise it returns to the player's own body.
                if (Player == null ? _runner.Spectating : _runner.Fallen)
                {
                    // The target changes only when the watched body differs, so the rig is not
                    // retargeted every frame.
                    if (_players.TryGetValue(_runner.Watching, out PlayerView watched)
                        && watched != _watched)
                    {
                        _watched = watched;
                        _cameraRig.SetTarget(watched.transform);
                    }
                }
                else if (Player != null && _watched != null)
                {
                    _watched = null;
                    _cameraRig.SetTarget(Player.transform);
                }
            }
        }

        /// <summary>
        /// In the hub only, dresses each party member who has claimed a class in that class; a
        /// member with no player id, shown as 0, is skipped.
        /// </summary>
        private void DressHubClaims()
        {
            if (_runner.Mode != SceneMode.Hub) return;
            Party party = RunLaunch.Party;
            if (party == null) return;
            IReadOnlyList<int> members = party.MemberIds;
            for (int i = 0; i < members.Count; i++)
            {
                ClassId? claim = party.ClaimOf(members[i]);
                if (!claim.HasValue) continue;
                int playerId = _runner.PlayerIdOf(members[i]);
                if (playerId != 0 && _players.TryGetValue(playerId, out PlayerView view))
                    view.Dress(claim.Value);
            }
        }

        /// <summary>
        /// Destroys a component's whole GameObject: deferred in play mode, immediate in the editor.
        /// </summary>
        private static void Discard(Component view)
        {
            if (view == null) return;
            if (Application.isPlaying) Destroy(view.gameObject);
            else DestroyImmediate(view.gameObject);
        }

        /// <summary>
        /// Each frame: hide while suppressed, recover after a hidden stretch, redraw the roster,
        /// then handle events and reconcile. Once a run is over, it stops the combat presentation
        /// once and draws nothing more.
        /// </summary>
        void Update()
        {
            // During suppression the camera is switched off once, with its enabled state kept;
            // nothing else is drawn.
            if (_runner.PresentationSuppressed)
            {
                if (!_recoveryHidden && _cameraRig != null)
                {
                    _recoveryCamera = _cameraRig.GetComponent<Camera>();
                    if (_recoveryCamera != null)
                    {
                        _recoveryCameraWasEnabled = _recoveryCamera.enabled;
                        _recoveryCamera.enabled = false;
                    }
                }
                _recoveryHidden = true;
                return;
            }
            // The first frame after suppression restores the camera, forces a roster reset and
            // clears leftover particles in this scene only.
            bool recovered = _recoveryHidden;
            if (recovered)
            {
                _recoveryHidden = false;
                if (_recoveryCamera != null) _recoveryCamera.enabled = _recoveryCameraWasEnabled;
                _recoveryCamera = null;
                _drawn = null;
                if (_cameraRig != null) _cameraRig.SnapToTarget();
                // Particles left from before the hidden stretch are cleared, not resumed.
                foreach (ParticleSystem system in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
                    if (system.gameObject.scene == gameObject.scene)
                        if (system.main.loop) system.Clear(true);
                        else system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            using var timingScope = FrameSpikeProbe.Measure(
                FrameSpikeProbe.Timing.View);
            DrawPlayers();
            DressHubClaims();
            GameLoop loop = _runner.Loop;
            // After a hidden stretch the pings are stale, and an owning loop reseeds its
            // views from the current world.
            if (recovered) { Pings.Clear(); if (loop.OwnsSimulation) SeedCurrentWorld(loop); }
            // A confirmed view first checks its room marker, so a room change resets the
            // presentation before this frame's events are drawn.
            if (!loop.OwnsSimulation) ObserveConfirmedRoom(loop);
            // The hub shares the combat clock: its players are simulated too, so their
            // motion must be sampled against the same tick rather than on the title clock.
            HubLook.SimClock = loop.VisualTick * (float)Tuning.TickSeconds;
            // On a finished run the combat presentation is stopped once per loop, and every later
            // frame returns before events.
            if (loop.World.Run?.Over == true)
            {
                if (_terminalDrawn != loop)
                {
                    _terminalDrawn = loop;
                    StopCombatPresentation(loop.World);
                }
                return;
            }
            // Cleared while the run is live, so a later finish on the same loop is stopped again.
            _terminalDrawn = null;
            var events = loop.FrameEvents;
            // The frame's shock spreads are counted before any is drawn, so dense frames can thin
            // them.
            BeginShockPresentation(events);
            // Per-frame state is reset before events, because the handlers fill it in.
            _wardBrokeThisFrame = false;
            _passThroughs = 0;
            _hitThisFrame.Clear();
            _summonMarks.BeginFrame();
            _diedThisFrame.Clear();
            _breakingUp.Clear();
            _breakingKinds.Clear();

            // The finally block ends the bound presentation event even when a handler throws.
            try
            {
                for (int i = 0; i < events.Count; i++)
                {
                    // Room and outcome animations follow one durable tick cursor; replaying the
                    // current loop's retained boundary batch would repeat the animation.
                    if (loop.OwnsSimulation || (!RoomOutcome.Includes(events[i].Type)
                        && events[i].Type != SimEventType.HazardWarned
                        && events[i].Type != SimEventType.SpawnWarning
                        && events[i].Type != SimEventType.TelegraphStarted))
                    {
                        // The event's index is bound for the duration of its handling, so code
                        // called from the handler can tell which event is drawing.
                        loop.BindPresentationEvent(i);
                        Handle(loop, events[i]);
                    }
                }
            }
            finally
            {
                loop.EndPresentationEvent();
            }
            // Confirmed views reconcile after events, so event-driven views exist before missing
            // ones are reseeded or retired.
            if (!loop.OwnsSimulation && !loop.PresentationSuppressed)
                ReconcileConfirmedWorld(loop);
            // Kill pieces are shared only after every EnemyDied and SplitPending of the frame,
            // because swelling corpses must be known first.
            ShareKillPieces();
            // Dummies are drawn again every frame; SpawnEnemy ignores bodies already drawn.
            DrawPracticeDummies(loop);
            MarkUnseenHazards(loop);
            // Only confirmed views draw spawn warnings from the director; the owning loop draws
            // them from SpawnWarning events.
            if (!loop.OwnsSimulation) DrawConfirmedSpawnWarnings(loop);
            DrawGrates(loop);
            PlayLevelUps(events);

            PlayRallyBuffUps(loop, events);
            PlayClassChanges(events);

            // Overlap marks are updated after all effect views of the frame were added or removed.
            UpdateOverlapMarks(loop);
            OverlapMarks.UpdateWorld(loop, _effects, _worldOverlapMarks,
                _worldOverlapScratch, PlayerAlpha);
            // The demolition view is added the first frame barrels exist and then shown every
            // frame.
            if (_demolition == null && loop.World.BarrelSpots.Count > 0)
                _demolition = gameObject.AddComponent<DemolitionView>();
            if (_demolition != null) _demolition.Show(loop, _effects);
            // The orbital drop view is created on first need and keeps being shown once it exists.
            if (_orbitalDrop != null
                || loop.World.Run?.Current.Has(RoomModifier.OrbitalDrop) == true)
                OrbitalDrop().Show(loop, _enemyPrefabs);

            SyncEffigies(loop);
            SyncOrbits(loop);
            // The second argument is one plus the motion tick's lead over the world tick.
            _revives?.Sync(loop.World, 1f + loop.MotionTick - loop.World.Tick,
                _viewOf, _runner.PlayerId);
            DrawBossOpening(loop);
            SimWorld bossWorld = loop.World;
            // During a floor intro the camera shows the whole layout, blending by the intro's
            // elapsed time.
            if (_cameraRig != null
                && FloorIntroRules.Active(bossWorld, (SimScalar)bossWorld.Tick)
                && bossWorld.Run.Layout != null)
                _cameraRig.ShowOverview(FloorIntroLook.OverviewBounds(bossWorld.Run.Layout),
                    FloorIntroLook.CameraBlend((float)FloorIntroRules.Elapsed(bossWorld,
                        SimScalar.FromSingle(loop.WarningTick))));
        }

        /// <summary>
        /// Runs after every Update, so the shakes requested during the frame are combined and
        /// applied once.
        /// </summary>
        void LateUpdate()
        {
            // While suppressed, the shake accumulators are emptied so nothing from hidden frames
            // reaches the camera later.
            if (_runner != null && _runner.PresentationSuppressed) { _frameTier = _frameBossTier = FeedbackRules.ShakeTier.None; _localBossHit = false; _frameSource = null; return; }
            // The anchor delegate is cached in a field on first use so following allocates nothing
            // per frame.
            Pings.Follow(_pingAnchor ??= PingAnchor);
            // Ping grounds draw with the rig's camera, or the main camera when there is no rig.
            _pingGrounds?.Show(Pings.Live(PingBoard.Now), PingBoard.Now,
                _cameraRig != null ? _cameraRig.GetComponent<Camera>() : Camera.main);
            // On a finished run pings are still drawn, but warm-up and shakes stop.
            if (_runner?.Loop?.World.Run?.Over == true) return;
            // Realtime is used so warm-up pacing does not depend on time scale.
            WarmEnemyPreparation(_runner?.Loop?.World, Time.realtimeSinceStartupAsDouble);
            // A venting forge shakes the camera for as long as it pulls.
            foreach (ForgeView forge in _forges.Values)
                if (forge != null && forge.VentSucking(out Vec2 ventAt))
                    BossShakeAs(ventAt, FeedbackRules.ShakeTier.Small, "vent-suck");
            // The frame tier combines the on-screen tier with the boss tier and the local boss
            // hit.
            FeedbackRules.ShakeTier tier = FeedbackRules.FrameTier(_frameTier, _localBossHit, _frameBossTier);
            if (tier != FeedbackRules.ShakeTier.None && _cameraRig != null)
            {
                // Trauma is raised by the tier and scaled by the player's shake preference.
                _cameraRig.Shake.Add(FeedbackRules.RaiseBy(_cameraRig.Shake.Trauma, tier, Preferences.ShakeScale));
                // When the boss floor raised the tier above the on-screen tier, the source is
                // reported as the boss hit floor.
                ShakeApplied?.Invoke(tier != _frameTier ? "boss-hit-floor" : _frameSource, tier, _cameraRig.Shake.Trauma);
            }
            // The accumulators are cleared after applying, ready for next frame's requests.
            _frameTier = FeedbackRules.ShakeTier.None;
            _frameSource = null;
            _frameBossTier = FeedbackRules.ShakeTier.None;
            _localBossHit = false;
        }

        /// <summary>
        /// Draws views for the current world: every living enemy, with a telegraph if it winds up
        /// and is not a boss, every effect and every hostile. The calls return early for ids
        /// already drawn, so reseeding often only fills gaps.
        /// </summary>
        private void SeedCurrentWorld(GameLoop loop)
        {
            SimWorld w = loop.World;
            foreach (EnemyState e in w.Enemies)
                if (e.Alive)
                {
                    SpawnEnemy(loop, e.Id, e.Position);
                    if (e.WindingUp && !e.IsBoss) ShowTelegraph(loop, e.Id);
                }
            foreach (EffectState e in w.Effects)
                if (loop.OwnsSimulation || !ConfirmedEffectEnd.Owns(e))
                    ShowEffect(loop, e.Id, seed: true);
            foreach (HostileState h in w.Hostiles) ShowShot(loop, h.Id);
        }

        /// <summary>
        /// Plays confirmed room outcomes against presentation time. An outcome ahead of
        /// presentation time waits, while effigy outcomes among them are noted so SyncEffigies
        /// leaves those views alone. A reached outcome advances _playedRoomOutcome and is played in
        /// full only if it is immediate.
        /// </summary>
        private void ReconcileRoomOutcomes(GameLoop loop)
        {
            double updated = loop.PresentationTick;
            _pendingEffigyEnds.Clear(); _pendingEffigySummons.Clear();
            foreach (ConfirmedRoomOutcome recorded in loop.ConfirmedRoomOutcomes)
            {
                if (recorded.Id <= _playedRoomOutcome) continue;
                RoomOutcome outcome = recorded.Outcome;
                SimEvent e = outcome.Event;
                // Not yet reached: an effigy about to end or be summoned keeps its view as it is.
                if (outcome.Tick > updated)
                {
                    if (e.Type == SimEventType.EffigyEnded) _pendingEffigyEnds.Add(e.Subject);
                    if (e.Type == SimEventType.EffigySummoned) _pendingEffigySummons.Add(e.Subject);
                    continue;
                }
                _playedRoomOutcome = recorded.Id;
                // An outcome is immediate when the baseline has not changed since the last pass
                // and it is under 5 ticks old. An outcome at tick 100 is immediate at presentation
                // tick 103.5 but not at 106, and never right after a new baseline.
                bool immediate = _roomOutcomeBaseline == loop.ConfirmedBaselineGeneration
                    && updated - outcome.Tick < 5.0;
                switch (e.Type)
                {
                    case SimEventType.HazardStruck:
                        // A hazard strike draws only when it is immediate and this room's hazards
                        // have not been cleared.
                        if (!immediate || _confirmedClearHazards) continue;
                        StrikeHazard(loop, e, (float)outcome.Radius, HazardImpactRoot()); break;
                    case SimEventType.HazardEnded: EndHazard(loop.World, e.Subject, immediate); break;
                    case SimEventType.HazardsRemoved:
                        Pings.EndBarrelAttacks(); EndHazards(); _confirmedClearHazards = true; break;
                    case SimEventType.TelegraphCancelled:
                        EnemyState cancelled = loop.World.FindEnemy(e.Subject);
                        // A cancellation older than the enemy's current windup belongs to an
                        // earlier attack and is skipped.
                        if (cancelled != null && cancelled.WindingUp
                            && cancelled.Ai.StateStartTick > outcome.Tick) continue;
                        Handle(loop, e); break;
                    case SimEventType.HostileEnded:
                        EndShot(loop.World, e, immediate, true); break;
                    case SimEventType.BossPhaseChanged: Handle(loop, e); break;
                    case SimEventType.EffigyEnded:
                        EndEffigy(loop.World, e, outcome.RetiredEffigy, immediate); break;
                    default:
                        // Other outcomes are replayed through HandleEvent with their confirmed
                        // strike and tick only when immediate; stale ones are dropped silently.
                        if (immediate) HandleEvent(loop, e, outcome.Strike, outcome.Tick);
                        break;
                }
            }
            // The baseline is recorded after the pass, so the next pass can tell whether it
            // changed.
            _roomOutcomeBaseline = loop.ConfirmedBaselineGeneration;
        }

        /// <summary>
        /// Builds the room marker and compares it with the last one drawn. Any difference resets
        /// the room presentation; a new presentation generation in the same room clears only the
        /// pings.
        /// </summary>
        private void ObserveConfirmedRoom(GameLoop loop)
        {
            SimWorld world = loop.World;
            RunState run = world.Run;
            var marker = (loop, loop.ConfirmedRoomGeneration, run, run?.Layout,
                run?.Floor ?? 0, run?.Room ?? 0);
            var (drawnLoop, drawnGeneration, drawnRun, drawnLayout, drawnFloor, drawnRoom)
                = _confirmedRoom;
            var (currentLoop, currentGeneration, currentRun, currentLayout,
                currentFloor, currentRoom) = marker;
            if (drawnLoop != currentLoop || drawnGeneration != currentGeneration
                || drawnRun != currentRun || drawnLayout != currentLayout
                || drawnFloor != currentFloor || drawnRoom != currentRoom)
            { ResetRoomPresentation(); _confirmedRoom = marker; }
            else if (_roomPresentationGeneration != loop.PresentationGeneration)
                Pings.Clear();
            _roomPresentationGeneration = loop.PresentationGeneration;
        }

        /// <summary>
        /// Drops everything tied to one room: outcome cursors, warnings, links, corpses, shots,
        /// hazards, grates, boss opening, bursts, overlap marks and pings.
        /// </summary>
        private void ResetRoomPresentation()
        {
            _playedRoomOutcome = 0; _confirmedClearHazards = false;
            _firstClearedTick = int.MaxValue; _roomOutcomeBaseline = -1;
            _pendingEffigyEnds.Clear(); _pendingEffigySummons.Clear();
            _warnedSpawns.Clear(); _prunedSpawnWarningsAt = -1;
            ClearShockLinks();
            ClearSwellingCorpses();
            // Shots still active in the pool are cancelled too, covering views already removed
            // from _shots.
            foreach (HostileView view in _shots.Values)
                if (view != null) view.Cancel();
            _shots.Clear(); _firstMissingShotTick.Clear();
            if (_shotPool != null)
                foreach (HostileView view in _shotPool.Views)
                    if (view != null && view.gameObject.activeSelf) view.Cancel();
            // The reserve is told a room began instead of being cleared.
            _enemyReserve?.BeginRoom();
            EndHazards();
            EndGrates();
            _demolition?.Clear();
            _bossOpening.Clear();
            _groundMarks?.Clear();
            ClearConfirmedBursts();
            ClearOverlapMarks();
            Pings.Clear();
        }

        /// <summary>
        /// Brings a confirmed view in line with the confirmed world: reseed when needed, play room
        /// outcomes, end hazards after a clear, resolve confirmed effect ends, then retire views
        /// whose state went missing.
        /// </summary>
        private void ReconcileConfirmedWorld(GameLoop loop)
        {
            // A new confirmed tick, sequence or baseline reseeds the views from the
            // confirmed world.
            SimWorld world = loop.World;
            bool newBaseline = _confirmedViewGeneration != loop.PresentationGeneration;
            // Any frame with events also reseeds, so bodies referenced by those events are drawn.
            if ((_confirmedViewTick != world.Tick
                || _confirmedViewSequence != loop.ConfirmedStateSequence || newBaseline)
                || loop.FrameEvents.Count > 0)
            {
                // The enemy liveness set is rebuilt after a reseed, since new bodies may have been
                // drawn.
                _checkedEnemyTick = -1;
                SeedCurrentWorld(loop);
                _confirmedViewTick = world.Tick;
                _confirmedViewSequence = loop.ConfirmedStateSequence;
                _confirmedViewGeneration = loop.PresentationGeneration;
            }
            // The first tick the room is seen cleared outside practice is recorded once.
            if (_firstClearedTick == int.MaxValue && world.Run is RunState cleared
                && cleared.Phase == RoomPhase.Cleared && cleared.Practice == null)
                _firstClearedTick = world.Tick;
            ReconcileRoomOutcomes(loop);
            // Hazards end only when presentation time reaches the clear, so they do not vanish
            // ahead of what is shown.
            if (!_confirmedClearHazards && world.Run is RunState clearedRun
                && clearedRun.Phase == RoomPhase.Cleared && clearedRun.Practice == null
                && loop.PresentationTick >= _firstClearedTick)
            { EndHazards(); _confirmedClearHazards = true; }
            // Confirmed effect ends are resolved before retirement, because RetireMissingEffects
            // keeps any id that still has a live end record.
            ReconcileConfirmedEffects(loop);
            RetireMissingEffects(loop);
            RetireMissingEnemies(loop);
            RetireMissingSplits(loop);
            // The warden's wind is matched to the confirmed warden state at presentation time.
            if (world.Warden != null && _wardens.TryGetValue(world.Warden.EnemyId, out WardenView warden)
                && warden != null)
                warden.ReconcileWind(world.Warden, world.Tick, loop.PresentationTick);
            BossSeat.ReconcileSunkSeat(world, loop.PresentationTick);
            _orbitalDrop?.Reconcile(loop);
            ReconcileOrbMarkers(loop);

            // Confirmed lists are the source of truth. If a correction removed a telegraph,
            // bolt, hazard or pickup, stop its presentation even though no local Remove event fired.
            ReconcilePlayerStatuses(world, loop.PresentationTick, newBaseline);
            Pings.ReconcileAttackTargets(world);
            _retiredViewIds.Clear();
            // A telegraph retires when its enemy is missing or has stopped winding up, once
            // presentation reaches that tick.
            foreach (int id in _telegraphs.Keys)
            {
                EnemyState enemy = world.FindEnemy(id);
                if (RetirementDue(loop, id, enemy != null && enemy.WindingUp,
                    _firstMissingTelegraphTick)) _retiredViewIds.Add(id);
            }
            // Ids are ended after the scan, because EndTelegraph removes them from _telegraphs.
            foreach (int id in _retiredViewIds) EndTelegraph(id);
            _retiredViewIds.Clear();
            foreach (int id in _shots.Keys)
                if (RetirementDue(loop, id, world.FindHostile(id) != null,
                    _firstMissingShotTick)) _retiredViewIds.Add(id);
            foreach (int id in _retiredViewIds)
            {
                _firstMissingShotTick.Remove(id);
                if (_shots.Remove(id, out HostileView view) && view != null) view.Cancel();
            }
            // Hazard reconciliation is skipped when none are drawn.
            if (_hazards.Count == 0) return;
            _confirmedHazardIds.Clear();
            foreach (HazardState hazard in world.Hazards) _confirmedHazardIds.Add(hazard.Id);
            _retiredViewIds.Clear();
            foreach (int id in _hazards.Keys)
                if (RetirementDue(loop, id, _confirmedHazardIds.Contains(id),
                    _firstMissingHazardTick)) _retiredViewIds.Add(id);
            foreach (int id in _retiredViewIds)
            {
                _firstMissingHazardTick.Remove(id);
                if (_hazards.Remove(id, out HazardView view) && view != null) view.End();
            }
        }

        /// <summary>
        /// Passes each drawn player's confirmed statuses, the world tick and the playback tick to
        /// its view.
        /// </summary>
        private void ReconcilePlayerStatuses(SimWorld world, double playbackTick, bool newBaseline)
        {
            foreach (PlayerState player in world.Players)
                if (_players.TryGetValue(player.Id, out PlayerView view) && view != null)
                    view.ReconcileConfirmedStatuses(player, world.Tick, playbackTick,
                        newBaseline, _effects.ArcMaterial);
        }
        /// <summary>
        /// A swelling corpse retires when its split is no longer pending and presentation has
        /// reached that tick; a destroyed corpse retires at once. The local variable named resolved
        /// is true while the split is still pending.
        /// </summary>
        private void RetireMissingSplits(GameLoop loop)
        {
            // A split removes its host only after its timer. The corpse is therefore a local
            // presentation, but confirmation has final authority over what survives.
            if (_swelling.Count == 0) return;
            var pending = loop.World.PendingSplits;
            _retiredViewIds.Clear();
            foreach (KeyValuePair<int, EnemyView> kv in _swelling)
            {
                bool resolved = false;
                foreach (PendingSplit split in pending)
                    if (split.ParentId == kv.Key) { resolved = true; break; }
                if (kv.Value == null || RetirementDue(
                    loop, kv.Key, resolved, _firstMissingSplitTick)) _retiredViewIds.Add(kv.Key);
            }
            foreach (int id in _retiredViewIds)
            {
                Discard(_swelling[id]); _swelling.Remove(id);
                _firstMissingSplitTick.Remove(id);
            }
        }
        /// <summary>
        /// Destroys every swelling corpse and forgets their missing ticks.
        /// </summary>
        private void ClearSwellingCorpses()
        {
            foreach (EnemyView view in _swelling.Values) Discard(view);
            _swelling.Clear(); _firstMissingSplitTick.Clear();
        }
        /// <summary>
        /// Decides whether a view whose state may be gone should retire. A live state clears its
        /// entry, so a reappearing state starts over. Otherwise the first missing tick is recorded,
        /// and the view retires once presentation reaches it: first missing at 120, it stays at
        /// 118.4 and retires at 120.
        /// </summary>
        private static bool RetirementDue(GameLoop loop, int id, bool live,
            Dictionary<int, int> missing)
        {
            if (live) { missing.Remove(id); return false; }
            if (!missing.TryGetValue(id, out int tick)) missing[id] = tick = loop.World.Tick;
            // A view retires only once presentation time has reached the tick its state
            // was first found missing.
            return loop.PresentationTick >= tick;
        }

        /// <summary>
        /// Freezes the scene at run end. It clears this view's own collections, then disables or
        /// hides every matching behaviour, particle system, line, ground-effect mesh and trail in
        /// this scene. Only objects in the same scene as this view are touched.
        /// </summary>
        private void StopCombatPresentation(SimWorld world)
        {
            ClearShockLinks();
            ClearSwellingCorpses();
            EndHazards();
            EndGrates();
            _demolition?.Clear();
            _bossOpening.Clear();
            ClearOverlapMarks();
            ClearOrbMarkers();
            ClearConfirmedBursts();
            // Statuses are reconciled at the world tick as a new baseline, so any lingering status
            // look resolves to the final state.
            ReconcilePlayerStatuses(world, world.Tick, true);
            _enemyReserve?.Clear();
            foreach (WardenView view in _wardens.Values)
                if (view != null) view.ClearCombatPresentation();
            foreach (ForgeView view in _forges.Values)
                if (view != null) view.ClearCombatPresentation();
            foreach (LichView view in _liches.Values)
                if (view != null) view.ClearCombatPresentation();
            foreach (EnemyView view in _enemies.Values)
            {
                // Library parts are discarded before the body is frozen.
                if (view != null && view.TryGetComponent<LibraryView>(out var library))
                    library.Discard();
                FreezeCombatBody(view);
            }
            _revives?.Clear();
            Pings.Clear();
            _levelUpQueue.Clear(); _levelUpHeld.Clear();
            // The camera cue is cleared and the shake stepped forward.
            if (_cameraRig != null) { _cameraRig.Cue.Clear(); _cameraRig.Shake.Step(1f); }

            // Nothing from the terminal sim continues to look active or impart a new
            // instantaneous motion.
            foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(
                FindObjectsSortMode.None))
            {
                if (behaviour.gameObject.scene != gameObject.scene) continue;
                if (behaviour is BossSeat seat) seat.RemoveNow();
                else if (behaviour is UltimateFlourish
                    || behaviour is EnemyDeliveryView)
                    behaviour.enabled = false;
                else if (behaviour is EffectView || behaviour is HostileView
                    || behaviour is TelegraphView || behaviour is HazardView
                    || behaviour is EffigyView || behaviour is OrbitView
                    || behaviour is HealingOrbView || behaviour is OneShotEffect
                    || behaviour is ArcHopView || behaviour is MortarShellView
                    || behaviour is CastBursts || behaviour is GroundMarks
                    || behaviour is HitSparks || behaviour is DeathShards
                    || behaviour is KillPulse || behaviour is WardBreakPulse
                    || behaviour is LevelUpBurst || behaviour is ReviveRise
                    || behaviour is RallyBuffUp
                    || behaviour is AimLineView || behaviour is TempestReach
                    || behaviour is UltimateStages || behaviour is RushTrail
                    || behaviour is StormBeam || behaviour is StormLance
                    || behaviour is StormBolt || behaviour is StormOrb
                    || behaviour is SkyBolt || behaviour is InfernoRing
                    || behaviour is MeteorFall || behaviour is BlastDome
                    || behaviour is StrikeSplash || behaviour is WardenEffect
                    || behaviour is WardenRift || behaviour is WardenFloorCrack
                    || behaviour is WardenSlamCrack
                    || behaviour is WhiteoutStorm)
                    behaviour.gameObject.SetActive(false);
            }
            foreach (ParticleSystem system in FindObjectsByType<ParticleSystem>(
                FindObjectsSortMode.None))
                if (system.gameObject.scene == gameObject.scene)
                    system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (LineRenderer line in FindObjectsByType<LineRenderer>(
                FindObjectsSortMode.None))
                if (line.gameObject.scene == gameObject.scene) line.enabled = false;
            // Ground effect meshes are found by their shader's name and hidden.
            foreach (MeshRenderer renderer in FindObjectsByType<MeshRenderer>(
                FindObjectsSortMode.None))
                if (renderer.gameObject.scene == gameObject.scene
                    && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null
                    && renderer.sharedMaterial.shader.name == "Conflux/GroundFx")
                    renderer.enabled = false;
            foreach (TrailRenderer trail in FindObjectsByType<TrailRenderer>(
                FindObjectsSortMode.None))
                if (trail.gameObject.scene == gameObject.scene)
                { trail.emitting = false; trail.Clear(); }
        }

        /// <summary>
        /// Disables every behaviour and animator under the body, the body's own included, so the
        /// body holds its last pose.
        /// </summary>
        private static void FreezeCombatBody(Component view)
        {
            if (view == null) return;
            // Leaving combat must not strand a transient presentation component enabled after most
            // captured one-shots have already been retired.
            foreach (MonoBehaviour behaviour in view.GetComponentsInChildren<MonoBehaviour>())
                behaviour.enabled = false;
            foreach (Animator animator in view.GetComponentsInChildren<Animator>())
                animator.enabled = false;
        }

        /// <summary>
        /// Steps the boss opening each frame; while it is active with positive focus it drives the
        /// camera cue toward its point.
        /// </summary>
        private void DrawBossOpening(GameLoop loop)
        {
            _bossOpening.Step(loop.World, loop.WarningTick,
                _effects != null && _effects.Telegraph != null
                    ? _effects.Telegraph.FootprintRenderer : null);
            // A boss opening drives the camera cue while it has focus.
            if (_bossOpening.Active && _cameraRig != null && _bossOpening.Focus > 0f)
                _cameraRig.Cue.Drive(_bossOpening.Zoom, _bossOpening.Focus, _bossOpening.Point);
        }

        /// <summary>
        /// Plays level-ups in three ways. A level gained outside a room clear plays at once. A
        /// level gained as a room-clear payout is held until the readout shows its pay beat. Held
        /// ones are then scheduled on unscaled time and played as they fall due.
        /// </summary>
        private void PlayLevelUps(IReadOnlyList<SimEvent> events)
        {
            LevelUpLook.Collect(events, _levelsThisFrame);
            // Reaching a calling or a heart escaping each play a single level-up immediately.
            for (int i = 0; i < events.Count; i++)
                if (events[i].Type == SimEventType.CallingReached
                    || events[i].Type == SimEventType.HeartEscaped)
                    PlayLevelUp(events[i].Subject, 1);

            if (_levelsThisFrame.Count > 0 && _effects.LevelUp != null)
            {
                bool shared = false;
                // Stops at the first RoomCleared, which marks every level in this frame as a shared
                // payout.
                for (int i = 0; i < events.Count && !shared; i++)
                    shared = events[i].Type == SimEventType.RoomCleared;
                RunState run = _runner.Loop.World.Run;
                foreach (KeyValuePair<int, int> levels in _levelsThisFrame)
                {
                    // A level counts as a shared payout when the frame contains a RoomCleared and
                    // the run has a record for the player.
                    RunPlayer shares = shared ? run?.For(levels.Key) : null;
                    // Without a shared payout behind this level it plays as the ordinary
                    // instant burst.
                    if (shares == null) PlayLevelUp(levels.Key, levels.Value);
                    else if (!_runner.ObserverCatchingUp)
                    {
                        // The payout is already applied to the level by the time its events
                        // draw, so recover the level and xp before it and time each crossing
                        // inside the clear's own readout.
                        int lead = 0;
                        for (int i = 0; i < events.Count; i++)
                            if (events[i].Type == SimEventType.XpGained && events[i].Subject == levels.Key)
                                lead += Mathf.RoundToInt((float)events[i].Amount);
                        ClearRollup.Before(shares.Level, shares.Xp, lead,
                            out int from, out int target);
                        for (int i = 1; i <= levels.Value; i++)
                        {
                            // Each crossing gets its time within the readout; positive infinity
                            // means that crossing is not placed in the readout and is dropped.
                            float seconds = ClearRollup.Crossing(from, target, lead, i);
                            if (!float.IsPositiveInfinity(seconds))
                                _levelUpHeld.Add((levels.Key, seconds));
                        }
                    }
                }
            }
            // Held crossings are scheduled once the clear readout shows its level-up beat.
            if (_levelUpHeld.Count > 0 && _runner.ClearBeats.Shown(ClearBeat.Pay))
            {
                foreach ((int player, float seconds) in _levelUpHeld)
                    _levelUpQueue.Add((player, Time.unscaledTime + seconds));
                _levelUpHeld.Clear();
            }
            // The queue is walked backwards so RemoveAt does not shift entries not yet checked.
            for (int i = _levelUpQueue.Count - 1; i >= 0; i--)
                if (_levelUpQueue[i].Item2 <= Time.unscaledTime)
                {
                    int player = _levelUpQueue[i].Item1;
                    _levelUpQueue.RemoveAt(i);
                    PlayLevelUp(player, 1);
                }
        }

        /// <summary>
        /// Raised for every level the view presents; it never alters what is shown.
        /// </summary>
        public event Action<int, int> LevelUpPlayed;

        /// <summary>
        /// Plays the rally buff for every player the collector returns, creating each player's ring
        /// on first use; players without a drawn body are skipped.
        /// </summary>
        private void PlayRallyBuffUps(GameLoop loop, IReadOnlyList<SimEvent> events)
        {
            _rallyBuffUps.Collect(loop.World, events, _rallied);
            foreach (int player in _rallied)
            {
                if (!_players.TryGetValue(player, out PlayerView view) || view == null) continue;
                if (!_rallyBuffs.TryGetValue(player, out RallyBuffUp buff) || buff == null)
                {
                    buff = RallyBuffUp.Create(_effects != null ? _effects.ReviveRing : null, view.transform);
                    _rallyBuffs[player] = buff;
                }
                buff.Play(PlayerAlpha(player), view);
            }
        }
        /// <summary>
        /// Raises LevelUpPlayed before any view check, so observers hear levels even for players
        /// not drawn or without a level-up prefab.
        /// </summary>
        private void PlayLevelUp(int playerId, int levels)
        {
            LevelUpPlayed?.Invoke(playerId, levels);
            if (_effects.LevelUp == null || !_players.TryGetValue(playerId, out PlayerView view)
                || view == null)
                return;
            if (!_levelUps.TryGetValue(playerId, out LevelUpBurst burst) || burst == null)
            {
                burst = Instantiate(_effects.LevelUp, view.transform, false);
                _levelUps[playerId] = burst;
            }
            float alpha = playerId == _runner.PlayerId ? 1f : Preferences.OthersEffectsAlpha;
            burst.Play(levels, alpha);
            view.Flash(LevelUpLook.Colour, 0.45f, alpha);
        }
        /// <summary>
        /// Flashes a body for a class swap or claim. A swap whose Other is -1 is skipped. A claim
        /// dresses the body anew only when its new class differs from the old, and otherwise
        /// flashes in the level-up colour.
        /// </summary>
        private void PlayClassChanges(IReadOnlyList<SimEvent> events)
        {
            // A class change, or a heart taken, flashes the body like a level-up in the
            // colour of its class.
            for (int i = 0; i < events.Count; i++)
            {
                SimEvent e = events[i];
                Color colour;
                if (e.Type == SimEventType.ClassSwapped)
                {
                    if (e.Other == -1) continue;
                    colour = HubLook.ClassColor((ClassId)(int)e.Amount);
                }
                else if (e.Type == SimEventType.ClassClaimed)
                {
                    // Only a change of class dresses the body anew.
                    bool descended = (SimScalar)e.Other != e.Amount;
                    if (descended && _players.TryGetValue(e.Subject, out PlayerView worn)
                        && worn != null)
                        worn.Dress((ClassId)(int)e.Amount);
                    colour = descended
                        ? HubLook.ClassColor((ClassId)(int)e.Amount) : LevelUpLook.Colour;
                }
                else continue;
                if (_effects.LevelUp == null || !_players.TryGetValue(e.Subject, out PlayerView view)
                    || view == null)
                    continue;
                if (!_levelUps.TryGetValue(e.Subject, out LevelUpBurst burst) || burst == null)
                {
                    burst = Instantiate(_effects.LevelUp, view.transform, false);
                    _levelUps[e.Subject] = burst;
                }
                float alpha = e.Subject == _runner.PlayerId ? 1f : Preferences.OthersEffectsAlpha;
                burst.Play(1, alpha, colour);
                view.Flash(colour, 0.45f, alpha);
            }
        }

        /// <summary>
        /// Rebuilds the overlap marks when the world tick or confirmed sequence changed, or after
        /// _overlapMarksTick was reset to -1; otherwise only refreshes them.
        /// </summary>
        private void UpdateOverlapMarks(GameLoop loop)
        {
            int tick = loop.World.Tick;
            if (tick != _overlapMarksTick || loop.ConfirmedStateSequence != _overlapMarksSequence)
            {
                _overlapMarksTick = tick;
                _overlapMarksSequence = loop.ConfirmedStateSequence;
                OverlapMarks.Update(loop, _effects, _effectViews, _overlapMarks,
                    _staleOverlaps, _liveAreaViews, PlayerAlpha);
            }
            else OverlapMarks.Refresh(loop, _overlapMarks);
        }
        /// <summary>
        /// Empties both sets of overlap marks and forces the next update to rebuild.
        /// </summary>
        private void ClearOverlapMarks()
        {
            OverlapMarks.Clear(_overlapMarks);
            OverlapMarks.ResetWorld(_worldOverlapMarks, _worldOverlapScratch);
            _overlapMarksTick = -1;
        }
        /// <summary>
        /// Keeps effigy views matched to the world: creates missing ones, turns them to face
        /// enemies each frame and ends views for effigies that are gone. On a confirmed view,
        /// pending summons and ends are left for ReconcileRoomOutcomes.
        /// </summary>
        private void SyncEffigies(GameLoop loop)
        {
            SimWorld world = loop.World;
            // Every effigy in the world gets a view, unless a pending confirmed summon
            // will create it.
            foreach (EffigyState state in world.Effigies)
                if (!_effigies.TryGetValue(state.Id, out EffigyView view) || view == null)
                {
                    if (loop.OwnsSimulation || !_pendingEffigySummons.Contains(state.Id))
                    {
                        var created = EffigyView.Create(_effects, transform, state, 0f,
                            PlayerAlpha(state.OwnerId));
                        if (created != null) _effigies[state.Id] = created;
                    }
                }
            // Facing reads the event world, the drawn enemies and the frame's delta time.
            foreach (KeyValuePair<int, EffigyView> item in _effigies)
                if (item.Value != null)
                    item.Value.Face(loop.EventWorld, _enemies,
                        Time.deltaTime, _runner.PlayerId);
            // An effigy's view goes once the world no longer holds it, unless a pending
            // confirmed end will retire it.
            _gone.Clear();
            // Ids are collected first, then ended and removed, so the dictionary is not changed
            // while enumerated.
            foreach (KeyValuePair<int, EffigyView> item in _effigies)
                if (item.Value == null || (world.FindEffigy(item.Key) == null
                    && (loop.OwnsSimulation || !_pendingEffigyEnds.Contains(item.Key))))
                    _gone.Add(item.Key);
            foreach (int gone in _gone)
            {
                if (_effigies[gone] != null)
                    _effigies[gone].End(EffigyLook.Ending.Vanish);
                _effigies.Remove(gone);
            }
        }
        /// <summary>
        /// Does nothing when the world has no orbits and none are drawn; otherwise syncs them
        /// around each owner's drawn position, or null where the owner has no body.
        /// </summary>
        private void SyncOrbits(GameLoop loop)
        {
            SimWorld world = loop.World;
            if (world.Orbits.Count == 0 && _orbitViews.Count == 0) return;
            // Orbits follow their owner's body where it is drawn.
            float motion = loop.MotionTick;
            OrbitView.Sync(_orbitViews, _effects, transform, world, motion,
                id => _players.TryGetValue(id, out PlayerView worn) && worn != null
                    ? worn.transform.position : (Vector3?)null,
                PlayerAlpha, _orbitScratch);
        }

        /// <summary>Shakes the rig for an impact at <paramref name="at"/>, but only when that
        /// impact is on screen: an attack going off behind the player must never shake the
        /// camera. Off-screen impacts are simply not shaken.</summary>
        private void ShakeAt(Vec2 at, FeedbackRules.ShakeTier tier, string source = null)
        {
            // A None tier or a missing rig or camera requests nothing.
            if (tier == FeedbackRules.ShakeTier.None || _cameraRig == null) return;
            if (_shakeCamera == null) _shakeCamera = _cameraRig.GetComponent<Camera>();
            if (_shakeCamera == null) return;
            // The impact is projected to the viewport, and only on-screen points add to the
            // frame's tier.
            Vector3 viewport = _shakeCamera.WorldToViewportPoint(Conflux.Game.SimSpace.ToWorld(at));
            if (!FeedbackRules.OnScreen(viewport)) return;
            // The source label changes only on a strict raise, so the first source to reach a tier
            // keeps the label.
            if (tier > _frameTier) _frameSource = source;
            _frameTier = FeedbackRules.Max(_frameTier, tier);
        }

        /// <summary>A boss's own shake: it also raises the frame's boss tier.</summary>
        private void BossShake(Vec2 at, FeedbackRules.ShakeTier tier)
            => BossShakeAs(at, tier, "boss");
        /// <summary>
        /// Raises the boss tier whether or not the point is on screen, then requests the ordinary
        /// on-screen shake.
        /// </summary>
        private void BossShakeAs(Vec2 at, FeedbackRules.ShakeTier tier, string source)
        {
            _frameBossTier = FeedbackRules.Max(_frameBossTier, tier);
            ShakeAt(at, tier, source);
        }
        /// <summary>A hand-authored boss impact: the footstep and the cases it travels with all land
        /// as one event from one authoring, rather than a view enumerating each case for itself.</summary>
        private void BossImpact(Vec2 at, FeedbackRules.ShakeTier tier, float dust)
        {
            // Any positive dust value spawns one slam dust at the impact; its size does not scale
            // the dust.
            if (dust > 0f && _effects != null && _effects.SlamDust != null)
                Instantiate(_effects.SlamDust, SimSpace.ToWorld(at, 0.04f), Quaternion.identity);
            BossShakeAs(at, tier, "boss-impact");
        }

        /// <summary>
        /// The warden's enemy id takes priority over the generic boss; id 0 means no boss, and the
        /// boss must be alive.
        /// </summary>
        private static bool LivingBoss(SimWorld world)
        {
            int id = world.Warden != null ? world.Warden.EnemyId : world.Boss?.EnemyId ?? 0;
            return id != 0 && (world.FindEnemy(id)?.Alive ?? false);
        }
        /// <summary>
        /// Hazard kinds that belong to a boss; a boss shot or hazard of these kinds is cancelled
        /// instantly once no boss is alive.
        /// </summary>
        private static bool BossHazard(HazardKind kind)
            => kind == HazardKind.Embers || kind == HazardKind.Rime
            || kind == HazardKind.ChargeTrail || kind == HazardKind.FrostCreep
            || kind == HazardKind.RiftEruption || kind == HazardKind.Static
            || HazardLook.DrawnByBoss(kind);

        private void BeginShockPresentation(IReadOnlyList<SimEvent> events)
        {
            // Past 64 spreads in one frame, each target draws only its first hop.
            _shockTargetsThisFrame.Clear();
            int spreads = 0;
            // Counting stops at 64, the threshold for thinning.
            for (int i = 0; i < events.Count && spreads < 64; i++)
                if (events[i].Type == SimEventType.ShockSpread) spreads++;
            _denseShockSpread = spreads >= 64;
        }

        /// <summary>
        /// Draws one shock hop from source to target. When both bodies are drawn and a link already
        /// exists for the pair, the link is refreshed instead of drawing a new hop. In a dense
        /// frame only each target's first hop is drawn in full, since HashSet.Add returns true only
        /// once per target.
        /// </summary>
        private void ShowShockSpread(int sourceId, int targetId, float alpha)
        {
            if (alpha <= 0f) return;
            _enemies.TryGetValue(targetId, out EnemyView target);
            _enemies.TryGetValue(sourceId, out EnemyView source);
            var key = (sourceId, targetId);
            if (source != null && target != null
                && _shockLinks.TryGetValue(key, out ArcHopView link))
            {
                link.RefreshShockLink(source.Chest, target.Chest, alpha);
                return;
            }
            var hop = EffectMoments.ShockSpread(_effects, source, target,
                !_denseShockSpread || (target != null
                    && _shockTargetsThisFrame.Add(targetId)),
                !_denseShockSpread, alpha);
            // A new hop registers itself under its source and target pair so later spreads refresh
            // it.
            if (hop != null) hop.TrackShockLink(_shockLinks, key);
        }

        /// <summary>
        /// Ends every live shock link and forgets them all.
        /// </summary>
        private void ClearShockLinks()
        {
            foreach (ArcHopView link in _shockLinks.Values)
                if (link != null) link.EndShockLink();
            _shockLinks.Clear();
        }

        private void Handle(GameLoop loop, SimEvent e)
        {
            // Live events carry no confirmed strike or outcome tick.
            HandleEvent(loop, e, null, null);
        }

        /// <summary>
        /// Handles one event. A confirmed strike and outcome tick are passed only when
        /// ReconcileRoomOutcomes replays an outcome; live events pass null for both.
        /// </summary>
        private void HandleEvent(GameLoop loop, SimEvent e,
            EnemyStrike? confirmedStrike, int? outcomeTick)
        {
            // Attack and boss moments are forwarded first to an enemy's library part, if it has
            // one, before the general handling below.
            if (e.Type == SimEventType.TelegraphStarted
                || e.Type == SimEventType.BossStrike
                || e.Type == SimEventType.TelegraphCancelled
                || e.Type == SimEventType.BossCharged
                || e.Type == SimEventType.BossWindowTick
                || e.Type == SimEventType.BossDazed
                || e.Type == SimEventType.BossStackToppled
                || e.Type == SimEventType.HoundZoneMoment)
                if (_enemies.TryGetValue(e.Subject, out EnemyView library)
                    && library.TryGetComponent<LibraryView>(out var work))
                    work.OnEvent(e);
            // Any event may carry a punish shake, applied as a boss shake at the event's position.
            FeedbackRules.ShakeTier punish = FeedbackRules.PunishShake(e);
            if (punish != FeedbackRules.ShakeTier.None) BossShakeAs(e.Position, punish, "punish");

            switch (e.Type)
            {
                case SimEventType.EnemySpawned:
                    SpawnEnemy(loop, e.Subject, e.Position);
                    break;

                // A death clears the enemy's telegraph, pings and gates, plays a boss cue for a
                // boss kind, ends the boss views, then breaks the body apart. Its kill pieces are
                // shared later in ShareKillPieces.
                case SimEventType.EnemyDied:
                    _firstMissingEnemyTick.Remove(e.Subject);
                    Pings.EndAttack(e.Subject);
                    EndTelegraph(e.Subject);
                    _sparkGate.Forget(e.Subject);
                    _passGate.Forget(e.Subject);
                    if (_cameraRig != null && _enemies.TryGetValue(e.Subject, out EnemyView fallen)
                        && fallen != null && RoomModifiers.IsBoss(fallen.Kind))
                        _cameraRig.Cue.Play(FeedbackRules.BossDeathCue(),
                            SimSpace.ToWorld(e.Position), Time.unscaledTime);
                    if (_wardens.Remove(e.Subject, out WardenView warden) && warden != null)
                        warden.Die();
                    if (_forges.Remove(e.Subject, out ForgeView forge) && forge != null)
                        forge.Die();
                    if (_liches.Remove(e.Subject, out LichView lich) && lich != null)
                        lich.Die();
                    if (_enemies.Remove(e.Subject, out EnemyView dead))
                    {
                        // Every forge hears its rampart break.
                        if (dead.Kind == EnemyKind.Anvil)
                            foreach (ForgeView other in _forges.Values)
                                if (other != null) other.OnAnvilBroke(e.Position);
                        EffectMoments.Died(_effects, loop.EventWorld, dead);
                        CreditKill(loop, e, dead.LastOwner,
                            Chest(dead), KillColour(dead));
                        dead.Die(_deathShards, _sparks, PlayerAlpha(dead.LastOwner));
                        // Recorded so SplitPending in the same frame can swell this corpse and so
                        // kill pieces can be shared.
                        _diedThisFrame[e.Subject] = dead;
                        _breakingUp.Add(dead);
                        _breakingKinds.Add(dead.Kind);
                    }
                    break;

                case SimEventType.SplitPending:
                    // Up to 32 small runners are prepared for the coming split, even when the
                    // host's corpse is not drawn.
                    for (int slot = 0; slot < Mathf.Min(32, e.Other); slot++)
                        _enemyReserve?.Prepare(EnemyKind.SmallRunner);
                    // Only a corpse that died this frame can swell; the corpse then waits in
                    // _swelling for its burst.
                    if (_diedThisFrame.TryGetValue(e.Subject, out EnemyView dividing))
                    {
                        dividing.Swell((float)e.Amount);
                        _swelling[e.Subject] = dividing;
                    }
                    break;
                case SimEventType.FirestormMeteor:
                case SimEventType.HeatShockPulse:
                    FacetLooks.ForEvent(e, PlayerAlpha(e.Owner));
                    break;
                case SimEventType.LightningRodStrike:
                    _lightningRodStages[e.Subject] = e.Other;
                    FacetLooks.ForEvent(e, PlayerAlpha(e.Owner));
                    break;

                // The burst retires the swelling corpse and flashes dust and impact at the split
                // point.
                case SimEventType.SplitBurst:
                    _firstMissingSplitTick.Remove(e.Subject);
                    if (_swelling.Remove(e.Subject, out EnemyView burstBody) && burstBody != null) burstBody.Burst();
                    // The children announce themselves through their own spawns; this is
                    // only the push through the surface, and no damage lives here.
                    Flash(_effects.SlamDust, e.Position, EnemyLook.BurstDust, 0.04f);
                    Flash(_effects.Impact, e.Position, EnemyLook.BurstFlash, 1f);
                    break;

                case SimEventType.EnemyHit:
                {
                    // Only direct damage above zero marks its effect id as having hit and requests
                    // the ability's tick shake.
                    if (e.Group == DamageGroup.Direct && e.Amount > SimScalar.Zero)
                    {
                        _hitThisFrame.Add(e.Other);
                        ShakeAt(e.Position,
                            EffectLook.TickTier(e.Ability), ShakeApplied != null ? "tick:" + e.Ability : null);
                    }
                    if (FeedbackRules.BossPartFlares(e))
                    {
                        if (_wardens.TryGetValue(e.Subject, out WardenView hitWarden)
                            && hitWarden != null)
                            hitWarden.Hit();
                        if (_forges.TryGetValue(e.Subject,
                            out ForgeView hitForge) && hitForge != null)
                            hitForge.Hit();
                        if (_liches.TryGetValue(e.Subject,
                            out LichView hitLich) && hitLich != null)
                            hitLich.Hit();
                    }
                    // A hit that dealt nothing struck a dome, cone or shield.
                    if (e.Amount == SimScalar.Zero && _liches.TryGetValue(e.Subject,
                        out LichView patterned) && patterned != null)
                        patterned.DomeStruck();
                    if (e.Amount == SimScalar.Zero && _forges.TryGetValue(e.Subject,
                        out ForgeView struck) && struck != null)
                        struck.ConeStruck();
                    if (_wardens.TryGetValue(e.Subject, out WardenView aegis) && aegis != null)
                        aegis.ShellHit(e.Amount);
                    if (e.Amount == SimScalar.Zero
                        && _enemies.TryGetValue(e.Subject, out EnemyView shieldBearer)
                        && shieldBearer != null && shieldBearer.TryGetComponent<LibraryView>(out var shields))
                        shields.ShieldStruck();
                    // The rest needs a drawn body; bodies not drawn get only the boss reactions
                    // above.
                    if (!_enemies.TryGetValue(e.Subject, out EnemyView enemy)) break;

                    enemy.NoteDamage(e.Element, e.Reaction, e.Owner);
                    // An area effect that struck this enemy reacts at the enemy's position.
                    if (_effectViews.TryGetValue(e.Other, out EffectView area))
                    {
                        EffectMoments.AreaStruck(area, enemy);
                        area.Struck(enemy.transform.position + Vector3.up * 0.04f);
                    }
                    if (FeedbackRules.IsStatusDamage(e))
                    {
                        // A status tick flickers the body rather than flashing it as a hit.
                        enemy.StatusFlicker(FeedbackRules.StatusFlickerColour(e));
                    }
                    else
                    {
                        enemy.Hit(e);
                        Spark(enemy, e);
                        PassThrough(enemy, e, loop);
                    }
                    break;
                }

                // A dash dodge and an ordinary dodge play different animations, each at the
                // player's alpha.
                case SimEventType.HitCancelled:
                    // A blind miss shows nothing; otherwise the player dodged.
                    if (FeedbackRules.IsBlindMiss(e)) break;
                    if (!_players.TryGetValue(e.Subject, out PlayerView dodged)) break;
                    if (FeedbackRules.IsDashDodge(e)) dodged.DashDodge(PlayerAlpha(e.Subject));
                    else dodged.Dodge(PlayerAlpha(e.Subject));
                    break;

                case SimEventType.PlayerWardHit:
                    if (!_players.TryGetValue(e.Subject, out PlayerView player)) break;
                    player.WardHit();
                    break;

                case SimEventType.PlayerWardBroken:
                {
                    // The flag tells a same-frame charger stun that the stun came from the ward,
                    // not from a crash.
                    _wardBrokeThisFrame = true;
                    if (_players.TryGetValue(e.Subject, out PlayerView shattered))
                        shattered.WardBroke();
                    if (_wardPulse != null) _wardPulse.Play(
                        Conflux.Game.SimSpace.ToWorld(e.Position), PlayerAlpha(e.Subject));
                    break;
                }
                case SimEventType.RallyGiven:
                    if (_rallyPulse != null) _rallyPulse.Play(
                        Conflux.Game.SimSpace.ToWorld(e.Position), PlayerAlpha(e.Subject));
                    break;
                // The ring takes the delivering player's class element colour, or the default
                // flash colour when that element is None.
                case SimEventType.PartyRallyBuffed:
                {
                    if (!_players.TryGetValue(e.Subject, out PlayerView rallied)
                        || rallied == null) break;
                    if (!_rallyBuffs.TryGetValue(e.Subject, out RallyBuffUp burst) || burst == null)
                    {
                        burst = RallyBuffUp.Create(_effects != null ? _effects.ReviveRing : null, rallied.transform);
                        _rallyBuffs[e.Subject] = burst;
                    }
                    // The ring takes the deliverer's own colour; a latent Warden's
                    // assurance has no element, so it keeps the white it always had.
                    Element worn = WardenRules.ClassElementOf(loop.EventWorld, e.Subject);
                    burst.Play(PlayerAlpha(e.Subject), rallied,
                        worn == Element.None ? RallyBuffUp.FlashColour : ElementPalette.For(worn));
                    break;
                }
                case SimEventType.PlayerHit:
                {
                    if (_players.TryGetValue(e.Subject, out PlayerView hurt))
                    {
                        // A poison or burn tick is a worsening, not a blow: it takes the
                        // pulse flicker alone, never the damage flash or the recoil
                        // displacement that punctuate a hit that ranged or struck.
                        if (FeedbackRules.PlayerHitJolts(e)) hurt.Hit();
                        else hurt.StatusFlicker(FeedbackRules.StatusFlickerColour(e));
                    }
                    // Shakes and the boss floor apply only to hits on the local player.
                    if (e.Subject != _runner.PlayerId) break;
                    // The hit's source decides both the boss floor and the size of the local
                    // shake.
                    FeedbackRules.HitSource source = HitSourceOf(loop.EventWorld, e.Other);
                    PlayerState local = loop.EventWorld.FindPlayer(_runner.PlayerId);
                    // A boss's jolting hit on the local player raises this frame's boss floor.
                    if (source == FeedbackRules.HitSource.Boss && FeedbackRules.PlayerHitJolts(e))
                        _localBossHit = true;
                    if (local != null)
                        ShakeAt(local.Position, FeedbackRules.HitOnYouTier(e, source),
                            ShakeApplied != null ? "hit-on-you:" + source : null);
                    break;
                }

                case SimEventType.ShotBlocked:
                {
                    if (!_effectViews.TryGetValue(e.Other, out EffectView dome)) break;
                    dome.TriggerDomeRipple(Conflux.Game.SimSpace.ToWorld(e.Position, 0.04f));
                    break;
                }
                case SimEventType.EnemyAttacked:
                    // A replayed outcome counts as arrived when its enemy has since begun a newer
                    // windup. The current telegraph and body are then left alone, so the new
                    // windup is not cut off.
                    bool arrived = outcomeTick != null
                        && loop.EventWorld.FindEnemy(e.Subject) is EnemyState attacking
                        && attacking.WindingUp
                        && attacking.Ai.StateStartTick > outcomeTick.Value;
                    if (!arrived) _firstMissingTelegraphTick.Remove(e.Subject);
                    // A bombard attack's footprint ends quietly, while other attacks' footprints
                    // strike.
                    if (!arrived && _telegraphs.Remove(e.Subject, out TelegraphView previous))
                    {
                        // A Cannon Body's lunge is drawn by its own Gun pose, so its
                        // swing's footprint retires rather than firing on its behalf.
                        if (loop.EventWorld.FindEnemy(e.Subject)?.Attack
                            == AttackKind.Bombard) previous.End();
                        else previous.Strike();
                    }
                    if (_enemies.TryGetValue(e.Subject, out EnemyView attacker))
                    {
                        // A preview outcome never animates an enemy that has not arrived.
                        if (!arrived) attacker.Attack();
                        // An attack event with a positive amount only animates the body; the
                        // attack effects and close shakes play when the amount is zero or less.
                        if (e.Amount > SimScalar.Zero) break;
                        // The effects are timed at the outcome tick when replaying, otherwise at
                        // the event world's tick.
                        EnemyAttackEffects.Play(_effects, loop.EventWorld.FindEnemy(e.Subject),
                            outcomeTick ?? loop.EventWorld.Tick, loop.EventEnemyLookup,
                            loop.InterpolatedLookup, attacker.CastOrigin, _puffPool,
                            _streakPool, _heavySlashPool, _shieldSparkPool,
                            _slamRingPool, _slamDustPool, _rushTrailPool, confirmedStrike);
                        PlayerState nearLocal = loop.EventWorld.FindPlayer(_runner.PlayerId);
                        // Close bruiser slams and leaper landings shake the camera.
                        if (nearLocal != null
                            && FeedbackRules.SmallShakes(e.Position, nearLocal.Position))
                        {
                            if (attacker.Kind == EnemyKind.Bruiser)
                                ShakeAt(e.Position, FeedbackRules.ShakeTier.Medium, "bruiser-slam");
                            else if (attacker.Kind == EnemyKind.Leaper)
                                ShakeAt(e.Position, FeedbackRules.ShakeTier.Small, "leaper-land");
                        }
                    }
                    break;

                // A stun is pale when a rushing charger stopped without a ward breaking this frame
                // and not from heat shock. Only that case, or a stun with no drawn body, goes on
                // to the crash dust, skid and close shake.
                case SimEventType.EnemyStunned:
                    if (_enemies.TryGetValue(e.Subject, out EnemyView prey))
                    {
                        bool pale = prey.Kind == EnemyKind.Charger && prey.WasRushing
                            && !_wardBrokeThisFrame && !EffectLook.IsHeatShockStun(e);
                        prey.Stunned(loop.EventWorld.Tick, pale);
                        if (!pale) break;
                    }
                    // A charger stunned mid-rush crashes: dust, a skid and a close shake.
                    if (_effects.SlamDust != null)
                        Instantiate(_effects.SlamDust, SimSpace.ToWorld(e.Position, 0.04f),
                            Quaternion.identity);
                    EnemyAttackEffects.PlaySkid(_effects,
                        loop.EventWorld.FindEnemy(e.Subject), e.Position);
                    PlayerState struckLocal = loop.EventWorld.FindPlayer(_runner.PlayerId);
                    if (struckLocal != null
                        && FeedbackRules.SmallShakes(e.Position, struckLocal.Position))
                        ShakeAt(e.Position, FeedbackRules.ShakeTier.Medium, "charger-crash");
                    break;

                // Bosses handle their own windups and tomes draw their own, so only other enemies
                // get a telegraph here.
                case SimEventType.TelegraphStarted:
                {
                    if (_wardens.TryGetValue(e.Subject, out WardenView neutralized)
                        && neutralized != null) { neutralized.OnTelegraphStarted((float)e.Amount); break; }
                    if (_forges.TryGetValue(e.Subject, out ForgeView neutralizedForge)
                        && neutralizedForge != null) { neutralizedForge.OnTelegraphStarted(); break; }
                    if (_liches.TryGetValue(e.Subject, out LichView neutralizedLich)
                        && neutralizedLich != null) { neutralizedLich.OnTelegraphStarted(); break; }
                    // Tomes draw their own attacks, so they get no telegraph here.
                    if (loop.EventWorld.FindEnemy(e.Subject)?.Kind == EnemyKind.Tome) break;
                    ShowTelegraph(loop, e.Subject);
                    break;
                }

                case SimEventType.BossExhaustBurst:
                    if (_forges.TryGetValue(e.Subject, out ForgeView exhausted) && exhausted != null)
                        exhausted.OnExhaustBurst();
                    break;

                case SimEventType.WardenPhaseChanged:
                {
                    // Only phases 2 and 3 are shown.
                    if (e.Other != 2 && e.Other != 3) break;
                    if (_wardens.TryGetValue(e.Subject, out WardenView aegis) && aegis != null)
                        aegis.PhaseChanged();
                    BossShakeAs(e.Position, FeedbackRules.ShakeTier.Medium, "warden-phase");
                    break;
                }

                // Only a stagger with a positive amount is shown; the recovery after it has no
                // event of its own.
                case SimEventType.WardenStaggered:
                {
                    // A broken guard draws back; the recovery that follows it has no event of
                    // its own to mark the moment the rim comes up.
                    if (!(e.Amount > SimScalar.Zero)) break;
                    if (_wardens.TryGetValue(e.Subject, out WardenView staggered)
                        && staggered != null) staggered.Staggered();
                    BossShakeAs(e.Position, FeedbackRules.ShakeTier.Small, "warden-stagger");
                    break;
                }

                case SimEventType.WardenWind:
                    // Only the loop that owns the simulation turns the wind.
                    if (loop.OwnsSimulation
                        && _wardens.TryGetValue(e.Subject, out WardenView winding) && winding != null)
                        winding.OnWind(e.Other != 0, (float)e.Amount);
                    break;

                case SimEventType.WardenRising:
                    if (_effects.Telegraph != null)
                        WardenRift.BeginIntro(_effects.Telegraph.FootprintRenderer, e.Position,
                            (float)e.Amount);
                    break;

                // A boss rising plays its seat intro, except for a phase-one opening intro run by
                // a boss sequence. A phase-one rise also cues the camera.
                case SimEventType.BossRising:
                {
                    if (loop.EventWorld.Boss == null || _effects.Telegraph == null) break;
                    BossState disappeared = loop.EventWorld.Boss;
                    if (disappeared.Phase == BossPhase.One && disappeared.OpeningIntro
                        && BossSequence.Applies(disappeared.Kind)) break;
                    BossSeat.Intro(_effects.Telegraph.FootprintRenderer, disappeared.Kind, e.Position,
                        (float)e.Amount);
                    // The entrance turns the camera toward the boss.
                    if (disappeared.Phase == BossPhase.One && _cameraRig != null)
                        _cameraRig.Cue.Play(FeedbackRules.WardenIntroCue(), SimSpace.ToWorld(e.Position), Time.unscaledTime);
                    break;
                }

                case SimEventType.BossSank:
                    if (loop.EventWorld.Boss == null || _effects.Telegraph == null) break;
                    BossSeat.Sink(_effects.Telegraph.FootprintRenderer, loop.EventWorld.Boss.Kind,
                        e.Position, (float)Tuning.BossSinkSeconds);
                    break;

                case SimEventType.BossRiftClosing:
                    // An opening intro closes no sunk seat.
                    if (loop.EventWorld.Boss == null || loop.EventWorld.Boss.OpeningIntro) break;
                    BossSeat.CloseSunk(WardenRift.ShutSeconds);
                    break;

                // Only a negative Other closes every seat; other phase changes do nothing here.
                case SimEventType.BossPhaseChanged:
                    if (e.Other >= 0) break;
                    BossSeat.CloseAll();
                    break;

                // Every boss view for the id hears the cancel; the telegraph is cancelled and the
                // body's attack undone.
                case SimEventType.TelegraphCancelled:
                {
                    if (_wardens.TryGetValue(e.Subject, out WardenView neutralized)
                        && neutralized != null) neutralized.OnTelegraphCancelled();
                    if (_forges.TryGetValue(e.Subject, out ForgeView neutralizedForge)
                        && neutralizedForge != null) neutralizedForge.OnTelegraphCancelled();
                    if (_liches.TryGetValue(e.Subject, out LichView neutralizedLich)
                        && neutralizedLich != null) neutralizedLich.OnTelegraphCancelled();
                    _firstMissingTelegraphTick.Remove(e.Subject);
                    if (_telegraphs.Remove(e.Subject, out TelegraphView cancelled))
                        cancelled.Cancel();
                    if (_enemies.TryGetValue(e.Subject, out EnemyView recovering)) recovering.CancelAttack();
                    break;
                }

                case SimEventType.HostileSpawned:
                    ShowShot(loop, e.Subject);
                    break;

                case SimEventType.BossBlinked:
                    if (_liches.TryGetValue(e.Subject, out LichView warded) && warded != null)
                        warded.OnBlinked(e.Other, e.Position);
                    break;

                case SimEventType.LichMoment:
                    if (_liches.TryGetValue(e.Subject, out LichView moment) && moment != null)
                        moment.OnMoment((LichMoment)(byte)e.Other, e.Position);
                    break;

                case SimEventType.BossWindowTick:
                    if (_wardens.TryGetValue(e.Subject, out WardenView rolling)
                        && rolling != null) rolling.OnWindowTick(e.Position);
                    else if (_forges.TryGetValue(e.Subject, out ForgeView goading)
                        && goading != null) goading.OnWindowTick(e.Position);
                    if (_liches.TryGetValue(e.Subject, out LichView drum) && drum != null)
                        drum.OnWindowTick(e.Position, e.Other);
                    break;

                case SimEventType.HostileEnded:
                    EndShot(loop.EventWorld, e, animate: true, confirmed: false);
                    break;

                // The summon is noted first so the summon's pulse is not also played by
                // ShowEffect. An existing view replays its summon; otherwise a view is created
                // with the summon's progress.
                case SimEventType.EffigySummoned:
                {
                    _summonMarks.Summoned(e.Other);
                    EffigyState state = loop.EventWorld.FindEffigy(e.Subject);
                    if (state == null) break;
                    if (_effigies.TryGetValue(e.Subject, out EffigyView existing))
                        existing.PlaySummon((float)e.ReactionAmount);
                    else
                    {
                        var view = EffigyView.Create(_effects, transform, state,
                            (float)e.ReactionAmount, PlayerAlpha(state.OwnerId));
                        if (view != null) _effigies[e.Subject] = view;
                    }
                    break;
                }

                case SimEventType.EffigyHit:
                    // The flag is whether the hit had an owner, meaning a non-zero Owner.
                    if (_effigies.TryGetValue(e.Subject, out EffigyView wounded)) wounded.Hit(e.Owner != 0);
                    break;

                case SimEventType.EffigyEnded:
                    EndEffigy(loop.EventWorld, e, null, true);
                    break;

                // A warning also prepares a body of the coming kind in the reserve.
                case SimEventType.SpawnWarning:
                    _enemyReserve?.Prepare((EnemyKind)e.Other);
                    Flash(_effects.SpawnWarning, e.Position, EnemyLook.TelegraphColour, yMetres: 0.04f);
                    break;

                case SimEventType.WardBroken:
                    Flash(_effects.Impact, e.Position, EnemyLook.WardColour, 1f);
                    if (_enemies.TryGetValue(e.Subject, out EnemyView caster)) caster.BreakWard();
                    break;

                case SimEventType.AttackBlocked:
                    if (_enemies.TryGetValue(e.Subject, out EnemyView presenter)) presenter.PulseShield();
                    break;

                case SimEventType.PlayerDashed:
                    if (_players.TryGetValue(e.Subject, out PlayerView dashed)) dashed.Dash(PlayerAlpha(e.Subject));
                    break;

                case SimEventType.AbilityCast:
                {
                    if (!_players.TryGetValue(e.Subject, out PlayerView casting)) break;
                    casting.Cast(e.Other);
                    // The caster's own casts are fully opaque; with no runner every cast is
                    // treated as the local player's.
                    float alpha = _runner == null || e.Subject == _runner.PlayerId ? 1f : Preferences.OthersEffectsAlpha;
                    casting.CastFeedback(e.Element, EffectLook.CastWeight(e.Ability), alpha, e.Other);
                    break;
                }
                // The thrown orbit view flies toward the throw point, and the thrower, held in
                // Other, gets a light fire cast feedback.
                case SimEventType.OrbThrown:
                    if (_orbitViews.TryGetValue(e.Subject, out OrbitView thrownNewmoon) && thrownNewmoon != null)
                        thrownNewmoon.Throw(SimSpace.ToWorld(e.Position));
                    if (_players.TryGetValue(e.Other, out PlayerView thrower)
                        && thrower != null)
                        thrower.CastFeedback(Element.Fire, CastWeight.Light,
                            PlayerAlpha(e.Other), 0);
                    break;

                case SimEventType.EffectSpawned:
                    // On a confirmed view, effects whose end is owned by confirmation are drawn
                    // and ended by ReconcileConfirmedEffects instead.
                    if (loop.OwnsSimulation || !ConfirmedEffectEnd.Owns(loop.FindEffect(e.Subject)))
                        ShowEffect(loop, e.Subject);
                    break;

                case SimEventType.EffectEnded:
                    if (loop.OwnsSimulation || !ConfirmedEffectEnd.Owns(loop.FindEffect(e.Subject)))
                        EndEffect(loop, e.Subject);
                    break;

                case SimEventType.ArcStruck:
                {
                    if (!_enemies.TryGetValue(e.Subject, out EnemyView to)) break;
                    _enemies.TryGetValue(e.Other, out EnemyView from);
                    EffectMoments.ArcStruck(_effects, to, from, e.Position,
                        e.Element, PlayerAlpha(e.Owner));
                    break;
                }

                case SimEventType.PassiveProc:
                    CooldownReadout.PlayPassive(e, PlayerAlpha(e.Subject));
                    break;

                case SimEventType.FacetMoment:
                    EffectMoments.FacetMoment(_effects, loop.EventWorld, e,
                        _players.TryGetValue(e.Subject, out PlayerView facetCaster) ? facetCaster : null,
                        _enemies, PlayerAlpha(e.Owner != 0 ? e.Owner : e.Subject));
                    break;

                case SimEventType.ShockSpread:
                    ShowShockSpread(e.Other, e.Subject, PlayerAlpha(e.Owner));
                    break;

                case SimEventType.BarrelExploded:
                    // A barrel blast ends any attack call on that barrel.
                    Pings.EndAttack(e.Subject);
                    DemolitionView.PlayBlast(_effects, _groundMarks, e.Position,
                        (float)e.Amount);
                    break;

                case SimEventType.EnemyExploded:
                    // A positive reaction amount sets the splash radius; otherwise the tuning
                    // default is used.
                    PlayReaction(ReactedState.Conflux, e.Position,
                        splashRadius: (float)(e.ReactionAmount > SimScalar.Zero
                            ? e.ReactionAmount : Tuning.VolatileExplosionRadius));
                    break;

                case SimEventType.PlayerExploded:
                    PlayReaction(ReactedState.Conflux, e.Position,
                        splashRadius: (float)Tuning.VolatileExplosionRadius);
                    break;

                case SimEventType.Reaction:
                    // Hazard pairs are skipped entirely, before any burst or marking.
                    if (EffectMoments.IsHazardPair(loop.EventWorld, e)) break;
                    if (FeedbackRules.PlaysReactionBurst(e))
                        PlayReaction(e.Reaction, e.Position);
                    // A reaction raised by an area marks nothing further.
                    if (e.FromArea) break;
                    // Both effects involved mark where the reaction happened.
                    if (_effectViews.TryGetValue(e.Subject, out EffectView drawing))
                        drawing.SetReactionPoint(Conflux.Game.SimSpace.ToWorld(e.Position, gameplayHeightMetres: 1f));
                    if (_effectViews.TryGetValue(e.Other, out EffectView remaining))
                        remaining.SetReactionPoint(Conflux.Game.SimSpace.ToWorld(e.Position, gameplayHeightMetres: 1f));
                    break;

                case SimEventType.HazardWarned:
                    ShowHazard(loop, e);
                    break;

                case SimEventType.HazardStarted:
                    StrikeHazard(loop, e, 0f, HazardImpactRoot());
                    break;

                case SimEventType.HazardEnded:
                    EndHazard(loop.EventWorld, e.Subject, animate: true);
                    break;

                case SimEventType.HazardsRemoved:
                    EndHazards();
                    // The hazards are gone, and the barrel attacks called on them end with them.
                    Pings.EndBarrelAttacks();
                    break;

                // A confirmed view resets through ObserveConfirmedRoom's marker instead.
                case SimEventType.RoomStarted:
                    // Only the owning loop resets here; a confirmed view follows its room marker.
                    if (!loop.OwnsSimulation) break;
                    ResetRoomPresentation();
                    break;

                case SimEventType.RoomChosen:
                    // Nothing of the old room's shock links, reserve or corpses carries over.
                    ClearShockLinks(); _enemyReserve?.Clear(); ClearSwellingCorpses();
                    break;

                case SimEventType.PlayerShockSpread:
                    // Shock jumping from one player's body to another's.
                    if (_players.TryGetValue(e.Other, out PlayerView donor)
                        && _players.TryGetValue(e.Subject, out PlayerView recipient))
                        EffectMoments.PlayerShockSpread(_effects, donor, recipient);
                    break;

                case SimEventType.StatusApplied:
                    if (_players.TryGetValue(e.Subject, out PlayerView afflicted) && afflicted != null)
                        afflicted.ShowStatus((StatusKind)e.Other, e.Amount > SimScalar.Zero,
                            _effects.ArcMaterial);
                    break;

                case SimEventType.ReviveStarted:
                    _revives?.Handle(e, _viewOf);
                    break;
                case SimEventType.Pinged:
                    PlacePing(loop.EventWorld, e);
                    break;

                case SimEventType.PlayerRevived:
                    _revives?.Handle(e, _viewOf);
                    PlayRevival(e.Subject, e.Position);
                    break;

                case SimEventType.OrbDropped:
                    ShowOrbMarker(e.Subject, e.Position);
                    break;

                case SimEventType.OrbPicked:
                case SimEventType.OrbExpired:
                    // Only the loop awaiting confirmation reconciles this directly.
                    // Confirmed views take an orb's marker from the authoritative world.
                    if (!loop.OwnsSimulation) _endedOrbIds.Add(e.Subject);
                    EndOrbMarker(e.Subject);
                    break;
            }
        }

        /// <summary>
        /// Redraws markers for every confirmed pickup, forgets ended ids the world no longer lists
        /// and retires markers missing until presentation reaches them. Returns at once when
        /// nothing is listed, drawn or remembered.
        /// </summary>
        private void ReconcileOrbMarkers(GameLoop loop)
        {
            var pickups = loop.World.Pickups;
            if (pickups.Count == 0 && _orbs.Count == 0 && _endedOrbIds.Count == 0)
                return;

            _confirmedOrbIds.Clear();
            foreach (PickupState pickup in pickups)
            {
                _confirmedOrbIds.Add(pickup.Id);
                ShowOrbMarker(pickup.Id, pickup.Position);
            }
            _retiredViewIds.Clear();
            // An ended id is forgotten once the confirmed world drops it, since no marker can be
            // raised for it after that.
            foreach (int id in _endedOrbIds)
                if (!_confirmedOrbIds.Contains(id))
                    _retiredViewIds.Add(id);
            foreach (int id in _retiredViewIds) _endedOrbIds.Remove(id);
            _retiredViewIds.Clear();
            foreach (int id in _orbs.Keys)
                if (RetirementDue(loop, id, _confirmedOrbIds.Contains(id), _firstMissingOrbTick))
                    _retiredViewIds.Add(id);
            foreach (int id in _retiredViewIds) EndOrbMarker(id);
        }

        /// <summary>
        /// Raises a marker at the pickup's ground height unless one exists, the reticle prefab is
        /// missing or the orb already ended.
        /// </summary>
        private void ShowOrbMarker(int id, Vec2 position)
        {
            // An orb already ended gets no marker, so a late confirmation cannot raise one
            // that would never be removed.
            if (_effects.Reticle == null || _endedOrbIds.Contains(id)) return;
            if (!_orbs.TryGetValue(id, out GameObject existing) || existing == null)
            {
                var marker = Marker(RunMarkerLook.OrbColour, RunMarkerLook.OrbScale);
                marker.transform.position = Conflux.Game.SimSpace.ToWorld(position, gameplayHeightMetres: 0.04f);
                _orbs[id] = marker;
            }
        }

        /// <summary>
        /// Removes a marker and its missing tick together.
        /// </summary>
        private void EndOrbMarker(int id)
        {
            _firstMissingOrbTick.Remove(id);
            if (_orbs.Remove(id, out GameObject orb)) DiscardOrbMarker(orb);
        }

        /// <summary>
        /// Destroys every marker and forgets the missing ticks and ended ids.
        /// </summary>
        private void ClearOrbMarkers()
        {
            foreach (GameObject orb in _orbs.Values) DiscardOrbMarker(orb);
            _orbs.Clear();
            _firstMissingOrbTick.Clear();
            _endedOrbIds.Clear();
        }

        private static void DiscardOrbMarker(GameObject orb)
        {
            if (orb == null) return;
            if (Application.isPlaying) Destroy(orb);
            else DestroyImmediate(orb);
        }

        /// <summary>
        /// Snaps the body to the revive point before it rises, then plays the rise, created on
        /// first use, against the loop's visual clock.
        /// </summary>
        private void PlayRevival(int playerId, Vec2 at)
        {
            if (!_players.TryGetValue(playerId, out PlayerView view) || view == null) return;
            view.transform.position = Conflux.Game.SimSpace.ToWorld(at);
            float alpha = playerId == _runner.PlayerId ? 1f : Preferences.OthersEffectsAlpha;
            view.Rise(alpha);
            if (_effects.ReviveRise == null) return;
            if (!_rises.TryGetValue(playerId, out ReviveRise rise) || rise == null)
            {
                rise = Instantiate(_effects.ReviveRise, view.transform, false);
                _rises[playerId] = rise;
            }
            // Perceptual only: completion remains event and fixed-tick owned.
            rise.Play(alpha, _simClock ??= () => _runner.Loop.VisualTick * (float)Tuning.TickSeconds);
        }

        /// <summary>
        /// Only practice runs draw dummies this way; dead dummies are not redrawn.
        /// </summary>
        private void DrawPracticeDummies(GameLoop loop)
        {
            if (loop.World.Run?.Practice == null) return;
            foreach (EnemyState state in loop.World.Enemies)
                if (state.Kind == EnemyKind.Dummy && state.Alive)
                    SpawnEnemy(loop, state.Id, state.Position);
        }

        /// <summary>
        /// Draws one enemy body: taken from the reserve when it exists, instantiated otherwise,
        /// then bound and registered. Any boss components on the body are bound and registered in
        /// their own dictionaries.
        /// </summary>
        private void SpawnEnemy(GameLoop loop, int enemyId, Vec2 at)
        {
            // Idempotent: conjure may already have brought these bodies onto the
            // stage locally, and the confirming event must not double them.
            if (_enemies.TryGetValue(enemyId, out EnemyView have) && have != null) return;

            // An entry whose body was destroyed is dropped before redrawing.
            _enemies.Remove(enemyId);

            EnemyState state = loop.EventWorld.FindEnemy(enemyId);
            EnemyView prefab = state != null ? _enemyPrefabs.For(state.Kind) : null;
            // No state or no prefab for the kind means no body.
            if (prefab == null) return;

            EnemyView view = _enemyReserve != null
                ? _enemyReserve.Take(prefab, Conflux.Game.SimSpace.ToWorld(at))
                : Instantiate(prefab, Conflux.Game.SimSpace.ToWorld(at), Quaternion.identity);
            view.Bind(loop, enemyId);
            _enemies[enemyId] = view;
            // A new body forces the enemy liveness set to be rebuilt.
            _checkedEnemyTick = -1;
            UntouchableShell.Attach(view, loop, _effects.Untouchable);
            if (view.TryGetComponent<WardenView>(out var warden))
            {
                warden.Bind(loop, enemyId, _effects, BossImpact, BossShake);
                _wardens[enemyId] = warden;
                WardenState fromSpawn = loop.EventWorld.Warden;
                // A warden drawn while its nova wind already blows starts with the wind on at its
                // current angle.
                if (WardenAttacks.NovaWindBlows(fromSpawn))
                    warden.OnWind(true, (float)fromSpawn.NovaWindAngle);
            }
            if (view.TryGetComponent<ForgeView>(out var forge))
            {
                forge.Bind(loop, enemyId, _effects, BossImpact, BossShake);
                _forges[enemyId] = forge;
                // A body drawn while its boss is sinking takes the sunk seat.
                RestoreSunkSeat(loop, enemyId);
            }
            if (view.TryGetComponent<LibraryView>(out var library))
            {
                library.Bind(loop, enemyId, _effects, BossImpact, BossShake, _castBursts, _groundMarks);
                library.GroundUnion = GroundUnion(loop);
                RestoreSunkSeat(loop, enemyId);
            }
            if (view.TryGetComponent<LichView>(out var lich))
            {
                lich.Bind(loop, enemyId, _effects, BossImpact, BossShake);
                _liches[enemyId] = lich;
                RestoreSunkSeat(loop, enemyId);
            }
        }

        /// <summary>
        /// Restores a boss's sunk seat when its body is drawn after the descent began, so
        /// a body minted late does not stand where no seat shows.
        /// </summary>
        private void RestoreSunkSeat(GameLoop loop, int enemyId)
        {
            var boss = loop.EventWorld.Boss;
            var enemy = loop.EventWorld.FindEnemy(enemyId);
            if (boss == null || enemy == null || !boss.OnAi || boss.OpeningIntro
                || _effects.Telegraph == null)
                return;
            StateId state = boss.Ai.State;
            bool descending = state.Stage == AiStage.Sunk
                && boss.Ai.StateStartTick < boss.SinkEndTick;
            bool holding = state.Stage == AiStage.SeatStep;
            if (!descending && !holding) return;
            BossSeat.Sink(_effects.Telegraph.FootprintRenderer, boss.Kind, enemy.Position,
                (float)Tuning.BossSinkSeconds);
            if (holding) BossSeat.CloseSunk(
                (float)((SimScalar)Mathf.Max(0, boss.Ai.StateEndTick - loop.EventWorld.Tick) * Tuning.TickSeconds));
        }

        /// <summary>
        /// Draws one effect view, unless the id is already drawn. Effigy pulses, fire dances and
        /// icebreaks are played without a stored view, and stormlines are not drawn here.
        /// Everything else takes a view from its pool family or a new instance, is bound and shown,
        /// and is registered in _effectViews.
        /// </summary>
        private void ShowEffect(GameLoop loop, int id, bool seed = false,
            EffectState confirmed = null)
        {
            if (_effectViews.ContainsKey(id)) return;
            EffectState state = confirmed ?? loop.FindEffect(id);
            if (state != null && EffectLook.EffigyPulse(state))
            {
                // A seeded pulse never replays; a live one plays only when no summon has already
                // claimed it.
                if (!seed && !_summonMarks.Claim(state))
                    EffigyView.PlayPulse(_effigies, loop.EventWorld, state);
                return;
            }
            if (state != null && EffectLook.IsFireDance(state))
            {
                // Seeded waves start from the presentation tick, and live ones from the event
                // world's tick.
                if (_waveViews.Add(id)) FacetLooks.FireDance(state, seed
                    ? (int)loop.PresentationTick : loop.EventWorld.Tick, OwnerAlpha(state));
                return;
            }
            if (state != null && EffectLook.IsIcebreak(state))
            {
                if (_waveViews.Add(id)) IcebreakWave(state, loop, seed
                    ? (int)loop.PresentationTick : loop.EventWorld.Tick);
                return;
            }
            if (state != null && EffectLook.IsStormline(state)) return;
            EffectView prefab = state != null ? _effects.For(state, loop.EventWorld) : null;
            if (prefab == null) return;

            EffectLook.ReuseFamily reuse = EffectLook.ReuseFor(state);
            // Field effects always use their pool. Orb and meteor effects use theirs only when the
            // prefab carries the matching component. Storm discharges use the discharge pool, and
            // anything else is instantiated.
            EffectView view = reuse == EffectLook.ReuseFamily.Field
                ? _fieldViews.Take(prefab)
                : reuse == EffectLook.ReuseFamily.Orb
                    && prefab.GetComponent<StormOrb>() != null ? _orbViews.Take(prefab)
                : reuse == EffectLook.ReuseFamily.Meteor
                    && prefab.GetComponent<MeteorFall>() != null ? _meteorViews.Take(prefab)
                : EffectLook.IsDischarge(loop.EventWorld, state)
                    ? _dischargeViews.Take(prefab)
                : Instantiate(prefab);
            view.BindLocal(_runner);
            view.BindGround(_effects);
            if (EffectLook.PersistentGround(state))
                HostileGroundUnion.EnableFriendly(loop, transform);
            // Each prefab's renderers are scanned once for a ground-band render queue and the
            // answer cached.
            if (!_groundBandPrefabs.TryGetValue(prefab, out bool groundBand))
            {
                prefab.GetComponentsInChildren(true, _rendererScratch);
                foreach (Renderer scratch in _rendererScratch)
                    groundBand |= scratch.sharedMaterial != null
                        && DangerLook.InGroundBand(scratch.sharedMaterial.renderQueue);
                _rendererScratch.Clear();
                _groundBandPrefabs[prefab] = groundBand;
            }
            // A view using the ground band is moved down to the player tier.
            if (groundBand)
                DangerLook.DropToPlayerTier(view.gameObject, _rendererScratch);
            view.Show(loop, state, OwnerAlpha(state));
            if (EffectLook.IsGlacialDraw(state, loop.EventWorld)) GlacialDraw(view, OwnerAlpha(state));
            // A lightning rod's stored stage is consumed by the first matching view and set as its
            // ramp.
            if (EffectLook.IsLightningRod(state, loop.EventWorld)
                && view.TryGetComponent<SkyBolt>(out SkyBolt rod)
                && _lightningRodStages.Remove(state.OwnerId, out int stage))
                rod.SetRamp(stage);
            _effectViews[id] = view;
            _overlapMarksTick = -1;
        }

        private float OwnerAlpha(EffectState state)
            => PlayerAlpha(state.OwnerId);

        // Other players' effects are drawn softer than your own.
        private float PlayerAlpha(int playerId)
            => playerId == 0 || _runner == null || playerId == _runner.PlayerId
                ? 1f : Preferences.OthersEffectsAlpha;

        /// <summary>
        /// Shares kill pieces among the bodies that broke apart this frame. Bodies swelling to
        /// split are left out, and the two parallel lists are trimmed together, walking backwards.
        /// </summary>
        private void ShareKillPieces()
        {
            // A body that broke apart this frame shares the kill pieces; one swelling to
            // split is left out.
            for (int i = _breakingUp.Count - 1; i >= 0; i--)
                if (_swelling.ContainsValue(_breakingUp[i]))
                {
                    _breakingUp.RemoveAt(i);
                    _breakingKinds.RemoveAt(i);
                }
            if (_breakingUp.Count == 0) return;
            if (_pieceShares.Length < _breakingUp.Count)
                _pieceShares = new int[_breakingUp.Count * 2];
            KillLook.PiecesFor(_breakingKinds, _pieceShares);
            for (int i = 0; i < _breakingUp.Count; i++)
                _breakingUp[i].AssignPieces(_pieceShares[i]);
        }
        /// <summary>
        /// Rebuilds the living set once per world tick and stamps the first missing tick for drawn
        /// bodies and telegraph owners that are not alive. Each whose tick presentation has reached
        /// is then retired with its telegraph, pings, gates and boss views.
        /// </summary>
        private void RetireMissingEnemies(GameLoop loop)
        {
            SimWorld world = loop.World;
            if (_checkedEnemyTick != world.Tick)
            {
                _checkedEnemyTick = world.Tick;
                _liveEnemyIds.Clear();
                foreach (EnemyState enemy in world.Enemies)
                    if (enemy.Alive)
                    {
                        _liveEnemyIds.Add(enemy.Id);
                        _firstMissingEnemyTick.Remove(enemy.Id);
                    }
                foreach (int id in _enemies.Keys)
                    if (!_liveEnemyIds.Contains(id)) _firstMissingEnemyTick.TryAdd(id, world.Tick);
                foreach (int id in _telegraphs.Keys)
                    if (!_liveEnemyIds.Contains(id)) _firstMissingEnemyTick.TryAdd(id, world.Tick);
            }

            _retiredEnemyIds.Clear();
            foreach (KeyValuePair<int, int> missing in _firstMissingEnemyTick)
                if (loop.PresentationTick >= missing.Value) _retiredEnemyIds.Add(missing.Key);
            foreach (int id in _retiredEnemyIds)
            {
                _firstMissingEnemyTick.Remove(id);
                EndTelegraph(id);
                Pings.EndAttack(id);
                _sparkGate.Forget(id);
                _passGate.Forget(id);
                if (_wardens.Remove(id, out WardenView warden) && warden != null)
                    warden.Discard();
                if (_forges.Remove(id, out ForgeView forge) && forge != null)
                    forge.Discard();
                if (_liches.Remove(id, out LichView lich) && lich != null)
                    lich.Discard();
                if (_enemies.Remove(id, out EnemyView enemy) && enemy != null)
                    enemy.Discard();
            }
        }

        /// <summary>
        /// Replays confirmed effect ends against presentation time. A record's age is presentation
        /// tick minus its end tick; meteors stay eligible below 186 ticks and other effects below
        /// 60. A future record draws its effect once started, a past non-meteor is resolved once,
        /// and a fired meteor keeps an impact view driven by age.
        /// </summary>
        private void ReconcileConfirmedEffects(GameLoop loop)
        {
            // Confirmed effect ends are replayed against presentation time; a record older
            // than its window is skipped.
            double updated = loop.PresentationTick;
            IReadOnlyList<ConfirmedEffectEnd> ends = loop.ConfirmedEffectEnds;
            _confirmedBurstIds.Clear();
            for (int i = 0; i < ends.Count; i++)
            {
                ConfirmedEffectEnd release = ends[i];
                EffectState state = release.State;
                int id = state.Id;
                double age = updated - release.Tick;
                bool meteor = ConfirmedEffectEnd.IsMeteor(state);
                if (age >= (meteor ? 186 : 60)) continue;
                _confirmedBurstIds.Add(id);
                // A negative age means the end lies ahead of what is shown.
                if (age < 0)
                {
                    // Not yet due: a boulder, or a splash that hit, is drawn once it has started.
                    if ((state.IsBoulder || state.Body == Body.Burst
                        && state.EndReason == EndReason.Fired)
                        && updated >= state.StartTick) ShowEffect(loop, id, seed: true, state);
                    continue;
                }
                if (!meteor)
                {
                    // Add returns false for ids already resolved, so each end is applied once.
                    if (_finishedConfirmedEffects.Add(id))
                        ResolveConfirmedMovingEffect(loop, state, age);
                    continue;
                }
                // A meteor that hit keeps one confirmed impact view, drawn at its age.
                if (state.EndReason != EndReason.Fired)
                {
                    // A meteor expiring in the sky has no fire to tell, so its held view could
                    // only leak past the end of the fall's own share of the release.
                    if (_effectViews.Remove(id, out EffectView expired) && expired != null)
                        expired.DiscardConfirmedBurst();
                    _firstMissingEffectTick.Remove(id);
                    _overlapMarksTick = -1;
                    continue;
                }
                // The first pass for a landed meteor creates its view through ShowEffect, moves it
                // out of _effectViews and starts its impact.
                if (!_confirmedBurstViews.TryGetValue(id, out EffectView impact))
                {
                    ShowEffect(loop, id, seed: true, state);
                    if (!_effectViews.Remove(id, out impact) || impact == null) continue;
                    _firstMissingEffectTick.Remove(id);
                    _overlapMarksTick = -1;
                    impact.StartConfirmedBurstImpact(state);
                    _confirmedBurstViews.Add(id, impact);
                    // A resume presents earlier pending landings as truthful history after motion
                    // feedback has ended, so only a current landing gets impulse.
                    if (_lastBurstPlaybackTick < release.Tick && age < 2.0)
                        ShakeAt(state.Position, EffectLook.ImpactTier(state, false, loop.World), "attack:" + state.Source);
                }
                // Each pass the impact is drawn at its age, converted to seconds.
                if (impact != null) impact.DrawConfirmedBurstImpact(
                    (float)(age * (double)Tuning.TickSeconds));
            }
            // Recorded after the pass, so the next pass can tell which landings are new.
            _lastBurstPlaybackTick = updated;

            // A boulder that began its own flight on the server draws where it stands from
            // its first confirmed tick rather than waiting for a throw animation that is
            // not there to take it.
            foreach (EffectState state in loop.World.Effects)
                if (ConfirmedEffectEnd.Owns(state) && !state.Dead && updated >= state.StartTick)
                    ShowEffect(loop, state.Id, seed: true, state);
            _retiredViewIds.Clear();
            // Impact views whose end record left the window are discarded.
            foreach (int id in _confirmedBurstViews.Keys)
                if (!_confirmedBurstIds.Contains(id)) _retiredViewIds.Add(id);
            foreach (int id in _retiredViewIds)
                if (_confirmedBurstViews.Remove(id, out EffectView impact) && impact != null)
                    impact.DiscardConfirmedBurst();
            _retiredViewIds.Clear();
            // An indexed member's record is gone once its time is served, so this cursor
            // would otherwise only ever grow. Drop only releases that can no longer arrive.
            foreach (int id in _finishedConfirmedEffects)
                if (!_confirmedBurstIds.Contains(id)) _retiredViewIds.Add(id);
            foreach (int id in _retiredViewIds) _finishedConfirmedEffects.Remove(id);
            // A resolved key names a view only while that view is still that exact member
            // (a replay can retire the member and reuse its Id outright); release the rest.
            _retiredViewIds.Clear();
            // A held end is released once its view is destroyed or now shows a different effect.
            foreach (KeyValuePair<int, EffectView> kv in _confirmedMovingEnds)
                if (kv.Value == null || kv.Value.State?.Id != kv.Key)
                    _retiredViewIds.Add(kv.Key);
            foreach (int id in _retiredViewIds) _confirmedMovingEnds.Remove(id);
        }

        /// <summary>
        /// Resolves a non-meteor confirmed end. playbackPresent requires an age under 3 ticks and
        /// at least one previous pass. fresh requires an age under 0.75 s. The view is ended from
        /// confirmed state and held, or discarded when its owner is gone or a fired splash arrives
        /// too late. End feedback plays only when playback is present; otherwise only the ground
        /// mark is drawn.
        /// </summary>
        private void ResolveConfirmedMovingEffect(GameLoop loop,
            EffectState state, double age)
        {
            bool playbackPresent = age < 3.0 && !double.IsNaN(_lastBurstPlaybackTick);
            // A boulder's burst is drawn only while it is still fresh.
            bool fresh = age * (double)Tuning.TickSeconds < 0.75;
            bool boulderBurst = state.IsBoulder && fresh
                && state.EndReason is EndReason.Expired
                    or EndReason.Wall;
            // Only the impact claim knows whether the server's instant landed on a body. A
            // splash that came up one shell short is still animating when the durable end
            // arrives, and discarding its running particles here would erase a normal splash.
            bool confirmedBurst = state.Body == Body.Burst
                && state.EndReason == EndReason.Fired;
            int id = state.Id;
            // A fresh boulder burst, or a present fired splash, is drawn first so it has a view to
            // end; the splash is drawn as live, not seeded.
            if (boulderBurst
                || playbackPresent && confirmedBurst)
                ShowEffect(loop, id, seed: !confirmedBurst, state);
            _waveViews.Remove(id); _summonMarks.Forget(id);
            _firstMissingEffectTick.Remove(id);
            _effectViews.Remove(id, out EffectView view);
            if (view != null)
            {
                // A fired splash that arrived late has no impact to show, so its view is discarded
                // rather than ended.
                bool unresolvedImpact = confirmedBurst && !playbackPresent;
                if (state.EndReason == EndReason.OwnerGone || unresolvedImpact)
                    view.DiscardConfirmedBurst();
                else
                {
                    view.EndFromConfirmedState(state);
                    _confirmedMovingEnds[id] = view;
                }
            }
            _overlapMarksTick = -1;
            // Elapsed seconds since the end, so the feedback and marks start partway through.
            float elapsed = (float)(age * (double)Tuning.TickSeconds);
            if (playbackPresent)
            {
                ShowEffectEndFeedback(loop, id, state, view,
                    ConfirmedImpactRoot(), elapsed);
            }
            else EffectMoments.EndMark(_groundMarks, state,
                OwnerAlpha(state), elapsed);
        }
        /// <summary>
        /// Created on first use under this view; ClearConfirmedBursts destroys it.
        /// </summary>
        private Transform ConfirmedImpactRoot()
        {
            if (_confirmedImpactRoot == null)
            {
                _confirmedImpactRoot = new GameObject("Confirmed spell impacts").transform;
                _confirmedImpactRoot.SetParent(transform, false);
            }
            return _confirmedImpactRoot;
        }
        /// <summary>
        /// Discards all confirmed impact views, held moving ends and the impact root with its
        /// children, and resets the burst cursors. On a confirmed view it also discards drawn
        /// effects whose end confirmation owns.
        /// </summary>
        private void ClearConfirmedBursts()
        {
            foreach (EffectView view in _confirmedBurstViews.Values)
                if (view != null) view.DiscardConfirmedBurst();
            _confirmedBurstViews.Clear();
            // Likewise, a finished move must not strand its retired particles.
            foreach (KeyValuePair<int, EffectView> kv in _confirmedMovingEnds)
                if (kv.Value != null && kv.Value.State?.Id == kv.Key)
                    kv.Value.DiscardConfirmedBurst();
            _confirmedMovingEnds.Clear();
            if (_confirmedImpactRoot != null)
            {
                // The root is deactivated before the deferred destroy, so its children vanish this
                // frame.
                _confirmedImpactRoot.gameObject.SetActive(false);
                Discard(_confirmedImpactRoot);
                _confirmedImpactRoot = null;
            }
            _finishedConfirmedEffects.Clear();
            _confirmedBurstIds.Clear();
            _lastBurstPlaybackTick = double.NaN;
            _retiredEffectIds.Clear();
            // Confirmed-owned effects drawn by a loop that does not own the simulation are
            // discarded with the bursts.
            foreach (KeyValuePair<int, EffectView> entry in _effectViews)
                if (entry.Value != null && ConfirmedEffectEnd.Owns(entry.Value.State)
                    && entry.Value.Loop?.OwnsSimulation == false)
                    _retiredEffectIds.Add(entry.Key);
            foreach (int id in _retiredEffectIds)
            {
                _effectViews[id].DiscardConfirmedBurst();
                _effectViews.Remove(id); _firstMissingEffectTick.Remove(id);
            }
        }
        /// <summary>Retires views whose confirmed simulation state no longer exists.</summary>
        private void RetireMissingEffects(GameLoop loop)
        {
            SimWorld world = loop.World;
            _retiredEffectIds.Clear();
            foreach (int id in _effectViews.Keys)
                if (RetirementDue(loop, id, world.FindEffect(id) != null
                    || _confirmedBurstIds.Contains(id), _firstMissingEffectTick))
                    _retiredEffectIds.Add(id);
            foreach (int id in _waveViews)
                if (RetirementDue(loop, id, world.FindEffect(id) != null,
                    _firstMissingEffectTick)) _retiredEffectIds.Add(id);
            foreach (int id in _retiredEffectIds)
            {
                _firstMissingEffectTick.Remove(id);
                _summonMarks.Forget(id); _waveViews.Remove(id);
                if (_effectViews.Remove(id, out EffectView view) && view != null)
                {
                    // A meteor or boulder view is discarded outright.
                    if (ConfirmedEffectEnd.IsMeteor(view.State) || view.State?.IsBoulder == true)
                        view.DiscardConfirmedBurst();
                    else
                    {
                        view.End();
                        // A confirmed-owned effect keeps running its own end; it is held
                        // so its particles can be released later.
                        if (!loop.OwnsSimulation
                            && ConfirmedEffectEnd.Owns(view.State))
                            _confirmedMovingEnds[id] = view;
                    }
                    _overlapMarksTick = -1;
                }
            }
        }
        /// <summary>
        /// Ends the view if one exists, then plays end feedback even without a view, using the
        /// state looked up now.
        /// </summary>
        private void EndEffect(GameLoop loop, int id)
        {
            _summonMarks.Forget(id); _waveViews.Remove(id);
            _firstMissingEffectTick.Remove(id);
            if (_effectViews.Remove(id, out EffectView view) && view != null)
            {
                view.End();
                _overlapMarksTick = -1;
            }
            ShowEffectEndFeedback(loop, id, loop.FindEffect(id), view);
        }
        /// <summary>
        /// Plays end feedback: a firestorm landing, an impact, a ground mark and a shake. The
        /// shake's tier depends on whether the effect only shakes on a hit and whether it hit this
        /// frame. A null state gets only the landing and impact calls, at full alpha.
        /// </summary>
        private void ShowEffectEndFeedback(GameLoop loop, int id, EffectState state,
            EffectView view, Transform parent = null, float elapsed = 0f)
        {
            FacetLooks.FirestormLanded(state, state != null ? OwnerAlpha(state) : 1f);
            bool burst = EffectMoments.Impact(_effects, state, loop.EventWorld, view,
                state != null ? OwnerAlpha(state) : 1f, parent);
            if (state != null)
                EffectMoments.EndMark(_groundMarks, state,
                    OwnerAlpha(state), elapsed);
            if (state != null)
                ShakeAt(state.Position,
                    FeedbackRules.PlayerAttackTier(EffectLook.ImpactTier(state, burst, loop.EventWorld),
                        EffectLook.ShakesOnlyOnAHit(state.Source), _hitThisFrame.Contains(id)),
                    ShakeApplied != null ? "attack:" + state.Source : null);
        }

        /// <summary>
        /// An enemy id is checked before a hazard id; anything else is Unknown.
        /// </summary>
        private static FeedbackRules.HitSource HitSourceOf(SimWorld world, int id)
        {
            EnemyState enemy = world.FindEnemy(id);
            if (enemy != null) return enemy.IsBoss ? FeedbackRules.HitSource.Boss : FeedbackRules.HitSource.Enemy;
            HazardState hazard = world.FindHazard(id);
            if (hazard != null) return hazard.Ticks ? FeedbackRules.HitSource.TickingHazard : FeedbackRules.HitSource.Hazard;
            return FeedbackRules.HitSource.Unknown;
        }
        /// <summary>
        /// Draws a telegraph for an enemy with an attack. On a confirmed view an existing telegraph
        /// already showing this windup is kept rather than redrawn.
        /// </summary>
        private void ShowTelegraph(GameLoop loop, int enemyId)
        {
            EnemyState enemy = loop.EventWorld.FindEnemy(enemyId);
            if (enemy == null || _telegraphPool == null || enemy.Attack == AttackKind.None) return;

            // A preview may show the coming windup, but its arrival at the same origin must
            // not retire and redraw the very same footprint.
            if (!loop.OwnsSimulation && _telegraphs.TryGetValue(enemyId, out TelegraphView current)
                && current != null && current.ShowsWindUp(enemy))
                return;
            EndTelegraph(enemyId);            // supersedes whatever this enemy had in hand
            TelegraphView view = _telegraphPool.Take();
            view.Show(loop, enemy);
            _telegraphs[enemyId] = view;
            // A new telegraph forces the liveness set to be rebuilt, so its owner is tracked.
            _checkedEnemyTick = -1;
        }

        private void EndTelegraph(int enemyId)
        {
            _firstMissingTelegraphTick.Remove(enemyId);
            if (_telegraphs.Remove(enemyId, out TelegraphView view))
                view.End();
        }

        /// <summary>
        /// Removes a drawn shot. A shot not animated, or a boss shot with no living boss, is
        /// cancelled at once. A confirmed end plays at the event position, parented to the
        /// confirmed root when the shot is boss-owned.
        /// </summary>
        private void EndShot(SimWorld world, SimEvent e, bool animate, bool confirmed)
        {
            _firstMissingShotTick.Remove(e.Subject);
            if (!_shots.Remove(e.Subject, out HostileView view) || view == null) return;
            if (!animate || view.BossOwned && !LivingBoss(world))
            {
                view.Cancel();
                return;
            }
            if (confirmed)
                view.End(e.Position, view.BossOwned ? ConfirmedImpactRoot() : null);
            else
                view.End();
        }

        /// <summary>
        /// Ice shots are instantiated rather than pooled, and the view is told which path it came
        /// from.
        /// </summary>
        private void ShowShot(GameLoop loop, int shotId)
        {
            // A shot already drawn is not drawn twice; the existing view stays.
            if (_shots.ContainsKey(shotId)) return;
            HostileState bolt = loop.EventWorld.FindHostile(shotId);
            if (bolt == null || _effects.Shot == null) return;

            bool pooled = _shotPool != null && !HostileView.UsesIce(bolt);
            HostileView view = pooled ? _shotPool.Take() : Instantiate(_effects.Shot);
            view.Show(loop, bolt, _effects, pooled);
            _shots[shotId] = view;
        }

        // ---- Ultimate facets ---------------------------------------------------------
        // The bookkeeping lives in UltimateFacetLooks; these delegates keep the view's own
        // order of work unchanged.
        private UltimateFacetLooks _facetLooks;
        /// <summary>
        /// Built on first use, so scenes that never show a facet never create it.
        /// </summary>
        private UltimateFacetLooks FacetLooks
            => _facetLooks ??= new UltimateFacetLooks(_effects, transform);

        private void GlacialDraw(EffectView view, float ownerAlpha)
            => FacetLooks.GlacialDraw(view, ownerAlpha);

        /// <summary>
        /// The closure lets the wave stop once this view is drawing a different loop.
        /// </summary>
        private void IcebreakWave(EffectState state, GameLoop loop, int tick)
            => FacetLooks.IcebreakWave(state, tick, OwnerAlpha(state),
                () => _drawn == loop);

        /// <summary>
        /// Instantiates a tinted one-shot at a given height, or does nothing without a prefab.
        /// </summary>
        private static void Flash(OneShotEffect prefab, Vec2 at, Color colour,
            float yMetres, Transform parent = null)
        {
            if (prefab == null) return;
            Instantiate(prefab, Conflux.Game.SimSpace.ToWorld(at, yMetres),
                Quaternion.identity, parent).Tint(colour);
        }

        /// <summary>
        /// Draws a reaction burst at gameplay height, sized to a positive splash radius, tinted if
        /// asked and scaled when the scale is not 1.
        /// </summary>
        private void PlayReaction(ReactedState state, Vec2 at,
            float splashRadius = 0f, Color? tint = null, float scale = 1f)
        {
            var prefab = _effects.Reaction(state);
            if (prefab == null) return;
            // A reaction involving the ground draws at the height of what it reacted
            // with, not of the floor under it.
            var burst = Instantiate(prefab, Conflux.Game.SimSpace.ToWorld(at, gameplayHeightMetres: 1f),
                Quaternion.identity);
            if (splashRadius > 0f) burst.SizeToSplash(splashRadius);
            if (tint.HasValue) burst.Tint(tint.Value);
            if (scale != 1f) WardenStrikes.ScaleParticles(burst.gameObject, scale);
        }

        /// <summary>
        /// Created on first use; EndHazards destroys it with its children.
        /// </summary>
        private Transform HazardImpactRoot()
        {
            if (_hazardImpactRoot == null)
            {
                _hazardImpactRoot = new GameObject("Hazard impacts").transform;
                _hazardImpactRoot.SetParent(transform, false);
            }
            return _hazardImpactRoot;
        }
        /// <summary>
        /// Adds the component on first call and reuses it after that.
        /// </summary>
        private OrbitalDropView OrbitalDrop()
            => _orbitalDrop != null ? _orbitalDrop : _orbitalDrop = gameObject.AddComponent<OrbitalDropView>();

        /// <summary>
        /// Draws a warned hazard from its event. An orbital drop prepares its enemy first.
        /// Boss-drawn kinds, already drawn ids and missing states are skipped; the warned tick
        /// comes from the hazard look and the room's tiers.
        /// </summary>
        private void ShowHazard(GameLoop loop, SimEvent e)
        {
            HazardKind kind = (HazardKind)e.Other;
            if (kind == HazardKind.OrbitalDrop)
            {
                HazardState orbital = FindHazard(loop.EventWorld, e.Subject);
                if (orbital != null) _enemyReserve?.Prepare(orbital.DropEnemy);
            }
            if (_hazardPool == null || _hazards.ContainsKey(e.Subject)
                || HazardLook.DrawnByBoss(kind)) return;
            SimWorld world = loop.EventWorld;
            HazardState state = FindHazard(world, e.Subject);
            if (state == null) return;
            ShowHazard(loop, state.Id, kind, e.Position, (float)e.Amount,
                HazardLook.WarnedTick(kind, state.LiveTick, LavaTier(world),
                    VolatileTier(world)), state.LiveTick, state.EndTick, state.SegmentEnd);
        }

        // The room's lava and volatile tiers set how early a hazard warns.
        private static int LavaTier(SimWorld world)
            => world.Run == null ? 0 : world.Run.Current.TierOf(RoomModifier.LavaFloor);
        private static int VolatileTier(SimWorld world)
            => world.Run == null ? 1 : Math.Max(1, world.Run.Current.TierOf(RoomModifier.VolatileDead));

        /// <summary>
        /// Takes a pooled hazard view and shows it; only lava gets the grate lip height.
        /// </summary>
        private HazardView ShowHazard(GameLoop loop, int id, HazardKind kind,
            Vec2 at, float radius, int warnedTick, int liveTick,
            int endTick = 0, Vec2 segmentEnd = default)
        {
            // Makes sure the hostile ground union exists under this view before the hazard draws.
            GroundUnion(loop);
            HazardView view = _hazardPool.Take();
            view.Show(_effects, loop, id, kind, at, radius, warnedTick, liveTick,
                kind == HazardKind.Lava ? GrateLip() : 0f, endTick, segmentEnd);
            _hazards[id] = view;
            return view;
        }
        /// <summary>
        /// Gets the loop's hostile ground union, reparents it under this view if needed and enables
        /// friendly ground.
        /// </summary>
        private HostileGroundUnion GroundUnion(GameLoop loop)
        {
            HostileGroundUnion union = HostileGroundUnion.For(loop);
            if (union.transform.parent != transform) union.transform.SetParent(transform, false);
            HostileGroundUnion.EnableFriendly(loop, transform);
            return union;
        }
        /// <summary>
        /// The room view is searched for once and cached; without one a fixed lip height is used.
        /// </summary>
        private float GrateLip()
        {
            if (_roomView == null) _roomView = UnityEngine.Object.FindFirstObjectByType<RoomView>();
            return _roomView != null ? _roomView.GrateLip : -0.137f;
        }
        private void PlayDeathBlast(Vec2 at, float radius, Transform parent = null)
        {
            if (_effects.DeathBlast == null) return;
            Instantiate(_effects.DeathBlast, Conflux.Game.SimSpace.ToWorld(at),
                Quaternion.identity, parent).Play(radius, HazardLook.EnemyBlast);
        }
        /// <summary>
        /// Handles a hazard going live. An orbital drop lands, a boss-drawn kind is passed to the
        /// forges, lava and patches are drawn if missing and struck. Other kinds strike, are taken
        /// out of _hazards and, except mortar marks, barrels and storm strikes, end in a death
        /// blast sized to the view.
        /// </summary>
        private void StrikeHazard(GameLoop loop, SimEvent e, float radius = 0f, Transform parent = null)
        {
            HazardKind kind = (HazardKind)e.Other;
            _firstMissingHazardTick.Remove(e.Subject);
            if (kind == HazardKind.OrbitalDrop)
            {
                if (_hazards.Remove(e.Subject, out HazardView zoneToken) && zoneToken != null)
                    zoneToken.End();
                OrbitalDrop().Impact(e, loop.PresentationTick, _effects);
                ShakeAt(e.Position, FeedbackRules.ShakeTier.Small, "orbital-drop");
                return;
            }
            if (kind == HazardKind.Strike)
                ShakeAt(e.Position, FeedbackRules.ShakeTier.Small, "stormfront-strike");
            if (HazardLook.DrawnByBoss(kind))
            {
                // The boss draws this hazard itself; its forges hear the strike.
                foreach (ForgeView forge in _forges.Values)
                    if (forge != null)
                        forge.OnHazardStruck(e.Subject, kind, e.Position);
                return;
            }
            // A seam or tide shatters any lich patch where it strikes.
            if (kind == HazardKind.RiftEruption || kind == HazardKind.Rime)
                foreach (LichView lich in _liches.Values)
                    if (lich != null) lich.OnPatchShattered(e.Position,
                        kind == HazardKind.RiftEruption ? 3f : (float)Tuning.GraveWailRadius);
            if (_hazardPool == null) return;

            if (kind == HazardKind.Lava)
            {
                // A lava pool that was never warned is drawn at its live tick before striking.
                if (!_hazards.TryGetValue(e.Subject, out HazardView armed))
                {
                    HazardState planned = FindHazard(loop.EventWorld, e.Subject);
                    if (planned == null) return;
                    armed = ShowHazard(loop, planned.Id, kind, planned.Position, (float)planned.Radius,
                        planned.LiveTick, planned.LiveTick);
                }
                armed.Strike();
                return;
            }
            if (HazardLook.IsPatch(kind))
            {
                // A patch is only drawn, once; it does not strike.
                if (_hazards.ContainsKey(e.Subject)) return;
                HazardState patch = FindHazard(loop.EventWorld, e.Subject);
                if (patch != null) ShowHazard(loop, patch.Id, kind, patch.Position,
                    (float)patch.Radius, patch.LiveTick, patch.LiveTick, patch.EndTick, patch.SegmentEnd);
                return;
            }
            // A struck generic hazard leaves _hazards; one never warned is drawn on the spot with
            // a fallback radius, then removed the same way.
            if (!_hazards.Remove(e.Subject, out HazardView view))
            {
                int tick = loop.EventWorld.Tick;
                view = ShowHazard(loop, e.Subject, kind, e.Position,
                    radius > 0f ? radius : FallbackRadius(loop.EventWorld, kind), tick, tick, 0, e.SegmentEnd);
                _hazards.Remove(e.Subject);
            }
            view.SetStrikeFootprint(e.Position, e.SegmentEnd);
            view.Strike();
            if (kind == HazardKind.Strike)
            {
                Flash(_effects.Impact, e.Position, HazardLook.Crackle, 0.34f, parent);
                return;
            }
            if (kind == HazardKind.MortarMark || kind == HazardKind.Barrel) return;
            // The ground answering back at the warning's own size is where the
            // footprint was promised to be.
            PlayDeathBlast(e.Position, view.Radius, parent);
        }

        /// <summary>
        /// Removes a hazard view. It fades when animated; it ends at once when not animated, or
        /// when it is a boss hazard whose boss is dead.
        /// </summary>
        private void EndHazard(SimWorld world, int id, bool animate)
        {
            _orbitalDrop?.End(id);
            _firstMissingHazardTick.Remove(id);
            if (!_hazards.Remove(id, out HazardView view) || view == null) return;
            if (!animate || BossHazard(view.Kind) && !LivingBoss(world))
            {
                view.End();
                return;
            }
            view.Fade();
        }

        /// <summary>
        /// Ends an effigy view; an animated end plays its moment using the retired state or the
        /// view's own state.
        /// </summary>
        private void EndEffigy(SimWorld world, SimEvent e, EffigyState state, bool animate)
        {
            _effigies.Remove(e.Subject, out EffigyView view);
            state ??= view != null ? view.State : null;
            if (animate && state != null)
                EffectMoments.EffigyEnded(_effects, world, e, state,
                    PlayerAlpha(state.OwnerId), ConfirmedImpactRoot());
            if (view != null) view.End(animate ? EffigyLook.EndingOf(e)
                : EffigyLook.Ending.Vanish);
        }

        // The radius a hazard is drawn at when it strikes without having been shown.
        private static float FallbackRadius(SimWorld world, HazardKind kind)
        {
            // Each kind without a warned size gets a fixed or tuned radius; anything else uses the
            // normal volatile dead radius.
            if (kind == HazardKind.Strike) return (float)Tuning.StrikeRadius;
            if (kind == HazardKind.MortarMark) return 3f;
            if (kind == HazardKind.Barrel) return 0.75f;
            return (float)Tuning.VolatileDeadRadiusNormal;
        }

        /// <summary>
        /// Draws each director warning once from the warning tick, seeking it to its age. If a
        /// warning lasts 60 ticks and arrival is at 200, then at tick 170 it has run 30 ticks.
        /// Warnings already arrived, not yet started or past arrival are skipped, as are ones
        /// already drawn.
        /// </summary>
        private void DrawConfirmedSpawnWarnings(GameLoop loop)
        {
            // Arrival itself is the confirmed event. Drawing the warning from trusted time
            // gives the same duration however the wave began.
            WaveDirector director = loop.World.Director;
            if (director == null || _effects.SpawnWarning == null) return;
            float now = loop.WarningTick;
            if ((int)now != _prunedSpawnWarningsAt)
            {
                _prunedSpawnWarningsAt = (int)now;
                // Pruning runs once per whole tick and drops warnings whose arrival tick has
                // passed.
                _warnedSpawns.RemoveWhere(key => key.Item1 <= _prunedSpawnWarningsAt);
            }
            int warningTicks = Tuning.Ticks(Tuning.SpawnWarningSeconds);
            for (int i = 0; i < director.WarnedSpawnCount; i++)
            {
                var (kind, at, arrivalTick, arrived) = director.WarnedSpawnAt(i);
                float started = now - (arrivalTick - warningTicks);
                if (arrived || started < 0f || now >= arrivalTick
                    || !_warnedSpawns.Add((arrivalTick, kind, at)))
                    continue;
                _enemyReserve?.Prepare(kind);
                var warning = Instantiate(_effects.SpawnWarning,
                    Conflux.Game.SimSpace.ToWorld(at, 0.04f), Quaternion.identity, ConfirmedImpactRoot());
                warning.Tint(EnemyLook.TelegraphColour);
                warning.Seek(started * (float)Tuning.TickSeconds);
            }
        }

        /// <summary>
        /// Draws any world hazard not yet drawn, except boss-drawn kinds; a confirmed view stops
        /// once its hazards were cleared.
        /// </summary>
        private void MarkUnseenHazards(GameLoop loop)
        {
            if (_hazardPool == null
                || !loop.OwnsSimulation && _confirmedClearHazards) return;
            SimWorld world = loop.World;
                List<HazardState> hazards = world.Hazards;
                for (int i = 0; i < hazards.Count; i++)
                {
                    HazardState hazard = hazards[i];
                    if (!_hazards.ContainsKey(hazard.Id) && !HazardLook.DrawnByBoss(hazard.Kind))
                    {
                        if (hazard.Kind == HazardKind.OrbitalDrop)
                            _enemyReserve?.Prepare(hazard.DropEnemy);
                        ShowHazard(loop, hazard.Id, hazard.Kind, hazard.Position,
                            (float)hazard.Radius,
                            HazardLook.WarnedTick(hazard.Kind, hazard.LiveTick, LavaTier(world), VolatileTier(world)), hazard.LiveTick, hazard.EndTick,
                            hazard.SegmentEnd);
                    }
                }
        }

        // Grates are bedrock the trap left behind: presentation re-derives them from
        // the confirmed list rather than from remembered events, so a replay of the
        // last frame can neither double them nor leak one past its end.
        private void DrawGrates(GameLoop loop)
        {
            // Skips all work when the drawn grates match the world's list in order; any difference
            // ends them all and redraws the whole list.
            if (_gratePool == null) return;
            SimWorld world = loop.World;
            List<Vec2> grates = world.Grates;
            bool present = grates.Count == _grates.Count;
            for (int i = 0; present && i < grates.Count; i++)
                present = _grates[i] != null && _grates[i].At == grates[i];
            if (present) return;
            EndGrates();
            foreach (Vec2 at in grates)
            {
                GrateView view = _gratePool.Take();
                view.Show(_effects, loop, at);
                _grates.Add(view);
            }
        }

        private void EndGrates()
        {
            foreach (GrateView view in _grates) if (view != null) view.End();
            _grates.Clear();
        }
        /// <summary>
        /// Linear search; returns null when the id is absent.
        /// </summary>
        private static HazardState FindHazard(SimWorld world, int id)
        {
            List<HazardState> hazards = world.Hazards;
            for (int i = 0; i < hazards.Count; i++)
                if (hazards[i].Id == id) return hazards[i];
            return null;
        }

        /// <summary>
        /// Clears hazard tracking, the orbital drop and the impact root, then ends every active
        /// pooled hazard view, including struck ones no longer in _hazards.
        /// </summary>
        private void EndHazards()
        {
            _hazards.Clear();
            _firstMissingHazardTick.Clear();
            _orbitalDrop?.Clear();
            if (_hazardImpactRoot != null)
            {
                _hazardImpactRoot.gameObject.SetActive(false);
                Discard(_hazardImpactRoot);
                _hazardImpactRoot = null;
            }
            if (_hazardPool == null) return;
            foreach (HazardView hazard in _hazardPool.Views)
                if (hazard != null && hazard.gameObject.activeSelf) hazard.End();
        }

        /// <summary>
        /// The chest point is 55% of the kind's head height above the body's position.
        /// </summary>
        private static Vector3 Chest(EnemyView enemy)
            => enemy.transform.position + Vector3.up * (EnemyLook.HeadHeight(enemy.Kind) * 0.55f);

        /// <summary>
        /// Draws a pass-through impact when the rules allow it for this hit, under the frame cap of
        /// 4 and the enemy's cooldown.
        /// </summary>
        private void PassThrough(EnemyView enemy, SimEvent hit, GameLoop loop)
        {
            EffectState source = loop.FindEffect(hit.Other);
            if (!FeedbackRules.PassThroughImpact(hit, source) || _passThroughs >= 4) return;
            // Each enemy throws at most one pass per cooldown, so one enemy cannot spend
            // the whole cap on its own.
            if (!_passGate.Allow(hit.Subject, Time.time)) return;
            _passThroughs++;
            _effectViews.TryGetValue(hit.Other, out EffectView held);
            EffectMoments.PassThrough(_effects, source,
                loop.EventWorld, held, Chest(enemy), OwnerAlpha(source));
        }

        /// <summary>A spark at the chest, only telling two hits apart when the element shows.</summary>
        private void Spark(EnemyView enemy, SimEvent hit)
        {
            // No spark without the prefab or within the enemy's cooldown; the run's momentum tier
            // sets the spark count.
            if (_sparks == null || !_sparkGate.Allow(hit.Subject, Time.time)) return;
            Vector3 at = Chest(enemy);
            int momentum = MomentumRules.Tier(_runner.Loop.World);
            Color core = FeedbackRules.SparkColour(hit);
            Color wide = ElementPalette.For(hit.Reaction);
            // Both colours fade for other players' hits.
            core.a *= PlayerAlpha(hit.Owner);
            wide.a *= PlayerAlpha(hit.Owner);
            _sparks.Play(at, core, hit.Reaction != ReactedState.None, wide,
                HitSparks.CountFor(momentum));
        }

        /// <summary>
        /// The simulated clock of the events being drawn, in seconds since the run began.
        /// </summary>
        public static float StreakNow(GameLoop loop)
            => (float)((SimScalar)loop.EventWorld.Tick * Tuning.TickSeconds);

        // Death colour follows the element and reaction of the last hit.
        private static Color KillColour(EnemyView dead)
            => ElementPalette.For(dead.LastElement, dead.LastReaction);

        /// <summary>
        /// Pulses the kill at momentum tier 1 or more and returns the tier.
        /// </summary>
        private int CreditKill(GameLoop loop, SimEvent died, int lastOwner, Vector3 at, Color colour)
        {
            int tier = MomentumRules.Tier(loop.World);
            if (tier >= 1 && _pulse != null) _pulse.Pulse(at, colour,
                tier, 1f);
            return tier;
        }
        public PingBoard Pings { get; } = new PingBoard();

        /// <summary>
        /// Places a callout ping for a player still in the world. An attack call snaps to a barrel
        /// when Owner is negative or to an enemy when positive, taking height and ring size from
        /// it. A rally follows the caller.
        /// </summary>
        private void PlacePing(SimWorld world, SimEvent e)
        {
            // Only a watchable player's marker is presented; somebody left this
            // loop's roster between placing and the next event that counts.
            bool watched = false;
            for (int i = 0; i < world.Players.Count && !watched; i++)
                watched = world.Players[i].Id == e.Subject;
            if (!watched) return;
            Vector3 at = Conflux.Game.SimSpace.ToWorld(e.Position);
            at.y = FloorHeights.At(at);
            var kind = (Callout)e.Other;
            // An attack call snaps to a barrel or an enemy; a here call follows the caller.
            int snapEnemy = 0, snapPlayer = 0, snapBarrel = 0;
            float height = 3f, radius = 0.55f;
            if (kind == Callout.Attack && e.Owner < 0)
            {
                snapBarrel = e.Owner;
                height = 2.5500002f;
                radius = PingLook.RingRadius((float)Demolition.BarrelRadius);
            }
            else if (kind == Callout.Attack && e.Owner > 0)
            {
                snapEnemy = e.Owner;
                EnemyState marked = world.FindEnemy(e.Owner);
                if (marked != null)
                {
                    height = PingLook.SnapHeight(marked.Kind);
                    radius = PingLook.RingRadius((float)marked.Radius);
                }
            }
            else if (kind == Callout.Rally)
            {
                snapPlayer = e.Subject;
                height = 3.6f;
                radius = PingLook.CallerRing;
            }
            Pings.Place(e.Subject, PlayerClasses.Of(e.Subject), at, kind,
                PingBoard.Now, snapEnemy, snapPlayer, height, radius, snapBarrel);
            Pings.Follow(_pingAnchor ??= PingAnchor);
        }
        // Cached rather than allocated per frame: a fresh delegate every call would be
        // a steady trickle of garbage.
        private Func<LivePing, Vector3?> _pingAnchor;

        // The ground beneath the followed enemy or player, while either is still drawn.
        private Vector3? PingAnchor(LivePing ping)
        {
            Transform follow = null;
            if (ping.FollowEnemy != 0 && _enemies.TryGetValue(
                    ping.FollowEnemy, out EnemyView body) && body != null)
                follow = body.transform;
            else if (ping.FollowPlayer != 0 && _players.TryGetValue(
                    ping.FollowPlayer, out PlayerView watcher) && watcher != null)
                follow = watcher.transform;
            if (follow == null) return null;
            Vector3 feet = follow.position;
            feet.y = FloorHeights.At(feet);
            return feet;
        }
        /// <summary>
        /// Instantiates the reticle at a scale and tints every renderer under it with the shared
        /// property block.
        /// </summary>
        private GameObject Marker(Color colour, float scale)
        {
            GameObject go = Instantiate(_effects.Reticle);
            go.transform.localScale = Vector3.one * scale;
            // One shared block, set per renderer rather than allocated per call:
            // SetPropertyBlock only copies the block's contents into the renderer, so the
            // next renderer is free to reuse it immediately.
            if (_markerBlock == null) _markerBlock = new MaterialPropertyBlock();
            foreach (Renderer nested in go.GetComponentsInChildren<Renderer>())
            {
                nested.GetPropertyBlock(_markerBlock);
                _markerBlock.SetColor(MarkerColorId, colour);
                nested.SetPropertyBlock(_markerBlock);
            }
            return go;
        }
    }
}
