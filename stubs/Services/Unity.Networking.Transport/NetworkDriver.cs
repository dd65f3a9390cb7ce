// Stands in for Unity Transport's NetworkDriver: connections over a real UDP socket (see UdpLink).
using System;
using Unity.Jobs;
using Unity.Networking.Transport.Analytics;
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// A handle to one UDP socket and its connections. Receiving, resending, heartbeats and
    /// timeouts happen in ScheduleUpdate; a packet leaves the socket at EndSend. The jobs run at
    /// once, so the handles returned are already complete.
    /// </summary>
    public struct NetworkDriver : IDisposable
    {
        private UdpLink _link;

        public bool IsCreated => _link != null && !_link.Disposed;

        public static NetworkDriver Create(NetworkSettings settings) => new NetworkDriver { _link = new UdpLink(settings) };

        /// <summary>0 when bound; with a host's Relay allocation the allocation's endpoint is bound.</summary>
        public int Bind(NetworkEndpoint endpoint) => _link.Bind(endpoint);

        public int Listen() => _link.Listen();

        /// <summary>The next connection that asked to connect, or default when none waits.</summary>
        public NetworkConnection Accept() => _link.Accept();

        public NetworkConnection Connect(NetworkEndpoint endpoint) => _link.Connect(endpoint);

        public int Disconnect(NetworkConnection connection) => _link.Disconnect(connection);

        public NetworkPipeline CreatePipeline(params Type[] stages) => _link.CreatePipeline(stages);

        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer,
            int requiredPayloadSize = 0) => _link.BeginSend(pipe, connection, out writer, requiredPayloadSize);

        /// <summary>The payload bytes sent, or a negative status.</summary>
        public int EndSend(DataStreamWriter writer) => _link.EndSend(writer);

        public void AbortSend(DataStreamWriter writer)
        {
            // Nothing was queued at BeginSend, so there is nothing to take back.
        }

        public NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader,
            out NetworkPipeline pipeline) => _link.PopEvent(out connection, out reader, out pipeline);

        public JobHandle ScheduleUpdate()
        {
            _link.Update();
            return default;
        }

        public JobHandle ScheduleFlushSend(JobHandle dependency = default)
        {
            // Packets already left at EndSend.
            dependency.Complete();
            return default;
        }

        public ConnectionStatistics GetConnectionStatistics(NetworkConnection connection) => _link.Statistics(connection);

        public RelayConnectionStatus GetRelayConnectionStatus() => _link.RelayStatus;

        public void Dispose() => _link?.Dispose();
    }
}
