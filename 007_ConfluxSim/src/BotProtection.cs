/*
 * Answers bot movement questions about friendly Nova cover and committed motion by stepping a
 * player's position forward tick by tick. Cover picks an active Nova from the threat list, and the
 * penetration, wind and counter-move helpers read that cover for a given tick. SafeHold and the
 * forecast loop share one per-tick order: dash recovery, the walking step, the wind push, then
 * vent and tornado pulls. The Prepared variants take geometry, element or cover that the caller
 * already built, so one setup can serve many queries; the plain entry points build these first.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// Shared bot self-protection facts used by pursuit/objective movement. The goal logic owns the role-specific
/// route; this layer owns answers to "is this point already covered?" and "how does my committed motion read
/// through a same-tick framework push?"
/// </summary>
internal static class BotProtection
{
    /// <summary>
    /// Returns the first threat in list order whose Nova is up at the tick, so list order decides
    /// which Nova wins when several are up.
    /// </summary>
    internal static bool Cover(IReadOnlyList<BotThreat> threats, int tick, out BotNovaCover cover)
    {
        for (int i = 0; i < threats.Count; i++)
        {
            BotThreat threat = threats[i];
            if (!threat.Nova.Up(tick))
                continue;
            cover = threats[i].Nova;
            return true;
        }
        // With no Nova up, the cover is default and callers read Present on it as false.
        cover = default;
        return false;
    }

    internal static SimScalar Penetration(SimWorld world, PlayerState player, IReadOnlyList<BotThreat> threats,
        BotThreat threat, Vec2 at, SimScalar radius, int tick)
    {
        Element own = WardenRules.ClassElementOf(world, player.Id);
        Cover(threats, tick, out BotNovaCover cover);
        return PenetrationPrepared(threat, at, radius, tick, own, cover);
    }

    /// <summary>
    /// Returns zero when the point is covered: inside the cover for the player's own element, or
    /// anywhere in the cover when the threat carries a hazard.
    /// </summary>
    internal static SimScalar PenetrationPrepared(BotThreat threat, Vec2 at, SimScalar radius,
        int tick, Element own, BotNovaCover cover)
    {
        if (cover.Present && (cover.Contains(at, own) || (threat.Hazard.HasValue && cover.Any(at))))
            return SimScalar.Zero;
        // A threat carrying its own Nova measures how far the point lies beyond the Nova's safe
        // radius, floored at zero, instead of using the threat's own penetration.
        if (threat.Nova.Present)
            return SimMath.Max(SimScalar.Zero, Vec2.Distance(at, threat.Nova.Centre(own)) - Tuning.NovaSafeRadius);
        return threat.Penetration(at, radius, tick);
    }

    internal static Vec2 Wind(SimWorld world, PlayerState player, IReadOnlyList<BotThreat> threats, int tick)
    {
        // No wind is reported while dashing or during revive immunity, matching the same gates
        // inside SafeHoldPrepared.
        if (tick < player.DashEndTick || tick < ReviveRules.ImmunityEndTick(world.Run?.For(player.Id), player))
            return Vec2.Zero;
        if (!Cover(threats, tick, out BotNovaCover cover))
            return Vec2.Zero;
        return cover.Wind;
    }

    /// <summary>
    /// Convert an unchanged committed input into the effective velocity that actually advances the player
    /// while a friendly-Nova wind pushes it. A desire longer than <c>speed</c> is replaced by
    /// <c>heading * speed</c>, the wind is subtracted, and the result is returned as a heading clamped to unit
    /// length. Without wind, without speed, or while rooted the heading is returned unchanged.
    /// </summary>
    internal static Vec2 CounterMove(SimWorld world, PlayerState player, IReadOnlyList<BotThreat> threats,
        Vec2 position, Vec2 goal, Vec2 heading, SimScalar speed, int tick)
    {
        return CounterMovePrepared(player, position, goal, heading, speed, tick,
            Wind(world, player, threats, tick));
    }

    /// <summary>
    /// Worked case: with speed 4, desire (2,0) and wind (1,0), the result is (0.25,0). Walking
    /// 0.25*4 plus the wind 1 gives the desired 2.
    /// </summary>
    private static Vec2 CounterMovePrepared(PlayerState player, Vec2 position, Vec2 goal,
        Vec2 heading, SimScalar speed, int tick, Vec2 wind)
    {
        if (wind.LengthSquared == SimScalar.Zero || speed <= SimScalar.Zero
            || tick < player.RootedUntilTick)
            return heading;

        // Desire is the velocity that would reach the goal in exactly one tick.
        Vec2 desire = (goal - position) / Tuning.TickSeconds;
        if (desire.LengthSquared > speed * speed)
            desire = heading * speed;
        return ((desire - wind) / speed).ClampLength(SimScalar.One);
    }

    /// <summary>
    /// Whether the player's walking speed can change within <paramref name="horizon"/> ticks of
    /// <paramref name="tick"/>: a chill or rally effect expiring, or the momentum window running out.
    /// </summary>
    internal static bool WalkingSpeedChangesWithin(SimWorld world, PlayerState player,
        int tick, int horizon)
    {
        // The long cast keeps end - tick from overflowing. An end at or before the tick counts as
        // already expired.
        bool Expires(int end) => end > tick && (long)end - tick <= horizon;

        if (Expires(player.ChillEndTick) || Expires(player.RallyEndTick))
            return true;

        RunState run = world.Run;
        return run != null && run.MomentumKills > 0
            && run.MomentumLastKillTick > 0
            && (long)run.MomentumLastKillTick + MomentumRules.WindowTicks + 1L > tick
            && (long)run.MomentumLastKillTick + MomentumRules.WindowTicks + 1L <= (long)tick + horizon;
    }

    internal static void PrepareWalkingSpeeds(SimWorld world, PlayerState player, StatSheet sheet,
        int tick, Span<SimScalar> speeds)
    {
        // Slot 0 is left untouched, because ForecastCore reads walkingSpeeds[i] only for i of one
        // or more.
        for (int i = 1; i < speeds.Length; i++)
            speeds[i] = PlayerSystem.WalkSpeedAt(
                world, player, sheet, MomentumRules.SpeedFactorAt(world, tick + i), tick + i);
    }

    /// <summary>
    /// Builds fresh geometry on each call; pass a shared one to SafeHoldPrepared to avoid the
    /// rebuild.
    /// </summary>
    internal static bool SafeHold(SimWorld world, PlayerState player, PlayerState body,
        IReadOnlyList<BotThreat> threats, Vec2 goal, SimScalar speed, int need, bool preserveHold)
    {
        BotForecastGeometry geometry = new();
        geometry.Refresh(world);
        return SafeHoldPrepared(world, player, body, threats, goal, speed, need, preserveHold, geometry);
    }

    internal static bool SafeHoldPrepared(SimWorld world, PlayerState player, PlayerState body,
        IReadOnlyList<BotThreat> threats, Vec2 goal, SimScalar speed, int need, bool preserveHold,
        BotForecastGeometry geometry)
    {
        Vec2 point = player.Position;
        Collision.Body[] bodies = geometry.ForWalking(world, player, out int count);
        IReadOnlyList<Obb> walls = geometry.Walls;
        BotVentPull vent = new(world, player);
        BotTornadoPull tornado = new(world, player);
        // Hold counts consecutive covering ticks after tick 0. Leaving the pickup radius resets
        // it, and with preserveHold set, leaving it ends the search at once.
        int hold = 0;
        Element own = WardenRules.ClassElementOf(world, player.Id);
        // The search is bounded to 600 ticks past the current world tick and returns false if the
        // hold never completes.
        for (int tick = 0; tick <= 600; tick++)
        {
            int future = world.Tick + tick;
            Cover(threats, future, out BotNovaCover cover);
            if (tick > 0)
            {
                if (future == player.DashEndTick)
                    point = PlayerSystem.DashRecoveryPoint(world, player, point, bodies, count, walls);
                Vec2 heading = (goal - point).Normalized();
                // Wind is taken from the cover at the future tick and suppressed during dash and
                // revive immunity, as in Wind.
                Vec2 wind = future >= player.DashEndTick
                    && future >= ReviveRules.ImmunityEndTick(world.Run?.For(player.Id), player)
                    ? cover.Wind : Vec2.Zero;
                Vec2 effective = CounterMovePrepared(player, point, goal, heading, speed, future, wind);
                // While rooted or rising, the walking step is skipped, but wind, vent and tornado
                // still move the point.
                if (future >= player.RootedUntilTick && !ReviveRules.RisingAt(world, player.Id, future))
                    point = Collision.MoveCircleAmong(world.Room, point,
                        effective * speed * Tuning.TickSeconds, Tuning.PlayerRadius, bodies, count, walls);
                // The wind push is passed no wall list, unlike the walking step.
                point = Collision.MoveCircleAmong(world.Room, point, wind * Tuning.TickSeconds,
                    Tuning.PlayerRadius, bodies, count, null);
                point = vent.Apply(world, point, future);
                point = tornado.Apply(world, point, future);
            }
            bool covering = Vec2.Distance(point, body.Position) <= Tuning.RevivePickupRadius;
            if (preserveHold && !covering)
                return false;
            if (covering)
            {
                if (tick > 0) hold++;
            }
            else hold = 0;
            for (int i = 0; i < threats.Count; i++)
            {
                BotThreat threat = threats[i];
                // The threat radius is enlarged by a fifth over the player radius. Any dash-worthy
                // threat live at this tick that reaches the point fails the hold, and this check
                // runs before the hold check on the same tick.
                if (threat.WorthDash && future >= threat.LiveTick && future < threat.EndTick
                    && PenetrationPrepared(threat, point,
                        Tuning.PlayerRadius + SimScalar.One / 5, future, own, cover) > SimScalar.Zero)
                    return false;
            }
            // With need of zero or less, tick 0 already succeeds once the threat check passes.
            if (hold >= need) return true;
        }
        return false;
    }

    /// <summary>
    /// Hypothetical path for a committed move, one point per tick; <c>points[0]</c> is the origin. Each tick
    /// applies the post-dash recovery point (on the tick the dash window closes), the walking step against
    /// bodies and walls, the Nova wind, then Vent and Tornado.
    /// </summary>
    internal static void Forecast(SimWorld world, PlayerState player,
        IReadOnlyList<BotThreat> threats, Vec2 origin, Vec2 move, SimScalar speed,
        int tick, Span<Vec2> points)
    {
        BotForecastGeometry geometry = new();
        geometry.Refresh(world);
        ForecastPrepared(world, player, threats, origin, move, speed, tick, points, geometry);
    }

    /// <summary>
    /// Uses the single speed for every tick and records no tornado positions.
    /// </summary>
    internal static void ForecastPrepared(SimWorld world, PlayerState player,
        IReadOnlyList<BotThreat> threats, Vec2 origin, Vec2 move, SimScalar speed,
        int tick, Span<Vec2> points, BotForecastGeometry geometry)
    {
        ForecastCore(world, player, threats, origin, move, speed, tick, points, geometry,
            ReadOnlySpan<SimScalar>.Empty, Span<Vec2>.Empty);
    }

    /// <summary>
    /// walkingSpeeds must be at least as long as points; see PrepareWalkingSpeeds.
    /// </summary>
    internal static void ForecastPrepared(SimWorld world, PlayerState player,
        IReadOnlyList<BotThreat> threats, Vec2 origin, Vec2 move, SimScalar speed,
        int tick, Span<Vec2> points, BotForecastGeometry geometry, ReadOnlySpan<SimScalar> walkingSpeeds)
    {
        ForecastCore(world, player, threats, origin, move, speed, tick, points, geometry, walkingSpeeds,
            Span<Vec2>.Empty);
    }

    /// <summary>
    /// Shared forecast loop. Per-tick walking speeds replace <paramref name="speed"/> when given; a non-empty
    /// <paramref name="chaser"/> receives the tornado pull's position, slot 0 before the first tick.
    /// </summary>
    internal static void ForecastCore(SimWorld world, PlayerState player,
        IReadOnlyList<BotThreat> threats, Vec2 origin, Vec2 move, SimScalar speed,
        int tick, Span<Vec2> points, BotForecastGeometry geometry, ReadOnlySpan<SimScalar> walkingSpeeds,
        Span<Vec2> chaser)
    {
        points[0] = origin;
        // Cover is checked only at the starting tick. If no Nova is up then, no wind is applied
        // for the whole forecast, even if one comes up later.
        bool external = Cover(threats, tick, out BotNovaCover cover);
        BotVentPull vent = new(world, player);
        BotTornadoPull tornado = new(world, player);
        // Slot 0 of chaser holds the tornado position before any pull is applied.
        if (!chaser.IsEmpty) chaser[0] = tornado.At;
        Collision.Body[] bodies = geometry.ForWalking(world, player, out int count);
        IReadOnlyList<Obb> walls = geometry.Walls;
        for (int i = 1; i < points.Length; i++)
        {
            int future = tick + i;
            Vec2 point = points[i - 1];
            // The recovery point replaces the position only on the exact tick the dash window
            // closes.
            if (future == player.DashEndTick)
                point = PlayerSystem.DashRecoveryPoint(world, player, point, bodies, count, walls);
            if (future >= player.RootedUntilTick && !ReviveRules.RisingAt(world, player.Id, future))
                point = Collision.MoveCircleAmong(world.Room, point,
                    move * (walkingSpeeds.IsEmpty ? speed : walkingSpeeds[i]) * Tuning.TickSeconds, Tuning.PlayerRadius,
                    bodies, count, walls);
            // The wind step collides against geometry.Bodies rather than the walking body set, and
            // Wind re-checks dash, immunity and cover at each future tick.
            point = external
                ? Collision.MoveCircleAmong(world.Room, point,
                    Wind(world, player, threats, future) * Tuning.TickSeconds, Tuning.PlayerRadius,
                    geometry.Bodies, geometry.Count, null)
                : point;
            // The vent pull is applied first, and its result feeds the tornado pull.
            points[i] = tornado.Apply(world, vent.Apply(world, point, future), future);
            if (!chaser.IsEmpty) chaser[i] = tornado.At;
        }
    }
}
