using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The ultimate vocabulary. An ultimate is one sustained thing while the effect
    /// lives: footprint grows in, gathers brightness, tightens for the final moments, ends in a
    /// burst.
    /// </summary>
    [RequireComponent(typeof(EffectView))]
    public sealed class UltimateStages : MonoBehaviour
    {
        [SerializeField] private EffectView _view;
        [SerializeField] private Transform[] _scaled = System.Array.Empty<Transform>();
        [SerializeField] private float _swellSeconds = 0.3f;
        [SerializeField] private float _spinDegreesPerSecond;
        [SerializeField] private Light _light;
        [SerializeField] private float _lightIntensity = 2f;
        [SerializeField] private float _flicker;
        [SerializeField] private ParticleSystem _endBurst;
        [SerializeField] private float _tellSeconds;
        [SerializeField] private float _tellBrightness = 2f;
        [SerializeField] private float _tellTighten = 0.12f;

        private Vector3[] _authored;
        private float _age;
        private bool _ended;

        /// <summary>
        /// 0 to 1 over the swell seconds. Zero or negative seconds yield 1 (fully there),
        /// never NaN or an inverted scale.
        /// </summary>
        public static float Swell(float age, float seconds) =>
            seconds <= 0f ? 1f : Mathf.Clamp01(age / seconds);

        /// <summary>
        /// The last-seconds tell over [0, 1]: 0 until the final `tell` seconds of the `duration`,
        /// then rising to 1 at the end. Zero whenever there is no tell.
        /// </summary>
        /// <param name="age">Seconds since the effect spawned.</param>
        /// <param name="duration">Seconds the effect lasts.</param>
        public static float Tell(float age, float duration, float tell) =>
            tell <= 0f || duration <= 0f ? 0f : Mathf.Clamp01((age - (duration - tell)) / tell);

        /// <summary>
        /// The whole scale law. The tell tightens a final fraction.
        /// </summary>
        public static float Scale(float radius, float swell, float tell, float tighten) =>
            radius * swell * (1f - tighten * tell);

        private void Awake()
        {
            // Each transform's authored scale is captured once so the per-frame scale multiplies
            // it rather than compounding on last frame's result. A missing transform keeps a unit
            // placeholder so indices stay aligned with _scaled.
            _authored = new Vector3[_scaled.Length];
            for (var i = 0; i < _scaled.Length; i++)
                _authored[i] = _scaled[i] != null ? _scaled[i].localScale : Vector3.one;
        }

        private void LateUpdate()
        {
            var state = _view != null ? _view.State : null;
            if (state == null)
                return;

            // Age counts presented frames from the first frame the view has a state, not
            // simulation ticks, so swell and tell follow the screen clock.
            _age += Time.deltaTime;
            if (state.Dead)
            {
                // Ended ultimate: the burst is the only thing left, and it plays once.
                if (_ended)
                    return;
                // Set before playing so later frames of a dead state return early and the burst is
                // never restarted.
                _ended = true;
                if (_endBurst != null)
                    _endBurst.Play(true);
                return;
            }

            // Duration in seconds from the tick span; with no tell seconds set, Tell returns zero
            // and the duration has no effect.
            var durationSeconds = (float)((SimScalar)(state.EndTick - state.StartTick) * Tuning.TickSeconds);
            var tell = Tell(_age, durationSeconds, _tellSeconds);
            // Example: radius 2, fully swollen, tell 0.5 and tighten 0.12 give 2 × 1 × (1 − 0.06)
            // = 1.88.
            var r = Scale((float)state.Radius, Swell(_age, _swellSeconds), tell, _tellTighten);
            for (var i = 0; i < _scaled.Length; i++)
            {
                var t = _scaled[i];
                if (t == null)
                    continue;
                t.localScale = _authored[i] * r;
                // Spin accumulates onto the current rotation each frame, so it is frame-rate
                // independent only through deltaTime.
                if (_spinDegreesPerSecond != 0f)
                    t.localRotation *= Quaternion.Euler(0f, _spinDegreesPerSecond * Time.deltaTime, 0f);
            }

            // Flicker maps Perlin noise from [0, 1] to [−1, 1], so a flicker of 0.2 swings
            // intensity by up to 20% either way around the tell-brightened level.
            if (_light != null)
                _light.intensity = _lightIntensity
                    * (1f + _tellBrightness * tell)
                    * (1f + _flicker * (Mathf.PerlinNoise(Time.time * 9f, 0.5f) * 2f - 1f));
        }
    }
}
