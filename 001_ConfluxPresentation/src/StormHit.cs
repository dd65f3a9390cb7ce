/*
 * Draws the storm element's visuals from simulation state. StormGroundSparks turns the area of a
 * capsule into a steady rate of short floor arcs at random points inside that capsule. A capsule
 * here is a polyline spine plus a radius. StormLance reads its EffectView each LateUpdate. While
 * the effect lives, it feeds burst progress into its charge particles. Once the effect dies with a
 * Fired reason, it cracks the ground and flashes a jagged bolt for a fixed time, then disables
 * itself. StormOrb scales a ball to the simulated radius and draws coiling windup arcs as the
 * discharge charges. It crackles arcs, bursts particles on bounces and once on death, then fades
 * out.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
    {
    /// <summary>
    /// Spreads floor arcs over a capsule: the spine's XZ polyline widened by a radius. All geometry
    /// ignores height.
    /// </summary>
    public sealed class StormGroundSparks : MonoBehaviour
        {
        /// <summary>
        /// Arcs per second is area × ArcsPerSquareMetre, clamped between MinArcsPerSecond and
        /// MaxArcsPerSecond. EdgeShare shrinks the radius to 79% so arcs land inside the visible
        /// edge. SparkShare is the chance that an arc also throws sparks.
        /// </summary>
        public const float ArcsPerSquareMetre = .13f, CoreWhite = .22f, CoreBoost = 1.08f, MaxArcsPerSecond = 9f,
            SparkShare = .45f, EdgeShare = .79f;
        [SerializeField] ParticleSystem
            _crackle,
            _sparks;
        [SerializeField] Material
            _core,
            _halo;

        /// <summary>
        /// Reused copy of the spine from the latest Play call, read by Fire.
        /// </summary>
        readonly List<Vector3> _spine = new();
        /// <summary>
        /// Fractional arc budget carried across Play calls, so low rates still fire over several
        /// calls.
        /// </summary>
        float _due;

        public const float MinArcsPerSecond = 1.5f;
        /// <summary>
        /// Lerps the glow 22% toward white and brightens it by 1.08. Alpha is then reset to the
        /// glow's alpha times the given alpha.
        /// </summary>
        public static Color CoreColour(float alpha)
            {
            Color colour = Color.Lerp(Lightning.Glow, Color.white, CoreWhite) * CoreBoost;
            colour.a = Lightning.Glow.a * alpha;
            return colour;
            }

        /// <summary>
        /// Counts only arcs actually drawn. Fire can spend budget and still skip an arc.
        /// </summary>
        public int Fired { get; private set; }
        /// <summary>
        /// Capsule area is a band of length × 2r plus one disc of πr². For example, spine length 4
        /// and radius 1 give 8 + 3.14 ≈ 11.14 m².
        /// </summary>
        public static float Area(IReadOnlyList<Vector3> spine, float radius) =>
            SpineLength(spine) * 2f * radius + Mathf.PI * radius * radius;
        /// <summary>
        /// For example, 11.14 × 0.13 ≈ 1.45, which is raised to the 1.5 minimum. A zero area yields
        /// 0, so nothing accumulates.
        /// </summary>
        public static float ArcsPerSecond(float area) => area <= 0f
            ? 0f
            : Mathf.Clamp(area * ArcsPerSquareMetre, MinArcsPerSecond, MaxArcsPerSecond);

        /// <summary>
        /// Adds rate × seconds to the budget and fires one arc per whole unit. At 9 arcs/s and 0.5
        /// s the budget reaches 4.5. It is then capped to 2, so two arcs fire and the budget ends
        /// at 0.
        /// </summary>
        public void Play(IReadOnlyList<Vector3> spine, float radius, float seconds, float alpha)
            {
            // Invalid input returns before touching the budget, which keeps its leftover fraction.
            if (spine == null || spine.Count == 0 || radius <= 0f || seconds <= 0f) return;
            _spine.Clear();
            for (int i = 0; i < spine.Count; i++) _spine.Add(spine[i]);
            _due += ArcsPerSecond(Area(_spine, radius)) * seconds;
            // The cap limits one call to two arcs, however long the gap since the last call.
            _due = Mathf.Min(_due, 2f);
            while (_due >= 1f)
                {
                _due -= 1f;
                Fire(radius, alpha);
                }
            }

        /// <summary>
        /// Drops the leftover fraction so the next Play starts from an empty budget.
        /// </summary>
        public void Rest() => _due = 0f;
        /// <summary>
        /// Swaps both arc materials and both particle renderers' shared materials for
        /// DangerLook.Queued versions at the given queue.
        /// </summary>
        internal void SetRenderQueue(int queue)
            {
            _core = DangerLook.Queued(_core, queue);
            _halo = DangerLook.Queued(_halo, queue);
            SetParticleQueue(_crackle, queue);
            SetParticleQueue(_sparks, queue);
            }

        static void SetParticleQueue(ParticleSystem system, int queue)
            {
            if (system != null && system.TryGetComponent(out ParticleSystemRenderer renderer))
                renderer.sharedMaterial = DangerLook.Queued(renderer.sharedMaterial, queue);
            }

        /// <summary>
        /// The arc length scales with the radius, clamped to 0.55–1.1 m, then jittered by 0.7–1.25.
        /// For example, radius 2 gives 0.96 m before jitter.
        /// </summary>
        void Fire(float radius, float alpha)
            {
            Vector3 point = Sample(_spine, radius, Random.value, Random.value, Random.value);
            float length = Random.Range(.7f, 1.25f) * Mathf.Clamp(radius * .48f, .55f, 1.1f);
            float angle = Random.value * Mathf.PI * 2f;
            Vector3 delta = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * length;
            Vector3 end = point + delta;
            // If the far end leaves the capsule, it tries the opposite direction first. Then it
            // halves toward the start up to three times.
            if (!Inside(_spine, radius, end)) end = point - delta;
            for (int i = 0; i < 3 && !Inside(_spine, radius, end); i++) end = Vector3.Lerp(point, end, .5f);
            // Still outside means no arc is drawn and Fired does not grow. The budget unit is
            // spent anyway.
            if (!Inside(_spine, radius, end)) return;
            // Both ends are lifted 3.5 cm above the spine's height.
            point.y += .035f;
            end.y += .035f;
            Color colour = CoreColour(alpha);
            ArcHopView.Floor(_core, _halo, point, end, colour);
            Fired++;
            if (_crackle != null)
                {
                if (!_crackle.isPlaying) _crackle.Play(false);
                // One crackle particle sits at the arc's midpoint. Its size is 35–55% of the arc
                // length, with alpha at 58% of the given alpha.
                _crackle.Emit(
                    new ParticleSystem.EmitParams
                        {
                        position = (point + end) * .5f + Vector3.up * .02f,
                        startSize = Vector3.Distance(point, end) * Random.Range(.35f, .55f),
                        startColor = new Color(colour.r, colour.g, colour.b, alpha * .58f),
                        applyShapeToPosition = false,
                        }, 1);
                }
            // Sparks follow only when the roll is under SparkShare, about 45% of arcs.
            if (_sparks == null || Random.value >= SparkShare) return;
            if (!_sparks.isPlaying) _sparks.Play(false);
            Vector3 source = Random.value < .5f ? point : end;
            // The integer overload excludes its maximum, so each arc emits 2 or 3 sparks.
            int count = Random.Range(2, 4);
            for (int i = 0; i < count; i++)
                {
                // Each spark drifts sideways up to 0.4 and rises at 0.8–1.55.
                Vector2 side = Random.insideUnitCircle * .4f;
                _sparks.Emit(
                    new ParticleSystem.EmitParams
                        {
                        position = source,
                        velocity = new Vector3(side.x, Random.Range(.8f, 1.55f), side.y),
                        startColor = new Color(colour.r, colour.g, colour.b, alpha * .58f),
                        applyShapeToPosition = false,
                        }, 1);
                }
            }

        /// <summary>
        /// u, v and w are expected in 0–1. Requires at least one spine point. u picks the band or a
        /// cap in proportion to their areas. v picks a distance along the spine, or which end's
        /// cap. w picks the offset across the band, or the distance from the cap centre.
        /// </summary>
        public static Vector3 Sample(IReadOnlyList<Vector3> spine, float radius, float u, float v, float w)
            {
            float length = SpineLength(spine);
            float band = length * 2f * radius;
            float disc = Mathf.PI * radius * radius;
            float edge = radius * EdgeShare;
            // With length 4 and radius 1, the band wins when u < 8 / 11.14 ≈ 0.72. A single point
            // or zero length gives band 0, so this branch is skipped.
            if (u * (band + disc) < band)
                {
                float distance = v * length;
                for (int i = 1; i < spine.Count; i++)
                    {
                    Vector3 a = spine[i - 1], b = spine[i];
                    float part = Flat(b - a).magnitude;
                    // Walks segments, subtracting their lengths until the distance fits. The last
                    // segment takes any remainder, and the clamp below keeps it on that segment.
                    if (distance > part && i < spine.Count - 1)
                        {
                        distance -= part;
                        continue;
                        }
                    // A zero-length segment falls back to the x axis, so the across direction
                    // stays defined.
                    Vector3 direction = part > 1e-5f ? Flat(b - a) / part : Vector3.right;
                    Vector3 across = new Vector3(-direction.z, 0f, direction.x);
                    return Vector3.Lerp(a, b, part > 1e-5f ? Mathf.Clamp01(distance / part) : 0f) +
                        across * ((w * 2f - 1f) * edge);
                    }
                }
            // Caps use a full disc of the shrunk radius around the first point when v < 0.5,
            // otherwise around the last point.
            Vector3 centre = spine[v < .5f || spine.Count == 1 ? 0 : spine.Count - 1];
            // Taking the square root of w spreads points evenly over the disc's area rather than
            // bunching them at the centre.
            float distanceFromCentre = edge * Mathf.Sqrt(w);
            float ring01 = v < .5f ? v * 2f : v * 2f - 1f;
            float angle = ring01 * Mathf.PI * 2f;
            return centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distanceFromCentre;
            }

        /// <summary>
        /// True when the point's XZ distance to the nearest spine segment is within the shrunk
        /// radius. An empty spine never matches, because nearest stays at MaxValue.
        /// </summary>
        public static bool Inside(IReadOnlyList<Vector3> spine, float radius, Vector3 point)
            {
            float edge = radius * EdgeShare, nearest = float.MaxValue;
            if (spine.Count == 1) return Flat(point - spine[0]).magnitude <= edge;
            for (int i = 1; i < spine.Count; i++)
                {
                Vector3 a = Flat(spine[i - 1]), delta = Flat(spine[i]) - a, p = Flat(point);
                // Projects the point onto the segment, clamped to its ends. A degenerate segment
                // measures to its start.
                float time = delta.sqrMagnitude > 1e-8f
                    ? Mathf.Clamp01(Vector3.Dot(p - a, delta) / delta.sqrMagnitude)
                    : 0f;
                nearest = Mathf.Min(nearest, (p - (a + delta * time)).magnitude);
                }
            return nearest <= edge;
            }

        /// <summary>
        /// Sums XZ segment lengths; it is 0 for fewer than two points.
        /// </summary>
        static float SpineLength(IReadOnlyList<Vector3> spine)
            {
            float length = 0f;
            for (int i = 1; i < spine.Count; i++) length += Flat(spine[i] - spine[i - 1]).magnitude;
            return length;
            }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);
        }

    /// <summary>
    /// Execution order 100 runs this LateUpdate after scripts at the default order.
    /// </summary>
    [RequireComponent(typeof(EffectView)), DefaultExecutionOrder(100)]
    public sealed class StormLance : MonoBehaviour
        {
        [SerializeField] EffectView _view;
        [SerializeField] Material _core, _halo;
        [SerializeField] Transform _hand;
        [SerializeField] ParticleSystem[] _gather = System.Array.Empty<ParticleSystem>();
        [SerializeField] float[] _gatherRates = System.Array.Empty<float>();
        [SerializeField] ParticleSystem _glow;
        [SerializeField] ParticleSystem[] _crack = System.Array.Empty<ParticleSystem>();
        [SerializeField] float _crackWidth = 1.6f;
        /// <summary>
        /// Height is the world y of the lance line. HandReach places the hand this far from the
        /// start toward the end.
        /// </summary>
        const float Height = 1.05f, HandReach = 1.5f;
        [SerializeField] float _width = .42f;
        [SerializeField] float _boltSeconds = .42f;
        BoltLines _spear, _second;
        /// <summary>
        /// _firedFor stays at -1 until the first dead frame, then counts seconds since firing.
        /// _nextJag is the _firedFor time of the next re-jag.
        /// </summary>
        float _firedFor = -1f, _nextJag;

        void Awake()
            {
            if (_view == null) _view = GetComponent<EffectView>();
            // Two bolts share each jag: the spear with a halo, and a thinner second line without
            // one.
            _spear = new BoltLines(transform, _core, _halo, 17, 3, 9);
            _second = new BoltLines(transform, _core, null, 17, 0, 5);
            _spear.Taper(false);
            _second.Taper(false);
            }

        void LateUpdate()
            {
            // Opacity follows the owner every frame, even before state exists.
            _spear.SetOpacity(_view.OwnerAlpha);
            _second.SetOpacity(_view.OwnerAlpha);
            EffectState state = _view.State;
            if (state == null || _view.Loop == null) return;
            Vec2 sg = _view.LanceStart;
            float half = (float)state.LineHalf.Length;
            Vec2 dir = _view.LanceDirection;
            // The lance spans twice LineHalf from its start. For example, LineHalf 3 puts the end
            // 6 sim units along the direction, both at Height.
            Vector3 start = SimSpace.ToWorld(sg, Height), end = SimSpace.ToWorld(sg + dir * SimScalar.FromSingle(half * 2),
                Height);
            if (_hand != null)
                _hand.position = start + (end - start).normalized * HandReach;

            // While alive, only the charge visuals run. The hand above still tracks the line.
            if (!state.Dead)
                {
                Charge(EffectView.BurstProgress(state, _view.Loop.FriendlyTick));
                return;
                }
            // Runs once, on the first dead frame. Ends other than Fired disable the component
            // without showing a bolt.
            if (_firedFor < 0f)
                {
                _firedFor = 0f;
                StopGathering();
                if (state.EndReason == EndReason.Fired)
                    {
                    Crack(Vector3.Distance(start, end));
                    Jag(start, end);
                    }
                else
                    {
                    enabled = false;
                    return;
                    }
                }
            else _firedFor += Time.deltaTime;
            // Also runs on the first dead frame, with _firedFor at 0.
            Strike(start, end, state);
            }

        /// <summary>
        /// Gather rates use progress squared. At progress 0.5, the multiplier is 0.3 + 1.1 × 0.25 =
        /// 0.575, so the fallback top rate of 20 gives 11.5/s. Glow size grows linearly from 0.3 to
        /// 1.3.
        /// </summary>
        void Charge(float progress)
            {
            for (int i = 0; i < _gather.Length; i++)
                {
                if (_gather[i] == null) continue;
                ParticleSystem.EmissionModule emission = _gather[i].emission;
                float top = i < _gatherRates.Length ? _gatherRates[i] : 20f;
                emission.rateOverTimeMultiplier = top * Mathf.Lerp(.3f, 1.4f, progress * progress);
                }
            if (_glow != null)
                {
                ParticleSystem.MainModule main = _glow.main;
                main.startSizeMultiplier = Mathf.Lerp(.3f, 1.3f, progress);
                }
            }

        /// <summary>
        /// Gather particles stop emitting but finish their lives. The glow is cleared at once.
        /// </summary>
        void StopGathering()
            {
            foreach (ParticleSystem p in _gather)
                if (p != null) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (_glow != null) _glow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

        void Strike(Vector3 from, Vector3 to, EffectState state)
            {
            // Normalised bolt time. At 1 the bolts hide and the component disables itself.
            float time = _firedFor / _boltSeconds;
            if (time >= 1f)
                {
                _spear.Hide();
                _second.Hide();
                enabled = false;
                return;
                }
            // Re-jags every 0.07 s. _nextJag starts at 0, so the first Strike re-jags again
            // straight after Crack's jag.
            if (_firedFor >= _nextJag)
                {
                Jag(from, to);
                _nextJag += .07f;
                }
            Color colour = state.Reacted != ReactedState.None ? ElementPalette.For(state.Reacted) : Lightning.Glow;
            // A single dim beat at 0.35 alpha between 0.05 and 0.08 s after firing.
            float flicker = _firedFor < .05f ? 1f : _firedFor < .08f ? .35f : 1f;
            // Fading starts at 30% of the bolt time. Width shrinks from 1.15× to 0.55×. For
            // example, _boltSeconds 0.42 at 0.21 s gives 0.42 × 0.85 ≈ 0.36.
            Color spear = Lightning.Fading(colour, Mathf.InverseLerp(.3f, 1f, time));
            spear.a *= flicker;
            _spear.Show(_width * Mathf.Lerp(1.15f, .55f, time), spear, true);
            Color white = spear;
            white.a *= .6f;
            _second.Show(_width * .5f, white, false);
            }

        void Jag(Vector3 from, Vector3 to)
            {
            _spear.Jag(from, to, .45f, 2.2f, false, 0f, default);
            _second.Jag(from, to, .7f, 0f, false, 0f, default);
            }

        /// <summary>
        /// Stretches each crack particle along the lance: length plus half the crack width, by the
        /// crack width. It then plays each one with its children.
        /// </summary>
        void Crack(float length)
            {
            foreach (ParticleSystem c in _crack)
                {
                if (c == null) continue;
                ParticleSystem.MainModule main = c.main;
                main.startSizeX = length + _crackWidth * .5f;
                main.startSizeY = _crackWidth;
                main.startSizeZ = 1f;
                c.Play(true);
                }
            }
        }

    /// <summary>
    /// Same execution order as StormLance, so it reads EffectView after default-order scripts.
    /// </summary>
    [RequireComponent(typeof(EffectView)), DefaultExecutionOrder(100)]
    public sealed class StormOrb : MonoBehaviour
        {
        [SerializeField] EffectView _view;
        [SerializeField] Material _core, _halo;
        [SerializeField] Transform _ball;
        [SerializeField] int _arcs = 3;
        [SerializeField] float _arcWidth = .08f;
        [SerializeField] float _arcReach = 1.3f;
        [SerializeField] float _arcBeat = .05f;
        [SerializeField] float _jitter;
        [SerializeField] ParticleSystem[] _burst = System.Array.Empty<ParticleSystem>();
        [SerializeField] int[] _burstCounts = System.Array.Empty<int>();
        /// <summary>
        /// Sim radius at which the ball keeps its authored scale of 1.
        /// </summary>
        [SerializeField] float _authoredRadius = 3f;
        public const float BallHeight = 1f;
        /// <summary>
        /// FloorStrikeShare is the base chance that a crackle arc hits the floor instead of the
        /// air.
        /// </summary>
        public const float FloorStrikeShare = .45f, FloorStrikeFrom = .6f, FloorStrikeTo = 1f;
        public const float CoreScale = 2f, CoreRadius = .35f;
        /// <summary>
        /// Scales for the core and the outer glow, driven by charge squared and by flash.
        /// </summary>
        public const float ChargeSwell = .75f, FlashSwell = 1f, GlowChargeSwell = .6f, GlowFlashSwell = .8f;
        public const float ChargeArcReach = .4f, ChargeFloorShare = .2f;
        /// <summary>
        /// Reused buffers so the windup draws without allocating each frame.
        /// </summary>
        readonly Vector3[] _windupPoints = new Vector3[WindupPoints];
        readonly GradientColorKey[] _windupColors = new GradientColorKey[2];
        readonly GradientAlphaKey[] _windupAlpha = new GradientAlphaKey[2];
        const int WindupArcs = 5, WindupPoints = 13;
        [SerializeField] Transform _coreGlow, _glow;
        LineRenderer[] _windupArcs, _windupGlows;
        Gradient _windupGradient;
        float _scale = 1f;

        BoltLines[] _lines;
        /// <summary>
        /// Per-arc timers, brightness, and end offsets from the ball. The offsets let an arc follow
        /// a moving ball between re-jags.
        /// </summary>
        float[] _clocks, _strength;
        Vector3[] _ends;
        Vec2 _lastVelocity;
        /// <summary>
        /// _seen marks _lastVelocity as valid. _fizzled makes the death burst happen only once.
        /// </summary>
        bool _seen, _fizzled;
        float _charge, _flash;
        float _deadFor, _jitterClock;

        public float Charge => _charge;
        public float Flash => _flash;
        /// <summary>
        /// For example, full charge with no flash gives 1 + 0.75 = 1.75.
        /// </summary>
        public float CoreSwell => 1f + ChargeSwell * _charge * _charge + FlashSwell * _flash;
        public Vector3 Centre => transform.position + Vector3.up * (BallHeight * _scale);

        void Awake() => Initialize();

        /// <summary>
        /// Runs once, on the first call. The arrays keep the _arcs count from that moment.
        /// </summary>
        void Initialize()
            {
            if (_lines != null) return;
            if (_view == null) _view = GetComponent<EffectView>();
            _lines = new BoltLines[_arcs];
            _clocks = new float[_arcs];
            _strength = new float[_arcs];
            _ends = new Vector3[_arcs];
            for (int i = 0; i < _arcs; i++)
                {
                _lines[i] = new BoltLines(transform, _core, null, 9, 1, 5);
                // Staggers the arc clocks so arcs re-jag at different moments. For example, 3 arcs
                // with a 0.05 beat start at 0, -0.017 and -0.033.
                _clocks[i] = -i * _arcBeat / Mathf.Max(1, _arcs);
                }
            }

        /// <summary>
        /// Returns a pooled orb to its first-frame state. Swell with zeroed charge restores the
        /// glows to scale 1.
        /// </summary>
        internal void ResetForReuse()
            {
            Initialize();
            enabled = true;
            _seen = _fizzled = false;
            _lastVelocity = default;
            _deadFor = _jitterClock = 0f;
            _scale = 1f;
            _charge = _flash = 0f;
            Swell();
            HideWindup();
            for (int i = 0; i < _arcs; i++)
                {
                _clocks[i] = -i * _arcBeat / Mathf.Max(1, _arcs);
                _strength[i] = 0f;
                _ends[i] = default;
                _lines[i].ResetForReuse();
                }
            }

        /// <summary>
        /// Draws a thin arc from the ball centre to the given point while the effect lives.
        /// </summary>
        public void ArcTo(Vector3 chest)
            {
            if (_core == null || _view.State == null || _view.State.Dead) return;
            ArcHopView.Thin(_core, _halo, Centre, chest, Colour(_view.State));
            }

        void LateUpdate()
            {
            EffectState state = _view.State;
            if (state == null || _core == null)
                {
                HideWindup();
                return;
                }
            // On death it bursts once, fades the arcs over 0.1 s, then hides them and disables
            // itself.
            if (state.Dead)
                {
                HideWindup();
                if (!_fizzled)
                    {
                    _fizzled = true;
                    Burst(Centre);
                    }
                _deadFor += Time.deltaTime;
                for (int i = 0; i < _arcs; i++)
                    if (_deadFor > .1f) _lines[i].Hide();
                    else _lines[i].Show(_arcWidth, Lightning.Fading(Colour(state), _deadFor / .1f), true);
                if (_deadFor > .1f) enabled = false;
                return;
                }
            // Size comes first so _scale is current for the windup, the jitter and the crackle.
            Size(state);
            Charging(state);
            Bounced(state);
            Jitter();
            Crackle(state);
            }

        void Size(EffectState state)
            {
            // For example, radius 1.5 with authored radius 3 gives scale 0.5. The scale never
            // drops below 0.05.
            _scale = _authoredRadius > 0f ? Mathf.Max(.05f, (float)state.Radius / _authoredRadius) : 1f;
            if (_ball == null) return;
            _ball.localScale = Vector3.one * _scale;
            // With jitter on, Jitter places the ball instead.
            if (_jitter <= 0f)
                _ball.localPosition = new Vector3(0f, BallHeight * _scale, 0f);
            }

        void Charging(EffectState state)
            {
            GameLoop loop = _view.Loop;
            // Charge and flash come from the event world at the friendly tick. Flash is scaled by
            // the player's flash preference. Both are 0 without a loop.
            _charge = loop != null ? EffectLook.DischargeCharge01(loop.EventWorld, state, loop.FriendlyTick) : 0f;
            _flash = loop != null
                ? EffectLook.DischargeFlash01(loop.EventWorld, state, loop.FriendlyTick) * Preferences.FlashScale
                : 0f;
            Swell();
            DrawWindup(state);
            }

        void HideWindup()
            {
            if (_windupArcs == null) return;
            for (int i = 0; i < WindupArcs; i++)
                {
                _windupArcs[i].enabled = _windupGlows[i].enabled = false;
                }
            }

        /// <summary>
        /// Lines are created lazily on the first positive charge. Each arc coils from near the
        /// radius toward the core and rises as charge grows.
        /// </summary>
        void DrawWindup(EffectState state)
            {
            if (_charge <= 0f)
                {
                HideWindup();
                return;
                }
            if (_windupArcs == null)
                {
                _windupArcs = new LineRenderer[WindupArcs];
                _windupGlows = new LineRenderer[WindupArcs];
                _windupGradient = new Gradient();
                for (int i = 0; i < WindupArcs; i++)
                    {
                    _windupArcs[i] = Lightning.Line(transform, "Windup arc", _core, WindupPoints);
                    _windupGlows[i] = Lightning.Line(transform, "Windup glow", _halo != null ? _halo : _core, WindupPoints);
                    }
                }
            Color colour = Colour(state);
            float heat = Mathf.SmoothStep(0f, 1f, _charge);
            float radius = (float)state.Radius;
            Vector3 basePosition = transform.position;
            for (int arc = 0; arc < WindupArcs; arc++)
                {
                // Later arcs start later. For example, at charge 0.5, arc 4 gets 0.675 − 0.34 =
                // 0.335.
                float progress = Mathf.Clamp01(_charge * 1.35f - arc * .085f);
                // Fully visible once progress reaches 1/9. Heat then lifts the arcs from 70% to
                // full.
                float visible = Mathf.SmoothStep(0f, 1f, progress * 9f) * Mathf.Lerp(.7f, 1f, heat) * _view.OwnerAlpha;
                float angle = arc * Mathf.PI * 2f / WindupArcs + _charge * 2.1f;
                for (int i = 0; i < WindupPoints; i++)
                    {
                    float u = i / (WindupPoints - 1f);
                    float coil = progress * Mathf.Lerp(.57f, 1f, u);
                    // Arcs start at 0.82, 0.87 or 0.92 of the radius, cycling with arc % 3.
                    float at = Mathf.Lerp(radius * (.82f + .05f * (arc % 3)), CoreRadius * _scale, coil);
                    float around = angle + (u - 1f) * Mathf.Lerp(.42f, .95f, progress);
                    // Sin(uπ) pins the tremor to zero at both ends. Floor(charge × 17) changes the
                    // pattern in discrete steps as charge rises.
                    float tremor = Mathf.Sin(i * 12.1f + arc * 5.7f + Mathf.Floor(_charge * 17f) * 2.4f) *
                        Mathf.Sin(u * Mathf.PI) * .18f * _scale;
                    float height = Mathf.Lerp(.12f, 1f * _scale, coil) + tremor;
                    _windupPoints[i] = basePosition + new Vector3(Mathf.Cos(around) * (at + tremor), height,
                        Mathf.Sin(around) * (at + tremor));
                    }
                // A wide, dim glow sits under a thinner arc whose head whitens with heat.
                PaintWindup(_windupGlows[arc], colour, colour, .21f * _scale, visible * .49f);
                PaintWindup(_windupArcs[arc], colour, Color.Lerp(colour, Lightning.Core, .62f + .38f * heat),
                    Mathf.Lerp(.045f, .095f, heat) * _scale, visible);
                }
            }

        /// <summary>
        /// Alpha runs from 0 at the tail to the given alpha at the head. The line is disabled when
        /// that alpha is 0.
        /// </summary>
        void PaintWindup(LineRenderer line, Color tail, Color head, float width, float alpha)
            {
            _windupColors[0] = new GradientColorKey(tail, 0f);
            _windupColors[1] = new GradientColorKey(head, 1f);
            _windupAlpha[0] = new GradientAlphaKey(0f, 0f);
            _windupAlpha[1] = new GradientAlphaKey(alpha, 1f);
            _windupGradient.SetKeys(_windupColors, _windupAlpha);
            line.colorGradient = _windupGradient;
            line.widthMultiplier = width;
            line.SetPositions(_windupPoints);
            line.enabled = alpha > 0f;
            }

        /// <summary>
        /// The outer glow swells less than the core: 1 + 0.6c² + 0.8f.
        /// </summary>
        void Swell()
            {
            if (_coreGlow != null) _coreGlow.localScale = Vector3.one * CoreSwell;
            if (_glow != null) _glow.localScale = Vector3.one * (1f + GlowChargeSwell * _charge * _charge + GlowFlashSwell * _flash);
            }

        void Bounced(EffectState state)
            {
            Vec2 velocity = state.Velocity;
            // Bursts when the new velocity's projection onto the last one falls below a fixed
            // fraction of the last squared speed, and the new velocity is nonzero. A zero last
            // velocity never triggers a burst, because 0 < 0 is false.
            if (_seen && Vec2.Dot(velocity, _lastVelocity) < _lastVelocity.LengthSquared *
                SimScalar.FromRaw(unchecked((long)0xFAE147AE)) && velocity.LengthSquared > SimScalar.Zero)
                Burst(Centre);
            _lastVelocity = velocity;
            _seen = true;
            }

        /// <summary>
        /// Every 0.03 s, it re-places the ball at a random point within jitter × scale of its rest
        /// height.
        /// </summary>
        void Jitter()
            {
            if (_ball == null || _jitter <= 0f) return;
            _jitterClock -= Time.deltaTime;
            if (_jitterClock > 0f) return;
            _jitterClock = .03f;
            _ball.localPosition = new Vector3(0f, BallHeight * _scale, 0f) + UnityEngine.Random.insideUnitSphere * (_jitter * _scale);
            }

        void Crackle(EffectState state)
            {
            Vector3 from = _ball != null ? _ball.position : Centre;
            Color colour = Colour(state);
            // Charge is squared here. Beats shorten to 60% at full charge, and the floor chance
            // falls from 0.45 to 0.09.
            float charge = _charge * _charge;
            float beat = _arcBeat * Mathf.Lerp(1f, .6f, charge);
            for (int i = 0; i < _arcs; i++)
                {
                _clocks[i] += Time.deltaTime;
                if (_clocks[i] >= beat)
                    {
                    _clocks[i] = 0f;
                    Vector3 to;
                    if (UnityEngine.Random.value < FloorStrikeShare * Mathf.Lerp(1f, ChargeFloorShare, charge))
                        {
                        float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                        // Floor hits land 60–100% of the radius from the orb's base, 5 cm up.
                        float at = (float)state.Radius * UnityEngine.Random.Range(.6f, 1f);
                        to = transform.position + new Vector3(Mathf.Cos(angle) * at, .05f, Mathf.Sin(angle) * at);
                        }
                    else
                        {
                        // Air arcs reach up to _arcReach × scale, shrinking to 40% of that at full
                        // charge.
                        float reach = _arcReach * _scale * Mathf.Lerp(1f, ChargeArcReach, charge);
                        to = from + UnityEngine.Random.onUnitSphere * (reach * UnityEngine.Random.Range(.6f, 1f));
                        }
                    _ends[i] = to - from;
                    // Random brightness of 0.5–1 is pulled toward full as charge rises.
                    _strength[i] = Mathf.Lerp(UnityEngine.Random.Range(.5f, 1f), 1f, charge);
                    _lines[i].Jag(from, to, Vector3.Distance(from, to) * .22f, Vector3.Distance(from, to) * ChargeArcReach,
                        false, 0f, default);
                    }
                else
                    _lines[i].Follow(from, from + _ends[i], default);
                // Charge and flash push the colour toward the white core. Flash also widens the
                // arc by up to 60%.
                Color hot = Color.Lerp(colour, Lightning.Core, .5f * charge + .6f * _flash);
                hot.a = colour.a * _strength[i];
                _lines[i].Show(_arcWidth * (1f + .3f * charge + .6f * _flash), hot, true);
                }
            }

        void Burst(Vector3 at)
            {
            for (int i = 0; i < _burst.Length; i++)
                {
                if (_burst[i] == null) continue;
                // Emits 12 particles for systems without a count entry. The shape module spreads
                // them around the given point.
                int count = i < _burstCounts.Length ? _burstCounts[i] : 12;
                if (!_burst[i].isPlaying) _burst[i].Play(false);
                _burst[i].Emit(new ParticleSystem.EmitParams {position = at, applyShapeToPosition = true}, count);
                }
            }

        /// <summary>
        /// The reacted element's colour, or plain lightning glow, times the owner's alpha.
        /// </summary>
        Color Colour(EffectState state)
            {
            Color colour = state.Reacted != ReactedState.None ? ElementPalette.For(state.Reacted) : Lightning.Glow;
            colour.a *= _view.OwnerAlpha;
            return colour;
            }
        }
    }
