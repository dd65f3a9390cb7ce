namespace Conflux.Sim
{
    /// <summary>
    /// An enemy attack as sim data: a covering shape that a player capsule is tested
    /// against, and the fields the presentation draws it from. One constructor per
    /// shape class the presentation draws.
    /// </summary>
    public struct EnemyAttackDecl
    {
        public int SourceKey;
        public Element Element;
        public Capsule Shape;
        public SimScalar Value;
        public SimScalar Rate;
        public bool Burst;
        public CoverKind Cover;
        public Vec2 Origin, Facing;
        public SimScalar Radius, HalfWidth, Gap;
        public bool Flag;
        public Vec2 Light;

        /// <summary>
        /// Whether a prior attack already covered part of this one, and the radius that
        /// prior attack reached.
        /// </summary>
        public bool HasPrior;
        public SimScalar PriorRadius;
        /// <summary>An authored prior shape in place of this attack's own.</summary>
        public bool HasPriorShape;
        public Capsule PriorShape;

        /// <summary>
        /// Grants the prior-coverage exemption. <paramref name="priorRadius"/> is the
        /// radius the prior attack actually reaches; ring and lane attacks are tested
        /// with it in place of their own.
        /// </summary>
        public EnemyAttackDecl WithPrior(SimScalar priorRadius = default)
        {
            var d = this;
            d.HasPrior = true;
            d.PriorRadius = priorRadius;
            return d;
        }

        public EnemyAttackDecl WithPriorShape(Capsule then)
        {
            var d = WithPrior();
            d.HasPriorShape = true;
            d.PriorShape = then;
            return d;
        }

        /// <summary>Whether the prior attack already covered this body.</summary>
        public bool CoversPrior(in Capsule body)
        {
            // With no prior the exemption never applies. Otherwise the test is run on a copy, so
            // this attack's own fields stay as they are.
            if (!HasPrior) return false;
            var then = this;
            if (HasPriorShape) then.Shape = PriorShape;
            // Only ring and lane attacks swap in the prior radius; other covers keep their own
            // radius and use the prior shape only when one was given.
            if (Cover == CoverKind.Annulus) then.Radius = PriorRadius;
            if (Cover == CoverKind.Lane) then.Radius = PriorRadius;
            return then.Covers(in body, out _);
        }

        public static EnemyAttackDecl Circle(int sourceKey, Element element, Vec2 centre,
            SimScalar radius, SimScalar value, bool burst = true, SimScalar rate = default)
            => new EnemyAttackDecl { SourceKey = sourceKey, Element = element,
                Shape = Capsule.Circle(centre, radius), Value = value, Rate = rate,
                Burst = burst, Cover = CoverKind.Capsule };

        public static EnemyAttackDecl Segment(int sourceKey, Element element, Vec2 from,
            Vec2 to, SimScalar radius, SimScalar value, bool burst = true, SimScalar rate = default)
            => new EnemyAttackDecl { SourceKey = sourceKey, Element = element,
                Shape = new Capsule(from, to, radius), Value = value, Rate = rate,
                Burst = burst, Cover = CoverKind.Capsule };

        /// <summary>
        /// A ring-shaped band of <paramref name="halfWidth"/> either side of
        /// <paramref name="radius"/> around <paramref name="centre"/>.
        /// </summary>
        public static EnemyAttackDecl Ring(int sourceKey, Element element, Vec2 centre,
            SimScalar radius, SimScalar halfWidth, SimScalar value)
            => new EnemyAttackDecl { SourceKey = sourceKey, Element = element,
                // The capsule is the band's whole outer reach; the band itself is
                // what the cover test checks.
                Shape = Capsule.Circle(centre, radius + halfWidth),
                Value = value, Burst = false, Cover = CoverKind.Annulus,
                Origin = centre, Radius = radius, HalfWidth = halfWidth };

        /// <summary>
        /// A flame sweep from <paramref name="origin"/> along <paramref name="facing"/>,
        /// leaving <paramref name="gap"/> open.
        /// </summary>
        public static EnemyAttackDecl FlameSweep(int sourceKey, Element element, Vec2 origin,
            Vec2 facing, SimScalar gap, SimScalar value)
            => new EnemyAttackDecl { SourceKey = sourceKey, Element = element,
                Shape = Capsule.Circle(origin, Tuning.FlameSweepReach), Value = value,
                Burst = true, Cover = CoverKind.FlameSweep,
                Origin = origin, Facing = facing, Gap = gap };

        /// <summary>The straight line's footprint: the centreline rectangle, capped round at both ends by the overlap radius.</summary>
        public static EnemyAttackDecl Lane(int sourceKey, Element element, Vec2 origin,
            Vec2 aim, SimScalar front, SimScalar halfWidth, SimScalar value)
            => new EnemyAttackDecl { SourceKey = sourceKey, Element = element,
                Shape = new Capsule(origin, origin + aim * front, halfWidth),
                Value = value, Burst = false, Cover = CoverKind.Lane,
                Origin = origin, Facing = aim, Radius = front, HalfWidth = halfWidth };

        /// <summary>
        /// The chilled Warden's Winter layer: the whole arena save the shadows the
        /// light casts, with or without the pillars.
        /// </summary>
        public static EnemyAttackDecl Winter(int sourceKey, Element element, Vec2 seat,
            Vec2 light, bool pillars, SimScalar whole, SimScalar rate)
            => new EnemyAttackDecl { SourceKey = sourceKey, Element = element,
                Shape = Capsule.Circle(seat, Tuning.BossArenaRadius), Value = whole,
                Rate = rate, Burst = false, Cover = CoverKind.ArenaMinusShadows,
                Origin = seat, Light = light, Flag = pillars };

        public bool Covers(in Capsule body, out Vec2 contact)
        {
            contact = body.A;
            switch (Cover)
            {
                case CoverKind.Annulus:
                    {
                        // The nearest the body's axis comes to the origin and the
                        // farthest any part of the body is from it must straddle the band.
                        var near = Geometry.ClosestPointOnSegment(body.A, body.B, Origin);
                        // The band is widened by the body radius on both sides, e.g. radius 5 and
                        // half width 1 with a body radius of 0.5 means reaching within 6.5 and
                        // past 3.5.
                        var halfSpan = HalfWidth + body.Radius;
                        var d = Vec2.Distance(near, Origin);
                        // The far side uses only the endpoints, which is enough because a
                        // segment's farthest point from a point is always an endpoint.
                        var far = SimMath.Max(Vec2.Distance(body.A, Origin),
                            Vec2.Distance(body.B, Origin));
                        contact = near;
                        return d <= Radius + halfSpan && far >= Radius - halfSpan;
                    }
                case CoverKind.FlameSweep:
                    {
                        var delta = body.B - body.A;
                        // Samples along the body at no more than its radius apart, with a floor of
                        // 0.1, so a sweep can't slip between samples. A zero-length body is tested
                        // at its one point twice.
                        var step = SimMath.Max(body.Radius, SimScalar.FromRaw(429496736L)); // 0.1
                        var steps = (int)(delta.Length / step) + 1;
                        for (int i = 0; i <= steps; i++)
                        {
                            var p = body.A + delta * ((SimScalar)i / (SimScalar)steps);
                            if (WardenAttacks.InFlameSweep(Facing, p - Origin, body.Radius, Gap))
                            {
                                contact = p;
                                return true;
                            }
                        }
                        return false;
                    }
                case CoverKind.Lane:
                    {
                        // The union with the end-cap circle: one slab clip in the
                        // lane's own axes — forward in [0, front + r], lateral in
                        // [-(half + r), half + r], both over the segment whole.
                        var rel = body.A - Origin;
                        var segment = body.B - body.A;
                        SimScalar t0 = default, t1 = SimScalar.One;
                        // The cross product gives the lateral offset. Both axis clips narrow the
                        // same t range, so the body covers only when one part of it sits in both
                        // slabs at once.
                        return CatacombAttacks.ClipAxis(Vec2.Dot(rel, Facing),
                                Vec2.Dot(segment, Facing), SimScalar.Zero,
                                Radius + body.Radius, ref t0, ref t1)
                            && CatacombAttacks.ClipAxis(
                                rel.X * Facing.Y - rel.Y * Facing.X,
                                segment.X * Facing.Y - segment.Y * Facing.X,
                                -(HalfWidth + body.Radius), HalfWidth + body.Radius,
                                ref t0, ref t1);
                    }
                case CoverKind.ArenaMinusShadows:
                    return !CatacombAttacks.SegmentInShadows(Origin, Light, Flag,
                        body.A, body.B);
                default:
                    return Geometry.Overlaps(in body, in Shape, out contact);
            }
        }
    }
}
