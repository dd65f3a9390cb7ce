/*
 * Turns the current attacks of the active boss and of the warden into time-windowed BotThreat
 * shapes that bots can read. Append is the only entry: it checks each boss is alive and visible,
 * then hands off to one builder per boss kind (Hound, Lich, Forge, Warden), each of which adds
 * entries to the caller's list. Each threat gets a key from Key, mostly built from the enemy id
 * plus a tick taken from its attack state. A wind-up usually becomes a one-tick window at the tick
 * it lands, while active hazards span from now to their end tick.
 */
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// Stateless; every method reads SimWorld and boss state and only adds to the list it is given, so
/// calling it again with the same list adds duplicates.
/// </summary>
internal static class BotBossPerception
{
    /// <summary>
    /// Puts source in the upper 32 bits and epoch, taken as unsigned, in the lower 32, then adds
    /// one and negates. For a non-negative source the result is at most -1, so it never equals the
    /// 0 that ShardAnnouncement uses for "no match". Example: source 3, epoch 10 gives
    /// 3&lt;&lt;32|10 = 12884901898, so the key is -12884901899.
    /// </summary>
    private static long Key(int source, int epoch) => -(((long)source << 32 | (uint)epoch) + 1);
    /// <summary>
    /// Returns the same key that Warden gives its ShardVolley wind-up threats, Key(body.Id,
    /// WindUpStartTick) with body found by the warden's EnemyId. A shot can then be tied to the
    /// threat already predicted for it. Returns 0 when the shot is not a shard, there is no warden,
    /// the owner differs, or the warden's attack is not ShardVolley.
    /// </summary>
    internal static long ShardAnnouncement(
        SimWorld world,
        HostileState shot
    ) => shot.Shard && world.Warden is { } boss && boss.EnemyId == shot.OwnerId
        && boss.Attack == WardenAttack.ShardVolley
            ? Key(shot.OwnerId, boss.WindUpStartTick)
            : 0L;
    /// <summary>
    /// A circle is a capsule of zero length, so it can share the same BotThreat constructor as
    /// Lane.
    /// </summary>
    private static void Circle(
        List<BotThreat> into,
        long key,
        Vec2 at,
        SimScalar radius,
        int live,
        int end
    ) => into.Add(new BotThreat(key, Capsule.Circle(at, radius), live, end, true));
    /// <summary>
    /// Lane is a capsule from a to b of the given radius. live and end are passed through as the
    /// threat's tick window.
    /// </summary>
    private static void Lane(
        List<BotThreat> into,
        long key,
        Vec2 a,
        Vec2 b,
        SimScalar radius,
        int live,
        int end
    ) => into.Add(new BotThreat(key, new Capsule(a, b, radius), live, end, true));

    /// <summary>
    /// Clips the segment from→to for a body of the given radius against the room walls and the live
    /// room solids. It returns the hit point, or the original end when nothing is hit. Lanes built
    /// from it stop at the first blocking wall.
    /// </summary>
    private static Vec2 End(
        SimWorld world,
        Vec2 from,
        Vec2 to,
        SimScalar radius
    ) => Collision.SweepHitsWall(world.Room, from, to, radius, out var hit, true, RoomSolids.Live(world))
        ? hit
        : to;

    /// <summary>
    /// Runs the two checks separately, so one call can add threats from both the seat boss and the
    /// warden.
    /// </summary>
    internal static void Append(
        SimWorld world,
        List<BotThreat> into
    )
    {
        // Threats are built only for a live body that is out of the rift and not in the Sunk or
        // Dead stage. A boss that fails any of these adds nothing.
        if (world.Boss is { } bossSeat
            && world.FindEnemy(bossSeat.EnemyId) is { Alive: true } body
            && !bossSeat.InRift
            && bossSeat.Ai.State.Stage is not AiStage.Sunk and not AiStage.Dead)
        {
            // Picks a builder from the boss kind. Any other kind adds no seat-boss threats.
            if (bossSeat.Kind == EnemyKind.LibraryBoss) Hound(world, bossSeat, body, into);
            else if (bossSeat.Kind == EnemyKind.CatacombBoss) Lich(world, bossSeat, body, into);
            else if (bossSeat.Kind == EnemyKind.ForgeBoss) Forge(world, bossSeat, body, into);
        }
        // A submerged warden still counts during its Teleport stage, so the place it resurfaces is
        // predicted.
        if (world.Warden is { } warden && world.FindEnemy(warden.EnemyId) is { Alive: true } forge
            && (!forge.Submerged || warden.Ai.State.Stage == AiStage.Teleport)) Warden(world, warden, forge, into);
    }

    /// <summary>
    /// Builds threats for the library boss. Planned attacks read the wind-up or active stage.
    /// Storm-circuit dashes, live orbs and trails are added apart from the switch, and each has its
    /// own conditions.
    /// </summary>
    private static void Hound(
        SimWorld w,
        BossState s,
        EnemyState body,
        List<BotThreat> into
    )
    {
            var windUp = s.Ai.State.Stage == AiStage.WindUp;
            var lands = s.Ai.State.Stage == AiStage.Active;
            // During wind-up the hit is expected when the wind-up state ends. While active it is
            // treated as live now.
            var live = windUp ? s.Ai.StateEndTick : w.Tick;
            // An active window always lasts at least one tick: at tick 100 with StateEndTick 98,
            // end is max(101, 98) = 101.
            var end = windUp ? live + 1 : SimMath.Max(w.Tick + 1, s.Ai.StateEndTick);
            // All switch threats for one wind-up share this key, so the key stays the same from
            // the wind-up into the active stage.
            var epoch = s.WindUpStartTick;
            var key = Key(body.Id, epoch);
            if (windUp || lands)
                switch (s.Attack)
                {
                    // A charge runs to the wall point past MoveTo, while a bite stops at MoveTo.
                    // Each uses its own half-width.
                    case BossAttack.ThunderCharge or BossAttack.HoundBite:
                        var endPoint = s.Attack == BossAttack.ThunderCharge
                            ? HoundRules.FrenzyWallPoint(s.Seat, s.Hound.Origin, s.Hound.MoveTo)
                            : s.Hound.MoveTo;
                        var halfWidth = s.Attack == BossAttack.ThunderCharge ? HoundRules.RushHalfWidth
                            : HoundRules.LungeHalfWidth;
                        // The lane starts at the dash origin while winding up and at the body
                        // while active. During wind-up the window is stretched by the dash's tick
                        // count for this floor.
                        Lane(into, key,
                            windUp ? s.Hound.Origin : body.Position,
                            End(w,
                                windUp ? s.Hound.Origin : body.Position,
                                endPoint,
                                halfWidth),
                            halfWidth,
                            live,
                            windUp ? live + HoundRules.DashTicks(s.Floor) : end);
                        break;
                    case BossAttack.ChainLash or BossAttack.ChargedSwipe:
                        // The sector is centred on the origin along Aim, with a reach of body
                        // radius plus the attack's reach. A swipe covers 120 degrees. A lash
                        // covers 240 degrees and has an inner radius of TailInner, so the space
                        // close to the body is left out.
                        into.Add(BotThreat.Sector(
                            key,
                            s.Hound.Origin,
                            s.Aim,
                            body.Radius + HoundRules.Reach(s.Attack),
                            (SimScalar)(s.Attack == BossAttack.ChargedSwipe ? 120 : 240),
                            live,
                            end,
                            s.Attack == BossAttack.ChainLash ? HoundRules.TailInner : SimScalar.Zero
                        ));
                        break;
                    // Only the first mark is used, so the guard keeps Marks[0] in range.
                    case BossAttack.Cutoff when s.Marks.Count > 0:
                        // During wind-up a fixed delay, converted to ticks, is added past the
                        // state end. Both cases end one tick early and give a one-tick window.
                        var atlasLive = windUp
                            ? s.Ai.StateEndTick + Tuning.Ticks(SimScalar.FromRaw(1288490240L)) - 1
                            : s.Ai.StateEndTick - 1;
                        Circle(
                            into,
                            key,
                            s.Marks[0],
                            HoundRules.CutoffRadius,
                            atlasLive,
                            atlasLive + 1
                        );
                        break;
                    case BossAttack.BoltLines when windUp:
                        // Marks are read as start/end pairs. With an odd count, the last mark is
                        // dropped.
                        for (var i = 0; i + 1 < s.Marks.Count; i += 2)
                            Lane(into, key, s.Marks[i], s.Marks[i + 1], HoundRules.LineHalfWidth, s.Ai.StateEndTick, s.Ai.StateEndTick + 1);
                        break;
                    case BossAttack.ThunderHowl when windUp:
                        // Only the even-indexed marks become orbs, stepping two at a time. Their
                        // key comes from StateEndTick rather than the wind-up start.
                        for (var i = 0; i + 1 < s.Marks.Count; i += 2)
                            Circle(
                                into,
                                Key(body.Id, s.Ai.StateEndTick),
                                s.Marks[i],
                                HoundRules.OrbRadius,
                                s.Ai.StateEndTick,
                                s.Ai.StateEndTick + 1
                            );
                        break;
                    case BossAttack.PageStorm when windUp:
                        foreach (var at in s.Hound.Books)
                            Circle(into, key, at, HoundRules.BookRadius, s.Ai.StateEndTick, s.Ai.StateEndTick + 1);
                        break;
                    case BossAttack.DoubleBack:
                        // At least two marks are needed, though only Marks[0] is read here as the
                        // sweep's pivot.
                        if (s.Marks.Count >= 2)
                        {
                            // The wind-up warns of the whole sweep: a thick sector twice the arena
                            // radius long and twice the half-arc wide. It is live from the state
                            // end for the full sweep time.
                            if (windUp)
                                into.Add(
                                    BotThreat.ThickSector(
                                        key,
                                        s.Marks[0],
                                        s.Aim,
                                        Tuning.BossArenaRadius * (SimScalar)2,
                                        HoundRules.StormStepHalfArc * (SimScalar)2,
                                        HoundRules.StormStepHalfWidth,
                                        s.Ai.StateEndTick,
                                        s.Ai.StateEndTick + Tuning.Ticks(HoundRules.StormStepSweepSeconds)
                                    )
                                );
                            else
                                Lane(
                                    into,
                                    key,
                                    s.Marks[0],
                                    End(
                                        w,
                                        s.Marks[0],
                                        HoundRules.StormStepBeamEnd(
                                            s.Seat,
                                            s.Marks[0],
                                            s.Aim,
                                            HoundRules.StormStepSweepProgress(
                                                (SimScalar)(w.Tick - s.Ai.StateStartTick),
                                                s.Ai.StateEndTick - s.Ai.StateStartTick
                                            )
                                        ),
                                        HoundRules.StormStepHalfWidth
                                    ),
                                    HoundRules.StormStepHalfWidth,
                                    live,
                                    end
                                );
                        }
                        break;
                }

            // Each squall mark gets a key from StateEndTick*16 plus its index, so each mark in the
            // same hold has its own key.
            if (s.Ai.State == new StateId(AiAttack.PageHold, AiStage.WindUp))
                for (var i = 0; i < s.Marks.Count; i++)
                    Circle(into, Key(body.Id, s.Ai.StateEndTick * 16 + i), s.Marks[i], Tuning.HoundSquallRadius, live, live + 1);
            // The storm circuit is a chain of dashes between marks. Bursting predicts the dash in
            // progress, and both stages predict the next one.
            if (
                s.Attack == BossAttack.StormCircuit
                && s.Ai.State.Stage is AiStage.Gathering or AiStage.Bursting
            )
            {
                if (s.Ai.State.Stage == AiStage.Bursting)
                {
                    // FrenzyLeg turns elapsed ticks into the index of the dash now running. That
                    // dash goes from Marks[current] toward Marks[current+1].
                    var current = HoundRules.FrenzyLeg((SimScalar)(w.Tick - s.Ai.StateStartTick), s.Floor);
                    if (current + 1 < s.Marks.Count)
                    {
                        var start = s.Ai.StateStartTick + HoundRules.FrenzyDashStart(current, s.Floor);
                        // The live dash runs from the body's current position to the wall point
                        // beyond the next mark. It lasts from now until its start plus the dash
                        // length plus one tick.
                        Lane(
                            into,
                            Key(body.Id, start),
                            body.Position,
                            HoundRules.FrenzyWallPoint(s.Seat, s.Marks[current], s.Marks[current + 1]),
                            HoundRules.RushHalfWidth,
                            w.Tick,
                            start + HoundRules.DashTicks(s.Floor) + 1
                        );
                    }
                }

                // Gathering has not dashed yet, so the next leg is 0. Otherwise the next leg is
                // the one after the current dash.
                var leg = s.Ai.State.Stage == AiStage.Gathering ? 0
                    : HoundRules.FrenzyLeg((SimScalar)(w.Tick - s.Ai.StateStartTick), s.Floor) + 1;
                if (leg + 1 < s.Marks.Count)
                {
                    // Leg 0 starts when gathering ends. Later legs start at their scheduled offset
                    // inside the bursting state.
                    var start = s.Ai.State.Stage == AiStage.Gathering
                        ? s.Ai.StateEndTick
                        : s.Ai.StateStartTick + HoundRules.FrenzyDashStart(leg, s.Floor);
                    // After the first leg, the dash starts at the wall point behind Marks[leg],
                    // seen from Marks[leg+1]. The lane then spans the wall-to-wall line through
                    // both marks.
                    var from = leg == 0 ? s.Marks[leg] : HoundRules.FrenzyWallPoint(s.Seat, s.Marks[leg + 1], s.Marks[leg]);
                    var to = HoundRules.FrenzyWallPoint(s.Seat, s.Marks[leg], s.Marks[leg + 1]);
                    Lane(into, Key(body.Id, start), from, to, HoundRules.RushHalfWidth, start, start + HoundRules.DashTicks(s.Floor) + 1);
                }
            }

            // Orbs are projected 18 ticks ahead along their velocity. Each one is keyed by its
            // spawn tick, so orbs from different spawns stay apart.
            for (var i = 0; i < s.Hound.Orbs.Count; i++)
            {
                var orb = s.Hound.Orbs[i];
                if (w.Tick < orb.EndTick)
                    Lane(
                        into,
                        Key(body.Id, orb.SpawnTick),
                        orb.Position,
                        orb.Position + orb.Velocity * Tuning.TickSeconds * (SimScalar)18,
                        HoundRules.OrbRadius,
                        w.Tick,
                        orb.EndTick
                    );
            }
            // Trails are left out during the storm circuit. A TrailLiveTick of 0 means no trail.
            // Only pairs that exist in both lists are used.
            if (s.Attack != BossAttack.StormCircuit && s.Hound.TrailLiveTick > 0 && w.Tick < s.Hound.TrailEndTick)
                for (var i = 0; i < s.Hound.TrailStarts.Count && i < s.Hound.TrailEnds.Count; i++)
                    Lane(
                        into,
                        Key(body.Id, s.Hound.TrailLiveTick),
                        s.Hound.TrailStarts[i],
                        s.Hound.TrailEnds[i],
                        HoundRules.TrailHalfWidth,
                        s.Hound.TrailLiveTick,
                        s.Hound.TrailEndTick
                    );
    }

    /// <summary>
    /// Builds threats for the catacomb boss. The switch covers one-tick wind-up strikes. Spirals,
    /// walls, traces, the ultimate, the tornado and the chain each have their own stage checks
    /// after it.
    /// </summary>
    private static void Lich(
        SimWorld w,
        BossState s,
        EnemyState body,
        List<BotThreat> into
    )
    {
            var windUp = s.Ai.State.Stage == AiStage.WindUp;
            var lands = s.Ai.State.Stage == AiStage.Active;
            // tier scales volley counts and spiral budgets from the encounter.
            var tier = WardenRules.BossTier(s.Encounter);
            var end = s.Ai.StateEndTick;
            var key = Key(body.Id, s.WindUpStartTick);
            if (windUp)
                switch (s.Attack)
                {
                    case BossAttack.IceSpearVolley:
                        // The spears fan evenly from -fan/2 to +fan/2. With 3 spears and a
                        // 60-degree fan the angles are -30, 0 and 30. A single spear goes
                        // straight, which also avoids dividing by spears - 1 = 0.
                        var spears = Tuning.Tier(Tuning.IceSpearCountTier, tier);
                        for (var i = 0; i < spears; i++)
                        {
                            var dir = BossGeometry.Rotate(s.Facing,
                                spears > 1 ? -Tuning.IceSpearFanDegrees / (SimScalar)2 + Tuning.IceSpearFanDegrees * (SimScalar)i / (SimScalar)(spears - 1) : SimScalar.Zero);
                            // Each lane starts at the body's edge and reaches twice the arena
                            // radius, clipped by walls.
                            var from = body.Position + dir * body.Radius;
                            Lane(into, key, from, End(w, from, from + dir * Tuning.BossArenaRadius * (SimScalar)2, Tuning.IceSpearRadius), Tuning.IceSpearRadius, end,
                                end + 1);
                        }
                        break;
                    case BossAttack.FrostTornado:
                        Circle(
                            into,
                            key,
                            body.Position,
                            LichSpinMoves.TornadoRadius,
                            end,
                            end + 1
                        );
                        break;
                    case BossAttack.PillarWeb:
                        // Web strands come from pairs of marks. The width is halved to give the
                        // capsule radius.
                        for (var i = 0; i + 1 < s.Marks.Count; i += 2)
                            Lane(into, key, s.Marks[i], s.Marks[i + 1], Tuning.LichWebWidth / (SimScalar)2, end, end + 1);
                        break;
                }

            // A zero spin sign or a zero-length spin start would give no spiral direction.
            // Normalized is only called when the length is above zero.
            if (s.Attack == BossAttack.RimeSpiral && (windUp || lands)
                && s.Lich.SpinSign != 0 && s.Lich.SpinStart.LengthSquared > SimScalar.Zero)
            {
                // Line times are measured from when the wind-up ends, or from when the active
                // state began.
                var start = windUp ? s.Ai.StateEndTick : s.Ai.StateStartTick;
                var budget = LichSpinMoves.SpiralLines(tier);
                // While active, lines already fired are skipped by starting at LinesFired.
                for (var i = windUp ? 0 : s.Lich.LinesFired; i < budget; i++)
                {
                    var fireTick = LichSpinMoves.SpiralLineTick(start, tier, i);
                    if (i != 0 && fireTick - w.Tick > Tuning.Ticks((SimScalar)1 / (SimScalar)2)) break;
                    // Line i is turned by sign × i × the step angle from the spin start, and gets
                    // its own key and one-tick window at its fire tick.
                    var dir = BossGeometry.Rotate(s.Lich.SpinStart.Normalized(),
                        (SimScalar)(s.Lich.SpinSign * i) * Tuning.LichSpiralStepDegrees);
                    var from = body.Position + dir * body.Radius;
                    Lane(into, Key(body.Id, fireTick), from, End(w, from, from + dir * Tuning.BossArenaRadius * (SimScalar)2,
                        Tuning.LichSpiralWidth / (SimScalar)2), Tuning.LichSpiralWidth / (SimScalar)2, fireTick, fireTick + 1);
                }
            }

            // Each frost patch adds its blast shape, all landing at the state end.
            if (windUp && s.Attack == BossAttack.Shatter)
                foreach (var frost in s.Lich.Frost)
                    into.Add(new BotThreat(key, LichFrost.Blast(in frost), end, end + 1, true));
            // In the Fuse stage each wall becomes a lane of full wall length centred on it, with
            // the blast half-width as radius.
            if (s.Attack == BossAttack.RimeWall && s.Ai.State.Stage == AiStage.Fuse)
                foreach (var wall in s.Lich.Walls)
                    Lane(into, Key(body.Id, s.Ai.StateStartTick), wall.Centre - wall.Axis * Tuning.LichWallLength / (SimScalar)2,
                        wall.Centre + wall.Axis * Tuning.LichWallLength / (SimScalar)2, Tuning.LichWallBlastHalf, end, end + 1);
            // A trace wave moves along each path at LichTraceSpeed. Segments are walked while
            // adding up the distance, so each piece gets the time window in which the wave crosses
            // it.
            if (s.Attack == BossAttack.RimeTrace && (windUp || lands))
                foreach (var path in s.Lich.Paths)
                {
                    var along = SimScalar.Zero;
                    // origin is the tick the wave leaves the start of the path.
                    var origin = windUp ? s.Ai.StateEndTick : s.Ai.StateStartTick;
                    for (var i = 1; i < path.Points.Count; i++)
                    {
                        var a = path.Points[i - 1];
                        var b = path.Points[i];
                        var length = Vec2.Distance(a, b);
                        // Zero-length segments are skipped so the division below never divides by
                        // zero.
                        if (length <= SimScalar.Zero) continue;
                        // Once landed, the part behind path.Front has already been crossed. The
                        // lane starts at the front, and segments wholly behind it are dropped.
                        var frontier = lands ? SimMath.Max(along, path.Front) : along;
                        if (frontier < along + length)
                        {
                            // Example: along 0, length 10, Front 4 gives a point 40% of the way
                            // from a to b. lo is origin plus the ticks for 4 / speed seconds, or
                            // now if later. hi is the tick the wave reaches b, plus one.
                            var point = a + (b - a) * ((frontier - along) / length);
                            var lo = SimMath.Max(w.Tick, origin + Tuning.Ticks(frontier / Tuning.LichTraceSpeed));
                            var hi = origin + Tuning.Ticks((along + length) / Tuning.LichTraceSpeed) + 1;
                            Lane(into, path.SourceId, point, b, LichTrace.WaveRadius, lo, hi);
                        }
                        along += length;
                    }
                }
            if (s.Ai.State.Attack == AiAttack.AbsoluteWinter && s.Ai.State.Stage is AiStage.Gathering or AiStage.Bursting)
            {
                // The window opens at the end of gathering, or at the start of bursting, and lasts
                // one ultimate window.
                var gate = s.Ai.State.Stage == AiStage.Gathering ? s.Ai.StateEndTick : s.Ai.StateStartTick;
                into.Add(BotThreat.Winter(
                    Key(body.Id, gate),
                    s.Seat,
                    s.Lich.WinterSeat,
                    s.Pillars,
                    gate,
                    gate + Tuning.Ticks(Tuning.UltimateWindowSeconds)
                ));
            }
            // Tornado is only called while the tornado is alive and before its end tick.
            if (s.Lich.TornadoAlive && w.Tick < s.Lich.TornadoEndTick)
                Tornado(
                    w,
                    s,
                    into
                );
            // The chain is always given a short 18-tick keepaway of jump range around it. The
            // homing projectile is added only when it is not paused and its target player can be
            // found, and it has no end tick.
            if (s.Lich.ChainAlive)
            {
                if (s.Lich.ChainPauseEndTick == 0 && w.FindPlayer(s.Lich.ChainTargetId) is { } chainTarget)
                    into.Add(BotThreat.Projectile(
                        Key(s.Lich.ChainId, s.Lich.ChainTargetId),
                        s.Lich.ChainAt,
                        chainTarget.Position,
                        Tuning.LichChainRadius,
                        Tuning.LichChainSpeed,
                        w.Tick,
                        int.MaxValue
                    ));
                into.Add(BotThreat.Keepaway(Key(s.Lich.ChainId, 0), s.Lich.ChainAt, Tuning.LichChainJumpRange, w.Tick, w.Tick + 18));
            }
    }

    /// <summary>
    /// Predicts the tornado's drift toward the nearest living player.
    /// </summary>
    private static void Tornado(
        SimWorld w,
        BossState s,
        List<BotThreat> into
    )
    {
            var lich = s.Lich;
            // The nearest living player is found by linear scan. Ties keep the earlier player.
            var best = SimScalar.MaxValue;
            PlayerState chased = null;
            for (var i = 0; i < w.Players.Count; i++)
            {
                var player = w.Players[i];
                if (!player.Alive) continue;
                var gap = Vec2.Distance(player.Position, lich.TornadoAt);
                if (gap < best)
                {
                    best = gap;
                    chased = player;
                }
            }
            var radius = LichSpinMoves.PullRange(s);
            // With no living player, or one standing exactly on the tornado, there is no direction
            // to normalize. The tornado is then given as a stationary circle plus a pull-range
            // keepaway until it ends.
            if (chased == null || best <= SimScalar.Zero)
            {
                Circle(
                    into,
                    lich.TornadoId,
                    lich.TornadoAt,
                    LichSpinMoves.TornadoRadius,
                    w.Tick,
                    lich.TornadoEndTick
                );
                into.Add(BotThreat.Keepaway(
                    Key(lich.TornadoId, 0),
                    lich.TornadoAt,
                    radius,
                    w.Tick,
                    lich.TornadoEndTick
                ));
                return;
            }
            var direction = (chased.Position - lich.TornadoAt).Normalized();
            // The travel distance is capped at what the tornado can cover before its end tick, and
            // at the distance to the player plus the pull range. This keeps the predicted goal
            // close to the player.
            var travel = SimMath.Min(
                Tuning.LichTornadoSpeed * Tuning.TickSeconds * (SimScalar)(lich.TornadoEndTick - w.Tick),
                best + radius
            );
            var goal = lich.TornadoAt + direction * travel;
            // The body threat keeps the raw TornadoId as its key. The keepaway uses Key(TornadoId,
            // 0), so the two never share a key.
            into.Add(BotThreat.Chaser(
                lich.TornadoId,
                lich.TornadoAt,
                goal,
                LichSpinMoves.TornadoRadius,
                Tuning.LichTornadoSpeed,
                w.Tick,
                lich.TornadoEndTick
            ));
            into.Add(BotThreat.MovingKeepaway(
                Key(lich.TornadoId, 0),
                lich.TornadoAt,
                goal,
                radius,
                Tuning.LichTornadoSpeed,
                w.Tick,
                lich.TornadoEndTick
            ));
    }

    /// <summary>
    /// Builds threats for the forge boss. Wind-up strikes last one tick at the state end. The
    /// overheat exhaust pulse is an expanding ring, warned during wind-up and tracked while
    /// bursting.
    /// </summary>
    private static void Forge(
            SimWorld w,
            BossState s,
            EnemyState body,
            List<BotThreat> into
    )
    {
            if (s.Ai.State.Stage == AiStage.WindUp)
            {
                var tier = WardenRules.BossTier(s.Encounter);
                var open = s.Ai.StateEndTick;
                var key = Key(body.Id, s.WindUpStartTick);
                // Attacks not listed here add nothing from the switch.
                switch (s.Attack)
                {
                    case BossAttack.ForgeSweep:
                        into.Add(
                            BotThreat.Sector(
                                key,
                                body.Position,
                                s.Facing,
                                Tuning.Tier(Tuning.ForgeSweepReachTier, tier),
                                Tuning.Tier(Tuning.ForgeSweepDegreesTier, tier),
                                open,
                                open + 1
                            )
                        );
                        break;
                    case BossAttack.FurnaceVent:
                        Circle(into, key, body.Position, Tuning.Tier(Tuning.VentRadiusTier, tier), open, open + 1);
                        break;
                    case BossAttack.SlagPour:
                        foreach (var at in s.Marks)
                            Circle(into, key, at, Tuning.SlagPourRadius, open, open + 1);
                        break;
                }

                if (s.Ai.State.Attack == AiAttack.Overheat)
                {
                    // The pulse starts at the body radius when the wind-up ends and reaches its
                    // limit after the floor's pulse duration. The ring runs until then.
                    var lands = open + Tuning.Ticks(ForgeAttacks.ExhaustPulseSeconds(s.Floor));
                    into.Add(
                        BotThreat.Ring(
                            Key(body.Id, open),
                            body.Position,
                            Tuning.ForgeBodyRadius,
                            ForgeAttacks.ExhaustPulseSpeed(s),
                            Tuning.ExhaustPulseBand / (SimScalar)2,
                            open,
                            open,
                            lands + 1
                        ));
                }
            }
            // While bursting, the ring starts from the pulse's current radius and lasts to the
            // state end.
            if (s.Ai.State.Attack == AiAttack.Overheat && s.Ai.State.Stage == AiStage.Bursting)
                into.Add(
                    BotThreat.Ring(
                        Key(body.Id, s.Ai.StateStartTick),
                        body.Position,
                        ForgeAttacks.ExhaustPulseRadius(s, w.Tick),
                        ForgeAttacks.ExhaustPulseSpeed(s),
                        Tuning.ExhaustPulseBand / (SimScalar)2,
                        w.Tick,
                        w.Tick,
                        s.Ai.StateEndTick + 1
                    ));
    }

    /// <summary>
    /// Only the RiftHold attack adds rings. Bursting tracks each collapse origin, and wind-up warns
    /// from each hold dome. Per-ring keys add the index to eight times a tick, so the rings from
    /// one hold stay apart.
    /// </summary>
    private static void CollapseRings(SimWorld w, WardenState s, EnemyState body, List<BotThreat> into)
    {
        if (s.Ai.State.Attack != AiAttack.RiftHold) return;
        var stage = s.Ai.State.Stage;
        // This overload takes the floor rather than the boss state.
        var speed = ForgeAttacks.ExhaustPulseSpeed(s.Floor);
        if (stage == AiStage.Bursting)
            for (var i = 0; i < s.CollapseOrigins.Count; i++)
                into.Add(
                    BotThreat.Ring(
                        Key(body.Id, s.Ai.StateStartTick * 8 + i),
                        s.CollapseOrigins[i],
                        WardenDomes.CollapseRadius(s, w.Tick),
                        speed,
                        Tuning.ExhaustPulseBand / (SimScalar)2,
                        w.Tick,
                        w.Tick,
                        s.Ai.StateEndTick + 1
                    )
                );
        else if (stage == AiStage.WindUp)
        {
            var lands = s.Ai.StateEndTick;
            for (var i = 0; i < s.HoldDomes.Count; i++)
                into.Add(
                    BotThreat.Ring(
                        Key(body.Id, lands * 8 + i),
                        s.HoldDomes[i],
                        Tuning.WardenDomeRadius + Tuning.ExhaustPulseBand / (SimScalar)2,
                        speed,
                        Tuning.ExhaustPulseBand / (SimScalar)2,
                        lands,
                        lands,
                        lands + Tuning.Ticks(ForgeAttacks.ExhaustPulseSeconds(s.Floor)) + 1
                    )
                );
        }
    }

    /// <summary>
    /// Builds threats for the warden. Collapse rings are checked first in every state. The switch
    /// covers wind-up attacks, and the nova shelter, thunder strikes and running glacial rings each
    /// have their own conditions.
    /// </summary>
    private static void Warden(
        SimWorld w,
        WardenState s,
        EnemyState body,
        List<BotThreat> into
    )
    {
            var key = Key(body.Id, s.WindUpStartTick);
            var end = s.Ai.StateEndTick;
            CollapseRings(w, s, body, into);
            if (s.WindingUp)
                switch (s.Attack)
                {
                    case WardenAttack.EmberRain:
                        foreach (var at in s.Marks)
                            Circle(into, key, at, Tuning.EmberRainRadius, end, end + 1);
                        break;
                    case WardenAttack.FlameSweep:
                        into.Add(
                            BotThreat.Flame(
                                key,
                                body.Position,
                                s.Facing,
                                WardenRules.FlameGapThickness(s.Encounter),
                                end
                            )
                        );
                        break;
                    case WardenAttack.ShardVolley:
                        var count = WardenRules.ShardCount(s.Encounter);
                        for (var i = 0; i < count; i++)
                        {
                            // step is spread evenly around zero: count 3 gives -2, 0, 2 and count
                            // 4 gives -3, -1, 1, 3. Dividing by 2(count-1) sets the outer shards
                            // at ±fan/2. With a single shard, step is 0 and the facing is used, so
                            // the division is skipped.
                            var step = 2 * i - (count - 1);
                            var dir = step == 0
                                ? s.Facing
                                : BossGeometry.Rotate(s.Facing, (SimScalar)step * Tuning.ShardFanDegrees / (SimScalar)(2 * (count - 1)));
                            var from = body.Position + dir * body.Radius;
                            var to = from + dir * Tuning.WardenShardRange;
                            // Shards are clipped with the plain wall sweep rather than End, so
                            // room solids are not passed. The projectile runs from the state end
                            // with no end tick.
                            if (Collision.SweepHitsWall(w.Room, from, to, Tuning.ShotRadius, out var stop))
                                to = stop;
                            // All shards share key, which is the value ShardAnnouncement gives for
                            // shots from this volley.
                            into.Add(BotThreat.Projectile(key, from, to, Tuning.ShotRadius, Tuning.ShotSpeed, end, int.MaxValue));
                        }

                        break;
                    case WardenAttack.RiftSlam:
                        into.Add(
                            BotThreat.Sector(
                                key,
                                body.Position,
                                s.Facing,
                                Tuning.RiftSlamReach,
                                WardenRules.SlamDegrees(s.Encounter),
                                end,
                                end + 1
                            )
                        );
                        break;
                    case WardenAttack.GlacialRing:
                        into.Add(
                            BotThreat.GlacialRing(
                                Key(body.Id, end),
                                body.Position,
                                Tuning.GlacialRingFrom,
                                WardenRules.RingSpeed(s.Floor),
                                WardenRules.RingThickness(s.Encounter) / (SimScalar)2,
                                end,
                                end,
                                end + WardenAttacks.RingSpanTicksFrom(s, body.Position) + 1
                            )
                        );
                        break;
                    case WardenAttack.RimLash:
                        // A zero-speed ring whose centre and half-band cover RimLashInner to
                        // WardenReach. With inner 2 and reach 6, the radius is 4 and the half-band
                        // 2.
                        into.Add(
                            BotThreat.Ring(
                                key,
                                body.Position,
                                (Tuning.RimLashInner + Tuning.WardenReach) / (SimScalar)2,
                                SimScalar.Zero,
                                (Tuning.WardenReach - Tuning.RimLashInner) / (SimScalar)2,
                                w.Tick,
                                end,
                                end + 1
                            )
                        );
                        break;
                    case WardenAttack.ArcLines:
                        // The lines are spaced evenly around a full turn from Aim. Each runs from
                        // the body edge toward ArcLineLength from the centre, clipped by walls.
                        for (var i = 0; i < WardenRules.ArcLineCount(s.Encounter); i++)
                        {
                            var dir = BossGeometry.Rotate(
                                s.Aim,
                                (SimScalar)i * (SimScalar)360 / (SimScalar)WardenRules.ArcLineCount(s.Encounter)
                            );
                            var from = body.Position + dir * body.Radius;
                            Lane(
                                into,
                                key,
                                from,
                                End(
                                    w,
                                    from,
                                    body.Position + dir * Tuning.ArcLineLength,
                                    Tuning.ArcLineWidth / (SimScalar)2
                                ),
                                Tuning.ArcLineWidth / (SimScalar)2,
                                end,
                                end + 1
                            );
                        }

                        break;
                }

            // Marks[0] is the shelter spot, so at least one mark is required.
            if (
                WardenRules.NovaCirclesUp(s)
                && s.Marks.Count >= 1
            )
            {
                var live = s.WindingUp ? s.Ai.StateEndTick : WardenAttacks.NovaWindowStartTick(s);
                // The wind vector is the unit x axis turned by NovaWindAngle and scaled by the
                // wind speed.
                var wind = BossGeometry.Rotate(new Vec2((SimScalar)1, SimScalar.Zero), s.NovaWindAngle)
                    * Tuning.NovaWindSpeed;
                var cover = new BotNovaCover(
                    s.Marks[0],
                    wind,
                    s.WindUpStartTick,
                    live,
                    live + Tuning.Ticks(Tuning.UltimateWindowSeconds)
                );
                into.Add(
                    BotThreat.NovaShelter(Key(body.Id, s.WindUpStartTick), s.Rift, cover)
                );
            }
            // A mark is shown only until its own land tick, and its key comes from that mark's
            // lock tick.
            if (s.Attack == WardenAttack.ThunderCall && (s.WindingUp || s.Ai.State.Stage == AiStage.Active))
                for (var i = 0; i < s.Marks.Count; i++)
                {
                    var lands = WardenAttacks.ThunderLandTick(s, i);
                    if (w.Tick < lands)
                        Circle(into, Key(body.Id, WardenAttacks.ThunderLockTick(s, i)), s.Marks[i], Tuning.ThunderCallRadius, lands, lands + 1);
                }

            // Each ring leg whose front is still moving gets a ring at its current radius. It
            // lasts until that front's start plus the ring span, plus one tick.
            if (WardenAttacks.RingRunning(s, w.Tick))
                for (var leg = 0; leg < WardenRules.RingCount(s.Encounter); leg++)
                    if (WardenAttacks.RingFrontRunning(s, w.Tick, leg))
                        into.Add(
                            BotThreat.GlacialRing(
                                Key(
                                    body.Id,
                                    WardenAttacks.RingFrontStartTick(s, leg)
                                ),
                                s.RingCentre,
                                WardenAttacks.RingRadius(s, w.Tick, leg),
                                WardenRules.RingSpeed(s.Floor),
                                WardenRules.RingThickness(s.Encounter) / (SimScalar)2,
                                w.Tick,
                                w.Tick,
                                WardenAttacks.RingFrontStartTick(s, leg)
                                    + WardenAttacks.RingSpanTicks(s)
                                    + 1
                            )
                        );
    }
}
