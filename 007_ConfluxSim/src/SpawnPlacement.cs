namespace Conflux.Sim
{
    /// <summary>
    /// Seat geometry for logical entering slots. It never chooses by arrival order.
    /// </summary>
    public static class SpawnPlacement
    {
        public static readonly SimScalar HubSeatSpacing = SimScalar.FromRaw(2L << 32);

        private static readonly SimScalar DirectionEpsilon = SimScalar.FromRaw(429496L);

        /// <summary>
        /// A hub seat, keyed by slot rather than by who happens to be here right now,
        /// spread evenly about the spawn.
        /// </summary>
        public static Vec2 HubSeat(Vec2 spawn, int index, int count)
            => spawn + new Vec2(HubSeatSpacing * (2 * index - (count - 1)) / 2, SimScalar.Zero);

        public static Vec2 ClearOfPlayers(Vec2 position, SimWorld world)
        {
            foreach (var other in world.Players)
            {
                if (!other.Alive) continue;
                var delta = position - other.Position;
                var distance = delta.Length;
                var overlap = Tuning.PlayerRadius * 2 - distance;
                if (overlap <= SimScalar.Zero) continue;

                // Nearly coincident players have no usable direction, so they are pushed along +x.
                var direction = distance > DirectionEpsilon ? delta / distance : new Vec2(SimScalar.One, SimScalar.Zero);
                // Pushes are applied in player order against the updated position, so a later push
                // can move it back toward an earlier player.
                position += direction * overlap;
            }
            return position;
        }
    }
}
