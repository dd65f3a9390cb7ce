using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// <summary>
    /// The pulses a living effect strikes on its own cadence, with no event of their own: an
    /// Inferno window erupts every eruption interval from its start. Each step sounds the pulses
    /// the world's tick has passed (one call per effect), and names the pulsing effects that
    /// ended, so whatever they still had scheduled can be taken back.
    /// </summary>
    public sealed class PulseTracker
    {
        // The pulsing effects as of the last step.
        private readonly HashSet<int> _live = new HashSet<int>();
        private readonly List<int> _cancelled = new List<int>();
        private readonly List<int> _gone = new List<int>();
        private int _tick = -1;

        /// <summary>The pulsing effects that ended in the last step.</summary>
        public IReadOnlyList<int> Cancelled => _cancelled;

        /// <summary>
        /// How many ticks a guest's presentation trails the world it has received; the host
        /// presents its own world and trails nothing.
        /// </summary>
        public static int GuestLag(bool ownsSimulation, int worldTick, float friendlyTick) =>
            ownsSimulation ? 0 : System.Math.Max(0, (int)System.Math.Ceiling(worldTick - friendlyTick));

        public void Clear()
        {
            _live.Clear();
            _cancelled.Clear();
            _tick = -1;
        }

        /// <summary>
        /// Sounds the pulses struck since the last step into <paramref name="into"/>, each delayed
        /// by the presentation's lag so it lands with what is seen; quiet keeps count without
        /// sounding. A first step, or a tick gone backwards, sounds only this tick's pulses.
        /// </summary>
        public void Step(IReadOnlyList<EffectState> effects, int tick, bool quiet, List<CueCall> into, int stampLag, SimWorld world)
        {
            _cancelled.Clear();
            int since = _tick < 0 || tick < _tick ? tick - 1 : _tick;
            _tick = tick;

            _gone.Clear();
            _gone.AddRange(_live);
            foreach (var effect in effects)
            {
                if (effect.Dead) continue;
                string cue = EffectLook.PulseCue(effect);
                if (cue == null) continue;
                _gone.Remove(effect.Id);
                _live.Add(effect.Id);

                int interval = Tuning.Ticks(UltimateRules.EruptionInterval(
                    UltimateRules.FacetTier(world?.Run, world?.Run?.For(effect.OwnerId))));
                if (interval <= 0) continue;
                int from = System.Math.Max(since, effect.StartTick - 1);
                int struck = Pulses(tick, effect.StartTick, interval) - Pulses(from, effect.StartTick, interval);
                if (struck <= 0 || quiet) continue;
                // The latest pulse's tick, played when the presentation reaches it.
                int at = effect.StartTick + (tick - effect.StartTick) / interval * interval;
                float delay = System.Math.Max(0, at - tick + stampLag) * (float)Tuning.TickSeconds;
                into.Add(new CueCall(cue, effect.Position, true, effect.OwnerId, 1f, delay, false, 0f, effect.Id));
            }
            foreach (int id in _gone)
            {
                _live.Remove(id);
                _cancelled.Add(id);
            }
        }

        // Pulses struck up to and including a tick: one on the start tick and one per interval after.
        private static int Pulses(int tick, int start, int interval) =>
            tick < start ? 0 : (tick - start) / interval + 1;
    }
}
