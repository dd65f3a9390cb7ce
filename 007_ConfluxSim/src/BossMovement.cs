namespace Conflux.Sim;

/// <summary>
///     The boss's walk: steering toward a goal kept inside the arena, the sidestep a blocked
///     body takes, and the stall cycle that sinks a stuck boss and lands it back at its seat.
/// </summary>
internal static class BossMovement
{
    /// <summary>
    /// How far the players may shorten a step, beyond where the walls alone would stop it, before
    /// the step counts as blocked.
    /// </summary>
    private static readonly SimScalar BlockedSlack = SimScalar.FromRaw(4294967L);
    private static readonly SimScalar SeatArrive = SimScalar.One;
    /// <summary>
    /// A shared buffer reused by every walk call and grown but never shrunk, so its entries only
    /// mean something during the current call.
    /// </summary>
    private static Collision.Body[] Scratch = new Collision.Body[8];

    /// <summary>Is a seat blink under way that has not landed yet?</summary>
    internal static bool SeatStepPending(BossState s) => s.BlinkLandTick != 0;

    /// <summary>
    ///     May the boss walk this tick? An AI-driven boss asks its brain; otherwise the intro,
    ///     the rift, the emerge, invulnerability, staggers, dazes, charges and the wind-up of a
    ///     planted attack all hold it in place.
    /// </summary>
    internal static bool CanMove(BossState s, int tick, BossDef def)
    {
        if (s.OnAi)
            return BossAi.CanWalk(s, tick);
        if (s.Phase == BossPhase.Rising || s.InRift)
            return false;
        if (tick < s.EmergeEndTick)
            return false;
        if (s.Invulnerable(tick) || s.Staggered(tick) || s.Dazed(tick))
            return false;
        if (tick < s.ChargeEndTick)
            return false;
        if (s.Attack != BossAttack.None && tick < s.WindUpEndTick && BossSystem.Plants(s.Kind, s.Attack))
            return false;
        return true;
    }

    /// <summary>
    ///     One tick of the walk: land a pending seat blink, pick the goal, walk toward it and
    ///     run the stall cycle.
    /// </summary>
    internal static void Tick(SimWorld world, BossState s, EnemyState body)
    {
        var tick = world.Tick;
        // An AI-driven boss's return is run by its brain, so only the timed blink lands here,
        // before anything else, and the body acts from the seat this tick.
        if (!s.OnAi && SeatStepPending(s))
        {
            // While sunk and waiting to land, the boss neither walks nor counts toward the stall
            // cycle.
            if (tick < s.BlinkLandTick)
                return;
            LandAtSeat(world, s, body);
        }

        if (s.Phase == BossPhase.Rising)
            return;
        var def = BossCatalog.Get(s.Kind);
        if (!CanMove(s, tick, def))
        {
            // A body that cannot move is not stuck.
            s.BlockedSinceTick = 0;
            s.StuckSinceTick = 0;
            return;
        }

        // The Lich glides on its own goal and never reads the focus.
        var lich = s.Kind == EnemyKind.CatacombBoss;
        if (!lich)
        {
            var focus = world.FindPlayer(s.FocusId);
            // Gone or dead: draw a new focus, or stay put if no one is alive.
            if (focus is not { Alive: true })
            {
                focus = DrawFocus(world, s);
                if (focus is null)
                    return;
                s.FocusId = focus.Id;
            }
        }

        var useCone = true;
        Vec2 goal;
        // An active sidestep comes first, then the return to the seat, then the stomp spot, then
        // the normal goal.
        if (tick < s.SidestepEndTick)
            goal = s.Goal;
        else if (s.StuckStage == 1)
            goal = s.Seat;
        // The Forge Boss closes on the spot of its next pending stomp.
        else if (s.Kind == EnemyKind.ForgeBoss && s.Stomping && PendingStompPoint(world, tick, out var stompSpot))
        {
            goal = stompSpot;
            // The stomp spot skips the steering cone, so the body heads straight for where the
            // stomp lands instead of arcing toward it.
            useCone = false;
        }
        else
            goal = lich ? LichGlide.Goal(world, s, body) : Stalk(world, s, body);

        var speed = s.Kind == EnemyKind.ForgeBoss && s.Stomping
            ? def.Speed * Tuning.ForgeStompSpeedScale
            : def.Speed;
        var before = body.Position;
        // WalkCone clamps the goal to the arena and stores it in s.Goal, which LabelWalk reads
        // below.
        var blocked = WalkCone(world, s, body, goal, speed, useCone);
        if (lich)
        {
            var state = s.Ai.State;
            if (state == StateId.Idle || state.Stage == AiStage.Chase)
                LichGlide.AfterWalk(world, s, body, before);
        }

        if (s.OnAi)
            LabelWalk(world, s, before, blocked);
        // A staggered brain skips the seat checks and the stall cycle for this tick.
        if (s.Ai.State.Stage == AiStage.Staggered)
            return;
        // Being blocked on the way back, or arriving within SeatArrive of the seat, drops the body
        // back to stage 0.
        if (blocked && s.StuckStage == 1)
            s.StuckStage = 0;
        if (s.StuckStage == 1 && Vec2.Distance(body.Position, s.Seat) < SeatArrive)
            s.StuckStage = 0;

        // The stall cycle, two stages. After `BossStuckSeconds` with too little progress
        // the body first heads back toward its seat; if it is still stuck a window later,
        // it sinks and lands at the seat.
        if (s.StuckSinceTick != 0 && tick - s.StuckSinceTick >= Tuning.Ticks(Tuning.BossStuckSeconds))
        {
            if (s.StuckStage == 0)
            {
                s.StuckStage = 1;
                // 0 means "no tick", so the stamp is at least 1.
                s.StuckSinceTick = SimMath.Max(1, tick);
                // Stage 1 gets a full window of its own, measured from here.
                s.LastProgressPos = body.Position;
                return;
            }

            // A second window ran out while still in stage 1.
            StepToSeat(world, s, body);
        }
    }

    /// <summary>
    ///     Switch an AI-driven boss between idle and chase according to whether this tick's
    ///     walk started away from its goal and was not blocked.
    /// </summary>
    private static void LabelWalk(SimWorld world, BossState s, Vec2 from, bool blocked)
    {
        var now = s.Ai.State;
        if (now != StateId.Idle && now != new StateId(AiStage.Chase))
            return;
        // The boss chases only while it is unblocked and more than a small distance from its goal;
        // otherwise it idles.
        var next = !blocked && Vec2.Distance(from, s.Goal) > SimScalar.FromRaw(42949672L)
            ? new StateId(AiStage.Chase)
            : StateId.Idle;
        if (now != next)
            BossAi.Enter(world, s, next, -1);
    }

    internal static Vec2 Stalk(SimWorld world, BossState s, EnemyState body)
        => Stalk(world, s, body, s.Stomping);

    internal static Vec2 Stalk(SimWorld world, BossState s, EnemyState body, bool nearest)
    {
        // A stomping boss stalks the nearest player; everyone else walks toward the focus.
        PlayerState? focus = nearest ? Nearest(world, body.Position) : world.FindPlayer(s.FocusId);
        if (focus is not { Alive: true })
            return body.Position;
        var toward = focus.Position - body.Position;
        var distance = toward.Length;
        var stopAt = body.Radius + (s.Kind == EnemyKind.LibraryBoss ? SimScalar.One : Tuning.ForgeStopRange);
        // The goal stops stopAt short of the player along the line between them: at distance 10
        // with stopAt 2, the goal lies 8 along. At or inside stopAt the boss keeps its own
        // position, which also keeps a zero distance out of the division.
        return distance <= stopAt ? body.Position : focus.Position - toward * (stopAt / distance);
    }

    /// <summary>
    ///     Keep a goal inside the arena around the seat, a wall margin and the body's radius
    ///     short of the arena's edge.
    /// </summary>
    internal static Vec2 ClampToReach(BossState s, EnemyState body, Vec2 goal)
    {
        var reach = Tuning.BossArenaRadius - body.Radius - Tuning.BossWallMargin;
        var offset = goal - s.Seat;
        var distance = offset.Length;
        // A goal beyond reach is pulled back along the same direction: with reach 10 and a goal 15
        // from the seat, it lands 10 out.
        return distance > reach ? s.Seat + offset * (reach / distance) : goal;
    }

    /// <summary>
    ///     The Forge Boss's step toward the nearest player: as far as it can travel in one
    ///     stomp interval at stomping speed, clipped back to its reach.
    /// </summary>
    internal static Vec2 StompStepPoint(SimWorld world, BossState s, EnemyState body)
    {
        var goal = ClampToReach(s, body, Stalk(world, s, body, nearest: true));
        var speed = BossCatalog.Get(s.Kind).Speed * Tuning.ForgeStompSpeedScale
                    * (body.IsChilled(world.Tick) ? SimScalar.One - body.ChillSlowNow : SimScalar.One);
        var toward = goal - body.Position;
        var distance = toward.Length;
        var reach = speed * Tuning.StompInterval;
        // A step longer than one interval's travel is cut to that travel: 12 away with a reach of
        // 5 gives a point 5 along.
        return distance <= reach ? goal : body.Position + toward * (reach / distance);
    }

    /// <summary>
    ///     The position of the latest-landing pending <see cref="HazardKind.StompArea" />, if
    ///     any stomp is still to land after this tick.
    /// </summary>
    internal static bool PendingStompPoint(SimWorld world, int tick, out Vec2 point)
    {
        var soonest = tick;
        point = Vec2.Zero;
        for (var i = 0; i < world.Hazards.Count; i++)
        {
            var hazard = world.Hazards[i];
            // Only stomps landing after this tick count, and the latest one wins; on a tie the
            // first in the list is kept.
            if (hazard.Kind != HazardKind.StompArea || hazard.LiveTick <= soonest)
                continue;
            soonest = hazard.LiveTick;
            point = hazard.Position;
        }

        return soonest > tick;
    }

    private static PlayerState? Nearest(SimWorld world, Vec2 from)
    {
        PlayerState? best = null;
        var bestDistance = SimScalar.Zero;
        for (var i = 0; i < world.Players.Count; i++)
        {
            var player = world.Players[i];
            if (!player.Alive)
                continue;
            var distance = (player.Position - from).LengthSquared;
            // On equal distances the earlier player in the list wins.
            if (best is null || distance < bestDistance)
            {
                best = player;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>A new focus drawn uniformly from the living players.</summary>
    internal static PlayerState? DrawFocus(SimWorld world, BossState s)
        => world.FindPlayer(DrawExcept(world, exclude: 0));

    internal static void DrawHunt(SimWorld world, BossState s)
        => s.FocusId = DrawExcept(world, exclude: s.FocusId);

    /// <summary>
    ///     One uniformly drawn living player's ID, or 0 with no one alive. The excluded
    ///     player is skipped when someone else is alive to draw.
    /// </summary>
    internal static int DrawExcept(SimWorld world, int exclude)
    {
        var alive = 0;
        for (var i = 0; i < world.Players.Count; i++)
            if (world.Players[i].Alive)
                alive++;
        if (alive == 0)
            return 0;
        // The exclusion applies only if the excluded player is alive and someone else is too;
        // otherwise that player can be drawn again.
        var exclusive = exclude != 0 && alive > 1 && world.FindPlayer(exclude) is { Alive: true };
        if (exclusive)
            alive--;
        // Every call with anyone alive takes one value from the world's random stream, so extra or
        // skipped calls shift every later draw.
        var pick = (int)(world.Random.NextUInt() % (uint)alive);
        for (var i = 0; i < world.Players.Count; i++)
        {
            var player = world.Players[i];
            // pick counts down over the eligible players only, so the pick-th of them is returned.
            if (player.Alive && !(exclusive && player.Id == exclude) && pick-- == 0) return player.Id;
        }

        return 0;
    }

    /// <summary>Steer toward a point inside the steering cone. Returns whether players blocked the step.</summary>
    internal static bool Walk(SimWorld world, BossState s, EnemyState body, Vec2 goal, SimScalar speed)
        => WalkCone(world, s, body, goal, speed, useCone: true);

    internal static bool WalkCone(SimWorld world, BossState s, EnemyState body, Vec2 goal, SimScalar speed, bool useCone)
    {
        var tick = world.Tick;
        var def = BossCatalog.Get(s.Kind);
        world.Navigation.Refresh(world);
        goal = ClampToReach(s, body, goal);
        // s.Goal always holds the clamped goal; the sidestep overwrites it below.
        s.Goal = goal;
        var along = goal - body.Position;
        var distance = along.Length;
        // Within a tiny distance of the goal there is no intent, so the body neither moves nor
        // turns.
        var intent = distance > SimScalar.FromRaw(429496L)
            ? world.Navigation.Toward(body.Position, goal, body.Radius, laneBlocked: false)
            : Vec2.Zero;
        // If a cell's worth of travel along the route is not clear, route around hostiles.
        if (!world.Navigation.ClearStep(body.Position, intent * Tuning.FlowCellSize, body.Radius))
            intent = world.Navigation.Toward(body.Position, goal, body.Radius, laneBlocked: true);
        var turn = SimScalar.Zero;
        if (distance > SimScalar.FromRaw(429496L))
        {
            // Signed angle from the facing to the intent, in degrees.
            turn = SimMath.Atan2(s.Facing.X * intent.Y - s.Facing.Y * intent.X, Vec2.Dot(s.Facing, intent))
                   * SimScalar.FromRaw(773094113280L) / SimMath.Pi;
            // Outside the cone, the move follows the cone's edge from the current facing instead
            // of the route, and the facing turns toward the route below.
            if (useCone && def.WalkConeDegrees > SimScalar.Zero && SimMath.Abs(turn) > def.WalkConeDegrees)
            {
                var aimTurn = turn > SimScalar.Zero ? def.WalkConeDegrees : -def.WalkConeDegrees;
                intent = Rotate(s.Facing, aimTurn).Normalized();
            }
        }

        var travel = speed * (body.IsChilled(tick) ? SimScalar.One - body.ChillSlowNow : SimScalar.One);
        // The step never overshoots the goal.
        var step = SimMath.Min(distance, travel * Tuning.TickSeconds);

        var dynamicCount = 0;
        for (var i = 0; i < world.Enemies.Count; i++)
            if (world.Enemies[i].Alive && EnemyKinds.IsObstacle(world.Enemies[i].Kind))
                dynamicCount++;
        // The buffer holds every player and every obstacle, with four spare entries.
        if (Scratch.Length < world.Players.Count + 4 + dynamicCount)
            Scratch = new Collision.Body[world.Players.Count + 4 + dynamicCount];
        var buffer = Scratch;

        // Players first, obstacle bodies after them.
        var playerCount = 0;
        // Players must fill the front of the buffer, because the players-only move reads just the
        // first playerCount entries.
        for (var i = 0; i < world.Players.Count; i++)
        {
            var player = world.Players[i];
            if (player.Alive)
                buffer[playerCount++] = new Collision.Body(player.Position, Tuning.PlayerRadius);
        }

        var bodyCount = playerCount;
        for (var i = 0; i < world.Enemies.Count; i++)
        {
            var other = world.Enemies[i];
            if (other.Alive && EnemyKinds.IsObstacle(other.Kind))
                buffer[bodyCount++] = new Collision.Body(other.Position, other.Radius);
        }

        var from = body.Position;
        var velocity = world.Navigation.ClearStep(from, intent * step, body.Radius)
            ? intent * step
            : Vec2.Zero;
        var shelves = RoomSolids.Shelves(world);
        // Three moves start from the same point: walls only, walls and players, and walls and
        // everything. The first two measure blocking; only the last is applied.
        var wallsOnly = Collision.MoveCircle(world.Room, from, velocity, body.Radius, shelves);
        var amongPlayers = playerCount > 0
            ? Collision.MoveCircleAmong(world.Room, from, velocity, body.Radius, buffer, playerCount, shelves)
            : wallsOnly;
        // Blocked means the players, not the walls, cut this step short.
        var blocked = step > SimScalar.FromRaw(42949L) && (amongPlayers - wallsOnly).Length > BlockedSlack;
        var final = bodyCount > playerCount
            ? Collision.MoveCircleAmong(world.Room, from, velocity, body.Radius, buffer, bodyCount, shelves)
            : amongPlayers;
        body.Position = final;

        // The turn cap.
        if (distance > SimScalar.FromRaw(429496L) && tick >= s.TurnResumeTick)
        {
            var degreesPerTick = (def.WalkConeDegrees > SimScalar.Zero ? def.WalkTurnDegrees : def.TurnDegrees)
                                 * Tuning.TickSeconds;
            s.Facing = Rotate(s.Facing, SimMath.Clamp(turn, -degreesPerTick, degreesPerTick)).Normalized();
        }

        // A boss blocked for `BossBlockedSeconds` takes a sidestep to a random side, except
        // the Forge Boss.
        var stamp = SimMath.Max(1, tick);
        if (!blocked)
            s.BlockedSinceTick = 0;
        else if (s.BlockedSinceTick == 0)
            s.BlockedSinceTick = stamp;
        else if (s.Kind != EnemyKind.ForgeBoss && tick >= s.SidestepEndTick
                 && tick - s.BlockedSinceTick >= Tuning.Ticks(Tuning.BossBlockedSeconds))
        {
            var side = (world.Random.NextUInt() & 1u) == 0u ? SimScalar.One : -SimScalar.One;
            s.Goal = body.Position + intent.Perpendicular * (side * travel * Tuning.BossSidestepSeconds);
            s.SidestepEndTick = tick + Tuning.Ticks(Tuning.BossSidestepSeconds);
            s.BlockedSinceTick = 0;
        }

        // Progress is distance moved since the last stamp. A blocked body, or one within a
        // tick's travel of its goal, resets the count.
        if (blocked || distance <= travel * Tuning.TickSeconds)
        {
            s.StuckSinceTick = 0;
            return blocked;
        }

        if (s.StuckSinceTick == 0)
        {
            s.StuckSinceTick = stamp;
            s.LastProgressPos = from;
            return blocked;
        }

        // The window renews only if the body covered at least the BossStuckProgress share of
        // full-speed travel over the window; otherwise the stamp stays and Tick escalates the
        // stall.
        if (tick - s.StuckSinceTick >= Tuning.Ticks(Tuning.BossStuckSeconds)
            && Vec2.Distance(final, s.LastProgressPos) >= Tuning.BossStuckProgress * travel * Tuning.BossStuckSeconds)
        {
            s.StuckSinceTick = stamp;
            s.LastProgressPos = final;
        }

        return blocked;
    }

    /// <summary>
    ///     Sink the body and send it back to its seat. An AI-driven boss hands the return to
    ///     its brain; otherwise the body stays invulnerable under the ground for
    ///     <see cref="Tuning.BossSinkSeconds" /> and lands at the seat.
    /// </summary>
    internal static void StepToSeat(SimWorld world, BossState s, EnemyState body)
    {
        // This path leaves BlinkLandTick at 0, so SeatStepPending stays false and the brain lands
        // the body.
        if (s.OnAi)
        {
            body.SetSunk(true);
            BossAi.Enter(world, s, new StateId(AiStage.SeatStep), -1);
            s.StuckSinceTick = 0;
            s.BlockedSinceTick = 0;
            s.StuckStage = 0;
            return;
        }

        var landTick = world.Tick + Tuning.Ticks(Tuning.BossSinkSeconds);
        body.SetSunk(true);
        // The body stays invulnerable until exactly the tick it lands.
        s.InvulnerableEndTick = landTick;
        s.BlinkLandTick = landTick;
        s.BlinkTo = s.Seat;
        s.StuckSinceTick = 0;
        s.BlockedSinceTick = 0;
        s.StuckStage = 0;
    }

    /// <summary>
    ///     The arrival: the body surfaces at its seat (or its blink target) and pushes any
    ///     players there out of the way.
    /// </summary>
    internal static void LandAtSeat(SimWorld world, BossState s, EnemyState body)
    {
        body.SetSunk(false);
        // An AI-driven boss always lands at its seat; a timed blink lands at its target.
        body.Position = s.OnAi ? s.Seat : s.BlinkTo;
        if (!s.OnAi)
            s.BlinkLandTick = 0;

        // The stall window restarts with the body in place.
        s.LastProgressPos = body.Position;
        // Players are pushed only after the body is in its final place.
        BossRules.PushOut(world, body);
    }

    private static Vec2 Rotate(Vec2 v, SimScalar degrees)
    {
        // Degrees to radians, the inverse of the conversion in WalkCone.
        var radians = degrees * (SimMath.Pi / SimScalar.FromRaw(773094113280L));
        var cos = SimMath.Cos(radians);
        var sin = SimMath.Sin(radians);
        return new Vec2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }
}
