// Stands in for Unity Multiplayer Services: the network a session hands to its handler.
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;

namespace Unity.Services.Multiplayer
{
    /// <summary>Runs a session's network: started when the session is created or joined, stopped when it is left.</summary>
    public interface INetworkHandler
    {
        Task StartAsync(NetworkConfiguration configuration);
        Task StopAsync();
    }

    public sealed class NetworkConfiguration
    {
        public NetworkConfiguration(NetworkType type, NetworkRole role, RelayServerData relayServerData)
        {
            Type = type;
            Role = role;
            RelayServerData = relayServerData;
        }

        public NetworkType Type { get; }
        public NetworkRole Role { get; }

        /// <summary>The Relay allocation: on this machine it names the host's loopback endpoint.</summary>
        public RelayServerData RelayServerData { get; }
    }

    public enum NetworkType
    {
        Relay,
    }

    public enum NetworkRole
    {
        Client,
        Host,
    }
}
