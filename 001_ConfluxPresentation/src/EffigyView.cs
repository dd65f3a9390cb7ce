using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// An effigy placement, sim-driven: its health pips and its figure's
    /// flash, both read from its sim state. The figure rises when it
    /// lands; cracks spawn where hits are taken; when the state ends, the
    /// ending plays: shatter cracks, a melt or a quiet removal.
    /// </summary>
    public sealed class EffigyView : MonoBehaviour
    {
        public const int Pips = 12;
        const float RiseSeconds = 0.3f;
        const float FlashSeconds = 0.25f;
        public const float FootRadius = 0.9f;
        static readonly int FlashId = Shader.PropertyToID("_Flash");

        [SerializeField] Transform _figure;
        [SerializeField] Renderer _figureRenderer;
        [SerializeField] Renderer _footRing;
        [SerializeField] Renderer _tauntRing;
        [SerializeField] ParticleSystem _rise;
        [SerializeField] Light _light;
        [SerializeField] Transform[] _pips = System.Array.Empty<Transform>();

        EffectLibrary _library;
        EffigyState _state;
        MaterialPropertyBlock _block;
        MaterialPropertyBlock _ringBlock;
        float _age;
        float _flash;
        float _tauntRadius;
        bool _ended;
        float _lightIntensity;
        float _hitPunch;
        EffectRibbon _lifeline;
        Renderer _lifelineRing;
        bool _lifelineWasActive;
        bool _lifelineObserved;
        float _lifelineEdgePulse;
        float _yaw;
        bool _yawSet;
        float _shotHold;
        float _alpha = 1f;
        float _tauntAge = -1f;
        float _meltAge = -1f;
        float _lifelineHitAt = float.NegativeInfinity;
        int _lastShotId = -1;

        public EffigyState State => _state;

        /// <summary>
        /// Spawns the placed figure at the state's position, dimmed to
        /// alpha. With a taunt radius its ring opens; without one the
        /// figure starts risen. null where the library has no asset yet.
        /// </summary>
        public static EffigyView Create(EffectLibrary library, Transform parent, EffigyState state,
            float tauntRadius = 0f, float alpha = 1f)
        {
            // A missing library or state gives no view at all; callers must handle null.
            if (library == null || library.Effigy == null || state == null) return null;
            var view = Instantiate(library.Effigy,
                SimSpace.ToWorld(state.Position, 0f), Quaternion.identity, parent);
            view._alpha = Mathf.Clamp01(alpha);
            OneShotEffect.DimParticles(view.gameObject, view._alpha);
            foreach (var effigyRenderer in view.GetComponentsInChildren<Renderer>(true))
            {
                var block = new MaterialPropertyBlock();
                effigyRenderer.GetPropertyBlock(block);
                block.SetFloat("_Fade", view._alpha);
                effigyRenderer.SetPropertyBlock(block);
            }
            if (view._light != null) view._light.intensity *= view._alpha;
            // Scaled too so the melt fade starts from the dimmed level, not full brightness.
            view._lightIntensity *= view._alpha;
            view._library = library;
            view._state = state;
            view._tauntRadius = tauntRadius;
            if (tauntRadius > 0f) view._tauntAge = 0f;
            else
            {
                // Starting the age at the rise length skips the rise, and its particles are
                // cleared so they do not play.
                view._age = RiseSeconds;
                if (view._rise != null) view._rise.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            return view;
        }

        /// <summary>Opens the taunt ring again where the figure stands.</summary>
        public void PlaySummon(float tauntRadius)
        {
            if (tauntRadius <= 0f || _ended) return;
            _tauntRadius = tauntRadius;
            _tauntAge = 0f;
        }

        /// <summary>
        /// Opens the taunt ring, at the pulse's radius, on the view of the
        /// effigy the pulse came from.
        /// </summary>
        public static void PlayPulse(Dictionary<int, EffigyView> views, SimWorld? world,
            EffectState pulse)
        {
            var source = EffigyLook.PulseSource(world, pulse);
            if (source != null && views.TryGetValue(source.Id, out var view) && view != null)
                view.PlaySummon((float)pulse.Radius);
        }

        /// <summary>
        /// Flashes and cracks the figure for a hit taken; a redirected hit
        /// also sweeps a flash along the lifeline.
        /// </summary>
        public void Hit(bool redirected = false)
        {
            if (_ended) return;
            _flash = 1f;
            _hitPunch = 1f;
            if (redirected) _lifelineHitAt = Time.time;
            Crack();
        }

        public void End(EffigyLook.Ending ending)
        {
            // Ending runs once; later hits and ends are ignored.
            if (_ended) return;
            _ended = true;
            if (_lifeline != null) _lifeline.Visible = false;
            if (_lifelineRing != null) _lifelineRing.enabled = false;
            if (ending == EffigyLook.Ending.Melt)
            {
                // Timeout, replacement or range walk-out: the figure melts
                // in place, quiet, no shatter.
                _meltAge = 0f;
                if (_library != null && _library.EffigyMelt != null)
                    Instantiate(_library.EffigyMelt, transform.position + Vector3.up * 0.04f,
                            Quaternion.identity).Fade(_alpha);
                SetPips(0);
                if (_footRing != null) _footRing.enabled = false;
                if (_tauntRing != null) _tauntRing.enabled = false;
                // The extra 0.1s lets the melt reach its held height before the object goes.
                Destroy(gameObject, EffigyLook.MeltSeconds + 0.1f);
                return;
            }
            // The final blow cracks once more; a vanish goes quietly.
            if (ending == EffigyLook.Ending.Shatter) Crack();
            Destroy(gameObject);
        }

        void Crack()
        {
            if (_library == null || _library.EffigyCrack == null) return;
            Instantiate(_library.EffigyCrack, transform.position + Vector3.up * 1f,
                    Quaternion.identity).Fade(_alpha);
        }

        /// <summary>The figure's current yaw, in degrees.</summary>
        public float Yaw => _yaw;

        /// <summary>
        /// Draws the lifeline, then turns the figure toward what it
        /// shoots: its own shot's direction from the frame it fires, held
        /// for <see cref="EffigyLook.ShotHoldSeconds"/>, otherwise its
        /// sentinel target, eased over <see cref="EffigyLook.FaceSeconds"/>.
        /// </summary>
        public void Face(SimWorld? world, IReadOnlyDictionary<int, EnemyView>? enemies,
            float dt, int viewerId)
        {
            if (_ended || _figure == null || _state == null || world == null) return;
            // The effigy as the sim holds it now, the spawn copy where it is gone.
            var effigy = world.FindEffigy(_state.Id) ?? _state;
            DrawLifeline(world, effigy, viewerId, dt);
            if (!_yawSet)
            {
                // Taken once from the figure so the first turn eases from its placed yaw, not
                // zero.
                _yaw = _figure.localEulerAngles.y;
                _yawSet = true;
            }
            if (!EffigyLook.Turns(world, effigy)) return;

            var fresh = EffigyLook.FreshShot(world, effigy);
            // A shot already handled is not re-aimed, so the hold can run out and tracking resume.
            if (fresh != null && fresh.Id != _lastShotId)
            {
                _lastShotId = fresh.Id;
                // The shot's direction on the ground plane.
                _yaw = EffigyLook.YawOf(
                    new Vector3((float)fresh.Direction.X, 0f, (float)fresh.Direction.Y),
                    _yaw);
                _shotHold = EffigyLook.ShotHoldSeconds;
            }
            else if (_shotHold > 0f) _shotHold = Mathf.Max(0f, _shotHold - dt);
            else
            {
                var target = EffigySystem.SentinelTarget(world, effigy);
                if (target != null)
                {
                    // Where the enemy's view stands, its sim position otherwise.
                    Vector3 at;
                    if (enemies != null && enemies.TryGetValue(target.Id, out var view) && view != null)
                        at = view.transform.position;
                    else at = SimSpace.ToWorld(target.Position, 0f);
                    _yaw = EffigyLook.TurnToward(_yaw,
                        EffigyLook.YawOf(at - transform.position, _yaw), dt);
                }
            }
            var euler = _figure.localEulerAngles;
            euler.y = _yaw;
            _figure.localEulerAngles = euler;
        }

        // The lifeline: a ribbon from the owner to the figure while the
        // owner stands within the effigy's reach; a redirected hit sweeps
        // a flash along it.
        void DrawLifeline(SimWorld world, EffigyState effigy, int viewerId, float dt)
        {
            var player = world.FindPlayer(effigy.OwnerId);
            var reach = EffigySystem.LifelineReach(world, player, effigy);
            // With no reach the gap is never read, so a missing player is not touched.
            var gap = reach > SimScalar.Zero
                ? (player.Position - effigy.Position).LengthSquared
                : SimScalar.Zero;
            var active = reach > SimScalar.Zero && gap <= reach * reach;
            // The ground ring shows only on the viewer's own effigy.
            DrawLifelineRing(effigy.OwnerId == viewerId ? (float)reach : 0f,
                (float)gap, active, dt);
            if (!active)
            {
                if (_lifeline != null) _lifeline.Visible = false;
                // Forget the last hit so a later return does not replay its flash.
                _lifelineHitAt = float.NegativeInfinity;
                return;
            }
            if (_lifeline == null)
                _lifeline = EffectRibbon.Create(transform, "Lifeline", 33, 11);
            var from = SimSpace.ToWorld(player.Position, 0.09f);
            var eye = transform.position;
            // Both ends at one height so the ribbon lies flat and the cross vector stays
            // horizontal.
            eye.y = from.y;
            var across = Vector3.Cross(Vector3.up, (eye - from).normalized);
            // The flash runs along the ribbon in 0.43s, u from owner (0) to figure (1).
            var age = (Time.time - _lifelineHitAt) / 0.43f;
            // Resting blue, flashing toward white.
            var outer = new Color(0.26f, 0.72f, 0.98f);
            var flash = new Color(0.78f, 0.99f, 1f);
            for (var i = 0; i < 33; i++)
            {
                var u = i / 32f;
                var wave = age < 1.15f
                    ? Mathf.Exp(-Mathf.Pow((u - age) * 8.5f, 2f)) : 0f;
                // Tapers the alpha over the last tenth at each end.
                var fit = Mathf.SmoothStep(0f, 1f, Mathf.Min(u, 1f - u) * 10f);
                var wide = 0.36f + 0.2f * wave;
                var at = Vector3.Lerp(from, eye, u);
                for (var j = 0; j < 11; j++)
                {
                    // Maps 11 columns onto -1..1 across the ribbon's width.
                    var t = 2f * j / (11 - 1) - 1f;
                    var rim = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Abs(t));
                    var noise = Mathf.PerlinNoise(u * 10f - Time.time * 1.6f, t * 1.75f + 3f);
                    var colour = Color.Lerp(outer, flash, wave);
                    colour.a = _alpha * fit * rim * (0.5f + 0.42f * wave)
                        * Mathf.Lerp(0.52f, 1.03f, noise);
                    _lifeline.Set(i, j, at + across * (t * wide), colour);
                }
            }
            _lifeline.Draw();
        }

        // The lifeline's reach on the ground: shown as the owner nears its
        // edge from either side, and flared when the lifeline trips on or
        // off.
        void DrawLifelineRing(float reach, float gapSquared, bool active, float dt)
        {
            if (reach <= 0f)
            {
                if (_lifelineRing != null) _lifelineRing.enabled = false;
                _lifelineObserved = false;
                _lifelineEdgePulse = 0f;
                return;
            }
            // The owner's distance as a fraction of the reach.
            var gap = Mathf.Sqrt(gapSquared) / reach;
            // Only a flip seen after a first observed frame flares, so a fresh view does not flash
            // on its first draw.
            _lifelineEdgePulse = _lifelineObserved && active != _lifelineWasActive
                ? 1f
                : Mathf.MoveTowards(_lifelineEdgePulse, 0f, dt / 0.55f);
            _lifelineObserved = true;
            _lifelineWasActive = active;
            // Builds from 0.74 to 0.97 of the reach, holds across the
            // edge, gone past 1.18.
            var edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.74f, 0.97f, gap))
                * Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(1.03f, 1.18f, gap));
            var alpha = 0.28f * edge + 0.38f * _lifelineEdgePulse;
            // Below this threshold the ring is hidden rather than painted nearly invisible.
            if (alpha <= 0.005f)
            {
                if (_lifelineRing != null) _lifelineRing.enabled = false;
                return;
            }
            if (_lifelineRing == null)
            {
                // The lifeline ring is cloned from the taunt ring, so without one it can never
                // show.
                if (_tauntRing == null) return;
                // Cloned from the taunt ring after Awake disabled it; the code enables it below.
                _lifelineRing = Instantiate(_tauntRing, transform);
                _lifelineRing.name = "Lifeline Range";
            }
            _lifelineRing.enabled = true;
            GroundOutline.Paint(_lifelineRing, _ringBlock, reach, 0.12f,
                new Color(0.48f, 0.84f, 1f, alpha));
        }

        void Awake()
        {
            _block = new MaterialPropertyBlock();
            _ringBlock = new MaterialPropertyBlock();
            if (_light != null) _lightIntensity = _light.intensity;
            // Hidden until a summon opens it, so a view made without a taunt radius never shows
            // it.
            if (_tauntRing != null) _tauntRing.enabled = false;
        }

        void Start()
        {
            // The footing ring: painted once, dimmed with the figure.
            if (_footRing != null)
                GroundOutline.Paint(_footRing, _ringBlock, FootRadius,
                    0.07f, new Color(0.7f, 0.92f, 1f, 0.4f * _alpha));
            // Paints once before the first frame so no frame shows the unset state.
            Apply(Time.deltaTime);
        }

        void Update() => Apply(Time.deltaTime);

        void Apply(float dt)
        {
            _age += dt;
            if (_flash > 0f) _flash = Mathf.Max(0f, _flash - dt / FlashSeconds);
            if (_hitPunch > 0f) _hitPunch = Mathf.Max(0f, _hitPunch - dt * 6f);
            DrawTauntRing(dt);
            if (_figure != null)
            {
                var t = Mathf.Clamp01(_age / RiseSeconds);
                // The rise: a touch past full height, then settled.
                var landed = t < 1f ? Mathf.Sin(t * Mathf.PI * 0.5f)
                    * (1f + 0.12f * Mathf.Sin(t * Mathf.PI)) : 1f;
                // A hit lands as a flinch (shorter, wider).
                var flinch = 1f - 0.07f * _hitPunch;
                var height = landed * flinch;
                var width = landed * (1f + 0.05f * _hitPunch);
                if (_meltAge >= 0f)
                {
                    _meltAge += dt;
                    height = EffigyLook.MeltHeight(_meltAge);
                    // The figure spreads as it sinks.
                    width = 1f + 0.5f * (1f - height);
                }
                // Height is floored at 0.02 so the scale never reaches zero.
                _figure.localScale = new Vector3(width, Mathf.Max(0.02f, height), width);
            }
            if (_figureRenderer != null)
            {
                _figureRenderer.GetPropertyBlock(_block);
                _block.SetFloat(FlashId, _flash * 0.85f * Preferences.FlashScale);
                _figureRenderer.SetPropertyBlock(_block);
            }
            if (_meltAge >= 0f)
            {
                // The light takes the figure down with it.
                if (_light != null)
                    _light.intensity = _lightIntensity
                        * Mathf.Clamp01(1f - _meltAge / FootRadius);
                // A melting figure keeps its pips at zero and does not refresh them from health.
                SetPips(0);
                return;
            }
            if (_state != null)
                SetPips(EffigyLook.PipsLit(EffigyLook.HealthFill(_state), Pips));
        }

        // The taunt ring's opening: eased out to its radius over
        // SummonRingSeconds, fading as it goes, then gone.
        void DrawTauntRing(float dt)
        {
            if (_tauntRing == null || _tauntAge < 0f) return;
            _tauntAge += dt;
            var alpha = EffigyLook.SummonRingAlpha(_tauntAge);
            if (alpha <= 0f)
            {
                _tauntRing.enabled = false;
                _tauntAge = -1f;
                return;
            }
            _tauntRing.enabled = true;
            // Its radius never falls below a small floor.
            var radius = Mathf.Max(RiseSeconds,
                _tauntRadius * EffigyLook.SummonRingReach(_tauntAge));
            GroundOutline.Paint(_tauntRing, _ringBlock, radius,
                EffigyLook.SummonRingWidth, new Color(0.8f, 0.96f, 1f, alpha * _alpha));
        }

        // Pips scale toward lit or unlit instead of blinking.
        void SetPips(int lit)
        {
            for (var i = 0; i < _pips.Length; i++)
            {
                if (_pips[i] == null) continue;
                var target = i < lit ? 1f : 0f;
                // Grows or shrinks at 6 units a second, so a pip fills in about a sixth of a
                // second.
                var scale = Mathf.MoveTowards(_pips[i].localScale.x, target, Time.deltaTime * 6f);
                _pips[i].localScale = Vector3.one * scale;
                // Near-zero pips are deactivated so they neither draw nor take a frame.
                _pips[i].gameObject.SetActive(scale > 0.01f);
            }
        }
    }
}
