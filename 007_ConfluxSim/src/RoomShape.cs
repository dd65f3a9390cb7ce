using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The room's physical layout as the sim sees it — immutable once built, shared by every
/// system that asks whether a body fits: wall boxes, an optional circular bound, and the
/// openings cut out of the perimeter that the bound does not apply in.
/// </summary>
/// <remarks>
/// <see cref="OuterCount"/> marks how many of the wall boxes are the arena's own
/// encirclement; any further boxes belong to interior geometry.
/// </remarks>
public sealed class RoomShape
{
    /// <summary>An open room: no walls, no bound, no openings.</summary>
    public static readonly RoomShape Empty = new(Array.Empty<Box>());

    public RoomShape(IReadOnlyList<Box>? walls, Circle? bound = null, IReadOnlyList<Box>? openings = null, int outerCount = -1)
    {
        Walls = walls ?? Array.Empty<Box>();
        Bound = bound;
        Openings = openings ?? Array.Empty<Box>();
        // outerCount may not exceed the walls given; any negative value means all walls are outer.
        if (outerCount > Walls.Count) throw new ArgumentOutOfRangeException(nameof(outerCount));
        OuterCount = outerCount < 0 ? Walls.Count : outerCount;
    }

    public IReadOnlyList<Box> Walls { get; }

    /// <summary>How many of <see cref="Walls"/> are the arena's own encirclement.</summary>
    public int OuterCount { get; }

    /// <summary>The circle bodies are kept inside, if any.</summary>
    public Circle? Bound { get; }

    /// <summary>Doorway cuts in which the bound does not apply.</summary>
    public IReadOnlyList<Box> Openings { get; }

    public bool InOpening(Vec2 point)
    {
        for (int i = 0; i < Openings.Count; i++)
            if (Openings[i].Holds(point)) return true;
        return false;
    }

    public bool OutsideBound(Vec2 point)
    {
        if (!Bound.HasValue) return false;
        Circle bound = Bound.Value;
        // Points inside an opening are never outside the bound.
        return (point - bound.Centre).LengthSquared > bound.Radius * bound.Radius && !InOpening(point);
    }

    /// <summary>Whether a body of <paramref name="radius"/> at <paramref name="point"/> reaches
    /// beyond the bound outside every opening.</summary>
    public bool BodyBeyondBound(Vec2 point, SimScalar radius)
    {
        if (!Bound.HasValue) return false;
        Circle bound = Bound.Value;
        SimScalar reach = bound.Radius - radius;
        // When the body is as wide as the bound or wider, reach is not positive and the body is
        // never reported beyond it.
        if (reach > SimScalar.Zero && (point - bound.Centre).LengthSquared > reach * reach)
            return !InOpening(point);
        return false;
    }

    /// <summary>Moves a body that reaches beyond the bound back onto its inner edge.</summary>
    public Vec2 PushInsideBound(Vec2 point, SimScalar radius)
    {
        if (!BodyBeyondBound(point, radius)) return point;
        Circle bound = Bound.Value;
        Vec2 offset = point - bound.Centre;
        // Scales the offset to length Radius - radius; offset is non-zero here, since
        // BodyBeyondBound needed it longer than a positive reach.
        return bound.Centre + offset * ((bound.Radius - radius) / offset.Length);
    }
}
