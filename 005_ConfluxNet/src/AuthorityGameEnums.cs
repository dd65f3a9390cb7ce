/*
 * Integer-backed enums for failures, phases, streams, welcome replies, seat admission and seat
 * kinds. Each member has an explicit number, so reordering members never shifts a value.
 */
using System.Buffers.Binary;

namespace Conflux.Net
{
    /// <summary>
    /// None is 0, so a default or zero-initialised failure reads as no failure.
    /// </summary>
    public enum AuthorityGameFailure : int
    {
        None = 0,
        InvalidArgument = 1,
        InvalidMetadata = 2,
        InvalidKey = 3,
        DuplicateKey = 4,
        RecordLimit = 5,
        ArenaLimit = 6,
        RecordTooLarge = 7,
        BufferTooSmall = 8,
        BaselineMismatch = 9,
        InvalidPacket = 10,
        UnsupportedRevision = 11,
        CapacityMismatch = 12,
        IntegrityMismatch = 13
    }

    /// <summary>
    /// Pending is 0 and therefore the default phase.
    /// </summary>
    public enum AuthorityGamePhase : int
    {
        Pending = 0,
        Hub = 1,
        Dungeon = 2,
        Practice = 3
    }

    /// <summary>
    /// Numbering starts at 1, so default(AuthorityGameStream) is 0 and names no member; the welcome
    /// status below behaves the same way.
    /// </summary>
    public enum AuthorityGameStream : int
    {
        State = 1,
        Presentation = 2,
        Control = 3
    }

    public enum AuthorityGameWelcomeStatus : int
    {
        Accepted = 1,
        NoFreeSeat = 2,
        VersionMismatch = 3,
        IdentityConflict = 4,
        GenerationExhausted = 5,
        JoinUnavailable = 6
    }

    public enum AuthoritySeatAdmission : int
    {
        Claimed = 0,
        Existing = 1,
        Resumed = 2,
        Full = 3,
        InvalidClaim = 4,
        InvalidWire = 5,
        PeerConflict = 6,
        GenerationExhausted = 7,
        JoinUnavailable = 8
    }

    public enum AuthoritySeatKind : int
    {
        None = 0,
        Human = 1,
        Bot = 2
    }
}
