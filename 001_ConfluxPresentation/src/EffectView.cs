/*
 * Presents one simulation effect as a Unity prefab instance: Show binds it to a GameLoop and an
 * EffectState, snapshots authored prefab values, then shapes, tints and places the particles,
 * footprint, light, beam, dome and ground surface. LateUpdate refreshes the state from the loop's
 * world each frame, reshapes only when radius, line or length change, ramps heat or cold, holds
 * layer particles and redraws the ground, area mark and dome. End stops the emitters, plays the
 * explosion and its spread-out blast fill, fades the footprint and ground, then destroys the
 * object after its linger time or, once EnableReuse was called, parks it for RestoreForReuse. Most
 * later writes are computed from snapshots taken by RememberAuthoredValues, RememberFit,
 * ShapeEruption and EnableReuse, so those must run before anything changes the prefab. Scratch
 * lists and per-frame flags are reused across frames and across pooled lifetimes.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Conflux.Presentation
{
    /// <summary>
    /// One placement of an ability effect prefab: where it sits, how it is tinted for its
    /// reaction, and how it fades once the simulation ends the effect.
    /// </summary>
    public sealed class EffectView : MonoBehaviour
    {
        /// <summary>
        /// Inset from the capsule's half-width: a fitted emitter's inner band is the half-width
        /// minus this, and the blast fill scatters particles within the radius minus this.
        /// </summary>
        public const float RootMargin = 0.15f;
        /// <summary>
        /// Share of the inner band used as the fitted box's half-depth in RootBox; the rest of the
        /// band decides how far the box reaches past the spine.
        /// </summary>
        public const float RootAcross = 0.75f;
        public const float SoftVisibleShare = 0.7f;
        /// <summary>
        /// Floor for the inner band in RootBox and the blast fill, and the edge margin a flat
        /// emitter keeps when FitToCapsule shrinks it, so a thin capsule still gets a box of
        /// nonzero size.
        /// </summary>
        public const float FitMinBand = 0.12f;
        /// <summary>
        /// Eruption tuning read by EmitBlastFill and ShapeEruption. Lean and sway are degrees and
        /// degrees per second, ripple values are seconds, Min and Max pairs are lerp ends picked
        /// with Random.value, and shares are probabilities or count multipliers.
        /// </summary>
        public const float EruptionLean = 7f;
        public const float EruptionSway = 22f;
        public const float EruptionRippleSeconds = 0.15f;
        public const float EruptionRippleJitter = 0.035f;
        public const float EruptionBedRipple = 0.6f;
        public const float EruptionSplayMin = 2f;
        public const float EruptionSplayMax = 6f;
        /// <summary>
        /// Chance that a tongue flame comes out squat: wider, lower and launched slower than a tall
        /// one.
        /// </summary>
        public const float EruptionSquatShare = 0.35f;
        public const float EruptionSquatWideMin = 1f;
        public const float EruptionSquatWideMax = 1.45f;
        public const float EruptionSquatHighMin = 0.6f;
        public const float EruptionSquatHighMax = 0.8f;
        public const float EruptionSquatLaunchMin = 0.45f;
        public const float EruptionSquatLaunchMax = 0.7f;
        public const float EruptionTallWideMin = 0.7f;
        public const float EruptionTallWideMax = 1.05f;
        public const float EruptionTallHighMin = 0.88f;
        /// <summary>
        /// Bed flames added per fireball flame; at 1 each fireball flame gets one low, slow
        /// companion.
        /// </summary>
        public const float EruptionBedShare = 1f;
        public const float EruptionBedSizeMin = 0.9f;
        public const float EruptionBedSizeMax = 1.3f;
        public const float EruptionBedRiseMin = 0.3f;
        public const float EruptionBedRiseMax = 1.2f;
        public const float EruptionBedLifeMin = 0.45f;
        public const float EruptionBedLifeMax = 0.7f;
        public const float EruptionTongueWobble = 1.1f;
        public const float EruptionTongueWobbleUp = 0.35f;
        public const float EruptionFireballWobble = 0.6f;
        public const float EruptionFireballWobbleUp = 0.3f;
        public const float EruptionWobbleFrequency = 0.9f;
        public const float EruptionWobbleScroll = 0.8f;
        public const float EruptionPuffRise = 1.6f;
        public const float EruptionTongueLaunchMin = 3.5f;
        public const float EruptionTongueLaunchMax = 5.5f;
        public const float EruptionTongueLife = 0.55f;
        public const float EruptionTongueGravity = 0.9f;
        public const float EruptionTongueWide = 0.7f;
        public const float EruptionTongueHigh = 1.15f;
        public const float EruptionFireballMin = 3.8f;
        public const float EruptionFireballMax = 6f;
        public const float EruptionFireballGravity = 0.9f;
        public const float EruptionFireballLifeMin = 0.5f;
        public const float EruptionFireballLifeMax = 0.75f;
        public const float EruptionFireballSize = 1.4f;
        public const float EruptionColumnEmberMin = 4.5f;
        public const float EruptionColumnEmberMax = 7.5f;
        public const float EruptionEmberGravity = 0.5f;
        public const float EruptionEmberLifeMin = 0.9f;
        public const float EruptionEmberLifeMax = 1.4f;
        public const float EruptionSmokeRiseMin = 1.4f;
        public const float EruptionSmokeRiseMax = 2.2f;
        public const float EruptionSmokeLifeMin = 1.2f;
        public const float EruptionSmokeLifeMax = 1.5f;
        /// <summary>
        /// Multiplier on the smoke count in the fill, with a floor of one particle per smoke
        /// system.
        /// </summary>
        public const float EruptionSmokeShare = 0.65f;
        /// <summary>
        /// Burn ramp peaks: flame height, emitter density, extra light and colour shift toward
        /// BurnCore at a ramp of 1.
        /// </summary>
        public const float BurnTall = 1.25f;
        public const float BurnDensity = 1.8f;
        public const float BurnLight = 0.8f;
        public const float BurnHeat = 0.75f;

        /// <summary>
        /// Authored emitter values for the fitted capsule, captured by RememberFit and indexed like
        /// _areaEmitters, so UnfitFromCapsule can restore them.
        /// </summary>
        private bool _fitRemembered;
        private ParticleSystem.MinMaxCurve[] _fitSizes;
        private ParticleSystem.MinMaxCurve[] _fitVelocityX;
        private ParticleSystem.MinMaxCurve[] _fitVelocityY;
        private ParticleSystem.MinMaxCurve[] _fitVelocityZ;
        private Vector3[] _fitShapePositions;
        private ParticleSystemShapeType[] _fitShapes;
        private Vector3[] _fitShapeScales;
        private float[] _fitScales;
        private bool[] _fitted;
        private bool[] _fitFlames;
        private int[] _fitBaseCaps;
        /// <summary>
        /// Last burn ramp handed to EscalateBurn; DrawAreaMark reads it every frame, even when
        /// EscalateBurn skips its rewrite.
        /// </summary>
        private float _burnHeat;
        /// <summary>
        /// Time.time at which the current blast fill started; pending emits count their delay from
        /// here.
        /// </summary>
        private float _fillStartedAt;
        /// <summary>
        /// Authored noise and renderer flip per explosion system, captured the first time
        /// ShapeEruption sees a given system count.
        /// </summary>
        private bool[] _eruptionBaseNoise;
        private Vector3[] _eruptionBaseFlip;
        /// <summary>
        /// Library bound by BindGround for the next Show, and the library the current ground
        /// surface was built with; a pooled view keeps its surface only while the two match.
        /// </summary>
        private EffectLibrary _groundLibrary;
        private EffectLibrary _preparedGroundLibrary;
        private ElementalGroundSurface _groundSurface;
        private Mesh _groundMesh;
        /// <summary>
        /// Set at End when the effect backdrafts; the ground then drops to zero opacity at once
        /// instead of fading.
        /// </summary>
        private bool _groundCut;
        /// <summary>
        /// Whether motes were last silenced for a ground-alone look; SilenceForGround only touches
        /// renderers while this or the new value is true.
        /// </summary>
        private bool _groundAlone;
        private ParticleSystemRenderer[] _moteRenderers;
        private StormGroundSparks _stormSparks;
        private BodyAreaMark _areaMark;
        private bool _areaMarkOn;
        private Mesh _trailMesh;
        /// <summary>
        /// True while this view's ground surface carries the trail ribbon mesh rather than its own
        /// capsule mesh.
        /// </summary>
        private bool _trailDrawn;
        /// <summary>
        /// Pooling: _reusable is set once by EnableReuse; _reuseReady marks the view as parked and
        /// free to take another effect.
        /// </summary>
        private bool _reusable;
        private bool _reuseReady;
        /// <summary>
        /// Snapshots from EnableReuse, index-aligned with the particle, transform and renderer
        /// lists captured there, restored by RestoreForReuse.
        /// </summary>
        private ParticleSystem[] _reuseParticles;
        private ParticleSystem.MinMaxGradient[] _reuseColours;
        private Transform[] _reuseTransforms;
        private Vector3[] _reusePositions;
        private Vector3[] _reuseScales;
        private Quaternion[] _reuseRotations;
        private bool[] _reuseActive;
        private bool[] _reuseRendererEnabled;
        private Renderer[] _reuseRenderers;
        private MaterialPropertyBlock[] _reuseBlocks;
        private StormOrb _reuseOrb;
        private MeteorFall _reuseMeteor;

        /// <summary>
        /// World heights for projectiles, beams and ground-placed bodies, passed to
        /// SimSpace.ToWorld.
        /// </summary>
        public const float ProjectileHeight = 1f;
        public const float BeamHeight = 1.1f;
        public const float GroundHeight = 0.04f;
        /// <summary>
        /// Footprint ring widths and fill: the default ring, the default interior fill, and the
        /// wider ring used by edge-only prefabs without an override.
        /// </summary>
        private const float DefaultRing = 0.12f;
        private const float DefaultFill = 0.25f;
        private const float EdgeOnlyRing = 0.22f;
        /// <summary>
        /// Extra room around an overlap region's drawn quad beyond one and a half ring widths, so
        /// the soft edge is not cut by the quad border.
        /// </summary>
        private const float OverlapSoftPadMargin = 0.1f;
        private const float GlowBodyOpacity = 0.4f;

        /// <summary>
        /// When set and the effect has no reaction, the authored particle colours are kept instead
        /// of the element palette colour.
        /// </summary>
        [SerializeField] private bool _elementLook;
        [SerializeField] private bool _edgeOnly;
        /// <summary>
        /// Seconds for the footprint and area mark to fade in after Show; zero or less disables the
        /// fade.
        /// </summary>
        [SerializeField] private float _fadeInSeconds;
        private float _shownAt;
        [SerializeField] private float _edgeWidthOverride;
        private bool _fadedInDone;
        /// <summary>
        /// Index of the last damage hit that Breathe reacted to, so each hit is handled once.
        /// </summary>
        private int _lastBreathHit;
        /// <summary>
        /// Edge colour last written by HeatEdge; FadeHotEdge fades from it after End.
        /// </summary>
        private Color _hotEdgeColour;
        private const float HotEdgeFadeSeconds = 0.6f;
        /// <summary>
        /// Emission rates per area emitter as set by Shape, before any burn or cold multiplier; the
        /// ramps scale these.
        /// </summary>
        private float[] _areaBaseRates;
        private int[] _areaBaseCaps;
        public const float RampDensity = 2.6f;
        public const float RampLight = 0.8f;
        /// <summary>
        /// Particle positions of each held layer captured on first read, used as the start point
        /// for the creep toward the layer's root.
        /// </summary>
        private Vector3[][] _layerBasePositions;
        private bool[] _layerRestDone;
        private bool[] _layerFadeDone;
        private bool[] _layerUsesRamp;
        /// <summary>
        /// Minimum seconds between held-layer particle rewrites once the spread has finished.
        /// </summary>
        private const float HoldLayersInterval = 0.04f;
        private float _holdLayersElapsed;
        [SerializeField] private MeshRenderer _dome;
        /// <summary>
        /// Dome state: whether the dome is used for this effect, its authored opacity and scale,
        /// and which of the two ripple slots TriggerDomeRipple fills next.
        /// </summary>
        private bool _domeActive;
        private float _domeAuthoredOpacity;
        private Vector3 _domeAuthoredScale;
        private int _nextRippleSlot;
        [SerializeField] private ParticleSystem _explosion;
        [SerializeField] private Light _light;
        [SerializeField] private Renderer _footprint;
        [SerializeField] private LineRenderer _beam;
        private GameLoop _loop;
        /// <summary>
        /// Effect state the view draws from; while live it is replaced each frame by the world's
        /// copy. _eventState holds the copy retained through the loop when presentation events are
        /// bound.
        /// </summary>
        private EffectState _state;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Reaction last applied by Tint; LateUpdate retints when the state's reaction differs.
        /// </summary>
        private ReactedState _shownReaction;
        /// <summary>
        /// Overlap region extras set from outside: a third capsule, a cut capsule, a hollow radius,
        /// a rim inset and a box, plus the stamp of what was last written to the footprint.
        /// </summary>
        private Capsule _overlapThird;
        private bool _hasOverlapThird;
        private float _overlapHollow;
        private Vector2 _overlapRimInset;
        private Vector4 _overlapBox;
        private Capsule _overlapCut;
        private bool _hasOverlapCut;
        private OverlapStamp _overlapWritten;
        private bool _hasOverlapWritten;
        /// <summary>
        /// Set once End runs; End and the ended branch of LateUpdate both check it.
        /// </summary>
        private bool _ended;
        private bool _firingLineLit;
        private bool _frostImbueShown;
        private EffectState _eventState;
        private int _actorId;
        /// <summary>
        /// Authored explosion values per child system, captured once by RememberAuthoredValues and
        /// re-applied by Shape for each new footprint.
        /// </summary>
        private float[] _explosionBaseSpeeds;
        private Vector3[] _explosionBaseScales;
        private short[] _explosionBaseCounts;
        /// <summary>
        /// Particles per explosion system that Shape moved from the burst into the spread-out fill,
        /// in the same child order.
        /// </summary>
        private int[] _explosionFillCounts;
        private ParticleSystemShapeType[] _explosionBaseShapes;
        private float[] _explosionBaseSpherical;
        private bool[] _explosionBaseDrift;
        private bool[] _explosionBaseSize3D;
        private ParticleSystem.MinMaxCurve[] _explosionBaseGravity;
        /// <summary>
        /// Capsule area in square units that earns one more copy of the base burst count in the
        /// fill.
        /// </summary>
        public const float BlastFillCellArea = 12f;
        public const float BlastFillMaxMultiplier = 8f;
        /// <summary>
        /// Blast footprint flash: full strength for the hold, then easing out until the flash
        /// seconds have passed.
        /// </summary>
        public const float BlastFlashHold = 0.06f;
        public const float BlastFlashSeconds = 0.35f;
        private const float BlastFlashBody = 0.3f;
        private const float BlastFlashBrighten = 0.35f; // extra paint brightness at the wash peak
        private bool _blastFlashing;
        private float _skyFlashSeconds;
        private float _blastFlashAt;
        /// <summary>
        /// Authored light, colours, sizes and ring emitters, captured once so tint and radius
        /// scaling can always start from the prefab's own values.
        /// </summary>
        private float _authoredLightRange;
        private ParticleSystem.MinMaxGradient[] _authoredColours;
        private Color _authoredLightColour;
        private ParticleSystem.MinMaxCurve[] _authoredSizes;
        private float[] _authoredRingRadii;
        private short[] _authoredRingCounts;
        /// <summary>
        /// Share of full size a held layer particle starts at before its spread completes.
        /// </summary>
        private const float LayerStartShare = 0.12f;
        private const float LayerFadeInSeconds = 0.15f;
        private bool _lance;
        private SimRunner _local;                    // who AIMS this cast
        /// <summary>
        /// Radius, line and length last shaped; LateUpdate reshapes only when one of these differs.
        /// </summary>
        private float _shapedRadius;
        private Vec2 _shapedLineHalf;
        private float _shapedLength;
        /// <summary>
        /// Whether a zone was moving last frame; a zone coming to rest triggers Flare.
        /// </summary>
        private bool _wasMoving;
        private const int FlareBurstCount = 24;
        /// <summary>
        /// First projectile impact point reported via SetReactionPoint; later reports are ignored.
        /// </summary>
        private Vector3? _reactionPoint;
        public const float BlastFillInset = 0.85f;
        /// <summary>
        /// Age last drawn for a confirmed burst impact; a negative value makes the next draw
        /// restart the simulation.
        /// </summary>
        private float _confirmedBurstAge;
        private bool _confirmedBurstImpact;
        /// <summary>
        /// Dome growth at the end: up to this share larger while it fades, with DomeMistPuffs frost
        /// puffs spawned once.
        /// </summary>
        public const float DomeMistSpread = 0.06f;
        private const int DomeMistPuffs = 14;
        private bool _domeMisted;
        public const float DomeRiseSeconds = 0.4f;
        public const float DomeFadeSeconds = 0.5f;
        /// <summary>
        /// Authored pulse lifetime, growth and alpha of radius-sized systems, deep-copied so
        /// RetimePulse can put them back.
        /// </summary>
        private ParticleSystem.MinMaxCurve[] _authoredPulseLives;
        private ParticleSystem.MinMaxCurve[] _authoredPulseGrowth;
        private ParticleSystem.MinMaxGradient[] _authoredPulseAlpha;
        private bool _pulseRetimed;
        /// <summary>
        /// Retimed pulse curves shared by every instance, built from the first pulse timeline
        /// passed to RetimePulse.
        /// </summary>
        private static ParticleSystem.MinMaxCurve _retimedGrowth;
        private static ParticleSystem.MinMaxGradient _retimedAlpha;
        private static bool _retimedBuilt;
        /// <summary>
        /// The child named "Shard", its authored scale and position, and how far its mesh reaches
        /// in front of and behind the pivot along local Z.
        /// </summary>
        private Transform _growShard;
        private Vector3 _growShardScale;
        private Vector3 _growShardAt;
        private float _growTip;
        private float _growTail;
        private bool _growing;
        private Vector3 _spawnAt;
        /// <summary>
        /// Distance the shard's spawn point travels before growth starts counting, subtracted in
        /// GrowFromSpawn.
        /// </summary>
        public const float SpawnClearance = 0.4f;
        /// <summary>
        /// Gap passed to BeamSpans.EdgePoints so a colour change on the beam gets two close points
        /// instead of one.
        /// </summary>
        private const float BeamEdge = 0.02f;

        public static EruptionRole RoleOf(ParticleSystem system)
        {
            // A system without a ParticleSystemRenderer is treated as a billboard, so it falls
            // through to the name check.
            var mode = system.TryGetComponent(out ParticleSystemRenderer renderer)
                ? renderer.renderMode
                : ParticleSystemRenderMode.Billboard;
            // Render mode wins over name: any vertical billboard is a tongue and any stretched
            // renderer is an ember, whatever the system is called.
            if (mode == ParticleSystemRenderMode.VerticalBillboard) return EruptionRole.Tongue;
            if (mode == ParticleSystemRenderMode.Stretch) return EruptionRole.Ember;
            switch (system.name)
            {
                case "Blast": return EruptionRole.Fireball;
                case "Flash": return EruptionRole.Flash;
                case "Smoke": return EruptionRole.Smoke;
                default: return EruptionRole.Other;
            }
        }

        /// <summary>
        /// Gravity per eruption role; NaN marks roles whose gravity is left alone, which Shape
        /// detects with float.IsNaN and answers by restoring the authored curve.
        /// </summary>
        public static float EruptionGravity(EruptionRole role)
        {
            switch (role)
            {
                case EruptionRole.Tongue: return EruptionTongueGravity;
                case EruptionRole.Fireball: return EruptionFireballGravity;
                case EruptionRole.Ember: return EruptionEmberGravity;
                case EruptionRole.Smoke: return 0f;
                default: return float.NaN; // untouched — the prefab's own gravity
            }
        }

        /// <summary>
        /// A point is in the CAPSULE iff the segment's closest point is within the radius
        /// (a zero-length capsule collapses to a disc).
        /// </summary>
        public static bool InCapsule(Vector2 point, Vector2 lineHalf, float radius)
        {
            float len2 = lineHalf.sqrMagnitude;
            // Projects the point onto the segment from -lineHalf to +lineHalf and clamps t to that
            // range. Example: point (3,0), lineHalf (2,0), radius 1 gives t 1, closest point
            // (2,0), squared distance 1, so it is inside because the test uses <=.
            float t = len2 > 1e-8f ? Mathf.Clamp(Vector2.Dot(point, lineHalf) / len2, -1f, 1f) : 0f;
            return (point - lineHalf * t).sqrMagnitude <= radius * radius;
        }

        public static Vector2 RootBox(float spineHalf, float inner)
        {
            // Returns the half extents of a box whose corners sit on end circles of radius inner,
            // centred at the spine ends. Example: spineHalf 2, inner 0.5 gives depth 0.375 and
            // reach 2 + sqrt(0.25 - 0.140625), about 2.33.
            inner = Mathf.Max(FitMinBand, inner);
            float stadiumA = RootAcross * inner;
            return new Vector2(spineHalf + Mathf.Sqrt(inner * inner - stadiumA * stadiumA),
                stadiumA);
        }

        // Snapshots the authored emitter values once, before the first fit.
        private void RememberFit()
        {
            // Runs once unless the emitter count changed, since later fits reshape the emitters
            // and a second snapshot would capture fitted values instead of authored ones.
            if (_fitRemembered && _fitSizes.Length == _areaEmitters.Length) return;
            _fitRemembered = true;
            int n = _areaEmitters.Length;
            _fitSizes = new ParticleSystem.MinMaxCurve[n];
            _fitVelocityX = new ParticleSystem.MinMaxCurve[n];
            _fitVelocityY = new ParticleSystem.MinMaxCurve[n];
            _fitVelocityZ = new ParticleSystem.MinMaxCurve[n];
            _fitShapePositions = new Vector3[n];
            _fitShapeScales = new Vector3[n];
            _fitShapes = new ParticleSystemShapeType[n];
            _fitScales = new float[n];
            _fitted = new bool[n];
            _fitFlames = new bool[n];
            _fitBaseCaps = new int[n];
            for (int i = 0; i < n; i++)
            {
                var p = _areaEmitters[i];
                // A null slot keeps default values; FitToCapsule and UnfitFromCapsule are only
                // reached for non-null emitters.
                if (p == null) continue;
                _fitSizes[i] = p.main.startSize;
                var v = p.velocityOverLifetime;
                _fitVelocityX[i] = v.x;
                _fitVelocityY[i] = v.y;
                _fitVelocityZ[i] = v.z;
                _fitShapePositions[i] = p.shape.position;
                _fitShapes[i] = p.shape.shapeType;
                _fitShapeScales[i] = p.shape.scale;
                _fitBaseCaps[i] = p.main.maxParticles;
                _fitScales[i] = 1f;
            }
        }

        /// <summary>
        /// Reshapes one area emitter into a box inside the capsule. size.X is the full length
        /// including the round ends and size.Y the thickness, so size (6,2) gives core 1 and
        /// spineHalf 2.
        /// </summary>
        private void FitToCapsule(int i, ParticleSystem emitter, Vec2 size)
        {
            RememberFit();
            float width = (float)size.Y;                  // cast thickness (Y)
            float core = 0.5f * width;
            float spineHalf = 0.5f * ((float)size.X - width);
            var mode = emitter.TryGetComponent(out ParticleSystemRenderer fitRenderer)
                ? fitRenderer.renderMode
                : ParticleSystemRenderMode.Billboard;
            float fitScale = 1f;
            // Non-flat emitters keep RootMargin clear of the edge: core 1 gives an inner band of
            // 0.85.
            float inner = core - RootMargin;
            // Flat billboards lie on the ground, so their own radius (0.35 of the largest start
            // size) must fit too. Example: core 1 and start size 4 give flatRadius 1.4 and
            // fitScale 0.88/1.4, about 0.63, and inner becomes 1 - 0.88 = 0.12, the FitMinBand
            // floor.
            if (mode == ParticleSystemRenderMode.HorizontalBillboard)
            {
                float flatRadius = 0.35f * _fitSizes[i].constantMax;
                fitScale = Mathf.Clamp((core - FitMinBand) / Mathf.Max(1e-4f, flatRadius),
                    0.05f, 1f);
                inner = core - flatRadius * fitScale;
            }
            Vector2 box = RootBox(spineHalf, inner);
            _fitScales[i] = fitScale;
            _fitted[i] = true;
            _fitFlames[i] = mode == ParticleSystemRenderMode.VerticalBillboard;

            var main = emitter.main;
            var shape = emitter.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Keeps the authored emitter height but centres the box on the effect.
            shape.position = new Vector3(0f, _fitShapePositions[i].y, 0f);
            shape.scale = new Vector3(2f * box.x, 0.1f, 2f * box.y);
            main.startSize = Scaled(_fitSizes[i], fitScale);
            var velocity = emitter.velocityOverLifetime;
            // Sideways drift is zeroed so particles stay inside the footprint; the vertical drift
            // stays as authored.
            if (velocity.enabled)
            {
                velocity.x = Zero(_fitVelocityX[i]);
                velocity.y = _fitVelocityY[i];
                velocity.z = Zero(_fitVelocityZ[i]);
            }
            // Drops any cap raised by EscalateBurn back to the authored cap; the burn ramp raises
            // it again.
            if (main.maxParticles != _fitBaseCaps[i]) main.maxParticles = _fitBaseCaps[i];
            // Forces the next EscalateBurn call to rewrite rates and sizes on the freshly fitted
            // emitter.
            _burnShown = -1f;
        }

        private void UnfitFromCapsule(int i, ParticleSystem emitter)
        {
            // No-op unless this emitter was fitted, so a plain reshape does not overwrite authored
            // values it never changed.
            if (!_fitRemembered || i >= _fitted.Length || !_fitted[i]) return;
            _fitted[i] = false;
            var main = emitter.main;
            main.startSize = _fitSizes[i];
            main.maxParticles = _fitBaseCaps[i];
            var shape = emitter.shape;
            shape.shapeType = _fitShapes[i];
            shape.position = _fitShapePositions[i];
            shape.scale = _fitShapeScales[i];
            var velocity = emitter.velocityOverLifetime;
            velocity.x = _fitVelocityX[i];
            velocity.y = _fitVelocityY[i];
            velocity.z = _fitVelocityZ[i];
        }

        /// <summary>
        /// Multiplies a curve by k in whichever mode it is authored; curve modes scale the
        /// multiplier and keep the curve itself. The default branch covers TwoCurves.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float k)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(curve.constant * k);
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(curve.constantMin * k, curve.constantMax * k);
                case ParticleSystemCurveMode.Curve:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * k, curve.curve);
                default:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * k, curve.curveMin, curve.curveMax);
            }
        }

        /// <summary>
        /// A zero curve in the same constant mode as the one it replaces.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Zero(ParticleSystem.MinMaxCurve like)
        {
            return like.mode == ParticleSystemCurveMode.TwoConstants
                ? new ParticleSystem.MinMaxCurve(0f, 0f)
                : new ParticleSystem.MinMaxCurve(0f);
        }

        /// <summary>
        /// Raises flame density, pool cap and height, and heats the particle colour, as the burn
        /// ramp (0 to 1) climbs.
        /// </summary>
        private void EscalateBurn(float ramp01)
        {
            // Stored before the early return because DrawAreaMark reads the latest ramp every
            // frame.
            _burnHeat = ramp01;
            // Skips rewrites for changes under 0.004, so a ramp creeping up does not rewrite every
            // emitter every frame.
            if (Mathf.Abs(ramp01 - _burnShown) < 0.004f) return;
            _burnShown = ramp01;
            if (_fitRemembered && _areaBaseRates != null)
            {
                for (int i = 0; i < _areaEmitters.Length && i < _fitted.Length && i < _areaBaseRates.Length; i++)
                {
                    var emitter = _areaEmitters[i];
                    if (emitter == null || !_fitted[i]) continue;
                    bool stretched = emitter.TryGetComponent(out ParticleSystemRenderer bedRenderer)
                        && bedRenderer.renderMode == ParticleSystemRenderMode.Stretch;
                    if (!_fitFlames[i] && !stretched) continue; // only the flame emitters burn
                    // Example: ramp 0.5 gives climb 1.4, so a base rate of 10 becomes 14 and a cap
                    // of 100 becomes 140.
                    float climb = Mathf.Lerp(1f, BurnDensity, ramp01);
                    var em = emitter.emission;
                    em.rateOverTimeMultiplier = _areaBaseRates[i] * climb;
                    // The pool must carry the climbed density too.
                    var main = emitter.main;
                    int climbedInt = Mathf.RoundToInt(_fitBaseCaps[i] * climb);
                    if (main.maxParticles != climbedInt) main.maxParticles = climbedInt;
                    // Only vertical flames grow taller, up to BurnTall times their fitted scale at
                    // full ramp.
                    if (_fitFlames[i])
                        main.startSize = Scaled(_fitSizes[i],
                            _fitScales[i] * Mathf.Lerp(1f, BurnTall, ramp01));
                }
            }
            // The colour stain only applies to authored element colours with no reaction showing;
            // a reaction palette colour from Tint stays as it is.
            if (!_elementLook
                || _state.Reacted != ReactedState.None || _authoredColours == null) return;
            // Example: ramp 1 moves each colour 75% of the way toward BurnCore, keeping its alpha,
            // then dims it by the owner alpha.
            float stain = BurnHeat * ramp01;
            for (int i = 0; i < _tinted.Length && i < _authoredColours.Length; i++)
            {
                if (_tinted[i] == null) continue;
                var main = _tinted[i].main;
                main.startColor = Dimmed(Heated(_authoredColours[i], stain), _ownerAlpha);
            }
        }

        private static ParticleSystem.MinMaxGradient Heated(
            ParticleSystem.MinMaxGradient authored, float heat)
        {
            // Gradient modes are returned unchanged; only single and two-colour start colours are
            // heated.
            if (heat <= 0f) return authored;
            switch (authored.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(HeatColour(authored.color, heat));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(
                        HeatColour(authored.colorMin, heat), HeatColour(authored.colorMax, heat));
                default:
                    return authored;
            }
        }

        public static readonly Color BurnCore = new Color(1f, 0.94f, 0.72f, 1f);

        private static Color HeatColour(Color colour, float heat)
        {
            // Alpha is restored after the lerp so heating never changes transparency.
            var hot = Color.Lerp(colour, BurnCore, heat);
            hot.a = colour.a;
            return hot;
        }

        /// <summary>
        /// Scatters the explosion's deferred burst particles over the capsule footprint, each with
        /// a role-specific size, lift, speed and lifetime, emitting some at once and queuing the
        /// rest for PumpBlastFill.
        /// </summary>
        private void EmitBlastFill()
        {
            _fillPending.Clear();
            // _explosionFillCounts is only built when Shape ran with an explosion; without it or a
            // state there is nothing to pour.
            if (_explosionFillCounts == null || _state == null) return; // never shaped
            _fillStartedAt = Time.time;
            // Same child order as in Shape, so index i matches the counts Shape stored.
            var systems = _explosion.GetComponentsInChildren<ParticleSystem>();
            var world = SimSpace.ToWorld(_state.Position, GroundHeight);
            var lineHalf = new Vector2((float)_state.LineHalf.X, (float)_state.LineHalf.Y);
            // Fill particles stay a RootMargin inside the radius, never less than the minimum
            // band.
            float halfWidth = Mathf.Max(FitMinBand, (float)_state.Radius - RootMargin);
            float len = lineHalf.magnitude;
            var axisUnit = len > 1e-4f ? lineHalf / len : Vector2.right;
            var zUnit = new Vector2(-axisUnit.y, axisUnit.x);
            // Distance from centre to capsule tip along the axis, used to turn a particle's offset
            // into a 0-to-1 ripple position.
            float halfLength = len + halfWidth;
            for (int i = 0; i < systems.Length && i < _explosionFillCounts.Length; i++)
            {
                int add = _explosionFillCounts[i];
                if (add <= 0) continue;
                var ps = systems[i];
                var main = ps.main;
                var role = RoleOf(ps);
                // Smoke gets 65% of its count, but at least one puff.
                if (role == EruptionRole.Smoke) add = Mathf.Max(1, Mathf.RoundToInt(add * EruptionSmokeShare));
                // Fireballs get extra bed flames appended after the regular ones; j at or above
                // add marks a bed flame.
                int bed = role == EruptionRole.Fireball
                    ? Mathf.RoundToInt(add * EruptionBedShare)
                    : 0;
                bool flat = ps.TryGetComponent(out ParticleSystemRenderer fillRenderer)
                    && fillRenderer.renderMode == ParticleSystemRenderMode.HorizontalBillboard;
                float sizeMax = main.startSize.constantMax, sizeMin = main.startSize.constantMin;
                float lift = Mathf.Max(0f, ps.transform.position.y - world.y);
                // Local-space systems need the computed world point and velocity converted into
                // their own space below.
                bool simEmitter = main.simulationSpace == ParticleSystemSimulationSpace.Local;
                // Shape positioning is off so the emitted position is exactly the point computed
                // here.
                var direct = new ParticleSystem.EmitParams { applyShapeToPosition = false };
                for (int j = 0; j < add + bed; j++)
                {
                    bool isBed = j >= add;
                    float size = Mathf.Lerp(sizeMin, sizeMax, Random.value);
                    float height = 0f;
                    float rise = 0f;
                    float spread = 0f;
                    float delayScale = 1f;
                    float launchRoll = Random.value;
                    // The EmitParams value is reused for every particle, so the previous
                    // particle's overrides are cleared and a value not set in this pass falls back
                    // to the system's own.
                    direct.ResetStartLifetime();
                    direct.ResetRotation(); direct.ResetAngularVelocity(); direct.ResetStartSize();
                    bool nonUniformSize = false;
                    switch (role)
                    {
                        case EruptionRole.Tongue:
                        {
                            // Example tall tongue: launch roll 0.5 gives rise 4.5; a splay of 4
                            // degrees then gives a sideways speed of tan(4°)*4.5, about 0.31.
                            bool squat = Random.value < EruptionSquatShare;
                            float wide = squat
                                ? Mathf.Lerp(EruptionSquatWideMin, EruptionSquatWideMax, Random.value)
                                : Mathf.Lerp(EruptionTallWideMin, EruptionTallWideMax, Random.value);
                            float high = squat
                                ? Mathf.Lerp(EruptionSquatHighMin, EruptionSquatHighMax, Random.value)
                                : Mathf.Lerp(EruptionTallHighMin, 1f, Random.value);
                            rise = Mathf.Lerp(EruptionTongueLaunchMin, EruptionTongueLaunchMax, launchRoll)
                                * (squat ? Mathf.Lerp(EruptionSquatLaunchMin, EruptionSquatLaunchMax, Random.value) : 1f);
                            direct.startLifetime = EruptionTongueLife * Mathf.Lerp(0.8f, 1f, Random.value);
                            direct.rotation = Random.Range(-EruptionLean, EruptionLean);
                            direct.angularVelocity = Random.Range(-EruptionSway, EruptionSway);
                            // Tongues use separate width and height, so the uniform startSize
                            // below is skipped for them.
                            direct.startSize3D = new Vector3(size * EruptionTongueWide * wide,
                                size * EruptionTongueHigh * high, 1f);
                            float angle = Mathf.Lerp(EruptionSplayMin, EruptionSplayMax, Random.value);
                            spread = Mathf.Tan(angle * Mathf.Deg2Rad) * rise;
                            nonUniformSize = true;
                            break;
                        }
                        case EruptionRole.Ember:
                            rise = Mathf.Lerp(EruptionColumnEmberMin, EruptionColumnEmberMax,
                                launchRoll);
                            direct.startLifetime = Mathf.Lerp(EruptionEmberLifeMin, EruptionEmberLifeMax,
                                Random.value);
                            break;
                        case EruptionRole.Fireball:
                            size *= EruptionFireballSize;
                            if (isBed)
                            {
                                size *= Mathf.Lerp(EruptionBedSizeMin, EruptionBedSizeMax, Random.value);
                                // Raises the particle so its lower part sits at ground level; the
                                // same lift is used for regular fireballs.
                                height = 0.5f * size * 0.7f;
                                rise = Mathf.Lerp(EruptionBedRiseMin, EruptionBedRiseMax, launchRoll);
                                direct.startLifetime = Mathf.Lerp(EruptionBedLifeMin, EruptionBedLifeMax,
                                    Random.value);
                                // Bed flames ripple out faster, at 60% of the normal delay.
                                delayScale = EruptionBedRipple;
                            }
                            else
                            {
                                height = 0.5f * size * 0.7f;
                                rise = Mathf.Lerp(EruptionFireballMin, EruptionFireballMax, launchRoll);
                                direct.startLifetime = Mathf.Lerp(EruptionFireballLifeMin, EruptionFireballLifeMax,
                                    Random.value);
                            }
                            break;
                        case EruptionRole.Smoke:
                            // Smoke starts at least as high as its emitter sits above the
                            // footprint.
                            height = Mathf.Max(lift, 0.5f * size * 0.7f);
                            rise = Mathf.Lerp(EruptionSmokeRiseMin, EruptionSmokeRiseMax,
                                launchRoll);
                            direct.startLifetime = Mathf.Lerp(EruptionSmokeLifeMin, EruptionSmokeLifeMax,
                                Random.value);
                            break;
                        default:
                            // Flat ground systems keep zero height and rise but still ripple;
                            // other systems puff upward at once with no delay.
                            if (!flat)
                            {
                                height = Mathf.Max(lift, 0.5f * size * 0.7f);
                                rise = EruptionPuffRise * Mathf.Lerp(0.5f, 1f, Random.value);
                                delayScale = 0f;
                            }
                            break;
                    }
                    var offset = PointInCapsule(lineHalf, halfWidth, Random.value, Random.value, Random.value);
                    // Sideways splay pushes each particle away from the spine on whichever side it
                    // landed.
                    float side = Vector2.Dot(offset, zUnit) >= 0f ? 1f : -1f;
                    var sideUnit = zUnit * (side * spread);
                    var at = world + new Vector3(offset.x, height, offset.y);
                    var vel = new Vector3(sideUnit.x, rise, sideUnit.y);
                    direct.position = simEmitter ? ps.transform.InverseTransformPoint(at) : at;
                    direct.velocity = simEmitter ? ps.transform.InverseTransformVector(vel) : vel;
                    if (!nonUniformSize) direct.startSize = size;
                    // Example: an offset of 2 along the axis with halfLength 4 gives out 0.5, so
                    // the delay is 0.075 plus up to 0.035 of jitter, times the role's delay scale.
                    var delay = delayScale * EruptionDelay(
                        Mathf.Abs(Vector2.Dot(offset, axisUnit)) / Mathf.Max(0.01f, halfLength),
                        Random.value);
                    // Delays of zero or less emit now; the rest wait in _fillPending until
                    // PumpBlastFill finds them due.
                    if (delay <= 0f) ps.Emit(direct, 1);
                    else _fillPending.Add(new PendingEmit { System = ps, Params = direct, Delay = delay });
                }
            }
        }

        public static float EruptionDelay(float out01, float jitter01)
        {
            // Delay grows linearly from the centre outward over EruptionRippleSeconds, plus a
            // small random jitter; both inputs are clamped to 0..1.
            return EruptionRippleSeconds * Mathf.Clamp01(out01)
                + EruptionRippleJitter * Mathf.Clamp01(jitter01);
        }

        private void PumpBlastFill(float now)
        {
            if (_fillPending.Count == 0) return;
            float elapsed = now - _fillStartedAt;
            // Walks backwards so RemoveAt does not skip the next entry; an entry whose system is
            // destroyed is dropped without emitting.
            for (int k = _fillPending.Count - 1; k >= 0; k--)
            {
                var pending = _fillPending[k];
                if (pending.Delay > elapsed) continue;
                if (pending.System != null) pending.System.Emit(pending.Params, 1);
                _fillPending.RemoveAt(k);
            }
        }

        /// <summary>Particles queued but not yet emitted.</summary>
        public int PendingEruption { get { return _fillPending.Count; } }

        private void ShapeEruption(ParticleSystem[] systems, bool fill)
        {
            // Authored noise and flip are captured whenever the system count changes, before any
            // wobble is written.
            if (_eruptionBaseNoise == null || _eruptionBaseNoise.Length != systems.Length)
            {
                _eruptionBaseNoise = new bool[systems.Length];
                _eruptionBaseFlip = new Vector3[systems.Length];
                for (int i = 0; i < systems.Length; i++)
                {
                    _eruptionBaseNoise[i] = systems[i].noise.enabled;
                    _eruptionBaseFlip[i] = systems[i].TryGetComponent(out ParticleSystemRenderer r)
                        ? r.flip : Vector3.zero;
                }
            }
            for (int i = 0; i < systems.Length; i++)
            {
                // Outside a fill every system counts as Other, which turns off any wobble an
                // earlier fill added.
                var role = fill ? RoleOf(systems[i]) : EruptionRole.Other;
                bool licks = role == EruptionRole.Tongue || role == EruptionRole.Fireball;
                var noise = systems[i].noise;
                // Systems with authored noise keep it untouched; only ones authored without noise
                // get the tongue or fireball wobble switched on or off.
                if (!_eruptionBaseNoise[i])
                {
                    if (licks)
                    {
                        float strength = role == EruptionRole.Tongue
                            ? EruptionTongueWobble : EruptionFireballWobble;
                        float wobbleUp = role == EruptionRole.Tongue
                            ? EruptionTongueWobbleUp : EruptionFireballWobbleUp;
                        noise.separateAxes = true;
                        noise.strengthX = strength; noise.strengthY = wobbleUp; noise.strengthZ = strength;
                        noise.frequency = EruptionWobbleFrequency;
                        noise.scrollSpeed = EruptionWobbleScroll;
                        noise.octaveCount = 2;
                        noise.damping = true;
                        noise.quality = ParticleSystemNoiseQuality.Medium;
                    }
                    if (noise.enabled != licks) noise.enabled = licks;
                }
                if (systems[i].TryGetComponent(out ParticleSystemRenderer renderer))
                    renderer.flip = role == EruptionRole.Tongue ? new Vector3(0.5f, 0f, 0f) : _eruptionBaseFlip[i];
            }
        }

        public bool SharedGroundActive { get { return _groundSurface != null; } }
        /// <summary>
        /// Must be bound before Show, since PrepareGround reads the library to decide on ground,
        /// sparks and area mark.
        /// </summary>
        public void BindGround(EffectLibrary library) { _groundLibrary = library; }

        private void PrepareGround()
        {
            // A pooled view keeps its ground surface only when it was built from the same library;
            // otherwise the old one is disposed.
            bool reusing = _reusable && _groundSurface != null && _preparedGroundLibrary == _groundLibrary;
            if (!reusing)
            {
                _groundSurface?.Dispose();
                _groundSurface = null;
            }
            if (_groundMesh != null) ReleaseGroundMesh();
            // Resets fade, spread and burn state left from a previous effect on this view.
            _groundFadeAt = -1f;
            _groundSpread = 1f;
            _groundCut = false;
            _burnHeat = 0f;
            _burnShown = -1f;
            bool alone = _groundLibrary != null && EffectLook.GroundAlone(_state);
            SilenceForGround(alone);
            PrepareStormSparks();
            PrepareAreaMark();
            // Sparks and area mark are prepared even when there is no persistent ground, so they
            // are set before this early return.
            if (_groundLibrary == null || !EffectLook.PersistentGround(_state))
                return;
            ShapeGround();
            if (!reusing)
                _groundSurface = new ElementalGroundSurface(transform, _state.Element, _groundLibrary, _groundMesh);
            // Looked up each Show, since a pooled surface may now belong to a different element.
            _groundSurface.Union = HostileGroundUnion.FindFriendly(_loop, _state.Element);
            _preparedGroundLibrary = _groundLibrary;
            SetGroundSpread(1f);
            foreach (var part in _legacyGroundParts)
                if (part != null) part.enabled = false;
            if (_footprint != null) _footprint.enabled = false;
            // Legacy ground renderers and the footprint are switched off because the ground
            // surface draws the body.
            DrawGround();
        }

        private void ShapeGround()
        {
            // Full spine length; the radius adds the round ends inside
            // ElementalGroundSurface.Shape.
            float length = (float)(_state.LineHalf.Length * SimScalar.Two);
            // Rebuilds only when radius or length changed; _groundRadius or _groundLength of -1
            // forces a rebuild.
            if (_groundMesh != null && Mathf.Approximately(_groundRadius, (float)_state.Radius)
                && Mathf.Approximately(_groundLength, length))
                return;
            ReleaseGroundMesh();
            _groundRadius = (float)_state.Radius;
            _groundLength = length;
            // The seed comes from the effect id, so the same effect always gets the same mesh.
            _groundMesh = ElementalGroundSurface.Shape(_state.Element, _groundRadius, length, (uint)(_state.Id * -1640531535));
            // The tube is authored from its origin; recentre it on the effect.
            var vertices = _groundMesh.vertices;
            // Shifts every vertex back by half the length along X.
            for (int i = 0; i < vertices.Length; i++) vertices[i].x -= length * 0.5f;
            _groundMesh.vertices = vertices;
            _groundMesh.RecalculateBounds();
            _groundSurface?.SetMesh(_groundMesh);
        }

        private void DrawGround()
        {
            // The area mark draws even when there is no ground surface.
            DrawAreaMark();
            if (_groundSurface == null) return;
            var part = JoinTrail();
            // A follower hides its own surface and rests its sparks, since the leader draws the
            // whole trail.
            if (part == TrailPart.Follower) { _groundSurface.Hide(); _stormSparks?.Rest(); return; }
            if (part == TrailPart.Leader)
            {
                PlayStormSparks(_trailBuilt, _groundRadius);
            }
            else
            {
                // Leaving trail mode: the surface still holds the ribbon, so _groundRadius -1
                // makes ShapeGround rebuild the capsule mesh.
                if (_trailDrawn) { _trailDrawn = false; _groundRadius = -1f; }
                ShapeGround();
                if (_stormSparks != null)
                {
                    _sparkSpine.Clear();
                    // The spark spine runs from the line's start to its end; a line shorter than
                    // the threshold gets a single point.
                    _sparkSpine.Add(SimSpace.ToWorld(_state.Position - _state.LineHalf, GroundHeight));
                    if (_state.LineHalf.LengthSquared > SimScalar.FromRaw(4294L))
                        _sparkSpine.Add(SimSpace.ToWorld(_state.Position + _state.LineHalf, GroundHeight));
                    PlayStormSparks(_sparkSpine, (float)_state.Radius);
                }
            }

            float opacity = GroundOpacity();
            // Uses the loop's visual tick when there is one so the surface animation follows
            // simulation time; otherwise Time.time.
            float time = _loop != null ? _loop.VisualTick * (float)Tuning.TickSeconds : Time.time;
            _groundSurface.Chill = EffectLook.DeepensCold(_state) && _loop != null
                ? EffectLook.DeepeningColdRamp01(_state, _loop.VisualTick) : 0f;
            _groundSurface.Draw(time, opacity, _ownerAlpha);
            foreach (var part2 in _legacyGroundParts)
                if (part2 != null) part2.enabled = false;
            if (_footprint != null) _footprint.enabled = false;
        }

        private void SilenceForGround(bool alone)
        {
            // Nothing to do unless silencing now or undoing an earlier silence.
            if (!alone && !_groundAlone) return;
            _groundAlone = alone;
            if (_moteRenderers == null)
                _moteRenderers = GetComponentsInChildren<ParticleSystemRenderer>(true);
            foreach (var mote in _moteRenderers)
            {
                if (mote == null) continue;
                // Storm ground sparks stay visible even when the motes go quiet.
                if (mote.GetComponentInParent<StormGroundSparks>(true) != null) continue;
                // Silenced particles are cleared as well as hidden so they do not reappear later.
                if (alone && mote.TryGetComponent(out ParticleSystem particles)) particles.Clear(false);
                mote.enabled = !alone;
            }
            DarkenGroundLight();
        }

        private void DarkenGroundLight()
        {
            // Called after every light update so a ground-alone effect keeps its light off.
            if (_groundAlone && _light != null) _light.enabled = false;
        }

        /// <summary>
        /// Null while there are no sparks or they are deactivated for this effect.
        /// </summary>
        public StormGroundSparks StormSparks { get { return _stormSparks != null && _stormSparks.gameObject.activeSelf ? _stormSparks : null; } }

        private void PrepareStormSparks()
        {
            bool enabled = _groundLibrary != null && _groundLibrary.StormGroundSparks != null
                && EffectLook.StormGroundExtras(_state);
            // The sparks are instantiated once and kept on pooled views; later effects only rest
            // and toggle them.
            if (enabled && _stormSparks == null)
            {
                _stormSparks = Instantiate(_groundLibrary.StormGroundSparks, transform, false);
                _stormSparks.name = "Storm ground sparks";
                // Applies a fixed render queue to the spark instance.
                _stormSparks.SetRenderQueue(2982);
            }
            if (_stormSparks == null) return;
            _stormSparks.Rest();
            _stormSparks.gameObject.SetActive(enabled);
        }

        private void PlayStormSparks(IReadOnlyList<Vector3> spine, float radius)
        {
            if (_stormSparks == null || !_stormSparks.gameObject.activeSelf) return;
            // Once the effect ends, sparks rest instead of playing.
            if (_ended) { _stormSparks.Rest(); return; }
            _stormSparks.Play(spine, radius, Time.deltaTime, _ownerAlpha);
        }

        public BodyAreaMark AreaMark { get { return _areaMarkOn ? _areaMark : null; } }

        private void PrepareAreaMark()
        {
            // The area mark is only used when a ground library is bound and the body carries an
            // area.
            _areaMarkOn = _groundLibrary != null && EffectLook.BodyCarriesArea(_state);
            if (_areaMarkOn && _areaMark == null) _areaMark = new BodyAreaMark(transform, _groundLibrary);
            if (_areaMark == null) return;
            if (!_areaMarkOn) { _areaMark.Hide(); return; }
            // A pooled mark may have drawn a different element before.
            _areaMark.Element = _state.Element; // a pooled mark may change element
            if (_footprint != null) _footprint.enabled = false;
            DrawAreaMark();
        }

        private void DrawAreaMark()
        {
            if (!_areaMarkOn || _areaMark == null) return;
            _areaMark.Size((float)_state.Radius, (float)(_state.LineHalf.Length * SimScalar.Two));
            float opacity = GroundOpacity();
            // The mark shares the footprint's fade-in when one is set.
            if (_fadeInSeconds > 0f) opacity *= Mathf.Clamp01((Time.time - _shownAt) / _fadeInSeconds);
            _areaMark.Draw(opacity, _ownerAlpha, EffectLook.EscalatesBurn(_state) ? _burnHeat : 0f);
        }

        private float GroundOpacity()
        {
            // A negative fade start means the effect is still live.
            if (_groundFadeAt < 0f) return 1f; // still live
            if (_groundCut) return 0f;
            // Linear fade over 0.4 seconds after End; 0.2 seconds in gives 0.5.
            return 1f - Mathf.Clamp01((Time.time - _groundFadeAt) / 0.4f);
        }

        public void SetGroundSpread(float spread)
        {
            // Ignored without a surface or once the ground has begun fading, so spread cannot
            // restart a fading ground.
            if (_groundSurface == null || _groundFadeAt >= 0f) return;
            _groundSpread = Mathf.Clamp01(spread);
            foreach (var layer in _groundSurface.Layers)
                if (layer != null) layer.transform.localScale = new Vector3(_groundSpread, 1f, _groundSpread);
            foreach (var line in _groundSurface.Outlines)
                if (line != null) line.transform.localScale = new Vector3(_groundSpread, _groundSpread, 1f);
        }

        private void ReleaseGroundMesh()
        {
            if (_groundMesh == null) return;
            // DestroyImmediate is used outside play mode, where Destroy is not allowed.
            if (Application.isPlaying) Destroy(_groundMesh);
            else DestroyImmediate(_groundMesh);
            _groundMesh = null;
        }

        private void OnDestroy()
        {
            // Releases the ground surface, its mesh, the area mark and the trail mesh this view
            // created.
            _groundSurface?.Dispose();
            _groundSurface = null;
            ReleaseGroundMesh();
            _areaMark?.Dispose();
            _areaMark = null;
            if (_trailMesh != null)
            {
                if (Application.isPlaying) Destroy(_trailMesh);
                else DestroyImmediate(_trailMesh);
                _trailMesh = null;
            }
        }

        /// <summary>
        /// Shared scratch list for JoinTrail; every path clears it before returning so no state is
        /// kept between calls.
        /// </summary>
        private static readonly List<EffectState> TrailZones = new List<EffectState>();
        private static readonly System.Comparison<EffectState> ById = (a, b) => a.Id.CompareTo(b.Id);

        private enum TrailPart { None, Leader, Follower }

        /// <summary>
        /// Live zones of the same cast group draw as one trail. The oldest zone owns the
        /// ribbon; the others hide their own ground body.
        /// </summary>
        private TrailPart JoinTrail()
        {
            if (_loop == null || !EffectLook.JoinsTrail(_state)) return TrailPart.None;
            var world = _loop.World;
            TrailZones.Clear();
            foreach (var effect in world.Effects)
                if (!effect.Dead && effect.CastGroup == _state.CastGroup && EffectLook.JoinsTrail(effect))
                    TrailZones.Add(effect);
            // An ended view is a follower while any live zone of its group remains, so it hides
            // its own ground instead of drawing a second ribbon.
            if (_ended)
            {
                bool wasLeader = TrailZones.Count > 0;
                TrailZones.Clear();
                return wasLeader ? TrailPart.Follower : TrailPart.None;
            }
            if (TrailZones.Count == 0) return TrailPart.None;
            TrailZones.Sort(ById);
            if (TrailZones[0].Id != _state.Id) { TrailZones.Clear(); return TrailPart.Follower; }

            _trailPoints.Clear();
            // The ribbon starts at the first zone's start point and passes through each zone's end
            // point in id order.
            _trailPoints.Add(SimSpace.ToWorld(TrailZones[0].Position - TrailZones[0].LineHalf, 0f));
            foreach (var segment in TrailZones) _trailPoints.Add(SimSpace.ToWorld(segment.Position + segment.LineHalf, 0f));
            var last = TrailZones[TrailZones.Count - 1];
            TrailZones.Clear();
            // The effect found by the cast group id is the head; when it is alive and trails from
            // the last zone, its interpolated position replaces the final point so the ribbon
            // reaches it.
            var head = world.FindEffect(_state.CastGroup);
            float strikeRadius = (float)_state.Radius;
            if (head != null && !head.Dead && head.TrailId == last.Id)
                _trailPoints[_trailPoints.Count - 1] = SimSpace.ToWorld(_loop.Interpolated(head.Id, head.Position), 0f);

            // Rebuild only when the trail changes.
            if (!_trailDrawn || !Same(_trailPoints, _trailBuilt) || !Mathf.Approximately(strikeRadius, _groundRadius))
            {
                _trailBuilt.Clear();
                _trailBuilt.AddRange(_trailPoints);
                _groundRadius = strikeRadius;
                // Marks the capsule length as stale so ShapeGround rebuilds once this view stops
                // leading a trail.
                _groundLength = -1f; // the trail mesh owns the surface while traced
                // The ribbon mesh is created once and rebuilt in place, and hidden from scene
                // saving.
                _trailMesh ??= new Mesh { name = "Charged Trail ribbon", hideFlags = HideFlags.DontSave };
                TrailStrip.Build(_trailMesh, _trailPoints, strikeRadius, transform, _trailSmooth);
                _groundSurface.SetMesh(_trailMesh);
            }
            _trailDrawn = true;
            return TrailPart.Leader;
        }

        private static bool Same(List<Vector3> a, List<Vector3> b)
        {
            if (a.Count != b.Count) return false;
            // Points within 1e-4 units of each other count as the same.
            for (int i = 0; i < a.Count; i++) if ((a[i] - b[i]).sqrMagnitude > 1e-8f) return false;
            return true;
        }

        public bool ReuseReady { get { return _reuseReady; } }

        public void EnableReuse()
        {
            // The snapshot is taken once; later calls return at once.
            if (_reusable) return;
            _reusable = true;
            if (TryGetComponent(out _reuseOrb)) _reuseOrb.ResetForReuse();
            if (TryGetComponent(out _reuseMeteor)) _reuseMeteor.ResetForReuse();
            // Captures start colours, local transforms, active flags, renderer states and property
            // blocks as they are at this call, which RestoreForReuse puts back.
            _reuseParticles = GetComponentsInChildren<ParticleSystem>(true);
            _reuseColours = new ParticleSystem.MinMaxGradient[_reuseParticles.Length];
            for (int i = 0; i < _reuseParticles.Length; i++)
                _reuseColours[i] = _reuseParticles[i].main.startColor;
            _reuseTransforms = GetComponentsInChildren<Transform>(true);
            int count = _reuseTransforms.Length;
            _reusePositions = new Vector3[count];
            _reuseScales = new Vector3[count];
            _reuseRotations = new Quaternion[count];
            _reuseActive = new bool[count];
            for (int i = 0; i < count; i++)
            {
                var node = _reuseTransforms[i];
                _reusePositions[i] = node.localPosition;
                _reuseRotations[i] = node.localRotation;
                _reuseScales[i] = node.localScale;
                _reuseActive[i] = node.gameObject.activeSelf;
            }
            _reuseRenderers = GetComponentsInChildren<Renderer>(true);
            _reuseRendererEnabled = new bool[_reuseRenderers.Length];
            _reuseBlocks = new MaterialPropertyBlock[_reuseRenderers.Length];
            for (int i = 0; i < _reuseRenderers.Length; i++)
            {
                _reuseRendererEnabled[i] = _reuseRenderers[i].enabled;
                var block = new MaterialPropertyBlock();
                _reuseRenderers[i].GetPropertyBlock(block);
                _reuseBlocks[i] = block;
            }
        }

        internal void PrepareDischarge()
        {
            // Puts the discharge pulse on the radius-sized systems, then parks the view inactive
            // and ready for RestoreForReuse.
            RetimePulse(EffectMoments.DischargePulse);
            _reuseReady = true;
            gameObject.SetActive(false);
        }

        public void RestoreForReuse()
        {
            // Only a parked view can be restored; a live or fading one would be reset while still
            // on screen.
            if (!_reuseReady)
                throw new System.InvalidOperationException("A live or fading effect cannot be reused.");
            for (int i = 0; i < _reuseParticles.Length; i++)
            {
                var system = _reuseParticles[i];
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = system.main;
                main.startColor = _reuseColours[i];
            }
            for (int i = 0; i < _reuseTransforms.Length; i++)
            {
                var node = _reuseTransforms[i];
                node.localPosition = _reusePositions[i];
                node.localRotation = _reuseRotations[i];
                node.localScale = _reuseScales[i];
                // The root is skipped here and activated last, after every per-effect flag below
                // has been reset.
                if (node != transform) node.gameObject.SetActive(_reuseActive[i]);
            }
            for (int i = 0; i < _reuseRenderers.Length; i++)
            {
                _reuseRenderers[i].enabled = _reuseRendererEnabled[i];
                _reuseRenderers[i].SetPropertyBlock(_reuseBlocks[i]);
            }
            _ended = false;
            _reuseReady = false;
            _returnAt = -1f;
            _domeEndAt = -1f;
            _nextRippleSlot = 0;
            _blastFlashing = false;
            _hasOverlapThird = _hasOverlapCut = _hasOverlapWritten = false;
            _overlapHollow = 0f;
            _overlapRimInset = default(Vector2);
            _overlapBox = default(Vector4);
            _turn.Reset();
            _lanceTurn.Reset();
            // NaN never equals a radius, so the next comparison always sees a changed radius.
            _shapedRadius = float.NaN;
            if (_reuseOrb != null) _reuseOrb.ResetForReuse();
            if (_reuseMeteor != null) _reuseMeteor.ResetForReuse();
            gameObject.SetActive(true);
        }

        private void RecycleIfFinished(float now)
        {
            // Waits for the linger time set by End, and acts only once per parking.
            if (!_reusable || !_ended || _returnAt < 0f || now < _returnAt || _reuseReady) return;
            foreach (var system in _reuseParticles)
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Drops the loop and state references so a parked view holds on to no simulation data.
            _loop = null;
            _state = null;
            _eventState = null;
            _local = null;
            _groundLibrary = null;
            _reuseReady = true;
            gameObject.SetActive(false);
        }

        public Vec2 LanceStart { get; private set; }
        public Vec2 LanceDirection { get; private set; }

        /// <summary>The point a projectile struck, if one was reported.</summary>
        public Vector3? ReactionPoint { get { return _reactionPoint; } }

        /// <summary>
        /// The third capsule takes priority over any cut when overlap uniforms are written.
        /// </summary>
        public void SetOverlapThird(in Capsule third)
        {
            _overlapThird = third;
            _hasOverlapThird = true;
        }

        public void SetOverlapHollow(float radius) { _overlapHollow = radius; }

        public void SetOverlapRimInset(Vector2 inset)
        {
            // Rim inset is not part of the overlap stamp, so a changed inset clears the written
            // flag to force a rewrite.
            if (inset == _overlapRimInset) return;
            _overlapRimInset = inset;
            _hasOverlapWritten = false;
        }

        public void SetOverlapBox(Vector4 box) { _overlapBox = box; }

        public void SetOverlapCut(Capsule? cut)
        {
            _hasOverlapCut = cut.HasValue;
            _overlapCut = cut.GetValueOrDefault();
        }

        public void SetReactionPoint(Vector3 point)
        {
            // Only the first reported point is kept.
            if (!_reactionPoint.HasValue) _reactionPoint = point;
        }

        public EffectState State => _state;
        public bool Ended => _ended;
        public float OwnerAlpha => _ownerAlpha;

        internal void SetOverlapOpacity(float alpha)
        {
            // Only overlap regions take an opacity from here; the value is clamped and applied
            // through Tint.
            if (_state == null || !_state.IsOverlapRegion
                || _ownerAlpha == alpha) return;
            _ownerAlpha = Mathf.Clamp01(alpha);
            Tint();
        }

        public EffectLook.ElementView Look { get; private set; }
        public GameLoop Loop { get { return _loop; } }

        public void BindLocal(SimRunner runner) { _local = runner; }

        /// <summary>
        /// The full footprint of an effect: its capsule (spine plus radius), or the
        /// overlap region's own box.
        /// </summary>
        public static Vec2 FootprintSize(EffectState effect)
        {
            var two = SimScalar.Two;
            // An overlap region uses its LineHalf as box half extents; a capsule is its spine plus
            // a radius at each end. Example: LineHalf length 2 and radius 1 give (6, 2).
            if (effect.IsOverlapRegion)
                return new Vec2(effect.LineHalf.X * two, effect.LineHalf.Y * two);
            return new Vec2(effect.LineHalf.Length * two + effect.Radius * two,
                effect.Radius * two);
        }

        public static float FootprintYaw(Vec2 lineHalf)
        {
            // Lines shorter than the threshold face yaw 0. Otherwise the angle comes from the
            // negated Y: LineHalf (0,1) gives -90 degrees.
            if (lineHalf.LengthSquared < SimScalar.FromRaw(4294L))
                return 0f;
            return Mathf.Atan2((float)-lineHalf.Y, (float)lineHalf.X) * Mathf.Rad2Deg;
        }

        public static ParticleSystem.MinMaxCurve ExplosionSpeed(float baseSpeed, float lifetimeMax, float longest)
        {
            // Example: base speed 1, reach 4 and lifetime 1.1 give 1*4*0.55/1.1 = 2, emitted
            // between 1 and 2; lifetime has a floor of 0.05.
            float speed = baseSpeed * longest * EruptionTongueLife / Mathf.Max(0.05f, lifetimeMax);
            return new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        }

        /// <summary>
        /// How many extra flames per base flame a footprint pours — one per
        /// BlastFillCellArea of capsule area, bounded.
        /// </summary>
        public static float BlastFillMultiplier(Vec2 size)
        {
            // Capsule area is the rectangle between the ends plus one full disc. Size (20,4):
            // radius 2, 16*4 + 12.57 = 76.57, divided by 12 gives about 6.4; size (6,2) gives
            // 11.1/12, clamped up to 1.
            float radius = 0.5f * Mathf.Min((float)size.X, (float)size.Y);
            return Mathf.Clamp((Mathf.Abs((float)(size.X - size.Y)) * 2f * radius + Mathf.PI * radius * radius)
                / BlastFillCellArea, 1f, BlastFillMaxMultiplier);
        }

        /// <summary>
        /// A uniformly distributed point in a capsule: the rectangle or one of the end
        /// half-discs, chosen by area.
        /// </summary>
        public static Vector2 PointInCapsule(Vector2 lineHalf, float radius, float u, float v, float w)
        {
            // With a zero-length line the rectangle has zero area, so every point comes from the
            // disc.
            float halfLength = lineHalf.magnitude;
            float length = 2f * halfLength;
            float boundary = length * 2f * radius;
            float area = Mathf.PI * radius * radius;
            var axis = lineHalf.sqrMagnitude > 1e-8f ? lineHalf.normalized : Vector2.right;
            var side = new Vector2(-axis.y, axis.x);
            // w picks the rectangle with probability equal to its share of the total area; inside
            // it u runs along the axis and v across.
            if (w * (boundary + area) < boundary)
                return axis * ((u - 0.5f) * length) + side * ((v * 2f - 1f) * radius);
            // sqrt(u) gives an even spread over the disc area; the half of the disc on the
            // positive side of the axis is moved to the forward end and the other half to the back
            // end.
            float distance = radius * Mathf.Sqrt(u);
            float angle = v * 2f * Mathf.PI;
            var disc = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
            float sign = Vector2.Dot(disc, axis) >= 0f ? 1f : -1f;
            return axis * (sign * halfLength) + disc;
        }

        public static float BlastFlashStrength(float age)
        {
            // Example: at age 0.205 the fade is halfway, giving 0.5 squared, 0.25; from 0.35 on it
            // is 0.
            if (age <= BlastFlashHold) return 1f;
            float t = Mathf.Clamp01((age - BlastFlashHold) / (BlastFlashSeconds - BlastFlashHold));
            float fade = 1f - t;
            return fade * fade;
        }

        public static int BurstFallTicks(EffectState burst)
        {
            // Meteor fragments fall from StartTick to FireTick; firestorm meteors use a fixed 12
            // ticks; others take the ability's delay, falling back to the fire and start gap when
            // that is not positive.
            if (EffectLook.MeteorFragment(burst))
                return System.Math.Max(0, burst.FireTick - burst.StartTick);
            int delay = EffectLook.IsFirestormMeteor(burst)
                ? 12
                : Tuning.Ticks(AbilityCatalog.Get(burst.Source).Delay);
            if (delay <= 0) delay = burst.FireTick - burst.StartTick;
            return System.Math.Max(0, delay);
        }

        /// <summary>
        /// Fraction of the fall elapsed at render tick `tick + alpha`. 1.0 once the fall is
        /// over, or for a burst with no authored delay.
        /// </summary>
        public static float BurstProgress(EffectState burst, int tick, float alpha)
            => BurstProgress(burst, tick + alpha);

        public static float BurstProgress(EffectState burst, float renderTick)
        {
            int total = BurstFallTicks(burst);
            if (total <= 0) return 1f;
            // The fall begins total ticks before FireTick. Example: FireTick 100 and total 20 at
            // render tick 90.5 give (90.5 - 80)/20 = 0.525.
            return Mathf.Clamp01((renderTick - (burst.FireTick - total)) / total);
        }

        public void Show(
            GameLoop loop,
            EffectState state,
            float ownerAlpha = 1f)
        {
            _loop = loop;
            _confirmedBurstImpact = false;
            _actorId = state.Id;
            // With a loop, the state is retained through the loop, passing the previous event
            // copy.
            _state = loop != null ? loop.RetainEffectForView(state, _eventState) : state;
            if (loop != null && loop.PresentationEventBound) _eventState = _state;
            Look = EffectLook.Elemental(state, loop?.EventWorld);
            _block = new MaterialPropertyBlock();
            _reactionPoint = null;
            _shownAt = Time.time;
            // Without a fade-in there is nothing to finish, so it counts as done.
            _fadedInDone = _fadeInSeconds <= 0f;
            // Must run before Shape and Tint, which read the authored colours, sizes, speeds and
            // ring values.
            RememberAuthoredValues();
            _layerEndAges = new float[_heldLayers.Length];
            for (int i = 0; i < _layerEndAges.Length; i++) _layerEndAges[i] = -1f;
            _layerBasePositions = new Vector3[_heldLayers.Length][];
            _firingLineLit = false; _frostImbueShown = false;
            _lastBreathHit = -1;
            _hotEdgeFadeFrom = -1f;
            // Starting at the interval makes the first HoldLayers call write.
            _holdLayersElapsed = HoldLayersInterval; // first frame writes
            _layerRestDone = new bool[_heldLayers.Length];
            _layerFadeDone = new bool[_heldLayers.Length];
            _layerUsesRamp = new bool[_heldLayers.Length];
            // A layer uses the ramp when it has a hot colour, growth, creep or bonus particles;
            // the others settle once spread and faded in.
            for (int i = 0; i < _heldLayers.Length; i++)
                _layerUsesRamp[i] = (i < _rampedColours.Length && _rampedColours[i].a > 0f)
                    || (i < _rampedGrowth.Length && _rampedGrowth[i] != 0f)
                    || (i < _rampedCreepShare.Length && _rampedCreepShare[i] != 0f)
                    || (i < _rampedBonusFrom.Length && _rampedBonusFrom[i] != int.MaxValue);
            _domeActive = _dome != null && EffectLook.Bastion(loop?.EventWorld, state);
            if (_dome != null) _dome.gameObject.SetActive(_domeActive);
            _domeMisted = false;
            _ownerAlpha = Mathf.Clamp01(ownerAlpha);
            _lance = EffectLook.ChargedLance(state);
            _lanceTurn.Reset();
            // Shape, Tint, dim and place run before the restart so replayed particles start with
            // the new settings and position.
            Shape();
            Tint();
            DimUntinted();
            Place();
            bool discharge = EffectLook.IsDischarge(loop?.EventWorld, _state);
            // Only a discharge gets the retimed pulse; otherwise the authored pulse is restored if
            // an earlier effect retimed it.
            RetimePulse(discharge ? EffectMoments.DischargePulse : default(ParticleSizes.PulseTimeline?));
            _fillPending.Clear();
            RestartInPlace();
            // A zone moving at Show will Flare when it first stops.
            _wasMoving = _state.Body == Body.Zone
                && _state.Velocity.LengthSquared > SimScalar.Zero;
            // After Place, so the ground and area mark are built at the effect's position.
            PrepareGround();
            if (EffectLook.IsFirestormMeteor(_state) && _footprint != null) _footprint.enabled = false;
            // Records the spawn point after Place for the shard growth.
            PrepareGrowth();
            if (discharge) EffectMoments.Discharge(_groundLibrary, _state, _ownerAlpha);
            else if (EffectLook.IsDetonation(loop?.EventWorld, _state)) EffectMoments.Detonation(_groundLibrary, _state, _ownerAlpha);
        }

        public void End() { End(false); }

        internal void EndFromConfirmedState(EffectState state)
        {
            _state = state;
            End();
        }

        /// <summary>
        /// A confirmed burst ends without playing the explosion; its frames come from
        /// DrawConfirmedBurstImpact and its removal from DiscardConfirmedBurst.
        /// </summary>
        internal void StartConfirmedBurstImpact(EffectState state)
        {
            _state = state;
            _confirmedBurstAge = -1f;
            _confirmedBurstImpact = true;
            GetComponent<MeteorFall>()?.ConfirmLanding(state);
            End(true);
        }

        internal void DrawConfirmedBurstImpact(float age)
        {
            if (_explosion != null && age != _confirmedBurstAge)
            {
                // Restarts from zero on the first draw or when age goes backwards; otherwise
                // advances only by the time since the last draw.
                bool restarted = _confirmedBurstAge < 0f || age < _confirmedBurstAge;
                _explosion.Simulate(restarted ? age : age - _confirmedBurstAge, true, restarted, false);
            }
            _confirmedBurstAge = age;
            if (_light != null)
            {
                // Light starts at three times its intensity and falls linearly to zero at age 1;
                // age 0.25 gives 2.25 times.
                _light.intensity = _lightIntensity * 3f * _ownerAlpha * Mathf.Clamp01(1f - age);
                _light.enabled = _light.intensity > 0f;
            }
        }

        internal void DiscardConfirmedBurst()
        {
            _ended = true;
            // A pooled view is parked at once; otherwise it is deactivated and destroyed.
            if (_reusable) { _returnAt = Time.time; RecycleIfFinished(Time.time); return; }
            gameObject.SetActive(false);
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }

        private void End(bool confirmedBurst)
        {
            // Runs once; a second End is ignored.
            if (_ended) return;
            if (_loop != null && _loop.PresentationEventBound)
            {
                // With presentation events bound, the final state comes from the world if the
                // effect is still there, otherwise from the last known state.
                _eventState = _loop.RetainEffectForView(_loop.FindEffect(_actorId) ?? _state, _eventState);
                _state = _eventState;
            }
            _ended = true;
            _groundFadeAt = Time.time;
            _groundCut = _loop != null && EffectLook.Backdrafts(_loop.EventWorld, _state);
            // Lingers at least 0.4 seconds when a ground surface or area mark is shown, so their
            // 0.4 second fade can finish.
            if (_groundSurface != null || _areaMarkOn) _lingerSeconds = Mathf.Max(_lingerSeconds, 0.4f);
            _domeEndAt = Time.time;
            // Without a state there is nothing to fade, so the view is parked or destroyed
            // straight away.
            if (_state == null)
            {
                if (_reusable) { _returnAt = Time.time; RecycleIfFinished(Time.time); return; }
                Destroy(gameObject);
                return;
            }
            Place();
            bool cut = _groundCut || (_loop != null && EffectLook.HandsOffToLance(_loop.EventWorld, _state));
            // A cut or a hand-off to a lance clears particles at once; otherwise they stop
            // emitting and finish their lives.
            var stop = cut ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting;
            foreach (var system in GetComponentsInChildren<ParticleSystem>())
                if (_explosion == null || !system.transform.IsChildOf(_explosion.transform))
                    system.Stop(true, stop);
            if (cut && _light != null)
            {
                _light.intensity = 0f;
                _light.enabled = false;
            }
            // Only a fired effect with a footprint whose blast fills flashes; a ramped hot edge
            // fades; any other footprint hides at once.
            _blastFlashing = _footprint != null && _state.EndReason == EndReason.Fired && EffectLook.FillsBlast(_state);
            if (_blastFlashing)
            {
                _skyFlashSeconds = !EffectLook.SharesSkyFlash(_state)
                    ? BlastFlashSeconds
                    : GetComponent<SkyBolt>()?.FlashLifetime ?? 0.36f;
                _blastFlashAt = Time.time;
                ApplyBlastFlash(0f);
            }
            else if (_footprint != null && _state.Ramps && _rampedEdgeColour.a > 0f)
                _hotEdgeFadeFrom = Time.time;
            else if (_footprint != null)
                _footprint.enabled = false;
            if (_beam != null) _beam.enabled = false;
            foreach (var part in _hideOnEnd)
                if (part != null) part.enabled = false;
            if (_explosion != null && _state.EndReason == EndReason.Fired)
            {
                if (EffectLook.SharesSkyFlash(_state)) GetComponent<SkyBolt>()?.PrepareGroundFlash();
                var splash = GetComponent<StrikeSplash>();
                if (splash != null) splash.SizePulse(_state);
                if (!confirmedBurst) _explosion.Play(true);
                // The fill runs even for confirmed bursts, while the burst itself only plays here
                // for normal ends.
                EmitBlastFill();
                if (_light != null)
                {
                    _light.intensity = _lightIntensity * 3f * _ownerAlpha;
                    _light.enabled = true;
                }
            }
            // A confirmed burst is removed through DiscardConfirmedBurst, not by the linger timer.
            if (confirmedBurst) return;
            if (_reusable) { _returnAt = Time.time + _lingerSeconds; return; }
            // Outside play mode the object is not destroyed here.
            if (Application.isPlaying) Destroy(gameObject, _lingerSeconds);
        }

        private void ApplyBlastFlash(float age)
        {
            float strength = EffectLook.SharesSkyFlash(_state)
                ? SkyBolt.FlashStrength(age, _skyFlashSeconds, 0.1f)
                : BlastFlashStrength(age);
            // Past the flash time the flash stops and the footprint hides.
            if (age >= _skyFlashSeconds)
            {
                _blastFlashing = false;
                _footprint.enabled = false;
                return;
            }
            _footprint.GetPropertyBlock(_block);
            // The footprint shows full, flat and lit, with alpha and brightness both following the
            // flash strength.
            _block.SetColor(ColorId, new Color(_footprintColour.r, _footprintColour.g, _footprintColour.b, _footprintColour.a * strength));
            _block.SetFloat(ProgressId, 1f);
            _block.SetFloat(FillModeId, 0f);
            _block.SetFloat(BodyId, BlastFlashBody);
            _block.SetFloat(FlashId, strength * BlastFlashBrighten * Preferences.FlashScale);
            _footprint.SetPropertyBlock(_block);
        }

        private void LateUpdate()
        {
            // Recycling and pending fill run first, even after End.
            RecycleIfFinished(Time.time);
            PumpBlastFill(Time.time);
            if (!_ended && _loop != null)
            {
                // While live the view always draws the world's current copy of its effect, found
                // by the id kept at Show.
                var live = _loop.World.FindEffect(_actorId);
                if (live != null) _state = live;
            }
            if (_state == null) return;
            // Layers and dome keep updating after End so their fades can finish.
            HoldLayers();
            UpdateDome();
            if (_ended)
            {
                // A confirmed burst's impact frames are drawn from outside, so nothing else runs
                // for it.
                if (_confirmedBurstImpact) return;
                DrawGround();
                if (_light != null)
                {
                    // After End the light fades at three times its intensity per second, so the 3x
                    // blast peak lasts about one second.
                    _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, _lightIntensity * 3f * Time.deltaTime);
                    _light.enabled = _light.intensity > 0f;
                }
                DarkenGroundLight();
                if (_blastFlashing) ApplyBlastFlash(Time.time - _blastFlashAt);
                if (_hotEdgeFadeFrom >= 0f) FadeHotEdge();
                return;
            }
            // A new reaction retints particles, light, footprint and reaction rigs.
            if (_state.Reacted != _shownReaction) Tint();
            // The firing line trail is attached once, only to projectiles with a ground library
            // bound.
            if (!_firingLineLit && _state.FiringLine && _state.Body == Body.Projectile && _groundLibrary != null)
            {
                _firingLineLit = true;
                FiringLineTrail.Attach(this, _groundLibrary.EmberArc, _ownerAlpha);
            }
            // A size change reshapes everything, which also writes overlap uniforms; otherwise an
            // overlap region checks whether its uniforms need a rewrite.
            if ((float)_state.Radius != _shapedRadius || _state.LineHalf != _shapedLineHalf
                || (float)_state.Length != _shapedLength)
                Shape();
            else if (_state.IsOverlapRegion && _footprint != null)
                RefreshOverlapUniforms();
            if (_state.Ramps && _loop != null)
                HeatEdge(EffectLook.DeepeningColdRamp01(_state, _loop.VisualTick));
            if (EffectLook.EscalatesBurn(_state) && _loop != null)
                EscalateBurn(EffectLook.DeepeningColdRamp01(_state, _loop.VisualTick));
            if (!_fadedInDone) ApplyFadeIn();
            Place();
            if (!_frostImbueShown && _ownerAlpha > 0f && _state.ImbuedFreezeSeconds > SimScalar.Zero && !_state.Dead)
            {
                _frostImbueShown = true;
                EffectMoments.FrostImbueTrail(this);
            }
            GrowFromSpawn();
            Breathe();
            DrawGround();
            if (_light != null)
            {
                float ramp = _loop != null ? EffectLook.DeepeningColdRamp01(_state, _loop.VisualTick) : 0f;
                // A cold ramp adds up to 80% light and a burn ramp up to 80%; other effects get no
                // boost.
                float boost = EffectLook.DeepensCold(_state) ? RampLight * ramp
                    : EffectLook.EscalatesBurn(_state) ? BurnLight * ramp : 0f;
                float target = _lightIntensity * _ownerAlpha * (1f + boost);
                // Eases toward the target at twice the intensity per second, which also brings
                // back a Flare's double light.
                _light.intensity = Mathf.MoveTowards(_light.intensity, target, _lightIntensity * 2f * Time.deltaTime);
                _light.enabled = true;
            }
            DarkenGroundLight();
            if (_state.Body == Body.Zone)
            {
                bool moving = _state.Velocity.LengthSquared > SimScalar.Zero;
                if (_wasMoving && !moving) Flare();
                _wasMoving = moving;
            }
            // A burst's footprint shows its fall progress, and glow markers brighten with it.
            if (_state.Body == Body.Burst && _footprint != null)
            {
                float progress = BurstProgress(_state, _loop.FriendlyTick);
                _footprint.GetPropertyBlock(_block);
                _block.SetFloat(ProgressId, progress);
                if (EffectLook.GlowMarker(_state.Source)) _block.SetFloat(FlashId, progress);
                _footprint.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// Reads and rewrites the particles of each held layer: growing them from a small start,
        /// fading them in and out, and applying the cold ramp's colour, growth, creep and bonus
        /// particles.
        /// </summary>
        private void HoldLayers()
        {
            float ramp = _state != null && _state.Ramps && _loop != null
                ? EffectLook.DeepeningColdRamp01(_state, _loop.VisualTick) : 0f;
            _holdLayersElapsed += Time.deltaTime;
            // Writes are throttled to one per interval, except during the spread window; fading
            // layers are written every frame.
            bool due = _holdLayersElapsed >= HoldLayersInterval;
            bool write = due || Time.time - _shownAt < _spreadSeconds;
            for (int i = 0; i < _heldLayers.Length; i++)
            {
                var layer = _heldLayers[i];
                if (layer == null) continue;
                bool ramping = _layerUsesRamp[i] && ramp < 1f;
                bool fading = _ended && !_layerFadeDone[i];
                bool settled = _layerRestDone[i] || (_ended && _layerFadeDone[i]);
                // Settled layers are skipped unless they are fading or still need ramp updates.
                if (settled && !fading && !ramping) continue;
                if (!write && !fading) continue;
                // At most 16 particles per layer are read, the size of the scratch buffer.
                int count = layer.GetParticles(_layerParticles, _layerParticles.Length);
                if (count == 0) continue;
                // Positions are captured once per layer so the creep always lerps from where
                // particles first sat.
                if (_layerBasePositions[i] == null)
                {
                    var captured = new Vector3[count];
                    for (int p = 0; p < count; p++) captured[p] = _layerParticles[p].position;
                    _layerBasePositions[i] = captured;
                }
                var first = _layerParticles[0];
                // The first particle's age times the whole layer.
                float age = first.startLifetime - first.remainingLifetime;
                // Ease-out cubic over the spread time. Example: age 0.4 of 0.8 seconds gives 1 -
                // 0.5^3 = 0.875.
                float spread = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / Mathf.Max(0.01f, _spreadSeconds)), 3f);
                float alpha = Mathf.Clamp01(age / LayerFadeInSeconds);
                if (_ended)
                {
                    // The age when End was first seen is the fade start; alpha then falls linearly
                    // over _layerFadeSeconds.
                    if (_layerEndAges[i] < 0f) _layerEndAges[i] = age;
                    alpha *= 1f - Mathf.Clamp01((age - _layerEndAges[i]) / Mathf.Max(0.01f, _layerFadeSeconds));
                    if (alpha <= 0f) _layerFadeDone[i] = true;
                }
                else if (spread >= 1f && alpha >= 1f)
                {
                    _layerRestDone[i] = true;
                }
                var main = layer.main;
                Color rest = main.startColor.color;
                Color hot = i < _rampedColours.Length ? _rampedColours[i] : default(Color);
                if (_ownerAlpha < 1f && hot.a > 0f) hot = Dimmed(hot, _ownerAlpha);
                Color colour = hot.a > 0f ? Color.Lerp(rest, hot, ramp) : rest;
                float growth = i < _rampedGrowth.Length ? _rampedGrowth[i] : 0f;
                float creep = i < _rampedCreepShare.Length ? _rampedCreepShare[i] : 0f;
                int bonusFrom = i < _rampedBonusFrom.Length ? _rampedBonusFrom[i] : int.MaxValue;
                Vector3 baseSize = main.startSize3D
                    ? new Vector3(main.startSizeX.constantMax, main.startSizeY.constantMax, main.startSizeZ.constantMax)
                    : Vector3.one * main.startSize.constantMax;
                var basePositions = _layerBasePositions[i];
                for (int p = 0; p < count; p++)
                {
                    var particle = _layerParticles[p];
                    // Size goes from 12% to full with spread, then grows by the layer's growth
                    // share times the ramp. Example: growth 0.5 at ramp 1 makes it 1.5 times.
                    float grow = Mathf.Lerp(LayerStartShare, 1f, spread) * (1f + growth * ramp);
                    Vector3 size = baseSize * grow;
                    particle.startSize3D = size;
                    particle.startSize = size.x;
                    // Particles from bonusFrom on show only as much as the ramp has climbed.
                    float shown = alpha * (p >= bonusFrom ? ramp : 1f);
                    Color tinted = colour;
                    tinted.a *= shown;
                    particle.startColor = tinted;
                    if (creep > 0f && p < basePositions.Length)
                    {
                        var from = basePositions[p];
                        var root = new Vector3(0f, from.y, 0f);
                        // Creep pulls each particle toward the layer's vertical axis at its own
                        // height, by creep times ramp.
                        particle.position = Vector3.Lerp(from, root, creep * ramp);
                    }
                    _layerParticles[p] = particle;
                }
                layer.SetParticles(_layerParticles, count);
            }
            // Subtracting the interval instead of zeroing keeps leftover time for the next write.
            if (due) _holdLayersElapsed -= HoldLayersInterval;

            if (_rampedAreaRateMultipliers.Length != 0 && _areaBaseRates != null)
            {
                // Caps are captured the first time or when the emitter count changes.
                if (_areaBaseCaps == null || _areaBaseCaps.Length != _areaEmitters.Length)
                {
                    _areaBaseCaps = new int[_areaEmitters.Length];
                    for (int k = 0; k < _areaEmitters.Length; k++)
                        _areaBaseCaps[k] = _areaEmitters[k] != null ? _areaEmitters[k].main.maxParticles : 0;
                }
                for (int k = 0; k < _areaEmitters.Length && k < _areaBaseRates.Length; k++)
                {
                    if (_areaEmitters[k] == null) continue;
                    // Rates climb to the layer's own peak multiplier, but never less than
                    // RampDensity; caps always climb by RampDensity.
                    float peak = Mathf.Max(k < _rampedAreaRateMultipliers.Length ? _rampedAreaRateMultipliers[k] : 1f, RampDensity);
                    var emission = _areaEmitters[k].emission;
                    emission.rateOverTimeMultiplier = _areaBaseRates[k] * Mathf.Lerp(1f, peak, ramp);
                    var main = _areaEmitters[k].main;
                    int cap = Mathf.RoundToInt(_areaBaseCaps[k] * Mathf.Lerp(1f, RampDensity, ramp));
                    if (main.maxParticles != cap) main.maxParticles = cap;
                }
            }
        }

        private void HeatEdge(float ramp01)
        {
            if (_footprint == null || _rampedEdgeColour.a <= 0f) return;
            // Same ring choice as Shape: an override or the edge-only ring for edge-only prefabs,
            // else the default.
            float ring = _edgeOnly ? (_edgeWidthOverride > 0f ? _edgeWidthOverride : EdgeOnlyRing) : DefaultRing;
            Color hot = Dimmed(_rampedEdgeColour, _ownerAlpha);
            _hotEdgeColour = Color.Lerp(_footprintColour, hot, ramp01);
            _footprint.GetPropertyBlock(_block);
            _block.SetColor(ColorId, _hotEdgeColour);
            // Example: ring 0.12, width factor 2 and ramp 0.5 give 0.18.
            _block.SetFloat(RingId, Mathf.Lerp(ring, ring * _rampedEdgeWidth, ramp01));
            _footprint.SetPropertyBlock(_block);
        }

        private void FadeHotEdge()
        {
            // Linear fade over 0.6 seconds from the hot colour; once done the footprint hides and
            // the fade stops.
            float left = 1f - Mathf.Clamp01((Time.time - _hotEdgeFadeFrom) / HotEdgeFadeSeconds);
            if (left <= 0f)
            {
                _footprint.enabled = false;
                _hotEdgeFadeFrom = -1f;
                return;
            }
            Color colour = _hotEdgeColour;
            colour.a *= left;
            _footprint.GetPropertyBlock(_block);
            _block.SetColor(ColorId, colour);
            _footprint.SetPropertyBlock(_block);
        }

        private void Breathe()
        {
            // Skips without breath emitters, after End, or with no tick interval.
            if (_breath.Length == 0 || _ended || _state.TickIntervalTicks <= 0) return;
            int lastHit = _state.NextHitTick - _state.TickIntervalTicks;
            if (lastHit < _state.StartTick) return;
            // Example: StartTick 10, interval 5 and NextHitTick 30 give lastHit 25 and hit index
            // 3.
            int hit = (lastHit - _state.StartTick) / _state.TickIntervalTicks;
            if (hit == _lastBreathHit) return;
            _lastBreathHit = hit;
            // Each new hit is recorded even when BreathesOn declines it, so one hit is never asked
            // twice.
            if (!EffectLook.BreathesOn(_state, lastHit, Mathf.Max(1, _breathEveryHits))) return;
            for (int i = 0; i < _breath.Length; i++)
                if (_breath[i] != null) _breath[i].Play();
        }

        public void Struck(Vector3 feet)
        {
            if (_ended || _struck.Length == 0) return;
            // With shape positioning on, the emitter's shape spreads the particles around the
            // target's feet.
            var emit = new ParticleSystem.EmitParams { position = feet, applyShapeToPosition = true };
            for (int i = 0; i < _struck.Length; i++)
            {
                var system = _struck[i];
                // Missing counts mean one particle.
                int count = i < _struckCounts.Length ? _struckCounts[i] : 1;
                if (system == null || count <= 0) continue;
                // A stopped system is played first so it can emit.
                if (!system.isPlaying) system.Play();
                system.Emit(emit, count);
            }
        }

        private void UpdateDome()
        {
            if (_dome == null || !_domeActive || _state == null) return;
            // While live the fade is 1; after End it runs down from the end time.
            float fade = DomeMistFade(_ended ? Mathf.Max(0f, Time.time - _domeEndAt) : -1f);
            _dome.enabled = fade > 0f;
            if (!_dome.enabled) return;
            if (_ended && !_domeMisted)
            {
                _domeMisted = true;
                DomeMist();
            }
            float scale = (float)_state.Radius / Mathf.Max(0.01f, _authoredRadius);
            // The dome follows the radius and swells up to 6% as it fades.
            _dome.transform.localScale = _domeAuthoredScale * scale * (1f + DomeMistSpread * (1f - fade));
            _dome.GetPropertyBlock(_block);
            _block.SetFloat(OpacityId, _domeAuthoredOpacity);
            _block.SetFloat(DomeRevealId, DomeReveal(Time.time - _shownAt));
            // Squared fade gives a faster drop than the linear fade.
            _block.SetFloat(DomeFadeId, _ownerAlpha * fade * fade);
            _dome.SetPropertyBlock(_block);
        }

        public static float DomeReveal(float sinceShown)
        {
            float t = Mathf.Clamp01(sinceShown / DomeRiseSeconds);
            // Ease-out over DomeRiseSeconds: 0.2 seconds gives 0.75.
            return 1f - (1f - t) * (1f - t);
        }

        public static float DomeMistFade(float sinceEnd)
        {
            if (sinceEnd < 0f) return 1f;
            return 1f - Mathf.Clamp01(sinceEnd / DomeFadeSeconds);
        }

        private void DomeMist()
        {
            OneShotEffect puff = _groundLibrary != null
                ? _groundLibrary.ImpactOf(Element.Frost, EffectLook.ElementView.Projectile) : null;
            if (puff == null) return;
            float radius = (float)_state.Radius;
            Vector3 centre = _dome.transform.position;
            for (int i = 0; i < DomeMistPuffs; i++)
            {
                // A fixed yaw step per puff plus an offset from the actor id spreads the puffs
                // differently on each dome.
                float yaw = (i * 137.5f + _actorId * 23f) * Mathf.Deg2Rad;
                // The first twelve puffs alternate between 25 and 50 degrees of pitch; the last
                // two sit at 80.
                float pitch = (i >= 12 ? 80f : i % 2 == 0 ? 25f : 50f) * Mathf.Deg2Rad;
                Vector3 at = centre + new Vector3(Mathf.Cos(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch),
                    Mathf.Sin(yaw) * Mathf.Cos(pitch)) * radius;
                var mist = Instantiate(puff, at, Quaternion.identity);
                // Puff size follows the radius within 0.8 to 1.8.
                mist.transform.localScale = Vector3.one * Mathf.Clamp(radius * 0.4f, 0.8f, 1.8f);
                mist.Fade(_ownerAlpha * 0.8f);
            }
        }

        public void TriggerDomeRipple(Vector3 worldPoint)
        {
            if (_dome == null || !_domeActive) return;
            Vector3 local = transform.InverseTransformPoint(worldPoint);
            var flat = new Vector2(local.x, local.z);
            // A hit at the centre gets an arbitrary flat direction so normalising never divides by
            // zero.
            if (flat.sqrMagnitude < 1e-4f) flat = Vector2.up;
            flat.Normalize();
            float domeRadius = _dome.transform.lossyScale.y * 0.5f;
            // Picks a point on the dome at height up (at most 1) and turns it into a direction.
            // Example: dome radius 2 gives up 1 and across 1.73, about 30 degrees above the
            // horizon.
            float up = Mathf.Min(1f, domeRadius * 0.999f);
            float across = Mathf.Sqrt(Mathf.Max(0f, domeRadius * domeRadius - up * up));
            Vector3 direction = new Vector3(flat.x * across, up, flat.y * across).normalized;
            _dome.GetPropertyBlock(_block);
            // Two ripple slots alternate, so a new ripple never cuts off the one before it.
            if (_nextRippleSlot == 0)
            {
                _block.SetVector(RippleDir0Id, direction);
                _block.SetFloat(RippleStart0Id, Time.time);
            }
            else
            {
                _block.SetVector(RippleDir1Id, direction);
                _block.SetFloat(RippleStart1Id, Time.time);
            }
            _dome.SetPropertyBlock(_block);
            _nextRippleSlot = 1 - _nextRippleSlot;
        }

        private void RetimePulse(ParticleSizes.PulseTimeline? pulse)
        {
            // Acts only when switching between retimed and authored pulses.
            if (pulse.HasValue == _pulseRetimed) return;
            // Authored values are deep-copied once so the retimed curves never overwrite them.
            if (_authoredPulseLives == null || _authoredPulseLives.Length != _radiusSized.Length)
            {
                _authoredPulseLives = new ParticleSystem.MinMaxCurve[_radiusSized.Length];
                _authoredPulseGrowth = new ParticleSystem.MinMaxCurve[_radiusSized.Length];
                _authoredPulseAlpha = new ParticleSystem.MinMaxGradient[_radiusSized.Length];
                for (int i = 0; i < _radiusSized.Length; i++)
                {
                    if (_radiusSized[i] == null) continue;
                    _authoredPulseLives[i] = _radiusSized[i].main.startLifetime;
                    _authoredPulseGrowth[i] = CopyOf(_radiusSized[i].sizeOverLifetime.size);
                    _authoredPulseAlpha[i] = CopyOf(_radiusSized[i].colorOverLifetime.color);
                }
            }
            // The shared retimed curves are built once from the first pulse passed in.
            if (pulse.HasValue && !_retimedBuilt)
            {
                _retimedGrowth = new ParticleSystem.MinMaxCurve(1f, pulse.Value.SizeCurve());
                _retimedAlpha = new ParticleSystem.MinMaxGradient(pulse.Value.Alpha());
                _retimedBuilt = true;
            }
            for (int i = 0; i < _radiusSized.Length; i++)
            {
                if (_radiusSized[i] == null) continue;
                var main = _radiusSized[i].main;
                var growth = _radiusSized[i].sizeOverLifetime;
                var colour = _radiusSized[i].colorOverLifetime;
                main.startLifetime = pulse.HasValue ? new ParticleSystem.MinMaxCurve(pulse.Value.Gone) : _authoredPulseLives[i];
                growth.size = pulse.HasValue ? _retimedGrowth : _authoredPulseGrowth[i];
                colour.color = pulse.HasValue ? _retimedAlpha : _authoredPulseAlpha[i];
            }
            _pulseRetimed = pulse.HasValue;
        }

        /// <summary>
        /// Curve modes get fresh AnimationCurve copies, so later edits to the system's curves leave
        /// the snapshot unchanged; constant modes are values already.
        /// </summary>
        private static ParticleSystem.MinMaxCurve CopyOf(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Curve:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier, new AnimationCurve(curve.curve.keys));
                case ParticleSystemCurveMode.TwoCurves:
                    return new ParticleSystem.MinMaxCurve(curve.curveMultiplier,
                        new AnimationCurve(curve.curveMin.keys), new AnimationCurve(curve.curveMax.keys));
                default:
                    return curve;
            }
        }

        private static ParticleSystem.MinMaxGradient CopyOf(ParticleSystem.MinMaxGradient gradient)
        {
            Gradient Copy(Gradient from)
            {
                // A null gradient stays null.
                if (from is null) return null;
                var copy = new Gradient { mode = from.mode };
                copy.SetKeys(from.colorKeys, from.alphaKeys);
                return copy;
            }
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Copy(gradient.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Copy(gradient.gradientMin), Copy(gradient.gradientMax));
                default:
                    return gradient;
            }
        }

        private void RememberAuthoredValues()
        {
            // Runs once per instance: a non-null speed array shows the snapshot exists.
            if (_explosionBaseSpeeds != null) return;
            _authoredLightRange = _light != null ? _light.range : 0f;
            _authoredLightColour = _light != null ? _light.color : Color.white;
            _authoredColours = new ParticleSystem.MinMaxGradient[_tinted.Length];
            for (int i = 0; i < _tinted.Length; i++)
                if (_tinted[i] != null) _authoredColours[i] = _tinted[i].main.startColor;
            _authoredSizes = new ParticleSystem.MinMaxCurve[_radiusSized.Length];
            for (int i = 0; i < _radiusSized.Length; i++)
                if (_radiusSized[i] != null) _authoredSizes[i] = _radiusSized[i].main.startSize;
            _authoredRingRadii = new float[_radiusRings.Length];
            _authoredRingCounts = new short[_radiusRings.Length];
            for (int i = 0; i < _radiusRings.Length; i++)
            {
                if (_radiusRings[i] == null) continue;
                _authoredRingRadii[i] = _radiusRings[i].shape.radius;
                var emission = _radiusRings[i].emission;
                // The ring count comes from the first burst's largest count, or 0 with no burst.
                _authoredRingCounts[i] = emission.burstCount > 0 ? (short)emission.GetBurst(0).count.constantMax : (short)0;
            }
            if (_dome != null)
            {
                _domeAuthoredOpacity = _dome.sharedMaterial.GetFloat("_Opacity");
                _domeAuthoredScale = _dome.transform.localScale;
            }
            var systems = _explosion != null
                ? _explosion.GetComponentsInChildren<ParticleSystem>()
                : System.Array.Empty<ParticleSystem>();
            _explosionBaseSpeeds = new float[systems.Length];
            _explosionBaseScales = new Vector3[systems.Length];
            _explosionBaseCounts = new short[systems.Length];
            _explosionBaseShapes = new ParticleSystemShapeType[systems.Length];
            _explosionBaseSpherical = new float[systems.Length];
            _explosionBaseDrift = new bool[systems.Length];
            _explosionBaseGravity = new ParticleSystem.MinMaxCurve[systems.Length];
            _explosionBaseSize3D = new bool[systems.Length];
            for (int i = 0; i < systems.Length; i++)
            {
                _explosionBaseDrift[i] = systems[i].velocityOverLifetime.enabled;
                _explosionBaseGravity[i] = systems[i].main.gravityModifier;
                _explosionBaseSize3D[i] = systems[i].main.startSize3D;
                _explosionBaseSpeeds[i] = systems[i].main.startSpeed.constantMax;
                _explosionBaseScales[i] = systems[i].shape.scale;
                _explosionBaseShapes[i] = systems[i].shape.shapeType;
                _explosionBaseSpherical[i] = systems[i].shape.sphericalDirectionAmount;
                var emission = systems[i].emission;
                // Same first-burst rule for explosion counts, which Shape scales.
                _explosionBaseCounts[i] = emission.burstCount > 0 ? (short)emission.GetBurst(0).count.constantMax : (short)0;
            }
        }

        private void RestartInPlace()
        {
            foreach (var system in GetComponentsInChildren<ParticleSystem>())
            {
                // Explosion systems are skipped, since they play at End.
                if (_explosion != null && system.transform.IsChildOf(_explosion.transform)) continue;
                // Only systems that play on awake are cleared and replayed, so a pooled view
                // restarts from empty.
                if (!system.main.playOnAwake) continue;
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(false);
            }
        }

        private void Tint()
        {
            _shownReaction = _state.Reacted;
            // Forces the next EscalateBurn to repaint over this tint.
            _burnShown = -1f;
            Color colour = ElementPalette.For(_state.Element, _state.Reacted);
            // Authored colours are kept only for element-look prefabs with no reaction; otherwise
            // the palette colour is used.
            bool authored = _elementLook && _state.Reacted == ReactedState.None;
            for (int i = 0; i < _tinted.Length; i++)
            {
                if (_tinted[i] == null) continue;
                var main = _tinted[i].main;
                main.startColor = authored ? _authoredColours[i] : new ParticleSystem.MinMaxGradient(colour);
            }
            // Dimming is a second pass so authored and palette colours fade alike.
            if (_ownerAlpha < 1f)
            {
                for (int i = 0; i < _tinted.Length; i++)
                {
                    if (_tinted[i] == null) continue;
                    var main = _tinted[i].main;
                    main.startColor = Dimmed(main.startColor, _ownerAlpha);
                }
            }
            if (_light != null)
            {
                _light.color = authored ? _authoredLightColour : colour;
                _light.intensity = _lightIntensity * _ownerAlpha;
                _light.enabled = true;
            }
            if (_footprint != null)
            {
                // The override's hue is used with the palette colour's alpha.
                Color edge = _edgeColourOverride.a > 0f
                    ? new Color(_edgeColourOverride.r, _edgeColourOverride.g, _edgeColourOverride.b, colour.a)
                    : colour;
                _footprintColour = Dimmed(edge, _ownerAlpha);
                _footprint.GetPropertyBlock(_block);
                // During a fade-in the footprint colour is written faded.
                _block.SetColor(ColorId, _fadeInSeconds > 0f ? FadedIn(_footprintColour) : _footprintColour);
                _footprint.SetPropertyBlock(_block);
            }
            SetRig(_steamRig, _state.Reacted == ReactedState.Steam);
            SetRig(_plasmaRig, _state.Reacted == ReactedState.Plasma);
            SetRig(_blizzardRig, _state.Reacted == ReactedState.Blizzard);
            SetRig(_confluxRig, _state.Reacted == ReactedState.Conflux);
        }

        private void DimUntinted()
        {
            // Tinted systems are skipped here because Tint dims them.
            if (_ownerAlpha >= 1f) return;
            foreach (var system in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (System.Array.IndexOf(_tinted, system) >= 0) continue;
                var main = system.main;
                main.startColor = Dimmed(main.startColor, _ownerAlpha);
            }
        }

        private static Color Dimmed(Color colour, float alpha)
        {
            // Scales colour and alpha together. Example: (1, 0.5, 0, 1) at 0.5 gives (0.5, 0.25,
            // 0, 0.5).
            return new Color(colour.r * alpha, colour.g * alpha, colour.b * alpha, colour.a * alpha);
        }

        private static Gradient Dimmed(Gradient gradient, float alpha)
        {
            var colours = gradient.colorKeys;
            var alphas = gradient.alphaKeys;
            for (int i = 0; i < colours.Length; i++)
                colours[i].color = new Color(colours[i].color.r * alpha, colours[i].color.g * alpha, colours[i].color.b * alpha);
            for (int i = 0; i < alphas.Length; i++)
                alphas[i].alpha *= alpha;
            var dimmed = new Gradient { mode = gradient.mode };
            dimmed.SetKeys(colours, alphas);
            return dimmed;
        }

        private static ParticleSystem.MinMaxGradient Dimmed(ParticleSystem.MinMaxGradient gradient, float alpha)
        {
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Dimmed(gradient.color, alpha));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Dimmed(gradient.colorMin, alpha), Dimmed(gradient.colorMax, alpha));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Dimmed(gradient.gradientMin, alpha), Dimmed(gradient.gradientMax, alpha));
                default:
                    // The default branch covers the gradient mode and any other mode, restoring
                    // the mode on the result.
                    return new ParticleSystem.MinMaxGradient(Dimmed(gradient.gradient, alpha)) { mode = gradient.mode };
            }
        }

        private Color FadedIn(Color colour)
        {
            float t = Mathf.Clamp01((Time.time - _shownAt) / _fadeInSeconds);
            // Marks the fade-in done once the colour is fully shown.
            if (t >= 1f) _fadedInDone = true;
            return new Color(colour.r, colour.g, colour.b, colour.a * t);
        }

        private void ApplyFadeIn()
        {
            if (_footprint == null)
            {
                // Without a footprint the fade-in finishes on time with nothing to write.
                if (Time.time - _shownAt >= _fadeInSeconds) _fadedInDone = true;
                return;
            }
            _footprint.GetPropertyBlock(_block);
            _block.SetColor(ColorId, FadedIn(_footprintColour));
            _footprint.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Paints the tinted systems in the reaction colour and shows only the matching reaction
        /// rig, activating its ancestors up to root.
        /// </summary>
        public void ShowReacted(Element element, ReactedState reacted, Transform root)
        {
            if (reacted == ReactedState.None) return;
            Color colour = ElementPalette.For(element, reacted);
            foreach (var system in _tinted)
            {
                if (system == null) continue;
                var main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(colour);
            }
            ShowRig(_steamRig, reacted == ReactedState.Steam, root);
            ShowRig(_plasmaRig, reacted == ReactedState.Plasma, root);
            ShowRig(_blizzardRig, reacted == ReactedState.Blizzard, root);
            ShowRig(_confluxRig, reacted == ReactedState.Conflux, root);
        }

        private static void ShowRig(ParticleSystem[] rig, bool on, Transform root)
        {
            if (on)
            {
                foreach (var system in rig)
                {
                    // Walks from each rig system up to root, activating inactive ancestors so the
                    // system can play.
                    for (Transform node = system != null ? system.transform : null;
                         node != null && node != root; node = node.parent)
                        if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
                }
            }
            SetRig(rig, on);
        }

        private static void SetRig(ParticleSystem[] rig, bool on)
        {
            foreach (var system in rig)
            {
                if (system == null) continue;
                if (on)
                {
                    // Plays only when not emitting and stops only when playing, so calling every
                    // frame neither restarts nor clears a rig needlessly.
                    if (!system.isEmitting) system.Play(true);
                }
                else if (system.isPlaying)
                {
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        private void Flare()
        {
            foreach (var system in _tinted)
                if (system != null) system.Emit(FlareBurstCount);
            if (_light != null)
            {
                _light.intensity = _lightIntensity * 2f * _ownerAlpha;
                _light.enabled = true;
            }
            WakeHeldLayers(_tinted);
        }

        private void WakeHeldLayers(ParticleSystem[] systems)
        {
            // Before Show sets up the layer arrays there is nothing to wake.
            if (_layerRestDone == null) return;
            for (int i = 0; i < _heldLayers.Length; i++)
            {
                var layer = _heldLayers[i];
                if (layer == null) continue;
                for (int k = 0; k < systems.Length; k++)
                {
                    // A held layer in the given set loses its rest flag and captured positions, so
                    // HoldLayers picks up its new particles.
                    if (systems[k] != layer) continue;
                    _layerRestDone[i] = false;
                    if (_layerBasePositions != null) _layerBasePositions[i] = null;
                    break;
                }
            }
        }

        private void RefreshOverlapUniforms()
        {
            OverlapStamp now = OverlapNow();
            // Skips the write while the stamp matches what was last written.
            if (!OverlapStamp.NeedsRewrite(_hasOverlapWritten, _overlapWritten, now)) return;
            _footprint.GetPropertyBlock(_block);
            WriteOverlapUniforms();
            _footprint.SetPropertyBlock(_block);
        }

        private OverlapStamp OverlapNow()
        {
            // The stamp holds the third capsule, or the cut when there is no third.
            Capsule third = _hasOverlapThird ? _overlapThird : _overlapCut;
            return new OverlapStamp(_state.Position, _state.OverlapA, _state.OverlapB, third,
                _hasOverlapThird || _hasOverlapCut, _overlapHollow,
                _overlapBox.x, _overlapBox.y, _overlapBox.z, _overlapBox.w);
        }

        private void WriteOverlapUniforms()
        {
            _overlapWritten = OverlapNow();
            _hasOverlapWritten = true;
            // Capsule ends are written relative to the effect's centre, matching the footprint
            // quad centred there.
            Vec2 centre = _state.Position;
            Vec2 a0 = _state.OverlapA.A - centre;
            Vec2 a1 = _state.OverlapA.B - centre;
            Vec2 b0 = _state.OverlapB.A - centre;
            Vec2 b1 = _state.OverlapB.B - centre;
            _block.SetVector(CapsuleAId, new Vector4((float)a0.X, (float)a0.Y, (float)a1.X, (float)a1.Y));
            _block.SetVector(CapsuleBId, new Vector4((float)b0.X, (float)b0.Y, (float)b1.X, (float)b1.Y));
            _block.SetVector(RadiiId, new Vector4((float)_state.OverlapA.Radius, (float)_state.OverlapB.Radius, 0f, 0f));
            _block.SetFloat(HollowBId, _overlapHollow);
            _block.SetVector(BoxAId, _overlapBox);
            _block.SetVector(RimInsetId, new Vector4(_overlapRimInset.x, _overlapRimInset.y, 0f, 0f));
            // Radii.w tells the shader which capsule C means: 2 for a cut, 1 for a third, and 0
            // when neither is set.
            if (_hasOverlapCut && !_hasOverlapThird)
            {
                Vec2 c0 = _overlapCut.A - centre;
                Vec2 c1 = _overlapCut.B - centre;
                _block.SetVector(CapsuleCId, new Vector4((float)c0.X, (float)c0.Y, (float)c1.X, (float)c1.Y));
                _block.SetVector(RadiiId, new Vector4((float)_state.OverlapA.Radius, (float)_state.OverlapB.Radius,
                    (float)_overlapCut.Radius, 2f));
            }
            // A third capsule overrides a cut and also writes the three deepened element colours.
            if (_hasOverlapThird)
            {
                Vec2 t0 = _overlapThird.A - centre;
                Vec2 t1 = _overlapThird.B - centre;
                _block.SetVector(CapsuleCId, new Vector4((float)t0.X, (float)t0.Y, (float)t1.X, (float)t1.Y));
                _block.SetVector(RadiiId, new Vector4((float)_state.OverlapA.Radius, (float)_state.OverlapB.Radius,
                    (float)_overlapThird.Radius, 1f));
                _block.SetColor(ColourAId, ElementPalette.Deepened(ElementPalette.Fire));
                _block.SetColor(ColourBId, ElementPalette.Deepened(ElementPalette.Frost));
                _block.SetColor(ColourCId, ElementPalette.Deepened(ElementPalette.Storm));
            }
        }

        private void Shape()
        {
            // Compared before the shaped values are overwritten, so held layers wake only on a
            // real radius change.
            bool radiusChanged = (float)_state.Radius != _shapedRadius;
            _shapedRadius = (float)_state.Radius;
            _shapedLineHalf = _state.LineHalf;
            _shapedLength = (float)_state.Length;
            Vec2 size = FootprintSize(_state);
            float longest = Mathf.Max((float)size.X, (float)size.Y);
            // Lines shorter than this threshold are treated as points.
            bool line = _state.LineHalf.LengthSquared > SimScalar.FromRaw(4294L);
            bool fitted = Look == EffectLook.ElementView.Line && EffectLook.BodyCarriesArea(_state);
            // Overlap regions stay unrotated; projectiles and beams are turned by Place; other
            // bodies face along their line.
            if (_state.IsOverlapRegion)
                transform.rotation = Quaternion.identity;
            else if (_state.Body != Body.Projectile && _state.Body != Body.Beam)
                transform.rotation = Quaternion.Euler(0f, FootprintYaw(_state.LineHalf), 0f);

            if (_footprint != null)
            {
                bool glow = _state.Body == Body.Burst && EffectLook.GlowMarker(_state.Source);
                float ring = glow ? 0f : _edgeOnly ? (_edgeWidthOverride > 0f ? _edgeWidthOverride : EdgeOnlyRing) : DefaultRing;
                Vec2 drawn = size;
                if (_state.IsOverlapRegion)
                {
                    // Example: ring 0.12 gives a pad of 0.28 per side, so a 4 unit wide region
                    // draws 4.56 wide.
                    float pad = ring * 1.5f + OverlapSoftPadMargin;
                    drawn = new Vec2(SimScalar.FromSingle((float)size.X + 2f * pad),
                        SimScalar.FromSingle((float)size.Y + 2f * pad));
                }
                _footprint.transform.localScale = new Vector3((float)drawn.X, (float)drawn.Y, 1f);
                _footprint.GetPropertyBlock(_block);
                _block.SetVector(SizeId, new Vector4((float)drawn.X, (float)drawn.Y, 0f, 0f));
                _block.SetFloat(ProgressId, _state.Body == Body.Burst ? BurstProgress(_state, _loop.EventWorld.Tick, 0f) : 1f);
                // Line bursts fill differently from round ones.
                _block.SetFloat(FillModeId, _state.Body == Body.Burst && line ? 1f : 0f);
                _block.SetFloat(SoftEdgeId, 1f);
                _block.SetFloat(RingId, ring);
                // Overlap regions fill at half; glow markers and edge-only prefabs have no
                // interior fill.
                _block.SetFloat(FillId, _state.IsOverlapRegion ? 0.5f : glow || _edgeOnly ? 0f : DefaultFill);
                _block.SetFloat(BodyId, glow ? GlowBodyOpacity : 0f);
                _block.SetFloat(FlashId, glow ? BurstProgress(_state, _loop.EventWorld.Tick, 0f) : 0f);
                if (_fadeInSeconds > 0f) _block.SetColor(ColorId, FadedIn(_footprintColour));
                _block.SetFloat(IntersectId, _state.IsOverlapRegion ? 1f : 0f);
                if (_state.IsOverlapRegion) WriteOverlapUniforms();
                _footprint.SetPropertyBlock(_block);
            }

            if (_areaBaseRates == null || _areaBaseRates.Length != _areaEmitters.Length)
                _areaBaseRates = new float[_areaEmitters.Length];
            for (int i = 0; i < _areaEmitters.Length; i++)
            {
                var emitter = _areaEmitters[i];
                if (emitter == null) continue;
                var shape = emitter.shape;
                var emission = emitter.emission;
                // A missing per-emitter rate falls back to _areaEmissionRate.
                float rate = i < _areaRates.Length ? _areaRates[i] : _areaEmissionRate;
                if (_state.Body == Body.Beam)
                {
                    // Beams emit from a thin box along their length, with a rate per unit of
                    // length.
                    shape.scale = new Vector3(0.3f, 0.3f, (float)_state.Length);
                    _areaBaseRates[i] = rate * (float)_state.Length;
                }
                else if (fitted)
                {
                    FitToCapsule(i, emitter, size);
                    _areaBaseRates[i] = rate * (float)size.X * (float)size.Y;
                }
                else
                {
                    UnfitFromCapsule(i, emitter);
                    shape.scale = new Vector3((float)size.X, 0.1f, (float)size.Y);
                    // Rate is per square unit of footprint: 4 per unit over a 6 by 2 footprint
                    // gives 48 per second.
                    _areaBaseRates[i] = rate * (float)size.X * (float)size.Y;
                }
                emission.rateOverTimeMultiplier = _areaBaseRates[i];
            }

            if (_explosion != null)
            {
                var half = SimScalar.Half;
                bool fill = line && EffectLook.FillsBlast(_state);
                // A filled blast scales counts by area; a plain line by length over width, from 1
                // to 4; a point by 1.
                float countScale = fill ? BlastFillMultiplier(size)
                    : line ? Mathf.Clamp((float)size.X / Mathf.Max(0.1f, (float)size.Y), 1f, 4f) : 1f;
                // Reach sets the speed: half the width for a fill, the width for a line, the
                // longest side otherwise.
                float reach = fill ? (float)(size.Y * half) : line ? (float)size.Y : longest;
                var systems = _explosion.GetComponentsInChildren<ParticleSystem>();
                if (_explosionFillCounts == null || _explosionFillCounts.Length != systems.Length)
                    _explosionFillCounts = new int[systems.Length];
                for (int i = 0; i < systems.Length && i < _explosionBaseSpeeds.Length; i++)
                {
                    var main = systems[i].main;
                    main.startSpeed = ExplosionSpeed(_explosionBaseSpeeds[i], main.startLifetime.constantMax, reach);
                    var shape = systems[i].shape;
                    float radius = Mathf.Max(0.01f, shape.radius);
                    var drift = systems[i].velocityOverLifetime;
                    // Drift is switched off during a fill so poured particles rise straight.
                    drift.enabled = _explosionBaseDrift[i] && !fill;
                    var role = fill ? RoleOf(systems[i]) : EruptionRole.Other;
                    float gravity = EruptionGravity(role);
                    main.gravityModifier = float.IsNaN(gravity)
                        ? _explosionBaseGravity[i]
                        : new ParticleSystem.MinMaxCurve(gravity);
                    main.startSize3D = role == EruptionRole.Tongue || _explosionBaseSize3D[i];
                    if (fill)
                    {
                        shape.shapeType = ParticleSystemShapeType.Box;
                        // The fill box is the length minus half the width, the full width across,
                        // and twice the shape radius times the authored height.
                        shape.scale = new Vector3((float)(size.X - size.Y * half),
                            2f * radius * _explosionBaseScales[i].y, (float)size.Y);
                        shape.sphericalDirectionAmount = 1f;
                    }
                    else
                    {
                        // A plain line stretches the authored shape along X by half the length
                        // over the shape radius, never below 1.
                        float stretch = line ? Mathf.Max(1f, (float)(size.X * half) / radius) : 1f;
                        shape.shapeType = _explosionBaseShapes[i];
                        shape.scale = Vector3.Scale(_explosionBaseScales[i], new Vector3(stretch, 1f, 1f));
                        shape.sphericalDirectionAmount = _explosionBaseSpherical[i];
                    }
                    var emission = systems[i].emission;
                    _explosionFillCounts[i] = 0;
                    if (emission.burstCount > 0 && _explosionBaseCounts[i] > 0)
                    {
                        var burst = emission.GetBurst(0);
                        float count = Mathf.Round(_explosionBaseCounts[i] * countScale);
                        // Systems with more than one base particle move their whole count to the
                        // fill; single-particle bursts still fire as bursts.
                        if (fill && _explosionBaseCounts[i] > 1)
                        {
                            // The fill pours these itself, spread over the footprint.
                            _explosionFillCounts[i] = (int)count;
                            count = 0f;
                        }
                        burst.count = count;
                        emission.SetBurst(0, burst);
                    }
                }
                ShapeEruption(systems, fill);
            }

            ShapeToRadius();
            if (radiusChanged) WakeHeldLayers(_radiusSized);
            if (_light != null)
            {
                float beamLength = _state.Body == Body.Beam ? (float)_state.Length : 0f;
                // Light reaches at least the footprint plus 2, and the full beam length for beams.
                _light.range = Mathf.Max(_authoredLightRange, longest + 2f, beamLength);
            }
            if (_beam != null)
            {
                // Beam width is the diameter, at least 0.2.
                _beam.widthMultiplier = Mathf.Max(0.2f, (float)(_state.Radius * SimScalar.Two));
                _beam.GetPropertyBlock(_block);
                _block.SetFloat(LengthId, (float)_state.Length);
                _beam.SetPropertyBlock(_block);
            }
        }

        private void ShapeToRadius()
        {
            // Example: radius 2 on a prefab authored at 1 doubles sizes, ring radii and ring
            // counts.
            float scale = (float)_state.Radius / Mathf.Max(0.01f, _authoredRadius);
            for (int i = 0; i < _radiusSized.Length; i++)
            {
                if (_radiusSized[i] == null) continue;
                var main = _radiusSized[i].main;
                main.startSize = ParticleSizes.Scaled(_authoredSizes[i], scale);
            }
            for (int i = 0; i < _radiusRings.Length; i++)
            {
                if (_radiusRings[i] == null) continue;
                var shape = _radiusRings[i].shape;
                shape.radius = _authoredRingRadii[i] * scale;
                var emission = _radiusRings[i].emission;
                if (emission.burstCount != 0 && _authoredRingCounts[i] > 0)
                {
                    var burst = emission.GetBurst(0);
                    // Ring bursts keep at least one particle.
                    burst.count = Mathf.Max(1f, Mathf.Round(_authoredRingCounts[i] * scale));
                    emission.SetBurst(0, burst);
                }
            }
        }

        private void PrepareGrowth()
        {
            if (_growShard == null)
            {
                // The shard is looked up and its bounds measured once; a prefab without one skips
                // growth.
                _growShard = transform.Find("Shard");
                if (_growShard == null) return;
                _growShardScale = _growShard.localScale;
                _growShardAt = _growShard.localPosition;
                var filter = _growShard.GetComponent<MeshFilter>();
                Bounds bounds = filter != null && filter.sharedMesh != null
                    ? filter.sharedMesh.bounds
                    : new Bounds(Vector3.zero, Vector3.one);
                // Tip and tail are how far the shard reaches in front of and behind the view's
                // origin along Z, after scale and offset.
                _growTip = Mathf.Max(0f, bounds.max.z * _growShardScale.z + _growShardAt.z);
                _growTail = Mathf.Max(0f, -(bounds.min.z * _growShardScale.z + _growShardAt.z));
            }
            _growShard.localScale = _growShardScale;
            _growShard.localPosition = _growShardAt;
            var shardRenderer = _growShard.GetComponent<Renderer>();
            if (shardRenderer != null) shardRenderer.enabled = true;
            // Growth runs only for effects that grow from spawn and have a tail to reveal.
            _growing = EffectLook.GrowsFromSpawn(_state) && _growTail > 0f;
            _spawnAt = transform.position;
            GrowFromSpawn();
        }

        public static float GrownShare(float tip, float tail, float travelled)
        {
            if (tip + tail <= 0f) return 1f;
            // Example: tip 0.5, tail 1.5 and 0.5 travelled give 1.0/2.0 = 0.5; at spawn travelled
            // is -0.4, giving 0.05.
            return Mathf.Clamp01((tip + travelled) / (tip + tail));
        }

        private void GrowFromSpawn()
        {
            if (!_growing || _growShard == null) return;
            // Distance travelled forward from the spawn point, minus the clearance.
            float travelled = Vector3.Dot(transform.position - _spawnAt, transform.forward) - SpawnClearance;
            float share = GrownShare(_growTip, _growTail, travelled);
            // Once fully grown it stops updating.
            if (share >= 1f) _growing = false;
            var shardRenderer = _growShard.GetComponent<Renderer>();
            // Hidden while at most 2% shown.
            if (shardRenderer != null) shardRenderer.enabled = share > 0.02f;
            Vector3 scale = _growShardScale;
            scale.z *= share;
            _growShard.localScale = scale;
            Vector3 at = _growShardAt;
            // Shifts the shard forward by the tip times the share still hidden, so the shortened
            // shard sits toward the front.
            at.z = _growShardAt.z + _growTip * (1f - share);
            _growShard.localPosition = at;
        }

        public Transform GrowingShard { get { return _growing ? _growShard : null; } }

        private void Place()
        {
            // Lances are placed from their owner and aim instead.
            if (_lance && _loop != null) { PlaceLance(); return; }
            bool moving = _state.Body == Body.Zone && _state.Velocity.LengthSquared > SimScalar.Zero;
            bool follows = _state.Body == Body.Burst && PulseRules.FollowsCaster(_state);
            // After the end, without a loop, and for still lines or bursts, the sim position is
            // used as-is. Only moving things are interpolated.
            bool fixedPosition = _ended || _loop == null
                || ((_state.Body == Body.Zone || _state.Body == Body.Burst) && !moving && !follows);
            Vec2 at = fixedPosition ? _state.Position : _loop.Interpolated(_state.Id, _state.Position);
            switch (_state.Body)
            {
                case Body.Projectile:
                {
                    // Homing projectiles on a loop that does not own the simulation get
                    // interpolated facing; others use the sim direction.
                    Vec2 facing = !_ended && !_state.Dead && _loop != null && !_loop.OwnsSimulation
                        && _state.HomingHeading != Vec2.Zero
                        ? _loop.InterpolatedFacing(_state.Id, _state.Direction)
                        : _state.Direction;
                    transform.SetPositionAndRotation(SimSpace.ToWorld(at, ProjectileHeight),
                        ViewMotion.Facing(facing, transform.rotation));
                    return;
                }
                case Body.Beam:
                {
                    // A loop owning the simulation turns beams through its tick turner; others
                    // interpolate facing.
                    Vec2 direction = _ended || _loop == null
                        ? _state.Direction
                        : _loop.OwnsSimulation
                            ? _turn.At(_state.Direction, _loop.EventWorld.Tick, _loop.Alpha)
                            : _loop.InterpolatedFacing(_state.Id, _state.Direction);
                    Vector3 origin = SimSpace.ToWorld(at, BeamHeight);
                    Vector3 axis = SimSpace.ToWorld(direction, 0f);
                    Vector3 end = origin + axis * (float)_state.Length;
                    // The transform sits at the beam's midpoint, facing its direction.
                    transform.SetPositionAndRotation((origin + end) * 0.5f, ViewMotion.Facing(direction, transform.rotation));
                    PlaceBeam(origin, axis, end);
                    return;
                }
                default:
                {
                    Vector3 world = SimSpace.ToWorld(at, GroundHeight);
                    // Only writes when the position changed.
                    if (transform.position != world) transform.position = world;
                    return;
                }
            }
        }

        private void PlaceLance()
        {
            float length = (float)_state.LineHalf.Length;
            // A zero-length lance gets a zero axis.
            Vec2 axis = length > 1e-6f ? _state.LineHalf * SimScalar.FromSingle(1f / length) : Vec2.Zero;
            Vec2 start = _state.Position - _state.LineHalf;
            Vec2 direction = axis;
            if (!_ended && !_state.Dead)
            {
                PlayerState owner = _loop.EventWorld.FindPlayer(_state.OwnerId);
                // A live lance starts at its living owner's interpolated position, and takes the
                // local aim when LanceAim supplies one.
                if (owner != null && owner.Alive) start = _loop.Interpolated(owner.Id, owner.Position);
                if (!LanceAim.TryLocal(_loop, _local, _state, out direction))
                    direction = _loop.OwnsSimulation
                        ? _lanceTurn.At(axis, _loop.EventWorld.Tick, _loop.Alpha)
                        : _loop.InterpolatedFacing(_state.Id, axis);
            }
            LanceStart = start;
            LanceDirection = direction;
            // LineHalf's length is half the lance, so start plus direction times it is the lance's
            // midpoint.
            transform.SetPositionAndRotation(
                SimSpace.ToWorld(start + direction * SimScalar.FromSingle(length), GroundHeight),
                Quaternion.Euler(0f, FootprintYaw(direction), 0f));
        }

        private void PlaceBeam(Vector3 origin, Vector3 axis, Vector3 end)
        {
            float length = Mathf.Max(0.01f, (float)_state.Length);
            // With a loop the spans are read from the event world; without one the last read spans
            // are used.
            IReadOnlyList<BeamSpan> spans = _loop != null ? _beamSpans.Read(_loop.EventWorld, _state) : _beamSpans.Spans;
            if (_beam != null)
            {
                _beamPoints.Clear();
                _beamPoints.Add(origin);
                BeamSpans.EdgePoints(spans, length, BeamEdge, _beamEdges);
                // Points go origin, each span edge, then end, so the gradient can change colour at
                // the span edges.
                for (int i = 0; i < _beamEdges.Count; i++) _beamPoints.Add(origin + axis * _beamEdges[i]);
                _beamPoints.Add(end);
                if (_beam.positionCount != _beamPoints.Count) _beam.positionCount = _beamPoints.Count;
                for (int i = 0; i < _beamPoints.Count; i++) _beam.SetPosition(i, _beamPoints[i]);
                BeamPaint.Fill(_beamGradient, spans, length, ElementPalette.For(_state.Element), BeamColoursFn);
                _beam.colorGradient = _beamGradient;
            }
            PlaceRig(_steamRig, spans, ReactedState.Steam, length);
            PlaceRig(_plasmaRig, spans, ReactedState.Plasma, length);
            PlaceRig(_blizzardRig, spans, ReactedState.Blizzard, length);
            PlaceRig(_confluxRig, spans, ReactedState.Conflux, length);
        }

        public IReadOnlyList<BeamSpan> BeamStretches { get { return _beamSpans.Spans; } }

        private static void BeamColours(in BeamSpan span, out Color start, out Color end)
        {
            // A conflux span braids its two elements; other spans use one colour end to end.
            if (span.State == ReactedState.Conflux)
            {
                ElementPalette.Braid(span.First, span.Second, out start, out end);
                return;
            }
            start = ElementPalette.For(span.State);
            end = start;
        }

        private static void PlaceRig(ParticleSystem[] rig, IReadOnlyList<BeamSpan> spans, ReactedState state, float length)
        {
            bool present = BeamSpans.Longest(spans, state, out BeamSpan longest);
            SetRig(rig, present);
            // The rig sits at the middle of the longest span of its reaction, relative to the beam
            // centre: span 2 to 6 on a 10 unit beam gives -1.
            if (present) PositionRig(rig, (longest.From + longest.To) * 0.5f - length * 0.5f);
        }

        private static void PositionRig(ParticleSystem[] rig, float localZ)
        {
            foreach (var system in rig)
            {
                if (system == null) continue;
                var node = system.transform;
                Vector3 at = node.localPosition;
                at.z = localZ;
                node.localPosition = at;
            }
        }

        /// <summary>
        /// -1 forces the first EscalateBurn to write.
        /// </summary>
        private float _burnShown = -1f;
        /// <summary>
        /// Queued fill emits, in no order; PumpBlastFill removes each when due.
        /// </summary>
        private readonly List<PendingEmit> _fillPending = new List<PendingEmit>();
        [SerializeField] private Renderer[] _legacyGroundParts = System.Array.Empty<Renderer>();
        /// <summary>
        /// -1 makes ShapeGround rebuild, and JoinTrail compares the trail radius with it.
        /// </summary>
        private float _groundRadius = -1f;
        private float _groundLength = -1f;
        private float _groundFadeAt = -1f;
        private float _groundSpread = 1f;
        private readonly List<Vector3> _sparkSpine = new List<Vector3>();
        /// <summary>
        /// Trail points computed this frame, the smoothing buffer passed to TrailStrip, and the
        /// points the ribbon was last built from.
        /// </summary>
        private readonly List<Vector3> _trailPoints = new List<Vector3>();
        private readonly List<Vector3> _trailSmooth = new List<Vector3>();
        private readonly List<Vector3> _trailBuilt = new List<Vector3>();
        /// <summary>
        /// Time at which a pooled view is parked; -1 while not scheduled.
        /// </summary>
        private float _returnAt = -1f;
        [SerializeField] private ParticleSystem[] _tinted = System.Array.Empty<ParticleSystem>();
        [SerializeField] private ParticleSystem[] _areaEmitters = System.Array.Empty<ParticleSystem>();
        [SerializeField] private float _areaEmissionRate = 4f;
        /// <summary>Per-emitter base rates, in _areaEmitters order; an unlisted slot falls back to _areaEmissionRate.</summary>
        [SerializeField] private float[] _areaRates = System.Array.Empty<float>();
        private Color _footprintColour = Color.white;
        /// <summary>
        /// Owner opacity from 0 to 1 that dims colours, light, ground and dome.
        /// </summary>
        private float _ownerAlpha = 1f;
        /// <summary>Per-prefab edge tone; alpha zero uses the element's own footprint colour.</summary>
        [SerializeField] private Color _edgeColourOverride = new Color(0f, 0f, 0f, 0f);
        /// <summary>The radius the prefab was authored at; radius-sized particles scale against it.</summary>
        [SerializeField] private float _authoredRadius = 1f;
        /// <summary>
        /// Systems whose size, pulse and rings follow the radius against _authoredRadius.
        /// </summary>
        [SerializeField] private ParticleSystem[] _radiusSized = System.Array.Empty<ParticleSystem>();
        [SerializeField] private ParticleSystem[] _radiusRings = System.Array.Empty<ParticleSystem>();
        [SerializeField] private Renderer[] _hideOnEnd = System.Array.Empty<Renderer>();
        /// <summary>
        /// Layers whose particles HoldLayers rewrites; the ramp arrays below are indexed the same
        /// way.
        /// </summary>
        [SerializeField] private ParticleSystem[] _heldLayers = System.Array.Empty<ParticleSystem>();
        [SerializeField] private float _spreadSeconds = 0.8f;
        [SerializeField] private float _layerFadeSeconds = 1f;
        [SerializeField] private Color[] _rampedColours = System.Array.Empty<Color>();
        [SerializeField] private float[] _rampedGrowth = System.Array.Empty<float>();
        [SerializeField] private float[] _rampedCreepShare = System.Array.Empty<float>();
        /// <summary>Particle index from which a layer only shows as the ramp climbs; int.MaxValue = never.</summary>
        [SerializeField] private int[] _rampedBonusFrom = System.Array.Empty<int>();
        /// <summary>Peak edge colour at full ramp (alpha 0 = no edge ramp).</summary>
        [SerializeField] private Color _rampedEdgeColour = new Color(0f, 0f, 0f, 0f);
        /// <summary>Edge width lerp endpoint (× the rest ring).</summary>
        [SerializeField] private float _rampedEdgeWidth = 1f;
        /// <summary>Emitters replayed on every few damage ticks while the effect lives.</summary>
        [SerializeField] private ParticleSystem[] _breath = System.Array.Empty<ParticleSystem>();
        /// <summary>
        /// Breath plays at most once every this many hits, at least 1.
        /// </summary>
        [SerializeField] private int _breathEveryHits = 3;
        private float _hotEdgeFadeFrom = -1f;
        /// <summary>Emitters fired at a struck target's feet on each hit.</summary>
        [SerializeField] private ParticleSystem[] _struck = System.Array.Empty<ParticleSystem>();
        [SerializeField] private int[] _struckCounts = System.Array.Empty<int>();
        [SerializeField] private float[] _rampedAreaRateMultipliers = System.Array.Empty<float>();
        /// <summary>
        /// Scratch buffer for held layers; only the first 16 particles of a layer are read.
        /// </summary>
        private readonly ParticleSystem.Particle[] _layerParticles = new ParticleSystem.Particle[16];
        private float _domeEndAt = -1f;
        [SerializeField] private ParticleSystem[] _steamRig = System.Array.Empty<ParticleSystem>();
        [SerializeField] private ParticleSystem[] _plasmaRig = System.Array.Empty<ParticleSystem>();
        [SerializeField] private ParticleSystem[] _blizzardRig = System.Array.Empty<ParticleSystem>();
        [SerializeField] private ParticleSystem[] _confluxRig = System.Array.Empty<ParticleSystem>();
        [SerializeField] private float _lightIntensity = 3f;
        /// <summary>How long the view lingers after its effect ends before it is destroyed or recycled.</summary>
        [SerializeField] private float _lingerSeconds = 1.5f;
        private float[] _layerEndAges = System.Array.Empty<float>();
        /// <summary>
        /// Turners for beam and lance direction when the loop owns the simulation; reset for reused
        /// views.
        /// </summary>
        private readonly TickTurn _turn = new TickTurn();
        private readonly TickTurn _lanceTurn = new TickTurn();
        private readonly Gradient _beamGradient = new Gradient();
        private readonly BeamSpanReader _beamSpans = new BeamSpanReader();
        private readonly List<Vector3> _beamPoints = new List<Vector3>();
        private readonly List<float> _beamEdges = new List<float>();

        /// <summary>
        /// Shader property ids written through material property blocks on the footprint, dome and
        /// beam.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SizeId = Shader.PropertyToID("_Size");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int LengthId = Shader.PropertyToID("_Length");
        private static readonly int FillModeId = Shader.PropertyToID("_FillMode");
        private static readonly int SoftEdgeId = Shader.PropertyToID("_SoftEdge");
        private static readonly int RingId = Shader.PropertyToID("_Ring");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int BodyId = Shader.PropertyToID("_Body");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int IntersectId = Shader.PropertyToID("_Intersect");
        private static readonly int CapsuleAId = Shader.PropertyToID("_CapsuleA");
        private static readonly int CapsuleBId = Shader.PropertyToID("_CapsuleB");
        private static readonly int RadiiId = Shader.PropertyToID("_Radii");
        private static readonly int CapsuleCId = Shader.PropertyToID("_CapsuleC");
        private static readonly int HollowBId = Shader.PropertyToID("_HollowB");
        private static readonly int BoxAId = Shader.PropertyToID("_BoxA");
        private static readonly int RimInsetId = Shader.PropertyToID("_RimInset");
        private static readonly int ColourAId = Shader.PropertyToID("_ColorA");
        private static readonly int ColourBId = Shader.PropertyToID("_ColorB");
        private static readonly int ColourCId = Shader.PropertyToID("_ColorC");
        private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        private static readonly int RippleDir0Id = Shader.PropertyToID("_RippleDir0");
        private static readonly int RippleStart0Id = Shader.PropertyToID("_RippleStart0");
        private static readonly int RippleDir1Id = Shader.PropertyToID("_RippleDir1");
        private static readonly int RippleStart1Id = Shader.PropertyToID("_RippleStart1");
        private static readonly int DomeFadeId = Shader.PropertyToID("_Fade");
        private static readonly int DomeRevealId = Shader.PropertyToID("_Reveal");
        /// <summary>
        /// Cached delegate, so BeamPaint.Fill gets the same instance every call.
        /// </summary>
        private static readonly BeamPaint.Colours BeamColoursFn = BeamColours;

        /// <summary>
        /// Roles from RoleOf that decide each explosion system's fill, gravity and wobble.
        /// </summary>
        public enum EruptionRole
        {
            Other = 0,
            Tongue = 1,
            Fireball = 2,
            Flash = 3,
            Smoke = 4,
            Ember = 5,
        }

        /// <summary>
        /// One queued fill emit: the system, its prepared params, and seconds after _fillStartedAt.
        /// </summary>
        private struct PendingEmit
        {
            public ParticleSystem System;
            public ParticleSystem.EmitParams Params;
            public float Delay;
        }
    }
}
