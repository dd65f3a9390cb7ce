/*
 * Defines the .replay recording container and the codecs around it. RunRecordWriter packs one
 * chunk's raw records into a growing byte buffer, and RunRecordParser reads such bytes back one
 * record at a time. RunRecordingStreamSink wraps header, deflated chunk and end payloads into
 * frames: type byte, little-endian int32 length, payload, then the CRC-32 of the payload. The
 * first frame is preceded by the prologue, which is the four magic bytes and the format version.
 * RunRecordingReader walks the same layout back, and its ReadHeader must be called once before any
 * Next.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>One seat's lifecycle event as it occurred, with the player id claimed for it.</summary>
    public readonly struct RunRecordingSeat : IEquatable<RunRecordingSeat>
    {
        public readonly int SeatId;
        public readonly int ActorId;
        public readonly RunSeatKind Kind;
        public readonly string ClaimedPlayerId;
        /// <summary>
        /// A null claimed id is stored as empty, so equality, hashing and the encoders treat null
        /// and "" the same.
        /// </summary>
        public RunRecordingSeat(int seatId, int actorId, RunSeatKind kind, string claimedPlayerId)
        { SeatId = seatId; ActorId = actorId; Kind = kind; ClaimedPlayerId = claimedPlayerId ?? ""; }
        public bool Equals(RunRecordingSeat other) => SeatId == other.SeatId && ActorId == other.ActorId
            && Kind == other.Kind && ClaimedPlayerId == other.ClaimedPlayerId;
        public override bool Equals(object obj) => obj is RunRecordingSeat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(SeatId, ActorId, Kind, ClaimedPlayerId);
        public override string ToString() => $"seat {SeatId} actor {ActorId} {Kind} '{ClaimedPlayerId}'";
    }

    /// <summary>Everything a recording needs to be admitted: what produced it, the exact build, and
    /// the world identity anchors replay re-derives and checks.</summary>
    public sealed class RunRecordingHeader
    {
        /// <summary>
        /// Encoded as a single byte right after the three strings.
        /// </summary>
        public RunBuildKind BuildKind;
        /// <summary>The game-code build identity that replay admission compares.</summary>
        public string GameVersion = "";
        public string Fingerprint = "";
        /// <summary>The identity of the run's level; empty when none was recorded.</summary>
        public string RunId = "";
        public int WorldSeed;
        public int RunSeed;
        /// <summary>
        /// Encoded behind a one-byte count, so more than 255 classes makes EncodeHeader throw
        /// OverflowException.
        /// </summary>
        public ClassId[] Classes = Array.Empty<ClassId>();
        /// <summary>
        /// Written as eight little-endian bytes after the classes.
        /// </summary>
        public ulong StartHash;
        /// <summary>Peer seats known when the header was written; empty when there are none.</summary>
        public RunRecordingSeat[] Seats = Array.Empty<RunRecordingSeat>();
    }

    /// <summary>The .replay container: a tiny prologue, then a header frame, checkpointed tick
    /// chunks, and one end frame. Each frame is CRC-guarded and carries its own length, so an abrupt
    /// stop - a process kill between two writes - leaves a file whose every complete frame is a
    /// valid, verifiable prefix, with the last checkpoint's hash naming exactly where the prefix
    /// ends.</summary>
    public static class RunRecordingFormat
    {
        /// <summary>
        /// Follows the magic in the prologue; the reader reports any other value as UnknownFormat.
        /// </summary>
        public const ushort Version = 1;
        /// <summary>Steps per chunk: a torn tail re-simulates at most one chunk.</summary>
        public const int ChunkTicks = 300;
        /// <summary>
        /// Caps both a frame's declared payload length and a chunk's inflated size, so a corrupt
        /// length cannot force a huge allocation.
        /// </summary>
        public const int MaxPayloadBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Four magic bytes plus a two-byte little-endian version.
        /// </summary>
        public const int PrologueBytes = 6;
        /// <summary>
        /// One reason byte, an int32 tick and a uint64 hash: 1 + 4 + 8 = 13.
        /// </summary>
        public const int EndPayloadBytes = 13;

        /// <summary>Whether the data starts with this format's prologue and ends with a complete,
        /// CRC-valid end frame.</summary>
        public static bool HasCompleteEnd(byte[] data)
        {
            // The end frame occupies the last 5 + 13 + 4 = 22 bytes (type, length, payload, CRC),
            // so head is the offset of its type byte; a 100-byte file gives head 78. Requiring
            // head >= PrologueBytes rejects anything under 28 bytes before any span is taken. Only
            // this final frame is checked, not the frames before it.
            int head = data.Length - 5 - EndPayloadBytes - 4;
            if (head < PrologueBytes || data.AsSpan(0, Magic.Length).SequenceEqual(Magic) is false
                || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Magic.Length, 2)) != Version
                || data[head] != (byte)RunRecordingFrameType.End
                || BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(head + 1, 4)) != EndPayloadBytes)
                return false;
            // The payload starts after the type byte and the four length bytes, and its CRC sits
            // right behind it.
            int payload = head + 5;
            return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(payload + EndPayloadBytes, 4))
                == Crc32(data, payload, EndPayloadBytes);
        }

        // Table-driven CRC-32 (IEEE), with the table computed at load.
        static readonly uint[] CrcTable = BuildCrcTable();
        /// <summary>
        /// Entry i is byte i shifted through eight rounds of the reflected polynomial, so Crc32 can
        /// process one byte per table lookup.
        /// </summary>
        static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }
        /// <summary>
        /// Starts from all ones and inverts the result, so an empty range yields 0. The range must
        /// lie inside data or an IndexOutOfRangeException escapes.
        /// </summary>
        public static uint Crc32(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++) crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// Layout: three length-prefixed strings, build kind byte, two int32s, class count and one
        /// byte per class, the 8-byte start hash, then a seat count and per seat the seat id, actor
        /// id, kind byte and claimed-id string. Counts and ids above 255 throw OverflowException
        /// out of this method.
        /// </summary>
        public static byte[] EncodeHeader(RunRecordingHeader header)
        {
            var bytes = new List<byte>(128);
            WriteString(bytes, header.GameVersion);
            WriteString(bytes, header.Fingerprint);
            WriteString(bytes, header.RunId);
            bytes.Add((byte)header.BuildKind);
            WriteInt(bytes, header.WorldSeed);
            WriteInt(bytes, header.RunSeed);
            ClassId[] classes = header.Classes ?? Array.Empty<ClassId>();
            bytes.Add(checked((byte)classes.Length));
            foreach (ClassId cls in classes) bytes.Add((byte)cls);
            for (int i = 0; i < 8; i++) bytes.Add((byte)(header.StartHash >> (8 * i)));
            RunRecordingSeat[] seats = header.Seats ?? Array.Empty<RunRecordingSeat>();
            bytes.Add(checked((byte)seats.Length));
            foreach (var seat in seats)
            {
                bytes.Add(checked((byte)seat.SeatId));
                bytes.Add(checked((byte)seat.ActorId));
                bytes.Add((byte)seat.Kind);
                WriteString(bytes, seat.ClaimedPlayerId);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads the fields in the order EncodeHeader wrote them. A read past the end surfaces as
        /// IndexOutOfRangeException or ArgumentOutOfRangeException and is rethrown as
        /// InvalidDataException, which RunRecordingReader maps to Corrupt.
        /// </summary>
        public static RunRecordingHeader DecodeHeader(byte[] payload)
        {
            int at = 0;
            try
            {
                // Object initializers run in the order written and all share at, so this order is
                // the wire order; reordering them would misread every later field.
                var header = new RunRecordingHeader { GameVersion = ReadString(payload, ref at), Fingerprint = ReadString(payload, ref at), RunId = ReadString(payload, ref at), BuildKind = (RunBuildKind)payload[at++], WorldSeed = ReadInt(payload, ref at), RunSeed = ReadInt(payload, ref at) };
                // The count byte sizes the array directly, so it holds between 0 and 255 classes.
                var classes = new ClassId[payload[at++]];
                for (int i = 0; i < classes.Length; i++) classes[i] = (ClassId)payload[at++];
                header.Classes = classes;
                header.StartHash = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(at, 8));
                at += 8;
                var seats = new RunRecordingSeat[payload[at++]];
                for (int i = 0; i < seats.Length; i++)
                {
                    int seatId = payload[at++], actorId = payload[at++];
                    var kind = (RunSeatKind)payload[at++];
                    seats[i] = new RunRecordingSeat(seatId, actorId, kind, ReadString(payload, ref at));
                }
                header.Seats = seats;
                // The payload must be consumed exactly; leftover bytes mean the layout does not
                // match and the header is rejected.
                if (at != payload.Length) throw new InvalidDataException("Trailing bytes after the header.");
                return header;
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or DecoderFallbackException)
            { throw new InvalidDataException("Malformed run recording header.", ex); }
        }
        /// <summary>
        /// Writes the low byte first, matching the little-endian read in ReadInt.
        /// </summary>
        static void WriteInt(List<byte> bytes, int value) { for (int i = 0; i < 4; i++) bytes.Add((byte)(value >> (8 * i))); }
        static int ReadInt(byte[] buffer, ref int at)
        {
            int v = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(at, 4));
            at += 4;
            return v;
        }
        /// <summary>
        /// Writes a two-byte little-endian length and then the UTF-8 bytes, with null written as
        /// empty; "ab" becomes 02 00 61 62. More than 65535 encoded bytes throws OverflowException.
        /// </summary>
        static void WriteString(List<byte> bytes, string value)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(value ?? "");
            ushort length = checked((ushort)utf8.Length);
            bytes.Add((byte)length); bytes.Add((byte)(length >> 8));
            bytes.AddRange(utf8);
        }
        /// <summary>
        /// A missing length field throws from AsSpan, and a length running past the buffer throws
        /// explicitly; both are ArgumentOutOfRangeException, which DecodeHeader turns into
        /// InvalidDataException.
        /// </summary>
        internal static string ReadString(byte[] buffer, ref int at)
        {
            int length = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(at, 2));
            at += 2;
            if (at + length > buffer.Length) throw new ArgumentOutOfRangeException(nameof(buffer));
            string value = Encoding.UTF8.GetString(buffer, at, length);
            at += length;
            return value;
        }
        /// <summary>
        /// The four bytes that open every recording's prologue, checked by both HasCompleteEnd and
        /// ReadHeader.
        /// </summary>
        internal static readonly byte[] Magic = { (byte)'C', (byte)'F', (byte)'X', (byte)'R' };
    }

    /// <summary>Accumulates one chunk's worth of the run's inputs as they happen, in step order:
    /// exactly what replay must hand back to <c>Simulation.Step</c> and each lifecycle edit, nothing
    /// re-derived.</summary>
    public sealed class RunRecordWriter
    {
        /// <summary>
        /// Starts at 128 KiB and only ever grows; Clear just resets Length, so the same array is
        /// reused for every chunk and only its first Length bytes are meaningful.
        /// </summary>
        byte[] _buffer = new byte[128 * 1024];
        public byte[] Buffer => _buffer;
        public int Length { get; private set; }
        public void Clear() => Length = 0;

        /// <summary>
        /// A step record is a kind byte, a command count byte, then each command as CommandCodec
        /// writes it; null commands give a record with count 0.
        /// </summary>
        public void Step(IReadOnlyList<PlayerCommand> commands)
        {
            int count = commands?.Count ?? 0;
            // Thrown before anything is written, so the buffer never holds a partial step for this
            // case.
            if (count > 255) throw new ArgumentOutOfRangeException(nameof(commands), "More than 255 commands in one tick.");
            Ensure(2);
            _buffer[Length++] = (byte)RunRecordKind.Step;
            _buffer[Length++] = (byte)count;
            for (int i = 0; i < count; i++)
            {
                PlayerCommand command = commands[i];
                // Room is reserved per command from its action count, and Length then advances by
                // what Write reports it used.
                Ensure(CommandCodec.BytesFor(command.Actions?.Count ?? 0));
                Length += CommandCodec.Write(command, _buffer, Length);
            }
        }

        /// <summary>
        /// Three bytes: kind, actor id and class. The actor id must fit in a byte or
        /// OverflowException is thrown.
        /// </summary>
        public void Arrive(int actorId, ClassId cls)
        {
            Ensure(3);
            _buffer[Length++] = (byte)RunRecordKind.Arrive;
            _buffer[Length++] = checked((byte)actorId);
            _buffer[Length++] = (byte)cls;
        }

        public void Remove(int actorId)
        {
            Ensure(2);
            _buffer[Length++] = (byte)RunRecordKind.Remove;
            _buffer[Length++] = checked((byte)actorId);
        }

        /// <summary>
        /// Six fixed bytes (kind, seat id, actor id, seat kind, two-byte name length) followed by
        /// the UTF-8 claimed id, the same string layout the header uses.
        /// </summary>
        public void Seat(in RunRecordingSeat seat)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(seat.ClaimedPlayerId ?? "");
            ushort length = checked((ushort)utf8.Length);
            Ensure(6 + length);
            _buffer[Length++] = (byte)RunRecordKind.Seat;
            _buffer[Length++] = checked((byte)seat.SeatId);
            _buffer[Length++] = checked((byte)seat.ActorId);
            _buffer[Length++] = (byte)seat.Kind;
            BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(Length, 2), length);
            Length += 2;
            Array.Copy(utf8, 0, _buffer, Length, length);
            Length += length;
        }

        /// <summary>
        /// Thirteen bytes: kind, int32 tick and uint64 hash, matching the 12 bytes the parser reads
        /// after the kind.
        /// </summary>
        public void Checkpoint(int tick, ulong hash)
        {
            Ensure(13);
            _buffer[Length++] = (byte)RunRecordKind.Checkpoint;
            BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(Length, 4), tick);
            Length += 4;
            BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(Length, 8), hash);
            Length += 8;
        }

        /// <summary>
        /// Doubles capacity until the request fits: with a 131,072-byte buffer, Length 130,000 and
        /// 2,000 more needed, 132,000 does not fit, so the size becomes 262,144.
        /// </summary>
        void Ensure(int more)
        {
            if (Length + more <= _buffer.Length) return;
            int size = _buffer.Length;
            while (size < Length + more) size *= 2;
            Array.Resize(ref _buffer, size);
        }
    }

    /// <summary>Reads chunk payloads back as typed records. A payload is consumed fully or it is
    /// corrupt: bytes are never skipped to be "permissive", because a misread step desynchronises
    /// every record after it and replay must fail at the first wrong one, not somewhere later.</summary>
    public static class RunRecordParser
    {
        /// <summary>
        /// On success, fills record and moves offset past it. On false, offset is left where it
        /// was; false covers reaching length, a truncated record, an unknown kind, or a failed
        /// decode.
        /// </summary>
        public static bool TryRead(byte[] buffer, int length, ref int offset, out RunRecord record)
        {
            record = default;
            int at = offset;
            if (at >= length) return false;
            try
            {
                record.Kind = (RunRecordKind)buffer[at++];
                switch (record.Kind)
                {
                    case RunRecordKind.Step:
                        if (at >= length) return false;
                        // The command count byte sizes the array, so a step carries between 0 and
                        // 255 commands.
                        var commands = new PlayerCommand[buffer[at++]];
                        for (int i = 0; i < commands.Length; i++)
                        {
                            // The command's action count sits in the last of its first 62 bytes,
                            // so that prefix must be present before it is read. The full size from
                            // BytesFor is checked next, before CommandCodec.Read runs.
                            if (length - at < 62) return false;
                            int actionCount = buffer[at + 62 - 1];
                            if (length - at < CommandCodec.BytesFor(actionCount)) return false;
                            commands[i] = CommandCodec.Read(buffer, at, out int size);
                            at += size;
                        }
                        record.Commands = commands;
                        break;
                    case RunRecordKind.Arrive:
                        if (at + 2 > length) return false;
                        record.ActorId = buffer[at++];
                        record.Class = (ClassId)buffer[at++];
                        break;
                    case RunRecordKind.Remove:
                        if (at + 1 > length) return false;
                        record.ActorId = buffer[at++];
                        break;
                    case RunRecordKind.Seat:
                        // Seat id, actor id, kind and the two length bytes must all be present
                        // before the name length is trusted.
                        if (at + 5 > length) return false;
                        int seatId = buffer[at++], actorId = buffer[at++];
                        var kind = (RunSeatKind)buffer[at++];
                        int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(at, 2));
                        at += 2;
                        if (at + nameLength > length) return false;
                        record.Seat = new RunRecordingSeat(seatId, actorId, kind, Encoding.UTF8.GetString(buffer, at, nameLength));
                        at += nameLength;
                        break;
                    case RunRecordKind.Checkpoint:
                        // A four-byte tick plus an eight-byte hash.
                        if (at + 12 > length) return false;
                        record.Tick = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(at, 4));
                        record.Hash = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(at + 4, 8));
                        at += 12;
                        break;
                    // An unknown kind byte stops parsing rather than being skipped.
                    default:
                        return false;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or DecoderFallbackException)
            { return false; }
            // The offset is committed only here, so a failed read never consumes bytes.
            offset = at;
            return true;
        }
    }

    /// <summary>The file adapter. Write failures - a full disk, a vanished directory - surface as
    /// Failed rather than exceptions, so the host's run keeps going and the recording simply never
    /// gets its end frame.</summary>
    public sealed class RunRecordingStreamSink : IRunRecordingSink
    {
        readonly Stream _stream;
        readonly bool _leaveOpen;
        /// <summary>
        /// Reused for every chunk; it is cleared before each compression.
        /// </summary>
        readonly MemoryStream _deflated = new MemoryStream();
        readonly byte[] _frameHead = new byte[5], _crc = new byte[4];
        /// <summary>
        /// Set once the prologue is written, which happens lazily with the first frame.
        /// </summary>
        bool _prologue;
        public bool Failed { get; private set; }

        public RunRecordingStreamSink(Stream stream, bool leaveOpen = false) { _stream = stream ?? throw new ArgumentNullException(nameof(stream)); _leaveOpen = leaveOpen; }
        public void WriteHeader(byte[] payload) => Guard(() => Frame(RunRecordingFrameType.Header, payload, payload.Length));
        /// <summary>
        /// Compresses the first length bytes of raw. Disposing the DeflateStream flushes its final
        /// block before the buffer is framed, and only _deflated.Length bytes of GetBuffer are
        /// used, because the underlying array can be larger.
        /// </summary>
        public void WriteChunk(byte[] raw, int length) => Guard(() =>
        {
            _deflated.SetLength(0);
            using (var deflate = new DeflateStream(_deflated, CompressionLevel.Optimal, leaveOpen: true))
                deflate.Write(raw, 0, length);
            Frame(RunRecordingFrameType.Chunk, _deflated.GetBuffer(), (int)_deflated.Length);
        });
        /// <summary>
        /// Builds the 13-byte payload in the same order HasCompleteEnd and RunRecordingReader.Next
        /// read it.
        /// </summary>
        public void WriteEnd(RunEndReason reason, int tick, ulong hash) => Guard(() =>
        {
            var payload = new byte[13];
            payload[0] = (byte)reason;
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(1, 4), tick);
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(5, 8), hash);
            Frame(RunRecordingFrameType.End, payload, payload.Length);
        });

        /// <summary>
        /// After the first failure every later write is skipped, and no exception reaches the
        /// caller.
        /// </summary>
        void Guard(Action write) { if (Failed) return; try { write(); } catch (Exception) { Failed = true; } }
        /// <summary>
        /// The CRC covers only the payload, not the type or length bytes. The stream is flushed
        /// after each frame, so each frame is handed on before the next write starts.
        /// </summary>
        void Frame(RunRecordingFrameType type, byte[] payload, int length)
        {
            if (!_prologue)
            {
                var prologue = new byte[RunRecordingFormat.PrologueBytes];
                Array.Copy(RunRecordingFormat.Magic, prologue, 4);
                BinaryPrimitives.WriteUInt16LittleEndian(prologue.AsSpan(4, 2), RunRecordingFormat.Version);
                _stream.Write(prologue, 0, prologue.Length);
                _prologue = true;
            }
            _frameHead[0] = (byte)type;
            BinaryPrimitives.WriteInt32LittleEndian(_frameHead.AsSpan(1, 4), length);
            _stream.Write(_frameHead, 0, _frameHead.Length);
            _stream.Write(payload, 0, length);
            BinaryPrimitives.WriteUInt32LittleEndian(_crc, RunRecordingFormat.Crc32(payload, 0, length));
            _stream.Write(_crc, 0, _crc.Length);
            _stream.Flush();
        }
        /// <summary>
        /// The compression buffer is always disposed; the stream only when this sink owns it, and a
        /// failing dispose just marks Failed.
        /// </summary>
        public void Dispose() { _deflated.Dispose(); if (_leaveOpen) return; try { _stream.Dispose(); } catch (Exception) { Failed = true; } }
    }

    /// <summary>
    /// Call ReadHeader once, then Next until it returns End or an error. Any error sets _done,
    /// after which Next keeps returning Truncated.
    /// </summary>
    public sealed class RunRecordingReader
    {
        readonly Stream _stream;
        bool _headerRead, _done;
        readonly byte[] _frameHead = new byte[5], _crc = new byte[4];
        public RunRecordingReader(Stream stream) { _stream = stream ?? throw new ArgumentNullException(nameof(stream)); }

        public RunRecordingReadStatus ReadHeader(out RunRecordingHeader header)
        {
            header = null;
            if (_headerRead) throw new InvalidOperationException("The header was already read.");
            _headerRead = true;
            var prologue = new byte[RunRecordingFormat.PrologueBytes];
            int read = Fill(prologue, prologue.Length);
            // Only the bytes actually read are compared against the magic, so a short file with a
            // foreign start reports UnknownFormat rather than Truncated.
            for (int i = 0; i < Math.Min(read, 4); i++) if (prologue[i] != RunRecordingFormat.Magic[i]) return Stop(RunRecordingReadStatus.UnknownFormat);
            if (read < prologue.Length) return Stop(RunRecordingReadStatus.Truncated);
            if (BinaryPrimitives.ReadUInt16LittleEndian(prologue.AsSpan(4, 2)) != RunRecordingFormat.Version) return Stop(RunRecordingReadStatus.UnknownFormat);
            var status = ReadFrame(out var type, out var payload);
            if (status != RunRecordingReadStatus.Ok) return Stop(status);
            // The first frame must be the header; any other type makes the file Corrupt.
            if (type != RunRecordingFrameType.Header) return Stop(RunRecordingReadStatus.Corrupt);
            try { header = RunRecordingFormat.DecodeHeader(payload); }
            catch (InvalidDataException) { return Stop(RunRecordingReadStatus.Corrupt); }
            return RunRecordingReadStatus.Ok;
        }

        /// <summary>
        /// Returns Ok with an inflated chunk, End with the end frame's reason, tick and hash, or an
        /// error status. After End, further calls return Truncated.
        /// </summary>
        public RunRecordingReadStatus Next(out RunRecordingFrame frame)
        {
            frame = default;
            if (!_headerRead) throw new InvalidOperationException("Read the header first.");
            if (_done) return RunRecordingReadStatus.Truncated;
            var status = ReadFrame(out var type, out var payload);
            if (status != RunRecordingReadStatus.Ok) return Stop(status);
            frame.Type = type;
            switch (type)
            {
                case RunRecordingFrameType.Chunk:
                    frame.Chunk = Inflate(payload);
                    // A chunk that fails to inflate, or inflates past the cap, is Corrupt.
                    return frame.Chunk != null ? RunRecordingReadStatus.Ok : Stop(RunRecordingReadStatus.Corrupt);
                case RunRecordingFrameType.End:
                    // The end payload must be exactly the 13 bytes WriteEnd produces.
                    if (payload.Length != RunRecordingFormat.EndPayloadBytes) return Stop(RunRecordingReadStatus.Corrupt);
                    frame.EndReason = (RunEndReason)payload[0];
                    frame.EndTick = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(1, 4));
                    frame.EndHash = BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(5, 8));
                    _done = true;
                    return RunRecordingReadStatus.End;
                // A second header frame, or any other type, is Corrupt here.
                default: return Stop(RunRecordingReadStatus.Corrupt);
            }
        }

        RunRecordingReadStatus Stop(RunRecordingReadStatus status) { _done = true; return status; }
        /// <summary>
        /// A short read anywhere gives Truncated, while a type outside Header..End, an out-of-range
        /// length or a CRC mismatch gives Corrupt. The length is bounded before the payload array
        /// is allocated.
        /// </summary>
        RunRecordingReadStatus ReadFrame(out RunRecordingFrameType type, out byte[] payload)
        {
            type = 0; payload = null;
            if (Fill(_frameHead, _frameHead.Length) < _frameHead.Length) return RunRecordingReadStatus.Truncated;
            type = (RunRecordingFrameType)_frameHead[0];
            if (type is < RunRecordingFrameType.Header or > RunRecordingFrameType.End) return RunRecordingReadStatus.Corrupt;
            int length = BinaryPrimitives.ReadInt32LittleEndian(_frameHead.AsSpan(1, 4));
            if (length < 0 || length > RunRecordingFormat.MaxPayloadBytes) return RunRecordingReadStatus.Corrupt;
            payload = new byte[length];
            if (Fill(payload, length) < length) return RunRecordingReadStatus.Truncated;
            if (Fill(_crc, 4) < 4) return RunRecordingReadStatus.Truncated;
            return BinaryPrimitives.ReadUInt32LittleEndian(_crc) != RunRecordingFormat.Crc32(payload, 0, length) ? RunRecordingReadStatus.Corrupt : RunRecordingReadStatus.Ok;
        }
        /// <summary>
        /// Inflates in 16 KiB reads and returns null on malformed deflate data or once the output
        /// would exceed MaxPayloadBytes.
        /// </summary>
        static byte[] Inflate(byte[] payload)
        {
            try
            {
                using var output = new MemoryStream();
                using var deflate = new DeflateStream(new MemoryStream(payload), CompressionMode.Decompress);
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + read > RunRecordingFormat.MaxPayloadBytes) return null; // an over-long expansion is not a chunk
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
            catch (InvalidDataException) { return null; }
        }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are read
        /// or the stream ends; a result below count means end of stream.
        /// </summary>
        int Fill(byte[] buffer, int count)
        {
            int total = 0;
            while (total < count) { int read = _stream.Read(buffer, total, count - total); if (read <= 0) break; total += read; }
            return total;
        }
    }
}
