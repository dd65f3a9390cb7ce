using System.Threading.Tasks;
using Conflux.Net;
using UnityEngine;
using Conflux.Net.Transport;

namespace Conflux.Game
{
    /// <summary>
    /// Hosting a party and joining someone else's by code: the relay attempt
    /// is awaited here, input stays blocked while it runs, and a success loads
    /// the hub with the new transport.
    /// </summary>
    public static class PartyDoor
    {
        public const int MaxPlayers = 4;

        public const float FadeSeconds = 0.5f;

        public const float CloseFlushSeconds = 0.3f;

        private static async Task ShowConnectionFeedback()
        {
            if (!Application.isPlaying) return;

            // Let a frame render the busy state before the relay work begins.
            await Awaitable.NextFrameAsync();
            await Awaitable.EndOfFrameAsync();
        }

        /// <summary>True from a connection attempt until it fails or its
        /// destination arrives.</summary>
        public static bool Busy { get; private set; }

        /// <summary>True between a successful connection and the destination
        /// scene's arrival.
        /// </summary>
        public static bool Transitioning { get; private set; }

        /// <summary>The status line shown while connecting.</summary>
        public static string ConnectionStatus { get; private set; }

        /// <summary>
        /// Whether this machine plays alone, hosts a party, or is a guest in
        /// one.
        /// </summary>
        public static HubRole Role =>
            RunLaunch.Party == null ? HubRole.Solo
            : RunLaunch.Party.IsHost ? HubRole.Host : HubRole.Guest;

        /// <summary>
        /// Hosts a party for up to <see cref="MaxPlayers"/> and loads the hub
        /// with it, arriving at the waystone.
        /// </summary>
        public static async void BeginHost()
        {
            // Only a solo machine can host; Busy stops a second attempt while one is running.
            if (Busy || Role != HubRole.Solo) return;
            Busy = true;
            Transitioning = false;
            ConnectionStatus = "Opening party";
            try
            {
                await ShowConnectionFeedback();
                Landed(await Host(MaxPlayers), joinCode: null, arriveAtWaystone: true,
                    closedOwnParty: false);
            }
            catch (System.Exception error)
            {
                Failed(PartyStage.Host, error.Message, closedOwnParty: false);
            }
        }

        /// <summary>
        /// Joins the party behind <paramref name="code"/> (trimmed and
        /// upper-cased). A host closes its own party first.
        /// <paramref name="showFailure"/> may show a failure itself; otherwise
        /// it becomes the home message.
        /// </summary>
        public static async void BeginJoin(string code, System.Func<string, bool> showFailure = null)
        {
            // Codes are compared upper-cased and trimmed, so " abc " joins the same party as
            // "ABC".
            code = code?.Trim().ToUpperInvariant();
            // A guest must leave before joining another party; a host may join and closes its own
            // first.
            if (Busy || string.IsNullOrEmpty(code) || Role == HubRole.Guest) return;
            Busy = true;
            Transitioning = false;
            ConnectionStatus = "Joining party";

            // A joiner who had hosted tells its remaining guests the party is
            // closing before the relay link goes.
            bool closedOwnParty = Role == HubRole.Host;
            if (closedOwnParty)
            {
                RunLaunch.Party.SendClose();
                // The close is sent and the live link stopped before the join, so a failed join
                // cannot bring the old party back.
                PartyPump.StopLive();
            }

            try
            {
                await ShowConnectionFeedback();
                Landed(await Join(code), code, arriveAtWaystone: false,
                    closedOwnParty, showFailure);
            }
            catch (System.Exception error)
            {
                Failed(PartyStage.Join, error.Message, closedOwnParty, showFailure);
            }
        }

        /// <summary>
        /// Leaves a joined party: home follows at once, or after a short flush
        /// when the authority network accepted a leave request.
        /// </summary>
        public static void Leave()
        {
            // Recovery is forgotten first so this exit is not treated as an unexpected drop.
            PartyPump.ForgetRecovery(); // a deliberate leave is not a phantom one
            var leaving = RunLaunch.AuthorityNetwork;

            // The short delay gives the leave request time to go out before the transport is torn
            // down.
            if (leaving?.RequestLeave() == true)
                PartyPump.GoHomeSoon(CloseFlushSeconds);
            else PartyPump.GoHome();
        }

        /// <summary>
        /// Closes the party from the host's seat: the close frame goes first,
        /// and home follows after a short flush.
        /// </summary>
        public static void CloseParty()
        {
            if (Role != HubRole.Host) return;
            RunLaunch.Party.SendClose();
            // The delay lets the close frame reach guests before the link closes.
            PartyPump.GoHomeSoon(CloseFlushSeconds);
        }

        /// <summary>The destination finished loading after a connection, so
        /// the input block lifts.</summary>
        public static void Arrived()
        {
            // Only a connection that succeeded clears the block here; a plain scene load leaves
            // Busy alone.
            if (!Transitioning) return;
            Busy = Transitioning = false;
            ConnectionStatus = null;
        }

        /// <summary>Clears the busy state when the game starts, so nothing
        /// stays blocked from an earlier play session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            Busy = Transitioning = false;
            ConnectionStatus = null;
        }

        public static string StageWord(PartyStage stage) => stage switch
        {
            PartyStage.FirebaseSignIn => "Sign-in",
            PartyStage.Host => "Hosting",
            PartyStage.Join => "Joining",
            PartyStage.RelayConnect => "Connecting",
            PartyStage.Version => "Version check",
            _ => "Connection",
        };

        /// <summary>
        /// The player-readable line for a failed connection, distinguishing
        /// "no such code", "already in that party", "party full", and
        /// "party closed".
        /// </summary>
        public static string Problem(PartyStage stage, string reason)
        {
            // Version failures return the reason unchanged, which may be null.
            if (stage == PartyStage.Version) return reason; // already a sentence
            string r = reason ?? string.Empty;
            bool Has(string word) =>
                r.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0;

            // Host and sign-in failures get fixed lines whatever the reason says.
            if (stage == PartyStage.Host) return "Could not open a party. Try again.";
            if (stage == PartyStage.FirebaseSignIn) return "Could not reach the party servers.";

            // A code the relay cannot parse or find.
            if (Has("invalid character") || Has("InvalidJoinCode")
                || Has("invalid join code") || Has("SessionNotFound")
                || Has("not found") || Has("no join code"))
                return "No party with that code.";
            // Checks run in order, so a reason matching both "not found" and "full" reads as no
            // such party.
            if (Has("SessionConflict") || Has("already a member"))
                return "You're already in that party.";
            if (Has("full")) return "That party is full.";
            if (Has("locked") || Has("SessionDeleted") || Has("closed"))
                return "That party is closed.";
            return "Could not connect to that party.";
        }

        /// <summary>The relay attempts behind hosting and joining.</summary>
        public static System.Func<int, Task<PartyConnectResult>> Host = players =>
            RelayTransport.HostAsync(players, null, GameVersion.AuthorityConnectionVersion);
        public static System.Func<string, Task<PartyConnectResult>> Join = code =>
            RelayTransport.JoinAsync(code, null, GameVersion.AuthorityConnectionVersion);

        private static void Landed(
            PartyConnectResult result, string joinCode, bool arriveAtWaystone,
            bool closedOwnParty,
            System.Func<string, bool> showFailure = null)
        {
            // Outside play mode a successful transport is disposed and the busy state cleared
            // rather than left stuck.
            if (!Application.isPlaying)
            {
                // Outside play mode the new transport is disposed rather than
                // started.
                if (result.Succeeded) result.Transport?.Dispose();
                Busy = Transitioning = false;
                ConnectionStatus = null;
                return;
            }
            if (!result.Succeeded || result.Transport == null)
            {
                Failed(result.FailedStage, result.Reason, closedOwnParty, showFailure);
                return;
            }
            // Stay busy until the destination scene arrives (Arrived).
            Transitioning = true;
            ConnectionStatus = "Entering party";

            PartyPump.ForgetRecovery();
            // The transport is registered before the hub loads so the new scene finds it.
            RunLaunch.SetActiveTransport(result.Transport, joinCode);
            if (arriveAtWaystone) RunLaunch.ArriveAtWaystone();
            PartyPump.Attach(result.Transport).LoadNext("Hub");
        }

        private static void Failed(
            PartyStage stage, string reason, bool closedOwnParty,
            System.Func<string, bool> showFailure = null)
        {
            Busy = Transitioning = false;
            ConnectionStatus = null;
            Debug.LogWarning($"[Party] {StageWord(stage)} failed: {reason}");
            string problem = Problem(stage, reason);

            // A host that closed its own party to join another has nothing to
            // return to.
            if (closedOwnParty && Application.isPlaying)
            {
                // A host that already closed its own party is sent home with the problem as the
                // message.
                PartyPump.GoHome(problem);
                return;
            }

            // Otherwise the caller shows the failure, or it becomes the home
            // message.
            if (showFailure?.Invoke(problem) != true) RunLaunch.SetHomeMessage(problem);
        }
    }
}
