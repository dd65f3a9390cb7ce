using System;

namespace Conflux.Sim;

// What an enemy's current attack covers, and whether it hits a given body.
public static class EnemyAttacks
{
    // The hitbox an enemy's attack has at the given tick.
    public static Capsule Shape(EnemyState enemy, int tick) => enemy.Attack switch
    {
        AttackKind.Slam => Capsule.Circle(enemy.AttackOrigin, Tuning.SlamRadius),
        AttackKind.Bombard => Capsule.Circle(enemy.AttackPoint, EnemySupportSystem.BlastRadius),
        AttackKind.Spit => new Capsule(enemy.AttackOrigin, enemy.AttackOrigin + enemy.AttackDirection * Tuning.ShotRange, Tuning.ShotRadius),
        AttackKind.Lunge => Line(enemy, Tuning.LungeLength, Tuning.LungeWidth),
        AttackKind.Swing => Capsule.Circle(enemy.AttackOrigin, SwingReach(enemy)),
        AttackKind.Leap => Capsule.Circle(enemy.AttackPoint, Tuning.LeapRadius),
        AttackKind.Charge => new Capsule(enemy.AttackOrigin, enemy.AttackPoint, enemy.Radius),
        _ => Line(enemy, Tuning.LungeLength, Tuning.LungeWidth),
    };

    // How long a charge's direction stays free before it locks, never longer than the current state.
    public static int ChargeLockTicks(EnemyState enemy) =>
        SimMath.Min(Tuning.Ticks(Tuning.ChargeLockTime), enemy.Ai.StateEndTick - enemy.Ai.StateStartTick);

    // Where an attack may have come to rest against a wall: pushed out by wall segments only, and not
    // by props.
    public static Vec2 LandingPoint(RoomShape room, Vec2 point, SimScalar radius)
    {
        // This is capped at four passes, so a point wedged between walls may be returned only
        // partly resolved. It stops early once a pass moves nothing.
        for (var pass = 0; pass < 4; pass++)
        {
            var pushed = Collision.PushOutOfWalls(room, point, radius, null);
            if (pushed == point)
            {
                break;
            }
            point = pushed;
        }
        return point;
    }

    // The melee swing's reach: the weapon's reach plus the body that wields it.
    public static SimScalar SwingReach(EnemyState enemy) => enemy.Radius + Tuning.SwingReach;

    // Whether a swing reaches a hittable centre: inside the radius it is a touch, and beyond it the
    // centre must fall within the half-arc of the facing or near one of its edges.
    public static bool InSwing(EnemyState enemy, Vec2 at, SimScalar radius)
    {
        var origin = enemy.AttackOrigin;
        var facing = enemy.AttackDirection;
        var offset = at - origin;
        var reach = SwingReach(enemy);
        var distance = offset.Length;
        if (distance > reach + radius)
        {
            return false;
        }
        // A centre within its own radius of the origin touches the wielder's position whatever the
        // facing.
        if (distance <= radius)
        {
            return true;
        }
        // Comparing against cos * distance avoids normalising the offset.
        if (Vec2.Dot(offset, facing) >= Tuning.SwingHalfArcCos * distance)
        {
            return true;
        }
        var cos = Tuning.SwingHalfArcCos;
        var sin = Tuning.SwingHalfArcSin;
        // These are the facing rotated by plus and minus the half-arc, giving the two boundary
        // rays of the swing.
        var bentLeft = new Vec2(facing.X * cos - facing.Y * sin, facing.X * sin + facing.Y * cos);
        var bentRight = new Vec2(facing.X * cos + facing.Y * sin, -facing.X * sin + facing.Y * cos);
        // This catches bodies whose centre is outside the arc but whose radius reaches over one of
        // its edges.
        return EdgeDistance(offset, bentLeft, reach) <= radius || EdgeDistance(offset, bentRight, reach) <= radius;
    }

    public static bool Hits(EnemyState enemy, int tick, Vec2 at, SimScalar radius)
    {
        if (enemy.Attack != AttackKind.Swing)
        {
            var body = Capsule.Circle(at, radius);
            return Geometry.Overlaps(in body, Shape(enemy, tick), out _);
        }
        return InSwing(enemy, at, radius);
    }

    private static SimScalar EdgeDistance(Vec2 p, Vec2 u, SimScalar length)
    {
        // Clamping onto [0, reach] makes this the distance to the edge segment rather than to the
        // infinite ray.
        var along = SimMath.Clamp(Vec2.Dot(p, u), SimScalar.Zero, length);
        return (p - u * along).Length;
    }

    public static bool DashHits(EnemyState enemy, SimScalar front, Vec2 at, SimScalar radius)
    {
        var width = SimMath.Min(Tuning.LungeWidth, Tuning.LungeLength) * SimScalar.Half;
        var nearAlong = enemy.Radius + width;
        // farAlong never drops below nearAlong, so a short front gives a point-like strip instead
        // of one pointing backwards.
        var farAlong = SimMath.Max(nearAlong, front - width);
        var strip = new Capsule(
            enemy.AttackOrigin + enemy.AttackDirection * nearAlong,
            enemy.AttackOrigin + enemy.AttackDirection * farAlong,
            width);
        return Geometry.Overlaps(Capsule.Circle(at, radius), strip, out _);
    }

    private static Capsule Line(EnemyState enemy, SimScalar length, SimScalar width)
    {
        // The width is inset from both ends, so the rounded caps stay within the declared length
        // beyond the body.
        var inset = SimMath.Min(width, length) * SimScalar.Half;
        return new Capsule(
            enemy.AttackOrigin + enemy.AttackDirection * (enemy.Radius + inset),
            enemy.AttackOrigin + enemy.AttackDirection * (enemy.Radius + length - inset),
            inset);
    }
}

public sealed class EnemyDeliveryState
{
    public int Id;
    public int OwnerId;
    public int TargetId;
    public EnemyDeliveryKind Kind;
    public Vec2 Origin;
    public Vec2 Point;
    public Element Element = Element.None;
    public SimScalar Amount;
    public int ReleaseTick;
    public int ArrivalTick;
    public int HitMask;
}
