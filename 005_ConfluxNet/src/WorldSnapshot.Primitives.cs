/*
 * Writes game-state primitives into a byte array as little-endian fields while advancing a ref
 * offset, and reads them back through the bounds-checked Cursor struct. Each writer has a reader
 * that consumes the same fields in the same order, so both sides must change together. Writers do
 * no bounds checks, so callers must size the buffer. Cursor throws ArgumentException on short
 * input, on a bool byte above 1 or on a count that cannot fit the bytes left.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    public static partial class WorldSnapshot
    {
        /// <summary>
        /// Fills the arrays already in stats rather than allocating new ones, so each wire count
        /// must equal this build's array length. The order is kills per kind, elites, the damage
        /// scalar, reactions, then gold. If the reactions check throws, Kills, ElitesKilled and
        /// DamageDealt have already been overwritten.
        /// </summary>
        private static void ReadStats(ref Cursor at, RunStats stats)
        {
            var kinds = at.Count(Int32Size);
            if (kinds != stats.Kills.Length)
                throw new ArgumentException($"this build counts kills for {stats.Kills.Length} enemy kinds, not {kinds}");
            for (var i = 0; i < kinds; i++) stats.Kills[i] = at.Int32();
            stats.ElitesKilled = at.Int32();
            stats.DamageDealt = at.Scalar();
            var reactions = at.Count(Int32Size);
            if (reactions != stats.Reactions.Length)
                throw new ArgumentException($"this build counts {stats.Reactions.Length} reactions, not {reactions}");
            for (var i = 0; i < reactions; i++) stats.Reactions[i] = at.Int32();
            stats.GoldEarned = at.Int32();
        }

        /// <summary>
        /// Writes six fixed fields, then five int32-length-prefixed arrays: spawn points, budgets,
        /// elites, to-warn orders and pending entries (each an order, a point and an appear tick).
        /// ReadDirector must read exactly this sequence.
        /// </summary>
        private static void WriteDirector(byte[] buffer, ref int offset, WaveDirectorState director)
        {
            WriteInt32(buffer, ref offset, director.Room);
            WriteInt32(buffer, ref offset, director.Floor);
            WriteInt32(buffer, ref offset, director.Wave);
            WriteInt32(buffer, ref offset, director.WaveStartTick);
            WriteBool(buffer, ref offset, director.Cleared);
            WriteInt32(buffer, ref offset, director.NextPoint);
            WriteInt32(buffer, ref offset, director.SpawnPoints.Length);
            for (var i = 0; i < director.SpawnPoints.Length; i++) WriteVec2(buffer, ref offset, director.SpawnPoints[i]);
            WriteInt32(buffer, ref offset, director.Budgets.Length);
            for (var i = 0; i < director.Budgets.Length; i++) WriteInt32(buffer, ref offset, director.Budgets[i]);
            WriteInt32(buffer, ref offset, director.Elites.Length);
            for (var i = 0; i < director.Elites.Length; i++) WriteOrder(buffer, ref offset, director.Elites[i]);
            WriteInt32(buffer, ref offset, director.ToWarn.Length);
            for (var i = 0; i < director.ToWarn.Length; i++) WriteOrder(buffer, ref offset, director.ToWarn[i]);
            WriteInt32(buffer, ref offset, director.Pending.Length);
            for (var i = 0; i < director.Pending.Length; i++)
            {
                WriteOrder(buffer, ref offset, director.Pending[i].Order);
                WriteVec2(buffer, ref offset, director.Pending[i].Point);
                WriteInt32(buffer, ref offset, director.Pending[i].AppearTick);
            }
        }

        private static WaveDirectorState ReadDirector(ref Cursor at)
        {
            var director = new WaveDirectorState();
            director.Room = at.Int32();
            director.Floor = at.Int32();
            director.Wave = at.Int32();
            director.WaveStartTick = at.Int32();
            director.Cleared = at.Bool();
            director.NextPoint = at.Int32();
            // Count caps each length by the bytes left divided by a per-element size before the
            // array is allocated, so a corrupt length throws instead of allocating a huge array.
            director.SpawnPoints = new Vec2[at.Count(Vec2Size)];
            for (var i = 0; i < director.SpawnPoints.Length; i++) director.SpawnPoints[i] = at.Vec();
            director.Budgets = new int[at.Count(Int32Size)];
            for (var i = 0; i < director.Budgets.Length; i++) director.Budgets[i] = at.Int32();
            director.Elites = new WaveOrder[at.Count(OrderBytes)];
            for (var i = 0; i < director.Elites.Length; i++) director.Elites[i] = ReadOrder(ref at);
            director.ToWarn = new WaveOrder[at.Count(OrderBytes)];
            for (var i = 0; i < director.ToWarn.Length; i++) director.ToWarn[i] = ReadOrder(ref at);
            director.Pending = new WavePending[at.Count(PendingBytes)];
            for (var i = 0; i < director.Pending.Length; i++)
                director.Pending[i] = new WavePending { Order = ReadOrder(ref at), Point = at.Vec(), AppearTick = at.Int32() };
            return director;
        }

        /// <summary>
        /// Nine bytes per order: the kind as int32, the wave as int32, then a one-byte bool.
        /// </summary>
        private static void WriteOrder(byte[] buffer, ref int offset, WaveOrder order)
        {
            WriteInt32(buffer, ref offset, (int)order.Kind);
            WriteInt32(buffer, ref offset, order.Wave);
            WriteBool(buffer, ref offset, order.OrbitalDrop);
        }

        /// <summary>
        /// Any int is cast to EnemyKind without a membership check.
        /// </summary>
        private static WaveOrder ReadOrder(ref Cursor at) => new WaveOrder
        {
            Kind = (EnemyKind)at.Int32(),
            Wave = at.Int32(),
            OrbitalDrop = at.Bool()
        };

        /// <summary>
        /// Stores endTick as a signed two-byte offset from tick. An endTick of 0 becomes the
        /// short.MinValue sentinel, and other offsets clamp to -32767..32767 so they never collide
        /// with it. For example, endTick 1050 at tick 1000 writes 50, and an offset of 40000 writes
        /// 32767. The reader needs the same tick to recover endTick.
        /// </summary>
        private static void WriteStatusTick(byte[] buffer, ref int offset, int endTick, int tick)
        {
            var remaining = endTick == 0 ? short.MinValue
                : Math.Max(short.MinValue + 1, Math.Min(short.MaxValue, endTick - tick));
            buffer[offset] = (byte)remaining;
            buffer[offset + 1] = (byte)(remaining >> 8);
            offset += 2;
        }

        /// <summary>
        /// Least significant byte first: 0x12345678 is written as 78 56 34 12.
        /// </summary>
        private static void WriteInt32(byte[] buffer, ref int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
            offset += sizeof(int);
        }

        private static void WriteUInt32(byte[] buffer, ref int offset, uint value)
            => WriteInt32(buffer, ref offset, (int)value);

        private static void WriteScalar(byte[] buffer, ref int offset, SimScalar value)
            => offset += SimScalarCodec.Write(buffer, offset, value);

        private static void WriteVec2(byte[] buffer, ref int offset, Vec2 value)
        {
            WriteScalar(buffer, ref offset, value.X);
            WriteScalar(buffer, ref offset, value.Y);
        }

        private static void WriteBool(byte[] buffer, ref int offset, bool value)
            => buffer[offset++] = (byte)(value ? 1 : 0);

        /// <summary>
        /// Holds every declared value of T and is built once per closed generic type on first use;
        /// undeclared integers cast to T are not in it.
        /// </summary>
        private static class GameEnum<T> where T : struct, Enum
        {
            internal static readonly HashSet<T> Values = new HashSet<T>((T[])Enum.GetValues(typeof(T)));
        }

        /// <summary>
        /// Mutable struct, so helpers take it by ref. A copy passed by value would advance on its
        /// own and leave the caller's position unchanged.
        /// </summary>
        private struct Cursor
        {
            private readonly byte[] _buffer;
            private readonly int _start;
            private readonly int _end;
            private int _at;

            public Cursor(byte[] buffer, int offset, int available)
            {
                _buffer = buffer;
                _start = offset;
                _at = offset;
                _end = offset + available;
            }

            public int Consumed => _at - _start;

            /// <summary>
            /// Comparing against _end - bytes never forms the sum _at + bytes, which could
            /// overflow.
            /// </summary>
            private void Need(int bytes)
            {
                if (_at > _end - bytes) throw new ArgumentException($"snapshot ran out of bytes {Consumed} in: wanted {bytes} more");
            }

            public int StatusTick(int tick)
            {
                Need(2);
                // The short cast sign-extends. The sentinel returns 0; otherwise, with tick 1000
                // and 50 stored, this yields 1050.
                var remaining = (short)(_buffer[_at] | _buffer[_at + 1] << 8);
                _at += 2;
                return remaining == short.MinValue ? 0 : tick + remaining;
            }

            public int Int32()
            {
                Need(4);
                // Bytes promote to int before shifting, so the top byte sets the sign bit and
                // negative values round-trip.
                var value = _buffer[_at] | _buffer[_at + 1] << 8 | _buffer[_at + 2] << 16 | _buffer[_at + 3] << 24;
                _at += 4;
                return value;
            }

            public uint UInt32() => (uint)Int32();

            public SimScalar Scalar()
            {
                // Needs eight bytes available, then advances by the byte count the codec reports
                // it consumed.
                Need(8);
                var value = SimScalarCodec.Read(_buffer, _at, out var consumed);
                _at += consumed;
                return value;
            }

            public Vec2 Vec()
            {
                var x = Scalar();
                var y = Scalar();
                return new Vec2(x, y);
            }

            public byte Byte()
            {
                Need(1);
                return _buffer[_at++];
            }

            public bool Bool()
            {
                Need(1);
                var value = _buffer[_at++];
                if (value > 1) throw new ArgumentException($"a bool on the wire is 0 or 1, not {value}");
                return value == 1;
            }

            /// <summary>
            /// Rejects negative lengths and lengths above the bytes left after the count, divided
            /// by elementBytes. With 20 bytes left and 9-byte elements, at most 2 pass.
            /// elementBytes must be positive.
            /// </summary>
            public int Count(int elementBytes)
            {
                var count = Int32();
                if (count < 0 || count > (_end - _at) / elementBytes)
                    throw new ArgumentException($"a count of {count} needs more bytes than the {_end - _at} left");
                return count;
            }

            /// <summary>
            /// A negative raw value sets the flag and stores the count as its bitwise complement:
            /// -1 gives 0 and -4 gives 3. The complement of a negative int is never negative, so
            /// only the upper bound is checked.
            /// </summary>
            public int CountWithExtension(int elementBytes, out bool hasExtension)
            {
                var raw = Int32();
                hasExtension = raw < 0;
                var count = hasExtension ? ~raw : raw;
                if (count > (_end - _at) / elementBytes)
                    throw new ArgumentException($"a record count of {count} exceeds the bytes left");
                return count;
            }
        }
    }
}
