using Conflux.Sim;

namespace Conflux.Presentation
{
    // The orb reaction look from what the beam is actually touching in the simulation.
    public static class OrbReactions
    {
        public const int HoldTicks = 2;

        // The reaction the orb's beam is touching right now: the first area and, if
        // any, a second one of a different element.
        public static BeamSample Classify(SimWorld world, OrbitState orbit, int orb)
        {
            // Out-of-range orbs, thrown orbs and missing state all read as neutral.
            if (world == null || orbit == null || orb < 0 || orb >= orbit.OrbCount
                || OrbitSystem.Thrown(orbit, orb))
                return default;
            if (!OrbitSystem.Live(world, orbit, out var player)) return default;
            var o = Partners.OrbOf(world, orbit, orb, player).OrbShape;
            var first = Partners.FirstArea(world, Carrier, ref o, false);
            if (first.IsNone) return default;           // Neutral: plain outline, explicit
            // The second lookup excludes the first element, so a mix needs two different elements.
            var second = Partners.FirstArea(world, Carrier, ref o, first.Element, false);
            return second.IsNone
                ? new BeamSample(ReactionRules.For(Element.Fire, first.Element),
                    first.Element, Element.None)
                : new BeamSample(ReactedState.Conflux, first.Element, second.Element);
        }
        /// <summary>
        /// The orb is probed as a fire ability, as orbs always act, so a single touched area reacts as fire with its
        /// element.
        /// </summary>
        private static readonly EffectState Carrier = new EffectState
        { Source = AbilityId.CinderOrbit, Element = Element.Fire, Body = Body.Summon };
    }

    // Presentation-only memory: a reaction the beam touched keeps showing for a couple
    // of ticks after it stops, then falls back to neutral.
    public struct OrbLookHold
    {
        public BeamSample Shown;
        private int _seenTick;

        // Feed the raw sample; returns true when the SHOWN state changed (the caller
        // recolours only then).
        public bool Step(in BeamSample sample, int tick)
        {
            if (sample.State != ReactedState.None)
            {
                _seenTick = tick;
                bool changed = sample.State != Shown.State
                    || sample.First != Shown.First || sample.Second != Shown.Second;
                Shown = sample;
                return changed;
            }
            if (Shown.State == ReactedState.None) return false;
            // The hold lasts HoldTicks ticks after the last touch; a tick earlier than the last
            // touch, such as after a rewind, drops it at once.
            if (tick - _seenTick < OrbReactions.HoldTicks && tick >= _seenTick) return false; // keep showing
            Shown = default;                                 // the hold ran out - back to neutral
            return true;
        }
    }
}
