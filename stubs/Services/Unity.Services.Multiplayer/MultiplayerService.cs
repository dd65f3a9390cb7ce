// Stands in for Unity Multiplayer Services: creating a session with a join code, and joining one by its code.
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    public interface IMultiplayerService
    {
        /// <summary>Create a session hosted by this process; its handler starts as the host.</summary>
        Task<IHostSession> CreateSessionAsync(SessionOptions options);

        /// <summary>
        /// Join the session with this code (trimmed, any case); its handler starts as a client.
        /// Throws <see cref="SessionException"/> with InvalidJoinCode, SessionNotFound, SessionFull
        /// or SessionDeleted.
        /// </summary>
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new LocalSessions();
    }
}
