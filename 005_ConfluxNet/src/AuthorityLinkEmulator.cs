/*
 * Simulates a lossy, delayed and reordered link with a fixed pool of datagram buffers, 64 slots
 * per peer for four peers, all allocated once in the constructor. Enqueue copies a datagram into
 * its peer's first free slot and gives it a random due time. Pump later hands every due slot to
 * the caller's send callback in slot order, so delivery order can differ from enqueue order. A
 * slot counts as free exactly when its size is zero.
 */
using System;

namespace Conflux.Net
{
    /// <summary>
    /// Bounded delay/loss/reorder application policy for outgoing datagrams.
    /// It never merges accepted datagrams.
    /// </summary>
    public sealed class AuthorityLinkEmulator
    {
        public const int PerPeer = 64;
        public const int Peers = 4;
        public const int DatagramBytes = 1024;

        readonly System.Random _random;
        readonly byte[][] _bytes = new byte[PerPeer * Peers][];
        readonly int[] _sizes = new int[PerPeer * Peers];
        readonly double[] _due = new double[PerPeer * Peers];

        public double Loss;
        public double MinDelay;
        public double Jitter;
        public int Queued { get; private set; }
        public int PeakQueued { get; private set; }
        public long Dropped { get; private set; }
        public long SentBytes { get; private set; }
        public long Refused { get; private set; }

        public AuthorityLinkEmulator(int seed)
        {
            _random = new System.Random(seed);
            for (int i = 0; i < _bytes.Length; ++i) _bytes[i] = new byte[DatagramBytes];
        }

        public void Enqueue(int peer, byte[] bytes, int length, double now)
        {
            if (peer < 0 || peer >= Peers || length < 1 ||
                length > DatagramBytes || length > bytes.Length) throw new ArgumentOutOfRangeException(nameof(peer));
            // Loss is drawn on each call before any slot is sought, so a Loss of 0.1 discards
            // about one datagram in ten; a full peer block below is also counted as Dropped.
            if (_random.NextDouble() < Loss) { ++Dropped; return; }
            int start = peer * PerPeer, slot = -1;
            for (int i = start; i < start + PerPeer; ++i)
                if (_sizes[i] == 0) { slot = i; break; }
            if (slot < 0) { ++Dropped; return; }
            Buffer.BlockCopy(bytes, 0, _bytes[slot], 0, length);
            _sizes[slot] = length;
            // The delay is MinDelay plus up to Jitter, floored at zero: with MinDelay 0.05 and
            // Jitter 0.02 the due time falls between now+0.05 and now+0.07.
            _due[slot] = now + Math.Max(0.0, MinDelay + _random.NextDouble() * Jitter);
            PeakQueued = Math.Max(PeakQueued, ++Queued);
        }

        public void Pump(double now, Func<int, byte[], int, bool> send)
        {
            for (int slot = 0; slot < _sizes.Length; ++slot)
            {
                int length = _sizes[slot];
                if (length == 0 || _due[slot] > now) continue;
                // Immediate removal prevents indefinite retransmission after a
                // transient transport refusal.
                _sizes[slot] = 0;
                --Queued;
                // The peer is recovered from the slot's block, so slot 130 goes to peer 2; a
                // refused datagram is counted and is not requeued.
                if (send(slot / PerPeer, _bytes[slot], length)) SentBytes += length;
                else ++Refused;
            }
        }
        /// <summary>
        /// Frees every slot but leaves due times, buffers and the Dropped, SentBytes, Refused and
        /// PeakQueued counters untouched.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_sizes, 0, _sizes.Length);
            Queued = 0;
        }
    }
}
