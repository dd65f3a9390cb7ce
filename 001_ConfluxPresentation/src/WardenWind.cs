using System;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>The warden's nova-wind: pale gust fronts sweeping across the cast's disc at a fixed
    /// 8 u/s, loose snow carried along behind them, dust knocked up off the floor and chevrons
    /// drifting with the wind. It reads the cast's origin and facing at run time rather than
    /// copying them.
    ///
    /// World space is aligned with the sim (<see cref="SimSpace"/>). Without a glow material
    /// nothing is built, so the methods tolerate the missing systems and a null parent.</summary>
    public sealed class WardenWind
    {
        const float Margin = 1f;

        //--- the tunables ------------------------------------------------------------------------

        /// <summary>Forward speed of the fronts in metres per second.</summary>
        public const float GustSpeed = 8f;

        /// <summary>Seconds between successive gust fronts.</summary>
        public const float GustEvery = 1.1f;

        /// <summary>Wisps a metre along each front's chord, a second.</summary>
        public const float GustDensity = 2.4f;

        /// <summary>Loose wisps a second scattered over the disc between the fronts.</summary>
        public const float LooseRate = 18f;

        /// <summary>Colours of the front's wisps and of the loose litter.</summary>
        public static readonly Color StreakColour = new(0.95f, 1f, 1.12f, 0.62f);
        public static readonly Color LooseColour = new(0.9f, 0.96f, 1.05f, 0.38f);

        /// <summary>The fraction of the wind's speed the loose litter rides at.</summary>
        public const float LooseSpeedShare = 0.75f;

        /// <summary>Dust motes a second thrown up across the disc.</summary>
        public const float DustRate = 70f;

        /// <summary>Chevrons a second.</summary>
        public const float ChevronRate = 7f;

        /// <summary>Chevron span in metres, and how long they live.</summary>
        public const float ChevronSize = 1.8f;
        public const float ChevronLife = 1.5f;

        /// <summary>Seconds the emission takes to ramp up.</summary>
        public const float RiseSeconds = 0.35f;

        /// <summary>Seconds the live particles take to fade once the wind ends.</summary>
        public const float FadeSeconds = 0.35f;

        /// <summary>Colours of the dust and of the chevrons.</summary>
        public static readonly Color DustColour = new(1.1f, 0.92f, 0.62f, 0.75f);
        public static readonly Color ChevronColour = new(0.9f, 0.96f, 1.05f, 0.42f);

        //--- state -------------------------------------------------------------------------------

        const int MaxFronts = 8;
        const int MaxStreaks = 900;
        const int MaxDust = 400;
        const int MaxChevrons = 64;

        readonly ParticleSystem _streaks, _dust, _chevrons;
        readonly Mesh _chevronMesh;
        readonly GameObject _root;
        ParticleSystem.Particle[] _buffer;

        readonly float[] _front = new float[MaxFronts]; // along, measured from the centre in the wind's own coordinates
        readonly float[] _frontCarry = new float[MaxFronts];
        readonly float[] _frontPhase = new float[MaxFronts];
        readonly bool[] _frontLive = new bool[MaxFronts];

        bool _blowing;
        float _age;
        float _nextFront;
        float _looseCarry, _dustCarry, _chevronCarry;

        Vec2 _centre, _dir, _side; // the cast's sim centre, unit wind vector, and the wind's side axis
        float _radius;

        /// <summary>True while the wind is being emitted.</summary>
        public bool Blowing => _blowing;

        public WardenWind(Material glow, Transform parent)
        {
            _root = new GameObject("WardenNovaWind");
            if (parent != null) _root.transform.SetParent(parent, false);
            // Without a glow material the root object still exists, so Destroy has something to
            // remove, but the particle systems stay null.
            if (glow == null) return;

            _streaks = Make("Streaks", glow, MaxStreaks, ParticleSystemRenderMode.Stretch, new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                new GradientAlphaKey(0.85f, 0.7f), new GradientAlphaKey(0f, 1f),
            });
            var sr = _streaks.GetComponent<ParticleSystemRenderer>();
            // Stretched wisps grow with their speed, so the faster fronts draw as longer streaks
            // than the loose litter.
            sr.lengthScale = 3f;
            sr.velocityScale = 0.42f;

            _dust = Make("Dust", glow, MaxDust, ParticleSystemRenderMode.Billboard, new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                new GradientAlphaKey(0.8f, LooseSpeedShare), new GradientAlphaKey(0f, 1f),
            });

            _chevronMesh = ChevronMesh();
            _chevrons = Make("Chevrons", glow, MaxChevrons, ParticleSystemRenderMode.Mesh, new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f),
                new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f),
            });
            var chevronMain = _chevrons.main;
            // Rotation is set per axis so the mesh can yaw flat on the ground to face the wind.
            chevronMain.startRotation3D = true;
            var cr = _chevrons.GetComponent<ParticleSystemRenderer>();
            cr.mesh = _chevronMesh;
            // World alignment keeps the flat mesh lying on the floor instead of turning toward the
            // camera.
            cr.alignment = ParticleSystemRenderSpace.World;
        }

        /// <summary>A forward-pointing mark for the wind: apex at +x, two wings swept back.</summary>
        static Mesh ChevronMesh()
        {
            var verts = new Vector3[8];
            var uvs = new Vector2[8];
            var tris = new int[12];
            for (int p = 0; p < 2; p++)
            {
                float s = p == 0 ? 1f : -1f;
                var apex = new Vector3(0.40f, 0f, 0f);
                var wing = new Vector3(-0.25f, 0f, 0.42f * s);
                var d = (wing - apex).normalized;
                var across = new Vector3(-d.z, 0f, d.x) * 0.14f;
                int v = p * 4;
                verts[v] = apex - across; verts[v + 1] = apex + across;
                verts[v + 2] = wing - across; verts[v + 3] = wing + across;
                uvs[v] = new Vector2(0.5f, 0f); uvs[v + 1] = new Vector2(0.5f, 1f);
                uvs[v + 2] = new Vector2(0.12f, 0f); uvs[v + 3] = new Vector2(0.12f, 1f);
                int t = p * 6;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v + 2; tris[t + 4] = v + 1; tris[t + 5] = v + 3;
            }
            var mesh = new Mesh { name = "WardenWindChevron", vertices = verts, uv = uvs, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        ParticleSystem Make(string name, Material glow, int max, ParticleSystemRenderMode mode, GradientAlphaKey[] alpha)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Emission is driven only by Emit calls, so the built-in emission and shape modules
            // stay off.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = max;
            // World simulation space keeps emitted particles moving on their own course when the
            // root is moved.
            main.simulationSpace = ParticleSystemSimulationSpace.World; // set where they spawn, carried away after
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alpha);
            fade.color = g;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = glow;
            r.renderMode = mode;
            r.maxParticleSize = 4f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            ps.Play();
            return ps;
        }

        /// <summary>World direction for a sim-degree heading (0 = +x, 90 = +y).</summary>
        public static Vector3 Direction(float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            return SimSpace.ToWorld(new Vec2(SimScalar.FromSingle(Mathf.Cos(rad)), SimScalar.FromSingle(Mathf.Sin(rad))), 0f);
        }

        public void Begin(Vec2 centre, float radius, float degrees)
        {
            if (_streaks == null) return;
            _dir = SimSpace.ToSim(Direction(degrees));
            _side = new Vec2(-_dir.Y, _dir.X);
            _centre = centre;
            _radius = Mathf.Max(1f, radius);
            _blowing = true;
            _age = 0f;
            _looseCarry = _dustCarry = _chevronCarry = 0f;
            for (int i = 0; i < MaxFronts; i++) _frontLive[i] = false;
            // Fill the disc at once with fronts one gust interval apart, so the wind is already
            // blowing across the whole field on the first frame.
            float spacing = GustSpeed * GustEvery;
            // Seeds the front just past the near edge; if no front fits inside the disc, this
            // start value sets the delay of the first launched front.
            float outermost = _radius + spacing * 0.5f;
            // Fronts run from the far side back toward the near edge, so the last one launched is
            // the one nearest the entry side.
            for (float a = _radius - spacing * 0.5f; a > -_radius; a -= spacing)
            {
                Launch(a);
                outermost = a;
            }
            // Time the next front so it keeps the same spacing behind the last one launched.
            _nextFront = Mathf.Max(0f, (-_radius - (outermost - spacing)) / GustSpeed);
        }

        /// <summary>The wind ended: emission stops, and what is already out fades over
        /// <see cref="FadeSeconds"/> rather than winking out.</summary>
        public void End()
        {
            if (!_blowing) return;
            _blowing = false;
            Cut(_streaks);
            Cut(_dust);
            Cut(_chevrons);
        }

        /// <summary>Instantly clear everything live.</summary>
        public void Clear()
        {
            _blowing = false;
            if (_streaks != null) _streaks.Clear();
            if (_dust != null) _dust.Clear();
            if (_chevrons != null) _chevrons.Clear();
        }

        /// <summary>Destroy the systems' game object and the chevron mesh.</summary>
        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_chevronMesh != null) UnityEngine.Object.Destroy(_chevronMesh);
        }

        /// <summary>Cap every live particle's remaining time at FadeSeconds. Scaling startLifetime
        /// by the same factor keeps its fractional position in its life, so the colour gradient
        /// does not pop.</summary>
        void Cut(ParticleSystem system)
        {
            if (system == null) return;
            int max = system.main.maxParticles;
            // The buffer is sized to the larger of the streak and dust caps, which also covers the
            // chevron cap, so one array serves all three systems.
            if (_buffer == null || _buffer.Length < max) _buffer = new ParticleSystem.Particle[Mathf.Max(MaxStreaks, MaxDust)];
            int n = system.GetParticles(_buffer);
            for (int i = 0; i < n; i++)
            {
                float life = _buffer[i].remainingLifetime;
                if (life <= FadeSeconds) continue;
                // Example: 1.4 s left of a 2 s life gives k = 0.25, so the start lifetime becomes
                // 0.5 s and the remaining time 0.35 s, keeping the particle 30% of the way through
                // its life.
                float k = FadeSeconds / life;
                // The floor keeps the start lifetime above zero even when it scales down to almost
                // nothing.
                _buffer[i].startLifetime = Mathf.Max(0.01f, _buffer[i].startLifetime * k);
                _buffer[i].remainingLifetime = FadeSeconds;
            }
            system.SetParticles(_buffer, n);
        }

        void Launch(float along)
        {
            // With every slot in use the launch is dropped silently and the fronts already live
            // carry on.
            for (int i = 0; i < MaxFronts; i++)
            {
                if (_frontLive[i]) continue;
                _frontLive[i] = true;
                _front[i] = along;
                _frontCarry[i] = 0f;
                _frontPhase[i] = UnityEngine.Random.value * Mathf.PI * 2f;
                return;
            }
        }

        /// <summary>Advance each front along the wind and emit its wisps, the loose litter, the
        /// chevrons and the dust.</summary>
        public void Draw(float dt)
        {
            if (!_blowing || _streaks == null || dt <= 0f) return;
            _age += dt;
            // Failsafe: if End is never called, the wind stops itself one second after the boss's
            // wind-up plus the ultimate's window.
            if (_age > (float)BossLadder.UltimateWindUpBase + (float)Tuning.UltimateWindowSeconds + 1f)
            {
                End();
                return;
            }
            float rise = Mathf.Clamp01(_age / RiseSeconds);

            _nextFront -= dt;
            if (_nextFront <= 0f)
            {
                // Only one front is launched per frame, however long the frame was; the time left
                // over carries into the next interval.
                Launch(-_radius);
                _nextFront += GustEvery;
            }
            for (int i = 0; i < MaxFronts; i++)
            {
                if (!_frontLive[i]) continue;
                _front[i] += GustSpeed * dt;
                float a = _front[i];
                // A front retires once it crosses the far edge, which frees its slot for Launch.
                if (a >= _radius) { _frontLive[i] = false; continue; }

                // The chord's half-length at this distance off the centre line.
                float chord = Mathf.Sqrt(Mathf.Max(0f, _radius * _radius - a * a));
                // The emission budget scales with the chord's full length, so a front puts out
                // fewer wisps near the disc's rim; the fractional remainder carries to the next
                // frame.
                _frontCarry[i] += 2f * chord * GustDensity * dt * rise;
                while (_frontCarry[i] >= 1f)
                {
                    float across = UnityEngine.Random.Range(-chord, chord);
                    // An irregular curve bowed back toward the ends, with some along jitter so
                    // the front is not a straight line.
                    float offset = 0.9f * Mathf.Sin(across * 0.28f + _frontPhase[i])
                                 - 0.35f * Mathf.Abs(across) / Mathf.Max(1f, chord) * 2f;
                    float wobble = a + offset + UnityEngine.Random.Range(-1.6f, 1.6f);
                    Streak(wobble, across, GustSpeed * UnityEngine.Random.Range(0.95f, 1.05f),
                        UnityEngine.Random.Range(0.55f, 0.80f), StreakColour, UnityEngine.Random.Range(0.07f, 0.11f));
                    _frontCarry[i] -= 1f;
                }
            }

            _looseCarry += LooseRate * dt * rise;
            while (_looseCarry >= 1f)
            {
                // Slower than the wind, scattered anywhere over the disc.
                Vector2 lit = UnityEngine.Random.insideUnitCircle * _radius;
                // Loose litter rides at 6 m/s (75% of 8), and Streak's exit test shortens its life
                // to match.
                Streak(lit.x, lit.y, GustSpeed * LooseSpeedShare * UnityEngine.Random.Range(0.9f, 1.1f),
                    UnityEngine.Random.Range(0.35f, 0.60f), LooseColour, UnityEngine.Random.Range(0.05f, 0.08f));
                _looseCarry -= 1f;
            }

            DrawChevrons(dt, rise);

            // Dust thrown up anywhere in the disc and carried with the wind until it leaves it.
            _dustCarry += DustRate * dt * rise;
            while (_dustCarry >= 1f)
            {
                Vector2 dot = UnityEngine.Random.insideUnitCircle * _radius;
                Vec2 at = _centre + _dir * SimScalar.FromSingle(dot.x) + _side * SimScalar.FromSingle(dot.y);
                float speed = (float)Tuning.NovaWindSpeed * UnityEngine.Random.Range(0.92f, 1.08f);
                // A mote's life is capped at its travel time to the edge at its own speed; a mote
                // that would live less than 0.25 s is skipped, though it still uses up its place
                // in the rate.
                float life = Mathf.Min(UnityEngine.Random.Range(1.4f, 2.4f), Exit(at) / speed);
                if (life >= 0.25f)
                {
                    Vector3 carry = SimSpace.ToWorld(_dir * SimScalar.FromSingle(speed) + _side * SimScalar.FromSingle(UnityEngine.Random.Range(-0.25f, 0.25f)), UnityEngine.Random.Range(-0.05f, 0.18f));
                    Color dust = DustColour;
                    dust.a *= UnityEngine.Random.Range(0.6f, 1f);
                    _dust.Emit(new ParticleSystem.EmitParams
                    {
                        position = SimSpace.ToWorld(at, UnityEngine.Random.Range(0.12f, 0.9f)),
                        velocity = carry,
                        startColor = dust,
                        startSize = UnityEngine.Random.Range(0.1f, 0.2f),
                        startLifetime = life,
                    }, 1);
                }
                _dustCarry -= 1f;
            }
        }

        /// <summary>Chevrons pointing along the wind, carried with it at its speed.</summary>
        void DrawChevrons(float dt, float rise)
        {
            _chevronCarry += ChevronRate * dt * rise;
            // The angle is negated because a positive Y rotation turns clockwise seen from above,
            // while the sim heading turns counterclockwise.
            float yaw = -Mathf.Atan2((float)_dir.Y, (float)_dir.X) * Mathf.Rad2Deg;
            while (_chevronCarry >= 1f)
            {
                // Chevrons spawn at least a metre inside the rim, and the 0.8 m deducted below
                // stops them short of the edge.
                Vector2 dot = UnityEngine.Random.insideUnitCircle * (_radius - 1f);
                Vec2 at = _centre + _dir * SimScalar.FromSingle(dot.x) + _side * SimScalar.FromSingle(dot.y);
                // Cut off before it reaches the disc's edge.
                float life = Mathf.Min(
                    ChevronLife * UnityEngine.Random.Range(0.85f, 1.15f),
                    (Exit(at) - 0.8f) / (float)Tuning.NovaWindSpeed);
                // The count is still spent on a chevron too short-lived to show, so the rate does
                // not climb near the rim.
                if (life < 0.5f) { _chevronCarry -= 1f; continue; }
                _chevrons.Emit(new ParticleSystem.EmitParams
                {
                    position = SimSpace.ToWorld(at, 0.07f),
                    velocity = SimSpace.ToWorld(_dir * Tuning.NovaWindSpeed, 0f),
                    rotation3D = new Vector3(0f, yaw, 0f),
                    startColor = ChevronColour,
                    startSize = ChevronSize * UnityEngine.Random.Range(0.85f, 1.1f),
                    startLifetime = life,
                }, 1);
                _chevronCarry -= 1f;
            }
        }

        /// <summary><paramref name="along"/> measured from the centre along the wind, in metres;
        /// <paramref name="across"/> is signed and across it. Nothing is spawned outside the disc,
        /// and a wisp's life is cut so it is gone by the time it reaches the disc's edge.</summary>
        void Streak(float along, float across, float speed, float life, Color colour, float width)
        {
            // Both coordinates are measured in the wind's own axes, so this is a plain distance
            // check against the disc.
            if (along * along + across * across > _radius * _radius) return;
            Vec2 at = _centre + _dir * SimScalar.FromSingle(along) + _side * SimScalar.FromSingle(across);
            life = Mathf.Min(life, Exit(at) / speed);
            if (life < 0.12f) return;
            _streaks.Emit(new ParticleSystem.EmitParams
            {
                position = SimSpace.ToWorld(at, UnityEngine.Random.Range(0.25f, 1.5f)),
                velocity = SimSpace.ToWorld(_dir * SimScalar.FromSingle(speed), 0f),
                startColor = colour,
                startSize = width,
                startLifetime = life,
            }, 1);
        }

        /// <summary>Distance from a point inside the disc to its edge, walking along the wind.</summary>
        float Exit(Vec2 at)
        {
            Vec2 from = at - _centre;
            float along = (float)(from.X * _dir.X + from.Y * _dir.Y);
            float inside = (float)(from.X * from.X + from.Y * from.Y) - _radius * _radius;
            // Example: at the centre, with a radius of 10, along is 0 and inside is -100, giving
            // an exit distance of 10; the Max calls keep a point past the edge at zero.
            return Mathf.Max(0f, -along + Mathf.Sqrt(Mathf.Max(0f, along * along - inside)));
        }
    }
}
