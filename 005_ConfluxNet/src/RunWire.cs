using System;
using System.Collections.Generic;

namespace Conflux.Net;

/// <summary>
/// The run's wire over one party transport. It carries the commands every simulation waits for, the drops a lost
/// player is announced by, the hashes and desync reports that catch a run drifting apart, and the arrivals that let a
/// player join or rejoin a run in progress, so nothing above the transport sees a frame addressed by anything but a
/// transport id and nothing below the loop sees a wire at all.
/// </summary>
public sealed class RunWire : IDisposable
{
    public const byte TagCommand = 3;
    public const byte TagDrop = 4;
    public const byte TagHash = 5;
    public const byte TagDesync = 6;
    public const byte TagArrival = 7;
    public const byte TagJoin = 8;
    public const byte TagHubOpen = 9;
    public const byte TagListening = 10;
    public const byte TagJoinRefused = 11;

    /// <summary>An envelope that outgrows its transport travels as this, in chunks.</summary>
    public const byte TagJoinChunk = 13;

    /// <summary>The commands a new arrival plays back from, in frames of their own.</summary>
    public const byte TagHistory = 14;

    /// <summary>An observer's word to the host, sent once, that it has caught up to the tick it names.</summary>
    public const byte TagCaughtUp = 15;

    private const int CaughtUpBytes = 5;

    /// <summary>The tag, the addressed transport id and the count.</summary>
    private const int HistoryHeaderBytes = 6;

    public const int JoinRefusedBytes = 9;
    private const int CommandHeaderBytes = 5;
    private const int DropBytes = 9;
    private const int HashBytes = 13;
    private const int DesyncBytes = 21;
    private const int ArrivalBytes = 15;

    private static readonly byte[] HubOpenFrame = { TagHubOpen };

    private readonly NetLoop _net;
    private readonly Session _session;
    private readonly IPartyTransport _transport;
    private readonly Func<float> _clock;
    private readonly byte[] _outbox;
    private readonly List<int> _strangers = new();
    private readonly List<int> _listening = new();
    private readonly List<int> _listeningOnTick = new();
    private readonly List<string> _listeningVersion = new();
    private readonly List<int> _listeningTimes = new();
    private readonly List<JoinEnvelope.Identity> _listeningIdentity = new();

    /// <summary>Names a machine holds a seat for, known between runs; null outside all four seats.</summary>
    private readonly string?[] _seatAuth = new string?[5];

    /// <summary>Joiners already sent a world and waiting to be announced, in the order they were admitted.</summary>
    private readonly List<PendingJoin> _pending = new();

    /// <summary>Transport ids whose peer has left.</summary>
    private readonly List<int> _gone = new();

    private readonly Queue<(int Id, byte[] Frame)> _chunks = new();

    /// <summary>Transfers count up from here, unique within one run's lifetime.</summary>
    private int _nextTransfer = 1;

    private bool _disposed;

    /// <summary>
    /// How many machines outside the party are reported once each. A frame from any other such transport id goes
    /// unreported.
    /// </summary>
    public const int MaxRememberedStrangers = 8;

    /// <summary>
    /// What this build is called; a joiner whose announced version differs from this build's admission version is
    /// refused.
    /// </summary>
    public string? Version { get; set; }

    /// <summary>
    /// Set when a frame was too large for the transport and could not be sent whole. After this the command stream
    /// to the far end is incomplete and the run must end rather than continue on a wire it can no longer keep in
    /// step.
    /// </summary>
    public bool SendFailed { get; private set; }

    /// <summary>What the refusal said, for whoever ends the run.</summary>
    public string? SendFailure { get; private set; }

    public event Action<string>? Refused;

    public RunWire(NetLoop net, Session session, IPartyTransport transport, Func<float> clock)
    {
        _net       = net       ?? throw new ArgumentNullException(nameof(net));
        _session   = session   ?? throw new ArgumentNullException(nameof(session));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _clock     = clock     ?? throw new ArgumentNullException(nameof(clock));

        // Attributing a frame to a player is only possible through this table (Session.SessionIdOf).
        if (!session.HasTransportIds)
        {
            throw new InvalidOperationException(
                "this session has no transport ids, so nothing arriving on the wire can be attributed to a " +
                "player; Party.Begin maps them once, at the moment the run's roster is frozen");
        }

        int mine = session.SessionIdOf(transport.LocalId);
        if (mine != session.LocalPlayerId)
        {
            throw new InvalidOperationException(
                $"this machine's transport id {transport.LocalId} maps to session player {mine}, but the " +
                $"session says it is player {session.LocalPlayerId}; the run and the lobby ranked different rosters");
        }

        // The outbox holds the largest fixed frame this wire sends, or the transport's frame size if that is larger,
        // up to a ceiling.
        int ceiling    = 1597;
        // The largest fixed frame is the desync report at 21 bytes, so the outbox never holds less
        // than that even on a transport with smaller frames.
        int provision  = Math.Max(Math.Max(DropBytes, ArrivalBytes), Math.Max(HashBytes, DesyncBytes));
        // With a 1200-byte transport frame the outbox is 1200 bytes; with a 4000-byte one it is
        // capped at the ceiling of 1597.
        int held       = Math.Min(ceiling, Math.Max(provision, transport.MaxFrameBytes));
        _outbox        = new byte[held];

        _transport.Received += OnReceived;
        _transport.Left     += OnLeft;
        _session.Dropped    += OnSessionDropped;

        _net.DropAnnounced    += OnDropAnnounced;
        _net.DropRefused      += OnNetRefused;
        _net.CommandRefused   += OnNetRefused;
        _net.HashRefused      += OnNetRefused;
        _net.Desynced         += OnDesynced;

        _net.ArrivalAnnounced       += OnArrivalAnnounced;
        _net.ArrivalRefused         += OnNetRefused;
    }

    /// <summary>
    /// Records the local command for the local transport id. A command this run refuses was never heard; it is told
    /// to no one.
    /// </summary>
    public void SubmitLocal(in Sim.PlayerCommand command)
    {
        // The tick is read before SubmitLocal because the loop may move its own state on
        // submission; the wire sends the tick the command was scheduled for, now plus the input
        // delay.
        int tick = _net.Tick + _net.InputDelayTicks;
        if (!_net.SubmitLocal(in command)) return;
        SendCommand(tick, in command);
    }

    /// <summary>
    /// One simulation tick's worth of wire work: read whatever arrived, send a bounded batch of queued frames, and
    /// tell the host once this observer has caught up.
    /// </summary>
    public void Pump()
    {
        _transport.Poll();
        SendChunks();
        SayCaughtUp();
    }

    /// <summary>Whether this observer has already told the host it is through, at the tick it is through for.</summary>
    private bool _saidCaughtUp;

    private void SayCaughtUp()
    {
        if (_saidCaughtUp) return;
        if (!_net.IsObserver || !_net.CaughtUp) return;
        _saidCaughtUp = true;
        int at = 0;
        _outbox[at++] = TagCaughtUp;
        WriteInt32(_outbox, ref at, _net.Tick);
        _transport.Send(_outbox, at);
    }

    /// <summary>How many queued frames remain to be sent; idle once this reaches zero.</summary>
    public int PendingChunks => _chunks.Count;

    /// <summary>Announces a tick's state hash, which is how the roster finds out who has desynced.</summary>
    public void SendHash(int tick, ulong hash)
    {
        if (_net.IsObserver) return;
        if (_session.IsHost && _net.Observers.Count == 0) return;
        int at = 0;
        _outbox[at++] = TagHash;
        WriteInt32(_outbox, ref at, tick);
        WriteUInt64(_outbox, ref at, hash);
        _transport.Send(_outbox, at);
    }

    /// <summary>
    /// Admits a newcomer who asked to be heard: checks they are on this build, not yet a player, and have waited a
    /// hearing lead, then announces their arrival and sends them the world they step from. A world inside a run is
    /// admitted the run's way instead.
    /// Records and sends; the newcomer enters the simulation at tick <paramref name="effectiveTick"/>.
    /// </summary>
    public JoinAdmission Admit(int transportId, int effectiveTick, Sim.SimWorld world, Sim.Vec2 seatOrigin)
    {
        if (world.Run != null) return AdmitToRun(transportId, world);

        // A transported world is complete or it is not a world at all, so a host whose simulation stands somewhere
        // other than where its commands are routed to is not ready to admit anybody.
        if (world.Tick != _net.Tick)
        {
            throw new ArgumentException(
                $"the world stands on tick {world.Tick} but this loop stands on {_net.Tick}; the newcomer would " +
                $"restore a world from another tick than the one it steps from",
                nameof(world));
        }

        int index = _listening.IndexOf(transportId);
        // Arriving on the line is what turns asking to be heard into being heard.
        if (index < 0)
        {
            throw new ArgumentException(
                $"transport {transportId} never told this wire it was listening, so there is no knowing which of " +
                $"the party's commands it has heard",
                nameof(transportId));
        }

        if (_gone.Contains(transportId)) return JoinAdmission.Closed;
        if (_listeningVersion[index] != SimulationFormat.AdmissionVersion(Version)) return JoinAdmission.VersionMismatch;

        // A transport id already carrying a session id is this very peer, admitted the last time it was asked.
        if (_session.SessionIdOf(transportId) != 0) return JoinAdmission.Duplicate;

        if (_net.ArrivalCatchingUp) return JoinAdmission.NoSeat;

        // A newcomer must have listened for a hearing lead of ticks before admission, counted from
        // its latest announcement, since each announcement resets the tick it was heard on.
        if (_net.Tick < _listeningOnTick[index] + _net.HearingLeadTicks) return JoinAdmission.Pending;

        var envelope = JoinEnvelope.Write(_session, _net, world, seatOrigin, transportId, effectiveTick);
        // The envelope is checked against 1 MiB before the arrival is announced, so a refusal here
        // leaves nothing half-offered.
        if (envelope.Length > 1024 * 1024) return JoinAdmission.Oversized;

        // The lobby cap refuses here, and cleanly: nothing has been offered, so the transport can ask again.
        if (!_net.AnnounceArrival(transportId, effectiveTick)) return JoinAdmission.AllSeatsClaimed;

        SendEnvelope(transportId, envelope);
        return JoinAdmission.Admitted;
    }

    /// <summary>
    /// Admits a returning player (seat held, away) or a new player into the run. The joiner is sent the world and
    /// watches as an observer until it has caught up; its arrival is announced later by
    /// <see cref="AnnounceArrivals"/>.
    /// </summary>
    private JoinAdmission AdmitToRun(int transportId, Sim.SimWorld world)
    {
        // Only a generated hub can be restored by a joiner.
        if (world.Run is not { Generated: true }) return JoinAdmission.NotAHub;

        // Only the host grants player ids, so only the host may admit anybody into a run.
        if (!_session.IsHost)
            throw new InvalidOperationException("only the host lets anybody into a run");

        // A transported world is complete or it is not a world at all, so a host whose simulation stands somewhere
        // other than where its commands are routed to is not ready to admit anybody.
        if (world.Tick != _net.Tick)
        {
            throw new ArgumentException(
                $"the world stands on tick {world.Tick} but this loop stands on {_net.Tick}; the joiner would " +
                $"restore a world from another tick than the one it steps from",
                nameof(world));
        }

        int index = _listening.IndexOf(transportId);
        if (index < 0)
        {
            throw new ArgumentException(
                $"transport {transportId} never told this wire it was listening, so there is no knowing which of " +
                $"the party's commands it has heard",
                nameof(transportId));
        }

        var run = world.Run!;
        if (_gone.Contains(transportId)) return JoinAdmission.Closed;
        if (_listeningVersion[index] != SimulationFormat.AdmissionVersion(Version)) return JoinAdmission.VersionMismatch;
        if (run.Over) return JoinAdmission.InRun;

        // Already admitted but not yet announced: the envelope is sent and the joiner is catching up.
        if (_session.SessionIdOf(transportId) != 0 || IndexOfPending(transportId) >= 0) return JoinAdmission.Duplicate;

        if (_net.Tick < _listeningOnTick[index] + _net.HearingLeadTicks) return JoinAdmission.Pending;

        var identity = _listeningIdentity[index];
        int returningSlot = SeatOf(identity.AuthId);
        // A remembered seat the run no longer has a player for is treated as a new arrival rather
        // than a return.
        if (returningSlot != 0 && run.For(returningSlot) is null) returningSlot = 0;
        if (returningSlot != 0)
        {
            var returningPlayer = run.For(returningSlot);
            // A returning player whose character is not away is still playing on some machine; the
            // ask waits rather than seating a second copy.
            if (returningPlayer is null || !returningPlayer.Away) return JoinAdmission.Pending;
            // A seat already arriving or waiting on another join answers the way a second ask does.
            if (_net.IsArriving(returningSlot) || PendingForSeat(returningSlot)) return JoinAdmission.Pending;
        }
        else if (run.Players.Count + PendingNew() + _net.ArrivalsUnderWay(ArrivalKind.New) >= 4)
        {
            // Seats already offered to waiting or arriving newcomers count as held.
            return JoinAdmission.AllSeatsClaimed;
        }
        // Sizing before writing avoids building an envelope that cannot be sent; outside a room
        // the world may only grow, so the refusal is final, while in a room a later ask may fit.
        if (JoinEnvelope.BytesFor(_session, _net, world) > 1024 * 1024)
        {
            if (run.Phase != Sim.RoomPhase.Fighting) return JoinAdmission.Oversized;
            return JoinAdmission.Pending;
        }

        var envelope = JoinEnvelope.Write(
            _session,
            _net,
            world,
            run.Arena.PlayerSpawn,
            transportId,
            -1,
            returningSlot);
        if (envelope.Length > 1024 * 1024) return JoinAdmission.Oversized;

        // A joiner who is admitted is sent the envelope but not attributed to a player; they are pending until they
        // say they have caught up.
        SendEnvelope(transportId, envelope);
        _pending.Add(new PendingJoin { TransportId = transportId, HeldSeat = returningSlot, Identity = identity });
        // The joiner is fed commands from the world's own tick, so its replay starts exactly where
        // the envelope leaves off.
        AddObserver(transportId, world.Tick);
        return JoinAdmission.Admitted;
    }

    /// <summary>
    /// Remembers which identity holds a run seat, so a returning joiner with the same identity is offered that seat
    /// back.
    /// </summary>
    public void NameSeat(int playerId, string? authId)
    {
        if (playerId < 1 || playerId > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(playerId), playerId,
                "run seats are 1..4");
        }

        // An empty name is stored as null so SeatOf can never match a joiner who announced no
        // identity.
        _seatAuth[playerId] = string.IsNullOrEmpty(authId) ? null : authId;
    }

    /// <summary>How many joiners have been sent a world and are waiting to be announced.</summary>
    public int JoinsUnderWay => _pending.Count;

    /// <summary>
    /// After a step, announces waiting arrivals when the run is in practice or the step raised one of the events an
    /// arrival may land on.
    /// </summary>
    public int ArriveAfterStep(Sim.SimWorld world, IReadOnlyList<Sim.SimEvent> stepped)
    {
        if (_pending.Count == 0) return 0;
        // In practice every step may take an arrival; otherwise only steps raising RoomStarted,
        // RoomCleared or DoorsOpened do.
        bool wanted = world.Run?.Practice != null;
        for (int j = 0; j < stepped.Count && !wanted; j++)
        {
            wanted = stepped[j].Type is Sim.SimEventType.RoomStarted or Sim.SimEventType.RoomCleared
                                      or Sim.SimEventType.DoorsOpened;
        }
        if (!wanted) return 0;
        return AnnounceArrivals(world);
    }

    /// <summary>
    /// The host's half of a join: once a waiting joiner has caught up, announces their arrival at the earliest tick
    /// the party can still take it, and seats them at their returning seat if they are returning, otherwise at the
    /// lowest free one. A joiner who has not caught up yet waits.
    /// </summary>
    public int AnnounceArrivals(Sim.SimWorld world)
    {
        if (!_session.IsHost) throw new InvalidOperationException("only the host announces arrivals");
        var run = world.Run;
        if (run is null || _pending.Count == 0) return 0;
        if (world.Tick != _net.Tick)
        {
            throw new ArgumentException(
                $"the world stands on tick {world.Tick} but this loop stands on {_net.Tick}", nameof(world));
        }

        if (run.Over)
        {
            // Nobody is seated by a run that has ended, and a joiner left waiting would be waiting for a seat that
            // will never be found.
            foreach (var arrival in _pending) TurnAway(arrival.TransportId, JoinAdmission.InRun);
            _pending.Clear();
            return 0;
        }

        // Joiners are held through the finale.
        if (run.Finale) return 0;

        // One earliest tick is read before the loop, so every joiner announced in this pass lands
        // on the same tick.
        int earliest = _net.EarliestArrivalTick;
        int announced = 0;
        int i = 0;
        while (i < _pending.Count)
        {
            var pending = _pending[i];
            // A joiner still catching up or already gone stays in the list; OnLeft removes
            // departed ones.
            if (!pending.CaughtUp || _gone.Contains(pending.TransportId))
            {
                i++;
                continue;
            }

            bool landed;
            if (pending.HeldSeat != 0)
            {
                string? rejected = _net.WhyRejoinCannotLand(pending.HeldSeat, pending.TransportId, earliest);
                if (rejected != null)
                {
                    // A station that asked to return and cannot be let in at this tick is turned away the way a
                    // stranger is: refused on the wire, walked off the wire as an observer, and forgotten.
                    Refused?.Invoke($"joiner on transport {pending.TransportId} cannot rejoin as player " +
                                    $"{pending.HeldSeat}: {rejected}");
                    TurnAway(pending.TransportId, JoinAdmission.Duplicate);
                    // The index is not advanced after a removal, because the next joiner has
                    // shifted into this slot.
                    _pending.RemoveAt(i);
                    continue;
                }
                landed = _net.AnnounceArrival(pending.TransportId, earliest, ArrivalKind.Rejoin,
                        pending.Identity.Class, pending.HeldSeat);
            }
            else
            {
                int seat = LowestFreeSeat(run);
                // A new player's seat must equal the session's next id, since the session grants
                // ids in order and the run and session would otherwise name different players.
                if (seat > 4 || seat != _session.NextPlayerId)
                {
                    Refused?.Invoke($"joiner on transport {pending.TransportId} cannot be seated: the lowest free " +
                                    $"seat is {seat} but the session's next id is {_session.NextPlayerId}; the run " +
                                    $"and the session disagree on who holds which id");
                    TurnAway(pending.TransportId, JoinAdmission.AllSeatsClaimed);
                    _pending.RemoveAt(i);
                    continue;
                }

                landed = _net.AnnounceArrival(pending.TransportId, earliest, ArrivalKind.New,
                        pending.Identity.Class, 0);
                // The seat is named only once the arrival has landed, so a failed announce leaves
                // no identity attached to a seat.
                if (landed) NameSeat(seat, pending.Identity.AuthId);
            }

            // An arrival the loop cannot take at this tick stays pending and is tried on a later
            // pass.
            if (!landed)
            {
                i++;
                continue;
            }
            _net.RemoveObserver(pending.TransportId);
            _pending.RemoveAt(i);
            announced++;
        }
        return announced;
    }

    private void TurnAway(int transportId, JoinAdmission why)
    {
        _net.RemoveObserver(transportId);
        // No refusal is sent to a transport that has left; there is nobody to hear it.
        if (!_gone.Contains(transportId)) Refuse(transportId, why);
    }

    /// <summary>
    /// The lowest seat no player holds and nobody is arriving into, a seat whose player is away counting as held, or
    /// five when all are held.
    /// </summary>
    private int LowestFreeSeat(Sim.RunState run)
    {
        for (int seat = 1; seat <= 4; seat++)
        {
            // A seat is free only if no run player holds it, away or not, and no arrival is
            // landing into it.
            if (run.For(seat) is null && !_net.IsArriving(seat)) return seat;
        }
        return 5;
    }

    private int SeatOf(string? authId)
    {
        if (string.IsNullOrEmpty(authId)) return 0;
        for (int s = 1; s <= 4; s++)
        {
            var g = _seatAuth[s];
            if (g != null && string.Equals(g, authId, StringComparison.Ordinal)) return s;
        }
        return 0;
    }

    private int IndexOfPending(int transportId)
    {
        for (int i = 0; i < _pending.Count; i++) if (_pending[i].TransportId == transportId) return i;
        return -1;
    }

    private bool PendingForSeat(int seat)
    {
        foreach (var p in _pending) if (p.HeldSeat == seat) return true;
        return false;
    }

    private int PendingNew()
    {
        int count = 0;
        foreach (var p in _pending) if (p.HeldSeat == 0) count++;
        return count;
    }

    /// <summary>
    /// Makes a transport an observer and queues for it every command and hash the loop holds from
    /// <paramref name="fromTick"/>, packed into as few history frames as the transport allows.
    /// </summary>
    public void AddObserver(int transportId, int fromTick)
    {
        var history = _net.History(fromTick);
        var hashes = _net.HashHistory(fromTick);
        _net.AddObserver(transportId);

        byte[] frame = new byte[_transport.MaxFrameBytes];
        int length = 0;
        int count = 0;
        for (int i = 0; i < history.Count; i++)
        {
            var command = history[i].Command;
            int actions = command.Actions?.Count ?? 0;
            // Each entry is a four-byte tick followed by the encoded command.
            int entry = 4 + CommandCodec.BytesFor(actions);
            if (HistoryHeaderBytes + entry > frame.Length)
            {
                Fail($"a history command with {actions} actions needs {HistoryHeaderBytes + entry} " +
                     $"bytes but this transport carries {frame.Length}; the observer cannot be caught up");
                return;
            }

            // A history frame names its count in one byte, so a frame closes at 255 entries even
            // when bytes remain.
            if (count == byte.MaxValue || length + entry > frame.Length)
            {
                QueueHistory(transportId, frame, length, count);
                length = count = 0;
            }

            // The header is reserved by advancing past it; QueueHistory writes the tag, addressed
            // id and count into it only once the frame is full.
            if (count == 0) length = HistoryHeaderBytes;
            WriteInt32(frame, ref length, history[i].Tick);
            length += CommandCodec.Write(in command, frame, length);
            count++;
        }
        if (count > 0) QueueHistory(transportId, frame, length, count);

        // Hashes travel as ordinary hash frames after the history, so the observer checks its
        // replay against the same hashes the party saw.
        for (int i = 0; i < hashes.Count; i++)
        {
            byte[] hashFrame = new byte[HashBytes];
            int at = 0;
            hashFrame[at++] = TagHash;
            WriteInt32(hashFrame, ref at, hashes[i].Tick);
            WriteUInt64(hashFrame, ref at, hashes[i].Hash);
            _chunks.Enqueue((transportId, hashFrame));
        }

        SendChunks();
    }

    private void QueueHistory(int transportId, byte[] frame, int length, int count)
    {
        int at = 0;
        frame[at++] = TagHistory;
        WriteInt32(frame, ref at, transportId);
        frame[at] = (byte)count;

        // The working frame is reused for the next batch, so each queued frame must be its own
        // copy.
        var copy = new byte[length];
        Array.Copy(frame, copy, length);
        _chunks.Enqueue((transportId, copy));
    }

    /// <summary>
    /// Acts on a frame the transport never heard, in precisely the way one it received would have been acted on.
    /// </summary>
    internal void Replay(int fromTransportId, byte[] data, int length) => OnReceived(fromTransportId, data, length);

    /// <summary>The transport ids that have said they are listening.</summary>
    public IReadOnlyList<int> Listening => _listening;

    /// <summary>How many times a transport has said it is listening, or 0 if never.</summary>
    public int TimesAsked(int transportId)
    {
        int index = _listening.IndexOf(transportId);
        return index >= 0 ? _listeningTimes[index] : 0;
    }

    /// <summary>Asks who is waiting to be let into the host's hub.</summary>
    public void OpenHub()
    {
        if (!_session.IsHost)
        {
            throw new InvalidOperationException(
                "only the host's hub lets anybody in, so only the host may ask who is waiting to be");
        }

        _transport.Send(HubOpenFrame, HubOpenFrame.Length);
    }

    /// <summary>Tells a transport why it was not admitted.</summary>
    public void Refuse(int transportId, JoinAdmission why)
    {
        int at = 0;
        _outbox[at++] = TagJoinRefused;
        WriteInt32(_outbox, ref at, transportId);
        WriteInt32(_outbox, ref at, (int)why);
        _transport.Send(_outbox, at);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _transport.Received -= OnReceived;
        _transport.Left     -= OnLeft;
        _session.Dropped    -= OnSessionDropped;

        _net.DropAnnounced    -= OnDropAnnounced;
        _net.DropRefused      -= OnNetRefused;
        _net.CommandRefused   -= OnNetRefused;
        _net.HashRefused      -= OnNetRefused;
        _net.Desynced         -= OnDesynced;

        _net.ArrivalAnnounced       -= OnArrivalAnnounced;
        _net.ArrivalRefused         -= OnNetRefused;
    }

    private void SendEnvelope(int transportId, byte[] envelope)
    {
        if (envelope.Length <= _transport.MaxFrameBytes)
        {
            _transport.Send(envelope, envelope.Length);
            return;
        }
        // Each chunked envelope gets a new transfer number so the receiver cannot mix slices of
        // two envelopes.
        foreach (var frame in JoinChunks.Split(envelope, transportId, _nextTransfer++, _transport.MaxFrameBytes))
        {
            _chunks.Enqueue((transportId, frame));
        }
        // Piggy-back the first few slices on this tick's pump; the rest spread across the next ticks
        // (SendChunks dequeues a bounded batch every pump), since a state large enough to chunk is large enough
        // to be worth spreading rather than stalling the tick on.
        SendChunks();
    }

    private void SendChunks()
    {
        int limit = 0;
        // At most four frames leave per pump; frames for a departed transport are skipped without
        // counting against that limit.
        while (limit < 4 && _chunks.Count > 0)
        {
            var (id, frame) = _chunks.Dequeue();
            if (_gone.Contains(id)) continue;
            _transport.Send(frame, frame.Length);
            limit++;
        }
    }

    /// <summary>
    /// Serializes a command into the outbox and sends it, or, if it cannot fit in one transport frame, closes the
    /// stream with an explicit failure rather than sending what the transport would refuse.
    /// </summary>
    private void SendCommand(int tick, in Sim.PlayerCommand command)
    {
        int actions = command.Actions?.Count ?? 0;
        int bytes   = CommandHeaderBytes + CommandCodec.BytesFor(actions);
        // A command too large for one frame is not split; the run is failed instead, since a
        // partial command stream cannot be kept in step. The outbox is capped at the largest
        // command the codec can encode, below some transports' frame size.
        int carried = Math.Min(_transport.MaxFrameBytes, _outbox.Length);
        if (bytes > carried)
        {
            Fail($"a command with {actions} actions needs {bytes} bytes but this transport carries " +
                 $"{carried}; the command stream cannot be completed and the run must end");
            return;
        }

        int offset = 0;
        _outbox[offset++] = TagCommand;
        WriteInt32(_outbox, ref offset, tick);
        offset += CommandCodec.Write(in command, _outbox, offset);
        _transport.Send(_outbox, offset);
    }

    private void OnDropAnnounced(int playerId, int announcedOnTick)
    {
        int offset = 0;
        _outbox[offset++] = TagDrop;
        WriteInt32(_outbox, ref offset, playerId);
        WriteInt32(_outbox, ref offset, announcedOnTick);
        _transport.Send(_outbox, offset);
    }

    private void OnDesynced(int tick, ulong theirs, ulong mine)
    {
        // Only the host sends desync reports.
        if (!_session.IsHost) return;
        int offset = 0;
        _outbox[offset++] = TagDesync;
        WriteInt32(_outbox, ref offset, tick);
        WriteUInt64(_outbox, ref offset, theirs);
        WriteUInt64(_outbox, ref offset, mine);
        _transport.Send(_outbox, offset);
    }

    private void OnArrivalAnnounced(int playerId, int transportId, int effectiveTick)
    {
        // The result is not checked; the kind and class written are whatever record the loop
        // returns for this player.
        _net.TryGetArrival(playerId, out var record);
        int offset = 0;
        _outbox[offset++] = TagArrival;
        WriteInt32(_outbox, ref offset, playerId);
        WriteInt32(_outbox, ref offset, transportId);
        WriteInt32(_outbox, ref offset, effectiveTick);
        // Arrival frame: tag, player, transport, tick, kind, class; 1 + 4 + 4 + 4 + 1 + 1 = 15
        // bytes.
        _outbox[offset++] = (byte)record.Kind;
        _outbox[offset++] = (byte)record.Class;
        _transport.Send(_outbox, offset);
    }

    private void Fail(string reason)
    {
        // Only the first failure is kept and reported.
        if (SendFailed) return;
        SendFailed    = true;
        SendFailure   = reason;
        Refused?.Invoke(reason);
    }

    private void OnReceived(int fromTransportId, byte[] data, int length)
    {
        if (data is null || length < 1) return;

        byte tag = data[0];

        // Announcements of presence come from machines not yet in the session, so they are addressed by transport id.
        if (tag == TagListening)
        {
            // The version is read regardless of whether an identity could be read.
            PartyVersion.TryReadIdentity(data, length, out var identity);
            NoteListening(fromTransportId, PartyVersion.ReadListening(data, length), identity);
            return;
        }
        if (tag == TagCaughtUp)
        {
            // A waiting joiner says it is through; only the host, which holds the waiting list, marks it.
            int pendingIndex = _session.IsHost ? IndexOfPending(fromTransportId) : -1;
            // Only the exact 5-byte frame, tag and tick, is taken as a caught-up notice.
            if (pendingIndex >= 0 && length == CaughtUpBytes)
            {
                _pending[pendingIndex].CaughtUp = true;
            }
            return;
        }
        if (tag == TagHistory)
        {
            // Only an observer reads history, and only from the host, who is player 1.
            if (_net.IsObserver && _session.SessionIdOf(fromTransportId) == 1)
                ReadHistory(data, length);
            return;
        }
        if (tag is not (TagCommand or TagDrop or TagHash or TagDesync or TagArrival))
            return;

        int from = _session.SessionIdOf(fromTransportId);
        // Session id 0 means the transport is outside the roster; at most eight such ids are
        // reported, each once.
        if (from == 0)
        {
            // Anyone may send to this transport: a stray, or a machine happening to be in another party. It is
            // reported once rather than every frame.
            if (!_strangers.Contains(fromTransportId) && _strangers.Count < MaxRememberedStrangers)
            {
                _strangers.Add(fromTransportId);
                Refused?.Invoke($"a run frame arrived from transport id {fromTransportId}, which is in no party");
            }
            return;
        }

        // Any well-formed run frame from a roster player counts as hearing from them, before its
        // content is checked.
        _session.Heard(from, _clock());

        if (tag == TagCommand)
        {
            ReadCommand(from, data, length);
            return;
        }

        if (tag == TagDrop)
        {
            ReadDrop(from, data, length);
            return;
        }

        if (tag == TagHash)
        {
            ReadHash(from, data, length);
            return;
        }

        if (tag == TagArrival)
        {
            ReadArrival(from, data, length);
            return;
        }

        ReadDesync(from, data, length);
    }

    private void ReadCommand(int from, byte[] data, int length)
    {
        if (length < CommandHeaderBytes)
        {
            Refused?.Invoke($"a command frame from player {from} carried {length} bytes, too few for a tick");
            return;
        }

        int offset = 1;
        int tick   = ReadInt32(data, ref offset);
        // Ticks are written as signed integers, so a negative one can only come from a malformed
        // or foreign frame.
        if (tick < 0)
        {
            Refused?.Invoke($"a command frame from player {from} was for tick {tick}, and there is no such tick");
            return;
        }

        if (!CommandCodec.TryRead(data, offset, length - offset, out var actions, out int consumed))
        {
            Refused?.Invoke($"a command frame from player {from} for tick {tick} could not be decoded");
            return;
        }
        // A frame with trailing bytes is refused, so two commands cannot share one frame.
        if (consumed != length - offset)
        {
            Refused?.Invoke($"a command frame from player {from} for tick {tick} decoded {consumed} bytes of " +
                            $"{length - offset}");
            return;
        }

        // Who a frame is from is the transport's answer, never the payload's.
        if (actions.PlayerId != from)
        {
            Refused?.Invoke($"a command frame from player {from} claims to be player {actions.PlayerId}; " +
                            $"who a frame is from is the transport's answer, not the payload's");
            return;
        }

        _net.Receive(from, tick, in actions, _clock());
    }

    /// <summary>
    /// Reads one history frame addressed to this transport, and hands its commands to the loop only if every entry
    /// decoded and the frame was consumed exactly.
    /// </summary>
    private void ReadHistory(byte[] data, int length)
    {
        if (length < HistoryHeaderBytes)
        {
            Refused?.Invoke($"a history frame from the host carried {length} bytes, too few for its header");
            return;
        }

        int offset = 1;
        // History frames are broadcast; a frame addressed to another observer is ignored silently.
        if (ReadInt32(data, ref offset) != _transport.LocalId) return;
        int count = data[offset++];

        var entries = new List<(int Tick, Sim.PlayerCommand Command)>(count);
        for (int i = 0; i < count; i++)
        {
            if (length - offset < 4)
            {
                Refused?.Invoke($"a history frame from the host ended inside entry {i} of {count}");
                return;
            }

            int tick = ReadInt32(data, ref offset);
            if (!CommandCodec.TryRead(data, offset, length - offset, out var command, out int consumed))
            {
                Refused?.Invoke($"a history frame from the host could not decode entry {i} of {count}, " +
                                $"for tick {tick}");
                return;
            }
            offset += consumed;
            entries.Add((tick, command));
        }

        // Entries are collected and handed over only after the whole frame checks out, so a bad
        // frame adds no commands at all.
        if (offset != length)
        {
            Refused?.Invoke($"a history frame from the host decoded {offset} bytes of {length}");
            return;
        }

        foreach (var entry in entries)
        {
            var command = entry.Command;
            _net.ReceiveHistory(entry.Tick, in command);
        }
    }

    private void ReadDrop(int from, byte[] data, int length)
    {
        // Drop frame: tag, player, tick; 1 + 4 + 4 = 9 bytes.
        if (length != DropBytes)
        {
            Refused?.Invoke($"a drop frame from player {from} carried {length} bytes, not {DropBytes}");
            return;
        }

        int offset = 1;
        int player = ReadInt32(data, ref offset);
        int tick   = ReadInt32(data, ref offset);
        _net.ReceiveDrop(from, player, tick);
    }

    private void ReadHash(int from, byte[] data, int length)
    {
        // Hash frame: tag, tick, hash; 1 + 4 + 8 = 13 bytes.
        if (length != HashBytes)
        {
            Refused?.Invoke($"a hash frame from player {from} carried {length} bytes, not {HashBytes}");
            return;
        }

        int offset = 1;
        int tick   = ReadInt32(data, ref offset);
        ulong hash = ReadUInt64(data, ref offset);
        _net.ReceiveHash(from, tick, hash);
    }

    private void ReadDesync(int from, byte[] data, int length)
    {
        // Desync frame: tag, tick, two hashes; 1 + 4 + 8 + 8 = 21 bytes.
        if (length != DesyncBytes)
        {
            Refused?.Invoke($"a desync frame from player {from} carried {length} bytes, not {DesyncBytes}");
            return;
        }

        int offset = 1;
        int tick   = ReadInt32(data, ref offset);
        ulong byHost  = ReadUInt64(data, ref offset);
        ulong byMe    = ReadUInt64(data, ref offset);
        _net.ReceiveDesync(from, tick, byHost, byMe);
    }

    private void ReadArrival(int from, byte[] data, int length)
    {
        if (length != ArrivalBytes)
        {
            Refused?.Invoke($"an arrival frame from player {from} carried {length} bytes, not {ArrivalBytes}");
            return;
        }

        int offset = 1;
        int player    = ReadInt32(data, ref offset);
        int arriving  = ReadInt32(data, ref offset);
        int effective = ReadInt32(data, ref offset);
        var kind      = (ArrivalKind)data[offset++];
        int classId   = data[offset];

        // A class the sender names must be one this build recognises, or it would be stood up on a class it has
        // never seen, which is not a player at all.
        if (!Enum.IsDefined(typeof(Sim.ClassId), classId))
        {
            Refused?.Invoke($"an arrival frame from player {from} names class {classId}, which this build does " +
                            $"not know");
            return;
        }

        // The arrival is this machine's own when it is an observer and the frame names its transport.
        bool entering = _net.IsObserver && arriving == _transport.LocalId;
        _net.ReceiveArrival(from, player, arriving, effective, kind, (Sim.ClassId)classId, entering);
    }

    /// <summary>
    /// Records one announcement of presence. Replacing rather than accumulating is what makes a relay that repeats
    /// the line safe.
    /// </summary>
    private void NoteListening(int transportId, string version, in JoinEnvelope.Identity identity)
    {
        int index = _listening.IndexOf(transportId);
        if (index < 0)
        {
            _listening.Add(transportId);
            _listeningOnTick.Add(_net.Tick);
            _listeningVersion.Add(version);
            _listeningTimes.Add(1);
            _listeningIdentity.Add(identity);
        }
        else
        {
            _listeningOnTick[index] = _net.Tick;
            _listeningVersion[index] = version;
            ++_listeningTimes[index];
            _listeningIdentity[index] = identity;
        }
    }

    /// <summary>
    /// Retires a dropped player's transport on the host, when the transport supports retirement; never the host's
    /// own transport.
    /// </summary>
    private void OnSessionDropped(int playerId)
    {
        if (!_session.IsHost || playerId == _session.LocalPlayerId) return;
        if (_transport is not IPeerRetirement retirement) return;

        var ids = _session.TransportIds;
        if (ids == null || playerId < 1 || playerId > ids.Count) return;

        // Transport ids are listed by session player, so player 1 is at index 0.
        int transportId = ids[playerId - 1];
        if (transportId == _transport.LocalId) return;
        retirement.Retire(transportId);
    }

    private void OnLeft(int transportId)
    {
        // A departed id stays recorded for the wire's lifetime, so queued chunks and later
        // refusals addressed to it are dropped.
        if (!_gone.Contains(transportId)) _gone.Add(transportId);
        _net.ConfirmDeparture(_session.SessionIdOf(transportId));
        _net.RemoveObserver(transportId);
        int pendingIndex = IndexOfPending(transportId);
        if (pendingIndex >= 0) _pending.RemoveAt(pendingIndex);
    }

    private void OnNetRefused(string reason) => Refused?.Invoke(reason);

    private static void WriteInt32(byte[] buffer, ref int offset, int value)
    {
        // Integers go on the wire little-endian, lowest byte first, whatever the host machine's
        // byte order.
        buffer[offset++] = (byte)(value);
        buffer[offset++] = (byte)(value >> 8);
        buffer[offset++] = (byte)(value >> 16);
        buffer[offset++] = (byte)(value >> 24);
    }

    private static int ReadInt32(byte[] buffer, ref int offset)
    {
        // The top byte shifted by 24 lands in the sign bit, so negative values read back as
        // written.
        int value = buffer[offset]     |
                    buffer[offset + 1] << 8  |
                    buffer[offset + 2] << 16 |
                    buffer[offset + 3] << 24;
        offset += 4;
        return value;
    }

    private static void WriteUInt64(byte[] buffer, ref int offset, ulong value)
    {
        for (int i = 0; i < 8; i++)
        {
            buffer[offset++] = (byte)(value >> (i * 8));
        }
    }

    private static ulong ReadUInt64(byte[] buffer, ref int offset)
    {
        ulong value = 0;
        for (int i = 0; i < 8; i++)
        {
            // The byte is widened to ulong before the shift; shifting an int by 32 or more would
            // wrap the count.
            value |= (ulong)buffer[offset + i] << (i * 8);
        }
        offset += 8;
        return value;
    }

    /// <summary>One waiting joiner, named by transport from the moment its envelope goes out.</summary>
    private sealed class PendingJoin
    {
        public int TransportId;
        /// <summary>The seat this person left, or 0 for a first arrival who has never been one.</summary>
        public int HeldSeat;
        public JoinEnvelope.Identity Identity;
        public bool CaughtUp;
    }
}
