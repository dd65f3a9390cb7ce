using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Analytics;
using Unity.Networking.Transport.Error;
using Unity.Networking.Transport.Relay;
using Unity.Services.Multiplayer;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UtpDriver = global::Unity.Networking.Transport.NetworkDriver;

namespace Conflux.Net.Transport
{
    /// <summary>
    /// The byte wire over a Multiplayer SDK session's Relay allocation, driven by a Unity
    /// Transport driver.
    ///
    /// The host assigns every client its id, announces joins and leaves, and relays each
    /// client's frames to the other clients. Party frames travel on a reliable, sequenced
    /// pipeline; host-stamped authority datagrams travel on the default pipeline.
    /// </summary>
    internal sealed class UtpWire : INetworkHandler, IPartyWire, IPeerRetirement, IAuthorityDatagrams
    {
        /// <summary>
        /// Every reliable frame is one tag byte, a four-byte int argument, then any payload. For
        /// Assign the argument is the receiver's new id, for Joined and Left it is the member's id,
        /// and for Data it is the id of the player who sent the frame. Tag values must stay
        /// distinct.
        /// </summary>
        private const byte TagAssign = 1, TagJoined = 2, TagLeft = 3, TagData = 16,
            TagAuthority = 17;
        private bool _authorityEnabled;

        /// <summary>
        /// The transport id of the host.
        /// </summary>
        internal const int HostId = 0;
        private const int ConnectTimeoutMs = 20000;
        private const int PumpIntervalMs = 15;

        /// <summary>
        /// The most bytes a party frame may carry in either direction.
        /// </summary>
        private const int MaxPayloadBytes = 1024;

        /// <summary>
        /// The most frames that may wait for one peer whose pipeline will not take them.
        /// Past that, further frames for the peer are dropped and the failure is recorded.
        /// </summary>
        private const int MaxOutboxFrames = 256;

        private readonly bool _isHost;

        /// <summary>
        /// The Unity Transport driver carrying the session's traffic.
        /// </summary>
        private UtpDriver _driver;
        private NetworkPipeline _reliable;

        private readonly List<Link> _peers = new List<Link>();
        private readonly List<int> _knownMembers = new List<int>();
        private Link _hostLink;
        private readonly Queue<Pending> _pending = new Queue<Pending>();

        private int _localId = -1;
        private int _nextPeerId = 1;

        private ISession _session;
        private bool _assigned;
        private bool _lostHost;

        private bool _disposed;

        /// <summary>
        /// The session's join code, or null while no session is attached.
        /// </summary>
        public string JoinCode => _session?.Code;

        /// <summary>
        /// Why starting the wire failed; null while it has not.
        /// </summary>
        public string ConnectFailure { get; private set; }

        /// <summary>
        /// Whether a frame has been dropped because it could not be sent.
        /// </summary>
        public bool SendFailed { get; private set; }

        /// <summary>The reason recorded when <see cref="SendFailed"/> was set; otherwise null.</summary>
        public string SendFailure { get; private set; }

        internal UtpWire(bool isHost)
        {
            _isHost = isHost;
            if (isHost)
            {
                // The host is id 0 from construction. A client stays at -1 until the Assign frame
                // arrives, and Send drops frames until then.
                _localId = 0;
            }
        }

        public int LocalId => _localId;
        public bool IsHost => _isHost;

        public event Action<int> Joined;
        public event Action<int> Left;
        public event Action<int, byte[], int> Received;

        internal void AttachSession(ISession session)
        {
            _session = session;
        }

        public int MaxFrameBytes => MaxPayloadBytes;

        /// <summary>
        /// Send one datagram to every connected peer (host) or to the host (client).
        /// </summary>
        public void Send(byte[] data, int length)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            if (length < 0 || length > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), length,
                    $"buffer holds {data.Length} bytes");
            }

            if (length > MaxPayloadBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(length), length,
                    $"a party frame carries at most {MaxPayloadBytes} bytes");
            }

            // Before StartAsync or after Teardown, the driver is default and sending is a silent
            // no-op.
            if (!_driver.IsCreated) return;

            // No id assigned by the host yet.
            if (_localId < 0) return;

            if (_isHost)
            {
                for (int i = 0; i < _peers.Count; i++)
                {
                    SendFrame(_peers[i], TagData, _localId, data, length);
                }
            }
            else
            {
                SendFrame(_hostLink, TagData, _localId, data, length);
            }
        }

        /// <summary>
        /// Pump the driver, accept connections, and deliver everything received since
        /// the last poll.
        /// </summary>
        public void Poll()
        {
            PumpOnce();

            // Deliver only after the pump.
            while (_pending.Count > 0)
            {
                var p = _pending.Dequeue();

                switch (p.Kind)
                {
                    case PendingKind.Joined: Joined?.Invoke(p.Id); break;
                    case PendingKind.Left: Left?.Invoke(p.Id); break;
                    case PendingKind.Data: Received?.Invoke(p.Id, p.Payload, p.Length); break;
                }
            }
        }

        /// <summary>
        /// Record the smoothed round trip of every link this device holds.
        /// </summary>
        internal void CopyRoundTrips(List<LinkRoundTrip> into)
        {
            if (_disposed || !_driver.IsCreated) return;

            if (_isHost)
            {
                for (int i = 0; i < _peers.Count; i++)
                    AddRoundTrip(_peers[i], into);
            }
            else if (_hostLink != null)
            {
                AddRoundTrip(_hostLink, into);
            }
        }

        private void AddRoundTrip(Link link, List<LinkRoundTrip> into)
        {
            if (!link.Conn.IsCreated) return;

            ConnectionStatistics stats = _driver.GetConnectionStatistics(link.Conn);
            // Latency is reported by the driver and rounded to the nearest whole number. For
            // example, 37.6 becomes 38.
            into.Add(new LinkRoundTrip(link.Id, (int)Math.Round((double)stats.Latency.SmoothedCurrent)));
        }

        /// <summary>
        /// Pump until <paramref name="done"/> holds, <paramref name="failed"/> reports a
        /// cause, or the connect timeout passes.
        /// </summary>
        private async Task PumpUntilAsync(Func<bool> done, Func<string> failed, string what)
        {
            var clock = Stopwatch.StartNew();

            while (true)
            {
                // The pump runs before the checks, so the first look at done() already sees the
                // events from this pass.
                PumpOnce();

                if (done()) return;

                string cause = failed();
                if (cause != null) throw new InvalidOperationException(cause);

                // The timeout is checked only between pumps. A pass can run slightly past 20000 ms
                // before it gives up.
                if (clock.ElapsedMilliseconds > ConnectTimeoutMs)
                {
                    throw new TimeoutException(
                        $"gave up {what} after {ConnectTimeoutMs} ms");
                }

                await Task.Delay(PumpIntervalMs);
            }
        }

        private void PumpOnce()
        {
            if (!_driver.IsCreated) return;

            // The update runs before the outboxes are flushed, so acknowledgements received in
            // this pass free the reliable window for queued frames.
            _driver.ScheduleUpdate().Complete();
            if (_isHost)
            {
                foreach (var peer in _peers)
                {
                    Flush(peer);
                }
            }
            else
            {
                Flush(_hostLink);
            }

            if (_isHost)
            {
                NetworkConnection incoming;
                // Accept runs before PopEvent, so a newcomer's Link exists before any of its data
                // events are handled.
                while ((incoming = _driver.Accept()).IsCreated)
                {
                    AcceptPeer(incoming);
                }
            }

            NetworkEvent.Type type;
            while ((type = _driver.PopEvent(out var conn, out var reader, out var pipeline)) != NetworkEvent.Type.Empty)
            {
                switch (type)
                {
                    case NetworkEvent.Type.Data:
                        // The pipeline decides the kind of frame. Frames on the reliable pipeline
                        // are party frames, and frames on the default pipeline are authority
                        // datagrams. Frames on any other pipeline are ignored.
                        if (!pipeline.Equals(_reliable))
                        {
                            if (pipeline.Equals(default(NetworkPipeline)))
                            {
                                HandleAuthority(conn, ref reader);
                            }
                            break;
                        }
                        HandleData(conn, ref reader);
                        break;
                    case NetworkEvent.Type.Disconnect:
                        HandleDisconnect(conn);
                        break;
                }
            }
        }

        /// <summary>
        /// Push queued sends through the driver without waiting for the next pump.
        /// </summary>
        internal void FlushSends()
        {
            if (_driver.IsCreated)
            {
                _driver.ScheduleFlushSend(default).Complete();
            }
        }

        private void AcceptPeer(NetworkConnection conn)
        {
            // Ids start at 1 because 0 is the host. The counter only grows, so an id is never
            // handed out twice in one wire's life.
            int id = _nextPeerId++;
            var link = new Link { Id = id, Conn = conn };
            _peers.Add(link);

            // Assignment first, so the client learns its id before anything else.
            SendFrame(link, TagAssign, id, null, 0);

            // Introduce the host and every existing client to the newcomer, and the
            // newcomer to every existing client.
            SendFrame(link, TagJoined, 0, null, 0);
            // The loop also meets the newcomer, which was already added, so it skips its own id.
            // Each existing client gets Joined for the newcomer, and the newcomer gets Joined for
            // each of them.
            for (int i = 0; i < _peers.Count; i++)
            {
                if (_peers[i].Id == id) continue;
                SendFrame(link, TagJoined, _peers[i].Id, null, 0);
                SendFrame(_peers[i], TagJoined, id, null, 0);
            }

            // The host raises Joined for itself. Clients learn of the newcomer only through the
            // TagJoined frames.
            _pending.Enqueue(new Pending { Kind = PendingKind.Joined, Id = id });
        }

        private void HandleData(NetworkConnection conn, ref DataStreamReader reader)
        {
            byte tag = reader.ReadByte();
            int arg = reader.ReadInt();
            if (reader.HasFailedReads) return;

            if (_isHost)
            {
                // The host accepts only Data from clients. A client cannot assign ids or announce
                // members.
                if (tag != TagData) return;

                int id = IdOf(conn);
                // Frames from a connection that is no longer in _peers are dropped, for example
                // after Retire.
                if (id < 0) return;

                byte[] payload = ReadRest(ref reader);
                if (payload == null) return;

                _pending.Enqueue(new Pending
                {
                    Kind = PendingKind.Data, Id = id, Payload = payload, Length = payload.Length,
                });

                // Relay to every other client, not back to the sender.
                for (int i = 0; i < _peers.Count; i++)
                {
                    if (_peers[i].Id != id)
                    {
                        // Relayed frames carry the id of the player who sent them, not the host's
                        // id. Receivers can then tell who sent each frame.
                        SendFrame(_peers[i], TagData, id, payload, payload.Length);
                    }
                }
            }
            else
            {
                switch (tag)
                {
                    case TagAssign:
                        _localId = arg;
                        _assigned = true;
                        break;

                    case TagJoined:
                        // A client receives its own Joined and skips it, so it never reports
                        // itself as a peer.
                        if (arg == _localId) break;
                        // The Contains check keeps _knownMembers free of duplicates. Every Joined
                        // is still raised.
                        if (!_knownMembers.Contains(arg)) _knownMembers.Add(arg);
                        _pending.Enqueue(new Pending { Kind = PendingKind.Joined, Id = arg });
                        break;

                    case TagLeft:
                        _knownMembers.Remove(arg);
                        _pending.Enqueue(new Pending { Kind = PendingKind.Left, Id = arg });
                        break;

                    case TagData:
                        // A Data frame stamped with this client's own id is not delivered back to
                        // it.
                        if (arg == _localId) break;

                        byte[] payload = ReadRest(ref reader);
                        if (payload != null)
                        {
                            _pending.Enqueue(new Pending
                            {
                                Kind = PendingKind.Data, Id = arg, Payload = payload, Length = payload.Length,
                            });
                        }
                        break;
                }
            }
        }

        private void HandleDisconnect(NetworkConnection conn)
        {
            if (_isHost)
            {
                for (int i = 0; i < _peers.Count; i++)
                {
                    if (!_peers[i].Conn.Equals(conn)) continue;

                    ForgetPeer(i);
                    break;
                }
            }
            else
            {
                _lostHost = true;
                _hostLink = null;

                // When the host is lost, Left is raised for the host first, then for every member
                // this client knew about.
                _pending.Enqueue(new Pending { Kind = PendingKind.Left, Id = HostId });

                // Losing the host loses every other member with it.
                for (int i = 0; i < _knownMembers.Count; i++)
                {
                    if (_knownMembers[i] == HostId) continue;
                    _pending.Enqueue(new Pending { Kind = PendingKind.Left, Id = _knownMembers[i] });
                }
                _knownMembers.Clear();
            }
        }

        private void ForgetPeer(int index)
        {
            int id = _peers[index].Id;
            _peers.RemoveAt(index);

            _pending.Enqueue(new Pending { Kind = PendingKind.Left, Id = id });

            // Left goes only to the remaining peers, because the removed peer was taken out of
            // _peers above.
            for (int i = 0; i < _peers.Count; i++)
            {
                SendFrame(_peers[i], TagLeft, id, null, 0);
            }
        }

        /// <summary>
        /// Host only, and no effect on a client: forget one peer, announce its departure
        /// to the others, and disconnect it.
        /// </summary>
        public void Retire(int transportId)
        {
            if (!_isHost || !_driver.IsCreated) return;

            for (int i = 0; i < _peers.Count; i++)
            {
                if (_peers[i].Id != transportId) continue;

                var conn = _peers[i].Conn;

                // The peer is forgotten before the disconnect, so its Left is announced on the
                // peers' links even though its own connection is closing.
                ForgetPeer(i);

                if (conn.IsCreated)
                {
                    _driver.Disconnect(conn);
                }
                break;
            }
        }

        /// <summary>
        /// A host wire over a driver and reliable pipeline that already exist.
        /// </summary>
        internal static UtpWire HostOverDriver(UtpDriver driver, NetworkPipeline reliable)
        {
            // A wire built this way skips StartAsync. Its authority datagrams stay off until
            // EnableAuthorityDatagrams is called.
            return new UtpWire(isHost: true) { _driver = driver, _reliable = reliable };
        }

        internal int PeerCount => _peers.Count;

        /// <summary>
        /// Bind the driver to the Relay allocation; a host then listens, a client connects
        /// and waits until the host has assigned it an id.
        /// </summary>
        public async Task StartAsync(NetworkConfiguration configuration)
        {
            try
            {
                if (configuration == null) throw new InvalidOperationException("the SDK supplied no network configuration");
                if (configuration.Type != NetworkType.Relay)
                {
                    throw new InvalidOperationException(
                        $"expected a Relay network but the session was configured for {configuration.Type}");
                }
                // The role the session gives must match the role this wire was built with. A
                // mismatch fails before a driver is created.
                bool sdkSaysHost = configuration.Role == NetworkRole.Host;
                if (sdkSaysHost != _isHost)
                {
                    throw new InvalidOperationException(
                        $"the session assigned the role {configuration.Role} but this wire was built as " +
                        (_isHost ? "host" : "client"));
                }

                var relayData = configuration.RelayServerData;

                var settings = new NetworkSettings(Allocator.Temp);
                settings.WithRelayParameters(ref relayData, 3000);

                _driver = UtpDriver.Create(settings);

                // Party frames need reliable, ordered delivery.
                _reliable = _driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));

                // Bind returns a nonzero status on failure.
                if (_driver.Bind(NetworkEndpoint.AnyIpv4) != 0)
                {
                    throw new InvalidOperationException("the UTP driver could not bind a local socket");
                }

                // Wait for the Relay binding; a rejected allocation fails here rather than
                // after the whole timeout.
                await PumpUntilAsync(
                    () => _driver.GetRelayConnectionStatus() == RelayConnectionStatus.Established,
                    () => _driver.GetRelayConnectionStatus() == RelayConnectionStatus.AllocationInvalid
                        ? "the Relay allocation was rejected" : null,
                    "binding to the Relay allocation");

                if (_isHost)
                {
                    if (_driver.Listen() != 0)
                    {
                        throw new InvalidOperationException("the UTP driver could not listen on the Relay allocation");
                    }
                }
                else
                {
                    var conn = _driver.Connect(relayData.Endpoint);
                    if (!conn.IsCreated)
                    {
                        throw new InvalidOperationException("the UTP driver refused to open a connection to the host");
                    }

                    _hostLink = new Link { Id = HostId, Conn = conn };

                    await PumpUntilAsync(
                        () => _assigned,
                        () => _lostHost ? "the host closed the connection during the handshake" : null,
                        "connecting to the host through Relay");
                }
            }
            catch (Exception ex)
            {
                ConnectFailure = RelayTransport.Describe(ex);
                Teardown();
                // The catch records the reason and tears the wire down before rethrowing.
                // Afterwards the driver is default and the wire does nothing.
                throw;
            }
        }

        /// <summary>
        /// Disconnect every link and release the driver.
        /// </summary>
        public Task StopAsync()
        {
            Teardown();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Tear down once. Idempotent.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            Teardown();
        }

        private void Teardown()
        {
            // Disconnect every link and flush, so the peers hear about the departure
            // before the driver is released.
            if (_driver.IsCreated)
            {
                try
                {
                    if (_isHost)
                    {
                        for (int i = 0; i < _peers.Count; i++)
                        {
                            if (_peers[i].Conn.IsCreated) _driver.Disconnect(_peers[i].Conn);
                        }
                    }
                    else if (_hostLink != null && _hostLink.Conn.IsCreated)
                    {
                        _driver.Disconnect(_hostLink.Conn);
                    }

                    // The update and the flush both run before Dispose, so the disconnect messages
                    // queued above actually leave.
                    _driver.ScheduleUpdate().Complete();
                    _driver.ScheduleFlushSend(default).Complete();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[RelayTransport] could not send a graceful disconnect: " + ex.Message);
                }
            }

            _peers.Clear();
            _knownMembers.Clear();
            _pending.Clear();
            _hostLink = null;

            if (_driver.IsCreated)
            {
                _driver.Dispose();
            }
            // Resetting to default makes IsCreated false. Later Poll, Send and Teardown calls then
            // return early, which lets Teardown run more than once.
            _driver = default;
        }

        private byte[] ReadRest(ref DataStreamReader reader)
        {
            int remaining = reader.Length - reader.GetBytesRead();
            // Frames whose remaining bytes exceed MaxPayloadBytes are discarded whole.
            if (remaining < 0 || remaining > MaxPayloadBytes) return null;

            var copy = new byte[remaining];
            for (int i = 0; i < remaining; i++)
            {
                copy[i] = reader.ReadByte();
            }

            return reader.HasFailedReads ? null : copy;
        }

        private int IdOf(NetworkConnection conn)
        {
            for (int i = 0; i < _peers.Count; i++)
            {
                if (_peers[i].Conn.Equals(conn)) return _peers[i].Id;
            }
            return -1;
        }

        /// <summary>
        /// Send one frame to one peer, keeping this peer's frames in order: a frame never
        /// overtakes one already waiting in the peer's outbox.
        /// </summary>
        private void SendFrame(Link link, byte tag, int arg, byte[] payload, int length)
        {
            if (link == null || !_driver.IsCreated || !link.Conn.IsCreated) return;

            // When frames are already waiting, the new frame joins the back of the queue, so it
            // never overtakes one already waiting.
            if (link.Outbox.Count > 0)
            {
                Enqueue(link, tag, arg, payload, length);
                Flush(link);
                return;
            }

            // Only Retry is queued. A TooBig frame is dropped here and has already been recorded.
            if (TryWrite(link.Conn, tag, arg, payload, length) == WriteOutcome.Retry)
            {
                Enqueue(link, tag, arg, payload, length);
            }
        }

        private void Enqueue(Link link, byte tag, int arg, byte[] payload, int length)
        {
            if (link.Outbox.Count >= MaxOutboxFrames)
            {
                RecordSendFailure(
                    $"peer {link.Id} has not acknowledged anything for {MaxOutboxFrames} frames; " +
                    "commands are being dropped and the party can no longer be kept in step");
                return;
            }

            // Copy: the caller's buffer may be reused before the frame is sent.
            byte[] copy = null;
            // Frames without a payload, such as Assign, Joined and Left, keep a null payload.
            if (length > 0)
            {
                copy = new byte[length];
                Array.Copy(payload, copy, length);
            }

            link.Outbox.Enqueue(new Frame { Tag = tag, Arg = arg, Payload = copy, Length = length });
        }

        private void Flush(Link link)
        {
            if (link == null || !_driver.IsCreated || !link.Conn.IsCreated) return;

            while (link.Outbox.Count > 0)
            {
                var frame = link.Outbox.Peek();

                // A frame that would not fit this moment stays queued and retries later.
                if (TryWrite(link.Conn, frame.Tag, frame.Arg, frame.Payload, frame.Length)
                    == WriteOutcome.Retry) return;

                link.Outbox.Dequeue();
            }
        }

        /// <summary>
        /// Write one frame to a peer, or dispose of it.
        ///
        /// A frame too large for the reliable pipeline is dropped and recorded rather
        /// than queued, since retrying it would block the link for good.
        /// </summary>
        private WriteOutcome TryWrite(NetworkConnection conn, byte tag, int arg, byte[] payload, int length)
        {
            // The size is the tag byte, the int argument and the payload. For example, a 1024-byte
            // payload needs 1 + 4 + 1024 = 1029 bytes.
            int size = 1 + sizeof(int) + length;

            switch (_driver.BeginSend(_reliable, conn, out var writer, size))
            {
                case (int)StatusCode.NetworkPacketOverflow:
                    RecordSendFailure(
                        $"a {size}-byte frame exceeds this connection's reliable payload capacity " +
                        "and was dropped; retrying it would block the link for good");
                    return WriteOutcome.TooBig;

                case 0:
                    writer.WriteByte(tag);
                    writer.WriteInt(arg);
                    for (int i = 0; i < length; i++)
                    {
                        writer.WriteByte(payload[i]);
                    }

                    if (writer.HasFailedWrites)
                    {
                        _driver.AbortSend(writer);
                        RecordSendFailure(
                            $"a {size}-byte frame overran its own writer -- the frame layout and its size " +
                            "calculation have drifted apart");
                        return WriteOutcome.TooBig;
                    }

                    // A negative EndSend is treated as transient, so the frame is kept for a later
                    // flush.
                    return _driver.EndSend(writer) >= 0 ? WriteOutcome.Sent : WriteOutcome.Retry;

                default:
                    // Any other refusal is treated as transient.
                    return WriteOutcome.Retry;
            }
        }

        /// <summary>
        /// Record the first reason a frame was dropped.
        /// </summary>
        private void RecordSendFailure(string reason)
        {
            // Only the first reason is kept. Later drops set nothing and log nothing.
            if (SendFailed) return;

            SendFailed = true;
            SendFailure = reason;
            Debug.LogError("[RelayTransport] " + reason);
        }

        /// <summary>
        /// One queued frame: tag, argument and payload.
        /// </summary>
        private struct Frame
        {
            public byte Tag;
            public int Arg;
            public byte[] Payload;
            public int Length;
        }

        private enum WriteOutcome
        {
            Sent,
            Retry,
            TooBig
        }

        /// <summary>
        /// One peer's connection and its transport id.
        /// </summary>
        private sealed class Link
        {
            public int Id;
            public NetworkConnection Conn;

            /// <summary>
            /// Frames waiting on this peer's pipeline, oldest first.
            /// </summary>
            public readonly Queue<Frame> Outbox = new Queue<Frame>();
        }

        private struct Pending
        {
            public PendingKind Kind;
            public int Id;
            public byte[] Payload;
            public int Length;
        }

        private enum PendingKind
        {
            Joined,
            Left,
            Data,
        }

        /// <summary>
        /// Send an authority-stamped datagram to one transport id on the default
        /// pipeline. Returns false when it could not be sent; nothing is queued.
        /// </summary>
        public bool TrySendAuthority(int transportId, byte[] data, int length)
        {
            // Authority datagrams are unreliable. On any refusal the datagram is dropped and false
            // is returned to the caller.
            if (!_authorityEnabled || _disposed || !_driver.IsCreated
                || data == null || length < 1 || length > data.Length
                || length > MaxPayloadBytes) return false;

            Link link = null;
            if (_isHost)
            {
                for (int i = 0; i < _peers.Count; i++)
                {
                    if (_peers[i].Id == transportId)
                    {
                        link = _peers[i];
                        break;
                    }
                }
            }
            else if (transportId == HostId)
            {
                link = _hostLink;
            }

            if (link == null || !link.Conn.IsCreated) return false;

            // Tag, sender id, then the datagram.
            switch (_driver.BeginSend(default(NetworkPipeline), link.Conn, out var writer, length + 1 + sizeof(int)))
            {
                case 0:
                    writer.WriteByte(TagAuthority);
                    writer.WriteInt(_localId);
                    for (int i = 0; i < length; i++)
                    {
                        writer.WriteByte(data[i]);
                    }

                    if (writer.HasFailedWrites)
                    {
                        _driver.AbortSend(writer);
                        return false;
                    }

                    return _driver.EndSend(writer) >= 0;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Surface an authority-stamped datagram from a connection this wire knows;
        /// anything else is dropped silently.
        /// </summary>
        private void HandleAuthority(NetworkConnection conn, ref DataStreamReader reader)
        {
            // A datagram is accepted only if it holds between 6 and 1029 bytes. It needs at least
            // one payload byte, matching the length of at least 1 that TrySendAuthority requires.
            if (!_authorityEnabled || reader.Length < 1 + sizeof(int) + 1
                || reader.Length > 1 + sizeof(int) + MaxPayloadBytes) return;

            // This is the payload length: the total minus the tag and the int. For example, 105
            // bytes carry 100 payload bytes.
            int length = reader.Length - sizeof(byte) - sizeof(int);

            if (reader.ReadByte() != TagAuthority) return;

            // The stamped sender id is not used: the connection identifies the sender.
            reader.ReadInt();

            int transportId = -1;
            if (_isHost)
            {
                for (int i = 0; i < _peers.Count; i++)
                {
                    if (_peers[i].Conn.Equals(conn)) { transportId = _peers[i].Id; break; }
                }
            }
            else if (_hostLink != null && _hostLink.Conn.Equals(conn))
            {
                transportId = HostId;
            }

            if (transportId < 0) return;

            for (int i = 0; i < length; i++)
            {
                // The buffer is shared across calls. Handlers must copy out whatever they keep
                // before returning.
                _authorityReadBuffer[i] = reader.ReadByte();
            }

            AuthorityReceived?.Invoke(transportId, _authorityReadBuffer, length);
        }

        private readonly byte[] _authorityReadBuffer = new byte[MaxPayloadBytes];

        public event Action<int, byte[], int> AuthorityReceived;

        /// <summary>
        /// Start sending and receiving authority-stamped datagrams.
        /// </summary>
        public void EnableAuthorityDatagrams()
        {
            _authorityEnabled = true;
        }
    }
}
