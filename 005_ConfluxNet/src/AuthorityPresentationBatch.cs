/*
 * Collects presentation records of simulation output (events, ended markers, burst labels and
 * strike labels) into fixed-capacity arrays sized once from AuthorityPresentationLimits.
 * Variable-length context payloads are stored once each in a byte arena. AddContext deduplicates
 * them by kind, id, length and a 64-bit hash, and chains same-key entries through Next. Other
 * records refer to contexts by index, and each event keeps up to 32 references in its own row of
 * ReferenceStorage. TryAppend merges a whole batch into another by remapping the source's context
 * indices, and CopyTo replicates a batch between instances with equal limits.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Every pool size must lie in 1..65536 and the arena in 1 byte..16 MiB; any violation throws,
    /// reporting the events parameter name.
    /// </summary>
    public readonly struct AuthorityPresentationLimits : IEquatable<AuthorityPresentationLimits>
    {
        public readonly int Events, Contexts, ArenaBytes, Labels, Ended;
        public AuthorityPresentationLimits(int events, int contexts, int arenaBytes, int labels,
            int ended)
        {
            if (events < 1 || events > 1 << 16 || contexts < 1 || contexts > 1 << 16 ||
                arenaBytes < 1 || arenaBytes > 16 << 20 || labels < 1 || labels > 1 << 16 ||
                ended < 1 || ended > 1 << 16) throw new ArgumentOutOfRangeException(nameof(events));
            Events = events; Contexts = contexts; ArenaBytes = arenaBytes;
            Labels = labels; Ended = ended;
        }
        /// <summary>
        /// Builds a new value on every read: 512 events, 2048 contexts, a 1 MiB arena, 256 labels
        /// of each kind and 512 ended records.
        /// </summary>
        public static AuthorityPresentationLimits Default =>
            new AuthorityPresentationLimits(512, 2048, 1 << 20, 256, 512);
        public bool Equals(AuthorityPresentationLimits other) =>
            Events == other.Events && Contexts == other.Contexts &&
            ArenaBytes == other.ArenaBytes && Labels == other.Labels && Ended == other.Ended;
    }

    /// <summary>
    /// ContextCount is how many entries of this event's ReferenceStorage row are in use; it starts
    /// at zero and is raised only through WithContexts.
    /// </summary>
    public readonly struct AuthorityPresentationEvent
    {
        public readonly int PhaseEpoch, RoomGeneration, Tick, Ordinal, ContextCount;
        public readonly SimEvent Value;
        internal AuthorityPresentationEvent(int phase, int room, int tick, int ordinal,
            in SimEvent value, int contexts = 0)
        { PhaseEpoch = phase; RoomGeneration = room; Tick = tick; Ordinal = ordinal;
          Value = value; ContextCount = contexts; }
        internal AuthorityPresentationEvent WithContexts(int count) =>
            new AuthorityPresentationEvent(PhaseEpoch, RoomGeneration, Tick, Ordinal, in Value, count);
    }
    /// <summary>
    /// Offset and Length locate the payload in the owning batch's Arena; Next is the index of the
    /// previous context with the same key, or -1 at the end of the chain.
    /// </summary>
    public readonly struct AuthorityPresentationContext
    {
        public readonly byte Kind;
        public readonly int Id, Length;
        internal readonly int Offset, Next;
        internal readonly ulong Hash;
        internal AuthorityPresentationContext(byte kind, int id, int offset, int length,
            ulong hash, int next)
        { Kind = kind; Id = id; Offset = offset; Length = length; Hash = hash; Next = next; }
    }
    /// <summary>
    /// Context is an index into the owning batch's context storage, so it only has meaning within
    /// that batch or after TryAppend remaps it.
    /// </summary>
    public readonly struct AuthorityPresentationEnded
    {
        public readonly int PhaseEpoch, RoomGeneration, Tick, Context;
        internal AuthorityPresentationEnded(int phase, int room, int tick, int context)
        { PhaseEpoch = phase; RoomGeneration = room; Tick = tick; Context = context; }
    }
    public readonly struct AuthorityPresentationBurst
    {
        public readonly int PhaseEpoch, RoomGeneration, HazardContext;
        public readonly BurstLabel Value;
        internal AuthorityPresentationBurst(int phase, int room, BurstLabel value, int hazard)
        {
            // Hazard detail remains only in the presentation arena and is referenced
            // through the hazard context instead of being stored by value.
            PhaseEpoch = phase; RoomGeneration = room; value.Hazard = null;
            Value = value; HazardContext = hazard;
        }
    }
    public readonly struct AuthorityPresentationStrike
    {
        public readonly int PhaseEpoch, RoomGeneration, HazardContext;
        public readonly StrikeLabel Value;
        internal AuthorityPresentationStrike(int phase, int room, StrikeLabel value, int hazard)
        {
            PhaseEpoch = phase; RoomGeneration = room; value.Grate = null;
            Value = value; HazardContext = hazard;
        }
    }

    public sealed class AuthorityPresentationBatch
    {
        /// <summary>
        /// Fixes the width of each event's row in ReferenceStorage, so event i's references start
        /// at i*32.
        /// </summary>
        public const int MaxContextsPerEvent = 32;
        internal readonly AuthorityPresentationEvent[] EventStorage;
        internal readonly AuthorityPresentationContext[] ContextStorage;
        internal readonly int[] ReferenceStorage;
        internal readonly AuthorityPresentationEnded[] EndedStorage;
        internal readonly AuthorityPresentationBurst[] BurstStorage;
        internal readonly AuthorityPresentationStrike[] StrikeStorage;
        internal readonly byte[] Arena;
        /// <summary>
        /// Maps a context key to one plus the index of the newest context with that key, so a
        /// missing entry, read as 0, yields a chain start of -1.
        /// </summary>
        readonly Dictionary<ContextKey, int> _heads;
        /// <summary>
        /// Scratch table from source context index to this batch's index; it is allocated on the
        /// first TryAppend and reused, and only entries below the source's ContextCount are valid
        /// during a call.
        /// </summary>
        int[] _appendMap;
        public AuthorityPresentationLimits Limits { get; }
        public int EventCount { get; internal set; }
        public int ContextCount { get; internal set; }
        public int EndedCount { get; internal set; }
        public int BurstCount { get; internal set; }
        public int StrikeCount { get; internal set; }
        public int ArenaUsed { get; internal set; }
        public int PhaseEpoch { get; internal set; }
        public int RoomGeneration { get; internal set; }
        public int LastTick { get; internal set; }
        public bool Discontinuity { get; internal set; }
        /// <summary>
        /// Raised by every Clear and every successful TryAppend; no other member changes it.
        /// </summary>
        public int Revision { get; private set; }

        /// <summary>
        /// Returns false before any record is written when either batch is discontinuous, when a
        /// non-empty batch would change epoch or room or step back in tick, or when any pool lacks
        /// room for the source's full contents; otherwise it copies everything and returns true.
        /// </summary>
        public bool TryAppend(AuthorityPresentationBatch source)
        {
            if (source == null || ReferenceEquals(source, this) || source.Discontinuity || Discontinuity) return false;
            // Emptiness here ignores ContextCount, and an equal LastTick is accepted.
            if ((EventCount | EndedCount | BurstCount | StrikeCount) != 0 &&
                (PhaseEpoch != source.PhaseEpoch || RoomGeneration != source.RoomGeneration ||
                 source.LastTick < LastTick)) return false;
            // Comparing against the remaining room by subtraction avoids overflowing count sums;
            // deduplication in AddContext can only lower the real context and arena use, so the
            // check is conservative.
            if (source.EventCount > Limits.Events - EventCount ||
                source.ContextCount > Limits.Contexts - ContextCount ||
                source.ArenaUsed > Limits.ArenaBytes - ArenaUsed ||
                source.EndedCount > Limits.Ended - EndedCount ||
                source.BurstCount > Limits.Labels - BurstCount ||
                source.StrikeCount > Limits.Labels - StrikeCount) return false;
            if (_appendMap == null) _appendMap = new int[Limits.Contexts];
            for (int i = 0; i < source.ContextCount; ++i)
            {
                var descriptor = source.Context(i);
                // AddContext may return an existing index when this batch already holds an
                // identical payload, so several source indices can map to one target index.
                _appendMap[i] = AddContext(descriptor.Kind, descriptor.Id, source.Payload(i));
            }
            for (int i = 0; i < source.EventCount; ++i)
            {
                var e = source.Event(i);
                int appended = AddEvent(e.PhaseEpoch, e.RoomGeneration, e.Tick, e.Ordinal, in e.Value);
                // References are re-added one at a time, so when two source contexts collapse into
                // one target context, AddEventContext keeps a single reference and the event ends
                // with a smaller ContextCount.
                for (int j = 0; j < e.ContextCount; ++j)
                    AddEventContext(appended, _appendMap[source.EventContext(i, j)]);
            }
            for (int i = 0; i < source.EndedCount; ++i)
            {
                var e = source.Ended(i);
                EndedStorage[EndedCount++] = new AuthorityPresentationEnded(e.PhaseEpoch,
                    e.RoomGeneration, e.Tick, _appendMap[e.Context]);
            }
            for (int i = 0; i < source.BurstCount; ++i)
            {
                var e = source.Burst(i);
                BurstStorage[BurstCount++] = new AuthorityPresentationBurst(e.PhaseEpoch,
                    e.RoomGeneration, e.Value, e.HazardContext < 0 ? -1 : _appendMap[e.HazardContext]);
            }
            for (int i = 0; i < source.StrikeCount; ++i)
            {
                var e = source.Strike(i);
                StrikeStorage[StrikeCount++] = new AuthorityPresentationStrike(e.PhaseEpoch,
                    e.RoomGeneration, e.Value, e.HazardContext < 0 ? -1 : _appendMap[e.HazardContext]);
            }
            // The batch takes on the source's epoch, room and last tick even when it was empty
            // before.
            PhaseEpoch = source.PhaseEpoch; RoomGeneration = source.RoomGeneration;
            LastTick = source.LastTick; ++Revision;
            return true;
        }

        public AuthorityPresentationBatch() : this(AuthorityPresentationLimits.Default) { }
        public AuthorityPresentationBatch(AuthorityPresentationLimits limits)
        {
            // Rebuilding through the constructor re-validates the ranges, so a default limits
            // value with zero fields throws here.
            Limits = new AuthorityPresentationLimits(limits.Events, limits.Contexts, limits.ArenaBytes,
                limits.Labels, limits.Ended);
            EventStorage = new AuthorityPresentationEvent[limits.Events];
            ContextStorage = new AuthorityPresentationContext[limits.Contexts];
            // With at most 65536 events times 32 references the product fits in an int; checked
            // still guards the multiplication.
            ReferenceStorage = new int[checked(limits.Events * MaxContextsPerEvent)];
            EndedStorage = new AuthorityPresentationEnded[limits.Ended];
            BurstStorage = new AuthorityPresentationBurst[limits.Labels];
            StrikeStorage = new AuthorityPresentationStrike[limits.Labels];
            Arena = new byte[limits.ArenaBytes];
            _heads = new Dictionary<ContextKey, int>(limits.Contexts);
        }
        public AuthorityPresentationEvent Event(int index) { if ((uint)index >= (uint)EventCount) throw new ArgumentOutOfRangeException(nameof(index)); return EventStorage[index]; }
        public AuthorityPresentationContext Context(int index) { if ((uint)index >= (uint)ContextCount) throw new ArgumentOutOfRangeException(nameof(index)); return ContextStorage[index]; }
        public ReadOnlySpan<byte> Payload(int index) { var c = Context(index); return new ReadOnlySpan<byte>(Arena, c.Offset, c.Length); }
        /// <summary>
        /// Event(index) validates index first; reference must then be below that event's
        /// ContextCount.
        /// </summary>
        public int EventContext(int index, int reference)
        {
            if ((uint)reference >= Event(index).ContextCount) throw new ArgumentOutOfRangeException(nameof(reference));
            return ReferenceStorage[index * MaxContextsPerEvent + reference];
        }
        public AuthorityPresentationEnded Ended(int index) { if ((uint)index >= (uint)EndedCount) throw new ArgumentOutOfRangeException(nameof(index)); return EndedStorage[index]; }
        public AuthorityPresentationBurst Burst(int index) { if ((uint)index >= (uint)BurstCount) throw new ArgumentOutOfRangeException(nameof(index)); return BurstStorage[index]; }
        public AuthorityPresentationStrike Strike(int index) { if ((uint)index >= (uint)StrikeCount) throw new ArgumentOutOfRangeException(nameof(index)); return StrikeStorage[index]; }
        /// <summary>
        /// Only the counts and the key index are reset, and old storage is overwritten on reuse. A
        /// true discontinuity flag makes TryAppend refuse this batch, as target or source, until a
        /// later Clear resets it.
        /// </summary>
        public void Clear(bool discontinuity = false)
        {
            ContextCount = EventCount = EndedCount = BurstCount = StrikeCount = ArenaUsed = 0;
            _heads.Clear(); Discontinuity = discontinuity; ++Revision;
        }
        /// <summary>
        /// Returns the index of an identical existing context or appends a new one; throws on kind
        /// zero, a negative id, an empty payload or one over 262144 bytes, and when the context or
        /// arena budget is full.
        /// </summary>
        internal int AddContext(byte kind, int id, ReadOnlySpan<byte> payload)
        {
            if (kind == 0 || id < 0 || payload.Length < 1 || payload.Length > 256 << 10) throw new ArgumentException("Invalid presentation context");
            // A 64-bit FNV-1a hash over the payload; it only narrows candidates, and the byte
            // comparison below decides equality.
            ulong h = 14695981039346656037UL; for (int i = 0; i < payload.Length; ++i) h = (h ^ payload[i]) * 1099511628211UL;
            var key = new ContextKey(kind, id, payload.Length, h);
            int head;
            if (_heads.TryGetValue(key, out head))
            {
                // Compare bytes only on same-key collisions and retain colliding
                // contexts if they ever differ.
                for (int i = head - 1; i >= 0; i = ContextStorage[i].Next)
                    if (Payload(i).SequenceEqual(payload)) return i;
            }
            if (ContextCount == Limits.Contexts || payload.Length > Arena.Length - ArenaUsed)
                throw new InvalidOperationException("Presentation context budget exceeded");
            int index = ContextCount++;
            // When TryGetValue failed, head is 0 and Next becomes -1; otherwise the new context
            // links back to the previous newest. Example: a key first stored at index 3 sets its
            // head to 4, and a differing payload with that key at index 7 gets Next 3 and head 8.
            ContextStorage[index] = new AuthorityPresentationContext(kind, id, ArenaUsed,
                payload.Length, h, head - 1);
            payload.CopyTo(new Span<byte>(Arena, ArenaUsed, payload.Length)); ArenaUsed += payload.Length;
            _heads[key] = index + 1; return index;
        }
        internal int AddEvent(int phase, int room, int tick, int ordinal, in SimEvent value)
        {
            if (EventCount == Limits.Events) throw new InvalidOperationException("Presentation event budget exceeded");
            int index = EventCount++;
            // Events always start with no references; AddEventContext attaches them afterwards.
            EventStorage[index] = new AuthorityPresentationEvent(phase, room, tick, ordinal, in value);
            return index;
        }
        internal void AddEventContext(int eventIndex, int context)
        {
            // Adding a context the event already references does nothing, so references stay
            // unique per event; a 33rd distinct one throws.
            var e = Event(eventIndex); int row = eventIndex * MaxContextsPerEvent;
            for (int i = 0; i < e.ContextCount; ++i)
                if (ReferenceStorage[row + i] == context) return;
            if (e.ContextCount == MaxContextsPerEvent)
                throw new InvalidOperationException("Presentation event reference budget exceeded");
            ReferenceStorage[row + e.ContextCount] = context;
            // The event struct is readonly, so the count is raised by storing a rebuilt copy.
            EventStorage[eventIndex] = e.WithContexts(e.ContextCount + 1);
        }
        /// <summary>
        /// Replaces the target's contents with an exact copy, including the discontinuity flag,
        /// epoch, room, tick and key index; copying onto itself does nothing.
        /// </summary>
        public void CopyTo(AuthorityPresentationBatch target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (ReferenceEquals(this, target)) return;
            // Equal limits guarantee that every source array length fits the target's arrays.
            if (!Limits.Equals(target.Limits)) throw new ArgumentException("Presentation capacities differ");
            // Clear empties the target's key index before the Add loop below, so Add never meets
            // an existing key; it also raises the target's Revision.
            target.Clear(Discontinuity); target.PhaseEpoch = PhaseEpoch;
            target.RoomGeneration = RoomGeneration; target.LastTick = LastTick;
            Array.Copy(EventStorage, target.EventStorage, EventCount);
            Array.Copy(ContextStorage, target.ContextStorage, ContextCount);
            // Whole rows are copied, including unused slots past each event's ContextCount.
            Array.Copy(ReferenceStorage, target.ReferenceStorage, EventCount * MaxContextsPerEvent);
            Array.Copy(Arena, target.Arena, ArenaUsed);
            Array.Copy(EndedStorage, target.EndedStorage, EndedCount);
            Array.Copy(BurstStorage, target.BurstStorage, BurstCount);
            Array.Copy(StrikeStorage, target.StrikeStorage, StrikeCount);
            target.EventCount = EventCount; target.ContextCount = ContextCount;
            target.EndedCount = EndedCount; target.BurstCount = BurstCount;
            target.StrikeCount = StrikeCount; target.ArenaUsed = ArenaUsed;
            foreach (KeyValuePair<ContextKey, int> item in _heads) target._heads.Add(item.Key, item.Value);
        }
        readonly struct ContextKey : IEquatable<ContextKey>
        {
            readonly byte _kind; readonly int _id, _length; readonly ulong _hash;
            internal ContextKey(byte kind, int id, int length, ulong hash)
            { _kind = kind; _id = id; _length = length; _hash = hash; }
            public bool Equals(ContextKey other) => _kind == other._kind && _id == other._id &&
                _length == other._length && _hash == other._hash;
            public override bool Equals(object value) => value is ContextKey && Equals((ContextKey)value);
            /// <summary>
            /// Folds both halves of the payload hash together with the id, scaled length and kind;
            /// Equals still compares all four fields.
            /// </summary>
            public override int GetHashCode() => unchecked((int)_hash ^ (int)(_hash >> 32) ^
                _id ^ (_length * 397) ^ _kind);
        }
    }
}
