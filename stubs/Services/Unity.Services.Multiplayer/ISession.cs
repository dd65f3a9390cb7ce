// Stands in for Unity Multiplayer Services: a session this player created or joined.
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    public interface ISession
    {
        string Id { get; }

        /// <summary>The short join code the host reads out.</summary>
        string Code { get; }

        bool IsHost { get; }

        /// <summary>Leave and stop the network handler; a host leaving closes the session.</summary>
        Task LeaveAsync();

        /// <summary>This session as its host sees it; only for the host.</summary>
        IHostSession AsHost();
    }

    public interface IHostSession : ISession
    {
        /// <summary>Close the session for everyone and stop the network handler.</summary>
        Task DeleteAsync();
    }
}
