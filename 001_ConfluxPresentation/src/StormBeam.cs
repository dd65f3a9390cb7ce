/*
 * Draws a lightning beam each frame between a tail and a head that sit half the state's length
 * behind and ahead of the transform along its forward axis. In narrow mode a jagged spine carries
 * the beam, with three side strands always shown and up to two more added as surge rises. In
 * scattering mode the spine is hidden and a fan of scatter strands spreads across the transform's
 * right axis, with the strand count set by the spread tier and by surge. Colours come from the
 * beam spans through BeamPaint gradients filled by palette callbacks; StrandColours reads
 * _paintStrand, which LateUpdate sets just before each strand's fill. After the state dies, the
 * lines fade over a short window and then the component disables itself, while contact bursts are
 * emitted on overlapping enemies every 0.09 s while it lives.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Execution order 100 makes this LateUpdate run after scripts left at the default order of 0.
    /// </summary>
    [RequireComponent(typeof(EffectView))]
    [DefaultExecutionOrder(100)]
    public sealed class StormBeam : MonoBehaviour
    {
        [SerializeField] float _coreWidth = 0.13f;
        [SerializeField] float _strandWidth = 0.17f;
        [SerializeField] float _strandJag = 0.32f;
        [SerializeField] float _afterSeconds = 0.18f;

        /// <summary>
        /// In narrow mode strands below BaseStrands are always live, and strands 3 and 4 need surge
        /// of at least 1/3 and 2/3. MaxScatterStrands matches the largest ScatterFilaments result:
        /// tier 3 with surge 1 gives 2*(3+2)+2 = 12.
        /// </summary>
        const int BaseStrands = 3;
        const int Strands = 5;
        const int MaxScatterStrands = 12;
        /// <summary>
        /// ScatterTier compares the beam spread against this facet's A(2) and A(3) values.
        /// </summary>
        static readonly FacetDef ScatteringFacet =
            FacetCatalog.Get(FacetId.ScatteringBeam);
        const float SurgeWidth = 1.3f;
        const float SurgeJag = 0.8f;
        const float SurgeBright = 0.9f;
        [SerializeField] EffectView _view;
        [SerializeField] Material _core;
        [SerializeField] Material _halo;
        [SerializeField] ParticleSystem _hand;
        [SerializeField] ParticleSystem _tip;
        [SerializeField] ParticleSystem _contactCrackle;
        [SerializeField] ParticleSystem _contactSparks;
        [SerializeField] ParticleSystem _handSparks;
        [SerializeField] ParticleSystem _tipSparks;
        [SerializeField] ParticleSystem _alongSparks;
        [SerializeField] ParticleSystem _alongCrackle;
        [SerializeField] Light _light;
        /// <summary>
        /// A value of -1 means the core material has not been read yet; Heat fills this and
        /// _coreHeart on its first call.
        /// </summary>
        float _coreIntensity = -1f;
        float _coreHeart;

        const float BraidIntensity = 0.9f;

        BoltLines _spine;
        BoltLines[] _strands;
        BoltLines[] _scatterStrands;
        float[] _strandBeat;
        float[] _strandClock;
        float[] _strandStrength;
        float _spineClock;
        const float ContactEverySeconds = 0.09f;
        float _contactClock;
        /// <summary>
        /// Records how many strands were shown on the last live frame, so the dead branch fades the
        /// same count.
        /// </summary>
        int _liveStrands = BaseStrands;
        bool _handOff;
        /// <summary>
        /// A value of -1 means the beam is still alive; from 0 upward it counts seconds since
        /// death.
        /// </summary>
        float _deadFor = -1f;
        /// <summary>
        /// Tells StrandColours which strand is being painted, because the colour callback's
        /// signature has no index parameter.
        /// </summary>
        int _paintStrand;
        BeamPaint.Colours _strandColours;
        public const float HandOffSeconds = 0.05f;
        /// <summary>
        /// This is 0 while alive, 0.05 s when the death hands off to the lance, and otherwise the
        /// serialized fade time.
        /// </summary>
        public float AfterSeconds =>
            _deadFor < 0f ? 0f :
                _handOff ? HandOffSeconds : _afterSeconds;
        readonly System.Collections.Generic.List<Vector3> _contacts = new();
        readonly System.Collections.Generic.List<float> _contactFractions = new();
        readonly Gradient _coreGradient = new();
        readonly Gradient _haloGradient = new();
        readonly Gradient _scatterHaloGradient = new();
        readonly Gradient _strandGradient = new();
        /// <summary>
        /// Static readonly delegates are built once and reused by every Fill call.
        /// </summary>
        static readonly BeamPaint.Colours CoreColoursFn = new BeamPaint.Colours(CoreColours);
        static readonly BeamPaint.Colours HaloColoursFn = new BeamPaint.Colours(HaloColours);
        static readonly BeamPaint.Colours ScatterHaloColours = new BeamPaint.Colours(PaintScatterHalo);

        void Awake()
        {
            if (_view == null) _view = GetComponent<EffectView>();
            // This delegate is per instance because StrandColours reads the instance fields
            // _paintStrand and _strandStrength.
            _strandColours = new BeamPaint.Colours(StrandColours);
            _spine = new BoltLines(transform, _core, _halo,
                                   points: 17, forks: 2,
                                   forkPoints: 5);
            _spine.Taper(true);
            _strands = new BoltLines[Strands];
            _scatterStrands = new BoltLines[MaxScatterStrands];
            // Irregular beats, so the light swells and hesitates rather
            // than flickering on a clock.
            _strandBeat = new[] { 0.035f, HandOffSeconds, 0.065f, 0.042f, 0.058f };
            // Clocks and strengths are sized to the larger scatter set, so both strand arrays can
            // share them by index.
            _strandClock = new float[MaxScatterStrands];
            _strandStrength = new float[MaxScatterStrands];
            // Only the narrow strands are built up front; scatter strands are created on first use
            // in LateUpdate.
            for (var i = 0; i < Strands; i++)
            {
                _strands[i] = NewStrand(branches: false);
                _strandStrength[i] = 1f;
            }
        }

        BoltLines NewStrand(bool scattering = false, bool branches = false)
        {
            var line = new BoltLines(transform, _core, scattering ? _halo : null,
                                     points: 17,
                                     forks: branches ? 1 : 0,
                                     forkPoints: 5);
            if (scattering) line.SetForkStyle(0.9f, 1f);
            // A strand created mid-effect picks up the owner's current opacity straight away.
            line.SetOpacity(_view.OwnerAlpha);
            line.Taper(true);
            return line;
        }

        void LateUpdate()
        {
            _spine.SetOpacity(_view.OwnerAlpha);

            // Opacity is refreshed on every line before the null-state return, so hidden lines
            // still track the owner's alpha.
            foreach (var strand in _strands) strand?.SetOpacity(_view.OwnerAlpha);
            foreach (var strand in _scatterStrands) strand?.SetOpacity(_view.OwnerAlpha);
            var state = _view.State;
            if (state == null || _core == null) return;
            var length = (float)state.Length;
            var direction = transform.forward;
            // For length 4, tail and head sit 2 units behind and 2 units ahead of the transform.
            var tail = transform.position - direction * (length * 0.5f);
            var head = transform.position + direction * (length * 0.5f);
            var spans = _view.BeamStretches;
            // Clamped to 0.01 so the span helpers never get a zero or negative length.
            var chargeLength = Mathf.Max(0.01f, length);
            var tint = Lightning.PlainBeam;
            var braided = BeamSpans.Braided(spans, chargeLength);
            var hasFunded = BeamSpans.Longest(spans, ReactedState.None, out var funded);
            // When no span is found, fundedTone falls back to the plain beam tint.
            var fundedTone = hasFunded ? Tone(funded) : tint;
            var blend = BeamSpans.Coverage(spans, chargeLength);
            var spread = (float)state.BeamSpread;
            var scattering = state.BeamSpread > SimScalar.Zero;
            var strands = scattering ? _scatterStrands : _strands;
            // The set not in use for the current mode is hidden, so switching between narrow and
            // scattering leaves no stale lines.
            foreach (var strand in scattering ? _strands : _scatterStrands)
                strand?.Hide();

            if (state.Dead)
            {
                // The hand-off decision is latched on the first dead frame only.
                if (_deadFor < 0f)
                {
                    _deadFor = 0f;
                    _handOff = _view.Loop != null
                        && EffectLook.HandsOffToLance(_view.Loop.EventWorld, state);
                }
                _deadFor += Time.deltaTime;
                // With a fade time of 0.18 s, 0.09 s after death gives fraction 0.5 and strands
                // drawn at 75% width.
                var fraction = _deadFor / (_handOff ? HandOffSeconds : _afterSeconds);
                if (fraction >= 1f)
                {
                    _spine.Hide();
                    foreach (var line in strands) line?.Hide();
                    // Disabling stops LateUpdate, so the faded lines are not redrawn.
                    enabled = false;
                    return;
                }
                var fade = Lightning.Fading(hasFunded ? fundedTone : tint, fraction);
                if (!scattering) _spine.Show(_coreWidth, fade, false);
                for (var s = 0; s < _liveStrands && s < strands.Length; s++)
                {
                    strands[s]?.Show(_strandWidth * (1f - fraction * 0.5f), fade, false);
                }
                return;
            }

            var delta = Time.deltaTime;
            // Surge stays 0 when the view has no loop.
            var surge = _view.Loop == null
                ? 0f : EffectLook.Surge01(state, _view.Loop.VisualTick);
            // Surge 1 more than doubles line width (1 + 1.3 = 2.3).
            var widthFactor = 1f + SurgeWidth * surge;

            if (scattering)
            {
                _spine.Hide();
            }
            else
            {
                _spineClock += delta;
                // The spine re-jags every 0.045 s and only follows the moved ends in between. A
                // fork appears with chance 0.35 at surge 0 and 0.9 at surge 1.
                if (_spineClock >= 0.045f)
                {
                    _spineClock = 0f;
                    _spine.Jag(tail, head,
                        amplitude: 0.06f * (1f + SurgeJag * surge),
                        forkLength: Random.value < 0.35f + 0.55f * surge
                            ? Random.Range(SurgeJag, 1.8f) * (1f + surge)
                            : 0f);
                }
                else _spine.Follow(tail, head);
                // A braided beam uses a fixed heat that overrides surge.
                if (braided) _spine.SetHeat(BraidIntensity, 0f);
                else if (surge > 0f) Heat(_spine, surge);
                else _spine.ClearHeat();
                BeamPaint.Fill(_coreGradient, spans, chargeLength, tint, CoreColoursFn);
                BeamPaint.Fill(_haloGradient, spans, chargeLength, Lightning.Halo, HaloColoursFn);
                // Width jitters by up to 10% each frame.
                _spine.Show(_coreWidth * widthFactor * Random.Range(0.9f, 1.1f),
                    _coreGradient, _haloGradient, tint, true);
            }

            var across = transform.right;
            // The spread is in degrees; half of it becomes the fan's half-angle in radians, and
            // the radius sets how far apart the start points lie across the beam.
            var fanMetres = scattering ? (float)state.Radius : 0f;
            var fanHalf = scattering ? spread * 0.5f * Mathf.Deg2Rad : 0f;
            var live = scattering ? ScatterFilaments(state.BeamSpread, surge) : Strands;
            // Reset to 0 and then raised to the highest shown index plus one.
            _liveStrands = 0;
            if (scattering)
            {
                BeamPaint.Fill(_scatterHaloGradient, spans, chargeLength,
                    ScatterHalo(tint), ScatterHaloColours);
            }
            for (var n = 0; n < strands.Length; n++)
            {
                // Strands past the live count are hidden in both modes; in narrow mode the surge
                // thresholds also apply.
                if (n >= live ||
                    (!scattering && n >= BaseStrands &&
                     surge < (n - BaseStrands + 1) / 3f))
                {
                    strands[n]?.Hide();
                    continue;
                }
                _liveStrands = n + 1;

                var outer = n == 0 || n == live - 1;
                // In scattering, odd-numbered strands and the two outermost strands fork.
                var fork = scattering && ((n & 1) == 1 || outer);
                // Scatter strands are created here on first use, with branches.
                var strand = strands[n] ??= NewStrand(scattering, branches: scattering);
                // Maps n onto -1..1 across the fan, so live 6 gives n=0 → -1, n=2 → -0.2 and n=5 →
                // 1. In narrow mode the fan angle and width are 0, so every strand ends at head.
                var fraction = 2f * n / (live - 1f) - 1f;
                var strandAngle = fanHalf * fraction;
                var head2 = tail + across * (fanMetres * fraction)
                    + length * (direction * Mathf.Cos(strandAngle) + across * Mathf.Sin(strandAngle));
                // Outer scatter strands get a sideways push: +right for the first strand, -right
                // for the last.
                var spread3 = scattering && outer
                    ? (n == 0 ? across : -across)
                    : Vector3.zero;
                _strandClock[n] += delta;
                // Each strand keeps its own clock and re-jags on its own beat.
                if (_strandClock[n] >= _strandBeat[n % _strandBeat.Length])
                {
                    _strandClock[n] = 0f;
                    // The new strength scales this strand's alpha until its next re-jag, through
                    // both the tone below and StrandColours.
                    _strandStrength[n] = Random.Range(0.45f, 0.95f);
                    // n % 3 cycles the jag factor through 0.7, 1.0 and 1.3.
                    var jag = _strandJag * (0.7f + 0.3f * (n % 3)) * (1f + SurgeJag * surge);
                    // Forking strands stray further at higher tiers: tier 3 gives length × 0.145,
                    // then a random factor and up to 40% more at full surge.
                    var strayMetres = fork
                        ? length * (0.075f + 0.035f * (ScatterTier(state.BeamSpread) - 1))
                            * Random.Range(0.75f, 1.15f) * (1f + 0.4f * surge)
                        : 0f;
                    strand.Jag(tail, head2, jag, strayMetres, false, 0f, spread3);
                }
                else strand.Follow(tail, head2, spread3);
                if (braided) strand.SetHeat(BraidIntensity, 0f);
                else if (surge > 0f) Heat(strand, surge);
                else strand.ClearHeat();
                // Must be set before Fill, because StrandColours reads it while the gradient is
                // built.
                _paintStrand = n;
                var tone = tint;
                tone.a *= _strandStrength[n] * (scattering ? 0.84f : 1f);
                BeamPaint.Fill(_strandGradient, spans, chargeLength, tone, _strandColours);
                var strandWidth = _strandWidth * (scattering ? 1.22f : 1f);
                strand.Show(strandWidth * widthFactor, _strandGradient,
                    scattering ? _scatterHaloGradient : null, tone, fork);
            }

            // The end rigs take the core colour sampled at the beam's start and end.
            var heatStart = BeamPaint.At(spans, 0f, tint, CoreColoursFn);
            var heatEnd = BeamPaint.At(spans, chargeLength, tint, CoreColoursFn);
            TintRig(_hand, heatStart);
            TintRig(_tip, heatEnd);
            TintRig(_handSparks, heatStart);
            TintRig(_tipSparks, heatEnd);
            var alongStart = tint;
            var alongEnd = tint;
            // The along-beam particles switch to the funded span's colours only once coverage
            // reaches half.
            if (hasFunded && blend >= 0.5f) CoreColours(funded, out alongStart, out alongEnd);
            TintRig(_alongSparks, alongStart);
            TintRig(_alongCrackle, alongEnd);
            // The light moves from the plain tint toward the funded tone as coverage grows.
            if (_light != null) _light.color = Color.Lerp(tint, fundedTone, blend);
            Place(_hand, tail);
            Place(_tip, head);

            _contactClock += delta;
            // Contacts are refreshed about every 0.09 s rather than every frame.
            if (_contactClock >= ContactEverySeconds)
            {
                _contactClock = 0f;
                Contacts(state, tail, head, spans, tint);
            }
        }

        static int ScatterFilaments(SimScalar spread, float surge)
            => 2 * (ScatterTier(spread) + 2) +
               Mathf.RoundToInt(2f * Mathf.Clamp01(surge));

        static int ScatterTier(SimScalar spread)
        {
            if (spread >= ScatteringFacet.A(3)) return 3;
            if (spread >= ScatteringFacet.A(2)) return 2;
            return 1;
        }

        /// <summary>
        /// Surge 1 raises intensity by 90% and the heart value by 50%, with the heart capped at 1.
        /// </summary>
        void Heat(BoltLines bolt, float surge)
        {
            // Read from the material rather than left to a guess.
            if (_coreIntensity < 0f)
            {
                _coreIntensity = _core.HasProperty("_Intensity")
                    ? _core.GetFloat("_Intensity") : 1f;
                _coreHeart = _core.HasProperty("_Core")
                    ? _core.GetFloat("_Core") : 0f;
            }
            bolt.SetHeat(_coreIntensity * (1f + BraidIntensity * surge),
                Mathf.Min(1f, _coreHeart * (1f + 0.5f * surge)));
        }

        /// <summary>
        /// Blizzard gets a dedicated beam colour; every other state uses the element palette.
        /// </summary>
        static Color PairTone(ReactedState state) => state == ReactedState.Blizzard
            ? Lightning.BlizzardBeam : ElementPalette.For(state);

        static Color Tone(in BeamSpan span) => span.State == ReactedState.Conflux
            ? ElementPalette.For(ReactedState.Conflux) : PairTone(span.State);

        /// <summary>
        /// A Conflux span runs between its two braided element colours; any other span is one solid
        /// colour.
        /// </summary>
        static void CoreColours(in BeamSpan span, out Color start, out Color end)
        {
            if (span.State == ReactedState.Conflux)
            {
                ElementPalette.Braid(span.First, span.Second, out start, out end);
            }
            else
            {
                start = PairTone(span.State);
                end = start;
            }
        }

        /// <summary>
        /// Both ends take the same alpha, derived from Lightning.Halo.a, whatever alpha the palette
        /// colour had.
        /// </summary>
        static void HaloColours(in BeamSpan span, out Color start, out Color end)
        {
            CoreColours(span, out start, out end);
            var alpha = SurgeJag * Lightning.Halo.a / 0.6f;
            start.a = alpha;
            end.a = alpha;
        }

        /// <summary>
        /// Scatter halos use a fixed alpha of 0.24.
        /// </summary>
        static Color ScatterHalo(Color colour) { colour.a = 0.24f; return colour; }
        static void PaintScatterHalo(in BeamSpan span, out Color start, out Color end)
        {
            CoreColours(span, out start, out end);
            start = ScatterHalo(start);
            end = ScatterHalo(end);
        }

        /// <summary>
        /// For Conflux spans, odd strands take the end colour and even strands the start colour, so
        /// neighbouring strands alternate the two elements. Alpha is then scaled by the strand's
        /// current strength.
        /// </summary>
        void StrandColours(in BeamSpan span, out Color start, out Color end)
        {
            CoreColours(span, out start, out end);
            if (span.State == ReactedState.Conflux)
            {
                if (_paintStrand % 2 == 1) start = end;
                else end = start;
            }
            var strength = _strandStrength[_paintStrand];
            start.a *= strength;
            end.a *= strength;
        }


        /// The rig's tints carry the same colours for the light to match.
        void TintRig(ParticleSystem system, Color colour)
        {
            if (system == null) return;
            var main = system.main;
            // Multiplying the whole colour scales its RGB as well as its alpha by the owner's
            // alpha.
            colour *= _view.OwnerAlpha;
            main.startColor = new ParticleSystem.MinMaxGradient(colour);
        }

        /// The rig stays held at the tail and head, so the
        /// hands appear to take up the beam from its own ends.
        static void Place(ParticleSystem system, Vector3 at)
        {
            if (system != null) system.transform.position = at;
        }

        /// <summary>
        /// Tests in simulation space whether each live enemy overlaps the beam and emits crackle
        /// and spark bursts at each hit. In narrow mode a hit is the distance from the enemy to the
        /// nearest point on the segment within the two radii summed; in scattering mode it is the
        /// fan outline, or the state's own shape when the length is zero.
        /// </summary>
        void Contacts(EffectState state, Vector3 from, Vector3 to,
                      System.Collections.Generic.IReadOnlyList<BeamSpan> spans,
                      Color plain)
        {
            var world = _view.Loop?.World;
            if (world == null) return;
            _contacts.Clear();
            _contactFractions.Clear();
            var from2 = SimSpace.ToSim(from);
            var step = SimSpace.ToSim(to) - from2;
            // Despite its name this holds the squared length, so dot / stepLength is the 0..1
            // projection fraction. The floor avoids dividing by zero when tail and head coincide.
            var stepLength = Mathf.Max(0.0001f, (float)step.LengthSquared);
            var scattering = state.BeamSpread > SimScalar.Zero;
            System.Span<Vec2> outline = stackalloc Vec2[15];
            var useOutline = scattering && state.Length > SimScalar.Zero;
            // The outline is filled only when scattering with a positive length.
            if (useOutline) state.ScatteringOutline(outline);
            var baseRadius = (float)state.Radius;
            foreach (var target in world.Enemies)
            {
                if (!target.Alive) continue;
                // The enemy's interpolated position is used, so hits line up with where enemies
                // are drawn.
                var center = _view.Loop.Interpolated(target.Id, target.Position);
                var fraction = Mathf.Clamp01(
                    (float)Vec2.Dot(center - from2, step) / stepLength);
                var on = from2 + step * SimScalar.FromSingle(fraction);
                var radiusSum = baseRadius + (float)target.Radius;
                bool overlaps;
                if (!useOutline && !scattering)
                {
                    var between = center - on;
                    overlaps = (float)between.LengthSquared <= radiusSum * radiusSum;
                }
                else
                {
                    var patch = state;
                    overlaps = useOutline
                        ? EffectState.OverlapsScatteringOutline(
                            Capsule.Circle(center, target.Radius), outline, out _)
                        : patch.OverlapsShape(
                            Capsule.Circle(center, target.Radius), out _);
                }
                if (overlaps)
                {
                    // Scattering hits burst at the enemy centre at beam height; narrow hits burst
                    // at the nearest point along the beam.
                    _contacts.Add(scattering ? SimSpace.ToWorld(center, from.y)
                                             : Vector3.Lerp(from, to, fraction));
                    _contactFractions.Add(fraction);
                }
            }
            for (var i = 0; i < _contacts.Count; i++)
            {
                var at = _contacts[i];
                Color lit;
                // The 0..1 fraction times the beam length gives the distance at which the span
                // colour is looked up.
                lit = BeamSpans.At(spans, _contactFractions[i] * (float)state.Length, out var lean)
                    ? Tone(lean)
                    : plain;
                // Each contact emits two crackle particles and three sparks.
                if (_contactCrackle != null)
                    _contactCrackle.Emit(new ParticleSystem.EmitParams
                    {
                        position = at, applyShapeToPosition = true,
                        startColor = (Color32)(lit * _view.OwnerAlpha)
                    }, 2);
                if (_contactSparks != null)
                    _contactSparks.Emit(new ParticleSystem.EmitParams
                    {
                        position = at, applyShapeToPosition = true,
                        startColor = (Color32)(lit * _view.OwnerAlpha)
                    }, 3);
            }
        }
    }
}
