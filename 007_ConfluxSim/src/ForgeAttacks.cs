/*
 * Runs the forge boss's attacks inside the fixed-point simulation: timing helpers, target choice,
 * a per-tick driver and the moment each attack is released. Start prepares an attack. Run advances
 * it on every tick after first bursting any due hazards. Resolve performs the release and returns
 * the tick its recovery ends. Most effects go through world.Hazards: hammer circles, stomp areas
 * and anvil crushes burst when their live tick arrives, while the ultimate plans a network of
 * crack segments that grow, wait out a fuse and then deal damage in windows. Progress is carried
 * on the shared BossState (stage, Marks, RingHit, Facing, target ids), and several timing helpers
 * count backwards from AttackEndTick.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// Holds no state of its own; everything it reads or changes lives on the SimWorld, the BossState
/// and the boss body passed into each call.
/// </summary>
internal static class ForgeAttacks
{
    // The grown path stops at a fixed segment cap whatever the reach.
    private const int MaxPathSegments = 48;

    // Wind-up per attack: the ultimate has its own ladder, the vent its own
    // wind-up, everything else the shared boss wind-up.
    internal static SimScalar WindUpSeconds(BossAttack attack, int floor)
    {
        switch (attack)
        {
            case BossAttack.GreatForging:
                return BossLadder.UltimateWindUp(floor);
            case BossAttack.FurnaceVent:
                return BossLadder.Scaled(Tuning.VentWindUp, floor);
            default:
                return BossLadder.Scaled(Tuning.BossWindUp, floor);
        }
    }

    /// <summary>
    /// The exhaust tell reuses the same floor-scaled wind-up as the default case of WindUpSeconds.
    /// </summary>
    internal static SimScalar ExhaustTell(int floor) =>
        BossLadder.Scaled(Tuning.BossWindUp, floor);

    internal static SimScalar ExhaustPulseSeconds(int floor) =>
        BossLadder.Scaled(Tuning.ExhaustPulseSeconds, floor);

    /// <summary>
    /// The ring covers the distance from the body's edge to the full reach in the floor-scaled
    /// pulse time; with a reach of 10, a body radius of 2 and a 4-second pulse, for instance, it
    /// moves 2 units per second.
    /// </summary>
    internal static SimScalar ExhaustPulseSpeed(int floor) =>
        (Tuning.ExhaustPulseReach - Tuning.ForgeBodyRadius)
        / ExhaustPulseSeconds(floor);

    /// <summary>
    /// Six attacks plant the boss; SlagPour and any other value return false.
    /// </summary>
    internal static bool Plants(BossAttack attack)
    {
        switch (attack)
        {
            case BossAttack.HammerSlam:
            case BossAttack.Stomp:
            case BossAttack.ForgeSweep:
            case BossAttack.AnvilToss:
            case BossAttack.FurnaceVent:
            case BossAttack.GreatForging:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// For these three attacks Start sets TurnResumeTick to the wind-up end.
    /// </summary>
    internal static bool TurnsFirst(BossAttack attack) =>
        attack == BossAttack.HammerSlam
        || attack == BossAttack.ForgeSweep
        || attack == BossAttack.AnvilToss;

    internal static bool SingleTarget(BossAttack attack) =>
        attack == BossAttack.HammerSlam
        || attack == BossAttack.ForgeSweep;

    /// <summary>
    /// Returns true for every input, so this check holds no attack back.
    /// </summary>
    internal static bool Condition(
        SimWorld world,
        BossState state,
        EnemyState body,
        BossAttack attack) => true;

    /// <summary>
    /// The encounter's tier picks the entry read from each tier table below: attack counts, radii,
    /// sweep shape and pull strength.
    /// </summary>
    private static int Tier(BossState state) => WardenRules.BossTier(state.Encounter);

    internal static int AttacksPerVent(BossState state) =>
        Tuning.Tier(Tuning.ForgeAttacksPerVentTier, Tier(state));

    // True when the attacker stands inside the stagger arc centred on the
    // boss's back.
    internal static bool InBackArc(BossState state, EnemyState body, Vec2 attacker)
    {
        Vec2 toward = attacker - body.Position;
        // An attacker whose offset from the centre is under the raw threshold has no usable
        // direction, so it never counts as behind.
        if (toward.LengthSquared < SimScalar.FromRaw(42))
            return false;

        Vec2 back = new Vec2(-state.Facing.X, -state.Facing.Y);
        Vec2 dir = toward.Normalized();
        // Atan2 of the cross and dot products gives the signed angle from the back direction to
        // the attacker in radians. It is turned into degrees and made absolute, so directly behind
        // reads 0 and straight to the side reads 90.
        SimScalar off = SimMath.Abs(
            SimMath.Atan2(
                        back.X * dir.Y - back.Y * dir.X,
                        Vec2.Dot(back, dir)
                    )
                    * (SimScalar)180 / SimMath.Pi);
        // The arc is centred on the back, so half its width is allowed on each side; a 90-degree
        // arc accepts anything up to 45 degrees off.
        return off <= Tuning.ForgeStaggerArcDegrees * (SimScalar)0.5;
    }

    internal static SimScalar ExhaustPulseSpeed(BossState state) =>
        ExhaustPulseSpeed(state.Floor);

    // How far the ring has grown from the body's edge since the pulse began.
    internal static SimScalar ExhaustPulseRadius(BossState state, int tick)
    {
        // Time is counted from the start of the current AI state, so the pulse expects its state
        // to have begun when the ring did. For example, if a tick is 1/30 s, after 30 ticks the
        // ring sits one second's travel beyond the body radius.
        int started = tick - state.Ai.StateStartTick;
        return Tuning.ForgeBodyRadius
            + ExhaustPulseSpeed(state) * (SimScalar)started * Tuning.TickSeconds;
    }

    // Every player under the band, once; effigies likewise.
    internal static void ExhaustPulseStep(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        SimScalar reach = ExhaustPulseRadius(state, world.Tick);
        // Half the band's width plus the player's radius, so a player counts as under the ring
        // when their circle overlaps the band.
        SimScalar band = Tuning.ExhaustPulseBand * (SimScalar)0.5
                         + Tuning.PlayerRadius;
        SimScalar damage = Tuning.ExhaustPulseDamage
                           * RunState.BossFloorMultiplier(state.Floor);
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            // RingHit lives on the boss state, so it lasts across ticks, and a player struck
            // earlier in the same pulse is passed over as the ring keeps growing.
            if (!player.Alive || state.RingHit.Contains(player.Id))
                continue;
            // The test is on the gap between the player's distance and the ring radius: with a
            // reach of 6 and a band of 1.5, a player at 7 is hit and a player at 8 is not.
            if (SimMath.Abs(Vec2.Distance(player.Position, body.Position)
                            - reach) > band)
                continue;
            state.RingHit.Add(player.Id);
            Hit(world, body, player, damage, Element.None,
                AttackShape.Area, AiAttack.Overheat);
        }

        // Effigies go through the same once-only set and the same test, with the effigy radius in
        // place of the player's.
        for (int i = 0; i < world.Effigies.Count; i++)
        {
            EffigyState effigy = world.Effigies[i];
            if (!effigy.Alive || state.RingHit.Contains(effigy.Id))
                continue;
            if (SimMath.Abs(Vec2.Distance(effigy.Position, body.Position)
                            - reach)
                > Tuning.ExhaustPulseBand * (SimScalar)0.5
                  + Tuning.EffigyRadius)
                continue;
            state.RingHit.Add(effigy.Id);
            HitEffigy(world, body, effigy, damage, Element.None, AttackShape.Area);
        }
    }

    private static int RecoveryTicks => Tuning.Ticks(Tuning.ForgeSlamRecoverySeconds);

    private static int StompRecoveryTicks =>
        Tuning.Ticks(Tuning.ForgeStompRecoverySeconds);

    private static int AnvilRecoveryTicks => Tuning.Ticks(Tuning.AnvilRecoverySeconds);

    internal static int StompTicks(BossState state) =>
        Tuning.Ticks(Tuning.StompSeconds);

    /// <summary>
    /// Counted back from the attack end: with an end of 300, a recovery of 30 ticks and a stomp of
    /// 60, stomping starts at 210.
    /// </summary>
    internal static int StompStartTick(BossState state) =>
        state.AttackEndTick - StompRecoveryTicks - StompTicks(state);

    internal static int StompRecoveryStartTick(BossState state) =>
        state.AttackEndTick - StompRecoveryTicks;

    /// <summary>
    /// The only duration in this group scaled by floor through BossLadder; the recovery counts come
    /// straight from Tuning.
    /// </summary>
    private static int FlightTicks(BossState state) =>
        BossLadder.Ticks(Tuning.AnvilFlightSeconds, state.Floor);

    /// <summary>
    /// The anvil lands exactly where recovery begins, so recovery is measured from the last
    /// landing.
    /// </summary>
    internal static int AnvilLandTick(BossState state) =>
        state.AttackEndTick - AnvilRecoveryTicks;

    private static int FuseTicks => Tuning.Ticks(Tuning.GreatForgingFuseSeconds);

    private static int ForgingWindowTicks =>
        UltimateWindow.WindowTicks(Tuning.UltimateWindowSeconds);

    private static int ForgingCount =>
        UltimateWindow.Count(
            Tuning.UltimateWindowSeconds,
            Tuning.UltimateTickSeconds);

    /// <summary>
    /// The windows and then the recovery close out the attack, so the burst begins that many ticks
    /// before the attack ends.
    /// </summary>
    internal static int ForgingDetonateTick(BossState state) =>
        state.AttackEndTick - ForgingWindowTicks - ForgingRecoverTicks;

    private static int ForgingRecoverTicks =>
        Tuning.Ticks(Tuning.GreatForgingRecoverSeconds);

    internal static int ForgingRecoverStartTick(BossState state) =>
        state.AttackEndTick - ForgingRecoverTicks;

    /// <summary>
    /// ForgeSweep goes for the nearest player and every other attack for the farthest; `exclude` is
    /// honoured only when SkipsExcluded allows it. TargetId is overwritten even with 0, while
    /// LastTargetId keeps the previous pick when nobody is found.
    /// </summary>
    internal static int PickTarget(
        SimWorld world,
        BossState state,
        EnemyState body,
        BossAttack attack,
        int exclude)
    {
        int picked = attack == BossAttack.ForgeSweep
            ? NearestId(world, body.Position, exclude)
            : FarthestId(world, body.Position, exclude);
        state.TargetId = picked;
        if (picked != 0) state.LastTargetId = picked;
        return picked;
    }

    internal static void StepTurn(SimWorld world, BossState state, EnemyState body)
    {
        // With no live target the facing is left as it was.
        PlayerState target = world.FindPlayer(state.TargetId);
        if (target == null || !target.Alive) return;
        // BossTurn.Step moves the facing toward the target's bearing from the body.
        state.Facing = BossTurn.Step(state.Facing, target.Position - body.Position);
    }

    internal static void Start(
        SimWorld world,
        BossState state,
        EnemyState body,
        BossAttack attack)
    {
        // Turning resumes when the wind-up ends, as read from WindUpEndTick at this point.
        if (TurnsFirst(attack))
            state.TurnResumeTick = state.WindUpEndTick;
        // Only circles whose telegraph tick is the current one are laid here; the rest follow from
        // Run as their ticks arrive.
        if (attack == BossAttack.HammerSlam)
            PlaceHammerCircles(world, state, body);
        if (attack == BossAttack.SlagPour)
            MarkSlag(world, state);
    }

    internal static void Run(SimWorld world, BossState state, EnemyState body)
    {
        int tick = world.Tick;
        // Detonation comes first on every tick, whatever the attack or stage. Circles, stomp areas
        // and anvil crushes laid earlier therefore burst on their exact live tick, even during a
        // wind-up.
        DetonateDue(world, state, body);

        // A nonzero WindUpEndTick marks the wind-up. During it only the vent's pull and the
        // hammer's circle placement run, and the return keeps the stage logic below from starting
        // early.
        if (state.WindUpEndTick != 0)
        {
            if (state.Attack == BossAttack.FurnaceVent)
                PullToBody(world, state, body);
            if (state.Attack == BossAttack.HammerSlam)
                PlaceHammerCircles(world, state, body);
            return;
        }

        switch (state.Attack)
        {
            case BossAttack.HammerSlam:
                // Circle telegraph ticks are spaced from the wind-up start, so with a short
                // wind-up the later circles fall after release and still have to be placed here.
                PlaceHammerCircles(world, state, body);
                // The slam ends once its Active stage times out; its damage comes from the circles
                // bursting, not from this branch.
                if (state.Ai.State.Stage == AiStage.Active && AiCore.TimedOut(state.Ai, tick))
                    BossSystem.EndEffect(world, state, body, state.Ai.State);
                break;
            case BossAttack.Stomp:
                if (state.Ai.State.Stage != AiStage.Stomping)
                    break;
                // The stomp stage ends on timeout before another area can be dropped on that tick.
                if (AiCore.TimedOut(state.Ai, tick))
                {
                    BossSystem.EndEffect(world, state, body, state.Ai.State);
                    break;
                }
                int since = tick - state.Ai.StateStartTick;
                // ResolveStomp drops the first area, so `since > 0` skips tick zero. With an
                // interval of 15 ticks, further areas drop at 15, 30, 45 and so on.
                if (since > 0 && since % Tuning.Ticks(Tuning.StompInterval) == 0)
                    DropStompArea(world, state, body);
                break;
            case BossAttack.AnvilToss:
                // The toss is over when its Flight stage, entered after the last throw, times out.
                if (state.Ai.State.Stage == AiStage.Flight && AiCore.TimedOut(state.Ai, tick))
                    BossSystem.EndEffect(world, state, body, state.Ai.State);
                break;
            case BossAttack.GreatForging:
                // The ultimate first walks to its stand, and when that walk times out the wind-up
                // begins.
                if (state.Ai.State.Stage == AiStage.Chase)
                {
                    StepWalk(world, state, body);
                    if (AiCore.TimedOut(state.Ai, tick))
                        BossSystem.BeginWindUp(world, state, body);
                    break;
                }
                // Growing, Fuse, Bursting and Recovery follow one another, each entered when the
                // one before times out. The checks run in order within one pass, so a stage
                // entered above is examined again on the same tick.
                if (state.Ai.State.Stage == AiStage.Growing && AiCore.TimedOut(state.Ai, tick))
                    BossAi.Enter(
                        world,
                        state,
                        new StateId(AiAttack.GreatForging, AiStage.Fuse));
                if (state.Ai.State.Stage == AiStage.Fuse && AiCore.TimedOut(state.Ai, tick))
                    BossAi.Enter(
                        world,
                        state,
                        new StateId(AiAttack.GreatForging, AiStage.Bursting));
                if (state.Ai.State.Stage == AiStage.Bursting)
                {
                    if (AiCore.TimedOut(state.Ai, tick))
                    {
                        BossAi.Enter(
                            world,
                            state,
                            new StateId(AiAttack.GreatForging, AiStage.Recovery));
                        // UltimateDone is set only at the end of Bursting, as Recovery is entered.
                        state.UltimateDone = true;
                        break;
                    }
                    // StepForging runs on every Bursting tick and itself works out whether a
                    // damage window is due.
                    StepForging(world, state, body);
                }
                break;
        }
    }

    // The spot the boss walks to before the ultimate: just ahead of its seat.
    internal static Vec2 UltimateStand(BossState state) =>
        new Vec2(state.Seat.X, state.Seat.Y + Tuning.HammerSlamAhead);

    /// <summary>
    /// Walking time to the stand, never below one tick; a 6-unit walk at 3 units per second gives
    /// Ticks(2).
    /// </summary>
    internal static int WalkTicks(EnemyState body, BossState state) =>
        SimMath.Max(
            1,
            Tuning.Ticks(
                Vec2.Distance(body.Position, UltimateStand(state))
                / Tuning.ForgeWalkSpeed));

    internal static void StepWalk(SimWorld world, BossState state, EnemyState body)
    {
        Vec2 stand = UltimateStand(state);
        Vec2 toward = stand - body.Position;
        SimScalar gap = toward.Length;
        // One tick's walking distance.
        SimScalar step = Tuning.ForgeWalkSpeed * Tuning.TickSeconds;
        // Once the state times out or the stand is within a single step, the body snaps onto the
        // stand and faces south.
        if (AiCore.TimedOut(state.Ai, world.Tick) || gap <= step)
        {
            body.Position = stand;
            state.Facing = HubZone.South;
        }
        else
        {
            // toward scaled by step/gap has length step, so the body moves exactly one tick's
            // distance toward the stand.
            body.Position += toward * (step / gap);
        }
        // PushOut runs after the move and may shift the body off the stand; Goal and
        // LastProgressPos then take the final position.
        BossRules.PushOut(world, body);
        state.Goal = body.Position;
        state.LastProgressPos = body.Position;
    }

    /// <summary>
    /// Compacts world.Hazards in place. Every hammer circle is dropped with a HazardEnded event,
    /// the other hazards shift down keeping their order, and the tail is trimmed. For example,
    /// [circle, A, circle, B] becomes [A, B].
    /// </summary>
    internal static void EndHammerCircles(SimWorld world)
    {
        int kept = 0;
        for (int i = 0; i < world.Hazards.Count; i++)
        {
            HazardState hazard = world.Hazards[i];
            if (hazard.Kind == HazardKind.HammerCircle)
                world.Emit(new SimEvent(
                            SimEventType.HazardEnded,
                            hazard.Id,
                            hazard.Position,
                            (int)hazard.Kind));
            else
                world.Hazards[kept++] = hazard;
        }
        world.Hazards.RemoveRange(kept, world.Hazards.Count - kept);
    }

    internal static void DetonateDue(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        // Hammer circles take the same push strength as stomp areas, but each kind is credited to
        // its own attack as the hit's cause.
        Detonate(
            world,
            state,
            body,
            HazardKind.HammerCircle,
            Tuning.StompPush,
            AiAttack.HammerSlam);
        Detonate(
            world,
            state,
            body,
            HazardKind.StompArea,
            Tuning.StompPush,
            AiAttack.Stomp);
        Detonate(
            world,
            state,
            body,
            HazardKind.AnvilCrush,
            Tuning.AnvilPush,
            AiAttack.AnvilToss);
    }

    // Returns the recovery end tick. The boss stays planted throughout.
    internal static int Resolve(
        SimWorld world,
        BossState state,
        EnemyState body,
        BossAttack attack)
    {
        // Aim starts from the facing; ResolveAnvil overrides both when it turns toward its impact.
        state.Aim = state.Facing;
        switch (attack)
        {
            case BossAttack.HammerSlam:
                return ResolveHammer(world, state, body);
            case BossAttack.Stomp:
                return ResolveStomp(world, state, body);
            case BossAttack.ForgeSweep:
                ResolveSweep(world, state, body);
                return Strike(world, state, body, AiAttack.ForgeSweep);
            case BossAttack.SlagPour:
                ResolveSlag(world, state);
                return Strike(world, state, body, AiAttack.SlagPour);
            case BossAttack.AnvilToss:
                return ResolveAnvil(world, state, body);
            case BossAttack.FurnaceVent:
                ResolveVent(world, state, body);
                return Strike(world, state, body, AiAttack.FurnaceVent);
            case BossAttack.GreatForging:
                return ResolveForging(world, state, body);
        }
        // Any attack not listed returns the current tick, so it ends with no recovery.
        return world.Tick;
    }

    private static void Hit(
        SimWorld world,
        EnemyState body,
        PlayerState player,
        SimScalar amount,
        Element element,
        AttackShape shape,
        AiAttack cause,
        SimScalar whole = default,
        Vec2 from = default,
        SimScalar push = default)
    {
        // The body's id is passed in two argument positions. The hit shoves only when a positive
        // push is given, and push defaults to zero.
        EnemyReactionSystem.Hit(
            world,
            player,
            amount,
            body.Id,
            element,
            shape,
            body.Id,
            false,
            whole,
            push > (SimScalar)0 ? HitThen.Shove : HitThen.None,
            from,
            push,
            PartnerSide.Enemy,
            cause);
    }

    private static void HitEffigy(
        SimWorld world,
        EnemyState body,
        EffigyState effigy,
        SimScalar amount,
        Element element,
        AttackShape shape,
        SimScalar whole = default)
    {
        EnemyReactionSystem.HitEffigy(
            world,
            effigy,
            amount,
            element,
            shape,
            body.Id,
            false,
            whole,
            PartnerSide.Enemy);
    }

    /// <summary>
    /// Telegraphs run from the wind-up start in equal steps: with a start of 100 and a 10-tick
    /// step, circles 0, 1 and 2 are laid at 100, 110 and 120.
    /// </summary>
    private static int HammerCircleTelegraphTick(BossState state, int k) =>
        state.WindUpStartTick + k * Tuning.Ticks(Tuning.HammerCircleStepSeconds);

    /// <summary>
    /// While the boss is still winding up, the wind-up state's end tick is used. Once ResolveHammer
    /// has entered Active, that state's start tick stands for the same moment.
    /// </summary>
    private static int HammerWindUpEnd(BossState state) =>
        state.Ai.State.Stage == AiStage.WindUp
            ? state.Ai.StateEndTick
            : state.Ai.StateStartTick;

    // Place each circle once its turn has come, on the current facing; each
    // detonates one step after the one before it.
    private static void PlaceHammerCircles(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        int addTicks = Tuning.Ticks(Tuning.HammerCircleStepSeconds);
        // Exactly three circles; HammerCircleAhead and HammerCircleRadii are read at indexes 0 to
        // 2.
        for (int k = 0; k < 3; k++)
        {
            if (world.Tick != HammerCircleTelegraphTick(state, k))
                continue;
            // Detonations are spaced like the telegraphs but counted from the wind-up end: with an
            // end of 130 and a 10-tick step they fall at 130, 140 and 150. The live tick is the
            // detonation tick and the end tick comes one later, because Detonate fires only on an
            // exact match of the live tick.
            int detonate = HammerWindUpEnd(state) + k * addTicks;
            RoomHazards.Add(
                world,
                HazardKind.HammerCircle,
                body.Position + state.Facing * Tuning.HammerCircleAhead[k],
                Tuning.HammerCircleRadii[k],
                detonate,
                detonate + 1,
                Tuning.HammerCircleDamage
                * RunState.BossFloorMultiplier(state.Floor));
        }
    }

    private static int ResolveHammer(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        // The slam's damage is already laid out as circles, so releasing it only moves the AI to
        // the Active stage.
        BossAi.Enter(
            world,
            state,
            new StateId(AiAttack.HammerSlam, AiStage.Active));
        return BossAi.AttackEnd(state);
    }

    private static int Strike(
        SimWorld world,
        BossState state,
        EnemyState body,
        AiAttack attack)
    {
        // A zero-length Active stage is followed at once by EndEffect; Resolve has already dealt
        // the strike's hit before calling here. The returned tick is whatever end tick the AI
        // state holds after EndEffect.
        BossAi.Enter(
            world,
            state,
            new StateId(attack, AiStage.Active),
            durationTicks: 0);
        BossSystem.EndEffect(world, state, body, state.Ai.State);
        return state.Ai.StateEndTick;
    }

    private static int ResolveStomp(SimWorld world, BossState state, EnemyState body)
    {
        BossAi.Enter(
            world,
            state,
            new StateId(AiAttack.Stomp, AiStage.Stomping),
            durationTicks: -1);
        // The first area drops at release; Run adds the rest at each interval while the stage
        // lasts.
        DropStompArea(world, state, body);
        return BossAi.AttackEnd(state);
    }

    private static void DropStompArea(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        // Each area bursts one interval after it is dropped, which is also when the next one
        // drops.
        int detonateTick = world.Tick + Tuning.Ticks(Tuning.StompInterval);
        SimScalar radius = Tuning.Tier(
            Tuning.StompRadiusTier,
            Tier(state));
        RoomHazards.Add(
            world,
            HazardKind.StompArea,
            BossMovement.StompStepPoint(world, state, body),
            radius,
            detonateTick,
            detonateTick + 1,
            Tuning.StompDamage
            * RunState.BossFloorMultiplier(state.Floor));
    }

    // Bursts every hazard of `kind` that is due this tick. Each player and
    // each effigy is hit at most once per call, however many of the bursts
    // overlap them.
    private static void Detonate(
        SimWorld world,
        BossState state,
        EnemyState body,
        HazardKind kind,
        SimScalar push,
        AiAttack cause)
    {
        int tick = world.Tick;
        // Due hazards are gathered first because the loop below removes them from world.Hazards,
        // which would upset an index walk over that same list. The lists are created only when
        // something fires.
        List<HazardState> firing = null;
        for (int i = 0; i < world.Hazards.Count; i++)
        {
            if (world.Hazards[i].Kind == kind
                && world.Hazards[i].LiveTick == tick)
                (firing ??= new List<HazardState>()).Add(world.Hazards[i]);
        }
        if (firing == null) return;

        List<int> hitEffigies = null;
        List<int> hitPlayers = null;
        for (int i = 0; i < firing.Count; i++)
        {
            HazardState hazard = firing[i];
            // Each firing hazard leaves the list before its hits are dealt.
            world.Hazards.Remove(hazard);
            world.Emit(new SimEvent(
                SimEventType.HazardEnded,
                hazard.Id,
                hazard.Position,
                (int)hazard.Kind,
                hazard.Damage));

            for (int j = 0; j < world.Players.Count; j++)
            {
                PlayerState target = world.Players[j];
                if (!target.Alive) continue;
                // A hit needs the player's circle to overlap the hazard, meaning a distance no
                // more than the hazard radius plus the player radius.
                if (Vec2.Distance(target.Position, hazard.Position)
                    > hazard.Radius + Tuning.PlayerRadius)
                    continue;
                // hitPlayers spans every hazard fired in this call, so overlapping bursts of one
                // kind hit a player once. A different kind, fired later in DetonateDue, builds its
                // own list.
                if (hitPlayers != null && hitPlayers.Contains(target.Id))
                    continue;
                (hitPlayers ??= new List<int>()).Add(target.Id);
                // The shove pushes away from the hazard's centre.
                Hit(
                    world,
                    body,
                    target,
                    hazard.Damage,
                    Element.None,
                    AttackShape.Area,
                    cause,
                    from: hazard.Position,
                    push: push);
            }

            for (int j = 0; j < world.Effigies.Count; j++)
            {
                if (Vec2.Distance(world.Effigies[j].Position, hazard.Position)
                    > hazard.Radius + Tuning.EffigyRadius)
                    continue;

                if (hitEffigies != null && hitEffigies.Contains(world.Effigies[j].Id))
                    continue;

                (hitEffigies ??= new List<int>()).Add(world.Effigies[j].Id);
                HitEffigy(
                    world,
                    body,
                    world.Effigies[j],
                    hazard.Damage,
                    Element.None,
                    AttackShape.Area);
            }

            // A landed anvil leaves its wreck behind.
            if (kind == HazardKind.AnvilCrush)
                SpawnAnvil(world, state, body, hazard.Position);

            world.Emit(new SimEvent(
                SimEventType.HazardEnded,
                hazard.Id,
                hazard.Position,
                (int)hazard.Kind));
        }
    }

    // The wreck's health is a percentage of the boss's own pool, at least 1.
    private static void SpawnAnvil(
        SimWorld world,
        BossState state,
        EnemyState body,
        Vec2 centre)
    {
        EnemyState anvil = world.SpawnEnemy(EnemyKind.Anvil, centre);
        // For example, an 850-health boss with a 5 percent setting gives 42.5, which rounds up to
        // 43; anything that would come out below 1 is raised to 1.
        anvil.Health = anvil.MaxHealth = SimMath.Max(
            (SimScalar)1,
            SimMath.Ceiling(body.MaxHealth * Tuning.AnvilHealthPercent
                            / (SimScalar)100));
        // Bodies already standing on the landing spot are pushed out as soon as the wreck exists.
        ClearOfAnvil(world, anvil);
    }

    // Pushes living players, and enemies that are neither moving nor
    // fixtures, out of the freshly landed wreck.
    private static void ClearOfAnvil(SimWorld world, EnemyState anvil)
    {
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (player.Alive)
                player.Position = OutOfAnvil(
                    world,
                    anvil,
                    player.Position,
                    Tuning.PlayerRadius);
        }
        for (int i = 0; i < world.Enemies.Count; i++)
        {
            EnemyState enemy = world.Enemies[i];
            // The wreck itself, the dead, enemies on the move and fixtures are all left where they
            // are.
            if (ReferenceEquals(enemy, anvil)
                || !enemy.Alive
                || enemy.Moving
                || EnemyKinds.IsFixture(enemy.Kind))
                continue;
            enemy.Position = OutOfAnvil(
                world,
                anvil,
                enemy.Position,
                enemy.Radius);
        }
    }

    // A body already clear is left alone; any other is moved out along the
    // line from the wreck's centre, with walls still blocking the move.
    private static Vec2 OutOfAnvil(
        SimWorld world,
        EnemyState anvil,
        Vec2 at,
        SimScalar radius)
    {
        // Clear means the two circles just touch.
        SimScalar clear = anvil.Radius + radius;
        Vec2 away = at - anvil.Position;
        SimScalar gap = away.Length;
        if (gap >= clear)
            return at;
        // A body sitting on the wreck's centre has no direction to leave by, so it is sent along
        // +X.
        Vec2 way = gap > SimScalar.FromRaw(429496)
            ? away * ((SimScalar)1 / gap)
            : new Vec2((SimScalar)1, (SimScalar)0);
        // The move is the clear distance minus the current gap plus a raw margin, so the body ends
        // just past touching. With a clear of 3 and a gap of 1 it moves about 2 units out, and
        // MoveCircle may stop it short at a wall.
        return Collision.MoveCircle(
            world.Room,
            at,
            way * (clear + SimScalar.FromRaw(214748368) - gap),
            radius);
    }

    // A cone in front of the boss: every player and effigy inside it is hit.
    private static void ResolveSweep(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        // Damage scales with floor, while reach and cone width come from the tier tables.
        SimScalar damage = Tuning.ForgeSweepDamage
                           * RunState.BossFloorMultiplier(state.Floor);
        SimScalar reach = Tuning.Tier(
            Tuning.ForgeSweepReachTier,
            Tier(state));
        SimScalar degrees = Tuning.Tier(
            Tuning.ForgeSweepDegreesTier,
            Tier(state));
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            // InSector is given the player's radius, so the cone test works on the player's circle
            // rather than just its centre.
            if (!player.Alive
                || !BossGeometry.InSector(
                    body.Position,
                    state.Facing,
                    player.Position,
                    Tuning.PlayerRadius,
                    reach,
                    degrees))
                continue;
            // Players in the cone are also shoved away from the body.
            Hit(
                world,
                body,
                player,
                damage,
                Element.None,
                AttackShape.Area,
                AiAttack.ForgeSweep,
                from: body.Position,
                push: Tuning.ForgeSweepPush);
        }
        for (int i = 0; i < world.Effigies.Count; i++)
        {
            if (!BossGeometry.InSector(
                    body.Position,
                    state.Facing,
                    world.Effigies[i].Position,
                    Tuning.EffigyRadius,
                    reach,
                    degrees))
                continue;
            HitEffigy(
                world,
                body,
                world.Effigies[i],
                damage,
                Element.None,
                AttackShape.Area);
        }
    }

    // One mark under every living player, then extra marks around each on
    // open cells at the spread distance, kept clear of every earlier mark.
    // Where no such cell exists the mark is set at a fixed offset instead.
    private static void MarkSlag(SimWorld world, BossState state)
    {
        // Only living players get marks, at their positions when Start runs rather than at
        // release.
        var chased = new List<PlayerState>();
        for (int i = 0; i < world.Players.Count; i++)
        {
            if (world.Players[i].Alive) chased.Add(world.Players[i]);
        }
        for (int i = 0; i < chased.Count; i++)
            state.Marks.Add(chased[i].Position);
        // With nobody alive, no marks are added.
        if (chased.Count == 0) return;

        // Without a layout grid no cell search is made, and every extra mark takes the
        // fixed-offset fallback.
        RoomGrid room = world.Run?.Layout?.Grid;
        // Marks are kept two pour radii apart, so a new patch cannot overlap any mark already
        // placed.
        SimScalar clear = (SimScalar)2 * Tuning.SlagPourRadius;
        // The mark under the player counts toward the tier's count, so a count of 3 gives two
        // extra marks per player.
        int chasers = Tuning.Tier(Tuning.SlagPourCountTier, Tier(state)) - 1;
        var spots = new List<Vec2>();
        for (int c = 0; c < chased.Count; c++)
        {
            Vec2 chase = chased[c].Position;
            for (int i = 0; i < chasers; i++)
            {
                spots.Clear();
                if (room != null)
                {
                    for (int row = 0; row < room.Rows; row++)
                    {
                        for (int col = 0; col < room.Columns; col++)
                        {
                            // A candidate cell must be open and lie between EmberRainSpreadMin and
                            // EmberRainSpreadMax from this player. It must also be a clearance
                            // away from every mark so far, including those just added for other
                            // players.
                            if (!room.IsOpen(col, row)) continue;
                            Vec2 at = room.Centre(col, row);
                            SimScalar gap = Vec2.Distance(at, chase);
                            if (gap < Tuning.EmberRainSpreadMin
                                || gap > Tuning.EmberRainSpreadMax) continue;
                            bool fresh = true;
                            for (int k = 0; k < state.Marks.Count && fresh; k++)
                            {
                                if (Vec2.Distance(
                                        at,
                                        state.Marks[k]) < clear)
                                    fresh = false;
                            }
                            if (fresh) spots.Add(at);
                        }
                    }
                }
                if (spots.Count == 0)
                {
                    // The fallback sits a fixed 4.5 units from the player at 72 degrees times (i +
                    // 1), so the first extra mark goes at 72 degrees and the second at 144. It
                    // skips the open-cell and clearance checks.
                    state.Marks.Add(
                        chase
                        + BossGeometry.Rotate(
                        new Vec2((SimScalar)1, (SimScalar)0),
                        (SimScalar)72 * (SimScalar)(i + 1))
                        * (SimScalar)4.5);
                    continue;
                }
                // One candidate is drawn with world.Random modulo the count, keeping the choice on
                // the simulation's own random stream.
                state.Marks.Add(
                    spots[(int)(world.Random.NextUInt() % (uint)spots.Count)]);
            }
        }
    }

    private static void ResolveSlag(SimWorld world, BossState state)
    {
        // Every mark in state.Marks becomes an Embers patch lasting the tier's pour time.
        int pour = Tuning.Ticks(
            Tuning.Tier(Tuning.SlagPourSecondsTier, Tier(state)));
        for (int i = 0; i < state.Marks.Count; i++)
        {
            // The first burn is scheduled one BurnTickInterval after release.
            RoomHazards.AddPatchFor(
                    world,
                    HazardKind.Embers,
                    state.Marks[i],
                    Tuning.SlagPourRadius,
                    state.Floor,
                    pour)
                .NextDamageTick = world.Tick + Tuning.Ticks(Tuning.BurnTickInterval);
        }
    }

    /// <summary>
    /// Returns 0 when no living player qualifies.
    /// </summary>
    internal static int FarthestId(
        SimWorld world,
        Vec2 from,
        int exclude = 0)
    {
        PlayerState best = null;
        bool skip = SkipsExcluded(world, exclude);
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (!player.Alive) continue;
            if (skip && player.Id == exclude) continue;
            // Farther breaks equal distances toward the lower id, so list order does not decide
            // ties.
            if (best == null || Farther(player, best, from)) best = player;
        }
        return best?.Id ?? 0;
    }

    internal static int NearestId(
        SimWorld world,
        Vec2 from,
        int exclude = 0)
    {
        PlayerState best = null;
        bool skip = SkipsExcluded(world, exclude);
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (!player.Alive) continue;
            if (skip && player.Id == exclude) continue;
            // Nearer uses the same tie-break: two players at equal distance with ids 3 and 5 give
            // 3.
            if (best == null || Nearer(player, best, from)) best = player;
        }
        return best?.Id ?? 0;
    }

    private static bool Nearer(PlayerState a, PlayerState b, Vec2 from)
    {
        // Squared lengths order the same way as lengths, so no square root is needed.
        SimScalar da = (a.Position - from).LengthSquared;
        SimScalar db = (b.Position - from).LengthSquared;
        return da < db || (da == db && a.Id < b.Id);
    }

    // The excluded player is skipped only when another player is standing;
    // alone, there is nobody else to take.
    private static bool SkipsExcluded(SimWorld world, int exclude)
    {
        // For example, with the excluded player and one other alive, the excluded one is skipped.
        // If the excluded player is the only one alive, or is dead or absent, nothing is skipped.
        if (exclude == 0) return false;
        int alive = 0;
        bool found = false;
        for (int i = 0; i < world.Players.Count; i++)
        {
            if (!world.Players[i].Alive) continue;
            alive++;
            if (world.Players[i].Id == exclude) found = true;
        }
        return found && alive > 1;
    }

    private static bool Farther(PlayerState a, PlayerState b, Vec2 from)
    {
        SimScalar da = (a.Position - from).LengthSquared;
        SimScalar db = (b.Position - from).LengthSquared;
        return da > db || (da == db && a.Id < b.Id);
    }

    // Resolve time is the throw's launch. While fewer anvils than the tier
    // allows have been thrown, the boss winds up for the next one.
    private static int ResolveAnvil(SimWorld world, BossState state, EnemyState body)
    {
        int tick = world.Tick;
        int flight = FlightTicks(state);
        // The landing tick is release plus the floor-scaled flight.
        int land = tick + flight;
        SimScalar flightSeconds = (SimScalar)flight * Tuning.TickSeconds;
        SimScalar damage = Tuning.AnvilDamage
                           * RunState.BossFloorMultiplier(state.Floor);
        // The tier's anvil count is how many throws one toss makes in all.
        int tier = Tuning.Tier(Tuning.AnvilCountTier, Tier(state));

        // With nobody to aim at, the mark falls on the boss itself and no
        // crush hazard is laid.
        int picked = BossSystem.NextTarget(world, state);
        PlayerState pickedTarget = world.FindPlayer(picked);
        // The impact is led ahead of the target by the time the anvil spends in the air.
        Vec2 impact = pickedTarget != null
            ? LeadTarget(world, state, pickedTarget, flightSeconds)
            : body.Position;
        state.TargetId = picked;
        if (picked != 0) state.LastTargetId = picked;

        Vec2 toward = impact - body.Position;
        // A zero offset leaves the facing and aim unchanged, since the impact then has no
        // direction from the body.
        if (toward.LengthSquared > (SimScalar)0)
            state.Facing = state.Aim = toward.Normalized();
        // One mark is added per throw, and state.Marks.Count is then read as the number of throws
        // so far.
        state.Marks.Add(impact);
        if (pickedTarget != null)
            RoomHazards.Add(
                world,
                HazardKind.AnvilCrush,
                impact,
                Tuning.AnvilRadius,
                land,
                land + 1,
                damage);

        // While throws remain, the boss re-enters the wind-up and reports its length as a new
        // telegraph.
        if (state.Marks.Count < tier)
        {

            BossAi.Enter(
                world,
                state,
                new StateId(AiAttack.AnvilToss, AiStage.WindUp));
            state.WindUpStartTick = tick;
            // The number of ticks one wind-up lasts, as set by BossAi.Enter.
            int per = state.Ai.StateEndTick - tick;
            world.Emit(new SimEvent(
                    SimEventType.TelegraphStarted,
                    body.Id,
                    body.Position,
                    picked,
                    (SimScalar)per * Tuning.TickSeconds,
                    Element.None));
            // A projected end for the whole toss: the remaining wind-ups, then the last flight,
            // then recovery. With a tier of 3, one mark, 20-tick wind-ups, a 40-tick flight, 30
            // recovery ticks and a current tick of 100, that is 100 + 40 + 40 + 30 = 210.
            return tick + (tier - state.Marks.Count) * per
                    + flight
                    + AnvilRecoveryTicks;
        }

        // The last throw is in the air, so the Flight stage is entered; Run ends the effect when
        // it times out.
        BossAi.Enter(
            world,
            state,
            new StateId(AiAttack.AnvilToss, AiStage.Flight),
            durationTicks: -1);
        return BossAi.AttackEnd(state);
    }

    // Ahead of the target along their motion, capped at the arena edge.
    private static Vec2 LeadTarget(
        SimWorld world,
        BossState state,
        PlayerState target,
        SimScalar flightSeconds)
    {
        // The lead is the target's current velocity times the flight time times AnvilLeadFactor.
        Vec2 ahead = target.MoveVelocity
                     * (flightSeconds * Tuning.AnvilLeadFactor);
        // A target moving under the raw threshold is aimed at directly.
        if (ahead.LengthSquared < SimScalar.FromRaw(42))
            return target.Position;

        Vec2 lead = target.Position + ahead;
        SimScalar step = ahead.Length;
        // Headroom is how far the target could move along its motion before reaching the arena
        // edge around the seat.
        SimScalar headroom = Vec2.Distance(
            target.Position,
            HoundRules.ArenaEdge(
                state.Seat,
                target.Position,
                ahead / step,
                (SimScalar)0));
        // The lead is cut to whichever distance is shorter: with a lead of 6 units and 4 units of
        // headroom, the anvil lands 4 units along the motion.
        lead = target.Position
               + ahead * (SimMath.Min(step, headroom) / step);
        // A wall between the player and the lead pulls the landing spot back
        // into the open.
        if (Collision.SweepHitsWall(
                world.Room,
                target.Position,
                lead,
                Tuning.PlayerRadius,
                out Vec2 struck))
        {
            Vec2 span = struck - target.Position;
            SimScalar travelled = span.Length;
            SimScalar margin = Tuning.PlayerRadius * (SimScalar)0.5;
            // The landing is pulled back half a player radius from the wall contact; a contact
            // within that margin puts it on the target itself.
            lead = travelled <= margin
                ? target.Position
                : target.Position + span * ((travelled - margin) / travelled);
        }
        return lead;
    }

    // During the vent's wind-up, players in range are reeled in toward the
    // body; dashing or revive-immune players are left alone.
    private static void PullToBody(SimWorld world, BossState state, EnemyState body)
    {
        SimScalar range = Tuning.Tier(Tuning.VentPullRangeTier, Tier(state));
        SimScalar speed = Tuning.Tier(Tuning.VentPullSpeedTier, Tier(state));
        // The distance at which the player's circle touches the body.
        SimScalar seat = body.Radius + Tuning.PlayerRadius;
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (!player.Alive || world.Tick < player.DashEndTick
                || ReviveRules.Immune(world, player))
                continue;
            Vec2 toward = body.Position - player.Position;
            SimScalar gap = toward.Length;
            // Players out of range, or already touching the body, are not moved.
            if (gap > range || gap <= seat) continue;
            // The reel is at most one tick's pull and never more than the gap left to touching.
            // With a 0.2-unit pull and 0.1 units left, the player moves 0.1 and ends touching.
            SimScalar reel = SimMath.Min(speed * Tuning.TickSeconds, gap - seat);
            // MoveCircle applies the room's walls, so a wall between player and body can stop the
            // reel short.
            player.Position = Collision.MoveCircle(
                world.Room,
                player.Position,
                toward * (reel / gap),
                Tuning.PlayerRadius);
        }
    }

    // Declares the blast circle, then hits every player it reaches, pushed
    // away from the body, and every effigy inside it.
    private static void ResolveVent(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        SimScalar damage = Tuning.VentDamage
                           * RunState.BossFloorMultiplier(state.Floor);
        // The hit reach includes the player's radius, so a player whose circle overlaps the blast
        // is hit. The declared circle subtracts that radius again to give the bare tier radius.
        SimScalar reach = Tuning.Tier(Tuning.VentRadiusTier, Tier(state)) + Tuning.PlayerRadius;
        EnemyAttackDecl blast = EnemyAttackDecl.Circle(
            body.Id,
            Element.Fire,
            body.Position,
            reach - Tuning.PlayerRadius,
            damage,
            true);
        // The blast is declared before any hit is dealt.
        EnemyReactionSystem.Declare(world, blast);
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (!player.Alive) continue;
            if (Vec2.Distance(player.Position, body.Position) > reach)
                continue;
            Hit(
                world,
                body,
                player,
                damage,
                Element.Fire,
                AttackShape.Area,
                AiAttack.FurnaceVent,
                from: body.Position,
                push: Tuning.VentPush);
        }

        // Effigies use the bare tier radius plus their own radius.
        SimScalar relicReach = reach - Tuning.PlayerRadius + Tuning.EffigyRadius;
        for (int i = 0; i < world.Effigies.Count; i++)
        {
            if (Vec2.Distance(world.Effigies[i].Position, body.Position)
                > relicReach)
                continue;
            HitEffigy(
                world,
                body,
                world.Effigies[i],
                damage,
                Element.Fire,
                AttackShape.Area);
        }
    }

    // How far `direction` runs from `from` before it leaves the arena: the
    // far root of the ray against the arena circle, capped at `length`.
    private static SimScalar ClipToArena(
        Vec2 centre,
        Vec2 from,
        Vec2 direction,
        SimScalar length)
    {
        // Assumes a unit direction, as GrowPath passes. It solves |offset + t·direction| =
        // BossArenaRadius, that is t² + 2·toward·t + beyond = 0, whose roots are −toward ± √disc.
        Vec2 offset = from - centre;
        SimScalar toward = Vec2.Dot(offset, direction);
        SimScalar beyond = offset.LengthSquared
                           - Tuning.BossArenaRadius * Tuning.BossArenaRadius;
        SimScalar disc = toward * toward - beyond;
        // A negative discriminant means the ray's line misses the circle, so no room is given.
        if (disc < (SimScalar)0)
            return (SimScalar)0;

        // The larger root is where the ray leaves the circle from inside. With the centre at the
        // origin, a radius of 10, a start at the origin and direction (1, 0): toward is 0, beyond
        // is −100, disc is 100 and far is 10, which is then capped by length.
        SimScalar far = -toward + SimMath.Sqrt(disc);
        // A negative far root, meaning the arena lies behind the start, clamps to 0.
        return SimMath.Min(length, SimMath.Max((SimScalar)0, far));
    }

    // Marks the impact ahead of the boss and lays the crack network there;
    // the cracks grow first whenever any of them take time to appear.
    private static int ResolveForging(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        var impact = body.Position + state.Facing * Tuning.HammerSlamAhead;
        // Marks holds only the impact, which StepForging uses as the position of its window
        // events.
        state.Marks.Clear();
        state.Marks.Add(impact);

        // 240 is the segment cap passed to LayNetwork.
        int windReady = LayNetwork(world, state, impact, 240);
        // If growth finishes after the current tick, Growing lasts until the last segment has
        // grown; otherwise the Fuse starts at once.
        if (windReady > world.Tick)
            BossAi.Enter(
                world,
                state,
                new StateId(AiAttack.GreatForging, AiStage.Growing),
                windReady - world.Tick);
        else
            BossAi.Enter(
                world,
                state,
                new StateId(AiAttack.GreatForging, AiStage.Fuse));
        return BossAi.AttackEnd(state);
    }

    // Lays the whole pattern at once, one planned segment per hazard. Ten
    // channels start from the impact, each in its own sector; a channel that
    // reaches its fork point splits into two. Planning stops once the number
    // of segments would exceed `cap`. Each crack appears as the growth reaches
    // its start, and all of them burst a fuse after the last one has grown.
    // Returns the tick by which the last segment has grown.
    private static int LayNetwork(
        SimWorld world,
        BossState state,
        Vec2 impact,
        int cap)
    {
        int tick = world.Tick;
        var plan = new List<Planned>();
        var realised = new List<Planned>();
        var jobs = new Queue<PathJob>();

        // Ten sectors of 36 degrees each cover the full turn, measured from the boss's facing.
        SimScalar span = (SimScalar)360 / (SimScalar)10;
        for (int i = 0; i < 10; i++)
        {
            // Each root channel starts its jags toward a random side.
            SimScalar side = (world.Random.NextUInt() & 1u) == 0
                ? (SimScalar)1
                : -(SimScalar)1;
            jobs.Enqueue(new PathJob(
                impact,
                span * (SimScalar)i,
                span * (SimScalar)(i + 1),
                side,
                (SimScalar)0,
                0));
        }

        // Jobs run breadth-first: all ten roots first, then their forks, then the forks of those
        // forks.
        while (jobs.Count > 0)
        {
            PathJob job = jobs.Dequeue();
            // GrowPath fills `realised` with this channel's strokes, clearing it first.
            bool bare = GrowPath(world, state, plan, realised, impact, job, out Vec2 joint, out SimScalar jointPath, out SimScalar nextSide);
            // A channel that would push the total past the cap is dropped whole, and planning ends
            // with any queued jobs left unplanned.
            if (plan.Count + realised.Count > cap) break;
            plan.AddRange(realised);
            // A channel that did not reach its fork point produces no children.
            if (!bare)
                continue;
            SimScalar split = ForkSplit(
                state,
                impact,
                job,
                joint);
            // The two children split the sector at ForkSplit's heading and start from the joint.
            // They jag to opposite sides, carry the distance walked so far and sit one level
            // deeper. Only depths 0 and 1 fork, so there are at most 10 + 20 + 40 channels.
            jobs.Enqueue(new PathJob(joint, job.A0, split, nextSide, jointPath, job.Depth + 1));
            jobs.Enqueue(new PathJob(joint, split, job.A1, -nextSide, jointPath, job.Depth + 1));
        }

        int lastOut = tick;
        for (int i = 0; i < plan.Count; i++)
        {
            // A segment is fully grown when the growth front has covered its start distance plus
            // its own length: a start of 4, a length of 2 and a speed of 3 give two seconds.
            int out_ = tick + Tuning.Ticks((plan[i].Path + (plan[i].To - plan[i].From).Length)
                                          / Tuning.GreatForgingGrowSpeed);
            if (out_ > lastOut) lastOut = out_;
        }

        // Every crack shares one burst tick, a fuse after the last segment has grown, and stays
        // live for one ultimate window.
        int burst = lastOut + FuseTicks;
        for (int i = 0; i < plan.Count; i++)
        {
            Planned part = plan[i];
            // The hazard's radius is half the crack width and its own damage is zero; StepForging
            // deals the damage.
            HazardState crack = RoomHazards.Add(
                    world,
                    HazardKind.DormantCrack,
                    part.From,
                    Tuning.GreatForgingWidth * (SimScalar)0.5,
                    burst,
                    burst + ForgingWindowTicks,
                    (SimScalar)0);
            crack.SegmentEnd = part.To;
            // A crack appears when the growth front reaches its start.
            crack.AppearTick = tick + Tuning.Ticks(part.Path
                                                  / Tuning.GreatForgingGrowSpeed);
        }
        return lastOut;
    }

    // Grows one channel stroke by stroke along its own jittered axis, cut
    // short where it would leave the arena or cross a stroke already planned.
    // Returns true when the channel reaches its fork point, with the joint,
    // the distance walked to it and the side the next jag turns to.
    private static bool GrowPath(
        SimWorld world,
        BossState state,
        List<Planned> plan,
        List<Planned> path,
        Vec2 impact,
        PathJob job,
        out Vec2 joint,
        out SimScalar jointPath,
        out SimScalar nextSide)
    {
        path.Clear();
        Vec2 from = job.From;
        SimScalar side = job.Side;
        SimScalar walked = job.StartPath;
        SimScalar reach = Tuning.GreatForgingSegmentLength;
        SimScalar half = (SimScalar)0.5;
        SimScalar mid = (job.A0 + job.A1) * half;
        // spread offsets the channel's axis from the sector centre by a random share of the sector
        // width, scaled by ForgeCrackSpineWander.
        SimScalar spread = (world.Random.NextFloat() - half)
                           * Tuning.ForgeCrackSpineWander * (job.A1 - job.A0);
        // wander, between −1 and 1 times GreatForgingForkJitter, moves the fork point in or out.
        SimScalar wander = (world.Random.NextFloat() * (SimScalar)2 - (SimScalar)1)
                           * Tuning.GreatForgingForkJitter;
        // Only depths 0 and 1 fork.
        bool forks = job.Depth < 2;
        // Fork distance from the impact: with an arena radius of 20, a fraction of 0.3 and a
        // wander of 0.1, the channel forks 6.6 units out.
        SimScalar atFork = forks
            ? Tuning.BossArenaRadius
              * Tuning.GreatForgingForkFractions[job.Depth] * ((SimScalar)1 + wander)
            : (SimScalar)0;
        Vec2 axis = BossGeometry.Rotate(state.Facing, mid + spread);
        // The out values are set up front so they hold something even on a false return.
        joint = from;
        jointPath = walked;
        nextSide = side;

        for (int step = 0; step < MaxPathSegments; step++)
        {
            SimScalar distance = (from - impact).Length;
            // From the second stroke on, a start point already within ForkSnap of the fork
            // distance is taken as the joint at once.
            if (forks && step > 0 && distance >= atFork - ForkSnap)
            {
                joint = from;
                jointPath = walked;
                nextSide = side;
                return true;
            }
            // The stroke aims at the point on the axis one stroke length farther from the impact
            // than the current point. It heads outward while being drawn back toward the axis.
            Vec2 direction = (impact + axis * (distance + reach) - from).Normalized();
            // Only the first stroke of a channel leaving from the impact itself goes unjagged;
            // forked channels start at a joint away from it and jag from their first stroke.
            bool jag = step > 0 || distance > half;
            if (jag)
            {
                // Each stroke jags off the axis, alternating sides.
                SimScalar jag3 = Tuning.ForgeCrackJagMin
                               + world.Random.NextFloat()
                               * (Tuning.ForgeCrackJagMax - Tuning.ForgeCrackJagMin);
                // The turn is half the drawn jag, so a jag of 40 degrees turns the stroke 20
                // degrees to the current side.
                direction = BossGeometry.Rotate(
                    direction,
                    side * jag3 * half);
                side = -side;
            }
            // KeepInSector turns the stroke back in if its end would leave the job's sector.
            direction = KeepInSector(
                state,
                impact,
                job,
                from,
                direction,
                reach);
            // Room is how far the stroke can go before leaving the arena around the seat, at most
            // one stroke length.
            SimScalar room = ClipToArena(state.Seat, from, direction, reach);
            // Too little room ends the channel without a fork.
            if (room < PathEpsilon) return false;
            bool capped = false;
            SimScalar meet = FirstCrossing(
                plan,
                path,
                from,
                direction,
                room);
            // A crossing caps the stroke at the crossing point, and the channel ends after that
            // stroke; a crossing at the very start ends the channel with no stroke.
            if (meet >= (SimScalar)0)
            {
                if (meet < PathEpsilon)
                    return false;
                room = meet;
                capped = true;
            }
            Vec2 to = from + direction * room;
            bool joined = false;
            if (forks && !capped)
            {
                // A stroke that passes the fork distance is shortened to end
                // on it.
                SimScalar forwardAt = (to - impact).Length;
                // The shortening assumes distance from the impact grows evenly along the stroke.
                // From 5 to 8 with a fork at 6, room is cut to a third.
                if (forwardAt >= atFork)
                {
                    SimScalar prior = forwardAt - distance;
                    // If the stroke barely gains distance, room is left as it is.
                    if (prior > PathEpsilon)
                        room = room * SimMath.Max((SimScalar)0, atFork - distance) / prior;
                    to = from + direction * room;
                    joined = true;
                }
            }
            // Each stroke records the distance walked before it, from which its appear tick is
            // later derived.
            path.Add(new Planned(from, to, walked));
            walked += room;
            from = to;
            if (joined)
            {
                joint = from;
                jointPath = walked;
                nextSide = side;
                return true;
            }
            // A stroke capped by a crossing or shortened by the arena is the channel's last.
            if (capped || room < reach) return false;
        }
        // Running through MaxPathSegments strokes ends the channel without a fork.
        return false;
    }

    // The heading at which a forked sector splits: the joint's own bearing
    // from the impact, held within a quarter of the sector's width of its
    // centre.
    private static SimScalar ForkSplit(
        BossState state,
        Vec2 impact,
        PathJob job,
        Vec2 joint)
    {
        // Example: a sector from 0 to 36 degrees has a centre of 18 and a limit of 9. A joint at
        // bearing 30 gives an offset of 12, clamped to 9, so the split is at 27.
        SimScalar mid = (job.A0 + job.A1) * (SimScalar)0.5;
        Vec2 offset = joint - impact;
        // The joint's bearing from the impact, measured from the facing in degrees.
        SimScalar bearing = SimMath.Atan2(
                                Cross(state.Facing, offset),
                                Vec2.Dot(state.Facing, offset))
                            * (SimScalar)180 / SimMath.Pi;
        SimScalar turn = (SimScalar)360;
        SimScalar off = bearing - mid;
        // The offset is wrapped into −180..180, so a bearing across the 0/360 seam is measured the
        // short way.
        while (off > (SimScalar)180)
            off -= turn;
        while (off < -(SimScalar)180)
            off += turn;
        SimScalar limit = (job.A1 - job.A0) * (SimScalar)0.25;
        return mid + SimMath.Max(-limit, SimMath.Min(limit, off));
    }

    /// <summary>
    /// Tolerance below the fork distance within which a stroke's start counts as having reached the
    /// fork.
    /// </summary>
    private static readonly SimScalar ForkSnap = SimScalar.FromRaw(858993459);

    /// <summary>
    /// The shortest stroke length or crossing distance treated as a real step; anything shorter
    /// ends the channel.
    /// </summary>
    private static readonly SimScalar PathEpsilon = SimScalar.FromRaw(21474836);

    // Hold a fresh stroke's end inside the job's sector, narrowed by a small
    // margin on each side; otherwise turn it onto the nearer edge.
    private static Vec2 KeepInSector(
        BossState state,
        Vec2 impact,
        PathJob job,
        Vec2 from,
        Vec2 direction,
        SimScalar length)
    {
        // The sector is narrowed at both edges by a raw fraction of its width.
        SimScalar margin = (job.A1 - job.A0) * SimScalar.FromRaw(214748365);
        Vec2 lo = BossGeometry.Rotate(state.Facing, job.A0 + margin);
        Vec2 hi = BossGeometry.Rotate(state.Facing, job.A1 - margin);
        // The stroke's end point, relative to the impact.
        Vec2 point = from + direction * length - impact;
        // The cross-product signs place the point between the two edges, and the branch on
        // Cross(lo, hi) handles either winding of the edges.
        bool inside = Cross(lo, hi) >= (SimScalar)0
            ? Cross(lo, point) >= (SimScalar)0
              && Cross(point, hi) >= (SimScalar)0
            : Cross(lo, point) <= (SimScalar)0
              && Cross(point, hi) <= (SimScalar)0;
        if (inside) return direction;

        // The edge with the larger dot product against the point is the nearer one. The stroke is
        // redirected to the point at the same distance from the impact on that edge.
        Vec2 nearer = Vec2.Dot(point, lo) >= Vec2.Dot(point, hi) ? lo : hi;
        return (impact + nearer * point.Length - from).Normalized();
    }

    /// <summary>
    /// The z part of the two-dimensional cross product; its sign tells which side of a the vector b
    /// lies on.
    /// </summary>
    private static SimScalar Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;

    // How far along `direction` a stroke about to be walked would first cross
    // a stroke already planned or already laid on this path; negative when
    // it crosses none. Strokes sharing the start point are ignored.
    private static SimScalar FirstCrossing(
        List<Planned> plan,
        List<Planned> path,
        Vec2 from,
        Vec2 direction,
        SimScalar length)
    {
        // −1 stands for no crossing found.
        SimScalar best = -(SimScalar)1;
        Vec2 ray = direction * length;
        for (int list = 0; list < 2; list++)
        {
            List<Planned> placed = list == 0 ? plan : path;
            for (int i = 0; i < placed.Count; i++)
            {
                Planned mark = placed[i];
                // Strokes with an end within the raw threshold of the start are skipped, so the
                // stroke just laid and siblings sharing a joint do not count as crossings.
                if (Vec2.Distance(mark.From, from) < SimScalar.FromRaw(4294967)
                    || Vec2.Distance(mark.To, from) < SimScalar.FromRaw(4294967))
                    continue;
                Vec2 seen = mark.To - mark.From;
                SimScalar perp = Cross(ray, seen);
                // Near-parallel pairs are skipped.
                if (SimMath.Abs(perp) < SimScalar.FromRaw(4294)) continue;
                Vec2 toThem = mark.From - from;
                // Solving from + atRay·ray = mark.From + atMark·seen gives both fractions; a hit
                // needs atRay in (0, 1] and atMark in [0, 1].
                SimScalar atRay = Cross(toThem, seen) / perp;
                SimScalar atMark = Cross(toThem, ray) / perp;
                if (atRay > (SimScalar)0 && atRay <= (SimScalar)1 && atMark >= (SimScalar)0 && atMark <= (SimScalar)1)
                {
                    // ray is direction times length, so the fraction converts to distance: 0.25 of
                    // an 8-unit ray is 2 units.
                    SimScalar dist = atRay * length;
                    if (best < (SimScalar)0 || dist < best) best = dist;
                }
            }
        }
        return best;
    }

    // One damage window of the burst: every crack is struck and declared,
    // then players and effigies under any crack are hit.
    private static void StepForging(
        SimWorld world,
        BossState state,
        EnemyState body)
    {
        // Ticks since the burst began, measured from ForgingDetonateTick.
        int tick = world.Tick - ForgingDetonateTick(state);
        // UltimateWindow.IndexAt gives the index of the window due on this tick, or a negative
        // value when none is due.
        int due = UltimateWindow.IndexAt(
            tick,
            ForgingWindowTicks,
            ForgingCount);
        if (due < 0) return;

        // Every DormantCrack in the room takes part, gathered afresh for each window.
        var wounds = new List<HazardState>();
        for (int i = 0; i < world.Hazards.Count; i++)
        {
            if (world.Hazards[i].Kind == HazardKind.DormantCrack) wounds.Add(world.Hazards[i]);
        }
        if (wounds.Count == 0) return;

        SimScalar whole = Tuning.ForgeNovaUltimateTotalDamage
                          * RunState.BossFloorMultiplier(state.Floor);
        // whole is the floor-scaled total for the ultimate, and damage is the share
        // UltimateWindow.Share gives one of ForgingCount windows.
        SimScalar damage = UltimateWindow.Share(whole, ForgingCount);

        SimScalar channelBand = Tuning.GreatForgingWidth * (SimScalar)0.5 + Tuning.PlayerRadius;
        // The window event is placed at the impact mark, or at the body if no mark exists.
        world.Emit(new SimEvent(
            SimEventType.BossWindowTick,
            body.Id,
            state.Marks.Count == 0 ? body.Position : state.Marks[0],
            due,
            damage,
            Element.Fire));
        // After the first window each crack is declared with no prior.
        for (int i = 0; i < wounds.Count; i++)
        {
            world.Emit(new SimEvent(
                SimEventType.HazardStruck,
                wounds[i].Id,
                wounds[i].Position,
                (int)HazardKind.DormantCrack,
                damage,
                Element.None));
            // Each crack is declared as a segment of half the crack width, carrying the whole
            // total and its rate over the window time.
            EnemyAttackDecl channel = EnemyAttackDecl.Segment(
                body.Id,
                Element.Fire,
                wounds[i].Position,
                wounds[i].SegmentEnd,
                Tuning.GreatForgingWidth * (SimScalar)0.5,
                whole,
                false,
                whole / Tuning.UltimateWindowSeconds);
            EnemyReactionSystem.Declare(
                world,
                due > 0 ? channel.WithPrior(default(SimScalar)) : channel);
        }

        // A player is hit once per window, whatever she does under it.
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (!player.Alive) continue;
            // The distance is to the nearest point on the crack segment, so the test covers the
            // crack's full length plus a player radius. The break stops at the first crack that
            // hits.
            for (int c = 0; c < wounds.Count; c++)
            {
                HazardState wound = wounds[c];
                if (Vec2.Distance(
                        player.Position,
                        Geometry.ClosestPointOnSegment(
                            wound.Position,
                            wound.SegmentEnd,
                            player.Position))
                    > channelBand)
                    continue;
                Hit(
                    world,
                    body,
                    player,
                    damage,
                    Element.Fire,
                    AttackShape.Area,
                    AiAttack.GreatForging,
                    whole);
                break;
            }
        }

        // Effigies use the same band with their own radius, and likewise take at most one hit per
        // window.
        SimScalar relicBand = Tuning.GreatForgingWidth * (SimScalar)0.5 + Tuning.EffigyRadius;
        for (int i = 0; i < world.Effigies.Count; i++)
        {
            for (int c = 0; c < wounds.Count; c++)
            {
                HazardState wound = wounds[c];
                EffigyState test = world.Effigies[i];
                if (Vec2.Distance(
                        test.Position,
                        Geometry.ClosestPointOnSegment(
                            wound.Position,
                            wound.SegmentEnd,
                            test.Position))
                    > relicBand)
                    continue;
                HitEffigy(
                    world,
                    body,
                    world.Effigies[i],
                    damage,
                    Element.Fire,
                    AttackShape.Area,
                    whole);
                break;
            }
        }
    }

    // One channel still to grow: its start, its sector of headings, the side
    // its next jag turns to, the distance already walked and its fork depth.
    private readonly struct PathJob
    {
        public readonly Vec2 From;
        public readonly SimScalar A0;
        public readonly SimScalar A1;
        public readonly SimScalar Side;
        /// <summary>
        /// Distance walked from the impact to this job's start, carried into each Planned segment's
        /// Path.
        /// </summary>
        public readonly SimScalar StartPath;
        public readonly int Depth;

        public PathJob(
            Vec2 from,
            SimScalar a0,
            SimScalar a1,
            SimScalar side,
            SimScalar startPath,
            int depth)
        {
            Depth = depth;
            From = from;
            A0 = a0;
            A1 = a1;
            Side = side;
            StartPath = startPath;
        }
    }

    // One planned crack segment and the distance grown before it starts.
    private readonly struct Planned
    {
        public readonly Vec2 From;
        public readonly Vec2 To;
        /// <summary>
        /// Distance the growth front has covered before this segment starts, from which LayNetwork
        /// derives its appear tick.
        /// </summary>
        public readonly SimScalar Path;

        public Planned(Vec2 from, Vec2 to, SimScalar path)
        {
            From = from;
            To = to;
            Path = path;
        }
    }
}
