using Conflux.Sim;

namespace Conflux.Presentation
{
    // The kill-streak display state: the count and the last kill's tick arrive with each drawn frame, the answer to
    // "is this still a combo" depends on when it is asked, and nothing here writes back to the sim.
    public sealed class KillStreak
    {
        public static readonly float WindowSeconds = (float)(Sim.Tuning.MomentumWindowSeconds);
        public static readonly int[] TierAt = Sim.Tuning.MomentumTierAt;

        private int _count;
        /// <summary>
        /// Tick 0 means no kill, so a kill on tick 0 itself would read as none.
        /// </summary>
        private int _lastKillTick; // 0: no kill yet this run

        public KillStreak(int count = 0, int lastKillTick = 0)
        {
            Set(count, lastKillTick);
        }

        public void Set(int count, int lastKillTick)
        {
            _count = count;
            _lastKillTick = lastKillTick;
        }

        // The two components the sim carries.
        public void Read(RunState run)
        {
            // A null run reads as no streak.
            if (run == null) Set(0, 0);
            else Set(run.MomentumKills, run.MomentumLastKillTick);
        }

        // The last kill in seconds on the sim's clock, or negative infinity before the first.
        public float LastKill => _lastKillTick == 0
            ? float.NegativeInfinity
            : (float)((SimScalar)_lastKillTick * Tuning.TickSeconds);

        // The streak as it reads at this moment: zero once the window since the last kill has passed.
        public int Count(float now)
        {
            if (_lastKillTick == 0) return 0;
            // Seconds become ticks at 30 per second, rounded. Example: now 2.0 s is tick 60. The
            // streak survives while the distance is at most WindowTicks.
            if ((int)System.Math.Round(now * 30f) - _lastKillTick > MomentumRules.WindowTicks) return 0;
            return _count;
        }

        public int Tier(float now) => TierFor(Count(now));

        // The sim's own tier for a count.
        public static int TierFor(int count) => MomentumRules.TierFor(count);
    }
}
