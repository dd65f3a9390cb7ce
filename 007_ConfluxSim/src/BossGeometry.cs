namespace Conflux.Sim
{
    /// <summary>Turns and arcs for the bosses, in degrees.</summary>
    public static class BossGeometry
    {
        /// <summary>180 degrees, as the raw of SimScalar 180.</summary>
        private static readonly SimScalar HalfTurnDegrees = SimScalar.FromRaw(773094113280L);

        /// <summary>Turns v counter-clockwise by degrees.</summary>
        public static Vec2 Rotate(Vec2 v, SimScalar degrees)
        {
            return EnemySystem.Rotate(v, degrees);
        }

        /// <summary>
        /// Does a body of bodyRadius at point touch the sector at origin that reaches range and
        /// spans degrees in all, centred on facing? A body beside the arc still counts while it
        /// touches one of the two side edges.
        /// </summary>
        public static bool InSector(Vec2 origin, Vec2 facing, Vec2 point, SimScalar bodyRadius, SimScalar range, SimScalar degrees)
        {
            Vec2 offset = point - origin;
            SimScalar distance = offset.Length;
            if (distance > range + bodyRadius) return false;
            if (distance <= bodyRadius) return true;
            SimScalar half = degrees * SimScalar.Half;
            SimScalar off = SimMath.Abs(SimMath.Atan2(facing.X * offset.Y - facing.Y * offset.X, Vec2.Dot(facing, offset))) * HalfTurnDegrees / SimMath.Pi;
            if (off <= half) return true;
            Vec2 unit = facing.Normalized();
            SimScalar reach = bodyRadius * bodyRadius;
            return (Geometry.ClosestPointOnSegment(origin, origin + Rotate(unit, half) * range, point) - point).LengthSquared <= reach
                || (Geometry.ClosestPointOnSegment(origin, origin + Rotate(unit, -half) * range, point) - point).LengthSquared <= reach;
        }
    }
}
