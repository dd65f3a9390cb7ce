using Conflux.Game;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// Poses the read model saw coming before the server reported them.
    ///
    /// Per key, what was seen coming stands until the server's own report for it has gone by.
    public sealed class PredictedPoses
    {
        /// <summary>
        /// Also the highest key, so keys 0 to 4 are valid.
        /// </summary>
        public const int DashKey = 4;
        public const int MarginTicks = 1;

        readonly int[] _untilTick = new int[DashKey + 1];

        public PredictedPoses()
        {
            for (var i = 0; i < _untilTick.Length; i += 1)
            {
                // Minimum tick means nothing is predicted; any real tick is past it.
                _untilTick[i] = int.MinValue;
            }
        }

        /// A pose was seen coming; `untilTick` is the tick the server's own report arrives by.
        public void Note(int key, int untilTick)
        {
            // A key outside 0 to 4 throws here, where Consume would return false.
            _untilTick[key] = untilTick;
        }

        /// Whether to play the pose now - a prediction is spent by its own echo, and forgotten
        /// if the echo never comes.
        public bool Consume(int key, int tick)
        {
            // Past the deadline the prediction is stale and the server's report plays instead.
            if (key < 0 || key >= _untilTick.Length || tick > _untilTick[key])
            {
                return false;
            }
            // Cleared so the echo plays the pose once, not twice.
            _untilTick[key] = int.MinValue;
            return true;
        }
    }
}
