/*
 * Launches a shield wave: an arc of capsule segments that travels forward from an enemy's attack
 * origin. Release first lands the enemy's immediate swing on players and the target effigy. Unless
 * Preview finds the arc blocked at the origin, Release then queues a delivery whose position moves
 * linearly from Origin to Point between ReleaseTick and ArrivalTick. Step advances the delivery
 * each tick and ends it early on wall or dome contact. Each player and the effigy is hit at most
 * once through HitMask: player bits are set by list index and bit 4 is the effigy. The static Arc
 * table is built once and shared by ArcPoint, Preview, Shape and Step.
 */
using System.Collections.Generic;

namespace Conflux.Sim;

public static class ShieldWaveSystem
{
    public static readonly SimScalar Reach = (SimScalar)4;
    public static readonly SimScalar Radius = EnemyCatalog.Get(EnemyKind.Shielder).Radius + Tuning.SwingReach;
    public static readonly SimScalar HalfWidth = Radius * Tuning.SwingHalfArcSin;
    public static readonly SimScalar Thickness = SimScalar.FromRaw(773094113L);
    public const int FlightTicks = 16;
    public const int ArcSegments = 32;
    static readonly Vec2[] Arc = BuildArc();
    internal static void Release(SimWorld world, EnemyState enemy)
    {
        Preview(world, enemy, out Vec2 origin, out Vec2 end);
        // Flight time scales with the distance Preview allows, against a full Reach taking
        // FlightTicks. With Reach 4 and a distance of 2, 2/4×16 = 8 ticks. The result is ceiled
        // and held at a minimum of 1, so Position never divides by zero.
        int arrival = SimMath.Max(1, (int)SimMath.Ceiling(Vec2.Distance(origin, end) / Reach * (SimScalar)FlightTicks));
        EnemyDeliveryState delivery = new()
        {
            Id = world.NextId(), OwnerId = enemy.Id, TargetId = world.FindEffigy(enemy.AttackTargetId)?.Id ?? 0,
            Kind = EnemyDeliveryKind.ShieldWave, Origin = origin, Point = end, ReleaseTick = world.Tick,
            ArrivalTick = world.Tick + arrival, Element = enemy.ElementalAffinity,
            Amount = enemy.AttackDamage * enemy.AttackMultiplier
        };
        Capsule shape = EnemyAttacks.Shape(enemy, world.Tick);
        // The immediate swing is declared with the enemy's attack capsule, not the arc, before any
        // hit is resolved.
        EnemyReactionSystem.Declare(world, EnemyAttackDecl.Segment(delivery.Id, delivery.Element, shape.A, shape.B, shape.Radius, delivery.Amount));
        for (int index = 0; index < world.Players.Count; index++)
        {
            PlayerState player = world.Players[index];
            // Bits set here carry into Step, so a player struck by the swing is not struck again
            // by the travelling wave.
            if (player.Alive && EnemyAttacks.Hits(enemy, world.Tick, player.Position, Tuning.PlayerRadius)) { delivery.HitMask |= 1 << index; EnemyReactionSystem.Hit(world, player, delivery.Amount, enemy.Id, delivery.Element, AttackShape.Burst, delivery.Id, false, default, HitThen.None, default, default, PartnerSide.Enemy, AiAttack.None); }
        }
        Demolition.EnemyAttack(world, enemy);
        EffigyState? target = world.FindEffigy(delivery.TargetId);
        if (target is not null && target.Alive && EnemyAttacks.Hits(enemy, world.Tick, target.Position, Tuning.EffigyRadius)) { delivery.HitMask |= 1 << 4; EnemyReactionSystem.HitEffigy(world, target, delivery.Amount, delivery.Element, AttackShape.Burst, delivery.Id, false, default, PartnerSide.Enemy); }
        // When Preview blocked the arc at the origin, end equals origin. The swing above has
        // already landed, but no travelling wave is queued and no release event is emitted.
        if (origin == end)
            return;
        world.EnemyDeliveries.Add(delivery);
        world.Emit(new SimEvent(SimEventType.EnemyDeliveryReleased, delivery.Id, delivery.Origin, element: delivery.Element));
    }
    /// <summary>
    /// Linear interpolation with elapsed ticks clamped to the flight span. With release 100,
    /// arrival 108 and tick 104 it returns the midpoint. Ticks before release give Origin, and
    /// ticks after arrival give Point.
    /// </summary>
    public static Vec2 Position(EnemyDeliveryState d, int tick) => d.Origin + (d.Point - d.Origin) * ((SimScalar)SimMath.Clamp(tick - d.ReleaseTick, 0, d.ArrivalTick - d.ReleaseTick) / (SimScalar)(d.ArrivalTick - d.ReleaseTick));
    static Vec2[] BuildArc()
    {
        // There are ArcSegments + 1 points, so consecutive pairs form exactly ArcSegments
        // capsules.
        Vec2[] points = new Vec2[ArcSegments + 1];
        for (int i = 0; i <= ArcSegments; i++)
            points[i] = BossGeometry.Rotate(new Vec2(SimScalar.Zero, SimScalar.One), -Tuning.ShieldHalfArc + (SimScalar)2 * Tuning.ShieldHalfArc * (SimScalar)i / (SimScalar)ArcSegments) * Radius;
        return points;
    }
    /// <summary>
    /// Maps the local arc into world space: local Y goes along forward and local X along
    /// (forward.Y, -forward.X), a perpendicular of forward, so the arc bulges ahead of centre.
    /// </summary>
    public static Vec2 ArcPoint(Vec2 centre, Vec2 forward, int index) => centre + forward * Arc[index].Y + new Vec2(forward.Y, -forward.X) * Arc[index].X;
    public static void Preview(SimWorld world, EnemyState enemy, out Vec2 origin, out Vec2 end)
    {
        // The wave's end is limited by the nearest obstruction in front of any arc point, not only
        // the centre line.
        Vec2 forward = enemy.AttackDirection.Normalized();
        origin = enemy.AttackOrigin;
        SimScalar travel = Reach;
        IReadOnlyList<Obb> solids = RoomSolids.EnemySolids(world);
        for (int i = 0; i <= ArcSegments; i++)
        {
            Vec2 edge = ArcPoint(origin, forward, i);
            // A wall between the origin and any arc point blocks the whole wave; end = origin
            // tells Release not to queue it.
            if (Collision.SweepHitsWall(world.Room, origin, edge, Thickness, out _, false, solids)) { end = origin; return; }
            // travel only shrinks, so each later sweep is already limited to the shortest clear
            // distance found so far.
            if (Collision.SweepHitsWall(world.Room, edge, edge + forward * travel, Thickness, out Vec2 hit, false, solids)) travel = SimMath.Min(travel, Vec2.Distance(edge, hit));
        }
        end = origin + forward * travel;
    }
    /// <summary>
    /// The capsule radius grows by depth so the segment also covers ground swept since the previous
    /// tick.
    /// </summary>
    public static Capsule ArcSegment(Vec2 centre, Vec2 forward, SimScalar depth, int segment) => new(ArcPoint(centre, forward, segment), ArcPoint(centre, forward, segment + 1), Thickness + depth);
    public static Capsule Shape(EnemyDeliveryState d, int tick, int segment)
    {
        Vec2 direction = (d.Point - d.Origin).Normalized();
        Vec2 previous = Position(d, tick - 1);
        Vec2 current = Position(d, tick);
        // Centres the arc between last tick's and this tick's positions and pads the radius by
        // half the step. A step of 0.5 gives radius Thickness + 0.25, which covers the whole swept
        // band and stops fast waves from skipping targets.
        return ArcSegment((previous + current) / (SimScalar)2, direction, Vec2.Distance(previous, current) / (SimScalar)2, segment);
    }
    public static bool Overlaps(EnemyDeliveryState d, int tick, Vec2 point, SimScalar radius)
    {
        // Checks the ArcSegments capsules built from points i and i+1.
        for (int i = 0; i < ArcSegments; i++) if (Geometry.Overlaps(Capsule.Circle(point, radius), Shape(d, tick, i), out _)) return true;
        return false;
    }
    internal static void Step(SimWorld world, EnemyDeliveryState d)
    {
        Vec2 forward = (d.Point - d.Origin).Normalized(), previous = Position(d, world.Tick - 1), current = Position(d, world.Tick);
        IReadOnlyList<Obb> solids = RoomSolids.EnemySolids(world);
        for (int i = 0; i <= ArcSegments; i++)
        {
            Vec2 a = ArcPoint(previous, forward, i), b = ArcPoint(current, forward, i);
            // Each arc point is swept from the last position to the current one. On entering a
            // dome or hitting a wall, ArrivalTick is pulled to the current tick and the method
            // returns before declaring or hitting anything this tick.
            if (HostileSystem.TryFindDomeEntry(world, a, b, Thickness, out _, out _) || Collision.SweepHitsWall(world.Room, a, b, Thickness, out _, false, solids)) { d.ArrivalTick = world.Tick; return; }
        }
        for (int i = 0; i < ArcSegments; i++) { Capsule shape = Shape(d, world.Tick, i); EnemyReactionSystem.Declare(world, EnemyAttackDecl.Segment(d.Id, d.Element, shape.A, shape.B, shape.Radius, d.Amount)); }
        for (int index = 0; index < world.Players.Count; index++)
        {
            PlayerState player = world.Players[index];
            // HitMask keeps hits to one per player. Line of sight is measured from the wave's
            // Origin, not its current position.
            if ((d.HitMask & (1 << index)) == 0 && player.Alive && Overlaps(d, world.Tick, player.Position, Tuning.PlayerRadius) && Collision.LineOfSight(world.Room, d.Origin, player.Position))
            { d.HitMask |= 1 << index; EnemyReactionSystem.Hit(world, player, d.Amount, d.OwnerId, d.Element, AttackShape.Burst, d.Id, false, default, HitThen.None, default, default, PartnerSide.Enemy, AiAttack.None); }
        }
        EffigyState? target = world.FindEffigy(d.TargetId);
        // Bit 4 marks the effigy hit, matching the bit Release sets for the swing.
        if ((d.HitMask & (1 << 4)) == 0 && target is not null && target.Alive && Overlaps(d, world.Tick, target.Position, Tuning.EffigyRadius) && Collision.LineOfSight(world.Room, d.Origin, target.Position))
        { d.HitMask |= 1 << 4; EnemyReactionSystem.HitEffigy(world, target, d.Amount, d.Element, AttackShape.Burst, d.Id, false, default, PartnerSide.Enemy); }
    }
}
