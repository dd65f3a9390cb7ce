using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Conflux.Net.Transport;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>One tick the sim waited for: where, on which tick, for how long, and on whom.</summary>
    public readonly struct StallRecord
    {
        public readonly float At;
        public readonly float Seconds;
        public readonly int Tick;
        public readonly int WaitedOn;

        public StallRecord(float at, float seconds, int tick, int waitedOn)
        {
            At = at;
            Seconds = seconds;
            Tick = tick;
            WaitedOn = waitedOn;
        }
    }

    /// <summary>The headline report for "it freezes at random": a stall is a tick the sim could
    /// not step because a friend's inputs for it had not arrived, and the number that explains it
    /// is wall-clock time, not tick count.
    ///
    /// Everything here is presentation. It READS the link's round-trip samples and counts ticks; it
    /// never feeds back into the sim.</summary>
    public sealed class StallWatch
    {
        /// <summary>How far back, in seconds, the stall count and the listed stalls reach.</summary>
        public const float WindowSeconds = 60f;
        public const int ListedStalls = 5;

        /// <summary>
        /// Kept oldest first, since entries are appended when each stall ends; Trim relies on this
        /// to drop stale ones from the front.
        /// </summary>
        private readonly List<StallRecord> _recent = new();
        private bool _inStall;
        private float _startedAt;
        private int _tick;
        private int _waitedOn;

        public int CountInWindow => _recent.Count;

        public float SecondsInWindow
        {
            get
            {
                float total = 0f;
                for (int i = 0; i < _recent.Count; i++) total += _recent[i].Seconds;
                return total;
            }
        }

        /// <summary>One frame's beat. Returns a record only on the frame the stall ended, so the
        /// caller can decide what to write for it.</summary>
        public bool Frame(float now, bool stalled, int tick, int waitingOn, out StallRecord ended)
        {
            ended = default;
            // Trimming first means the count and total only cover stalls that started within the
            // last WindowSeconds.
            Trim(now);
            if (stalled)
            {
                if (!_inStall)
                {
                    _inStall = true;
                    _startedAt = now;
                    _tick = tick;
                    _waitedOn = waitingOn;
                }
                else if (waitingOn != 0) _waitedOn = waitingOn; // the LAST reason wins: who we are waiting on NOW
                return false;
            }
            if (!_inStall) return false;
            _inStall = false;
            // The duration runs from the first stalled frame to the first frame that is not
            // stalled. For example, stalled at 12.0 s and clear at 12.25 s gives a 250 ms record.
            ended = new StallRecord(_startedAt, now - _startedAt, _tick, _waitedOn);
            _recent.Add(ended);
            return true;
        }

        /// <summary>The report block: the tick, the lead, the stretch and the owed count, each
        /// friend's round-trip, stalls in the last minute, and the stall happening now if one is.</summary>
        public string Report(float now, int tick, int lead, float stretch, int owed,
            IReadOnlyList<LinkRoundTrip> links, Func<int, int> playerOfTransport)
        {
            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            sb.AppendFormat(inv, "tick {0}   lead {1}   stretch {2:0.00}   owed {3}\n", tick, lead, stretch, owed);
            sb.Append("ping");
            if (links.Count == 0) sb.Append("   -");
            for (int i = 0; i < links.Count; i++)
                sb.AppendFormat(inv, "   P{0} {1} ms", playerOfTransport(links[i].TransportId), links[i].RoundTripMs);
            sb.Append('\n');
            sb.AppendFormat(inv, "stalls last {0:0} s: {1}, {2:0} ms\n", WindowSeconds, CountInWindow, SecondsInWindow * 1000f);
            // Walks from newest to oldest and lists at most ListedStalls entries.
            for (int i = _recent.Count - 1, listed = 0; i >= 0 && listed < ListedStalls; i--, listed++)
            {
                StallRecord stall = _recent[i];
                sb.AppendFormat(inv, "  {0:0.0} s ago   {1:0} ms   tick {2}   waited on {3}\n",
                    now - stall.At, stall.Seconds * 1000f, stall.Tick, WaiterText(stall.WaitedOn));
            }
            // A stall still in progress is not in _recent, so it is reported separately and is not
            // counted in the window totals.
            if (_inStall) sb.AppendFormat(inv, "stalled now: {0:0} ms on tick {1}, waiting on {2}\n",
                (now - _startedAt) * 1000f, _tick, WaiterText(_waitedOn));
            return sb.ToString();
        }

        /// <summary>
        /// Player 0 is shown as "?" because zero is used to mean the waiter is unknown.
        /// </summary>
        internal static string WaiterText(int waitedOn) => waitedOn == 0 ? "?" : "P" + waitedOn.ToString(CultureInfo.InvariantCulture);

        private void Trim(float now)
        {
            while (_recent.Count > 0 && now - _recent[0].At > WindowSeconds) _recent.RemoveAt(0);
        }
    }
}
