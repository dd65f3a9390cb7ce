/*
 * Drives up to three looping particle emitters that drift ambient motes around given room points,
 * styled by the theme kit. Apply stores the kit, seed and capped point list, then Configure
 * rebuilds every emitter from that stored state. OnEnable re-runs Configure and OnDisable stops
 * and clears the emitters, so a kit applied while the component is disabled appears once it is
 * enabled. Emitters are created as children on demand and reused on later calls; in play mode they
 * play, otherwise Preview steps them by hand.
 */
namespace Conflux.Presentation
{
    using System.Collections.Generic;
    using Conflux.Sim;
    using UnityEngine;
    using UnityEngine.Rendering;

    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class RoomAmbience : MonoBehaviour
    {
        /// <summary>
        /// Emitter i serves _sources[i]; entries past ActiveEmitters stay stopped and cleared but
        /// are kept for reuse.
        /// </summary>
        private readonly List<ParticleSystem> _emitters = new List<ParticleSystem>(MaxEmitters);
        private readonly List<Vector3> _sources = new List<Vector3>(MaxEmitters);
        private ThemeKit _kit;
        private int _seed;

        public const int MaxEmitters = 3;
        public const int MaxParticles = 24;

        public int EmitterCount => _emitters.Count;
        public int ActiveEmitters { get; private set; }

        public void Apply(ThemeKit kit, IReadOnlyList<Vector3> sources, int seed)
        {
            _kit = kit;
            _seed = seed;
            _sources.Clear();
            if (sources != null)
            {
                // Only the first MaxEmitters points are kept, so five points yield three emitters
                // and a null list yields none.
                for (var i = 0; i < Mathf.Min(MaxEmitters, sources.Count); i++)
                {
                    _sources.Add(sources[i]);
                }
            }
            Configure();
        }

        private void Configure()
        {
            // Clearing first means a missing kit or material, or a disabled component, leaves
            // every emitter stopped with ActiveEmitters at zero.
            Clear();
            if (!isActiveAndEnabled || _kit == null || _kit.AmbientMaterial == null)
            {
                return;
            }
            var kit = _kit;
            ActiveEmitters = _sources.Count;
            for (var i = 0; i < ActiveEmitters; i++)
            {
                if (i == _emitters.Count)
                {
                    var child = new GameObject("Local Atmosphere") { hideFlags = HideFlags.DontSave };
                    child.transform.SetParent(transform, false);
                    var created = child.AddComponent<ParticleSystem>();
                    created.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    _emitters.Add(created);
                }
                var particles = _emitters[i];
                // Forge and Catacomb each get their own motion profile; every other theme shares
                // the gentle defaults, and Library differs from them only in colour.
                var charged = kit.Theme == RoomTheme.Forge;
                var pressure = kit.Theme == RoomTheme.Catacomb;
                particles.transform.localPosition = _sources[i] + Vector3.up * (pressure ? 1.6f : 0.55f);
                // Pitching -90 about X turns the emitter's forward axis upward, so a positive
                // start speed rises and Catacomb's negative speed sinks.
                particles.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                var main = particles.main;
                main.playOnAwake = false;
                main.loop = true;
                main.duration = charged ? 6.28f : 9f;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = MaxParticles;
                main.startLifetime = pressure ? 5.5f : charged ? 2.8f : 9f;
                main.startSpeed = pressure ? -0.025f : charged ? 0.38f : 0.035f;
                main.startSize = new ParticleSystem.MinMaxCurve(pressure ? 0.035f : 0.018f, charged ? 0.06f : pressure ? 0.065f : 0.045f);
                main.gravityModifier = pressure ? 0.0015f : charged ? 0.025f : -0.0005f;
                main.startColor = charged ? new Color(1f, 0.46f, 0.12f, 0.38f)
                    : pressure ? new Color(0.65f, 0.82f, 0.93f, 0.28f)
                    : kit.Theme == RoomTheme.Library ? new Color(0.7f, 0.59f, 0.86f, 0.17f)
                    : new Color(0.9f, 0.8f, 0.58f, 0.13f);
                var emission = particles.emission;
                emission.enabled = true;
                emission.rateOverTime = charged ? 3f : pressure ? 0.6f : 1.2f;
                // The Forge burst repeats every 6.28 s, matching that theme's loop duration, so
                // each cycle adds four particles at 0.25 s on top of the steady rate.
                emission.SetBursts(charged
                    ? new[] { new ParticleSystem.Burst(0.25f, 4, 4, 1, 6.28f) }
                    : new ParticleSystem.Burst[0]);
                var shape = particles.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(pressure ? 0.9f : 2.5f, 0.5f, 0.6f);
                var fade = particles.colorOverLifetime;
                fade.enabled = true;
                // Alpha rises from 0 to full over the first 18% of a particle's life, then falls
                // back to 0 at death, so motes never pop in or out.
                var keys = new Gradient();
                keys.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f), new GradientAlphaKey(0f, 1f) });
                fade.color = keys;
                var renderer = particles.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = kit.AmbientMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                particles.useAutoRandomSeed = false;
                // The sum is taken before the OR forces the low bit on: seed 10 gives 11 for
                // emitter 0 and 407 for emitter 1.
                particles.randomSeed = unchecked((uint)(_seed + i * 397 | 1));
                if (isActiveAndEnabled && Application.isPlaying)
                {
                    particles.Play();
                }
            }
        }

        public void Preview(float seconds)
        {
            for (var i = 0; i < ActiveEmitters; i++)
            {
                // Restarts each active emitter and simulates the given seconds from zero with
                // fixed steps, giving a repeatable frame; children are not simulated.
                _emitters[i].Simulate(seconds, false, true, true);
            }
        }

        public void Clear()
        {
            foreach (var particles in _emitters)
            {
                if (particles != null)
                {
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            ActiveEmitters = 0;
        }

        private void OnDisable()
        {
            Clear();
        }

        private void OnEnable()
        {
            Configure();
        }
    }
}
