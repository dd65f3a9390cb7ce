// Stands in for Unity Transport: the UDP socket and the connection state behind a NetworkDriver.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Unity.Networking.Transport.Analytics;
using Unity.Networking.Transport.Error;
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Every datagram starts with a kind byte and the token the connecting side chose, which with
    /// the sender's address names the connection. Data packets then carry the pipeline number and
    /// a sequence number. A reliable pipeline keeps up to <see cref="ReliableWindow"/> packets
    /// unacknowledged per connection, resends them on a timer that follows the smoothed round
    /// trip, and delivers in sequence order.
    /// </summary>
    internal sealed class UdpLink : IDisposable
    {
        private const byte KindConnect = 1, KindAccept = 2, KindDisconnect = 3, KindUnreliable = 4,
            KindReliable = 5, KindAck = 6, KindPing = 7, KindPong = 8;

        private const int Mtu = 1400;
        private const int ControlHeader = 1 + 4;
        private const int DataHeader = ControlHeader + 1 + 4;
        private const int PayloadCapacity = Mtu - DataHeader;
        /// <summary>
        /// Fixed here at Unity's default of 32, whereas in Unity Transport the reliable window size
        /// is a setting of the pipeline.
        /// </summary>
        private const int ReliableWindow = 32;
        /// <summary>
        /// Fixed here, as is ConnectAttempts; Unity Transport reads them from its settings, with
        /// defaults of 1000 ms between connect attempts and 60 attempts, while the 500 ms heartbeat
        /// and 30000 ms disconnect timeout match its defaults.
        /// </summary>
        private const double ConnectIntervalMs = 500, HeartbeatMs = 500, DisconnectTimeoutMs = 30000;
        private const int ConnectAttempts = 40;
        private const double FirstResendMs = 200, MinResendMs = 50, MaxResendMs = 1000;

        private readonly NetworkSettings _settings;
        private readonly List<bool> _reliablePipelines = new List<bool> { false };
        private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        private readonly Queue<Peer> _accepted = new Queue<Peer>();
        private readonly Queue<Event> _events = new Queue<Event>();
        private readonly byte[] _receive = new byte[65536];
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private Socket _socket;
        private bool _listening;
        private int _nextId = 1;

        internal bool Disposed;

        internal UdpLink(NetworkSettings settings)
        {
            _settings = settings;
        }

        private double Now => _clock.Elapsed.TotalMilliseconds;

        internal RelayConnectionStatus RelayStatus
        {
            get
            {
                // Established as soon as a socket is bound and the allocation names an endpoint;
                // in Unity Transport the status turns Established only once the relay server has
                // confirmed the bind.
                if (!_settings.HasRelay || _socket == null) return RelayConnectionStatus.NotEstablished;
                var endpoint = _settings.Relay.Endpoint;
                return endpoint.IsValid && endpoint.Port != 0
                    ? RelayConnectionStatus.Established : RelayConnectionStatus.AllocationInvalid;
            }
        }

        internal int Bind(NetworkEndpoint endpoint)
        {
            if (_socket != null) return (int)StatusCode.NetworkStateMismatch;
            if (_settings.HasRelay && _settings.Relay.IsHost) endpoint = _settings.Relay.Endpoint;

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Blocking = false;
                socket.Bind(endpoint.ToIPEndPoint());
            }
            catch (SocketException)
            {
                socket.Dispose();
                return (int)StatusCode.NetworkSocketError;
            }
            _socket = socket;
            return 0;
        }

        internal int Listen()
        {
            if (_socket == null) return (int)StatusCode.NetworkStateMismatch;
            _listening = true;
            return 0;
        }

        internal NetworkConnection Accept()
        {
            while (_accepted.Count > 0)
            {
                var peer = _accepted.Dequeue();
                if (_peers.ContainsKey(peer.Id)) return new NetworkConnection { Id = peer.Id };
            }
            return default;
        }

        internal NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            if (_socket == null && Bind(NetworkEndpoint.AnyIpv4) != 0) return default;
            if (!endpoint.IsValid || endpoint.Port == 0) return default;

            var peer = new Peer
            {
                Id = _nextId++, Remote = endpoint.ToIPEndPoint(),
                Token = RandomNumberGenerator.GetInt32(1, int.MaxValue), Connecting = true,
                Attempts = 1, LastAttempt = Now, LastHeard = Now,
            };
            _peers.Add(peer.Id, peer);
            SendControl(peer, KindConnect);
            return new NetworkConnection { Id = peer.Id };
        }

        internal int Disconnect(NetworkConnection connection)
        {
            if (!_peers.TryGetValue(connection.Id, out var peer)) return (int)StatusCode.NetworkStateMismatch;
            SendControl(peer, KindDisconnect);
            _peers.Remove(peer.Id);
            return 0;
        }

        internal NetworkPipeline CreatePipeline(Type[] stages)
        {
            _reliablePipelines.Add(Array.IndexOf(stages, typeof(ReliableSequencedPipelineStage)) >= 0);
            return new NetworkPipeline { Id = (byte)(_reliablePipelines.Count - 1) };
        }

        internal int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer,
            int requiredPayloadSize)
        {
            writer = default;
            if (!_peers.TryGetValue(connection.Id, out var peer) || peer.Connecting
                || pipe.Id >= _reliablePipelines.Count) return (int)StatusCode.NetworkStateMismatch;
            if (requiredPayloadSize > PayloadCapacity) return (int)StatusCode.NetworkPacketOverflow;
            if (_reliablePipelines[pipe.Id] && peer.ChannelOf(pipe.Id).Unacked.Count >= ReliableWindow)
                return (int)StatusCode.NetworkSendQueueFull;

            writer = new DataStreamWriter(PayloadCapacity, connection, pipe);
            return 0;
        }

        internal int EndSend(DataStreamWriter writer)
        {
            if (writer.Buffer == null || writer.HasFailedWrites) return (int)StatusCode.NetworkStateMismatch;
            if (!_peers.TryGetValue(writer.Connection.Id, out var peer) || peer.Connecting)
                return (int)StatusCode.NetworkStateMismatch;

            byte pipe = writer.Pipeline.Id;
            bool reliable = _reliablePipelines[pipe];
            int sequence = 0;
            Channel channel = null;
            if (reliable)
            {
                channel = peer.ChannelOf(pipe);
                if (channel.Unacked.Count >= ReliableWindow) return (int)StatusCode.NetworkSendQueueFull;
                sequence = channel.NextSend++;
            }

            var packet = new byte[DataHeader + writer.Length];
            Header(packet, reliable ? KindReliable : KindUnreliable, peer.Token);
            packet[ControlHeader] = pipe;
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(ControlHeader + 1), sequence);
            Buffer.BlockCopy(writer.Buffer, 0, packet, DataHeader, writer.Length);

            if (reliable)
            {
                channel.Unacked.Add(sequence, new Outgoing { Packet = packet, SentAt = Now, Wait = peer.ResendMs });
            }
            // The datagram leaves the socket here, unlike Unity Transport, which queues the packet
            // until the next flush or update job sends it.
            Send(peer, packet);
            return writer.Length;
        }

        internal NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader,
            out NetworkPipeline pipeline)
        {
            if (_events.Count == 0)
            {
                connection = default;
                reader = default;
                pipeline = default;
                return NetworkEvent.Type.Empty;
            }

            var e = _events.Dequeue();
            connection = new NetworkConnection { Id = e.Peer };
            reader = new DataStreamReader(e.Payload);
            pipeline = new NetworkPipeline { Id = e.Pipeline };
            return e.Type;
        }

        internal ConnectionStatistics Statistics(NetworkConnection connection)
        {
            _peers.TryGetValue(connection.Id, out var peer);
            return new ConnectionStatistics { Latency = new LatencyStats { SmoothedCurrent = (float)(peer?.Srtt ?? 0) } };
        }

        /// <summary>Receive everything waiting, then run the connect, heartbeat, timeout and resend timers.</summary>
        internal void Update()
        {
            if (_socket == null) return;
            Receive();

            double now = Now;
            foreach (var peer in new List<Peer>(_peers.Values))
            {
                if (peer.Connecting)
                {
                    if (now - peer.LastAttempt < ConnectIntervalMs) continue;
                    if (peer.Attempts >= ConnectAttempts)
                    {
                        Drop(peer);
                        continue;
                    }
                    peer.Attempts++;
                    peer.LastAttempt = now;
                    SendControl(peer, KindConnect);
                    continue;
                }

                if (now - peer.LastHeard > DisconnectTimeoutMs)
                {
                    Drop(peer);
                    continue;
                }

                // A ping goes out every 500 ms whatever else arrived, and its echoed time gives a
                // round-trip sample; Unity Transport sends a heartbeat only after that long
                // without traffic to the peer.
                if (now - peer.LastPing >= HeartbeatMs)
                {
                    peer.LastPing = now;
                    var ping = new byte[ControlHeader + 8];
                    Header(ping, KindPing, peer.Token);
                    BinaryPrimitives.WriteDoubleLittleEndian(ping.AsSpan(ControlHeader), now);
                    Send(peer, ping);
                }

                foreach (var channel in peer.Channels.Values)
                {
                    foreach (var outgoing in channel.Unacked.Values)
                    {
                        if (now - outgoing.SentAt < outgoing.Wait) continue;
                        outgoing.SentAt = now;
                        outgoing.Resent = true;
                        outgoing.Wait = Math.Min(outgoing.Wait * 2, MaxResendMs);
                        Send(peer, outgoing.Packet);
                    }
                }
            }
        }

        private void Receive()
        {
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = _socket.ReceiveFrom(_receive, ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock)
                {
                    return;
                }
                catch (SocketException)
                {
                    // A port that refused an earlier datagram; the timers deal with that peer.
                    continue;
                }
                if (length >= ControlHeader) Handle((IPEndPoint)from, length);
            }
        }

        private void Handle(IPEndPoint from, int length)
        {
            byte kind = _receive[0];
            int token = BinaryPrimitives.ReadInt32LittleEndian(_receive.AsSpan(1));
            Peer peer = null;
            foreach (var candidate in _peers.Values)
            {
                if (candidate.Token == token && candidate.Remote.Equals(from)) { peer = candidate; break; }
            }

            if (kind == KindConnect)
            {
                if (!_listening) return;
                if (peer == null)
                {
                    peer = new Peer { Id = _nextId++, Remote = from, Token = token };
                    _peers.Add(peer.Id, peer);
                    _accepted.Enqueue(peer);
                }
                peer.LastHeard = Now;
                // Answered every time: a lost accept is resent when the connect is.
                SendControl(peer, KindAccept);
                return;
            }

            if (peer == null) return;
            peer.LastHeard = Now;

            switch (kind)
            {
                case KindAccept:
                    if (peer.Connecting) Establish(peer);
                    break;

                case KindDisconnect:
                    _peers.Remove(peer.Id);
                    _events.Enqueue(new Event { Type = NetworkEvent.Type.Disconnect, Peer = peer.Id });
                    break;

                case KindUnreliable:
                case KindReliable:
                    if (length < DataHeader) return;
                    // Data before the accept means the accept was lost on the way.
                    if (peer.Connecting) Establish(peer);
                    byte pipe = _receive[ControlHeader];
                    int sequence = BinaryPrimitives.ReadInt32LittleEndian(_receive.AsSpan(ControlHeader + 1));
                    byte[] payload = _receive.AsSpan(DataHeader, length - DataHeader).ToArray();
                    if (kind == KindUnreliable) Deliver(peer, pipe, payload);
                    else Reliable(peer, pipe, sequence, payload);
                    break;

                case KindAck:
                    if (length < DataHeader) return;
                    var channel = peer.ChannelOf(_receive[ControlHeader]);
                    int acked = BinaryPrimitives.ReadInt32LittleEndian(_receive.AsSpan(ControlHeader + 1));
                    // Karn's rule: a resent packet's acknowledgement says nothing about the round trip.
                    if (channel.Unacked.Remove(acked, out var outgoing) && !outgoing.Resent)
                        peer.Sample(Now - outgoing.SentAt);
                    break;

                case KindPing:
                    if (length < ControlHeader + 8) return;
                    var pong = new byte[ControlHeader + 8];
                    Header(pong, KindPong, peer.Token);
                    Buffer.BlockCopy(_receive, ControlHeader, pong, ControlHeader, 8);
                    Send(peer, pong);
                    break;

                case KindPong:
                    if (length < ControlHeader + 8) return;
                    peer.Sample(Now - BinaryPrimitives.ReadDoubleLittleEndian(_receive.AsSpan(ControlHeader)));
                    break;
            }
        }

        private void Reliable(Peer peer, byte pipe, int sequence, byte[] payload)
        {
            // Acknowledge every copy: the first acknowledgement may have been lost.
            var ack = new byte[DataHeader];
            Header(ack, KindAck, peer.Token);
            ack[ControlHeader] = pipe;
            BinaryPrimitives.WriteInt32LittleEndian(ack.AsSpan(ControlHeader + 1), sequence);
            Send(peer, ack);

            var channel = peer.ChannelOf(pipe);
            if (sequence < channel.NextDeliver) return;
            if (sequence > channel.NextDeliver)
            {
                channel.Held.TryAdd(sequence, payload);
                return;
            }

            Deliver(peer, pipe, payload);
            channel.NextDeliver++;
            while (channel.Held.Remove(channel.NextDeliver, out var next))
            {
                Deliver(peer, pipe, next);
                channel.NextDeliver++;
            }
        }

        private void Deliver(Peer peer, byte pipe, byte[] payload)
        {
            _events.Enqueue(new Event { Type = NetworkEvent.Type.Data, Peer = peer.Id, Pipeline = pipe, Payload = payload });
        }

        private void Establish(Peer peer)
        {
            peer.Connecting = false;
            _events.Enqueue(new Event { Type = NetworkEvent.Type.Connect, Peer = peer.Id });
        }

        private void Drop(Peer peer)
        {
            _peers.Remove(peer.Id);
            // Like the remote disconnect in Handle, this event has no payload, so its reader is
            // empty; in Unity Transport a Disconnect event's reader holds one byte giving the
            // reason, such as a timeout or too many connect attempts.
            _events.Enqueue(new Event { Type = NetworkEvent.Type.Disconnect, Peer = peer.Id });
        }

        private static void Header(byte[] packet, byte kind, int token)
        {
            packet[0] = kind;
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(1), token);
        }

        private void SendControl(Peer peer, byte kind)
        {
            var packet = new byte[ControlHeader];
            Header(packet, kind, peer.Token);
            Send(peer, packet);
        }

        private void Send(Peer peer, byte[] packet)
        {
            try
            {
                _socket.SendTo(packet, peer.Remote);
            }
            catch (SocketException)
            {
                // Counted as lost: a reliable packet is resent, the rest are datagrams.
            }
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            _socket?.Dispose();
            _socket = null;
            _peers.Clear();
            _accepted.Clear();
            _events.Clear();
        }

        private struct Event
        {
            public NetworkEvent.Type Type;
            public int Peer;
            public byte Pipeline;
            public byte[] Payload;
        }

        private sealed class Outgoing
        {
            public byte[] Packet;
            public double SentAt;
            public double Wait;
            public bool Resent;
        }

        private sealed class Channel
        {
            public int NextSend;
            public int NextDeliver;
            public readonly Dictionary<int, Outgoing> Unacked = new Dictionary<int, Outgoing>();
            public readonly Dictionary<int, byte[]> Held = new Dictionary<int, byte[]>();
        }

        private sealed class Peer
        {
            public int Id;
            public IPEndPoint Remote;
            public int Token;
            public bool Connecting;
            public int Attempts;
            public double LastAttempt, LastHeard, LastPing;
            public readonly Dictionary<byte, Channel> Channels = new Dictionary<byte, Channel>();

            /// <summary>Smoothed round trip and its variation in ms; zero before the first sample.</summary>
            public double Srtt, RttVar;
            private bool _sampled;

            public double ResendMs => _sampled ? Math.Clamp(Srtt + 4 * RttVar, MinResendMs, MaxResendMs) : FirstResendMs;

            public Channel ChannelOf(byte pipe)
            {
                if (!Channels.TryGetValue(pipe, out var channel)) Channels.Add(pipe, channel = new Channel());
                return channel;
            }

            /// <summary>RFC 6298's smoothing of round-trip samples.</summary>
            public void Sample(double ms)
            {
                if (ms < 0) return;
                if (!_sampled)
                {
                    Srtt = ms;
                    RttVar = ms / 2;
                    _sampled = true;
                    return;
                }
                RttVar = 0.75 * RttVar + 0.25 * Math.Abs(Srtt - ms);
                Srtt = 0.875 * Srtt + 0.125 * ms;
            }
        }
    }
}
