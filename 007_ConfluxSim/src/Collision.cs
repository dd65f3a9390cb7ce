namespace Conflux.Sim;

using System.Collections.Generic;

/// <summary>
/// Circle vs the room shell and vs other bodies. Movement sweeps are subdivided so a
/// dash or a large FrameMove can never tunnel a wall or body.
/// </summary>
internal static class Collision
{
    /// <summary>
    /// Tolerance for body overlap in Fits and Overlaps. Overlaps smaller than this still count as a
    /// fit.
    /// </summary>
    private static readonly SimScalar BodySlack = SimScalar.FromRaw(2147483L);

    /// <summary>
    /// Tolerance in FirstWallEntry. It lets a slightly negative entry (a body that starts just
    /// inside a padded box) count, and it drops grazing zero-width contacts.
    /// </summary>
    private static readonly SimScalar WallSlack = SimScalar.FromRaw(429496L);

    /// <summary>
    /// Moves a circle by <paramref name="delta"/> in sub-radius steps, pushing it out of
    /// walls, solids and the round bound after each step.
    /// </summary>
    internal static Vec2 MoveCircle(RoomShape room, Vec2 from, Vec2 delta,
        SimScalar radius, IReadOnlyList<Obb>? solids = null)
    {
        // Subdivide so no single step exceeds roughly half the radius.
        int steps = SimMath.Max(1, (int)SimMath.Ceiling(delta.Length / (radius * SimScalar.Half)));
        // steps is at least 1, so a zero delta still runs one wall push, and this can move a body
        // that starts embedded.
        Vec2 step = delta / SimScalar.FromInt(steps);

        Vec2 position = from;

        for (int i = 0; i < steps; i++)
        {
            position += step;
            // The push runs after every sub-step, so a step can never carry the circle far enough
            // past a thin wall to be pushed out on the far side.
            position = PushOutOfWalls(room, position, radius, solids);
        }

        return position;
    }

    /// <summary>
    /// As <see cref="MoveCircle"/> but, after each wall push, also pushes out of every other
    /// body. A step that cannot be made to fit stops the move at the last fitting position.
    /// </summary>
    internal static Vec2 MoveCircleAmong(RoomShape room, Vec2 from, Vec2 delta,
        SimScalar radius, Body[] bodies, int count, IReadOnlyList<Obb>? solids = null)
    {
        // With no bodies this is exactly MoveCircle.
        if (count <= 0)
        {
            return MoveCircle(room, from, delta, radius, solids);
        }

        int steps = SimMath.Max(1, (int)SimMath.Ceiling(delta.Length / (radius * SimScalar.Half)));
        Vec2 step = delta / SimScalar.FromInt(steps);

        Vec2 position = from;
        // last is the most recent position that was accepted. A failed step falls back to it, so
        // the move stops short instead of ending inside something.
        Vec2 last = from;

        for (int i = 0; i < steps; i++)
        {
            position += step;
            position = PushOutOfWalls(room, position, radius, solids);

            // Alternate body and wall pushes, at most four times.
            bool pushed = false;
            // Body and wall pushes can undo each other, so they are alternated at most four times.
            // Any overlap still left is judged by Fits.
            for (int joint = 0; joint < 4 && PushOutOfBodies(ref position, from, radius, bodies, count); joint++)
            {
                pushed = true;
                position = PushOutOfWalls(room, position, radius, solids);
            }

            // Fits is checked only when a body push happened. Steps with walls alone are accepted
            // as pushed.
            if (pushed && !Fits(room, position, from, radius, bodies, count, solids))
            {
                return last;
            }

            last = position;
        }

        return last;
    }

    /// <summary>
    /// Pushes the position out of every body it overlaps, never requiring more clearance than
    /// the move started with. True if it moved.
    /// </summary>
    private static bool PushOutOfBodies(ref Vec2 position, Vec2 from, SimScalar radius,
        Body[] bodies, int count)
    {
        // Bodies are processed in index order against the running position, so a later push can
        // move the circle back into an earlier body. The callers repeat this to settle.
        bool pushed = false;

        for (int i = 0; i < count; i++)
        {
            Vec2 normal = position - bodies[i].Position;
            // A cheap per-axis box reject before the square-root distance. The margin makes it
            // slightly looser than the real contact distance.
            SimScalar range = radius + bodies[i].Radius + SimScalar.FromRaw(0x10000);
            if (normal.X > range || normal.X < -range || normal.Y > range || normal.Y < -range)
            {
                continue;
            }

            // An embedded body has no meaningful normal, so prefer departure from the dash
            // start. Exact opposite points fall back deterministically to X instead of staying put.
            SimScalar required = SimMath.Min(
                radius + bodies[i].Radius,
                Vec2.Distance(from, bodies[i].Position));
            SimScalar distance = normal.Length;
            if (distance >= required)
            {
                continue;
            }

            // A near-zero distance gives no usable normal, so the direction away from the start is
            // used instead. If the start is also on the body's centre, the fallback below uses +X.
            Vec2 direction = distance > SimScalar.FromRaw(4294)
                ? normal / distance
                : (from - bodies[i].Position).Normalized();
            if (direction.LengthSquared <= SimScalar.Zero)
            {
                direction = new Vec2(SimScalar.One, SimScalar.Zero);
            }

            // The circle is placed exactly at the required distance along the direction, not
            // nudged by the overlap.
            position = bodies[i].Position + direction * required;
            pushed = true;
        }

        return pushed;
    }

    private static bool Fits(RoomShape room, Vec2 position, Vec2 from,
        SimScalar radius, Body[] bodies, int count, IReadOnlyList<Obb>? solids)
    {
        // A position the walls would still push noticeably is not a fit.
        if (Vec2.Distance(PushOutOfWalls(room, position, radius, solids), position) > SimScalar.FromRaw(4294967L))
        {
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            Vec2 normal = position - bodies[i].Position;
            SimScalar range = radius + bodies[i].Radius + SimScalar.FromRaw(0x10000);
            if (normal.X > range || normal.X < -range || normal.Y > range || normal.Y < -range)
            {
                continue;
            }

            // The same capped clearance as PushOutOfBodies, with BodySlack allowed, so a position
            // that was just pushed passes despite rounding.
            SimScalar required = SimMath.Min(
                radius + bodies[i].Radius,
                Vec2.Distance(from, bodies[i].Position));
            if (normal.Length < required - BodySlack)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>True if the circle overlaps any body by more than <see cref="BodySlack"/>.</summary>
    internal static bool Overlaps(Vec2 position, SimScalar radius, Body[] bodies, int count)
    {
        for (int i = 0; i < count; i++)
        {
            Vec2 normal = position - bodies[i].Position;
            SimScalar range = radius + bodies[i].Radius + SimScalar.FromRaw(0x10000);
            if (normal.X <= range && normal.X >= -range && normal.Y <= range && normal.Y >= -range
                && Vec2.Distance(position, bodies[i].Position) < radius + bodies[i].Radius - BodySlack)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Alternately pushes out of bodies and walls until no body pushes, at most six passes.
    /// <paramref name="fallback"/> is the direction used for a body at the exact same spot.
    /// </summary>
    internal static Vec2 PushOutOfBodiesAndWalls(RoomShape room, Vec2 position, SimScalar radius,
        Body[] bodies, int count, Vec2 fallback, IReadOnlyList<Obb>? solids = null)
    {
        // At most six passes, so the returned position can still overlap a body when they are
        // packed tightly. A pass ends with a wall push, so walls always win over bodies.
        for (int pass = 0; pass < 6; pass++)
        {
            bool bodyPushed = false;
            for (int i = 0; i < count; i++)
            {
                Vec2 normal = position - bodies[i].Position;
                // Unlike MoveCircleAmong, there is no cap by start distance: full contact
                // clearance is demanded from every body.
                SimScalar required = radius + bodies[i].Radius;
                SimScalar distance = normal.Length;
                if (distance >= required)
                {
                    continue;
                }
                // A caller-supplied fallback replaces the normal when the centres coincide. If
                // fallback is zero, the body is moved onto the other body's centre.
                Vec2 direction = distance > SimScalar.FromRaw(4294) ? normal / distance : fallback;
                position = bodies[i].Position + direction * required;
                bodyPushed = true;
            }

            position = PushOutOfWalls(room, position, radius, solids);
            if (!bodyPushed)
            {
                break;
            }
        }

        return position;
    }

    internal static Vec2 PushOutOfWalls(RoomShape room, Vec2 position, SimScalar radius,
        IReadOnlyList<Obb>? solids = null)
    {
        // A single pass in wall order, so pushes from overlapping or corner walls are not settled
        // again. The bound clamp at the end runs last and always applies.
        for (int pass = 0; pass < room.Walls.Count; pass++)
        {
            if (Geometry.CircleOverlapsBox(position, radius, room.Walls[pass], out Vec2 push))
            {
                position += push;
            }
        }

        if (solids is not null)
        {
            for (int pass = 0; pass < solids.Count; pass++)
            {
                if (Geometry.CircleOverlapsObb(position, radius, solids[pass], out Vec2 push))
                {
                    position += push;
                }
            }
        }

        return room.PushInsideBound(position, radius);
    }

    /// <summary>
    /// True if a disc of <paramref name="radius"/> swept from <paramref name="from"/> to
    /// <paramref name="to"/> passes any wall box, an OBB solid, or the round arena's edge —
    /// and where it stopped. Sampled at the same sub-radius spacing <see cref="MoveCircle"/>
    /// moves in. Sight lines are segments, not circles, and stay on <see cref="LineOfSight"/>.
    /// <para>
    /// <paramref name="leaveWallsItStartsIn"/> lets a body that already overlaps a wall or solid
    /// at <c>from</c> move out of it or along it; moving further into it is still a hit.
    /// </para>
    /// </summary>
    internal static bool SweepHitsWall(RoomShape room, Vec2 from, Vec2 to, SimScalar radius, out Vec2 stop, bool leaveWallsItStartsIn = false, IReadOnlyList<Obb>? solids = null)
    {
        // Earliest solid hit as a fraction of the sweep; above one means none.
        SimScalar first = SimScalar.Two;
        if (solids is not null)
        {
            for (int i = 0; i < solids.Count; i++)
            {
                // Only solids that already overlap at from get the leaving exemption. Moving into
                // them is still tested below.
                if (leaveWallsItStartsIn && Geometry.CircleOverlapsObb(from, radius, solids[i], out Vec2 push))
                {
                    Vec2 normal = push.Normalized();
                    if (normal == Vec2.Zero)
                    {
                        // Exact centre contact has no distance normal; use the nearest face
                        // in the solid's own frame.
                        var fixture = solids[i];
                        Vec2 relative = from - fixture.Centre;
                        Vec2 local = new(Vec2.Dot(relative, fixture.Axis), Vec2.Dot(relative, fixture.Across));
                        Vec2 localNormal = ContactNormal(local, new Box(
                            new Vec2(-fixture.HalfLength, -fixture.HalfWidth),
                            new Vec2(fixture.HalfLength, fixture.HalfWidth)));
                        normal = fixture.Axis * localNormal.X + fixture.Across * localNormal.Y;
                    }
                    // Moving out of or along a solid the body starts in is not a hit; moving
                    // further in still scans.
                    if (Vec2.Dot(normal, to - from) >= SimScalar.Zero)
                    {
                        continue;
                    }
                }
                if (Geometry.SegmentHitsObb(from, to, radius, solids[i], out SimScalar fraction) && fraction < first)
                {
                    first = fraction;
                }
            }
        }

        // The same step count as MoveCircle, so a sweep samples at the positions a move would
        // visit.
        int steps = SimMath.Max(1, (int)SimMath.Ceiling(Vec2.Distance(from, to) / (radius * SimScalar.Half)));
        Vec2 step = to - from;
        SimScalar overlap = SimMath.Abs(radius) + SimScalar.FromRaw(0x10000);

        for (int i = 1; i <= steps; i++)
        {
            var point = from + step * ((SimScalar)i / (SimScalar)steps);
            // A solid hit lying before this sample is reported at its exact fraction, ahead of any
            // wall found at this sample.
            if (first <= (SimScalar)i / (SimScalar)steps)
            {
                stop = from + step * first;
                return true;
            }
            // An axis-aligned box check around the sample skips distant walls before the exact
            // overlap test.
            SimScalar left = point.X - overlap, right = point.X + overlap;
            SimScalar bottom = point.Y - overlap, top = point.Y + overlap;
            for (int wall = 0; wall < room.Walls.Count; wall++)
            {
                var box = room.Walls[wall];
                if (right < box.Min.X || left > box.Max.X
                    || top < box.Min.Y || bottom > box.Max.Y
                        || !Geometry.CircleOverlapsBox(point, radius, box, out _))
                {
                    continue;
                }

                // Without the flag, or when the wall is not overlapped at from, any overlap at a
                // sample stops the sweep at that sample and not at the exact contact.
                if (!leaveWallsItStartsIn || !Geometry.CircleOverlapsBox(from, radius, box, out Vec2 inward))
                {
                    stop = point;
                    return true;
                }

                // An exact centre contact has no distance normal; take the nearest face instead.
                // Moving out of or along a start-contact wall is allowed, moving in is blocked.
                Vec2 normal = inward.Normalized();
                if (normal == Vec2.Zero)
                {
                    normal = ContactNormal(from, box);
                }
                if (Vec2.Dot(normal, step) >= SimScalar.Zero)
                {
                    continue;
                }

                stop = point;
                return true;
            }

            // The round arena's edge is a wall too: a blink cannot clip through it on its
            // way past a box.
            if (room.BodyBeyondBound(point, radius))
            {
                if (leaveWallsItStartsIn && room.BodyBeyondBound(from, radius))
                {
                    // A body that starts outside may move back in or along the edge.
                    if (Vec2.Dot(from - room.Bound!.Value.Centre, step) <= SimScalar.Zero)
                    {
                        continue;
                    }
                }
                stop = point;
                return true;
            }
        }

        stop = to;
        return false;
    }

    // Outward normal of the box at the given point.
    private static Vec2 ContactNormal(Vec2 centre, in Box box)
    {
        Vec2 push = centre - new Vec2(
            SimMath.Clamp(centre.X, box.Min.X, box.Max.X),
            SimMath.Clamp(centre.Y, box.Min.Y, box.Max.Y));
        // The Chebyshev magnitude is used only to test whether the point lies outside the box. The
        // result is normalised afterwards.
        SimScalar distance = SimMath.Max(SimMath.Abs(push.X), SimMath.Abs(push.Y));
        if (distance > SimScalar.Zero)
        {
            // Outside the box: point away from it.
            return (push / distance).Normalized();
        }

        // Inside the box: the nearest face, left/right first on a tie.
        SimScalar left = centre.X - box.Min.X;
        SimScalar right = box.Max.X - centre.X;
        SimScalar bottom = centre.Y - box.Min.Y;
        SimScalar top = box.Max.Y - centre.Y;
        // Ties resolve in the order left, right, bottom, top. This is deterministic, so a point
        // exactly at a box centre gets -X.
        SimScalar least = SimMath.Min(SimMath.Min(left, right), SimMath.Min(bottom, top));
        return least == left ? new Vec2(-SimScalar.One, SimScalar.Zero)
            : least == right ? new Vec2(SimScalar.One, SimScalar.Zero)
            : least == bottom ? new Vec2(SimScalar.Zero, -SimScalar.One)
            : new Vec2(SimScalar.Zero, SimScalar.One);
    }

    /// <summary>
    /// The parameter (0..1 of <paramref name="delta"/>) at which a disc of <paramref name="radius"/>
    /// first enters a wall box, found by slab tests. <paramref name="flipX"/>/<paramref name="flipY"/>
    /// report which slab the entry closes, so a bounce mirrors only that axis. A box the body
    /// already touches within its own radius is tested unpadded. False when there is no entry
    /// within the span; <paramref name="outerOnly"/> excludes the room's interior walls.
    /// </summary>
    internal static bool FirstWallEntry(RoomShape room, Vec2 from, Vec2 delta,
        out SimScalar t, out bool flipX, out bool flipY,
        SimScalar radius = default, bool outerOnly = false)
    {
        t = SimScalar.MaxValue;
        flipX = flipY = false;
        SimScalar length = delta.Length;
        if (length <= SimScalar.Zero)
        {
            return false;
        }

        // The lower limit passed to IntervalRatio. It lets entries slightly behind from (within
        // WallSlack of the path length) count as current contact.
        SimScalar lower = -SimScalar.One - WallSlack / length;
        // When outerOnly is set, only the first OuterCount walls are tested, so the outer walls
        // must come first in Walls.
        int boxes = outerOnly ? room.OuterCount : room.Walls.Count;
        for (int wall = 0; wall < boxes; wall++)
        {
            var box = room.Walls[wall];
            // A body already within its own radius of a box is not stopped by that contact:
            // the box is tested without padding.
            SimScalar pad = radius;
            if (pad > SimScalar.Zero && from.X > box.Min.X - pad && from.X < box.Max.X + pad
                && from.Y > box.Min.Y - pad && from.Y < box.Max.Y + pad)
            {
                pad = SimScalar.Zero;
            }
            if (Entry(from.X, delta.X, box.Min.X - pad, box.Max.X + pad, lower,
                    out SimScalar xIn, out SimScalar xOut)
                && Entry(from.Y, delta.Y, box.Min.Y - pad, box.Max.Y + pad, lower,
                    out SimScalar yIn, out SimScalar yOut))
            {
                SimScalar enter = SimMath.Max(xIn, yIn);
                SimScalar exit = SimMath.Min(xOut, yOut);
                // A box is skipped when the entry lies past the end of the move, when the slabs do
                // not overlap, when the entry lies too far behind the start, or when the contact
                // is a zero-width touch near the start.
                if (enter > SimScalar.One || enter > exit
                    || -enter * length > WallSlack || (enter == exit && enter * length <= WallSlack))
                {
                    continue;
                }

                bool tie = enter == exit;
                if (enter < SimScalar.Zero)
                {
                    // An entry slightly behind the start is clamped to 0, so the body is stopped
                    // where it is and is not moved backwards.
                    enter = SimScalar.Zero;
                }
                if (enter < t)
                {
                    t = enter;
                    // A corner hit (entry equal to exit) flips both axes. Otherwise the axis with
                    // the later slab entry is flipped, and both are flipped when the entries are
                    // equal.
                    flipX = tie || xIn >= yIn;
                    flipY = tie || yIn >= xIn;
                }
            }
        }

        return t <= SimScalar.One;
    }

    /// <summary>
    /// Where a body inside the round bound first reaches it while moving by <paramref name="delta"/>,
    /// unless that point lies in an opening. <paramref name="inward"/> points back toward the centre.
    /// </summary>
    internal static bool FirstBoundEntry(RoomShape room, Vec2 from, Vec2 delta,
        SimScalar radius, out SimScalar t, out Vec2 inward)
    {
        t = SimScalar.MaxValue;
        inward = Vec2.Zero;
        // A body that starts outside, or a room with no round bound, never reports an entry here.
        if (!room.Bound.HasValue || room.BodyBeyondBound(from, radius))
        {
            return false;
        }

        Circle bound = room.Bound.Value;
        // The circle that the body's centre may reach. A body as wide as the bound or wider has
        // none.
        SimScalar reach = bound.Radius - radius;
        SimScalar length = delta.LengthSquared;
        if (length <= SimScalar.Zero || reach <= SimScalar.Zero)
        {
            return false;
        }

        Vec2 from0 = from - bound.Centre;
        SimScalar half = SimScalar.FromInt(2) * Vec2.Dot(from0, delta);
        SimScalar c = from0.LengthSquared - reach * reach;
        SimScalar discriminant = half * half - SimScalar.FromInt(4) * length * c;
        if (discriminant < SimScalar.Zero)
        {
            return false;
        }

        // The larger quadratic root. Because from lies inside, this is where the centre leaves the
        // reach circle going forward.
        SimScalar root = (-half + SimMath.Sqrt(discriminant)) / (SimScalar.FromInt(2) * length);
        if (root < SimScalar.Zero || root > SimScalar.One)
        {
            return false;
        }
        Vec2 point = from + delta * root;
        // A crossing in an opening is ignored, and the body may pass through.
        if (room.InOpening(point))
        {
            return false;
        }

        t = root;
        Vec2 normal = point - bound.Centre;
        // A centre-point crossing has no inward direction, so a zero vector is returned.
        inward = normal.Length <= SimScalar.FromRaw(4294)
            ? Vec2.Zero : normal * (-SimScalar.One / normal.Length);
        return true;
    }

    /// <summary>
    /// The slab's <i>entry</i> and <i>exit</i> as ratios of the step, ordered so the entry is
    /// always the smaller crossing and the exit the larger, whatever the sign of the step.
    /// </summary>
    private static bool Entry(SimScalar start, SimScalar delta,
        SimScalar min, SimScalar max, SimScalar lower, out SimScalar enter, out SimScalar exit)
    {
        if (delta == SimScalar.Zero)
        {
            // Never crossing: in the slab for the whole tick, or never.
            enter = SimScalar.MinValue;
            exit = SimScalar.MaxValue;
            return start >= min && start <= max;
        }
        // IntervalRatio is given the lower limit and an upper limit of 2, so ratios far outside
        // the step are clamped there.
        SimScalar a = SimMath.IntervalRatio(min - start, delta, lower, SimScalar.FromInt(2));
        SimScalar b = SimMath.IntervalRatio(max - start, delta, lower, SimScalar.FromInt(2));
        // Taking the min and max makes the result independent of the step's sign. For a negative
        // delta the far edge is crossed first.
        enter = SimMath.Min(a, b);
        exit = SimMath.Max(a, b);
        return true;
    }

    /// <summary>
    /// Distance from the segment <paramref name="from"/>→<paramref name="to"/> to the nearest
    /// wall box edge or the round bound's edge, at most <paramref name="cap"/>.
    /// </summary>
    internal static SimScalar Clearance(RoomShape room, Vec2 from, Vec2 to, SimScalar cap)
    {
        SimScalar capSquared = cap * cap;
        SimScalar best = capSquared;

        for (int i = 0; i < room.Walls.Count; i++)
        {
            Box box = room.Walls[i];
            SimScalar xGap = SimMath.Max(SimScalar.Zero,
                SimMath.Max(box.Min.X - SimMath.Max(from.X, to.X),
                    SimMath.Min(from.X, to.X) - box.Max.X));
            SimScalar yGap = SimMath.Max(SimScalar.Zero,
                SimMath.Max(box.Min.Y - SimMath.Max(from.Y, to.Y),
                    SimMath.Min(from.Y, to.Y) - box.Max.Y));
            // A box whose axis gap to the segment's bounding box exceeds the cap, plus a margin,
            // cannot beat the cap, so its edges are skipped.
            if (xGap > cap + SimScalar.FromRaw(42949672L)
                || yGap > cap + SimScalar.FromRaw(42949672L))
            {
                continue;
            }

            var low = box.Min;
            var high = box.Max;
            var edge0 = new Vec2(box.Max.X, box.Min.Y);
            var edge1 = new Vec2(box.Min.X, box.Max.Y);
            best = SimMath.Min(best, Geometry.SegmentDistanceSquared(from, to, low, edge0, out _, out _));
            best = SimMath.Min(best, Geometry.SegmentDistanceSquared(from, to, edge0, high, out _, out _));
            best = SimMath.Min(best, Geometry.SegmentDistanceSquared(from, to, high, edge1, out _, out _));
            best = SimMath.Min(best, Geometry.SegmentDistanceSquared(from, to, edge1, low, out _, out _));
        }
        if (room.Bound.HasValue)
        {
            var bound = room.Bound.Value;
            // The farther endpoint from the centre is used. Since the bound is convex, this gives
            // the least distance to the edge along the whole segment.
            SimScalar radial = SimMath.Max(Vec2.Distance(from, bound.Centre),
                Vec2.Distance(to, bound.Centre));
            SimScalar edge = SimMath.Max(SimScalar.Zero, bound.Radius - radial);
            best = SimMath.Min(best, edge * edge);
        }

        // All comparisons stay squared, and the square root is taken only once here.
        return SimMath.Sqrt(best);
    }

    internal static bool LineOfSight(RoomShape room, Vec2 from, Vec2 to)
    {
        for (int pass = 0; pass < room.Walls.Count; pass++)
        {
            var start = from;
            var end = to;
            if (Geometry.SegmentIntersectsBox(start, end, room.Walls[pass]))
            {
                return false;
            }
        }

        // A straight segment between two points inside a circle stays inside it, so only the
        // endpoints need checking against the bound.
        return !room.OutsideBound(from) && !room.OutsideBound(to);
    }

    internal struct Body
    {
        public Vec2 Position;
        public SimScalar Radius;

        public Body(Vec2 position, SimScalar radius)
        {
            Position = position;
            Radius = radius;
        }
    }
}
