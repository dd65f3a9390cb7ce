using System;
using System.Threading.Tasks;

namespace Conflux.Net.Transport
{
    /// <summary>
    /// Produces the session a party runs on, and the byte wire inside it.
    /// </summary>
    public interface IPartyBackend : IDisposable
    {
        /// <summary>The wire of the current session.</summary>
        IPartyWire Wire { get; }

        /// <summary>Sign in where the backend has an account layer.</summary>
        Task SignInAsync();

        /// <summary>
        /// Host a party; the returned wire is ready once this task completes.
        /// </summary>
        Task<IPartyWire> HostAsync(int maxPlayers);

        /// <summary>Join a party with a code the host shares.</summary>
        Task<IPartyWire> JoinAsync(string joinCode);
    }

    /// <summary>
    /// The byte wire between players.
    /// </summary>
    public interface IPartyWire : IPartyTransport, IDisposable
    {
        /// <summary>The session's join code, where there is one.</summary>
        string JoinCode { get; }

        /// <summary>Why connecting failed, or null while it has not.</summary>
        string ConnectFailure { get; }

        /// <summary>Whether sending has failed.</summary>
        bool SendFailed { get; }

        /// <summary>Why sending failed, or null while it has not.</summary>
        string SendFailure { get; }
    }

    /// <summary>
    /// A backend that signs in under a version.
    /// </summary>
    public interface IVersionedBackend
    {
        /// <summary>
        /// The version this device links under.
        /// </summary>
        string Version { get; set; }

        /// <summary>
        /// The version this device is signed in under, or null while there is none.
        /// </summary>
        string HostVersion { get; }
    }

    /// <summary>
    /// A backend whose link to the session can be given up deliberately.
    /// </summary>
    public interface ILeavableBackend
    {
        /// <summary>
        /// Leave the session.
        /// </summary>
        Task LeaveAsync();
    }

    /// <summary>
    /// Where a party's network startup is.
    /// </summary>
    public enum PartyStage
    {
        /// <summary>Signing in to the backend.</summary>
        FirebaseSignIn,

        /// <summary>Asking the service for a new session.</summary>
        Host,

        /// <summary>Asking the service to join an existing session.</summary>
        Join,

        /// <summary>Waiting for the connection to open.</summary>
        RelayConnect,

        /// <summary>Confirming the version.</summary>
        Version,
    }
}
