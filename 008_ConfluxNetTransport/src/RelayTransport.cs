using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;

namespace Conflux.Net.Transport
{
    /// <summary>
    /// The party transport the game hosts and joins through: a backend's session and the
    /// byte wire inside it. Without a backend of its own it uses a Multiplayer SDK session
    /// with a Relay allocation, carried by <see cref="UtpWire"/>.
    /// </summary>
    public sealed class RelayTransport : IPartyTransport, IAuthorityDatagrams, IPeerRetirement
    {
        /// <summary>
        /// The launch argument naming the profile: its profile file, its saved keys and the
        /// account it signs in under.
        /// </summary>
        private const string ProfileFlag = "-conflux-profile";

        /// <summary>The longest a deliberate leave may wait for the session to let go.</summary>
        public static readonly TimeSpan LeaveTimeout = TimeSpan.FromSeconds(3);

        private readonly IPartyBackend _backend;
        private readonly IPartyWire _wire;
        private bool _disposed;

        private RelayTransport(IPartyBackend backend, IPartyWire wire)
        {
            _backend = backend;
            _wire = wire;
        }

        /// <summary>The signed-in player's id, or null while nobody is signed in.</summary>
        public static string SignedInPlayerId =>
            AuthenticationService.Instance.IsSignedIn ? AuthenticationService.Instance.PlayerId : null;

        /// <summary>The profile the launch arguments name, or null for the default one.</summary>
        public static string ProfileFrom(string[] args)
        {
            if (args == null) return null;
            // The flag is ignored when it is the last argument or its value is blank.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == ProfileFlag && !string.IsNullOrWhiteSpace(args[i + 1])) return args[i + 1].Trim();
            return null;
        }

        /// <summary>A player-readable reason for a failed connection step.</summary>
        public static string Describe(Exception error)
        {
            while (error is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                error = aggregate.InnerException;
            if (error == null) return "unknown error";
            return string.IsNullOrWhiteSpace(error.Message) ? error.GetType().Name : error.Message;
        }

        /// <summary>
        /// Sign in and host a party for up to <paramref name="players"/>.
        /// </summary>
        public static Task<PartyConnectResult> HostAsync(int players, IPartyBackend backend, string version) =>
            ConnectAsync(backend, version, PartyStage.Host, b => b.HostAsync(players));

        /// <summary>
        /// Sign in and join the party behind <paramref name="code"/>.
        /// </summary>
        public static Task<PartyConnectResult> JoinAsync(string code, IPartyBackend backend, string version) =>
            ConnectAsync(backend, version, PartyStage.Join, b => b.JoinAsync(code));

        private static async Task<PartyConnectResult> ConnectAsync(
            IPartyBackend backend, string version, PartyStage session, Func<IPartyBackend, Task<IPartyWire>> open)
        {
            backend ??= new SessionBackend();
            var stage = PartyStage.FirebaseSignIn;
            try
            {
                var versioned = backend as IVersionedBackend;
                if (versioned != null) versioned.Version = version;
                await backend.SignInAsync();

                stage = PartyStage.Version;
                if (versioned?.HostVersion != null && versioned.HostVersion != version)
                {
                    backend.Dispose();
                    return new PartyConnectResult(stage,
                        $"This device is signed in under version {versioned.HostVersion}, not {version}. Restart the game to play.");
                }

                stage = session;
                var wire = await open(backend);
                return new PartyConnectResult(new RelayTransport(backend, wire));
            }
            catch (Exception error)
            {
                // A wire that started and then failed to connect names the connection step.
                string connectFailure = backend.Wire?.ConnectFailure;
                backend.Dispose();
                return connectFailure != null
                    ? new PartyConnectResult(PartyStage.RelayConnect, connectFailure)
                    : new PartyConnectResult(stage, Describe(error));
            }
        }

        public int LocalId => _wire.LocalId;
        public bool IsHost => _wire.IsHost;
        public int MaxFrameBytes => _wire.MaxFrameBytes;

        /// <summary>The party's join code.</summary>
        public string JoinCode => _wire.JoinCode;

        public bool SendFailed => _wire.SendFailed;
        public string SendFailure => _wire.SendFailure;

        /// <summary>Whether the wire carries host-stamped authority datagrams.</summary>
        public bool SupportsAuthorityDatagrams => _wire is IAuthorityDatagrams;

        public event Action<int> Joined
        {
            add => _wire.Joined += value;
            remove => _wire.Joined -= value;
        }

        public event Action<int> Left
        {
            add => _wire.Left += value;
            remove => _wire.Left -= value;
        }

        public event Action<int, byte[], int> Received
        {
            add => _wire.Received += value;
            remove => _wire.Received -= value;
        }

        public event Action<int, byte[], int> AuthorityReceived
        {
            add { if (_wire is IAuthorityDatagrams lane) lane.AuthorityReceived += value; }
            remove { if (_wire is IAuthorityDatagrams lane) lane.AuthorityReceived -= value; }
        }

        public void Send(byte[] data, int length) => _wire.Send(data, length);

        public void Poll() => _wire.Poll();

        /// <summary>Push queued sends out without waiting for the next poll.</summary>
        public void FlushSends() => (_wire as UtpWire)?.FlushSends();

        /// <summary>Record the smoothed round trip of every link this device holds.</summary>
        public void CopyRoundTrips(List<LinkRoundTrip> into) => (_wire as UtpWire)?.CopyRoundTrips(into);

        public void EnableAuthorityDatagrams() => (_wire as IAuthorityDatagrams)?.EnableAuthorityDatagrams();

        public bool TrySendAuthority(int transportId, byte[] data, int length) =>
            _wire is IAuthorityDatagrams lane && lane.TrySendAuthority(transportId, data, length);

        public void Retire(int transportId) => (_wire as IPeerRetirement)?.Retire(transportId);

        /// <summary>
        /// Leave the session deliberately, waiting at most <paramref name="timeout"/>, then
        /// release everything.
        /// </summary>
        public async Task LeaveAsync(TimeSpan timeout)
        {
            if (_disposed) return;
            if (_backend is ILeavableBackend leavable)
            {
                try
                {
                    await Task.WhenAny(leavable.LeaveAsync(), Task.Delay(timeout));
                }
                catch (Exception error)
                {
                    UnityEngine.Debug.LogWarning("[RelayTransport] leaving the session failed: " + Describe(error));
                }
            }
            Dispose();
        }

        /// <summary>
        /// Drop the link without leaving the session, so the seat is still held when this
        /// player comes back with the same code.
        /// </summary>
        public void DisconnectForRecovery()
        {
            if (_disposed) return;
            _disposed = true;
            _wire.Dispose();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _backend.Dispose();
        }

        /// <summary>
        /// The default backend: the signed-in player's Multiplayer session with a Relay
        /// network, carried by a <see cref="UtpWire"/>.
        /// </summary>
        private sealed class SessionBackend : IPartyBackend, ILeavableBackend
        {
            private UtpWire _wire;
            private ISession _session;

            public IPartyWire Wire => _wire;

            public Task SignInAsync() => ServicesAuthentication.EnsureAsync();

            public async Task<IPartyWire> HostAsync(int maxPlayers)
            {
                _wire = new UtpWire(isHost: true);
                var options = new SessionOptions { MaxPlayers = maxPlayers }.WithRelayNetwork().WithNetworkHandler(_wire);
                _session = await MultiplayerService.Instance.CreateSessionAsync(options);
                _wire.AttachSession(_session);
                return _wire;
            }

            public async Task<IPartyWire> JoinAsync(string joinCode)
            {
                _wire = new UtpWire(isHost: false);
                var options = new JoinSessionOptions().WithNetworkHandler(_wire);
                _session = await MultiplayerService.Instance.JoinSessionByCodeAsync(joinCode, options);
                _wire.AttachSession(_session);
                return _wire;
            }

            public Task LeaveAsync() => _session?.LeaveAsync() ?? Task.CompletedTask;

            public void Dispose()
            {
                _wire?.Dispose();
                var session = _session;
                _session = null;
                session?.LeaveAsync();
            }
        }
    }
}
