/*
 * Draws the warden boss and everything around it each frame, from the loop's event world, without
 * writing anything back to the simulation. Bind must run first: it stores the loop and callbacks
 * and builds a pool of footprint quads from the effects telegraph renderer, and Draw does nothing
 * while the loop is unset. LateUpdate calls Draw, which reads the warden and enemy state at the
 * fractional warning tick. It then sinks and turns the body, poses bones, paints seams, cores,
 * heart, crystals, shadow and rifts, and turns the current attack into shape descriptions that
 * pass through Walled, Place and Paint. When a wind-up ends, it spawns residue such as cracks,
 * shock rings, shards and nova domes. Every property write goes through the shared `_block`, and
 * after Die, Draw runs only the timed death sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// <summary>
    /// The warden reaction layer. It owns no authority — the simulation decides every attack, and
    /// the telegraph the player reacts to IS the attack's data. This draws the body seams, the orbiting
    /// cores, the heart, the crystals, the self-shadow, the rifts, the attack footprints, the strike
    /// residue (cracks, shock rings, shards, nova domes) and the death blast.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class WardenView : MonoBehaviour, IBossPresence
    {
        /// <summary>
        /// CoreIntensity scales lit core colours and the nova dome glow, and SeamIntensity scales
        /// every body glow colour. ChargeGrow is how far the frost charge disc grows past the body
        /// radius at full charge: at charge 1 the disc radius is 1.55 times the body radius.
        /// </summary>
        const float CoreIntensity = 1.7f, SeamIntensity = 2.1f, ChargeGrow = 0.55f;
        const float CoreSize = 1.4f;
        const float HeartSize = 1.7f;
        const float HeartIntensity = 1.3f;
        /// <summary>
        /// The heart flare fades linearly over this many seconds from `_flareStart`, and DrawHeart
        /// passes the square of what remains into HeartPulse.
        /// </summary>
        const float FlareSeconds = 0.9f;
        const float CrackSize = 11;
        /// <summary>
        /// Shard counts for the three size classes of the death burst; Burst passes one to each
        /// Chunks call.
        /// </summary>
        const int ShardSmall = 90, ShardMedium = 22, ShardBig = 8;
        /// <summary>
        /// Number of floor cracks spawned around the warden by each resolved rim lash; RimLashed
        /// spaces them 40 degrees apart.
        /// </summary>
        const int LashCracks = 9;
        const float LashCrackSize = 2.4f;
        /// <summary>
        /// Number of rock chunks thrown into the slam sector by each resolved rift slam.
        /// </summary>
        const int SlamChunks = 26;
        /// <summary>
        /// Number of nova safe marks that get a bubble, shade and dome. The fixed arrays below and
        /// the three hole slots of Arena and NovaRing match this count, so any mark past the third
        /// is not drawn.
        /// </summary>
        const int NovaCircles = 3;
        /// <summary>
        /// When one wind-up follows another, the new pose eases in from the previous pose over this
        /// many seconds instead of snapping.
        /// </summary>
        const float ChainBlendSeconds = 0.35f;

        [SerializeField] EnemyView _enemy;
        [SerializeField] Renderer _heart;
        /// <summary>
        /// Per-instance copy of the heart mesh, split into six angular submeshes. EnsureHeartFacets
        /// creates it lazily and OnDestroy destroys it.
        /// </summary>
        Mesh _heartFacets;
        [SerializeField] ParticleSystem _chips;
        [SerializeField] Transform _model;
        [SerializeField] Mesh _shardMesh;
        [SerializeField] Material _shardSlate, _shardGlow, _crackDecal;
        /// <summary>
        /// Null until Bind; Draw returns at once while it is null, so nothing is drawn before
        /// binding.
        /// </summary>
        GameLoop _loop;
        /// <summary>
        /// Scratch property block shared by every paint call. Each user reads the renderer's
        /// current block into it first, so values set by other code on that renderer survive.
        /// </summary>
        MaterialPropertyBlock _block;
        /// <summary>
        /// Disabled clone of the effects telegraph. Its footprint renderer is the template every
        /// Quad copies.
        /// </summary>
        TelegraphView _prototype;
        Renderer _footprint;
        WardenHoldView _hold;
        /// <summary>
        /// Scene-root parent for all quads, rifts, domes and shards. It is not a child of the
        /// warden, so the shapes do not move with the body, and OnDestroy destroys it.
        /// </summary>
        Transform _shapes;
        Quad _shadow, _contact;
        WardenRift _rift;
        WardenRift _landingRift;
        /// <summary>
        /// Previous frame's teleport flag. The falling edge marks a landing and restarts a short
        /// 0.4 second emergence.
        /// </summary>
        bool _wasTeleporting;
        /// <summary>
        /// Arena disc refreshed at the start of every live Draw and used by Walled, SlamReach,
        /// ArcLane clipping and the hold view.
        /// </summary>
        Vec2 _wallCentre;
        /// <summary>
        /// Eased rift openness from 0 to 1, moved by SettleRift or set directly while teleporting.
        /// </summary>
        float _riftAmount;
        /// <summary>
        /// False until the first live frame has drawn, so slump and rift snap to their targets on
        /// that frame instead of easing in from zero.
        /// </summary>
        bool _settled;
        /// <summary>
        /// Presentation time in seconds derived from the render tick. `_clockOffset` holds its
        /// difference from wall time so that the death clock continues from the same value.
        /// </summary>
        float _clock;
        float _clockOffset;
        /// <summary>
        /// Makes sure the attack animation clip is triggered at most once per wind-up, when 0.56
        /// seconds or less remain.
        /// </summary>
        bool _clipStarted;
        /// <summary>
        /// Attack captured while winding. WindEnded uses it after the wind-up because state.Attack
        /// may already have moved on.
        /// </summary>
        WardenAttack _windAttack;
        Quad _waveFront, _waveTrail, _charge;
        WardenStrikes _strikes;
        WardenWind _wind;
        /// <summary>
        /// First confirmed tick at which the nova wind stopped. The wind is ended once the
        /// presentation tick reaches it, and any OnWind call clears it.
        /// </summary>
        int? _confirmedWindStopTick;
        /// <summary>
        /// Stagger slump eased toward 1 while staggered and toward 0 otherwise, at 5 per second, so
        /// a full slump takes 0.2 seconds.
        /// </summary>
        float _slump;
        bool _posed;
        Transform _stunStars;
        bool _introRoared;
        Action<Vec2, FeedbackRules.ShakeTier, float> _onImpact;
        Action<Vec2, FeedbackRules.ShakeTier> _onShake;
        Mesh _quad;
        /// <summary>
        /// Last phase and current element seen by DetectFlare; a change in either restarts the
        /// heart flare.
        /// </summary>
        WardenPhase _lastPhase;
        Element _lastCurrent;
        /// <summary>
        /// Phase used for colours. It is frozen while the warden is in the rift, so colour changes
        /// appear only when the body shows again.
        /// </summary>
        WardenPhase _shown;
        bool _shownSeeded;
        /// <summary>
        /// Index of the next death blast still to fire.
        /// </summary>
        int _blasts;
        EffectLibrary _fx;
        bool _wasStaggered;
        bool _burst;
        bool _discarded;
        Vec2 _deadSim;
        bool _flareSeeded;
        bool _cancelSeen;
        bool _faced;
        /// <summary>
        /// World-space arena centre that keeps shards inside the arena; it stays null until the
        /// first Face call.
        /// </summary>
        Vector3? _arenaCentre;
        Quad _shock, _shockEcho, _shockGlow, _lashFlash, _arcMark;
        Quad _novaFlash, _novaScorch, _novaScorchCore, _novaTrail, _novaMid, _novaFront;
        Mesh _domeMesh;
        Material _domeMaterial;
        Vec2 _novaCentre;
        float _novaReach;
        float _novaWindStart;
        bool _novaWasWinding;
        bool _novaShown;
        bool _lastWasLash;
        bool _lastWasNova;
        /// <summary>
        /// Time.time at Bind, the origin for time values before the first live frame and after
        /// death.
        /// </summary>
        float _born;
        bool _stepping;
        bool _wasInRift;
        bool _wasWinding;
        bool _hullsHidden;
        bool _dead;
        float _deadAt;
        Vector3 _deadPosition;
        int _windTicks;
        Vec2 _arcFrom, _arcTo;
        /// <summary>
        /// `_cancelled` is consumed when the telegraph disappears, to choose the shatter ending.
        /// `_cancelSeen` stays set until the next OnTelegraphStarted and suppresses the arc mark,
        /// arc facing, nova wind-up drawing and strike resolution.
        /// </summary>
        bool _cancelled;
        /// <summary>
        /// True while the last drawn frame had live telegraph shapes; its falling edge picks the
        /// ending animation.
        /// </summary>
        bool _hadLive;
        Color _lastTint;
        float _lastProgress;
        Ending _ending;
        float _endingStart;
        /// <summary>
        /// Angular velocity carried between frames by WardenLook.TurnStep. It is zeroed while the
        /// arc lock holds the yaw.
        /// </summary>
        float _yawVelocity;
        /// <summary>
        /// Arc lock blend state: the lane being locked, the yaw offset at lock time, when the lock
        /// began and the goal yaw that eases back after unlock.
        /// </summary>
        bool _arcBlend;
        float _arcOffset0;
        float _arcLockAt;
        int _arcLane;
        /// <summary>
        /// Strength of the live telegraph's commit flash this frame. DrawTelegraph resets it to 0
        /// every live frame.
        /// </summary>
        [NonSerialized] public float TelegraphFlash;
        float _arcGoal;
        /// <summary>
        /// Low-pass filtered yaw velocity. `_turnLean` drives the body tilt in Slump, and
        /// `_coreLag` drags the orbiting cores behind fast turns.
        /// </summary>
        float _turnLean;
        float _coreLag;
        /// <summary>
        /// Fist transforms, collected once by FistReach on first use.
        /// </summary>
        Transform[] _fists;
        /// <summary>
        /// Bones that the stance offsets rotate; they are found once by name in Stance.
        /// </summary>
        BoneRef _abdomen, _torso, _neck, _shoulderL, _shoulderR;
        bool _bonesFound;
        /// <summary>
        /// Stance bookkeeping. It holds the kind of the current or last pose, the last wind pose
        /// for release, whether the strike follow-through plays, and the pose and carry flag used
        /// to chain into the next wind-up.
        /// </summary>
        WardenStance.Kind _stanceKind;
        WardenStance.Pose _stanceLast;
        bool _stanceStruck;
        bool _stanceChainHeld;
        bool _crouchPosed;
        float _stanceGlow;
        bool _stanceApplied;
        Vec2 _windFacing;
        Vec2 _windAim;
        WardenStance.Pose _chainFrom;
        WardenStance.Pose _stancePose;
        bool _chainCarry;
        bool _stanceSeeded;
        /// <summary>
        /// True while the nova damage window runs; its falling edge stamps `_novaEndAt` so the nova
        /// can fade out.
        /// </summary>
        bool _novaInWindow;
        MaterialPropertyBlock _novaBlock;
        /// <summary>
        /// Crossfade of the previous attack's shapes when a new attack's telegraph replaces them.
        /// It holds a copy of the shapes, their tint and progress, when the crossfade started, and
        /// whether they shatter.
        /// </summary>
        Color _outgoingTint;
        float _outgoingAt;
        WardenAttack _liveAttack;
        bool _outgoingShatter;
        float _outgoingProgress;

        public int EnemyId { get; private set; }
        /// <summary>
        /// Visibility from 0 to 1, equal to one minus the dissolve of the current frame.
        /// </summary>
        public float Presence { get; private set; } = 1f;

        /// <summary>
        /// Renderer groups from the inspector. Bodies get seam glow, rim and dissolve; plates get
        /// only rim and dissolve; hulls carry the outline; and the first three cores are the
        /// orbiting element gems.
        /// </summary>
        [SerializeField] Renderer[] _bodies = Array.Empty<Renderer>();
        [SerializeField] Renderer[] _hulls = Array.Empty<Renderer>();
        [SerializeField] Renderer[] _cores = Array.Empty<Renderer>();
        [SerializeField] Renderer[] _plates = Array.Empty<Renderer>();
        [SerializeField] Renderer[] _crystals = Array.Empty<Renderer>();
        /// <summary>
        /// Pool of live telegraph quads. It grows as needed and never shrinks, and quads past the
        /// current shape count are hidden.
        /// </summary>
        readonly List<Quad> _quads = new List<Quad>();
        float _wallRadius = (float)Tuning.BossArenaRadius;
        /// <summary>
        /// Lit state of each of the three cores on the last live frame, so the death sequence pops
        /// them lit or dark to match.
        /// </summary>
        readonly bool[] _litAtDeath = new bool[3];
        /// <summary>
        /// One single-particle halo system per core, built by MakeHalos. It stays empty when the
        /// chips material is missing.
        /// </summary>
        ParticleSystem[] _halos = Array.Empty<ParticleSystem>();
        readonly ParticleSystem.Particle[] _haloParticle = new ParticleSystem.Particle[1];
        Quaternion _modelRest = Quaternion.identity;
        /// <summary>
        /// int.MinValue means no emergence has been recorded yet.
        /// </summary>
        int _emergeTick = int.MinValue;
        float _emergeSeconds = WardenLook.EmergeSeconds;
        /// <summary>
        /// Negative infinity makes every elapsed-time fade formula start at its finished value, so
        /// nothing flashes before the first event.
        /// </summary>
        float _flareStart = float.NegativeInfinity;
        float _staggerAccentAt = float.NegativeInfinity;
        float _phaseAt = float.NegativeInfinity;
        float _ringThickness = (float)Tuning.GlacialRingThicknessTier[0];
        readonly List<Shard> _shardList = new List<Shard>();
        readonly List<WardenFloorCrack> _cracks = new List<WardenFloorCrack>();
        readonly List<GameObject> _slamScars = new List<GameObject>();
        /// <summary>
        /// Per-mark nova pieces, indexed like the safe marks up to NovaCircles.
        /// </summary>
        readonly Quad[] _novaBase = new Quad[3];
        readonly Transform[] _novaDome = new Transform[3];
        readonly Renderer[] _novaDomeRenderer = new Renderer[3];
        readonly Quad[] _novaShade = new Quad[3];
        Quad[] _novaLayers = Array.Empty<Quad>();
        readonly List<Vec2> _novaMarks = new List<Vec2>();
        float _novaStart = float.NegativeInfinity;
        float _novaCancelAt = float.NegativeInfinity;
        float _shockStart = float.NegativeInfinity;
        float _flashStart = float.NegativeInfinity;
        bool[] _hullWas = Array.Empty<bool>();
        /// <summary>
        /// -1 means no aim has been cached yet for ArcDrawDegrees.
        /// </summary>
        int _arcTick = -1;
        /// <summary>
        /// Shapes described this frame, and a copy of the last frame that had any, for the pop and
        /// shatter endings.
        /// </summary>
        readonly List<Desc> _live = new List<Desc>();
        readonly List<Desc> _last = new List<Desc>();
        // NaN until the first locked frame: not every attack locks a yaw.
        [NonSerialized] public float LockedYaw = float.NaN;
        /// <summary>
        /// Time the current stance stopped posing; NaN while posing or idle.
        /// </summary>
        float _stanceEndAt = float.NaN;
        Vector3 _modelScale0 = Vector3.one;
        /// <summary>
        /// StateStartTick of the last wind-up seen; a different value while still winding counts as
        /// a new wind-up.
        /// </summary>
        int _windStart = int.MinValue;
        int _turnStart = int.MinValue;
        float _turnSide = 1f;
        /// <summary>
        /// Index of the nova pulse last seen, -1 outside the window.
        /// </summary>
        int _novaPulse = -1;
        float _novaEndAt = float.NegativeInfinity;
        /// <summary>
        /// The outgoing crossfade has its own quad pool, so it can be drawn in the same frame as
        /// the new live shapes.
        /// </summary>
        readonly List<Desc> _outgoing = new List<Desc>();
        readonly List<Quad> _outQuads = new List<Quad>();

        /// <summary>
        /// Shader property IDs are looked up once and reused for every property block write.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int SizeId = Shader.PropertyToID("_Size");
        static readonly int ProgressId = Shader.PropertyToID("_Progress");
        static readonly int FillId = Shader.PropertyToID("_Fill");
        static readonly int BodyId = Shader.PropertyToID("_Body");
        static readonly int FlashId = Shader.PropertyToID("_Flash");
        static readonly int FillModeId = Shader.PropertyToID("_FillMode");
        static readonly int BeadId = Shader.PropertyToID("_Bead");
        static readonly int PartId = Shader.PropertyToID("_Part");
        static readonly int StripeId = Shader.PropertyToID("_Stripe");
        static readonly int BodyLevelId = Shader.PropertyToID("_BodyLevel");
        static readonly int RingId = Shader.PropertyToID("_Ring");
        static readonly int RimLevelId = Shader.PropertyToID("_RimLevel");
        static readonly int ShapeId = Shader.PropertyToID("_Shape");
        static readonly int ArcCosId = Shader.PropertyToID("_ArcCos");
        static readonly int CornerId = Shader.PropertyToID("_Corner");
        static readonly int RadiiId = Shader.PropertyToID("_Radii");
        static readonly int CapsuleAId = Shader.PropertyToID("_CapsuleA");
        static readonly int CapsuleBId = Shader.PropertyToID("_CapsuleB");
        static readonly int CapsuleCId = Shader.PropertyToID("_CapsuleC");
        static readonly int WallClipId = Shader.PropertyToID("_WallClip");
        static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");
        static readonly int FlashAmountId = Shader.PropertyToID("_FlashAmount");
        static readonly int GlowColorId = Shader.PropertyToID("_GlowColor");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int GlowAmountId = Shader.PropertyToID("_GlowAmount");
        static readonly int GlowWidthId = Shader.PropertyToID("_GlowWidth");
        static readonly int GlowColorBId = Shader.PropertyToID("_GlowColorB");
        static readonly int GlowColorCId = Shader.PropertyToID("_GlowColorC");
        static readonly int GlowChaseId = Shader.PropertyToID("_GlowChase");
        static readonly int GlowCountId = Shader.PropertyToID("_GlowCount");
        static readonly int RimColorId = Shader.PropertyToID("_RimColor");
        static readonly int LengthId = Shader.PropertyToID("_Length");
        static readonly int BeamTintId = Shader.PropertyToID("_Color");
        static readonly int DissolveId = Shader.PropertyToID("_DissolveAmount");
        static readonly int DissolveBaseId = Shader.PropertyToID("_DissolveBase");
        static readonly int DissolveHeightId = Shader.PropertyToID("_DissolveHeight");
        static readonly int RimStrengthId = Shader.PropertyToID("_RimStrength");
        static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");
        /// <summary>
        /// Half width of each shard volley lane, taken from the simulation's shot radius.
        /// </summary>
        static readonly float ShardHalfWidth = (float)Tuning.ShotRadius;
        /// <summary>
        /// Dark base colour for floor cracks and slam scars; every crack is begun with it.
        /// </summary>
        public static readonly Color CrackColour = new Color(0.035f, 0.03f, 0.04f, 1f);
        static readonly int TriId = Shader.PropertyToID("_Tri");
        static readonly int TriSpinId = Shader.PropertyToID("_TriSpin");
        static readonly int TriAId = Shader.PropertyToID("_ColorA");
        static readonly int TriBId = Shader.PropertyToID("_ColorB");
        static readonly int TriCId = Shader.PropertyToID("_ColorC");
        static readonly int ShellFlashId = Shader.PropertyToID("_Flash");
        static readonly int ShellBaseId = Shader.PropertyToID("_Base");
        static readonly int ShellSpecId = Shader.PropertyToID("_Spec");
        static readonly int ShellCapId = Shader.PropertyToID("_Cap");
        static readonly int ShellFresnelId = Shader.PropertyToID("_FresnelPower");
        /// <summary>
        /// One entry per death blast. The x, y and z parts are offsets from the body, applied with
        /// y raised by 0.4 and z lowered by 2.2 and then shrunk as the body kneels, and w is passed
        /// as the last argument of WardenBlast.Explode.
        /// </summary>
        static readonly Vector4[] Blasts =
        {
            new Vector4(-1.9f, 3.5f, 0.3f, 1f),
            new Vector4(1.6f, 2.3f, 0.5f, 1.1f),
            new Vector4(0.2f, 2.9f, -0.4f, 1f),
            new Vector4(-2.3f, 1.6f, 0.2f, 1.15f),
            new Vector4(1f, 0.9f, 0.4f, 1.2f),
            new Vector4(0f, 3.7f, 0f, 2.2f),
        };
        /// <summary>
        /// Seconds after death at which each entry of Blasts fires, in the same order. Both arrays
        /// hold six entries.
        /// </summary>
        static readonly float[] BlastTimes = { 0.3f, 0.7f, 1.05f, 1.4f, 1.7f, 2f };

        /// <summary>
        /// Current world yaw of the warden in degrees, as set by Face.
        /// </summary>
        public float BodyYaw => transform.eulerAngles.y;

        /// <summary>
        /// Draws a red ring under the targeted player during an arc lines wind-up that has not been
        /// cancelled, and hides it in every other case.
        /// </summary>
        void DrawArcMark(SimWorld world, WardenState state, bool winding) {
            if (_arcMark == null) {
                return;
            }
            PlayerState target = winding && state.Attack == WardenAttack.ArcLines && !_cancelSeen ? world.FindPlayer(state.TargetId) : null;
            if (target == null || !target.Alive) {
                _arcMark.Root.SetActive(false);
                return;
            }
            // The ring is 2.5 units across. Shape 4 with ArcCos 1 gives a full ring, and Corner
            // 0.3 is its band width.
            float radius = 1.25f;
            SimScalar diameter = SimScalar.FromSingle(radius * 2f);
            // The centre uses the player's interpolated position, so the ring follows smoothly
            // between simulation ticks.
            var mark = new Desc {
                Centre = _loop.Interpolated(target.Id, target.Position),
                Size = new Vec2(diameter, diameter),
                Shape = 4f, ArcCos = 1f, Corner = 0.3f, FillMode = 0f
            };
            Color red = WardenLook.ArcMarkRed;
            // The colour is raised 1.5 times into HDR and made fully opaque.
            red = new Color(red.r * 1.5f, red.g * 1.5f, red.b * 1.5f, 1f);
            _arcMark.Root.SetActive(true);
            Place(_arcMark, in mark);
            Paint(_arcMark, in mark, red, 1f, 0f, 0f, 0f, false, 1f, 1f, DangerLook.HostileRim);
        }

        /// <summary>
        /// Desc sizes are full diameters: a radius of 2 gives a Size of 4 by 4. Shape 0 with
        /// FillMode 0 is a plain disc.
        /// </summary>
        static Desc Circle(Vec2 centre, float radius) {
            SimScalar diameter = SimScalar.FromSingle(radius * 2f);
            return new Desc { Centre = centre, Size = new Vec2(diameter, diameter), Shape = 0f, FillMode = 0f };
        }

        /// <summary>
        /// TelegraphView.Layout turns the capsule into a centre, size and yaw. FillMode 1 selects
        /// the lane fill.
        /// </summary>
        static Desc Lane(Vec2 from, Vec2 to, float halfWidth) {
            var capsule = new Capsule(from, to, SimScalar.FromSingle(halfWidth));
            TelegraphView.Layout(in capsule, out Vec2 centre, out Vec2 size, out float yaw);
            return new Desc { Centre = centre, Size = size, Yaw = yaw, Shape = 0f, FillMode = 1f };
        }

        /// <summary>
        /// Builds an arc lane that stops at the arena wall. If the lane's end lies before the exit
        /// distance WardenLook.RayExit gives for the centre line, or RayExit gives NaN, a plain
        /// lane is drawn. Otherwise the length is the largest exit among the centre line and both
        /// side edges, so the corners also reach the wall. Shape 8 takes the wall radius in Radii.x
        /// and the wall centre in lane axes in HoleA. For example, with direction (1,0), length 10
        /// and the wall centre at the origin, the centre is (5,0) and HoleA is (-5,0).
        /// </summary>
        static Desc ArcLane(Vec2 from, Vec2 direction, Vec2 simEnd, float halfWidth, Vec2 wallCentre, float wallRadius) {
            float exit = WardenLook.RayExit(from, direction, wallCentre, wallRadius);
            Vec2 toEnd = simEnd - from;
            float along = (float)(direction.X * toEnd.X + direction.Y * toEnd.Y);
            // The 0.001 tolerance keeps a lane that ends right at the exit from switching to the
            // wall-clipped form.
            if (float.IsNaN(exit) || along < exit - 0.001f) {
                return Lane(from, simEnd, halfWidth);
            }
            // The perpendicular (-y, x) scaled by the half width gives the two side edges that
            // RayExit is tested from.
            Vec2 side = new Vec2(-direction.Y, direction.X) * SimScalar.FromSingle(halfWidth);
            float length = Mathf.Max(exit, Mathf.Max(
                WardenLook.RayExit(from + side, direction, wallCentre, wallRadius),
                WardenLook.RayExit(from - side, direction, wallCentre, wallRadius)));
            // If both edge tests and the centre test all give NaN, Mathf.Max returns NaN, and the
            // length falls back to the centre exit.
            if (float.IsNaN(length)) {
                length = exit;
            }
            Vec2 centre = from + direction * SimScalar.FromSingle(length * 0.5f);
            Vec2 toWall = wallCentre - centre;
            return new Desc {
                Centre = centre,
                Size = new Vec2(SimScalar.FromSingle(length), SimScalar.FromSingle(halfWidth * 2f)),
                Yaw = EffectView.FootprintYaw(direction),
                Shape = 8f,
                FillMode = 1f,
                Radii = new Vector4(wallRadius, 0f, 0f, 0f),
                HoleA = new Vector4(
                    (float)(toWall.X * direction.X + toWall.Y * direction.Y),
                    (float)(-toWall.X * direction.Y + toWall.Y * direction.X), 0f, 0f)
            };
        }

        /// <summary>
        /// Sector whose size is the full reach diameter. ArcCos is the cosine of the half angle, so
        /// a 45 degree half arc gives about 0.707. Yaw comes from the facing direction.
        /// </summary>
        static Desc Sector(Vec2 centre, Vec2 direction, float reach, float halfArcDegrees) {
            SimScalar diameter = SimScalar.FromSingle(reach * 2f);
            return new Desc {
                Centre = centre, Size = new Vec2(diameter, diameter), Yaw = EffectView.FootprintYaw(direction),
                Shape = 3f, ArcCos = Mathf.Cos(halfArcDegrees * Mathf.Deg2Rad), Corner = 0f, FillMode = 0f
            };
        }

        /// <summary>
        /// Ring whose Size covers the outer edge, radius plus half the thickness, with Corner
        /// holding the full thickness. For example, radius 5 and thickness 2 give Size 12 and
        /// Corner 2, a band from 4 to 6.
        /// </summary>
        static Desc Ring(Vec2 centre, float radius, float thickness) {
            float half = thickness * 0.5f;
            float outer = radius + half;
            SimScalar diameter = SimScalar.FromSingle(outer * 2f);
            return new Desc { Centre = centre, Size = new Vec2(diameter, diameter), Shape = 4f, ArcCos = 1f, Corner = half * 2f, FillMode = 0f };
        }

        /// <summary>
        /// Annulus whose Corner is the band width. Inner 3 and outer 5 give Size 10 and Corner 2.
        /// </summary>
        static Desc Annulus(Vec2 centre, float inner, float outer, float fillMode = 0f) {
            SimScalar diameter = SimScalar.FromSingle(outer * 2f);
            return new Desc { Centre = centre, Size = new Vec2(diameter, diameter), Shape = 4f, ArcCos = 1f, Corner = outer - inner, FillMode = fillMode };
        }

        /// <summary>
        /// Flame band with band.x as inner radius and band.y as outer radius. Corner is the band
        /// width and Radii.y carries the sweep reach. ArcCos is the cosine of half the sweep angle
        /// after conversion by the fixed-point factor. Shape 6 selects this form.
        /// </summary>
        static Desc FlameBand(Vec2 centre, Vec2 facing, Vector2 band) {
            SimScalar diameter = SimScalar.FromSingle(band.y * 2f);
            return new Desc {
                Centre = centre,
                Size = new Vec2(diameter, diameter),
                Yaw = EffectView.FootprintYaw(facing),
                Shape = 6f,
                ArcCos = Mathf.Cos((float)(Tuning.FlameSweepDegrees * SimScalar.Half * SimScalar.FromRaw(74961320L))),
                Corner = band.y - band.x,
                Radii = new Vector4(0f, (float)Tuning.FlameSweepReach, 0f, 0f),
                FillMode = 0f
            };
        }

        /// <summary>
        /// Returns the numbers a band is drawn with: Radii.x, which FlameBand leaves at 0, the band
        /// width, and the sweep reach.
        /// </summary>
        public static (float, float, float) FlameBandDrawn(Vector2 band) {
            Desc drawn = FlameBand(Vec2.Zero, new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f)), band);
            return (drawn.Radii.x, drawn.Corner, drawn.Radii.y);
        }

        /// <summary>
        /// Returns the drawn outer radius and the thickness of a glacial ring band; radius 5 and
        /// thickness 2 give (6, 2).
        /// </summary>
        public static (float, float) GlacialBandDrawn(float radius, float thickness) {
            Desc drawn = Ring(Vec2.Zero, radius, thickness);
            return ((float)(drawn.Size.X * SimScalar.Half), drawn.Corner);
        }

        /// <summary>
        /// The glacial ring path runs from the fixed GlacialRingFrom radius out to the given
        /// radius.
        /// </summary>
        static Desc GlacialPath(Vec2 centre, float to) {
            return Annulus(centre, (float)Tuning.GlacialRingFrom, to, 0f);
        }

        public static (float, float) GlacialPathDrawn() {
            return GlacialPathDrawn((float)Tuning.GlacialRingTo);
        }

        /// <summary>
        /// Recovers the drawn inner and outer radii from the annulus: outer is half the Size, inner
        /// is outer minus Corner.
        /// </summary>
        public static (float, float) GlacialPathDrawn(float to) {
            Desc drawn = GlacialPath(Vec2.Zero, to);
            float outer = (float)(drawn.Size.X * SimScalar.Half);
            return (outer - drawn.Corner, outer);
        }

        public static IReadOnlyList<Vector2> FlameBandsDrawn(float gap) {
            return WardenLook.FlameBands(gap);
        }

        /// <summary>
        /// Full arena disc (Shape 5) with up to three round holes at the safe marks. Holes are
        /// offsets from the disc centre with NovaSafeRadius each. Unused slots get zero offset and
        /// zero radius, and marks past the third are ignored.
        /// </summary>
        static Desc Arena(Vec2 centre, float radius, List<Vec2> safe) {
            Vec2 rift = centre;
            Vector4 Hole(int i) {
                if (i >= safe.Count) {
                    return new Vector4(0f, 0f, 0f, 0f);
                }
                return new Vector4((float)(safe[i].X - rift.X), (float)(safe[i].Y - rift.Y), 0f, 0f);
            }
            float R(int i) {
                if (i >= safe.Count) {
                    return 0f;
                }
                return (float)Tuning.NovaSafeRadius;
            }
            SimScalar diameter = SimScalar.FromSingle(radius * 2f);
            return new Desc {
                Centre = rift, Size = new Vec2(diameter, diameter), Shape = 5f, FillMode = 0f,
                Radii = new Vector4(R(0), R(1), R(2), 0f), HoleA = Hole(0), HoleB = Hole(1), HoleC = Hole(2)
            };
        }

        /// <summary>
        /// Must run once before anything draws. It stores the callbacks, loop and id, records the
        /// birth time and builds the drawing objects. Every quad needs the effects telegraph's
        /// footprint renderer, so without one none of them exist, and the draw methods fall back on
        /// their null checks.
        /// </summary>
        public void Bind(GameLoop loop, int enemyId, EffectLibrary effects, Action<Vec2, FeedbackRules.ShakeTier, float> onImpact = null, Action<Vec2, FeedbackRules.ShakeTier> onShake = null) {
            TelegraphView telegraph = effects != null ? effects.Telegraph : null;
            _onImpact = onImpact;
            _onShake = onShake;
            _fx = effects;
            _loop = loop;
            EnemyId = enemyId;
            _born = Time.time;
            _block = new MaterialPropertyBlock();
            // Starting wind-up length in ticks, from EmberWindUp for the warden's floor, or floor
            // 1 with no warden. OnTelegraphStarted or WindTicks replace it later.
            _windTicks = Tuning.Ticks(WardenRules.EmberWindUp(loop.EventWorld.Warden != null ? loop.EventWorld.Warden.Floor : 1));
            if (_enemy == null) {
                _enemy = GetComponent<EnemyView>();
            }
            if (_enemy != null) {
                // Face rotates the transform itself, so the enemy view is told that facing comes
                // from outside.
                _enemy.ExternalFacing = true;
            }
            _shapes = new GameObject("WardenTelegraphs").transform;
            if (telegraph != null && telegraph.FootprintRenderer != null) {
                // The clone is disabled and its component switched off; only its footprint
                // renderer is used, as the template for every Quad.
                _prototype = Instantiate(telegraph, _shapes);
                _prototype.gameObject.SetActive(false);
                _prototype.enabled = false;
                _footprint = _prototype.FootprintRenderer;
                _shadow = new Quad(_footprint, _shapes);
                _contact = new Quad(_footprint, _shapes);
                MeshFilter filter = _footprint.GetComponent<MeshFilter>();
                if (filter != null) {
                    _quad = filter.sharedMesh;
                }
                _waveFront = new Quad(_footprint, _shapes);
                _waveTrail = new Quad(_footprint, _shapes);
                _shock = new Quad(_footprint, _shapes);
                _shockEcho = new Quad(_footprint, _shapes);
                _shockGlow = new Quad(_footprint, _shapes);
                _lashFlash = new Quad(_footprint, _shapes);
                // Nova bubbles sort at 6 and their shades at 5, above the nova ring layers.
                for (int i = 0; i < NovaCircles; i++) {
                    _novaBase[i] = Layered(new Quad(_footprint, _shapes), 6);
                    _novaShade[i] = Layered(new Quad(_footprint, _shapes), 5);
                }
                // The nova layers sort in order from scorch (-3) and scorch core (-2) up through
                // trail, mid and front to flash (2).
                _novaScorch = Layered(new Quad(_footprint, _shapes), -3);
                _novaScorchCore = Layered(new Quad(_footprint, _shapes), -2);
                _novaTrail = Layered(new Quad(_footprint, _shapes), -1);
                _novaMid = Layered(new Quad(_footprint, _shapes), 0);
                _novaFront = Layered(new Quad(_footprint, _shapes), 1);
                _novaFlash = Layered(new Quad(_footprint, _shapes), 2);
                _novaLayers = new[] { _novaFlash, _novaScorch, _novaScorchCore, _novaTrail, _novaMid, _novaFront };
                // The dome mesh and material come from the death blast's "Dome" child. A
                // "WardenNovaDome" material in Resources replaces the material when present.
                Transform dome = effects.DeathBlast != null ? effects.DeathBlast.transform.Find("Dome") : null;
                if (dome != null) {
                    MeshFilter domeFilter = dome.GetComponent<MeshFilter>();
                    _domeMesh = domeFilter != null ? domeFilter.sharedMesh : null;
                    MeshRenderer domeRenderer = dome.GetComponent<MeshRenderer>();
                    _domeMaterial = domeRenderer != null ? domeRenderer.sharedMaterial : null;
                }
                Material novaDome = Resources.Load<Material>("WardenNovaDome");
                if (novaDome != null) {
                    _domeMaterial = novaDome;
                }
                _charge = new Quad(_footprint, _shapes);
                // The arc mark sorts at 8, above every nova layer.
                _arcMark = Layered(new Quad(_footprint, _shapes), 8);
                _rift = WardenRift.Create(_footprint, _shapes, "Rift");
                _hold = new WardenHoldView(_footprint, _shapes, effects != null ? effects.ArcMaterial : null);
                _landingRift = WardenRift.Create(_footprint, _shapes, "LandingRift");
            }
            // Strikes and wind are built even without a footprint, so their own drawing still
            // works.
            _strikes = new WardenStrikes(effects);
            _strikes.Shake = onShake;
            _wind = new WardenWind(_chips != null ? _chips.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null, null);
            MakeHalos();
            if (_model != null) {
                // The model's rest rotation is kept, so slump, turn tilt and kneel rotations are
                // composed onto it rather than accumulating.
                _modelRest = _model.localRotation;
            }
            _stunStars = transform.Find("StunStars");
            EnemyState enemy = loop.EventWorld.FindEnemy(enemyId);
            if (enemy != null) {
                WardenState warden = loop.EventWorld.Warden;
                if (warden != null) {
                    // Snaps the body to the warden's facing on bind instead of turning into it.
                    transform.rotation = ViewMotion.Facing(warden.Facing, transform.rotation);
                }
                WardenRift.TakeIntro(enemy.Position, WardenLook.EmergeSeconds);
            }
        }

        /// <summary>
        /// Builds one world-space particle system per core. Each holds a single particle that Halo
        /// sets by hand every frame, so emission and shape are off and the lifetime is 1000
        /// seconds. Without the chips material no halos are made, and Halo returns at once.
        /// </summary>
        void MakeHalos() {
            Material material = _chips != null ? _chips.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null;
            if (material == null) {
                return;
            }
            _halos = new ParticleSystem[_cores.Length];
            for (int i = 0; i < _cores.Length; i++) {
                GameObject go = new GameObject("Halo" + i);
                go.transform.SetParent(transform, false);
                ParticleSystem halo = go.AddComponent<ParticleSystem>();
                halo.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = halo.main;
                main.loop = true;
                main.playOnAwake = false;
                main.maxParticles = 1;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = 1000f;
                main.startSpeed = 0f;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                ParticleSystem.EmissionModule emission = halo.emission;
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = halo.shape;
                shape.enabled = false;
                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = material;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.maxParticleSize = 4f;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                halo.Play();
                _halos[i] = halo;
            }
        }

        /// <summary>
        /// Rewrites the one halo particle of the given core. A near-zero alpha or size clears it
        /// instead. The colour is clamped to 0–1 because a particle's start colour is stored in
        /// 8-bit channels.
        /// </summary>
        void Halo(int index, Vector3 at, float size, Color colour) {
            if (index >= _halos.Length || _halos[index] == null) {
                return;
            }
            ParticleSystem halo = _halos[index];
            if (colour.a <= 0.01f || size <= 0.01f) {
                halo.Clear();
                return;
            }
            ParticleSystem.Particle[] particles = _haloParticle;
            particles[0].position = at;
            particles[0].startSize = size;
            particles[0].startColor = new Color(Mathf.Clamp01(colour.r), Mathf.Clamp01(colour.g), Mathf.Clamp01(colour.b), Mathf.Clamp01(colour.a));
            // The remaining lifetime is pushed high on every call, so the particle never expires
            // between frames.
            particles[0].remainingLifetime = 999f;
            particles[0].startLifetime = 1000f;
            particles[0].rotation = 0f;
            halo.SetParticles(particles, 1);
        }

        /// <summary>
        /// Cleans up everything outside the warden's own hierarchy: the faceted heart mesh, attack
        /// residue, strikes, hold view, wind and the shape root.
        /// </summary>
        void OnDestroy() {
            if (_heartFacets != null) {
                if (Application.isPlaying) {
                    Destroy(_heartFacets);
                } else {
                    DestroyImmediate(_heartFacets);
                }
            }
            NovaClear.Off();
            ClearAttackResidue();
            _strikes?.Clear();
            _hold?.Destroy();
            _wind?.Destroy();
            if (_shapes != null) {
                Destroy(_shapes.gameObject);
            }
        }

        /// <summary>
        /// Forwards a shell hit to the hold view only while the warden is alive and bound, and only
        /// when ShellFlares accepts the amount.
        /// </summary>
        public void ShellHit(SimScalar amount) {
            if (_dead || _loop == null || !WardenLook.ShellFlares(_loop.EventWorld.Warden, amount)) {
                return;
            }
            _hold?.Struck();
        }

        /// <summary>
        /// Stamps the hit time. PlaceCores and DrawHeart fade a white flash from it with BossFlare
        /// over 0.18 seconds.
        /// </summary>
        public void Hit() {
            _flashStart = Time.time;
        }

        /// <summary>
        /// Stamps the stagger time, which brightens the body rim for 0.4 seconds in PaintBody.
        /// </summary>
        public void Staggered() {
            _staggerAccentAt = Time.time;
        }

        /// <summary>
        /// Stamps the phase change time, which drives a one-second seam flash, core jitter and rift
        /// wobble.
        /// </summary>
        public void PhaseChanged() {
            _phaseAt = Time.time;
        }

        /// <summary>
        /// Turns the wind-up length into whole ticks, rounded and never below 1. It also clears
        /// both cancel flags for the new telegraph.
        /// </summary>
        public void OnTelegraphStarted(float seconds) {
            _windTicks = Mathf.Max(1, Mathf.RoundToInt(seconds / (float)Tuning.TickSeconds));
            _cancelled = false;
            _cancelSeen = false;
        }

        /// <summary>
        /// Sets both cancel flags. `_cancelled` picks the shatter ending once the shapes go, and
        /// `_cancelSeen` blocks strike resolution and the cancelled attack's drawing until the next
        /// telegraph starts.
        /// </summary>
        public void OnTelegraphCancelled() {
            _cancelled = true;
            _cancelSeen = true;
        }

        /// <summary>
        /// Any call clears the pending stop tick. Stopping ends the wind. Starting centres it on
        /// the room bound, or else on the rift or the enemy position, with the given angle.
        /// </summary>
        public void OnWind(bool blowing, float degrees) {
            _confirmedWindStopTick = null;
            if (_wind == null) {
                return;
            }
            if (!blowing) {
                _wind.End();
                return;
            }
            SimWorld world = _loop != null ? _loop.EventWorld : null;
            if (world == null) {
                return;
            }
            WardenState warden = world.Warden;
            EnemyState enemy = world.FindEnemy(EnemyId);
            ArenaDisc(world, warden != null ? warden.Rift : enemy != null ? enemy.Position : Vec2.Zero, out Vec2 centre, out float radius);
            _wind.Begin(centre, radius, degrees);
        }

        /// <summary>
        /// Keeps the wind in line with confirmed state. While the nova wind blows, it restarts a
        /// stopped wind once the warning tick reaches the state's start. Once it stops, the first
        /// confirmed tick is stored and the wind ends when the presentation tick reaches it: with a
        /// stored 120, a presentation tick of 119.4 keeps blowing and 120.0 ends it.
        /// </summary>
        internal void ReconcileWind(WardenState state, int confirmedTick, double presentationTick) {
            if (WardenAttacks.NovaWindBlows(state)) {
                _confirmedWindStopTick = null;
                if (_wind != null && !_wind.Blowing && _loop.WarningTick >= state.Ai.StateStartTick) {
                    OnWind(true, (float)state.NovaWindAngle);
                }
                return;
            }
            if (_wind?.Blowing != true) {
                return;
            }
            if (!_confirmedWindStopTick.HasValue) {
                _confirmedWindStopTick = confirmedTick;
            }
            if (presentationTick >= _confirmedWindStopTick.Value) {
                _wind.End();
            }
        }

        /// <summary>
        /// Runs once. It restores the model scale that stance swell may have changed, records where
        /// and when death happened, and clears all combat visuals. From then on, Draw runs only
        /// DrawDeath.
        /// </summary>
        public void Die() {
            if (_dead) {
                return;
            }
            _dead = true;
            if (_bonesFound && _model != null) {
                _model.localScale = _modelScale0;
            }
            _deadAt = Time.time;
            _deadPosition = transform.position;
            _deadSim = SimSpace.ToSim(_deadPosition);
            ClearCombatPresentation();
            if (_shadow != null) {
                _shadow.Root.SetActive(false);
            }
            if (_contact != null) {
                _contact.Root.SetActive(false);
            }
        }

        internal void ClearCombatPresentation() {
            NovaClear.Off();
            ClearShapes();
            HideWave();
            HideNova();
            _strikes?.Clear();
            _hold?.Clear();
            ClearAttackResidue();
            _wind?.Clear();
            // Drawing a rift with zero amount hides it.
            _landingRift?.Draw(Vec2.Zero, 0f, 0f, 0f);
            _rift?.Draw(Vec2.Zero, 0f, 0f, 0f);
            if (_enemy != null) {
                _enemy.Dazed = false;
            }
        }

        /// <summary>
        /// Hides the shock and flash quads, and releases every crack, slam scar and shard spawned
        /// by attacks.
        /// </summary>
        void ClearAttackResidue() {
            foreach (Quad quad in new[] { _shock, _shockEcho, _shockGlow, _lashFlash, _arcMark }) {
                if (quad != null && quad.Root != null) {
                    quad.Root.SetActive(false);
                }
            }
            foreach (WardenFloorCrack crack in _cracks) {
                if (crack != null) {
                    ReleaseAttackObject(crack.gameObject);
                }
            }
            _cracks.Clear();
            foreach (GameObject scar in _slamScars) {
                if (scar != null) {
                    ReleaseAttackObject(scar);
                }
            }
            _slamScars.Clear();
            foreach (Shard shard in _shardList) {
                if (shard.T != null) {
                    ReleaseAttackObject(shard.T.gameObject);
                }
            }
            _shardList.Clear();
        }

        /// <summary>
        /// The object is deactivated first so it vanishes this frame, since Destroy only takes
        /// effect at the end of the frame. DestroyImmediate covers edit mode.
        /// </summary>
        static void ReleaseAttackObject(GameObject root) {
            root.SetActive(false);
            if (Application.isPlaying) {
                Destroy(root);
                return;
            }
            DestroyImmediate(root);
        }

        /// <summary>
        /// Drops the callbacks so no shake or impact can fire afterwards, clears the residue and
        /// destroys the whole warden object. OnDestroy then removes the shape root.
        /// </summary>
        public void Discard() {
            _onImpact = null;
            _onShake = null;
            _discarded = true;
            _strikes?.Clear();
            _hold?.Clear();
            ClearAttackResidue();
            foreach (WardenFloorCrack crack in _cracks) {
                if (crack != null) {
                    Destroy(crack.gameObject);
                }
            }
            _cracks.Clear();
            foreach (GameObject scar in _slamScars) {
                if (scar != null) {
                    Destroy(scar);
                }
            }
            _slamScars.Clear();
            Destroy(gameObject);
        }

        /// <summary>
        /// With execution order 100, this LateUpdate runs after default-order scripts' LateUpdate
        /// in the same frame.
        /// </summary>
        void LateUpdate() {
            Draw();
        }

        void Draw() {
            if (_loop == null) {
                return;
            }
            // Before death, and after it, time is wall time since birth plus the offset kept from
            // the last live frame, so the death clock continues without a jump.
            float time = Time.time - _born + _clockOffset;
            if (_dead) {
                NovaClear.Off();
                DrawDeath(time);
                return;
            }
            _wind?.Draw(Time.deltaTime);
            SimWorld world = _loop.EventWorld;
            WardenState state = world.Warden;
            EnemyState enemy = world.FindEnemy(EnemyId);
            // NovaClear gets the warden state only when this view's enemy is the warden.
            NovaClear.Apply(state != null && state.EnemyId == EnemyId ? state : null);
            // When the enemy is gone or the warden belongs to another enemy, everything is hidden.
            // Shards keep simulating so debris already thrown finishes falling.
            if (enemy == null || state == null || state.EnemyId != EnemyId) {
                ClearShapes();
                HideWave();
                HideNova();
                SettleRift(0f, 0f);
                _landingRift?.Draw(Vec2.Zero, 0f, 0f, 0f);
                _strikes?.Clear();
                _hold?.Clear();
                ClearAttackResidue();
                _wind?.Clear();
                for (int i = 0; i < _halos.Length; i++) {
                    Halo(i, Vector3.zero, 0f, Color.clear);
                }
                if (_enemy != null) {
                    _enemy.Dazed = false;
                }
                DrawShards();
                return;
            }
            int tick = world.Tick;
            float renderTick = _loop.WarningTick;
            // Alpha is the fraction of the render tick past the simulation tick: tick 100 with
            // warning tick 100.4 gives 0.4.
            float alpha = renderTick - tick;
            float dt = Time.deltaTime;
            // The live clock comes from the render tick, and the offset kept here lets the
            // wall-time clock after death start from the same value.
            time = renderTick * (float)Tuning.TickSeconds;
            _clock = time;
            _clockOffset = time - (Time.time - _born);
            AiState ai = state.Ai;
            ArenaDisc(world, state.Rift, out _wallCentre, out _wallRadius);
            _strikes?.Wall(_wallCentre, _wallRadius);
            bool teleporting = WardenLook.GoneUntilLanding(ai.State, enemy.Position, state.Rift);
            // The falling edge of teleporting is a landing. It starts a 0.4 second emergence and
            // lets Face snap to the new facing.
            if (_wasTeleporting && !teleporting) {
                _emergeTick = tick;
                _emergeSeconds = 0.4f;
                _faced = false;
            }
            _wasTeleporting = teleporting;
            bool staggered = state.Staggered(tick);
            // On the first frame the step is infinite, so the slump snaps to its target.
            float slumpStep = _settled ? dt : float.PositiveInfinity;
            _slump = Mathf.MoveTowards(_slump, staggered ? 1f : 0f, slumpStep * 5f);
            float slump = Mathf.SmoothStep(0f, 1f, _slump);
            // A sink clip counts as movement only when it started before SinkEndTick.
            bool moving = WardenLook.Clip(ai.State) != WardenLook.WardenClip.Sink || ai.StateStartTick < state.SinkEndTick;
            _stepping = moving && WardenLook.Stepping(in ai, tick);
            float step = _stepping ? WardenLook.StepOut(in ai, renderTick) : 0f;
            bool sinking = moving && WardenLook.Clip(ai.State) == WardenLook.WardenClip.Sink;
            // The dissolve curve depends on what the body is doing: teleporting, sinking or
            // stepping.
            float dissolve = teleporting ? WardenLook.TeleportDissolve(step) : sinking ? WardenLook.SinkDissolve(step) : WardenLook.StepDissolve(step);
            bool inRift = state.InRift;
            // Inside the rift and not stepping, the body is fully dissolved.
            if (inRift && !_stepping) {
                dissolve = 1f;
            }
            // Leaving the rift replays the rift intro at the enemy position.
            if (_wasInRift && !inRift) {
                WardenRift.TakeIntro(enemy.Position, WardenLook.EmergeSeconds);
            }
            _wasInRift = inRift;
            if (!_shownSeeded || !inRift) {
                _shown = state.Phase;
                _shownSeeded = true;
            }
            // Depth below the floor: 1.6 per unit of dissolve plus 0.95 per unit of slump.
            // Dissolve 0.5 with full slump gives 1.75.
            float sink = 1.6f * dissolve + 0.95f * slump;
            // An emerge clip restarts the emergence from the state's own start, using the state's
            // length when it has one.
            if (WardenLook.Clip(ai.State) == WardenLook.WardenClip.Emerge) {
                _emergeTick = ai.StateStartTick;
                float seconds = StateClock.Seconds(in ai);
                _emergeSeconds = seconds > 0f ? seconds : WardenLook.EmergeSeconds;
            }
            float emerge = WardenLook.Emerge(_emergeTick, renderTick, _emergeSeconds);
            // During emergence the body rises along an ease-out curve with exponent 2.2. At emerge
            // 0 it is 4.2 deeper, and at 0.5 the rise is about 0.78, leaving about 0.92 extra
            // depth. It also stays at least partly dissolved until emerge 0.8.
            if (emerge >= 0f && emerge < 1f) {
                float rise = 1f - Mathf.Pow(1f - emerge, 2.2f);
                sink += 4.2f * (1f - rise);
                dissolve = Mathf.Max(dissolve, 1f - WardenLook.Edge(0f, 0.8f, emerge));
            }
            Presence = 1f - dissolve;
            Vector3 position = transform.position;
            position.y = -sink;
            transform.position = position;
            float baseY = position.y;
            Face(world, state, enemy);
            Slump(slump, time, state, tick, alpha);
            // Health fraction clamped to 0–1, treated as full when max health is zero.
            float health = enemy.MaxHealth > SimScalar.Zero ? Mathf.Clamp01((float)(enemy.Health / enemy.MaxHealth)) : 1f;
            Color crack = WardenLook.Crack(state, tick, _shown, alpha);
            DetectFlare(state, tick);
            PaintBody(state, tick, alpha, time, dissolve, baseY, health, crack);
            PlaceCores(state, tick, time, dissolve);
            DrawHeart(state, tick, time, dissolve);
            DrawCrystals(crack, dissolve, state, tick, time);
            DrawShadow(enemy, dissolve);
            // Rift easing uses dt 0 on the first frame so the rift snaps, the same as the slump.
            DrawRift(state, enemy, tick, alpha, _settled ? dt : 0f);
            _settled = true;
            DrawTelegraph(world, state, enemy, tick, alpha);
            bool winding = WardenLook.Winding(in ai);
            // A wind-up is new when winding starts, or when a different StateStartTick shows a
            // back-to-back wind-up. Either way the previous one is resolved first.
            bool windStarted = winding && (!_wasWinding || ai.StateStartTick != _windStart);
            if (_wasWinding && (!winding || windStarted)) {
                WindEnded(world, state, enemy, tick);
            }
            if (windStarted) {
                // When the loop does not own the simulation, the telegraph length is worked out
                // here from the state's tick span.
                if (!_loop.OwnsSimulation) {
                    OnTelegraphStarted((ai.StateEndTick - ai.StateStartTick) * (float)Tuning.TickSeconds);
                }
                _windStart = ai.StateStartTick;
                // The pose at the moment a new wind-up starts is kept so Stance can blend from it.
                _chainFrom = _stancePose;
                _chainCarry = _stanceSeeded;
            }
            if (winding) {
                if (windStarted) {
                    _clipStarted = false;
                }
                _windFacing = state.Facing;
                _windAim = state.Aim;
                _windTicks = WardenLook.WindTicks(state, _windTicks);
                _windAttack = state.Attack;
                ArenaDisc(world, state.Rift, out Vec2 arenaCentre, out float arenaRadius);
                _strikes?.Winding(state, enemy, tick, alpha, arenaCentre, arenaRadius);
                float secondsLeft = WardenLook.SecondsLeft(in ai, renderTick);
                // The attack clip is triggered once per wind-up when 0.56 seconds or less remain,
                // and only for stances that use a clip.
                if (!_clipStarted && secondsLeft <= 0.56f) {
                    _clipStarted = true;
                    if (_enemy != null && WardenStance.UsesClip(WardenStance.Of(state.Attack))) {
                        _enemy.PlayAttack();
                    }
                }
            } else {
                _clipStarted = false;
            }
            _wasWinding = winding;
            IntroRoar(state, enemy, renderTick);
            _strikes?.Thunder(state, tick);
            float pivot = StateClock.TurnPivot(in ai, renderTick);
            // Stance is suppressed by slump or by dissolve; at dissolve 0.5 it is fully off. The
            // turn pivot is signed by TurnSide.
            Stance(state, tick, alpha, winding, Mathf.Max(slump, Mathf.Clamp01(dissolve * 2f)), pivot > 0f ? pivot * TurnSide(world, state, enemy) : 0f);
            bool ringRunning = WardenAttacks.RingFrontRunning(state, tick, 0);
            int ringTick = Mathf.FloorToInt(renderTick);
            // Ring radius is interpolated between this tick and the next: radii 6 and 7 with
            // render tick 40.25 give 6.25.
            float ringRadius = ringRunning
                ? Mathf.Lerp((float)WardenAttacks.RingRadius(state, ringTick, 0), (float)WardenAttacks.RingRadius(state, ringTick + 1, 0), renderTick - ringTick)
                : 0f;
            // -1 tells the strikes and DrawChargeAndFront that there is no frost charge; otherwise
            // it is the wind-up phase.
            float frostCharge = winding && state.Attack == WardenAttack.GlacialRing ? Mathf.Max(0f, StateClock.Phase(in ai, renderTick)) : -1f;
            float ringSpeed = (float)WardenRules.RingSpeed(state.Floor);
            _ringThickness = (float)WardenRules.RingThickness(state.Encounter);
            _strikes?.Ring(ringRunning, state.RingCentre, ringRadius, ringSpeed, _ringThickness, (float)WardenAttacks.RingTo(state));
            _strikes?.DrawSpikes(ringSpeed, _ringThickness);
            _strikes?.FrostCharge(enemy.Position, (float)enemy.Radius, frostCharge);
            DrawWave(enemy, state.RingCentre, ringRunning, ringRadius, frostCharge);
            DrawShock(enemy);
            DrawNova(world, state, enemy, winding, tick, alpha);
            DrawArcMark(world, state, winding);
            DrawShards();
            _hold?.Step(state, state.Rift, renderTick, dt, _wallCentre, _wallRadius);
        }

        /// <summary>
        /// Turns the body toward the warden's facing. During an arc lines wind-up or run with a
        /// live target, the yaw is locked to the lane nearest the target and blended in from the
        /// current yaw. After unlock, the goal walks back to the real facing. Otherwise a
        /// spring-like TurnStep is used, with stiffer settings during the Turn stage.
        /// </summary>
        void Face(SimWorld world, WardenState state, EnemyState enemy) {
            _arenaCentre = SimSpace.ToWorld(state.Rift, 0f);
            Vec2 facing = state.Facing;
            bool arcLocked = false;
            float laneYaw = 0f;
            int lane = 0;
            if (state.Attack == WardenAttack.ArcLines && !_cancelSeen) {
                if (WardenLook.Winding(in state.Ai) || WardenLook.Running(in state.Ai, WardenAttack.ArcLines, world.Tick)) {
                    PlayerState target = world.FindPlayer(state.TargetId);
                    if (target != null && target.Alive) {
                        // ArcDrawDegrees gets the same tick fraction as Describe, so the body and
                        // the drawn lanes agree.
                        float aimDegrees = ArcDrawDegrees(state.Aim, world.Tick, _loop.WarningTick - world.Tick);
                        Vec2 toTarget = target.Position - enemy.Position;
                        int lines = WardenRules.ArcLineCount(state.Encounter);
                        int nearest = WardenLook.NearestLane(
                            Mathf.Atan2((float)state.Aim.Y, (float)state.Aim.X) * Mathf.Rad2Deg, lines,
                            Mathf.Atan2((float)toTarget.Y, (float)toTarget.X) * Mathf.Rad2Deg);
                        // Lane angle equals the interpolated aim plus the lane index times the
                        // lane spacing: aim 10 degrees with 4 lines and lane 2 gives 190 degrees.
                        float radians = (aimDegrees + nearest * (360f / lines)) * Mathf.Deg2Rad;
                        facing = new Vec2(SimScalar.FromSingle(Mathf.Cos(radians)), SimScalar.FromSingle(Mathf.Sin(radians)));
                        arcLocked = true;
                        lane = nearest;
                        laneYaw = ViewMotion.Facing(facing, transform.rotation).eulerAngles.y;
                    }
                }
            }
            // A facing below the fixed length threshold is ignored, and the rotation is left as
            // is.
            if (facing.LengthSquared < SimScalar.FromRaw(4294L)) {
                return;
            }
            Quaternion goal = ViewMotion.Facing(facing, transform.rotation);
            // The first facing after bind or landing snaps instead of turning.
            if (!_faced) {
                _faced = true;
                transform.rotation = goal;
                return;
            }
            float dt = Time.deltaTime;
            float yaw = transform.eulerAngles.y;
            float goalYaw = goal.eulerAngles.y;
            if (arcLocked) {
                // A new lock, or a jump to another lane, records the yaw offset and the time, and
                // ArcLockedYaw blends that offset away as time passes.
                if (!_arcBlend || lane != _arcLane) {
                    _arcBlend = true;
                    _arcLane = lane;
                    _arcOffset0 = Mathf.DeltaAngle(laneYaw, yaw);
                    _arcLockAt = Time.time;
                }
                float locked = WardenLook.ArcLockedYaw(laneYaw, _arcOffset0, Time.time - _arcLockAt);
                _arcGoal = locked;
                // Velocity is zeroed so turning resumes from rest after the lock.
                _yawVelocity = 0f;
                transform.rotation = Quaternion.Euler(0f, locked, 0f);
                LockedYaw = Mathf.DeltaAngle(laneYaw, transform.eulerAngles.y);
                return;
            }
            LockedYaw = float.NaN;
            // After the lock ends, the goal moves from the lane yaw toward the real facing at a
            // capped rate, and the blend ends within 0.01 degrees.
            if (_arcBlend) {
                _arcGoal = Mathf.MoveTowardsAngle(_arcGoal, goalYaw, WardenLook.ArcFaceDegreesPerSecond * dt);
                if (Mathf.Abs(Mathf.DeltaAngle(_arcGoal, goalYaw)) < 0.01f) {
                    _arcBlend = false;
                }
                goalYaw = _arcGoal;
            }
            float turned = state.Ai.State.Stage == AiStage.Turn
                ? WardenLook.TurnStep(yaw, goalYaw, ref _yawVelocity, dt, 420f, 2400f, 8f)
                : WardenLook.TurnStep(yaw, goalYaw, ref _yawVelocity, dt);
            transform.rotation = Quaternion.Euler(0f, turned, 0f);
            // Frame-rate independent smoothing: at 60 frames a second the lean moves about 9.5
            // percent of the way per frame and the core lag about 8 percent.
            _turnLean = Mathf.Lerp(_turnLean, _yawVelocity, 1f - Mathf.Exp(-6f * dt));
            _coreLag = Mathf.Lerp(_coreLag, _yawVelocity, 1f - Mathf.Exp(-5f * dt));
        }

        /// <summary>
        /// Caches the aims of two consecutive ticks and interpolates the angle between them by
        /// alpha. The cache resets when the tick goes backwards or skips ahead by more than one.
        /// LerpAngle takes the short way, so 350 to 10 degrees at 0.5 gives 0.
        /// </summary>
        float ArcDrawDegrees(Vec2 aim, int tick, float alpha) {
            if (_arcTick < 0 || tick < _arcTick || tick > _arcTick + 1) {
                _arcFrom = aim;
                _arcTo = aim;
                _arcTick = tick;
            } else if (tick != _arcTick) {
                _arcFrom = _arcTo;
                _arcTo = aim;
                _arcTick = tick;
            }
            return Mathf.LerpAngle(
                Mathf.Atan2((float)_arcFrom.Y, (float)_arcFrom.X) * Mathf.Rad2Deg,
                Mathf.Atan2((float)_arcTo.Y, (float)_arcTo.X) * Mathf.Rad2Deg, alpha);
        }

        /// <summary>
        /// Collects children whose names start with "Fist", inactive ones included, on first call.
        /// Returns the farthest one's distance along the body's forward axis, or negative infinity
        /// when there are none.
        /// </summary>
        public float FistReach() {
            if (_fists == null) {
                var fists = new List<Transform>();
                foreach (Transform child in GetComponentsInChildren<Transform>(true)) {
                    if (child.name.StartsWith("Fist")) {
                        fists.Add(child);
                    }
                }
                _fists = fists.ToArray();
            }
            float reach = float.NegativeInfinity;
            foreach (Transform fist in _fists) {
                reach = Mathf.Max(reach, Vector3.Dot(fist.position - transform.position, transform.forward));
            }
            return reach;
        }

        /// <summary>
        /// Applies the stagger slump. The enemy is dazed past half slump. The model pitches 22
        /// degrees at full slump with a 4 degree sway plus the turn tilt. The rotation is written
        /// only while something is off rest, plus the frame leaving the slump.
        /// </summary>
        void Slump(float slump, float time, WardenState state, int tick, float alpha) {
            bool slumped = slump > 0.01f;
            if (_enemy != null) {
                _enemy.Dazed = slump > 0.5f;
            }
            float tilt = WardenLook.TurnTilt(_turnLean);
            if (_model != null) {
                if (slumped || _posed || Mathf.Abs(tilt) > 0.01f) {
                    _model.localRotation = Quaternion.Euler(22f * slump, 0f, 4f * slump * Mathf.Sin(time * 2.3f) + tilt) * _modelRest;
                }
            }
            if (slumped && _enemy != null) {
                // Duck pose weight is 0.5 times slump scaled by 1.4, so it reaches its full 0.5 at
                // about 0.71 slump.
                _enemy.HoldPose("Duck", 0.5f * Mathf.Clamp01(slump * 1.4f));
            } else if (_posed && _enemy != null) {
                // The duck pose is released on the first frame after the slump ends.
                _enemy.ReleasePose(0.3f);
            }
            _posed = slumped;
            if (_stunStars != null) {
                // Offsets are divided by the body's scale, so the stun stars sit 5 units up and
                // 0.2 forward in world terms at any scale.
                float scale = Mathf.Max(transform.lossyScale.y, 0.0001f);
                _stunStars.localPosition = new Vector3(0f, 5f / scale, 0.2f / scale);
                _stunStars.localScale = Vector3.one * 0.6f;
            }
        }

        /// <summary>
        /// Returns the first transform with the exact name. If none has it, the default has a null
        /// transform and Offset skips it.
        /// </summary>
        static BoneRef FindBone(Transform root, string name) {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) {
                if (child.name == name) {
                    return new BoneRef { T = child };
                }
            }
            return default;
        }

        /// <summary>
        /// Exact component comparison. Quaternion's == allows a small tolerance, which would hide
        /// small rotations that animation wrote.
        /// </summary>
        static bool Same(Quaternion a, Quaternion b) {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        /// <summary>
        /// Drives bone offsets for intro, wind-up, thunder and follow-through. The first call
        /// caches the bones and the base model scale. While posing, the pose follows the clip
        /// phase. After posing, either the strike plays on, or the last pose relaxes back to rest
        /// over the recovery time.
        /// </summary>
        void Stance(WardenState state, int tick, float alpha, bool winding, float suppress, float turn = 0f) {
            if (!_bonesFound && _model != null) {
                _bonesFound = true;
                _abdomen = FindBone(_model, "Abdomen");
                _torso = FindBone(_model, "Torso");
                _neck = FindBone(_model, "Neck");
                _shoulderL = FindBone(_model, "Shoulder.L");
                _shoulderR = FindBone(_model, "Shoulder.R");
                _modelScale0 = _model.localScale;
            }
            // During the intro the intro pose is used, and its close fraction reaches 1 at intro
            // 0.75.
            if (WardenLook.InIntro(state, tick + alpha, out float intro)) {
                WardenStance.Pose introPose = WardenLook.IntroPose(intro);
                bool glowing = intro > 0f && intro < 1.1f;
                _stanceKind = WardenStance.Kind.None;
                _stanceGlow = Mathf.MoveTowards(_stanceGlow, glowing ? 1f : 0f, Time.deltaTime * (glowing ? 2.5f : 1.6f)) * (1f - suppress);
                ApplyStance(in introPose, Mathf.Clamp01(intro / 0.75f), 1f - suppress);
                return;
            }
            WardenStance.Kind kind = WardenStance.Of(in state.Ai.State, state.Attack);
            bool thunderRunning = WardenLook.Running(in state.Ai, WardenAttack.ThunderCall, tick);
            bool posing = kind != WardenStance.Kind.None && (winding || thunderRunning);
            WardenStance.Pose pose;
            float close = 0f;
            if (posing) {
                // Wind-up length in seconds, at least 0.1 so pose timing never divides by zero.
                float windSeconds = Mathf.Max(0.1f, (float)((SimScalar)_windTicks * Tuning.TickSeconds));
                _stanceKind = kind;
                _stanceEndAt = float.NaN;
                _stanceStruck = false;
                // A thunder run holds the chain, so when it ends the pose relaxes instead of
                // playing a strike follow-through.
                _stanceChainHeld = thunderRunning;
                if (state.Attack == WardenAttack.ThunderCall) {
                    pose = WardenLook.ThunderPose(winding, StateClock.Since(in state.Ai, tick + alpha), windSeconds);
                    close = 0.5f;
                } else {
                    // ClipTime below zero means the clip has not reached its start, so the close
                    // fraction is held at 0.
                    close = WardenLook.ClipTime(WardenLook.Clip(state.Ai.State), StateClock.Phase(in state.Ai, tick + alpha));
                    if (close < 0f) {
                        close = 0f;
                    }
                    pose = WardenLook.WindPose(kind, close, windSeconds);
                }
                _stanceLast = pose;
            } else if (_stanceKind != WardenStance.Kind.None) {
                // On the first frame after posing stops, the end time is stamped and the strike
                // choice is made: the wind-up must have struck, not been cancelled and not been a
                // held thunder run.
                if (float.IsNaN(_stanceEndAt)) {
                    _stanceEndAt = Time.time;
                    _stanceStruck = WardenLook.Struck(state.Ai.State, _windAttack) && !_cancelSeen && !_stanceChainHeld;
                }
                float sinceEnd = Time.time - _stanceEndAt;
                // The strike follow-through plays with negative time since the end. The release
                // eases from the last wind pose.
                pose = _stanceStruck ? WardenStance.At(_stanceKind, -sinceEnd, 1f) : WardenStance.Release(in _stanceLast, sinceEnd);
                float recovery = _stanceStruck ? WardenStance.RecoveryDuration(_stanceKind) : 0.6f;
                if (sinceEnd >= recovery) {
                    _stanceKind = WardenStance.Kind.None;
                    pose = WardenStance.Pose.Rest;
                }
            } else {
                pose = WardenStance.Pose.Rest;
            }
            float since = StateClock.Since(in state.Ai, tick + alpha);
            // A chained wind-up eases from the kept pose over ChainBlendSeconds with a smoothstep.
            if (posing && WardenLook.ChainEases(winding, _chainCarry, since, ChainBlendSeconds)) {
                pose = WardenStance.Pose.Lerp(in _chainFrom, in pose, Mathf.SmoothStep(0f, 1f, since / ChainBlendSeconds));
            }
            if (turn != 0f) {
                pose = WardenLook.AddTurn(pose, turn);
            }
            _stancePose = pose;
            _stanceSeeded = true;
            float fade = 1f - suppress;
            // Stance glow rises at 2.5 per second and falls at 1.6, scaled down by suppression.
            _stanceGlow = Mathf.MoveTowards(_stanceGlow, posing ? 1f : 0f, Time.deltaTime * (posing ? 2.5f : 1.6f)) * fade;
            ApplyStance(in pose, close, fade);
        }

        /// <summary>
        /// Fires the intro flare and a heavy shake once, when the intro passes 0.75. If the intro
        /// is already past 1 when first seen, it is marked done without the effects.
        /// </summary>
        void IntroRoar(WardenState state, EnemyState enemy, float renderTick) {
            if (_introRoared || !WardenLook.InIntro(state, renderTick, out float intro) || intro < 0.75f) {
                return;
            }
            _introRoared = true;
            if (intro > 1f) {
                return;
            }
            _flareStart = Time.time;
            _onShake?.Invoke(enemy.Position, FeedbackRules.ShakeTier.Heavy);
        }

        void ApplyStance(in WardenStance.Pose p, float close, float fade) {
            // A pose counts as active when its summed angles, swell, crouch and shudder pass 0.01
            // while fade is above 0.001.
            bool active = fade > 0.001f
                && Mathf.Abs(p.TorsoPitch) + Mathf.Abs(p.TorsoYaw) + Mathf.Abs(p.AbdomenPitch) + Mathf.Abs(p.AbdomenYaw) + Mathf.Abs(p.NeckPitch)
                + Mathf.Abs(p.Left.Pitch) + Mathf.Abs(p.Left.Roll) + Mathf.Abs(p.Left.Yaw)
                + Mathf.Abs(p.Right.Pitch) + Mathf.Abs(p.Right.Roll) + Mathf.Abs(p.Right.Yaw)
                + p.Swell + p.Crouch + p.Shudder > 0.01f;
            // While idle the bones are left to animation. The first inactive frame still runs
            // once, writing zero offsets that put the bones back on their bases.
            if (!active && !_stanceApplied) {
                return;
            }
            _stanceApplied = active;
            float clock = _clock;
            // Two tremor channels 0.37 seconds apart, so limbs do not shake in step.
            float tremorA = WardenStance.Tremor(p.Shudder, close, clock) * fade;
            float tremorB = WardenStance.Tremor(p.Shudder, close, clock + 0.37f) * fade;
            Offset(ref _abdomen, p.AbdomenPitch * fade + tremorA, p.AbdomenYaw * fade, 0f);
            Offset(ref _torso, p.TorsoPitch * fade + tremorB * 0.6f, p.TorsoYaw * fade + tremorA * 0.5f, 0f);
            Offset(ref _neck, p.NeckPitch * fade, 0f, 0f);
            Offset(ref _shoulderL, p.Left.Pitch * fade + tremorB * 0.8f, p.Left.Yaw * fade, -p.Left.Roll * fade + tremorA);
            Offset(ref _shoulderR, p.Right.Pitch * fade + tremorA * 0.8f, p.Right.Yaw * fade, p.Right.Roll * fade + tremorB);
            if (_model != null) {
                _model.localScale = _modelScale0 * (1f + p.Swell * fade);
            }
            // Crouch uses the duck pose only while not slumped, since Slump owns that pose then.
            if (_enemy != null && _slump <= 0.01f) {
                if (p.Crouch * fade > 0.01f) {
                    _enemy.HoldPose("Duck", 0.5f * Mathf.Clamp01(p.Crouch * fade));
                    _crouchPosed = true;
                    return;
                }
                if (_crouchPosed) {
                    _enemy.ReleasePose(0.25f);
                    _crouchPosed = false;
                }
            }
        }

        /// <summary>
        /// Rotates a bone by pitch, yaw and roll about the warden's own axes. The offset is applied
        /// to parent rotation times base, so it replaces last frame's offset instead of adding to
        /// it. If animation wrote a new local rotation since last time, that becomes the new base.
        /// </summary>
        void Offset(ref BoneRef bone, float pitch, float yaw, float roll) {
            if (bone.T == null) {
                return;
            }
            if (!bone.Seeded || !Same(bone.T.localRotation, bone.Applied)) {
                bone.Base = bone.T.localRotation;
                bone.Seeded = true;
            }
            Quaternion parent = bone.T.parent != null ? bone.T.parent.rotation : Quaternion.identity;
            Quaternion offset = Quaternion.AngleAxis(yaw, transform.up) * Quaternion.AngleAxis(pitch, transform.right) * Quaternion.AngleAxis(roll, transform.forward);
            bone.T.rotation = offset * (parent * bone.Base);
            bone.Applied = bone.T.localRotation;
        }

        /// <summary>
        /// Restarts the heart flare on a phase or element change, except a change that keeps the
        /// phase at Rising, and on the first frame of a stagger. The first call only seeds the last
        /// values.
        /// </summary>
        void DetectFlare(WardenState state, int tick) {
            if (!_flareSeeded) {
                _flareSeeded = true;
                _lastPhase = state.Phase;
                _lastCurrent = state.Current;
            }
            if (state.Phase != _lastPhase || state.Current != _lastCurrent) {
                if (_lastPhase != WardenPhase.Rising || state.Phase != WardenPhase.Rising) {
                    _flareStart = Time.time;
                }
                _lastPhase = state.Phase;
                _lastCurrent = state.Current;
            }
            bool staggered = state.Staggered(tick);
            if (staggered && !_wasStaggered) {
                _flareStart = Time.time;
            }
            _wasStaggered = staggered;
        }

        /// <summary>
        /// Resolves a wind-up that just ended. A strike that was not cancelled resolves the strikes
        /// with the latest facing and aim when the attack is unchanged, then spawns the residue for
        /// that attack. A cancel tells the strikes, and starts the 0.3 second nova cancel fade if
        /// the nova was on screen.
        /// </summary>
        void WindEnded(SimWorld world, WardenState state, EnemyState enemy, int tick) {
            if (WardenLook.Struck(state.Ai.State, _windAttack) && !_cancelSeen) {
                if (state.Attack == _windAttack) {
                    _windFacing = state.Facing;
                    _windAim = state.Aim;
                }
                _strikes?.Resolved(_windFacing, _windAim);
                if (_windAttack == WardenAttack.RiftSlam) {
                    Slammed(enemy, state, tick);
                    return;
                }
                if (_windAttack == WardenAttack.RimLash) {
                    RimLashed(enemy, state, tick);
                    return;
                }
                if (_windAttack == WardenAttack.GlacialRing) {
                    RingLaunched(enemy);
                    return;
                }
                if (_windAttack == WardenAttack.ConfluxNova) {
                    Novaed(world, enemy, state);
                }
            } else {
                _strikes?.Cancelled();
                if (_windAttack == WardenAttack.ConfluxNova && _novaShown) {
                    _novaCancelAt = Time.time;
                }
            }
        }

        /// <summary>
        /// Turn direction, worked out once per turn state and then cached. It is +1 when the
        /// target's yaw is at or past the facing yaw, -1 otherwise, and +1 with no target or no
        /// facing.
        /// </summary>
        float TurnSide(SimWorld world, WardenState state, EnemyState enemy) {
            if (state.Ai.StateStartTick == _turnStart) {
                return _turnSide;
            }
            _turnStart = state.Ai.StateStartTick;
            PlayerState target = world.FindPlayer(state.TargetId);
            if (target == null || state.Facing.LengthSquared < SimScalar.FromRaw(4294L)) {
                return _turnSide = 1f;
            }
            float facingYaw = ViewMotion.Facing(state.Facing, transform.rotation).eulerAngles.y;
            float targetYaw = ViewMotion.Facing(target.Position - enemy.Position, transform.rotation).eulerAngles.y;
            return _turnSide = Mathf.DeltaAngle(facingYaw, targetYaw) >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// Shakes, throws chunks across the slam sector short of the wall, and leaves a scar decal
        /// coloured by the current crack glow. Seeds built from EnemyId and the crack and scar
        /// counts make each slam's debris differ while staying repeatable.
        /// </summary>
        void Slammed(EnemyState enemy, WardenState state, int tick) {
            _onShake?.Invoke(enemy.Position, WardenLook.ShakeOf(WardenAttack.RiftSlam));
            Vec2 facing = _windFacing.LengthSquared > SimScalar.FromRaw(4294L) ? _windFacing : state.Facing;
            Vector3 floor = SimSpace.ToWorld(enemy.Position, 0.04f);
            SimScalar degrees = WardenRules.SlamDegrees(state.Encounter);
            _strikes?.SlamSweep(enemy.Position, facing, state.Encounter);
            float yaw = Mathf.Atan2((float)facing.Y, (float)facing.X);
            // Chunk spread is capped 1 unit inside the reach clipped by the arena wall.
            float reach = SlamReach(enemy.Position, facing, (float)(degrees * SimScalar.Half));
            Chunks(floor, SlamChunks, (float)(enemy.Radius * SimScalar.FromRaw(3865470464L)), reach - 1f, 0.1f, 0.6f, 3.5f, 8f, 0.25f, 0.75f, 1.5f,
                EnemyId * 131 + _cracks.Count * 17, 0, 4f, 9f, yaw, (float)(degrees * SimScalar.FromRaw(74961320L)), 420f);
            Color glow = WardenLook.Crack(state, tick, null, 0f);
            WardenSlamCrack scar = WardenSlamCrack.Create(_crackDecal, floor + Vector3.up * 0.012f, facing, reach,
                (float)(degrees * SimScalar.Half), CrackColour, new Color(glow.r, glow.g, glow.b, 1f),
                EnemyId * 131 + _slamScars.Count * 17 + tick);
            // Destroyed scars are pruned before the new one is added.
            _slamScars.RemoveAll(g => g == null);
            if (scar != null) {
                _slamScars.Add(scar.gameObject);
            }
            _arenaCentre = SimSpace.ToWorld(state.Rift, 0f);
        }

        /// <summary>
        /// Starts the shock rings and flash, throws embers, lays cracks around the body and sends
        /// chunks from near the arena edge.
        /// </summary>
        void RimLashed(EnemyState enemy, WardenState state, int tick) {
            _onShake?.Invoke(enemy.Position, WardenLook.ShakeOf(WardenAttack.RimLash));
            _shockStart = Time.time;
            Vector3 floor = SimSpace.ToWorld(enemy.Position, 0.04f);
            Color glow = WardenLook.Crack(state, tick, null, 0f);
            _strikes?.LashEmbers(enemy.Position, _chips != null ? _chips.GetComponent<ParticleSystemRenderer>().sharedMaterial : null, new Color(glow.r, glow.g, glow.b, 1f), transform);
            for (int i = 0; i < LashCracks; i++) {
                // Crack angle in degrees: a base from EnemyId and the crack count, plus 40 per
                // crack, plus 11 on odd cracks. The first three get offsets 0, 51 and 80.
                float angle = (EnemyId * 53 + _cracks.Count * 29 + i * 40f + i % 2 * 11f) * Mathf.Deg2Rad;
                // Distances cycle through inner, middle and outer as i modulo 3 gives 0, 0.5 and
                // 1.
                float distance = Mathf.Lerp(WardenLook.LashCrackInner, WardenLook.LashCrackOuter, i % 3 / 2f);
                SpawnCrack(floor + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance + Vector3.up * 0.012f,
                    LashCrackSize, new Color(glow.r, glow.g, glow.b, 1f), 1.4f, 1.4f * 0.6f);
            }
            // 64 chunks start near the arena edge with negative outward speed, so they fly toward
            // the middle; every fourth glows.
            Chunks(floor, 64, (float)(Tuning.BossArenaRadius - SimScalar.FromRaw(10737418240L)), (float)(Tuning.BossArenaRadius - SimScalar.FromRaw(3435973888L)),
                0.1f, 0.7f, -4f, -2f, 0.25f, 0.8f, 1.9f, EnemyId * 59 + _cracks.Count * 13, 4, 4f, 8f, 0f, Mathf.PI * 2f, 420f);
        }

        void DrawShock(EnemyState enemy) {
            if (_shock == null) {
                return;
            }
            DrawLashFlash(enemy);
            // Three rings share one timer: a wide dim glow, a bright core and an echo 0.08 seconds
            // later.
            DrawShockRing(_shockGlow, enemy, 0f, 6.8399997f, 1f, new Color(2.6f, 0.6f, 0.2f), 0.5f);
            DrawShockRing(_shock, enemy, 0f, 3.6f, 1f, new Color(3.4f, 2.8f, 2f), 1f);
            DrawShockRing(_shockEcho, enemy, 0.08f, 1.8f, 1f, new Color(3.2f, 1.5f, 0.5f), 0.9f);
        }

        /// <summary>
        /// Ring that sweeps inward for 0.42 seconds after its delay. The outer edge starts at
        /// WardenReach and the inner edge ends at RimLashInner, eased by smoothstep. The fade
        /// formula stays at 1 until about t 0.72, then drops to 0.
        /// </summary>
        void DrawShockRing(Quad quad, EnemyState enemy, float delay, float thickness, float gain, Color hdr, float alpha) {
            if (quad == null) {
                return;
            }
            float t = (Time.time - _shockStart - delay) / 0.42f;
            if (t < 0f || t >= 1f) {
                quad.Root.SetActive(false);
                return;
            }
            float eased = t * t * (3f - 2f * t);
            float outer = Mathf.Lerp((float)Tuning.WardenReach - thickness, (float)Tuning.RimLashInner, eased) + thickness;
            SimScalar diameter = SimScalar.FromSingle(outer * 2f);
            var ring = new Desc { Centre = enemy.Position, Size = new Vec2(diameter, diameter), Shape = 4f, ArcCos = 1f, Corner = thickness, FillMode = 2f };
            ring = Walled(ring);
            quad.Root.SetActive(true);
            Place(quad, in ring);
            float fade = Mathf.Clamp01(1.6f * (1f - t * t * t));
            Color colour = new Color(hdr.r * gain, hdr.g * gain, hdr.b * gain, alpha * fade);
            Paint(quad, in ring, colour, 1f, 0f, 0f, 0f, false);
            quad.Rim.enabled = false;
        }

        /// <summary>
        /// Bright fill of the lash band for 0.22 seconds, fading quadratically from 0.5 times the
        /// flash preference.
        /// </summary>
        void DrawLashFlash(EnemyState enemy) {
            if (_lashFlash == null) {
                return;
            }
            float t = (Time.time - _shockStart) / 0.22f;
            if (t < 0f || t >= 1f) {
                _lashFlash.Root.SetActive(false);
                return;
            }
            Desc band = Walled(Annulus(enemy.Position, (float)Tuning.RimLashInner, (float)Tuning.WardenReach, 0f));
            _lashFlash.Root.SetActive(true);
            Place(_lashFlash, in band);
            float strength = (1f - t) * (1f - t) * 0.5f * Preferences.FlashScale;
            Paint(_lashFlash, in band, new Color(2.4f, 1.6f, 1f, strength), 1f, 0f, 0f, 0f, false);
            _lashFlash.Rim.enabled = false;
        }

        /// <summary>
        /// Gives both renderers the same sorting order, so fill and rim stay together in the
        /// layering.
        /// </summary>
        static Quad Layered(Quad quad, int order) {
            quad.Fill.sortingOrder = order;
            quad.Rim.sortingOrder = order;
            return quad;
        }

        /// <summary>
        /// Shakes at the given point each nova window tick, once bound.
        /// </summary>
        public void OnWindowTick(Vec2 at) {
            if (_loop == null) {
                return;
            }
            _onShake?.Invoke(at, WardenLook.ShakeOf(WardenAttack.ConfluxNova));
        }

        /// <summary>
        /// Freezes the nova's centre and reach, starts the flash timer for both the nova and the
        /// gems, and starts the strike burst at the safe marks.
        /// </summary>
        void Novaed(SimWorld world, EnemyState enemy, WardenState state) {
            ArenaDisc(world, state.Rift, out _novaCentre, out _novaReach);
            _novaStart = Time.time;
            _flashStart = Time.time;
            _strikes?.NovaBurst(enemy.Position, _novaCentre, _novaReach, _novaMarks,
                _chips != null ? _chips.GetComponent<ParticleSystemRenderer>().sharedMaterial : null, transform);
        }

        void HideNova() {
            _novaShown = false;
            _novaStart = float.NegativeInfinity;
            for (int i = 0; i < NovaCircles; i++) {
                if (_novaBase[i] != null) {
                    _novaBase[i].Root.SetActive(false);
                }
                if (_novaShade[i] != null) {
                    _novaShade[i].Root.SetActive(false);
                }
                if (_novaDome[i] != null) {
                    _novaDome[i].gameObject.SetActive(false);
                }
            }
            foreach (Quad layer in _novaLayers) {
                if (layer != null) {
                    layer.Root.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Nova ring (Shape 7) around the frozen nova centre, with holes at up to three marks.
        /// Corner is capped at the diameter, so outer 3 and thickness 9 give Corner 6, a filled
        /// disc.
        /// </summary>
        Desc NovaRing(float outer, float thickness) {
            Vector4 Hole(int i) {
                if (i >= _novaMarks.Count) {
                    return Vector4.zero;
                }
                return new Vector4((float)(_novaMarks[i].X - _novaCentre.X), (float)(_novaMarks[i].Y - _novaCentre.Y), 0f, 0f);
            }
            float R(int i) {
                if (i >= _novaMarks.Count) {
                    return 0f;
                }
                return (float)Tuning.NovaSafeRadius;
            }
            SimScalar diameter = SimScalar.FromSingle(outer * 2f);
            return new Desc {
                Centre = _novaCentre, Size = new Vec2(diameter, diameter), Shape = 7f, ArcCos = 1f,
                Corner = Mathf.Min(thickness, outer * 2f), FillMode = 0f,
                Radii = new Vector4(R(0), R(1), R(2), 0f), HoleA = Hole(0), HoleB = Hole(1), HoleC = Hole(2)
            };
        }

        /// <summary>
        /// Must run after Paint: it reads the block Paint just set and adds the three element tints
        /// and the spin.
        /// </summary>
        void Triad(Quad quad, float spin) {
            quad.Fill.GetPropertyBlock(_block);
            _block.SetFloat(TriId, 1f);
            _block.SetFloat(TriSpinId, spin);
            _block.SetColor(TriAId, WardenLook.NovaWaveTint(Element.Fire));
            _block.SetColor(TriBId, WardenLook.NovaWaveTint(Element.Frost));
            _block.SetColor(TriCId, WardenLook.NovaWaveTint(Element.Storm));
            quad.Fill.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Hides the layer when its radius is under 0.05 or it is nearly transparent.
        /// </summary>
        void DrawLayer(Quad quad, float outer, float thickness, Color colour, bool triad = false, float spin = 0f) {
            if (quad == null) {
                return;
            }
            if (outer < 0.05f || colour.a <= 0.003f) {
                quad.Root.SetActive(false);
                return;
            }
            Desc ring = NovaRing(outer, thickness);
            quad.Root.SetActive(true);
            Place(quad, in ring);
            Paint(quad, in ring, colour, 1f, 0f, 0f, 0f, false);
            if (triad) {
                Triad(quad, spin);
            }
            quad.Rim.enabled = false;
        }

        /// <summary>
        /// Nova visuals go through four states: winding, where bubbles rise over 0.3 seconds;
        /// running, at full strength with pulses; fading, for 1.4 seconds after the window, with
        /// opacity gone by 0.6; and cancelling, over 0.3 seconds. In any other state everything is
        /// hidden. Domes and bubbles show in all four, and the wave layers only while running or
        /// fading.
        /// </summary>
        void DrawNova(SimWorld world, WardenState state, EnemyState enemy, bool winding, int tick, float tickAlpha) {
            if (_novaBase[0] == null) {
                return;
            }
            bool windingNova = winding && state.Attack == WardenAttack.ConfluxNova && !_cancelSeen;
            if (windingNova) {
                if (!_novaWasWinding) {
                    _novaWindStart = Time.time;
                }
                // Marks and arena are refreshed every winding frame, and stale burst and cancel
                // times are cleared.
                _novaMarks.Clear();
                _novaMarks.AddRange(state.Marks);
                ArenaDisc(world, state.Rift, out _novaCentre, out _novaReach);
                _novaStart = float.NegativeInfinity;
                _novaCancelAt = float.NegativeInfinity;
            }
            _novaWasWinding = windingNova;
            bool running = WardenLook.Running(in state.Ai, WardenAttack.ConfluxNova, tick);
            int window = Tuning.Ticks(Tuning.UltimateWindowSeconds);
            float sinceWindow = 0f;
            float pulseSeconds = 0f;
            int pulse = 0;
            if (running) {
                // If the window starts with no marks taken during the wind-up, they are taken now.
                if (_novaMarks.Count == 0) {
                    _novaMarks.AddRange(state.Marks);
                    ArenaDisc(world, state.Rift, out _novaCentre, out _novaReach);
                }
                sinceWindow = Mathf.Max(0f, tick + tickAlpha - WardenAttacks.NovaWindowStartTick(state));
                // The window is split into six equal pulses. With a 120-tick window and 45 ticks
                // elapsed the pulse is 2, and pulseSeconds covers the 5 ticks past its start. The
                // pulse length uses integer division.
                pulse = Mathf.Clamp(Mathf.FloorToInt(sinceWindow * 6f / window), 0, 5);
                pulseSeconds = (sinceWindow - pulse * window / 6) * (float)Tuning.TickSeconds;
                if (pulse != _novaPulse) {
                    _novaPulse = pulse;
                }
                _novaInWindow = true;
            } else if (_novaInWindow) {
                _novaInWindow = false;
                _novaEndAt = Time.time;
                _novaPulse = -1;
            }
            float sinceEnd = running ? -1f : Time.time - _novaEndAt;
            // The fade lasts 1.4 seconds from the end of the window.
            bool fading = !running && !windingNova && sinceEnd >= 0f && sinceEnd < 1.4f;
            float windowSeconds = sinceWindow * (float)Tuning.TickSeconds;
            float sinceCancel = Time.time - _novaCancelAt;
            bool cancelling = sinceCancel >= 0f && sinceCancel < 0.3f;
            float opacity, rise;
            if (windingNova) {
                opacity = 1f;
                rise = WardenLook.Edge(0f, 0.3f, Time.time - _novaWindStart);
            } else if (running) {
                opacity = 1f;
                rise = 1f;
            } else if (fading) {
                opacity = 1f - WardenLook.Edge(0f, 0.6f, sinceEnd);
                rise = 1f;
            } else if (cancelling) {
                opacity = 1f - sinceCancel / 0.3f;
                rise = 1f;
            } else {
                if (_novaShown) {
                    HideNova();
                }
                return;
            }
            _novaShown = true;
            // The first pulse is a slower, full-strength wave; later pulses are quicker and weaker
            // at 70 percent.
            float waveSeconds = pulse == 0 ? 0.6f : 0.3f;
            float pulseGain = pulse == 0 ? 1f : 0.7f;
            float safeRadius = (float)Tuning.NovaSafeRadius;
            float flashScale = Preferences.FlashScale;
            for (int i = 0; i < NovaCircles; i++) {
                bool marked = i < _novaMarks.Count;
                if (_novaBase[i] != null) {
                    _novaBase[i].Root.SetActive(marked);
                }
                if (_novaShade[i] != null) {
                    _novaShade[i].Root.SetActive(marked);
                }
                if (_novaDome[i] != null) {
                    _novaDome[i].gameObject.SetActive(marked && _domeMesh != null);
                }
                if (!marked) {
                    continue;
                }
                Vec2 mark = _novaMarks[i];
                Color tone = WardenLook.NovaDomeTone;
                float flare = running
                    ? WardenLook.NovaDomeFlare(pulseSeconds, (float)Vec2.Distance(mark, _novaCentre), safeRadius, _novaReach, waveSeconds) * pulseGain * flashScale
                    : 0f;
                SimScalar diameter = SimScalar.FromSingle(safeRadius * 2f);
                var bubble = new Desc { Centre = mark, Size = new Vec2(diameter, diameter), Shape = 5f, FillMode = 0f, BubbleFill = 0.3f };
                Place(_novaBase[i], in bubble);
                Color bubbleColour = new Color(tone.r * (1f + flare), tone.g * (1f + flare), tone.b * (1f + flare), opacity * rise);
                Paint(_novaBase[i], in bubble, bubbleColour, 1f, 0.6f * flare, 0f, 0f, false);
                var shade = new Desc { Centre = mark, Size = new Vec2(diameter, diameter), Shape = 4f, ArcCos = 1f, Corner = 0.6f, FillMode = 0f };
                Place(_novaShade[i], in shade);
                Paint(_novaShade[i], in shade, new Color(0.02f, 0.02f, 0.03f, 0.3f * opacity * rise), 1f, 0f, 0f, 0f, false);
                _novaShade[i].Rim.enabled = false;
                // Domes need both a mesh and a material; without them only the flat bubbles and
                // shades show.
                if (_domeMesh == null || _domeMaterial == null) {
                    continue;
                }
                if (_novaDome[i] == null) {
                    GameObject domeObject = new GameObject("WardenNovaDome");
                    domeObject.transform.SetParent(_shapes, false);
                    domeObject.AddComponent<MeshFilter>().sharedMesh = _domeMesh;
                    MeshRenderer domeRenderer = domeObject.AddComponent<MeshRenderer>();
                    domeRenderer.sharedMaterial = _domeMaterial;
                    domeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    domeRenderer.receiveShadows = false;
                    _novaDome[i] = domeObject.transform;
                    _novaDomeRenderer[i] = domeRenderer;
                }
                Transform dome = _novaDome[i];
                dome.gameObject.SetActive(true);
                dome.position = SimSpace.ToWorld(mark, 0.04f);
                // Dome height grows with the rise but never goes below 1 percent, so the scale
                // never reaches zero.
                dome.localScale = new Vector3(safeRadius * 2f, safeRadius * 2f * Mathf.Max(rise, 0.01f), safeRadius * 2f);
                MaterialPropertyBlock block = _novaBlock ?? (_novaBlock = new MaterialPropertyBlock());
                float domeGlow = CoreIntensity * (1f + 2.6f * flare);
                _novaDomeRenderer[i].GetPropertyBlock(block);
                block.SetColor(ColorId, new Color(tone.r * domeGlow, tone.g * domeGlow, tone.b * domeGlow, opacity * rise));
                block.SetFloat(ShellFlashId, 0f);
                block.SetFloat(ShellBaseId, 0.03f + 0.22f * flare);
                block.SetFloat(ShellFresnelId, 2.4f);
                block.SetFloat(ShellSpecId, 0.8f * (1f + flare));
                block.SetFloat(ShellCapId, 0.25f + 0.3f * flare);
                _novaDomeRenderer[i].SetPropertyBlock(block);
            }
            // While winding or cancelling there are no wave layers, only the domes and bubbles.
            if (!running && !fading) {
                foreach (Quad layer in _novaLayers) {
                    if (layer != null) {
                        layer.Root.SetActive(false);
                    }
                }
                return;
            }
            float reach = _novaReach;
            // Spin keeps counting after the window, so the pattern does not jump when fading
            // starts.
            float spin = (running ? windowSeconds : WardenLook.UltimateSeconds + sinceEnd) * 1.6f;
            if (running) {
                float front = WardenLook.NovaWaveRadius(pulseSeconds, reach, waveSeconds);
                float through = Mathf.Clamp01(pulseSeconds / waveSeconds);
                // The front fades out over the last 20 percent of its travel.
                float frontAlpha = pulseSeconds < waveSeconds ? (1f - WardenLook.Edge(0.8f, 1f, through)) * pulseGain : 0f;
                float trail = Mathf.Exp(-pulseSeconds * (pulse == 0 ? 2.5f : 4.5f));
                float midAlpha = 0.3f + 0.25f * Mathf.Exp(-pulseSeconds * 7f);
                // On the first pulse the mid fill follows the front; later pulses fill the whole
                // reach.
                float mid = pulse == 0 ? front : reach;
                DrawLayer(_novaFront, front, 1.5f, new Color(1.35f, 1.35f, 1.35f, frontAlpha), true, spin);
                DrawLayer(_novaTrail, front, 9f, new Color(0.9f, 0.9f, 0.9f, 0.3f * trail * pulseGain), true, spin);
                DrawLayer(_novaMid, mid, mid * 2f, new Color(1f, 1f, 1f, midAlpha), true, spin);
            } else {
                float fade = 1f - WardenLook.Edge(0f, 0.6f, sinceEnd);
                _novaFront.Root.SetActive(false);
                _novaTrail.Root.SetActive(false);
                DrawLayer(_novaMid, reach, reach * 2f, new Color(1f, 1f, 1f, 0.3f * fade), true, spin);
            }
            Color flashColour = WardenLook.NovaFlashColour;
            // The burst flash lasts 0.25 seconds and grows from radius 2 to 5.5. While
            // `_novaStart` is negative infinity it is fully transparent and hidden.
            float flashT = (Time.time - _novaStart) / 0.25f;
            float flash = flashT >= 0f && flashT < 1f ? (1f - flashT) * (1f - flashT) * flashScale : 0f;
            DrawLayer(_novaFlash, Mathf.Lerp(2f, 5.5f, WardenLook.Edge(0f, 1f, Mathf.Max(0f, flashT))), 12f, new Color(flashColour.r, flashColour.g, flashColour.b, flash));
            // The scorch follows the wave outward while running, then stays at full reach and
            // fades over 1.4 seconds.
            float scorch = running ? WardenLook.NovaWaveRadius(windowSeconds, reach) : reach;
            float scorchAlpha = running ? 1f : 1f - WardenLook.Edge(0f, 1.4f, sinceEnd);
            DrawLayer(_novaScorch, Mathf.Min(scorch, reach), 40f, new Color(0.03f, 0.02f, 0.025f, 0.2f * scorchAlpha));
            DrawLayer(_novaScorchCore, Mathf.Min(scorch, 3.4f), 40f, new Color(0.03f, 0.02f, 0.025f, 0.35f * scorchAlpha));
        }

        void HideWave() {
            if (_waveFront != null) {
                _waveFront.Root.SetActive(false);
            }
            if (_waveTrail != null) {
                _waveTrail.Root.SetActive(false);
            }
            if (_charge != null) {
                _charge.Root.SetActive(false);
            }
        }

        void DrawWave(EnemyState enemy, Vec2 frontCentre, bool running, float radius, float charge) {
            DrawChargeAndFront(enemy, frontCentre, running, radius, charge, _waveFront, _waveTrail);
        }

        /// <summary>
        /// Plays the impact and shake for the glacial ring launch and bursts spikes sized from the
        /// ring thickness.
        /// </summary>
        void RingLaunched(EnemyState enemy) {
            float thickness = (float)WardenRules.RingThickness(_loop.EventWorld.Warden != null ? _loop.EventWorld.Warden.Encounter : 1);
            _onImpact?.Invoke(enemy.Position, FeedbackRules.ShakeTier.None, 1f);
            _onShake?.Invoke(enemy.Position, WardenLook.ShakeOf(WardenAttack.GlacialRing));
            _strikes?.RingBurst(enemy.Position, (float)enemy.Radius, WardenLook.SpikeScale(thickness));
        }

        /// <summary>
        /// Draws the frost charge disc, which grows and brightens with charge, and then, while the
        /// ring runs, a thin bright trail at its inner edge and the ring front itself, both clipped
        /// to the wall.
        /// </summary>
        void DrawChargeAndFront(EnemyState enemy, Vec2 frontCentre, bool running, float radius, float charge, Quad frontQuad, Quad trailQuad) {
            if (_waveFront == null) {
                return;
            }
            Color frost = ElementPalette.Frost;
            if (charge >= 0f) {
                Desc chargeDisc = Circle(enemy.Position, (float)enemy.Radius * (1f + ChargeGrow * charge));
                _charge.Root.SetActive(true);
                Place(_charge, in chargeDisc);
                Paint(_charge, in chargeDisc, new Color(frost.r, frost.g, frost.b, 0.12f + 0.33f * charge), 1f, 0.25f * charge, 0f, 0f, false);
                _charge.Rim.enabled = false;
            } else {
                _charge.Root.SetActive(false);
            }
            if (!running) {
                _waveFront.Root.SetActive(false);
                _waveTrail.Root.SetActive(false);
                return;
            }
            float inner = WardenLook.RingInnerEdge(radius, _ringThickness);
            Desc trail = Walled(Annulus(frontCentre, Mathf.Max(0f, inner), Mathf.Max(0f, inner + 0.12f), 0f));
            // The trail band is 0.12 wide and stays hidden until the inner edge is past 0.05.
            _waveTrail.Root.SetActive(inner > 0.05f);
            Place(_waveTrail, in trail);
            Paint(_waveTrail, in trail, new Color(frost.r * 1.6f, frost.g * 1.6f, frost.b * 1.6f, 0.95f), 1f, 0.6f, 0f, 0f, false);
            _waveTrail.Rim.enabled = false;
            Desc front = Walled(Ring(frontCentre, radius, _ringThickness));
            _waveFront.Root.SetActive(true);
            Place(_waveFront, in front);
            Paint(_waveFront, in front, new Color(frost.r * 1.1f, frost.g * 1.1f, frost.b * 1.1f, 0.78f), 1f, 0.25f, 0f, 0f, false, 1f, 1f, DangerLook.HostileRim);
        }

        /// <summary>
        /// Lays a flat crack decal. The 90 degree pitch puts the quad on the floor, and a yaw from
        /// EnemyId and the crack count varies each one.
        /// </summary>
        void SpawnCrack(Vector3 at, float size, Color glow, float seconds, float glowSeconds) {
            if (_crackDecal == null || _quad == null) {
                return;
            }
            GameObject go = new GameObject("WardenFloorCrack");
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(90f, (EnemyId * 67 + _cracks.Count * 41) % 360, 0f));
            go.transform.localScale = new Vector3(size, size, 1f);
            WardenFloorCrack crack = go.AddComponent<WardenFloorCrack>();
            crack.Begin(_quad, _crackDecal, CrackColour, seconds, glow, glowSeconds);
            _cracks.Add(crack);
        }

        /// <summary>
        /// Works out seam and rim values for the body. Stagger makes the seams flicker between 0.2
        /// and 0.5 of their strength, and health sets their strength and width. A stagger accent
        /// whitens the rim for 0.4 seconds, and a phase change flashes seams and rim toward warm
        /// white for one second. Hulls fade out over the first quarter of the dissolve.
        /// </summary>
        void PaintBody(WardenState state, int tick, float alpha, float time, float dissolve, float baseY, float health, Color crack) {
            int colours = WardenLook.CrackChase(state, tick, _shown, alpha, out Color chaseA, out Color chaseB, out Color chaseC, out float chase);
            float strength = crack.a;
            if (state.Staggered(tick)) {
                strength *= 0.35f + 0.15f * Mathf.Sin(time * 22f);
            }
            strength *= WardenLook.SeamStrength(health);
            float width = WardenLook.SeamWidth(health);
            Color rim = Color.Lerp(new Color(0.5f, 0.62f, 1f, 1f), new Color(crack.r, crack.g, crack.b, 1f), 0.4f);
            float rimStrength = 1f;
            float accent = (1f - Mathf.Clamp01((Time.time - _staggerAccentAt) / 0.4f)) * Preferences.FlashScale;
            if (accent > 0f) {
                rim = Color.Lerp(rim, new Color(1.6f, 1.6f, 1.6f, 1f), accent);
                rimStrength += 1.2f * accent;
            }
            float phaseFlash = (1f - Mathf.Clamp01((Time.time - _phaseAt) / 1f)) * Preferences.FlashScale;
            if (phaseFlash > 0f) {
                crack = Color.Lerp(crack, new Color(1.6f, 1.45f, 1.1f, crack.a), phaseFlash);
                chaseA = Color.Lerp(chaseA, new Color(1.6f, 1.45f, 1.1f, 1f), phaseFlash);
                chaseB = Color.Lerp(chaseB, new Color(1.6f, 1.45f, 1.1f, 1f), phaseFlash);
                chaseC = Color.Lerp(chaseC, new Color(1.6f, 1.45f, 1.1f, 1f), phaseFlash);
                strength *= 1f + 2.2f * phaseFlash;
                width *= 1f + 0.8f * phaseFlash;
                rim = Color.Lerp(rim, new Color(1.6f, 1.5f, 1.2f, 1f), phaseFlash);
                rimStrength += 1.2f * phaseFlash;
            }
            // Dissolve is remapped so full dissolve becomes 1.04, and tiny values count as zero.
            float dissolveAmount = dissolve > 0.0001f ? Mathf.Lerp(0f, 1.04f, dissolve) : 0f;
            PaintBodies(crack, strength, width, rim, dissolveAmount, baseY, rimStrength, colours, chaseA, chaseB, chaseC, chase);
            FadeHulls(1f - WardenLook.Edge(0f, 0.25f, dissolve));
        }

        /// <summary>
        /// Writes the glow, rim and dissolve values onto every body, and rim and dissolve only onto
        /// plates. The primary glow colour is the first chase colour only when three or more
        /// colours run.
        /// </summary>
        void PaintBodies(Color crack, float strength, float width, Color rim, float dissolveAmount, float baseY, float rimStrength = 1f, int colours = 1, Color chaseA = default, Color chaseB = default, Color chaseC = default, float chase = 0f) {
            for (int i = 0; i < _bodies.Length; i++) {
                Renderer body = _bodies[i];
                if (body == null) {
                    continue;
                }
                body.GetPropertyBlock(_block);
                _block.SetColor(GlowColorId, (colours >= 3 ? chaseA : crack) * SeamIntensity);
                _block.SetColor(GlowColorBId, chaseB * SeamIntensity);
                _block.SetColor(GlowColorCId, chaseC * SeamIntensity);
                _block.SetFloat(GlowChaseId, chase);
                _block.SetFloat(GlowCountId, colours);
                _block.SetFloat(GlowAmountId, strength);
                _block.SetFloat(GlowWidthId, width);
                _block.SetColor(RimColorId, rim);
                _block.SetFloat(RimStrengthId, rimStrength);
                _block.SetFloat(DissolveId, dissolveAmount);
                _block.SetFloat(DissolveBaseId, baseY);
                _block.SetFloat(DissolveHeightId, 6f);
                body.SetPropertyBlock(_block);
            }
            for (int i = 0; i < _plates.Length; i++) {
                Renderer plate = _plates[i];
                if (plate == null) {
                    continue;
                }
                plate.GetPropertyBlock(_block);
                _block.SetColor(RimColorId, rim);
                _block.SetFloat(RimStrengthId, rimStrength);
                _block.SetFloat(DissolveId, dissolveAmount);
                _block.SetFloat(DissolveBaseId, baseY);
                _block.SetFloat(DissolveHeightId, 6f);
                plate.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// Fades the outline hulls by scale. When fading starts, it records which hulls were
        /// enabled. Below 0.03 they are turned off, and at full scale the recorded ones come back
        /// with the normal outline width.
        /// </summary>
        void FadeHulls(float scale) {
            if (scale >= 0.999f) {
                if (!_hullsHidden) {
                    return;
                }
                _hullsHidden = false;
                for (int i = 0; i < _hulls.Length; i++) {
                    if (_hulls[i] == null) {
                        continue;
                    }
                    _hulls[i].enabled = _hullWas[i];
                    if (_hullWas[i]) {
                        _hulls[i].GetPropertyBlock(_block);
                        _block.SetFloat(OutlineWidthId, EnemyLook.OutlineWidthOf(EnemyKind.Warden));
                        _hulls[i].SetPropertyBlock(_block);
                    }
                }
                return;
            }
            if (!_hullsHidden) {
                _hullsHidden = true;
                if (_hullWas.Length != _hulls.Length) {
                    _hullWas = new bool[_hulls.Length];
                }
                for (int i = 0; i < _hulls.Length; i++) {
                    _hullWas[i] = _hulls[i] != null && _hulls[i].enabled;
                }
            }
            for (int i = 0; i < _hulls.Length; i++) {
                if (_hulls[i] != null && _hullWas[i]) {
                    _hulls[i].enabled = scale > 0.03f;
                    _hulls[i].GetPropertyBlock(_block);
                    _block.SetFloat(OutlineWidthId, EnemyLook.OutlineWidthOf(EnemyKind.Warden) * scale);
                    _hulls[i].SetPropertyBlock(_block);
                }
            }
        }

        /// <summary>
        /// Places and colours the first three cores. They orbit with a lag after turns, shrink as
        /// the body dissolves and dim to about a fifth while staggered. They jitter during a phase
        /// flash and stay dark during early emergence. Lit cores also get a halo.
        /// </summary>
        void PlaceCores(WardenState state, int tick, float time, float dissolve) {
            float orbit = WardenLook.OrbitAngle(time) + _coreLag * 0.12f;
            float hit = FeedbackRules.BossFlare(Time.time - _flashStart, 0.18f);
            float visible = 1f - WardenLook.Edge(0.05f, 0.5f, dissolve);
            float parentScale = Mathf.Max(transform.lossyScale.x, 0.0001f);
            float glow = state.Staggered(tick) ? 0.22f + 0.1f * Mathf.Sin(time * 19f) : 1f;
            float phaseFlash = 1f - Mathf.Clamp01((Time.time - _phaseAt) / 1f);
            hit = Mathf.Max(hit, phaseFlash * (0.55f + 0.35f * Mathf.Sin(Time.time * 40f)) * Preferences.FlashScale);
            float emergeGlow = 1f;
            float emergeSeconds = _emergeSeconds;
            float sinceEmerge = WardenLook.Emerge(_emergeTick, _loop.WarningTick, emergeSeconds) * emergeSeconds;
            if (sinceEmerge >= 0f && sinceEmerge < emergeSeconds + 0.6f) {
                // Emergence glow goes from 0 at 60 percent of the emergence to 1 at 0.6 seconds
                // past its end: with 0.4 seconds, from 0.24 to 1.0 seconds.
                emergeGlow = Mathf.SmoothStep(0f, 1f, (sinceEmerge - 0.6f * emergeSeconds) / (0.4f * emergeSeconds + 0.6f));
            }
            glow *= emergeGlow;
            for (int i = 0; i < _cores.Length && i < 3; i++) {
                Renderer core = _cores[i];
                if (core == null) {
                    continue;
                }
                bool lit = WardenLook.IsLit(state, tick, i, _shown);
                _litAtDeath[i] = lit;
                float coreGlow = lit ? WardenLook.CoreGlow(state, tick, i, _shown) * glow : 0f;
                float size = CoreSize * visible;
                core.enabled = size > 0.01f;
                Vector3 at = transform.position + WardenLook.CoreOffset(i, orbit);
                if (phaseFlash > 0f) {
                    at += new Vector3(Mathf.Sin(Time.time * 53f + i * 2f), Mathf.Sin(Time.time * 47f + i), Mathf.Cos(Time.time * 59f + i)) * (0.18f * phaseFlash);
                }
                core.transform.SetPositionAndRotation(at, Quaternion.Euler(8f * Mathf.Sin(time * 2f + i), orbit * 2f + i * 40f, 0f));
                // The local scale is divided by the parent scale, so each core's world size is
                // CoreSize times visibility.
                core.transform.localScale = Vector3.one * (size / parentScale);
                Element element = WardenLook.CoreElement(i);
                if (lit) {
                    Color colour = WardenLook.Core(element);
                    float pulse = WardenLook.LitPulse(time, i);
                    SetLitGem(core, Color.Lerp(colour * (CoreIntensity * coreGlow * pulse), new Color(4f, 4f, 4f, 1f), hit));
                    Halo(i, at, 2.1f * visible, new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(0.28f * coreGlow * pulse + hit * 0.5f)));
                } else {
                    SetDarkGem(core, Color.Lerp(WardenLook.UnlitCore(element), new Color(0.6f, 0.6f, 0.65f, 1f), hit * 0.5f));
                    Halo(i, at, 0f, Color.clear);
                }
            }
        }

        /// <summary>
        /// A lit gem gets a base at 80 percent of the colour and a strong flash amount of 0.8.
        /// </summary>
        void SetLitGem(Renderer gem, Color colour) {
            gem.GetPropertyBlock(_block);
            _block.SetColor(BaseColorId, new Color(colour.r * 0.8f, colour.g * 0.8f, colour.b * 0.8f, 1f));
            _block.SetColor(FlashColorId, colour);
            _block.SetFloat(FlashAmountId, 0.8f);
            gem.SetPropertyBlock(_block);
        }

        void SetDarkGem(Renderer gem, Color colour) {
            gem.GetPropertyBlock(_block);
            _block.SetColor(BaseColorId, colour);
            _block.SetColor(FlashColorId, colour);
            _block.SetFloat(FlashAmountId, 0f);
            gem.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Sizes and colours the heart. It fades between dissolve 0.05 and 0.4, pulses with phase
        /// and flare, weakens when staggered or rising, swells with stance glow, and gets one
        /// colour for each of its six facets.
        /// </summary>
        void DrawHeart(WardenState state, int tick, float time, float dissolve) {
            if (_heart == null) {
                return;
            }
            float size = HeartSize * (1f - WardenLook.Edge(0.05f, 0.4f, dissolve));
            _heart.enabled = size > 0.01f;
            if (!_heart.enabled) {
                return;
            }
            float flare = 1f - Mathf.Clamp01((Time.time - _flareStart) / FlareSeconds);
            float pulse = WardenLook.HeartPulse(state.Phase, time, flare * flare);
            if (state.Staggered(tick)) {
                pulse *= 0.75f + 0.12f * Mathf.Sin(time * 26f);
            }
            if (state.Phase == WardenPhase.Rising) {
                pulse *= 0.4f;
            }
            pulse *= 1f + 0.22f * _stanceGlow;
            SetWorldSize(_heart.transform, size * pulse);
            float hit = FeedbackRules.BossFlare(Time.time - _flashStart, 0.18f);
            EnsureHeartFacets();
            float intensity = HeartIntensity * (0.8f + 0.5f * flare + 0.7f * _stanceGlow) * (_shown == WardenPhase.Rising ? 0.35f : 1f);
            for (int facet = 0; facet < 6; facet++) {
                Color colour = WardenLook.HeartFacet(state, tick, _shown, facet) * intensity;
                SetGem(_heart, Color.Lerp(colour, new Color(4f, 4f, 4f, 1f), hit), 0.85f, facet);
            }
        }

        /// <summary>
        /// Copies the heart mesh once and sorts its triangles into six sectors by angle around the
        /// vertical axis. A triangle whose vertex sum points along +z sits at a quarter turn and
        /// goes to facet 1. The Min keeps a value at the top edge in facet 5.
        /// </summary>
        void EnsureHeartFacets() {
            if (_heartFacets != null) {
                return;
            }
            MeshFilter filter = _heart.GetComponent<MeshFilter>();
            _heartFacets = Instantiate(filter.sharedMesh);
            _heartFacets.name = "WardenHeartFacets";
            _heartFacets.hideFlags = HideFlags.DontSave;
            Vector3[] vertices = _heartFacets.vertices;
            int[] triangles = _heartFacets.triangles;
            var facets = new List<int>[6];
            for (int i = 0; i < 6; i++) {
                facets[i] = new List<int>();
            }
            for (int i = 0; i < triangles.Length; i += 3) {
                Vector3 centre = vertices[triangles[i]] + vertices[triangles[i + 1]] + vertices[triangles[i + 2]];
                float around = Mathf.Repeat(Mathf.Atan2(centre.z, centre.x) / (Mathf.PI * 2f), 1f);
                int facet = Mathf.Min(5, Mathf.FloorToInt(around * 6f));
                facets[facet].Add(triangles[i]);
                facets[facet].Add(triangles[i + 1]);
                facets[facet].Add(triangles[i + 2]);
            }
            _heartFacets.subMeshCount = 6;
            var materials = new Material[6];
            Material material = _heart.sharedMaterial;
            for (int i = 0; i < 6; i++) {
                _heartFacets.SetTriangles(facets[i], i);
                materials[i] = material;
            }
            // The faceted copy replaces the shared mesh on this heart only, with one material slot
            // per facet, so each facet can take its own property block.
            filter.sharedMesh = _heartFacets;
            _heart.sharedMaterials = materials;
        }

        /// <summary>
        /// For the faceted heart with no index, it paints all six facets. The flash amount is
        /// capped at 0.5 plus 0.1 above 0.9, so 0.85 gives 0.5 and 0.95 gives 0.6.
        /// </summary>
        void SetGem(Renderer gem, Color colour, float amount, int materialIndex = -1) {
            if (gem == _heart && _heartFacets != null && materialIndex < 0) {
                for (int i = 0; i < 6; i++) {
                    SetGem(gem, colour, amount, i);
                }
                return;
            }
            if (materialIndex >= 0) {
                gem.GetPropertyBlock(_block, materialIndex);
            } else {
                gem.GetPropertyBlock(_block);
            }
            _block.SetColor(BaseColorId, new Color(colour.r * 0.55f, colour.g * 0.55f, colour.b * 0.55f, 1f));
            _block.SetColor(FlashColorId, colour);
            _block.SetFloat(FlashAmountId, Mathf.Min(amount, 0.5f) + (amount > 0.9f ? 0.1f : 0f));
            if (materialIndex >= 0) {
                gem.SetPropertyBlock(_block, materialIndex);
                return;
            }
            gem.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Sets a uniform world size by dividing by the parent's x scale.
        /// </summary>
        static void SetWorldSize(Transform t, float size) {
            float parentScale = t.parent != null ? Mathf.Max(t.parent.lossyScale.x, 0.0001f) : 1f;
            t.localScale = Vector3.one * (size / parentScale);
        }

        /// <summary>
        /// Crystals take the crack colour, halved and flickering while staggered, and cut to 30
        /// percent while rising. They switch off once the dissolve reaches 0.4.
        /// </summary>
        void DrawCrystals(Color crack, float dissolve, WardenState state, int tick, float time) {
            float visible = 1f - WardenLook.Edge(0.05f, 0.4f, dissolve);
            float stagger = state.Staggered(tick) ? 0.5f + 0.2f * Mathf.Sin(time * 24f) : 1f;
            for (int i = 0; i < _crystals.Length; i++) {
                Renderer crystal = _crystals[i];
                if (crystal == null) {
                    continue;
                }
                crystal.enabled = visible > 0.01f;
                SetGem(crystal, new Color(crack.r, crack.g, crack.b, 1f) * (1.15f * stagger * (state.Phase == WardenPhase.Rising ? 0.3f : 1f)), 0.8f);
            }
        }

        /// <summary>
        /// Draws two black floor discs at height 0.04: a wide soft shadow at 30 percent and a
        /// tighter contact shadow at 67 percent, both fading with dissolve.
        /// </summary>
        void DrawShadow(EnemyState enemy, float dissolve) {
            if (_shadow == null) {
                return;
            }
            float visible = 1f - WardenLook.Edge(0.05f, 0.6f, dissolve);
            Desc shadow = Circle(enemy.Position, (float)(enemy.Radius * SimScalar.FromRaw(5368709120L)));
            _shadow.Root.SetActive(visible > 0.001f);
            Place(_shadow, in shadow, 0.04f);
            Paint(_shadow, in shadow, new Color(0f, 0f, 0f, 0.3f * visible), 0f, 0f, 0.3f * visible, 0f, true);
            if (_contact == null) {
                return;
            }
            Desc contact = Circle(enemy.Position, (float)(enemy.Radius * SimScalar.FromRaw(3521873152L)));
            _contact.Root.SetActive(visible > 0.001f);
            Place(_contact, in contact, 0.04f);
            Paint(_contact, in contact, new Color(0f, 0f, 0f, 0.66999996f * visible), 0f, 0f, 0.66999996f * visible, 0f, true);
        }

        /// <summary>
        /// Opens at 4 per second and closes at 3.33, so a full open takes 0.25 seconds and a full
        /// close 0.3. A dt of zero snaps to the target.
        /// </summary>
        void SettleRift(float target, float dt = 0f) {
            float rate = target > _riftAmount ? 4f : 3.3333333f;
            _riftAmount = dt > 0f ? Mathf.MoveTowards(_riftAmount, target, dt * rate) : target;
        }

        /// <summary>
        /// Draws the rift under the body. While teleporting, the departure rift and the landing
        /// rift follow the state phase. Otherwise the rift follows a shimmer phase, opens fully
        /// while stepping, or closes, and wobbles by up to 14 percent for a second after a phase
        /// change.
        /// </summary>
        void DrawRift(WardenState state, EnemyState enemy, int tick, float alpha, float dt) {
            if (_rift == null) {
                return;
            }
            if (WardenLook.GoneUntilLanding(state.Ai.State, enemy.Position, state.Rift)) {
                float phase = Mathf.Max(0f, StateClock.Phase(in state.Ai, tick + alpha));
                _riftAmount = WardenLook.TeleportDepartRift(phase);
                _rift.Draw(enemy.Position, Mathf.SmoothStep(0f, 1f, _riftAmount), _clock, 0f);
                _landingRift?.Draw(WardenLook.LandingSpot(state), Mathf.SmoothStep(0f, 1f, WardenLook.TeleportLandingRift(phase)), _clock, 0f);
                return;
            }
            // The landing rift closes only while `_emergeSeconds` equals 0.4, the value Draw sets
            // when a teleport lands.
            float landing = _emergeSeconds == 0.4f ? WardenLook.Emerge(_emergeTick, tick + alpha, _emergeSeconds) : -1f;
            _landingRift?.Draw(enemy.Position, landing >= 0f && landing < 1f ? Mathf.SmoothStep(0f, 1f, WardenLook.TeleportLandingClose(landing)) : 0f, _clock, 0f);
            float target = 0f;
            if (WardenLook.Clip(state.Ai.State) == WardenLook.WardenClip.Shimmer && tick < state.Ai.StateEndTick) {
                target = WardenLook.ChangeRift(Mathf.Max(0f, StateClock.Phase(in state.Ai, tick + alpha)));
            } else if (_stepping) {
                target = 1f;
            }
            SettleRift(target, dt);
            float sincePhase = Time.time - _phaseAt;
            float wobble = sincePhase >= 0f && sincePhase < 1f ? 1f + 0.14f * Mathf.Sin(sincePhase * 22f) * (1f - sincePhase / 1f) : 1f;
            _rift.Draw(enemy.Position, Mathf.SmoothStep(0f, 1f, _riftAmount) * wobble, _clock, 0f);
        }

        /// <summary>
        /// Shows the telegraph. It describes this frame's shapes, clips them to the wall, advances
        /// any crossfade and then draws the live set. When the live set vanishes, it picks an
        /// ending: none for a cancel while untouchable, shatter over 0.2 seconds for other cancels,
        /// pop over 0.15 seconds otherwise.
        /// </summary>
        void DrawTelegraph(SimWorld world, WardenState state, EnemyState enemy, int tick, float alpha) {
            _live.Clear();
            TelegraphFlash = 0f;
            Color tint = EnemyLook.TelegraphColour;
            float progress = 0f;
            Describe(world, state, enemy, tick, alpha, _live, ref progress);
            for (int i = 0; i < _live.Count; i++) {
                _live[i] = Walled(_live[i]);
            }
            DrawOutgoing();
            if (_live.Count > 0) {
                // A change of attack while shapes were live sends the old shapes into the outgoing
                // crossfade, shattering when the new attack is the nova. Lash and nova shapes are
                // not carried over.
                if (_hadLive && state.Attack != _liveAttack && _last.Count > 0 && !_lastWasLash && !_lastWasNova) {
                    _outgoing.Clear();
                    _outgoing.AddRange(_last);
                    _outgoingTint = _lastTint;
                    _outgoingAt = Time.time;
                    _outgoingShatter = state.Attack == WardenAttack.ConfluxNova;
                    _outgoingProgress = _lastProgress;
                    DrawOutgoing();
                }
                _liveAttack = state.Attack;
                _hadLive = true;
                _ending = Ending.None;
                _last.Clear();
                _last.AddRange(_live);
                _lastTint = tint;
                _lastProgress = progress;
                _lastWasLash = state.Attack == WardenAttack.RimLash;
                _lastWasNova = state.Attack == WardenAttack.ConfluxNova;
                bool winding = WardenLook.Winding(in state.Ai);
                // The commit flash follows the seconds left while winding; a running thunder call
                // uses 1. The nova wind-up adds its own pulse.
                float flash = DangerLook.Flash(TelegraphView.CommitFlash(winding ? WardenLook.SecondsLeft(in state.Ai, tick + alpha) : 1f), Preferences.FlashScale);
                if (state.Attack == WardenAttack.ConfluxNova && winding) {
                    flash = Mathf.Max(flash, DangerLook.Flash(WardenLook.NovaPulse(progress, Time.time), Preferences.FlashScale));
                }
                TelegraphFlash = flash;
                DrawQuads(_live, tint, progress, flash, 1f, DangerLook.HostileRim);
                return;
            }
            if (_hadLive) {
                _hadLive = false;
                bool untouched = _cancelled && WardenLook.Untouchable(in state.Ai, tick);
                _ending = untouched ? Ending.None : _cancelled ? Ending.Shatter : Ending.Pop;
                _cancelled = false;
                _endingStart = Time.time;
                if (untouched) {
                    _last.Clear();
                }
            }
            switch (_ending) {
                case Ending.Pop: {
                    // Lash and nova shapes vanish at once instead of popping.
                    if (_lastWasLash || _lastWasNova) {
                        ClearShapes();
                        return;
                    }
                    float t = (Time.time - _endingStart) / 0.15f;
                    if (t >= 1f) {
                        ClearShapes();
                        return;
                    }
                    DrawQuads(_last, _lastTint, 1f, DangerLook.Flash(1f - t, Preferences.FlashScale), 1f - t, DangerLook.HostileRim);
                    return;
                }
                case Ending.Shatter: {
                    float t = (Time.time - _endingStart) / 0.2f;
                    if (t >= 1f) {
                        ClearShapes();
                        return;
                    }
                    // The shatter turns toward the cancel colour within its first third while
                    // fading out.
                    Color colour = Color.Lerp(_lastTint, EnemyLook.CancelColour, Mathf.Clamp01(t * 3f));
                    DrawQuads(_last, colour, _lastProgress, 0f, 1f - t, DangerLook.HostileRimAt(1f, Mathf.Clamp01(t * 3f)));
                    return;
                }
                default:
                    HideQuads(0);
                    return;
            }
        }

        /// <summary>
        /// Adds the shapes of the current attack and sets progress from the wind-up phase, or 1 for
        /// a running thunder call. It adds nothing during a shimmer, with no attack, or outside
        /// those two states.
        /// </summary>
        void Describe(SimWorld world, WardenState s, EnemyState body, int tick, float alpha, List<Desc> into, ref float progress) {
            Vec2 centre = body.Position;
            float radius = (float)body.Radius;
            if (WardenLook.Clip(s.Ai.State) == WardenLook.WardenClip.Shimmer && tick < s.Ai.StateEndTick) {
                return;
            }
            if (s.Attack == WardenAttack.None) {
                return;
            }
            if (WardenLook.Winding(in s.Ai)) {
                progress = Mathf.Max(0f, StateClock.Phase(in s.Ai, tick + alpha));
            } else if (WardenLook.Running(in s.Ai, WardenAttack.ThunderCall, tick)) {
                progress = 1f;
            } else {
                return;
            }
            Vec2 aim = s.Aim;
            switch (s.Attack) {
                case WardenAttack.EmberRain:
                    for (int i = 0; i < s.Marks.Count; i++) {
                        into.Add(Circle(s.Marks[i], (float)Tuning.EmberRainRadius));
                    }
                    return;
                // Only marks that have not landed are drawn, and progress runs from the first
                // pending mark's lock tick to its land tick.
                case WardenAttack.ThunderCall: {
                    int first = -1;
                    for (int i = 0; i < s.Marks.Count; i++) {
                        if (tick < WardenAttacks.ThunderLandTick(s, i)) {
                            if (first < 0) {
                                first = i;
                            }
                            into.Add(Circle(s.Marks[i], (float)Tuning.ThunderCallRadius));
                        }
                    }
                    if (first >= 0) {
                        int lockTick = WardenAttacks.ThunderLockTick(s, first);
                        int landTick = WardenAttacks.ThunderLandTick(s, first);
                        progress = TelegraphView.Progress(lockTick, landTick, tick, alpha);
                    }
                    return;
                }
                case WardenAttack.FlameSweep:
                    foreach (Vector2 band in WardenLook.FlameBands((float)WardenRules.FlameGapThickness(s.Encounter))) {
                        into.Add(FlameBand(centre, s.Facing, band));
                    }
                    return;
                case WardenAttack.ShardVolley: {
                    int count = WardenRules.ShardCount(s.Encounter);
                    for (int i = 0; i < count; i++) {
                        // The lanes spread evenly across the fan: 3 shards over 60 degrees point
                        // at -30, 0 and 30. A single shard points straight ahead.
                        float degrees = count > 1
                            ? (float)(-Tuning.ShardFanDegrees * SimScalar.Half + (SimScalar)i * Tuning.ShardFanDegrees / (SimScalar)(count - 1))
                            : 0f;
                        Vec2 direction = Rotate(s.Facing, degrees);
                        Vec2 start = centre + direction * SimScalar.FromSingle(radius);
                        // Each lane starts at the body's edge and runs the shard range outward.
                        into.Add(Lane(start, start + direction * Tuning.WardenShardRange, ShardHalfWidth));
                    }
                    return;
                }
                case WardenAttack.GlacialRing:
                    into.Add(GlacialPath(centre, (float)WardenAttacks.RingToFrom(s, centre)));
                    return;
                // Lines are evenly spaced from the interpolated aim. The lane nearest the live
                // target is the lead: it is drawn wider and brightened by DrawQuads. Every lane is
                // clipped at the arena wall.
                case WardenAttack.ArcLines: {
                    float aimDegrees = ArcDrawDegrees(aim, tick, alpha);
                    Vec2 firstLine = new Vec2(SimScalar.FromSingle(Mathf.Cos(aimDegrees * Mathf.Deg2Rad)), SimScalar.FromSingle(Mathf.Sin(aimDegrees * Mathf.Deg2Rad)));
                    int lines = WardenRules.ArcLineCount(s.Encounter);
                    int lead = -1;
                    PlayerState target = world.FindPlayer(s.TargetId);
                    if (target != null && target.Alive) {
                        Vec2 toTarget = target.Position - centre;
                        lead = WardenLook.NearestLane(
                            Mathf.Atan2((float)aim.Y, (float)aim.X) * Mathf.Rad2Deg, lines,
                            Mathf.Atan2((float)toTarget.Y, (float)toTarget.X) * Mathf.Rad2Deg);
                    }
                    for (int i = 0; i < lines; i++) {
                        Vec2 direction = Rotate(firstLine, i * (360f / lines));
                        Vec2 start = centre + direction * SimScalar.FromSingle(radius);
                        float halfWidth = WardenLook.ArcLaneHalfWidth(i == lead);
                        ArenaDisc(world, s.Rift, out Vec2 wallCentre, out float wallRadius);
                        Desc lane = ArcLane(start, direction, centre + direction * Tuning.ArcLineLength, halfWidth, wallCentre, wallRadius);
                        lane.Lead = i == lead;
                        into.Add(lane);
                    }
                    return;
                }
                case WardenAttack.RiftSlam:
                    into.Add(Sector(centre, s.Facing, (float)Tuning.RiftSlamReach, (float)(WardenRules.SlamDegrees(s.Encounter) * SimScalar.Half)));
                    return;
                case WardenAttack.RimLash:
                    // The rim lash annulus uses FillMode 3.
                    into.Add(Annulus(centre, (float)Tuning.RimLashInner, (float)Tuning.WardenReach, 3f));
                    return;
                case WardenAttack.ConfluxNova: {
                    ArenaDisc(world, s.Rift, out Vec2 arenaCentre, out float arenaRadius);
                    into.Add(Arena(arenaCentre, arenaRadius, s.Marks));
                    return;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// The room's bound disc wins when it has one; otherwise the rift with the standard boss
        /// arena radius is used.
        /// </summary>
        static void ArenaDisc(SimWorld world, Vec2 rift, out Vec2 centre, out float radius) {
            var bound = world.Room.Bound;
            if (bound.HasValue) {
                var disc = bound.Value;
                centre = disc.Centre;
                radius = (float)disc.Radius;
                return;
            }
            centre = rift;
            radius = (float)Tuning.BossArenaRadius;
        }

        /// <summary>
        /// Rotates the wall's offset from the shape centre by the yaw: a 90 degree yaw turns (1, 0)
        /// into (0, 1).
        /// </summary>
        public static Vector2 WallInShapeAxes(Vec2 centre, float yaw, Vec2 wall) {
            float radians = yaw * Mathf.Deg2Rad;
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            float x = (float)(wall.X - centre.X);
            float y = (float)(wall.Y - centre.Y);
            return new Vector2(x * cos - y * sin, x * sin + y * cos);
        }

        /// <summary>
        /// Adds the arena wall, in the shape's own axes, so the shader can clip the shape at the
        /// wall.
        /// </summary>
        Desc Walled(Desc d) {
            Vector2 wall = WallInShapeAxes(d.Centre, d.Yaw, _wallCentre);
            d.Wall = new Vector4(wall.x, wall.y, _wallRadius, 0f);
            return d;
        }

        /// <summary>
        /// Reach is the smallest of the fixed slam reach and the wall exits along the centre line
        /// and both sector edges; an edge with no exit is ignored.
        /// </summary>
        float SlamReach(Vec2 from, Vec2 facing, float halfDegrees) {
            float reach = (float)Tuning.RiftSlamReach;
            Vec2 direction = facing.Normalized();
            foreach (float degrees in new[] { 0f, -halfDegrees, halfDegrees }) {
                float exit = WardenLook.RayExit(from, Rotate(direction, degrees), _wallCentre, _wallRadius);
                if (!float.IsNaN(exit)) {
                    reach = Mathf.Min(reach, exit);
                }
            }
            return reach;
        }

        /// <summary>
        /// Rotates counter-clockwise in sim x and y: (1, 0) by 90 degrees gives (0, 1).
        /// </summary>
        static Vec2 Rotate(Vec2 direction, float degrees) {
            float radians = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(radians);
            float sin = Mathf.Sin(radians);
            float x = (float)direction.X;
            float y = (float)direction.Y;
            return new Vec2(SimScalar.FromSingle(x * cos - y * sin), SimScalar.FromSingle(x * sin + y * cos));
        }

        /// <summary>
        /// Fades the previous attack's shapes over 0.15 seconds, or 0.2 when they shatter, in their
        /// own pool. When finished, it clears them and hides the pool.
        /// </summary>
        void DrawOutgoing() {
            if (_outgoing.Count == 0) {
                return;
            }
            float t = (Time.time - _outgoingAt) / (_outgoingShatter ? 0.2f : 0.15f);
            if (t >= 1f) {
                _outgoing.Clear();
                for (int i = 0; i < _outQuads.Count; i++) {
                    _outQuads[i].Root.SetActive(false);
                }
                return;
            }
            if (_outgoingShatter) {
                Color colour = Color.Lerp(_outgoingTint, EnemyLook.CancelColour, Mathf.Clamp01(t * 3f));
                DrawQuads(_outQuads, _outgoing, colour, _outgoingProgress, 0f, 1f - t, DangerLook.HostileRimAt(1f, Mathf.Clamp01(t * 3f)));
                return;
            }
            DrawQuads(_outQuads, _outgoing, _outgoingTint, 1f, DangerLook.Flash(1f - t, Preferences.FlashScale), 1f - t, DangerLook.HostileRim);
        }

        void DrawQuads(List<Desc> shapes, Color colour, float progress, float flash, float fade, Color rimColour) {
            DrawQuads(_quads, shapes, colour, progress, flash, fade, rimColour);
        }

        /// <summary>
        /// Shows one pooled quad per shape, adding quads as needed, and hides the rest of the pool.
        /// The lead lane is 1.5 times brighter and flashes at least as much as a 0.3 flash.
        /// </summary>
        void DrawQuads(List<Quad> pool, List<Desc> shapes, Color colour, float progress, float flash, float fade, Color rimColour) {
            if (_footprint == null) {
                return;
            }
            for (int i = 0; i < shapes.Count; i++) {
                while (pool.Count <= i) {
                    pool.Add(new Quad(_footprint, _shapes));
                }
                Quad quad = pool[i];
                quad.Root.SetActive(true);
                Desc shape = shapes[i];
                Place(quad, in shape);
                Color fill = colour;
                fill.a *= fade;
                float shapeFlash = flash;
                if (shape.Lead) {
                    fill.r *= 1.5f;
                    fill.g *= 1.5f;
                    fill.b *= 1.5f;
                    shapeFlash = Mathf.Max(flash, DangerLook.Flash(0.3f, Preferences.FlashScale));
                }
                Paint(quad, in shape, fill, progress, shapeFlash, 0f, 0f, false, 1f, 1f, rimColour);
            }
            for (int i = shapes.Count; i < pool.Count; i++) {
                pool[i].Root.SetActive(false);
            }
        }

        void HideQuads(int from) {
            for (int i = from; i < _quads.Count; i++) {
                _quads[i].Root.SetActive(false);
            }
        }

        /// <summary>
        /// Ends any telegraph: no live set, no ending animation, no crossfade and no arc mark. The
        /// shadow is hidden here only after death.
        /// </summary>
        void ClearShapes() {
            _hadLive = false;
            _ending = Ending.None;
            _live.Clear();
            HideQuads(0);
            _outgoing.Clear();
            for (int i = 0; i < _outQuads.Count; i++) {
                _outQuads[i].Root.SetActive(false);
            }
            if (_arcMark != null) {
                _arcMark.Root.SetActive(false);
            }
            if (_shadow != null && _dead) {
                _shadow.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Puts the quad at the shape centre, 0.08 above the floor by default, turned by the shape
        /// yaw, and scales fill and rim to the full shape size.
        /// </summary>
        void Place(Quad quad, in Desc d, float height = 0.08f) {
            quad.Root.transform.SetPositionAndRotation(SimSpace.ToWorld(d.Centre, height), Quaternion.Euler(0f, d.Yaw, 0f));
            Vector3 scale = new Vector3((float)d.Size.X, (float)d.Size.Y, 1f);
            quad.Fill.transform.localScale = scale;
            quad.Rim.transform.localScale = scale;
        }

        /// <summary>
        /// Fills both property blocks of a quad from a shape. A shadow paints only the fill, with
        /// the body opacity and no rim. Otherwise the rim copies the geometry, takes the given rim
        /// colour or the fill colour, and always uses the fill's alpha. A nonzero BubbleFill
        /// replaces the default fill and body levels and raises the rim level.
        /// </summary>
        void Paint(Quad quad, in Desc d, Color colour, float progress, float flash, float bodyOpacity, float bodyLevel, bool shadow, float rimWidthScale = 1f, float rimLevelScale = 1f, Color? rim = null) {
            Vector4 size = new Vector4((float)d.Size.X, (float)d.Size.Y, 0f, 0f);
            quad.Fill.GetPropertyBlock(_block);
            _block.SetColor(ColorId, colour);
            _block.SetVector(SizeId, size);
            _block.SetFloat(ProgressId, progress);
            _block.SetFloat(FlashId, flash);
            _block.SetFloat(BeadId, -1f);
            _block.SetFloat(ShapeId, d.Shape);
            _block.SetFloat(ArcCosId, d.ArcCos);
            _block.SetFloat(CornerId, d.Corner);
            _block.SetFloat(FillModeId, d.FillMode);
            _block.SetVector(RadiiId, d.Radii);
            _block.SetVector(CapsuleAId, d.HoleA);
            _block.SetVector(CapsuleBId, d.HoleB);
            _block.SetVector(CapsuleCId, d.HoleC);
            _block.SetVector(WallClipId, d.Wall);
            _block.SetFloat(FillId, shadow ? 0f : d.BubbleFill > 0f ? d.BubbleFill : 0.9f);
            _block.SetFloat(BodyId, shadow ? bodyOpacity : d.BubbleFill > 0f ? d.BubbleFill : 0.55f);
            _block.SetFloat(BodyLevelId, shadow ? 0f : 0.55f);
            _block.SetFloat(StripeId, 0f);
            _block.SetFloat(PartId, 1f);
            quad.Fill.SetPropertyBlock(_block);
            quad.Rim.enabled = !shadow;
            if (shadow) {
                return;
            }
            quad.Rim.GetPropertyBlock(_block);
            Color rimTint = rim.GetValueOrDefault(colour);
            rimTint.a = colour.a;
            _block.SetColor(ColorId, rimTint);
            _block.SetVector(SizeId, size);
            _block.SetFloat(FlashId, flash);
            _block.SetFloat(BeadId, -1f);
            _block.SetFloat(ShapeId, d.Shape);
            _block.SetFloat(ArcCosId, d.ArcCos);
            _block.SetFloat(CornerId, d.Corner);
            _block.SetVector(RadiiId, d.Radii);
            _block.SetVector(CapsuleAId, d.HoleA);
            _block.SetVector(CapsuleBId, d.HoleB);
            _block.SetVector(CapsuleCId, d.HoleC);
            _block.SetVector(WallClipId, d.Wall);
            _block.SetFloat(PartId, 2f);
            _block.SetFloat(RingId, 0.1f * rimWidthScale);
            _block.SetFloat(RimLevelId, (d.BubbleFill > 0f ? 1.6f : 1.3f) * rimLevelScale);
            quad.Rim.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Plays the death timeline from the time of death. Until 0.7 seconds the body settles to
        /// the floor and kneels, and from 0.7 to 2.4 it trembles while the seams build toward
        /// white-gold. Blasts and core pops run on their own times. At 2.4 the heart and crystals
        /// go, the hulls vanish, the body dissolves over 0.4 seconds and the shard burst fires
        /// once.
        /// </summary>
        void DrawDeath(float time) {
            float t = Time.time - _deadAt;
            float kneel = WardenLook.Kneel(t);
            Vector3 position = _deadPosition;
            // Height moves to 0 over 0.7 seconds, minus the kneel times 1.2.
            position.y = Mathf.Lerp(_deadPosition.y, 0f, Mathf.SmoothStep(0f, 1f, t / 0.7f)) - kneel * 0.2f * 6f;
            if (t > 0.7f && t < 2.4f) {
                // The tremble amplitude ramps from 0 to 0.03 over 0.6 seconds.
                position += new Vector3(Mathf.Sin(t * 41f), 0f, Mathf.Cos(t * 37f)) * (0.03f * Mathf.Clamp01((t - 0.7f) / 0.6f));
            }
            transform.position = position;
            if (_model != null) {
                _model.localRotation = Quaternion.Euler(16f * kneel, 0f, 0f) * _modelRest;
            }
            float build = Mathf.SmoothStep(0f, 1f, t / 2.3000002f);
            WardenState warden = _loop.EventWorld.Warden;
            // Seams start from the current element's colour, or white if the warden is gone or
            // belongs to another enemy, and blend up to 75 percent toward white-gold.
            Color seam = Color.Lerp(warden != null && warden.EnemyId == EnemyId ? WardenLook.Core(warden.Current) : Color.white, WardenLook.NovaWhiteGold, 0.75f * build);
            float strength = t < 2.4f ? Mathf.Lerp(1.4f, 2.4f, build) : 0f;
            float vanish = Mathf.Clamp01((t - 2.4f) / 0.4f);
            float dissolveAmount = t < 2.4f ? 0f : Mathf.Lerp(0f, 1.06f, vanish);
            PaintBodies(seam, strength, 1.6f, Color.Lerp(new Color(0.5f, 0.62f, 1f, 1f), seam, 0.6f), dissolveAmount, _deadPosition.y);
            if (t >= 2.4f) {
                FadeHulls(0f);
            }
            bool gone = vanish >= 1f;
            for (int i = 0; i < _bodies.Length; i++) {
                if (_bodies[i] != null) {
                    _bodies[i].enabled = !gone;
                }
            }
            for (int i = 0; i < _plates.Length; i++) {
                if (_plates[i] != null) {
                    _plates[i].enabled = !gone;
                }
            }
            DrawDeathBlasts(t);
            DrawDeathCores(t, time);
            DrawDeathHeart(t, seam);
            for (int i = 0; i < _crystals.Length; i++) {
                Renderer crystal = _crystals[i];
                if (crystal == null) {
                    continue;
                }
                crystal.enabled = t < 2.4f;
                SetGem(crystal, Color.Lerp(seam, Color.white, 0.5f * build) * (1.2f + 1.2f * build), 0.9f);
            }
            if (!_burst && t >= 2.4f) {
                Burst(seam);
            }
            DrawShards();
        }

        /// <summary>
        /// The while loop fires every blast whose time has passed, so a long frame still fires each
        /// one exactly once, in order.
        /// </summary>
        void DrawDeathBlasts(float t) {
            while (_blasts < Blasts.Length && t >= BlastTimes[_blasts]) {
                Vector4 blast = Blasts[_blasts];
                Vector3 at = transform.position + new Vector3(blast.x, blast.y + 0.4f, blast.z - 2.2f) * (1f - 0.2f * WardenLook.Kneel(t));
                WardenBlast.Explode(_shapes != null ? _shapes : transform,
                    _chips != null ? _chips.GetComponent<ParticleSystemRenderer>()?.sharedMaterial : null,
                    _fx != null ? _fx.SlamDust : null, at, blast.w);
                _onImpact?.Invoke(_deadSim, FeedbackRules.ShakeTier.Medium, 0f);
                _blasts++;
            }
        }

        /// <summary>
        /// Pops the cores one at a time at 0.67, 1.33 and 2 seconds. Each swells its glow up to
        /// three times in the 0.4 seconds before its pop, then shrinks away over 0.18 seconds:
        /// halfway through the pop it is 0.7 times its size. A core lit at death pops bright, a
        /// dark one stays dark.
        /// </summary>
        void DrawDeathCores(float t, float time) {
            float orbit = WardenLook.OrbitAngle(time);
            float parentScale = Mathf.Max(transform.lossyScale.x, 0.0001f);
            float span = 2f;
            for (int i = 0; i < _cores.Length && i < 3; i++) {
                Renderer core = _cores[i];
                if (core == null) {
                    continue;
                }
                float popAt = (i + 1) * span / 3f;
                float sincePop = t - popAt;
                Halo(i, Vector3.zero, 0f, Color.clear);
                if (sincePop >= 0.18f) {
                    core.enabled = false;
                    continue;
                }
                float pop = sincePop > 0f ? sincePop / 0.18f : 0f;
                float swell = Mathf.Lerp(1f, 3f, Mathf.Clamp01((t - (popAt - 0.4f)) / 0.4f));
                core.enabled = true;
                core.transform.SetPositionAndRotation(
                    transform.position + WardenLook.CoreOffset(i, orbit) * (1f - 0.35f * WardenLook.Kneel(t)),
                    Quaternion.Euler(0f, orbit * 2f + i * 40f, 0f));
                core.transform.localScale = Vector3.one * (CoreSize * (1f + 0.8f * pop) * (1f - pop) / parentScale);
                Element element = WardenLook.CoreElement(i);
                if (_litAtDeath[i]) {
                    SetLitGem(core, Color.Lerp(WardenLook.Core(element), Color.white, pop) * (CoreIntensity * swell));
                } else {
                    SetDarkGem(core, WardenLook.UnlitCore(element));
                }
            }
        }

        /// <summary>
        /// From 2 to 2.4 seconds the heart swells to 1.55 times, shakes by up to 9 percent and
        /// whitens. At 2.4 it switches off.
        /// </summary>
        void DrawDeathHeart(float t, Color seam) {
            if (_heart == null) {
                return;
            }
            float build = Mathf.Clamp01((t - 2f) / (2.4f - 2f));
            _heart.enabled = t < 2.4f;
            if (!_heart.enabled) {
                return;
            }
            float shake = 1f + 0.09f * Mathf.Sin(t * 60f) * build;
            SetWorldSize(_heart.transform, HeartSize * Mathf.Lerp(1f, 1.55f, build) * shake);
            Color colour = Color.Lerp(new Color(seam.r, seam.g, seam.b, 1f) * 2.2f, new Color(5f, 5f, 5f, 1f), build);
            SetGem(_heart, colour, 0.95f);
        }

        /// <summary>
        /// Fires the heavy impact and throws three size classes of debris from the floor under the
        /// body. Small shards are the most numerous and fastest, large ones the fewest and slowest.
        /// Each class has its own seed.
        /// </summary>
        void Burst(Color seam) {
            _burst = true;
            _onImpact?.Invoke(_deadSim, FeedbackRules.ShakeTier.Heavy, 1.6f);
            Vector3 floor = new Vector3(_deadPosition.x, 0f, _deadPosition.z);
            float low = -1f + _deadPosition.y;
            float high = 3.3999999f + _deadPosition.y;
            Chunks(floor, ShardSmall, 0.1f, 1.5f, low, high, 6f, 15f, 0.18f, 0.55f, 1.8f, EnemyId * 7919 + 13, 4, 2.5f, 8f, 0f, Mathf.PI * 2f, 900f);
            Chunks(floor, ShardMedium, 0.1f, 1.2f, low, high, 4.5f, 11f, 0.6f, 1.1f, 1.8f, EnemyId * 7919 + 14, 3, 2.5f, 7f, 0f, Mathf.PI * 2f, 700f);
            Chunks(floor, ShardBig, 0.1f, 0.9f, low, high, 3f, 7f, 1.2f, 2f, 1.8f, EnemyId * 7919 + 15, 0, 2f, 5.5f, 0f, Mathf.PI * 2f, 380f);
        }

        /// <summary>
        /// Spawns debris with a System.Random seeded from the arguments, so the same seed gives the
        /// same chunks. Every `glowEvery`-th chunk glows, and 0 means none. Yaw is fully random
        /// when the span is a full turn; the test value sits just under a full turn to allow for
        /// float error. Otherwise yaw is the centre plus or minus half the span. Lifetimes run from
        /// the lower of 1.2 and life up to life.
        /// </summary>
        void Chunks(Vector3 floor, int count, float spreadMin, float spreadMax, float lowY, float highY, float outMin, float outMax, float sizeMin, float sizeMax, float life, int seed, int glowEvery, float upMin = 4f, float upMax = 9f, float yawCentre = 0f, float yawSpan = 6.2831855f, float spin = 420f) {
            if (_shardMesh == null || _shardSlate == null || _shapes == null) {
                return;
            }
            var random = new System.Random(seed);
            float Range(float min, float max) {
                return min + (float)random.NextDouble() * (max - min);
            }
            for (int i = 0; i < count; i++) {
                GameObject go = new GameObject("WardenShard");
                go.transform.SetParent(_shapes, false);
                bool glow = glowEvery > 0 && i % glowEvery == 0 && _shardGlow != null;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                go.AddComponent<MeshFilter>().sharedMesh = _shardMesh;
                renderer.sharedMaterial = glow ? _shardGlow : _shardSlate;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                float yaw = yawSpan >= 6.2821856f ? Range(0f, Mathf.PI * 2f) : yawCentre + Range(-0.5f, 0.5f) * yawSpan;
                float spread = Range(spreadMin, spreadMax);
                Vector3 outward = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
                var shard = new Shard {
                    T = go.transform,
                    R = renderer,
                    Velocity = outward * Range(outMin, outMax) + Vector3.up * Range(upMin, upMax),
                    Spin = new Vector3(Range(-spin, spin), Range(-spin, spin), Range(-spin, spin)),
                    Size = Range(sizeMin, sizeMax),
                    Life = Range(Mathf.Min(1.2f, life), life),
                    Born = Time.time,
                    Glow = glow
                };
                go.transform.position = floor + outward * spread + Vector3.up * Range(lowY, highY);
                go.transform.rotation = Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
                go.transform.localScale = Vector3.one * shard.Size;
                _shardList.Add(shard);
            }
        }

        /// <summary>
        /// Moves debris under gravity of 17. The first floor contact at height 0.12 bounces with 32
        /// percent of the vertical speed and 45 percent of the horizontal. After that every frame
        /// on the floor keeps 60 percent of the horizontal speed and none of the vertical. Chunks
        /// are kept inside the arena, spin at a quarter rate once landed, shrink over their last
        /// 0.6 seconds and are destroyed at the end of their life.
        /// </summary>
        void DrawShards() {
            if (_shardList.Count == 0) {
                return;
            }
            float dt = Time.deltaTime;
            for (int i = _shardList.Count - 1; i >= 0; i--) {
                Shard shard = _shardList[i];
                if (shard.T == null) {
                    _shardList.RemoveAt(i);
                    continue;
                }
                float age = Time.time - shard.Born;
                if (age >= shard.Life) {
                    Destroy(shard.T.gameObject);
                    _shardList.RemoveAt(i);
                    continue;
                }
                shard.Velocity += Vector3.down * 17f * dt;
                Vector3 position = shard.T.position + shard.Velocity * dt;
                if (position.y < 0.12f) {
                    position.y = 0.12f;
                    if (!shard.Landed) {
                        shard.Velocity = new Vector3(shard.Velocity.x * 0.45f, Mathf.Abs(shard.Velocity.y) * 0.32f, shard.Velocity.z * 0.45f);
                        shard.Landed = true;
                    } else {
                        shard.Velocity = new Vector3(shard.Velocity.x * 0.6f, 0f, shard.Velocity.z * 0.6f);
                    }
                }
                if (_arenaCentre.HasValue) {
                    Vector3 arena = _arenaCentre.Value;
                    Vector3 offset = new Vector3(position.x - arena.x, 0f, position.z - arena.z);
                    // Chunks beyond the limit are pushed back onto it and lose any outward speed,
                    // so they slide along the edge.
                    float limit = (float)(Tuning.BossArenaRadius - SimScalar.FromRaw(1288490240L));
                    if (offset.magnitude > limit) {
                        Vector3 outward = offset.normalized;
                        position.x = arena.x + outward.x * limit;
                        position.z = arena.z + outward.z * limit;
                        float into = Vector3.Dot(shard.Velocity, outward);
                        if (into > 0f) {
                            shard.Velocity -= outward * into;
                        }
                    }
                }
                shard.T.position = position;
                shard.T.Rotate(shard.Spin * dt * (shard.Landed ? 0.25f : 1f), Space.Self);
                float fade = Mathf.Clamp01((shard.Life - age) / 0.6f);
                shard.T.localScale = Vector3.one * (shard.Size * fade);
                shard.R.enabled = fade > 0.01f;
                if (shard.Glow) {
                    shard.R.GetPropertyBlock(_block);
                    WardenState warden = _loop?.EventWorld.Warden;
                    Color core = warden != null ? WardenLook.Core(warden.Current) : Color.white;
                    // Glowing chunks are half white, half the current element's colour, dimming as
                    // they shrink.
                    _block.SetColor(FlashColorId, Color.Lerp(Color.white, core, 0.5f) * (2f * fade));
                    _block.SetFloat(FlashAmountId, 0.9f);
                    shard.R.SetPropertyBlock(_block);
                }
            }
        }

        /// <summary>
        /// One flat drawable shape: a root with a fill renderer and a rim renderer, both copied
        /// from the footprint template. The rim uses the copy of the material returned by
        /// DangerLook.Queued with 3010. The root starts inactive.
        /// </summary>
        sealed class Quad
        {
            public readonly GameObject Root;
            public readonly Renderer Fill;
            public readonly Renderer Rim;

            public Quad(Renderer prototype, Transform parent) {
                Root = new GameObject("WardenShape");
                Root.transform.SetParent(parent, false);
                Fill = Make(prototype, "Fill", prototype.sharedMaterial);
                Rim = Make(prototype, "Rim", DangerLook.Queued(prototype.sharedMaterial, 3010));
                Root.SetActive(false);
            }

            Renderer Make(Renderer prototype, string name, Material material) {
                GameObject copy = UnityEngine.Object.Instantiate(prototype.gameObject, Root.transform, false);
                copy.name = name;
                Renderer renderer = copy.GetComponent<Renderer>();
                renderer.sharedMaterial = material;
                return renderer;
            }
        }

        /// <summary>
        /// A thrown piece of debris with its velocity, spin, size, lifetime, birth time and floor
        /// contact state.
        /// </summary>
        sealed class Shard
        {
            public Transform T;
            public Renderer R;
            public Vector3 Velocity;
            public Vector3 Spin;
            public float Size;
            public float Life;
            public float Born;
            public bool Glow;
            public bool Landed;
        }

        /// <summary>
        /// A bone with Base, its local rotation without any offset, and Applied, its local rotation
        /// last written, which Offset uses to detect animation changes.
        /// </summary>
        struct BoneRef
        {
            public Transform T;
            public Quaternion Base;
            public Quaternion Applied;
            public bool Seeded;
        }

        /// <summary>
        /// One flat shape in sim coordinates for the telegraph shader. Size is the full extent, and
        /// the meaning of Corner, ArcCos, Radii and HoleA–C depends on Shape. Wall holds the arena
        /// wall in the shape's axes and its radius.
        /// </summary>
        struct Desc
        {
            public Vec2 Centre;
            public Vec2 Size;
            public float Yaw;
            public float Shape;
            public float ArcCos;
            public float Corner;
            public float FillMode;
            public Vector4 Radii;
            public Vector4 HoleA;
            public Vector4 HoleB;
            public Vector4 HoleC;
            public Vector4 Wall;
            public float BubbleFill;
            public bool Lead;
        }

        /// <summary>
        /// How the last telegraph leaves the screen once its shapes stop being live.
        /// </summary>
        enum Ending
        {
            None = 0,
            Pop = 1,
            Shatter = 2,
        }
    }
}
