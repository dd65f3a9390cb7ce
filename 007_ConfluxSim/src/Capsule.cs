namespace Conflux.Sim
{
    /// <summary>
    /// The points within Radius of the segment A-B. A circle is a capsule whose ends meet.
    /// </summary>
    public readonly struct Capsule
    {
        public readonly Vec2 A;
        public readonly Vec2 B;
        public readonly SimScalar Radius;

        public Capsule(Vec2 a, Vec2 b, SimScalar radius)
        {
            A = a;
            B = b;
            Radius = radius;
        }

        public static Capsule Circle(Vec2 centre, SimScalar radius)
        {
            return new Capsule(centre, centre, radius);
        }

        /// <summary>See <see cref="Geometry.Overlaps"/>.</summary>
        public bool Overlaps(in Capsule other, out Vec2 contact)
        {
            return Geometry.Overlaps(in this, in other, out contact);
        }
    }
}
