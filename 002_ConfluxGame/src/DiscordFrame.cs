using System;
using System.Text;

namespace Conflux.Game
{
    /// <summary>
    /// Discord's RPC framing, byte for byte and nothing else: an 8-byte header -- opcode then
    /// payload length, both little-endian int32 -- followed by a JSON body. A pipe is a stream
    /// with no message boundaries, so the body is trusted only through its declared length.
    /// </summary>
    public static class DiscordFrame
    {
        /// <summary>
        /// These opcode values are fixed by the IPC protocol; Handshake and Pong are the range
        /// bounds checked below.
        /// </summary>
        public const int Handshake = 0;
        public const int Frame = 1;
        public const int Close = 2;
        public const int Ping = 3;
        public const int Pong = 4;

        public const int HeaderBytes = 8;

        /// <summary>A frame announcing more than this is refused rather than buffered.</summary>
        public const int MaxPayloadBytes = 65536;

        public enum Decoded { Ok, NeedMore, Invalid }

        /// <summary>One complete frame as sent. Null on an opcode outside the protocol or a body
        /// over the cap -- a caller never encodes what it could not decode.</summary>
        public static byte[] Encode(int opcode, string json)
        {
            // Opcodes outside 0..4 are rejected before anything is allocated.
            if (opcode < Handshake || opcode > Pong) return null;
            byte[] body = Encoding.UTF8.GetBytes(json ?? string.Empty);
            // The cap applies to UTF-8 bytes, not characters, so multibyte text reaches it sooner.
            if (body.Length > MaxPayloadBytes) return null;
            var frame = new byte[HeaderBytes + body.Length];
            WriteInt(frame, 0, opcode);
            WriteInt(frame, 4, body.Length);
            Buffer.BlockCopy(body, 0, frame, HeaderBytes, body.Length);
            return frame;
        }

        /// <summary>
        /// Decodes one frame from the front of <paramref name="buffer"/>, which holds
        /// <paramref name="count"/> bytes. <see cref="Decoded.NeedMore"/> is the ordinary answer
        /// to a pipe that has delivered part of a frame; <paramref name="consumed"/> is how many
        /// leading bytes the caller should drop.
        /// </summary>
        public static Decoded TryDecode(byte[] buffer, int count,
            out int opcode, out string json, out int consumed)
        {
            opcode = 0;
            json = null;
            consumed = 0;
            // Fewer than 8 bytes cannot hold a header yet, so that is NeedMore and not Invalid.
            if (buffer == null || count < HeaderBytes) return Decoded.NeedMore;
            opcode = ReadInt(buffer, 0);
            int length = ReadInt(buffer, 4);
            // A negative or oversized length means the stream cannot be resynchronised, so it is
            // treated as Invalid.
            if (opcode < Handshake || opcode > Pong || length < 0 || length > MaxPayloadBytes)
                return Decoded.Invalid;
            if (count < HeaderBytes + length) return Decoded.NeedMore;
            // consumed is set only on Ok; the caller drops nothing on NeedMore.
            json = Encoding.UTF8.GetString(buffer, HeaderBytes, length);
            consumed = HeaderBytes + length;
            return Decoded.Ok;
        }

        private static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)(v >> 16);
            b[at + 3] = (byte)(v >> 24);
        }

        /// <summary>
        /// The high byte shift is allowed to set the sign bit, so 0xFFFFFFFF reads as -1 and fails
        /// the length check.
        /// </summary>
        private static int ReadInt(byte[] b, int at)
            => b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);
    }
}
