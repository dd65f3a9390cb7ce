using System;
using System.Collections.Generic;
using Conflux.Characters;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// A beam's blast as the spans it lays: every stretch along it that reads as one reaction.
    public readonly struct BeamSpan
    {
        public readonly float From;
        public readonly float To;
        public readonly ReactedState State;
        public readonly Element First;

        /// Two graphs a two-graph overlap is a braid out of; None otherwise.
        public readonly Element Second;

        public BeamSpan(
            float from,
            float to,
            ReactedState state,
            Element first,
            Element second = Element.None)
        {
            From = from;
            To = to;
            State = state;
            First = first;
            Second = second;
        }

        public float Length => To - From;
    }

    /// What the beam has laid down at one distance along it, before two equal samples are
    /// taken to be one stretch.
    public readonly struct BeamSample
    {
        public readonly ReactedState State;
        public readonly Element First;
        public readonly Element Second;

        public BeamSample(ReactedState state, Element first, Element second = Element.None)
        {
            State = state;
            First = first;
            Second = second;
        }
    }

    /// The beam read the way the simulation resolves it. The simulation stops its pass at the
    /// first thing a beam strikes; this keeps reading past that first element, because some of
    /// the ground past it belongs to the other beam once the two cross. The answer either way
    /// comes out of the simulation's own states and its own hazard predicates.
    public static class BeamSpans
    {
        /// How far apart the first samples along the beam lie.
        public const float SampleStep = 0.25f;

        /// A boundary between two samples that disagree is refined through this many halvings.
        private const int RefineSteps = 6;

        /// <summary>
        /// These are set only for the length of one Read call and are cleared in its finally block.
        /// The chunk samplers read them instead of taking arguments.
        /// </summary>
        private static SimWorld _world;
        private static EffectState _beam;
        private static float _length;

        public static void Read(SimWorld world, EffectState beam, List<BeamSpan> into)
        {
            // A missing, dead or non-beam effect empties the output, so callers never keep stale
            // spans.
            if (world == null || beam == null || beam.Dead || beam.Body != Body.Beam)
            {
                into.Clear();
                return;
            }

            var length = (float)beam.Length;
            _world = world;
            _beam = beam;
            _length = length;

            // The partners are gathered one chunk of the beam at a time, so a distance is
            // answered out of the few volumes near it instead of every volume in the world.
            _candidates.Clear();
            _chunkFrom.Clear();
            _chunkTo.Clear();
            // There is at least one chunk even for a zero length. For example, a length of 2.3
            // gives 3 chunks.
            var chunks = Mathf.Max(1, Mathf.CeilToInt(length / ChunkLength));
            for (var c = 0; c < chunks; c++)
            {
                // -1 marks a chunk as not yet gathered. Each chunk is gathered the first time a
                // sample falls inside it.
                _chunkFrom.Add(-1);
                _chunkTo.Add(-1);
            }
            try
            {
                Build(length, ChunkedSample, into);
            }
            finally
            {
                _world = null;
                _beam = null;
                _candidates.Clear();
            }
        }

        /// Classifies by answering out of this beam's own chunk.
        private static BeamSample SampleThroughChunks(float distance)
        {
            // The clamp sends a distance of exactly the full length into the last chunk. For
            // example, with a length of 3, a distance of 3 gives index 3, which is clamped to 2.
            var chunk = Mathf.Clamp((int)(distance / ChunkLength), 0, _chunkFrom.Count - 1);
            if (_chunkFrom[chunk] < 0)
                Gather(chunk);

            var from = _chunkFrom[chunk];
            var to   = _chunkTo[chunk];
            // A chunk with no partners answers with the default sample and skips the probe.
            if (from == to)
                return default;

            var beam  = _beam;
            var probe = Capsule.Circle(beam.Position + beam.Direction * SimScalar.FromSingle(distance), beam.Radius);
            var other = FirstNear(in probe, from, to, null);
            if (other.IsNone)
                return default;

            var excluded = other.Element;
            // Skipping the first partner's element means a second hit is always a different
            // element, which is what makes it a braid.
            var third    = FirstNear(in probe, from, to, excluded);
            return Sample(beam, in other, in third);
        }

        /// The first partner in the range that touches the probe, skipping one element if given.
        private static Partner FirstNear(in Capsule probe, int from, int to, Element? exclude)
        {
            for (var i = from; i < to; i++)
            {
                var candidate = _candidates[i];
                // With a null exclude no candidate matches, so nothing is skipped.
                if (candidate.Element == exclude)
                    continue;
                var hit = default(Vec2);
                if (Partners.Touches(_world, ref candidate, in probe, out hit))
                    return candidate;
            }
            return Partner.None;
        }

        /// Everything a beam from this element can touch, overlapping one [chunk] of it. A partner
        /// is read through the same predicates the simulation answers with, so the shape of what
        /// can be struck is in one place rather than a copy here.
        private static void Gather(int chunk)
        {
            var world   = _world;
            var beam    = _beam;
            var fire    = beam.Element;
            var at     = chunk * ChunkLength;
            var until  = Mathf.Min(_length, (chunk + 1) * ChunkLength);

            // Wider than the beam, so that a distance in the chunk is tested against every
            // partner the simulation would find near it.
            var probe = new Capsule(
                beam.Position + beam.Direction * SimScalar.FromSingle(at),
                beam.Position + beam.Direction * SimScalar.FromSingle(until),
                beam.Radius + SimScalar.FromSingle(0.01f));

            // The range start is set before gathering. The finally block closes it even if a query
            // throws, so the chunk is never gathered twice within one Read.
            _chunkFrom[chunk] = _candidates.Count;
            try
            {
                for (var i = 0; i < world.Effects.Count; i++)
                {
                    var other = world.Effects[i];
                    if (other.Dead || !other.ReactsAsArea || other.Id == beam.Id || other.Element == fire)
                        continue;
                    var shape = other.Shape;
                    if (Geometry.Overlaps(in probe, in shape, out _))
                        _candidates.Add(Partner.Of(other));
                }

                // A beam with no element gathers only area effects. Orbs, hazards, ground and held
                // frost need an element to react with.
                if (fire == Element.None)
                    return;

                // Only storm beams collect orbs, and only those still in their ring. Thrown orbs
                // are skipped.
                if (fire == Element.Storm)
                    for (var i = 0; i < world.Orbits.Count; i++)
                    {
                        var ring = world.Orbits[i];
                        if (!OrbitSystem.Live(world, ring, out var owner))
                            continue;
                        for (var slot = 0; slot < ring.OrbCount; slot++)
                        {
                            if (OrbitSystem.Thrown(ring, slot))
                                continue;
                            var orb = Partners.OrbOf(world, ring, slot, owner);
                            if (Geometry.Overlaps(in probe, in orb.OrbShape, out _))
                                _candidates.Add(orb);
                        }
                    }

                for (var i = 0; i < world.Hazards.Count; i++)
                {
                    var hazard = world.Hazards[i];
                    if (hazard.Id == beam.Id || !Partners.Live(hazard, world.Tick) || !HazardSystem.Ticks(hazard.Kind))
                        continue;
                    var element = Partners.ElementOf(hazard);
                    if (element == Element.None || element == fire)
                        continue;
                    var carried = Partner.Of(hazard);
                    if (Partners.Touches(world, ref carried, in probe, out _))
                        _candidates.Add(carried);
                }

                for (int i = 0, count = Partners.GroundCount(world); i < count; i++)
                {
                    if (!Partners.GroundAt(world, i, out var ground))
                        continue;
                    if (ground.Id == beam.Id || ground.Element == fire)
                        continue;
                    if (Partners.Touches(world, ref ground, in probe, out _))
                        _candidates.Add(ground);
                }

                // A frost beam never reacts with held frost. For the others, the shared
                // Partner.Frost is what gets stored.
                if (fire != Element.Frost)
                {
                    var frost = Partner.Frost;
                    if (Partners.Touches(world, in frost, in probe, out _))
                        _candidates.Add(Partner.Frost);
                }
            }
            finally
            {
                _chunkTo[chunk] = _candidates.Count;
            }
        }

        /// The stretch at a distance from the muzzle, and what the two graphs there have made of
        /// one another. [Partners.FirstArea] goes no further than its first element, so it is
        /// asked again past that element.
        public static BeamSample Classify(SimWorld world, EffectState beam, float distance)
        {
            var probe = Capsule.Circle(
                beam.Position + beam.Direction * SimScalar.FromSingle(distance),
                beam.Radius);

            var other = Partners.FirstArea(world, beam, in probe, oneShots: false);
            if (other.IsNone)
                return new BeamSample(ReactionRules.For(beam.Element, Element.None), beam.Element);

            var third = Partners.FirstArea(world, beam, in probe, exclude: other.Element, oneShots: false);
            return Sample(beam, in other, in third);
        }

        /// What one probe under the beam says it is laying down. Read out of the predicates,
        /// never a copy of their rules.
        private static BeamSample Sample(EffectState beam, in Partner other, in Partner third)
        {
            if (third.IsNone)
                return new BeamSample(ReactionRules.For(beam.Element, other.Element), other.Element);

            return new BeamSample(ReactedState.Conflux, other.Element, third.Element);
        }

        /// The stretches along a beam [length] long and what each of them is. The beam is split
        /// into samples, and every boundary found between two samples that disagree is refined,
        /// so a narrow pocket is reported where it is rather than swallowed by the width of a sample.
        public static void Build(float length, Func<float, BeamSample> sample, List<BeamSpan> into)
        {
            into.Clear();
            if (length <= 0)
                return;

            // For example, a length of 1.1 gives ceil(4.4) = 5 steps of 0.22 each.
            var steps = Mathf.Max(1, Mathf.CeilToInt(length / SampleStep));
            var step  = length / steps;

            var state   = sample(0);
            var opened  = 0f;
            var clear   = 0f;

            for (var i = 1; i <= steps; i++)
            {
                // The last sample is taken exactly at the length, so the final stretch ends at the
                // beam's end regardless of float drift.
                var at   = i == steps ? length : i * step;
                var here = sample(at);
                if (here.State != state.State)
                {
                    // One boundary at a time: the last point still in the old state and the
                    // first one out of it close in on each other.
                    var holds = clear;
                    var gives = at;
                    // Six halvings shrink the bracket by 64. A 0.25 step narrows to about 0.004.
                    for (var refine = 0; refine < RefineSteps; refine++)
                    {
                        var mid = (holds + gives) * 0.5f;
                        // holds always stays in the old state and gives always stays out of it, so
                        // the cut lands between them.
                        if (sample(mid).State == state.State) holds = mid;
                        else gives = mid;
                    }
                    var cut = (holds + gives) * 0.5f;

                    Close(into, opened, cut, in state);
                    opened = cut;
                    // The new stretch takes the state found just past the cut, which can differ
                    // from the sample that found the change.
                    state  = sample(gives);

                    // A stretch narrower than the bisection can resolve is closed at the sample
                    // that found the change.
                    if (state.State != here.State)
                    {
                        Close(into, opened, at, in state);
                        opened = at;
                        state  = here;
                    }
                }
                // The next boundary's bisection starts from the last sample, since everything
                // before it has already been resolved.
                clear = at;
            }

            Close(into, opened, length, in state);
            OrderBraids(into);
        }

        /// Lays down one stretch, unless nothing reacts there or it has no length.
        private static void Close(List<BeamSpan> into, float from, float to, in BeamSample sample)
        {
            // Stretches with no reaction are never stored, so gaps in the list mean nothing is
            // laid down there.
            if (sample.State == ReactedState.None || to <= from)
                return;
            into.Add(new BeamSpan(from, to, sample.State, sample.First, sample.Second));
        }

        /// A braided stretch is out of the two graphs beside it, and the bar is drawn to taper
        /// out of the first of its pair. Sampling reports a braid's members in whatever order
        /// the partners are walked in, which would put a different graph at each end of the bar
        /// one frame to the next as a charge moves.
        private static void OrderBraids(List<BeamSpan> spans)
        {
            for (var i = 0; i < spans.Count; i++)
            {
                var span = spans[i];
                if (span.State != ReactedState.Conflux)
                    continue;

                var first  = span.First;
                var second = span.Second;

                // The ordering is fixed by the graphs on either side of the braid rather than its
                // own samples, so the colour travelling along a fight changes with what is around
                // it and not with the order a partner happens to be held in.
                if (i > 0 && IsPair(spans[i - 1]) && spans[i - 1].To + Touching >= span.From)
                {
                    first  = spans[i - 1].First;
                    second = Other(span, first);
                }
                else if (i + 1 < spans.Count && IsPair(spans[i + 1]) && span.To + Touching >= spans[i + 1].From)
                {
                    second = spans[i + 1].First;
                    first  = Other(span, second);
                }

                spans[i] = new BeamSpan(span.From, span.To, span.State, first, second);
            }
        }

        private static bool IsPair(in BeamSpan span) =>
            span.State != ReactedState.None && span.State != ReactedState.Conflux;

        private static Element Other(in BeamSpan span, Element one) =>
            span.First == one ? span.Second : span.First;

        /// Two boundaries this close are taken to be the same point.
        private const float Touching = 0.001f;

        /// The span containing a distance along the beam, if one is laid down there.
        public static bool At(IReadOnlyList<BeamSpan> spans, float distance, out BeamSpan span)
        {
            for (var i = 0; i < spans.Count; i++)
                if (distance >= spans[i].From && distance <= spans[i].To) { span = spans[i]; return true; }
            span = default;
            return false;
        }

        /// The longest stretch of one state, or of anything laid down at all when [state] is None.
        public static bool Longest(IReadOnlyList<BeamSpan> spans, ReactedState state, out BeamSpan longest)
        {
            longest = default;
            var found = false;
            for (var i = 0; i < spans.Count; i++)
            {
                if (state != ReactedState.None && spans[i].State != state)
                    continue;
                // On equal lengths the earlier span is kept.
                if (found && spans[i].Length <= longest.Length)
                    continue;
                longest = spans[i];
                found = true;
            }
            return found;
        }

        /// How much of the beam the stretches cover, from zero up to one. The spans are disjoint
        /// and sit inside the beam, so their lengths sum to it.
        public static float Coverage(IReadOnlyList<BeamSpan> spans, float length)
        {
            if (length <= 0)
                return 0;
            float covered = 0;
            for (var i = 0; i < spans.Count; i++)
                covered += spans[i].Length;
            // The clamp keeps the result within zero to one even if float sums slightly overshoot.
            return Mathf.Clamp01(covered / length);
        }

        /// The share of the beam its longest braid must cover for the beam to count as braided.
        public const float BraidShare = 0.5f;

        /// Whether the elements it carries lie two to a beam for most of its length: its longest
        /// braid covers at least [BraidShare] of it.
        public static bool Braided(IReadOnlyList<BeamSpan> spans, float length) =>
            length > 0
            && Longest(spans, ReactedState.Conflux, out var pocket)
            && pocket.Length >= BraidShare * length;

        /// Points in (0, length) a bake must sample at: the ends of each stretch that lie away
        /// from the beam's own ends, pushed out and in by [edge] without crossing the stretch's
        /// middle.
        public static void EdgePoints(IReadOnlyList<BeamSpan> spans, float length, float edge, List<float> into)
        {
            into.Clear();
            for (var i = 0; i < spans.Count; i++)
            {
                var span = spans[i];
                var middle = (span.From + span.To) * 0.5f;
                // An end within edge of either end of the beam adds no points.
                if (span.From > edge && span.From < length - edge)
                {
                    Forward(into, span.From - edge);
                    Forward(into, Mathf.Min(span.From + edge, middle));
                }
                if (span.To > edge && span.To < length - edge)
                {
                    Forward(into, Mathf.Max(span.To - edge, middle));
                    Forward(into, span.To + edge);
                }
            }
        }

        /// Appends only a point past the last one, keeping the list rising, above zero and
        /// without repeats.
        private static void Forward(List<float> into, float at)
        {
            // A point that is not past the last one is dropped. This covers overlaps between
            // neighbouring spans' edges as well as points at or below zero.
            if (into.Count == 0 ? at > 0 : at > into[into.Count - 1])
                into.Add(at);
        }

        /// Reach probes advance along the beam in chunks this long. Probes after the first in a
        /// chunk answer out of the partners that were gathered for it.
        internal const float ChunkLength = 1.0f;

        private static readonly List<Partner> _candidates  = new List<Partner>();
        private static readonly List<int>     _chunkFrom   = new List<int>();
        private static readonly List<int>     _chunkTo     = new List<int>();
        private static readonly Func<float, BeamSample> ChunkedSample = SampleThroughChunks;
    }

    /// The pattern's one reader of its beam's blast, shared by everything that asks it. A bake
    /// pass answers at hundreds of distances in one sitting and the read-out asks again every
    /// frame, so an answer is reused while the world, the beam and the tick are unchanged.
    public sealed class BeamSpanReader
    {
        private readonly List<BeamSpan> _spans = new List<BeamSpan>();
        private SimWorld _world;
        private int _beamId;
        /// <summary>
        /// Starting at MinValue keeps the first Read from matching a cached tick.
        /// </summary>
        private int _tick = int.MinValue;

        public IReadOnlyList<BeamSpan> Spans => _spans;

        public IReadOnlyList<BeamSpan> Read(SimWorld world, EffectState beam)
        {
            if (world == null || beam == null)
            {
                _spans.Clear();
                _world = null;
                return _spans;
            }
            // The cache key is the world instance, the beam id and the tick. Any change to one of
            // them triggers a re-read.
            if (ReferenceEquals(world, _world) && beam.Id == _beamId && world.Tick == _tick)
                return _spans;

            _world  = world;
            _beamId = beam.Id;
            _tick   = world.Tick;
            BeamSpans.Read(world, beam, _spans);
            return _spans;
        }

        /// The scene these spans read is gone, and the next one's tick counter restarts at the
        /// same place this one's left off. Two scenes of the same duration offer the same key.
        public void Clear()
        {
            // Forgetting the world forces the next Read to rebuild, even if a new scene arrives
            // with the same beam id and tick.
            _spans.Clear();
            _world = null;
        }
    }
}
