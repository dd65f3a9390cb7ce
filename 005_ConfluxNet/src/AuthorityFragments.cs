/*
 * Splits a frame into numbered payload chunks plus one XOR parity chunk, and reassembles them on
 * the receiving side, where any single lost data chunk can be rebuilt from the parity. Up to three
 * sequences assemble at once, and only a sequence newer than the last published one can complete.
 * Alongside sits the client-side queue for player actions: actions are staged per frame or queued
 * whole into batches of at most 80, and the oldest unaccepted batch is written for sending. Result
 * packets from the server mark actions complete and queue the results, and acknowledgements echo
 * the last result serial back. Bind must run before staging, queuing or receiving results, since
 * each of them checks for a valid scope, and NeedsStateResync blocks new work until the owner
 * calls AcknowledgeStateResync.
 */
using System;

namespace Conflux.Net {
/// <summary>
/// Receiver state is kept per slot, indexed by sequence modulo Slots, so three consecutive
/// sequences can be assembled side by side; a fourth reuses the oldest slot's arrays.
/// </summary>
public sealed class AuthorityFragments {
    /// <summary>
    /// Header is the space reserved ahead of each payload for the five values Write puts there:
    /// magic, sequence, total length, chunk index and chunk count.
    /// </summary>
    public const int Payload = 1000, Header = 20, Magic = 0x46414843;
    public const int MaximumBytes = 8388608;
    const int Slots = 3;
    readonly byte[][] _buffers = new byte[Slots][];
    readonly bool[][] _seen = new bool[Slots][];
    readonly byte[][] _parity = new byte[Slots][];
    /// <summary>
    /// _sequences holds the sequence each slot is assembling, _counts the data chunks present
    /// (received or rebuilt), and _lengths the frame length that sequence announced.
    /// </summary>
    readonly int[] _sequences = new int[Slots], _counts = new int[Slots], _lengths = new int[Slots];
    /// <summary>
    /// _published is the last completed sequence; Receive drops any packet at or below it, so
    /// completions only move forward.
    /// </summary>
    int _published;
    readonly int _maximumBytes, _payload;

    /// <summary>
    /// Buffer aliases the internal slot buffer of the last completed sequence. Only the first
    /// Length bytes belong to it, and it is overwritten once a later sequence lands in the same
    /// slot.
    /// </summary>
    public byte[] Buffer { get; private set; }
    public int Length { get; private set; }
    /// <summary>
    /// Counts slots that were abandoned with some but not all data chunks when a newer sequence
    /// took the slot; Clear leaves this count unchanged.
    /// </summary>
    public long Discarded { get; private set; }
    internal bool CompletedWithParity { get; private set; }

    public AuthorityFragments() : this(72260) { }
    public AuthorityFragments(int maximumBytes) : this(maximumBytes, Payload) { }
    public AuthorityFragments(int maximumBytes, int payloadBytes) {
        if (maximumBytes < 1 || maximumBytes > MaximumBytes) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        if (payloadBytes < 1 || payloadBytes > Payload) throw new ArgumentOutOfRangeException(nameof(payloadBytes));
        _maximumBytes = maximumBytes;
        _payload = payloadBytes;
        for (int slot = 0; slot < Slots; slot++) {
            _buffers[slot] = new byte[maximumBytes];
            // One seen flag per data chunk, plus a last flag for the parity chunk, which uses
            // index == count.
            _seen[slot] = new bool[Count(maximumBytes, _payload) + 1];
            _parity[slot] = new byte[_payload];
        }
    }
    /// <summary>
    /// Forgets all partial and published sequences, so any sequence from 1 up is accepted again
    /// afterwards; the buffers stay allocated.
    /// </summary>
    public void Clear() {
        _published = 0;
        Buffer = null;
        Length = 0;
        CompletedWithParity = false;
        Array.Clear(_sequences, 0, Slots);
        Array.Clear(_counts, 0, Slots);
        Array.Clear(_lengths, 0, Slots);
        for (int slot = 0; slot < Slots; slot++) Array.Clear(_seen[slot], 0, _seen[slot].Length);
    }

    public static int Count(int length) { return Count(length, Payload); }
    /// <summary>
    /// Ceiling division: 2500 bytes at 1000 per chunk gives 2 + 1 = 3, and a length of 0 gives 0.
    /// </summary>
    public static int Count(int length, int payloadBytes) {
        if (length < 0 || payloadBytes < 1 || payloadBytes > Payload) throw new ArgumentOutOfRangeException(nameof(length));
        return length / payloadBytes + (length % payloadBytes != 0 ? 1 : 0);
    }
    public static int Packets(int length) { return Packets(length, Payload); }
    /// <summary>
    /// Adds the parity packet only when there are at least two chunks, so 2500 bytes need 4 packets
    /// and 700 bytes need 1.
    /// </summary>
    public static int Packets(int length, int payloadBytes) { int count = Count(length, payloadBytes); return count + (count > 1 ? 1 : 0); }
    public static int Write(byte[] frame, int length, int sequence, int index, byte[] packet) {
        return Write(frame, length, sequence, index, packet, 72260);
    }
    public static int Write(byte[] frame, int length, int sequence, int index, byte[] packet, int maximumBytes) {
        return Write(frame, length, sequence, index, packet, maximumBytes, Payload);
    }
    /// <summary>
    /// Fills packet with chunk index of frame and returns the number of bytes to send. Index ==
    /// Count(length) selects the parity chunk, which always carries a full payloadBytes. Any bad
    /// argument throws ArgumentOutOfRangeException naming length.
    /// </summary>
    public static int Write(byte[] frame, int length, int sequence, int index, byte[] packet, int maximumBytes, int payloadBytes) {
        if (maximumBytes < 1 || maximumBytes > MaximumBytes || frame == null || packet == null || length < 1 || length > maximumBytes || length > frame.Length || sequence < 1 || payloadBytes < 1 || payloadBytes > Payload || index < 0 || index > Count(length, payloadBytes) || packet.Length < payloadBytes + Header) throw new ArgumentOutOfRangeException(nameof(length));
        // For 2500 bytes at 1000, index 2 carries min(1000, 2500 - 2000) = 500 bytes, and index 3
        // is parity with 1000.
        bool parity = index == Count(length, payloadBytes); int slice = parity ? payloadBytes : Math.Min(payloadBytes, length - index * payloadBytes);
        var writer = new AuthorityCodec.Writer(packet); writer.Put(Magic); writer.Put(sequence); writer.Put(length); writer.Put(index); writer.Put(Count(length, payloadBytes));
        // Parity XORs every frame byte into position offset % payloadBytes, so byte 2100 folds
        // into position 100. The payload area is zeroed first because the packet buffer may still
        // hold an earlier packet.
        if (parity) { Array.Clear(packet, Header, payloadBytes); for (int offset = 0; offset < length; offset++) packet[Header + offset % payloadBytes] ^= frame[offset]; }
        else System.Buffer.BlockCopy(frame, index * payloadBytes, packet, Header, slice);
        return Header + slice;
    }
    /// <summary>
    /// Returns true only when this packet completes a sequence, after which Buffer and Length
    /// describe it. Duplicate, stale, malformed and merely progressing packets all return false.
    /// </summary>
    public bool Receive(byte[] packet, int length) {
        if (packet == null || length < Header || length > packet.Length || length > Header + _payload) return false;
        var reader = new AuthorityCodec.Reader(packet); if (reader.Get() != Magic) return false;
        int sequence = reader.Get(), deliveredLength = reader.Get(), index = reader.Get(), count = reader.Get();
        // The packet length must match exactly what Write produces for that index, so a truncated
        // or padded chunk is dropped instead of being copied with the wrong extent.
        if (sequence <= _published || deliveredLength < 1 || deliveredLength > _maximumBytes || count != Count(deliveredLength, _payload) || index < 0 || index > count || length != Header + (index == count ? _payload : Math.Min(_payload, deliveredLength - index * _payload))) return false;
        int slot = sequence % Slots;
        // A slot already holding a newer sequence ignores the older one.
        if (_sequences[slot] > sequence) return false;
        if (_sequences[slot] != sequence) {
            // When the slot switches to a new sequence and the old one had started but not
            // finished, the old one is counted as discarded before its state is reset.
            if (_counts[slot] != 0 && _counts[slot] != Count(_lengths[slot], _payload)) Discarded++;
            _sequences[slot] = sequence; _counts[slot] = 0; _lengths[slot] = deliveredLength; Array.Clear(_seen[slot], 0, _seen[slot].Length);
        }
        // Every packet of a sequence must agree on its length, and each index is taken only once.
        if (_lengths[slot] != deliveredLength || _seen[slot][index]) return false;
        _seen[slot][index] = true;
        if (index == count) System.Buffer.BlockCopy(packet, Header, _parity[slot], 0, _payload);
        else { System.Buffer.BlockCopy(packet, Header, _buffers[slot], index * _payload, length - Header); _counts[slot]++; }
        // With all but one data chunk and the parity present, the missing chunk is rebuilt. For a
        // single-chunk frame, parity alone suffices, since count - 1 is 0.
        bool repaired = _counts[slot] == count - 1 && _seen[slot][count];
        if (repaired) {
            // Stops at the one unseen data index; the parity flag at index count is set, so the
            // scan stays in range.
            int missing = 0; while (_seen[slot][missing]) missing++;
            int bytes = Math.Min(_payload, deliveredLength - missing * _payload);
            // Each rebuilt byte is the parity XOR the same offset of every other chunk, skipping
            // offsets past the frame end in the short last chunk. For 2500 bytes with chunk 1
            // lost, byte 1000 + k = parity[k] ^ frame[k] ^ frame[2000 + k] when k < 500.
            for (int offset = 0; offset < bytes; offset++) { byte value = _parity[slot][offset]; for (int chunk = 0; chunk < count; chunk++) if (chunk != missing && chunk * _payload + offset < deliveredLength) value ^= _buffers[slot][chunk * _payload + offset]; _buffers[slot][missing * _payload + offset] = value; }
            _seen[slot][missing] = true; _counts[slot]++;
        }
        if (_counts[slot] != count) return false;
        // Publishing raises the floor, so leftover chunks of this or any older sequence are
        // rejected from now on.
        _published = sequence; Buffer = _buffers[slot]; Length = deliveredLength; CompletedWithParity = repaired; return true;
    }
}
/// <summary>
/// Flag value 8 marks a bot occupant; the other fields are stored as given.
/// </summary>
public readonly struct AuthorityGameRosterSeat {
    public readonly int Occupant, Connection, Actor, Flags;
    public bool IsBot { get { return (Flags & 8) != 0; } }
    public AuthorityGameRosterSeat(int occupant, int connection, int actor, int flags) { Occupant = occupant; Connection = connection; Actor = actor; Flags = flags; }
}
/// <summary>
/// Plain mutable record; Roster and BotChoices each hold four fixed entries.
/// </summary>
public sealed class AuthorityGameWelcome {
    public int Request, Session, Seat, Occupant, Connection;
    public AuthorityGameWelcomeStatus Status;
    public AuthorityGamePhase Kind;
    public int Phase, Actor, Context, Metadata, Room, StateSequence, Recovery;
    public bool CompatibleBuild;
    public int ActionHighWater;
    public long ResultReplayFloor;
    public readonly AuthorityGameRosterSeat[] Roster = new AuthorityGameRosterSeat[4];
    public readonly Conflux.Sim.BotChoice[] BotChoices = new Conflux.Sim.BotChoice[4];
}

/// <summary>
/// Pending batches sit in a four-entry ring starting at _head, and a batch leaves only from the
/// head once every action in it has a result. Results go into a 256-entry ring that TryTakeResult
/// drains in order.
/// </summary>
public sealed class AuthorityGameActionDelivery {
    // Several accepted frames can arrive before any of them applies.  Chunk
    // each accepted frame into retained 80-action batches rather than
    // rejecting history solely because the current frame is long.
    public const int ActionsPerPacket = 80;
    public const int ResultsPerPacket = 30;
    public int PendingBatches { get { return _count; } }
    public int QueuedResults { get { return _resultCount; } }
    /// <summary>
    /// ResultCursor is the highest result serial taken in; results at or below it are treated as
    /// replays.
    /// </summary>
    public long ResultCursor { get; private set; }
    public bool NeedsStateResync { get; private set; }
    /// <summary>
    /// Counts how often Bind had to drop continuity, either from a scope change or from a server
    /// cursor ahead of ours.
    /// </summary>
    public long Discontinuities { get; private set; }
    /// <summary>
    /// Adds one action to the batch being built for frame, and a newer frame seals the previous one
    /// first. A new frame opens only when a Ping finds no pending batches and no queued results, or
    /// when another action finds no pending choice batches and only ping results queued.
    /// </summary>
    public bool TryStage(Conflux.Sim.PlayerAction action, int frame) {
        if (!_scope.Valid || NeedsStateResync || frame < 0 || frame < _lastSealFrame || !AuthorityActionCodec.ValidAction(action)) return false;
        SealBeforeFrame(frame);
        if (_stagedFrame < 0) {
            if (action.Kind == Conflux.Sim.ActionKind.Ping ? _count != 0 || _resultCount != 0 : ChoiceBatches() != 0 || _resultCount != _pingResults) return false;
            _stagedFrame = frame; _stagedPhase = _scope.PhaseEpoch; _stagedContext = _context;
        }
        // One staged frame takes at most 256 actions, spread over up to four batches of 80. A
        // phase or context change mid-frame refuses further actions.
        if (frame != _stagedFrame || _stagedPhase != _scope.PhaseEpoch || _stagedContext != _context || _stagedCount == 256) return false;
        // Opens a fresh entry at the ring tail when none is open or the current batch is full; its
        // sequence is one above the last issued.
        if (_stagedEntry < 0 || _pending[_stagedEntry].Batch.Count == ActionsPerPacket) {
            if (_count == _pending.Length || _nextSequence == int.MaxValue) return false;
            _stagedEntry = (_head + _count++) % _pending.Length; var entry = _pending[_stagedEntry]; var batch = entry.Batch;
            entry.Accepted = false; entry.Staged = true; entry.HasChoice = false; entry.Completed = 0; Array.Clear(entry.Seen, 0, entry.Seen.Length);
            batch.Scope = _scope; batch.ContextRevision = _context; batch.Count = 0;
            batch.Id = new AuthorityActionBatchId(_scope.Session, _scope.SeatId, _scope.OccupantGeneration, _stagedPhase, ++_nextSequence);
        }
        var active = _pending[_stagedEntry]; var destination = active.Batch;
        // Any non-Ping action marks the batch as carrying a choice, which then blocks opening a
        // new non-Ping frame.
        destination.Actions[destination.Count++] = action; _stagedCount++;
        if (action.Kind != Conflux.Sim.ActionKind.Ping) active.HasChoice = true;
        return true;
    }
    int ChoiceBatches() {
        int count = 0;
        for (int offset = 0; offset < _count; offset++) if (_pending[(_head + offset) % _pending.Length].HasChoice) count++;
        return count;
    }
    /// <summary>
    /// Seal points never move backwards. Batches of a staged frame earlier than frame lose Staged
    /// and become sendable, and staging restarts on the next TryStage.
    /// </summary>
    public void SealBeforeFrame(int frame) {
        if (frame < 0 || frame < _lastSealFrame) return;
        _lastSealFrame = frame;
        if (_stagedFrame < 0 || _stagedFrame >= frame) return;
        // Clears Staged on every pending entry, because only the one staged frame's entries can
        // carry it.
        for (int offset = 0; offset < _count; offset++) _pending[(_head + offset) % _pending.Length].Staged = false;
        _stagedFrame = _stagedEntry = -1; _stagedCount = 0;
    }
    /// <summary>
    /// Copies scope with a different phase, keeping the connection generation of the current
    /// binding.
    /// </summary>
    static AuthorityActionScope Phase(AuthorityActionScope scope, int phase) {
        return new AuthorityActionScope(scope.Session, scope.SeatId, scope.OccupantGeneration, phase, scope.ConnectionGeneration);
    }
    /// <summary>
    /// highWater is the highest sequence the server accepted, and replayFloor is the server's
    /// result cursor.
    /// </summary>
    public void Bind(AuthorityActionScope scope, int context, int highWater, long replayFloor) {
        if (!scope.Valid || context < 1 || highWater < 0 || replayFloor < 0L) throw new ArgumentOutOfRangeException(nameof(scope));
        if (_scope.Valid && (scope.Session != _scope.Session || scope.SeatId != _scope.SeatId || scope.OccupantGeneration != _scope.OccupantGeneration)) {
            // A different session, seat or occupant generation makes every pending batch and
            // queued result meaningless, so both rings and the sequence counter reset.
            _head = _count = _resultHead = _resultCount = _pingResults = _nextSequence = _stagedCount = 0; _stagedFrame = _stagedEntry = -1;
            ResultCursor = _ackSerial = 0L; Discontinuities++; NeedsStateResync = true;
        }
        _scope = scope; _context = context;
        // A welcome first informs us of the highest already accepted batch;
        // accept its still-queued retry before deciding what the server retained.
        _nextSequence = Math.Max(_nextSequence, highWater);
        // Batches at or below highWater are not sent again; they stay queued until their results
        // complete them.
        for (int offset = 0; offset < _count; offset++) {
            var entry = _pending[(_head + offset) % _pending.Length];
            if (entry.Batch.Id.Sequence <= highWater) entry.Accepted = true;
        }
        // A server cursor ahead of the adapter never came from accepted reliable
        // results.  Resume there and ask the owner to install authoritative state;
        // old unacknowledged actions can stale-checkpoint but cannot be correlated.
        if (replayFloor > ResultCursor) {
            // Queued results are dropped and the acknowledgement is cleared, so nothing is
            // acknowledged until a new result packet arrives.
            ResultCursor = replayFloor; _ackSerial = 0L; _resultHead = _resultCount = _pingResults = 0; NeedsStateResync = true; Discontinuities++;
            for (int offset = 0; offset < _count; offset++) {
                var entry = _pending[(_head + offset) % _pending.Length];
                // Accepted batches are treated as fully answered so RetireCompleted can drop them;
                // unaccepted ones stay to be sent again.
                if (entry.Accepted) entry.Completed = entry.Batch.Count;
            }
            RetireCompleted();
        }
    }
    /// <summary>
    /// Queues a whole action list at once as consecutive batches, and is refused while a frame is
    /// staged. All checks run before any entry is touched, so a refusal leaves the queue unchanged.
    /// For example, 170 actions become batches of 80, 80 and 10, with sequences firstSequence to
    /// firstSequence + 2.
    /// </summary>
    public bool TryQueue(System.Collections.Generic.IReadOnlyList<Conflux.Sim.PlayerAction> actions, out int firstSequence) {
        firstSequence = 0;
        if (!_scope.Valid || NeedsStateResync || _stagedFrame >= 0 || actions == null || actions.Count < 1 || actions.Count > 256) return false;
        int batches = (actions.Count + ActionsPerPacket - 1) / ActionsPerPacket;
        // The sequence check keeps ++_nextSequence from overflowing int.
        if (batches > _pending.Length - _count || _nextSequence > int.MaxValue - batches) return false;
        for (int offset = 0; offset < actions.Count; offset++) if (!AuthorityActionCodec.ValidAction(actions[offset])) return false;
        firstSequence = _nextSequence + 1;
        for (int offset = 0; offset < actions.Count; ) {
            var entry = _pending[(_head + _count++) % _pending.Length]; var batch = entry.Batch;
            entry.Accepted = entry.Staged = false; entry.Completed = 0; Array.Clear(entry.Seen, 0, entry.Seen.Length);
            batch.Scope = _scope; batch.ContextRevision = _context; batch.Count = Math.Min(ActionsPerPacket, actions.Count - offset);
            entry.HasChoice = false;
            for (int i = 0; i < batch.Count; i++) if (actions[offset + i].Kind != Conflux.Sim.ActionKind.Ping) entry.HasChoice = true;
            batch.Id = new AuthorityActionBatchId(_scope.Session, _scope.SeatId, _scope.OccupantGeneration, _scope.PhaseEpoch, ++_nextSequence);
            for (int offset2 = 0; offset2 < batch.Count; offset2++) batch.Actions[offset2] = actions[offset + offset2];
            offset += batch.Count;
        }
        return true;
    }
    /// <summary>
    /// Yields the oldest batch the server has not accepted, but stops if that batch is still
    /// staged, so later batches never overtake it. The returned object is the entry's reused batch.
    /// </summary>
    public bool TryGetPending(out AuthorityActionBatch batch) {
        batch = null; if (NeedsStateResync) return false;
        // Scope is restamped so the batch carries its own phase with the current connection
        // generation.
        for (int index = 0; index < _count; index++) { var entry = _pending[(_head + index) % _pending.Length]; if (!entry.Accepted) { if (entry.Staged) return false; batch = entry.Batch; batch.Scope = Phase(_scope, batch.Id.Phase); return true; } }
        return false;
    }
    /// <summary>
    /// Returns 0 when there is nothing to send.
    /// </summary>
    public int WritePending(byte[] bytes) { AuthorityActionBatch batch; return TryGetPending(out batch) ? AuthorityActionCodec.WriteBatch(batch, bytes) : 0; }
    Entry Find(AuthorityActionBatchId id) { for (int index = 0; index < _count; index++) { var entry = _pending[(_head + index) % _pending.Length]; if (entry.Batch.Id.Equals(id)) return entry; } return null; }
    /// <summary>
    /// Takes a result packet of 36 to 1024 bytes whose phase, read at offset 20, lies between 1 and
    /// the bound phase. Validation finishes before any state changes, so a rejected packet has no
    /// effect.
    /// </summary>
    public bool ReceiveResults(byte[] bytes, int length) {
        if (!_scope.Valid || bytes == null || length < 36 || length > 1024 || length > bytes.Length) return false;
        int phase = AuthorityGameStateWire.Int(bytes, 20);
        if (phase < 1 || phase > _scope.PhaseEpoch || !_codec.TryDecodeResults(bytes, length, Phase(_scope, phase), _incoming) || _incoming.Count > ResultsPerPacket) return false;
        int additions = 0; long previous = 0;
        for (int index = 0; index < _incoming.Count; index++) {
            var result = _incoming.Results[index];
            // Serials must rise strictly within the packet and start above zero, and no result may
            // name a batch sequence not yet issued.
            if (result.Serial <= previous || result.Batch.Sequence > _nextSequence) return false;
            previous = result.Serial;
            // A result for a batch no longer held is still accepted; only an action index beyond a
            // held batch's count fails.
            var owner = Find(result.Batch); if (owner != null && result.ActionIndex >= owner.Batch.Count) return false;
            // Only serials beyond ResultCursor need ring space; older ones are replays.
            if (result.Serial > ResultCursor) additions++;
        }
        // For example, 30 new results with 240 already queued would exceed the 256-entry ring, so
        // the whole packet is refused.
        if (additions > _results.Length - _resultCount) return false;
        for (int index = 0; index < _incoming.Count; index++) {
            var result = _incoming.Results[index];
            if (result.Serial <= ResultCursor) continue;
            var owner = Find(result.Batch); int slot = (_resultHead + _resultCount++) % _results.Length; _results[slot] = result;
            // Pings are counted so TryStage can tell whether only ping results are waiting.
            bool ping = owner != null && owner.Batch.Actions[result.ActionIndex].Kind == Conflux.Sim.ActionKind.Ping;
            _resultIsPing[slot] = ping; if (ping) _pingResults++;
            if (owner != null) {
                owner.Accepted = true;
                // Seen makes a repeated result for the same action count only once toward
                // Completed.
                if (!owner.Seen[result.ActionIndex]) { owner.Seen[result.ActionIndex] = true; owner.Completed++; }
            }
        }
        ResultCursor = Math.Max(ResultCursor, previous);
        // The acknowledgement names the last serial of this packet even when every result was a
        // replay, so a replayed packet is still acknowledged.
        _ackSerial = previous; _ackPhase = phase;
        RetireCompleted();
        return true;
    }
    /// <summary>
    /// Retires only from the head, so a finished batch behind an unfinished one waits.
    /// </summary>
    void RetireCompleted() {
        while (_count > 0 && _pending[_head].Completed == _pending[_head].Batch.Count) { _head = (_head + 1) % _pending.Length; _count--; }
    }
    /// <summary>
    /// Releases results strictly in arrival order, and only once appliedRevision reaches the head
    /// result's StateRevision; a later result never bypasses a blocked head.
    /// </summary>
    public bool TryTakeResult(int appliedRevision, out AuthorityActionResult result) {
        result = default(AuthorityActionResult);
        if (_resultCount == 0 || _results[_resultHead].StateRevision > appliedRevision) return false;
        result = _results[_resultHead];
        if (_resultIsPing[_resultHead]) _pingResults--;
        _resultHead = (_resultHead + 1) % _results.Length; _resultCount--; return true;
    }
    /// <summary>
    /// Called by the owner after installing authoritative state; staging, queuing and sending stay
    /// refused until then.
    /// </summary>
    public void AcknowledgeStateResync() { NeedsStateResync = false; }
    /// <summary>
    /// Writes a 32-byte acknowledgement: the magic, session, seat, occupant and connection
    /// generations and phase as ints at offsets 0 to 20, then the 64-bit serial little-endian at
    /// 24. Returns 0 before any result has been acknowledged.
    /// </summary>
    public int WriteResultAck(byte[] bytes) {
        if (!_scope.Valid || _ackSerial < 1 || bytes == null || bytes.Length < AckBytes) return 0;
        AuthorityGameStateWire.Put(bytes, 0, AckMagic);
        AuthorityGameStateWire.Put(bytes, 4, _scope.Session); AuthorityGameStateWire.Put(bytes, 8, _scope.SeatId);
        AuthorityGameStateWire.Put(bytes, 12, _scope.OccupantGeneration); AuthorityGameStateWire.Put(bytes, 16, _scope.ConnectionGeneration);
        AuthorityGameStateWire.Put(bytes, 20, _ackPhase);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(24, 8), _ackSerial);
        return AckBytes;
    }
    /// <summary>
    /// Reads the acknowledgement that WriteResultAck produces. The length must be exactly AckBytes,
    /// and every scope field, including the current phase epoch, must match.
    /// </summary>
    public static bool TryReadResultAck(AuthorityActionScope scope, byte[] bytes, int length, out long serial) {
        serial = 0;
        if (!scope.Valid || bytes == null || length != AckBytes || bytes.Length < length || AuthorityGameStateWire.Int(bytes, 0) != AckMagic || AuthorityGameStateWire.Int(bytes, 4) != scope.Session || AuthorityGameStateWire.Int(bytes, 8) != scope.SeatId || AuthorityGameStateWire.Int(bytes, 12) != scope.OccupantGeneration || AuthorityGameStateWire.Int(bytes, 16) != scope.ConnectionGeneration || AuthorityGameStateWire.Int(bytes, 20) != scope.PhaseEpoch) return false;
        serial = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(24, 8)); return serial > 0;
    }

    /// <summary>
    /// Completed counts distinct actions with results, tracked in Seen; Accepted stops resending;
    /// Staged holds the batch back while its frame is open; HasChoice marks any non-Ping action.
    /// </summary>
    sealed class Entry {
        public readonly AuthorityActionBatch Batch = new AuthorityActionBatch();
        public int Completed;
        public bool Accepted, Staged, HasChoice;
        public readonly bool[] Seen = new bool[AuthorityGameActionDelivery.ActionsPerPacket];
    }
    /// <summary>
    /// Four entries of 80 actions each bound how many batches can wait.
    /// </summary>
    readonly Entry[] _pending = new[] { new Entry(), new Entry(), new Entry(), new Entry() };
    readonly AuthorityActionResult[] _results = new AuthorityActionResult[256];
    readonly bool[] _resultIsPing = new bool[256];
    int _pingResults;
    AuthorityActionScope _scope;
    int _context, _nextSequence, _head, _count, _resultHead, _resultCount, _ackPhase;
    long _ackSerial;
    readonly AuthorityActionCodec _codec = new AuthorityActionCodec();
    readonly AuthorityActionResultBatch _incoming = new AuthorityActionResultBatch();
    /// <summary>
    /// A _stagedFrame of -1 means no frame is staged, and _lastSealFrame only moves forward.
    /// </summary>
    int _stagedFrame = -1, _stagedCount, _stagedPhase, _stagedContext, _lastSealFrame = -1, _stagedEntry = -1;
    public const int AckBytes = 32;
    const int AckMagic = 0x4B414743;
}
}
