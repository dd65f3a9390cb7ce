namespace Conflux.Sim
{
    /// <summary>
    /// A healing pickup on the field: where it lies, when it expires, and how much it heals.
    /// </summary>
    public sealed class PickupState
    {
        public int Id;

        public Vec2 Position;

        public int EndTick;

        /// <summary>The share of health it restores.</summary>
        public SimScalar HealFraction;
    }
}
