/*
 * Does the wide integer arithmetic behind the Q31.32 scalar. Each entry point splits its operands
 * into a sign and a 64-bit magnitude, builds a 128-bit intermediate as high and low words, and
 * reduces it with the 128-by-64 division in DivideWords or with an integer square root. Signed
 * then rebuilds the long and throws when the magnitude does not fit. Magnitudes are truncated, so
 * results round toward zero.
 */
using System;

namespace Conflux.Sim
{
    internal static class ScalarWide
    {
        /// <summary>
        /// Negating long.MinValue wraps back to itself, but its unsigned form, 2^63, is still the
        /// right magnitude.
        /// </summary>
        private static ulong Magnitude(long value) => value >= 0 ? (ulong)value : unchecked((ulong)-value);

        private static long Signed(ulong magnitude, bool negative)
        {
            ulong limit = negative ? unchecked((ulong)long.MinValue) : (ulong)long.MaxValue;
            if (magnitude > limit) throw new OverflowException("Q31.32 result out of range");
            return negative ? -(long)magnitude : (long)magnitude;
        }

        /// <summary>
        /// Raw values carry a 2^32 scale, so their 128-bit product carries 2^64, and the result
        /// keeps bits 32 to 95. Example: 1.5 (raw 3·2^31) times 2.0 (raw 2^33) is 3·2^64. That
        /// gives high 3 and low 0, so the result is raw 3·2^32, which is 3.0.
        /// </summary>
        internal static long Multiply(long a, long b)
        {
            ulong ax = Magnitude(a), bx = Magnitude(b);
            ulong a0 = (uint)ax, a1 = ax >> 32, b0 = (uint)bx, b1 = bx >> 32;
            ulong low = a0 * b0;
            ulong middle = a1 * b0 + (low >> 32);
            ulong high = a1 * b1 + (middle >> 32);
            middle = a0 * b1 + (uint)middle;
            high += middle >> 32;
            low = (middle << 32) | (uint)low;
            if (high >> 32 != 0) throw new OverflowException("Q31.32 product out of range");
            return Signed((high << 32) | (low >> 32), a < 0 != b < 0);
        }

        private static int LeadingZeros(ulong value)
        {
            int count = 0;
            if (value < (1UL << 32)) { count += 32; value <<= 32; }
            if (value < (1UL << 48)) { count += 16; value <<= 16; }
            if (value < (1UL << 56)) { count += 8; value <<= 8; }
            if (value < (1UL << 60)) { count += 4; value <<= 4; }
            if (value < (1UL << 62)) { count += 2; value <<= 2; }
            if (value < (1UL << 63)) count++;
            return count;
        }

        /// <summary>
        /// The product's two 2^32 factors over the denominator's one leave a single scale factor.
        /// The 128-bit product is therefore divided directly, and nothing is truncated before the
        /// division.
        /// </summary>
        internal static long MultiplyDivide(long a, long b, long denominator)
        {
            if (denominator == 0) throw new DivideByZeroException();
            ulong ax = Magnitude(a), bx = Magnitude(b), dx = Magnitude(denominator);
            ulong a0 = (uint)ax, a1 = ax >> 32, b0 = (uint)bx, b1 = bx >> 32;
            ulong low = a0 * b0, middle = a1 * b0 + (low >> 32), high = a1 * b1 + (middle >> 32);
            middle = a0 * b1 + (uint)middle;
            high += middle >> 32;
            low = (middle << 32) | (uint)low;
            if (high >= dx) throw new OverflowException("Q31.32 product quotient out of range");
            return Signed(DivideWords(high, low, dx), (a < 0 != b < 0) != (denominator < 0));
        }

        /// <summary>
        /// Long division of high:low by a 64-bit divisor, producing two 32-bit quotient digits.
        /// Each digit is estimated from the top half of the normalized divisor and lowered until it
        /// no longer overshoots.
        /// </summary>
        private static ulong DivideWords(ulong high, ulong low, ulong divisor)
        {
            if (high == 0) return low / divisor;
            int shift = LeadingZeros(divisor);
            ulong d = divisor << shift;
            // C# masks shift counts to six bits, so low >> 64 would give low rather than 0.
            ulong h = shift == 0 ? high : (high << shift) | (low >> (64 - shift));
            ulong l = low << shift;
            ulong v = d >> 32, v0 = (uint)d, l0 = l >> 32, l1 = (uint)l;
            ulong q = h / v, rhat = h % v;
            while (q >= (1UL << 32) || q * v0 > (rhat << 32) + l0) { q--; rhat += v; if (rhat >= (1UL << 32)) break; }
            ulong x = (h << 32) + l0 - q * d;
            ulong r = x / v; rhat = x % v;
            while (r >= (1UL << 32) || r * v0 > (rhat << 32) + l1) { r--; rhat += v; if (rhat >= (1UL << 32)) break; }
            return (q << 32) | r;
        }

        /// <summary>
        /// Moving the numerator up 32 bits keeps the Q31.32 scale in the quotient. With segment
        /// set, quotients saturate to -1.0..2.0 instead of throwing. Example: 3.0 / 1.0 gives raw
        /// 3·2^32, which is clamped to 2^33, that is 2.0.
        /// </summary>
        internal static long Divide(long a, long b, bool segment = false)
        {
            if (b == 0) throw new DivideByZeroException();
            bool negative = (a < 0) != (b < 0);
            ulong numerator = Magnitude(a), denominator = Magnitude(b);
            ulong high = numerator >> 32, low = numerator << 32;
            if (high >= denominator)
            {
                if (segment) return negative ? -(1L << 32) : (1L << 33);
                throw new OverflowException("Q31.32 quotient out of range");
            }
            ulong result = DivideWords(high, low, denominator);
            if (segment)
            {
                ulong max = negative ? (ulong)(1L << 32) : (ulong)(1L << 33);
                if (result > max) result = max;
            }
            return Signed(result, negative);
        }

        /// <summary>
        /// Works like Divide, but a quotient beyond lower or upper is clamped to the bound on its
        /// sign's side, including one too large for 64 bits.
        /// </summary>
        internal static long DivideClamped(long a, long b, long lower, long upper)
        {
            if (b == 0) throw new DivideByZeroException();
            if (lower > 0 || upper < 0) throw new ArgumentOutOfRangeException(nameof(lower), "Interval must contain zero");
            bool negative = (a < 0) != (b < 0);
            ulong numerator = Magnitude(a), denominator = Magnitude(b);
            ulong high = numerator >> 32, low = numerator << 32;
            if (high >= denominator) return negative ? lower : upper;
            ulong result = DivideWords(high, low, denominator);
            ulong limit = negative ? Magnitude(lower) : (ulong)upper;
            if (result > limit) result = limit;
            return Signed(result, negative);
        }

        /// <summary>
        /// Entry v, for v from 512 to 2047, is the smallest r with r·r ≥ (v+1)·1024, which is about
        /// 32·sqrt(v+1) rounded up.
        /// </summary>
        private static readonly ushort[] SqrtSeed = BuildSqrtSeed();
        private static ushort[] BuildSqrtSeed()
        {
            var table = new ushort[2048]; uint r = 0;
            for (uint v = 512; v < 2048; v++) { uint target = (v + 1) << 10; while (r * r < target) r++; table[v] = (ushort)r; }
            return table;
        }
        private static int BitLength(ulong value)
        {
            int count = 0;
            if (value >= (1UL << 32)) { count += 32; value >>= 32; }
            if (value >= (1UL << 16)) { count += 16; value >>= 16; }
            if (value >= (1UL << 8)) { count += 8; value >>= 8; }
            if (value >= (1UL << 4)) { count += 4; value >>= 4; }
            if (value >= (1UL << 2)) { count += 2; value >>= 2; }
            if (value >= 2) { count++; value >>= 1; }
            return count + (int)value;
        }
        private static ulong Sqrt64(ulong n)
        {
            int length = BitLength(n);
            // An even shift leaves 10 or 11 leading bits, giving a table index from 512 to 2047,
            // and can be halved exactly when scaling back. Both callers pass n ≥ 2^32, so the
            // shift is at least 22.
            int shift = ((length - 11) & 1) == 0 ? length - 11 : length - 10;
            ulong q = (ulong)SqrtSeed[n >> shift] << ((shift >> 1) - 5);
            q = (q + n / q) >> 1;
            q = (q + n / q) >> 1;
            if (q >= (1UL << 32)) q = (1UL << 32) - 1;
            if (q * q > n) q--;
            return q;
        }
        /// <summary>
        /// sqrt(raw / 2^32)·2^32 equals the integer root of raw·2^32, which is the 128-bit value
        /// high:low. Example: 4.0 (raw 2^34) gives high 4 and low 0, a radicand of 2^66, and the
        /// root 2^33, which is 2.0.
        /// </summary>
        internal static long Sqrt(long raw)
        {
            if (raw < 0) throw new ArithmeticException("Negative fixed sqrt");
            if (raw == 0) return 0;
            ulong high = (ulong)(raw >> 32), low = (ulong)raw << 32;
            if (high == 0) return (long)Sqrt64(low);
            int length = 64 + BitLength(high);
            int shift = ((length - 63) & 1) == 0 ? length - 63 : length - 64;
            ulong seedInput = shift >= 64 ? high >> (shift - 64) : (high << (64 - shift)) | (low >> shift);
            // Takes the root of the top 63 or 64 bits and scales it back by half the even shift.
            // Adding 1 first pushes the guess above the root, which keeps it above high as
            // DivideWords requires.
            ulong guess = (Sqrt64(seedInput) + 1) << (shift >> 1);
            ulong q = (guess + DivideWords(high, low, guess)) >> 1;
            ulong v = (uint)q, u = q >> 32;
            ulong square0 = v * v;
            ulong square1 = u * v + (square0 >> 32);
            ulong square2 = u * u + (square1 >> 32);
            square1 = v * u + (uint)square1;
            square2 += square1 >> 32;
            ulong square = (square1 << 32) | (uint)square0;
            // q is squared into 128 bits the same way Multiply forms its product, and steps down
            // once if that square exceeds the radicand.
            if (square2 > high || (square2 == high && square > low)) q--;
            return checked((long)q);
        }
    }
}
