/*
 * Encodes and decodes the authority snapshot datagram and a separate fixed-size warning datagram.
 * Write first runs Size to learn the exact length and record count. It then emits a 68-byte
 * little-endian header, removal records, changed-entity records with zig-zag varint deltas, and
 * the events. Read reverses this: it rebuilds entities on a copy of the baseline and rejects any
 * packet that fails a range, ordering or canonical-encoding check. Writer and Reader are shared
 * cursors that AuthorityWarnings also uses for its 64-byte packets. AuthorityWarnings keeps a
 * 128-slot table that Observe fills on the sender, WriteNext drains under a per-tick budget, and
 * Receive fills on the receiver.
 */
using System;
using System.Runtime.CompilerServices;
using Conflux.Sim;

namespace Conflux.Net;

/// <summary>
/// One compact, datagram-safe authority packet.  A packet may target any older
/// baseline retained by the sender.
/// <code>
/// I32 magic 0x31414843 ("CHA1") I32 revision 11 I32 epoch I32 tick
/// I32 ack I32 eventFloor I32 latestEvent I32 entityCount I32 eventCount
/// I32 reset I32 bytesPerEvent I32 recoveryToken I32 pressAck
/// I32 inputMask low/high I32 baselineTick I32 recordCount
///
/// records: I32 absolute id, I32 changedFieldMask (-1 removes the entity),
///    packed zig-zag deltas,
/// eventCount × eight packed zig-zag I32 fields.
/// </code>
/// Unchanged entities are omitted entirely.
/// </summary>
public static class AuthorityCodec
{
    /// <summary>
    /// Read rejects a packet whose first int differs, and AuthorityWarnings uses a different first
    /// int, so the two datagram kinds are told apart by their first four bytes.
    /// </summary>
    public const int Magic = 0x31414843;
    /// <summary>
    /// Protocol revision 11.  Packets carrying any other revision are never
    /// accepted.
    /// </summary>
    public const int Revision = 11;
    /// <summary>
    /// Seventeen 4-byte header ints: 17 × 4 = 68. BaselineTick relies on the baseline tick being
    /// the sixteenth of them, at byte offset 60.
    /// </summary>
    public const int HeaderBytes = 68;
    public const int EntityBytes = 123;
    /// <summary>Fixed-width equivalent: Sequence, Tick, Type, Subject, Other, X, Y, Amount.</summary>
    public const int EventBytes = 8 * 5;

    /// <summary>The 23 independently mutable artist fields.</summary>
    private const int Fields = 23;
    /// <summary>Mask for all persistent fields.</summary>
    private const int AllFields = (1 << Fields) - 1;
    /// <summary>
    /// Read rejects any length above this before parsing anything.
    /// </summary>
    public const int MaxBytes = 72260;
    /// <summary>
    /// Exact size of a full snapshot, as Write emits it with no baseline.
    /// </summary>
    public static int BytesFor(AuthorityFrame f)
    {
        return Size(f, null, out _);
    }

    /// <summary>
    /// Exact size of the diff against baseline, from the same Size pass Write uses, so it equals
    /// Write's return value.
    /// </summary>
    public static int BytesFor(AuthorityFrame f, AuthorityFrame baseline)
    {
        return Size(f, baseline, out _);
    }

    /// <summary>
    /// Bit i is set when field i differs. With previous defaulted (no baseline match), every
    /// non-zero field is flagged: an entity whose only non-zero field is X gives mask 0b10.
    /// </summary>
    private static int Mask(AuthorityEntity e, AuthorityEntity previous)
    {
        int changed = 0;
        for (int i = 0; i < Fields; i++)
            if (Field(e, i) != Field(previous, i)) changed |= 1 << i;
        return changed;
    }

    /// <summary>
    /// Maps small magnitudes of either sign to small unsigned values (0→0, -1→1, 1→2, -2→3), so
    /// negative deltas also pack into few bytes.
    /// </summary>
    private static uint ZigZag(int value)
    {
        return unchecked((uint)((value << 1) ^ (value >> 31)));
    }

    /// <summary>
    /// Length of the 7-bit varint Writer.Pack emits. For 63, zig-zag gives 126 and the length is 1
    /// byte; for 64, zig-zag gives 128 and the length is 2 bytes. Any int needs at most 5.
    /// </summary>
    private static int PackedBytes(int value)
    {
        uint v = ZigZag(value);
        int b = 1;
        while (v >= 0x80u) { b++; v >>= 7; }
        return b;
    }

    /// <summary>
    /// Measures one changed record: entity id and changed-field mask plus its
    /// consecutively packed deltas.
    /// </summary>
    private static int RecordBytes(int mask, AuthorityEntity entity, AuthorityEntity previous)
    {
        // Eight bytes cover the fixed id and mask ints that precede the deltas.
        int bytes = 8;
        for (int i = 0; i < Fields; i++)
            if ((mask & (1 << i)) != 0)
                bytes += PackedBytes(Field(entity, i) - Field(previous, i));
        return bytes;
    }

    private static int EventSize(AuthorityEvent e)
    {
        // Each field costs 1 to 5 bytes, so an event is at least 8 bytes; Read relies on that
        // minimum when reserving the tail of the packet.
        return PackedBytes(e.Sequence) + PackedBytes(e.Tick) + PackedBytes(e.Type) +
            PackedBytes(e.Subject) + PackedBytes(e.Other) + PackedBytes(e.X) +
            PackedBytes(e.Y) + PackedBytes(e.Amount);
    }

    /// <summary>
    /// Mirrors Write's record selection: one 8-byte removal record per baseline entity absent from
    /// f, and one record per entity of f that is new or has a non-zero mask. records counts both
    /// kinds and becomes the header's record count. A change to what Write emits must be made here
    /// too, or Write's buffer check and returned length no longer match the bytes written.
    /// </summary>
    private static int Size(AuthorityFrame f, AuthorityFrame baseline, out int records)
    {
        int bytes = HeaderBytes;
        records = 0;
        for (int i = 0; i < f.EventCount; i++) bytes += EventSize(f.Events[i]);
        if (baseline != null)
            for (int i = 0; i < baseline.Count; i++)
                if (!f.Find(baseline.Entities[i].Id, out _)) { bytes += 8; records++; }
        for (int i = 0; i < f.Count; i++)
        {
            AuthorityEntity entity = f.Entities[i];
            AuthorityEntity previous = default;
            // previous stays default when there is no baseline or no match, so the whole entity is
            // sent as deltas from zero.
            bool found = baseline != null && baseline.Find(entity.Id, out previous);
            int mask = Mask(entity, previous);
            // A matched entity with mask 0 is omitted. An unmatched one is sent even when every
            // field is zero, so the receiver learns it exists.
            if (!found || mask != 0) { bytes += RecordBytes(mask, entity, previous); records++; }
        }
        return bytes;
    }

    /// <summary>Full snapshot (baseline == null) or a bounded diff against a strictly older baseline.</summary>
    public static int Write(AuthorityFrame f, byte[] buffer)
    {
        return Write(f, buffer, null);
    }

    /// <summary>
    /// Full snapshot (baseline == null) or a bounded, ordered diff against a
    /// strictly older baseline.
    /// </summary>
    public static int Write(AuthorityFrame f, byte[] buffer, AuthorityFrame baseline)
    {
        // Caps of 512 entities and 128 events match Read. A diff also needs the same epoch, a
        // strictly older baseline tick, no reset and no recovery token, which Read checks again on
        // the receiving side.
        if (f.Count < 0 || f.Count > 512 ||
            f.EventCount < 0 || f.EventCount > 128 ||
            (baseline != null && (baseline.Epoch != f.Epoch || baseline.Tick >= f.Tick || f.Reset || f.RecoveryToken != 0)))
            throw new ArgumentOutOfRangeException(nameof(f));
        // Sizing happens before any byte is written, so a short buffer throws without leaving a
        // partial packet behind.
        int need = Size(f, baseline, out int records);
        if (buffer == null || buffer.Length < need) throw new ArgumentOutOfRangeException(nameof(buffer));
        var w = new Writer(buffer);
        w.Put(Magic);
        w.Put(Revision);
        w.Put(f.Epoch);
        w.Put(f.Tick);
        w.Put(f.Ack);
        w.Put(f.EventFloor);
        w.Put(f.LatestEvent);
        w.Put(f.Count);
        w.Put(f.EventCount);
        w.Put(f.Reset ? 1 : 0);
        // The per-event header value is the constant 24 here, and Read rejects any other value.
        w.Put(24);
        w.Put(f.RecoveryToken);
        w.Put(f.PressAck);
        // The 64-bit input mask is split into the low 32 bits, then the high 32 bits; Read
        // recombines them in that order.
        w.Put((int)f.InputMask);
        w.Put((int)(f.InputMask >> 32));
        // -1 marks a full snapshot, and Read then requires the record count to equal the entity
        // count.
        w.Put(baseline != null ? baseline.Tick : -1);
        w.Put(records);
        // Removal records come before changed records; the mask -1 tells Read to delete that id
        // from its baseline copy.
        if (baseline != null)
            for (int i = 0; i < baseline.Count; i++)
                if (!f.Find(baseline.Entities[i].Id, out _)) { w.Put(baseline.Entities[i].Id); w.Put(-1); }
        for (int i = 0; i < f.Count; i++)
        {
            AuthorityEntity e = f.Entities[i];
            AuthorityEntity previous = default;
            bool found = baseline != null && baseline.Find(e.Id, out previous);
            int mask = Mask(e, previous);
            if (!found || mask != 0)
            {
                w.Put(e.Id);
                w.Put(mask);
                for (int field = 0; field < Fields; field++)
                    if ((mask & (1 << field)) != 0)
                        w.Pack(Field(e, field) - Field(previous, field));
            }
        }
        // Events follow the records with no length marker of their own; Read locates them only by
        // position and count.
        for (int i = 0; i < f.EventCount; i++)
        {
            AuthorityEvent e = f.Events[i];
            w.Pack(e.Sequence);
            w.Pack(e.Tick);
            w.Pack(e.Type);
            w.Pack(e.Subject);
            w.Pack(e.Other);
            w.Pack(e.X);
            w.Pack(e.Y);
            w.Pack(e.Amount);
        }
        return need;
    }

    /// <summary>
    /// Accepts full snapshots only; a diff packet fails because no baseline is supplied.
    /// </summary>
    public static bool Read(byte[] buffer, int length, AuthorityFrame f)
    {
        return Read(buffer, length, f, null);
    }

    /// <summary>
    /// Strict deserializer.  A diff packet needs the exact baseline it was
    /// written against, and that baseline must not be the destination frame;
    /// packets that say "full" must not receive a baseline at all.
    /// </summary>
    public static bool Read(byte[] buffer, int length, AuthorityFrame f, AuthorityFrame baseline)
    {
        // The length must cover the whole header and be bounded by both the buffer and MaxBytes
        // before any int is read.
        if (buffer == null || length < HeaderBytes || length > buffer.Length || length > MaxBytes) return false;
        var r = new Reader(buffer);
        if (r.Get() != Magic || r.Get() != Revision) return false;
        int epoch = r.Get();
        int tick = r.Get();
        int ack = r.Get();
        int floor = r.Get();
        int latest = r.Get();
        int total = r.Get();
        int eventCount = r.Get();
        int reset = r.Get();
        int bytesPerEvent = r.Get();
        int recovery = r.Get();
        int press = r.Get();
        // Each half is widened through uint first, so the low word is not sign-extended into the
        // high bits.
        ulong inputMask = unchecked((uint)r.Get());
        inputMask |= (ulong)unchecked((uint)r.Get()) << 32;
        int baselineTick = r.Get();
        // Despite its name, this counts all records, removals and changes alike, matching the
        // records value Write emits.
        int removals = r.Get();
        // A diff is accepted only with a baseline object distinct from f, of the same epoch and
        // the exact tick, older than this tick, and with no reset or recovery. A full packet must
        // carry one record per entity. floor > latest + 1 is computed in long, so latest =
        // int.MaxValue cannot overflow.
        if (bytesPerEvent != 24 || recovery < 0 || press < 0 ||
            epoch < 1 || tick < 0 || ack < 0 || floor < 1 || latest < 0 ||
            floor > (long)latest + 1 || total < 0 || total > 512 ||
            eventCount < 0 || eventCount > 128 ||
            reset < 0 || reset > 1 || removals < 0 || removals > 1024 || baselineTick < -1 ||
            (baselineTick >= 0 && (baseline == null || ReferenceEquals(baseline, f) || baseline.Epoch != epoch ||
                baseline.Tick != baselineTick || baselineTick >= tick || reset != 0 || recovery != 0)) ||
            (baselineTick == -1 && removals != total)) return false;
        // From here f is overwritten in place; a later false return does not restore it, so f then
        // holds a partly decoded frame.
        f.Epoch = epoch;
        f.Tick = tick;
        f.Ack = ack;
        f.EventFloor = floor;
        f.LatestEvent = latest;
        // A diff edits a copy of the baseline's entities, while a full snapshot starts empty and
        // each record adds one entity.
        f.Count = baselineTick < 0 ? 0 : baseline.Count;
        f.EventCount = eventCount;
        f.Reset = reset != 0;
        if (baselineTick >= 0)
            Array.Copy(baseline.Entities, f.Entities, baseline.Count);
        f.RecoveryToken = recovery;
        f.PressAck = press;
        f.InputMask = inputMask;
        // Ids already seen in this packet, so a repeated id is rejected; 1024 matches the record
        // cap checked above.
        Span<int> removed = stackalloc int[1024];
        // Every event takes at least 8 packed bytes, so records must end before the last
        // eventCount × 8 bytes. For example, length 200 with 10 events leaves records only bytes
        // 68 to 119.
        int recordEnd = length - eventCount * 8;
        for (int i = 0; i < removals; i++)
        {
            if (r.At + 8 > recordEnd) return false;
            int removedId = r.Get();
            int changedId = r.Get();
            // Id 0 is refused. A mask other than the removal marker -1 may set only the 23 field
            // bits.
            if (removedId == 0 || (changedId != -1 && (changedId & ~AllFields) != 0)) return false;
            for (int j = 0; j < i; j++) if (removed[j] == removedId) return false;
            removed[i] = removedId;
            int at = -1;
            // Linear search of the working copy: a found entity is edited in place, otherwise a
            // new one is created.
            for (int j = 0; j < f.Count; j++) if (f.Entities[j].Id == removedId) { at = j; break; }
            if (changedId == -1)
            {
                if (baselineTick < 0 || at < 0) return false;
                // Removal swaps the last entity into the hole, so entity order is not preserved
                // across diffs.
                f.Entities[at] = f.Entities[--f.Count];
                continue;
            }
            // A new entity starts from defaults with only the id set, so its deltas act as
            // absolute values.
            var e = at >= 0 ? f.Entities[at] : new AuthorityEntity { Id = removedId };
            for (int field = 0; field < Fields; field++)
                if ((changedId & (1 << field)) != 0)
                {
                    // Deltas may not run into the event area reserved by recordEnd.
                    if (!r.Unpack(recordEnd, out int delta)) return false;
                    SetField(ref e, field, Field(e, field) + delta);
                }
            // Each decoded entity must keep a non-zero id, a category from Player to DoorOpening,
            // and a non-negative radius.
            if (e.Id == 0 || e.Category < AuthorityKind.Player || e.Category > AuthorityKind.DoorOpening || e.Radius < 0) return false;
            if (at < 0)
            {
                // Adding a 513th entity fails instead of writing past the entity limit.
                if (f.Count == 512) return false;
                at = f.Count++;
            }
            f.Entities[at] = e;
        }
        // The final count must equal the header's entity count, which ties the applied diff to the
        // total the sender had.
        if (f.Count != total) return false;
        // Event sequences must run consecutively from EventFloor. With floor 5, events must be 5,
        // 6, 7 and so on, none above LatestEvent, each tick from 0 to tick, and each type a
        // defined SimEventType index.
        int sequence = floor - 1;
        for (int i = 0; i < eventCount; i++)
        {
            if (!r.Unpack(length, out int eventSequence) || !r.Unpack(length, out int eventTick) ||
                !r.Unpack(length, out int type) || !r.Unpack(length, out int subject) ||
                !r.Unpack(length, out int other) || !r.Unpack(length, out int x) ||
                !r.Unpack(length, out int y) || !r.Unpack(length, out int amount))
                return false;
            var evt = new AuthorityEvent
            {
                Sequence = eventSequence, Tick = eventTick, Type = type, Subject = subject,
                Other = other, X = x, Y = y, Amount = amount
            };
            if (evt.Sequence != sequence + 1 || evt.Sequence > latest ||
                evt.Tick < 0 || evt.Tick > tick || evt.Type < 0 || evt.Type >= EventTypes) return false;
            sequence = evt.Sequence;
            f.Events[i] = evt;
        }
        // Trailing bytes after the last event invalidate the packet, so each frame has exactly one
        // accepted length.
        return r.At == length;
    }

    /// <summary>
    /// Peeks the baseline tick at byte offset 60 without checking magic or revision. It returns -1,
    /// the full-snapshot marker, when the buffer is too short.
    /// </summary>
    internal static int BaselineTick(byte[] bytes, int length)
    {
        if (bytes == null || length < HeaderBytes || length > bytes.Length) return -1;
        var r = new Reader(bytes) { At = 60 };
        return r.Get();
    }

    /// <summary>
    /// Read accepts event type values from 0 up to this count minus one.
    /// </summary>
    private static readonly int EventTypes = Enum.GetValues(typeof(SimEventType)).Length;

    internal struct Writer
    {
        private readonly byte[] _b;
        public int At;
        public Writer(byte[] b) { _b = b; At = 0; }
        /// <summary>
        /// Little-endian with no bounds check of its own; callers size the buffer first.
        /// </summary>
        public void Put(int v) { for (int i = 0; i < 4; i++) _b[At++] = (byte)(v >> (8 * i)); }
        public void Pack(int value)
        {
            uint v = ZigZag(value);
            // Low 7 bits per byte, with the high bit set while more bytes follow.
            while (v >= 0x80u) { _b[At++] = (byte)((v & 0x7Fu) | 0x80u); v >>= 7; }
            _b[At++] = (byte)v;
        }
    }

    internal struct Reader
    {
        private readonly byte[] _b;
        public int At;
        public Reader(byte[] b) { _b = b; At = 0; }
        public int Get()
        {
            int v = 0;
            // Little-endian reassembly with no length limit of its own; Read checks the length
            // before the header reads.
            for (int i = 0; i < 4; i++) v |= _b[At++] << (8 * i);
            return v;
        }

        /// <summary>
        /// Reads one canonical zig-zag varint that must finish before end; any truncated, oversized
        /// or non-minimal encoding returns false.
        /// </summary>
        public bool Unpack(int end, out int value)
        {
            value = 0;
            uint v = 0u;
            for (int shift = 0; shift <= 28; shift += 7)
            {
                if (At >= end) return false;
                byte b = _b[At++];
                // The fifth byte of a valid uint32 may contain only bits 28-31.
                if (shift == 28 && b > 0x0F) return false;
                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    if (shift != 0 && b == 0) return false; // canonical form: unique per value
                    // Undoes zig-zag: v=3 gives 1 ^ -1 = -2, and v=4 gives 2 ^ 0 = 2.
                    value = unchecked((int)((v >> 1) ^ (0 - (v & 1))));
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Fixed field order for masks and deltas, where bit i of a mask is field i here. Index 22 and
    /// anything larger return GeometryOrder. Reordering these cases changes the wire format.
    /// </summary>
    private static int Field(AuthorityEntity e, int field)
    {
        switch (field)
        {
            case 0: return e.Tag;
            case 1: return e.X;
            case 2: return e.Y;
            case 3: return e.DX;
            case 4: return e.DY;
            case 5: return e.Radius;
            case 6: return e.Health;
            case 7: return e.MaxHealth;
            case 8: return e.TX;
            case 9: return e.TY;
            case 10: return e.Start;
            case 11: return e.End;
            case 12: return e.Aux;
            case 13: return e.Speed;
            case 14: return e.Root;
            case 15: return e.DashX;
            case 16: return e.DashY;
            case 17: return e.Gold;
            case 18: return e.Xp;
            case 19: return e.Level;
            case 20: return e.PushX;
            case 21: return e.PushY;
            default: return e.GeometryOrder;
        }
    }

    /// <summary>
    /// Inverse of Field for indices 0 to 22; other indices change nothing.
    /// </summary>
    private static void SetField(ref AuthorityEntity e, int field, int value)
    {
        switch (field)
        {
            case 0: e.Tag = value; break;
            case 1: e.X = value; break;
            case 2: e.Y = value; break;
            case 3: e.DX = value; break;
            case 4: e.DY = value; break;
            case 5: e.Radius = value; break;
            case 6: e.Health = value; break;
            case 7: e.MaxHealth = value; break;
            case 8: e.TX = value; break;
            case 9: e.TY = value; break;
            case 10: e.Start = value; break;
            case 11: e.End = value; break;
            case 12: e.Aux = value; break;
            case 13: e.Speed = value; break;
            case 14: e.Root = value; break;
            case 15: e.DashX = value; break;
            case 16: e.DashY = value; break;
            case 17: e.Gold = value; break;
            case 18: e.Xp = value; break;
            case 19: e.Level = value; break;
            case 20: e.PushX = value; break;
            case 21: e.PushY = value; break;
            case 22: e.GeometryOrder = value; break;
        }
    }
}

/// <summary>
/// Warning geometry carries its own observation stamp and is persistent
/// until its absence/deactivation is delivered.
/// </summary>
public sealed class AuthorityWarnings
{
    /// <summary>
    /// 128 slots, 64-byte datagrams (16 ints), and at most 8 sends per observed tick from
    /// WriteNext.
    /// </summary>
    public const int Capacity = 128, Bytes = 64, PerTick = 8;
    /// <summary>
    /// Keeps a warning datagram distinct from an authority frame.
    /// </summary>
    private const int Magic = 0x57414843;
    /// <summary>
    /// Counts the times Allocate found no reusable slot and a warning was dropped.
    /// </summary>
    public long Overflow { get; private set; }

    /// <summary>
    /// Stamp is the tick of the stored state, Remaining is the number of sends still owed, and
    /// SentAt blocks a second send within one tick.
    /// </summary>
    private struct Entry { public AuthorityEntity Entity; public int Stamp; public int Remaining; public int SentAt; public bool Active; }
    private readonly Entry[] _entries = new Entry[Capacity];
    /// <summary>
    /// Only a sender schedules sends: Observe sets Remaining to 3 on a sender and 0 otherwise, and
    /// WriteNext returns 0 unless this flag is set.
    /// </summary>
    private readonly bool _sender;
    /// <summary>
    /// _floor is the newest observed tick, _cursor is WriteNext's round-robin position, and _budget
    /// is the number of sends left in the current tick.
    /// </summary>
    private int _epoch, _floor, _cursor, _budget;
    public AuthorityWarnings(bool sender = false) => _sender = sender;

    /// <summary>
    /// Rewrites the token of an already written warning datagram.
    /// </summary>
    public static void Retarget(byte[] bytes, int token)
    {
        if (bytes == null || bytes.Length < Bytes || token < 1) throw new ArgumentOutOfRangeException(nameof(token));
        // The token is the fourth int, at byte offset 12.
        new AuthorityCodec.Writer(bytes) { At = 4 * 3 }.Put(token);
    }

    public static bool IsWarning(AuthorityEntity e)
    {
        return e.Telegraph && (e.Category == AuthorityKind.AttackMark || e.Category == AuthorityKind.BossMark || e.Category == AuthorityKind.Hazard);
    }

    /// <summary>Cheap, non-allocating datagram peek.</summary>
    public static bool IsPacket(byte[] bytes, int length)
    {
        // Compares only the first int against this class's magic.
        return bytes != null && length >= 4 && length <= bytes.Length &&
            new AuthorityCodec.Reader(bytes).Get() == Magic;
    }

    public void Clear()
    {
        Array.Clear(_entries, 0, Capacity);
        // The budget is zeroed as well, so nothing is sent until Observe runs again.
        _epoch = _floor = _cursor = _budget = 0;
    }

    private int Find(int id)
    {
        for (int i = 0; i < Capacity; i++) if (_entries[i].Entity.Id == id) return i;
        return -1;
    }

    private int Allocate()
    {
        for (int i = 0; i < Capacity; i++)
            if (_entries[i].Entity.Id == 0 || (!_entries[i].Active && _entries[i].Remaining == 0 && _entries[i].Stamp <= _floor)) return i;
        Overflow++;
        return -1;
    }

    public void Observe(AuthorityFrame frame)
    {
        // A new epoch discards all warnings and restores the budget.
        if (_epoch != frame.Epoch) { Clear(); _epoch = frame.Epoch; _budget = PerTick; }
        // Frames older than the newest observed tick are ignored; repeating the same tick is
        // processed but does not refill the budget.
        if (frame.Tick < _floor) return;
        if (frame.Tick > _floor) _budget = PerTick;
        _floor = frame.Tick;
        for (int i = 0; i < Capacity; i++)
        {
            ref Entry e = ref _entries[i];
            // Entries stamped after this frame are left alone, so an older state cannot overwrite
            // them.
            if (!e.Active || e.Stamp > frame.Tick) continue;
            // A warning missing from the frame, or no longer a warning, is deactivated; on a
            // sender it is queued for three sends of the inactive state.
            if (!frame.Find(e.Entity.Id, out AuthorityEntity live) || !IsWarning(live))
            { e.Active = false; e.Stamp = frame.Tick; e.Remaining = _sender ? 3 : 0; }
        }
        for (int i = 0; i < frame.Count; i++)
        {
            AuthorityEntity e = frame.Entities[i];
            if (!IsWarning(e)) continue;
            int at = Find(e.Id); if (at < 0) at = Allocate();
            // Also skips a slot whose stamp is newer than this frame.
            if (at < 0 || _entries[at].Stamp > frame.Tick) continue;
            ref Entry target = ref _entries[at];
            // Only activation or a change to Start, End or Tag schedules resends. Other changes
            // update the stored copy, which any sends still owed will carry.
            bool changed = !target.Active || target.Entity.Start != e.Start ||
                target.Entity.End != e.End || target.Entity.Tag != e.Tag;
            target.Entity = e; target.Stamp = frame.Tick; target.Active = true;
            // Setting SentAt one tick back lets WriteNext send the entry within this same tick.
            if (changed) { target.Remaining = _sender ? 3 : 0; target.SentAt = frame.Tick - 1; }
        }
    }

    public int WriteNext(int token, byte[] bytes)
    {
        // Returns 0 when nothing can be sent: not a sender, budget spent, token below 1, or a
        // buffer shorter than 64 bytes.
        if (!_sender || _budget == 0 || token < 1 || bytes == null || bytes.Length < Bytes) return 0;
        // Starting from _cursor, each slot is visited at most once per call, and the cursor
        // advances, so repeated calls spread sends across entries.
        for (int attempts = 0; attempts < Capacity; attempts++)
        {
            int at = _cursor;
            _cursor = (_cursor + 1) % Capacity;
            ref Entry e = ref _entries[at];
            // An entry is sent at most once per observed tick.
            if (e.Remaining == 0 || e.SentAt == _floor) continue;
            e.SentAt = _floor; e.Remaining--; _budget--;
            AuthorityEntity k = e.Entity;
            var w = new AuthorityCodec.Writer(bytes);
            // The layout is magic, revision, epoch, token, stamp, active flag, then ten entity
            // ints; Receive reads them in the same order.
            w.Put(Magic); w.Put(AuthorityCodec.Revision); w.Put(_epoch); w.Put(token); w.Put(e.Stamp);
            w.Put(e.Active ? 1 : 0); w.Put(k.Id); w.Put(k.Tag); w.Put(k.X); w.Put(k.Y); w.Put(k.TX); w.Put(k.TY);
            w.Put(k.Radius); w.Put(k.Start); w.Put(k.End); w.Put(k.Aux);
            return Bytes;
        }
        return 0;
    }

    public bool Receive(byte[] bytes, int length, int epoch, int token, int confirmedTick, out int stamp)
    {
        stamp = 0;
        // Only exactly 64 bytes carrying the warning magic go further.
        if (length != Bytes || !IsPacket(bytes, length)) return false;
        var r = new AuthorityCodec.Reader(bytes);
        r.Get();
        if (r.Get() != AuthorityCodec.Revision || r.Get() != epoch || r.Get() != token) return false;
        int stampedTick = r.Get(), active = r.Get();
        var k = new AuthorityEntity { Id=r.Get(), Tag=r.Get(), X=r.Get(), Y=r.Get(), TX=r.Get(), TY=r.Get(), Radius=r.Get(), Start=r.Get(), End=r.Get(), Aux=r.Get() };
        // The stamp must be newer than confirmedTick and at most 60 ticks ahead, computed in long:
        // confirmed 100 accepts 101 through 160. Start must precede End, and the radius must not
        // be negative.
        if (stampedTick <= confirmedTick || (long)stampedTick - confirmedTick > 60 ||
            active < 0 || active > 1 || k.Id == 0 || !IsWarning(k) || k.Start < 0 || k.End <= k.Start || k.Radius < 0) return false;
        int at = Find(k.Id); if (at < 0) at = Allocate();
        // An existing entry whose stamp is at or above the incoming one wins, so late or repeated
        // datagrams are dropped.
        if (at < 0 || (_entries[at].Entity.Id != 0 && _entries[at].Stamp >= stampedTick)) return false;
        // Remaining stays 0, so a receiving table never owes sends of its own.
        _entries[at] = new Entry { Entity = k, Stamp = stampedTick, Active = active == 1 };
        stamp = stampedTick; return true;
    }

    /// <summary>Returns the warning at <paramref name="index"/> only while it is active at <paramref name="hostTick"/>.</summary>
    public bool Sample(int index, double hostTick, out AuthorityEntity entity)
    {
        entity = default;
        if (index < 0 || index >= Capacity) return false;
        Entry e = _entries[index];
        // hostTick is a double, so a fractional tick samples inside the window from Start
        // (inclusive) to End (exclusive).
        if (!e.Active || hostTick < e.Entity.Start || hostTick >= e.Entity.End) return false;
        entity = e.Entity;
        return true;
    }
}
