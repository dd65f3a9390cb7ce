// Stands in for Unity Multiplayer Services: one process's membership of a session (see LocalSessions).
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    internal sealed class LocalSession : IHostSession
    {
        private readonly string _member;
        private readonly INetworkHandler _handler;
        private bool _left;

        internal LocalSession(string code, string member, bool isHost, INetworkHandler handler)
        {
            Code = code;
            IsHost = isHost;
            _member = member;
            _handler = handler;
        }

        public string Code { get; }
        public bool IsHost { get; }

        public async Task LeaveAsync()
        {
            if (_left) return;
            _left = true;
            // Leaving updates a local session file, where Unity's service updates sessions on its
            // servers.
            if (IsHost) LocalSessions.Close(Code);
            else LocalSessions.RemoveMember(Code, _member);
            if (_handler != null) await _handler.StopAsync();
        }
    }
}
