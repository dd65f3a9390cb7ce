using UnityEngine;

namespace Conflux.Presentation
{
    // An event pop for 'LEVEL_UP': a ring on the floor, a set of particle bursts and a light flash. A draw only.
    public sealed class LevelUpBurst : MonoBehaviour
    {
        [SerializeField] private Renderer _ring;
        [SerializeField] private Renderer _ringCore;
        [SerializeField] private ParticleSystem _sparks;
        [SerializeField] private ParticleSystem _column;
        [SerializeField] private ParticleSystem _motes;
        [SerializeField] private ParticleSystem _bloom;
        [SerializeField] private ParticleSystem _flare;
        [SerializeField] private ParticleSystem _pillar;
        [SerializeField] private Light _light;

        // Live-tuning handles, scaled by the burst's intensity.
        [SerializeField] private int _sparkCount = 70;
        [SerializeField] private int _columnCount = 30;
        [SerializeField] private int _moteCount = 26;

        [SerializeField] private float _lightIntensity = 7f;
        private const float RimGain = 1f / 1.5f;

        /// <summary>
        /// Starting at infinity means the burst is not Playing until Play is called.
        /// </summary>
        private float _age = float.PositiveInfinity;
        private float _intensity = 1f;
        private float _alpha = 1f;
        private Color _colour = LevelUpLook.Colour;
        private MaterialPropertyBlock _block;

        public bool Playing => _age < LevelUpLook.Seconds;

        // 'tint' paints the whole pop in place of the default colour.
        public void Play(int levels, float alpha, Color? tint = null)
        {
            _age = 0f;
            _intensity = LevelUpLook.Intensity(levels);
            _alpha = Mathf.Clamp01(alpha);
            _colour = tint ?? LevelUpLook.Colour;
            // Alpha is forced to 1 on the stored colour. Transparency comes only from _alpha.
            _colour.a = 1f;

            gameObject.SetActive(true);
            enabled = true;

            var colour = _colour;
            colour.a = _alpha;
            Emit(_sparks, Mathf.RoundToInt(_sparkCount * _intensity), colour);
            Emit(_column, Mathf.RoundToInt(_columnCount * _intensity), colour);
            Emit(_motes, Mathf.RoundToInt(_moteCount * _intensity), colour);
            Emit(_bloom, 1, colour);
            Emit(_flare, 1, colour);
            Emit(_pillar, 1, colour);
            // A zero step applies the first frame immediately, rather than waiting for LateUpdate.
            Step(0f);
        }

        // One start colour for the whole pop, position and velocity left as the emitter sets them.
        private static void Emit(ParticleSystem system, int count, Color colour)
        {
            if (system == null || count <= 0) return;

            var main = system.main;
            main.startColor = colour;
            system.Emit(count);
        }

        // LateUpdate, so the burst follows the frame's other updates.
        private void LateUpdate()
        {
            Step(Time.deltaTime);
        }

        private void Step(float deltaTime)
        {
            _age += deltaTime;

            var live = Playing;

            var tRing = Mathf.Clamp01(_age / LevelUpLook.RingSeconds);
            var ringLive = live && tRing < 1f;
            if (_ring != null && _ring.enabled != ringLive) _ring.enabled = ringLive;
            if (_ringCore != null && _ringCore.enabled != ringLive) _ringCore.enabled = ringLive;
            if (ringLive)
            {
                if (_block == null) _block = new MaterialPropertyBlock();

                // Fast out of the gate, then decelerating onto the reach.
                var reach = LevelUpLook.RingReach * (1f + 0.35f * (_intensity - 1f));
                // The ring starts at radius 0.4 and follows an ease-out cubic. Example: at tRing
                // 0.5 it has covered 1 - 0.125 = 87.5% of the way to reach.
                var radius = Mathf.Lerp(0.4f, reach, 1f - (1f - tRing) * (1f - tRing) * (1f - tRing));

                // Full strength for the first 40% of the ring, then a smooth fade.
                var fade = tRing < 0.4f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (tRing - 0.4f) / 0.6f);

                var hairline = _colour * RimGain;
                // The rim alpha is 0.75 at 1 level and reaches 1 at intensity 1.6, which is 3
                // levels.
                hairline.a = _alpha * fade * Mathf.Min(1f, 0.75f + 0.25f * (_intensity - 1f) / 0.6f);
                if (_ring != null) GroundOutline.Paint(_ring, _block, radius, LevelUpLook.RingWidth, hairline);

                var core = _colour * _intensity;
                core.a = _alpha * fade;
                if (_ringCore != null) GroundOutline.Paint(_ringCore, _block, radius, LevelUpLook.RingCoreWidth, core);
            }

            // The light falls quadratically to zero over 0.55 s, well before the clip ends.
            var fall = Mathf.Clamp01(1f - _age / 0.55f);
            var lightLive = live && fall > 0f;
            if (_light != null)
            {
                if (_light.enabled != lightLive) _light.enabled = lightLive;
                _light.intensity = _lightIntensity * _intensity * _alpha * fall * fall;
            }

            // The component disables itself after the clip. Play re-enables it.
            if (!live) enabled = false;
        }
    }
}
