/*
 * Draws one boss enemy each frame from the simulation's event world: its body pose, hammer,
 * furnace glow, thrown anvils, attack telegraphs, crack fire, vent and exhaust effects, and a
 * break-apart death. Bind must run first; until then, or after Discard, the per-frame draw does
 * nothing. Each LateUpdate reads the boss state, turns it into a pose through ForgeLook, smooths
 * that pose, then drives the rig, the hammer, the renderers, the telegraph painter and the
 * particle systems. The hazard-record dictionary is shared by the per-frame draw and the
 * hazard-landed handler, and both refresh it first. Once Die runs, the frame switches to the death
 * sequence, which cuts the furnace and hammer meshes into flying pieces.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
/// <summary>
/// The Forge boss's presentation: the body's pose from the simulation, the hammer in
/// its grip, the furnace glow, the attack telegraphs, the thrown anvils, the vents and
/// exhaust pulses, and the body breaking apart when it dies.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class ForgeView : MonoBehaviour, IBossPresence
{
    /// <summary>Which enemy this display presents.</summary>
    public int EnemyId { get; private set; }

    /// <summary>How much of the body is above the rift: 1 standing, 0 sunk.</summary>
    public float Presence { get; private set; } = 1f;

    /// <summary>
    /// Filled from this GameObject in Bind when left unassigned. Bind also sets its ExternalFacing
    /// flag, because this view turns the transform itself.
    /// </summary>
    [SerializeField] private EnemyView _enemy;
    /// <summary>
    /// Bind captures its local scale once; each frame that scale is multiplied by the pose's swell.
    /// The ColossusRig is also searched for under it.
    /// </summary>
    [SerializeField] private Transform _model;

    /// <summary>The carried hammer.</summary>
    [SerializeField] private Transform _hammer;

    /// <summary>The body's furnace renderers, lit by the chest glow.</summary>
    [SerializeField] private Renderer[] _furnace;

    /// <summary>The hammer's head renderers, lit by the hammer glow.</summary>
    [SerializeField] private Renderer[] _hammerHead;

    /// <summary>
    /// Trail sets the emission rate of these first two from the hammer glow. The third is switched
    /// on and off by SetEmbers, following how far the body has sunk.
    /// </summary>
    [SerializeField] private ParticleSystem _headEmbers;
    [SerializeField] private ParticleSystem _shimmer;
    [SerializeField] private ParticleSystem _embers;

    /// <summary>The chimneys: on while the body stands, off when staggered or in the rift.</summary>
    [SerializeField] private ParticleSystem[] _chimneys;

    /// <summary>
    /// Camera-facing glow cards on the body and the hammer. Empty disables them.
    /// </summary>
    [SerializeField] private Renderer[] _glowCards;
    /// <summary>
    /// Read in parallel with _glowCards by index. A card whose index is past the end of this array
    /// is tinted white.
    /// </summary>
    [SerializeField] private Color[] _glowColours;
    /// <summary>
    /// Per card, whether its glow belongs to the hammer rather than the body.
    /// </summary>
    [SerializeField] private float[] _glowOnHammer;

    /// <summary>The one-shots.</summary>
    [SerializeField] private OneShotEffect _slamFx;
    /// <summary>
    /// Each one-shot is spawned through Play, which places it on the floor, turns it to a facing
    /// and scales it.
    /// </summary>
    [SerializeField] private OneShotEffect _stompFx;
    [SerializeField] private OneShotEffect _sweepFx;
    [SerializeField] private OneShotEffect _ventFx;
    [SerializeField] private OneShotEffect _crushFx;
    [SerializeField] private OneShotEffect _burstFx;

    /// <summary>Sparks off the telegraph rims and the crack tips.</summary>
    [SerializeField] private ParticleSystem _rimSparks;

    /// <summary>Smoke while the body is staggered.</summary>
    [SerializeField] private ParticleSystem[] _ventSmoke;

    /// <summary>
    /// Emits only while the hammer slam is in its Active stage. StuckCue moves it under the hammer
    /// head each frame.
    /// </summary>
    [SerializeField] private ParticleSystem _drip;

    /// <summary>
    /// Particles drawn in toward the body while the turning vent winds up.
    /// </summary>
    [SerializeField] private ParticleSystem _inhale;

    /// <summary>
    /// Bind raises this system's particle cap to at least 4000. Crack blasts, crack burning and
    /// vent puffs all emit into it.
    /// </summary>
    [SerializeField] private ParticleSystem _crackFire;
    /// <summary>
    /// Shared smoke system for shudder leaks, pulse soot, vent puffs and the first crack blast.
    /// </summary>
    [SerializeField] private ParticleSystem _crackSmoke;
    /// <summary>
    /// Flame rolling outward along the ground with the exhaust pulse.
    /// </summary>
    [SerializeField] private ParticleSystem _exhaustFlame;

    /// <summary>
    /// The anvil prefab, copied for the held anvil and the flying ones.
    /// </summary>
    [SerializeField] private Transform _anvil;

    /// <summary>The radius the stomp effect is authored at.</summary>
    public const float StompFxRadius = 5f;

    /// <summary>The radius the vent effect is authored at.</summary>
    public const float VentFxRadius = 7f;

    /// <summary>
    /// The flight arc in Anvils peaks at 18 × 0.25 = 4.5, which equals this value.
    /// </summary>
    public const float AnvilArcHeight = 4.5f;

    /// <summary>Degrees an anvil turns over its flight.</summary>
    public const float AnvilTumble = 360f;

    /// <summary>
    /// Louvre sizes and placement in the chest frame are used by BackPlates. PlateHeatIn/Out set
    /// how long the plate heat takes to ramp up and down. LouvreOutSeconds is both the vent fade
    /// time and a plain 0.3 factor elsewhere. KneelSeconds and BreakSeconds time the death
    /// sequence.
    /// </summary>
    public const float LouvreDepth = -0.965f;
    public const float LouvreLength = 1.35f;
    public const float LouvreThickness = 0.16f;
    public const float CoreSize = 2.4f;
    public const float PlateHeatInSeconds = 0.5f;
    public const float PlateHeatOutSeconds = 0.8f;
    public const float LouvreOutSeconds = 0.3f;
    public const float KneelSeconds = 0.8f;
    public const float BreakSeconds = 2.1f;

    /// <summary>
    /// Null until Bind runs. Draw and every event handler check it before touching the world.
    /// </summary>
    private GameLoop _loop;
    private EffectLibrary _fx;
    /// <summary>
    /// Optional feedback callbacks. Every call site uses ?.Invoke, and Discard clears both so no
    /// more cues go out.
    /// </summary>
    private System.Action<Vec2, FeedbackRules.ShakeTier, float> _onImpact;
    private System.Action<Vec2, FeedbackRules.ShakeTier> _onShake;

    /// <summary>
    /// Built in Bind and parented under _shapes, a separate root object that OnDestroy destroys
    /// with everything under it.
    /// </summary>
    private BossTelegraphs _tele;
    private ForgingCracks _net;
    private Transform _shapes;
    private ForgeVentShield _shield;
    /// <summary>
    /// One shared block for every renderer. Each write reads the renderer's current block first, so
    /// properties set by other methods are kept.
    /// </summary>
    private MaterialPropertyBlock _block;
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int HeatId = Shader.PropertyToID("_Heat");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Tuning's sink time, converted once, so the body sinks fully into the rift over this many
    /// seconds.
    /// </summary>
    private static readonly float SinkSeconds = (float)Tuning.BossSinkSeconds;
    /// <summary>
    /// Seconds into the intro at which its three beats fire. The indices 0, 1 and 2 match the cases
    /// in IntroBeats: the burst, the impact, then the slam.
    /// </summary>
    private static readonly float[] IntroBeatAt = { 0f, (float)Tuning.BossEmergeSeconds, ForgeLook.IntroSlamSince };
    /// <summary>
    /// Distances along the haft for the left hand, tried in this order, with the first one in reach
    /// winning. The order is a preference, not a sort.
    /// </summary>
    private static readonly float[] LeftGrips = { 0.85f, 0.7f, 1f, 0.55f, 1.2f, 1.45f };
    private Vector3 _baseScale = Vector3.one;
    private ColossusRig _rig;
    private readonly ForgeFootfalls.Gait _gait = new ForgeFootfalls.Gait();
    /// <summary>
    /// _hadFloor is false until the first Stride, so the first frame counts as no movement instead
    /// of a jump from the origin.
    /// </summary>
    private Vector3 _lastFloor;
    private bool _hadFloor;
    /// <summary>
    /// _leftHold blends the left hand between hanging (0) and gripping the haft (1). _leftAlong
    /// keeps the last grip point that was in reach, so the hand eases out from where it was.
    /// </summary>
    private float _leftHold;
    private float _leftAlong = 0.85f;
    /// <summary>
    /// Shapes for this frame's telegraphs. It is cleared and rebuilt each Draw to avoid allocating.
    /// </summary>
    private readonly List<BossTelegraphs.Shape> _live = new List<BossTelegraphs.Shape>();
    /// <summary>
    /// Start tick of the wind-up last seen. It starts at int.MinValue so the first wind-up reads as
    /// fresh.
    /// </summary>
    private int _windStart = int.MinValue;
    /// <summary>
    /// The boss facing on the last winding frame. Resolved aims its burst with this after the
    /// wind-up has ended and the live facing may have moved on.
    /// </summary>
    private Vec2 _windFacing = new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f));

    /// <summary>
    /// Death state: _dead sends Draw to DrawDeath, and _deathFrom is the hammer pose the death fall
    /// starts from.
    /// </summary>
    private bool _dead;
    private bool _discarded;
    private float _deadAt;
    private ForgeLook.HammerPose _deathFrom;

    /// <summary>
    /// Wind-up tracking: the previous frame's winding flag, whether a cancel was reported, the
    /// wound-up attack, and the pose the carry blend starts from.
    /// </summary>
    private bool _wasWinding;
    private bool _cancelSeen;
    private BossAttack _windAttack;
    private ForgeLook.HammerPose _carryFrom;
    private bool _carrySet;

    private bool _clipStarted;
    /// <summary>
    /// One-time seeding flags. The first draw sets the sink, plate heat and pulse count from the
    /// simulation, and the first grip snaps the left-hand hold.
    /// </summary>
    private bool _settled;
    private bool _gripSettled;
    private float _sunk;
    private bool _poseSeeded;
    private ForgeLook.HammerPose _pose;
    /// <summary>
    /// These start at negative infinity so the hit flare and burst flash read as long past until
    /// the first real event.
    /// </summary>
    private float _hitAt = float.NegativeInfinity;
    private float _burstAt = float.NegativeInfinity;
    /// <summary>
    /// The last phase, rift and stagger values. Edges compares against them to fire a burst only on
    /// a change.
    /// </summary>
    private BossPhase _phaseSeen;
    private bool _phaseSeeded;
    private bool _wasStaggered;
    private bool _wasInRift;

    /// <summary>
    /// Telegraph outlines gathered this frame. RimSparks picks from them at random, so the list is
    /// cleared before shapes are described.
    /// </summary>
    private readonly List<Rim> _rims = new List<Rim>();
    /// <summary>
    /// Snapshots of forge hazards keyed by hazard id, kept past the hazard's removal from the world
    /// so landing cues and flight paths still have its data.
    /// </summary>
    private readonly Dictionary<int, Seen> _seen = new Dictionary<int, Seen>();
    /// <summary>
    /// Scratch list of ids to forget, so _seen is never changed while it is being enumerated.
    /// </summary>
    private readonly List<int> _gone = new List<int>();
    /// <summary>
    /// Crack segments that blew since the last Detonate. They are filled by the hazard-landed
    /// handler and drained each frame.
    /// </summary>
    private readonly List<(Vec2 From, Vec2 To)> _blown = new List<(Vec2, Vec2)>();
    private float _flashAt = float.NegativeInfinity;

    /// <summary>
    /// Pool of flying anvil copies, grown on demand and never shrunk. Unused ones are hidden.
    /// </summary>
    private readonly List<Transform> _anvils = new List<Transform>();
    /// <summary>
    /// Mark count seen during the last AnvilToss frame. A rise means a new anvil left the hand.
    /// </summary>
    private int _anvilReleaseCount;
    private Transform _held;
    private readonly BossAttackVfx _attackVfx = new BossAttackVfx();
    /// <summary>
    /// Turn direction cached per turn state, keyed by that state's start tick.
    /// </summary>
    private int _turnStart = int.MinValue;
    private float _turnSide = 1f;
    /// <summary>
    /// -1 until the intro is first seen; then the index of the next intro beat.
    /// </summary>
    private int _introBeat = -1;
    private Camera _camera;
    private readonly Dictionary<Transform, AnvilParts> _anvilParts = new Dictionary<Transform, AnvilParts>();
    /// <summary>
    /// Fractional particle counts carried between frames, so low rates still emit on average.
    /// </summary>
    private float _leakDebt;
    private float _flameDebt;
    private float _sparkDebt;
    private float _sootDebt;
    /// <summary>
    /// Heat-haze quad, created on first use. Its mesh and material copy are owned here and
    /// destroyed in OnDestroy.
    /// </summary>
    private GameObject _haze;
    private Material _hazeMaterial;
    private Mesh _hazeMesh;
    private static readonly int HazeInnerId = Shader.PropertyToID("_Inner");
    private static readonly int HazeInnerFullId = Shader.PropertyToID("_InnerFull");
    private static readonly int HazeEdgeId = Shader.PropertyToID("_Edge");
    private static readonly int HazeStrengthId = Shader.PropertyToID("_Strength");
    private static readonly int HazeWarmthId = Shader.PropertyToID("_Warmth");
    /// <summary>
    /// How far past an intro beat it may still play; a beat further behind is skipped.
    /// </summary>
    private const float IntroBeatLate = 0.25f;

    /// <summary>
    /// Chest-mounted points in the model's rest pose. They are turned into world space by
    /// subtracting the chest bone's rest position and passing the result through the live chest
    /// bone.
    /// </summary>
    private static readonly float[] LouvreHeights = { 3.62f, 3.9f, 4.18f };
    private static readonly Vector3 CoreAt = new Vector3(0f, 3.9f, -1.35f);
    private static readonly Vector3[] JetMouths =
    {
        new Vector3(-0.75f, 4.3f, -1f), new Vector3(0.75f, 4.3f, -1f), new Vector3(0f, 4.4f, -0.98f),
    };
    /// <summary>
    /// HDR colours. Channels above 1 push emission into bloom.
    /// </summary>
    public static readonly Color LouvreHot = new Color(2.8f, 1.6f, 0.62f, 1f);
    public static readonly Color CoreHot = new Color(1f, 0.72f, 0.36f, 0.9f);
    private static readonly int SoftFadeId = Shader.PropertyToID("_SoftFade");
    private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    private static readonly int CoreId = Shader.PropertyToID("_Core");
    private static readonly int BackHeatId = Shader.PropertyToID("_BackHeat");
    private static readonly int BackHotId = Shader.PropertyToID("_BackHotColor");
    private static readonly int BackEdgeId = Shader.PropertyToID("_BackEdgeColor");
    public static readonly Color PlateHot = new Color(2.5f, 0.36f, 0.07f, 1f);
    public static readonly Color PlateEdge = new Color(0.7f, 0.05f, 0.015f, 1f);
    /// <summary>
    /// Each burst holds x and z as an offset in the body's yaw frame, y as a height that is halved
    /// when played, and w as the effect scale.
    /// </summary>
    private static readonly Vector4[] DeathBursts =
    {
        new Vector4(-1.9f, 3.9f, 0.4f, 0.45f), new Vector4(1.7f, 2.6f, 0.6f, 0.5f),
        new Vector4(0f, 3.4f, 1.3f, 0.6f), new Vector4(0.9f, 1.2f, 0.8f, 0.45f),
    };
    /// <summary>
    /// Seconds after death at which each entry of DeathBursts plays, in order.
    /// </summary>
    private static readonly float[] DeathBurstTimes = { 0.55f, 0.9f, 1.25f, 1.6f };

    /// <summary>
    /// The renderers of one anvil copy, split into glow cards and iron.
    /// </summary>
    private sealed class AnvilParts
    {
        public readonly List<MeshRenderer> Glows = new List<MeshRenderer>();
        public readonly List<MeshRenderer> Iron = new List<MeshRenderer>();
    }

    /// <param name="effects">The shared effect library. Null disables the cues that need it.</param>
    public void Bind(GameLoop loop, int enemyId, EffectLibrary effects,
                     System.Action<Vec2, FeedbackRules.ShakeTier, float> onImpact = null,
                     System.Action<Vec2, FeedbackRules.ShakeTier> onShake = null)
    {
        // The release count resets so a rebind does not read the marks already present as a fresh
        // throw.
        _loop = loop;
        _anvilReleaseCount = 0;
        _fx = effects;
        _onImpact = onImpact;
        _onShake = onShake;
        EnemyId = enemyId;
        _block = new MaterialPropertyBlock();

        // The enemy view is told its facing is set externally, because Draw rotates this transform
        // itself.
        if (_enemy == null) _enemy = GetComponent<EnemyView>();
        if (_enemy != null) _enemy.ExternalFacing = true;
        if (_model != null)
        {
            _baseScale = _model.localScale;
            _rig = ColossusRig.Find(_model);
        }

        // The shape root is a new top-level object, not a child, so telegraphs, anvils and pieces
        // are not moved or scaled with the body.
        _shapes = new GameObject("ForgeShapes").transform;
        // Without an effect library or telegraph entry, the telegraphs get a null footprint
        // renderer.
        var renderer = effects != null && effects.Telegraph != null
            ? effects.Telegraph.FootprintRenderer
            : null;
        _tele = new BossTelegraphs(renderer, _shapes, "ForgeShape");
        _shield = new ForgeVentShield(_shapes);
        _net = new ForgingCracks(effects, _shapes);

        if (_crackFire != null)
        {
            var main = _crackFire.main;
            // Raised only, never lowered, so a prefab with a higher cap keeps it.
            if (main.maxParticles < 4000) main.maxParticles = 4000;
        }

        // Bound facing the boss's current facing, not the identity.
        var enemy = loop.EventWorld.FindEnemy(enemyId);
        var state = loop.EventWorld.Boss;
        if (enemy != null && state != null)
        {
            transform.rotation = ViewMotion.Facing(state.Facing, transform.rotation);
        }

        // Both emissive groups start dark, because Light subtracts a 0.1 floor and strength 0
        // gives black.
        Light(_furnace, 0f);
        Light(_hammerHead, 0f);
    }

    /// <summary>Wound taken: the furnace flares for it.</summary>
    public void Hit() => _hitAt = Time.time;

    /// <summary>
    /// Forwards to the vent shield; with no shield yet, nothing happens.
    /// </summary>
    public void ConeStruck() => _shield?.Struck();

    /// <summary>
    /// _cancelSeen is passed to the telegraphs only on frames that are not winding, so a cancelled
    /// read fades as cancelled once the wind-up ends.
    /// </summary>
    public void OnTelegraphStarted() => _cancelSeen = false;
    public void OnTelegraphCancelled() => _cancelSeen = true;

    /// <summary>
    /// A forge hazard landed: its burst, impact and shake.
    /// </summary>
    public void OnHazardStruck(int hazardId, HazardKind kind, Vec2 at)
    {
        // Records the world's hazards first so one still present gets a snapshot. A hazard with no
        // record yields a default Seen, with radius 0 and the default kind.
        if (_dead || _loop == null) return;
        var world = _loop.EventWorld;
        Remember(world);
        _seen.TryGetValue(hazardId, out var seen);
        var facing = world.Boss != null ? world.Boss.Facing : new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f));

        switch (kind)
        {
            case HazardKind.StompArea:
            {
                // Scale is the hazard radius over the authored 5. For example, a recorded radius
                // of 7.5 plays the stomp effect at 1.5; with no record the tier's stomp radius is
                // used.
                var rad = seen.Radius > 0 ? seen.Radius
                                         : (float)Tuning.Tier(Tuning.StompRadiusTier, world.Boss != null
                                             ? WardenRules.BossTier(world.Boss.Encounter) : 0);
                Play(_stompFx, at, facing, rad / StompFxRadius, 0f);
                _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 1f);
                _onShake?.Invoke(at, ForgeLook.ShakeOf(AiAttack.Stomp));
                break;
            }
            case HazardKind.AnvilCrush:
            {
                // Sized relative to the tuning anvil radius, so a standard anvil plays at scale 1,
                // as does one with no record.
                var scale = seen.Radius > 0 ? seen.Radius / (float)Tuning.AnvilRadius : 1f;
                Play(_crushFx, at, facing, scale, 0f);
                _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 1f);
                _onShake?.Invoke(at, ForgeLook.ShakeOf(AiAttack.AnvilToss));
                break;
            }
            case HazardKind.DormantCrack:
                // Only a crack recorded with its endpoints is queued. Detonate turns the queue
                // into fire along the segment on the next Draw.
                if (seen.Kind == HazardKind.DormantCrack) _blown.Add((seen.From, seen.To));
                break;
            case HazardKind.HammerCircle:
            {
                // With no record, the first entry of the hammer-circle radii is used. The stomp
                // effect is reused here and scaled the same way.
                var r = seen.Radius > 0 ? seen.Radius : (float)Tuning.HammerCircleRadii[0];
                Play(_stompFx, at, facing, r / StompFxRadius, 0f);
                _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 1f);
                _onShake?.Invoke(at, ForgeLook.ShakeOf(AiAttack.HammerSlam));
                break;
            }
        }

        // a landed anvil is kept, marked landed; everything else is forgotten
        if (kind == HazardKind.AnvilCrush && seen.Kind == HazardKind.AnvilCrush)
        {
            seen.Landed = true;
            _seen[hazardId] = seen;
        }
        else
        {
            _seen.Remove(hazardId);
        }
    }

    public void Die()
    {
        // Runs once; later calls return. The position falls back to this transform's when the
        // simulation enemy is gone.
        if (_dead) return;
        _dead = true;
        _deadAt = Time.time;
        var enemy = _loop?.EventWorld.FindEnemy(EnemyId);
        _deadSim = enemy != null ? enemy.Position : SimSpace.ToSim(transform.position);
        // Death plays on the floor below the body, at height 0, whatever hop or sink it had.
        _deadFloor = new Vector3(transform.position.x, 0f, transform.position.z);
        _deathFrom = _pose;
        ClearCombatPresentation();
    }

    /// <summary>
    /// Clears every combat read this body drew - telegraphs, cracks, haze, anvils,
    /// plates - and stops its particles. Safe to call more than once.
    /// </summary>
    internal void ClearCombatPresentation()
    {
        _attackVfx.Clear();
        // Includes inactive children and clears live particles, so nothing already emitted
        // lingers.
        foreach (var stopped in GetComponentsInChildren<ParticleSystem>(true))
            stopped.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _tele?.Clear();
        _net?.Clear();
        if (_haze != null) _haze.SetActive(false);
        HideAnvils();
        // A level of 0 hides the louvres and core.
        BackPlates(0f, 0f);
        if (_enemy != null) _enemy.Dazed = false;
    }

    /// <summary>
    /// Drops the whole presentation without running any of its cues.
    /// </summary>
    public void Discard()
    {
        // The callbacks are dropped before Destroy so no cue can fire in the frames before
        // destruction. _discarded stops Draw at once.
        _onImpact = null;
        _onShake = null;
        _discarded = true;
        _attackVfx.Clear();
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Destroys the pieces' cut meshes, the haze mesh and material, and the shape root with
        // everything parented under it.
        _attackVfx.Clear();
        _tele?.Destroy();
        _net?.Destroy();
        _shield?.Destroy();
        foreach (var p in _pieces) if (p.Mesh != null) Destroy(p.Mesh);
        if (_hazeMaterial != null) Destroy(_hazeMaterial);
        if (_hazeMesh != null) Destroy(_hazeMesh);
        if (_shapes != null) Destroy(_shapes.gameObject);
    }

    /// <summary>
    /// DefaultExecutionOrder(100) places this after scripts at the default order, so the simulation
    /// view for the frame is already set.
    /// </summary>
    private void LateUpdate()
    {
        Draw();
    }

    private void Draw()
    {
        // Does nothing before Bind or after Discard.
        if (_loop == null || _discarded) return;
        var dt = Time.deltaTime;

        if (_dead)
        {
            DrawDeath(dt);
            return;
        }

        var world = _loop.EventWorld;
        var state = world.Boss;
        var enemy = world.FindEnemy(EnemyId);

        // The boss is absent or now belongs to another enemy, so every read is hidden and the
        // emissive parts go dark, while this view stays alive.
        if (enemy == null || state == null || state.EnemyId != EnemyId)
        {
            _attackVfx.Clear();
            _tele.Clear();
            _net.Clear();
            if (_haze != null) _haze.SetActive(false);
            HideAnvils();
            BackPlates(0f, 0f);
            PlateHeat(false, dt);
            Light(_furnace, 0f);
            Light(_hammerHead, 0f);
            if (_enemy != null) _enemy.Dazed = false;
            return;
        }

        var tick = world.Tick;
        // A fractional tick between simulation ticks, so clocks and countdowns move smoothly
        // between ticks.
        var fine = _loop.WarningTick;
        var tier = WardenRules.BossTier(state.Encounter);
        Remember(world);

        var ai = state.Ai;
        var id = ai.State;
        var phase = StateClock.Phase(in ai, fine);
        var since = StateClock.Since(in ai, fine);
        var seconds = fine * (float)Tuning.TickSeconds;

        // Turn toward the walk facing; an anvil release snaps to it at once.
        var before = transform.eulerAngles.y;
        // During AnvilToss a rise in the mark count means an anvil just flew; the body then snaps
        // to face it instead of turning. For example, marks going 0 to 1 snap once, and the next
        // frame turns normally again.
        var walk = WalkFacing(state, enemy, id);
        var releaseCount = id.Attack == AiAttack.AnvilToss
            ? state.Marks.Count
            : 0;
        var released = releaseCount > _anvilReleaseCount;
        _anvilReleaseCount = releaseCount;
        var target = ViewMotion.Facing(walk, transform.rotation);
        // Turn speed is 30 in the Turn stage and 14 otherwise, passed to ViewMotion.Turn with dt.
        transform.rotation = released
            ? target
            : ViewMotion.Turn(transform.rotation, target,
                id.Stage == AiStage.Turn ? 30f : 14f, dt);
        // Degrees turned this frame. Stride uses it so turning on the spot still moves the feet.
        var turned = Mathf.Abs(Mathf.DeltaAngle(before, transform.eulerAngles.y));

        var staggered = id.Stage == AiStage.Staggered;
        var inRift = state.InRift;
        var holding = id.Attack == AiAttack.GreatForging
            && id.Stage == AiStage.Fuse;
        var throbbing = Overheating(id);

        // On the first draw the sink, plate heat and pulse count are taken from the simulation, so
        // joining mid-fight does not animate up from zero.
        if (!_settled)
        {
            // First draw: the body opens where the simulation is.
            _settled = true;
            _sunk = SettledSink(id, since, inRift, state.OpeningIntro);
            _plateHeat = throbbing ? Mathf.Clamp01(since / PlateHeatInSeconds) : 0f;
            _pulses = holding && tick > ai.StateStartTick ? 1 : 0;
        }

        // The step is dt over the full duration, so a complete sink takes SinkSeconds and a
        // complete rise takes the emerge time.
        _sunk = Mathf.MoveTowards(_sunk, inRift ? 1f : 0f,
            dt / (inRift ? SinkSeconds : (float)Tuning.BossEmergeSeconds));

        if (_enemy != null) _enemy.Dazed = staggered;
        Edges(state, enemy, staggered, inRift);

        var winding = ForgeLook.Winding(id);
        // Outside a wind-up the telegraph progress is 1.
        var drawn = winding ? phase : 1f;
        // Fresh also covers one wind-up directly replacing another, which shows as a change of
        // start tick without winding ever going false.
        var fresh = winding && (!_wasWinding || ai.StateStartTick != _windStart);

        // The previous wind-up has ended or been replaced. It counts as landed only if the state
        // now shows that attack or a follow-up stage; otherwise it was cut short and plays
        // nothing.
        if (_wasWinding && (!winding || fresh) && Struck(id, _windAttack))
            Resolved(enemy, state, tier);

        if (winding)
        {
            if (fresh)
            {
                if (!_loop.OwnsSimulation)
                    OnTelegraphStarted(); // session edges that do not travel as events (practice)
                _windStart = ai.StateStartTick;
                _clipStarted = false;
                // The carry blend starts from the current smoothed pose, but only if a pose
                // already exists.
                _carryFrom = _pose;
                _carrySet = _poseSeeded;
            }
            _windAttack = AiAttacks.ToBoss(id.Attack);
            _windFacing = state.Facing;
        }
        else
        {
            _clipStarted = false;
        }
        _wasWinding = winding;

        // The attack clip starts a fixed lead before the wind-up ends.
        if (winding && !_clipStarted
            && (ai.StateEndTick - fine) * (float)Tuning.TickSeconds <= 0.28f)
        {
            _clipStarted = true;
            if (_enemy != null && ClipAttack(_windAttack)) _enemy.PlayAttack();
        }

        var inputs = new ForgeLook.Inputs
        {
            State = id, Phase = phase, Since = since,
            StompBeat = StompBeat(world, fine), Tier = tier,
            Floor = state.Floor, Time = seconds,
        };
        var pose = ForgeLook.Pose(in inputs);
        // A value of 0 or more means the intro is playing. The intro pose then replaces the state
        // pose entirely.
        var intro = ForgeLook.IntroSince(in ai, state.OpeningIntro, fine);
        var emerging = intro >= 0f;

        if (emerging)
        {
            pose = ForgeLook.IntroPose(intro, seconds);
            IntroBeats(state, enemy, intro);
        }
        else
        {
            // During a wind-up the pose blends over from where the hammer was, instead of jumping
            // to the wind-up's first frame.
            if (winding && _carrySet) pose = ForgeLook.Carry(_carryFrom, pose, since);
            var pivot = StateClock.TurnPivot(in ai, fine);
            if (pivot > 0f)
                ForgeLook.TurnPose(ref pose, TurnSide(world, state, enemy, in ai), pivot);
        }

        // The exhaust level comes from the seconds left in the state; kick is timed from one tick
        // after the state's start.
        var exhaust = ForgeLook.ExhaustPulseLevel(id, phase, (ai.StateEndTick - fine) * (float)Tuning.TickSeconds);
        var vent = Mathf.Max(VentLevel(in ai, fine), exhaust);
        var pulseTell = ForgeLook.ExhaustPulseTell(id);
        var pulsing = ForgeLook.ExhaustPulsing(id);
        var windSeconds = (float)((SimScalar)(ai.StateEndTick - ai.StateStartTick) * Tuning.TickSeconds);
        var jolt = pulseTell ? ForgeLook.ShudderJolt(phase, windSeconds) : 0f;
        var kick = pulsing
            ? ForgeLook.ReleaseKick((fine - 1f - ai.StateStartTick) * (float)Tuning.TickSeconds)
            : 0f;
        // None of these pose offsets apply while staggered, so the stagger pose stays unmodified.
        if (vent > 0f && !staggered)
        {
            pose.Lean += 14f * vent;
            pose.Crouch += 0.2f * vent;
            pose.Chest = Mathf.Max(pose.Chest, 1.3f + 0.4f * vent);
        }

        if (pulseTell && !staggered)
        {
            pose.Crouch += 0.25f * exhaust + 0.15f * jolt;
            pose.Chest = Mathf.Max(pose.Chest, 1.5f + 0.9f * exhaust + 0.5f * jolt);
            pose.Swell *= 1f + 0.035f * exhaust + 0.03f * jolt;
        }

        if (pulsing && !staggered)
        {
            pose.Lean -= 22f * kick;
            pose.Chest = Mathf.Max(pose.Chest, 1.2f + 1.4f * kick);
            pose.Swell *= 1f + 0.06f * kick;
        }

        // Exact poses, the first pose and the intro are taken as they are; everything else eases
        // in.
        if (!_poseSeeded || ForgeLook.IsExact(in inputs) || emerging)
        {
            _pose = pose;
            _poseSeeded = true;
        }
        else
        {
            // The ease is frame-rate independent. At 60 fps, dt ≈ 0.0167 and ease ≈ 1 − e^−0.15 ≈
            // 0.14 per frame. Hop uses rate 24 for about 0.33, so it follows more tightly.
            var ease = 1f - Mathf.Exp(-9f * dt);
            _pose.Grip = Vector3.Lerp(_pose.Grip, pose.Grip, ease);
            // Normalized after Slerp so the hammer direction stays unit length for PlaceHammer.
            _pose.Dir = Vector3.Slerp(_pose.Dir, pose.Dir, ease).normalized;
            _pose.Glow = Mathf.Lerp(_pose.Glow, pose.Glow, ease);
            _pose.Hop = Mathf.Lerp(_pose.Hop, pose.Hop, 1f - Mathf.Exp(-24f * dt));
            _pose.Chest = Mathf.Lerp(_pose.Chest, pose.Chest, ease);
            _pose.Swell = Mathf.Lerp(_pose.Swell, pose.Swell, ease);
            _pose.Lean = Mathf.Lerp(_pose.Lean, pose.Lean, ease);
            _pose.Twist = Mathf.Lerp(_pose.Twist, pose.Twist, ease);
            _pose.Crouch = Mathf.Lerp(_pose.Crouch, pose.Crouch, ease);
            _pose.Lift = Mathf.Lerp(_pose.Lift, pose.Lift, ease);
            _pose.Across = Mathf.Lerp(_pose.Across, pose.Across, ease);
            _pose.Left = Vector3.Lerp(_pose.Left, pose.Left, ease);
            _pose.LeftOn = Mathf.Lerp(_pose.LeftOn, pose.LeftOn, ease);
        }

        // The larger of the smoothed rift sink and the intro's own sink. At drop 1 the body is 6.8
        // units below its hop height.
        var drop = Mathf.Max(Mathf.SmoothStep(0f, 1f, _sunk), emerging ? ForgeLook.IntroSunk(intro) : 0f);
        var body = transform.position;
        var x = body.x;
        var z = body.z;
        body.y = _pose.Hop - drop * 6.8f;
        // The shudder moves the transform only. floor keeps the unshaken x and z, so footfalls and
        // the gait read the true position.
        if (pulseTell && !staggered)
        {
            // horizontal only; the floor the feet read is left unshaken
            var shudder = ForgeLook.ShudderOffset(exhaust, jolt, seconds);
            body.x += shudder.x;
            body.z += shudder.y;
        }
        transform.position = body;
        // Presence is the exposed complement of drop: 1 standing, 0 fully sunk.
        Presence = 1f - drop;

        if (_model != null) _model.localScale = _baseScale * _pose.Swell;

        var floor = new Vector3(x, 0f, z);
        // held and quiet are passed to the gait. Slew adds three quarters of the turn angle in
        // radians as extra distance; for example, 10° turned adds about 0.13.
        var held = inRift || emerging || staggered || Planted(id);
        var quiet = held || ForgeLook.PoseAttack(in inputs) != default;
        var slew = id.Stage == AiStage.Turn
            ? turned * Mathf.Deg2Rad * 0.75f
            : 0f;
        Stride(floor, dt, held, quiet, slew);
        // Embers and chimneys run while less than half sunk.
        SetEmbers(drop < 0.5f);

        PoseBody(_pose.Lean, _pose.Crouch);
        PlaceHammer(drop);
        Furnace(drop);
        DrawShadow(enemy, drop);

        Anvils(world, state, id, winding, drawn, fine);

        _live.Clear();
        // The interpolated body position anchors every telegraph, so reads move smoothly between
        // ticks.
        var centre = _loop.Interpolated(enemy.Id, enemy.Position);
        _rims.Clear();
        var progress = drawn;
        // Seconds left in the wind-up, used for the countdown and the final spark burst; 1 when
        // not winding.
        var left = winding
            ? (ai.StateEndTick - fine) * (float)Tuning.TickSeconds : 1f;
        // In the rift no shapes are described. The telegraph call below still runs with an empty
        // list.
        if (!inRift)
        {
            if (winding)
            {
                Describe(state, _windAttack, centre, tier, _live);
            }
            else if (pulseTell)
            {
                ExhaustTell(state, centre, phase, in ai, fine, _live, ref progress, ref left);
            }

            // Landing and HammerChain run after the wind-up description and may replace or raise
            // its progress and seconds left.
            if (!winding || id.Attack == AiAttack.AnvilToss)
                Landing(world, state, id, fine, _live, ref progress, ref left);

            HammerChain(world, id, fine, _live, ref progress);
        }

        if (_live.Count > 0)
            RimSparks(progress, left, dt);

        // The attack enum's value is passed as an integer id for the telegraphs.
        _tele.Telegraph(_live, EnemyLook.TelegraphColour, progress, left,
            _cancelSeen && !winding, (int)id.Attack);
        // Paint calls must fall between BeginPaint and EndPaint. PaintLive, PulsePaint and the
        // vent shield paint inside this window.
        _tele.BeginPaint();
        PaintLive(state, id, enemy, centre, winding, drawn, fine);
        if (!inRift)
            PulsePaint(state, centre, pulseTell, pulsing, phase, exhaust, jolt, kick, in ai, fine);
        _shield.Step(state.BackConeOnly, centre, state.Facing, dt);
        StuckCue(id);
        _tele.EndPaint();

        // Crack fire follows the Bursting stage's phase and is 0 otherwise.
        var fire = id.Attack == AiAttack.GreatForging && id.Stage == AiStage.Bursting
            ? phase : 0f;

        // The flash value reaches 1 at 0.45 s after the last blast.
        _net.Draw(world, fine, fire, (Time.time - _flashAt) / 0.45f, holding, dt);
        CrackTips(dt);
        Inhale(state, id, winding, drawn, dt);
        // The pulse count resets outside the Fuse hold, so the next hold's first blast gets the
        // full burst again.
        if (!holding) _pulses = 0;
        Detonate(enemy);
        if (holding) Burn(world, dt);
        // Plates and jets follow the overheat vent or the exhaust level, whichever is higher.
        Vent(throbbing || exhaust > 0f, Mathf.Max(VentLevel(in ai, fine), exhaust), fine, dt);
        if (pulseTell && !staggered) ShudderLeaks(exhaust, jolt, dt);
        if (pulsing) PulseFront(state, centre, in ai, fine, dt);
        PulseHaze(state, centre, pulsing && !inRift, in ai, fine);
    }

    /// <summary>
    /// The hammer is stuck while the slam's Active stage holds. This drives the drip and its
    /// placement.
    /// </summary>
    private static bool Stuck(StateId id)
        => id.Attack == AiAttack.HammerSlam && id.Stage == AiStage.Active;

    /// <summary>
    /// Counts as landed when the state shows the same attack, or any follow-up stage of another
    /// attack.
    /// </summary>
    private static bool Struck(StateId now, BossAttack wound)
        => wound != BossAttack.None && (now.Attack == AiAttacks.Of(wound) || FollowUp(now));

    /// <summary>
    /// Turn or Recovery of any attack except Overheat and GreatForging counts as the follow-up of a
    /// landed strike.
    /// </summary>
    private static bool FollowUp(StateId now)
        => now.Attack != AiAttack.None && now.Attack != AiAttack.Overheat
           && now.Attack != AiAttack.GreatForging
           && (now.Stage == AiStage.Turn || now.Stage == AiStage.Recovery);

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, there are three cases: an active slam, any
    /// GreatForging stage but Chase, or overheating. Each keeps the feet planted.
    /// </summary>
    private static bool Planted(StateId id)
        => id.Attack == AiAttack.HammerSlam && id.Stage == AiStage.Active
           || id.Attack == AiAttack.GreatForging && id.Stage != AiStage.Chase
           || Overheating(id);

    // The walk's own facing. During the fire-across telegraph the body faces the spot
    // ahead of its seat, unless it already stands on it.
    private static Vec2 WalkFacing(BossState state, Conflux.Sim.EnemyState body, StateId id)
    {
        // Only GreatForging's Chase faces a point; every other state uses the simulation's facing.
        if (id.Attack != AiAttack.GreatForging || id.Stage != AiStage.Chase)
            return state.Facing;
        var toSeat = new Vec2(state.Seat.X, state.Seat.Y + Tuning.HammerSlamAhead) - body.Position;
        // Below a small squared distance the body is already on the spot, and the boss facing is
        // kept instead of normalizing a near-zero vector.
        return toSeat.LengthSquared > SimScalar.FromRaw(429496L)
            ? toSeat.Normalized()
            : state.Facing;
    }

    private float TurnSide(SimWorld world, BossState state, Conflux.Sim.EnemyState body, in AiState ai)
    {
        // Computed once per turn state, so the side does not flip while the body swings past the
        // target.
        if (ai.StateStartTick == _turnStart) return _turnSide;
        _turnStart = ai.StateStartTick;
        var target = world.FindPlayer(state.TargetId);
        // No target or a near-zero facing defaults to side 1.
        if (target == null || state.Facing.LengthSquared < SimScalar.FromRaw(4294L)) return _turnSide = 1f;
        var facing = ViewMotion.Facing(state.Facing, transform.rotation).eulerAngles.y;
        var toward = ViewMotion.Facing(target.Position - body.Position, transform.rotation).eulerAngles.y;
        // Positive when the target lies clockwise in yaw from the facing, which gives 1; otherwise
        // -1.
        return _turnSide = Mathf.DeltaAngle(facing, toward) >= 0f ? 1f : -1f;
    }

    private static bool Overheating(StateId id)
        => id.Attack == AiAttack.Overheat && id.Stage == AiStage.Stand;

    /// <summary>How far sunk the body opens: dying, in the rift, or mid-emergence.</summary>
    private static float SettledSink(StateId id, float since, bool inRift, bool opening)
    {
        // A death already underway opens partly sunk. For example, halfway through SinkSeconds
        // gives 0.5.
        if (id.Stage == AiStage.Dead) return Mathf.Clamp01(since / SinkSeconds);
        if (inRift) return 1f;
        // Mid-emergence outside the opening intro starts where the rise has reached; the opening
        // intro has its own sink.
        if (id.Stage == AiStage.Emerging && !opening)
            return 1f - Mathf.Clamp01(since / (float)Tuning.BossEmergeSeconds);
        return 0f;
    }

    /// <summary>
    /// Records every forge hazard the first time it is seen, and forgets it some
    /// ticks after it has gone live (or, for a crack, ended).
    /// </summary>
    private void Remember(SimWorld world)
    {
        // Only the four forge hazard kinds are recorded, each once, when first seen.
        foreach (var hazard in world.Hazards)
        {
            if (hazard.Kind == HazardKind.StompArea || hazard.Kind == HazardKind.AnvilCrush
                || hazard.Kind == HazardKind.DormantCrack
                || hazard.Kind == HazardKind.HammerCircle)
            {
                if (!_seen.ContainsKey(hazard.Id))
                {
                    var seen = new Seen
                    {
                        Kind = hazard.Kind,
                        From = hazard.Position, To = hazard.SegmentEnd,
                        Radius = (float)hazard.Radius,
                        LiveTick = hazard.LiveTick,
                        ForgetTick = (hazard.Kind == HazardKind.DormantCrack
                            ? System.Math.Max(hazard.LiveTick, hazard.EndTick) : hazard.LiveTick) + 30,
                    };
                    if (hazard.Kind == HazardKind.AnvilCrush)
                    {
                        // An anvil starts its flight from the held copy when visible, keeping its
                        // rotation; otherwise from 5.5 units above the body.
                        var held = _held != null && _held.gameObject.activeSelf;
                        seen.Launch = held ? _held.position
                            : transform.position + Vector3.up * 5.5f;
                        seen.HasLaunchTurn = held;
                        seen.LaunchTurn = held ? _held.rotation : Quaternion.identity;
                    }
                    _seen[hazard.Id] = seen;
                }
            }
        }
        // Ids are collected first, because removing entries during the enumeration is not allowed.
        _gone.Clear();
        foreach (var kv in _seen)
            if (world.Tick > kv.Value.ForgetTick) _gone.Add(kv.Key);
        foreach (var key in _gone) _seen.Remove(key);
    }

    /// <summary>
    /// How far the latest stomp has gathered, from its hazard; -1 when there is none.
    /// </summary>
    private static float StompBeat(SimWorld world, float fine)
    {
        var beat = -1f;
        // Each stomp gathers over one stomp interval before its live tick. For example, window 20,
        // live tick 100, fine 90: opened is 80 and the beat is 0.5.
        var window = Tuning.Ticks(Tuning.StompInterval);
        foreach (var hazard in world.Hazards)
        {
            if (hazard.Kind != HazardKind.StompArea) continue;
            var opened = hazard.LiveTick - window;
            // The most advanced stomp wins. The Max(1, window) keeps a zero window from dividing
            // by zero.
            beat = Mathf.Max(beat, Mathf.Clamp01((fine - opened) / Mathf.Max(1, window)));
        }
        return beat;
    }

    private void CrackTips(float dt) => Tips(_net.Tips, dt);

    /// <summary>A few sparks off each crack tip, each frame.</summary>
    private void Tips(IReadOnlyList<Vector3> tips, float dt)
    {
        if (_rimSparks == null || tips.Count == 0) return;
        var emit = new ParticleSystem.EmitParams();
        for (var i = 0; i < tips.Count; i++)
        {
            // Floor of 22·dt plus a random value averages about 22 sparks per second per tip,
            // capped at 3 per frame.
            var n = Mathf.Min(3, Mathf.FloorToInt(22f * dt + UnityEngine.Random.value));
            for (var k = 0; k < n; ++k)
            {
                emit.position = tips[i] + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), 0.09f, UnityEngine.Random.Range(-0.15f, 0.15f));
                emit.velocity = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(1f, 2.4f), UnityEngine.Random.Range(-0.6f, 0.6f));
                _rimSparks.Emit(emit, 1);
            }
        }
    }

    /// <summary>
    /// Attacks that trigger the enemy's attack clip near the end of the wind-up. AnvilToss, Stomp
    /// and SlagPour do not.
    /// </summary>
    private static bool ClipAttack(BossAttack attack) => attack switch
    {
        BossAttack.HammerSlam or BossAttack.ForgeSweep or BossAttack.GreatForging => true,
        BossAttack.FurnaceVent => true,
        _ => false,
    };

    /// <summary>
    /// A wound-up strike resolved: its shake, impact and burst, aimed by the facing
    /// recorded during the wind-up.
    /// </summary>
    private void Resolved(Conflux.Sim.EnemyState body, BossState state, int tier)
    {
        // Position comes from the simulation body, facing from the wind-up, so a late turn does
        // not skew the burst.
        Vec2 at = body.Position;
        var facing = _windFacing;
        switch (_windAttack)
        {
            case BossAttack.HammerSlam:
            case BossAttack.GreatForging:
            {
                var power = _windAttack == BossAttack.GreatForging;
                // GreatForging strikes at its first mark when there is one, otherwise at the
                // default impact point ahead; the slam uses its own impact point.
                var strike = !power
                    ? ForgeLook.HammerImpact(at, facing)
                    : state.Marks.Count > 0 ? state.Marks[0] : ForgeLook.Impact(at, facing);
                _onImpact?.Invoke(strike, FeedbackRules.ShakeTier.None, 1f);
                _onShake?.Invoke(strike, ForgeLook.ShakeOf(
                    power ? AiAttack.GreatForging : AiAttack.HammerSlam));
                Play(_slamFx, strike, facing, power ? 1.2f : 1f, 0f);
                break;
            }
            case BossAttack.ForgeSweep:
                _onShake?.Invoke(at, ForgeLook.ShakeOf(AiAttack.ForgeSweep));
                var sweep = Play(_sweepFx, at, facing, 1f, 0f);
                // The sweep effect is reshaped to this tier's reach and arc after spawning.
                if (sweep != null)
                    FitSweep(sweep,
                        (float)Tuning.Tier(Tuning.ForgeSweepReachTier, tier),
                        (float)Tuning.Tier(Tuning.ForgeSweepDegreesTier, tier));
                break;
            case BossAttack.FurnaceVent:
                _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 1f);
                _onShake?.Invoke(at, ForgeLook.ShakeOf(AiAttack.FurnaceVent));
                // Scaled by this tier's vent radius divided by a fixed sim scalar.
                Play(_ventFx, at, facing, (float)(Tuning.Tier(Tuning.VentRadiusTier, tier) / SimScalar.FromRaw(30064771072L)), 0f);
                break;
        }
    }

    /// <summary>
    /// Fits the sweep effect's circle emitters to the sweep's reach and arc.
    /// </summary>
    private static void FitSweep(OneShotEffect played, float reach, float degrees)
    {
        foreach (var system in played.GetComponentsInChildren<ParticleSystem>(true))
        {
            var shape = system.shape;
            // Only circle emitters are refit; other shapes in the effect keep their authored
            // layout.
            if (shape.shapeType != ParticleSystemShapeType.Circle) continue;
            var tracer = system.name == "Sparks";
            shape.arc = degrees;
            // Centres the arc on the effect's forward axis. For example, 120° gives rotation 30,
            // so the arc runs from 30° to 150° around 90°.
            shape.rotation = new Vector3(0f, 0f, 90f - degrees * 0.5f);
            // The emitter named Sparks sits slightly inside and in a thinner band than the other
            // circle emitters.
            shape.radius = reach * (tracer ? 0.82f : 0.86f);
            shape.radiusThickness = tracer ? 0.55f : 0.86f;
            var emission = system.emission;
            if (emission.burstCount > 0)
            {
                var burst = emission.GetBurst(0);
                // The burst scales with arc and reach. For example, a base of 30 at 120° and reach
                // 10 gives 30 × 0.667 × 2 = 40.
                burst.count = new ParticleSystem.MinMaxCurve(
                    burst.count.constant * (degrees / 180f) * (reach / StompFxRadius));
                emission.SetBurst(0, burst);
            }
            // The restart makes the new shape and count take effect on this play.
            system.Clear();
            system.Play();
        }
    }

    /// <summary>A burst where it lands, turned with the facing it landed on.</summary>
    private OneShotEffect Play(OneShotEffect effect, Vec2 at, Vec2 facing, float scale, float height = 0f)
    {
        // A missing effect gives null, so callers must null-check before using the instance.
        if (effect == null) return null;
        var dir = SimSpace.ToWorld(facing, 0f);
        // A near-zero facing gets the identity rotation instead of LookRotation on a zero vector.
        var rot = dir.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : Quaternion.identity;
        var instance = Instantiate(effect, SimSpace.ToWorld(at, 0.04f + height), rot);
        // Instances spawned after death are not owned, so the attack-effect clear does not remove
        // the death bursts.
        if (!_dead) _attackVfx.Own(instance.gameObject);
        instance.transform.localScale = Vector3.one * scale;
        return instance;
    }

    /// <summary>
    /// The introduction's beats: the emergence burst, the impact, and the slam. Beats
    /// already well past when the intro is first seen are skipped.
    /// </summary>
    private void IntroBeats(BossState state, Conflux.Sim.EnemyState body, float since)
    {
        // On first sight, beats more than 0.25 s past are skipped. For example, seen at emerge +
        // 0.5 s, the burst and impact are both skipped.
        if (_introBeat < 0)
        {
            _introBeat = 0;
            while (_introBeat < IntroBeatAt.Length
                   && since > IntroBeatAt[_introBeat] + IntroBeatLate)
                _introBeat++;
        }

        // Plays every beat reached this frame in order. A beat reached late after a hitch is
        // consumed without playing.
        while (_introBeat < IntroBeatAt.Length && since >= IntroBeatAt[_introBeat])
        {
            var late = since > IntroBeatAt[_introBeat] + IntroBeatLate;
            var beat = _introBeat++;
            if (late) continue;
            switch (beat)
            {
                case 0:
                    // The emergence burst plays at the boss seat, not the body.
                    Play(_burstFx, state.Seat, state.Facing, 1f);
                    break;
                case 1:
                    _onImpact?.Invoke(body.Position, FeedbackRules.ShakeTier.None, 1f);
                    break;
                default:
                    var at = ForgeLook.Impact(body.Position, state.Facing);
                    _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 1f);
                    _onShake?.Invoke(at, FeedbackRules.ShakeTier.Heavy);
                    Play(_slamFx, at, state.Facing, 1.2f, 0f);
                    Play(_burstFx, body.Position, state.Facing, 0.8f);
                    _hitAt = Time.time;
                    break;
            }
        }
    }

    /// <summary>
    /// Phase changes and rift crossings, detected by comparing with the last frame,
    /// plus the smoke, chimneys and drip that follow the state.
    /// </summary>
    private void Edges(BossState state, Conflux.Sim.EnemyState body, bool staggered, bool inRift)
    {
        // The first call only records phase, rift and stagger, so joining mid-fight fires no
        // burst.
        if (!_phaseSeeded)
        {
            _phaseSeeded = true;
            _phaseSeen = state.Phase;
            _wasInRift = inRift;
            _wasStaggered = staggered;
            return;
        }
        if (state.Phase != _phaseSeen)
        {
            _phaseSeen = state.Phase;
            Play(_burstFx, body.Position, state.Facing, 1f);
        }
        if (inRift != _wasInRift)
        {
            _wasInRift = inRift;
            // Entering the rift bursts at the body; leaving bursts at the seat, scaled 0.7 and
            // 0.9.
            Play(_burstFx, inRift ? body.Position : state.Seat, state.Facing, inRift ? 0.7f : 0.9f);
        }
        _wasStaggered = staggered;

        if (_ventSmoke != null)
            foreach (var system in _ventSmoke) Switch(system, staggered);
        if (_chimneys != null)
            foreach (var s in _chimneys) Switch(s, !staggered && !inRift);
        Switch(_drip, Stuck(state.Ai.State));
    }

    /// <summary>
    /// Advances the gait by how far the body moved and raises the footfalls.
    /// </summary>
    private void Stride(Vector3 floor, float dt, bool held, bool quietFeet, float extra = 0f)
    {
        // Distance the floor point moved since last frame plus the turning slew.
        var moved = (_hadFloor ? Vector3.Distance(floor, _lastFloor) : 0f) + extra;
        _lastFloor = floor;
        _hadFloor = true;

        var step = _gait.Frame(moved, dt, held, quietFeet, out var phase);
        // Feet positions are looked up only when the step reports movement; otherwise both
        // footfalls use the body's floor point.
        var planted = ForgeFootfalls.Moves(step);
        ForgeFootfalls.Raise(step,
            planted ? FootAt(true, floor) : floor,
            planted ? FootAt(false, floor) : floor, phase);
    }

    /// <summary>A foot's position on the floor.</summary>
    private Vector3 FootAt(bool right, Vector3 floor)
    {
        // Without a rig the foot is the body's floor point.
        if (_rig == null) return floor;
        var ankle = _rig.Bone(right ? "Foot.R" : "Foot.L").position;
        return new Vector3(ankle.x, 0f, ankle.z);
    }

    /// <summary>
    /// Poses the rig from the frame's numbers and the gait.
    /// </summary>
    private void PoseBody(float lean, float crouch)
    {
        if (_rig == null) return;
        var body = new ColossusRig.Body();
        body.Lean = lean;
        body.Twist = _pose.Twist;
        body.Crouch = crouch;
        body.Phase = _gait.Phase;
        body.Walk = _gait.Walk;
        body.Stride = ForgeLook.StrideLength;
        body.LiftRight = _pose.Lift;
        body.HoldRight = _gait.HoldRight;
        body.HoldLeft = _gait.HoldLeft;
        // Legs spread with crouch, reaching 0.25 at crouch 0.8 and above. For example, crouch 0.4
        // gives 0.125.
        body.Spread = IntroBeatLate * Mathf.Clamp01(crouch / 0.8f);
        _rig.Pose(in body);
    }

    /// <summary>
    /// Places the hammer in the right hand from the pose, in the body's frame, and
    /// undoes the body's scale on it. Hidden while the body is sunk.
    /// </summary>
    private void PlaceHammer(float sunk)
    {
        if (_hammer == null) return;
        // Above 97% sunk the hammer is hidden and nothing else here runs, including its glow and
        // trail.
        if (sunk > 0.97f) { _hammer.gameObject.SetActive(false); return; }
        _hammer.gameObject.SetActive(true);

        // Pose offsets are in a yaw-only frame, so lean and tilt of the body do not swing the
        // grip.
        var yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        var scale = Mathf.Max(0.01f, transform.localScale.x);
        var grip = transform.position + yaw * _pose.Grip;
        var dir = (yaw * _pose.Dir).normalized;
        if (_rig != null)
        {
            // The right-arm reach may move the grip to where the hand can get, and the left hand
            // is then fitted to that result.
            grip = _rig.Reach(true, grip, yaw * new Vector3(1f, -0.5f, -0.6f), dir);
            Grip(grip, dir, yaw);
        }
        // The hammer's up is straight down projected off the haft. A nearly vertical haft falls
        // back to the body's forward.
        var up = Vector3.ProjectOnPlane(Vector3.down, dir);
        if (up.sqrMagnitude < 0.001f) up = yaw * Vector3.forward;
        if (_pose.Across > 1e-3f)
        {
            var across = Vector3.ProjectOnPlane(yaw * Vector3.right, dir);
            if (across.sqrMagnitude > 1e-4f)
            {
                across.Normalize();
                up.Normalize();
                // Flipped to the same side as up, so the slerp toward across never swings the head
                // through a half turn.
                if (Vector3.Dot(across, up) < 0f) across = -across;
                up = Vector3.Slerp(up, across, Mathf.Clamp01(_pose.Across));
            }
        }
        _hammer.SetPositionAndRotation(grip, ColossusRig.Frame(dir, up));
        // Divides out this transform's x scale, with a 0.01 floor, so the hammer keeps its size
        // while the body swells.
        _hammer.localScale = Vector3.one / scale;
        Light(_hammerHead, _pose.Glow);
        Trail(_pose.Glow);
    }

    /// <summary>
    /// The left hand answering the grip: it takes the first point along the haft the
    /// arm can reach, eases between that and a hanging rest, and follows the pose's
    /// own left-hand target when the pose asks for it.
    /// </summary>
    private void Grip(Vector3 pommel, Vector3 direction, Quaternion yaw)
    {
        // Uses 97% of the arm length so a grip point is not taken at the very limit.
        var reach = _rig.ArmReach * 0.97f;
        var shoulder = _rig.Shoulder(false);

        var pick = -1f;
        foreach (var along in LeftGrips)
        {
            if ((pommel + direction * along - shoulder).magnitude <= reach)
            {
                pick = along;
                break;
            }
        }

        // The first grip snaps the hold, so the hand does not ease in at spawn.
        if (!_gripSettled)
        {
            _gripSettled = true;
            _leftHold = pick >= 0f ? 1f : 0f;
        }
        // Moves 4 per second, so grabbing or letting go of the haft takes 0.25 s.
        _leftHold = Mathf.MoveTowards(_leftHold, pick >= 0f ? 1f : 0f, Time.deltaTime * 4f);
        if (pick >= 0f) _leftAlong = pick;

        // The hanging rest, below and beside the shoulder, swinging forward and back with the
        // gait.
        var settled = shoulder + yaw * new Vector3(
            -0.35f, -2.75f, 0.45f - 0.5f * _gait.Walk * Mathf.Sin(_gait.Phase * Mathf.PI * 2f));
        var rest = pommel + direction * _leftAlong;
        var blend = Mathf.SmoothStep(0f, 1f, _leftHold);
        var point = Vector3.Lerp(settled, rest, blend);
        var face = Vector3.Slerp(yaw * Vector3.down, direction, blend);

        // When the pose asks for its own left-hand point, that point and a palm-up facing override
        // the haft grip in proportion.
        var on = Mathf.Clamp01(_pose.LeftOn);
        if (on > 1e-3f)
        {
            point = Vector3.Lerp(point, transform.position + yaw * _pose.Left, on);
            face = Vector3.Slerp(face, yaw * Vector3.up, on);
        }
        _rig.Reach(false, point, yaw * new Vector3(-1f, -0.5f, -0.6f), face);
    }

    /// <summary>Embers and shimmer off the hammer head, by its glow.</summary>
    private void Trail(float glow)
    {
        // Maps hammer glow 0.6 to 1.5 onto 0 to 1. For example, glow 1.05 gives 0.5, which is 35
        // embers and 9 shimmer per second.
        var t = Mathf.Clamp01((glow - 0.6f) / 0.9f);
        SetRate(_headEmbers, 70f * t);
        SetRate(_shimmer, 18f * t);
    }

    private static void SetRate(ParticleSystem system, float rate)
    {
        if (system == null) return;
        var emission = system.emission;
        emission.rateOverTimeMultiplier = rate;
    }

    private void Furnace(float sunk)
    {
        var hit = FeedbackRules.BossFlare(Time.time - _hitAt, 0.18f);
        var burst = FeedbackRules.FlashAmount(Time.time - _burstAt, 0.18f);
        // The hit flare or burst flash, whichever is larger, adds up to 0.6 to the chest glow;
        // sinking dims it to nothing.
        var chest = Mathf.Max(0f, _pose.Chest + 0.6f * Mathf.Max(hit, burst)) * (1f - sunk);

        Light(_furnace, chest);
        // Base heat 0.25 plus 0.45 per unit of chest glow.
        Heat(_furnace, IntroBeatLate + 0.45f * chest);
        Heat(_hammerHead, 0.3f * _pose.Glow);
        Glow(chest, _pose.Glow, sunk);
    }

    private void Heat(Renderer[] renderers, float heat)
    {
        if (renderers == null) return;
        foreach (var r in renderers)
        {
            if (r == null) continue;
            r.GetPropertyBlock(_block);
            _block.SetFloat(HeatId, heat);
            r.SetPropertyBlock(_block);
        }
    }

    /// <summary>Embers and chimneys go while the body is sunk.</summary>
    private void SetEmbers(bool on)
    {
        Switch(_embers, on);
        if (_chimneys != null)
            foreach (var s in _chimneys) Switch(s, on);
    }

    private static void Switch(ParticleSystem system, bool on)
    {
        if (system == null) return;
        var emission = system.emission;
        // Writes only on a change, so the emission module is not touched every frame.
        if (emission.enabled != on) emission.enabled = on;
    }

    private void Light(Renderer[] renderers, float strength)
    {
        if (renderers == null) return;
        foreach (var r in renderers) Light(r, strength);
    }

    private void Light(Renderer renderer, float strength)
    {
        if (renderer == null) return;
        const float boost = 1.3f;
        // Strength below 0.1 is black. Strength 1.1 gives t = 1 and emission about (1.3, 1.07,
        // 0.81).
        var t = Mathf.Max(0f, strength - 0.1f);
        renderer.GetPropertyBlock(_block);
        _block.SetColor(EmissionColorId, new Color(boost * t, boost * 0.82f * t, boost * 0.62f * t, 1f));
        renderer.SetPropertyBlock(_block);
    }

    private void DrawShadow(Conflux.Sim.EnemyState body, float sunk)
    {
        // Two rings under the body, shrinking as it rises and fading as it sinks.
        var fade = 1f - sunk;
        // Height above the floor, clamped to 0..1, so only the first unit of hop shrinks the
        // rings.
        var lift = Mathf.Clamp01(transform.position.y);
        var centre = _loop.Interpolated(body.Id, body.Position);
        // Shadow slot 0 is the wide faint ring and slot 1 the tighter, darker one, both fading
        // with sink.
        _tele.Shadow(0, BossTelegraphs.Circle(centre, (float)body.Radius * (1.5f - 0.2f * lift)), 0.26f * fade);
        _tele.Shadow(1, BossTelegraphs.Circle(centre, (float)body.Radius * (0.95f - 0.1f * lift)), 0.34f * fade);
    }

    // ------------------------------------------------------------------
    // The anvils
    // ------------------------------------------------------------------

    /// <summary>
    /// The anvil in the left hand during the wind-up, and one copy per anvil in
    /// flight, each moved along its own arc to where it lands.
    /// </summary>
    private void Anvils(SimWorld world, BossState state, StateId id,
                        bool winding, float wind, float fine)
    {
        if (_anvil == null) return;

        // The held anvil only shows in the AnvilToss wind-up and needs the rig for the left hand.
        if (winding && id.Attack == AiAttack.AnvilToss && _rig != null)
        {
            if (_held == null) _held = Copy("HeldAnvil");
            _held.gameObject.SetActive(true);
            var yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            // Over the first 35% of the wind-up the anvil rises 0.75 and grows from 0.3 to full
            // size.
            var lift = Mathf.Clamp01(wind / 0.35f);
            _held.position = _rig.Hand(false) + Vector3.up * (0.75f * lift);
            _held.rotation = yaw;
            _held.localScale = Vector3.one * Mathf.Lerp(0.3f, 1f, Mathf.SmoothStep(0f, 1f, lift));
            LightAnvil(_held, 1.2f + 0.8f * wind);
        }
        else if (_held != null)
        {
            _held.gameObject.SetActive(false);
        }

        // Flight length in ticks for this floor. Each anvil appears that many ticks before its
        // live tick.
        var flight = BossLadder.Ticks(Tuning.AnvilFlightSeconds, state.Floor);

        var used = 0;
        foreach (var kv in _seen)
        {
            var seen = kv.Value;
            if (id.Attack != AiAttack.AnvilToss || seen.Kind != HazardKind.AnvilCrush) continue;
            // Only anvils not yet live and still in the world fly; once live, AnvilLandings takes
            // over.
            if (fine >= seen.LiveTick || !Exists(world, kv.Key)) continue;

            // For example, flight 30, live 130, fine 115 gives (115 − 100)/30 = 0.5: halfway, at
            // the arc's peak.
            var fall = Mathf.Clamp01((fine - (seen.LiveTick - flight)) / flight);
            while (_anvils.Count <= used) _anvils.Add(Copy("FlyingAnvil"));
            var anvil = _anvils[used++];
            anvil.gameObject.SetActive(true);

            var landing = SimSpace.ToWorld(seen.From, 0.9246f);
            var at = Vector3.Lerp(seen.Launch, landing, fall);
            // The parabola adds 18·f·(1 − f), which is 0 at launch and landing and 4.5 at the
            // midpoint.
            at.y += 18f * fall * (1f - fall);
            anvil.position = at;

            var down = _loop.EventWorld.FindEnemy(EnemyId)?.Position ?? SimSpace.ToSim(transform.position);
            var yaw = Quaternion.Euler(0f,
                ForgeLook.AnvilYaw(down, seen.From), 0f);
            // Over the first 0.3 of the flight the anvil turns from its in-hand rotation to the
            // body-to-landing yaw, then tumbles one full turn about x.
            var rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fall / LouvreOutSeconds));
            yaw = Quaternion.Slerp(seen.HasLaunchTurn ? seen.LaunchTurn : yaw, yaw, rise);
            anvil.rotation = yaw * Quaternion.Euler(AnvilTumble * fall, 0f, 0f);
            anvil.localScale = Vector3.one
                * Mathf.Lerp(1f, 1.38f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fall / LouvreOutSeconds)));
            LightAnvil(anvil, 2f);
        }

        for (var i = used; i < _anvils.Count; ++i) _anvils[i].gameObject.SetActive(false);
    }

    private static bool Exists(SimWorld world, int hazardId)
    {
        // Linear scan, called once per recorded anvil per frame.
        foreach (var hazard in world.Hazards)
            if (hazard.Id == hazardId) return true;
        return false;
    }

    private Transform Copy(string name)
    {
        // Parented under the shape root with its world pose kept, so it is independent of the body
        // transform.
        var anvil = Instantiate(_anvil, _shapes, true);
        anvil.name = name;
        anvil.gameObject.SetActive(true);
        return anvil;
    }

    /// <summary>
    /// Which renderers of a copy are glow cards and which are iron, found once per copy.
    /// </summary>
    private AnvilParts PartsOf(Transform anvil)
    {
        if (_anvilParts.TryGetValue(anvil, out var known)) return known;
        var parts = new AnvilParts();
        foreach (var r in anvil.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Renderers without a MeshFilter are left out of both lists. A name starting with Glow
            // makes a card.
            if (r.GetComponent<MeshFilter>() == null) continue;
            (r.name.StartsWith("Glow") ? parts.Glows : parts.Iron).Add(r);
        }
        _anvilParts[anvil] = parts;
        return parts;
    }

    private void LightAnvil(Transform anvil, float glow)
    {
        var parts = PartsOf(anvil);
        if (parts.Glows.Count > 0)
        {
            // The main camera is cached on first use. With no camera, cards face a fixed 55°
            // downward tilt.
            if (_camera == null) _camera = Camera.main;
            var face = _camera != null ? _camera.transform.rotation : Quaternion.Euler(55f, 0f, 0f);
            for (var i = 0; i < parts.Glows.Count; ++i)
            {
                var g = parts.Glows[i];
                g.transform.rotation = face;
                g.GetPropertyBlock(_block);
                // Card alpha reaches 0.55 at glow 2 and is clamped above that.
                _block.SetColor(ColorId, new Color(1.0f, 0.45f, 0.10f, 0.55f * Mathf.Clamp01(glow / 2f)));
                g.SetPropertyBlock(_block);
            }
        }
        for (var i = 0; i < parts.Iron.Count; ++i)
        {
            var mesh = parts.Iron[i];
            // Iron gets emission from Light and heat at half the glow.
            Light(mesh, glow);
            mesh.GetPropertyBlock(_block);
            _block.SetFloat(HeatId, 0.5f * glow);
            mesh.SetPropertyBlock(_block);
        }
    }

    private void HideAnvils()
    {
        if (_held != null) _held.gameObject.SetActive(false);
        foreach (var a in _anvils)
            if (a != null) a.gameObject.SetActive(false);
    }

    // ------------------------------------------------------------------
    // The read
    // ------------------------------------------------------------------

    private void Describe(BossState s, BossAttack attack, Vec2 centre, int tier,
        List<BossTelegraphs.Shape> into)
    {
        // A near-zero facing is replaced by (0, −1), so the sector stays defined.
        var facing = s.Facing.LengthSquared > SimScalar.FromRaw(4294L)
            ? s.Facing.Normalized() : new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f));

        switch (attack)
        {
            case BossAttack.Stomp:
                Circle(into, centre, (float)Tuning.Tier(Tuning.StompRadiusTier, tier));
                break;
            case BossAttack.ForgeSweep:
                var reach = (float)Tuning.Tier(Tuning.ForgeSweepReachTier, tier);
                // Half of the tier's sweep degrees, since the sector and its rim take a
                // half-angle.
                var half = (float)(SimScalar.Half * Tuning.Tier(Tuning.ForgeSweepDegreesTier, tier));
                into.Add(BossTelegraphs.Sector(centre, facing, reach, half));
                _rims.Add(new Rim { Kind = 1, Centre = centre, Direction = facing, Radius = reach, HalfDegrees = half });
                break;
            case BossAttack.FurnaceVent:
                Circle(into, centre, (float)Tuning.Tier(Tuning.VentRadiusTier, tier));
                break;
            // One circle per mark. The slam, GreatForging and AnvilToss add no shape here; their
            // reads come from the hazard passes.
            case BossAttack.SlagPour:
                for (var k = 0; k < s.Marks.Count; ++k)
                    Circle(into, s.Marks[k], (float)Tuning.SlagPourRadius);
                break;
        }
    }

    private void Circle(List<BossTelegraphs.Shape> into, Vec2 centre, float radius)
    {
        into.Add(BossTelegraphs.Circle(centre, radius));
        _rims.Add(new Rim { Kind = 0, Centre = centre, Radius = radius });
    }

    /// <summary>
    /// Where each live stomp lands, with the most advanced one setting the progress
    /// and the seconds left. Anvils have their own read.
    /// </summary>
    private void Landing(SimWorld world, BossState state, StateId id, float fine,
        List<BossTelegraphs.Shape> into, ref float progress, ref float secondsLeft)
    {
        // AnvilToss hands off to its own read and skips the stomp scan.
        if (id.Attack == AiAttack.AnvilToss)
        {
            AnvilLandings(world, state, fine, into, ref progress, ref secondsLeft);
            return;
        }

        var window = Tuning.Ticks(Tuning.StompInterval);
        var drawBest = -1f;
        var drawLeft = 1f;
        foreach (var hazard in world.Hazards)
        {
            // Stomp areas draw only while the current attack is Stomp.
            if (hazard.Kind != HazardKind.StompArea || id.Attack != AiAttack.Stomp) continue;
            var tell = window;
            if (fine >= hazard.LiveTick) continue;
            Circle(into, hazard.Position, (float)hazard.Radius);
            // Same gathering as StompBeat. The stomp nearest to landing sets the progress and the
            // seconds left.
            var whole = Mathf.Clamp01((fine - (hazard.LiveTick - tell)) / Mathf.Max(1, tell));
            if (whole > drawBest)
            {
                drawBest = whole;
                drawLeft = (hazard.LiveTick - fine) * (float)Tuning.TickSeconds;
            }
        }

        if (drawBest >= 0f)
        {
            progress = drawBest;
            secondsLeft = drawLeft;
        }
    }

    /// <summary>The anvils' landing footprints, fading out briefly once they have landed.</summary>
    private void AnvilLandings(SimWorld world, BossState state, float fine,
        List<BossTelegraphs.Shape> into, ref float progress, ref float secondsLeft)
    {
        var flight = BossLadder.Ticks(Tuning.AnvilFlightSeconds, state.Floor);

        foreach (var kv in _seen)
        {
            var seen = kv.Value;
            if (seen.Kind != HazardKind.AnvilCrush) continue;
            var thrown = fine >= seen.LiveTick;
            if (!thrown && !Exists(world, kv.Key)) continue;
            // A thrown anvil not yet reported landed draws nothing, so the footprint does not fade
            // before the crush.
            if (thrown && !seen.Landed) continue;

            // The fade runs over 0.15 s after the live tick. For example, 0.075 s in gives fade
            // 0.5.
            var slam = thrown ? (fine - seen.LiveTick) * (float)Tuning.TickSeconds / 0.15f : 0f;
            if (slam >= 1f) continue;
            var age = Mathf.Clamp01((fine - (seen.LiveTick - flight)) / Mathf.Max(1, flight));
            var shape = BossTelegraphs.Circle(seen.From, seen.Radius);
            shape.Own = true;
            shape.Progress = age;
            shape.Left = thrown ? 1f : (seen.LiveTick - fine) * (float)Tuning.TickSeconds;
            shape.Fade = 1f - slam;
            into.Add(shape);
            // Only unthrown anvils add a rim and compete for progress.
            if (!thrown)
            {
                _rims.Add(new Rim { Kind = 0, Centre = seen.From, Radius = seen.Radius });
                if (age >= progress)
                {
                    progress = age;
                    secondsLeft = shape.Left;
                }
            }
        }
    }

    /// <summary>The hammer circle's rings, each growing toward its landing tick.</summary>
    private void HammerChain(SimWorld world, StateId id, float fine,
                             List<BossTelegraphs.Shape> into, ref float progress)
    {
        if (id.Attack != AiAttack.HammerSlam) return;
        foreach (var hazard in world.Hazards)
        {
            if (hazard.Kind != HazardKind.HammerCircle) continue;
            // Each ring's tell starts ChainTell ticks before its live tick. ChainCircle fills in
            // growth, progress, seconds and fade, and returns false when the ring shows nothing.
            if (!ForgeLook.ChainCircle(hazard.LiveTick - ChainTell(), hazard.LiveTick, fine, 0.15f,
                                         out var grow, out var whole, out var seconds, out var fade))
                continue;
            var shape = BossTelegraphs.Circle(hazard.Position, (float)hazard.Radius * grow);
            shape.Own = true;
            shape.Progress = whole;
            shape.Left = fade > 0f ? 1f : seconds;
            shape.Fade = 1f - fade;
            into.Add(shape);
            // Once it has landed it gives no rim and no progress.
            if (fade <= 0f)
            {
                _rims.Add(new Rim { Kind = 0, Centre = hazard.Position, Radius = (float)hazard.Radius * grow });
                progress = Mathf.Max(progress, whole);
            }
        }
    }

    /// <summary>
    /// The hammer circle's wind-up length in ticks, from the recorded wind-up start.
    /// </summary>
    private int ChainTell()
    {
        var state = _loop.EventWorld.Boss;
        if (state == null) return 1;
        var ai = state.Ai.State;
        // In Recovery the tell spans from the wind-up's start to the state's end; during WindUp it
        // spans to the state's start. Both have a floor of 1.
        if (ai.Attack == AiAttack.HammerSlam && ai.Stage == AiStage.Recovery)
            return System.Math.Max(1, state.Ai.StateEndTick - state.WindUpStartTick);
        if (ai.Attack == AiAttack.HammerSlam && ai.Stage == AiStage.WindUp)
            return System.Math.Max(1, state.Ai.StateStartTick - state.WindUpStartTick);
        // Otherwise, the slam's tuned wind-up for this floor.
        return Tuning.Ticks(ForgeAttacks.WindUpSeconds(BossAttack.HammerSlam, state.Floor));
    }

    /// <summary>
    /// The exhaust's tell: the half-circle ahead clipped to the arena, a rim at the
    /// body, and the countdown.
    /// </summary>
    private void ExhaustTell(BossState s, Vec2 centre, float phase, in AiState ai, float fine,
        List<BossTelegraphs.Shape> into, ref float progress, ref float secondsLeft)
    {
        // A 180° sector ahead of the body, clipped to the arena circle around the seat.
        into.Add(BossTelegraphs.SectorClip(centre, s.Facing, 180f, 0f,
            s.Seat, (float)Tuning.BossArenaRadius));
        // A rim ring at the body's edge plus half the pulse band.
        _rims.Add(new Rim { Kind = 0, Centre = centre, Radius = (float)(Tuning.ForgeBodyRadius + Tuning.ExhaustPulseBand * SimScalar.Half) });
        progress = phase;
        secondsLeft = (ai.StateEndTick - fine) * (float)Tuning.TickSeconds;
    }

    /// <summary>The shudder's core and marks, and the travelling pulse ring.</summary>
    private void PulsePaint(BossState s, Vec2 centre, bool shudder, bool pulsing,
        float phase, float level, float jolt, float kick, in AiState ai, float fine)
    {
        if (shudder)
        {
            // The core disc sits a fixed sim amount beyond the body radius.
            var core = BossTelegraphs.Circle(centre, (float)(Tuning.ForgeBodyRadius + SimScalar.FromRaw(4724464128L)));
            _tele.Paint(core, ForgeLook.ShudderCore, sweep: 0f,
                        strength: 0.15f + 0.35f * level + 0.35f * jolt, noCrossfade: false);
            for (var i = 0; i < 3; ++i)
            {
                if (!ForgeLook.ShudderMarkAt(i, phase, out var radius, out var alpha)) continue;
                _tele.Paint(BossTelegraphs.Ring(centre, radius, 0.24f), ForgeLook.ShudderMark,
                            sweep: 0f, strength: alpha, noCrossfade: false);
            }
        }

        if (!pulsing) return;
        // Evaluated one tick behind, matching the kick timing in Draw.
        var front = ForgeLook.PulseRadius(s, fine - 1f);
        var fade = PulseFade(s, centre, front);
        if (fade <= 0f) return;
        var width = (float)(Tuning.ExhaustPulseBand * SimScalar.Half);
        // Afterglow fills up to 3 units behind the band's inner edge, measured outward from the
        // body. Under 0.2 it is not drawn.
        var wake = Mathf.Min(3f, front - width - (float)Tuning.ForgeBodyRadius);
        if (wake > 0.2f)
            _tele.Paint(BossTelegraphs.Ring(centre, front - width - wake * 0.5f, wake),
                        ForgeLook.PulseAfterglow, sweep: 0f, strength: 0.22f * fade, noCrossfade: false);
        // The hot band and its outer edge skip crossfading, so they move with the pulse.
        _tele.Paint(BossTelegraphs.Ring(centre, front, (float)Tuning.ExhaustPulseBand),
                    ForgeLook.PulseHot, sweep: 0.8f * kick, strength: fade, noCrossfade: true);
        _tele.Paint(BossTelegraphs.Ring(centre, front + width - 0.11f, 0.22f),
                    ForgeLook.PulseEdge, sweep: 0f, strength: fade, noCrossfade: true);
    }

    /// <summary>How much of the pulse is still inside the arena: it fades out as its inner edge passes the arena's far rim.</summary>
    private static float PulseFade(BossState s, Vec2 centre, float front)
    {
        // Uses the far side of the arena from the centre. For example, centred on the seat with
        // arena 20 and half band 1, front 20.5 gives inner 19.5 and fade (20 − 19.5)/1.5 ≈ 0.33.
        return Mathf.Clamp01(((float)(Vec2.Distance(centre, s.Seat) + Tuning.BossArenaRadius)
                              - (front - (float)(Tuning.ExhaustPulseBand * SimScalar.Half))) / 1.5f);
    }

    /// <summary>
    /// The exhaust burst as it fires: a flash, a burst, an impact and a shake.
    /// </summary>
    public void OnExhaustBurst()
    {
        if (_dead || _loop == null) return;
        var body = _loop.EventWorld.FindEnemy(EnemyId);
        var state = _loop.EventWorld.Boss;
        if (body == null) return;
        // _burstAt drives the furnace flash in Furnace over the next 0.18 s.
        _burstAt = Time.time;
        Play(_burstFx, body.Position, state != null ? state.Facing : new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f)), 0.7f);
        _onImpact?.Invoke(body.Position, FeedbackRules.ShakeTier.None, 1f);
        _onShake?.Invoke(body.Position, ForgeLook.ShakeOf(AiAttack.Overheat));
    }

    /// <summary>
    /// A window tick: its shake.
    /// </summary>
    public void OnWindowTick(Vec2 at)
    {
        if (_dead || _loop == null) return;
        _onShake?.Invoke(at, ForgeLook.ShakeOf(AiAttack.GreatForging));
    }

    /// <summary>
    /// Whether the body is winding up the turning vent, and where it is pulling toward.
    /// </summary>
    public bool VentSucking(out Vec2 at)
    {
        // True only while this boss is winding up the FurnaceVent, and then at the body's
        // simulation position; at is default otherwise.
        at = default;
        if (_dead || _discarded || _loop == null) return false;
        var world = _loop.EventWorld;
        var state = world.Boss;
        var body = world.FindEnemy(EnemyId);
        if (state == null || body == null || state.EnemyId != EnemyId) return false;
        var ai = state.Ai.State;
        if (!ForgeLook.Winding(ai) || ai.Attack != AiAttack.FurnaceVent) return false;
        at = body.Position;
        return true;
    }

    /// <summary>
    /// Smoke and sparks leaking out around the body while it shudders, more as it
    /// winds up.
    /// </summary>
    private void ShudderLeaks(float level, float jolt, float dt)
    {
        // Rate per second is 25 + 90·level + 160·jolt. For example, level 0.5 at dt 0.02 gives
        // 1.4: one particle, with 0.4 carried over.
        _leakDebt += dt * (25f + 90f * level + 160f * jolt);
        // At most 24 per frame; any excess stays in the debt for later frames.
        var n = Mathf.Min(24, Mathf.FloorToInt(_leakDebt));
        _leakDebt -= n;
        var emit = new ParticleSystem.EmitParams();
        var emitRift = new ParticleSystem.EmitParams();
        var floor = new Vector3(transform.position.x, 0f, transform.position.z);
        for (var i = 0; i < n; i++)
        {
            var ar = Random.value * Mathf.PI * 2f;
            var outward = new Vector3(Mathf.Cos(ar), 0f, Mathf.Sin(ar));
            // Spawned on a ring 1.3 to 1.8 units out and 1.2 to 5 units up, then thrown outward.
            var at = floor + outward * Random.Range(1.3f, 1.8f) + Vector3.up * Random.Range(1.2f, 5f);

            if (_crackSmoke != null)
            {
                emit.position = at;
                emit.velocity = outward * Random.Range(2.5f, 4.5f) + Vector3.up * Random.Range(0.6f, 1.6f);
                emit.startColor = (Color32)new Color(0.92f, 0.9f, 0.88f, Random.Range(0.25f, 0.45f));
                emit.startSize = Random.Range(0.7f, 1.4f);
                emit.startLifetime = Random.Range(0.5f, 0.8f);
                _crackSmoke.Emit(emit, 1);
            }
            // Sparks accompany 35% of leaks, rising to 75% at full jolt.
            if (_rimSparks != null && Random.value < 0.35f + 0.4f * jolt)
            {
                emitRift.position = at;
                emitRift.velocity = outward * Random.Range(3f, 6f) + Vector3.up * Random.Range(1f, 4f);
                emitRift.startSize = 0.15f;
                _rimSparks.Emit(emitRift, 1);
            }
        }
    }

    private void PulseFront(BossState s, Vec2 centre, in AiState ai, float fine, float dt)
    {
        var front = ForgeLook.PulseRadius(s, fine - 1f);
        if (PulseFade(s, centre, front) <= 0f) return;
        var width = (float)(Tuning.ExhaustPulseBand * SimScalar.Half);
        var circumference = 2f * Mathf.PI * front;
        // Particles are kept inside the arena radius less a fixed margin.
        var arena = (float)(Tuning.BossArenaRadius - SimScalar.FromRaw(1717986944L));

        // Counts track the circumference, so a wider ring is not sparser.
        _flameDebt += circumference * 7f * dt;
        _sparkDebt += circumference * 2.2f * dt;
        _sootDebt += circumference * 0.9f * dt;
        var flame = Mathf.Min(140, Mathf.FloorToInt(_flameDebt));
        var sparks = Mathf.Min(60, Mathf.FloorToInt(_sparkDebt));
        var soot = Mathf.Min(40, Mathf.FloorToInt(_sootDebt));
        _flameDebt -= flame;
        _sparkDebt -= sparks;
        _sootDebt -= soot;

        var emit = new ParticleSystem.EmitParams();
        // Index ranges choose the kind: the first flame indices are flames, then sparks, then
        // soot.
        for (var i = 0; i < flame + sparks + soot; i++)
        {
            var a = Random.value * Mathf.PI * 2f;
            var ahead = new Vec2(SimScalar.FromSingle(Mathf.Cos(a)), SimScalar.FromSingle(Mathf.Sin(a)));
            var inward = i < flame;
            var rim = !inward && i < flame + sparks;
            // Flames sit across the band leaning inward, sparks across the full band, and soot 0.3
            // to 2.2 units behind it.
            var along = inward ? front + Random.Range(-width, width * 0.6f)
                : (rim ? front + Random.Range(-width, width)
                       : front - width - Random.Range(0.3f, 2.2f));
            var point = centre + ahead * SimScalar.FromSingle(along);
            // Points outside the arena are skipped, so a ring crossing the wall emits fewer
            // particles.
            if ((float)Vec2.Distance(point, s.Seat) > arena) continue;
            var outward = SimSpace.ToWorld(ahead, 0f);
            if (inward && _exhaustFlame != null)
            {
                emit.position = SimSpace.ToWorld(point, 0.09f);
                // Flames move at 70–95% of the pulse speed, so they trail the front slightly.
                emit.velocity = outward * ((float)ForgeAttacks.ExhaustPulseSpeed(s) * Random.Range(0.7f, 0.95f));
                emit.startLifetime = 0.3f * Random.Range(0.7f, 1.1f);
                emit.startSize = Random.Range(2.2f, 3.2f);
                _exhaustFlame.Emit(emit, 1);
            }
            else if (rim && _rimSparks != null)
            {
                emit.position = SimSpace.ToWorld(point, 0.14f);
                emit.velocity = outward * Random.Range(6f, 14f)
                                + Vector3.up * Random.Range(2.5f, 7f);
                emit.startSize = 0.16f;
                emit.ResetStartLifetime();
                _rimSparks.Emit(emit, 1);
            }
            else if (!inward && !rim && _crackSmoke != null)
            {
                emit.position = SimSpace.ToWorld(point, 0.39f);
                emit.velocity = outward * Random.Range(0.5f, 1.5f)
                    + Vector3.up * Random.Range(0.4f, 1.1f);
                emit.startColor = (Color32)new Color(0.11f, 0.085f, 0.07f, Random.Range(0.3f, 0.5f));
                emit.startSize = Random.Range(1.4f, 2.4f);
                emit.startLifetime = Random.Range(0.9f, 1.5f);
                _crackSmoke.Emit(emit, 1);
                emit.ResetStartColor();
            }
            // The emit params are shared across kinds, so per-kind overrides are reset after each
            // particle.
            emit.ResetStartLifetime();
            emit.ResetStartSize();
        }
    }

    /// <summary>
    /// The heat haze over the pulse: one flat quad centred on the body, scaled to the
    /// ring's outer edge, with the band's edges passed to the material as fractions.
    /// </summary>
    private void PulseHaze(BossState s, Vec2 centre, bool on, in AiState ai, float fine)
    {
        var front = on ? ForgeLook.PulseRadius(s, fine - 1f) : 0f;
        var fade = on ? PulseFade(s, centre, front) : 0f;
        // Hidden when off, faded out, or when the effect library has no haze material.
        if (fade <= 0f || _fx == null || _fx.HeatHaze == null)
        {
            if (_haze != null) _haze.SetActive(false);
            return;
        }

        if (_haze == null)
        {
            _hazeMesh = new Mesh { name = "PulseHaze" };
            // A unit quad in the XZ plane, centred on the origin, so a scale of 2r reaches radius
            // r.
            _hazeMesh.SetVertices(new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f),
            });
            _hazeMesh.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
            _hazeMesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            _hazeMesh.RecalculateBounds();

            _haze = new GameObject("PulseHaze");
            _haze.transform.SetParent(_shapes, worldPositionStays: false);
            _haze.AddComponent<MeshFilter>().sharedMesh = _hazeMesh;
            var renderer = _haze.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // A per-view copy of the library material, so its floats do not affect other users.
            _hazeMaterial = new Material(_fx.HeatHaze) { name = "PulseHaze" };
            renderer.sharedMaterial = _hazeMaterial;
        }

        var width = (float)(Tuning.ExhaustPulseBand * SimScalar.Half);
        var outer = front + width;
        var inner = front - width;
        _haze.SetActive(true);
        _haze.transform.SetPositionAndRotation(
            SimSpace.ToWorld(centre, 0.07f), Quaternion.identity);
        _haze.transform.localScale = new Vector3(outer * 2f, 1f, outer * 2f);
        // Radii become fractions of the outer radius. For example, front 10 and half band 1 give
        // outer 11, _Inner 6/11 ≈ 0.55, _InnerFull 9/11 ≈ 0.82 and _Edge 10/11 ≈ 0.91.
        _hazeMaterial.SetFloat(HazeInnerId, Mathf.Max(0f, inner - 3f) / outer);
        _hazeMaterial.SetFloat(HazeInnerFullId, Mathf.Max(0.001f, inner / outer));
        _hazeMaterial.SetFloat(HazeEdgeId, front / outer);
        _hazeMaterial.SetFloat(HazeStrengthId, 0.02f * fade);
        _hazeMaterial.SetFloat(HazeWarmthId, IntroBeatLate * fade);
    }

    /// <summary>
    /// An anvil broke: its impact.
    /// </summary>
    public void OnAnvilBroke(Vec2 at)
    {
        if (_dead || _loop == null) return;
        // A lighter impact, at weight 0.6, with no shake.
        _onImpact?.Invoke(at, FeedbackRules.ShakeTier.None, 0.6f);
    }

    private void PaintLive(BossState s, StateId id, Conflux.Sim.EnemyState body, Vec2 centre,
        bool winding, float wind, float fine)
    {
        if (winding && id.Attack == AiAttack.FurnaceVent)
        {
            // Rings travelling in from the pull range to the body's rim, faster as
            // the wind-up nears its end.
            var rim = (float)(body.Radius + Tuning.PlayerRadius);
            for (var i = 0; i < 3; ++i)
            {
                // Three rings a third apart on a repeating cycle. The cycle speeds up from 0.9 to
                // 2.3 per second as the wind-up fills.
                var t = Mathf.Repeat(
                    fine * (float)Tuning.TickSeconds * (0.9f + 1.4f * wind) + i / 3f, 1f);
                // Radius falls from the pull range to the body rim along t², so rings speed up as
                // they close in; they fade in and out with sin(πt).
                var radius = Mathf.Lerp((float)Tuning.Tier(Tuning.VentPullRangeTier, WardenRules.BossTier(s.Encounter)),
                    rim, t * t);
                var fade = Mathf.Sin(t * Mathf.PI) * (0.25f + 0.45f * wind);
                _tele.Paint(BossTelegraphs.Ring(centre, radius, 0.22f), ForgeLook.Ember,
                            sweep: 0f, strength: fade, noCrossfade: true);
            }
        }
    }

    /// <summary>
    /// Rotates a sim direction by degrees, counter-clockwise in sim x/y.
    /// </summary>
    private static Vec2 Rotate(Vec2 direction, float degrees)
    {
        var r = degrees * Mathf.Deg2Rad;
        var ca = Mathf.Cos(r);
        var sa = Mathf.Sin(r);
        return new Vec2(
            SimScalar.FromSingle((float)direction.X * ca - (float)direction.Y * sa),
            SimScalar.FromSingle((float)direction.X * sa + (float)direction.Y * ca));
    }

    /// <summary>
    /// Sparks rising off the telegraph rims, more as the wind-up progresses and a
    /// burst of them just before it lands.
    /// </summary>
    private void RimSparks(float progress, float secondsLeft, float dt)
    {
        if (_rimSparks == null || _rims.Count == 0) return;
        // Base 18 per second plus 140·progress², plus 260 in the last 0.3 s. For example, progress
        // 0.5 gives 53 per second.
        var rate = 18f + 140f * progress * progress + (secondsLeft < 0.3f ? 260f : 0f);
        var n = Mathf.Min(40, Mathf.FloorToInt(rate * dt + Random.value));
        var emit = new ParticleSystem.EmitParams();
        for (var i = 0; i < n; ++i)
        {
            var line = _rims[Random.Range(0, _rims.Count)];
            Vec2 point;
            switch (line.Kind)
            {
                case 0: // a ring: a point on it
                    var angle = Random.value * Mathf.PI * 2f;
                    point = line.Centre + new Vec2(SimScalar.FromSingle(Mathf.Cos(angle)), SimScalar.FromSingle(Mathf.Sin(angle))) * SimScalar.FromSingle(line.Radius);
                    break;
                case 1: // a sector: mostly its arc, else one of its two edges
                    var turn = Random.value;
                    if (turn < 0.6f)
                    {
                        // A sector rim puts 60% of its sparks on the arc, spread across the angle,
                        // and 20% on each straight edge.
                        point = line.Centre + Rotate(line.Direction, Mathf.Lerp(-line.HalfDegrees, line.HalfDegrees, turn / 0.6f)) * SimScalar.FromSingle(line.Radius);
                    }
                    else
                    {
                        var side = turn < 0.8f ? -line.HalfDegrees : line.HalfDegrees;
                        point = line.Centre + Rotate(line.Direction, side) * SimScalar.FromSingle(line.Radius * Random.value);
                    }
                    break;
                default: // a line: along it, at its breadth either side
                    // Rim kinds other than 0 and 1 are treated as a line from Centre to To, offset
                    // by Radius to either side.
                    var run = line.To - line.Centre;
                    var side2 = new Vec2(-run.Y, run.X).Normalized() * SimScalar.FromSingle(Random.value < 0.5f ? -line.Radius : line.Radius);
                    point = line.Centre + run * SimScalar.FromSingle(Random.value) + side2;
                    break;
            }

            emit.position = SimSpace.ToWorld(point, 0.09f);
            emit.velocity = new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(1.2f, 2.8f) * (0.6f + progress),
                Random.Range(-0.3f, 0.3f));
            _rimSparks.Emit(emit, 1);
        }
    }

    /// <summary>
    /// Particles drawn in from the pull range to the body's chest while the turning
    /// vent winds up.
    /// </summary>
    private void Inhale(BossState state, StateId id, bool winding, float wind, float dt)
    {
        if (_inhale == null || !winding || id.Attack != AiAttack.FurnaceVent) return;
        var yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        // The point the particles converge on: 3.8 up and 1.3 ahead of the body in its yaw frame.
        var mouth = new Vector3(transform.position.x, 0f, transform.position.z)
            + yaw * new Vector3(0f, 3.8f, 1.3f);
        var n = Mathf.Min(30, Mathf.FloorToInt((90f + 330f * wind) * dt + Random.value));
        var emit = new ParticleSystem.EmitParams();
        for (var i = 0; i < n; ++i)
        {
            var angle = Random.value * Mathf.PI * 2f;
            var range = Mathf.Lerp(2.5f, (float)Tuning.Tier(Tuning.VentPullRangeTier, WardenRules.BossTier(state.Encounter)),
                            Mathf.Sqrt(Random.value));
            var at = new Vector3(transform.position.x + Mathf.Cos(angle) * range,
                Random.Range(0.15f, 1.6f),
                transform.position.z + Mathf.Sin(angle) * range);
            var life = Mathf.Lerp(1.2f, 0.55f, wind) * (0.8f + 0.4f * Random.value);
            emit.position = at;
            // The velocity is set so each particle reaches the mouth at the end of its life, and
            // life shortens as the wind-up fills.
            emit.velocity = (mouth - at) / life;
            emit.startLifetime = life;
            emit.startSize = Random.Range(0.12f, 0.3f);
            _inhale.Emit(emit, 1);
        }
    }

    /// <summary>
    /// The cracks that blew this frame: fire, smoke and sparks along them. After the
    /// first blast the later ones use a fixed random seed.
    /// </summary>
    private void Detonate(Conflux.Sim.EnemyState body)
    {
        if (_blown.Count == 0) return;
        _flashAt = Time.time;
        // The first blast of a hold counts as first; later blasts in the same hold reseed with a
        // fixed value.
        var first = _pulses == 0;
        _pulses++;
        var state = UnityEngine.Random.state;
        if (!first) UnityEngine.Random.InitState(3847);
        // The global random state is saved and restored around the seeded blow, so other users of
        // UnityEngine.Random continue their own sequence.
        try { Blow(first); }
        finally { if (!first) UnityEngine.Random.state = state; }
        _blown.Clear();
        // Only the first blast gets the burst and the impact.
        if (first)
        {
            Play(_burstFx, body.Position, new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f)), 1f);
            _onImpact?.Invoke(body.Position, FeedbackRules.ShakeTier.None, 1.6f);
        }
    }

    private void Blow(bool first)
    {
        var emit = new ParticleSystem.EmitParams();
        var emitOut = new ParticleSystem.EmitParams();
        foreach (var (from, to) in _blown)
        {
            var length = (float)(to - from).Length;
            // One station per 1.1 units, at least one. For example, a 5-unit crack gets 5, each
            // placed at a random point within its fifth.
            var count = Mathf.Max(1, Mathf.CeilToInt(length / 1.1f));
            for (var i = 0; i < count; ++i)
            {
                var at = SimSpace.ToWorld(from + (to - from) * SimScalar.FromSingle((i + Random.value) / count), 0.24f);

                // columns of fire straight up
                if (_crackFire != null)
                    for (var k = 0; k < (first ? 2 : 1); ++k)
                    {
                        emit.position = at + new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f));
                        emit.velocity = new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(4f, 9f) * (first ? 1f : 0.9f), Random.Range(-0.8f, 0.8f));
                        emit.startSize = Random.Range(1.6f, 2.6f) * (first ? 1f : 0.9f);
                        _crackFire.Emit(emit, 1);
                    }

                // smoke only on the first blast, sparks always
                if (first && _crackSmoke != null && Random.value < 0.45f)
                {
                    emitOut.position = at + Vector3.up * 0.6f;
                    emitOut.velocity = new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(1.2f, 2.6f), Random.Range(-0.4f, 0.4f));
                    _crackSmoke.Emit(emitOut, 1);
                }
                if (_rimSparks != null)
                    for (var k = 0; k < 3; ++k)
                    {
                        emit.position = at;
                        emit.velocity = new Vector3(Random.Range(-3f, 3f), Random.Range(5f, 11f), Random.Range(-3f, 3f));
                        emit.startSize = 0.17f;
                        _rimSparks.Emit(emit, 1);
                    }
            }
        }
    }

    /// <summary>
    /// How strongly the body vents while overheating: ramps in at the start of the
    /// state and out at its end; zero otherwise.
    /// </summary>
    private static float VentLevel(in AiState ai, float fine)
    {
        // Zero outside overheating. Inside it ramps up and down over 0.3 s at each end; for
        // example, 0.15 s into the state gives 0.5.
        if (!Overheating(ai.State)) return 0f;
        var sinceRaise = (fine - ai.StateStartTick) * (float)Tuning.TickSeconds;
        var left = (ai.StateEndTick - fine) * (float)Tuning.TickSeconds;
        return Mathf.Clamp01(Mathf.Min(sinceRaise, left) / LouvreOutSeconds);
    }

    private void PlateHeat(bool venting, float dt)
    {
        // A full ramp takes 0.5 s heating and 0.8 s cooling; SmoothStep then eases the shader
        // value.
        _plateHeat = Mathf.MoveTowards(_plateHeat, venting ? 1f : 0f,
            dt / (venting ? PlateHeatInSeconds : PlateHeatOutSeconds));
        var heat = Mathf.SmoothStep(0f, 1f, _plateHeat);
        if (_furnace == null) return;
        foreach (var r in _furnace)
        {
            if (r == null) continue;
            r.GetPropertyBlock(_block);
            _block.SetFloat(BackHeatId, heat);
            _block.SetColor(BackHotId, PlateHot);
            _block.SetColor(BackEdgeId, PlateEdge);
            r.SetPropertyBlock(_block);
        }
    }

    /// <summary>
    /// The vent: the plates heat, the louvres light with a pulsing flare, and smoke,
    /// fire and sparks puff out of the jet mouths on the chest.
    /// </summary>
    private void Vent(bool venting, float level, float fine, float dt)
    {
        PlateHeat(venting, dt);
        // While venting the shown level follows the input; once venting stops it fades to 0 over
        // 0.3 s instead of cutting out.
        _ventShown = venting ? level
            : Mathf.MoveTowards(_ventShown, 0f, dt / LouvreOutSeconds);
        level = _ventShown;

        // A 0.5 s flare cycle: the signal is 1 for its first 35% and 0.35 after, and the plate
        // flare decays as e^(−4·phase).
        var phase = Mathf.Repeat(fine * (float)Tuning.TickSeconds / 0.5f, 1f);
        var signal = phase < 0.35f ? 1f : 0.35f;
        BackPlates(level, Mathf.Exp(-4f * phase));
        if (level <= 0f) return;

        var chest = _rig?.Bone("Chest");
        if (chest == null) return;
        // Chest-relative points are offset by the bone's rest position, so the authored jet mouths
        // follow the live chest bone.
        var rest = ColossusRig.RestPosition(ColossusRig.Index("Chest"));
        var rot = chest.rotation;

        // (60 + 90·signal)·level puffs per second, capped at 30 per frame, with the remainder
        // carried over.
        _ventPuff += dt * (60f + 90f * signal) * level;
        var puff = Mathf.Min(30, Mathf.FloorToInt(_ventPuff));
        _ventPuff -= puff;
        var emit = new ParticleSystem.EmitParams();
        for (var i = 0; i < puff; ++i)
        {
            var mouth = JetMouths[i % JetMouths.Length];
            var outward = new Vector3(mouth.x * 0.6f + Random.Range(-0.5f, 0.5f),
                                      Random.Range(3.4f, 5f),
                -Random.Range(2.2f, 4f) * (0.6f + 0.6f * signal));
            var u = Random.value;
            // Squaring the random value biases spawns toward the mouth; along runs from 0.12 to 1.
            var along = 0.12f + 0.88f * u * u;
            var forwards = new Vector3(mouth.x * 0.2f, 1.1f, -0.7f).normalized;
            var wisp = new Vector3(Random.Range(-0.6f, 0.6f),
                Random.Range(-0.3f, 0.3f), 0f) * along;
            emit.position = chest.TransformPoint(mouth - rest)
                + rot * (forwards * (3.6f * along * (0.6f + 0.5f * signal)) + wisp);
            emit.velocity = rot * outward;
            if (_crackSmoke != null)
            {
                // Smoke grows from 0.9 to 2.8 and its alpha rises from 0.25 to 0.5 along the
                // plume.
                emit.startColor = (Color32)new Color(0.9f, 0.88f, 0.86f, Mathf.Lerp(IntroBeatLate, 0.5f, along));
                emit.startSize = Mathf.Lerp(0.9f, 2.8f, along) * Random.Range(0.85f, 1.15f);
                emit.startLifetime = Random.Range(0.9f, 1.5f);
                _crackSmoke.Emit(emit, 1);
                emit.ResetStartLifetime();
            }
            // Fire accompanies up to half the puffs during the signal's high part; sparks
            // accompany 60%.
            if (_crackFire != null && Random.value < 0.5f * signal)
            {
                emit.velocity = rot * (outward * 0.8f);
                emit.startColor = (Color32)Color.white;
                emit.startSize = Random.Range(0.6f, 1.1f);
                _crackFire.Emit(emit, 1);
            }
            if (_rimSparks != null && Random.value < 0.6f)
            {
                emit.velocity = rot * (outward * 1.3f);
                emit.startColor = (Color32)Color.white;
                emit.startSize = 0.15f;
                _rimSparks.Emit(emit, 1);
            }
        }
    }

    /// <summary>
    /// The glowing louvres and the core on the chest, copied from a glow card once and
    /// placed in the chest bone's frame each frame.
    /// </summary>
    private void BackPlates(float level, float flare)
    {
        var chest = _rig?.Bone("Chest");
        if (level <= 0f || chest == null)
        {
            if (_louvres != null)
                foreach (var p in _louvres) if (p != null) p.enabled = false;
            if (_core != null) _core.enabled = false;
            return;
        }
        if (_louvres == null)
        {
            Renderer card = null;
            Renderer Copy(string name)
            {
                var go = Instantiate(card.gameObject, _shapes, false);
                go.name = name;
                var r = go.GetComponent<Renderer>();
                r.enabled = false;
                return r;
            }

            if (_glowCards != null)
                foreach (var g in _glowCards)
                    if (g != null && (card == null || g.name == "GlowVent")) card = g;
            if (card == null) return;

            // Six renderers for the three heights.
            _louvres = new Renderer[LouvreHeights.Length * 2]; // per height, a slot then a core
            for (var i = 0; i < _louvres.Length; ++i)
                _louvres[i] = Copy("VentLouvre" + i);
            _core = Copy("VentCore");
        }

        var rest = ColossusRig.RestPosition(ColossusRig.Index("Chest"));
        var scale = chest.lossyScale.x;

        var strength = level * (0.7f + LouvreOutSeconds * flare);
        for (var i = 0; i < _louvres.Length; ++i)
        {
            var height = i / 2;
            var core = (i & 1) == 1;
            // The lowest louvre is 85% as wide.
            var width = LouvreLength
                * (height == 0 ? 0.85f : 1f);
            var t = _louvres[i];
            t.enabled = true;
            t.transform.SetPositionAndRotation(
                chest.TransformPoint(new Vector3(0f, LouvreHeights[height],
                    LouvreDepth - (core ? 0.01f : 0f)) - rest),
                chest.rotation);
            t.transform.localScale = new Vector3(width * (core ? 1.15f : 1.4f),
                LouvreThickness * (core ? 1.2f : 3.6f), 1f) * scale;

            // Odd indices take LouvreHot and even ones take the brightened CoreHot; the middle
            // height is boosted by 15%.
            var heat = (core ? LouvreHot : CoreHot * 1.6f)
                * (height == 1 ? 1.15f : 1f);
            // Strength is level × (0.7 + 0.3·flare); even slots take 70% of it as alpha.
            heat.a = Mathf.Clamp01(strength * (core ? 1f : 0.7f));
            t.GetPropertyBlock(_block);
            _block.SetColor(ColorId, heat);
            _block.SetFloat(SoftFadeId, 0f);
            _block.SetFloat(IntensityId, core ? 3f : 1.6f);
            _block.SetFloat(CoreId, core ? 2.5f : 0f);
            t.SetPropertyBlock(_block);
        }

        if (_camera == null) _camera = Camera.main;
        _core.enabled = true;
        _core.transform.position = chest.TransformPoint(CoreAt - rest);
        // The core card faces the camera, or falls back to the fixed 55° tilt.
        _core.transform.rotation = _camera != null ? _camera.transform.rotation : Quaternion.Euler(55f, 0f, 0f);
        _core.transform.localScale = Vector3.one * (CoreSize * scale * (0.9f + 0.18f * flare));
        var coreHot = CoreHot;
        coreHot.a *= level * (0.65f + 0.35f * flare);
        _core.GetPropertyBlock(_block);
        _block.SetColor(ColorId, coreHot);
        _block.SetFloat(IntensityId, 1.8f);
        _core.SetPropertyBlock(_block);
    }

    /// <summary>
    /// State for the vent puffs, the louvres and the death; these fields belong to the same class
    /// as those above.
    /// </summary>
    private float _ventPuff;
    private float _ventShown;
    private float _plateHeat;
    private int _pulses;
    private Renderer[] _louvres;
    private Renderer _core;
    private Vec2 _deadSim;
    private Vector3 _deadFloor;
    private int _deathBursts;
    private bool _broken;
    private float _brokenAt;
    private readonly List<Piece> _pieces = new List<Piece>();

    /// <summary>Fire rising along the live cracks.</summary>
    private void Burn(SimWorld world, float dt)
    {
        if (_crackFire == null) return;
        var hazards = world.Hazards;
        var emit = new ParticleSystem.EmitParams();
        for (var i = 0; i < hazards.Count; i++)
        {
            var hazard = hazards[i];
            if (hazard.Kind != HazardKind.DormantCrack) continue;
            var length = (hazard.SegmentEnd - hazard.Position).Length;
            // About 1.4 puffs per unit of crack length per second, each placed at a random point
            // along the segment.
            var puffs = Mathf.FloorToInt((float)length * 1.4f * dt + Random.value);
            for (var k = 0; k < puffs; ++k)
            {
                var at = SimSpace.ToWorld(hazard.Position + (hazard.SegmentEnd - hazard.Position) * SimScalar.FromSingle(Random.value), 0.19f);
                emit.position = at + new Vector3(Random.Range(-0.4f, 0.4f), 0f, Random.Range(-0.4f, 0.4f));
                emit.velocity = new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(1.5f, 3.5f), Random.Range(-0.4f, 0.4f));
                emit.startSize = Random.Range(0.7f, 1.2f);
                _crackFire.Emit(emit, 1);
            }
        }
    }

    // ------------------------------------------------------------------
    // Reads of state
    // ------------------------------------------------------------------

    /// <summary>Moves the drip to where the stuck hammer's head is.</summary>
    private void StuckCue(StateId id)
    {
        if (!Stuck(id) || _hammer == null || !_hammer.gameObject.activeSelf) return;
        // The drip sits on the floor under a point 2.6 units along the hammer's up axis.
        var tip = _hammer.position + _hammer.up * 2.6f;
        if (_drip != null)
            _drip.transform.position = new Vector3(tip.x, 0.6f, tip.z);
    }

    /// <summary>
    /// The camera-facing glow cards: the body's follow the chest glow, the hammer's
    /// follow the hammer glow.
    /// </summary>
    private void Glow(float chest, float hammer, float sunk)
    {
        if (_glowCards == null) return;
        var camera = UnityEngine.Camera.main;
        var face = camera != null ? camera.transform.rotation : Quaternion.Euler(55f, 0f, 0f);
        for (var i = 0; i < _glowCards.Length; i++)
        {
            var card = _glowCards[i];
            if (card == null) continue;
            // Hammer cards use hammer glow minus 0.2, body cards chest glow minus 0.1, both over
            // 1.6. For example, chest 1.7 gives full strength.
            var on = Mathf.Clamp01((_glowOnHammer != null && i < _glowOnHammer.Length && _glowOnHammer[i] > 0.5f ? hammer - 0.2f : chest - 0.1f) / 1.6f)
                     * (1f - sunk);
            // Cards below 0.01 or inactive in the hierarchy are disabled and skipped.
            card.enabled = on > 0.01f && card.gameObject.activeInHierarchy;
            if (!card.enabled) continue;
            card.transform.rotation = face;
            var colour = i < _glowColours.Length ? _glowColours[i] : UnityEngine.Color.white;
            colour.a *= on;
            card.GetPropertyBlock(_block);
            _block.SetColor(ColorId, colour);
            card.SetPropertyBlock(_block);
        }
    }

    // ------------------------------------------------------------------
    // Dying
    // ------------------------------------------------------------------

    /// <summary>
    /// The body coming down: it kneels and shakes, lowers the hammer, the furnace
    /// flares with bursts across the body, and then it breaks into pieces.
    /// </summary>
    private void DrawDeath(float dt)
    {
        var since = Time.time - _deadAt;
        SetEmbers(false);

        if (!_broken)
        {
            // The body kneels over the first 0.8 s. After that a small jitter ramps in over 0.6 s
            // to a 0.04 amplitude.
            var lowered = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / KneelSeconds));
            ForgeFootfalls.Raise(_gait.Die(), _deadFloor, _deadFloor, 0f);
            var jar = since > KneelSeconds
                ? new Vector3(Mathf.Sin(since * 47f), 0f, Mathf.Cos(since * 41f)) * (0.04f * Mathf.Clamp01((since - KneelSeconds) / 0.6f))
                : Vector3.zero;
            transform.position = _deadFloor + jar;

            // Lerping from the stored pose toward the target each frame, by an amount that itself
            // grows, settles quickly on the kneel.
            _pose.Twist = Mathf.Lerp(_pose.Twist, 0f, lowered);
            PoseBody(Mathf.Lerp(_pose.Lean, 22f, lowered), Mathf.Lerp(_pose.Crouch, 1.2f, lowered));

            var carried = _hammer != null && _hammer.gameObject.activeSelf;
            if (carried)
            {
                // The hammer falls over 0.7 s, eased by fall².
                var fall = Mathf.Clamp01(since / 0.7f);
                var rest = ForgeLook.DeathFall(_deathFrom, fall * fall);
                _pose.Grip = rest.Grip;
                _pose.Dir = rest.Dir;
                _pose.Across = rest.Across;
                _pose.LeftOn = rest.LeftOn;
                PlaceHammer(0f);
            }

            // A hand without the hammer hangs at a fixed rest below its shoulder.
            if (_rig != null)
            {
                var yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                if (!carried)
                    _rig.Reach(true, _rig.Shoulder(true) + yaw * new Vector3(0.5f, -2.6f, 0.9f),
                        yaw * new Vector3(1f, -0.5f, -0.6f), yaw * Vector3.down);
                _rig.Reach(false, _rig.Shoulder(false) + yaw * new Vector3(-0.5f, -2.6f, 0.9f),
                    yaw * new Vector3(-1f, -0.5f, -0.6f), yaw * Vector3.down);
            }

            // the hammer's glow dies out; the furnace flares toward the break
            var head = Mathf.Clamp01(since / BreakSeconds);
            // Hammer glow dies over 1.6 s along die², while the furnace climbs until the break at
            // 2.1 s.
            var die = Mathf.Clamp01(1f - since / 1.6f);
            Light(_hammerHead, 1.6f * die * die);
            Trail(1.6f * die * die);

            Light(_furnace, Mathf.Lerp(1.2f, 2.6f, head));
            Heat(_furnace, Mathf.Lerp(0.6f, 1.4f, head));
            Glow(Mathf.Lerp(1.2f, 2.4f, head), 1.6f * die * die, 0f);
            PlateHeat(false, dt);

            // Plays every burst whose time has passed, in order. Each one shakes at Medium with
            // impact weight 0.
            while (_deathBursts < DeathBursts.Length && since >= DeathBurstTimes[_deathBursts])
            {
                var flare = DeathBursts[_deathBursts++];
                var yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                var at = _deadFloor + yaw * new Vector3(flare.x, 0f, flare.z);
                Play(_burstFx, SimSpace.ToSim(at), new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f)), flare.w, flare.y * 0.5f);
                _onImpact?.Invoke(_deadSim, FeedbackRules.ShakeTier.Medium, 0f);
            }

            // Break sets _broken, so this branch stops and only the pieces move from then on.
            if (since >= BreakSeconds) Break();
        }

        DrawPieces(dt);
        if (_ventSmoke != null)
            foreach (var s in _ventSmoke) Switch(s, since < BreakSeconds);
        Switch(_drip, false);
    }

    private void Break()
    {
        _broken = true;
        Play(_burstFx, _deadSim, new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f)), 1.3f);
        Play(_slamFx, _deadSim, new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-1f)), 0.9f);
        _onImpact?.Invoke(_deadSim, FeedbackRules.ShakeTier.Heavy, 1.4f);

        var origin = _deadFloor + Vector3.up * 2.6f;
        // Seeded from the enemy id, so one boss breaks the same way each time.
        var rng = new System.Random(EnemyId * 7919 + 31);
        float F(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        // The furnace and the hammer head are each cut into chunks that fly outward.
        var parts = new List<Renderer>();
        if (_furnace != null) parts.AddRange(_furnace);
        if (_hammerHead != null) parts.AddRange(_hammerHead);
        foreach (var part in parts)
        {
            if (part == null || !part.enabled || !part.gameObject.activeInHierarchy) continue;
            Mesh source;
            var owned = false;
            // Skinned meshes are baked to their current pose into a temporary mesh, which is
            // destroyed after cutting.
            if (part is SkinnedMeshRenderer skinned)
            {
                source = new Mesh();
                skinned.BakeMesh(source);
                owned = true;
            }
            else
            {
                var filter = part.GetComponent<MeshFilter>();
                source = filter != null ? filter.sharedMesh : null;
            }
            if (source == null) continue;

            var halves = ForgeBreak.Cut(source, part.transform.localToWorldMatrix, 1.15f);
            foreach (var half in halves)
            {
                var h = half;
                var go = new GameObject("ForgePiece");
                go.transform.SetParent(_shapes, worldPositionStays: false);
                go.transform.position = h.Centre;
                go.AddComponent<MeshFilter>().sharedMesh = h.Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = part.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                // knocked outward off the collapse and falling clear
                var outward = h.Centre - origin;
                outward.y = 0f;
                // Pieces fly away horizontally from a point 2.6 above the death floor. One at that
                // point gets a random direction.
                outward = outward.sqrMagnitude > 1e-3f ? outward.normalized
                                                        : Quaternion.Euler(0f, F(0f, 360f), 0f) * Vector3.forward;
                _pieces.Add(new Piece
                {
                    T = go.transform, R = mr, Mesh = h.Mesh,
                    Size = 1f, Heat = F(0.6f, 1.6f),
                    Velocity = outward * F(2.5f, 8f) + Vector3.up * F(2f, 7.5f) * (0.6f + 0.4f * Mathf.Clamp01(h.Centre.y / 4f)),
                    Spin = new Vector3(F(-1f, 1f), F(-1f, 1f), F(-1f, 1f)) * F(120f, 420f),
                    Life = F(2.4f, 3.3f),
                });
            }
            if (owned) Destroy(source);
            part.enabled = false; // swapped for the pieces
        }

        // The glow cards go too, and every other renderer left on the body.
        if (_glowCards != null)
            foreach (var r in _glowCards) if (r != null) r.enabled = false;
        // Every non-particle renderer under the body is hidden, leaving its particles running.
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            if (r is not ParticleSystemRenderer) r.enabled = false;
        if (_hammer != null) _hammer.gameObject.SetActive(false);
        _brokenAt = Time.time;
    }

    private void DrawPieces(float dt)
    {
        if (_pieces.Count == 0) return;
        var since = Time.time - _brokenAt;
        // Walks backward so removing a piece does not skip the next one.
        for (var i = _pieces.Count - 1; i >= 0; i--)
        {
            var piece = _pieces[i];
            if (piece.T == null) { _pieces.RemoveAt(i); continue; }
            if (since >= piece.Life)
            {
                Destroy(piece.T.gameObject);
                if (piece.Mesh != null) Destroy(piece.Mesh);
                _pieces.RemoveAt(i);
                continue;
            }

            piece.Velocity += Vector3.down * 18f * dt;
            var at = piece.T.position + piece.Velocity * dt;
            // The floor is at 0.25. The first contact keeps 45% of horizontal speed and bounces at
            // 30% of vertical; later contacts slide, keeping 86% each frame.
            if (at.y < 0.25f)
            {
                at.y = 0.25f;
                if (!piece.Landed)
                {
                    piece.Velocity = new Vector3(piece.Velocity.x * 0.45f, Mathf.Abs(piece.Velocity.y) * 0.3f, piece.Velocity.z * 0.45f);
                    piece.Landed = true;
                }
                else piece.Velocity = new Vector3(piece.Velocity.x * 0.86f, 0f, piece.Velocity.z * 0.86f);
            }
            piece.T.position = at;
            piece.T.Rotate(piece.Spin * dt * (piece.Landed ? 0.2f : 1f), Space.Self);

            // shrink away over the last moments before removal
            var fit = Mathf.Clamp01((piece.Life - since) / 0.6f);
            piece.T.localScale = Vector3.one * (piece.Size * Mathf.SmoothStep(0f, 1f, fit));

            // cool down as they fall
            var glow = piece.Heat * Mathf.Clamp01(1f - since / 1.8f) * 2f;
            Light(piece.R, glow);
            piece.R.GetPropertyBlock(_block);
            _block.SetFloat(HeatId, 0.3f + 0.6f * glow);
            piece.R.SetPropertyBlock(_block);
        }
    }

    private sealed class Piece
    {
        public Transform T;
        public MeshRenderer R;
        public Mesh Mesh;
        public Vector3 Velocity;
        public Vector3 Spin;
        public float Life, Size, Heat;
        public bool Landed;
    }

    /// <summary>
    /// Kind 0 is a ring, 1 a sector using Direction and HalfDegrees, and any other value a line
    /// from Centre to To.
    /// </summary>
    private struct Rim
    {
        public int Kind;
        public Vec2 Centre, Direction, To;
        public float Radius, HalfDegrees;
    }

    /// <summary>
    /// A snapshot of a forge hazard taken when first seen. The endpoints, radius and ticks stay
    /// usable after the world drops the hazard.
    /// </summary>
    private struct Seen
    {
        public HazardKind Kind;
        public Vec2 From, To;
        public float Radius;
        public int LiveTick, ForgetTick;
        /// <summary>Where the anvil started its flight.</summary>
        public Vector3 Launch;
        /// <summary>The held anvil's rotation when it was thrown.</summary>
        public Quaternion LaunchTurn;
        /// <summary>Whether the anvil was in hand when it was thrown.</summary>
        public bool HasLaunchTurn;
        /// <summary>Set when the anvil has come down.</summary>
        public bool Landed;
    }
}
}
