/*
 * Turns a room outcome the host has confirmed into a little-endian byte payload and back, with the
 * host's id carried beside the payload rather than inside it. Bytes gives the exact length that
 * Write will produce. Write fills the front of the caller's buffer in a fixed order. Read walks
 * the same order back, checks the length before each section, and rejects undefined enums, bad
 * flags and leftover bytes. ValidAt says whether the outcome still applies at a given tick.
 */
using System;
using System.Buffers.Binary;
using Conflux.Sim;

namespace Conflux.Net;

/// <summary>
/// A room outcome the host has confirmed, numbered by the host so peers play each one once.
/// </summary>
public readonly struct ConfirmedRoomOutcome
{
    public readonly int Id;
    public readonly RoomOutcome Outcome;
    /// <summary>
    /// An outcome is retained for 60 ticks after its own tick, like every effect end other than a
    /// meteor's.
    /// </summary>
    internal const int RetainedTicks = 60;
    /// <summary>
    /// Two 4-byte ints (kind, element) and ten 8-byte scalars: 8 + 80 = 88.
    /// </summary>
    const int StrikeBytes = 88;

    public ConfirmedRoomOutcome(int id, RoomOutcome outcome) { Id = id; Outcome = outcome; }

    /// <summary>
    /// The payload: tick, packed event, cause, radius, doors-locked flag, then a presence byte and
    /// body for the retired effigy and for the strike.
    /// </summary>
    public int Bytes => 4 + AuthorityPresentationCodec.PackSimEvent(Span<byte>.Empty, Outcome.Event) + 1 + 8 + 1 +
        1 + (Outcome.RetiredEffigy is { } effigy ? WorldSnapshot.GameRecordBytes(effigy) : 0) +
        1 + (Outcome.Strike.HasValue ? StrikeBytes : 0);

    /// <summary>
    /// Writes the payload at the start of buffer and returns its length.
    /// </summary>
    public int Write(byte[] buffer)
    {
        // The full length is worked out first, so a short buffer throws before any byte is
        // written.
        int n = Bytes;
        if (buffer == null || buffer.Length < n) throw new ArgumentException("Room outcome buffer too small");
        var span = buffer.AsSpan();
        int at = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(at), Outcome.Tick); at += 4;
        at += AuthorityPresentationCodec.PackSimEvent(span.Slice(at), Outcome.Event);
        // The cause goes in its own single byte after the packed event, and Read puts it back into
        // the event from there.
        buffer[at++] = (byte)Outcome.Event.Cause;
        // The raw value is written, so SimScalar.FromRaw in Read gets back exactly the same
        // scalar.
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(at), Outcome.Radius.Raw); at += 8;
        buffer[at++] = (byte)(Outcome.DoorsLocked ? 1 : 0);
        // Each presence byte is 1 or 0, and Read's Flag throws on any other value.
        buffer[at++] = (byte)(Outcome.RetiredEffigy != null ? 1 : 0);
        if (Outcome.RetiredEffigy != null) at += WorldSnapshot.WriteGameRecord(Outcome.RetiredEffigy, buffer, at);
        buffer[at++] = (byte)(Outcome.Strike.HasValue ? 1 : 0);
        if (Outcome.Strike is { } strike)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(at), (int)strike.Kind); at += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(at), (int)strike.Element); at += 4;
            // The order here must match s[0]..s[9] in Read: the capsule's A and B, its radius,
            // then origin, direction and body radius.
            foreach (SimScalar value in new[] { strike.Shape.A.X, strike.Shape.A.Y, strike.Shape.B.X, strike.Shape.B.Y,
                strike.Shape.Radius, strike.Origin.X, strike.Origin.Y, strike.Direction.X, strike.Direction.Y, strike.BodyRadius })
            { BinaryPrimitives.WriteInt64LittleEndian(span.Slice(at), value.Raw); at += 8; }
        }
        return at;
    }

    /// <summary>
    /// Reads a payload written by Write; a truncated, padded or out-of-range payload throws
    /// ArgumentException.
    /// </summary>
    public static ConfirmedRoomOutcome Read(int id, ArraySegment<byte> payload)
    {
        ReadOnlySpan<byte> span = payload.AsSpan();
        if (span.Length < 4) throw new ArgumentException("Truncated room outcome");
        int tick = BinaryPrimitives.ReadInt32LittleEndian(span);
        // Read needs the packed event's length before it knows where the fixed fields start.
        SimEvent value = AuthorityPresentationCodec.ReadPackedSimEvent(span.Slice(4), out int packed);
        int at = 4 + packed;
        // 11 = cause 1 + radius 8 + locked flag 1 + effigy presence flag 1. The strike's presence
        // byte is checked only after the optional effigy.
        if (span.Length < at + 11) throw new ArgumentException("Truncated room outcome");
        var cause = (AiAttack)span[at++];
        if (!Enum.IsDefined(cause)) throw new ArgumentException("Invalid room outcome cause");
        // The event is rebuilt field by field so that only its cause changes, to the byte just
        // read.
        value = new SimEvent(value.Type, value.Subject, value.Position, value.Other, value.Amount, value.Element,
            value.Reaction, value.Ability, value.Status, value.OtherElement, value.FromArea, value.Group, value.Owner,
            value.ReactionAmount, value.Crit, value.SegmentEnd, cause);
        SimScalar radius = SimScalar.FromRaw(BinaryPrimitives.ReadInt64LittleEndian(span.Slice(at))); at += 8;
        bool locked = Flag(span[at++]);
        EffigyState effigy = null;
        if (Flag(span[at++]))
        {
            effigy = new EffigyState();
            // The size comes from a new EffigyState, so it matches what Write used only if
            // GameRecordBytes gives every effigy the same size. The extra 1 in the check below
            // covers the strike presence byte.
            int bytes = WorldSnapshot.GameRecordBytes(effigy);
            if (span.Length < at + bytes + 1) throw new ArgumentException("Truncated room outcome");
            // at counts from the start of the segment, so the segment's offset is added for the
            // underlying array.
            WorldSnapshot.ReadGameRecordInto(effigy, payload.Array, payload.Offset + at, bytes);
            at += bytes;
        }
        if (span.Length < at + 1) throw new ArgumentException("Truncated room outcome");
        EnemyStrike? strike = null;
        if (Flag(span[at++]))
        {
            if (span.Length < at + StrikeBytes) throw new ArgumentException("Truncated room outcome");
            var kind = (EnemyKind)BinaryPrimitives.ReadInt32LittleEndian(span.Slice(at));
            var element = (Element)BinaryPrimitives.ReadInt32LittleEndian(span.Slice(at + 4));
            if (!Enum.IsDefined(kind) || !Enum.IsDefined(element)) throw new ArgumentException("Invalid room outcome strike");
            var s = new SimScalar[10];
            for (int i = 0; i < s.Length; i++) s[i] = SimScalar.FromRaw(BinaryPrimitives.ReadInt64LittleEndian(span.Slice(at + 8 + i * 8)));
            at += StrikeBytes;
            strike = new EnemyStrike(kind, element, new Capsule(new Vec2(s[0], s[1]), new Vec2(s[2], s[3]), s[4]),
                new Vec2(s[5], s[6]), new Vec2(s[7], s[8]), s[9]);
        }
        // Leftover bytes after the last section count as a malformed payload, not as padding to
        // ignore.
        if (at != span.Length) throw new ArgumentException("Room outcome length mismatch");
        return new ConfirmedRoomOutcome(id, new RoomOutcome(tick, in value, radius, effigy, strike, locked));
    }

    static bool Flag(byte value)
    {
        if (value > 1) throw new ArgumentException("Invalid room outcome flag");
        return value != 0;
    }

    /// <summary>
    /// With Outcome.Tick 100, ticks 100 through 159 pass. At tick 160 the gap is 60, which is not
    /// below RetainedTicks. An id of 0 or less never passes.
    /// </summary>
    internal bool ValidAt(int tick)
    {
        // A confirmed outcome holds from its own tick until RetainedTicks later.
        return Id > 0 && Outcome.Tick >= 0 && Outcome.Tick <= tick && tick - Outcome.Tick < RetainedTicks;
    }
}
