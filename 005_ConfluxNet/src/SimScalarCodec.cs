using System;

namespace Conflux.Net
{
    /// <summary>
    /// The binary rule for q32.32 values: the 64 raw bits of a
    /// <see cref="Conflux.Sim.SimScalar"/> written as 8 bytes.
    /// </summary>
    public static class SimScalarCodec
    {
        public const int Bytes = 8;

        /// <remarks>Little-endian by explicit byte indexing, never a memory cast, so the same bytes mean the
        /// same value on every processor.</remarks>
        public static int Write(byte[] buffer, int offset, Conflux.Sim.SimScalar value)
        {
            if (!ValidSlice(buffer, offset, Bytes))
            {
                throw new ArgumentException("Scalar destination is truncated.");
            }

            // The cast reinterprets the signed raw bits unchanged, so negative values round-trip.
            // For example, -1 is written as eight 0xFF bytes.
            ulong raw = (ulong)value.Raw;
            for (int i = 0; i < Bytes; i++)
            {
                // Byte i holds bits 8i..8i+7, least significant first. A raw value of 0x0102 is
                // written as 02 01 followed by six zero bytes.
                buffer[offset + i] = (byte)(raw >> (i * 8));
            }
            return Bytes;
        }

        public static Conflux.Sim.SimScalar Read(byte[] buffer, int offset, out int consumed)
        {
            if (!TryRead(buffer, offset, Bytes, out var value, out consumed))
            {
                throw new ArgumentException("Scalar source is truncated.");
            }
            return value;
        }

        public static bool TryRead(
            byte[] buffer,
            int offset,
            int available,
            out Conflux.Sim.SimScalar value,
            out int consumed)
        {
            value = Conflux.Sim.SimScalar.Zero;
            consumed = 0;
            // The outs are set to zero before any check, so a failed read leaves a defined value
            // and consumed = 0. Bytes after the first 8 are ignored.
            if (!ValidSlice(buffer, offset, available) || available < Bytes)
            {
                return false;
            }

            ulong raw = 0;
            for (int i = 0; i < Bytes; i++)
            {
                raw |= (ulong)buffer[offset + i] << (i * 8);
            }

            value = Conflux.Sim.SimScalar.FromRaw((long)raw);
            consumed = Bytes;
            return true;
        }

        /// <summary>
        /// The bound is written as count &lt;= Length - offset rather than offset + count &lt;=
        /// Length, so the check cannot overflow int.
        /// </summary>
        private static bool ValidSlice(byte[] buffer, int offset, int count) =>
            buffer != null && offset >= 0 && count >= 0 && offset <= buffer.Length && count <= buffer.Length - offset;
    }

    /// <summary>
    /// The constants that describe this build's simulation wire format.
    /// </summary>
    public static class SimulationFormat
    {
        public const int Magic = 0x51584643;
        public const int Revision = 24;
        public const int HeaderBytes = 8;

        /// <summary>
        /// The limit for aim coordinates.
        /// </summary>
        public const int AimCoordinateLimit = 8192;

        /// <summary>
        /// The admission string: the product's version followed by this build's <see cref="Revision"/>.
        /// </summary>
        public static string AdmissionVersion(string productVersion) => $"{productVersion}~q32-{Revision}";
    }
}
