namespace Conflux.Sim
{
    /// <summary>
    /// Xorshift32 on one uint of state, so a recording or snapshot restores it with one value.
    /// </summary>
    public sealed class SimRandom
    {
        /// <summary>Xorshift never leaves an all-zero state, so a zero seed takes this instead.</summary>
        private const uint ZeroSeed = 0x9E3779B9u;

        private uint _state;

        public SimRandom(int seed)
        {
            _state = unchecked((uint)seed);
            if (_state == 0u) _state = ZeroSeed;
        }

        public uint State => _state;

        public void Restore(uint state)
        {
            _state = state == 0u ? ZeroSeed : state;
        }

        public uint NextUInt()
        {
            return Step(ref _state);
        }

        /// <summary>A draw in [0,1): the 32 random bits are the fraction.</summary>
        public SimScalar NextFloat()
        {
            return SimScalar.FromRaw(NextUInt());
        }

        /// <summary>
        /// Steps a caller's own xorshift state and returns a draw in [0, bound). The state must not
        /// be zero.
        /// </summary>
        public static uint NextBelow(ref uint state, uint bound)
        {
            return Step(ref state) % bound;
        }

        private static uint Step(ref uint state)
        {
            uint x = state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            state = x;
            return x;
        }
    }
}
