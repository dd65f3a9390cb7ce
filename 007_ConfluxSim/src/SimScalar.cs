/*
 * Represents simulation numbers as Q31.32 fixed point: a long holding the value times 2^32.
 * Addition, subtraction and negation use checked long arithmetic on the raw value. Multiplication,
 * division, square root and the ratio helpers pass raw values to ScalarWide, so overflow in these
 * operations throws instead of wrapping. FromSingle reads a float's bits directly, while
 * conversions out go through double division. SimMath adds clamping, rounding, table-based
 * trigonometry read through SimTrigTable.At, and an Atan2 built on a polynomial.
 */
using System;
using System.Globalization;

namespace Conflux.Sim
{
    /// <summary>Signed Q31.32 scalar stored in Int64.</summary>
    public readonly struct SimScalar : IEquatable<SimScalar>, IComparable<SimScalar>, IComparable, IFormattable
    {
        public const long Scale = 1L << 32;
        public const int FractionBits = 32;
        public readonly long Raw;

        private SimScalar(long raw)
        {
            Raw = raw;
        }

        public static readonly SimScalar Zero = default;
        public static readonly SimScalar One = new SimScalar(Scale);
        public static readonly SimScalar MinValue = new SimScalar(long.MinValue);
        public static readonly SimScalar MaxValue = new SimScalar(long.MaxValue);
        public static readonly SimScalar Half = new SimScalar(Scale / 2);
        public static readonly SimScalar Two = new SimScalar(2 * Scale);
        /// <summary>The nearest raw below 0.001.</summary>
        public static readonly SimScalar Thousandth = new SimScalar(Scale / 1000);

        public static SimScalar FromRaw(long raw)
        {
            return new SimScalar(raw);
        }

        public static SimScalar FromSingle(float value)
        {
            uint bits = unchecked((uint)BitConverter.SingleToInt32Bits(value));
            int exp = (int)((bits >> 23) & 0xff);
            if (exp == 0xff) throw new ArithmeticException("Nonfinite simulation input");
            long mantissa = exp == 0 ? (bits & 0x7fffff) : ((bits & 0x7fffff) | 0x800000);
            // A normal float is mantissa·2^(exp-150), and raw is value·2^32, hence the added 32.
            // Example: 1.5f has exp 127 and mantissa 0xC00000, which gives shift 9 and raw 3·2^31,
            // that is 1.5.
            int shift = exp == 0 ? -117 : exp - 150 + 32; // value = mantissa * 2^(shift-32)
            // Mantissas have at most 24 bits, so very small values shift to zero anyway. Returning
            // early also keeps the shift count below the point where C# would mask it.
            if (mantissa == 0 || shift < -63) return Zero;
            // A 24-bit mantissa shifted by 40 or more reaches 2^63, which is beyond long. Only
            // -2^31 lands exactly on long.MinValue.
            if (shift > 39)
            {
                if (bits == 0xCF000000u) return MinValue; // exact -2^31
                throw new OverflowException("Q31.32 input out of range");
            }
            // The right shift drops low bits, which truncates the magnitude toward zero.
            long absolute = shift >= 0 ? mantissa << shift : mantissa >> -shift;
            return new SimScalar((bits & 0x80000000u) == 0 ? absolute : -absolute);
        }

        public static SimScalar FromInt(int value)
        {
            return value;
        }

        /// <summary>
        /// For the presentation only: the result is a float and never feeds back into the Sim.
        /// </summary>
        public float ToSingle()
        {
            return (float)this;
        }

        public static implicit operator SimScalar(int value)
        {
            checked
            {
                return new SimScalar(value * Scale);
            }
        }

        public static explicit operator SimScalar(float value)
        {
            return FromSingle(value);
        }

        /// <summary>
        /// Division truncates toward zero, so -1.5 converts to -1, not -2.
        /// </summary>
        public static explicit operator int(SimScalar value)
        {
            checked
            {
                return (int)(value.Raw / Scale);
            }
        }

        public static explicit operator float(SimScalar value)
        {
            return (float)(value.Raw / (double)Scale);
        }

        public static explicit operator double(SimScalar value)
        {
            return value.Raw / (double)Scale;
        }

        public static SimScalar operator +(SimScalar a, SimScalar b)
        {
            checked
            {
                return new SimScalar(a.Raw + b.Raw);
            }
        }

        public static SimScalar operator -(SimScalar a, SimScalar b)
        {
            checked
            {
                return new SimScalar(a.Raw - b.Raw);
            }
        }

        public static SimScalar operator -(SimScalar value)
        {
            checked
            {
                return new SimScalar(-value.Raw);
            }
        }

        public static SimScalar operator *(SimScalar a, SimScalar b)
        {
            return new SimScalar(ScalarWide.Multiply(a.Raw, b.Raw));
        }

        public static SimScalar operator /(SimScalar a, SimScalar b)
        {
            return new SimScalar(ScalarWide.Divide(a.Raw, b.Raw));
        }

        public static SimScalar operator %(SimScalar a, SimScalar b)
        {
            if (b.Raw == 0) throw new DivideByZeroException();
            // Both raws share one scale, so their integer remainder is the Q31.32 remainder and
            // takes the dividend's sign. The -1 case avoids the overflow that long.MinValue % -1
            // raises in .NET.
            return b.Raw == -1 ? Zero : new SimScalar(a.Raw % b.Raw);
        }

        public static bool operator ==(SimScalar a, SimScalar b)
        {
            return a.Raw == b.Raw;
        }

        public static bool operator !=(SimScalar a, SimScalar b)
        {
            return a.Raw != b.Raw;
        }

        public static bool operator <(SimScalar a, SimScalar b)
        {
            return a.Raw < b.Raw;
        }

        public static bool operator >(SimScalar a, SimScalar b)
        {
            return a.Raw > b.Raw;
        }

        public static bool operator <=(SimScalar a, SimScalar b)
        {
            return a.Raw <= b.Raw;
        }

        public static bool operator >=(SimScalar a, SimScalar b)
        {
            return a.Raw >= b.Raw;
        }

        public bool Equals(SimScalar other)
        {
            return Raw == other.Raw;
        }

        public int CompareTo(SimScalar other)
        {
            return Raw.CompareTo(other.Raw);
        }

        public int CompareTo(object other)
        {
            // This instance compares greater than null.
            return other == null ? 1 : other is SimScalar ? CompareTo((SimScalar)other) : throw new ArgumentException("Expected a simulation scalar.", nameof(other));
        }

        public override bool Equals(object other)
        {
            return other is SimScalar && Equals((SimScalar)other);
        }

        public override int GetHashCode()
        {
            // Folds the high 32 bits of the raw into the low 32 with XOR.
            return unchecked((int)Raw ^ (int)(Raw >> 32));
        }

        public override string ToString()
        {
            return ToString(null, CultureInfo.InvariantCulture);
        }

        public string ToString(string format)
        {
            return ToString(format, CultureInfo.InvariantCulture);
        }

        public string ToString(IFormatProvider provider)
        {
            return ToString(null, provider);
        }

        public string ToString(string format, IFormatProvider provider)
        {
            return ((double)this).ToString(format, provider);
        }
    }

    public static class SimMath
    {
        /// <summary>
        /// TwoPi and HalfPi hold exactly twice and exactly half of Pi's raw value.
        /// </summary>
        public static readonly SimScalar Pi = SimScalar.FromRaw(13493038080L);
        public static readonly SimScalar TwoPi = SimScalar.FromRaw(26986076160L);
        public static readonly SimScalar HalfPi = SimScalar.FromRaw(6746519040L);
        /// <summary>
        /// Static initializers run in textual order, so this field must follow TwoPi. If it came
        /// earlier, it would divide by a TwoPi that is still zero.
        /// </summary>
        private static readonly SimScalar RadiansToTurns = SimScalar.One / TwoPi;

        public static SimScalar Min(SimScalar a, SimScalar b) { return a < b ? a : b; }
        public static SimScalar Max(SimScalar a, SimScalar b) { return a > b ? a : b; }
        public static SimScalar Abs(SimScalar value) { return value.Raw < 0 ? -value : value; }
        public static int Sign(SimScalar value) { return value.Raw.CompareTo(0L); }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static int Abs(int value) { return value < 0 ? -value : value; }
        public static long Max(long a, long b) { return a > b ? a : b; }

        public static int Clamp(int value, int min, int max)
        {
            if (min > max) throw new ArgumentException("Minimum exceeds maximum");
            return Min(Max(value, min), max);
        }

        public static SimScalar Clamp(SimScalar value, SimScalar min, SimScalar max)
        {
            if (min > max) throw new ArgumentException("Minimum exceeds maximum");
            return Min(Max(value, min), max);
        }

        public static SimScalar Floor(SimScalar value)
        {
            // Clearing the 32 fraction bits of a two's-complement raw rounds toward negative
            // infinity, so -1.25 becomes -2.
            return SimScalar.FromRaw(value.Raw & ~(SimScalar.Scale - 1));
        }

        public static SimScalar Ceiling(SimScalar value)
        {
            SimScalar floor = Floor(value);
            return value == floor ? value : floor + SimScalar.One;
        }

        public static SimScalar Round(SimScalar value, MidpointRounding mode = MidpointRounding.ToEven)
        {
            if (mode != MidpointRounding.ToEven && mode != MidpointRounding.AwayFromZero) throw new ArgumentOutOfRangeException(nameof(mode));
            // whole and fraction both truncate toward zero and share the raw's sign, and half is
            // raw 0.5. Ties move away from zero only under AwayFromZero or when whole is odd.
            // Under ToEven, 3.5 becomes 4.0 while -2.5 stays -2.0, and 2.7 becomes 3.0 in either
            // mode.
            long whole = value.Raw / SimScalar.Scale;
            long fraction = value.Raw % SimScalar.Scale;
            long magnitude = fraction < 0 ? -fraction : fraction;
            long half = 1L << 31;
            if (magnitude > half || (magnitude == half && (mode == MidpointRounding.AwayFromZero || (whole & 1) != 0))) whole += fraction < 0 ? -1 : 1;
            // The checked multiply throws when rounding up at the top of the range leaves no room.
            return SimScalar.FromRaw(checked(whole * SimScalar.Scale));
        }

        public static SimScalar Sqrt(SimScalar value)
        {
            return SimScalar.FromRaw(ScalarWide.Sqrt(value.Raw));
        }

        public static SimScalar MultiplyDivide(SimScalar a, SimScalar b, SimScalar denominator)
        {
            return SimScalar.FromRaw(ScalarWide.MultiplyDivide(a.Raw, b.Raw, denominator.Raw));
        }

        public static SimScalar SegmentRatio(SimScalar numerator, SimScalar denominator)
        {
            return SimScalar.FromRaw(ScalarWide.Divide(numerator.Raw, denominator.Raw, true));
        }

        public static SimScalar IntervalRatio(SimScalar numerator, SimScalar denominator, SimScalar lower, SimScalar upper)
        {
            return SimScalar.FromRaw(ScalarWide.DivideClamped(numerator.Raw, denominator.Raw, lower.Raw, upper.Raw));
        }

        public static SimScalar Sin(SimScalar radians)
        {
            // Converts radians to turns and keeps the fractional turn in [0, 1), then splits it
            // into a quadrant and a fraction within that quadrant. Quadrants 1 and 3 read the
            // table mirrored, and quadrants 2 and 3 negate. Example: 0.625 turns gives quarters
            // 2.5, so quadrant 2 and fraction 0.5, and the result is -Lookup(0.5).
            SimScalar turns = radians * RadiansToTurns;
            SimScalar quarters = (turns - Floor(turns)) * (SimScalar)4;
            int quadrant = (int)quarters;
            if (quadrant > 3) quadrant = 3;
            SimScalar fraction = quarters - (SimScalar)quadrant;
            SimScalar value = quadrant == 0 || quadrant == 2 ? Lookup(fraction) : Lookup(SimScalar.One - fraction);
            return quadrant < 2 ? value : -value;
        }

        public static SimScalar Cos(SimScalar radians)
        {
            // Shifts the angle by a quarter turn; the checked addition throws when radians lies
            // within HalfPi of MaxValue.
            return Sin(radians + HalfPi);
        }

        private static SimScalar Lookup(SimScalar fraction)
        {
            // Interpolates linearly between entries index and index+1 across 4096 steps. Fraction
            // 1.0, which the mirrored quadrants produce, returns entry 4096 directly, so entry
            // 4097 is never read.
            SimScalar position = fraction * (SimScalar)4096;
            int index = (int)position;
            if (index >= 4096) return SimTrigTable.At(4096);
            SimScalar local = position - (SimScalar)index;
            SimScalar lower = SimTrigTable.At(index);
            return lower + (SimTrigTable.At(index + 1) - lower) * local;
        }

        public static SimScalar Atan2(SimScalar y, SimScalar x)
        {
            // Dividing the smaller magnitude by the larger keeps the ratio in [0, 1] for AtanUnit
            // and never divides by zero. Unsigned magnitudes let MinValue compare correctly. The
            // reflections then restore the octant. Example: y = 1, x = -1 gives ratio 1 and angle
            // AtanUnit(1), and since x is negative the result becomes Pi minus that angle.
            if (x.Raw == 0 && y.Raw == 0) return SimScalar.Zero;
            ulong absX = unchecked((ulong)(x.Raw < 0 ? -x.Raw : x.Raw));
            bool reciprocal = unchecked((ulong)(y.Raw < 0 ? -y.Raw : y.Raw)) > absX;
            SimScalar ratio = reciprocal ? x / y : y / x;
            if (ratio.Raw < 0) ratio = -ratio;

            SimScalar angle = AtanUnit(ratio);
            if (reciprocal) angle = HalfPi - angle;
            if (x.Raw < 0) angle = Pi - angle;
            return y.Raw < 0 ? -angle : angle;
        }

        private static SimScalar AtanUnit(SimScalar value)
        {
            SimScalar squared = value * value;
            // Horner form in value squared, multiplied by value at the end, which makes an odd
            // polynomial of degree 9. Each product is truncated by the fixed-point multiply.
            return ((((SimScalar.FromRaw(89486072L) * squared - SimScalar.FromRaw(365643456L)) * squared + SimScalar.FromRaw(773699712L)) * squared - SimScalar.FromRaw(1418625536L)) * squared + SimScalar.FromRaw(4294391808L)) * value;
        }
    }
}
