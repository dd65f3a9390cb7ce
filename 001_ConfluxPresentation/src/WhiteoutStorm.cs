using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Whiteout: snow wall + per-wave floor drifts. The shared tile takes the
    /// snowflakes themselves, so the one canvas behind the wall carries weather everywhere.</summary>
    [RequireComponent(typeof(EffectView))]
    public sealed class WhiteoutStorm : MonoBehaviour
    {
        // A wave lifts the floor one re-tintable dusting; the newest wave is shown spreading
        // until it has run long enough to count as settled.
        public readonly struct Floor
        {
            public readonly float Settled;  // added coverage per settled layer
            public readonly float WaveAge;  // seconds of the fresh wave's spread; < 0 when none
            public Floor(float settled, float waveAge)
            { Settled = settled; WaveAge = waveAge; }
        }

        public static int WavesBy(EffectState effect, int tick, int everyTicks)
        {
            int ticks = InfernoRing.DamageTicksBy(effect, tick);
            // Waves are counted in damage ticks, not raw ticks: a new wave opens on the first
            // damage tick of each group of everyTicks. With everyTicks 3, damage ticks 1 to 3 give
            // wave 1 and tick 4 gives wave 2. Zero or fewer damage ticks gives no wave, and
            // everyTicks below 1 is treated as 1.
            return ticks <= 0 ? 0 : (ticks - 1) / Mathf.Max(1, everyTicks) + 1;
        }

        /// <summary>Settled drifts + the landing wave at a tick: earlier waves have settled
        /// and only the newest is still spreading.</summary>
        public static Floor FloorAt(EffectState effect, int tick, float alpha,
            int everyTicks, float waveSeconds, float layer, float max)
        {
            int waves = WavesBy(effect, tick, everyTicks);
            if (waves <= 0) return new Floor(0f, -1f);
            // The sim's own cast tick, not the presentation's guess.
            int cast = effect.StartTick + (waves - 1) * Mathf.Max(1, everyTicks) * effect.TickIntervalTicks;
            // Alpha is the fraction into the current tick and is clamped to 0..1. Its seconds are
            // added to the whole ticks since the wave's cast tick, so the spread advances smoothly
            // between sim ticks.
            float age = (tick - cast + Mathf.Clamp01(alpha)) * (float)Tuning.TickSeconds;
            // A wave counts as fresh for 1.6 spreads, so with a 0.6 s spread it stays fresh until
            // 0.96 s. For that time its layer is left out of Settled and shown only as the
            // spreading wave.
            bool still = age < SettleRuns * waveSeconds;
            int shownLayers = still ? waves - 1 : waves;
            // Settled is capped at max: with layer 0.09 and max 0.55, the seventh settled layer
            // would reach 0.63 and is held at 0.55.
            return new Floor(Mathf.Min(max, shownLayers * layer), still ? age : -1f);
        }

        public const float WallReach = 1f;
        public const float SettleRuns = 1.6f;
        private const int Segments = 128;
        private const int Rows = 4;

        // The front runs without stopping: a snowball rolling out under its own weight, so it
        // opens fast and eases into the last metres rather than braking to a length.
        public static float FrontAt(float age01)
        {
            float t = Mathf.Clamp01(age01);
            // The front starts at 0.05, never 0, and eases out quadratically: at age01 0.5 it sits
            // at 0.05 + 0.95 * 0.75 = 0.7625, and at 1 it reaches 1.
            return 0.05f + 0.95f * (1f - (1f - t) * (1f - t));
        }

        [SerializeField] private EffectView _view;
        [SerializeField] private float _curtainHeight = 2.8f;
        [SerializeField] private float _lean = 0.9f;
        [SerializeField] private float _swellSeconds = 0.4f;  // so the first flakes read as emission
        [Header("Waves")]
        [SerializeField] private int _waveEveryTicks = 3;     // MUST match the authored ability
        [SerializeField] private float _waveSeconds = 0.6f;   // one wave's spread; radius/this sets the run speed
        [SerializeField] private float _layerDensity = 0.09f;
        [SerializeField] private float _maxDensity = 0.55f;
        [Header("Wall")]
        [SerializeField] private MeshFilter _curtain;
        [Header("Floor")]
        [SerializeField] private Renderer _floor;
        [SerializeField] private ParticleSystem _waveRing;    // laid flat; sized to the cast area
        [SerializeField] private ParticleSystem[] _waveBursts = System.Array.Empty<ParticleSystem>();
        [SerializeField] private int[] _waveBurstCounts = System.Array.Empty<int>();
        [SerializeField] private float _waveRingDiameter = 2f;  // multiples of the area's world radius
        [SerializeField] private float _waveRingSeconds = 1f;
        private RingCurtain _band;
        private MeshRenderer _curtainRenderer;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SpreadId = Shader.PropertyToID("_Spread");
        private static readonly int FreshId = Shader.PropertyToID("_Fresh");
        private static readonly int MetresId = Shader.PropertyToID("_Metres");
        private static readonly int AroundId = Shader.PropertyToID("_Around");
        private MaterialPropertyBlock _block;
        private float _age;
        private bool _opened;
        private float _fade = 1f;
        private int _endTick = -1; // first dead tick, held while it settles back
        private int _wavesSeen;

        private void LateUpdate()
        {
            EffectState state = _view != null ? _view.State : null;
            if (state == null || _view.Loop == null) return;
            if (!_opened) Open(state);
            _age += Time.deltaTime;
            bool live = !state.Dead;
            // After death the effect fades from full to nothing over 0.8 s. While live the fade
            // snaps straight back to 1.
            _fade = live ? 1f : Mathf.MoveTowards(_fade, 0f, Time.deltaTime / 0.8f);
            float owner = _view.OwnerAlpha;
            float spread = Mathf.Lerp(0.15f, 1f, Mathf.SmoothStep(0f, 1f, UltimateStages.Swell(_age, _swellSeconds)));
            if (_band != null)
            {
                _band.Swell(spread);
                _curtainRenderer.GetPropertyBlock(_block);
                _block.SetColor(ColorId, new Color(1f, 1f, 1f, _fade * owner));
                _block.SetFloat(AroundId, 2f * Mathf.PI * _band.Radius);
                _curtainRenderer.SetPropertyBlock(_block);
            }
            Waves(state, live);
            // The shared canvas carries the storm when it is active; otherwise the own
            // floor quad draws the drifts.
            if (_view.SharedGroundActive)
            {
                if (_floor != null) _floor.enabled = false;
                // The level is set only while live, so a dying storm stops pushing its spread into
                // the shared ground.
                if (live) _view.SetGroundSpread(spread);    // one source owns the shared level
            }
            else DrawFloor(state, live, owner);
        }

        private void Open(EffectState state)
        {
            // The flag is set first, so Open runs once per component even when the curtain or
            // floor is absent.
            _opened = true;
            _block = new MaterialPropertyBlock();
            if (_curtain != null) // the wall's base ring sits just inside the area's radius
            {
                _curtainRenderer = _curtain.GetComponent<MeshRenderer>();
                float radius = (float)(state.Radius * SimScalar.FromRaw(4209068032L));
                _band = new RingCurtain(_curtain, "WhiteoutCurtain", radius, _curtainHeight,
                    _lean, Segments, Rows, 2f * Mathf.PI * radius);
            }
            // The floor quad spans the area.
            if (_floor != null)
            {
                float r = (float)(state.Radius * SimScalar.Two);
                _floor.transform.localScale = new Vector3(r, r, 1f);
            }
            // Burst clocks, owned here: the wave length is this site's, one authored curve.
            float runSpeed = (float)(state.Radius * SimScalar.FromRaw(4166118400L)) / Mathf.Max(0.05f, _waveSeconds);
            foreach (ParticleSystem burst in _waveBursts)
            {
                if (burst == null) continue;
                var main = burst.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(runSpeed * 0.8f, runSpeed);
                main.startLifetime = _waveSeconds;
            }
            // Sim's tick, not the guessed age, so a late-built snapshot hears the first clap
            // once instead of replaying every one it missed.
            _wavesSeen = WavesBy(state, _view.Loop.World.Tick, _waveEveryTicks);
            if (_wavesSeen == 1) Burst(state, ring: false); // the kickoff clap; ring bursts are wave moments
        }

        // All moments by tick count, so a sped-up loop still shows every clap.
        private void Waves(EffectState state, bool live)
        {
            int wave = WavesBy(state, _view.Loop.World.Tick, _waveEveryTicks);
            // The burst fires once per frame in which the count rises, even if it rose by several
            // waves. The baseline still catches up to the latest count.
            if (live && wave > _wavesSeen) Burst(state, ring: true);
            // The max keeps the baseline from falling back if the tick reads lower later.
            _wavesSeen = Mathf.Max(_wavesSeen, wave);
        }

        // Where the storm stands at the loop's visual tick while live, or at the tick it
        // died once it is cooling.
        private void DrawFloor(EffectState state, bool live, float owner)
        {
            if (_floor == null) return;
            int now = _view.Loop.World.Tick;
            // The first dead tick is captured once and then held, so the floor freezes at its
            // death state while it fades.
            if (!live && _endTick < 0) _endTick = now;
            float tick = live ? _view.Loop.VisualTick : _endTick;
            // The visual tick is split into a whole tick and a fraction, which FloorAt takes as
            // alpha.
            int t = Mathf.FloorToInt(tick);
            Floor floor = FloorAt(state, t, tick - t, _waveEveryTicks,
                _waveSeconds, _layerDensity, _maxDensity);
            // One wave in flight expands radially from the caster and tints fresh.
            Vector4 fresh = new Vector4(0f, 0f, 0f, 0.10f);
            if (floor.WaveAge >= 0f)
            {
                float age01 = floor.WaveAge / Mathf.Max(0.05f, _waveSeconds);
                // The fresh wave may add at most one layer and never pushes the total past max.
                // Once Settled reaches max, alpha is 0.
                float alpha = Mathf.Min(_layerDensity, Mathf.Max(0f, _maxDensity - floor.Settled));
                // Past age01 1 the front is pinned at 1.3 instead of following FrontAt, which
                // would stop at 1.
                float front = age01 >= 1f ? 1.3f : FrontAt(age01); // past the edge, the dying wave's last value
                // The tint starts at 0.6 while age01 is 0.3 or less, then fades linearly to 0 at
                // age01 1.3.
                float tint = Mathf.Clamp01(1.3f - age01) * 0.6f;
                fresh = new Vector4(front, alpha, tint, 0.07f);
            }
            var spread = new Vector4(-0.25f, 1.2f, 0.06f, floor.Settled);
            _floor.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(0.9f, 0.97f, 1f, _fade * owner));
            _block.SetVector(SpreadId, spread);
            _block.SetVector(FreshId, fresh);
            _block.SetFloat(MetresId, (float)(state.Radius * SimScalar.Two));
            _floor.SetPropertyBlock(_block);
        }

        private void Burst(EffectState state, bool ring)
        {
            if (ring && _waveRing != null)
            {
                var radius = new ParticleSystem.EmitParams
                { startSize = _waveRingDiameter * (float)state.Radius, startLifetime = _waveRingSeconds };
                _waveRing.Emit(radius, 1);
            }
            // Bursts scale by owner alpha too.
            for (int i = 0; i < _waveBursts.Length; i++)
            {
                if (_waveBursts[i] == null) continue;
                int count = i < _waveBurstCounts.Length ? _waveBurstCounts[i] : 20;
                // Adding 0.49 rounds halves and most fractions up, so a small nonzero count times
                // alpha still emits. A missing count entry falls back to 20.
                _waveBursts[i].Emit(Mathf.RoundToInt(count * _view.OwnerAlpha + 0.49f));
            }
        }

        private void OnDestroy() => _band?.Dispose();
    }
}
