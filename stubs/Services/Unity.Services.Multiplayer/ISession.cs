// Stands in for Unity Multiplayer Services: a session this player created or joined.
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    public interface ISession
    {
        /// <summary>The short join code the host reads out.</summary>
        string Code { get; }

        /// <summary>Leave and stop the network handler; a host leaving closes the session.</summary>
        Task LeaveAsync();
    }

    public interface IHostSession : ISession
    {
    }
}
