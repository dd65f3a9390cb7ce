namespace Conflux.Sim
{
    /// <summary>
    /// One queued split of a projectile: where and which way it bursts, its wave, how many
    /// children it spawns, and the tick it bursts on.
    /// </summary>
    public sealed class PendingSplit
    {
        public int ParentId;

        public Vec2 Position;

        public Vec2 Facing;

        public int Wave;

        public int Children;

        public int BurstTick;
    }
}
