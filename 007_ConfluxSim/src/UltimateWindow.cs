using System;

namespace Conflux.Sim;

/// <summary>
/// Ultimate window pacing helpers.
/// </summary>
internal static class UltimateWindow
{
    /// <summary>Fixed-Tick-rounded window duration.</summary>
    internal static int WindowTicks(SimScalar windowSeconds) => Tuning.Ticks(windowSeconds);

    /// <summary>The count of passes in a window: the window's length in
    /// ticks, rounded to the nearest (ties to even), at least 1.</summary>
    internal static int Count(SimScalar windowSeconds, SimScalar tickSeconds)
        => SimMath.Max(1, (int)SimMath.Round(windowSeconds / tickSeconds,
            MidpointRounding.ToEven));

    /// <summary>Pass k's tick offset inside a window of windowTicks — the floor
    /// of k*windowTicks/count.</summary>
    internal static int OffsetOf(int k, int windowTicks, int count)
        => k * windowTicks / count;

    /// <summary>The index of the first pass firing at this offset (-1 when
    /// none or when the offset lies outside the window).</summary>
    internal static int IndexAt(int offset, int windowTicks, int count)
    {
        // Offsets outside [0, windowTicks) have no pass; windowTicks of 0 or less always gives -1.
        if (offset < 0 || offset >= windowTicks) return -1;
        // A linear scan returns the lowest k when several passes share an offset.
        for (int k = 0; k < count; k++)
            if (OffsetOf(k, windowTicks, count) == offset) return k;
        return -1;
    }

    /// <summary>One pass's fixed share of a per-window total.</summary>
    internal static SimScalar Share(SimScalar total, int count) => total / count;
}
