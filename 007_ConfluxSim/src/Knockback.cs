namespace Conflux.Sim;

// Displacement as impulse into `enemy.Velocity`. Knockback is added to the
// enemy's velocity and interrupts its AI.
internal static class Knockback
{
    // Immune: bosses, Ward carriers, training dummies and fixtures.
    internal static bool Immune(EnemyState enemy)
    {
        // Any positive Ward grants immunity, whatever its size.
        return enemy.IsBoss || enemy.Ward > SimScalar.Zero || enemy.Kind == EnemyKind.Dummy || EnemyKinds.IsFixture(enemy.Kind);
    }

    internal static SimScalar Factor(EnemyState enemy)
    {
        // Heavy enemies are scaled by the tuning factor; all others use a fixed raw factor.
        return enemy.Heavy ? Tuning.HeavyMovementFactor : SimScalar.One;
    }

    // Along an explicit direction; a negative direction pulls.
    internal static void Along(SimWorld world, EnemyState enemy, Vec2 direction, SimScalar metres)
    {
        // A pull comes only from a reversed direction; zero or negative metres do nothing.
        if (!enemy.Targetable || metres <= SimScalar.Zero)
        {
            return;
        }
        if (direction == Vec2.Zero || Immune(enemy))
        {
            return;
        }

        // The impulse adds to the existing velocity, so hits in the same tick stack.
        enemy.Velocity += direction * (metres * Factor(enemy) * Tuning.KnockbackDecay);
        // AI is interrupted only when an impulse was actually applied.
        EnemyAi.Interrupt(world, enemy, AiTrigger.Knockback);
    }

    internal static void FromPoint(SimWorld world, EnemyState enemy, Vec2 point, SimScalar metres)
    {
        var direction = (enemy.Position - point).Normalized();
        // An enemy on or very near the point has no usable direction, so it gets a fixed axis
        // instead of no push.
        if (direction.LengthSquared < SimScalar.FromRaw(4294L))
        {
            direction = new Vec2(SimScalar.Zero, SimScalar.One);
        }
        Along(world, enemy, direction, metres);
    }
}
