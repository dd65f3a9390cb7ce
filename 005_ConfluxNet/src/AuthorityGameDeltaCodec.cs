/*
 * Writes and reads one AuthorityGameFrame as a packet, either whole or as a delta against a
 * baseline frame that the receiver already holds. TryEncode checks the frame's limits and
 * metadata, writes the header, then emits each record as whole, unchanged or patched, depending on
 * how its payload compares with the baseline record of the same kind and id. TryDecode checks the
 * header, requires the exact baseline the packet names, and rebuilds each record into the
 * destination frame, splicing patches together in a scratch buffer. Both sides run the same FNV-1a
 * over the records, and the decoder checks that hash and the arena size.
 */
using System;
using System.Buffers.Binary;

namespace Conflux.Net
{
    /// <summary>
    /// Encodes one AuthorityGameFrame against an acknowledged baseline, or whole when there is none.
    /// <code>
    /// 52-byte header, little-endian:
    ///  0 I32 magic "CHGD"   4 I32 revision      8 I32 epoch        12 I32 metadata revision
    /// 16 I32 sequence      20 I32 tick          24 I32 base epoch  28 I32 base revision
    /// 32 I32 base sequence (0 = keyframe)       36 I32 record count
    /// 40 I32 arena bytes   44 U64 FNV-1a of the decoded records
    ///
    /// records, in frame order: U8 op, U8 kind, I32 id, I32 order, then by op
    ///   0 whole: I32 length, payload
    ///   1 same:  nothing, the baseline payload for kind and id is kept
    ///   2 patch: I32 length, I32 prefix, I32 suffix, the bytes between them; prefix and suffix
    ///            come from the baseline payload
    /// </code>
    /// A record costs at most 14 bytes beside its payload, within the 19 per record the callers
    /// budget, so 52 + 19 per record plus the arena bounds every packet.
    /// </summary>
    public sealed class AuthorityGameDeltaCodec
    {
        /// <summary>
        /// Revision is checked on decode and reported as UnsupportedRevision; Header is the byte
        /// offset of the first record.
        /// </summary>
        const int Magic = 0x44474843, Revision = 1, Header = 52;
        const byte Whole = 0, Same = 1, Patch = 2;
        readonly byte[] _scratch;

        public AuthorityGameLimits Limits { get; }
        /// <summary>
        /// Computed in long so large limits cannot overflow int; with Default it is 52 + 1024 * 19
        /// + 1048576 = 1068084 bytes.
        /// </summary>
        public long MaximumWireBytes => Header + Limits.Records * 19L + Limits.ArenaBytes;

        public AuthorityGameDeltaCodec(AuthorityGameLimits limits)
        {
            // Rebuilt through the constructor so a default-initialised struct is refused.
            Limits = new AuthorityGameLimits(limits.Records, limits.ArenaBytes, limits.RecordBytes);
            // Patch payloads are rebuilt here, and each patch record reuses it, so a span into it
            // stays valid only until the next patch record.
            _scratch = new byte[limits.RecordBytes];
        }

        public bool TryEncode(AuthorityGameFrame current, AuthorityGameFrame baseline, int baseSequence,
            byte[] destination, out int length, out AuthorityGameFailure failure)
        {
            length = 0;
            failure = AuthorityGameFailure.InvalidArgument;
            // failure stays InvalidArgument for a null frame or buffer.
            if (current == null || destination == null) return false;
            if (!Limits.Equals(current.Limits) || baseline != null && !Limits.Equals(baseline.Limits))
            { failure = AuthorityGameFailure.CapacityMismatch; return false; }
            // A keyframe needs baseSequence 0, and a delta needs baseSequence equal to the
            // baseline's own sequence and at least 1.
            if (current.Epoch < 1 || current.MetadataRevision < 1 || current.Sequence < 1 || current.Tick < 0 ||
                (baseline == null ? baseSequence != 0 : baseSequence != baseline.Sequence || baseSequence < 1))
            { failure = AuthorityGameFailure.InvalidMetadata; return false; }
            // Past this check the header is written in place, so a later BufferTooSmall leaves the
            // buffer partly overwritten.
            if (destination.Length < Header) { failure = AuthorityGameFailure.BufferTooSmall; return false; }
            Put(destination, 0, Magic); Put(destination, 4, Revision);
            Put(destination, 8, current.Epoch); Put(destination, 12, current.MetadataRevision);
            Put(destination, 16, current.Sequence); Put(destination, 20, current.Tick);
            // A keyframe writes base epoch and revision as 0, which TryDecode requires whenever
            // base sequence is 0.
            Put(destination, 24, baseline?.Epoch ?? 0); Put(destination, 28, baseline?.MetadataRevision ?? 0);
            Put(destination, 32, baseSequence); Put(destination, 36, current.RecordCount);
            Put(destination, 40, current.ArenaUsed);
            int at = Header;
            // FNV-1a 64-bit offset basis; the decoder starts from the same value and folds records
            // in the same order.
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < current.RecordCount; i++)
            {
                AuthorityGameRecord record = current.Record(i);
                ReadOnlySpan<byte> payload = current.Payload(i);
                hash = Hash(hash, record, payload);
                // A null baseline or a record absent from it gives -1, which keeps the op Whole.
                int found = baseline?.Find(record.Kind, record.Id) ?? -1;
                ReadOnlySpan<byte> prior = found >= 0 ? baseline.Payload(found) : default;
                byte op = Whole; int prefix = 0, suffix = 0;
                if (found >= 0 && prior.SequenceEqual(payload)) op = Same;
                else if (found >= 0)
                {
                    int limit = Math.Min(prior.Length, payload.Length);
                    while (prefix < limit && prior[prefix] == payload[prefix]) prefix++;
                    while (suffix < limit - prefix && prior[prior.Length - 1 - suffix] == payload[payload.Length - 1 - suffix]) suffix++;
                    // A patch carries 8 more header bytes than a whole record, so it is used only
                    // when it saves more than that.
                    if (prefix + suffix > 8) op = Patch;
                    else prefix = suffix = 0;
                }
                // Every record has a 10-byte head (op, kind, id, order); Whole adds a 4-byte
                // length and Patch adds length, prefix and suffix, 12 bytes.
                int need = 10 + (op == Same ? 0 : op == Whole ? 4 + payload.Length : 12 + payload.Length - prefix - suffix);
                if (destination.Length - at < need) { failure = AuthorityGameFailure.BufferTooSmall; return false; }
                destination[at] = op; destination[at + 1] = record.Kind;
                Put(destination, at + 2, record.Id); Put(destination, at + 6, record.Order); at += 10;
                if (op == Same) continue;
                Put(destination, at, payload.Length); at += 4;
                if (op == Patch) { Put(destination, at, prefix); Put(destination, at + 4, suffix); at += 8; }
                // For Whole, prefix and suffix are 0, so the body is the entire payload.
                ReadOnlySpan<byte> body = payload.Slice(prefix, payload.Length - prefix - suffix);
                body.CopyTo(destination.AsSpan(at)); at += body.Length;
            }
            // The hash covers every record, so it can only go in its header slot after the loop.
            BinaryPrimitives.WriteUInt64LittleEndian(destination.AsSpan(44, 8), hash);
            length = at;
            failure = AuthorityGameFailure.None;
            return true;
        }

        /// <summary>
        /// Decodes into destination, which holds garbage after a failure. A packet naming a
        /// baseline needs that exact baseline (epoch, revision and sequence).
        /// </summary>
        public bool TryDecode(byte[] bytes, int length, AuthorityGameFrame baseline, AuthorityGameFrame destination,
            out AuthorityGameFailure failure)
        {
            failure = AuthorityGameFailure.InvalidArgument;
            if (destination == null) return false;
            if (!Limits.Equals(destination.Limits)) { failure = AuthorityGameFailure.CapacityMismatch; return false; }
            failure = AuthorityGameFailure.InvalidPacket;
            // Only the first length bytes are read; bytes may be longer.
            if (bytes == null || length < Header || length > bytes.Length || Get(bytes, 0) != Magic) return false;
            if (Get(bytes, 4) != Revision) { failure = AuthorityGameFailure.UnsupportedRevision; return false; }
            int epoch = Get(bytes, 8), revision = Get(bytes, 12), sequence = Get(bytes, 16), tick = Get(bytes, 20);
            int baseEpoch = Get(bytes, 24), baseRevision = Get(bytes, 28), baseSequence = Get(bytes, 32);
            int count = Get(bytes, 36), arena = Get(bytes, 40);
            if (epoch < 1 || revision < 1 || sequence < 1 || tick < 0)
            { failure = AuthorityGameFailure.InvalidMetadata; return false; }
            // Negative counts are InvalidPacket, while counts over the limits get their own
            // failures.
            if (count < 0 || arena < 0) return false;
            if (count > Limits.Records) { failure = AuthorityGameFailure.RecordLimit; return false; }
            if (arena > Limits.ArenaBytes) { failure = AuthorityGameFailure.ArenaLimit; return false; }
            // A keyframe drops any baseline passed in, so a Same or Patch record in it fails with
            // BaselineMismatch.
            if (baseSequence == 0) { if (baseEpoch != 0 || baseRevision != 0) return false; baseline = null; }
            else if (baseline == null || baseline.Epoch != baseEpoch || baseline.MetadataRevision != baseRevision ||
                baseline.Sequence != baseSequence)
            { failure = AuthorityGameFailure.BaselineMismatch; return false; }
            // Cleared only once the header has passed; any later failure leaves the destination
            // partly filled.
            destination.Clear();
            destination.Epoch = epoch; destination.MetadataRevision = revision;
            destination.Sequence = sequence; destination.Tick = tick;
            int at = Header;
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < count; i++)
            {
                // Each read is bounded by length rather than bytes.Length, so a truncated packet
                // fails as InvalidPacket instead of reading stale bytes.
                if (length - at < 10) return false;
                byte op = bytes[at], kind = bytes[at + 1];
                int id = Get(bytes, at + 2), order = Get(bytes, at + 6); at += 10;
                ReadOnlySpan<byte> payload;
                if (op == Whole)
                {
                    if (length - at < 4) return false;
                    int n = Get(bytes, at); at += 4;
                    if (n < 0 || n > length - at) return false;
                    payload = new ReadOnlySpan<byte>(bytes, at, n); at += n;
                }
                else if (op == Same || op == Patch)
                {
                    int found = baseline?.Find(kind, id) ?? -1;
                    if (found < 0) { failure = AuthorityGameFailure.BaselineMismatch; return false; }
                    ReadOnlySpan<byte> prior = baseline.Payload(found);
                    if (op == Same) payload = prior;
                    else
                    {
                        if (length - at < 12) return false;
                        int n = Get(bytes, at), prefix = Get(bytes, at + 4), suffix = Get(bytes, at + 8); at += 12;
                        // Comparing prefix against prior.Length - suffix, and against n - suffix,
                        // keeps prefix + suffix within both payloads without adding values that
                        // could overflow.
                        if (n < 0 || prefix < 0 || suffix < 0 || prefix > prior.Length - suffix || prefix > n - suffix) return false;
                        // n is bounded by the scratch size, which is the limits' RecordBytes.
                        if (n > _scratch.Length) { failure = AuthorityGameFailure.RecordTooLarge; return false; }
                        int middle = n - prefix - suffix;
                        if (middle > length - at) return false;
                        // The record is spliced together as the baseline prefix, then the sent
                        // middle, then the baseline suffix.
                        prior.Slice(0, prefix).CopyTo(_scratch);
                        new ReadOnlySpan<byte>(bytes, at, middle).CopyTo(_scratch.AsSpan(prefix)); at += middle;
                        prior.Slice(prior.Length - suffix).CopyTo(_scratch.AsSpan(prefix + middle));
                        payload = new ReadOnlySpan<byte>(_scratch, 0, n);
                    }
                }
                else return false;
                if (!destination.TryAdd(kind, id, order, payload, out failure)) return false;
                // TryAdd sets failure to None on success, so it is reset to make later structural
                // failures report InvalidPacket.
                failure = AuthorityGameFailure.InvalidPacket;
                // The hash is taken over the record as the destination stored it, matching the
                // encoder's per-record inputs.
                hash = Hash(hash, destination.Record(i), payload);
            }
            // Trailing bytes after the last record reject the packet.
            if (at != length) return false;
            // A wrong arena total or a hash that differs from the header's is reported as
            // IntegrityMismatch, not InvalidPacket.
            if (destination.ArenaUsed != arena || hash != BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(44, 8)))
            { failure = AuthorityGameFailure.IntegrityMismatch; return false; }
            failure = AuthorityGameFailure.None;
            return true;
        }

        /// <summary>
        /// 64-bit FNV-1a over each record's kind, id, order, length and payload.
        /// </summary>
        static ulong Hash(ulong hash, AuthorityGameRecord record, ReadOnlySpan<byte> payload)
        {
            // FNV-1a 64-bit prime; the kind is folded in as a single byte.
            hash = (hash ^ record.Kind) * 1099511628211UL;
            hash = Word(Word(Word(hash, record.Id), record.Order), payload.Length);
            for (int i = 0; i < payload.Length; i++) hash = (hash ^ payload[i]) * 1099511628211UL;
            return hash;
        }
        static ulong Word(ulong hash, int value)
        {
            // The int is folded low byte first, the same order as the little-endian wire.
            for (int i = 0; i < 4; i++) hash = (hash ^ (byte)(value >> (8 * i))) * 1099511628211UL;
            return hash;
        }
        static void Put(byte[] bytes, int offset, int value) => AuthorityGameStateWire.Put(bytes, offset, value);
        static int Get(byte[] bytes, int offset) => AuthorityGameStateWire.Int(bytes, offset);
    }
}
