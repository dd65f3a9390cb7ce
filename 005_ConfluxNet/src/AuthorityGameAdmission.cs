/*
 * Encodes and checks the fixed-size hello and welcome packets of game admission, and runs both
 * ends of the exchange. A client sends an 80-byte hello with its 32-byte claim, a request number
 * and its version text. The host parses the hello and asks its session for a guest seat when the
 * versions match. It answers with a 256-byte welcome: either an accepted seat snapshot or an
 * all-zero rejection with a status. The client takes a welcome only for its current request, and
 * only when it does not move session, seat or counters backwards from the last accepted one.
 */
using System;
using System.Buffers.Binary;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Every integer field is a little-endian 32-bit value except ResultReplayFloor, which takes 8
    /// bytes. Version text is ASCII in a 32-byte zero-padded field. Each instance holds its own
    /// advertised version and one staging welcome that every TryReadWelcome call on it reuses.
    /// </summary>
    public sealed class AuthorityGameAdmissionCodec
    {
        /// <summary>
        /// Hello layout: magic at 0, revision at 4, request at 8, version length at 12, claim at
        /// 16..47, version text at 48..79.
        /// </summary>
        public const int HelloBytes = 80;
        /// <summary>
        /// Welcome layout: scalar fields at 0..79 (replay floor at 64..71, kind at 72, version
        /// length at 76), version text at 80..111, four 16-byte roster seats from 112, and four
        /// 20-byte bot choices from 176; the last choice ends at byte 255.
        /// </summary>
        public const int WelcomeBytes = 256;
        private const int HelloMagic = 0x48474843;
        private const int WelcomeMagic = 0x57474843;
        /// <summary>
        /// Both packet types carry this value and readers reject any other, so both ends must agree
        /// on it.
        /// </summary>
        private const int Revision = 6;
        /// <summary>
        /// Serves as both the exact claim size and the longest allowed version text, in bytes.
        /// </summary>
        private const int VersionCapacity = 32;
        private readonly byte[] _version;
        private readonly AuthorityGameWelcome _staging = new AuthorityGameWelcome();
        /// <summary>
        /// Appends a fixed suffix to the simulation's admission version, then requires at most 32
        /// characters, each printable ASCII from 33 to 126. Spaces and control characters are
        /// therefore refused, which keeps the text within what VersionValid accepts on the
        /// receiving side.
        /// </summary>
        public static string MultiplayerVersion(string productVersion)
        {
            if (string.IsNullOrEmpty(productVersion)) throw new ArgumentOutOfRangeException(nameof(productVersion));
            var version = SimulationFormat.AdmissionVersion(productVersion) + "~ha8";
            if (version.Length > VersionCapacity) throw new ArgumentOutOfRangeException(nameof(productVersion));
            foreach (var c in version)
                if (c < 33 || c > 126) throw new ArgumentOutOfRangeException(nameof(productVersion));
            return version;
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException for a null or empty product version, or for any
        /// version MultiplayerVersion refuses. The checked text is kept as ASCII bytes, used both
        /// in every packet this instance writes and for version matching.
        /// </summary>
        public AuthorityGameAdmissionCodec(string productVersion)
        {
            if (string.IsNullOrEmpty(productVersion)) throw new ArgumentOutOfRangeException(nameof(productVersion));
            var advertised = MultiplayerVersion(productVersion);
            if (advertised.Length > VersionCapacity) throw new ArgumentOutOfRangeException(nameof(productVersion));
            foreach (var c in advertised)
                if (c < 33 || c > 126) throw new ArgumentOutOfRangeException(nameof(productVersion));
            _version = System.Text.Encoding.ASCII.GetBytes(advertised);
        }
        /// <summary>
        /// Returns 80, or returns 0 without touching the buffer in these cases: the claim is not
        /// exactly 32 bytes, the claim is all zero, the request is below 1, or the buffer is
        /// shorter than 80 bytes.
        /// </summary>
        public int WriteHello(byte[] claim, int request, byte[] bytes)
        {
            if (claim == null || claim.Length != VersionCapacity ||
                !Nonzero(claim, 0, VersionCapacity) ||
                request < 1 || bytes == null || bytes.Length < HelloBytes) return 0;
            // Clearing first leaves the version padding zero, which VersionValid on the reader
            // requires.
            Array.Clear(bytes, 0, HelloBytes);
            Put(bytes, 0, HelloMagic); Put(bytes, 4, Revision);
            Put(bytes, 8, request); Put(bytes, 12, _version.Length);
            Buffer.BlockCopy(claim, 0, bytes, 16, VersionCapacity);
            Buffer.BlockCopy(_version, 0, bytes, 48, _version.Length);
            return HelloBytes;
        }
        /// <summary>
        /// Needs exactly 80 bytes, matching magic and revision, a request of at least 1, a nonzero
        /// claim and a well-formed version field. A well-formed but different version still returns
        /// true, with compatible false, so the host can reply with a mismatch. On failure the
        /// outputs stay zero or false and the claim buffer is untouched.
        /// </summary>
        public bool TryReadHello(byte[] bytes, int length, byte[] claim, out int request, out bool compatible)
        {
            request = 0; compatible = false;
            if (bytes == null || length != HelloBytes || bytes.Length < length ||
                claim == null || claim.Length != VersionCapacity ||
                Get(bytes, 0) != HelloMagic || Get(bytes, 4) != Revision ||
                Get(bytes, 8) < 1 || !Nonzero(bytes, 16, VersionCapacity) ||
                !VersionValid(bytes, 48, Get(bytes, 12))) return false;
            compatible = MatchesVersion(bytes, 48, Get(bytes, 12));
            request = Get(bytes, 8);
            Buffer.BlockCopy(bytes, 16, claim, 0, VersionCapacity);
            return true;
        }
        /// <summary>
        /// Returns 0 and writes nothing when the buffer is under 256 bytes or the welcome fails
        /// Valid. The version text written is always this codec's own, not one taken from the
        /// welcome.
        /// </summary>
        public int WriteWelcome(AuthorityGameWelcome welcome, byte[] bytes)
        {
            if (bytes == null || bytes.Length < WelcomeBytes || !Valid(welcome)) return 0;
            Array.Clear(bytes, 0, WelcomeBytes);
            Put(bytes, 0, WelcomeMagic); Put(bytes, 4, Revision);
            Put(bytes, 8, welcome.Request); Put(bytes, 12, (int)welcome.Status);
            Put(bytes, 16, welcome.Session);
            Put(bytes, 20, welcome.Seat); Put(bytes, 24, welcome.Occupant);
            Put(bytes, 28, welcome.Connection); Put(bytes, 32, welcome.Phase);
            Put(bytes, 36, welcome.Actor); Put(bytes, 40, welcome.Context);
            Put(bytes, 44, welcome.Metadata); Put(bytes, 48, welcome.Room);
            Put(bytes, 52, welcome.StateSequence); Put(bytes, 56, welcome.Recovery);
            Put(bytes, 60, welcome.ActionHighWater);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(64, 8), welcome.ResultReplayFloor);
            Put(bytes, 72, (int)welcome.Kind); Put(bytes, 76, _version.Length);
            Buffer.BlockCopy(_version, 0, bytes, HelloBytes, _version.Length);
            // Seat i starts at 112 + 16*i, so seat index 2 starts at byte 144.
            for (int i = 0; i < 4; i++)
            {
                var baseOffset = 112 + i * 16;
                var seat = welcome.Roster[i];
                Put(bytes, baseOffset, seat.Occupant);
                Put(bytes, baseOffset + 4, seat.Connection);
                Put(bytes, baseOffset + 8, seat.Actor);
                Put(bytes, baseOffset + 12, seat.Flags);
            }
            // Choice i starts at 176 + 20*i, so index 3 spans 236..255. For an absent choice only
            // the generation is written, and its other four fields stay zero from the clear, as
            // the reader demands when the generation is zero.
            for (int i = 0; i < 4; i++)
            {
                var offset = 176 + i * 20;
                var choice = welcome.BotChoices[i];
                Put(bytes, offset, choice.Generation);
                if (choice.Present)
                {
                    Put(bytes, offset + 4, choice.RequestedClass);
                    Put(bytes, offset + 8, (int)choice.RequestedTheme);
                    Put(bytes, offset + 12, (int)choice.Loadout.Class);
                    Put(bytes, offset + 16, (int)choice.Loadout.Theme);
                }
            }
            return WelcomeBytes;
        }
        /// <summary>
        /// Rejects everything unless authenticatedHost is true. Decodes into the shared staging
        /// welcome and copies into the caller's welcome only after every check passes, so a failed
        /// read leaves the caller's object as it was. A rejection may carry another build's
        /// version, and CompatibleBuild records whether it matched.
        /// </summary>
        public bool TryReadWelcome(bool authenticatedHost, byte[] bytes, int length,
            AuthorityGameWelcome welcome)
        {
            if (!authenticatedHost || welcome == null || bytes == null || length != WelcomeBytes ||
                bytes.Length < length || Get(bytes, 0) != WelcomeMagic || Get(bytes, 4) != Revision ||
                !VersionValid(bytes, HelloBytes, Get(bytes, 76))) return false;
            var staging = _staging;
            staging.Request = Get(bytes, 8);
            staging.Status = (AuthorityGameWelcomeStatus)Get(bytes, 12);
            staging.Session = Get(bytes, 16);
            staging.Seat = Get(bytes, 20);
            staging.Occupant = Get(bytes, 24);
            staging.Connection = Get(bytes, 28);
            staging.Phase = Get(bytes, 32);
            staging.Actor = Get(bytes, 36);
            staging.Context = Get(bytes, 40);
            staging.Metadata = Get(bytes, 44);
            staging.Room = Get(bytes, 48);
            staging.StateSequence = Get(bytes, 52);
            staging.Recovery = Get(bytes, 56);
            staging.ActionHighWater = Get(bytes, 60);
            staging.ResultReplayFloor = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(64, 8));
            staging.Kind = (AuthorityGamePhase)Get(bytes, 72);
            staging.CompatibleBuild = MatchesVersion(bytes, HelloBytes, Get(bytes, 76));
            // Roster fields are taken as read here; Valid checks them after decoding.
            for (int i = 0; i < 4; i++)
            {
                var offset = 112 + i * 16;
                staging.Roster[i] = new AuthorityGameRosterSeat(
                    Get(bytes, offset), Get(bytes, offset + 4),
                    Get(bytes, offset + 8), Get(bytes, offset + 12));
            }
            BotLoadout expected = default;
            for (int i = 0; i < 4; i++)
            {
                var offset = 176 + i * 20;
                var generation = Get(bytes, offset);
                // The slot is reset first so that an empty slot never keeps a choice from an
                // earlier read of the shared staging object.
                staging.BotChoices[i] = default(BotChoice);
                // A zero generation marks an empty slot, and all four of its other fields must
                // then be zero.
                if (generation == 0)
                {
                    if (Get(bytes, offset + 4) != 0 || Get(bytes, offset + 8) != 0 ||
                        Get(bytes, offset + 12) != 0 || Get(bytes, offset + 16) != 0) return false;
                    continue;
                }
                if (generation < 1) return false;
                try
                {
                    // The loadout must be a known class and theme pair. Any ArgumentException
                    // raised while building the choice also rejects the packet.
                    if (!BotLoadout.TryKnown((ClassId)Get(bytes, offset + 12),
                        (BotTheme)Get(bytes, offset + 16), out expected)) return false;
                    var choice = new BotChoice(generation, Get(bytes, offset + 4),
                        (BotTheme)Get(bytes, offset + 8), expected);
                    if (!choice.Valid) return false;
                    staging.BotChoices[i] = choice;
                }
                catch (ArgumentException) { return false; }
            }
            // An accepted welcome from a build whose version text differs is refused outright.
            if (!Valid(staging) || (staging.Status == AuthorityGameWelcomeStatus.Accepted &&
                !staging.CompatibleBuild)) return false;
            Copy(staging, welcome);
            return true;
        }
        /// <summary>
        /// Used by both writer and reader. A rejection must be all zero, with Kind Pending and an
        /// empty roster. An accepted welcome must name seat 2..4, carry a positive occupant,
        /// connection and recovery, and use actors in 0..4. Its roster must also agree with the
        /// selected seat and with the host in slot 0.
        /// </summary>
        private static bool Valid(AuthorityGameWelcome value)
        {
            if (value == null || value.Request < 1 || value.Session < 1 ||
                (int)value.Status < (int)AuthorityGameWelcomeStatus.Accepted ||
                (int)value.Status > (int)AuthorityGameWelcomeStatus.JoinUnavailable) return false;
            // A present bot choice is allowed only on a non-host slot of an accepted welcome. That
            // slot must be either empty (flags 0) in the hub or a bot seat in a dungeon.
            for (int i = 0; i < 4; i++)
            {
                var choice = value.BotChoices[i];
                if (choice.Generation < 0) return false;
                if (!choice.Present) continue;
                if (!choice.Valid || i == 0 ||
                    value.Status != AuthorityGameWelcomeStatus.Accepted ||
                    ((value.Kind != AuthorityGamePhase.Hub || value.Roster[i].Flags != 0) &&
                     (value.Kind != AuthorityGamePhase.Dungeon || !value.Roster[i].IsBot))) return false;
            }
            if (value.Status != AuthorityGameWelcomeStatus.Accepted)
            {
                if (value.Seat != 0 || value.Occupant != 0 || value.Connection != 0 ||
                    value.Phase != 0 || value.Actor != 0 || value.Context != 0 ||
                    value.Metadata != 0 || value.Room != 0 || value.StateSequence != 0 ||
                    value.Recovery != 0 || value.ActionHighWater != 0 ||
                    value.ResultReplayFloor != 0 ||
                    value.Kind != AuthorityGamePhase.Pending) return false;
                foreach (var seat in value.Roster)
                {
                    if (seat.Occupant != 0 || seat.Connection != 0 ||
                        seat.Actor != 0 || seat.Flags != 0) return false;
                }
                return true;
            }
            // Seat is 1-based and indexes the roster as Seat - 1, so the range 2..4 never selects
            // slot 0, which is read below as the host.
            if (value.Seat < 2 ||
                value.Seat > 4 ||
                value.Occupant < 1 || value.Connection < 1 ||
                value.Phase < 0 || value.Actor < 0 || value.Actor > 4 ||
                value.StateSequence < 0 || value.Recovery < 1 ||
                value.ActionHighWater < 0 || value.ResultReplayFloor < 0) return false;
            // With phase 0, Kind must be Pending and actor, context, metadata, room and state
            // sequence must be zero. A nonzero phase needs Kind in Hub..Practice and positive
            // context, metadata and room.
            if (value.Phase == 0)
            {
                if (value.Kind != AuthorityGamePhase.Pending || value.Actor != 0 ||
                    value.Context != 0 || value.Metadata != 0 || value.Room != 0 ||
                    value.StateSequence != 0) return false;
            }
            else if (value.Kind < AuthorityGamePhase.Hub ||
                value.Kind > AuthorityGamePhase.Practice ||
                value.Context < 1 || value.Metadata < 1 || value.Room < 1) return false;
            // Holds the set of actors already taken. For example, actor 3 sets bit 8, and a second
            // seat with actor 3 fails. Actor 0 is not tracked, so several seats may share it.
            int actorBits = 0;
            for (int i = 0; i < 4; i++)
            {
                var seat = value.Roster[i];
                if (seat.Flags == 0)
                {
                    if (seat.Occupant != 0 || seat.Connection != 0 || seat.Actor != 0) return false;
                    continue;
                }
                // An occupied seat may use only the low four flag bits, must have bit 1 set, and
                // may hold a nonzero actor only once a phase exists.
                if ((seat.Flags & ~15) != 0 ||
                    (seat.Flags & 1) == 0 ||
                    seat.Occupant < 1 ||
                    seat.Actor < 0 || seat.Actor > 4 ||
                    (value.Phase == 0 && seat.Actor != 0)) return false;
                // A bot seat needs a present bot choice, a non-host slot, no connection, flags
                // exactly 9 and a dungeon. A human seat needs a positive connection and flag bit 2
                // or bit 4.
                if (seat.IsBot)
                {
                    if (!value.BotChoices[i].Present) return false;
                    if (i == 0 || seat.Connection != 0 ||
                        seat.Flags != 9 ||
                        value.Kind != AuthorityGamePhase.Dungeon) return false;
                }
                else if (seat.Connection < 1 ||
                    ((seat.Flags & 2) == 0 &&
                        (seat.Flags & 4) == 0)) return false;
                if (seat.Actor > 0)
                {
                    var bit = 1 << seat.Actor;
                    if ((actorBits & bit) != 0) return false;
                    actorBits |= bit;
                }
            }
            // The selected seat must repeat the welcome's occupant, connection and actor. Both it
            // and the host must have flag bits 1 and 2 set, and once a phase exists the host must
            // hold an actor.
            var selected = value.Roster[value.Seat - 1];
            var host = value.Roster[0];
            return selected.Occupant == value.Occupant && selected.Connection == value.Connection &&
                selected.Actor == value.Actor &&
                (selected.Flags & 3) == 3 &&
                (host.Flags & 3) == 3 &&
                (value.Phase == 0 || host.Actor > 0);
        }
        /// <summary>
        /// Copies every field. Roster and BotChoices elements are copied into the destination's own
        /// arrays, which stay distinct from the source arrays.
        /// </summary>
        internal static void Copy(AuthorityGameWelcome source, AuthorityGameWelcome destination)
        {
            destination.Request = source.Request; destination.Session = source.Session; destination.Status = source.Status;
            destination.Seat = source.Seat; destination.Occupant = source.Occupant;
            destination.Connection = source.Connection; destination.Phase = source.Phase;
            destination.Actor = source.Actor; destination.Context = source.Context;
            destination.Metadata = source.Metadata; destination.Room = source.Room;
            destination.StateSequence = source.StateSequence;
            destination.Recovery = source.Recovery;
            destination.ActionHighWater = source.ActionHighWater;
            destination.ResultReplayFloor = source.ResultReplayFloor;
            destination.Kind = source.Kind; destination.CompatibleBuild = source.CompatibleBuild;
            Array.Copy(source.Roster, destination.Roster, 4);
            Array.Copy(source.BotChoices, destination.BotChoices, 4);
        }
        /// <summary>
        /// Requires an exact byte match, length included, against this instance's advertised
        /// version.
        /// </summary>
        private bool MatchesVersion(byte[] bytes, int offset, int length)
        {
            if (length != _version.Length) return false;
            for (int i = 0; i < length; i++)
                if (bytes[offset + i] != _version[i]) return false;
            return true;
        }
        /// <summary>
        /// Scans the full 32-byte field: the first length bytes must be printable ASCII 33..126 and
        /// the rest must be zero. For example, with length 5, bytes 0..4 are text and bytes 5..31
        /// must be 0.
        /// </summary>
        private static bool VersionValid(byte[] bytes, int offset, int length)
        {
            if (length < 1 || length > VersionCapacity) return false;
            for (int i = 0; i < VersionCapacity; i++)
            {
                var value = bytes[offset + i];
                if (i < length ? value < 33 || value > 126 : value != 0) return false;
            }
            return true;
        }
        /// <summary>
        /// ORs every byte in the range with no early exit, and is true when any byte is nonzero.
        /// </summary>
        private static bool Nonzero(byte[] bytes, int offset, int length)
        {
            int combined = 0;
            for (int i = 0; i < length; i++) combined |= bytes[offset + i];
            return combined != 0;
        }
        /// <summary>
        /// All 32-bit packet fields are written and read in little-endian order.
        /// </summary>
        private static void Put(byte[] bytes, int offset, int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset, 4), value);
        }
        private static int Get(byte[] bytes, int offset)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4));
        }
    }
    /// <summary>
    /// Answers hellos against one host session. The claim buffer and welcome object are reused by
    /// every call on the same instance.
    /// </summary>
    public sealed class AuthorityGameAdmissionHost
    {
        private readonly AuthorityGameHostSession _session;
        private readonly AuthorityGameAdmissionCodec _codec;
        private readonly byte[] _claim = new byte[32];
        private readonly AuthorityGameWelcome _welcome = new AuthorityGameWelcome();
        public AuthorityGameAdmissionHost(AuthorityGameHostSession session, string productVersion)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _codec = new AuthorityGameAdmissionCodec(productVersion);
        }
        /// <summary>
        /// Returns false and writes nothing when the wire is not valid, the reply buffer is under
        /// 256 bytes, or the hello does not parse. Otherwise it writes either an accepted snapshot,
        /// when the session grants a seat, or a zeroed rejection carrying a status.
        /// </summary>
        public bool TryHandle(AuthoritySeatWire authenticatedWire, byte[] hello, int length,
            byte[] reply, out int written, out AuthoritySeatBinding binding)
        {
            written = 0; binding = default(AuthoritySeatBinding);
            if (!authenticatedWire.Valid || reply == null || reply.Length < AuthorityGameAdmissionCodec.WelcomeBytes ||
                !_codec.TryReadHello(hello, length, _claim, out int request, out bool compatible)) return false;
            // Stays VersionMismatch when the hello's version differs, and in that case the session
            // is never asked for a seat.
            var status = AuthorityGameWelcomeStatus.VersionMismatch;
            if (compatible)
            {
                var admission = _session.ClaimGuest(_claim, authenticatedWire, out binding);
                if (admission == AuthoritySeatAdmission.Claimed ||
                    admission == AuthoritySeatAdmission.Existing ||
                    admission == AuthoritySeatAdmission.Resumed)
                {
                    // A seat that was just claimed, found or resumed is expected to be capturable;
                    // if it is not, this throws instead of replying.
                    if (!_session.TryCaptureWelcome(authenticatedWire, request, _welcome))
                        throw new InvalidOperationException("Claimed seat lost during admission");
                    written = _codec.WriteWelcome(_welcome, reply); return written > 0;
                }
                // Maps session refusals to welcome statuses. Any other admission result falls back
                // to VersionMismatch.
                status = admission == AuthoritySeatAdmission.Full
                    ? AuthorityGameWelcomeStatus.NoFreeSeat
                    : (admission == AuthoritySeatAdmission.GenerationExhausted
                        ? AuthorityGameWelcomeStatus.GenerationExhausted
                        : (admission == AuthoritySeatAdmission.JoinUnavailable
                            ? AuthorityGameWelcomeStatus.JoinUnavailable
                            : AuthorityGameWelcomeStatus.VersionMismatch));
            }
            // Every seat field is zeroed and Kind set to Pending, because Valid refuses a
            // non-accepted welcome with any other values. The reused welcome may still hold an
            // earlier accepted snapshot.
            _welcome.Request = request; _welcome.Session = _session.SessionId;
            _welcome.Status = status; _welcome.Seat = _welcome.Occupant = 0;
            _welcome.Connection = _welcome.Phase = _welcome.Actor = 0;
            _welcome.Context = _welcome.Metadata = _welcome.Room = _welcome.StateSequence = 0;
            _welcome.Recovery = _welcome.ActionHighWater = 0;
            _welcome.ResultReplayFloor = 0;
            _welcome.Kind = AuthorityGamePhase.Pending;
            Array.Clear(_welcome.Roster, 0, 4);
            Array.Clear(_welcome.BotChoices, 0, 4);
            written = _codec.WriteWelcome(_welcome, reply); return written > 0;
        }
    }
    /// <summary>
    /// Tracks the request counter and the last accepted welcome. A reply is taken only when it
    /// answers the current request and keeps the accepted state from moving backwards.
    /// </summary>
    public sealed class AuthorityGameAdmissionClient
    {
        private readonly AuthorityGameAdmissionCodec _codec;
        private readonly byte[] _claim;
        /// <summary>
        /// Requests start at 1, the lowest value the codec accepts.
        /// </summary>
        private int _request = 1, _acceptedRequest;
        private bool _hasWelcome, _hasAccepted;
        private readonly AuthorityGameWelcome _staging = new AuthorityGameWelcome();
        public AuthorityGameWelcome Welcome { get; } = new AuthorityGameWelcome();
        private readonly AuthorityGameWelcome _accepted = new AuthorityGameWelcome();
        public bool AwaitingReply { get; private set; } = true;
        /// <summary>
        /// Requires a 32-byte claim with at least one nonzero byte and keeps a clone of it, so
        /// later changes to the caller's array do not alter the hellos sent.
        /// </summary>
        public AuthorityGameAdmissionClient(string productVersion, byte[] claim)
        {
            _codec = new AuthorityGameAdmissionCodec(productVersion);
            if (claim == null || claim.Length != 32)
                throw new ArgumentOutOfRangeException(nameof(claim));
            int combined = 0; foreach (var b in claim) combined |= b;
            if (combined == 0) throw new ArgumentOutOfRangeException(nameof(claim));
            _claim = (byte[])claim.Clone();
        }
        /// <summary>
        /// True only when no request is pending and the latest welcome is accepted, with both a
        /// phase and an actor assigned.
        /// </summary>
        public bool Mapped => !AwaitingReply && _hasWelcome &&
            Welcome.Status == AuthorityGameWelcomeStatus.Accepted &&
            Welcome.Phase > 0 && Welcome.Actor > 0;
        /// <summary>
        /// Refuses at int.MaxValue so the counter never overflows. After a bump, TryReceive ignores
        /// replies to earlier requests.
        /// </summary>
        public bool NextRequest()
        {
            if (_request == int.MaxValue) return false;
            _request++; AwaitingReply = true; return true;
        }
        public int WriteHello(byte[] bytes) { return _codec.WriteHello(_claim, _request, bytes); }
        /// <summary>
        /// Checks in order. First, the packet must parse and answer the current request. Next, the
        /// session must match the accepted one, or the previous welcome's if none was accepted. A
        /// rejection may not follow an acceptance of the same request. Finally, an acceptance must
        /// keep seat and occupant and must not lower connection, phase or action high water. For
        /// example, after accepting phase 2 with high water 10, a phase 2 reply with high water 9
        /// fails.
        /// </summary>
        public bool TryReceive(bool authenticatedHost, byte[] bytes, int length)
        {
            if (!_codec.TryReadWelcome(authenticatedHost, bytes, length, _staging) || _staging.Request != _request)
                return false;
            if (_hasWelcome && _staging.Session != (_hasAccepted ? _accepted.Session : Welcome.Session))
                return false;
            if (_staging.Status != AuthorityGameWelcomeStatus.Accepted)
            {
                if (_acceptedRequest == _request) return false;
            }
            else if (_hasAccepted &&
                (_staging.Seat != _accepted.Seat || _staging.Occupant != _accepted.Occupant ||
                 _staging.Connection < _accepted.Connection || _staging.Phase < _accepted.Phase ||
                 _staging.ActionHighWater < _accepted.ActionHighWater))
                return false;
            else if (_hasAccepted && _staging.Phase == _accepted.Phase &&
                (_staging.Kind != _accepted.Kind || _staging.Context < _accepted.Context ||
                 _staging.Metadata < _accepted.Metadata || _staging.Room < _accepted.Room ||
                 _staging.StateSequence < _accepted.StateSequence ||
                 ((_staging.Connection == _accepted.Connection && _staging.Recovery < _accepted.Recovery) ||
                    (_accepted.Actor > 0 && _staging.Actor != _accepted.Actor))))
                return false;
            // Within the same phase, a present bot slot's generation may not drop, and at an equal
            // generation its requested class, theme and loadout must be unchanged. The earlier
            // same-phase check also keeps Kind fixed, stops context, metadata, room and state
            // sequence from dropping, keeps recovery from dropping on the same connection, and
            // fixes a nonzero actor.
            if (_hasAccepted && _staging.Phase == _accepted.Phase)
            {
                for (int i = 0; i < 4; i++)
                {
                    var old = _accepted.BotChoices[i];
                    var next = _staging.BotChoices[i];
                    if (!old.Present || !next.Present) continue;
                    if (next.Generation < old.Generation ||
                        (next.Generation == old.Generation &&
                            (next.RequestedClass != old.RequestedClass ||
                             next.RequestedTheme != old.RequestedTheme ||
                             next.Loadout.Class != old.Loadout.Class ||
                             next.Loadout.Theme != old.Loadout.Theme))) return false;
                }
            }
            // Welcome is overwritten only at this point. An accepted reply also becomes the
            // baseline for later checks, while a rejection replaces Welcome but leaves that
            // baseline as it was.
            AuthorityGameAdmissionCodec.Copy(_staging, Welcome);
            _hasWelcome = true; AwaitingReply = false;
            if (Welcome.Status == AuthorityGameWelcomeStatus.Accepted)
            { _acceptedRequest = _request; _hasAccepted = true; AuthorityGameAdmissionCodec.Copy(Welcome, _accepted); }
            return true;
        }
    }
}
