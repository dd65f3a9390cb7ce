namespace Conflux.Sim
{
    /// <summary>An axis-aligned box from Min to Max, edges included.</summary>
    public readonly struct Box : IStandZone
    {
        public readonly Vec2 Min;
        public readonly Vec2 Max;

        public Box(Vec2 min, Vec2 max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>A box of the full size given, centred on centre.</summary>
        public static Box FromCentre(Vec2 centre, Vec2 size)
        {
            Vec2 half = size * SimScalar.Half;
            return new Box(centre - half, centre + half);
        }

        public bool Holds(Vec2 position)
        {
            return position.X >= Min.X && position.X <= Max.X && position.Y >= Min.Y && position.Y <= Max.Y;
        }
    }
}
