// Stands in for Unity Multiplayer Services: what a session is created or joined with.
namespace Unity.Services.Multiplayer
{
    public abstract class BaseSessionOptions
    {
        internal INetworkHandler NetworkHandler;
    }

    public sealed class SessionOptions : BaseSessionOptions
    {
        public int MaxPlayers { get; set; }

        internal bool RelayNetwork;
    }

    public sealed class JoinSessionOptions : BaseSessionOptions
    {
    }

    public static class SessionOptionsExtensions
    {
        /// <summary>Give the session a Relay network; its handler starts once the session exists.</summary>
        public static SessionOptions WithRelayNetwork(this SessionOptions options)
        {
            options.RelayNetwork = true;
            return options;
        }

        /// <summary>Run the session's network with this handler.</summary>
        public static T WithNetworkHandler<T>(this T options, INetworkHandler handler) where T : BaseSessionOptions
        {
            options.NetworkHandler = handler;
            return options;
        }
    }
}
