namespace Conflux.Sim;

/// <summary>
/// Steps every shielded husk's shield.
/// </summary>
public static class ShieldMotion
{
    internal static void Step(SimWorld world)
    {
        foreach (EnemyState enemy in world.Enemies)
        {
            if (enemy.Alive && enemy.Shielded)
            {
                Tick(world, enemy);
            }
        }
    }

    /// <summary>
    /// Where the face of the shield is: pushed along the facing by the offset, pulled behind the body when it is negative.
    /// </summary>
    public static Vec2 Centre(EnemyState enemy)
    {
        // The facing is normalised so the offset is a true distance.
        return enemy.Position + enemy.Facing.Normalized() * enemy.ShieldOffset;
    }

    /// <summary>
    /// The slam's raise-and-swat. The shield draws back over the first half of the wind-up, then slams forward over its last fifth.
    /// </summary>
    public static SimScalar WindUpOffset(SimScalar phase)
    {
        SimScalar raise = Smooth(phase * (SimScalar)2);
        // The slam starts at phase 0.8 and runs over the last 0.2 of the wind-up.
        SimScalar slam = Smooth((phase - SimScalar.FromRaw(3435973837L)) / SimScalar.FromRaw(858993459L));
        return -SimScalar.FromRaw(1288490189L) * raise + SimScalar.FromRaw(3006477107L) * slam;
    }

    private static SimScalar Smooth(SimScalar phase)
    {
        phase = SimMath.Clamp(phase, (SimScalar)0, (SimScalar)1);
        // Smoothstep: 0 at 0, 1 at 1, 0.5 at 0.5, with a flat slope at both ends.
        return phase * phase * ((SimScalar)3 - (SimScalar)2 * phase);
    }

    internal static void Tick(SimWorld world, EnemyState enemy)
    {
        if (!enemy.Shielded || enemy.IsFrozen(world.Tick))
        {
            return;
        }
        if (enemy.Ai.State.Attack == AiAttack.Swing && enemy.Ai.State.Stage == AiStage.WindUp)
        {
            // A span of at least 1 avoids dividing by zero for a zero-length wind-up.
            int span = SimMath.Max(1, enemy.Ai.StateEndTick - enemy.Ai.StateStartTick);
            enemy.ShieldOffset = WindUpOffset((SimScalar)(world.Tick - enemy.Ai.StateStartTick) / (SimScalar)span);
            return;
        }

        // Husks that attack more slowly recenter their shield at the same reduced rate.
        SimScalar scale = (SimScalar)enemy.AttackIntervalTicks / (SimScalar)SimMath.Max(1, RoomModifiers.AttackIntervalTicks(world, enemy));
        SimScalar recenter = SimScalar.FromRaw(3435973837L) * Tuning.TickSeconds * scale;
        if (enemy.ShieldOffset > (SimScalar)0)
        {
            // Recentering clamps at zero from either side so the offset never overshoots.
            enemy.ShieldOffset = SimMath.Max((SimScalar)0, enemy.ShieldOffset - recenter);
        }
        else
        {
            enemy.ShieldOffset = SimMath.Min((SimScalar)0, enemy.ShieldOffset + recenter);
        }
    }
}
