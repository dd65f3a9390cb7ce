namespace Conflux.Sim;

/// <summary>
/// The shared boss turn rate: one number behind every heading change.
/// Step turns at most rate times one tick's seconds; Ticks adds a small
/// slack to the arc's time.</summary>
internal static class BossTurn
{
    /// <summary>
    /// Raw fixed-point value added to the arc time in seconds before converting to ticks.
    /// </summary>
    private static readonly SimScalar Slack = SimScalar.FromRaw(429_496); // sub-degree, a couple tick tolerances

    /// <summary>Signed degrees from facing to toward, CCW positive; zero for a
    /// toward with no direction worth one.</summary>
    private static SimScalar Degrees(Vec2 facing, Vec2 toward)
    {
        // Headings this short give no usable direction and count as no turn.
        if (toward.LengthSquared < SimScalar.FromRaw(42))
            return SimScalar.Zero;
        var d = toward.Normalized();
        // Cross product over dot product gives a signed angle, positive counter-clockwise; the
        // constant over Pi converts it to degrees.
        return SimMath.Atan2(facing.X * d.Y - facing.Y * d.X, Vec2.Dot(facing, d))
            * SimScalar.FromRaw(773_094_113_280) / SimMath.Pi;
    }

    /// <summary>Ticks one heading move costs: the arc at rate, plus the slack.</summary>
    internal static int Ticks(Vec2 facing, Vec2 toward) =>
        Tuning.Ticks(SimMath.Abs(Degrees(facing, toward)) / Tuning.BossTurnDegreesPerSecond + Slack);

    /// <summary>One rate-limited step toward a heading: a single tick of rate,
    /// landing on the heading once the arc fits that tick.</summary>
    internal static Vec2 Step(Vec2 facing, Vec2 toward)
    {
        if (toward.LengthSquared < SimScalar.FromRaw(42))
            return facing;
        var arc = Degrees(facing, toward);
        // The most a heading may move in a single tick.
        var per = Tuning.BossTurnDegreesPerSecond * Tuning.TickSeconds;
        // When the remaining arc fits within one tick's turn, snap exactly onto the target heading
        // so it does not overshoot.
        if (SimMath.Abs(arc) <= per)
            return toward.Normalized();
        return BossGeometry.Rotate(facing, arc > SimScalar.Zero ? per : -per).Normalized();
    }
}
