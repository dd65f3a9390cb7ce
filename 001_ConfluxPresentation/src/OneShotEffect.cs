using UnityEngine;

namespace Conflux.Presentation
{
    // Burst effect with an optional fading light. Destroys itself after its lifetime
    // unless prepared for reuse, in which case it deactivates and can be replayed.
    public sealed class OneShotEffect : MonoBehaviour
    {
        [SerializeField] private float _lifetime = 1.5f;
        [SerializeField] private Light _light;
        [SerializeField] private float _lightFadeSeconds = 0.3f;

        [SerializeField] private float _authoredSplash;                // splash radius the effect was authored for (0: unscaled)
        [SerializeField] private ParticleSystem[] _splashSized = { };  // start size scales with the splash
        [SerializeField] private ParticleSystem[] _splashRings = { };  // shape radius scales with the splash
        /// <summary>
        /// Same scaling as _splashSized, then restarted so the new size takes effect at once.
        /// </summary>
        [SerializeField] private ParticleSystem[] _splashOnly = { };   // start size scales, then restarted
        [SerializeField] private ParticleSystem[] _splashSpeeds = { }; // start speed scales with the splash
        [SerializeField] private ParticleSystem[] _splashCounts = { }; // burst counts scale by area
        public const float SplashCountMin = 0.5f;   // lower bound of the burst count scale
        public const float SplashCountMax = 2.5f;   // upper bound of the burst count scale

        private float _startIntensity;
        private float _age;

        // Reusable state: prepared once, then replayed without recreating the systems.
        private bool _reusable;
        private float _reuseEndAt;
        private float _reuseIntensity;
        private Color _reuseLightColour;
        private bool _reuseLightEnabled;
        private ParticleSystem[] _reuseParticles;
        private ParticleSystem.MinMaxGradient[] _reuseColours;

        /// <summary>
        /// Call before Awake runs, or Awake schedules destruction of the object.
        /// </summary>
        internal void PrepareForReuse()
        {
            _reusable = true;
            _reuseParticles = GetComponentsInChildren<ParticleSystem>(true);
            _reuseColours = new ParticleSystem.MinMaxGradient[_reuseParticles.Length];
            for (int i = 0; i < _reuseParticles.Length; i++)
                _reuseColours[i] = _reuseParticles[i].main.startColor; // authored colours, before any Tint
            if (_light != null)
            {
                _reuseIntensity = _light.intensity;
                _reuseLightColour = _light.color;
                _reuseLightEnabled = _light.enabled;
            }
        }

        internal void Replay()
        {
            // Resets the light fade clock only; particles restart below.
            _age = 0f; // only FADE lifetime; particle generations are seeked explicitly
            _reuseEndAt = Time.time + _lifetime;
            _startIntensity = _reuseIntensity;
            if (_light != null) { _light.intensity = _reuseIntensity; _light.color = _reuseLightColour; _light.enabled = _reuseLightEnabled; }
            // Remove last render's Tint/Fade state, then restart the authored set.
            for (int i = 0; i < _reuseParticles.Length; i++)
            {
                var s = _reuseParticles[i];
                // Clear first, so the next generation begins empty with authored colours.
                s.Stop(false, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = s.main;
                main.startColor = _reuseColours[i];
            }
            // Activate before Play; systems in an inactive hierarchy are skipped.
            gameObject.SetActive(true);
            // Only active systems that play on awake are restarted.
            foreach (var s in _reuseParticles)
                if (s.gameObject.activeInHierarchy && s.main.playOnAwake) s.Play(false);
        }

        // Fast-forwards the playOnAwake systems to the given age and shortens the lifetime.
        internal void Seek(float age)
        {
            if (age <= 0f) return; // fresh generation starts in Awake
            _age = age;
            foreach (var s in GetComponentsInChildren<ParticleSystem>())
                if (s.main.playOnAwake) { s.Simulate(age, false, true, false); s.Play(false); }
            // Finishes out the rest of its lifetime, so a late-joined effect ends as it would have
            // unseeked.
            if (Application.isPlaying) Destroy(gameObject, Mathf.Max(0f, _lifetime - age));
        }

        // Recolours every particle system and the light.
        public void Tint(Color colour)
        {
            // Setting a flat colour replaces any gradient on the start colour.
            foreach (var s in GetComponentsInChildren<ParticleSystem>())
            {
                var main = s.main;
                main.startColor = colour;
            }
            if (_light != null) _light.color = colour;
        }

        // Dims the particles' start alpha and the light; 1 or more leaves the burst untouched.
        public void Fade(float alpha)
        {
            if (alpha >= 1f) return;           // the live blast: nothing to scale, nothing to build
            DimParticles(gameObject, alpha);
            // Also lowers the light; Replay later resets it from the saved intensity.
            _startIntensity *= alpha;          // the light fade starts from the dimmed intensity
        }

        // Scales the start colour alpha of every particle system under the root.
        public static void DimParticles(GameObject root, float alpha)
        {
            if (root == null || alpha >= 1f) return;
            foreach (var s in root.GetComponentsInChildren<ParticleSystem>())
            {
                var main = s.main;
                var c = main.startColor;
                switch (c.mode)
                {
                    case ParticleSystemGradientMode.Color: c.color = Dim(c.color, alpha); break;
                    case ParticleSystemGradientMode.TwoColors:
                        c.colorMin = Dim(c.colorMin, alpha);
                        c.colorMax = Dim(c.colorMax, alpha);
                        break;
                    case ParticleSystemGradientMode.Gradient: c.gradient = Dim(c.gradient, alpha); break;
                    case ParticleSystemGradientMode.TwoGradients:
                        c.gradientMin = Dim(c.gradientMin, alpha);
                        c.gradientMax = Dim(c.gradientMax, alpha);
                        break;
                    default: continue; // random colour: left as it is
                }
                main.startColor = c;
            }
        }

        private static Color Dim(Color colour, float alpha) { colour.a *= alpha; return colour; }

        private static Gradient Dim(Gradient gradient, float alpha)
        {
            var alphas = gradient.alphaKeys;
            // alphaKeys returns a copy, so the keys are scaled and set on a new gradient and the
            // original stays unchanged.
            for (int i = 0; i < alphas.Length; i++) alphas[i].alpha *= alpha;
            var dimmed = new Gradient();
            dimmed.SetKeys(gradient.colorKeys, alphas);
            return dimmed;
        }

        // Scales sizes, radii and speeds by the splash ratio, and burst counts by its square.
        public void SizeToSplash(float splashRadius)
        {
            if (_authoredSplash <= 0f || splashRadius <= 0f) return;
            // Example: authored 2, requested 3 gives f = 1.5, so sizes and speeds rise by 1.5 and
            // counts by 2.25.
            float f = splashRadius / _authoredSplash;
            foreach (var s in _splashSized)
                if (s != null) { var m = s.main; m.startSize = ParticleSizes.Scaled(m.startSize, f); }
            foreach (var s in _splashRings)
                if (s != null) { var sh = s.shape; sh.radius *= f; }
            foreach (var s in _splashOnly)
                if (s != null) { var m = s.main; m.startSize = ParticleSizes.Scaled(m.startSize, f); s.Play(true); }
            foreach (var s in _splashSpeeds)
                if (s != null) { var m = s.main; m.startSpeed = ParticleSizes.Scaled(m.startSpeed, f); }

            // Area scale clamped, so tiny splashes keep half the particles and huge ones at most
            // 2.5 times.
            float b = Mathf.Clamp(f * f, 0.5f, SplashCountMax);
            foreach (var s in _splashCounts)
            {
                if (s == null) continue;
                var em = s.emission;
                for (int i = 0; i < em.burstCount; i++)
                {
                    var bs = em.GetBurst(i);
                    // Whole particles only, and at least one per burst.
                    bs.count = Mathf.Max(1f, Mathf.Round(bs.count.constantMax * b));
                    em.SetBurst(i, bs);
                }
            }
        }

        private void Awake()
        {
            if (_light != null) _startIntensity = _light.intensity;
            // Non-reusable effects destroy themselves after _lifetime; reusable ones deactivate in
            // Update instead.
            if (!_reusable) Destroy(gameObject, _lifetime);
        }

        private void Update()
        {
            // Deactivating rather than destroying lets Replay reuse the object.
            if (_reusable && Time.time >= _reuseEndAt) { gameObject.SetActive(false); return; }
            _age += Time.deltaTime;
            if (_light != null)
            {
                // Scaled time: the light fade pauses with the game clock.
                _light.intensity = _startIntensity * Mathf.Clamp01(1f - _age / _lightFadeSeconds);
                _light.enabled = _light.intensity > 0f;
            }
        }
    }
}
