using System;
using System.Diagnostics;

namespace Conflux.Net
{
    /// <summary>A local monotonic clock in the simulation's float seconds, measured from the moment
    /// the clock was created. <see cref="Now"/> takes the maximum of what it has returned, so it
    /// never steps backwards.</summary>
    public sealed class NetworkClock
    {
        readonly Func<double> _seconds;
        readonly double _origin;
        float _now;
        public NetworkClock(Func<double> seconds = null)
        {
            // Without a supplied source, reads the Stopwatch timestamp in seconds; a test can pass
            // its own function to drive the clock.
            _seconds = seconds ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            _origin = _seconds();
        }
        /// <summary>
        /// Clamps against the last returned value, so a source that steps back yields a repeat of
        /// the previous reading.
        /// </summary>
        public float Now => _now = Math.Max(_now, (float)(_seconds() - _origin));
    }
}
