/*
 * Compares one player's locally predicted positions with authoritative frames for the same epoch
 * and tick and accumulates error statistics. Record stores a prediction in a 256-slot ring keyed
 * by tick. Observe looks up the slot for an incoming frame, measures the distance, and classifies
 * the sample by whether the predictor's expected input mask matches the frame's. It also fills a
 * bucketed histogram used for the 95th-percentile bound. ClearHistory empties the ring but keeps
 * all totals.
 */
using System;

namespace Conflux.Net;

/// <summary>Tick-matched authoritative-frame prediction diagnostics.</summary>
public sealed class AuthorityPredictionDiagnostics
{
    /// <summary>
    /// Ring keyed by tick modulo 256; a slot is overwritten 256 ticks later, so a frame arriving
    /// after that counts as unmatched.
    /// </summary>
    private readonly Pose[] _poses = new Pose[256];
    private readonly long[] _histogram = new long[Bounds.Length];
    public long Samples { get; private set; }
    public long Unmatched { get; private set; }
    public long UnknownInputWindows { get; private set; }
    public long InputMismatchSamples { get; private set; }
    public float MaxError { get; private set; }
    /// <summary>Worst error with the same <see cref="AuthorityFrame.InputMask"/> as the locally-predicted
    /// command. These samples isolate model/arithmetic drift from expected network-latency divergence.</summary>
    public float MaxMatchedInputError { get; private set; }
    /// <summary>Latency/divergence cost: the predicted commands and authority's observed window differ.</summary>
    public float MaxMismatchedInputError { get; private set; }
    public float P95UpperBound
    {
        get
        {
            // Samples minus 5%, rounded down: 100 samples give a target of 95, and 30 give 29.
            long c = 0, target = Samples - Samples / 20;
            if (Samples == 0) return 0;
            // Returns the upper bound of the first bucket where the running count reaches the
            // target, so the result bounds the percentile rather than giving it exactly.
            for (int i = 0; i < _histogram.Length; i++) { c += _histogram[i]; if (c >= target) return Bounds[i]; }
            return float.PositiveInfinity;
        }
    }
    public AuthorityPredictionSample Worst { get; private set; }
    /// <summary>
    /// Histogram bucket upper bounds in the same units as Error; the last bucket takes every
    /// remaining value.
    /// </summary>
    private static readonly float[] Bounds = { .02f, .05f, .1f, .25f, .5f, 1, 2, 4, 8, float.PositiveInfinity };
    private struct Pose { public int Epoch, Tick, Baseline, X, Y; public ulong Expected; }
    internal void Record(int epoch, int tick, int baseline, AuthorityEntity entity, ulong expected)
    { _poses[tick % _poses.Length] = new Pose { Epoch = epoch, Tick = tick, Baseline = baseline, X = entity.X, Y = entity.Y, Expected = expected }; }
    internal void Observe(AuthorityFrame frame, int playerId)
    {
        Pose pose = _poses[frame.Tick % _poses.Length];
        if (pose.Epoch != frame.Epoch || pose.Tick != frame.Tick || !frame.Find(playerId, out AuthorityEntity host)) { Unmatched++; return; }
        // The coordinates are widened to long before subtracting, so points far apart cannot
        // overflow int.
        double dx = (long)pose.X - host.X, dy = (long)pose.Y - host.Y;
        // The distance is scaled by 1/65536; offsets of 3·65536 and 4·65536 give an error of 5.
        float error = (float)(Math.Sqrt(dx * dx + dy * dy) / 65536.0);
        AuthorityPredictionSample sample = new()
        {
            Tick = frame.Tick, BaselineTick = pose.Baseline,
            PredictedX = pose.X, PredictedY = pose.Y, HostX = host.X, HostY = host.Y, Error = error,
            DashEnd = host.End, Root = host.Root, Health = host.Health, MissingCommands = -1, UnexpectedCommands = -1,
        };
        // Ticks since the baseline; only 1..64 fit the 64-bit masks, so any other window counts as
        // unknown and leaves -1 in the missing and unexpected counts.
        int window = frame.Tick - pose.Baseline;
        if (window is < 1 or > 64) UnknownInputWindows++;
        else
        {
            // Keeps the low window bits; 64 is handled apart because C# masks a ulong shift count
            // of 64 to 0.
            ulong mask = window == 64 ? ulong.MaxValue : (1UL << window) - 1;
            // Missing bits are expected but absent from the frame's mask; unexpected bits are
            // present but not expected.
            sample.MissingCommands = Bits(pose.Expected & ~frame.InputMask & mask);
            sample.UnexpectedCommands = Bits(~pose.Expected & frame.InputMask & mask);
            bool mismatch = sample.MissingCommands != 0 || sample.UnexpectedCommands != 0;
            if (mismatch) { InputMismatchSamples++; MaxMismatchedInputError = Math.Max(MaxMismatchedInputError, error); }
            else MaxMatchedInputError = Math.Max(MaxMatchedInputError, error);
        }
        Samples++;
        // The error goes into the first bucket whose bound is at least the error; 0.07 lands in
        // the 0.1 bucket.
        for (int i = 0; i < Bounds.Length; i++) if (error <= Bounds[i]) { _histogram[i]++; break; }
        // The first sample always sets Worst; after that, only a strictly larger error replaces
        // it.
        if (Samples == 1 || error > MaxError) { MaxError = error; Worst = sample; }
    }
    /// <summary>
    /// Counts set bits by clearing the lowest set bit on each pass.
    /// </summary>
    private static int Bits(ulong bits) { int n = 0; for (; bits != 0; bits &= bits - 1) n++; return n; }
    internal void ClearHistory() { Array.Clear(_poses, 0, _poses.Length); }
}
