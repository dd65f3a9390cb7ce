using System;

namespace Conflux.Sim;

/// <summary>
/// The ordinary enemies on the shared machine core: every state runs its
/// machine row's length through the one clock the bosses use, and beats
/// route through the interrupt table.
/// </summary>
internal static class EnemyAi
{
    internal static void Enter(SimWorld world, EnemyState e, StateId next, int durationTicks = -1)
    {
        // Regular enemies always use tier 0 and the default floor.
        var row = AiMachines.For(e.Kind).Row(next);
        if (durationTicks < 0)
        {
            if (row.Duration.Kind == DurationKind.Caller)
                throw new InvalidOperationException($"{next} has a caller-resolved length");
            durationTicks = AiCore.DefaultTicks(row, 0);
        }

        Exit(e, e.Ai.State, next);
        AiCore.Set(ref e.Ai, next, world.Tick, durationTicks);
    }

    /// <summary>The attack scratch clears when the next state belongs to
    /// another attack.</summary>
    internal static void Exit(EnemyState e, StateId leaving, StateId next)
    {
        // Unlike the boss Exit, this keys on the next state: moving to a walk state keeps the
        // attack data.
        if (next.Attack == AiAttack.None || leaving.Attack == next.Attack) return;
        ClearAttackData(e);
    }

    internal static void ClearAttackData(EnemyState e)
    {
        e.AttackOrigin = Vec2.Zero;
        e.AttackDirection = Vec2.Zero;
        e.AttackPoint = Vec2.Zero;
        e.AttackTargetId = 0;
        e.RushHits = 0;
    }

    /// <summary>
    /// Answer a beat through the machine's interrupt table. False when the
    /// state has no handler for it: the idle answer. A running wind-up or rush
    /// is stopped first, unless the beat is death.
    /// </summary>
    internal static bool Interrupt(SimWorld world, EnemyState e, AiTrigger on)
    {
        // Bosses use BossAi.Interrupt; this path ignores them.
        if (e.IsBoss) return false;   // bosses answer through their own session
        var m = AiMachines.For(e.Kind);
        var from = e.Ai.State;
        if (!m.Has(from) || !m.TryInterrupt(from, on, out var to)) return false;

        // On death the wind-up and rush are left as they are, and only the state changes.
        if (on != AiTrigger.Death)
        {
            if (from.Stage == AiStage.WindUp)
                EnemySystem.CancelWindUp(world, e);
            else if (from.Stage == AiStage.Dash || from.Stage == AiStage.Rush)
                EnemySystem.StopRush(world, e);
        }

        Enter(world, e, to);
        return true;
    }

    /// <summary>
    /// The locomotion stage: no movement reports Idle, no target reports
    /// Wander, a retreat reports Retreat, a closing body reports Chase.
    /// Pure, so the decision can be pinned without a world.
    /// </summary>
    internal static AiStage Locomotion(bool hasTarget, bool canWalk, bool retreat, bool closing)
    {
        if (!canWalk) return AiStage.Idle;
        if (!hasTarget) return AiStage.Wander;
        if (retreat) return AiStage.Retreat;
        // A body with a target that is neither retreating nor closing stands in Idle.
        return closing ? AiStage.Chase : AiStage.Idle;
    }

    /// <summary>
    /// Follow the locomotion verdict: a body in a locomotion state outside any
    /// attack steps to the given stage with a fresh length.
    /// </summary>
    internal static void Locomote(SimWorld world, EnemyState e, AiStage stage)
    {
        var from = e.Ai.State;
        // Does nothing during an attack or when already in the stage, so the state's timer is not
        // restarted.
        if (from.Attack != AiAttack.None || from.Stage == stage) return;
        if (!IsLocomotion(from.Stage)) return;
        Enter(world, e, new StateId(stage));
    }

    private static bool IsLocomotion(AiStage s) =>
        s == AiStage.Idle || s == AiStage.Chase || s == AiStage.Wander || s == AiStage.Retreat;

    /// <summary>A committed attack's lane still open: always clear for the
    /// machines that never declare a lane.</summary>
    internal static bool LaneClear(SimWorld world, EnemyState e, in EnemyTarget target)
    {
        // Throws if the machine has no row for the enemy's attack.
        var lane = AiMachines.For(e.Kind).Attack(AiAttacks.Of(e.Attack)).Lane;
        if (lane == LaneGuard.None) return true;
        var to = target.Position - e.Position;
        var dist = to.Length;
        // A target closer than this tiny raw distance counts as clear, which also keeps the
        // division below from using a near-zero length.
        if (dist <= SimScalar.FromRaw(4_294)) return true;
        var dir = to / dist;
        var radius = lane == LaneGuard.Shot ? Tuning.ShotRadius : e.Radius;
        // Shots start at the body's edge with the shot radius; other lanes sweep the body itself
        // from its centre.
        var from = lane == LaneGuard.Shot ? e.Position + dir * e.Radius : e.Position;
        var sum = target.Radius + radius;
        if (Vec2.Distance(from, target.Position) <= sum) return true;
        // The sweep stops short of the target by the combined radius, so the target's own contact
        // does not count as a wall hit.
        return !Collision.SweepHitsWall(world.Room, from, target.Position - dir * sum, radius, out _);
    }
}
