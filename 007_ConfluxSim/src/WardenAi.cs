namespace Conflux.Sim;

using System;
using static BossSequence;

/// <summary>
/// The Warden's one machine: named states, caller-resolved watches and
/// interrupts - the drop case (stagger) and the stomps (phase change,
/// ultimate).
/// </summary>
internal static class WardenAi
{
    /// <summary>
    /// Looked up on every access instead of cached in a field.
    /// </summary>
    private static AiMachine Machine => AiMachines.For(EnemyKind.Warden);

    /// <summary>Enters a named stage. Default duration: the row's own
    /// length, or the opening length for opening stages; an explicit
    /// length may be passed instead.</summary>
    internal static void Enter(SimWorld world, WardenState s,
        StateId next, int durationTicks = -1)
    {
        // Throws from Row if next is not a state of the machine.
        var target = Machine.Row(next);
        // A negative length means "use the default"; an explicit length is required for
        // caller-resolved rows, and the check throws otherwise.
        if (durationTicks < 0)
        {
            if (target.Duration.Kind == DurationKind.Caller)
            {
                throw new InvalidOperationException(
                    $"{next} has a caller-resolved length");
            }
            durationTicks = AiCore.DefaultTicks(
                target, WardenRules.BossTier(s.Encounter), s.Floor);
            // During the opening, opening stages take the opening length in place of the row's.
            if (s.InOpening() && Applies(EnemyKind.Warden)
                && BossAi.IsOpeningStage(next.Stage))
            {
                durationTicks = OpeningTicks(next.Stage);
            }
        }

        // Read before Set overwrites the state, so Exit and the focus draw see the stage being
        // left.
        var leaving = s.Ai.State;
        Exit(s, leaving, next);
        // These stages end any active ring before the new state starts.
        if (next.Stage == AiStage.RiftStep || next.Stage == AiStage.Sunk
            || next.Stage == AiStage.Dead || next.Stage == AiStage.RiftOpening)
            WardenAttacks.ClearRing(s);
        AiCore.Set(ref s.Ai, next, world.Tick, durationTicks);
        // Returning to Idle draws a new focus, excluding the current one.
        if (next == StateId.Idle && leaving != StateId.Idle)
        {
            s.FocusId = BossMovement.DrawExcept(world, s.FocusId);
        }
    }

    /// <summary>Whether the current committed stage allows attacking.</summary>
    internal static bool CanAttack(WardenState s) =>
        (AiMachines.For(EnemyKind.Warden).Row(s.Ai.State).Can & Can.Attack) != 0;

    /// <summary>Whether the current committed stage allows turning.</summary>
    internal static bool CanTurn(WardenState s) =>
        (AiMachines.For(EnemyKind.Warden).Row(s.Ai.State).Can & Can.Turn) != 0;

    /// <summary>
    /// Advances the opening sequence when the current stage has timed out.
    /// </summary>
    internal static void Settle(SimWorld world, WardenState s,
        EnemyState body)
    {
        // Only timed stages advance here; open and caller rows are left to their callers.
        if (!AiCore.TimedOut(in s.Ai, world.Tick)) return;
        switch (s.Ai.State.Stage)
        {
            case AiStage.Emerging:
                // Emerging only leads into the rift closing while the opening is still running;
                // otherwise it returns to Idle.
                if (s.InOpening())
                {
                    Enter(world, s, new(AiStage.RiftClosing));
                    world.Emit(new SimEvent(SimEventType.BossRiftClosing,
                        body.Id, s.Rift));
                }
                else
                {
                    Enter(world, s, StateId.Idle);
                }
                break;
            case AiStage.RiftClosing:
                Enter(world, s, new(AiStage.Intro));
                break;
            case AiStage.Intro:
                Enter(world, s, StateId.Idle);
                break;
        }
    }

    /// <summary>Clears the marks when moving into a different attack.</summary>
    internal static void Exit(WardenState s, StateId leaving, StateId next)
    {
        // Marks survive moves between stages of one attack and moves into non-attack states.
        if (next.Attack == AiAttack.None || leaving.Attack == next.Attack)
        {
            return;
        }

        s.Marks.Clear();
    }

    /// <summary>
    /// How an interrupt landed: Stagger drops the committed attack;
    /// PhaseChange/Ultimate are stomps (telegraph cancel + mechanic
    /// teardown) into the new hold.
    /// </summary>
    internal static bool Interrupt(SimWorld world, WardenState s,
        EnemyState body, AiTrigger on)
    {
        var leaving = s.Ai.State;
        // Returns false, leaving all state untouched, when the current row is unknown or has no
        // interrupt for this trigger.
        if (!Machine.Has(leaving)
            || !Machine.TryInterrupt(leaving, on, out var toStage))
        {
            return false;
        }

        if (WardenAttacks.NovaWindBlows(s))
        {
            WardenAttacks.EmitNovaWindEnded(world, s, body);
        }
        // Clearing the domes marks the hold done so it is not resumed.
        if (s.HoldDomes.Count > 0)
        {
            WardenDomes.Clear(world, s);
            s.HoldDone = true;
        }

        // Computed from the stage being left, before Enter replaces it.
        var apex = leaving.Stage == AiStage.WindUp;
        var resolving = leaving.Stage == AiStage.Active;
        switch (on)
        {
            case AiTrigger.Stagger:
                if (apex)
                {
                    world.Emit(new SimEvent(SimEventType.TelegraphCancelled,
                        body.Id, body.Position));
                }
                if (resolving)
                {
                    s.Marks.Clear(); // no hit lands (the Active stage IS the attack)
                }
                if (apex || resolving && world.Tick < s.Ai.StateEndTick)
                {
                    s.Marks.Clear();
                }
                break;
            case AiTrigger.PhaseChange:
            case AiTrigger.Ultimate:
                // Stomps cancel the telegraph from an element telegraph as well as from a wind-up,
                // and always tear down marks and ring.
                if (apex || leaving.Stage == AiStage.ElementTelegraph)
                {
                    world.Emit(new SimEvent(SimEventType.TelegraphCancelled,
                        body.Id, body.Position));
                }
                s.Marks.Clear();
                WardenAttacks.ClearRing(s);
                break;
        }

        // Enter runs last so the cleanup above sees the old state.
        Enter(world, s, toStage);
        return true;
    }
}
