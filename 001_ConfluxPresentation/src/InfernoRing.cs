using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Inferno's ring: a curtain of fire around the effect's radius, with a burning
    /// floor, rising embers and flame sectors that turn around the circle.
    ///
    /// Everything swells in from a small start when the effect opens, is sized from
    /// the effect's radius in the sim, and fades once the effect has died.
    /// </summary>
    [RequireComponent(typeof(EffectView))]
    public sealed class InfernoRing : MonoBehaviour
    {
        [SerializeField] private EffectView _view;

        [Header("Ring")]
        /// <summary>The curtain mesh, rebuilt for the effect's radius when it opens.</summary>
        [SerializeField] private MeshFilter _curtain;
        [SerializeField] private LavaFloor _floor;
        [SerializeField] private ParticleSystem _embers;
        [SerializeField] private Renderer _haze;

        /// <summary>Where the sectors and the pulse sit, as a share of the radius.</summary>
        public const float RingReach = 1f;

        /// <summary>How far the curtain's tongues lean.</summary>
        public const float Lean = 0.45f;

        /// <summary>
        /// The curtain's height, the width of one tongue, and how the curtain's strip
        /// is divided around the circle and up its height.
        /// </summary>
        public const float CurtainHeight = 1.5f;
        public const float TongueWidth = 0.9f;
        private const int Segments = 96;
        private const int Rows = 3;

        [SerializeField] private ParticleSystem[] _sectors = System.Array.Empty<ParticleSystem>();
        [SerializeField] private float _sectorRate = 12f;
        [SerializeField] private float _turnDegreesPerSecond = 8f;
        [SerializeField] private float _flicker = 0.5f;
        /// <summary>How far the flames lean radially outward, in degrees.</summary>
        [SerializeField] private float _leanDegrees = 14f;
        /// <summary>How long the ring takes to swell to its full size; the floor
        /// follows the same swell.</summary>
        [SerializeField] private float _swellSeconds = 0.35f;

        [Header("Floor and air")]
        [SerializeField] private ParticleSystem[] _sized = System.Array.Empty<ParticleSystem>();
        [SerializeField] private float _emberReach = 0.6f;
        /// <summary>One burst emitted each time a damage tick lands while the ring is
        /// live, sized from the radius.</summary>
        [Header("Pulse")]
        [SerializeField] private ParticleSystem _pulse;
        [SerializeField] private float _pulseDiameter = 2f;
        [SerializeField] private float _pulseSeconds = 0.3f;

        private RingCurtain _band;
        private MeshRenderer _curtainRenderer;
        private MaterialPropertyBlock _block;

        /// <summary>
        /// The curtain's tint and scroll, and its fade-out once the spell has died.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TurnId = Shader.PropertyToID("_Turn");
        private float _fade = 1f;

        /// <summary>Damage ticks already joined to a burst.</summary>
        private int _pulses = -1;

        private float _turn;
        private float _age;
        private bool _opened;

        private void OnEnable()
        {
            if (_haze != null) _haze.enabled = false;
        }

        /// <summary>
        /// Set the ring up for the effect's radius the first time its state is seen:
        /// size and restart the floor and air systems, aim the embers at the radius,
        /// build the curtain and size each sector's emission disc.
        /// </summary>
        private void Open(EffectState state)
        {
            _opened = true;
            _block = new MaterialPropertyBlock();
            // Ticks that landed before the ring opened count as already shown, so opening late
            // does not fire a burst for them.
            _pulses = DamageTicksBy(state, _view.Loop.World.Tick);

            // The floor and air systems are scaled to the radius and restarted with the ring.
            foreach (var system in _sized)
            {
                if (system == null) continue;
                var main = system.main;
                // Scaled from the current start size, so the system is sized once per open and not
                // again.
                main.startSize = ParticleSizes.Scaled(main.startSize, (float)state.Radius);
                system.Play(false);
            }

            if (_embers != null)
            {
                var shape = _embers.shape;
                shape.radius = (float)state.Radius * _emberReach;
            }

            if (_curtain != null)
            {
                _curtainRenderer = _curtain.GetComponent<MeshRenderer>();
                // The curtain stands at nine tenths of the radius.
                var halfWidth = (float)(state.Radius * SimScalar.FromRaw(3865470464L /* 0.9 */));
                _band = new RingCurtain(_curtain, "InfernoCurtain",
                    halfWidth, CurtainHeight, Lean, Segments, Rows, Tongues(halfWidth));
            }

            // Each sector's emission disc spans half the chord between neighbouring
            // sectors on that same circle.
            var angle = (float)(SimScalar.FromRaw(8589934592L /* 2.0 */) * state.Radius
                                * SimScalar.FromRaw(3865470464L /* 0.9 */))
                        * Mathf.Sin(Mathf.PI / Mathf.Max(1, _sectors.Length));
            foreach (var system in _sectors)
            {
                if (system == null) continue;
                var shape = system.shape;
                shape.radius = angle * 0.5f;
            }
        }


        private void Pulse(EffectState state, bool live)
        {
            int ticks = DamageTicksBy(state, _view.Loop.World.Tick);
            // One burst per frame at most, however many ticks landed since the last frame; no
            // bursts fire once the effect is dead.
            if (live && ticks > _pulses && _pulse != null)
            {
                var emit = new ParticleSystem.EmitParams
                {
                    startSize = _pulseDiameter * (float)state.Radius * RingReach,
                    startLifetime = _pulseSeconds,
                };
                _pulse.Emit(emit, 1);
            }
            // Updated even when no burst fires, so a dead or pulse-less ring does not burst for a
            // backlog later.
            _pulses = ticks;

            if (_curtainRenderer != null)
            {
                _curtainRenderer.GetPropertyBlock(_block);
                _block.SetColor(ColorId, new Color(1f, 1f, 1f, _fade));
                // Scroll speed is scaled by the tongue count so the tongues turn at the sectors'
                // angular rate.
                _block.SetFloat(TurnId, -_turnDegreesPerSecond / 360f * Tongues(_band != null ? _band.Radius : 0f));
                _curtainRenderer.SetPropertyBlock(_block);
            }
        }

        /// <summary>Roughly one tongue per <see cref="TongueWidth"/> of ring, at least
        /// eight.</summary>
        private static float Tongues(float radius)
        {
            // Example: a radius of 5 gives 2π·5/0.9 ≈ 34.9, so 35 tongues; a radius of 1 gives 7,
            // raised to 8.
            return Mathf.Max(8f, Mathf.Round(2f * Mathf.PI * radius / TongueWidth));
        }

        /// <summary>How many damage ticks the ring has had by <paramref name="tick"/>.</summary>
        public static int DamageTicksBy(EffectState effect, int tick)
        {
            // A zero interval or a tick before the start gives 0, so this never divides by zero.
            if (effect == null || effect.TickIntervalTicks <= 0 || tick < effect.StartTick) return 0;
            // The start tick itself counts as the first damage tick. For example, an interval of
            // 10 at start+25 gives 3.
            return (tick - effect.StartTick) / effect.TickIntervalTicks + 1;
        }

        private void LateUpdate()
        {
            var state = _view != null ? _view.State : null;
            if (state == null || _view.Loop == null) return;
            // Open waits until the view has a state and a loop, since it reads the world's tick.
            if (!_opened) Open(state);

            _age += Time.deltaTime;
            _turn += _turnDegreesPerSecond * Time.deltaTime;

            bool live = !state.Dead;
            // After death the ring fades out over 0.4 seconds.
            _fade = live ? 1f : Mathf.MoveTowards(_fade, 0f, Time.deltaTime / 0.4f);

            // The swell starts at 15% of full size, not zero.
            var swell = Mathf.Lerp(0.15f, 1f, UltimateStages.Swell(_age, _swellSeconds));
            var centre = SimSpace.ToSim(transform.position);

            if (_floor != null) _floor.Spread = swell;

            Pulse(state, live);
            Curtain(swell);
            Sectors(state, centre, swell, live);
        }



        /// <summary>
        /// The tongues swell with the base, so the panels' inner edges stay on it at
        /// every size and the lick at the far end is what grows.
        /// </summary>
        private void Curtain(float swell)
        {
            _band?.Swell(swell);
        }

        /// <summary>
        /// Each sector's rate follows its own noise, so some stretches of the ring
        /// gutter while others roar past it: steady enough to trust, broken enough
        /// that it does not cycle visibly.
        /// </summary>
        private void Sectors(EffectState state, Vec2 centre, float swell, bool live)
        {
            for (int i = 0; i < _sectors.Length; i++)
            {
                var system = _sectors[i];
                if (system == null) continue;

                var at = SectorAt(centre, (float)state.Radius * swell, i, _sectors.Length, _turn);
                // Normalizing assumes the radius is non-zero; with a zero radius the sector sits
                // at the centre.
                var outward = (at - centre).Normalized();

                system.transform.SetPositionAndRotation(
                    SimSpace.ToWorld(at, transform.position.y),
                    Quaternion.LookRotation(SimSpace.ToWorld(outward, 0f), Vector3.up));

                var emission = system.emission;
                emission.enabled = live;

                float t = Mathf.PerlinNoise(Time.time * 5f, i * 3.1f);
                // With _flicker 0.5, the rate ranges from 75% to 125% of _sectorRate.
                emission.rateOverTimeMultiplier = _sectorRate * (1f - _flicker * 0.5f + _flicker * t);

                // Flames lean outward by the lean angle, spread by 0.12 radians either
                // side of the bend.
                var main = system.main;
                // The bend scales with the outward x component, so sectors facing along z don't
                // lean.
                float bend = -_leanDegrees * Mathf.Deg2Rad * (float)outward.X;
                main.startRotation = new ParticleSystem.MinMaxCurve(bend - 0.12f, bend + 0.12f);
            }
        }

        private void OnDestroy() { _band?.Dispose(); }

        /// <summary>
        /// One sector's place on the circle at the given turn: sectors are spaced
        /// evenly, each half a step past its index.
        /// </summary>
        public static Vec2 SectorAt(Vec2 centre, float radius, int index, int count,
            float turnDegrees)
        {
            // The half-step offset keeps the sectors off the angle-zero axis. For example, with 4
            // sectors and no turn they sit at 45°, 135°, 225° and 315°.
            float angle = (turnDegrees + 360f * (index + 0.5f) / Mathf.Max(1, count)) * Mathf.Deg2Rad;
            return centre + new Vec2(
                SimScalar.FromSingle(Mathf.Cos(angle)),
                SimScalar.FromSingle(Mathf.Sin(angle))) * SimScalar.FromSingle(radius * RingReach);
        }
    }
}
