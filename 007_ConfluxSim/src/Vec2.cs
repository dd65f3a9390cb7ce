using System;

namespace Conflux.Sim
{
    /// <summary>A 2D vector on SimScalar. Equality is exact raw equality.</summary>
    public readonly struct Vec2 : IEquatable<Vec2>
    {
        public readonly SimScalar X;
        public readonly SimScalar Y;

        public Vec2(SimScalar x, SimScalar y)
        {
            X = x;
            Y = y;
        }

        public static readonly Vec2 Zero = default;

        public SimScalar LengthSquared => X * X + Y * Y;

        public SimScalar Length => SimMath.Sqrt(LengthSquared);

        /// <summary>The vector turned a quarter counter-clockwise.</summary>
        public Vec2 Perpendicular => new Vec2(-Y, X);

        /// <summary>
        /// Divides by the larger component first, so tiny vectors keep their direction and large
        /// ones do not overflow the square. The zero vector stays zero.
        /// </summary>
        public Vec2 Normalized()
        {
            SimScalar largest = SimMath.Max(SimMath.Abs(X), SimMath.Abs(Y));
            if (largest.Raw == 0) return Zero;
            Vec2 scaled = new Vec2(X / largest, Y / largest);
            return scaled / scaled.Length;
        }

        /// <summary>The same vector, shortened to max when it is longer.</summary>
        public Vec2 ClampLength(SimScalar max)
        {
            if (LengthSquared <= max * max) return this;
            return Normalized() * max;
        }

        public static SimScalar Distance(Vec2 a, Vec2 b)
        {
            return (a - b).Length;
        }

        public static SimScalar Dot(Vec2 a, Vec2 b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.X + b.X, a.Y + b.Y); }
        public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.X - b.X, a.Y - b.Y); }
        public static Vec2 operator -(Vec2 value) { return new Vec2(-value.X, -value.Y); }
        public static Vec2 operator *(Vec2 value, SimScalar scale) { return new Vec2(value.X * scale, value.Y * scale); }
        public static Vec2 operator /(Vec2 value, SimScalar divisor) { return new Vec2(value.X / divisor, value.Y / divisor); }
        public static bool operator ==(Vec2 a, Vec2 b) { return a.X.Raw == b.X.Raw && a.Y.Raw == b.Y.Raw; }
        public static bool operator !=(Vec2 a, Vec2 b) { return !(a == b); }

        public bool Equals(Vec2 other)
        {
            return this == other;
        }

        public override bool Equals(object other)
        {
            return other is Vec2 && Equals((Vec2)other);
        }

        public override int GetHashCode()
        {
            return unchecked(X.GetHashCode() * 397 ^ Y.GetHashCode());
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ")";
        }
    }
}
