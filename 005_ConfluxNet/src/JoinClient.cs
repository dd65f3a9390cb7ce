using System;
using System.Collections.Generic;

namespace Conflux.Net;

/// <summary>
/// The joiner's half of a join: tells the host it is listening, keeps every command it hears from then on, and
/// steps into the world, roster and loop the host's <see cref="JoinEnvelope"/> carries, whole or in
/// <see cref="JoinChunks"/>. A hub join is seated by its own arrival; a join into a run watches as an observer until
/// the host seats it.
/// </summary>
public sealed class JoinClient : IDisposable
{
    /// <summary>Arrival frame: tag, player, transport, tick, kind, class.</summary>
    private const int ArrivalBytes = 15;

    private readonly IPartyTransport _transport;
    private readonly int _hostTransportId;
    private readonly Sim.RoomShape _hubShape;
    private readonly Sim.Vec2 _hubSpawn;
    private readonly int _inputDelayTicks;
    private readonly string _version;
    private readonly JoinEnvelope.Identity? _identity;

    /// <summary>Command frames heard since the last announcement, replayed into the wire once there is one.</summary>
    private readonly List<(int From, byte[] Frame)> _heard = new();

    /// <summary>This machine's own arrival, when the host announced it before the world came.</summary>
    private NetLoop.ArrivalRecord? _ownArrival;

    private byte[]? _chunked;
    private int _chunkTransfer, _chunkNext, _chunkAt;

    private JoinEnvelope? _envelope;
    private Func<float>? _clock;
    private bool _announced;
    private bool _disposed;

    /// <param name="askNow">
    /// Announce at once; otherwise only when the host's hub asks who is waiting.
    /// </param>
    public JoinClient(IPartyTransport transport, int hostTransportId, Sim.RoomShape hubShape, Sim.Vec2 hubSpawn,
        int inputDelayTicks, string version, JoinEnvelope.Identity? identity, bool askNow)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _hostTransportId = hostTransportId;
        _hubShape = hubShape;
        _hubSpawn = hubSpawn;
        _inputDelayTicks = inputDelayTicks;
        _version = version;
        _identity = identity;
        _transport.Received += OnReceived;
        _transport.Left += OnLeft;
        if (askNow) Announce();
    }

    /// <summary>Live once this machine's own player is on the roster the loop steps.</summary>
    public JoinState State =>
        Failure != null ? JoinState.Failed
        : Session == null ? JoinState.Listening
        : Seated() ? JoinState.Live : JoinState.Restored;

    /// <summary>Whether the host was in a run: this machine watches it until the host seats it.</summary>
    public bool JoinsARun => _envelope != null && _envelope.EffectiveTick == -1;

    /// <summary>The seat the host held for this machine's identity, or 0 for a new player.</summary>
    public int HeldSeat => _envelope?.ReturningSlot ?? 0;

    public Session? Session { get; private set; }
    public NetLoop? Net { get; private set; }
    public RunWire? Wire { get; private set; }
    public Sim.Simulation? Simulation { get; private set; }

    /// <summary>Why the join failed; null while it has not.</summary>
    public string? Failure { get; private set; }

    /// <summary>Whether asking again under a fresh transport id could succeed.</summary>
    public bool ReconnectWouldHelp { get; private set; }

    /// <summary>The host's refusal, when the join failed on one.</summary>
    public JoinAdmission? RefusedWith { get; private set; }

    /// <summary>The runner takes the wire over: its clock, and where the wire's refusals go.</summary>
    public void Adopt(Func<float> clock, Action<string> refused)
    {
        if (Wire == null) throw new InvalidOperationException("there is no wire to adopt before the world has come");
        _clock = clock;
        Wire.Refused += refused;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _transport.Received -= OnReceived;
        _transport.Left -= OnLeft;
        Wire?.Dispose();
    }

    private void Announce()
    {
        // The host counts its hearing lead from the latest announcement, so what was heard before it is not needed.
        _heard.Clear();
        _ownArrival = null;
        _announced = true;
        var frame = _identity is { } identity
            ? PartyVersion.ListeningFrame(_version, identity)
            : PartyVersion.ListeningFrame(_version);
        _transport.Send(frame, frame.Length);
    }

    private void OnLeft(int transportId)
    {
        if (transportId == _hostTransportId && Session == null && Failure == null)
            Fail("the host left before it sent the world", false);
    }

    private void OnReceived(int from, byte[] data, int length)
    {
        if (_disposed || Failure != null || data == null || length < 1) return;
        byte tag = data[0];
        if (tag == RunWire.TagJoinRefused)
        {
            if (from != _hostTransportId || length != RunWire.JoinRefusedBytes || Int(data, 1) != _transport.LocalId) return;
            var why = (JoinAdmission)Int(data, 5);
            RefusedWith = why;
            Fail($"the host refused this machine: {why}", why == JoinAdmission.Duplicate);
            return;
        }
        // Everything below belongs to the wait for the world; once it has come, the wire reads the party.
        if (Session != null) return;
        switch (tag)
        {
            case RunWire.TagHubOpen:
                if (from == _hostTransportId) Announce();
                return;
            case RunWire.TagCommand:
                if (_announced)
                {
                    var copy = new byte[length];
                    Array.Copy(data, copy, length);
                    _heard.Add((from, copy));
                }
                return;
            case RunWire.TagArrival:
                if (from == _hostTransportId && length == ArrivalBytes && Int(data, 5) == _transport.LocalId)
                {
                    var kind = (ArrivalKind)data[13];
                    var cls = (Sim.ClassId)data[14];
                    if (Enum.IsDefined(kind) && Enum.IsDefined(cls))
                        _ownArrival = new NetLoop.ArrivalRecord(Int(data, 1), Int(data, 9), kind, cls);
                }
                return;
            case RunWire.TagJoin:
                if (from != _hostTransportId || length < 5 || Int(data, 1) != _transport.LocalId) return;
                Restore(data, length);
                return;
            case RunWire.TagJoinChunk:
                if (from == _hostTransportId && length > JoinChunks.HeaderBytes && Int(data, 1) == _transport.LocalId)
                    TakeChunk(data, length);
                return;
        }
    }

    private void TakeChunk(byte[] data, int length)
    {
        int transfer = Int(data, 5), index = Int(data, 9), count = Int(data, 13), total = Int(data, 17);
        if (index == 0)
        {
            if (total < 1 || total > JoinChunks.MaxEnvelopeBytes || count < 1) return;
            _chunked = new byte[total];
            _chunkTransfer = transfer;
            _chunkNext = 0;
            _chunkAt = 0;
        }
        // Slices come in order on the reliable link; one out of place spoils the transfer, and the host's next
        // admission sends a fresh one.
        if (_chunked == null || transfer != _chunkTransfer || index != _chunkNext || total != _chunked.Length)
        {
            _chunked = null;
            return;
        }
        int slice = length - JoinChunks.HeaderBytes;
        if (slice > _chunked.Length - _chunkAt)
        {
            _chunked = null;
            return;
        }
        Array.Copy(data, JoinChunks.HeaderBytes, _chunked, _chunkAt, slice);
        _chunkAt += slice;
        _chunkNext++;
        if (_chunkNext < count) return;
        var envelope = _chunked;
        _chunked = null;
        if (_chunkAt != envelope.Length)
        {
            Fail($"the host's world came in {count} pieces that add up to {_chunkAt} of {envelope.Length} bytes", true);
            return;
        }
        Restore(envelope, envelope.Length);
    }

    private void Restore(byte[] data, int length)
    {
        if (!JoinEnvelope.TryRead(data, length, out var envelope) || envelope == null)
        {
            Fail("the host's join envelope could not be read", true);
            return;
        }
        bool run = envelope.EffectiveTick == -1;
        if (envelope.InputDelayTicks != _inputDelayTicks)
        {
            Fail($"the host plays with an input delay of {envelope.InputDelayTicks} ticks, this machine with " +
                 $"{_inputDelayTicks}", false);
            return;
        }
        if (!run && envelope.SeatOrigin != _hubSpawn)
        {
            Fail("the host's hub seats players elsewhere than this machine's hub; the two worlds would part", false);
            return;
        }
        if (!run && _ownArrival == null)
        {
            Fail("the host sent its hub without announcing this machine's arrival", true);
            return;
        }

        var simulation = new Sim.Simulation(_hubShape, 0);
        if (!WorldSnapshot.TryRead(simulation.World, data, envelope.WorldOffset, envelope.WorldBytes, out int consumed)
            || consumed != envelope.WorldBytes)
        {
            Fail("the host's world could not be restored", true);
            return;
        }

        var barrier = new TickBarrier(envelope.InputDelayTicks);
        Session session;
        NetLoop? net;
        string? refused;
        if (run)
        {
            // Seatless until the host has caught this machine up and announces its arrival.
            session = Session.Joining(Session.NoPlayer, envelope.Players, envelope.TransportIds);
            net = NetLoop.Observe(session, barrier, envelope.Tick, envelope.Drops, envelope.Arrivals, out refused);
        }
        else
        {
            var own = _ownArrival!.Value;
            session = Session.Joining(own.PlayerId, envelope.Players, envelope.TransportIds);
            net = NetLoop.Restore(session, barrier, envelope.Tick, envelope.Drops, envelope.Arrivals, out refused);
            // The host wrote the world before announcing this arrival, so it is filed here, as the host filed it.
            net?.ReceiveArrival(Session.HostPlayerId, own.PlayerId, _transport.LocalId, own.EffectiveTick,
                own.Kind, own.Class);
        }
        if (net == null)
        {
            Fail("the host's roster could not be restored: " + refused, true);
            return;
        }
        if (session.SessionIdOf(_transport.LocalId) != session.LocalPlayerId)
        {
            Fail("the host announced this machine's arrival under an id its roster cannot take", true);
            return;
        }

        _envelope = envelope;
        Simulation = simulation;
        Net = net;
        Wire = new RunWire(net, session, _transport, () => _clock?.Invoke() ?? 0f) { Version = _version };
        Session = session;
        // Commands for the ticks this world has still to step were sent before the world; stale ones are ignored.
        foreach (var (from, frame) in _heard) Wire.Replay(from, frame, frame.Length);
        _heard.Clear();
    }

    private bool Seated()
    {
        if (Session!.LocalPlayerId == Session.NoPlayer) return false;
        foreach (int player in Session.Players) if (player == Session.LocalPlayerId) return true;
        return false;
    }

    private void Fail(string why, bool reconnectWouldHelp)
    {
        Failure = why;
        ReconnectWouldHelp = reconnectWouldHelp;
        _heard.Clear();
        _chunked = null;
    }

    private static int Int(byte[] buffer, int at) =>
        buffer[at] | buffer[at + 1] << 8 | buffer[at + 2] << 16 | buffer[at + 3] << 24;
}
