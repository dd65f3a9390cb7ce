/*
 * Receives authoritative game-state snapshots on a client and paces outgoing snapshot fragments on
 * the host. It also measures timing, smooths rendering, tracks peer liveness and builds a fixed
 * test arena. AuthorityGameStateClient checks each packet's wire header and generation ordering,
 * strips the 36-byte header into its payload buffer and passes the payload to
 * AuthorityGameReceiver. The receiver decodes it against a retained baseline and applies it to the
 * read model. WriteAcknowledgement then reports the applied epoch, revision and sequence back.
 * AuthorityGameSendQueue holds at most two frames and emits one packet per TryPeek/AcceptPacket
 * pair, while AuthorityGameTiming exchanges scope-tagged probes and replies to estimate round-trip
 * time and the host tick.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    // Client-side authority of reordered, historical snapshot delivery. It wraps
    // the shared read model with bounded out-of-order baselines and one explicit
    // recovery path: malformed, tampered, or duplicate packets cannot mutate state.
    public sealed class AuthorityGameReceiver
    {
        private readonly AuthorityGameDeltaCodec _codec;
        private readonly AuthorityGameReadModel _readModel = new AuthorityGameReadModel();
        /// <summary>
        /// Ring of recently accepted frames that can serve as decode baselines; _nextHistory is the
        /// slot the next accepted frame overwrites.
        /// </summary>
        private readonly AuthorityGameFrame[] _history;
        private int _nextHistory;
        /// <summary>
        /// Null until the first packet is accepted; AcknowledgedSequence reads it only once the
        /// read model reports Ready.
        /// </summary>
        private AuthorityGameFrame _confirmed;
        /// <summary>
        /// Scratch decode target. On success it is swapped into the history ring, so no frame is
        /// allocated per packet.
        /// </summary>
        private AuthorityGameFrame _candidate;
        public AuthorityGameReceiver() : this(AuthorityGameLimits.Default) {}
        public AuthorityGameReceiver(AuthorityGameLimits limits) : this(limits, 32) {}
        public AuthorityGameReceiver(AuthorityGameLimits limits, int baselineHistory)
        {
            // Accepts 2 to 64 baselines inclusive; for example 1 or 65 throws.
            if (baselineHistory < 2 || baselineHistory > 64)
                throw new ArgumentOutOfRangeException(nameof(baselineHistory));
            _codec = new AuthorityGameDeltaCodec(limits);
            _history = new AuthorityGameFrame[baselineHistory];
            for (int i = 0; i < _history.Length; i++) _history[i] = new AuthorityGameFrame(limits);
            _candidate = new AuthorityGameFrame(limits);
        }
        public SimWorld World => _readModel.World;
        public IReadOnlyList<ConfirmedEffectEnd> EffectEnds => _readModel.EffectEnds;
        public IReadOnlyList<ConfirmedRoomOutcome> RoomOutcomes => _readModel.RoomOutcomes;
        public bool Ready => _readModel.Ready;
        /// <summary>
        /// Zero before any snapshot has been applied, which WriteAcknowledgement in the state
        /// client treats as "nothing to acknowledge".
        /// </summary>
        public int AcknowledgedSequence => Ready ? _confirmed.Sequence : 0;
        public int Epoch => _readModel.Epoch;
        public int MetadataRevision => _readModel.MetadataRevision;
        public long ReceivedBytes { get; private set; }
        public long AcceptedPackets { get; private set; }
        public long RejectedPackets { get; private set; }
        public long IntegrityMismatches { get; private set; }
        public bool RecoveryRequired { get; private set; }
        /// <summary>
        /// Reads three little-endian ints at payload offsets 24, 28 and 32 and returns the history
        /// frame matching all three. It returns null for short or out-of-range input, for a zero
        /// sequence, or when no retained frame matches. The 52-byte minimum matches the smallest
        /// payload HeaderValid allows.
        /// </summary>
        private AuthorityGameFrame RequestedBaseline(byte[] bytes, int length)
        {
            if (bytes == null || length < 52 || length > bytes.Length) return null;
            int epoch = HeaderInt(bytes, 24), revision = HeaderInt(bytes, 28), sequence = HeaderInt(bytes, 32);
            if (sequence == 0) return null;
            for (int i = 0; i < _history.Length; i++)
            {
                AuthorityGameFrame frame = _history[i];
                if (frame.Epoch == epoch && frame.MetadataRevision == revision && frame.Sequence == sequence) return frame;
            }
            return null;
        }
        /// <summary>
        /// Little-endian assembly, identical to AuthorityGameStateWire.Int.
        /// </summary>
        private static int HeaderInt(byte[] bytes, int offset)
        {
            return bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16 | bytes[offset + 3] << 24;
        }
        /// <summary>
        /// ReceivedBytes counts every packet whose length fits its array, rejected ones included.
        /// Decoding targets only the scratch candidate, so a failed decode leaves the history ring
        /// and _confirmed untouched.
        /// </summary>
        public bool TryReceive(byte[] bytes, int length, out AuthorityGameFailure failure)
        {
            if (bytes != null && length >= 0 && length <= bytes.Length) ReceivedBytes += length;
            if (!_codec.TryDecode(bytes, length, RequestedBaseline(bytes, length), _candidate, out failure) ||
                !_readModel.TryApply(_candidate, out failure))
            {
                RejectedPackets++;
                if (failure == AuthorityGameFailure.IntegrityMismatch) IntegrityMismatches++;
                // Only baseline and integrity failures demand recovery; other failures leave
                // RecoveryRequired as it was.
                if (failure == AuthorityGameFailure.BaselineMismatch || failure == AuthorityGameFailure.IntegrityMismatch)
                    RecoveryRequired = true;
                return false;
            }
            // The accepted candidate takes the oldest slot and the evicted frame becomes the next
            // scratch. With 32 slots, the 33rd accepted frame drops the first one as a usable
            // baseline.
            AuthorityGameFrame old = _history[_nextHistory];
            _history[_nextHistory] = _candidate;
            _confirmed = _candidate;
            _candidate = old;
            // Wraps the index, for example 31 + 1 with 32 slots gives 0.
            _nextHistory = (_nextHistory + 1) % _history.Length;
            // Any accepted snapshot clears a pending recovery request.
            RecoveryRequired = false;
            AcceptedPackets++;
            return true;
        }
    }

    // One active snapshot and one mutable pending frame give fixed memory under
    // sustained overload.  The pending frame replaces every older pending frame;
    // a partially sent frame is always completed before the pending one starts.
    public sealed class AuthorityGameSendQueue
    {
        /// <summary>
        /// Turns the active frame into its numbered fragment packets.
        /// </summary>
        private readonly AuthorityGameFragmentWriter _writer;
        /// <summary>
        /// Two buffers of maximumBytes each; when the active frame completes they are swapped
        /// rather than copied.
        /// </summary>
        private byte[] _active, _pending;
        private int _activeLength, _pendingLength;
        /// <summary>
        /// _latestSequence spans both slots, so offers must strictly increase even after a frame
        /// has been dropped.
        /// </summary>
        private int _activeSequence, _pendingSequence, _latestSequence;
        /// <summary>
        /// _room starts at 0, so the first valid offer (room 1 or more) sets it. _index is the
        /// fragment number of the active frame.
        /// </summary>
        private int _room, _index;
        /// <summary>
        /// Holds the prepared packet. A nonzero _packetLength means it is prepared but not yet
        /// accepted.
        /// </summary>
        private readonly byte[] _packet = new byte[1024];
        private int _packetLength;

        public AuthorityGameSendQueue(AuthorityActionScope scope, int recovery, int maximumBytes)
        { _writer = new AuthorityGameFragmentWriter(scope, AuthorityGameStream.State, recovery, maximumBytes);
          _active = new byte[maximumBytes]; _pending = new byte[maximumBytes]; }
        public int QueuedFrames => (_activeLength > 0 ? 1 : 0) + (_pendingLength > 0 ? 1 : 0);
        public long ReplacedFrames { get; private set; }
        public long CompletedFrames { get; private set; }
        // The active frame's sequence while none of its packets has been sent;
        // otherwise zero.
        internal int StartingSequence => _index == 0 ? _activeSequence : 0;
        public long SentPackets { get; private set; }
        public long SentBytes { get; private set; }

        // Returns false for obsolete sequences or older rooms; a frame for a newer
        // room drops everything still queued for the older room.
        public bool Offer(byte[] frame, int length, int sequence, int room = 1)
        {
            // For example, with _latestSequence at 7, offering sequence 7 or 5 fails, as does a
            // frame longer than the buffers.
            if (frame == null || length < 1 || length > frame.Length || length > _active.Length ||
                sequence <= _latestSequence || room < 1 || room < _room) return false;
            // A newer room counts both queued frames as replaced and discards any prepared packet.
            // It also resets the fragment index, so the new frame starts at fragment 0.
            // _latestSequence is kept, so sequences must still rise.
            if (room > _room)
            {
                ReplacedFrames += QueuedFrames;
                _activeLength = _pendingLength = _index = _packetLength = 0;
                _room = room;
            }
            // An empty active slot takes the frame directly; otherwise the frame overwrites the
            // pending slot. For example, with A mid-send, offering B and then C leaves C pending
            // and adds one to ReplacedFrames.
            if (_activeLength == 0) { Buffer.BlockCopy(frame, 0, _active, 0, length); _activeLength = length; _activeSequence = sequence; }
            else
            {
                Buffer.BlockCopy(frame, 0, _pending, 0, length);
                if (_pendingLength > 0) ReplacedFrames++;
                _pendingLength = length; _pendingSequence = sequence;
            }
            _latestSequence = sequence;
            return true;
        }

        /// <summary>
        /// Writes the current fragment only once. Repeated peeks return the same bytes until
        /// AcceptPacket, and the array returned is the queue's own buffer.
        /// </summary>
        public bool TryPeek(out byte[] packet, out int length)
        {
            packet = null; length = 0;
            if (_activeLength == 0) return false;
            if (_packetLength == 0) _packetLength = _writer.Write(_active, _activeLength, _activeSequence, _index, _packet);
            packet = _packet; length = _packetLength; return true;
        }

        /// <summary>
        /// Must follow a TryPeek that prepared a packet, otherwise it throws. When the fragment
        /// count from AuthorityGameFragments.Packets is reached, the pending frame is promoted. If
        /// nothing was pending, _activeLength becomes 0 and TryPeek returns false.
        /// </summary>
        public void AcceptPacket()
        {
            if (_packetLength == 0) throw new InvalidOperationException("No prepared state packet to accept.");
            SentPackets++; SentBytes += _packetLength; _packetLength = 0;
            if (++_index < AuthorityGameFragments.Packets(_activeLength)) return;
            CompletedFrames++; _index = 0;
            byte[] old = _active; _active = _pending; _pending = old;
            _activeLength = _pendingLength; _activeSequence = _pendingSequence;
            _pendingLength = _pendingSequence = 0;
        }
    }

    // Transport-owned acknowledgement state for one match/client.  Each
    // acknowledgement names the newest complete snapshot this client applied,
    // so the host can pick a baseline the client still holds.
    public sealed class AuthorityGameStateClient
    {
        private readonly int _session;
        private readonly AuthorityGamePeerKey _peer;
        private readonly AuthorityGameReceiver _receiver;
        /// <summary>
        /// Sized to the largest payload allowed: 52 bytes plus 19 per record plus the arena bytes.
        /// The checked cast throws on overflow, and the length is passed to HeaderValid as the
        /// capacity.
        /// </summary>
        private readonly byte[] _payload;
        public AuthorityGameStateClient(int session, AuthorityGamePeerKey peer, AuthorityGameLimits limits,
                    int historyFrames = 32)
        {
            // An invalid peer is also reported under the session parameter name.
            if (session < 1 || !peer.Valid) throw new ArgumentOutOfRangeException(nameof(session));
            _session = session; _peer = peer; _receiver = new AuthorityGameReceiver(limits, historyFrames);
            _payload = new byte[checked((int)(52L + limits.Records * 19L + limits.ArenaBytes))];
        }
        public SimWorld World => _receiver.World;
        public IReadOnlyList<ConfirmedEffectEnd> EffectEnds => _receiver.EffectEnds;
        public IReadOnlyList<ConfirmedRoomOutcome> RoomOutcomes => _receiver.RoomOutcomes;
        public int Sequence => _receiver.AcknowledgedSequence;
        public int Epoch => _receiver.Epoch;
        public int MetadataRevision => _receiver.MetadataRevision;
        public int RoomGeneration { get; private set; }
        public int RecoveryGeneration { get; private set; }
        // Set when the last accepted snapshot started a new epoch, room or
        // recovery generation rather than continuing the previous one.
        public bool ResetPresentation { get; private set; }
        public bool RecoveryRequired => _receiver.RecoveryRequired;
        public long IntegrityMismatches => _receiver.IntegrityMismatches;
        /// <summary>
        /// Expects a 64-byte input receipt followed by a full state packet. The receipt's scope
        /// must match this client's session and peer generations, and its actor must match. The
        /// receipt's phase epoch, state sequence and tick must equal the snapshot payload's fields
        /// at offsets 8, 16 and 20. The receipt is returned only when the snapshot is also
        /// accepted.
        /// </summary>
        public bool TryReceiveWithReceipt(bool authenticatedHost, AuthorityActionScope scope, int actor,
            byte[] bytes, int length, out AuthorityGameInputReceipt receipt, out AuthorityGameFailure failure)
        {
            receipt = default; failure = AuthorityGameFailure.InvalidPacket;
            if (!authenticatedHost || scope.Session != _session || scope.SeatId != _peer.SeatId ||
                scope.OccupantGeneration != _peer.OccupantGeneration || scope.ConnectionGeneration != _peer.ConnectionGeneration ||
                bytes == null || length > bytes.Length || length < 64 ||
                !AuthorityGameInputReceiptCodec.TryRead(true, scope, bytes, 64, out var matched) ||
                matched.ActorId != actor || !AuthorityGameStateWire.HeaderValid(bytes, length - 64, _session, _peer,
                    _payload.Length, 64))
                return false;
            // Offset of the snapshot payload: 64 receipt bytes plus the 36-byte header gives 100.
            int delta = AuthorityGameStateWire.HeaderBytes + 64;
            if (matched.Scope.Session != _session ||
                matched.Scope.PhaseEpoch != AuthorityGameStateWire.Int(bytes, delta + 8) ||
                matched.StateSequence != AuthorityGameStateWire.Int(bytes, delta + 16) ||
                matched.Tick != AuthorityGameStateWire.Int(bytes, delta + 20)) return false;
            if (!TryReceiveAt(true, bytes, 64, length - 64, out failure)) return false;
            receipt = matched; return true;
        }
        public bool TryReceive(bool authenticatedHost, byte[] bytes, int length,
            out AuthorityGameFailure failure) => TryReceiveAt(authenticatedHost, bytes, 0, length, out failure);
        /// <summary>
        /// Header offsets 24, 28 and 32 hold room, recovery and payload count; HeaderValid has
        /// already checked that count equals length minus 36. Payload offsets 8, 12 and 16 hold
        /// epoch, revision and sequence. Ordering example with Epoch 3, RoomGeneration 2 and
        /// MetadataRevision 5: epoch 3, room 3, revision 5 is rejected; revision 6 passes; and any
        /// epoch 4 packet passes regardless of room.
        /// </summary>
        private bool TryReceiveAt(bool authenticatedHost, byte[] bytes, int offset, int length,
            out AuthorityGameFailure failure)
        {
            failure = AuthorityGameFailure.InvalidPacket;
            if (!authenticatedHost || !AuthorityGameStateWire.HeaderValid(bytes, length, _session, _peer, _payload.Length, offset))
                return false;
            int room = AuthorityGameStateWire.Int(bytes, offset + 24);
            int recovery = AuthorityGameStateWire.Int(bytes, offset + 28);
            int count = AuthorityGameStateWire.Int(bytes, offset + 32);
            int startsAt = offset + AuthorityGameStateWire.HeaderBytes;
            int arenaEpoch = AuthorityGameStateWire.Int(bytes, startsAt + 8);
            int revision = AuthorityGameStateWire.Int(bytes, startsAt + 12);
            int sequence = AuthorityGameStateWire.Int(bytes, startsAt + 16);
            // Datagrams cross the old epoch boundary independently.  Do not
            // reduce the previous match merely to learn that it is stale.
            if (arenaEpoch == Epoch && sequence <= Sequence) return false;
            // Both recovery and room generations must be monotonic.
            if (recovery < RecoveryGeneration || arenaEpoch < Epoch ||
                arenaEpoch == Epoch && (room < RoomGeneration || room > RoomGeneration && revision <= MetadataRevision))
                return false;
            // Host-scoped recovery invalidates the old room revision line.  The
            // first complete snapshot of a newer recovery generation must be a
            // keyframe so playback cannot compose across that boundary.
            if (recovery > RecoveryGeneration && AuthorityGameStateWire.Int(bytes,
                    startsAt + 32) != 0) return false;
            // HeaderValid keeps count within _payload's length, so the copy cannot overrun it.
            Array.Copy(bytes, startsAt, _payload, 0, count);
            // Computed before the receive, while Epoch, Sequence and the generations still
            // describe the previous snapshot. It is true for the first snapshot or any change of
            // epoch, room or recovery.
            bool related = Sequence == 0 || arenaEpoch != Epoch || room != RoomGeneration || recovery != RecoveryGeneration;
            if (!_receiver.TryReceive(_payload, count, out failure)) return false;
            // Generations change only after the receiver accepts, so a rejected packet leaves them
            // untouched.
            RoomGeneration = room; RecoveryGeneration = recovery; ResetPresentation = related;
            return true;
        }
        /// <summary>
        /// Returns 0 until a snapshot has been applied or when the buffer is shorter than 44 bytes.
        /// The ack reuses the state header but replaces the magic, and its length slot at offset 32
        /// is overwritten by the epoch. Revision and sequence follow at 36 and 40, giving the
        /// 44-byte ack.
        /// </summary>
        public int WriteAcknowledgement(byte[] bytes)
        {
            if (Sequence == 0 || bytes == null || bytes.Length < AuthorityGameStateWire.AckBytes) return 0;
            AuthorityGameStateWire.WriteHeader(bytes, _session, _peer, RoomGeneration, RecoveryGeneration, 0);
            AuthorityGameStateWire.Put(bytes, 0, AuthorityGameStateWire.AckMagic);
            AuthorityGameStateWire.Put(bytes, 32, Epoch);
            AuthorityGameStateWire.Put(bytes, 36, MetadataRevision);
            AuthorityGameStateWire.Put(bytes, 40, Sequence);
            return AuthorityGameStateWire.AckBytes;
        }
    }

    /// <summary>
    /// State header, little-endian, 36 bytes: magic, format revision, session, seat, occupant
    /// generation, connection generation, room, recovery and payload length.
    /// </summary>
    internal static class AuthorityGameStateWire
    {
        internal const int Magic = 0x53474843;
        internal const int AckMagic = 0x41474843;
        internal const int Revision = 1;
        internal const int HeaderBytes = 36;
        internal const int AckBytes = HeaderBytes + 8;
        internal static int Int(byte[] bytes, int offset) => bytes[offset] | (bytes[offset + 1] << 8) |
            (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
        internal static void Put(byte[] bytes, int offset, int value)
        {
            for (int i = 0; i < 4; i++) bytes[offset + i] = (byte)(value >> (8 * i));
        }
        internal static void WriteHeader(byte[] bytes, int session, AuthorityGamePeerKey peer,
            int room, int recovery, int length)
        {
            Put(bytes, 0, Magic); Put(bytes, 4, Revision); Put(bytes, 8, session);
            Put(bytes, 12, peer.SeatId); Put(bytes, 16, peer.OccupantGeneration);
            Put(bytes, 20, peer.ConnectionGeneration); Put(bytes, 24, room);
            Put(bytes, 28, recovery); Put(bytes, 32, length);
        }
        /// <summary>
        /// Checks every header field except magic and length, and requires room and recovery
        /// generations above zero.
        /// </summary>
        private static bool Scope(byte[] bytes, int session, AuthorityGamePeerKey peer, int offset = 0)
            => Int(bytes, offset + 4) == Revision && Int(bytes, offset + 8) == session &&
               Int(bytes, offset + 12) == peer.SeatId && Int(bytes, offset + 16) == peer.OccupantGeneration &&
               Int(bytes, offset + 20) == peer.ConnectionGeneration && Int(bytes, offset + 24) > 0 &&
               Int(bytes, offset + 28) > 0;
        /// <summary>
        /// Writing the bound as offset &gt; bytes.Length - length keeps offset + length inside the
        /// array without integer overflow. The minimum length is 88, that is 36 + 52. The count
        /// must exactly equal length - 36, so for length 136 the count must be 100 and trailing
        /// bytes are rejected.
        /// </summary>
        internal static bool HeaderValid(byte[] bytes, int length, int session, AuthorityGamePeerKey peer,
            int capacity, int offset = 0)
        {
            if (bytes == null || offset < 0 || length < HeaderBytes + 52 || offset > bytes.Length - length ||
                Int(bytes, offset) != Magic || !Scope(bytes, session, peer, offset)) return false;
            int count = Int(bytes, offset + 32);
            return count >= 52 && count <= capacity && count == length - HeaderBytes;
        }
        /// <summary>
        /// Only reads at offset 0, requires exactly 44 bytes and the caller's recovery generation.
        /// The room slot only has to be positive.
        /// </summary>
        internal static bool AckValid(byte[] bytes, int length, int session, AuthorityGamePeerKey peer, int recovery)
        {
            return bytes != null && length == AckBytes && length <= bytes.Length && Int(bytes, 0) == AckMagic &&
                Scope(bytes, session, peer) && Int(bytes, 28) == recovery;
        }
    }

    // Separate unreliable timing packets are authenticated by scope and recovery
    // generation rather than sharing room sequence with gameplay snapshots.
    public sealed class AuthorityGameTiming
    {
        /// <summary>
        /// The timing header is 28 bytes: magic plus six scope and recovery ints. A probe carries a
        /// 16-byte body (44 total) and a reply a 24-byte body (52 total).
        /// </summary>
        private const int Magic = 0x314D5447, Header = 28;
        public const int ProbeBytes = 44, ReplyBytes = 52;
        private AuthorityActionScope _scope;
        /// <summary>
        /// _stableReplies counts consecutive low-latency replies and is capped at 4.
        /// </summary>
        private int _recovery, _hostTick, _lastReplySequence, _stableReplies;
        private double _receivedAt, _clock, _clockAt;
        internal bool AllowReducedLead { get; set; } = true;
        public double RttSeconds => _timing.RttSeconds;
        public double JitterSeconds => _timing.JitterSeconds;
        public bool Fresh(double now) => _timing.Fresh(now);
        /// <summary>
        /// Falls back to a six-tick lead while timing samples are stale.
        /// </summary>
        public int LeadTicks(double now) => Fresh(now) ? _timing.LeadTicks : 6;
        // The conservative standard lead remains active until this client observes
        // low RTT and jitter and both state and input receipts are advancing; any
        // loss or receiver-clock stall restores the standard input horizon.
        public int InputLeadTicks(double now, double frameSeconds)
        {
            // For example, lead 2 with four stable replies, the last reply within 0.35 s and 0.016
            // s frames gives 1; a 0.025 s frame keeps 2.
            int lead = LeadTicks(now);
            return AllowReducedLead && lead == 2 && _stableReplies >= 4 && now - _receivedAt <= .35 &&
                frameSeconds > 0 && frameSeconds <= .02 ? 1 : lead;
        }
        /// <summary>
        /// Rebinding the same scope and recovery keeps the samples; any change discards them.
        /// </summary>
        public void Bind(AuthorityActionScope scope, int recovery)
        {
            if (!scope.Valid || recovery < 1) throw new ArgumentOutOfRangeException(nameof(scope));
            if (_scope.Equals(scope) && _recovery == recovery) return;
            _scope = scope;
            _recovery = recovery;
            ResetSamples();
        }
        public void ResetSamples()
        {
            _timing.Reset();
            _hostTick = _lastReplySequence = _stableReplies = 0;
            _receivedAt = _clock = _clockAt = 0;
            _lastReceiptTick = -1;
        }
        /// <summary>
        /// Ignores receipts from other scopes and ticks that do not advance; the first receipt only
        /// records its tick. Afterwards the low span bits of ExecutionMask must all be set, where
        /// span is the tick advance capped at 64. For example, going from tick 10 to 13 requires
        /// mask bits 0b111, and any missing bit resets the stable count.
        /// </summary>
        internal void ObserveInputReceipt(AuthorityGameInputReceipt receipt)
        {
            if (!receipt.Scope.Equals(_scope) || receipt.Tick <= _lastReceiptTick) return;
            if (_lastReceiptTick >= 0)
            {
                int span = Math.Min(64, receipt.Tick - _lastReceiptTick);
                ulong expected = ulong.MaxValue >> (64 - span);
                if ((receipt.ExecutionMask & expected) != expected) _stableReplies = 0;
            }
            _lastReceiptTick = receipt.Tick;
        }
        private readonly AuthorityTiming _timing = new AuthorityTiming();
        private readonly byte[] _scratch = new byte[24];
        private int _lastReceiptTick = -1;
        /// <summary>
        /// Checks only the minimum length and magic, not the scope.
        /// </summary>
        public static bool IsPacket(byte[] bytes, int n) => bytes != null && n >= Header && n <= bytes.Length && Get(bytes, 0) == Magic;
        /// <summary>
        /// Field order here puts PhaseEpoch at 16 and ConnectionGeneration at 20, unlike the state
        /// header.
        /// </summary>
        private static bool Valid(AuthorityActionScope scope, int recovery, byte[] b, int n)
            => IsPacket(b, n) && Get(b, 4) == scope.Session && Get(b, 8) == scope.SeatId && Get(b, 12) == scope.OccupantGeneration &&
               Get(b, 16) == scope.PhaseEpoch && Get(b, 20) == scope.ConnectionGeneration && Get(b, 24) == recovery;
        internal bool MatchesReply(byte[] bytes, int length) => length == ReplyBytes && Valid(_scope, _recovery, bytes, length);
        private static int Get(byte[] b, int at) => AuthorityGameStateWire.Int(b, at);
        private static void Put(byte[] b, int at, int v) => AuthorityGameStateWire.Put(b, at, v);
        private static void HeaderInto(AuthorityActionScope scope, int recovery, byte[] bytes)
        {
            Put(bytes, 0, Magic); Put(bytes, 4, scope.Session); Put(bytes, 8, scope.SeatId);
            Put(bytes, 12, scope.OccupantGeneration); Put(bytes, 16, scope.PhaseEpoch);
            Put(bytes, 20, scope.ConnectionGeneration); Put(bytes, 24, recovery);
        }
        /// <summary>
        /// Returns 0 when unbound, when the buffer is under 44 bytes, or when the timing estimator
        /// writes no probe body.
        /// </summary>
        public int WriteProbe(double now, byte[] bytes)
        {
            if (!_scope.Valid || bytes == null || bytes.Length < ProbeBytes) return 0;
            int n = _timing.WriteProbe(now, _scratch);
            if (n == 0) return 0;
            HeaderInto(_scope, _recovery, bytes);
            Buffer.BlockCopy(_scratch, 0, bytes, Header, n);
            return Header + n;
        }
        /// <summary>
        /// Host side. Copies the 16-byte probe body into the caller's scratch (at least 24 bytes),
        /// and AuthorityTiming writes the reply body into that same scratch. The reply goes out
        /// under the probe's scope and recovery header.
        /// </summary>
        public static int WriteReply(AuthorityActionScope scope, int recovery, int hostTick,
                                     byte[] probe, int n, byte[] reply, byte[] scratch)
        {
            if (!scope.Valid || n != ProbeBytes || !Valid(scope, recovery, probe, n) || reply == null || reply.Length < ReplyBytes ||
                scratch == null || scratch.Length < 24) return 0;
            Buffer.BlockCopy(probe, Header, scratch, 0, 16);
            int m = AuthorityTiming.WriteReply(scratch, 16, scope.PhaseEpoch, hostTick, scratch);
            if (m == 0) return 0;
            HeaderInto(scope, recovery, reply);
            Buffer.BlockCopy(scratch, 0, reply, Header, m);
            return Header + m;
        }
        /// <summary>
        /// Reads the reply sequence at offset 40 and the host tick at offset 48. It drops repeated
        /// or older replies and any host tick that moves backwards.
        /// </summary>
        public bool Receive(byte[] reply, int n, double now)
        {
            if (n != ReplyBytes || !Valid(_scope, _recovery, reply, n)) return false;
            int seq = Get(reply, 40), host = Get(reply, 48);
            if (seq <= _lastReplySequence || host < _hostTick) return false;
            Buffer.BlockCopy(reply, Header, _scratch, 0, 24);
            if (!_timing.Receive(_scratch, 24, _scope.PhaseEpoch, now)) return false;
            // A gap over 0.35 s resets the streak before this reply is scored; a good reply then
            // restarts it at 1.
            if (now - _receivedAt > .35) _stableReplies = 0;
            // A reply counts as stable at 36 ms RTT or less and 4 ms jitter or less.
            _stableReplies = _timing.LatestRttSeconds <= .036 && _timing.JitterSeconds <= .004 ?
                Math.Min(4, _stableReplies + 1) : 0;
            _lastReplySequence = seq; _hostTick = host; _receivedAt = now;
            return true;
        }
        /// <summary>
        /// Assumes 30 ticks per second. For example, host tick 100, a 0.05 s RTT and 0.2 s since
        /// the reply give 100 + 1.5 + 6 = 107.5, and the smaller of this and the estimator's value
        /// is used.
        /// </summary>
        public double HostTick(double now)
        {
            // Retain the lower of the timing estimate and the extrapolation from
            // the last reply; the returned clock never moves backwards.
            double rtt = _hostTick + _timing.LatestRttSeconds * 30 +
                Math.Clamp(now - _receivedAt, 0, .5) * 30;
            double value = Math.Min(_timing.HostTick(now), rtt);
            // A call with an earlier now than the previous one returns the raw value and leaves
            // the stored clock untouched.
            if (now < _clockAt) return value;
            _clock = Math.Max(_clock, value);
            _clockAt = now;
            return _clock;
        }
    }

    // Keeps the client's render timeline smooth across irregular packet arrival.
    // The buffer delay is at most seven ticks; RenderTick never moves backwards,
    // runs between half and one and a half times real time toward its target,
    // and stays within three ticks of the latest snapshot.
    public sealed class AuthorityGamePlaybackClock
    {
        private const int NormalPublicationTicks = 2;
        private const int MinimumDelayTicks = 2;
        private readonly bool _buffered;
        private double _receivedAt, _render, _renderAt, _jitter;
        public AuthorityGamePlaybackClock(bool buffered = true) { _buffered = buffered; }
        public int LatestTick { get; private set; } = -1;
        /// <summary>
        /// For example, jitter 1.5 gives 2 + 2 × 1.5 = 5 ticks; an unbuffered clock always uses 0.
        /// </summary>
        public double DelayTicks => !_buffered ? 0 : Math.Min(7,
            MinimumDelayTicks + NormalPublicationTicks * _jitter);
        /// <summary>
        /// The first tick, or a reset, zeroes jitter and places the render tick one two-tick delay
        /// behind, floored at 0. Older ticks or earlier times are ignored.
        /// </summary>
        public void Observe(int tick, double now, bool reset)
        {
            if (tick < 0 || double.IsNaN(now) || double.IsInfinity(now)) throw new ArgumentOutOfRangeException(nameof(now));
            if (LatestTick < 0 || reset)
            {
                LatestTick = tick; _receivedAt = _renderAt = now; _jitter = 0;
                _render = Math.Max(0, tick - DelayTicks);
                return;
            }
            if (tick <= LatestTick || now < _receivedAt) return;
            int step = tick - LatestTick;
            // Gaps beyond one publication count at half weight, so missed
            // publications raise the buffer without dominating it.
            double expected = (now - _receivedAt) * 30 - step;
            // For example, tick 100 followed by tick 104 after 0.1 s gives expected = 3 - 4 = -1.
            // The gap term is (4 - 2) × 0.5 = 1, so the deviation is 1 and jitter rises from 0 to
            // 0.25.
            double deviation = Math.Max(Math.Abs(expected), Math.Max(0, step - 2) * .5);
            _jitter += (Math.Min(5, deviation) - _jitter) * .25;
            LatestTick = tick; _receivedAt = now;
        }
        /// <summary>
        /// Extrapolates at most 0.5 s past the last snapshot, at 30 ticks per second.
        /// </summary>
        public double Estimate(double now) => LatestTick < 0 ? 0 : LatestTick + Math.Clamp(now - _receivedAt, 0, .5) *
            30;
        /// <summary>
        /// Moves both reference times to now, so time spent paused is neither extrapolated nor
        /// rendered.
        /// </summary>
        public void Pause(double now) => _receivedAt = _renderAt = now;
        /// <summary>
        /// The render tick advances by elapsed time, and the correction toward the target is
        /// clamped to half of that elapsed time. For example, one elapsed tick with the target two
        /// ticks ahead advances by 1.5. The result never drops below the previous render tick or
        /// rises past LatestTick + 3.
        /// </summary>
        public double RenderTick(double now)
        {
            if (LatestTick < 0) return 0;
            double elapsed = Math.Max(0, now - _renderAt) * 30;
            double target = Math.Max(0, LatestTick - DelayTicks +
                (now - _receivedAt) * 30);
            double computed = _render + elapsed;
            computed += Math.Clamp(target - computed, -elapsed * .5, elapsed * .5);
            _render = Math.Min(LatestTick + 3, Math.Max(_render, computed));
            _renderAt = now;
            return _render;
        }
    }

    // Tracks one bound peer; it expires after ten seconds of silence on the
    // host and twenty on a client.
    public sealed class AuthorityPeerLease
    {
        private readonly bool _host;
        private double _lastSeen;
        public int Peer { get; private set; } = -1;
        public AuthorityPeerLease(bool host) { _host = host; }
        /// <summary>
        /// Binds only while unbound. A host accepts positive peer ids; a client accepts only peer
        /// 0.
        /// </summary>
        public bool Bind(int peer, double now)
        {
            if (Peer >= 0 || (_host ? peer <= 0 : peer != 0)) return false;
            Peer = peer; _lastSeen = now; return true;
        }
        public bool Heard(int peer, double now)
        {
            if (Peer < 0 || peer != Peer) return false;
            // Max keeps an out-of-order timestamp from moving the last-seen time backwards.
            _lastSeen = Math.Max(_lastSeen, now); return true;
        }
        public bool Expired(double now) => Peer >= 0 && now - _lastSeen >= (_host ? 10f : 20f);
        /// <summary>
        /// Only the bound peer can unbind.
        /// </summary>
        public bool Unbind(int peer)
        {
            if (Peer < 0 || Peer != peer) return false;
            Peer = -1; return true;
        }
    }

    // Shared deterministic fixture for non-interactive network and visual tests.
    public static class AuthorityArena
    {
        /// <summary>
        /// Uses seed 777, or for the boss variant the first seed from 777 upward that
        /// RoomGen.IsWardenFloor accepts for floor 1. The boss variant stages a boss reward; the
        /// other stages a gold reward with Brood, Enrage and Horde modifiers. Every player gets
        /// 10000 health and ultimates staged through UltimateRules.Stage. Slots 1 and 2 are set to
        /// IceLance and Fireball.
        /// </summary>
        public static Conflux.Sim.Simulation Create(bool boss)
        {
            var sim = new Simulation(RoomShape.Empty, 5);
            int seed = 777;
            if (boss) while (!RoomGen.IsWardenFloor(seed, 1)) seed++;
            sim.StartRun(seed, new[] { ClassId.Pyromancer, ClassId.Cryomancer });
            sim.StageRoom(boss ? 1 : 4, boss ? 6 : 5,
                boss ? new RoomSpec(RoomReward.Boss)
                     : new RoomSpec(RoomReward.Gold, new RoomMod(RoomModifier.Brood, 3),
                         new RoomMod(RoomModifier.Enrage, 2), new RoomMod(RoomModifier.Horde, 2)), false);
            if (boss && sim.World.Warden != null) sim.World.Warden.Current = Element.Fire;
            foreach (RunPlayer r in sim.World.Run.Players)
                UltimateRules.Stage(sim.World, r, ClassCatalog.Get(r.Class).Ultimate, 1, 2);
            foreach (PlayerState p in sim.World.Players)
            {
                p.Health = p.MaxHealth = (SimScalar)10000;
                p.Slots[1] = AbilityId.IceLance;
                p.Slots[2] = AbilityId.Fireball;
            }
            return sim;
        }
    }
}
