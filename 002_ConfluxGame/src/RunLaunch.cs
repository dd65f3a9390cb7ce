using Conflux.Net;
using Conflux.Net.Transport;
using Conflux.Sim;
using System;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>Which seed, class and game features the next run should use.</summary>
    public static class RunLaunch
    {
        static AuthorityGameNetwork _authority;
        /// <summary>Optional authority profile; null when the transport offers none or when playing solo.</summary>
        public static AuthorityGameNetwork AuthorityNetwork => _authority;

        /// <summary>
        /// Returns the 32-byte guest secret for this party code, kept per relay profile so the same
        /// guest resumes as itself after a restart.
        /// </summary>
        static byte[] AuthorityClaim(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("A guest needs its party code.", nameof(code));
            // The code is trimmed and upper-cased, so "ab12 " and "AB12" share one stored secret.
            string key = "Conflux.GameAuthorityResume." +
                (RelayTransport.ProfileFrom(Environment.GetCommandLineArgs()) ?? "default") +
                "." + code.Trim().ToUpperInvariant();
            if (PlayerPrefs.HasKey(key))
            {
                try
                {
                    byte[] stored = Convert.FromBase64String(PlayerPrefs.GetString(key));
                    // A stored value of the wrong length, invalid as a key, or not Base64 is
                    // dropped and a new one is drawn.
                    if (stored.Length == 32 && AuthorityResumeKey.FromSecret(stored).Valid)
                        return stored;
                }
                catch (FormatException) { }
            }

            byte[] secret = new byte[32];
            // Random bytes are redrawn until they form a valid resume key; only a valid secret is
            // ever saved.
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
                do { random.GetBytes(secret); }
                while (!AuthorityResumeKey.FromSecret(secret).Valid);
            PlayerPrefs.SetString(key, Convert.ToBase64String(secret));
            PlayerPrefs.Save();
            return secret;
        }

        static BotConfiguration _localBotChoices;
        /// <summary>Shared by this host's offer preview and Simulation.</summary>
        public static BotConfiguration LocalBotChoices =>
            _localBotChoices ??= new BotConfiguration(NewSeed());

        /// <summary>The seed of the run in progress, for replays and sharing.</summary>
        public static int LastSeed { get; private set; }

        /// <summary>The next run's seed, when one is queued.</summary>
        static int? _next;
        static ClassId? _nextClass;
        static bool _practice;   // the run starting is the hub's practice rig

        /// <summary>Returns and clears the queued seed, falling back on a fresh one.</summary>
        public static int SeedFor(int fallback)
        {
            // The queued seed is one-shot: the next call without a new queue uses the fallback.
            int seed = _next ?? fallback;
            _next = null;
            LastSeed = seed;
            return seed;
        }

        /// <summary>Queue the seed for the next run.</summary>
        public static void QueueNew(int seed) => _next = seed;
        /// <summary>
        /// Replays the seed of the run in progress, so the next run repeats the same world.
        /// </summary>
        public static void QueueSame() => _next = LastSeed;

        /// <summary>
        /// Masking off the sign bit keeps the seed non-negative even once TickCount wraps negative.
        /// </summary>
        public static int NewSeed() => Environment.TickCount & 0x7fffffff;

        /// <summary>Returns and clears the queued class, falling back on the given one.</summary>
        public static ClassId ClassFor(ClassId fallback)
        {
            var cls = _nextClass ?? fallback;
            _nextClass = null;
            LastClass = cls;
            return cls;
        }

        /// <summary>Queue who to play as.</summary>
        public static void QueueClass(ClassId cls) => _nextClass = cls;

        /// <summary>
        /// Queue a private practice rig. One-shot: the run consumes it.
        /// </summary>
        public static void QueuePractice(bool practice) => _practice = practice;

        public static bool TakePractice()
        {
            bool was = _practice;
            _practice = false;
            return was;
        }
        /// <summary>The host's class claim: set once, at the title screen.</summary>
        public static ClassId? Claimed { get; private set; }

        public static void Claim(ClassId cls) => Claimed = cls;

        /// <summary>Host: queue the claimed class for the run that is about to start.</summary>
        public static void StartRun()
        {
            // Starting without a claimed class is a caller error, so it throws.
            if (Claimed == null)
                throw new InvalidOperationException("No class has been claimed; the rift should have refused.");
            QueueClass(Claimed.Value);
            QueueNew(NewSeed());
        }

        public static void StartPractice()
        {
            // Order matters: StartRun does not touch the practice flag, and the flag is set last,
            // ready for TakePractice.
            StartRun();
            QueuePractice(true);
        }

        /// <summary>The network transport for the current run; null when playing solo.</summary>
        public static RelayTransport ActiveTransport { get; private set; }

        /// <summary>Sets the active transport and derives the shared authority profile when the relay supports it.</summary>
        public static void SetActiveTransport(RelayTransport transport, string joinCode = null)
        {
            // A guest rejoining the same party code keeps its action delivery and run-report state
            // across the rebuild. A host, a host-side authority or a different code starts fresh.
            var sameWiring = transport != null && !transport.IsHost
                && _authority != null && _authority.HostSession == null
                && string.Equals(JoinCode?.Trim(), (joinCode ?? transport.JoinCode)?.Trim(), StringComparison.OrdinalIgnoreCase);
            // Captured before Dispose below, because the old authority is thrown away first.
            var action = sameWiring ? _authority.Actions : null;
            var reports = action != null ? AuthorityRunReports.For(_authority) : null;
            _authority?.Dispose(); _authority = null;
            _localBotChoices = null;
            ActiveTransport = transport;
            _party = transport != null ? new Party(transport, NewSeed()) : null;
            if (_party != null) _party.LocalAuthId = RelayTransport.SignedInPlayerId;
            JoinCode = transport != null ? (joinCode ?? transport.JoinCode) : null;
            if (transport != null && transport.SupportsAuthorityDatagrams)
                _authority = transport.IsHost
                    ? AuthorityGameNetwork.Host(transport, Math.Max(1, NewSeed()), GameVersion.Current, AuthorityGameLimits.Default)
                    : AuthorityGameNetwork.Guest(transport, 0, GameVersion.Current, AuthorityClaim(joinCode ?? transport.JoinCode), AuthorityGameLimits.Default);
            // The state saved above is handed on only to a guest-side authority.
            if (_authority != null && _authority.HostSession == null && action != null)
                _authority.AdoptActionDelivery(action);
            if (_authority != null && reports != null)
                AuthorityRunReports.For(_authority).AdoptGuestState(reports);
        }

        /// <summary>Drop the transport once the session is over, so the next run starts solo.</summary>
        public static void ClearActiveTransport()
        {
            // Unlike SetActiveTransport, this also ends any pending run join and clears the
            // failed-join count.
            _authority?.Dispose(); _authority = null;
            _localBotChoices = null;
            ActiveTransport = null;
            _party = null;
            JoinCode = null;
            WaitingForHub = false;
            _runJoin?.Dispose(); _runJoin = null;
            FailedJoins = 0;
        }

        /// <summary>The party code of the active transport; null when playing solo.</summary>
        public static string JoinCode { get; private set; }

        public static bool WaitingForHub { get; set; }

        static Party _party;
        /// <summary>The party of the active transport, or one a guest adopted.</summary>
        public static Party Party => _party;

        /// <summary>Adopt the Party a guest already built so route updates keep feeding it.</summary>
        public static void AdoptParty(Party party) => _party = party;

        /// <summary>Consecutive failed join attempts.</summary>
        public static int FailedJoins { get; private set; }

        public const int MaxJoinAttempts = 3;

        public static string JoinGaveUpReason =>
            $"Couldn't join the party after {MaxJoinAttempts} attempts. Check the code and try again.";

        public static bool StoppedJoining => FailedJoins >= MaxJoinAttempts;

        /// <summary>Records a failed attempt; true means keep retrying this code.</summary>
        public static bool NoteFailedJoin() { FailedJoins++; return !StoppedJoining; }

        /// <summary>
        /// Giving up sets the count straight to the limit, so StoppedJoining turns true at once.
        /// </summary>
        public static void StopJoining() => FailedJoins = MaxJoinAttempts;

        public static void JoinWentLive() => FailedJoins = 0;

        /// <summary>The queued party hand-off. Null when the run starts from the class picker instead.</summary>
        static Session _partySession;
        static ClassId[] _partyClasses;
        static string[] _partyAuthIds;
        static JoinClient _runJoin;

        /// <summary>Records who plays the next run and their verified accounts.</summary>
        public static void QueueParty(Session session, ClassId[] classes, string[] authIds = null)
        {
            _partySession = session; _partyClasses = classes; _partyAuthIds = authIds;
            WaitingForHub = false;
            FailedJoins = 0;
        }

        /// <summary>
        /// Returns and clears who plays; false when no party was queued.
        /// </summary>
        public static bool TakeParty(out Session session, out ClassId[] classes)
        {
            // Both halves are needed; a half-queued party reads as no party, and either way both
            // are cleared.
            session = _partySession; classes = _partyClasses;
            _partySession = null; _partyClasses = null;
            return session != null && classes != null;
        }

        /// <summary>Returns and clears the queued seats' verified accounts.</summary>
        public static string[] TakeSeatAuthIds()
        {
            var ids = _partyAuthIds;
            _partyAuthIds = null;
            return ids;
        }

        /// <summary>
        /// The join client behind the queued session; one-shot like the others.
        /// </summary>
        public static void QueueRunJoin(JoinClient join) => _runJoin = join;

        public static bool TakeRunJoin(out JoinClient join)
        {
            join = _runJoin;
            _runJoin = null;
            return join != null;
        }

        /// <summary>Why the party hub bounced home, for the reason card; consumed on read.</summary>
        static string _homeMessage;
        public static string TakeHomeMessage() { var m = _homeMessage; _homeMessage = null; return m; }
        public static void SetHomeMessage(string message) { _homeMessage = message; }

        /// <summary>The waystone arrival cinematic, one-shot like the others.</summary>
        static bool _arriveAtWaystone;
        public static void ArriveAtWaystone() => _arriveAtWaystone = true;
        public static bool TakeWaystoneArrival() { bool a = _arriveAtWaystone; _arriveAtWaystone = false; return a; }

        /// <summary>
        /// Runs before each scene load, so the static state starts empty even when domain reload is
        /// disabled in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTransportStateOnLoad()
        {
            _authority?.Dispose(); _authority = null;
            _localBotChoices = null;
            _next = null; LastSeed = 0; _nextClass = null; LastClass = 0; Claimed = null;
            ActiveTransport = null; _homeMessage = null; _party = null; FailedJoins = 0; JoinCode = null;
            _partySession = null; _partyClasses = null; _partyAuthIds = null;
            // The old join client is only dropped here, not disposed, unlike in Reset.
            _runJoin = null; WaitingForHub = false;
            _arriveAtWaystone = false;
            _practice = false;
            // Unsubscribing first keeps repeated loads from stacking duplicate handlers.
            Preferences.Changed -= SendLocalLook; Preferences.Changed += SendLocalLook;
        }

        /// <summary>Sends the local look to the party when preferences change.</summary>
        static void SendLocalLook() => _party?.SetLocalLook(PlayerLook.Local());

        public static void Reset()
        {
            _authority?.Dispose(); _authority = null;
            _localBotChoices = null;
            _next = null;
            LastSeed = 0;
            _nextClass = null;
            _practice = false;
            LastClass = 0;
            Claimed = null;
            ActiveTransport = null;
            _homeMessage = null;
            _party = null;
            FailedJoins = 0;
            JoinCode = null;
            _partySession = null;
            _partyClasses = null;
            _partyAuthIds = null;
            _runJoin?.Dispose(); _runJoin = null;
            WaitingForHub = false;
            _arriveAtWaystone = false;
        }

        /// <summary>The class in the current or just-finished run, for the results screen.</summary>
        public static ClassId LastClass { get; private set; }
    }
}
