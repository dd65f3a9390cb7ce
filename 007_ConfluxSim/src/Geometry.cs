namespace Conflux.Sim
{
    /// <summary>
    /// Contact tests between the Sim's shapes. Touching counts as overlapping. Where a test gives
    /// a fraction or a distance along a path, it is that of the first contact.
    /// </summary>
    public static class Geometry
    {
        public static Vec2 ClosestPointOnSegment(Vec2 a, Vec2 b, Vec2 point)
        {
            Vec2 along = b - a;
            SimScalar lengthSquared = along.LengthSquared;
            if (lengthSquared.Raw == 0) return a;
            return a + along * SimMath.IntervalRatio(Vec2.Dot(point - a, along), lengthSquared, SimScalar.Zero, SimScalar.One);
        }

        /// <summary>
        /// The squared distance between segments p1-q1 and p2-q2; s and t place the closest points
        /// along each, from 0 at p to 1 at q.
        /// </summary>
        public static SimScalar SegmentDistanceSquared(Vec2 p1, Vec2 q1, Vec2 p2, Vec2 q2, out SimScalar s, out SimScalar t)
        {
            Vec2 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            SimScalar a = d1.LengthSquared, e = d2.LengthSquared, f = Vec2.Dot(d2, r);
            s = SimScalar.Zero;
            t = SimScalar.Zero;
            if (a.Raw == 0)
            {
                if (e.Raw != 0) t = SimMath.IntervalRatio(f, e, SimScalar.Zero, SimScalar.One);
            }
            else
            {
                SimScalar c = Vec2.Dot(d1, r);
                if (e.Raw == 0)
                {
                    s = SimMath.IntervalRatio(-c, a, SimScalar.Zero, SimScalar.One);
                }
                else
                {
                    SimScalar b = Vec2.Dot(d1, d2);
                    SimScalar denominator = a * e - b * b;
                    // Parallel segments have no single closest pair, so s starts at p1.
                    if (denominator.Raw > 0) s = SimMath.IntervalRatio(b * f - c * e, denominator, SimScalar.Zero, SimScalar.One);
                    t = SimMath.SegmentRatio(b * s + f, e);
                    if (t.Raw < 0)
                    {
                        t = SimScalar.Zero;
                        s = SimMath.IntervalRatio(-c, a, SimScalar.Zero, SimScalar.One);
                    }
                    else if (t > SimScalar.One)
                    {
                        t = SimScalar.One;
                        s = SimMath.IntervalRatio(b - c, a, SimScalar.Zero, SimScalar.One);
                    }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).LengthSquared;
        }

        /// <summary>
        /// Do the capsules touch? contact is the point of a's axis nearest to b's.
        /// </summary>
        public static bool Overlaps(in Capsule a, in Capsule b, out Vec2 contact)
        {
            SimScalar distanceSquared = SegmentDistanceSquared(a.A, a.B, b.A, b.B, out SimScalar s, out _);
            contact = a.A + (a.B - a.A) * s;
            SimScalar reach = a.Radius + b.Radius;
            return distanceSquared <= reach * reach;
        }

        /// <summary>
        /// Does the circle touch the box? push moves the centre out to just touching; it is zero
        /// when the centre lies on or inside the box, which leaves no direction to push in.
        /// </summary>
        public static bool CircleOverlapsBox(Vec2 centre, SimScalar radius, in Box box, out Vec2 push)
        {
            Vec2 offset = centre - new Vec2(
                SimMath.Clamp(centre.X, box.Min.X, box.Max.X),
                SimMath.Clamp(centre.Y, box.Min.Y, box.Max.Y));
            push = Vec2.Zero;
            if (offset.LengthSquared > radius * radius) return false;
            if (offset != Vec2.Zero) push = offset.Normalized() * (radius - offset.Length);
            return true;
        }

        /// <summary>As <see cref="CircleOverlapsBox"/>, in the box's own frame.</summary>
        public static bool CircleOverlapsObb(Vec2 centre, SimScalar radius, in Obb box, out Vec2 push)
        {
            Vec2 relative = centre - box.Centre;
            Vec2 across = box.Across;
            bool hit = CircleOverlapsBox(new Vec2(Vec2.Dot(relative, box.Axis), Vec2.Dot(relative, across)), radius,
                new Box(new Vec2(-box.HalfLength, -box.HalfWidth), new Vec2(box.HalfLength, box.HalfWidth)), out Vec2 local);
            push = box.Axis * local.X + across * local.Y;
            return hit;
        }

        public static SimScalar DistanceToBox(in Box box, Vec2 point)
        {
            return (point - new Vec2(
                SimMath.Clamp(point.X, box.Min.X, box.Max.X),
                SimMath.Clamp(point.Y, box.Min.Y, box.Max.Y))).Length;
        }

        /// <summary>Does the segment a-b meet the box, edges included?</summary>
        public static bool SegmentIntersectsBox(Vec2 a, Vec2 b, in Box box)
        {
            return SlabEntry(a, b - a, box.Min, box.Max, out _);
        }

        /// <summary>
        /// Does a circle of radius swept from from to to touch the box? fraction is how far along
        /// the sweep it first touches, 0 when it touches at the start.
        /// </summary>
        public static bool SegmentHitsObb(Vec2 from, Vec2 to, SimScalar radius, in Obb box, out SimScalar fraction)
        {
            Vec2 across = box.Across;
            Vec2 start = from - box.Centre, end = to - box.Centre;
            Vec2 local = new Vec2(Vec2.Dot(start, box.Axis), Vec2.Dot(start, across));
            Vec2 step = new Vec2(Vec2.Dot(end, box.Axis), Vec2.Dot(end, across)) - local;
            return Sweep(local, step, box.HalfLength, box.HalfWidth, radius, out fraction);
        }

        /// <summary>
        /// Does the ray from from along the unit direction meet, within length, the capsule's axis
        /// widened to radius (which stands for the capsule's own radius)? distance is how far along
        /// the ray, 0 when from already lies within.
        /// </summary>
        public static bool RayEntersCapsule(Vec2 from, Vec2 direction, SimScalar length, in Capsule capsule, SimScalar radius, out SimScalar distance)
        {
            Vec2 axis = (capsule.B - capsule.A).Normalized();
            if (axis == Vec2.Zero) axis = new Vec2(SimScalar.One, SimScalar.Zero);
            Vec2 across = axis.Perpendicular;
            Vec2 start = from - (capsule.A + capsule.B) * SimScalar.Half;
            Vec2 step = direction * length;
            bool hit = Sweep(new Vec2(Vec2.Dot(start, axis), Vec2.Dot(start, across)), new Vec2(Vec2.Dot(step, axis), Vec2.Dot(step, across)),
                Vec2.Distance(capsule.A, capsule.B) * SimScalar.Half, SimScalar.Zero, radius, out SimScalar fraction);
            distance = hit ? fraction * length : SimScalar.Zero;
            return hit;
        }

        /// <summary>
        /// A circle of radius swept from start by step, against the box of half sizes halfX and
        /// halfY at the origin: the box widened by radius is the two widened rectangles and the four
        /// corner circles.
        /// </summary>
        private static bool Sweep(Vec2 start, Vec2 step, SimScalar halfX, SimScalar halfY, SimScalar radius, out SimScalar fraction)
        {
            Box box = new Box(new Vec2(-halfX, -halfY), new Vec2(halfX, halfY));
            fraction = SimScalar.Zero;
            if (CircleOverlapsBox(start, radius, box, out _)) return true;
            bool hit = false;
            fraction = SimScalar.One;
            if (SlabEntry(start, step, new Vec2(-halfX - radius, -halfY), new Vec2(halfX + radius, halfY), out SimScalar entry))
            {
                hit = true;
                fraction = entry;
            }
            if (SlabEntry(start, step, new Vec2(-halfX, -halfY - radius), new Vec2(halfX, halfY + radius), out entry) && (!hit || entry < fraction))
            {
                hit = true;
                fraction = entry;
            }
            for (int corner = 0; corner < 4; corner++)
            {
                Vec2 centre = new Vec2((corner & 1) == 0 ? -halfX : halfX, (corner & 2) == 0 ? -halfY : halfY);
                if (CircleEntry(start, step, centre, radius, out entry) && (!hit || entry < fraction))
                {
                    hit = true;
                    fraction = entry;
                }
            }
            if (!hit) fraction = SimScalar.Zero;
            return hit;
        }

        /// <summary>
        /// Where, as a fraction in [0,1], the segment from start along step first meets the box from
        /// min to max; the slab method, with ratios that saturate instead of overflowing.
        /// </summary>
        private static bool SlabEntry(Vec2 start, Vec2 step, Vec2 min, Vec2 max, out SimScalar entry)
        {
            entry = SimScalar.Zero;
            SimScalar exit = SimScalar.One;
            return Slab(start.X, step.X, min.X, max.X, ref entry, ref exit)
                && Slab(start.Y, step.Y, min.Y, max.Y, ref entry, ref exit);
        }

        private static bool Slab(SimScalar start, SimScalar step, SimScalar min, SimScalar max, ref SimScalar entry, ref SimScalar exit)
        {
            if (step.Raw == 0) return start >= min && start <= max;
            SimScalar near = SimMath.SegmentRatio(min - start, step);
            SimScalar far = SimMath.SegmentRatio(max - start, step);
            if (near > far)
            {
                SimScalar swap = near;
                near = far;
                far = swap;
            }
            entry = SimMath.Max(entry, near);
            exit = SimMath.Min(exit, far);
            return entry <= exit;
        }

        /// <summary>
        /// Where, as a fraction in [0,1], the segment from start along step enters the circle; the
        /// start lies outside it.
        /// </summary>
        private static bool CircleEntry(Vec2 start, Vec2 step, Vec2 centre, SimScalar radius, out SimScalar entry)
        {
            entry = SimScalar.Zero;
            Vec2 offset = start - centre;
            SimScalar a = step.LengthSquared;
            SimScalar b = Vec2.Dot(step, offset);
            if (a.Raw == 0 || b.Raw >= 0) return false;
            SimScalar discriminant = b * b - a * (offset.LengthSquared - radius * radius);
            if (discriminant.Raw < 0) return false;
            entry = SimMath.SegmentRatio(-b - SimMath.Sqrt(discriminant), a);
            return entry.Raw >= 0 && entry <= SimScalar.One;
        }
    }
}
