using System;

namespace Conflux.Sim
{
    /// <summary>
    /// The global difficulty ladder: a multiplier M, a pure function of floor,
    /// and the knobs that read it.
    /// </summary>
    public static class BossLadder
    {
        /// <summary>The value M approaches as floors deepen: 1/4.</summary>
        private static readonly SimScalar Limit = SimScalar.FromRaw(1L << 30);

        /// <summary>Limit plus span is 1/4 + 3/4 = 1 exactly, M's value on floor 1.</summary>
        private static readonly SimScalar Span = SimScalar.FromRaw(3L << 30);

        /// <summary>Each floor past the first multiplies the span's share by this, 0.9.</summary>
        private static readonly SimScalar Decay = SimScalar.FromRaw(3865470566L);

        /// <summary>Past this depth M does not decay any further, so the loop stays bounded.</summary>
        private const int DeepestFloor = 400;

        /// <summary>
        /// A public constant with no use in this file.
        /// </summary>
        public const int SpecialEvery = 3;

        /// <summary>The meeting an encounter number names, clamped to the intensity curve.</summary>
        public static int Meeting(int encounter)
        {
            // Encounters below 1 act as the first meeting, and encounters past the curve reuse its
            // last row.
            return SimMath.Clamp(encounter, 1, Tuning.PhaseIntensityByMeeting.Length);
        }

        /// <summary>The enemy intensity for an encounter and a phase index; both clamp to the curve.</summary>
        public static int Intensity(int encounter, int phaseIndex)
        {
            // Meeting returns a 1-based value, hence the minus one to index the curve's rows.
            var bands = Tuning.PhaseIntensityByMeeting[Meeting(encounter) - 1];
            return bands[SimMath.Clamp(phaseIndex, 0, bands.Length - 1)];
        }

        /// <summary>M as a pure function of floor: Limit + Span * Decay^(floor-1).</summary>
        public static SimScalar M(int floor)
        {
            // Starts at exactly 1.0 in fixed point, then is multiplied by Decay once per floor
            // past the first.
            var m = SimScalar.FromRaw(1L << SimScalar.FractionBits);
            // Example: floor 3 runs two multiplications: 0.9^2 = 0.81, so M = 0.25 + 0.75 * 0.81 =
            // 0.8575. Floor 1 or below gives exactly 1. Floors past 400 all behave like floor 400.
            for (var i = 1; i < SimMath.Min(floor, DeepestFloor); i++)
            {
                m *= Decay;
            }

            return Limit + Span * m;
        }

        /// <summary>A base duration, scaled by the ladder.</summary>
        public static SimScalar Scaled(SimScalar baseSeconds, int floor)
        {
            return baseSeconds * M(floor);
        }

        /// <summary>A scaled duration in ticks, never fewer than one.</summary>
        public static int Ticks(SimScalar baseSeconds, int floor)
        {
            // Clamped to at least one tick, so a scaled duration never rounds down to zero.
            return SimMath.Max(1, Tuning.Ticks(Scaled(baseSeconds, floor)));
        }

        /// <summary>
        /// An ultimate's wind-up. Floor-scaled so deeper floors give the
        /// player a shorter punish window.
        /// </summary>
        public static readonly SimScalar UltimateWindUpBase = SimScalar.FromRaw(20L << 30);

        /// <summary>
        /// The base is 20 &lt;&lt; 30, which is 5 seconds. On floor 1 the wind-up is the full 5 s,
        /// and on floor 3 it is about 4.29 s.
        /// </summary>
        public static SimScalar UltimateWindUp(int floor)
        {
            return Scaled(UltimateWindUpBase, floor);
        }
    }
}
