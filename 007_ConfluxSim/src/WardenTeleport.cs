using System.Collections.Generic;

namespace Conflux.Sim;
/// <summary>The Warden's teleport: it sinks at <see cref="Begin"/> with its landing already picked and rises there at
/// <see cref="Land"/>. The Nova dome's anchor is picked here too.</summary>
internal static class WardenTeleport
{
    /// <summary>Landing directions per ring around <c>Rift</c>.</summary>
    private const int Spokes = 8;

    /// <summary>Pick the landing, then enter <c>Stepping</c> for the floor's teleport time and sink the body.</summary>
    internal static void Begin(SimWorld world, WardenState s, EnemyState body)
    {
        // The flag is cleared before anything else so a tick that lands here twice does not start
        // a second teleport.
        s.TeleportDue = false;
        // The landing is fixed while the body sinks, so the rise spot is known in advance and the
        // event below can carry it.
        s.TeleportTo = PickLanding(world, s, body);
        var seconds = WardenRules.TeleportSeconds(s.Floor);
        WardenAi.Enter(world, s, new StateId(AiStage.Teleport), Tuning.Ticks(seconds));
        // Sinking follows Enter so the body is hidden for the whole Stepping window the enter just
        // timed.
        body.SetSunk(true);
        // The 0 in this event marks the sink; Land emits the same event with 1 for the rise.
        world.Emit(new SimEvent(SimEventType.WardenStepped, body.Id, s.TeleportTo, 0, seconds));
    }

    /// <summary>Back to <c>Idle</c>, the body risen at the landing and pushed clear of other bodies, then turned toward the
    /// focus player while he is alive and not standing on it.</summary>
    internal static void Land(SimWorld world, WardenState s, EnemyState body)
    {
        // The -1 duration passes no timed end to Idle.
        WardenAi.Enter(world, s, StateId.Idle, -1);
        body.SetSunk(false);
        // The position is set only after the body is unsunk, so it never reappears at the old
        // spot.
        body.Position = s.TeleportTo;
        // Another body may stand on the landing, which was chosen before the sink, so the boss is
        // pushed clear.
        WardenSystem.PushOut(world, body);
        var player = world.FindPlayer(s.FocusId);
        if (player is not null && player.Alive)
        {
            var toPlayer = player.Position - body.Position;
            // A player standing almost on the landing gives a near-zero vector, and normalizing it
            // would give an unreliable facing, so the old facing is kept.
            if (toPlayer.LengthSquared > SimScalar.FromRaw(42)) s.Facing = toPlayer.Normalized();
        }
        world.Emit(new SimEvent(SimEventType.WardenStepped, body.Id, body.Position, 1, WardenRules.TeleportSeconds(s.Floor)));
    }

    /// <summary>Candidates lie on three rings around <c>Rift</c>, at two, three and four quarters of the landing radius, in
    /// eight directions each. Among the open ones that keep the player clearance and are a real step away from the body, one
    /// is picked at random. Otherwise the open candidate farthest from every player is used, or the rift itself when none
    /// is open.</summary>
    internal static Vec2 PickLanding(SimWorld world, WardenState s, EnemyState body)
    {
        var spokes = new List<Vec2>();
        var fallback = s.Rift;
        // Starts below any real distance, so the first open candidate always becomes the fallback.
        var best = SimScalar.FromRaw(-(1L << 32));
        for (var ring = 2; ring <= 4; ring++)
        {
            for (var k = 0; k < Spokes; k++)
            {
                // Rings 2 to 4 over 4 give half, three quarters and the full landing radius; k *
                // 360 / 8 gives directions 45 degrees apart.
                var candidate = s.Rift + BossGeometry.Rotate(new Vec2(SimScalar.FromInt(1), SimScalar.FromInt(0)), (SimScalar)(k * 360 / Spokes)) * (Tuning.WardenLandingRadius * (SimScalar)ring / (SimScalar)4);
                if (!Open(world, candidate)) continue;
                var nearest = NearestPlayer(world, candidate);
                // The fallback is tracked before the clearance checks so it can still be one that
                // fails them.
                if (nearest > best) { best = nearest; fallback = candidate; }
                if (nearest < Tuning.WardenLandingPlayerClearance) continue;   // too close to a player
                if (Vec2.Distance(candidate, body.Position) < Tuning.WardenLandingMinStep) continue;   // no step onto the standing spot
                spokes.Add(candidate);
            }
        }
        // The pick draws from the world's random source, so every peer that plays the same draws
        // picks the same spot.
        return spokes.Count > 0 ? spokes[(int)(world.Random.NextUInt() % (uint)spokes.Count)] : fallback;
    }

    /// <summary>The Nova dome's anchor: an open cell inside the arena less the safe radius and half a cell around the rift,
    /// at least the dome's clearance away from the boss, and with no wall inside the safe circle around it, picked at
    /// random. Otherwise the open cell farthest from the boss is used, or the rift itself when there is none. Without a
    /// grid, four rings of eight points around the rift stand in for the cells.</summary>
    internal static Vec2 PickDome(SimWorld world, WardenState s, EnemyState body)
    {
        // Either the run or its layout may be null, and then no grid is used.
        var grid = world.Run?.Layout?.Grid;
        var cells = new List<Vec2>();
        if (grid is not null)
        {
            for (var row = 0; row < grid.Rows; row++)
                for (var column = 0; column < grid.Columns; column++)
                    if (grid.IsOpen(column, row)) cells.Add(grid.Centre(column, row));
        }
        else
        {
            for (var ring = 1; ring <= 4; ring++)
                for (var k = 0; k < Spokes; k++)
                    cells.Add(s.Rift + BossGeometry.Rotate(new Vec2(SimScalar.FromInt(1), SimScalar.FromInt(0)), (SimScalar)(k * 360 / Spokes)) * (SimScalar)(3 * ring));
        }
        // The half cell (raw 1 << 31) is taken off as well, so a chosen cell's centre stays far
        // enough inside the arena.
        var safeRadius = Tuning.BossArenaRadius - Tuning.NovaSafeRadius - SimScalar.Half;
        var ordered = new List<Vec2>();
        var fallback = s.Rift;
        var farthest = SimScalar.FromRaw(-(1L << 32));
        for (var i = 0; i < cells.Count; i++)
        {
            var fromBoss = Vec2.Distance(cells[i], body.Position);
            // The farthest cell is tracked before the filters, so the fallback may fail them.
            if (fromBoss > farthest) { farthest = fromBoss; fallback = cells[i]; }
            if (Vec2.Distance(cells[i], s.Rift) > safeRadius || fromBoss < Tuning.NovaDomeBossClearance) continue;
            if (!DomeClear(grid, cells[i])) continue;
            ordered.Add(cells[i]);
        }
        return ordered.Count > 0 ? ordered[(int)(world.Random.NextUInt() % (uint)ordered.Count)] : fallback;
    }

    /// <summary>False when a wall cell's centre lies within the safe radius of <paramref name="at"/>. With no grid every
    /// point is clear.</summary>
    private static bool DomeClear(RoomGrid? grid, Vec2 at)
    {
        if (grid is null) return true;
        var farRow = grid.RowOf(at.Y + Tuning.NovaSafeRadius);
        for (var row = grid.RowOf(at.Y - Tuning.NovaSafeRadius); row <= farRow; row++)
        {
            var farColumn = grid.ColumnOf(at.X + Tuning.NovaSafeRadius);
            for (var column = grid.ColumnOf(at.X - Tuning.NovaSafeRadius); column <= farColumn; column++)
                if (Vec2.Distance(grid.Centre(column, row), at) <= Tuning.NovaSafeRadius && !grid.IsOpen(column, row)) return false;
        }
        return true;
    }

    private static bool Open(SimWorld world, Vec2 at)
    {
        var grid = world.Run?.Layout?.Grid;
        // With no grid every point counts as open.
        if (grid is null) return true;
        return grid.IsOpen(grid.ColumnOf(at.X), grid.RowOf(at.Y));
    }

    /// <summary>The distance to the closest living player; 1000 when none is alive.</summary>
    private static SimScalar NearestPlayer(SimWorld world, Vec2 at)
    {
        // 1000 in raw fixed point; with no living player every candidate ties, so the first open
        // one becomes the fallback.
        var best = SimScalar.FromRaw(1000L << 32);
        for (var i = 0; i < world.Players.Count; i++)
            if (world.Players[i].Alive) best = SimMath.Min(best, Vec2.Distance(at, world.Players[i].Position));
        return best;
    }
}
