using System;

namespace Conflux.Sim
{
    /// <summary>
    /// The quarter sine wave in 4096 steps, as SimScalar raws: At(i) is sin(i/4096 * pi/2) for i in
    /// 0..4096. Built once by integer arithmetic only, so every machine holds the same raws.
    /// </summary>
    internal static class SimTrigTable
    {
        private const int Steps = 4096;
        /// <summary>The table is summed in Q2.62, then rounded to Q31.32.</summary>
        private const int WorkBits = 62;

        /// <summary>pi/2 in Q2.62: 0x6487ED5110B4611A is floor(pi * 2^61).</summary>
        private static readonly Int128 HalfPi = (Int128)0x6487ED5110B4611AL;

        private static readonly long[] Raws = Build();

        internal static SimScalar At(int index)
        {
            return SimScalar.FromRaw(Raws[index]);
        }

        /// <summary>
        /// Taylor series sin x = x - x^3/3! + x^5/5! ..., each term made from the one before. With
        /// x at most pi/2 the terms fall below 2^-62 within a few dozen steps.
        /// </summary>
        private static long[] Build()
        {
            var table = new long[Steps + 1];
            for (int i = 0; i <= Steps; i++)
            {
                Int128 x = HalfPi * i / Steps;
                Int128 squared = x * x >> WorkBits;
                Int128 term = x, sum = x;
                for (int n = 2; term != 0; n += 2)
                {
                    term = -(term * squared >> WorkBits) / (n * (n + 1));
                    sum += term;
                }
                table[i] = (long)((sum + ((Int128)1 << (WorkBits - 33))) >> (WorkBits - 32));
            }
            return table;
        }
    }
}
