namespace Conflux.Sim;

/// <summary>A training dummy's damage meter: the total of the current session and a rolling
/// damage rate.</summary>
public sealed class DummyMeter
{
    /// <summary>
    /// Marks a bucket that has never been written, so it is never counted as recent.
    /// </summary>
    public const int NoStamp = int.MinValue;
    const int BucketCount = 30;
    /// <summary>
    /// Thirty buckets of three ticks cover the last ninety ticks of damage.
    /// </summary>
    const int TicksPerBucket = 3;

    public int EnemyId;
    public int LastHitTick;
    public int SessionStartTick;
    public SimScalar SessionTotal;
    public readonly SimScalar[] Buckets = new SimScalar[BucketCount];
    public readonly int[] Stamps = new int[BucketCount];

    public DummyMeter(int enemyId)
    {
        EnemyId = enemyId;
        for (int i = 0; i < Stamps.Length; i++)
        {
            Stamps[i] = NoStamp;
        }
    }

    /// <summary>A session lasts while hits keep landing within the meter's window.</summary>
    bool Live(int tick) =>
        LastHitTick != 0 && tick - LastHitTick < Tuning.Ticks(Tuning.DummyMeterSeconds);

    public SimScalar Total(int tick) => Live(tick) ? SessionTotal : SimScalar.Zero;

    /// <summary>Damage in the recent buckets over the session's length, clamped to the meter's
    /// minimum and maximum window.</summary>
    public SimScalar Dps(int tick)
    {
        if (!Live(tick)) return SimScalar.Zero;
        int bucket = tick / TicksPerBucket;
        SimScalar sum = SimScalar.Zero;
        for (int i = 0; i < Buckets.Length; i++)
        {
            // Ignores buckets older than the ring's length, which hold damage from an earlier lap.
            if (Stamps[i] != NoStamp && bucket - Stamps[i] < Buckets.Length)
            {
                sum += Buckets[i];
            }
        }
        SimScalar elapsed = (SimScalar)(tick - SessionStartTick) * Tuning.TickSeconds;
        // Divides by at least the minimum window, so a single early hit does not show a huge rate.
        SimScalar span = SimMath.Min(Tuning.DummyMeterSeconds, SimMath.Max(Tuning.DummyMeterMinSeconds, elapsed));
        return sum / span;
    }

    internal void Add(SimScalar amount, int tick)
    {
        // The first hit after the window lapses starts a fresh session and total.
        if (!Live(tick))
        {
            SessionStartTick = tick;
            SessionTotal = SimScalar.Zero;
        }
        SessionTotal += amount;
        int bucket = tick / TicksPerBucket;
        int index = bucket % Buckets.Length;
        // A reused slot still holds a lap-old bucket, so it is reset before adding.
        if (Stamps[index] != bucket)
        {
            Stamps[index] = bucket;
            Buckets[index] = SimScalar.Zero;
        }
        Buckets[index] += amount;
        LastHitTick = tick;
    }
}
