using System;
using System.Collections.Generic;
using System.Text;

namespace Conflux.Net;

/// <summary>
/// What a joiner steps into a party's world from: the roster, the drops and arrivals behind the loop, and the world
/// itself, addressed to one transport.
/// <code>
/// U8 TagJoin, I32 addressed transport id, I32 tick, I32 effective tick (-1 for a run join), U8 returning seat,
/// I64 seat origin x, I64 seat origin y, I32 input delay ticks,
/// U8 player count, I32 player ids, U8 transport id count, I32 transport ids by rank,
/// I32 drop count, (I32 player, I32 announced tick) each,
/// I32 arrival count, (I32 player, I32 effective tick, U8 kind, U8 class) each,
/// I32 world bytes, the WorldSnapshot of the world
/// </code>
/// </summary>
public sealed class JoinEnvelope
{
    private const int FixedBytes = 1 + 4 + 4 + 4 + 1 + 16 + 4 + 1 + 1 + 4 + 4 + 4;

    /// <summary>The identity fits one length byte.</summary>
    private const int MaxAuthIdBytes = 255;

    private static readonly UTF8Encoding Strict = new(false, true);

    /// <summary>Who a joiner is across runs, and the class it asks to play.</summary>
    public readonly struct Identity
    {
        public readonly string? AuthId;
        public readonly Sim.ClassId Class;

        public Identity(string? authId, Sim.ClassId cls)
        {
            AuthId = authId;
            Class = cls;
        }
    }

    public int Tick { get; private set; }
    public int EffectiveTick { get; private set; }
    public int ReturningSlot { get; private set; }
    public Sim.Vec2 SeatOrigin { get; private set; }
    public int InputDelayTicks { get; private set; }
    public IReadOnlyList<int> Players { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<int> TransportIds { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<NetLoop.DropRecord> Drops { get; private set; } = Array.Empty<NetLoop.DropRecord>();
    public IReadOnlyList<NetLoop.ArrivalRecord> Arrivals { get; private set; } = Array.Empty<NetLoop.ArrivalRecord>();

    /// <summary>Where the world snapshot lies in the envelope, for WorldSnapshot.Read.</summary>
    public int WorldOffset { get; private set; }
    public int WorldBytes { get; private set; }

    public static int BytesFor(Session session, NetLoop net, Sim.SimWorld world)
    {
        int ids = session.TransportIds?.Count ?? 0;
        return checked(FixedBytes + session.Players.Count * 4 + ids * 4 + net.DropCount * 8 + net.ArrivalCount * 10 +
                       WorldSnapshot.BytesFor(world));
    }

    public static byte[] Write(Session session, NetLoop net, Sim.SimWorld world, Sim.Vec2 seatOrigin, int transportId,
        int effectiveTick, int returningSlot = 0)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (net is null) throw new ArgumentNullException(nameof(net));
        if (world is null) throw new ArgumentNullException(nameof(world));
        var ids = session.TransportIds ?? Array.Empty<int>();
        if (session.Players.Count > byte.MaxValue || ids.Count > byte.MaxValue || returningSlot is < 0 or > 4)
            throw new ArgumentOutOfRangeException(nameof(session));

        var envelope = new byte[BytesFor(session, net, world)];
        int at = 0;
        envelope[at++] = RunWire.TagJoin;
        Put(envelope, ref at, transportId);
        Put(envelope, ref at, world.Tick);
        Put(envelope, ref at, effectiveTick);
        envelope[at++] = (byte)returningSlot;
        at += SimScalarCodec.Write(envelope, at, seatOrigin.X);
        at += SimScalarCodec.Write(envelope, at, seatOrigin.Y);
        Put(envelope, ref at, net.InputDelayTicks);
        envelope[at++] = (byte)session.Players.Count;
        foreach (int player in session.Players) Put(envelope, ref at, player);
        envelope[at++] = (byte)ids.Count;
        foreach (int id in ids) Put(envelope, ref at, id);
        Put(envelope, ref at, net.DropCount);
        for (int i = 0; i < net.DropCount; i++)
        {
            var drop = net.DropAt(i);
            Put(envelope, ref at, drop.PlayerId);
            Put(envelope, ref at, drop.AnnouncedOnTick);
        }
        Put(envelope, ref at, net.ArrivalCount);
        for (int i = 0; i < net.ArrivalCount; i++)
        {
            var arrival = net.ArrivalAt(i);
            Put(envelope, ref at, arrival.PlayerId);
            Put(envelope, ref at, arrival.EffectiveTick);
            envelope[at++] = (byte)arrival.Kind;
            envelope[at++] = (byte)arrival.Class;
        }
        int worldBytes = envelope.Length - at - 4;
        Put(envelope, ref at, worldBytes);
        at += WorldSnapshot.Write(world, envelope, at);
        // BytesFor and the writes above must agree to the byte.
        if (at != envelope.Length) throw new InvalidOperationException("join envelope size mismatch");
        return envelope;
    }

    /// <summary>
    /// Reads an envelope written by <see cref="Write"/>; false when it is truncated, padded or names what no host
    /// writes. The world is left in the buffer, at <see cref="WorldOffset"/>.
    /// </summary>
    public static bool TryRead(byte[] data, int length, out JoinEnvelope? envelope)
    {
        envelope = null;
        if (data is null || length < FixedBytes || length > data.Length || data[0] != RunWire.TagJoin) return false;
        // Past the tag and the addressed transport id, which the joiner checks on the frame itself.
        int at = 5;
        var read = new JoinEnvelope
        {
            Tick = Int(data, ref at),
            EffectiveTick = Int(data, ref at),
            ReturningSlot = data[at++],
        };
        var x = SimScalarCodec.Read(data, at, out int used); at += used;
        var y = SimScalarCodec.Read(data, at, out used); at += used;
        read.SeatOrigin = new Sim.Vec2(x, y);
        read.InputDelayTicks = Int(data, ref at);
        if (read.Tick < 0 || read.EffectiveTick < -1 || read.ReturningSlot > 4 || read.InputDelayTicks < 0) return false;

        var players = new int[data[at++]];
        if (length - at < players.Length * 4 + 1) return false;
        for (int i = 0; i < players.Length; i++) players[i] = Int(data, ref at);
        var ids = new int[data[at++]];
        if (length - at < ids.Length * 4 + 4) return false;
        for (int i = 0; i < ids.Length; i++) ids[i] = Int(data, ref at);

        int drops = Int(data, ref at);
        if (drops < 0 || (length - at - 4) / 8 < drops) return false;
        var dropList = new NetLoop.DropRecord[drops];
        for (int i = 0; i < drops; i++) dropList[i] = new NetLoop.DropRecord(Int(data, ref at), Int(data, ref at));

        int arrivals = Int(data, ref at);
        if (arrivals < 0 || (length - at - 4) / 10 < arrivals) return false;
        var arrivalList = new NetLoop.ArrivalRecord[arrivals];
        for (int i = 0; i < arrivals; i++)
        {
            int player = Int(data, ref at), effective = Int(data, ref at);
            var kind = (ArrivalKind)data[at++];
            var cls = (Sim.ClassId)data[at++];
            if (!Enum.IsDefined(kind) || !Enum.IsDefined(cls)) return false;
            arrivalList[i] = new NetLoop.ArrivalRecord(player, effective, kind, cls);
        }

        int worldBytes = Int(data, ref at);
        if (worldBytes < 1 || worldBytes != length - at) return false;
        read.Players = players;
        read.TransportIds = ids;
        read.Drops = dropList;
        read.Arrivals = arrivalList;
        read.WorldOffset = at;
        read.WorldBytes = worldBytes;
        envelope = read;
        return true;
    }

    public static int IdentityBytes(string? authId)
    {
        return 2 + (string.IsNullOrEmpty(authId) ? 0 : Strict.GetByteCount(authId));
    }

    /// <summary>The class as one byte, the id's UTF-8 length as one byte, then the id.</summary>
    public static void WriteIdentity(in Identity identity, byte[] buffer, ref int at)
    {
        int n = IdentityBytes(identity.AuthId) - 2;
        if (n > MaxAuthIdBytes) throw new ArgumentOutOfRangeException(nameof(identity), n, "an identity fits 255 bytes");
        buffer[at++] = (byte)identity.Class;
        buffer[at++] = (byte)n;
        if (n > 0) at += Strict.GetBytes(identity.AuthId!, 0, identity.AuthId!.Length, buffer, at);
    }

    /// <summary>
    /// Reads an identity that ends exactly at <paramref name="length"/>; false when it is truncated, padded, names
    /// a class this build does not know or is not UTF-8.
    /// </summary>
    public static bool TryReadIdentity(byte[] data, int offset, int length, out Identity identity)
    {
        identity = default;
        if (data is null || offset < 0 || length > data.Length || length - offset < 2) return false;
        var cls = (Sim.ClassId)data[offset];
        int n = data[offset + 1];
        if (!Enum.IsDefined(cls) || length - offset - 2 != n) return false;
        string? authId = null;
        if (n > 0)
        {
            try { authId = Strict.GetString(data, offset + 2, n); }
            catch (ArgumentException) { return false; }
        }
        identity = new Identity(authId, cls);
        return true;
    }

    internal static void Put(byte[] buffer, ref int at, int value)
    {
        for (int i = 0; i < 4; i++) buffer[at++] = (byte)(value >> (8 * i));
    }

    private static int Int(byte[] buffer, ref int at)
    {
        int value = buffer[at] | buffer[at + 1] << 8 | buffer[at + 2] << 16 | buffer[at + 3] << 24;
        at += 4;
        return value;
    }
}

/// <summary>
/// An envelope larger than one transport frame, cut into addressed chunk frames.
/// <code>
/// U8 TagJoinChunk, I32 addressed transport id, I32 transfer, I32 index, I32 count, I32 envelope length, the slice
/// </code>
/// The receiver puts slices back together by transfer and index.
/// </summary>
public static class JoinChunks
{
    /// <summary>The largest envelope a host sends, in chunks: 1 MiB.</summary>
    public const int MaxEnvelopeBytes = 1024 * 1024;

    public const int HeaderBytes = 21;

    public static IReadOnlyList<byte[]> Split(byte[] envelope, int transportId, int transfer, int maxFrameBytes)
    {
        if (envelope is null || envelope.Length < 1 || envelope.Length > MaxEnvelopeBytes)
            throw new ArgumentOutOfRangeException(nameof(envelope));
        if (maxFrameBytes <= HeaderBytes) throw new ArgumentOutOfRangeException(nameof(maxFrameBytes));
        int slice = maxFrameBytes - HeaderBytes;
        int count = (envelope.Length + slice - 1) / slice;
        var frames = new List<byte[]>(count);
        for (int index = 0; index < count; index++)
        {
            int bytes = Math.Min(slice, envelope.Length - index * slice);
            var frame = new byte[HeaderBytes + bytes];
            frame[0] = RunWire.TagJoinChunk;
            int at = 1;
            JoinEnvelope.Put(frame, ref at, transportId);
            JoinEnvelope.Put(frame, ref at, transfer);
            JoinEnvelope.Put(frame, ref at, index);
            JoinEnvelope.Put(frame, ref at, count);
            JoinEnvelope.Put(frame, ref at, envelope.Length);
            Array.Copy(envelope, index * slice, frame, HeaderBytes, bytes);
            frames.Add(frame);
        }
        return frames;
    }
}
