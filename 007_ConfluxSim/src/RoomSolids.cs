using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>The solids the room is currently made of: the puzzle's barrels, the library
/// boss's stacks while they stand, or the room's own walls.</summary>
internal static class RoomSolids
{
    private static readonly Obb[] Empty = Array.Empty<Obb>();
    [ThreadStatic] private static Obb[]? _shelves;
    [ThreadStatic] private static Vec2 _seat;
    [ThreadStatic] private static int _mask;

    [ThreadStatic] private static Vec2[]? _points;
    [ThreadStatic] private static SimScalar[]? _distance;
    [ThreadStatic] private static int[]? _next;
    [ThreadStatic] private static bool[]? _visited;
    [ThreadStatic] private static List<Obb>? _withService;
    [ThreadStatic] private static List<Obb>? _barrels;

    /// <summary>The solids the room has right now, with this floor's post-clear service
    /// box added as one more solid when there is one.</summary>
    internal static IReadOnlyList<Obb> Live(SimWorld world)
    {
        // Barrels take precedence over the library stacks, and the stacks over the room's walls,
        // so a room yields only one kind of solid.
        IReadOnlyList<Obb> solids = world.BarrelSpots.Count > 0 ? Barrels(world)
            : world.Boss?.Kind == EnemyKind.LibraryBoss ? Shelves(world) : RimeWalls.Live(world);
        if (world.Run?.PostClearServiceBox is not { } service) return solids;

        // Despite its name this is the box's half extent, so adding it to Min gives the centre and
        // its parts serve as the half length and half width of an axis-aligned box.
        Vec2 center = (service.Max - service.Min) / 2;
        // The list is reused per thread, so the result is only good until the next call on the
        // same thread and must not be held.
        _withService ??= new List<Obb>();
        _withService.Clear();
        for (int index = 0; index < solids.Count; index++) _withService.Add(solids[index]);
        _withService.Add(new Obb(service.Min + center, new Vec2(SimScalar.One, SimScalar.Zero), center.X, center.Y));
        return _withService!;
    }

    /// <summary>Sets down any player the service box has appeared over: the nearest legal
    /// position among the direct push and the four sides of the box, or, when none of them
    /// is clear of every solid, the player spawn pushed clear.</summary>
    internal static void EjectFromService(SimWorld world)
    {
        if (world.Run?.PostClearServiceBox is not { } service) return;
        IReadOnlyList<Obb> solids = Live(world);
        // The reach is the player radius plus a small raw margin, so a candidate set at this
        // distance from a box edge clears the box rather than touching it.
        SimScalar reach = Tuning.PlayerRadius + SimScalar.FromRaw(4_294_967L);
        foreach (PlayerState player in world.Players)
        {
            Vec2 at = player.Position;
            // A player only clipping the box with a zero push has no direction to leave in, and is
            // left where it stands.
            if (!Geometry.CircleOverlapsBox(at, reach, service, out Vec2 push) || push == Vec2.Zero) continue;
            Vec2 best = at;
            SimScalar distance = SimScalar.MaxValue;
            // Keeps whichever legal candidate lies nearest the player's current position, measured
            // by squared distance.
            void Try(Vec2 candidate)
            {
                // The candidate must be fully outside every solid.
                if (Collision.PushOutOfWalls(world.Room, candidate, Tuning.PlayerRadius, solids) != candidate) return;
                SimScalar step = (candidate - at).LengthSquared;
                if (step >= distance) return;
                best = candidate;
                distance = step;
            }
            // The direct push goes first, so it wins whenever it is legal and no farther than a
            // side candidate.
            Try(at + push);
            Try(new Vec2(service.Min.X - reach, at.Y));
            Try(new Vec2(service.Max.X + reach, at.Y));
            Try(new Vec2(at.X, service.Min.Y - reach));
            Try(new Vec2(at.X, service.Max.Y + reach));
            // No legal candidate: fall back to the spawn, pushed clear.
            if (best == at) best = Collision.PushOutOfWalls(world.Room, world.Run.Arena.PlayerSpawn, Tuning.PlayerRadius, solids);
            player.Position = best;
        }
    }

    /// <summary>The puzzle's barrels as solids, or else the library stacks. Empty elsewhere.</summary>
    internal static IReadOnlyList<Obb> EnemySolids(SimWorld world) =>
        world.BarrelSpots.Count > 0 ? Barrels(world) : Shelves(world);

    /// <summary>
    /// The list is reused per thread and is only valid until the next call; unsolid barrels are
    /// left out.
    /// </summary>
    private static IReadOnlyList<Obb> Barrels(SimWorld world)
    {
        _barrels ??= new List<Obb>(12);
        _barrels.Clear();
        foreach (BarrelSpot barrel in world.BarrelSpots)
            if (barrel.Solid) _barrels.Add(Demolition.Body(barrel.Position));
        return _barrels;
    }

    /// <summary>The shelving the library boss has standing right now, as boxes.
    /// Cached per (seat, stacking bitmask) so the hot loop does not
    /// reconstruct the same boxes every simulated frame.</summary>
    internal static IReadOnlyList<Obb> Shelves(SimWorld world)
    {
        BossState? boss = world.Boss;
        if (boss is not { Kind: EnemyKind.LibraryBoss }) return Empty;

        // Each standing rack sets its own bit, so the mask, together with the seat, identifies the
        // shelf set exactly.
        int mask = 0;
        int count = 0;
        for (int rack = 0; rack < 4; rack++)
        {
            if (!BossRules.StackStanding(boss, rack, world.Tick)) continue;
            mask |= 1 << rack;
            count++;
        }
        // With nothing standing the shared empty array is returned and the cache is left alone, so
        // it still matches once the same racks stand again.
        if (count == 0) return Empty;

        // A cache hit returns the same array as before; callers must treat it as read-only, since
        // it is shared across frames.
        if (_shelves is not null && _mask == mask && _seat == boss.Seat) return _shelves;
        var boxes = new Obb[count];
        int next = 0;
        for (int rack = 0; rack < 4; rack++)
            if ((mask & (1 << rack)) != 0) boxes[next++] = HoundRules.RackFootprint(boss.Seat, rack);
        _shelves = boxes;
        _seat = boss.Seat;
        _mask = mask;
        return boxes;
    }

    /// <summary>Where an enemy should head next when the standing shelving lies between it
    /// and its goal: the first step of the shortest path over the shelves' corners, or the
    /// goal itself when the way is clear or no path is found.</summary>
    internal static Vec2 AroundShelves(SimWorld world, Vec2 from, Vec2 goal, SimScalar radius)
    {
        IReadOnlyList<Obb> shelves = Shelves(world);
        if (shelves.Count == 0) return goal;
        // The goal is pushed a little farther from the shelves than the radius, so it sits just
        // clear of their corners.
        goal = Collision.PushOutOfWalls(world.Room, goal, radius + SimScalar.FromRaw(257_698_032L), shelves);
        if (Clear(world.Room, from, goal, radius, shelves)) return goal;

        // Eighteen slots hold from, goal and four corners for each of at most four racks: 2 + 4 ×
        // 4.
        _points ??= new Vec2[18];
        _distance ??= new SimScalar[18];
        _next ??= new int[18];
        _visited ??= new bool[18];
        int points = 2;
        _points![0] = from;
        _points[1] = goal;
        for (int index = 0; index < shelves.Count; index++)
        {
            Obb box = shelves[index];
            // The corners are pushed out by the radius plus a margin, so an enemy standing at a
            // corner does not overlap its box.
            Vec2 alongBox = box.Axis * (box.HalfLength + radius + SimScalar.FromRaw(343_597_376L));
            Vec2 across = box.Across * (box.HalfWidth + radius + SimScalar.FromRaw(343_597_376L));
            _points[points++] = box.Centre + alongBox + across;
            _points[points++] = box.Centre + alongBox - across;
            _points[points++] = box.Centre - alongBox + across;
            _points[points++] = box.Centre - alongBox - across;
        }

        // Reset the search state for the points in use.
        for (int index = 0; index < points; index++)
        {
            _distance![index] = SimScalar.MaxValue;
            _next![index] = -1;
            _visited![index] = false;
        }
        // The search starts from the goal, so each point's next field names the following step
        // towards the goal.
        _distance![1] = SimScalar.Zero;

        // A small visibility-graph Dijkstra; swept and eroded edges make this a planning
        // distance, while actual motion still resolves wall collision each simulation tick.
        for (int _ = 0; _ < points; _++)
        {
            int best = -1;
            for (int index = 0; index < points; index++)
                if (!_visited![index] && (best < 0 || _distance![index] < _distance![best])) best = index;
            if (best < 0 || _distance![best] == SimScalar.MaxValue) break;
            // Once the start is settled its path is final; its next field gives the first waypoint
            // to head for.
            if (best == 0)
                return _next![0] < 0 ? goal : _points![_next[0]];

            _visited![best] = true;
            for (int index = 0; index < points; index++)
            {
                if (_visited![index] || index == best
                    || !Clear(world.Room, _points![index], _points[best], radius, shelves)) continue;
                SimScalar distance = _distance![best] + Vec2.Distance(_points[index], _points[best]);
                if (distance >= _distance![index]) continue;
                _distance![index] = distance;
                _next![index] = best;
            }
        }
        // The start was never reached, so the enemy heads straight for the goal.
        return goal;
    }

    private static bool Clear(RoomShape room, Vec2 from, Vec2 to, SimScalar radius, IReadOnlyList<Obb> shelves)
    {
        // The sweep also counts wall displacement, so an edge running alongside a wall is treated
        // as blocked.
        if (Collision.SweepHitsWall(room, from, to, radius, out _)) return false;
        for (int index = 0; index < shelves.Count; index++)
            if (Geometry.CircleOverlapsObb(from, radius + SimScalar.FromRaw(4_294_967L), shelves[index], out Vec2 away)
                && Vec2.Dot(away, to - from) >= SimScalar.Zero) continue;
            else if (Geometry.SegmentHitsObb(from, to, radius, shelves[index], out _)) return false;
        return true;
    }
}
