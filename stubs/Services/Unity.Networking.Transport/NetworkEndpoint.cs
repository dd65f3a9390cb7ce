// Stands in for Unity Transport: an IPv4 address and port.
using System.Net;

namespace Unity.Networking.Transport
{
    public struct NetworkEndpoint
    {
        internal IPAddress Address;

        public ushort Port;

        /// <summary>Any local address, any port.</summary>
        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint { Address = IPAddress.Any };

        /// <summary>127.0.0.1, any port.</summary>
        public static NetworkEndpoint LoopbackIpv4 => new NetworkEndpoint { Address = IPAddress.Loopback };

        /// <summary>Whether this names an address at all; default does not.</summary>
        public bool IsValid => Address != null;

        public NetworkEndpoint WithPort(ushort port) => new NetworkEndpoint { Address = Address, Port = port };

        internal IPEndPoint ToIPEndPoint() => new IPEndPoint(Address ?? IPAddress.Any, Port);
    }
}
