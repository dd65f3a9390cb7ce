// Stands in for Unity Transport: reads one received payload, little-endian.
using System;

namespace Unity.Networking.Transport
{
    public struct DataStreamReader
    {
        private readonly byte[] _data;
        private int _read;
        private bool _failed;

        internal DataStreamReader(byte[] data)
        {
            _data = data;
            _read = 0;
            _failed = false;
        }

        public int Length => _data?.Length ?? 0;

        /// <summary>Whether a read ran past the end; such reads give 0.</summary>
        public bool HasFailedReads => _failed;

        public int GetBytesRead() => _read;

        public byte ReadByte()
        {
            if (_read + 1 > Length) { _failed = true; return 0; }
            return _data[_read++];
        }

        public int ReadInt()
        {
            if (_read + 4 > Length) { _failed = true; return 0; }
            int value = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_read));
            _read += 4;
            return value;
        }
    }
}
