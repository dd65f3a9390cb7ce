// Stands in for the Unity engine: particle systems that keep their settings and a simple particle
// simulation (emission, lifetime, velocity, gravity) that the code can read back; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemNoiseQuality { Medium }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { World }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // ---- value types of the modules ----

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
            };

            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            };

            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count), 1, 0.01f) { }

            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) :
                this(time, new MinMaxCurve(minCount, maxCount), cycleCount, repeatInterval) { }

            Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
            }
        }

        [Serializable]
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        /// Rotation is kept but never applied: nothing reads a particle's rotation back.
        public struct EmitParams
        {
            internal bool HasPosition, HasVelocity, HasSize, HasLifetime, HasColor;
            Vector3 _position, _velocity, _size;
            float _lifetime;
            Color32 _color;

            public Vector3 position { get => _position; set { _position = value; HasPosition = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; HasVelocity = true; } }
            public float startSize { get => _size.x; set { _size = new Vector3(value, value, value); HasSize = true; } }
            public Vector3 startSize3D { get => _size; set { _size = value; HasSize = true; } }
            public float startLifetime { get => _lifetime; set { _lifetime = value; HasLifetime = true; } }
            public Color32 startColor { get => _color; set { _color = value; HasColor = true; } }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public bool applyShapeToPosition { get; set; }

            public void ResetStartSize() => HasSize = false;
            public void ResetStartLifetime() => HasLifetime = false;
            public void ResetStartColor() => HasColor = false;
            public void ResetRotation() { }
            public void ResetAngularVelocity() { }
        }

        // ---- the modules (serializable classes, so a clone gets its own copy) ----

        [Serializable]
        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            /// <summary>
            /// In every mode this reads and writes constant (that is, constantMax), so it has no
            /// effect on a size in Curve mode; in Unity the multiplier scales the curve in that
            /// mode.
            /// </summary>
            public float startSizeMultiplier { get => startSize.constant; set { var size = startSize; size.constant = value; startSize = size; } }
            public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public bool startRotation3D { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        [Serializable]
        public sealed class EmissionModule
        {
            Burst[] _bursts = Array.Empty<Burst>();

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            /// <summary>
            /// Like startSizeMultiplier, this only touches constant, whereas Unity's
            /// rateOverTimeMultiplier scales the curve when rateOverTime is in a curve mode.
            /// </summary>
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set { var rate = rateOverTime; rate.constant = value; rateOverTime = rate; } }
            public MinMaxCurve rateOverDistance { get; set; }
            public int burstCount { get => _bursts.Length; set => Array.Resize(ref _bursts, Math.Max(0, value)); }
            public Burst GetBurst(int index) => _bursts[index];
            public void SetBurst(int index, Burst burst) => _bursts[index] = burst;
            public void SetBursts(Burst[] bursts) => _bursts = (Burst[])bursts.Clone();
            internal Burst[] Bursts => _bursts;
        }

        [Serializable]
        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float arc { get; set; } = 360f;
            public float sphericalDirectionAmount { get; set; }
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }

        [Serializable]
        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        [Serializable]
        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        [Serializable]
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        [Serializable]
        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve strengthX { get; set; } = 1f;
            public MinMaxCurve strengthY { get; set; } = 1f;
            public MinMaxCurve strengthZ { get; set; } = 1f;
            public MinMaxCurve frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
            public bool damping { get; set; } = true;
            public int octaveCount { get; set; } = 1;
            public ParticleSystemNoiseQuality quality { get; set; }
        }

        public MainModule main { get; private set; } = new();
        public EmissionModule emission { get; private set; } = new();
        public ShapeModule shape { get; private set; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new();
        public NoiseModule noise { get; private set; } = new();

        // ---- playback and simulation ----

        static readonly List<ParticleSystem> _all = new();

        [NonSerialized] List<Particle> _particles = new();
        [NonSerialized] bool _playing, _emitting, _paused, _awoken;
        [NonSerialized] float _time, _emitDebt;
        [NonSerialized] Vector3 _lastPosition;
        [NonSerialized] System.Random _random;

        public ParticleSystem() { _all.Add(this); }

        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public bool isPlaying => _playing && !_paused;
        public bool isEmitting => _emitting && !_paused;
        public int particleCount => _particles.Count;

        /// <summary>
        /// The generator is built on first use and never rebuilt, not even by Play, so changing
        /// randomSeed or useAutoRandomSeed afterwards has no effect; Unity applies a new seed when
        /// the system is next restarted.
        /// </summary>
        System.Random Rng => _random ??= useAutoRandomSeed ? new System.Random() : new System.Random((int)randomSeed);

        float Roll => (float)Rng.NextDouble();

        IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var s in Family(withChildren))
            {
                s._awoken = true;
                if (s._paused) { s._paused = false; continue; }
                if (s._playing && s._emitting) continue;
                s._playing = true;
                s._emitting = true;
                s._time = 0f;
                s._emitDebt = 0f;
                s._lastPosition = s.transform.position;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Family(withChildren))
            {
                s._awoken = true;
                s._emitting = false;
                s._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    s._particles.Clear();
                    s._playing = false;
                }
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var s in Family(withChildren)) s._particles.Clear();
        }

        /// Advances the simulation by t seconds (from the start when restart), then holds it paused.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var s in Family(withChildren))
            {
                s._awoken = true;
                if (restart)
                {
                    s._particles.Clear();
                    s._playing = true;
                    s._emitting = true;
                    s._time = 0f;
                        s._emitDebt = 0f;
                    s._lastPosition = s.transform.position;
                }
                // fixedTimeStep is ignored and the time is always cut into steps of 1/30 second;
                // Unity uses the fixed time setting only when fixedTimeStep is true and otherwise
                // advances by t at once.
                const float step = 1f / 30f;
                for (var left = t; left > 0f; left -= step) s.Advance(Math.Min(step, left));
                s._paused = true;
            }
        }

        public void Emit(int count)
        {
            for (var i = 0; i < count; i++) Spawn(default);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (var i = 0; i < count; i++) Spawn(emitParams);
        }

        void Spawn(EmitParams p)
        {
            if (_particles.Count >= main.maxParticles) return;
            var roll = Roll;
            var lifetime = p.HasLifetime ? p.startLifetime : main.startLifetime.Evaluate(_time / Math.Max(0.0001f, main.duration), roll);
            var size = p.HasSize ? p.startSize3D : main.startSize3D
                ? new Vector3(main.startSizeX.Evaluate(0f, roll), main.startSizeY.Evaluate(0f, roll), main.startSizeZ.Evaluate(0f, roll))
                : Vector3.one * main.startSize.Evaluate(0f, roll);
            // Only the Sphere shape gets a random direction; Cone, Box and Circle all emit along
            // +z and put the particle on that axis from shape.position, where Unity spreads
            // emission over the shape; shape.rotation, scale, arc and sphericalDirectionAmount are
            // not read.
            var direction = shape.enabled && shape.shapeType == ParticleSystemShapeType.Sphere
                ? RandomDirection()
                : Vector3.forward;
            var offset = shape.enabled ? shape.position + direction * (shape.radius * (1f - shape.radiusThickness * Roll)) : Vector3.zero;
            var speed = main.startSpeed.Evaluate(0f, roll);
            var world = main.simulationSpace == ParticleSystemSimulationSpace.World;
            var position = p.HasPosition ? p.position : offset;
            var velocity = p.HasVelocity ? p.velocity : direction * speed;
            if (world)
            {
                if (!p.HasPosition || p.applyShapeToPosition) position = transform.TransformPoint(p.HasPosition ? p.position + offset : offset);
                if (!p.HasVelocity) velocity = transform.TransformDirection(velocity);
            }
            _particles.Add(new Particle
            {
                position = position,
                velocity = velocity,
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize3D = size,
                startColor = p.HasColor ? p.startColor : (Color32)main.startColor.Evaluate(0f, roll),
            });
        }

        Vector3 RandomDirection()
        {
            var z = Roll * 2f - 1f;
            var a = Roll * MathF.PI * 2f;
            var r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
            return new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, z);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);

        public int GetParticles(Particle[] particles, int size)
        {
            var count = Math.Min(Math.Min(size, particles.Length), _particles.Count);
            _particles.CopyTo(0, particles, 0, count);
            return count;
        }

        /// Replaces the live particles; one whose remaining lifetime is zero or less dies.
        public void SetParticles(Particle[] particles, int size)
        {
            var kept = new List<Particle>();
            for (var i = 0; i < size && i < particles.Length; i++)
                if (particles[i].remainingLifetime > 0f) kept.Add(particles[i]);
            _particles = kept;
        }

        /// <summary>
        /// Only velocity and gravity move a particle; colorOverLifetime, sizeOverLifetime,
        /// velocityOverLifetime and noise keep their settings but change nothing, unlike Unity,
        /// where enabled modules alter each particle over its life.
        /// </summary>
        void Advance(float dt)
        {
            var gravity = Physics.gravity;
            for (var i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                var age = 1f - p.remainingLifetime / Math.Max(0.0001f, p.startLifetime);
                // With a lerp factor of 1, a TwoConstants or TwoCurves gravity modifier always
                // gives its max value, where Unity picks a random value between min and max for
                // each particle.
                p.velocity += gravity * (main.gravityModifier.Evaluate(age, 1f) * dt);
                p.position += p.velocity * dt;
                _particles[i] = p;
            }
            if (!_emitting) { if (_particles.Count == 0) _playing = false; return; }
            var before = _time;
            _time += dt;
            if (emission.enabled)
            {
                var t = _time / Math.Max(0.0001f, main.duration);
                _emitDebt += emission.rateOverTime.Evaluate(t, Roll) * dt;
                var moved = (transform.position - _lastPosition).magnitude;
                _emitDebt += emission.rateOverDistance.Evaluate(t, Roll) * moved;
                var whole = (int)_emitDebt;
                _emitDebt -= whole;
                Emit(whole);
                foreach (var burst in emission.Bursts)
                {
                    for (var cycle = 0; cycle < Math.Max(1, burst.cycleCount); cycle++)
                    {
                        var at = burst.time + cycle * burst.repeatInterval;
                        if (at >= before && at < _time) Emit((int)burst.count.Evaluate(0f, Roll));
                    }
                }
            }
            _lastPosition = transform.position;
            if (_time >= main.duration)
            {
                if (main.loop)
                {
                    _time -= main.duration;
                    foreach (var burst in emission.Bursts)
                        if (burst.time < _time && emission.enabled) Emit((int)burst.count.Evaluate(0f, Roll));
                }
                else _emitting = false;
            }
        }

        /// Each frame: systems that play on awake start, and playing systems advance.
        internal static void StepAll(float dt)
        {
            for (var i = _all.Count - 1; i >= 0; i--)
            {
                var s = _all[i];
                if (s._destroyed) { _all.RemoveAt(i); continue; }
                if (s.gameObject == null || s.gameObject.IsAssetHierarchy || !s.gameObject.activeInHierarchy) continue;
                if (!s._awoken)
                {
                    s._awoken = true;
                    if (s.main.playOnAwake) s.Play(false);
                }
                if (s._playing && !s._paused) s.Advance(dt);
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Vector3 flip { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get; set; }
    }

    internal static class Physics
    {
        /// <summary>
        /// This gravity is internal and fixed, while Unity's Physics.gravity is public and
        /// settable, with the same default of (0, -9.81, 0).
        /// </summary>
        internal static readonly Vector3 gravity = new(0f, -9.81f, 0f);
    }
}
