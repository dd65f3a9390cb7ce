// Stands in for the Unity engine: particle systems that keep their settings and a simple particle
// simulation (emission, lifetime, velocity, gravity) that the code can read back; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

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

            public float Evaluate(float time) => Evaluate(time, 1f);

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

            public Color Evaluate(float time) => Evaluate(time, 1f);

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
            public float probability { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, maxCount); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(minCount, value); }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }

            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) :
                this(time, new MinMaxCurve(minCount, maxCount), cycleCount, repeatInterval) { }

            public Burst(float time, MinMaxCurve count) : this(time, count, 1, 0.01f) { }

            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
                probability = 1f;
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
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct EmitParams
        {
            internal bool HasPosition, HasVelocity, HasSize, HasLifetime, HasColor, HasRotation, HasAngularVelocity;
            Vector3 _position, _velocity, _size;
            Vector3 _rotation;
            float _lifetime, _angularVelocity;
            Color32 _color;

            public Vector3 position { get => _position; set { _position = value; HasPosition = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; HasVelocity = true; } }
            public float startSize { get => _size.x; set { _size = new Vector3(value, value, value); HasSize = true; } }
            public Vector3 startSize3D { get => _size; set { _size = value; HasSize = true; } }
            public float startLifetime { get => _lifetime; set { _lifetime = value; HasLifetime = true; } }
            public Color32 startColor { get => _color; set { _color = value; HasColor = true; } }
            public float rotation { get => _rotation.z; set { _rotation = new Vector3(0f, 0f, value); HasRotation = true; } }
            public Vector3 rotation3D { get => _rotation; set { _rotation = value; HasRotation = true; } }
            public float angularVelocity { get => _angularVelocity; set { _angularVelocity = value; HasAngularVelocity = true; } }
            public bool applyShapeToPosition { get; set; }

            public void ResetPosition() => HasPosition = false;
            public void ResetVelocity() => HasVelocity = false;
            public void ResetStartSize() => HasSize = false;
            public void ResetStartLifetime() => HasLifetime = false;
            public void ResetStartColor() => HasColor = false;
            public void ResetRotation() => HasRotation = false;
            public void ResetAngularVelocity() => HasAngularVelocity = false;
        }

        // ---- stored module data (value types, so a clone gets its own copy) ----

        internal struct MainData
        {
            public float duration;
            public bool loop, playOnAwake;
            public MinMaxCurve startLifetime, startSpeed, startSize, startSizeX, startSizeY, startSizeZ, startRotation, gravityModifier;
            public bool startSize3D, startRotation3D;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles;
            public float simulationSpeed;
        }

        internal struct EmissionData
        {
            public bool enabled;
            public MinMaxCurve rateOverTime, rateOverDistance;
            public Burst[] bursts;
        }

        internal struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float radius, radiusThickness, arc, angle, sphericalDirectionAmount;
            public Vector3 position, rotation, scale;
        }

        internal struct ToggleData
        {
            public bool enabled;
            public MinMaxGradient color;
            public MinMaxCurve size, x, y, z;
        }

        internal struct NoiseData
        {
            public bool enabled, separateAxes, damping;
            public MinMaxCurve strengthX, strengthY, strengthZ, frequency, scrollSpeed;
            public int octaveCount;
            public ParticleSystemNoiseQuality quality;
        }

        internal MainData _main = new()
        {
            duration = 5f, loop = true, playOnAwake = true, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f,
            startSizeY = 1f, startSizeZ = 1f, startColor = Color.white, maxParticles = 1000, simulationSpeed = 1f,
        };
        internal EmissionData _emission = new() { enabled = true, rateOverTime = 10f, bursts = Array.Empty<Burst>() };
        internal ShapeData _shape = new() { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, radiusThickness = 1f, arc = 360f, angle = 25f, scale = Vector3.one };
        internal ToggleData _colorOverLifetime = new() { color = Color.white };
        internal ToggleData _sizeOverLifetime = new() { size = 1f };
        internal ToggleData _velocityOverLifetime;
        internal NoiseData _noise = new() { strengthX = 1f, strengthY = 1f, strengthZ = 1f, frequency = 0.5f, damping = true, octaveCount = 1 };

        // ---- the modules ----

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public float duration { get => _s._main.duration; set => _s._main.duration = value; }
            public bool loop { get => _s._main.loop; set => _s._main.loop = value; }
            public bool playOnAwake { get => _s._main.playOnAwake; set => _s._main.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => _s._main.startLifetime; set => _s._main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._main.startSpeed; set => _s._main.startSpeed = value; }
            public MinMaxCurve startSize { get => _s._main.startSize; set => _s._main.startSize = value; }
            public float startSizeMultiplier { get => _s._main.startSize.constant; set => _s._main.startSize.constant = value; }
            public bool startSize3D { get => _s._main.startSize3D; set => _s._main.startSize3D = value; }
            public MinMaxCurve startSizeX { get => _s._main.startSizeX; set => _s._main.startSizeX = value; }
            public MinMaxCurve startSizeY { get => _s._main.startSizeY; set => _s._main.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => _s._main.startSizeZ; set => _s._main.startSizeZ = value; }
            public MinMaxCurve startRotation { get => _s._main.startRotation; set => _s._main.startRotation = value; }
            public bool startRotation3D { get => _s._main.startRotation3D; set => _s._main.startRotation3D = value; }
            public MinMaxGradient startColor { get => _s._main.startColor; set => _s._main.startColor = value; }
            public MinMaxCurve gravityModifier { get => _s._main.gravityModifier; set => _s._main.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._main.simulationSpace; set => _s._main.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _s._main.scalingMode; set => _s._main.scalingMode = value; }
            public int maxParticles { get => _s._main.maxParticles; set => _s._main.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emission.enabled; set => _s._emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => _s._emission.rateOverTime; set => _s._emission.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => _s._emission.rateOverTime.constant; set => _s._emission.rateOverTime.constant = value; }
            public MinMaxCurve rateOverDistance { get => _s._emission.rateOverDistance; set => _s._emission.rateOverDistance = value; }
            public int burstCount
            {
                get => _s._emission.bursts.Length;
                set => Array.Resize(ref _s._emission.bursts, Math.Max(0, value));
            }
            public Burst GetBurst(int index) => _s._emission.bursts[index];

            public void SetBurst(int index, Burst burst)
            {
                var copy = (Burst[])_s._emission.bursts.Clone();
                copy[index] = burst;
                _s._emission.bursts = copy;
            }

            public void SetBursts(Burst[] bursts) => _s._emission.bursts = (Burst[])bursts.Clone();
            public void SetBursts(Burst[] bursts, int size) => _s._emission.bursts = bursts[..size];
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._shape.enabled; set => _s._shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _s._shape.shapeType; set => _s._shape.shapeType = value; }
            public float radius { get => _s._shape.radius; set => _s._shape.radius = value; }
            public float radiusThickness { get => _s._shape.radiusThickness; set => _s._shape.radiusThickness = value; }
            public float arc { get => _s._shape.arc; set => _s._shape.arc = value; }
            public float angle { get => _s._shape.angle; set => _s._shape.angle = value; }
            public float sphericalDirectionAmount { get => _s._shape.sphericalDirectionAmount; set => _s._shape.sphericalDirectionAmount = value; }
            public Vector3 position { get => _s._shape.position; set => _s._shape.position = value; }
            public Vector3 rotation { get => _s._shape.rotation; set => _s._shape.rotation = value; }
            public Vector3 scale { get => _s._shape.scale; set => _s._shape.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._colorOverLifetime.enabled; set => _s._colorOverLifetime.enabled = value; }
            public MinMaxGradient color { get => _s._colorOverLifetime.color; set => _s._colorOverLifetime.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._sizeOverLifetime.enabled; set => _s._sizeOverLifetime.enabled = value; }
            public MinMaxCurve size { get => _s._sizeOverLifetime.size; set => _s._sizeOverLifetime.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._velocityOverLifetime.enabled; set => _s._velocityOverLifetime.enabled = value; }
            public MinMaxCurve x { get => _s._velocityOverLifetime.x; set => _s._velocityOverLifetime.x = value; }
            public MinMaxCurve y { get => _s._velocityOverLifetime.y; set => _s._velocityOverLifetime.y = value; }
            public MinMaxCurve z { get => _s._velocityOverLifetime.z; set => _s._velocityOverLifetime.z = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._noise.enabled; set => _s._noise.enabled = value; }
            public bool separateAxes { get => _s._noise.separateAxes; set => _s._noise.separateAxes = value; }
            public MinMaxCurve strengthX { get => _s._noise.strengthX; set => _s._noise.strengthX = value; }
            public MinMaxCurve strengthY { get => _s._noise.strengthY; set => _s._noise.strengthY = value; }
            public MinMaxCurve strengthZ { get => _s._noise.strengthZ; set => _s._noise.strengthZ = value; }
            public MinMaxCurve frequency { get => _s._noise.frequency; set => _s._noise.frequency = value; }
            public MinMaxCurve scrollSpeed { get => _s._noise.scrollSpeed; set => _s._noise.scrollSpeed = value; }
            public bool damping { get => _s._noise.damping; set => _s._noise.damping = value; }
            public int octaveCount { get => _s._noise.octaveCount; set => _s._noise.octaveCount = value; }
            public ParticleSystemNoiseQuality quality { get => _s._noise.quality; set => _s._noise.quality = value; }
        }

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public NoiseModule noise => new(this);

        // ---- playback and simulation ----

        static readonly List<ParticleSystem> _all = new();

        [NonSerialized] List<Particle> _particles = new();
        [NonSerialized] bool _playing, _emitting, _paused, _awoken;
        [NonSerialized] float _time, _emitDebt;
        [NonSerialized] int _burstsDone;
        [NonSerialized] Vector3 _lastPosition;
        [NonSerialized] System.Random _random;

        public ParticleSystem() { _all.Add(this); }

        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public float time { get => _time; set => _time = value; }
        public bool isPlaying => _playing && !_paused;
        public bool isEmitting => _emitting && !_paused;
        public int particleCount => _particles.Count;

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
                s._burstsDone = 0;
                s._emitDebt = 0f;
                s._lastPosition = s.transform.position;
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (var s in Family(withChildren)) s._paused = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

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

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (var s in Family(withChildren))
                if (s._emitting || s._particles.Count > 0) return true;
            return false;
        }

        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);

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
                    s._burstsDone = 0;
                    s._emitDebt = 0f;
                    s._lastPosition = s.transform.position;
                }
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
            if (_particles.Count >= _main.maxParticles) return;
            var roll = Roll;
            var lifetime = p.HasLifetime ? p.startLifetime : _main.startLifetime.Evaluate(_time / Math.Max(0.0001f, _main.duration), roll);
            var size = p.HasSize ? p.startSize3D : _main.startSize3D
                ? new Vector3(_main.startSizeX.Evaluate(0f, roll), _main.startSizeY.Evaluate(0f, roll), _main.startSizeZ.Evaluate(0f, roll))
                : Vector3.one * _main.startSize.Evaluate(0f, roll);
            var direction = _shape.enabled && (_shape.shapeType == ParticleSystemShapeType.Sphere || _shape.shapeType == ParticleSystemShapeType.Hemisphere)
                ? RandomDirection()
                : Vector3.forward;
            var offset = _shape.enabled ? _shape.position + direction * (_shape.radius * (1f - _shape.radiusThickness * Roll)) : Vector3.zero;
            var speed = _main.startSpeed.Evaluate(0f, roll);
            var world = _main.simulationSpace == ParticleSystemSimulationSpace.World;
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
                startColor = p.HasColor ? p.startColor : (Color32)_main.startColor.Evaluate(0f, roll),
                rotation3D = p.HasRotation ? p.rotation3D : new Vector3(0f, 0f, _main.startRotation.Evaluate(0f, roll) * Mathf.Rad2Deg),
                angularVelocity = p.HasAngularVelocity ? p.angularVelocity : 0f,
                randomSeed = (uint)Rng.Next(),
            });
        }

        Vector3 RandomDirection()
        {
            var z = Roll * 2f - 1f;
            var a = Roll * MathF.PI * 2f;
            var r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
            return new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, z);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);

        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);

        public int GetParticles(Particle[] particles, int size, int offset)
        {
            var count = Math.Max(0, Math.Min(Math.Min(size, particles.Length), _particles.Count - offset));
            _particles.CopyTo(offset, particles, 0, count);
            return count;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);

        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);

        /// Replaces the live particles; one whose remaining lifetime is zero or less dies.
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            var kept = new List<Particle>();
            for (var i = 0; i < offset && i < _particles.Count; i++) kept.Add(_particles[i]);
            for (var i = 0; i < size && i < particles.Length; i++)
                if (particles[i].remainingLifetime > 0f) kept.Add(particles[i]);
            _particles = kept;
        }

        void Advance(float dt)
        {
            dt *= _main.simulationSpeed;
            var gravity = Physics.gravity;
            for (var i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                var age = 1f - p.remainingLifetime / Math.Max(0.0001f, p.startLifetime);
                p.velocity += gravity * (_main.gravityModifier.Evaluate(age) * dt);
                p.position += p.velocity * dt;
                p.rotation3D += new Vector3(0f, 0f, p.angularVelocity * dt);
                _particles[i] = p;
            }
            if (!_emitting) { if (_particles.Count == 0) _playing = false; return; }
            var before = _time;
            _time += dt;
            if (_emission.enabled)
            {
                var t = _time / Math.Max(0.0001f, _main.duration);
                _emitDebt += _emission.rateOverTime.Evaluate(t, Roll) * dt;
                var moved = (transform.position - _lastPosition).magnitude;
                _emitDebt += _emission.rateOverDistance.Evaluate(t, Roll) * moved;
                var whole = (int)_emitDebt;
                _emitDebt -= whole;
                Emit(whole);
                foreach (var burst in _emission.bursts)
                {
                    for (var cycle = 0; cycle < Math.Max(1, burst.cycleCount); cycle++)
                    {
                        var at = burst.time + cycle * burst.repeatInterval;
                        if (at >= before && at < _time && Roll <= burst.probability) Emit((int)burst.count.Evaluate(0f, Roll));
                    }
                }
            }
            _lastPosition = transform.position;
            if (_time >= _main.duration)
            {
                if (_main.loop)
                {
                    _time -= _main.duration;
                    foreach (var burst in _emission.bursts)
                        if (burst.time < _time && _emission.enabled) Emit((int)burst.count.Evaluate(0f, Roll));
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
                    if (s._main.playOnAwake) s.Play(false);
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
        internal static readonly Vector3 gravity = new(0f, -9.81f, 0f);
    }
}
