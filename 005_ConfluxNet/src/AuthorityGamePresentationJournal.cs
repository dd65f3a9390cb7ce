/*
 * Keeps recent presentation batches for delivery and defines the wire layout that senders and
 * acknowledgements share. The wire class writes and checks a scoped header of revision, session,
 * seat, generations, recovery and room. It also recognises fragment and acknowledgement datagrams
 * and reads per-window fragment bitmasks. The journal keeps the newest 32 non-empty batches in a
 * ring keyed by a dense sequence number, deflate-compressing each one when that saves datagram
 * parts. It also records the newest evicted tick so StartAfter can tell whether a resume point is
 * still covered.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Conflux.Net
{
    /// <summary>
    /// Shared wire constants and scoped header helpers for presentation delivery.
    /// </summary>
    internal static class AuthorityGamePresentationWire
    {
        internal const int Magic = 0x31465041;
        internal const int AckMagic = 0x31415041;
        internal const int Revision = 4;
        internal const int Header = 76;
        /// <summary>
        /// Header plus payload make one fragment datagram of 1024 bytes.
        /// </summary>
        internal const int Payload = 948;
        internal const int Window = 16;
        internal const int JournalCapacity = 32;
        // 128 KiB, which spans at most 139 parts.
        internal const int MaximumBatchBytes = 131072;
        internal const int MaximumParts = (MaximumBatchBytes + Payload - 1) / Payload;
        /// <summary>
        /// Bitmask words per window, one bit per part; 139 parts need 5 words.
        /// </summary>
        internal const int FragmentMaskWords = (MaximumParts + 31) / 32;
        internal const int AckBytes = 384;
        internal static int Get(byte[] b, int at) => AuthorityGameStateWire.Int(b, at);
        internal static void Put(byte[] b, int at, int value) => AuthorityGameStateWire.Put(b, at, value);
        internal static int Parts(int length) => (length + Payload - 1) / Payload;
        internal static bool IsFragment(byte[] b, int n)
        { return b != null && n >= Header && n <= b.Length && Get(b, 0) == Magic; }
        /// <summary>
        /// An acknowledgement is a 64-byte prefix plus zero to sixteen 20-byte rows, never more
        /// than AckBytes in all.
        /// </summary>
        internal static bool IsAck(byte[] b, int n)
        {
            // The final report can arrive with no fresh rows (e.g. after an empty reacquire) and must
            // not be induced to retransmit itself forever.
            return b != null && n >= 64 && n <= AckBytes &&
                n <= b.Length && (n - 64) % 20 == 0 && Get(b, 0) == AckMagic;
        }
        /// <summary>
        /// Reads one word of a window's bitmask stored after the 64-byte prefix; window 1, word 2
        /// sits at 64 + (1*5+2)*4 = 92. Words beyond the received length read as zero, meaning no
        /// parts.
        /// </summary>
        internal static int FragmentMask(byte[] bytes, int length, int window, int word)
        {
            int at = 64 + (window * FragmentMaskWords + word) * 4;
            return at + 4 > length ? 0 : Get(bytes, at);
        }
        /// <summary>
        /// Writes magic, revision and the full scope at fixed 4-byte offsets 0 to 32; Scoped checks
        /// the same fields except the magic.
        /// </summary>
        internal static void Scope(byte[] b, int magic, AuthorityActionScope scope,
            int recovery, int room)
        {
            Put(b, 0, magic); Put(b, 4, Revision);
            Put(b, 8, scope.Session); Put(b, 12, scope.SeatId);
            Put(b, 16, scope.OccupantGeneration); Put(b, 20, scope.PhaseEpoch);
            Put(b, 24, scope.ConnectionGeneration); Put(b, 28, recovery); Put(b, 32, room);
        }
        internal static bool Scoped(byte[] b, AuthorityActionScope scope, int recovery, int room)
        {
            return Get(b, 4) == Revision && Get(b, 8) == scope.Session && Get(b, 12) == scope.SeatId &&
                Get(b, 16) == scope.OccupantGeneration && Get(b, 20) == scope.PhaseEpoch &&
                Get(b, 24) == scope.ConnectionGeneration && Get(b, 28) == recovery &&
                Get(b, 32) == room;
        }
    }

    internal sealed class AuthorityGamePresentationJournal
    {
        internal sealed class Entry
        {
            internal int Sequence;
            internal int Length;
            internal int Tick;
            internal byte[] Bytes = Array.Empty<byte>();
        }

        private readonly Entry[] _entries = new Entry[AuthorityGamePresentationWire.JournalCapacity];
        private readonly bool _compress;
        /// <summary>
        /// Scratch buffers reused across Store calls; entry buffers only grow.
        /// </summary>
        private byte[] _raw;
        private MemoryStream _compressed;
        internal int Last { get; private set; }
        internal int Count { get; private set; }
        /// <summary>
        /// Sequences are dense, so the retained range is First through Last.
        /// </summary>
        internal int First => Last - Count + 1;
        internal int Phase { get; private set; }
        internal int Room { get; private set; }
        /// <summary>Latest tick whose presentation batch has been dropped from the journal.</summary>
        internal int LostThroughTick { get; private set; } = -1;
        internal long AllocatedBytes { get; private set; }

        internal AuthorityGamePresentationJournal(bool compress = true)
        {
            _compress = compress;
            for (int i = 0; i < _entries.Length; i++) _entries[i] = new Entry();
        }

        /// <summary>
        /// Returns false when the batch can't be kept (a discontinuity, exhausted sequence space,
        /// or oversized); an empty batch succeeds without taking a sequence.
        /// </summary>
        internal bool Store(AuthorityPresentationBatch batch)
        {
            // A new phase or room discards the retained rows but keeps Last, so sequence numbers
            // keep increasing.
            if (batch.PhaseEpoch != Phase || batch.RoomGeneration != Room)
            {
                Count = 0;
                // A new phase/room cannot repair an older hole, even when no retained row itself has a tick.
                LostThroughTick = -1;
                Phase = batch.PhaseEpoch;
                Room = batch.RoomGeneration;
            }
            if (batch.Discontinuity || Last == int.MaxValue) return false;
            // The dense numeric offset must have no empty sequences; an unobservable tick has nothing to deliver.
            if ((batch.EventCount | batch.EndedCount | batch.BurstCount | batch.StrikeCount) == 0) return true;
            int raw = AuthorityPresentationCodec.BytesFor(batch);
            if (raw > AuthorityGamePresentationWire.MaximumBatchBytes) return false;
            // When the ring is full, the slot about to be overwritten holds the oldest batch,
            // whose tick becomes lost.
            if (Count == _entries.Length)
                LostThroughTick = Math.Max(LostThroughTick, _entries[First % _entries.Length].Tick);
            else Count++;
            var e = _entries[++Last % _entries.Length];
            if (_raw == null) _raw = new byte[AuthorityGamePresentationWire.MaximumBatchBytes];
            AuthorityPresentationCodec.Write(batch, _raw, 0);

            bool compressed = false; int stored = raw;
            // Compression is tried only above one fragment payload and kept only if the 4-byte
            // prefix plus deflate output needs fewer parts; for example 2000 raw bytes (3 parts)
            // compressed to 1500 (2 parts).
            if (_compress && raw > AuthorityGamePresentationWire.Payload)
            {
                _compressed ??= new MemoryStream();
                _compressed.SetLength(0);
                using (var z = new DeflateStream(_compressed, CompressionLevel.Fastest, true))
                    z.Write(_raw, 0, raw);
                int encoded = checked(4 + (int)_compressed.Length);
                compressed = AuthorityGamePresentationWire.Parts(encoded) <
                    AuthorityGamePresentationWire.Parts(raw);
                if (compressed) stored = encoded;
            }
            // Keep the storage watermark proportional to the retained encoded batches, not to one
            // large spike that later cycled out of the bounded journal.
            if (e.Bytes.Length < stored)
            {
                // Capacity doubles from 1024 until it fits, so 2500 bytes gets 4096.
                int capacity = 1024;
                while (capacity < stored) capacity *= 2;
                AllocatedBytes += capacity - e.Bytes.Length;
                e.Bytes = new byte[capacity];
            }
            if (compressed)
            {
                // A negative leading length marks a compressed entry and gives its uncompressed
                // size.
                AuthorityGamePresentationWire.Put(e.Bytes, 0, -raw);
                Buffer.BlockCopy(_compressed.GetBuffer(), 0, e.Bytes, 4, stored - 4);
            }
            else Buffer.BlockCopy(_raw, 0, e.Bytes, 0, raw);
            e.Length = stored;
            e.Sequence = Last; e.Tick = batch.LastTick;
            return true;
        }

        /// <summary>
        /// Null when the sequence is outside the retained range or its slot has been reused.
        /// </summary>
        internal Entry Find(int sequence) =>
            sequence >= First && sequence <= Last && _entries[sequence % _entries.Length].Sequence == sequence
                ? _entries[sequence % _entries.Length]
                : null;

        /// <summary>False means the omitted tick is no longer retained; the next row may start fresh.</summary>
        internal bool StartAfter(int tick, out int start)
        {
            // Defaults to the next sequence to be stored; failure also covers exhausted sequence
            // space.
            start = Last == int.MaxValue ? 0 : Last + 1;
            if (start == 0 || LostThroughTick >= tick) return false;
            // Picks the oldest retained batch that reaches the tick; if none does, start stays at
            // the next sequence.
            for (int sequence = First; sequence <= Last; sequence++)
                if (Find(sequence).Tick >= tick) { start = sequence; break; }
            return true;
        }

        /// <summary>
        /// Last is kept so later batches carry on the same sequence numbering.
        /// </summary>
        internal void Invalidate() { Count = 0; LostThroughTick = -1; }
    }
}
