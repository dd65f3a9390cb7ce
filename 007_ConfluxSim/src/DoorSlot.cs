using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>A door opening, in the room's local space.</summary>
public readonly struct DoorSlot
{
    /// <summary>The mouth of the opening.</summary>
    public readonly Vec2 Position;

    /// <summary>The direction a player passes through it (away from the room).</summary>
    public readonly Vec2 Facing;

    /// <summary>The wall it is cut into.</summary>
    public readonly WallSide Side;

    /// <summary>True for a flush exit: no recess, no jambs, and a trigger box that reaches past
    /// the threshold. Every bare doorway is flush as well.</summary>
    public readonly bool Flush;

    /// <summary>True when the doorway stands without a frame.</summary>
    public readonly bool Bare;

    public DoorSlot(Vec2 position, Vec2 facing, WallSide side, bool flush = false, bool bare = false)
    {
        Position = position;
        Facing = facing;
        Side = side;
        // A bare doorway is forced flush here, so Flush is true whenever Bare is.
        Flush = flush | bare;
        Bare = bare;
    }

    /// <summary>How far a flush exit's trigger box reaches along its facing; it has no depth on
    /// the other side of the threshold.</summary>
    private static SimScalar FlushZoneDepth => Tuning.DoorZoneFront + Tuning.DoorZoneBack;

    /// <summary>Along the wall, toward the opening's right as the player faces it.</summary>
    private Vec2 Along => new(Facing.Y, -Facing.X);

    /// <summary>The "you have reached the door" box around the threshold, as wide as the aperture.</summary>
    public Box Zone => Flush
        ? Span(Position + Along * Tuning.DoorZoneHalfWidth + Facing * FlushZoneDepth,
               Position - Along * Tuning.DoorZoneHalfWidth)
        : Span(Position + Along * Tuning.DoorZoneHalfWidth + Facing * Tuning.DoorZoneFront,
               Position - Along * Tuning.DoorZoneHalfWidth - Facing * Tuning.DoorZoneBack);

    /// <summary>The cut in the wall itself.</summary>
    public Box Recess => Span(
        Position + Along * Tuning.DoorRecessHalfWidth,
        Position - Along * Tuning.DoorRecessHalfWidth - Facing * Tuning.DoorRecessDepth);

    /// <summary>The thickness of the masonry around the recess.</summary>
    private static readonly SimScalar RecessWall = SimScalar.One;

    /// <summary>The recess with its surrounding masonry; a single point for a flush exit.</summary>
    public Box RecessFootprint => Flush
        ? Span(Position, Position)
        : Span(
            Position + Along * (Tuning.DoorRecessHalfWidth + RecessWall),
            Position - Along * (Tuning.DoorRecessHalfWidth + RecessWall) - Facing * (Tuning.DoorRecessDepth + RecessWall));

    /// <summary>How far <see cref="BoundGap"/> reaches along the facing past the threshold.</summary>
    private static readonly SimScalar BoundGapFront = SimScalar.FromRaw(4L << 32);

    /// <summary>The gap the opening leaves in the room's bound: as wide as the recess, reaching
    /// <see cref="BoundGapFront"/> past the threshold and through the masonry behind the recess.</summary>
    public Box BoundGap => Span(
        Position + Along * Tuning.DoorRecessHalfWidth + Facing * BoundGapFront,
        Position - Along * Tuning.DoorRecessHalfWidth - Facing * (Tuning.DoorRecessDepth + RecessWall));

    /// <summary>The recess, extended <paramref name="front"/> along the facing past the threshold.</summary>
    public Box SealBox(SimScalar front) => Span(
        Position + Along * Tuning.DoorRecessHalfWidth + Facing * front,
        Position - Along * Tuning.DoorRecessHalfWidth - Facing * Tuning.DoorRecessDepth);

    /// <summary>The masonry around the cut: two jamb blocks and one head across the recess.
    /// A flush exit has none.</summary>
    public void RecessWalls(List<Box> into)
    {
        // Flush exits carry no masonry, so nothing is added to the list.
        if (Flush) return;
        SimScalar halfWidth = Tuning.DoorRecessHalfWidth, depth = Tuning.DoorRecessDepth;
        // Mirrors the jamb across the opening: -1 builds the left jamb, +1 the right, each from
        // the recess edge out by RecessWall and back through the masonry.
        foreach (SimScalar side in new[] { -SimScalar.One, SimScalar.One })
        {
            into.Add(Span(Position + Along * (halfWidth * side),
                Position + Along * ((halfWidth + RecessWall) * side) - Facing * (depth + RecessWall)));
        }
        // The head block spans both jambs' outer edges and sits behind the recess, one RecessWall
        // thick.
        into.Add(Span(Position + Along * (halfWidth + RecessWall) - Facing * depth,
            Position - Along * (halfWidth + RecessWall) - Facing * (depth + RecessWall)));
    }

    /// <summary>A brazier either side of the threshold.</summary>
    public Box BrazierLeft => Brazier(-SimScalar.One);

    public Box BrazierRight => Brazier(SimScalar.One);

    /// <summary>
    /// Centred DoorBrazierSide to one side of the mouth and half its own size out along the facing,
    /// so its inner edge sits on the threshold.
    /// </summary>
    private Box Brazier(SimScalar side)
    {
        return Box.FromCentre(
            Position + Along * (side * Tuning.DoorBrazierSide) + Facing * (Tuning.DoorBrazierSize * SimScalar.Half),
            new Vec2(Tuning.DoorBrazierSize, Tuning.DoorBrazierSize));
    }

    /// <summary>
    /// Orders the two corners per axis, so callers may pass them in any order whatever the facing's
    /// sign.
    /// </summary>
    private static Box Span(Vec2 a, Vec2 b) => new(new Vec2(SimMath.Min(a.X, b.X), SimMath.Min(a.Y, b.Y)), new Vec2(SimMath.Max(a.X, b.X), SimMath.Max(a.Y, b.Y)));
}
