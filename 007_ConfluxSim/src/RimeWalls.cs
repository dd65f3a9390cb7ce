using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The Lich's chevron walls: their solids for collision, where they are raised ahead of each
/// living player, the nudge that moves a player out of them, and their burst.
/// </summary>
public static class RimeWalls
{
    private const int WallRaisedMoment = (int)LichMoment.WallsRaised;

    private const int WallBlastMoment = (int)LichMoment.WallsBurst;

    /// <summary>
    /// One cache per thread, so worlds stepped on different threads do not share a buffer.
    /// </summary>
    [ThreadStatic]
    private static Obb[] Cache;

    private static readonly Obb[] NoSolids = [];

    public static IReadOnlyList<Obb> Live(SimWorld world)
    {
        LichState lich = world.Boss?.Lich;
        if (lich == null || lich.Walls.Count == 0)
        {
            return NoSolids;
        }
        Obb[] cached = Cache;
        // Rebuilt only when the count or any centre or axis changed, so unchanged walls return the
        // same array each time.
        if (cached != null && cached.Length == lich.Walls.Count)
        {
            bool same = true;
            for (int i = 0; i < cached.Length && same; i++)
            {
                same = cached[i].Centre == lich.Walls[i].Centre
                       && cached[i].Axis == lich.Walls[i].Axis;
            }
            if (same)
            {
                return cached;
            }
        }
        var solids = new Obb[lich.Walls.Count];
        for (int i = 0; i < solids.Length; i++)
        {
            solids[i] = new Obb(lich.Walls[i].Centre, lich.Walls[i].Axis,
                                Tuning.LichWallLength * SimScalar.Half,
                                Tuning.LichWallThickness * SimScalar.Half);
        }
        // Walls are only ever replaced wholesale, so a returned array is never modified later.
        Cache = solids;
        return solids;
    }

    /// <summary>
    /// The chevron's corner, ahead of the given point along the heading, and its two arms'
    /// directions: the reversed heading turned each way by half the wall angle.
    /// </summary>
    public static void Footprint(Vec2 at, Vec2 heading, out Vec2 corner, out Vec2 armA, out Vec2 armB)
    {
        corner = at + heading * Tuning.LichWallAhead;
        armA = BossGeometry.Rotate(-heading, Tuning.LichWallAngle * SimScalar.Half);
        armB = BossGeometry.Rotate(-heading, -Tuning.LichWallAngle * SimScalar.Half);
    }

    /// <summary>
    /// The way a living player heads, for the wall to point at: movement where meaningful, else
    /// facing, else straight ahead down the room.
    /// </summary>
    private static Vec2 HeadingOf(PlayerState player)
    {
        // FromRaw(4294) is a tiny length threshold that filters out near-zero vectors before
        // normalizing.
        if (player.MoveVelocity.LengthSquared > SimScalar.FromRaw(4294L))
        {
            return player.MoveVelocity.Normalized();
        }
        return player.Facing.LengthSquared > SimScalar.FromRaw(4294L)
            ? player.Facing.Normalized()
            : new Vec2(SimScalar.Zero, SimScalar.One);
    }

    /// <summary>
    /// The raise itself: the last walls clear, every living player gets a chevron ahead of their
    /// own heading, every living player is nudged clear of every wall, then the raise announces
    /// itself and the boss moves on.
    /// </summary>
    internal static void Raise(SimWorld world, BossState s, EnemyState body)
    {
        LichState lich = s.Lich;
        // The previous raise's walls go first, so only this raise's chevrons stand.
        lich.Walls.Clear();
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (player.Alive)
            {
                Footprint(player.Position, HeadingOf(player), out Vec2 corner, out Vec2 armA,
                          out Vec2 armB);
                AddWall(lich, corner, armA);
                AddWall(lich, corner, armB);
            }
        }
        // Solids are built once after every wall is added, so each player is pushed clear of all
        // walls, including other players' walls.
        IReadOnlyList<Obb> solids = Live(world);
        for (int i = 0; i < world.Players.Count; i++)
        {
            if (world.Players[i].Alive)
            {
                world.Players[i].Position = Clear(world.Room, world.Players[i].Position, solids);
            }
        }
        world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, body.Position, WallRaisedMoment));
        BossAi.Enter(world, s, new StateId(AiAttack.RimeWall, AiStage.Fuse));
    }

    /// <summary>
    /// One wall from a footprint: its centre half a wall length out along the arm from the corner,
    /// its axis the arm; frost is laid over its box.
    /// </summary>
    private static void AddWall(LichState lich, Vec2 corner, Vec2 arm)
    {
        Vec2 centre = corner + arm * (Tuning.LichWallLength * SimScalar.Half);
        lich.Walls.Add(new RimeWall { Centre = centre, Axis = arm });
        LichFrost.AddBox(lich, centre, arm, Tuning.LichWallLength, Tuning.LichWallThickness);
    }

    /// <summary>
    /// Where a body is free of every wall: shove it out of each wall it overlaps and back inside
    /// the arena, a few times over; failing that, try points on rings further and further out.
    /// </summary>
    private static Vec2 Clear(RoomShape room, Vec2 at, IReadOnlyList<Obb> solids)
    {
        SimScalar radius = Tuning.PlayerRadius;
        Vec2 position = at;
        // Up to six rounds of shove and push-back, since pushing out of one wall can land the body
        // in another or outside the room.
        for (int i = 0; i < 6; i++)
        {
            for (int j = 0; j < solids.Count; j++)
            {
                if (Geometry.CircleOverlapsObb(position, radius, solids[j], out Vec2 normal))
                {
                    position += normal;
                }
            }
            // A shove that fell outside the arena is put back in.
            position = Collision.PushOutOfWalls(room, position, radius);
            // Inside tests with a radius a thousandth smaller, so a body exactly touching a wall
            // counts as clear.
            if (!Inside(position, radius, solids))
            {
                return position;
            }
        }
        // Sixteen headings 22.5 degrees apart, a quarter unit further out each step.
        for (int step = 1; step <= 40; step++)
        {
            for (int k = 0; k < 16; k++)
            {
                Vec2 candidate = at + BossGeometry.Rotate(new Vec2(SimScalar.One, SimScalar.Zero),
                                                          (SimScalar)k * SimScalar.FromRaw(96636764160L))
                                      * ((SimScalar)step * SimScalar.FromRaw(1073741824L));
                // A candidate is accepted only if push-out against both room and walls barely
                // moves it.
                if (Vec2.Distance(Collision.PushOutOfWalls(room, candidate, radius, solids), candidate)
                    < SimScalar.Thousandth)
                {
                    return candidate;
                }
            }
        }
        // If nothing clears, the last shoved position is used even though it may still overlap.
        return position;
    }

    private static bool Inside(Vec2 position, SimScalar radius, IReadOnlyList<Obb> solids)
    {
        for (int i = 0; i < solids.Count; i++)
        {
            if (Geometry.CircleOverlapsObb(position, radius - SimScalar.Thousandth, solids[i], out _))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The walls' burst: announced once, each wall declares its line of frost, every living player
    /// and effigy inside any wall's blast takes the damage, then the walls clear.
    /// </summary>
    internal static void Burst(SimWorld world, BossState s, EnemyState body)
    {
        LichState lich = s.Lich;
        // The damage scales with the boss's floor and is computed once for every target.
        SimScalar damage = Tuning.LichWallDamage * RunState.BossFloorMultiplier(s.Floor);
        SimScalar span = Tuning.LichWallLength * SimScalar.Half;
        world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, body.Position, WallBlastMoment,
                                damage));
        for (int i = 0; i < lich.Walls.Count; i++)
        {
            RimeWall wall = lich.Walls[i];
            EnemyReactionSystem.Declare(world, EnemyAttackDecl.Segment(body.Id, Element.Frost,
                                                                       wall.Centre - wall.Axis * span,
                                                                       wall.Centre + wall.Axis * span,
                                                                       Tuning.LichWallBlastHalf, damage,
                                                                       true, default));
        }
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (player.Alive && InBlast(lich, player.Position, Tuning.PlayerRadius))
            {
                EnemyReactionSystem.Hit(world, player, damage, body.Id, Element.Frost,
                                        AttackShape.Burst, body.Id, false, default, HitThen.None,
                                        default, default, PartnerSide.Enemy, AiAttack.RimeWall);
            }
        }
        for (int i = 0; i < world.Effigies.Count; i++)
        {
            EffigyState effigy = world.Effigies[i];
            if (effigy.Alive && InBlast(lich, effigy.Position, Tuning.EffigyRadius))
            {
                EnemyReactionSystem.HitEffigy(world, effigy, damage, Element.Frost,
                                              AttackShape.Burst, body.Id, false, default,
                                              PartnerSide.Enemy);
            }
        }
        // Walls are cleared only after players and effigies are tested against them.
        lich.Walls.Clear();
        CatacombAttacks.Strike(world, s, body, AiAttack.RimeWall);
    }

    /// <summary>
    /// Whether a circle touches any wall's blast capsule.
    /// </summary>
    private static bool InBlast(LichState lich, Vec2 at, SimScalar radius)
    {
        SimScalar halfLength = Tuning.LichWallLength * SimScalar.Half;
        Capsule circle = Capsule.Circle(at, radius);
        for (int i = 0; i < lich.Walls.Count; i++)
        {
            RimeWall wall = lich.Walls[i];
            var cut = new Capsule(wall.Centre - wall.Axis * halfLength,
                                    wall.Centre + wall.Axis * halfLength,
                                    Tuning.LichWallBlastHalf);
            if (Geometry.Overlaps(cut, circle, out _))
            {
                return true;
            }
        }
        return false;
    }
}
