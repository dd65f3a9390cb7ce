// Stands in for Unity Transport: the settings a driver is created with.
using Unity.Collections;
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    public struct NetworkSettings
    {
        internal bool HasRelay;
        internal RelayServerData Relay;

        public NetworkSettings(Allocator allocator)
        {
            HasRelay = false;
            Relay = default;
        }
    }

    public static class RelayNetworkSettingsExtensions
    {
        /// <summary>
        /// Route the driver through a Relay allocation. On this machine the allocation names the
        /// host's loopback endpoint: the host binds it, a client connects to it. There is no relay
        /// server to keep alive, so the keep-alive time has nothing to do.
        /// </summary>
        public static ref NetworkSettings WithRelayParameters(ref this NetworkSettings settings,
            ref RelayServerData serverData, int relayConnectionTimeMS = 9000)
        {
            settings.HasRelay = true;
            settings.Relay = serverData;
            return ref settings;
        }
    }
}
