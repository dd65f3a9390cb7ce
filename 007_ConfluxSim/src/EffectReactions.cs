/*
 * Applies elemental reactions when two effects meet, or when an effect meets a hazard partner. It
 * records the outcome on the reacting objects and emits a Reaction event for each. Reacted scales
 * a base value by its partners' share of the combined total. MagneticPull and ForcedMove turn
 * per-tick motion into per-second figures.
 */
namespace Conflux.Sim;

internal static class EffectReactions
{
    /// <summary>
    /// The boost grows with the partner's share: with a = 10, b = 30 and share s, the result is 10
    /// × (1 + 0.75 s). A non-positive total returns a unchanged and avoids dividing by zero.
    /// </summary>
    internal static SimScalar Reacted(SimScalar a, SimScalar b) =>
        a + b <= SimScalar.Zero ? a : a * (SimScalar.One + Tuning.ReactionShare * b / (a + b));

    internal static SimScalar Reacted(SimScalar a, SimScalar b, SimScalar c) =>
        a + b + c <= SimScalar.Zero ? a : a * (SimScalar.One + Tuning.ConfluxShare * (b + c) / (a + b + c));

    internal static void Resolve(SimWorld world, EffectState a, EffectState b, Vec2 contact)
    {
        var state = ReactionRules.For(a.Element, b.Element);
        world.Emit(new SimEvent(SimEventType.Reaction, a.Id, contact, b.Id, reaction: state, element: a.Element, otherElement: b.Element));
        // Both hit values are read before either Transform runs, so each side receives the other's
        // original value.
        var baseA = a.HitValueAt(world.Tick);
        var baseB = b.HitValueAt(world.Tick);
        Transform(a, state, baseB);
        Transform(b, state, baseA);
    }

    internal static void Resolve(SimWorld world, IReactor effect, in Partner hazard, Vec2 contact)
    {
        var state = ReactionRules.For(effect.Element, hazard.Element);
        // Hostile reactors are tagged with owner -2 in the event; all others use 0.
        world.Emit(new SimEvent(SimEventType.Reaction, effect.Id, contact, hazard.Id, reaction: state, element: effect.Element, otherElement: hazard.Element, owner: effect is HostileState ? -2 : 0));
        effect.ReactionB = Partners.HitValue(world, hazard);
        effect.Reacted = state;
    }

    internal static void ResolveConflux(SimWorld world, EffectState reacted, EffectState met, Vec2 contact) =>
        ResolveConflux(world, reacted, Partner.Of(met), contact);

    internal static void ResolveConflux(SimWorld world, IReactor reacted, in Partner met, Vec2 contact)
    {
        world.Emit(new SimEvent(SimEventType.Reaction, reacted.Id, contact, met.Id, reaction: ReactedState.Conflux, element: reacted.Element, otherElement: met.Element, owner: reacted is HostileState ? -2 : 0));
        reacted.ReactionC = Partners.HitValue(world, met);
        reacted.Reacted = ReactedState.Conflux;
    }

    static void Transform(EffectState effect, ReactedState state, SimScalar b)
    {
        // Only Burst-bodied effects record the reaction; any other effect is left unchanged.
        if (effect.Body != Body.Burst) return;
        effect.ReactionB = b; effect.Reacted = state; effect.HasReacted = true;
    }
}

public static class MagneticPull
{
    public static Vec2 PerSecond(SimWorld world, EnemyState enemy) => EffectSystem.MagneticStep(world, enemy) / Tuning.TickSeconds;
}

public static class ForcedMove
{
    public static Vec2 PerSecond(SimWorld world, EnemyState enemy)
    {
        // Divides out one tick's knockback decay, floored at a fixed raw minimum so the divisor
        // stays positive.
        var decay = SimMath.Max(SimScalar.FromRaw(429496730), SimScalar.One - Tuning.KnockbackDecay * Tuning.TickSeconds);
        return enemy.Velocity / decay + EffectSystem.CarryVelocity(world, enemy);
    }
}
