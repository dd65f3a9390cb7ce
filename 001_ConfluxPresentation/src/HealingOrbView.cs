/*
 * Draws a healing link as a trail of 49 hand-placed particles along an arc between two points, and
 * can also throw an ember explosion from the same particle system. Show and Burst both call Ensure
 * first, which adds and sets up the ParticleSystem and its material on first use. Burst turns on
 * gravity and size and colour fading, and sets _burstConfigured. The next Show turns those back
 * off, so trail points are not pulled down or faded. Clear stops and empties the system and runs
 * on disable, and OnDestroy frees the created material.
 */
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>A healing link drawn as a trail of bright points along an arc, plus an explosion burst on demand.</summary>
    public sealed class HealingOrbView : MonoBehaviour
    {
        /// <summary>
        /// Fixed trail buffer. Its length also sets maxParticles in Ensure, so the 40 burst embers
        /// fit as well.
        /// </summary>
        readonly ParticleSystem.Particle[] _points = new ParticleSystem.Particle[49];
        ParticleSystem _particles;
        Material _material;
        /// <summary>Set once a burst has switched on the fade modules and gravity; the next Show switches them off again.</summary>
        bool _burstConfigured;

        public void Show(Vector3 from, Vector3 to, float progress, Element element = Element.None)
        {
            Ensure();
            // Undo the burst setup; otherwise trail points would sink under gravity and shrink and
            // fade over their lifetime.
            if (_burstConfigured)
            {
                ParticleSystem.MainModule main = _particles.main;
                main.gravityModifier = 0f;
                ParticleSystem.SizeOverLifetimeModule size = _particles.sizeOverLifetime;
                size.enabled = false;
                ParticleSystem.ColorOverLifetimeModule color = _particles.colorOverLifetime;
                color.enabled = false;
                _burstConfigured = false;
            }
            if (!_particles.isPlaying)
            {
                _particles.Play(false);
            }
            // Links with no element use a fixed green, and elemental links take their palette
            // colour.
            Color core = element == Element.None ? new Color(0.35f, 1f, 0.65f) : ElementPalette.For(element);
            for (int i = 0; i < _points.Length; i++)
            {
                // along runs from 1 at the head down to 1/49 at the last point, and scales each
                // point's size, alpha and scatter.
                float along = 1f - i / (float)_points.Length;
                // Each point lags 0.004 of progress behind the one before, so the trail stretches
                // back along the arc. At progress 0.5 the last point sits at 0.5 − 48 × 0.004 =
                // 0.308, and points that would fall before the start clamp to 0.
                float finished = Mathf.Max(0f, progress - i * 0.004f);
                Vector3 at = EnemyTrajectoryView.Point(from, to, finished, 1.8f);
                // Phase shifts with progress, so the scatter wobble moves as the link advances.
                float phase = i * 2.4f + progress * 22f;
                float scatter = element switch
                {
                    Element.Fire => 0.14f,        /* flames curling off it */
                    Element.Storm => 0.09f,     /* arcing away */
                    Element.Frost => 0.065f,      /* rolling under it */
                    _ => 0.025f
                } * (1f - along);
                if (i > 0) /* the head keeps its place; only the tail disperses */
                {
                    at += new Vector3(Mathf.Sin(phase), Mathf.Cos(phase * 1.3f), Mathf.Cos(phase)) * scatter;
                }
                // The head is large and nearly opaque, while tail alpha falls with along squared
                // (halfway, 0.38 × 0.25 ≈ 0.095). Lifetime is refilled to 1 on every call.
                _points[i] = new ParticleSystem.Particle
                {
                    position = at,
                    startSize = (i == 0 ? 0.38f : (element == Element.Storm && i % 4 == 0 ? 0.16f : 0.12f)) * along,
                    startColor = new Color(core.r, core.g, core.b, i == 0 ? 0.9f : 0.38f * along * along),
                    startLifetime = 1f,
                    remainingLifetime = 1f
                };
            }
            // SetParticles replaces the system's live particles with the whole trail, including
            // any burst embers still alive.
            _particles.SetParticles(_points, _points.Length);
        }

        void Ensure()
        {
            // Setup runs once; later calls return here.
            if (_particles != null)
            {
                return;
            }
            _particles = gameObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = _particles.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = _points.Length;
            main.startSpeed = 0f;
            main.startLifetime = 1f;
            /* No emission: the points are placed by hand every frame, and bursts are emitted explicitly. */
            ParticleSystem.EmissionModule emission = _particles.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule cast = _particles.shape;
            cast.enabled = false;
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _material = new Material(Shader.Find("Conflux/Particle"));
            _material.SetFloat("_Softness", 1f);
            _material.SetFloat("_Intensity", 1.6f);
            _material.SetFloat("_Core", 0.8f);
            // Adding a ParticleSystem also adds its renderer, which is fetched here to take the
            // material.
            ParticleSystemRenderer renderer = GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = 4f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            _particles.Play();
        }

        /// <summary>An explosion at a point: embers flung outward that fall, shrink and fade.</summary>
        public void Burst(Vector3 at)
        {
            Ensure();
            if (!_particles.isPlaying)
            {
                _particles.Play(false);
            }
            ParticleSystem.MainModule main = _particles.main;
            // Gravity drags the embers down; Show sets it back to 0.
            main.gravityModifier = 0.6f;
            for (int i = 0; i < 40; i++)
            {
                // Stepping about 137.5 degrees per ember spreads the 40 horizontal directions
                // round the circle without bunching.
                float around = i * 2.39996f;
                // The upward part cycles from 0.3 to 1.02 over every seven embers, mixing low and
                // steep throws.
                Vector3 scatter = new Vector3(Mathf.Cos(around), 0.3f + (i % 7) * 0.12f, Mathf.Sin(around));
                Vector3 outward = scatter.normalized;
                /* The first few are large, slow flashes; the rest are fast embers. */
                bool flash = i < 8;
                // Each ember starts 0.9 above the point and 0.65 out horizontally along its own
                // direction.
                _particles.Emit(new ParticleSystem.EmitParams
                {
                    position = at + Vector3.up * 0.9f + new Vector3(outward.x, 0f, outward.z) * 0.65f,
                    velocity = outward * (flash ? 1.2f : 3.5f),
                    startSize = flash ? 1.25f : 0.12f,
                    startLifetime = flash ? 0.3f : 0.55f,
                    startColor = flash ? new Color(1f, 0.5f, 0.08f, 0.65f) : new Color(1f, 0.25f, 0.03f, 0.8f)
                }, 1);
            }
            // The fade modules are set once and stay on until the next Show.
            if (!_burstConfigured)
            {
                ConfigureBurst();
            }
            // Stops emission only, so embers already emitted keep flying until their lifetime
            // ends.
            _particles.Stop(withChildren: false, stopBehavior: ParticleSystemStopBehavior.StopEmitting);
        }

        void ConfigureBurst()
        {
            _burstConfigured = true;
            ParticleSystem.SizeOverLifetimeModule size = _particles.sizeOverLifetime;
            size.enabled = true;
            // Size falls linearly from full at birth to zero at death.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            ParticleSystem.ColorOverLifetimeModule color = _particles.colorOverLifetime;
            color.enabled = true;
            Gradient fade = new Gradient();
            // Colour goes from untinted to a dark ember red while alpha falls from 1 to 0.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.45f, 0.1f, 0.02f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
        }

        public void Clear()
        {
            if (_particles != null)
            {
                /* Also clears live particles, burst embers included. */
                _particles.Stop(withChildren: false, stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        void OnDisable() => Clear();

        void OnDestroy()
        {
            if (_material != null)
            {
                // Destroy works in play mode, but in the editor outside play mode the material
                // must be removed with DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(_material);
                }
                else
                {
                    DestroyImmediate(_material);
                }
            }
        }
    }
}
