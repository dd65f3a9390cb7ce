using System;

namespace Conflux.Sim;

/// <summary>
/// The boss session verbs: entering a stage, exiting one, answering a beat.
/// </summary>
internal static class BossAi
{
    private static AiMachine Machine(BossState s) => AiMachines.For(s.Kind);

    internal static StateRow Row(BossState s) => Machine(s).Row(s.Ai.State);

    internal static void Enter(SimWorld world, BossState s, StateId next, int durationTicks = -1)
    {
        var row = Machine(s).Row(next);
        if (durationTicks < 0)
        {
            if (row.Duration.Kind == DurationKind.Caller)
                throw new InvalidOperationException($"{next} has a caller-resolved length");
            // The tier comes from the encounter and the floor feeds Scaled rows.
            durationTicks = AiCore.DefaultTicks(row, WardenRules.BossTier(s.Encounter), s.Floor);
            // During the opening, its stages take the opening lengths.
            if (s.OpeningIntro && BossSequence.Applies(s.Kind) && IsOpeningStage(next.Stage))
                durationTicks = BossSequence.OpeningTicks(next.Stage);
        }

        var leaving = s.Ai.State;
        // Exit must run before Set so it still sees the leaving state and clears that attack's
        // scratch.
        Exit(s, leaving, next);
        // Leaving a Teleport lifts the catacomb boss back out of its sunk state.
        if (leaving.Stage == AiStage.Teleport && s.Kind == EnemyKind.CatacombBoss)
            world.FindEnemy(s.EnemyId)?.SetSunk(false);
        AiCore.Set(ref s.Ai, next, world.Tick, durationTicks);

        // Every gap in the attack string draws a fresh hunt, except after a
        // chase or a library burst.
        if (next == StateId.Idle && leaving != StateId.Idle &&
            leaving.Stage != AiStage.Chase && !LibraryLocomotion.IsBurst(leaving))
        {
            // A new hunt is drawn only when dropping into Idle from some other state; re-entering
            // Idle from Idle draws nothing.
            BossMovement.DrawHunt(world, s);
            if (s.Kind == EnemyKind.CatacombBoss) LichGlide.OnGapStart(world, s);
        }
    }

    internal static void Exit(BossState s, StateId leaving, StateId next)
    {
        // Scratch survives moves between stages of the same attack and moves out of a walk state.
        if (leaving.Attack == AiAttack.None || leaving.Attack == next.Attack) return;
        s.Aim = Vec2.Zero;
        s.Marks.Clear();
        s.RingHit.Clear();
        s.SecondRingHit.Clear();
        if (s.Kind == EnemyKind.CatacombBoss)
            s.Lich.ClearAttack();
        if (s.Kind == EnemyKind.LibraryBoss)
        {
            s.ChargeEndTick = 0;
            s.ChargeHit.Clear();
            s.ChargeLeg = 0;
            s.TurnResumeTick = 0;
        }
    }

    /// <summary>Answer a beat through the effective firing machine. False when
    /// the current state has no row or no handler for it (the idle answer).</summary>
    internal static bool Interrupt(SimWorld world, BossState s, EnemyState body, AiTrigger on)
    {
        var from = s.Ai.State;
        var m = Machine(s);
        // A state missing from the machine, or one with no handler for the beat, leaves the boss
        // where it is.
        if (!m.Has(from) || !m.TryInterrupt(from, on, out var to)) return false;
        // Any beat but a phase change or an ultimate lifts the library boss's trail.
        if (s.Kind == EnemyKind.LibraryBoss && on != AiTrigger.PhaseChange && on != AiTrigger.Ultimate) s.Hound.ClearTrail();
        // Only these three beats cancel a telegraph; other beats still re-enter the machine.
        var cancelsTelegraph = on == AiTrigger.Stagger || on == AiTrigger.PhaseChange || on == AiTrigger.Ultimate;

        // A stagger, phase change or ultimate during a wind-up cancels its telegraph.
        if (cancelsTelegraph && from.Stage == AiStage.WindUp)
            world.Emit(new SimEvent(SimEventType.TelegraphCancelled, body.Id, body.Position));
        // A PageHold cut off before its Recovery emits the zone event.
        if (from.Attack == AiAttack.PageHold && from.Stage != AiStage.Recovery)
            world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, body.Position, 4));
        // A cancelled volley puts its Tomes away with it.
        if (from.Attack == AiAttack.PageStorm || from.Attack == AiAttack.PageHold)
            HoundTomes.Clear(world, s);
        // An ultimate into a caller-timed state takes the walk length.
        Enter(world, s, to, on == AiTrigger.Ultimate && m.Row(to).Duration.Kind == DurationKind.Caller
            ? ForgeAttacks.WalkTicks(body, s)
            : -1);
        return true;
    }

    /// <summary>
    /// Every timed boss exit the shared clock owns: the state's length
    /// elapsed, whatever comes next.
    /// </summary>
    internal static void Settle(SimWorld world, BossState s, EnemyState body)
    {
        // Untimed states have StateEndTick 0 and never reach the switch.
        if (!AiCore.TimedOut(s.Ai, world.Tick)) return;
        switch (s.Ai.State.Stage)
        {
            case AiStage.Dazed:
                Enter(world, s, StateId.Idle);
                world.Emit(new SimEvent(SimEventType.BossDazed, body.Id, body.Position));
                break;
            case AiStage.Emerging:
                // During the opening, Emerging goes on to RiftClosing; outside it, Emerging drops
                // straight to Idle.
                if (s.OpeningIntro)
                {
                    Enter(world, s, new StateId(AiStage.RiftClosing));
                    world.Emit(new SimEvent(SimEventType.BossRiftClosing, body.Id, s.Seat));
                }
                else Enter(world, s, StateId.Idle);
                break;
            case AiStage.RiftClosing:
                Enter(world, s, new StateId(AiStage.Intro));
                break;
            case AiStage.Intro:
                Enter(world, s, StateId.Idle);
                if (s.Kind == EnemyKind.CatacombBoss)
                    s.Lich.TeleportDue = true;
                break;
            case AiStage.Teleport:
                // Landing handles the state change itself, so no Enter follows here.
                LichTeleport.Land(world, s, body);
                break;
            case AiStage.SeatStep:
                // Position is set before Enter so the hunt drawn on entering Idle starts from the
                // seat.
                BossMovement.LandAtSeat(world, s, body);
                Enter(world, s, StateId.Idle);
                break;
        }
    }

    /// <summary>The chain's opening stages.</summary>
    internal static bool IsOpeningStage(AiStage stage) =>
        stage == AiStage.RiftOpening || stage == AiStage.Emerging ||
        stage == AiStage.RiftClosing || stage == AiStage.Intro;

    /// <summary>The state grants movement.</summary>
    internal static bool CanWalk(BossState s, int tick)
    {
        var m = Machine(s);
        return m.Has(s.Ai.State) && m.Row(s.Ai.State).Can.HasFlag(Can.Move);
    }

    /// <summary>Body and beam contact is active while the boss is not untouchable.</summary>
    internal static bool Targeted(BossState s, int tick) => !Untouchable(s, tick);

    /// <summary>Not targeted now: the row marks the state untargeted, unless a
    /// SeatStep, Intro or non-opening Emerging state has run out its time.</summary>
    internal static bool Untouchable(BossState s, int tick)
    {
        var m = Machine(s);
        var id = s.Ai.State;
        if (!m.Has(id)) return false;
        // These stages turn targetable once their time has run out, even while they have not been
        // left yet.
        if ((id.Stage == AiStage.SeatStep || id.Stage == AiStage.Intro
            || (id.Stage == AiStage.Emerging && !s.OpeningIntro))
            && s.Ai.StateEndTick != 0 && tick >= s.Ai.StateEndTick)
            return false;
        return !m.Row(id).Targeted;
    }

    /// <summary>The tick the current boss attack's last stage ends; 0 when no
    /// timed boss attack stage is running.</summary>
    internal static int AttackEnd(BossState s)
    {
        var id = s.Ai.State;
        if (AiAttacks.ToBoss(id.Attack) == BossAttack.None) return 0;
        // Wind-up, turn, chase and the PageStorm gather have open-ended timing, so no end tick can
        // be given.
        if (id.Stage == AiStage.WindUp || id.Stage == AiStage.Turn || id.Stage == AiStage.Chase
            || (id.Attack == AiAttack.PageStorm && id.Stage == AiStage.Gathering))
            return 0;
        var m = Machine(s);
        var attack = m.Attack(id.Attack);
        var end = s.Ai.StateEndTick;
        var tier = WardenRules.BossTier(s.Encounter);
        var past = false;
        // Sums the lengths of every stage after the current one onto its end tick. For example,
        // ending at tick 100 with two later stages of 30 and 20 ticks gives 150.
        foreach (var stage in attack.Stages)
        {
            if (past)
                end += id.Attack == AiAttack.StormCircuit && stage == AiStage.Bursting
                    ? HoundRules.FrenzyBurstTicks(s.Floor)
                    : AiCore.DefaultTicks(m.Row(new StateId(id.Attack, stage)), tier, s.Floor);
            if (stage == id.Stage) past = true;
        }
        return end;
    }
}
