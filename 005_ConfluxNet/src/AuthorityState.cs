/*
 * Converts a simulation world into a bounded frame of serialized records, then publishes those
 * frames to up to three seated peers as full or delta packets. AuthorityGameProjection builds
 * every record in a private staging frame and hands it to the caller's frame only when all records
 * fit, so a failed capture leaves the caller's frame unchanged. AuthorityGamePublisher keeps a
 * ring of published frames with their room generations. For each peer it tracks the key, a
 * recovery generation, the identities of frames sent and an owned copy of the last acknowledged
 * frame. TryPublish must succeed before TryWrite has anything to send. TryAcknowledge turns a
 * frame that was sent and is still in the ring into that peer's delta baseline.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Net
{
    public sealed class AuthorityGameProjection
    {
        /// <summary>
        /// Every record is serialized here and passed to TryAdd as a span before the next record
        /// overwrites it. EntityRecordFits rejects any record longer than this buffer before it is
        /// written.
        /// </summary>
        readonly byte[] _gameRecordScratch = new byte[262144];
        /// <summary>
        /// These four capture objects are refilled in place by the CaptureGame*Into calls on every
        /// capture, so they hold no state between captures.
        /// </summary>
        readonly GameWorldRecord _captureWorld = new GameWorldRecord();
        readonly GameRoomContextRecord _captureRoom = new GameRoomContextRecord();
        readonly GameHubRecord _captureHub = new GameHubRecord();
        readonly GameDirectorRecord _captureDirector = new GameDirectorRecord();
        /// <summary>
        /// Private staging frame that receives all records of a capture. TryCapture requires the
        /// destination to have exactly these limits, because a successful capture swaps contents
        /// between the two frames.
        /// </summary>
        readonly AuthorityGameFrame _captureStaging;

        /// <summary>
        /// Appends each entity list in a fixed order, using one kind byte per list, the entity id,
        /// and the index in the list as the order value. It returns false at the first record that
        /// does not fit, so the destination can be left partly filled. TryCapture passes its
        /// staging frame here, which keeps the caller's frame out of that partial state.
        /// </summary>
        internal bool TryCaptureEntities(Conflux.Sim.SimWorld world, AuthorityGameFrame destination, out AuthorityGameFailure failure)
        {
            failure = AuthorityGameFailure.None;
            if (world == null || destination == null) { failure = AuthorityGameFailure.InvalidArgument; return false; }
            // OverflowException from checked size arithmetic maps to RecordTooLarge and
            // ArgumentException maps to InvalidArgument, so callers get a failure code instead of
            // an exception.
            try
            {
                for (int index = 0; index < world.Players.Count; index++)
                {
                    Conflux.Sim.PlayerState state = world.Players[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    // The size check runs before WriteGameRecord, so a record longer than the
                    // scratch buffer is rejected before anything is written into it.
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(2, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.Enemies.Count; index++)
                {
                    Conflux.Sim.EnemyState state = world.Enemies[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(3, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.Effects.Count; index++)
                {
                    Conflux.Sim.EffectState state = world.Effects[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(4, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.Hostiles.Count; index++)
                {
                    Conflux.Sim.HostileState state = world.Hostiles[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(5, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.EnemyDeliveries.Count; index++)
                {
                    Conflux.Sim.EnemyDeliveryState state = world.EnemyDeliveries[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(6, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.Pickups.Count; index++)
                {
                    Conflux.Sim.PickupState state = world.Pickups[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(7, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.Hazards.Count; index++)
                {
                    Conflux.Sim.HazardState state = world.Hazards[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(8, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.PendingSplits.Count; index++)
                {
                    Conflux.Sim.PendingSplit state = world.PendingSplits[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    // Pending splits are keyed by ParentId because this is the id field the loop
                    // reads from them.
                    if (!destination.TryAdd(9, state.ParentId, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.Effigies.Count; index++)
                {
                    Conflux.Sim.EffigyState state = world.Effigies[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(10, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.Orbits.Count; index++)
                {
                    Conflux.Sim.OrbitState state = world.Orbits[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(11, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                for (int index = 0; index < world.RecentBursts.Count; index++)
                {
                    Conflux.Sim.RecentBurst state = world.RecentBursts[index];
                    int bytes = WorldSnapshot.GameRecordBytes(state);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(state, _gameRecordScratch, 0);
                    if (!destination.TryAdd(12, state.Id, index,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                // Warden and boss are single optional objects, so each gets id 0 and order 0 and
                // is skipped entirely when null.
                if (world.Warden != null)
                {
                    int bytes = WorldSnapshot.GameRecordBytes(world.Warden);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(world.Warden, _gameRecordScratch, 0);
                    if (!destination.TryAdd(13, 0, 0,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                if (world.Boss != null)
                {
                    int bytes = WorldSnapshot.GameRecordBytes(world.Boss);
                    if (!EntityRecordFits(destination, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(world.Boss, _gameRecordScratch, 0);
                    if (!destination.TryAdd(14, 0, 0,
                        _gameRecordScratch.AsSpan(0, bytes), out failure)) return false;
                }
                return true;
            }
            catch (OverflowException) { failure = AuthorityGameFailure.RecordTooLarge; return false; }
            catch (ArgumentException) { failure = AuthorityGameFailure.InvalidArgument; return false; }
        }

        /// <summary>
        /// Checks three limits in order and reports the first one broken: per-record size, which
        /// also covers the scratch length and negative sizes, then record count, then remaining
        /// arena. Example: RecordBytes 1000, Records 50 with 10 used, ArenaBytes 4096 with 4000
        /// used; a 200-byte record passes the first two checks but fails with ArenaLimit because
        /// only 96 bytes remain.
        /// </summary>
        bool EntityRecordFits(AuthorityGameFrame destination, int bytes, out AuthorityGameFailure failure)
        {
            failure = AuthorityGameFailure.None;
            if (bytes < 0 || bytes > _gameRecordScratch.Length || bytes > destination.Limits.RecordBytes)
                failure = AuthorityGameFailure.RecordTooLarge;
            else if (destination.RecordCount == destination.Limits.Records)
                failure = AuthorityGameFailure.RecordLimit;
            else if (bytes > destination.Limits.ArenaBytes - destination.ArenaUsed)
                failure = AuthorityGameFailure.ArenaLimit;
            return failure == AuthorityGameFailure.None;
        }

        /// <summary>
        /// Uses AuthorityGameLimits.Default, so the destination frames passed to TryCapture must
        /// also use those limits.
        /// </summary>
        public AuthorityGameProjection() : this(AuthorityGameLimits.Default) { }

        public AuthorityGameProjection(AuthorityGameLimits limits)
        {
            _captureStaging = new AuthorityGameFrame(limits);
        }

        /// <summary>
        /// Public entry point that captures without confirmed effect ends or room outcomes.
        /// </summary>
        public bool TryCapture(
            Conflux.Sim.SimWorld world,
            int epoch,
            int metadataRevision,
            int sequence,
            AuthorityGameFrame destination,
            out AuthorityGameFailure failure) => TryCapture(
            world, epoch, metadataRevision, sequence, destination, out failure, null);

        /// <summary>
        /// Validates the inputs, fills the staging frame in a fixed order, and only at the end
        /// swaps the staged records into the destination. The order is world, room context, run
        /// (players, stats, practice), hub, director, entity lists, and finally whichever confirmed
        /// effect ends and room outcomes still fit.
        /// </summary>
        internal bool TryCapture(
            Conflux.Sim.SimWorld world,
            int epoch,
            int metadataRevision,
            int sequence,
            AuthorityGameFrame destination,
            out AuthorityGameFailure failure,
            IReadOnlyList<ConfirmedEffectEnd> effectEnds,
            IReadOnlyList<ConfirmedRoomOutcome> roomOutcomes = null)
        {
            failure = AuthorityGameFailure.None;
            if (world == null || destination == null) { failure = AuthorityGameFailure.InvalidArgument; return false; }
            AuthorityGameFrame captureStaging;
            AuthorityGameLimits limits = destination.Limits;
            // Limits must match exactly, because the staged records are swapped into the
            // destination and were sized against the staging frame's limits.
            if (!limits.Equals(_captureStaging.Limits))
            {
                failure = AuthorityGameFailure.CapacityMismatch;
                return false;
            }
            // Epoch, metadata revision and sequence must be at least 1, while tick 0 is accepted.
            if (epoch <= 0 || metadataRevision <= 0 || sequence <= 0 || world.Tick < 0)
            {
                failure = AuthorityGameFailure.InvalidMetadata;
                return false;
            }
            captureStaging = _captureStaging;
            // Clearing first ensures that records left from the previous capture cannot leak into
            // this one.
            captureStaging.Clear();
            captureStaging.Epoch = epoch;
            captureStaging.MetadataRevision = metadataRevision;
            captureStaging.Sequence = sequence;
            captureStaging.Tick = world.Tick;
            try
            {
                WorldSnapshot.CaptureGameWorldInto(_captureWorld, world);
                int bytes = WorldSnapshot.GameRecordBytes(_captureWorld);
                if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                WorldSnapshot.WriteGameRecord(_captureWorld, _gameRecordScratch, 0);
                if (!AppendCaptured(GameRecordKind.World, 0, 0, bytes, out failure)) return false;
                WorldSnapshot.CaptureGameRoomContextInto(_captureRoom, world);
                bytes = WorldSnapshot.GameRecordBytes(_captureRoom);
                if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                WorldSnapshot.WriteGameRecord(_captureRoom, _gameRecordScratch, 0);
                if (!AppendCaptured(GameRecordKind.RoomContext, 0, 0, bytes, out failure)) return false;
                if (world.Run != null)
                {
                    Conflux.Sim.RunState run = world.Run;
                    bytes = WorldSnapshot.GameRecordBytes(run);
                    if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(run, _gameRecordScratch, 0);
                    if (!AppendCaptured(GameRecordKind.Run, 0, 0, bytes, out failure)) return false;
                    // Run players use PlayerId as the id and their position in the run list as the
                    // order value.
                    for (int index = 0; index < run.Players.Count; index++)
                    {
                        Conflux.Sim.RunPlayer player = run.Players[index];
                        bytes = WorldSnapshot.GameRecordBytes(player);
                        if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                        WorldSnapshot.WriteGameRecord(player, _gameRecordScratch, 0);
                        if (!AppendCaptured(GameRecordKind.RunPlayer, player.PlayerId, index, bytes, out failure)) return false;
                    }
                    bytes = WorldSnapshot.GameRecordBytes(run.Stats);
                    if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(run.Stats, _gameRecordScratch, 0);
                    if (!AppendCaptured(GameRecordKind.RunStats, 0, 0, bytes, out failure)) return false;
                    if (run.Practice != null)
                    {
                        bytes = WorldSnapshot.GameRecordBytes(run.Practice);
                        if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                        WorldSnapshot.WriteGameRecord(run.Practice, _gameRecordScratch, 0);
                        if (!AppendCaptured(GameRecordKind.Practice, 0, 0, bytes, out failure)) return false;
                    }
                }
                if (world.Hub != null)
                {
                    WorldSnapshot.CaptureGameHubInto(_captureHub, world.Hub);
                    bytes = WorldSnapshot.GameRecordBytes(_captureHub);
                    if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(_captureHub, _gameRecordScratch, 0);
                    if (!AppendCaptured(GameRecordKind.Hub, 0, 0, bytes, out failure)) return false;
                }
                if (world.Director != null)
                {
                    WorldSnapshot.CaptureGameDirectorInto(_captureDirector, world.Director);
                    bytes = WorldSnapshot.GameRecordBytes(_captureDirector);
                    if (!EntityRecordFits(captureStaging, bytes, out failure)) return false;
                    WorldSnapshot.WriteGameRecord(_captureDirector, _gameRecordScratch, 0);
                    if (!AppendCaptured(GameRecordKind.Director, 0, 0, bytes, out failure)) return false;
                }
                if (!TryCaptureEntities(world, captureStaging, out failure))
                    return false;
                // A null list counts as empty.
                int effectCount = effectEnds?.Count ?? 0;
                int outcomeCount = roomOutcomes?.Count ?? 0;
                int remainingEffects = effectCount, remainingOutcomes = outcomeCount;
                // Local copies of the arena and record budgets left after the fixed records. The
                // loop below reserves space from these without adding anything to the frame.
                int remainingArena = captureStaging.Limits.ArenaBytes - captureStaging.ArenaUsed;
                int remainingRecords = captureStaging.Limits.Records - captureStaging.RecordCount;
                // Walks backwards from the ends of both lists, taking the entry with the later
                // tick each time, until a record does not fit. This keeps the newest entries and
                // drops older ones. Example: effect ticks [5,9], outcome ticks [7], two records
                // left: it takes effect 9, then outcome 7, then stops, so remainingEffects is 1
                // and remainingOutcomes is 0.
                while (remainingRecords > 0 && (remainingEffects > 0 || remainingOutcomes > 0))
                {
                    // On equal ticks the effect end is taken first. When only outcomes remain,
                    // remainingEffects is 0, so the effect list is never indexed.
                    bool takeEffect = remainingOutcomes == 0 ||
                        remainingEffects > 0 && effectEnds[remainingEffects - 1].Tick >= roomOutcomes[remainingOutcomes - 1].Outcome.Tick;
                    // An effect end record is the state record plus a 4-byte tick prefix. The
                    // addition is checked, so an overflow becomes RecordTooLarge.
                    bytes = takeEffect
                        ? checked(WorldSnapshot.GameRecordBytes(effectEnds[remainingEffects - 1].State) + 4)
                        : roomOutcomes[remainingOutcomes - 1].Bytes;
                    // Running out of budget ends the selection without failing the capture, which
                    // is why the failure from EntityRecordFits is discarded. Every entry older
                    // than this one is dropped.
                    if (bytes > remainingArena || !EntityRecordFits(captureStaging, bytes, out _)) break;
                    remainingArena -= bytes; remainingRecords--;
                    if (takeEffect) remainingEffects--;
                    else remainingOutcomes--;
                }
                // Appends the kept tails in their list order: all selected effect ends first, then
                // all selected outcomes. The records are not interleaved by tick.
                for (int index = remainingEffects; index < effectCount; index++)
                {
                    ConfirmedEffectEnd end = effectEnds[index];
                    bytes = checked(WorldSnapshot.GameRecordBytes(end.State) + 4);
                    // The tick goes at offset 0 and the state record at offset 4, which matches
                    // the +4 in the size above. The tick is also passed as the order value.
                    AuthorityGameStateWire.Put(
                        _gameRecordScratch, 0, end.Tick);
                    WorldSnapshot.WriteGameRecord(end.State, _gameRecordScratch, 4);
                    if (!AppendCaptured(GameRecordKind.ConfirmedEffectEnd, end.State.Id,
                        end.Tick, bytes, out failure)) return false;
                }
                for (int index = remainingOutcomes; index < outcomeCount; index++)
                {
                    ConfirmedRoomOutcome outcome = roomOutcomes[index];
                    // Each outcome serializes itself into the scratch buffer. Its own Bytes value
                    // gives the span length, and its Id is used as both the id and the order
                    // value.
                    outcome.Write(_gameRecordScratch);
                    if (!AppendCaptured(GameRecordKind.ConfirmedRoomOutcome,
                        outcome.Id, outcome.Id, outcome.Bytes, out failure)) return false;
                }
                // The destination is touched only here, after every record was staged
                // successfully. Any earlier return leaves it as it was.
                destination.SwapContents(captureStaging);
                return true;
            }
            catch (OverflowException) { failure = AuthorityGameFailure.RecordTooLarge; return false; }
            catch (ArgumentException) { failure = AuthorityGameFailure.InvalidArgument; return false; }
        }

        /// <summary>
        /// Always appends to the staging frame, whatever frame TryCapture was given.
        /// </summary>
        bool AppendCaptured(
            GameRecordKind kind, int id, int order, int bytes,
            out AuthorityGameFailure failure) =>
            _captureStaging.TryAdd(
                (byte)kind, id, order,
                _gameRecordScratch.AsSpan(0, bytes), out failure);
    }

    /// <summary>
    /// Identifies one occupancy of a seat. A newer occupant generation, or a newer connection
    /// generation for the same occupant, replaces the older key in BindPeer.
    /// </summary>
    public readonly struct AuthorityGamePeerKey : IEquatable<AuthorityGamePeerKey>
    {
        public readonly int SeatId, OccupantGeneration, ConnectionGeneration;
        public AuthorityGamePeerKey(int seatId, int occupant, int connection)
        {
            SeatId = seatId;
            OccupantGeneration = occupant;
            ConnectionGeneration = connection;
        }
        /// <summary>
        /// Seats 2 to 4 map to publisher slots 0 to 2 through SeatId - 2. Both generations must be
        /// at least 1.
        /// </summary>
        public bool Valid => SeatId >= 2 && SeatId <= 4 && OccupantGeneration > 0 && ConnectionGeneration > 0;
        public bool Equals(AuthorityGamePeerKey other) =>
            SeatId == other.SeatId && OccupantGeneration == other.OccupantGeneration &&
            ConnectionGeneration == other.ConnectionGeneration;
        public override bool Equals(object other) => other is AuthorityGamePeerKey key && Equals(key);
        /// <summary>
        /// Combines the three fields with multiply-by-397 and XOR steps, so keys that differ in any
        /// field usually hash apart.
        /// </summary>
        public override int GetHashCode() =>
            ((SeatId * 397) ^ OccupantGeneration) * 397 ^ ConnectionGeneration;
    }

    /// <summary>
    /// Publishes a ring of captured frames and encodes the current one per peer, as a delta against
    /// that peer's acknowledged baseline when possible and as a full frame otherwise.
    /// </summary>
    public sealed class AuthorityGamePublisher
    {
        readonly int _session;
        readonly AuthorityGameProjection _projection;
        readonly AuthorityGameDeltaCodec _codec;
        /// <summary>
        /// Ring of published frames. _rooms holds the room generation of each slot at the same
        /// index, and _next is the slot that the next publish overwrites.
        /// </summary>
        readonly AuthorityGameFrame[] _history;
        readonly int[] _rooms;
        /// <summary>
        /// One slot per valid seat, indexed by SeatId - 2.
        /// </summary>
        readonly Peer[] _peers = new Peer[3];
        /// <summary>
        /// Capture target for TryPublish. On success its contents are swapped into the next history
        /// slot.
        /// </summary>
        readonly AuthorityGameFrame _capture;
        /// <summary>
        /// Encoder output buffer, sized to the codec's maximum wire bytes. The 36-byte packet
        /// header is added when copying into the caller's buffer.
        /// </summary>
        readonly byte[] _payload;
        /// <summary>
        /// Most recently published frame, or null before the first successful publish.
        /// </summary>
        AuthorityGameFrame _current;
        int _next;
        /// <summary>
        /// Room generation of _current. TryPublish uses it for its monotonic checks and TryWrite
        /// puts it in the packet header.
        /// </summary>
        int _room;

        public AuthorityGamePublisher(int session) : this(session, AuthorityGameLimits.Default) { }
        public AuthorityGamePublisher(
            int session, AuthorityGameLimits limits, int historyFrames = 32)
        {
            // The session must be positive and history must hold 2 to 64 frames. Both cases throw
            // the same exception.
            if (session <= 0 || historyFrames < 2 || historyFrames > 64)
                throw new ArgumentOutOfRangeException(nameof(session));
            _session = session;
            _projection = new AuthorityGameProjection(limits);
            _codec = new AuthorityGameDeltaCodec(limits);
            // A packet is a 36-byte header followed by the encoded payload. The cast is checked,
            // so an oversize codec maximum throws instead of wrapping.
            MaximumPacketBytes = checked((int)(_codec.MaximumWireBytes + 36));
            _payload = new byte[MaximumPacketBytes - 36];
            _capture = new AuthorityGameFrame(limits);
            _history = new AuthorityGameFrame[historyFrames];
            _rooms = new int[historyFrames];
            for (int index = 0; index < historyFrames; index++)
                _history[index] = new AuthorityGameFrame(limits);
            for (int index = 0; index < _peers.Length; index++)
                _peers[index] = new Peer(limits, historyFrames);
        }

        /// <summary>
        /// Equals 0 until the first publish. TryPublish uses Sequence + 1 as the next frame's
        /// sequence.
        /// </summary>
        public int Sequence => _current?.Sequence ?? 0;
        public int MaximumPacketBytes { get; }
        public long FullPackets { get; private set; }
        public long DeltaPackets { get; private set; }
        public long WrittenBytes { get; private set; }
        /// <summary>
        /// Counts published sequences a peer never received between two writes to it.
        /// </summary>
        public long SkippedStates { get; private set; }

        /// <summary>
        /// Returns false when the key is not the currently bound key for its seat, and in that case
        /// recovery is 0.
        /// </summary>
        public bool TryGetRecoveryGeneration(
            AuthorityGamePeerKey key, out int recovery)
        {
            Peer peer = Bound(key);
            recovery = peer?.Recovery ?? 0;
            return peer != null;
        }

        /// <summary>
        /// Returns the seat's peer only when it is bound and its stored key equals this key in all
        /// three fields. Stale or foreign keys get null.
        /// </summary>
        Peer Bound(AuthorityGamePeerKey key)
        {
            if (!key.Valid) return null;
            Peer candidate = _peers[key.SeatId - 2];
            return candidate.Bound && candidate.Key.Equals(key) ? candidate : null;
        }

        /// <summary>
        /// Claims a seat for a key newer than the one stored there. Example: stored (3,2,5);
        /// (3,2,6) and (3,3,1) bind, while (3,1,9) and (3,2,5) are refused. The second of those
        /// refused keys is the same key, which returns the current Bound flag. A successful bind
        /// resets recovery to 1 and drops the baseline, so the next write is a full frame.
        /// </summary>
        public bool BindPeer(AuthorityGamePeerKey key)
        {
            if (!key.Valid) return false;
            Peer peer = _peers[key.SeatId - 2];
            if (peer.Key.Valid)
            {
                // Binding the same key again does not rebind it. After UnbindPeer this returns
                // false, so a released connection cannot reclaim the seat.
                if (key.Equals(peer.Key)) return peer.Bound;
                if (key.OccupantGeneration < peer.Key.OccupantGeneration ||
                    (key.OccupantGeneration == peer.Key.OccupantGeneration &&
                    key.ConnectionGeneration <= peer.Key.ConnectionGeneration))
                    return false;
            }
            peer.Key = key;
            peer.Bound = true;
            peer.Recovery = 1;
            peer.LastRequest = peer.LastWritten = 0;
            peer.ClearBaseline();
            return true;
        }

        /// <summary>
        /// Releases the seat but keeps the key, so BindPeer still rejects this key and anything
        /// older.
        /// </summary>
        public bool UnbindPeer(AuthorityGamePeerKey key)
        {
            Peer peer = Bound(key);
            if (peer == null) return false;
            peer.Bound = false;
            peer.ClearBaseline();
            return true;
        }

        // Recovery receipts are intentionally monotonic and idempotent: older
        // timers cannot move the generation backwards, and a replay of the
        // current request must not reset a just-sent full snapshot.
        public bool RequestRecovery(AuthorityGamePeerKey key, int requestSequence)
        {
            Peer peer = Bound(key);
            if (peer == null || requestSequence <= 0 ||
                requestSequence < peer.LastRequest) return false;
            // Replaying the current request is acknowledged without effect, so the generation and
            // the fresh full-snapshot state stay as they are.
            if (requestSequence == peer.LastRequest) return true;
            // Refusing at int.MaxValue keeps the increment from wrapping to a negative generation.
            if (peer.Recovery == int.MaxValue) return false;
            peer.LastRequest = requestSequence;
            peer.Recovery++;
            // Dropping the baseline and sent history forces the next write to be a full frame and
            // makes acknowledgements of earlier sends fail WasSent.
            peer.ClearBaseline();
            return true;
        }

        // This keeps recovery advancement monotonic and bounded.
        public bool ForceRecovery(AuthorityGamePeerKey key)
        {
            // Same bump as RequestRecovery but without a request sequence, so repeated calls each
            // advance the generation. LastRequest is not changed, so later requests are still
            // compared against the last one received.
            Peer peer = Bound(key);
            if (peer == null || peer.Recovery == int.MaxValue) return false;
            peer.Recovery++;
            peer.ClearBaseline();
            return true;
        }

        /// <summary>
        /// Reports the peer's acknowledged baseline, with phase taken from its epoch. It returns
        /// false while nothing has been acknowledged, which is when the baseline sequence is 0.
        /// </summary>
        public bool TryGetAcknowledged(
            AuthorityGamePeerKey key, out int phase, out int room,
            out int sequence, out int tick)
        {
            Peer peer = Bound(key);
            phase = room = sequence = tick = 0;
            if (peer == null || peer.Baseline.Sequence == 0) return false;
            phase = peer.Baseline.Epoch; room = peer.AckRoom;
            sequence = peer.Baseline.Sequence; tick = peer.Baseline.Tick;
            return true;
        }

        /// <summary>
        /// Public entry point that publishes without confirmed effect ends or room outcomes.
        /// </summary>
        public bool TryPublish(
            Conflux.Sim.SimWorld world,
            int epoch,
            int metadataRevision,
            int roomGeneration,
            out AuthorityGameFailure failure) => TryPublish(
            world, epoch, metadataRevision, roomGeneration, out failure, null);

        /// <summary>
        /// Captures a new frame with the next sequence into the history ring after enforcing
        /// ordering rules. In the same epoch, the revision and room generation may not fall, a new
        /// room generation needs a higher revision, and the tick may not fall. A higher epoch
        /// accepts any revision and room. Example: current epoch 1, revision 3, room 2; (1,3,3) is
        /// refused and (1,4,3) is accepted.
        /// </summary>
        internal bool TryPublish(
            Conflux.Sim.SimWorld world,
            int epoch,
            int metadataRevision,
            int roomGeneration,
            out AuthorityGameFailure failure,
            IReadOnlyList<ConfirmedEffectEnd> effectEnds,
            IReadOnlyList<ConfirmedRoomOutcome> roomOutcomes = null)
        {
            // InvalidMetadata is the failure for all rejections before the capture. After that,
            // TryCapture's own failure replaces it.
            failure = AuthorityGameFailure.InvalidMetadata;
            // At int.MaxValue the next sequence would overflow, so publishing stops.
            if (roomGeneration <= 0 || Sequence == int.MaxValue) return false;
            // Generations and simulation ticks are monotonic.
            if (_current != null && (epoch < _current.Epoch ||
                (epoch == _current.Epoch &&
                 (metadataRevision < _current.MetadataRevision || roomGeneration < _room ||
                  (roomGeneration > _room && metadataRevision <= _current.MetadataRevision) ||
                  (world != null && world.Tick < _current.Tick))))) return false;
            // Capture goes into _capture first, so a failure leaves both _current and the history
            // ring unchanged.
            if (!_projection.TryCapture(
                world, epoch, metadataRevision, Sequence + 1, _capture, out failure,
                effectEnds, roomOutcomes))
                return false;
            // The oldest slot is overwritten. Peer baselines are separate copies made by Copy, so
            // they survive this reuse.
            AuthorityGameFrame frame = _history[_next];
            frame.SwapContents(_capture);
            _current = frame;
            _rooms[_next] = _room = roomGeneration;
            _next = (_next + 1) % _history.Length;
            return true;
        }

        /// <summary>
        /// Encodes the current frame for one peer into the caller's buffer as a 36-byte header plus
        /// payload, and returns the total length.
        /// </summary>
        public bool TryWrite(
            AuthorityGamePeerKey peer,
            byte[] bytes,
            out int length,
            out AuthorityGameFailure failure)
        {
            length = 0;
            failure = AuthorityGameFailure.InvalidArgument;
            Peer p = Bound(peer);
            if (p == null || _current == null || bytes == null) return false;
            AuthorityGameFrame baseline = p.Baseline;
            // The peer's baseline is used for a delta only if it is acknowledged, from the same
            // epoch and revision, older than the current frame, and fewer than history-length
            // sequences behind it. Otherwise a full frame is sent.
            if (baseline.Sequence == 0 || baseline.Epoch != _current.Epoch ||
                baseline.MetadataRevision != _current.MetadataRevision ||
                baseline.Sequence >= _current.Sequence ||
                _current.Sequence - baseline.Sequence >= _history.Length)
                baseline = null;
            // A baseline sequence of 0 tells the codec there is no baseline.
            if (!_codec.TryEncode(_current, baseline, baseline != null ? baseline.Sequence : 0, _payload, out int contentLength, out failure))
                return false;
            // The buffer size is checked after encoding, because the content length is only known
            // then.
            if (bytes.Length < contentLength + 36) { failure = AuthorityGameFailure.BufferTooSmall; return false; }
            // The header carries the session, peer key, room generation and recovery generation,
            // so TryAcknowledge can check an acknowledgement against the same values.
            AuthorityGameStateWire.WriteHeader(bytes, _session, peer, _room, p.Recovery, contentLength);
            _payload.AsSpan(0, contentLength).CopyTo(bytes.AsSpan(36));
            length = contentLength + 36;
            // Records this frame's identity as sent to the peer. TryAcknowledge accepts only
            // frames recorded here.
            p.RecordSent(_current, _room);
            // Example: last written 10, now 14; sequences 11 to 13 were never sent, so 3 is added.
            // Nothing is added on the first write to a peer.
            if (p.LastWritten > 0 && Sequence > p.LastWritten)
                SkippedStates += Sequence - p.LastWritten - 1;
            p.LastWritten = Sequence; WrittenBytes += length;
            if (baseline == null) FullPackets++; else DeltaPackets++;
            return true;
        }

        /// <summary>
        /// Promotes a sent frame to the peer's delta baseline when a valid acknowledgement names
        /// it. Duplicate acknowledgements return true only if they match the current baseline
        /// exactly.
        /// </summary>
        public bool TryAcknowledge(AuthorityGamePeerKey key, byte[] bytes, int length)
        {
            Peer peer = Bound(key);
            // AckValid is given the session, the key and the peer's current recovery generation,
            // so the acknowledgement is checked against the peer's present binding.
            if (peer == null || !AuthorityGameStateWire.AckValid(bytes, length, _session, key, peer.Recovery)) return false;
            // Fields are read at fixed byte offsets in the acknowledgement.
            int room = AuthorityGameStateWire.Int(bytes, 24);
            int epoch = AuthorityGameStateWire.Int(bytes, 32);
            int metadata = AuthorityGameStateWire.Int(bytes, 36);
            int sequence = AuthorityGameStateWire.Int(bytes, 40);
            // A repeated acknowledgement of the current baseline changes nothing. It succeeds only
            // if all its identifying fields agree.
            if (peer.Baseline.Sequence == sequence)
                return peer.Baseline.Epoch == epoch && peer.Baseline.MetadataRevision == metadata &&
                    peer.AckRoom == room;
            // Older acknowledgements cannot move the baseline backwards. The frame must also have
            // been sent to this peer since its last baseline reset.
            if (sequence <= peer.Baseline.Sequence || !peer.WasSent(epoch, metadata, sequence, room)) return false;
            // The frame must still be in the ring with the same room generation. If it has already
            // been overwritten, the acknowledgement returns false.
            for (int index = 0; index < _history.Length; index++)
            {
                AuthorityGameFrame frame = _history[index];
                if (frame.Epoch != epoch || frame.MetadataRevision != metadata ||
                    frame.Sequence != sequence || _rooms[index] != room) continue;
                // The frame is copied rather than referenced, because its history slot will be
                // reused by later publishes.
                Copy(frame, peer.Baseline);
                peer.AckRoom = room;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deep-copies the header fields and every record into the destination. All frames here
        /// share one set of limits, so a failed add means that assumption was broken and it throws.
        /// </summary>
        static void Copy(AuthorityGameFrame source, AuthorityGameFrame destination)
        {
            destination.Clear();
            destination.Epoch = source.Epoch;
            destination.MetadataRevision = source.MetadataRevision;
            destination.Sequence = source.Sequence;
            destination.Tick = source.Tick;
            for (int index = 0; index < source.RecordCount; index++)
            {
                AuthorityGameRecord record = source.Record(index);
                if (!destination.TryAdd(record.Kind, record.Id, record.Order,
                    source.Payload(index), out _))
                    throw new InvalidOperationException("Owned baseline capacity mismatch");
            }
        }

        /// <summary>
        /// Per-seat state: the current key, the recovery counters and an owned baseline frame. A
        /// ring of sent frame identities is only as long as the history.
        /// </summary>
        sealed class Peer
        {
            internal AuthorityGamePeerKey Key;
            internal bool Bound;
            internal int Recovery, LastRequest, LastWritten, AckRoom;
            internal readonly AuthorityGameFrame Baseline;
            /// <summary>
            /// Identities of recently sent frames. When full, the oldest entry is overwritten.
            /// </summary>
            readonly Sent[] _sent;
            int _next;

            internal Peer(AuthorityGameLimits limits, int capacity)
            {
                Baseline = new AuthorityGameFrame(limits);
                _sent = new Sent[capacity];
            }

            /// <summary>
            /// Resets the baseline, the sent history and the acknowledged room together, so no old
            /// acknowledgement can match after a rebind or recovery.
            /// </summary>
            internal void ClearBaseline()
            {
                Baseline.Clear();
                Array.Clear(_sent, 0, _sent.Length);
                _next = AckRoom = 0;
            }

            /// <summary>
            /// Linear scan over all slots. Cleared slots hold sequence 0, which TryAcknowledge
            /// never accepts.
            /// </summary>
            internal bool WasSent(int epoch, int metadata, int sequence, int room)
            {
                foreach (Sent sent in _sent)
                    if (sent.Epoch == epoch && sent.Metadata == metadata &&
                        sent.Sequence == sequence && sent.Room == room) return true;
                return false;
            }

            internal void RecordSent(AuthorityGameFrame frame, int room)
            {
                // A frame written again to the same peer is not recorded twice, so repeated writes
                // do not push other identities out of the ring.
                if (WasSent(frame.Epoch, frame.MetadataRevision, frame.Sequence, room)) return;
                _sent[_next] = new Sent
                {
                    Epoch = frame.Epoch, Metadata = frame.MetadataRevision,
                    Sequence = frame.Sequence, Room = room,
                };
                _next = (_next + 1) % _sent.Length;
            }
        }

        /// <summary>
        /// Identity of a frame sent to a peer: epoch, metadata revision, sequence and room
        /// generation.
        /// </summary>
        struct Sent
        {
            internal int Epoch, Metadata, Sequence, Room;
        }
    }
}
