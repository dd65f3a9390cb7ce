using System;

namespace Conflux.Net
{
    /// <summary>
    /// Capacities for one authoritative game frame. Records must lie in 1..65536, ArenaBytes and
    /// RecordBytes in 1..8 MiB (8 &lt;&lt; 20 = 8388608).
    /// </summary>
    public readonly struct AuthorityGameLimits : IEquatable<AuthorityGameLimits>
    {
        public readonly int Records, ArenaBytes, RecordBytes;
        public AuthorityGameLimits(int records, int arenaBytes, int recordBytes)
        {
            if (records < 1 || records > 1 << 16 || arenaBytes < 1 || arenaBytes > 8 << 20 ||
                recordBytes < 1 || recordBytes > 8 << 20) throw new ArgumentOutOfRangeException(nameof(records));
            Records = records; ArenaBytes = arenaBytes; RecordBytes = recordBytes;
        }
        /// <summary>
        /// 1024 records in a 1 MiB arena, and no record larger than the 256 KiB capture scratch;
        /// the encoded worst case, 152 + 1024 * 19 + 1048576 bytes, stays under the 8 MiB network
        /// bound.
        /// </summary>
        public static AuthorityGameLimits Default =>
            new AuthorityGameLimits(1024, 1 << 20, 1 << 18);
        public bool Equals(AuthorityGameLimits other) =>
            Records == other.Records && ArenaBytes == other.ArenaBytes && RecordBytes == other.RecordBytes;
        public override bool Equals(object value) => value is AuthorityGameLimits other && Equals(other);
        public override int GetHashCode() => (Records * 397 ^ ArenaBytes) * 397 ^ RecordBytes;
    }
}
