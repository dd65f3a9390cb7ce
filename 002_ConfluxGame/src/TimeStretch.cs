using System;

namespace Conflux.Game
{
    /// <summary>Rate control on the tick CLOCK ONLY: the sim still steps one fixed tick at a time and
    /// waits instead of guessing when a peer's inputs are late, so nothing here can desync or
    /// change what any tick computes.
    /// With no lead the clock runs slowest, with a one-tick lead a little slow, past the input
    /// delay a little fast, and otherwise at normal speed.</summary>
    public static class TimeStretch
    {
        public const float MinSpeed = 0.9f;
        public const float LowSpeed = 0.95f;
        public const float MaxSpeed = 1.05f;
        public const float RatePerSecond = 0.5f;
        public const int AheadMarginTicks = 2;

        public static float Target(int lead, int inputDelayTicks)
        {
            // A lead of zero or less means the next tick's inputs are not ready, so the clock
            // slows the most.
            if (lead <= 0) return MinSpeed;
            if (lead == 1) return LowSpeed;
            // With an input delay of 1, a lead of 1 is caught by the check above, so the clock
            // never runs at normal speed.
            if (lead > inputDelayTicks) return MaxSpeed;
            return 1f;
        }

        public static float Step(float current, float target, float deltaTime)
        {
            // The rate is limited to 0.5 per second, so the full swing from 0.9 to 1.05 takes
            // about 0.3 s. Negative deltas are treated as zero.
            float max = RatePerSecond * Math.Max(0f, deltaTime);
            return Math.Clamp(current + Math.Clamp(target - current, -max, max), MinSpeed, MaxSpeed);
        }
    }
}
