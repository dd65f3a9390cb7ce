// Stands in for Unity Transport: writes one packet's payload, little-endian.
using System;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Only byte and int writes exist here; the Unity writer also writes shorts, floats, strings
    /// and more.
    /// </summary>
    public struct DataStreamWriter
    {
        internal byte[] Buffer;
        internal int Length;
        internal NetworkConnection Connection;
        internal NetworkPipeline Pipeline;
        private bool _failed;

        internal DataStreamWriter(int capacity, NetworkConnection connection, NetworkPipeline pipeline)
        {
            Buffer = new byte[capacity];
            Length = 0;
            Connection = connection;
            Pipeline = pipeline;
            _failed = false;
        }

        /// <summary>Whether a write did not fit; the packet must then be aborted.</summary>
        public bool HasFailedWrites => _failed;

        public bool WriteByte(byte value)
        {
            if (Buffer == null || Length + 1 > Buffer.Length) { _failed = true; return false; }
            Buffer[Length++] = value;
            return true;
        }

        public bool WriteInt(int value)
        {
            if (Buffer == null || Length + 4 > Buffer.Length) { _failed = true; return false; }
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(Buffer.AsSpan(Length), value);
            Length += 4;
            return true;
        }
    }
}
