// Stands in for Unity Transport's Relay support: the allocation a driver binds through.
namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        /// <summary>Where the allocation's traffic goes: on this machine, the host's loopback endpoint.</summary>
        public NetworkEndpoint Endpoint;

        /// <summary>Whether this is the host's own allocation, which it binds, rather than a joiner's.</summary>
        internal bool IsHost;

        public RelayServerData(NetworkEndpoint endpoint, bool isHost)
        {
            Endpoint = endpoint;
            IsHost = isHost;
        }
    }

    public enum RelayConnectionStatus
    {
        /// <summary>Not bound to the allocation yet, or the driver has no Relay settings.</summary>
        NotEstablished,
        Established,
        /// <summary>The allocation names no endpoint.</summary>
        AllocationInvalid,
    }
}
