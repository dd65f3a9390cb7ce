using System;
using Conflux.Sim;

namespace Conflux.Presentation
{
    public static class OverlapGeometry
    {
        /// <summary>
        /// False with both bounds at default when the capsules do not overlap.
        /// </summary>
        public static bool TryGetRegion(in Capsule a, in Capsule b, out Vec2 boundsMin, out Vec2 boundsMax)
        {
            if (!Geometry.Overlaps(a, b, out _))
            {
                boundsMin = default;
                boundsMax = default;
                return false;
            }
            // Even for overlapping capsules this is the intersection of their bounding boxes, so
            // it can be larger than the true overlap.
            return TryGetBounds(a, in b, out boundsMin, out boundsMax);
        }

        public static bool TryGetBounds(in Capsule a, in Capsule b, out Vec2 boundsMin, out Vec2 boundsMax)
        {
            Bounds(in a, out var leftMin, out var leftMax);
            Bounds(in b, out var rightMin, out var rightMax);
            boundsMin = new Vec2(SimScalar.FromSingle(MathF.Max((float)leftMin.X, (float)rightMin.X)), SimScalar.FromSingle(MathF.Max((float)leftMin.Y, (float)rightMin.Y)));
            boundsMax = new Vec2(SimScalar.FromSingle(MathF.Min((float)leftMax.X, (float)rightMax.X)), SimScalar.FromSingle(MathF.Min((float)leftMax.Y, (float)rightMax.Y)));
            // Touching or disjoint boxes give an empty region and false.
            return boundsMax.X > boundsMin.X && boundsMax.Y > boundsMin.Y;
        }

        private static void Bounds(in Capsule c, out Vec2 min, out Vec2 max)
        {
            // A capsule's box is the box of its two end points grown by its radius on every side.
            min = new Vec2(SimScalar.FromSingle(MathF.Min((float)c.A.X, (float)c.B.X) - (float)c.Radius), SimScalar.FromSingle(MathF.Min((float)c.A.Y, (float)c.B.Y) - (float)c.Radius));
            max = new Vec2(SimScalar.FromSingle(MathF.Max((float)c.A.X, (float)c.B.X) + (float)c.Radius), SimScalar.FromSingle(MathF.Max((float)c.A.Y, (float)c.B.Y) + (float)c.Radius));
        }
    }

    /// What one long-lived ring is currently being drawn as: the probe's three capsules and whether a
    /// third one is drawn at all. NaN never equals anything, so a value that cannot be compared as
    /// equal always demands a rewrite, which is the safe direction to fail.
    public readonly struct OverlapStamp
    {
        public readonly Vec2 Centre;
        public readonly Capsule A;
        public readonly Capsule B;
        public readonly Capsule C;
        public readonly bool HasC;
        /// 0 is a solid bar; above it the renderer cuts a centred hole of that fraction of the bar's length out of the fill.
        public readonly float Hollow;
        public readonly float BoxX;
        public readonly float BoxY;
        public readonly float BoxBevel;
        public readonly float BoxMode;

        public OverlapStamp(Vec2 centre, in Capsule a, in Capsule b, in Capsule c, bool hasC, float hollow = 0f, float boxX = 0f, float boxY = 0f, float boxBevel = 0f, float boxMode = 0f)
        {
            Centre = centre; A = a; B = b; C = c; HasC = hasC;
            Hollow = hollow;
            BoxX = boxX; BoxY = boxY; BoxBevel = boxBevel; BoxMode = boxMode;
        }

        /// <summary>
        /// With no prior write, always rewrite. C is compared only while it is drawn, so changes to
        /// an unused C cause no rewrite.
        /// </summary>
        public static bool NeedsRewrite(bool written, in OverlapStamp last, in OverlapStamp now)
        {
            return !written
                || last.HasC != now.HasC
                || last.Centre != now.Centre
                || last.Hollow != now.Hollow
                || last.BoxX != now.BoxX || last.BoxY != now.BoxY || last.BoxBevel != now.BoxBevel || last.BoxMode != now.BoxMode
                || Differs(in last.A, in now.A)
                || Differs(in last.B, in now.B)
                || (now.HasC && Differs(in last.C, in now.C));
        }

        private static bool Differs(in Capsule x, in Capsule y)
        {
            return x.A != y.A || x.B != y.B || x.Radius != y.Radius;
        }
    }
}
