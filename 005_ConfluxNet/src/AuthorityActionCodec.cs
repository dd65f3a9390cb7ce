/*
 * Encodes and decodes two little-endian binary packet types: batches of player actions and batches
 * of per-action results. Both start with the same nine-int header (magic, protocol revision, five
 * scope ints, context revision, count), written by WriteHeader and checked by ReadHeader against
 * the scope the receiver expects. The static writers validate every entry before writing, then
 * return the byte count, or 0 on failure. The instance decoders parse into the codec's own scratch
 * arrays and copy into the caller's batch only after the whole packet has passed. TryAction is the
 * one place where action codes and their values are checked, on both the encode and decode paths.
 */
using System;
using System.Buffers.Binary;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// One fixed-capacity, versioned buffer protocol. Actions themselves remain the simulation's
    /// immutable PlayerAction value.
    /// Decoders fill reusable scratch arrays and copy into caller-owned batches, so repeated I/O
    /// does not allocate action buffers.
    /// </summary>
    public sealed class AuthorityActionCodec
    {
        /// <summary>
        /// The first four bytes hold one of these two magic ints, which tells the two packet types
        /// apart; IsBatch and IsResults peek at only this int.
        /// </summary>
        public const int BatchMagic = 0x41475843;
        public const int ResultsMagic = 0x52475843;
        /// <summary>
        /// ReadHeader rejects any packet whose second int differs from this revision.
        /// </summary>
        public const int Revision = 4;
        /// <summary>
        /// Nine ints: magic, revision, five scope fields, context revision and count. A batch adds
        /// one more int for its sequence, which is why WriteBatch and TryDecodeBatch use 10 *
        /// sizeof(int); three actions take 40 + 3 * 12 = 76 bytes.
        /// </summary>
        public const int HeaderBytes = 9 * 4;
        public const int ActionBytes = 3 * 4;
        /// <summary>
        /// Per result: sequence, action index, tick and state revision (16 bytes), an 8-byte
        /// serial, then outcome and refusal (8 bytes), 32 in all; two results make 36 + 64 = 100
        /// bytes.
        /// </summary>
        public const int ResultBytes = 8 * 4;
        /// <summary>
        /// Largest possible packets, usable for sizing send and receive buffers.
        /// </summary>
        public const int MaxBatchBytes = HeaderBytes + 4 + AuthorityActionBatch.Capacity * ActionBytes;
        public const int MaxResultsBytes = HeaderBytes + AuthorityActionResultBatch.Capacity * ResultBytes;

        /// <summary>
        /// Scratch arrays shared by every decode call on this instance, so two decodes running at
        /// once on one codec would overwrite each other's entries.
        /// </summary>
        private readonly PlayerAction[] _actions = new PlayerAction[AuthorityActionBatch.Capacity];
        private readonly AuthorityActionResult[] _results = new AuthorityActionResult[AuthorityActionResultBatch.Capacity];

        public static bool IsBatch(byte[] buffer, int length) => IsPacket(buffer, length, BatchMagic);
        public static bool IsResults(byte[] buffer, int length) => IsPacket(buffer, length, ResultsMagic);

        /// <summary>
        /// Checks only the magic, not the revision or size, so a true answer means a full decode is
        /// worth trying, not that it will succeed.
        /// </summary>
        private static bool IsPacket(byte[] buffer, int length, int magic) =>
            buffer != null && length >= sizeof(int) && length <= buffer.Length &&
            BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(buffer, 0, sizeof(int))) == magic;

        /// <summary>
        /// Zero counts are rejected, so an empty batch never goes on the wire or gets decoded.
        /// </summary>
        private static bool CountValid(int count, int capacity) => count > 0 && count <= capacity;

        /// <summary>
        /// Every action is validated before anything is written, so a rejected batch leaves the
        /// buffer unchanged.
        /// </summary>
        public static int WriteBatch(AuthorityActionBatch batch, byte[] buffer)
        {
            // The context revision must be at least 1, matching the context > 0 check in
            // ReadHeader on the receiving side.
            if (batch == null || buffer == null || !batch.Scope.Valid || !batch.Scope.Matches(batch.Id) ||
                batch.ContextRevision < 1 || !CountValid(batch.Count, AuthorityActionBatch.Capacity)) return 0;
            int needed = 10 * sizeof(int) + batch.Count * ActionBytes;
            if (buffer.Length < needed) return 0;
            for (int i = 0; i < batch.Count; i++)
            {
                PlayerAction action = batch.Actions[i];
                if (!TryAction((int)action.Kind, action.Value, (int)action.Ability, out _)) return 0;
            }
            var w = new Writer(buffer);
            // The sequence is written right after the 36-byte header, at offset 36, because
            // WriteHeader advanced the writer through its ref parameter.
            WriteHeader(ref w, BatchMagic, batch.Scope, batch.ContextRevision, batch.Count);
            w.Int(batch.Id.Sequence);
            for (int i = 0; i < batch.Count; i++)
            {
                PlayerAction action = batch.Actions[i];
                // Each action is three ints in this order, which TryDecodeBatch reads back as
                // kind, value, ability.
                w.Int((int)action.Kind); w.Int(action.Value); w.Int((int)action.Ability);
            }
            return needed;
        }

        /// <summary>
        /// Returns bytes written or 0, like WriteBatch; each result carries its own sequence, so no
        /// extra int follows the header.
        /// </summary>
        public static int WriteResults(AuthorityActionResultBatch batch, byte[] buffer)
        {
            if (batch == null || buffer == null || !batch.Scope.Valid || batch.ContextRevision < 1 ||
                !CountValid(batch.Count, AuthorityActionResultBatch.Capacity)) return 0;
            int needed = HeaderBytes + batch.Count * ResultBytes;
            if (buffer.Length < needed) return 0;
            // Each result is checked against the batch scope first, so an invalid entry anywhere
            // means nothing is written.
            for (int i = 0; i < batch.Count; i++) if (!ValidResult(batch.Scope, batch.Results[i])) return 0;
            var w = new Writer(buffer);
            WriteHeader(ref w, ResultsMagic, batch.Scope, batch.ContextRevision, batch.Count);
            for (int i = 0; i < batch.Count; i++)
            {
                AuthorityActionResult r = batch.Results[i];
                w.Int(r.Batch.Sequence); w.Int(r.ActionIndex); w.Int(r.Tick); w.Int(r.StateRevision);
                // A missing refusal is written as -1, which TryDecodeResults maps back to null.
                w.Long(r.Serial); w.Int((int)r.Outcome); w.Int(r.Refusal.HasValue ? (int)r.Refusal.Value : -1);
            }
            return needed;
        }

        /// <summary>
        /// Returns false without touching destination on any failure, because actions are parsed
        /// into _actions and copied only at the end. The length must equal exactly 40 + count * 12,
        /// so trailing or missing bytes fail.
        /// </summary>
        public bool TryDecodeBatch(byte[] buffer, int length, AuthorityActionScope expected,
            AuthorityActionBatch destination)
        {
            if (destination == null || !ReadHeader(buffer, length, BatchMagic, expected, out int context,
                    out int count) || !CountValid(count, AuthorityActionBatch.Capacity) ||
                length != 10 * sizeof(int) + count * ActionBytes) return false;
            // ReadHeader used its own reader, so parsing resumes just past the header.
            var r = new Reader(buffer, HeaderBytes);
            // Zero or negative sequences are rejected.
            int sequence = r.Int(); if (sequence < 1) return false;
            for (int i = 0; i < count; i++)
                if (!TryAction(r.Int(), r.Int(), r.Int(), out _actions[i])) return false;
            // Array.Copy needs destination.Actions to hold at least count entries. The id is
            // rebuilt from expected and the decoded sequence, since the header scope has already
            // been checked equal to expected.
            Array.Copy(_actions, destination.Actions, count);
            destination.Scope = expected; destination.Id = Id(expected, sequence);
            destination.ContextRevision = context; destination.Count = count;
            return true;
        }

        /// <summary>
        /// Same all-or-nothing pattern as TryDecodeBatch; length must equal exactly 36 + count *
        /// 32.
        /// </summary>
        public bool TryDecodeResults(byte[] buffer, int length, AuthorityActionScope expected,
            AuthorityActionResultBatch destination)
        {
            if (destination == null || !ReadHeader(buffer, length, ResultsMagic, expected, out int context,
                    out int count) || !CountValid(count, AuthorityActionResultBatch.Capacity) ||
                length != HeaderBytes + count * ResultBytes) return false;
            var r = new Reader(buffer, HeaderBytes);
            for (int i = 0; i < count; i++)
            {
                int sequence = r.Int(), actionIndex = r.Int(), tick = r.Int(), revision = r.Int();
                long serial = r.Long(); int outcome = r.Int(); int refusal = r.Int();
                // A refusal of -1 stands for none; any other value is range-checked before the
                // cast to RefuseReason.
                if (refusal < -1 || refusal > ResultBytes) return false;
                var result = new AuthorityActionResult(Id(expected, sequence), actionIndex, tick, revision,
                    serial, (AuthorityActionOutcome)outcome,
                    refusal == -1 ? null : (RefuseReason?)refusal);
                // ValidResult also requires a refusal to be present exactly when the outcome is
                // Refused.
                if (!ValidResult(expected, result)) return false;
                _results[i] = result;
            }
            Array.Copy(_results, destination.Results, count);
            destination.Scope = expected; destination.ContextRevision = context; destination.Count = count;
            return true;
        }

        /// <summary>
        /// Builds an id from four scope fields and the sequence; the scope's connection generation
        /// is not part of the id.
        /// </summary>
        private static AuthorityActionBatchId Id(AuthorityActionScope scope, int sequence) =>
            new AuthorityActionBatchId(scope.Session, scope.SeatId, scope.OccupantGeneration, scope.PhaseEpoch,
                sequence);

        /// <summary>
        /// Shared by writer and decoder, so both accept the same results: the id passes the scope's
        /// Matches, the action index is within batch capacity, tick and revision are non-negative,
        /// serial is positive, outcome is in range, and a refusal appears only for Refused.
        /// </summary>
        private static bool ValidResult(AuthorityActionScope scope, AuthorityActionResult result) =>
            scope.Matches(result.Batch) && result.ActionIndex >= 0 &&
            result.ActionIndex < AuthorityActionBatch.Capacity && result.Tick >= 0 &&
            result.StateRevision >= 0 && result.Serial > 0L &&
            (int)result.Outcome >= 0 &&
            (int)result.Outcome <= 7 &&
            (result.Outcome == AuthorityActionOutcome.Refused
                ? result.Refusal.HasValue && (int)result.Refusal.Value >= 0 &&
                  (int)result.Refusal.Value <= ResultBytes
                : !result.Refusal.HasValue);

        /// <summary>
        /// Lets other code in the assembly apply the same action rules without building a packet.
        /// </summary>
        internal static bool ValidAction(PlayerAction action) =>
            TryAction((int)action.Kind, action.Value, (int)action.Ability, out _);

        /// <summary>Sole authority for action codes, small values, and spawn fields.</summary>
        private static bool TryAction(int kind, int value, int ability, out PlayerAction action)
        {
            // Set up front so every false return leaves action at default.
            action = default;
            // Kind must lie between 0 and RerollCard's numeric value; a nonzero ability is allowed
            // only for Equip, ChooseUltimate and SetKit.
            if (kind < 0 || kind > (int)ActionKind.RerollCard || ability < 0 || ability > 27 ||
                (ability != 0 && kind != (int)ActionKind.Equip && kind != (int)ActionKind.ChooseUltimate &&
                 kind != (int)ActionKind.SetKit)) return false;
            switch ((ActionKind)kind)
            {
                case ActionKind.LearnNode: if (value < 0) return false; action = PlayerAction.Learn(value); break;
                case ActionKind.Unlearn: if (value < 0) return false; action = PlayerAction.Unlearn(value); break;
                // Equip takes a value of 1 to 3 together with the ability.
                case ActionKind.Equip: if (value < 1 || value > 3) return false; action = PlayerAction.Equip(value, (AbilityId)ability); break;
                case ActionKind.Buy: if (value < 0 || value > 1) return false; action = PlayerAction.Buy((ShopItem)value); break;
                case ActionKind.Rest: if (value < 0 || value > 2) return false; action = PlayerAction.Rest((RestChoice)value); break;
                case ActionKind.BuyRelic: if (value < 0) return false; action = PlayerAction.BuyRelic(value); break;
                case ActionKind.ClaimClass: if (value < 0 || value > 2) return false; action = PlayerAction.ClaimClass((ClassId)value); break;
                case ActionKind.SwapClass: if (value < 0 || value > 2) return false; action = PlayerAction.SwapClass((ClassId)value); break;
                case ActionKind.SpawnEnemies:
                    // The value must fit in the low 24 bits, so 0x1000000 fails before unpacking;
                    // the unpacked amount must then be at least 1.
                    if (value < 0 || (value & ~0xFFFFFF) != 0) return false;
                    PlayerAction.UnpackSpawn(value, out EnemyKind species, out EnemyModifier modifier, out int amount);
                    if ((int)species > 15 || (int)modifier > 4 || amount < 1)
                        return false;
                    action = PlayerAction.SpawnEnemies(value); break;
                case ActionKind.UpgradeItem: if (value < 0 || value > 3) return false; action = PlayerAction.UpgradeItem((EquipSlot)value); break;
                case ActionKind.SellItem: if (value < 0 || value > 3) return false; action = PlayerAction.SellItem((EquipSlot)value); break;
                // The value packs a relic id above its two low bits: 13 gives relic 3 with 1 as
                // the second argument; relic ids above 28 fail.
                case ActionKind.SetItem: if (value < 0 || (value >> 2) > 28) return false;
                    action = PlayerAction.SetItem((RelicId)(value >> 2), value & 3); break;
                case ActionKind.SpawnWarden: if (value < 1 || value > 6) return false; action = PlayerAction.SpawnWarden(value); break;
                case ActionKind.ChooseUltimateFacet: if (!PlayerAction.ValidUltimateFacetChoice(value)) return false;
                    action = PlayerAction.ChooseUltimateFacet(value); break;
                case ActionKind.Ping: if (value < 0) return false; action = PlayerAction.Ping(value); break;
                case ActionKind.SetPracticeFloor: if (value < 1 ||
                        value > 30) return false;
                    action = PlayerAction.SetPracticeFloor(value); break;
                case ActionKind.PickCard:
                    // Accepts values from 8 up whose two low bits are not both set: 9 passes, 11
                    // fails.
                    if (value < 8 || (value & 3) == 3) return false;
                    action = PlayerAction.PickCard(value); break;
                case ActionKind.RerollCard:
                    // Only even values from 2 up pass: 4 passes, 3 fails.
                    if (value < 2 || (value & 1) != 0) return false;
                    action = PlayerAction.RerollCard(value); break;
                case ActionKind.ChooseUltimate:
                    // The choice travels in the ability field; value must be 0, and ability 0
                    // passes without the catalog check.
                    if (value != 0 || (ability != 0 && !UltimateCatalog.IsUltimate((AbilityId)ability)))
                        return false;
                    action = PlayerAction.ChooseUltimate((AbilityId)ability); break;
                case ActionKind.SetKit:
                    // value >> 2 may be at most 50, so 203 passes and 204 fails, and an ability is
                    // required.
                    if (value < 0 || (value >> 2) > 50 || ability == 0) return false;
                    action = PlayerAction.SetKit(value, (AbilityId)ability); break;
                default:
                    // The remaining kinds carry no payload, so only value 0 is accepted; kinds in
                    // range that none of these cases name are rejected.
                    if (value != 0) return false;
                    switch ((ActionKind)kind)
                    {
                        case ActionKind.Ready: action = PlayerAction.Ready(); break;
                        case ActionKind.Unready: action = PlayerAction.Unready(); break;
                        case ActionKind.Abandon: action = PlayerAction.Abandon(); break;
                        case ActionKind.ToggleCooldowns: action = PlayerAction.ToggleCooldowns(); break;
                        case ActionKind.ClearEnemies: action = PlayerAction.ClearEnemies(); break;
                        case ActionKind.RerollOffers: action = PlayerAction.RerollOffers(); break;
                        case ActionKind.VisitShop: action = PlayerAction.VisitShop(); break;
                        default: return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// The field order here must match ReadHeader exactly. The writer is taken by ref so that
        /// later writes continue after the header instead of overwriting it.
        /// </summary>
        private static void WriteHeader(ref Writer w, int magic, AuthorityActionScope scope,
            int context, int count)
        {
            w.Int(magic); w.Int(Revision); w.Int(scope.Session); w.Int(scope.SeatId); w.Int(scope.OccupantGeneration);
            w.Int(scope.PhaseEpoch); w.Int(scope.ConnectionGeneration);
            w.Int(context); w.Int(count);
        }

        private static bool ReadHeader(byte[] buffer, int length, int magic, AuthorityActionScope expected,
            out int context, out int count)
        {
            context = count = 0;
            // The length checks come first so the nine header reads stay inside both the buffer
            // and the stated length.
            if (!expected.Valid || buffer == null || length < HeaderBytes || length > buffer.Length) return false;
            var r = new Reader(buffer, 0);
            if (r.Int() != magic || r.Int() != Revision) return false;
            // Fields are read in the order WriteHeader writes them, and the rebuilt scope must
            // equal expected.
            var actual = new AuthorityActionScope(r.Int(), r.Int(), r.Int(), r.Int(), r.Int());
            context = r.Int(); count = r.Int();
            return actual.Equals(expected) && context > 0;
        }

        /// <summary>
        /// A sequential little-endian writer over a byte array. Being a struct, it must be passed
        /// by ref for its position to carry across calls. A write past the array end throws from
        /// the Span constructor, so callers check the size first.
        /// </summary>
        private struct Writer
        {
            private readonly byte[] _buffer;
            private int _at;
            public Writer(byte[] buffer) { _buffer = buffer; _at = 0; }
            public void Int(int value)
            { BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(_buffer, _at, sizeof(int)), value); _at += sizeof(int); }
            public void Long(long value)
            { BinaryPrimitives.WriteInt64LittleEndian(new Span<byte>(_buffer, _at, sizeof(long)), value); _at += sizeof(long); }
        }

        /// <summary>
        /// The mirror of Writer; callers check the total length before reading, so every read stays
        /// in bounds.
        /// </summary>
        private struct Reader
        {
            private readonly byte[] _buffer;
            private int _at;
            public Reader(byte[] buffer, int offset) { _buffer = buffer; _at = offset; }
            public int Int()
            { int value = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(_buffer, _at, sizeof(int))); _at += sizeof(int); return value; }
            public long Long()
            { long value = BinaryPrimitives.ReadInt64LittleEndian(new ReadOnlySpan<byte>(_buffer, _at, sizeof(long))); _at += sizeof(long); return value; }
        }
    }

    /// <summary>
    /// Identifies one action batch by session, seat, occupant, phase and sequence; equality and
    /// hash use all five fields.
    /// </summary>
    public readonly struct AuthorityActionBatchId : IEquatable<AuthorityActionBatchId>
    {
        public readonly int Session, PlayerId, Occupant, Phase, Sequence;
        /// <summary>
        /// Alias for PlayerId; Id builds it from the scope's SeatId.
        /// </summary>
        public int SeatId => PlayerId;
        public AuthorityActionBatchId(int session, int playerId, int occupant, int phase, int sequence)
        { Session = session; PlayerId = playerId; Occupant = occupant; Phase = phase; Sequence = sequence; }
        public bool Equals(AuthorityActionBatchId other) => Session == other.Session && PlayerId == other.PlayerId &&
            Occupant == other.Occupant && Phase == other.Phase && Sequence == other.Sequence;
        public override bool Equals(object obj) => obj is AuthorityActionBatchId id && Equals(id);
        /// <summary>
        /// Combines the fields with a multiply-by-397 and xor pattern; overflow wraps in the
        /// default unchecked context.
        /// </summary>
        public override int GetHashCode() => (((Session * 397 ^ PlayerId) * 397 ^ Occupant) * 397 ^ Phase) * 397 ^ Sequence;
    }

    /// <summary>
    /// One per-action answer tied back to its batch and action index. The rule that Refusal is
    /// present only when Outcome is Refused is enforced by ValidResult, not by this constructor.
    /// </summary>
    public readonly struct AuthorityActionResult
    {
        public readonly AuthorityActionBatchId Batch;
        public readonly int ActionIndex, Tick, StateRevision;
        public readonly long Serial;
        public readonly AuthorityActionOutcome Outcome;
        public readonly RefuseReason? Refusal;
        public AuthorityActionResult(AuthorityActionBatchId batch, int actionIndex, int tick, int stateRevision,
            long serial, AuthorityActionOutcome outcome, RefuseReason? refusal)
        {
            Batch = batch; ActionIndex = actionIndex; Tick = tick; StateRevision = stateRevision;
            Serial = serial; Outcome = outcome; Refusal = refusal;
        }
    }
}
