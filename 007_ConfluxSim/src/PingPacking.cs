namespace Conflux.Sim;

/// <summary>
/// A ping's wire shape: three bits of callout, then fourteen signed bits per axis. Each coordinate is rounded
/// to the nearest <c>2^Shift</c> raw units and clamped to the range fourteen bits can hold.
/// </summary>
public static class PingPacking
{
    public const int Steps = 16;

    private const int Shift = 28;
    private const int CoordBits = 14;
    private const int CoordMask = (1 << CoordBits) - 1;

    /// <summary>
    /// Bits 0-2 hold the callout, bits 3-16 hold X and bits 17-30 hold Y. The top bit stays clear,
    /// so a packed value is never negative.
    /// </summary>
    public static int Pack(Callout callout, Vec2 point) =>
        (int)callout & 7 | (Quantise(point.X) & CoordMask) << 3 | (Quantise(point.Y) & CoordMask) << 17;

    public static Callout CalloutOf(int value) => (Callout)(value & ((1 << 3) - 1));
    public static Vec2 PointOf(int value) => new(Unpack(value >> 3), Unpack(value >> 17));

    private static int Quantise(SimScalar v)
    {
        const long half = 1L << (CoordBits - 1);
        // Adding half a step before the arithmetic shift rounds to the nearest step, with halves
        // going toward positive infinity.
        long steps = (v.Raw + (1L << (Shift - 1))) >> Shift;
        // The result is clamped to [-8192, 8191], so points beyond Reach are pinned to the edge
        // instead of wrapping.
        return (int)(steps < -half ? -half : steps > half - 1 ? half - 1 : steps);
    }

    private static SimScalar Unpack(int bits)
    {
        long steps = bits & CoordMask;
        // This sign-extends the 14-bit field: values of 8192 and above map to negatives.
        if (steps >= (1L << (CoordBits - 1)))
            steps -= 1L << CoordBits;
        return SimScalar.FromRaw(steps << Shift);
    }

    /// <summary>The largest coordinate a packed point can carry.</summary>
    public static readonly SimScalar Reach = SimScalar.FromRaw((long)(CoordMask >> 1) << Shift);
}
