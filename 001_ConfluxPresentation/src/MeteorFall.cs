using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A cast's falling or rolling rock, its shadow and its converging pull
    /// ring. A falling rock records where it is each frame so that a player
    /// can collect the landing afterwards.
    /// </summary>
    [RequireComponent(typeof(EffectView))]
    public sealed class MeteorFall : MonoBehaviour
    {
        /// <summary>Particle systems whose start size scales with the cast's radius.</summary>
        [SerializeField] private ParticleSystem[] _sized = Array.Empty<ParticleSystem>();

        /// <summary>The shadow's tint at full strength.</summary>
        [SerializeField] private Color _shadowColour = new Color(0.03f, 0.01f, 0.01f, 0.85f);

        [SerializeField] private float _spinDegreesPerSecond = 260f;

        /// <summary>The radius the effect's sizes were authored at.</summary>
        public const float AuthoredRadius = 3f;
        public const float RockSize = 1.6f;
        public const float ShadowDiameter = 2.6f;
        public const float RockShare = 0.8f;

        /// <summary>How long an unclaimed landing is kept.</summary>
        public const float LandingKeptSeconds = 0.5f;

        /// <summary>How close a crossing point must be to a landing's ground.</summary>
        public const float LandingReach = 0.4f;

        /// <summary>The rock's diameter for a cast of this radius.</summary>
        public static float RockDiameter(EffectState state, float radius)
        {
            // A falling rock's size follows the radius directly (radius 3 gives 2.4); any other
            // rock is 1.6 at the authored radius of 3.
            return EffectLook.FallingRock(state.Source) ? RockShare * radius : RockSize * radius / AuthoredRadius;
        }

        /// <summary>One handed-off landing: where it was, where it was heading, and the clock it happened at.</summary>
        public struct Landing
        {
            public Vector3 Ground;
            public Vector3 Centre;
            public Quaternion Stone;
            public float At;

            /// <summary>Only the cast with this id may collect it; a stale handoff is ignored.</summary>
            public int EffectId;

            /// <summary>Only this world may collect its handed-off fall.</summary>
            public object World;
        }

        private const int PullStreaks = 10;
        private const int PullSamples = 8;

        /// <summary>How long the pull ring is shown after the cast starts.</summary>
        private const float PullVisualSeconds = 0.5f;

        [SerializeField] private EffectView _view;
        [SerializeField] private Transform _rock;
        [SerializeField] private Transform _stone;
        [SerializeField] private Renderer _shadow;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SizeId = Shader.PropertyToID("_Size");

        private UnityEngine.ParticleSystem.MinMaxCurve[] _authored;

        // Per-instance tint through one block (never the material: FX pool
        // instances share theirs, and two active casts' shadows must not
        // repaint each other).
        private MaterialPropertyBlock _block;

        private bool _placed;
        private bool _landed;

        /// <summary>The polarity's converging streaks.</summary>
        private EffectRibbon _pull;

        /// <summary>This cast pulls through its launch window.</summary>
        private bool _showsPolarity;

        /// <summary>Its own radius, held for the pull's frames.</summary>
        private float _pullRadius;

        // The last drawn centre, for the roll.
        private Vector3 _lastCentre;
        private bool _hasLastCentre;

        // Whether the rolling direction has been worked out for this cast.
        private bool _aimed;

        private bool _rolls;
        private int _aimedFor;
        private Vector3 _way = Vector3.right;

        /// <summary>Recent landings by their meteor, waiting to be collected.</summary>
        private static readonly Dictionary<MeteorFall, Landing> Landings = new Dictionary<MeteorFall, Landing>();

        /// <summary>A disabled meteor's landing can no longer be collected.</summary>
        private void OnDisable()
        {
            Landings.Remove(this);
        }

        private static readonly List<MeteorFall> Stale = new List<MeteorFall>();

        private static void Prune()
        {
            Stale.Clear();
            foreach (KeyValuePair<MeteorFall, Landing> pair in Landings)
            {
                // A destroyed meteor compares equal to null and is pruned along with landings
                // older than 0.5 seconds.
                if (pair.Key == null || Time.time - pair.Value.At > LandingKeptSeconds)
                {
                    Stale.Add(pair.Key);
                }
            }

            // Removal waits until the scan is done, because a dictionary cannot change while it is
            // being enumerated.
            foreach (MeteorFall dead in Stale)
            {
                Landings.Remove(dead);
            }
        }

        /// <summary>
        /// Hand back the most recent landing that matches this world and that
        /// cast, and remove it. <paramref name="effectId"/> 0 matches any cast,
        /// but then the crossing point must lie within reach of the landing.
        /// </summary>
        public static bool TryTakeLanding(object world, Vector3 ground, out Landing landing, int effectId = 0)
        {
            landing = default;
            MeteorFall best = null;
            var found = false;
            Prune();
            foreach (KeyValuePair<MeteorFall, Landing> pair in Landings)
            {
                if (!ReferenceEquals(pair.Value.World, world) || (effectId != 0 && pair.Value.EffectId != effectId))
                {
                    continue;
                }

                // Without a cast id the crossing point has to be near the
                // recorded landing.
                float dx = pair.Value.Ground.x - ground.x, dz = pair.Value.Ground.z - ground.z;
                // This is the same 0.4 reach as LandingReach, compared as squared horizontal
                // distance.
                if (effectId == 0 && dx * dx + dz * dz > 0.4f * 0.4f)
                {
                    continue;
                }

                // Among matches the newest time wins, and a tie goes to the one seen later.
                if (!found || pair.Value.At >= landing.At)
                {
                    landing = pair.Value;
                    best = pair.Key;
                    found = true;
                }
            }

            if (found)
            {
                Landings.Remove(best);
            }

            return found;
        }

        public static readonly Vector3 FallFrom = new Vector3(-2.4f, 4.4f, 0.6f);

        /// <summary>
        /// Where the falling rock stands as a share of the way along its
        /// fall: it eases in from <see cref="FallFrom"/>, scaled, to the ground.
        /// </summary>
        public static Vector3 RockOffset(float progress, float scale) => RockOffset(progress, scale, FallFrom);

        public static Vector3 RockOffset(float progress, float scale, Vector3 from)
        {
            var eased = Mathf.Clamp01(progress);
            // The share of the start offset runs from 1 at progress 0, through 0.625 at 0.5, to 0
            // at 1; the drop speeds up toward the ground.
            return from * (scale * (1f - 0.5f * (eased + eased * eased)));
        }

        /// <summary>The rolling rock's offset along its way, at the sim's rolling speed.</summary>
        public static Vector3 RollOffset(Vector3 way, float fallSeconds, float height, float seconds) =>
            RollingRock.Fall(way, (float)Tuning.RollingBoulderSpeed, fallSeconds, height, seconds);

        private void Awake()
        {
            RememberAuthoredSizes();
        }

        private void RememberAuthoredSizes()
        {
            if (_authored != null)
            {
                return;
            }

            _authored = new UnityEngine.ParticleSystem.MinMaxCurve[_sized.Length];
            for (var i = 0; i < _sized.Length; i++)
            {
                if (_sized[i] != null)
                {
                    // Sizes are read before anything scales them, so a pooled instance always
                    // scales from the authored sizes.
                    _authored[i] = _sized[i].main.startSize;
                }
            }
        }

        internal void ResetForReuse()
        {
            RememberAuthoredSizes();
            _placed = _landed = _hasLastCentre = _aimed = false;
            if (_pull != null)
            {
                _pull.Visible = false;
            }

            for (var i = 0; i < _sized.Length; i++)
            {
                if (_sized[i] != null)
                {
                    UnityEngine.ParticleSystem.MainModule main = _sized[i].main;
                    main.startSize = _authored[i];
                }
            }
        }

        private void LateUpdate()
        {
            EffectState boulder = _view != null ? _view.State : null;
            if (boulder == null || _view.Loop == null)
            {
                return;
            }

            // The cast's radius as a share of the authored one.
            var world = (float)(boulder.Radius / SimScalar.FromRaw(3L << 32));
            if (boulder.Dead)
            {
                // A dead cast lands only once its view has ended or this loop runs the sim;
                // otherwise it keeps drawing from its last state.
                if (_view.Ended || _view.Loop.OwnsSimulation)
                {
                    Land();
                    return;
                }
            }

            float progress = EffectView.BurstProgress(boulder, _view.Loop.FriendlyTick);

            var scale = RockDiameter(boulder, (float)boulder.Radius);
            Vector3 offset;
            // Aiming runs again when a pooled instance is given a different cast id.
            if (!_aimed || _aimedFor != boulder.Id)
            {
                _aimed = true;
                _aimedFor = boulder.Id;
                _rolls = EffectLook.RollsBoulder(_view.Loop.EventWorld, boulder, out Vec2 heading);
                _showsPolarity = EffectLook.ShowsPolarity(_view.Loop.EventWorld, boulder);
                _pullRadius = _showsPolarity ? EffectLook.PolarityRadius(_view.Loop.EventWorld, boulder) : 0f;

                // A rolling rock follows the heading the sim gives it.
                _way = _rolls
                    ? new Vector3((float)heading.X, 0, (float)heading.Y).normalized
                    : Vector3.right;
            }

            DrawPolarity(boulder);

            var fall = EffectView.BurstFallTicks(boulder) * (float)Tuning.TickSeconds;
            offset = _rolls
                ? RollOffset(_way, fall, FallFrom.y * world, (_view.Loop.FriendlyTick - boulder.FireTick) * (float)Tuning.TickSeconds)
                : RockOffset(progress, world);

            // A fragment arcs from its previous position to its current one.
            if (EffectLook.MeteorFragment(boulder))
            {
                // The fragment goes from its previous position to its current one; its height,
                // 8·p·(1−p) times the scale, peaks at 2 times the scale when progress is 0.5.
                Vec2 delta = boulder.PreviousPosition - boulder.Position;
                offset = new Vector3((float)delta.X, 0, (float)delta.Y) * (1f - progress)
                    + Vector3.up * (4f * progress * (1f - progress) * world * 2f);
            }

            if (_rock != null)
            {
                // The rock is raised by half its diameter so that it rests on the ground instead
                // of sinking into it.
                _rock.position = transform.position + offset + Vector3.up * (scale * 0.5f);
            }

            if (_stone != null)
            {
                _stone.localScale = Vector3.one * scale;

                // A rolling rock turns by the ground its centre covered; any
                // other rock spins at a fixed rate.
                if (_rolls && _rock != null)
                {
                    RollBy(_rock.position, scale);
                }
                else
                {
                    _stone.rotation *= Quaternion.Euler(
                        _spinDegreesPerSecond * Time.deltaTime,
                        _spinDegreesPerSecond * 0.6f * Time.deltaTime,
                        0f);
                }

                if (_rock != null && EffectLook.FallingRock(boulder.Source))
                {
                    Record();
                }
            }

            // The same frame's centre is next frame's rolling base.
            if (_rock != null)
            {
                // The centre is stored after the roll has used it, so RollBy always compares with
                // the previous frame.
                _lastCentre = _rock.position;
                _hasLastCentre = true;
            }

            if (!_placed)
            {
                _placed = true;
                SizeLanding(world);

                // The rock's own sparks restart with the fall.
                if (_rock != null)
                {
                    foreach (var emitter in _rock.GetComponentsInChildren<ParticleSystem>())
                    {
                        // Clearing first means a pooled rock's old sparks do not show at the new
                        // spot.
                        emitter.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        emitter.Play(false);
                    }
                }
            }

            if (_shadow != null && EffectLook.IsFirestormMeteor(boulder))
            {
                _shadow.enabled = false;
            }

            if (_shadow != null && _shadow.enabled)
            {
                // The shadow grows and darkens as the rock comes down.
                var diameter = ShadowDiameter / RockSize * scale * Mathf.Lerp(0.3f, 1f, progress);
                _shadow.transform.localScale = new Vector3(diameter, diameter, 1f);

                _block ??= new MaterialPropertyBlock();
                _shadow.GetPropertyBlock(_block);
                Color tint = _shadowColour;
                tint.a *= Mathf.Lerp(0.25f, 1f, progress);
                _block.SetColor(ColorId, tint);
                _block.SetVector(SizeId, new Vector4(diameter, diameter, 0f, 0f));
                _shadow.SetPropertyBlock(_block);
            }
        }

        /// <summary>The polarity's converging streaks, drawn where the cast is: the streaks spiral in toward the centre over the pull and fade out towards its end.</summary>
        private void DrawPolarity(EffectState state)
        {
            float age = (_view.Loop.FriendlyTick - state.StartTick) * (float)Tuning.TickSeconds;
            if (!_showsPolarity || age >= PullVisualSeconds || _view.OwnerAlpha <= 0f)
            {
                if (_pull != null)
                {
                    _pull.Visible = false;
                }

                return;
            }

            if (_pull == null)
            {
                _pull = EffectRibbon.Create(transform, "Meteor Polarity", 80, 3);
            }

            float p = Mathf.Clamp01(age / PullVisualSeconds);
            Vector3 floor = transform.position + Vector3.up * 0.08f;

            float from = 0.86f, to = 0.15f;
            float radius = _pullRadius;
            // The inner edge eases from 0.86 to 0.15 of the radius, fast at first.
            float start = Mathf.Lerp(from, to, 1f - (1f - p) * (1f - p));
            float end = Mathf.Min(1f, start + Mathf.Lerp(0.38f, 0.18f, p));
            // The streaks stay fully visible until progress 0.45 and have faded out by its end.
            float near = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, p));
            float alpha = near * _view.OwnerAlpha;
            for (var i = 0; i < PullStreaks; i++)
            {
                // The azimuths are spaced unevenly on purpose, so the streaks do not form a
                // regular star.
                float azimuth = (i + 0.15f * Mathf.Sin(i * 2.4f)) * (2f * Mathf.PI / PullStreaks);
                for (var s = 0; s < PullSamples; s++)
                {
                    float t = s / (float)(PullSamples - 1);
                    float body = azimuth + 0.46f * (1f - t) + 0.24f * p;
                    var outward = new Vector3(Mathf.Cos(body), 0f, Mathf.Sin(body));
                    var tangent = new Vector3(-outward.z, 0, outward.x);
                    Vector3 at = floor + outward * (Mathf.Lerp(start, end, t) * radius);
                    float width = radius * Mathf.Lerp(0.029f, 0.012f, t);

                    // Each streak fades out at both ends, softer toward its outer reach.
                    float fade = s is 0 or PullSamples - 1 ? 0f : Mathf.Sin(Mathf.PI * t) * (1f - 0.55f * t);
                    Color colour = Color.Lerp(new Color(1.5f, 0.83f, 0.3f), new Color(1.1f, 0.23f, 0.06f), t);
                    colour.a = alpha * fade;
                    int ring = i * PullSamples + s;
                    _pull.Set(ring, 1, at, colour);
                    // The side vertices are fully transparent, so each streak is soft across its
                    // width.
                    colour.a = 0f;
                    _pull.Set(ring, 0, at - tangent * width, colour);
                    _pull.Set(ring, 2, at + tangent * width, colour);
                }
            }

            _pull.Draw();
        }

        /// <summary>Turn the stone by the ground its centre crossed since the last drawn frame, as a round body rolling along it.</summary>
        private void RollBy(Vector3 centre, float diameter)
        {
            if (!_hasLastCentre)
            {
                return;
            }

            Vector3 step = centre - _lastCentre;
            step.y = 0;
            float distance = step.magnitude;
            if (distance > 1e-05f)
            {
                // Rolling without slipping turns the stone by distance divided by radius, in
                // radians, about the axis at right angles to the move.
                _stone.Rotate(Vector3.Cross(Vector3.up, step / distance), distance / (diameter * 0.5f) * Mathf.Rad2Deg, Space.World);
            }
        }

        /// <summary>Recorded for a player to collect: the ground, the rock's centre and the stone's rotation as drawn this frame.</summary>
        private void Record()
        {
            Landings[this] = new Landing
            {
                Ground = transform.position,
                Centre = _rock.position,
                Stone = _stone.rotation,
                At = Time.time,
                World = _view.Loop,
                EffectId = _view.State.Id,
            };
        }

        internal void ConfirmLanding(EffectState state)
        {
            RememberAuthoredSizes();
            // The sizes are scaled before landing so a landing that is confirmed late still
            // matches the cast's radius.
            SizeLanding((float)state.Radius / AuthoredRadius);
            Land();
        }

        private void SizeLanding(float scale)
        {
            for (var i = 0; i < _sized.Length; i++)
            {
                if (_sized[i] != null)
                {
                    UnityEngine.ParticleSystem.MainModule main = _sized[i].main;
                    main.startSize = ParticleSizes.Scaled(_authored[i], scale);
                }
            }
        }

        private void Land()
        {
            if (_landed)
            {
                return;
            }

            _landed = true;
            if (_pull != null)
            {
                _pull.Visible = false;
            }

            // Stale landings are pruned when a rock lands, so they do not build up while nothing
            // is collecting them.
            Prune();

            if (_rock != null)
            {
                foreach (MeshRenderer parts in _rock.GetComponentsInChildren<MeshRenderer>())
                {
                    parts.enabled = false;
                }
            }

            if (_shadow != null)
            {
                _shadow.enabled = false;
            }
        }
    }
}
