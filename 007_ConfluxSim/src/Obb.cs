namespace Conflux.Sim
{
    /// <summary>
    /// An oriented box: HalfLength along the unit Axis and HalfWidth along Across, the axis turned
    /// a quarter counter-clockwise, both measured from Centre.
    /// </summary>
    public readonly struct Obb
    {
        public readonly Vec2 Centre;
        public readonly Vec2 Axis;
        public readonly SimScalar HalfLength;
        public readonly SimScalar HalfWidth;

        public Obb(Vec2 centre, Vec2 axis, SimScalar halfLength, SimScalar halfWidth)
        {
            Centre = centre;
            Axis = axis;
            HalfLength = halfLength;
            HalfWidth = halfWidth;
        }

        public Vec2 Across => Axis.Perpendicular;
    }
}
