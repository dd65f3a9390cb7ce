/*
 * Builds and steps the game simulation for one scene, in one of two networking modes. The first is
 * an authority path, where a host session owns the world and guests send numbered, tick-targeted
 * inputs while predicting locally. The second is a lockstep path, where a Session, NetLoop and
 * RunWire exchange commands that land a fixed number of ticks after they are filed. Awake picks
 * the path from RunLaunch state, the scene mode and stress flags, then builds the Simulation and
 * GameLoop. Each Update goes through RunFrame to either RunAuthorityFrame or the lockstep body,
 * which reads input into commands, queues actions and pings, admits joiners and leaves for the hub
 * when the session ends. SetParty and SetJoin only work before Awake, and OnDestroy releases
 * session callbacks, the wire and any run recording.
 */
using System.Collections.Generic;
using Conflux.Characters;
using Conflux.Net;
using Conflux.Net.Transport;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Conflux.Game
{
    /// <summary>
    /// Owns the GameLoop and maps input to queued commands.
    /// Execution order -100: the simulation steps before any view script reads it each frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class SimRunner : MonoBehaviour
    {
        /// <summary>
        /// Non-null only on the authority path. UsesAuthority and RunFrame test it, and once it is
        /// set the lockstep fields below are left unused for this scene.
        /// </summary>
        private AuthorityGameLoop _authorityLoop;
        /// <summary>
        /// The network captured when the authority path is set up. Many members compare it with
        /// RunLaunch.AuthorityNetwork and do nothing when they differ, so a runner left holding a
        /// replaced network stops driving it.
        /// </summary>
        private AuthorityGameNetwork _authorityNetwork;
        /// <summary>
        /// Set just before this runner loads another scene. From then on, RunAuthorityFrame only
        /// presents a frame and TryGetAuthorityInputPosition fails, so nothing more is sent from a
        /// scene on its way out.
        /// </summary>
        private bool _authorityLeaving;
        /// <summary>
        /// The sequence number of the last input built. A guest raises it to the host's
        /// acknowledged value before each new input, and once it reaches int.MaxValue
        /// ReadAuthorityInput stops producing inputs.
        /// </summary>
        private int _authoritySequence;
        /// <summary>
        /// A counter of distinct button presses, carried in every input. A guest raises it to the
        /// host's acknowledged press count, and it stops growing at int.MaxValue.
        /// </summary>
        private int _authorityPress;
        /// <summary>
        /// The target tick after which the latest press no longer needs to be honoured: the press's
        /// target plus 6.
        /// </summary>
        private int _authorityPressExpires;
        /// <summary>
        /// The last target tick an input was sent for. TryInputTarget uses it to pick the next one,
        /// and it is reset to 0 whenever the guest is not ready or the app pauses or resumes.
        /// </summary>
        private int _authorityLastTarget;
        /// <summary>
        /// The room generation seen on the previous authority frame. 0 means none has been seen
        /// yet, so the first frame does not raise a RoomChanged.
        /// </summary>
        private int _authorityRoom;
        /// <summary>
        /// The buttons of the latest press. They are resent with every input until a newer press
        /// replaces them.
        /// </summary>
        private Buttons _authorityPressButtons;
        /// <summary>
        /// The phase epoch this scene was entered with. AuthorityReport only hands out a report
        /// recorded in this same phase.
        /// </summary>
        private int _authorityReportPhase;
        /// <summary>
        /// The active recorder and the world it was begun on. EndRunRecording closes the recorder
        /// against that world and then clears both.
        /// </summary>
        private RunRecorder _runRecorder;
        private SimWorld _runRecorderWorld;

        /// <summary>
        /// Required: Awake logs an error and disables the runner when this is missing.
        /// </summary>
        [SerializeField] private LocalPlayerInput _input;
        [SerializeField] private SceneMode _mode;
        /// <summary>
        /// Required only in Hub mode. It supplies the hall shape, portals, spawn and waystone
        /// points.
        /// </summary>
        [SerializeField] private HubData _hub;

        /// <summary>
        /// In lockstep, a command filed while the net is on tick T takes effect on tick T + 3. The
        /// same count sizes the TickBarrier and is handed to JoinClient.
        /// </summary>
        private const int InputDelayTicks = 3;
        /// <summary>
        /// The most ticks one frame steps while an observer or a resuming machine catches up.
        /// Stepping fewer than this means the catch-up has reached the present.
        /// </summary>
        public const int CatchUpTicksPerFrame = 60;
        public const string ChoiceBusyText = "One moment, then try again";

        /// <summary>
        /// The lockstep party session. It comes from SetParty, RunLaunch.TakeParty, a hub session,
        /// or an adopted join.
        /// </summary>
        private Session _session;
        private IPartyTransport _transport;
        private ClassId[] _partyClasses;
        /// <summary>
        /// Set at the start of Awake. SetParty and SetJoin throw once it is true.
        /// </summary>
        private bool _awakeRan;
        /// <summary>
        /// Sentinel for _pendingTick, meaning no filed choice is still waiting to land.
        /// </summary>
        private const int NoChoicePending = -1;
        /// <summary>
        /// Set on a frame that starts with actions queued. Queue refuses new choices until
        /// ChoicesAreOnTheirWay clears it.
        /// </summary>
        private bool _choiceClosed;
        /// <summary>
        /// Sentinel for _filedTick, meaning no local command has been filed for any landing tick
        /// yet.
        /// </summary>
        private const int NoTickFiled = -1;
        private NetworkClock _networkClock;
        /// <summary>
        /// Mirrors the platform pause state given to SetApplicationPaused. While it is set, frames
        /// only present and no input is read.
        /// </summary>
        private bool _applicationPaused;
        /// <summary>
        /// Set after a pause or a frame gap of more than half a second. While it is set, the
        /// lockstep loop catches up instead of advancing normally, and presentation is suppressed.
        /// </summary>
        private bool _foregroundRecovery;
        /// <summary>
        /// Once set, the session ends with RecoveryExpiredText rather than the host-closed message.
        /// </summary>
        private bool _recoveryExpired;
        public const string RecoveryExpiredText = "Your connection expired while the app was away. Rejoin the party.";
        /// <summary>
        /// Optional replacements for PartyPump.Reconnect and PartyPump.GoHome, used when a join or
        /// session ends.
        /// </summary>
        private System.Action _reconnect;
        private System.Action<string> _giveUp;
        private JoinClient _join;
        /// <summary>
        /// A party whose hub this machine should ask to join. StartListening keeps it until both a
        /// transport and a host transport id exist.
        /// </summary>
        private Party _listenThrough;

        /// <summary>
        /// Reset to none at the start of each authority frame. For a guest with input neither
        /// blocked nor behind a screen, it is set to this frame's presses without Dash.
        /// </summary>
        public Buttons GuestCastPresses { get; private set; }
        private readonly AuthorityCastPresses _authorityCasts = new AuthorityCastPresses();
        private readonly AuthorityInputEdges _authorityEdges = new AuthorityInputEdges();
        public bool UsesAuthority => _authorityLoop != null;
        public bool ResumedAuthorityGuest { get; private set; }
        public int AuthorityLastInputTarget => _authorityLastTarget;
        public int AuthorityInputSequence => _authoritySequence;
        /// <summary>
        /// 1 when there is no authority loop.
        /// </summary>
        public int AuthorityInputCoverage => _authorityLoop?.InputCoverage ?? 1;
        /// <summary>
        /// The prediction statistics below all read the guest's local prediction, and fall back to
        /// zero or default when there is no loop or no prediction.
        /// </summary>
        public long AuthorityCorrectionCount =>
            _authorityLoop?.LocalPrediction?.Corrections ?? 0L;

        public long AuthorityBaselinePlacements =>
            _authorityLoop?.LocalPrediction?.BaselinePlacements ?? 0L;

        public float AuthorityMaximumCorrection =>
            _authorityLoop?.LocalPrediction?.MaxCorrection ?? 0f;

        public float AuthorityMaximumConfirmedError =>
            _authorityLoop?.LocalPrediction?.MaxConfirmedError ?? 0f;

        public long AuthorityMatchedForecasts =>
            _authorityLoop?.LocalPrediction?.MatchedConfirmedForecasts ?? 0L;

        public long AuthorityUnmatchedForecasts =>
            _authorityLoop?.LocalPrediction?.UnmatchedConfirmedForecasts ?? 0L;

        public AuthorityGameCorrection AuthorityWorstCorrection =>
            _authorityLoop?.LocalPrediction?.WorstCorrection ?? default;

        /// <summary>
        /// -1 when not on the authority path.
        /// </summary>
        internal double AuthorityStateAgeMs(double now) =>
            _authorityLoop?.StateAgeMs(now) ?? -1;

        /// <summary>
        /// Whether the end-of-run summary should hold the screen. Reading it also calls
        /// ObserveLocal on the reports, so it has a side effect each time it is queried.
        /// </summary>
        public bool AuthoritySummaryVisible
        {
            get
            {
                if (!UsesAuthority) return false;
                var reports = AuthorityRunReports.For(_authorityNetwork);
                reports.ObserveLocal();
                // A host uses its own phase epoch; a guest uses the phase from its welcome.
                int phase = _authorityNetwork.HostSession?.PhaseEpoch
                    ?? _authorityNetwork.Admission.Welcome.Phase;
                // Only a guest can ever leave, because a host session makes this false. A guest
                // may leave once the summary's CanEnterHub agrees with the welcome's phase and
                // kind and the network is ready.
                bool canLeave = _authorityNetwork.HostSession == null
                    && reports.Summary.CanEnterHub(
                        phase,
                        _authorityNetwork.Admission.Welcome.Kind == AuthorityGamePhase.Hub,
                        _authorityNetwork.Ready);
                // A pending summary always shows. An ended and dismissed one stays up for a host
                // until its phase moves past the run's phase, and for a guest until it is allowed
                // to leave.
                if (reports.Summary.Pending) return true;
                return reports.Summary.Ended && reports.Summary.Dismissed
                    && (AuthorityHost ? phase == reports.Summary.RunPhase : !canLeave);
            }
        }

        public bool AuthoritySummaryDismissed =>
            UsesAuthority && AuthorityRunReports.For(_authorityNetwork).Summary.Dismissed;

        /// <summary>
        /// Off the authority path, the local player stands in as the summary's actor.
        /// </summary>
        public int AuthoritySummaryActor => UsesAuthority
            ? AuthorityRunReports.For(_authorityNetwork).Summary.Actor
            : PlayerId;

        public RunReport AuthorityReadingReport => UsesAuthority
            ? AuthorityRunReports.For(_authorityNetwork).ReadingReport
            : null;

        public bool AuthorityReportUnavailable => UsesAuthority
            && AuthorityRunReports.For(_authorityNetwork).DeliveryFailure != null;

        /// <summary>
        /// Decides whether a return to the hub may go ahead. When the summary has no run phase (0),
        /// nothing needs dismissing. A guest must first have the network accept DismissReport for
        /// that phase, or the return stops. After the local dismiss, a host may always go, while a
        /// guest may only go once CanEnterHub agrees with its welcome.
        /// </summary>
        private bool PrepareAuthorityReturn()
        {
            var reports = AuthorityRunReports.For(_authorityNetwork);
            reports.ObserveLocal();
            if (reports.Summary.RunPhase == 0) return true;
            if (!AuthorityHost &&
                !_authorityNetwork.DismissReport(reports.Summary.RunPhase))
                return false;
            reports.Summary.Dismiss();
            return AuthorityHost || reports.Summary.CanEnterHub(
                _authorityNetwork.Admission.Welcome.Phase,
                _authorityNetwork.Admission.Welcome.Kind == AuthorityGamePhase.Hub,
                _authorityNetwork.Ready);
        }

        /// <summary>
        /// The host's automatic trip back to the hub once an expedition ends: only in the run
        /// scene, only once the run is over, and only when the run report recorder can record it.
        /// It is called after every Advance, but setting _authorityLeaving makes later frames
        /// return early, so the hub scene loads once.
        /// </summary>
        private void OpenAuthorityHubAfterExpedition(AuthorityRunReports reports)
        {
            if (!AuthorityHost || _mode != SceneMode.Run ||
                Loop.World.Run?.Over != true ||
                !Conflux.UI.RunReportRecorder.CanRecord(Loop.World.Run)) return;
            reports.Seal();
            _authorityLeaving = true;
            PrepareReturnToHub();
            SceneManager.LoadScene(HubSceneName);
        }

        /// <summary>
        /// Returns null unless the latest report was recorded in the phase this scene entered with.
        /// This stops a report from an earlier phase being shown here.
        /// </summary>
        public RunReport AuthorityReport
        {
            get
            {
                if (!UsesAuthority) return null;
                var reports = AuthorityRunReports.For(_authorityNetwork);
                var report = reports.Latest;
                return reports.LatestPhase == _authorityReportPhase ? report : null;
            }
        }

        /// <summary>
        /// True only when this runner still holds the current launch network and that network has a
        /// host session.
        /// </summary>
        public bool AuthorityHost => UsesAuthority
            && _authorityNetwork == RunLaunch.AuthorityNetwork
            && _authorityNetwork.HostSession != null;

        /// <summary>
        /// Maps a transport id to the actor it plays, or 0 when none does. A host scans guest seats
        /// 2 to 4 for a human seat whose valid wire peer is that id and whose actor is bound. A
        /// guest only knows the host: the host's transport maps to roster entry 0's actor.
        /// </summary>
        internal int AuthorityActorOf(int transportId, Party party)
        {
            if (!UsesAuthority || _authorityNetwork != RunLaunch.AuthorityNetwork) return 0;
            if (AuthorityHost)
            {
                for (int seat = 2; seat <= 4; ++seat)
                {
                    if (_authorityNetwork.HostSession.Seats.TryGetSeat(seat, out var view)
                        && view.Kind != AuthoritySeatKind.Bot && view.Wire.Valid
                        && view.Wire.Peer == transportId && view.ActorId > 0)
                        return view.ActorId;
                }
                return 0;
            }

            var local = _authorityNetwork.Admission.Welcome.Roster[0];
            return transportId == party.HostTransportId && local.Actor > 0 ? local.Actor : 0;
        }

        /// <summary>
        /// Gives the planning position of the local player's input at time now. The position is
        /// zero and the result false when the runner is leaving, paused, blocked by recovery, or no
        /// longer driving the current network and loop.
        /// </summary>
        internal bool TryGetAuthorityInputPosition(double now, out Vec2 position)
        {
            position = Vec2.Zero;
            return !_authorityLeaving && !_applicationPaused && !PartyPump.RecoveryBlocksInput
                && _authorityLoop != null && Loop == _authorityLoop.Loop
                && _authorityNetwork == RunLaunch.AuthorityNetwork
                && _authorityLoop.TryInputPlanningPosition(PlayerId, now, out position);
        }

        /// <summary>
        /// Sets up the authority path. A guest wraps the network in a guest loop and takes its
        /// actor from the welcome. A host builds a fresh Simulation for the scene from its seats,
        /// starts the hub, practice or run, optionally starts recording, and binds the run reports.
        /// </summary>
        private void AwakeAuthority()
        {
            var network = RunLaunch.AuthorityNetwork;
            _authorityNetwork = network;
            // Reports travel between machines as the UTF-8 bytes of RunReportWire's text form.
            AuthorityRunReports.For(network).ConfigureCodec(
                report => System.Text.Encoding.UTF8.GetBytes(RunReportWire.Serialize(report)),
                bytes => RunReportWire.Deserialize(
                    System.Text.Encoding.UTF8.GetString(bytes)));
            // Guest: nothing is simulated here beyond what the guest loop provides. The report
            // phase and the player id both come from the welcome.
            if (network.HostSession == null)
            {
                _authorityLoop = AuthorityGameLoop.Guest(network);
                _authorityReportPhase = network.Admission.Welcome.Phase;
                ResumedAuthorityGuest = PartyPump.TakeRecoverySceneEntry(network);
                Loop = _authorityLoop.Loop;
                PlayerId = network.Admission.Welcome.Actor;
                RunLaunch.Party?.EnteredAuthoritySeat();
                return;
            }

            // Any recording still open from an earlier scene is closed before a new world is
            // built.
            EndRunRecording();
            var host = network.HostSession;
            var world = host.World;
            host.RememberSeatClasses(); // Scene-entry reads must not reconstruct discarded seats.
            // Practice is only taken outside the hub; the short-circuit leaves RunLaunch's
            // practice flag untouched in the hub.
            bool practice = _mode != SceneMode.Hub && RunLaunch.TakePractice();
            // The hub always uses the serialized seed, while a run asks RunLaunch for its seed.
            int seed = _mode == SceneMode.Hub ? _seed : RunLaunch.SeedFor(_seed);
            // The second argument is true only for a real run, not for the hub or practice.
            host.PreparePhaseBots(seed, _mode != SceneMode.Hub && !practice);
            var views = new System.Collections.Generic.List<AuthoritySeatView>(4);
            var humanClasses = new System.Collections.Generic.List<ClassId>(4);
            const int firstSeat = 1;
            const int lastSeat = 4;
            // Builds the list of seats that take part, in seat order 1 to 4. In the hub the
            // network decides. In a run, bots always take part, and humans take part when bound
            // and not suspended and either already have an actor or sit in seat 1, the host's
            // seat.
            for (int seat = firstSeat; seat <= lastSeat; ++seat)
            {
                if (!host.Seats.TryGetSeat(seat, out var view)) continue;
                bool participant = _mode == SceneMode.Hub
                    ? network.CanParticipateInHub(seat)
                    : view.Kind == AuthoritySeatKind.Bot
                        || view.Bound && !view.Suspended
                            && (view.ActorId > 0 || seat == firstSeat);
                if (!participant) continue;
                views.Add(view);
                var state = world?.FindPlayer(view.ActorId);
                // The class comes from the previous world's hub class for that actor, otherwise
                // from the host's remembered seat class. A negative result means no class, and
                // then falls back to the actor's class in the previous run, or default.
                int cls = state?.HubClass ?? host.SeatClass(seat);
                humanClasses.Add(cls >= 0
                    ? (ClassId)cls
                    : world?.Run?.For(view.ActorId)?.Class ?? default);
            }

            // Only the hub gets a shaped room; a run starts from an empty shape and lays out its
            // own rooms.
            var sim = new Simulation(_mode == SceneMode.Hub ? _hub.ToShape() : RoomShape.Empty, seed);
            if (_mode == SceneMode.Hub)
            {
                sim.World.StartHub(_hub.Portal,
                    _hub.HasPracticePortal ? _hub.PracticePortal : null,
                    _hub.PracticeFacing, _hub.RunGateRadius);
                // A waystone arrival applies only when exactly one seat takes part and the hub has
                // a waystone; otherwise players stand spread around the spawn.
                bool waystone = RunLaunch.TakeWaystoneArrival()
                    && views.Count == 1 && _hub.HasWaystone;
                for (int i = 0; i < views.Count; ++i)
                {
                    var joined = sim.World.AddPlayer(
                        waystone ? _hub.WaystoneArrival : HubSeat(_hub.PlayerSpawn, i, views.Count),
                        default, default);
                    // A joined player keeps a class only if the old world had that actor with a
                    // hub class or a run in progress, or the host remembered a class for the seat.
                    // Otherwise the player starts in the hub with no class.
                    bool restored = world?.FindPlayer(views[i].ActorId) is { } existing
                        && (existing.HubClass >= 0 || world.Run != null);
                    bool hostRestored = host.SeatClass(views[i].SeatId) >= 0;
                    if (restored || hostRestored)
                    {
                        joined.HubClass = (int)humanClasses[i];
                        // Slot 0 is filled with the class's basic ability so a restored player can
                        // act at once.
                        joined.Slots[0] = Conflux.Sim.ClassCatalog.Get(humanClasses[i]).Basic;
                    }
                }
            }
            else if (practice) sim.StartPractice(humanClasses.ToArray());
            else sim.StartRun(RunLaunch.LastSeed, humanClasses.ToArray());

            // Seats are paired with sim players by index. The i-th participating view gets the
            // i-th player the hub or run created, together with the seat's occupant generation.
            var actors = new System.Collections.Generic.List<AuthoritySeatActor>(4);
            for (int i = 0; i < views.Count; ++i)
                actors.Add(new AuthoritySeatActor(views[i].SeatId, views[i].OccupantGeneration,
                    sim.World.Players[i].Id));
            // The residual-bot policy follows the host-owned seat kind.
            if (sim.World.Run != null)
                for (int i = 0; i < actors.Count; ++i)
                    if (views[i].Kind == AuthoritySeatKind.Bot)
                        sim.World.Run.SetBotActor(actors[i].ActorId);

            // Recording is never attempted in the hub.
            if (_mode != SceneMode.Hub && RunRecordingFiles.ShouldRecord(sim.World.Run, false, Stress))
            {
                // Names are left empty here; BeginRunRecording fills in seat 1's account id.
                var seats = new RunRecordingSeat[actors.Count];
                for (int i = 0; i < seats.Length; ++i)
                    seats[i] = new RunRecordingSeat(actors[i].SeatId, actors[i].ActorId,
                        views[i].Kind == AuthoritySeatKind.Bot ? RunSeatKind.Bot : RunSeatKind.Human, "");
                BeginRunRecording(sim, seed, RunLaunch.LastSeed, humanClasses.ToArray(), seats);
            }

            _authorityLoop = AuthorityGameLoop.Host(network, sim, actors);
            _authorityReportPhase = network.HostSession.PhaseEpoch;
            _authorityLoop.HubSpawn = _hub != null ? _hub.PlayerSpawn : Vec2.Zero;
            // On the host, the loop pulls local input through ReadAuthorityInput for each tick it
            // steps.
            _authorityLoop.ReadLocalInput = ReadAuthorityInput;
            Loop = _authorityLoop.Loop;
            PlayerId = sim.World.Players[0].Id; // The bound host seat, never an actor-0 fallback.
            var reports = AuthorityRunReports.For(network);
            // The report id reuses the recording id when a recording started, and is a fresh GUID
            // otherwise.
            reports.Bind(Loop, RunRecordingId ?? System.Guid.NewGuid().ToString("N"),
                GameVersion.Current, PlayerNames.For);
        }

        /// <summary>
        /// Builds one input for actor aimed at tick target. A guest first catches its sequence and
        /// press counters up to what the host acknowledged, so if it sits at 10 and the receipt
        /// says 14, the input goes out as 15. The press, its buttons and its expiry ride along
        /// until superseded, and a guest also samples casts here.
        /// </summary>
        private AuthorityInput ReadAuthorityInput(int actor, int target)
        {
            if (_authorityNetwork.HostSession == null &&
                _authorityNetwork.LastInputReceipt.ActorId == actor)
            {
                _authoritySequence = System.Math.Max(
                    _authoritySequence, _authorityNetwork.LastInputReceipt.Acknowledged);
                _authorityPress = System.Math.Max(
                    _authorityPress, _authorityNetwork.LastInputReceipt.PressAcknowledged);
            }
            // Past this point the pre-increment below would overflow, so nothing further is
            // produced.
            if (_authoritySequence == int.MaxValue)
                return default;

            var local = Loop.World.FindPlayer(actor);
            if (_camera == null) _camera = Camera.main;
            // Touch presses are placed relative to where the caster is shown: the predicted sample
            // when prediction is active, otherwise the world position.
            _input.TouchCasterPosition = _authorityLoop.LocalPrediction?.Active == true
                ? _authorityLoop.LocalPrediction.Sample(Time.realtimeSinceStartupAsDouble)
                : local?.Position ?? Vec2.Zero;
            // Input is blocked while paused, while the summary or an input-blocking overlay is up,
            // during the floor intro, or when the local player is missing or dead.
            bool inputBlocked = _applicationPaused || AuthoritySummaryVisible || Overlays.BlocksInput
                || FloorIntroHeld || local == null || !local.Alive;
            bool inputViewActive = Screens.Current != RunScreen.None;
            var command = _input.Read(actor, _camera, local?.AimPoint ?? Vec2.Zero,
                out var casts, inputViewActive, inputBlocked);
            // Clearing the edge tracker while blocked keeps a button held through the block from
            // firing as a fresh press afterwards.
            if (inputBlocked) _authorityEdges.Clear();
            var pressed = inputBlocked
                ? Buttons.None
                : _authorityEdges.Take(command.Held, inputViewActive);
            // A new press bumps the counter and expires 6 ticks after its target; a press at
            // target 120 is honoured through tick 126.
            if (pressed != Buttons.None && _authorityPress < int.MaxValue)
            {
                ++_authorityPress;
                _authorityPressButtons = pressed;
                _authorityPressExpires = target + 6;
            }
            AuthorityCastPress castPress = default;
            // Only a guest with input free and no screen open samples casts. The cast sampler
            // receives the current room generation and the host's last cast acknowledgement.
            if (_authorityNetwork.HostSession == null && !inputBlocked && !inputViewActive)
            {
                command = _authorityCasts.Sample(command, casts, target,
                    _authorityNetwork.Client.RoomGeneration,
                    _authorityNetwork.LastInputReceipt.CastAcknowledged, out castPress);
            }

            int sequence = ++_authoritySequence;
            return new AuthorityInput(sequence, target, command, _authorityPress,
                _authorityPressButtons, _authorityPressExpires, castPress);
        }

        /// <summary>
        /// One authority frame, in order: check that the network is still this runner's; pump it
        /// with transport polling; handle host loss, recovery and rebinding; update reports and
        /// menus; send a guest's inputs for each due target tick; advance the loop; then pump again
        /// without polling. Every early exit that keeps the scene still calls
        /// BeginPresentationFrame so views keep drawing.
        /// </summary>
        private void RunAuthorityFrame(float deltaTime)
        {
            GuestCastPresses = Buttons.None;
            var network = RunLaunch.AuthorityNetwork;
            // A replaced or missing network, or a runner already leaving, only presents.
            if (network == null || network != _authorityNetwork || _authorityLeaving)
            {
                Loop?.BeginPresentationFrame(1f, true);
                return;
            }
            // While recovery blocks input, queued casts and local prediction are dropped, so
            // nothing predicted before the block survives it.
            if (PartyPump.RecoveryBlocksInput)
            {
                _authorityCasts.Clear();
                _authorityLoop.ResetLocalPrediction();
                Loop.BeginPresentationFrame(1f, true);
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // Actions staged up to this frame are sealed before the network is pumped.
            network.SealActionsBeforeFrame(Time.frameCount);
            PumpAuthorityNetwork(network, now, pollTransport: true);
            // A closed party forgets its recovery state before going home, so the home scene does
            // not try to resume it.
            if (RunLaunch.Party?.HostClosed == true)
            {
                PartyPump.ForgetRecovery();
                PartyPump.GoHome("The host closed the party");
                return;
            }
            if (PartyPump.OfferAuthorityRecovery())
            {
                _authorityCasts.Clear();
                _authorityLoop.ResetLocalPrediction();
                Loop.BeginPresentationFrame(1f, true);
                return;
            }
            if (network.HostLost)
            {
                PartyPump.GoHome("The host closed the party");
                return;
            }
            // When the loop needs a fresh guest binding, the same scene is reloaded, which runs
            // AwakeAuthority again.
            if (_authorityLoop.RequiresGuestRebind)
            {
                _authorityLeaving = true;
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
                return;
            }
            if (network.HostSession == null)
                PlayerId = network.Admission.Welcome.Actor; // Follow host-confirmed seat rebind.
            var reports = AuthorityRunReports.For(network);
            // Reports are observed before and after a local run begins, so the begin takes effect
            // within the same frame.
            reports.ObserveLocal();
            if (_mode == SceneMode.Run && Conflux.UI.RunReportRecorder.CanRecord(Loop.World.Run))
                reports.BeginLocalRun(_authorityReportPhase, PlayerId);
            reports.ObserveLocal();
            // A guest whose host-confirmed phase does not match this scene waits for the load.
            if (network.HostSession == null
                && network.Admission.Welcome.Phase > 0
                && (_mode == SceneMode.Hub)
                    != (network.Admission.Welcome.Kind == AuthorityGamePhase.Hub))
                return;
            // Refused action results are only logged; other outcomes are drained and dropped here.
            while (network.TryTakeActionResult(out var actionResult))
                if (actionResult.Outcome == AuthorityActionOutcome.Refused)
                    Debug.LogWarning($"[Authority] action refused: {actionResult.Refusal}");
            // A pause is checked after the network pump, so the connection keeps being serviced
            // while the app is paused.
            if (_applicationPaused)
            {
                _authorityCasts.Clear();
                _authorityLoop.ResetLocalPrediction();
                Loop.BeginPresentationFrame(1f, true);
                return;
            }
            UpdateMenu();
            if (_mode == SceneMode.Hub)
            {
                // In the hub, a visible summary forces the run-over screen instead of the skill
                // tree.
                if (AuthoritySummaryVisible) Screens.Apply(ScreenInput.RunOver, Service.None);
                else UpdateHubTree();
            }
            else if (!Spectating) UpdateScreens();
            HandleSpectatePress();
            FlushDeferredPing();

            var localActor = Loop.World.FindPlayer(PlayerId);
            // A guest is also blocked until its network is ready and its timing is fresh at time
            // now.
            bool blocked = _applicationPaused || AuthoritySummaryVisible || Overlays.BlocksInput
                || FloorIntroHeld || localActor == null || !localActor.Alive
                || (network.HostSession == null && (!network.Ready || !network.Timing.Fresh(now)));
            bool viewActive = Screens.Current != RunScreen.None;
            _input.ApplyAuthorityInputMask(blocked, viewActive);
            if (blocked || viewActive) _authorityCasts.Clear();
            // Presses are observed once per frame, and the edge tracker notes them against the
            // frame count. ReadAuthorityInput later takes them from there for the next input.
            var observedPresses = LocalPresses;
            _authorityEdges.Note(Time.frameCount, observedPresses, blocked, viewActive);
            if (network.HostSession == null)
            {
                if (!blocked && !viewActive)
                    GuestCastPresses = observedPresses & ~Buttons.Dash;
                // At most 8 inputs go out per frame. Each iteration asks the loop for the next due
                // target after the last one sent, predicts the input locally, and sends it.
                if (network.Ready)
                {
                    int budget = 0;
                    while (budget++ < 8)
                    {
                        if (!_authorityLoop.TryInputTarget(now, _authorityLastTarget,
                                out int target, out bool paused))
                        {
                            // Failing for a pause stops sending but keeps the local input. Any
                            // other failure also clears it, so it does not pile up for a later
                            // target.
                            if (paused) break;
                            _input.ClearAllInput();
                            break;
                        }
                        _authorityLastTarget = target;
                        var input = ReadAuthorityInput(PlayerId, target);
                        _authorityLoop.PredictLocalInput(input, now);
                        network.SendInput(input);
                    }
                }
                else
                {
                    // A guest that is not ready restarts target selection from 0 once it is.
                    _authorityLastTarget = 0;
                    _input.ClearAllInput();
                }
            }
            // The loop advances after inputs are sent, so this frame's prediction already includes
            // them.
            _authorityLoop.Advance(deltaTime, now);
            OpenAuthorityHubAfterExpedition(reports);
            if (_authorityLeaving) return;
            if (_paced) EnsureOverlay();
            ClearBeats.Observe(Loop);

            // Clear named modals whenever the host-coordinated generation advances.
            int generation = network.Client is { } observer
                ? observer.RoomGeneration
                : network.HostSession?.ContextRevision ?? 0;
            if (_authorityRoom != 0 && generation != _authorityRoom)
                Screens.Apply(ScreenInput.RoomChanged, Service.None);
            _authorityRoom = generation;
            // The second pump does not poll the transport; it only lets the network send what this
            // frame produced.
            PumpAuthorityNetwork(network, now, pollTransport: false);
        }

        /// <summary>
        /// Pumps the authority network inside a network timing probe, optionally polling the active
        /// transport first through PartyPump.
        /// </summary>
        private static void PumpAuthorityNetwork(
            AuthorityGameNetwork network, double now, bool pollTransport)
        {
            using var timing = FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.Network);
            if (pollTransport)
                PartyPump.PollFromAuthorityFrame(RunLaunch.ActiveTransport);
            network.Pump(now, 8);
        }

        /// <summary>
        /// Host-only start of a run or practice from the hub. It is refused while leaving, while
        /// the summary or a party door is busy, before the hub countdown has finished, when any
        /// participating guest seat from 2 to 4 has no actor yet, or when the host has no class. On
        /// success, the practice vote picks practice over a run and the run scene loads.
        /// </summary>
        public bool TryStartAuthorityRun()
        {
            if (!AuthorityHost || _authorityLeaving || AuthoritySummaryVisible ||
                PartyDoor.Busy || Loop.World.Hub == null ||
                !Loop.World.Hub.CountdownDone(Loop.World.Tick))
                return false;
            for (int seat = 2; seat <= 4; ++seat)
                if (_authorityNetwork.HostSession.Seats.TryGetSeat(seat, out var view) &&
                    view.ActorId == 0 && _authorityNetwork.CanParticipateInHub(seat))
                    return false;

            var local = Loop.World.FindPlayer(PlayerId);
            if (local == null || local.HubClass < 0) return false;
            RunLaunch.Claim((ClassId)local.HubClass);
            if (Loop.World.Hub.PracticeVoted) RunLaunch.StartPractice(); else RunLaunch.StartRun();
            _authorityLeaving = true;
            SceneManager.LoadScene(RunSceneName);
            return true;
        }

        public string RunRecordingId { get; private set; }

        /// <summary>
        /// Starts recording a run. Any previous recording is closed first, and seat 1 is stamped
        /// with the signed-in account id, or empty. A failure to begin is logged and leaves both
        /// the recorder and RunRecordingId null.
        /// </summary>
        private void BeginRunRecording(Simulation sim, int worldSeed, int runSeed,
            ClassId[] classes, RunRecordingSeat[] seats)
        {
            EndRunRecording();
            string id = System.Guid.NewGuid().ToString("N");
            if (seats.Length > 0 && seats[0].SeatId == 1)
                seats[0] = new RunRecordingSeat(1, seats[0].ActorId, seats[0].Kind,
                    RelayTransport.SignedInPlayerId ?? "");
            var start = new RunRecordingStart
            {
                RunId = id,
                GameVersion = GameVersion.Current,
                Fingerprint = Resources.Load<TextAsset>("ConfluxReplayContent")?.text.Trim() ?? "",
                BuildKind = Application.isEditor ? RunBuildKind.Editor
                    : Debug.isDebugBuild ? RunBuildKind.Development : RunBuildKind.Release,
                WorldSeed = worldSeed,
                RunSeed = runSeed,
                Classes = classes,
                Seats = seats,
            };
            try
            {
                _runRecorder = new RunRecordingFiles(RunArchiveStore.RecordingsFolder)
                    .Begin(sim, start);
                _runRecorderWorld = sim.World;
                RunRecordingId = id;
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"Run recording could not start: {exception.Message}");
            }
        }

        /// <summary>
        /// Closes the current recording, if any, against the world it was begun on. A failure that
        /// stopped it early is logged first. All recording state is cleared in every case.
        /// </summary>
        private void EndRunRecording()
        {
            if (_runRecorder != null)
            {
                if (!_runRecorder.Active && _runRecorder.Failure != null)
                    Debug.LogWarning($"Run recording stopped: {_runRecorder.Failure}");
                _runRecorder.Close(_runRecorderWorld);
            }
            _runRecorder = null;
            _runRecorderWorld = null;
            RunRecordingId = null;
        }

        /// <summary>
        /// Closes the open recording, then lets RunRecordingFiles drain whatever it still has
        /// pending before the app exits.
        /// </summary>
        private void OnApplicationQuit()
        {
            EndRunRecording();
            RunRecordingFiles.DrainOnQuit();
        }

        public System.Func<bool> RunEndPresentationReady { get; set; }
        /// <summary>
        /// Bots are configured only in the hub, never under stress. On the authority path only the
        /// host may configure them; in lockstep only a solo machine may.
        /// </summary>
        public bool CanConfigureBots => Loop?.World.Hub != null && !Stress
            && (UsesAuthority ? AuthorityHost : _session == null);

        /// <summary>
        /// The bot choice shown for a seat. On the authority path a host reads its session and a
        /// guest reads its hub welcome for seats 2 to 4; elsewhere it is default. A lockstep party
        /// has none, and solo play refreshes the human classes before reading local choices.
        /// </summary>
        public BotChoice BotChoiceFor(int seat)
        {
            if (Loop?.World.Hub == null || Stress) return default;
            if (UsesAuthority)
            {
                if (_authorityNetwork != RunLaunch.AuthorityNetwork) return default;
                if (AuthorityHost) return _authorityNetwork.HostSession.BotChoiceFor(seat);
                var welcome = _authorityNetwork.Admission.Welcome;
                return welcome.Kind == AuthorityGamePhase.Hub
                    && seat >= 2 && seat <= 4
                    ? welcome.BotChoices[seat - 1] : default;
            }
            if (_session != null) return default;
            SyncLocalBotHumans();
            return RunLaunch.LocalBotChoices.For(seat);
        }

        /// <summary>
        /// Tells the local bot choices which classes the humans hold, so they can take those into
        /// account. Players without a hub class (negative) are skipped.
        /// </summary>
        private void SyncLocalBotHumans()
        {
            _localHumans.Clear();
            foreach (var player in Loop.World.Players)
                if (player.HubClass >= 0) _localHumans.Add((ClassId)player.HubClass);
            RunLaunch.LocalBotChoices.SetHumanClasses(_localHumans, 0);
        }

        /// <summary>
        /// On the authority path this goes to the host session, which CanConfigureBots guarantees
        /// exists; solo play goes to the local choices.
        /// </summary>
        public bool SelectBot(int seat, int cls, BotTheme theme)
        {
            if (!CanConfigureBots) return false;
            if (UsesAuthority) return _authorityNetwork.HostSession.SelectBot(seat, cls, theme);
            SyncLocalBotHumans();
            return RunLaunch.LocalBotChoices.Select(seat, cls, theme, 0);
        }

        /// <summary>
        /// Bot names are seeded by the party session id when on the current authority network, and
        /// by a fixed solo seed otherwise.
        /// </summary>
        public string BotNameForSeat(int seat)
        {
            int session = !UsesAuthority || _authorityNetwork != RunLaunch.AuthorityNetwork
                ? PlayerNames.SoloBotNameSeed
                : _authorityNetwork.HostSession?.SessionId
                    ?? _authorityNetwork.Admission.Welcome.Session;
            return PlayerNames.PartyBotName(session, seat);
        }

        /// <summary>
        /// Finds the seat of a bot actor, or 0. In solo play a bot's actor id is returned unchanged
        /// when the bot party holds it. On the authority path, seats 2 to 4 are checked in the
        /// host's seats or the guest's welcome roster.
        /// </summary>
        public int BotSeatForActor(int actor)
        {
            if (!UsesAuthority)
                return _bots?.Contains(actor) == true ? actor : 0;
            if (_authorityNetwork != RunLaunch.AuthorityNetwork) return 0;
            for (int seat = 2; seat <= 4; ++seat)
            {
                if (AuthorityHost)
                {
                    if (_authorityNetwork.HostSession.Seats.TryGetSeat(seat, out var view) &&
                        view.Kind == AuthoritySeatKind.Bot && view.ActorId == actor)
                        return seat;
                }
                else
                {
                    var record = _authorityNetwork.Admission.Welcome.Roster[seat - 1];
                    if (record.IsBot && record.Actor == actor) return seat;
                }
            }
            return 0;
        }

        /// <summary>
        /// A guest only trusts its welcome's bot loadouts in the dungeon phase, when the client's
        /// epoch matches the welcome phase and the loop steps the network's world. All four roster
        /// entries are scanned, including seat 1's.
        /// </summary>
        public bool TryGetBotLoadout(int actor, out BotLoadout loadout)
        {
            loadout = default;
            if (UsesAuthority)
            {
                if (_authorityNetwork != RunLaunch.AuthorityNetwork) return false;
                if (AuthorityHost) return _authorityNetwork.HostSession.Bots.TryGetLoadout(actor, out loadout);
                var welcome = _authorityNetwork.Admission.Welcome;
                if (welcome.Kind != AuthorityGamePhase.Dungeon ||
                    _authorityNetwork.Client?.Epoch != welcome.Phase || Loop.World != _authorityNetwork.World)
                    return false;
                for (int seat = 0; seat < 4; ++seat)
                    if (welcome.Roster[seat].IsBot && welcome.Roster[seat].Actor == actor &&
                        welcome.BotChoices[seat].Present)
                    {
                        loadout = welcome.BotChoices[seat].Loadout;
                        return true;
                    }
                return false;
            }
            return _bots != null && _bots.TryGetLoadout(actor, out loadout);
        }

        public float NetClock { get; private set; }
        /// <summary>
        /// True while paused, while resuming from the background, or while an observer catches up.
        /// In any of these, presses, movement and queued actions are ignored.
        /// </summary>
        public bool PresentationSuppressed =>
            _applicationPaused || _foregroundRecovery || ObserverCatchingUp;

        /// <summary>
        /// Applies a platform pause or resume once per change. On the authority path, actions are
        /// sealed as of the next frame, a host suspends or resumes its session, and a resuming
        /// guest asks for the host's current baseline. Both then reset their targets, press edges
        /// and casts. Lockstep drops its queued actions and pings, and on resume enters foreground
        /// recovery.
        /// </summary>
        public void SetApplicationPaused(bool paused)
        {
            if (_applicationPaused == paused) return;
            _applicationPaused = paused;
            _input?.ClearAllInput();
            if (UsesAuthority)
            {
                var network = RunLaunch.AuthorityNetwork;
                network.SealActionsBeforeFrame(Time.frameCount + 1);
                if (AuthorityHost) network.SetHostSuspended(paused);
                else if (!paused)
                {
                    // On return, ask the host to resume from its current state.
                    network.RequestCurrentBaseline();
                    PartyPump.ReturnFromBackground();
                }
                _authorityLastTarget = 0;
                _authorityEdges.Clear();
                _authorityCasts.Clear();
                _authorityPressButtons = Buttons.None;
                _authorityPressExpires = 0;
                _foregroundRecovery = false;
                _choiceClosed = false;
                return;
            }
            _actions.Clear();
            _pings.Clear();
            _choiceClosed = false;
            if (!paused) BeginForegroundRecovery();
        }

        /// <summary>
        /// Starts a lockstep catch-up: only with a net and a loop, and not once the run is over.
        /// Queued actions and pings are dropped, because they belong to a moment this machine has
        /// fallen behind.
        /// </summary>
        public void BeginForegroundRecovery()
        {
            if (Net == null || Loop == null || Loop.World.Run?.Over == true) return;
            _foregroundRecovery = true;
            _input?.ClearAllInput();
            _actions.Clear();
            _pings.Clear();
            _choiceClosed = false;
        }
        public GameLoop Loop { get; private set; }
        public Sandbox Sandbox { get; private set; }
        public int PlayerId { get; private set; }
        public bool Stress { get; private set; }
        public SceneMode Mode => _mode;
        public HubData Hub => _hub;
        public LocalPlayerInput Input => _input;
        public NetLoop Net { get; private set; }
        public bool HasNet => Net != null;
        public bool ObserverCatchingUp { get; private set; }
        public RunWire Wire { get; private set; }
        // A display copy of the player id, so the connection readout can label its triple
        // without each of those consumers reaching into Loop.
        public int LocalPlayerId => PlayerId;

        /// <summary>
        /// The input delay, in seconds. Zero on a machine alone.
        /// </summary>
        public float InputDelaySeconds => Net == null ? 0f
            : (float)((SimScalar)Net.InputDelayTicks * Tuning.TickSeconds);
        /// <summary>
        /// 0 offline.
        /// </summary>
        public int LocalInputDelayTicks => Net?.InputDelayTicks ?? 0;

        // Presentation must point with the exact aim later included in the sealed command.
        public bool TrySentAim(int ahead, out Vec2 aim)
        {
            aim = default;
            if (Net == null || Net != _sentAimNet || ahead < 1) return false;
            int tick = Net.Tick + ahead - 1, slot = tick & (_sentAim.Length - 1);
            if (_sentAimTick[slot] != tick) return false;
            aim = _sentAim[slot];
            return true;
        }
        /// <summary>
        /// Stores a filed aim in an 8-slot ring keyed by tick. When the net changes, all slots are
        /// reset to -1, so aims from an earlier net are never returned.
        /// </summary>
        private void RememberSentAim(int tick, Vec2 aim)
        {
            if (_sentAimNet != Net)
            {
                _sentAimNet = Net;
                for (int i = 0; i < _sentAimTick.Length; ++i) _sentAimTick[i] = -1;
            }
            int slot = tick & (_sentAim.Length - 1);
            _sentAimTick[slot] = tick;
            _sentAim[slot] = aim;
        }

        // The tick a command filed now takes effect on. Zero offline.
        public int NextLocalCommandTick => Net == null ? 0 : Net.Tick + InputDelayTicks;

        // No input is read while the floor intro holds the room.
        private bool FloorIntroHeld => FloorIntroRules.Active(Loop?.World, Loop?.World.Tick ?? 0);

        /// <summary>
        /// Presses are masked by whether a screen is open, and are empty under stress, suppressed
        /// presentation, a blocking overlay or the floor intro.
        /// </summary>
        public Buttons LocalPresses => _input != null && !Stress && !PresentationSuppressed
                && !Overlays.BlocksInput && !FloorIntroHeld
                ? LocalPlayerInput.Mask(_input.PressedThisFrame,
                    Screens.Current != RunScreen.None) : Buttons.None;

        public Vec2 LocalMove => _input != null && !Stress && !PresentationSuppressed
                && !Overlays.BlocksInput && !FloorIntroHeld
                ? _input.HeldMove : Vec2.Zero;

        /// <summary>
        /// Projects the pointer onto the ground through the main camera, which is looked up again
        /// whenever the cached one is gone.
        /// </summary>
        public bool TryLocalAim(out Vec2 aim)
        {
            aim = Vec2.Zero;
            if (_input == null || Stress || Overlays.BlocksInput) return false;
            if (_camera == null) _camera = Camera.main;
            return _input.TryPointOnGround(_camera, out aim);
        }

        /// <summary>Host display rate relative to sim; 1 neutral, under 1 slows toward input.</summary>
        public float Stretch => _stretch;
        public int InputLead => _inputLead;

        /// <summary>
        /// 0 when the session is unstarted or the transport id is unmapped.
        /// </summary>
        public int PlayerIdOf(int transportId) => _session?.SessionIdOf(transportId) ?? 0;

        public RunState Run => Loop?.World.Run;

        /// <summary>
        /// True only for a run join that has been restored; such a machine watches until it is
        /// seated.
        /// </summary>
        public bool Spectating => _join != null && _join.JoinsARun && _join.State == JoinState.Restored;

        /// <summary>
        /// True when this machine's player is dead in a run while someone else still lives. A full
        /// wipe does not count as fallen.
        /// </summary>
        public bool Fallen
        {
            get
            {
                var world = Loop?.World;
                if (world == null || world.Run == null || Spectating) return false;
                var mine = world.FindPlayer(PlayerId);
                return mine != null && !mine.Alive && AnyoneAlive(world);
            }
        }

        public bool Observing => Spectating || Fallen;

        private int _watching;
        /// <summary>
        /// Repairs the watched id every time it is read, so a stale or dead target moves on to a
        /// living one.
        /// </summary>
        public int Watching
        {
            get
            {
                var world = Loop?.World;
                if (world == null || world.Players.Count == 0) return 0;
                _watching = WatchOrFirst(world, _watching);
                return _watching;
            }
        }

        /// <summary>
        /// Moves the watch on to the next eligible player after the current one.
        /// </summary>
        public void WatchNext()
        {
            var world = Loop?.World;
            if (world == null || world.Players.Count == 0) return;
            _watching = WatchAfter(world, Watching);
        }

        /// <summary>
        /// The primary button cycles the watched player, but only for an observer with no overlay,
        /// no floor intro and no screen open.
        /// </summary>
        private void HandleSpectatePress()
        {
            if (_input != null && Observing && !Overlays.Any && FloorIntroHeld == false
                && Screens.Current == RunScreen.None && (_input.PressedThisFrame & Buttons.Primary) != 0)
                WatchNext();
        }

        public static bool AnyoneAlive(SimWorld world)
        {
            foreach (var player in world.Players)
                if (player.Alive) return true;
            return false;
        }

        /// <summary>
        /// `current` while they live, or while nobody does.
        /// </summary>
        public static int WatchOrFirst(SimWorld world, int current)
        {
            bool anyone = AnyoneAlive(world);
            var held = world.FindPlayer(current);
            if (held != null && (held.Alive || !anyone)) return current;
            return WatchAfter(world, 0);
        }

        /// <summary>
        /// The next player id after `current`, wrapping to the lowest. With no one alive it
        /// walks the dead instead.
        /// </summary>
        public static int WatchAfter(SimWorld world, int current)
        {
            bool living = AnyoneAlive(world);
            int next = 0, first = int.MaxValue;
            foreach (var player in world.Players)
            {
                if (living && !player.Alive) continue;
                first = System.Math.Min(first, player.Id);
                if (player.Id > current && (next == 0 || player.Id < next)) next = player.Id;
            }
            return next != 0 ? next : (first != int.MaxValue ? first : 0);
        }

        // Lets another screen consume the cancel key before the menu sees it.
        public System.Func<bool> ClaimCancel { get; set; }

        public Service Prompt { get; private set; }
        public Vec2 ServicePoint => Run?.ServicePoint ?? Vec2.Zero;

        /// <summary>
        /// The run's service bounds give a rectangle; without them, a circle of radius 0.5 around
        /// the service point is used.
        /// </summary>
        public Footprint ServiceFootprint =>
            Run?.ServiceBounds is { } bounds ? Footprint.Rect(bounds) : Footprint.Circle(ServicePoint, 0.5f);
        /// <summary>
        /// The plain stress sandbox supplies its own arena layout; every other case reads the run's
        /// layout.
        /// </summary>
        public RoomLayout Layout => Stress && _worstStress == null ? _stressLayout : Run?.Layout;
        public WorstRoomStress WorstStress => _worstStress;

        /// <summary>
        /// The base seed: used as-is for the hub and stress, and passed through RunLaunch.SeedFor
        /// for runs.
        /// </summary>
        [SerializeField] private int _seed = 1;
        public const int StressSeed = 1337;
        private RoomLayout _stressLayout;
        private WorstRoomStress _worstStress;
        private bool _worst;

        /// <summary>
        /// A single-element array reused as the solo command list every tick.
        /// </summary>
        private readonly PlayerCommand[] _commands = new PlayerCommand[1];
        private readonly System.Collections.Generic.List<PlayerCommand> _stressCommands = new();
        private readonly System.Collections.Generic.List<PlayerAction> _actions = new();
        private readonly System.Collections.Generic.List<PlayerAction> _pings = new();
        /// <summary>
        /// An 8-slot ring indexed by tick &amp; 7. Its length must stay a power of two for that
        /// mask to work.
        /// </summary>
        private readonly int[] _sentAimTick = { -1, -1, -1, -1, -1, -1, -1, -1 };
        private readonly Vec2[] _sentAim = new Vec2[8];
        private NetLoop _sentAimNet;
        private readonly System.Collections.Generic.List<ClassId> _localHumans = new(1);
        private UnityEngine.Camera _camera;
        /// <summary>
        /// The command source the loop pulls from: ReadCommands normally, ReadStressCommands under
        /// stress.
        /// </summary>
        private System.Func<System.Collections.Generic.IReadOnlyList<PlayerCommand>> _readCommands;
        /// <summary>
        /// Only set for solo runs with bots; it turns the single human command into commands for
        /// every caster.
        /// </summary>
        private BotParty _bots;
        /// <summary>
        /// The landing tick of the last filed choice. Queue refuses new choices until the world
        /// passes it.
        /// </summary>
        private int _pendingTick = NoChoicePending;
        /// <summary>
        /// The landing tick already filed, so each landing tick gets one local command however many
        /// times the loop pulls.
        /// </summary>
        private int _filedTick = NoTickFiled;
        /// <summary>
        /// -1 until the first Update, so the first frame never looks like a gap.
        /// </summary>
        private float _lastNetworkFrame = -1f;
        private Service _lastPrompt;
        /// <summary>
        /// The lockstep display rate multiplier; 1 is neutral.
        /// </summary>
        private float _stretch = 1f;
        private readonly StallWatch _stalls = new();
        private readonly System.Collections.Generic.List<LinkRoundTrip> _roundTrips = new();
        public Overlays Overlays { get; } = new Overlays();
        public ClearBeatClock ClearBeats { get; } = new ClearBeatClock();

        public ScreenFlow Screens { get; } = new ScreenFlow();
        /// <summary>
        /// Parallel lists: a transport id, and how many times it had asked when it was last
        /// answered.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _finishedWith = new();
        private readonly System.Collections.Generic.List<int> _finishedAsking = new();
        private readonly PingOutbox _deferredPing = new PingOutbox();

        public const string HubSceneName = "Hub";
        public const string RunSceneName = "DungeonRoom";

        /// <summary>
        /// Hands in a lockstep party. It must come before Awake, which builds the world from
        /// whatever session is present at that moment.
        /// </summary>
        public void SetParty(Session session, ClassId[] classes, IPartyTransport transport = null,
            System.Action reconnect = null, System.Action<string> giveUp = null)
        {
            if (_awakeRan)
                throw new System.InvalidOperationException(
                    "SetParty must be called before Awake runs. Awake has already built this runner's simulation, " +
                    "so a session handed in now would be stored and never read — the runner would silently stay " +
                    "solo instead of failing where the mistake was made.");
            _session = session;
            _partyClasses = classes;
            _transport = transport;
            _reconnect = reconnect;
            _giveUp = giveUp;
        }

        /// <summary>
        /// Hands in a restored join. It is checked against the scene: a hub takes a hub join, a run
        /// takes a run join, and any other mode rejects both.
        /// </summary>
        public void SetJoin(JoinClient join)
        {
            if (_awakeRan)
                throw new System.InvalidOperationException(
                    "SetJoin must be called before Awake runs; Awake has already built this runner's own world, " +
                    "and the joined one would be stored and never stepped");
            if (_mode == SceneMode.Hub ? join.JoinsARun : _mode != SceneMode.Run || !join.JoinsARun)
                throw new System.InvalidOperationException(
                    $"SetJoin was handed a {(join.JoinsARun ? "run's" : "hub's")} join in {_mode} mode; a hub takes a " +
                    "hub's join and a run takes a join into a run in progress");
            if (join.State != JoinState.Restored)
                throw new System.ArgumentException(
                    $"this join is {join.State}, not {JoinState.Restored}: there is no world, session or loop to step yet",
                    nameof(join));
            _join = join;
        }

        /// <summary>
        /// Takes the session, net and wire from the join and subscribes to them. A local drop is
        /// routed to OnDroppedHere here, so WatchTheJoin reports it as a failed join rather than
        /// leaving at once.
        /// </summary>
        private void AdoptJoin()
        {
            _session = _join.Session;
            Net = _join.Net;
            _session.Dropped += OnPlayerDropped;
            _session.Arrived += OnPlayerArrived;
            Net.Desynced += OnDesynced;
            Net.LocalPlayerDropped += OnDroppedHere;
            Wire = _join.Wire;
            _join.Adopt(() => NetClock, OnWireRefused);
        }

        /// <summary>
        /// A hub join: the restored world's player ids must match the session one for one before
        /// the local player id is taken from the session.
        /// </summary>
        private void TakeTheJoin()
        {
            AdoptJoin();
            var sim = _join.Simulation;
            RequireHubIdSpace(sim.World);
            PlayerId = _session.LocalPlayerId;
            Loop = new GameLoop(sim);
            _filedTick = NoTickFiled;
            _pendingTick = NoChoicePending;
            _actions.Clear();
            _pings.Clear();
            _choiceClosed = false;
        }

        /// <summary>
        /// A run join steps the join's simulation as it stands, with no id check, since the joiner
        /// is seated later.
        /// </summary>
        private void TakeTheRunJoin()
        {
            AdoptJoin();
            PlayerId = _session.LocalPlayerId;
            Loop = new GameLoop(_join.Simulation);
            _filedTick = NoTickFiled;
            _pendingTick = NoChoicePending;
            _actions.Clear();
            _pings.Clear();
            _choiceClosed = false;
        }

        /// <summary>
        /// Chooses and builds the scene's world. Authority takes precedence unless stress is
        /// requested. Otherwise, in order, the runner takes a carried run join, a queued party, a
        /// hub join, or a hub session or listener. Then it builds the hub, stress sandbox or run,
        /// and wires the loop's command source.
        /// </summary>
        private void Awake()
        {
            // Allocation-free injected clock.
            _networkClock = new NetworkClock(() => Time.realtimeSinceStartupAsDouble);
            _awakeRan = true;
            PlayerNames.Use(this);
            if (_input == null || (_mode == SceneMode.Hub && _hub == null))
            {
                Debug.LogError("SimRunner needs a local input (and, in the hub, a hub).", this);
                enabled = false;
                return;
            }
            Stress = StressMode.Requested(System.Environment.GetCommandLineArgs(), _mode);
            // Evaluated at call time, so it always reads the current loop and player.
            _input.RecastIdForSlot = slot =>
            {
                var observed = Loop?.World;
                return RecastRules.TargetId(observed, observed?.FindPlayer(PlayerId), slot);
            };
            if (!Stress && RunLaunch.AuthorityNetwork != null)
            {
                AwakeAuthority();
                return;
            }
            _worst = Stress && StressMode.WorstRequested(System.Environment.GetCommandLineArgs());
            if (Stress)
            {
                // Uncap the frame rate for the stress scene only.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
            }

            bool hubMode = _mode == SceneMode.Hub;
            // A run join queued by GoWatchTheRun before the scene reload is picked up here.
            if (_session == null && _join == null && !hubMode && !Stress
                && RunLaunch.TakeRunJoin(out var carried))
                _join = carried;
            if (!hubMode && _join != null)
            {
                TakeTheRunJoin();
                _readCommands = ReadCommands;
                return;
            }
            if (_session == null && !hubMode && !Stress
                && RunLaunch.TakeParty(out var session, out var takenClasses))
            {
                _session = session;
                _partyClasses = takenClasses;
            }
            if (hubMode && _join != null)
            {
                TakeTheJoin();
                _readCommands = ReadCommands;
                return;
            }
            // With a party but no join in the hub: a hub session means this machine admits others.
            // Without one, unless joining was stopped, it listens through the party for the host's
            // hub.
            if (_session == null && hubMode && RunLaunch.Party != null)
            {
                _session = RunLaunch.Party.HubSession();
                if (_session != null) _letsPeopleIn = true;
                else if (!RunLaunch.StoppedJoining) _listenThrough = RunLaunch.Party;
            }
            if (_session != null && Stress)
            {
                throw new System.InvalidOperationException(
                    $"SimRunner was handed a session for {_mode} mode (stress), but the stress sandbox " +
                    "cannot honour one: its local player id comes straight from Sandbox.AddPlayer, with " +
                    "no relationship to Session.LocalPlayerId, and StressPilot's extra casters hold sim " +
                    "ids no session player owns.");
            }
            if (_session != null)
            {
                // Lockstep commands land InputDelayTicks after they are filed.
                Net = new NetLoop(_session, new TickBarrier(InputDelayTicks));
                _session.Dropped += OnPlayerDropped;
                _session.Arrived += OnPlayerArrived;
                Net.Desynced += OnDesynced;
                Net.LocalPlayerDropped += OnDroppedFromParty;
                foreach (int id in _session.Players) _session.Heard(id, 0);
                if (_transport == null) _transport = RunLaunch.ActiveTransport;
                if (_transport != null)
                {
                    Wire = new RunWire(Net, _session, _transport, () => NetClock) { Version = GameVersion.Current };
                    Wire.Refused += OnWireRefused;
                    if (_letsPeopleIn)
                    {
                        // The hub is announced now and again every 3 seconds while it lets people
                        // in.
                        Wire.OpenHub();
                        _nextHubOpen = NetClock + HubOpenRepeatSeconds;
                    }
                    // A run host also admits joiners mid-run and names seats 1 to 4 from the
                    // queued auth ids, at most four.
                    if (!hubMode && _session.IsHost)
                    {
                        _letsJoinersIn = true;
                        var ids = RunLaunch.TakeSeatAuthIds();
                        if (ids != null)
                            for (int i = 0; i < ids.Length && i < 4; i++)
                                Wire.NameSeat(i + 1, ids[i]);
                    }
                }
            }
            int runSeed = Stress || hubMode ? _seed : RunLaunch.SeedFor(_seed);
            if (_worst)
                _worstStress = new WorstRoomStress(
                    runSeed, StressMode.BossRequested(System.Environment.GetCommandLineArgs()),
                    StressMode.KitRequested(System.Environment.GetCommandLineArgs()),
                    StressMode.BotsRequested(System.Environment.GetCommandLineArgs()));
            // The plain stress scene uses a fixed arena seed, so every stress session sees the
            // same room.
            if (Stress && !_worst)
                _stressLayout = RoomGen.Build(StressSeed, 1, 1,
                    new RoomSpec(RoomReward.Gold), RoomArchetype.Arena);
            // Hub mode builds no room: the hall is the world.
            var shape = hubMode ? _hub.ToShape()
                : Stress && !_worst ? _stressLayout.Shape : RoomShape.Empty;
            var sim = _worst ? _worstStress.Sim : new Simulation(shape, runSeed);
            if (_worst)
                PlayerId = _worstStress.LocalPlayerId;
            else if (Stress)
            {
                // One caster only.
                Sandbox = new Sandbox(_stressLayout.PlayerSpawn, _stressLayout.EnemySpawns);
                PlayerId = Sandbox.AddPlayer(sim.World).Id;
            }
            else if (hubMode)
            {
                sim.World.StartHub(_hub.Portal,
                    _hub.HasPracticePortal ? _hub.PracticePortal : null,
                    _hub.PracticeFacing, _hub.RunGateRadius);
                // A solo hub seats one player; a party hub seats one per session player.
                int count = _session != null ? _session.Players.Count : 1;
                bool waystone = RunLaunch.TakeWaystoneArrival() && count == 1 && _hub.HasWaystone;
                for (int i = 0; i < count; i++)
                    sim.World.AddPlayer(waystone ? _hub.WaystoneArrival : HubSeat(_hub.PlayerSpawn, i, count), default, default);
                if (_session == null) PlayerId = sim.World.Players[0].Id;
                else
                {
                    RequireHubIdSpace(sim.World);
                    PlayerId = _session.LocalPlayerId;
                }
            }
            else
            {
                ClassId[] classes;
                int self;
                if (_session != null)
                {
                    classes = _partyClasses;
                    // The local caster's index is its position in the session's player order, or 0
                    // if the id is not found.
                    self = PartyIndexOf(_session.LocalPlayerId);
                }
                else
                {
                    classes = new[] { RunLaunch.ClassFor(RunLaunch.LastClass) };
                    self = 0;
                }
                bool practice = RunLaunch.TakePractice();
                bool soloBots = _session == null && !practice;
                // Solo runs fill seats 2 to 4 with bots from the local bot choices. A classes
                // array of one entry is resized to four, and entries 1 to 3 take the chosen bot
                // classes.
                if (soloBots)
                {
                    _bots = new BotParty();
                    RunLaunch.LocalBotChoices.SetHumanClasses(new[] { classes[0] }, 0);
                    System.Array.Resize(ref classes, 4);
                    for (int i = 1; i < classes.Length; i++)
                    {
                        var chosen = RunLaunch.LocalBotChoices.For(i + 1).Loadout;
                        classes[i] = chosen.Class;
                        _bots.Add(i + 1, chosen);
                    }
                }
                var run = practice ? sim.StartPractice(classes)
                    : sim.StartRun(runSeed, classes);
                // Every caster after the first in a solo bot run is marked as a bot actor.
                if (soloBots)
                    for (int i = 1; i < run.Players.Count; i++)
                        run.SetBotActor(run.Players[i].PlayerId);
                // Session player ids are 1..N in ascending party order, the order the run's
                // casters are created in.
                if (_session != null) RequireOneIdSpace(run);
                PlayerId = run.Players[self].PlayerId;
                if (RunRecordingFiles.ShouldRecord(run, _session != null, Stress))
                {
                    var seats = new RunRecordingSeat[run.Players.Count];
                    for (int i = 0; i < seats.Length; ++i)
                        seats[i] = new RunRecordingSeat(i + 1, run.Players[i].PlayerId,
                            i > 0 && soloBots ? RunSeatKind.Bot : RunSeatKind.Human, "");
                    BeginRunRecording(sim, runSeed, runSeed, classes, seats);
                }
            }
            Loop = new GameLoop(sim);
            if (Stress) Loop.BeforeStep += _worstStress != null
                    ? _worstStress.BeforeStep : Sandbox.BeforeStep;
            // Only a run host seats joiners, after each step.
            if (_letsJoinersIn) Loop.AfterStep += ArriveAfterStep;
            _readCommands = Stress ? ReadStressCommands : ReadCommands;
            if (_listenThrough != null) StartListening();
        }

        /// <summary>
        /// Starts a hub join once a transport exists and the party knows the host's transport id
        /// (not -1); otherwise it tries again next frame. An identity is only sent when an account
        /// is signed in, and its class comes from preferences, then the claimed class, then the
        /// last class.
        /// </summary>
        private void StartListening()
        {
            var transport = _transport ?? RunLaunch.ActiveTransport;
            int hostTransportId = _listenThrough.HostTransportId;
            if (transport == null || hostTransportId == -1) return;
            _listenThrough = null;
            ClassId cls = Preferences.Class ?? RunLaunch.Claimed ?? RunLaunch.LastClass;
            string account = RelayTransport.SignedInPlayerId;
            JoinEnvelope.Identity? identity = !string.IsNullOrEmpty(account)
                ? new JoinEnvelope.Identity(account, cls)
                : null;
            _join = new JoinClient(transport, hostTransportId, _hub.ToShape(), _hub.PlayerSpawn,
                InputDelayTicks, GameVersion.Current, identity, !RunLaunch.WaitingForHub);
        }

        /// <summary>
        /// Times the frame, clears the catch-up flag and checks the network clock. A gap of more
        /// than half a second since the last Update starts foreground recovery, which only acts
        /// with a lockstep net.
        /// </summary>
        private void Update()
        {
            using var timing = FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.Runner);
            _paced = true;
            ObserverCatchingUp = false;
            float now = _networkClock.Now;
            if (_lastNetworkFrame >= 0f && now - _lastNetworkFrame > 0.5f)
                BeginForegroundRecovery();
            _lastNetworkFrame = now;
            ClearBeats.BeginFrame();
            RunFrame(Time.deltaTime);
        }

        /// <summary>
        /// One frame. Authority frames are delegated; otherwise this handles pause, session end and
        /// joins, then pumps the wire, updates screens and steps or catches up the lockstep loop.
        /// </summary>
        private void RunFrame(float deltaTime)
        {
            if (_authorityLoop != null)
            {
                RunAuthorityFrame(deltaTime);
                return;
            }
            if (_applicationPaused)
            {
                // While paused, the loop is asked to catch up zero ticks with input blocked.
                Loop?.CatchUp(0, _readCommands, true);
                return;
            }
            // The first frame after EndSession leaves exactly once: with the expired message, with
            // the host-closed message, or by loading the hub.
            if (_sessionOver)
            {
                if (_leftForHub) return;
                _leftForHub = true;
                if (_recoveryExpired)
                {
                    (_giveUp ?? PartyPump.GoHome)(RecoveryExpiredText);
                    return;
                }
                if (_hostGone)
                {
                    (_giveUp ?? PartyPump.GoHome)("The host closed the party");
                    return;
                }
                SceneManager.LoadScene(HubSceneName);
                return;
            }
            if (_rejoining) return;
            if (_listenThrough != null) StartListening();
            if (_join != null) WatchTheJoin();
            if (_rejoining || _sessionOver) return;

            // After a run ends, the wire is released and the loop advances with a zero step and no
            // commands, leaving only menus and screens live.
            if (_mode == SceneMode.Run && !Stress && Run?.Over == true)
            {
                ReleaseRunWire();
                UpdateMenu();
                if (!Spectating) UpdateScreens();
                Loop.Advance(0f, () => null);
                return;
            }

            if (Net != null)
            {
                // NetClock follows the real network clock when paced; otherwise it accumulates
                // frame time.
                NetClock = _paced ? _networkClock.Now : NetClock + deltaTime;
                if (Wire != null)
                {
                    Wire.Pump();
                    // Parsed as expired, or resuming while a send failed or the host is gone.
                    // Either ends the session with the expired message instead of waiting.
                    if (_recoveryExpired || _foregroundRecovery
                        && (Wire.SendFailed || RunLaunch.Party?.HostGone == true))
                    {
                        _recoveryExpired = true;
                        EndSession();
                        _leftForHub = true;
                        (_giveUp ?? PartyPump.GoHome)(RecoveryExpiredText);
                        return;
                    }
                    if (Wire.SendFailed)
                    {
                        Debug.LogError($"[RunWire] {Wire.SendFailure}");
                        EndSession();
                        return;
                    }
                }
                Net.AnnounceSilentPlayers(NetClock);
                if (Net.HostHasGone(NetClock))
                {
                    // A host loss noticed during recovery counts as an expired recovery.
                    _recoveryExpired |= _foregroundRecovery;
                    Debug.LogWarning("[Session] the host has not been heard from for " +
                        "20 s while this machine waited on it; the session is over " +
                        "here and this machine returns to the hub");
                    EndSession(true);
                    return;
                }
                if ((_letsPeopleIn || _letsJoinersIn) && Wire != null)
                    LetInWhoIsListening();
                if (_letsPeopleIn && Wire != null && NetClock >= _nextHubOpen)
                {
                    Wire.OpenHub();
                    _nextHubOpen = NetClock + HubOpenRepeatSeconds;
                }
            }

            if (_input != null && Observing)
            {
                HandleSpectatePress();
                // An observer's input is read with input blocked so it is consumed without acting.
                _input.Read(PlayerId, _camera, Vec2.Zero, false, true);
            }
            // Actions queued on this frame close the choice until the next command carries them.
            if (_actions.Count > 0) _choiceClosed = true;
            if (_pendingTick != NoChoicePending && Loop.World.Tick > _pendingTick)
                _pendingTick = NoChoicePending;
            // True while resuming, or while this machine is an observer that has not yet caught
            // up.
            ObserverCatchingUp = _foregroundRecovery || Net != null && Net.IsObserver && !Net.CaughtUp;
            if (!PresentationSuppressed)
            {
                if (!Stress) UpdateMenu();
                if (_mode == SceneMode.Run && !Stress && !Spectating) UpdateScreens();
                else if (_mode == SceneMode.Hub) UpdateHubTree();
            }
            if (_camera == null) _camera = Camera.main;

            float step = deltaTime;
            if (_paced && Net != null)
            {
                // The stretch moves toward a target set by how far input leads, measured against
                // the input delay plus 2. Under 1 it slows the local step so input can get ahead.
                _inputLead = Net.InputLead(Net.InputDelayTicks + 2);
                _stretch = TimeStretch.Step(_stretch,
                    TimeStretch.Target(_inputLead, Net.InputDelayTicks), deltaTime);
                step *= _stretch;
            }
            if (ObserverCatchingUp)
            {
                // Catch-up ends once a frame steps fewer than 60 ticks, which means it reached the
                // present, or once the run is over. Local input is cleared throughout.
                if (Loop.CatchUp(CatchUpTicksPerFrame, _readCommands, true) < CatchUpTicksPerFrame
                    || Loop.World.Run?.Over == true)
                    _foregroundRecovery = false;
                _input?.ClearAllInput();
            }
            else Loop.Advance(step, _readCommands);
            ClearBeats.Observe(Loop.World, Loop.BookkeepingEvents, ObserverCatchingUp);
            if (_paced) EnsureOverlay();
            if (_paced && Net != null) WatchStalls();
            // Each room start in this frame's steps closes any room-scoped screens.
            if (_mode == SceneMode.Run && !Stress)
            {
                foreach (var stepped in Loop.BookkeepingEvents)
                    if (stepped.Type == SimEventType.RoomStarted)
                        Screens.Apply(ScreenInput.RoomChanged, Service.None);
            }
        }

        public static readonly float HubSeatSpacing = (float)SpawnPlacement.HubSeatSpacing;

        public static Vec2 HubSeat(Vec2 spawn, int index, int count) =>
            SpawnPlacement.HubSeat(spawn, index, count);

        // A joiner steps in beside people already in the hall, so its seat may be taken.
        private static Vec2 ClearOfOthers(Vec2 position, SimWorld world) =>
            SpawnPlacement.ClearOfPlayers(position, world);

        // Party index; 0 on a player id this session never mapped.
        private int PartyIndexOf(int playerId)
        {
            var order = _session.Players;
            for (int i = 0; i < order.Count; i++)
                if (order[i] == playerId) return i;
            return 0;
        }

        /// <summary>
        /// Session player 1 leaving ends the session as host loss; any other player is only removed
        /// from the world.
        /// </summary>
        private void OnPlayerDropped(int playerId)
        {
            Loop.World.RemovePlayer(playerId);
            if (playerId == 1) EndSession(true);
        }

        /// <summary>
        /// A run seats the arrival. A hub places it near its party-order seat, clear of others. Any
        /// other mode, or a hub placement that throws, ends the session and throws.
        /// </summary>
        private void OnPlayerArrived(int playerId)
        {
            if (_mode == SceneMode.Run)
            {
                SeatInTheRun(playerId);
                return;
            }
            if (_mode != SceneMode.Hub)
            {
                EndSession();
                throw new System.InvalidOperationException(
                    $"player {playerId} arrived in a {_mode} session, but only a hub or a run admits anybody mid-session");
            }
            var order = _session.Players;
            var seat = HubSeat(_hub.PlayerSpawn, PartyIndexOf(playerId),
                order.Count);
            try
            {
                Loop.World.AddHubPlayer(playerId, ClearOfOthers(seat, Loop.World));
            }
            catch
            {
                EndSession();
                throw;
            }
        }

        /// <summary>
        /// Seats a session player arriving in a live run, using the class recorded for its arrival.
        /// The caster must take the announced id, or every command it files would be unmatched.
        /// Only the local arrival updates PlayerId, and a brand-new one opens the tree, or the
        /// bench in practice.
        /// </summary>
        private void SeatInTheRun(int playerId)
        {
            var run = Run;
            if (run == null || run.Over) return;
            if (!Net.TryGetArrival(playerId, out var arrival))
            {
                EndSession();
                throw new System.InvalidOperationException(
                    $"session player {playerId} arrived in the run with no arrival recorded for it, so there is no " +
                    "class to seat it in");
            }
            var caster = Loop.Sim.Arrive(playerId, arrival.Class);
            if (caster.Id != playerId)
            {
                EndSession();
                throw new System.InvalidOperationException(
                    $"session player {playerId} arrived but their caster is sim player {caster.Id}; the run seats a " +
                    "joiner under the id the host announced, and every command it files would be matched to nobody");
            }
            if (playerId != _session.LocalPlayerId) return;
            PlayerId = playerId;
            if (arrival.Kind == ArrivalKind.New && Screens.Current != RunScreen.Tree
                && Screens.Current != RunScreen.Bench)
                Screens.Apply(Loop.World.Run?.Practice != null ? ScreenInput.Bench : ScreenInput.Tree,
                    Service.None);
        }

        /// <summary>
        /// The runner answers join requests as a hub host.
        /// </summary>
        private bool _letsPeopleIn;
        private const float HubOpenRepeatSeconds = 3f;
        private float _nextHubOpen;
        /// <summary>
        /// The runner seats joiners mid-run as a run host.
        /// </summary>
        private bool _letsJoinersIn;

        /// <summary>
        /// Set by EndSession; RunFrame acts on it at the start of the next frame.
        /// </summary>
        private bool _sessionOver;
        private bool _hostGone;
        /// <summary>
        /// Ensures the session-end exit happens once.
        /// </summary>
        private bool _leftForHub;
        /// <summary>
        /// Set each Update; frames driven by Update pace the net clock and show the stall overlay.
        /// </summary>
        private bool _paced;
        private int _inputLead;
        private StallLog _stallLog;
        private bool _stallLogTried;

        private StallOverlay _overlay;
        private bool _droppedHere;
        private bool _wentLive;
        /// <summary>
        /// Set while a scene change or reconnect is underway; RunFrame does nothing more until
        /// then.
        /// </summary>
        private bool _rejoining;

        /// <summary>
        /// Adds the stall overlay once, in play mode only.
        /// </summary>
        private void EnsureOverlay()
        {
            if (_overlay != null || !Application.isPlaying) return;
            _overlay = gameObject.AddComponent<StallOverlay>();
            _overlay.Bind(this);
        }

        /// <summary>
        /// Opens the stall log on the first call only, even if opening fails. Each frame records
        /// stalls along with who is waited on, and writes a status line when one is due.
        /// </summary>
        private void WatchStalls()
        {
            if (!Application.isPlaying) return;
            if (_stallLog == null && !_stallLogTried) { _stallLogTried = true; _stallLog = StallLog.Open(PlayerId, Net.InputDelayTicks); }
            int waitingOn = Loop.Stalled ? Net.WaitingOn() : 0;
            if (_stalls.Frame(NetClock, Loop.Stalled, Net.Tick, waitingOn, out var stall)) _stallLog?.Stall(stall, _inputLead, _stretch);
            if (_stallLog != null && _stallLog.StatusDue(NetClock)) _stallLog.Status(NetClock, CoopReport());
        }

        /// <summary>One line for a held session: who, and what the strip believed.</summary>
        public string CoopReport()
        {
            if (UsesAuthority)
            {
                var network = RunLaunch.AuthorityNetwork;
                return $"host authority ({(AuthorityHost ? "host" : "guest")}) tick {Loop.World.Tick}; "
                       + $"sent {network.SentBytes} B / {network.SentPackets} packets; "
                       + $"queued states {network.QueuedStateFrames}";
            }
            if (Net == null) return "no session";
            _roundTrips.Clear();
            var transport = _transport ?? RunLaunch.ActiveTransport;
            (transport as RelayTransport)?.CopyRoundTrips(_roundTrips);
            return _stalls.Report(NetClock, Net.Tick, _inputLead, _stretch, Loop.OwedTicks, _roundTrips, PlayerIdOf);
        }

        public PracticePrompt PracticePrompt { get; private set; }

        /// <summary>
        /// Drives run screens from the local player's surroundings. The floor intro closes them.
        /// Practice handles its props and leaves for the hub once when it ends. A finished run
        /// shows the summary when presentation is ready. Otherwise the runner sets the owed pick,
        /// handles tree and interact keys, and sends the shop visit.
        /// </summary>
        private void UpdateScreens()
        {
            if (FloorIntroHeld)
            {
                Screens.Apply(ScreenInput.RoomChanged, Service.None);
                Prompt = Service.None;
                PracticePrompt = PracticePrompt.None;
                return;
            }
            var run = Run;
            var local = Loop.World.FindPlayer(PlayerId);
            PracticePrompt = PracticePrompt.None;
            // A prompt only appears for a living local player in a run. Services in a cleared room
            // wait for the service clear beat to have shown.
            Prompt = run != null && local != null && local.Alive
                ? Interactables.PromptFor(run.Type, run.Over,
                    run.Phase == RoomPhase.Cleared && ClearBeats.Shown(ClearBeat.Service),
                    local.Position, ServiceFootprint)
                : Service.None;
            // A finished practice loads the hub once and stops handling screens for the rest of
            // the scene.
            if (run != null && run.Over && run.Practice != null)
            {
                if (!_leftPractice)
                {
                    _leftPractice = true;
                    SceneManager.LoadScene(HubSceneName);
                }
                return;
            }
            if (run != null && run.Practice != null)
            {
                PracticePrompt = local != null ? PracticeInteract.PromptFor(run, local, run.For(PlayerId)) : PracticePrompt.None;
                Prompt = PracticePrompt.Prop == PracticeProp.Spawner ? Service.Spawner
                    : PracticePrompt.Prop == PracticeProp.Rack ? Service.Rack : Service.None;
                if (!Overlays.Any)
                {
                    if (_input.TakeTree()) Screens.Apply(ScreenInput.Bench, Service.None);
                    if (_input.TakeInteract())
                    {
                        var caster = run.For(PlayerId);
                        if (PracticePrompt.Prop == PracticeProp.Pedestal)
                            Queue(PlayerAction.SwapClass(PracticePrompt.Class));
                        else if (PracticePrompt.Prop == PracticeProp.Shrine && caster != null)
                            Queue(PlayerAction.SwapClass(caster.Class));
                        else if (PracticePrompt.Prop == PracticeProp.Lever)
                            Queue(PlayerAction.ToggleCooldowns());
                        else
                            Screens.Apply(ScreenInput.Interact, Prompt);
                    }
                }
                if (Prompt == Service.None && _lastPrompt != Service.None)
                    Screens.Apply(ScreenInput.LeftRange, Service.None);
                _lastPrompt = Prompt;
                return;
            }
            if (run != null && run.Over)
            {
                // Without a readiness check the summary opens at once. Until presentation is
                // ready, any other screen is cancelled.
                if (RunEndPresentationReady?.Invoke() ?? true)
                    Screens.Apply(ScreenInput.RunOver, Service.None);
                else if (Screens.Current != RunScreen.Summary)
                    Screens.Apply(ScreenInput.Cancel, Service.None);
                return;
            }
            Screens.Owe(ScreenFlow.OwedPick(run, run?.For(PlayerId),
                ClearBeats.PayShownFor(Loop.World), Spectating));
            if (!Overlays.Any)
            {
                if (_input.TakeTree()) Screens.Apply(ScreenInput.Tree, Service.None);
                if (_input.TakeInteract())
                {
                    if (Prompt == Service.Rest)
                    {
                        var caster = run.For(PlayerId);
                        // Rest heals only once per caster; a caster who has rested gets nothing
                        // queued.
                        if (caster != null && !caster.Rested) Queue(PlayerAction.Rest(RestChoice.Heal));
                    }
                    else Screens.Apply(ScreenInput.Interact, Prompt);
                }
            }

            // The shop visit is sent once per stop rather than once per frame.
            if (Screens.Current != RunScreen.Shop) _visitSent = false;
            else if (!_visitSent && ServiceGateLook.ShouldSubmitVisit(run, run?.For(PlayerId),
                     true, Prompt == Service.Shop))
                _visitSent = Queue(PlayerAction.VisitShop());
            // Walking out of a service's range closes its screen.
            if (Prompt == Service.None && _lastPrompt != Service.None)
                Screens.Apply(ScreenInput.LeftRange, Service.None);
            _lastPrompt = Prompt;
        }

        private bool _visitSent;
        private bool _leftPractice;

        /// <summary>
        /// In the hub the skill tree opens only for a player with a class; without one, an open
        /// tree is cancelled.
        /// </summary>
        private void UpdateHubTree()
        {
            var local = Loop.World.FindPlayer(PlayerId);
            if (local == null || local.HubClass == -1)
            {
                if (Screens.Current == RunScreen.Tree)
                    Screens.Apply(ScreenInput.Cancel, Service.None);
                return;
            }
            if (!Overlays.Any && _input != null && _input.TakeTree())
                Screens.Apply(ScreenInput.Tree, Service.None);
        }

        /// <summary>
        /// Closes every hub panel and returns true if any was open, so the cancel press is spent on
        /// them.
        /// </summary>
        private bool CloseHubOverlays()
        {
            if (!Overlays.HubPanel && !Overlays.NamePanel && !Overlays.CompanionsPanel && !Overlays.WardrobePanel)
                return false;
            Overlays.HubPanel = false;
            Overlays.NamePanel = false;
            Overlays.CompanionsPanel = false;
            Overlays.WardrobePanel = false;
            return true;
        }

        /// <summary>
        /// A cancel press goes, in order, to the callout input, hub panels, the open menu (back),
        /// ClaimCancel, then any closable screen. Only if none of them takes it does the menu open.
        /// </summary>
        private void UpdateMenu()
        {
            if (_input == null || !_input.TakeCancel()) return;
            if (TryGetComponent<CalloutInput>(out var callout) && callout.EscapeConsumed) return;
            if (CloseHubOverlays()) return;
            if (Overlays.Menu.IsOpen)
            {
                UiSounds.Play(UiCue.Back);
                Overlays.Menu.Back();
                return;
            }
            if (ClaimCancel != null && ClaimCancel()) return;
            var screen = Screens.Current;
            if (screen == RunScreen.Tree || screen == RunScreen.Shop || screen == RunScreen.Spawner
                || screen == RunScreen.Rack || screen == RunScreen.Bench)
            {
                Screens.Apply(ScreenInput.Cancel, Service.None);
                return;
            }
            Overlays.Menu.Open();
        }

        /// <summary>
        /// Leaves for the hub, unless the authority return is refused. An authority runner already
        /// in the hub scene only closes the summary and stays put.
        /// </summary>
        public void ReturnToHub()
        {
            if (UsesAuthority && !PrepareAuthorityReturn()) return;
            PrepareReturnToHub();
            if (UsesAuthority && _mode == SceneMode.Hub) return;
            SceneManager.LoadScene(HubSceneName);
        }

        /// <summary>
        /// A guest of a party is marked as waiting for the hub, so its next hub asks the host to
        /// let it in.
        /// </summary>
        private void PrepareReturnToHub()
        {
            Screens.Apply(ScreenInput.SummaryClosed, Service.None);
            ReleaseRunWire();
            RunLaunch.WaitingForHub = RunLaunch.Party != null && !RunLaunch.Party.IsHost;
        }

        /// <summary>
        /// Solo only: queues a new seed and reloads this scene.
        /// </summary>
        public void NewRun()
        {
            if (!RestartIsASoloDecision("New run")) return;
            RunLaunch.QueueNew(RunLaunch.NewSeed());
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        public void SameSeed()
        {
            if (!RestartIsASoloDecision("Same seed")) return;
            RunLaunch.QueueSame();
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private bool RestartIsASoloDecision(string what)
        {
            if (_session == null && !UsesAuthority) return true;
            Debug.LogError(what + " is not available in a party run. Reloading the run scene would take the " +
                "queued party with it — RunLaunch.TakeParty has already been used — and this machine would " +
                "silently carry on alone, on a seed nobody else has. Return to the hub and start the next run " +
                "from the rift.", this);
            return false;
        }

        /// <summary>
        /// True while a hub host is admitting someone who is still catching up.
        /// </summary>
        public bool LettingSomebodyIn => _letsPeopleIn && Net != null && Net.ArrivalCatchingUp;

        /// <summary>
        /// Answers each listening transport once per request. A transport asked 2 times and
        /// answered at 2 is skipped until it asks a third time. Transports whose player is still
        /// present, or that already hold a seat in a finished run, are skipped. Pending and NoSeat
        /// are left unrecorded so they are tried again next frame; every other answer is recorded,
        /// and all but Closed are refused on the wire.
        /// </summary>
        private void LetInWhoIsListening()
        {
            var listening = Wire.Listening;
            for (int i = 0; i < listening.Count; i++)
            {
                int transportId = listening[i];
                int asked = Wire.TimesAsked(transportId);
                int done = _finishedWith.IndexOf(transportId);
                bool askedAgain = done < 0 || _finishedAsking[done] != asked;
                if (!askedAgain) continue;
                // A transport whose player is still in the session needs no answer.
                if (StillHasItsPlayer(transportId)) continue;
                if (_letsJoinersIn && Run != null && Run.Over && _session.SessionIdOf(transportId) != 0)
                    continue;

                // An admitted player goes live on the net's earliest arrival tick.
                int onTick = Net.EarliestArrivalTick;
                var answer = Wire.Admit(transportId, onTick, Loop.World,
                    _hub != null ? _hub.PlayerSpawn : Vec2.Zero);
                switch (answer)
                {
                    case JoinAdmission.Pending: continue;
                    case JoinAdmission.NoSeat: continue;
                    case JoinAdmission.Admitted:
                        FinishedWith(transportId, asked);
                        if (_letsJoinersIn)
                            UnityEngine.Debug.Log($"[Join] let transport {transportId} in to watch the run from tick {Net.Tick}; it " +
                                "arrives at the next room's start once it has caught up");
                        else
                            UnityEngine.Debug.Log($"[Join] let transport {transportId} in as player {_session.NextPlayerId - 1}, " +
                                $"live on tick {onTick}");
                        continue;
                }
                FinishedWith(transportId, asked);
                UnityEngine.Debug.LogWarning($"[Join] transport {transportId} was not let in: {answer}. {WhyNot(answer)}");
                if (answer != JoinAdmission.Closed) Wire.Refuse(transportId, answer);
            }
        }

        /// <summary>
        /// A transport still has its player when the session maps it to an id that is either in the
        /// player list, or is the newest id while an arrival is catching up.
        /// </summary>
        private bool StillHasItsPlayer(int transportId)
        {
            int playerId = _session.SessionIdOf(transportId);
            if (playerId == 0) return false;
            // A player still being admitted counts as present.
            if (Net.ArrivalCatchingUp && playerId == _session.NextPlayerId - 1) return true;
            foreach (int id in _session.Players) if (id == playerId) return true;
            return false;
        }

        /// <summary>
        /// Records the ask count a transport was answered at, adding it on first sight.
        /// </summary>
        private void FinishedWith(int transportId, int asked)
        {
            int i = _finishedWith.IndexOf(transportId);
            if (i >= 0) _finishedAsking[i] = asked;
            else { _finishedWith.Add(transportId); _finishedAsking.Add(asked); }
        }

        private static string WhyNot(JoinAdmission answer)
        {
            switch (answer)
            {
                case JoinAdmission.AllSeatsClaimed: return "The party already holds 4, held seats included.";
                case JoinAdmission.VersionMismatch: return "It runs another version of Conflux.";
                case JoinAdmission.Duplicate: return "That transport id already has a player in this hub session, and one id belongs to one player forever; the machine comes back under a fresh one.";
                case JoinAdmission.Oversized: return "The join envelope is over JoinChunks.MaxEnvelopeBytes (1048576 bytes), " +
                    "the most the host sends in chunks; the newcomer waits for the party's next hub.";
                case JoinAdmission.InRun: return "The run is over; the newcomer waits for the party's next hub.";
                case JoinAdmission.Closed: return "The connection went before it could be let in.";
                default: return "A hub never gives this answer.";
            }
        }

        // A guest's whole connection story, watched off its staged join.
        private void WatchTheJoin()
        {
            if (Net == null)
            {
                if (_join.State == JoinState.Restored && _join.JoinsARun) { GoWatchTheRun(); return; }
                if (_join.State == JoinState.Restored) TakeTheJoin();
                else if (_join.State == JoinState.Failed) JoinFailed(_join.Failure, _join.ReconnectWouldHelp);
                return;
            }

            if (_join.State == JoinState.Failed) { JoinFailed(_join.Failure, _join.ReconnectWouldHelp); return; }
            if (_droppedHere)
            {
                JoinFailed($"the host dropped this machine's player {PlayerId}, after it had gone live; its transport " +
                    "id is spent in the host's session", true);
                return;
            }
            if (_join.State == JoinState.Live && !_wentLive)
            {
                _wentLive = true;
                RunLaunch.JoinWentLive();
                RunLaunch.WaitingForHub = false;
            }
        }

        // The host is already mid-run, so this machine watches it until the next room.
        private void GoWatchTheRun()
        {
            var join = _join;
            _join = null;
            RunLaunch.QueueRunJoin(join);
            RunLaunch.WaitingForHub = false;
            UnityEngine.Debug.Log($"[Join] the party is mid-run; watching until the next room (held seat {join.HeldSeat})");
            _rejoining = true;
            SceneManager.LoadScene(RunSceneName);
        }

        /// <summary>
        /// A lockstep party dropping this machine sends it to the hub; if that happens during
        /// recovery, it counts as expired.
        /// </summary>
        private void OnDroppedFromParty(int announcedOnTick)
        {
            _recoveryExpired |= _foregroundRecovery;
            UnityEngine.Debug.LogWarning($"[Session] the host dropped this machine's player {PlayerId} (announced on tick " +
                $"{announcedOnTick}); the party plays on without it, so this machine leaves for the hub");
            EndSession();
        }

        /// <summary>
        /// Only flags the drop; WatchTheJoin turns it into a failed join on the next frame.
        /// </summary>
        private void OnDroppedHere(int announcedOnTick) => _droppedHere = true;

        /// <summary>
        /// Handles a failed join, in order. A full party goes home. A run in progress or an
        /// oversized envelope waits for the party's next hub, listening again if there is no net
        /// yet. A failure that a reconnect could help retries under a fresh transport id until
        /// RunLaunch says the attempts are used up, then goes home. Anything else stays in this
        /// hub.
        /// </summary>
        private void JoinFailed(string why, bool reconnectWouldHelp)
        {
            var refusal = _join?.RefusedWith;
            if (refusal == JoinAdmission.AllSeatsClaimed)
            {
                UnityEngine.Debug.LogWarning($"[Join] {why}: going home");
                _join?.Dispose();
                _join = null;
                _rejoining = true;
                (_giveUp ?? PartyPump.GoHome)(why);
                return;
            }

            if (refusal == JoinAdmission.InRun || refusal == JoinAdmission.Oversized)
            {
                UnityEngine.Debug.LogWarning($"[Join] {why}: waiting for the party's next hub");
                RunLaunch.SetHomeMessage(why);
                RunLaunch.WaitingForHub = true;
                if (Net == null) { _join.Dispose(); _join = null; _listenThrough = RunLaunch.Party; return; }
                EndSession();
                return;
            }

            if (!reconnectWouldHelp) RunLaunch.StopJoining();

            if (reconnectWouldHelp && RunLaunch.NoteFailedJoin())
            {
                UnityEngine.Debug.LogWarning($"[Join] {why}. Reconnecting under a fresh transport id (attempt " +
                    $"{RunLaunch.FailedJoins + 1} of 3).");
                _rejoining = true;
                (_reconnect ?? PartyPump.Reconnect)();
                return;
            }

            if (reconnectWouldHelp)
            {
                UnityEngine.Debug.LogWarning($"[Join] stopped asking to be let into the host's hub: {why}. That was attempt " +
                    "3 of 3. Going home.");
                _join?.Dispose();
                _join = null;
                (_giveUp ?? PartyPump.GoHome)(RunLaunch.JoinGaveUpReason);
                return;
            }

            UnityEngine.Debug.LogWarning($"[Join] stopped asking to be let into the host's hub: {why}. A reconnect could not change that. " +
                $"This machine stays in its own hub, and in the party's next run.");
            if (Net == null) { _join.Dispose(); _join = null; }
            else EndSession();
        }

        private static void OnWireRefused(string reason) =>
            UnityEngine.Debug.LogWarning($"[RunWire] {reason}");

        /// <summary>
        /// After each step, a run host seats any joiners due on it and logs how many arrived and
        /// where.
        /// </summary>
        private void ArriveAfterStep(System.Collections.Generic.IReadOnlyList<SimEvent> stepped)
        {
            if (Wire == null) return;
            int arrived = Wire.ArriveAfterStep(Loop.World, stepped);
            if (arrived > 0)
                UnityEngine.Debug.Log($"[Join] {arrived} joiner(s) arrive on tick {Net.EarliestArrivalTick}, " +
                    (Run?.Practice != null ? "in practice" : $"at the start of floor {Run?.Floor} room {Run?.Room}"));
        }

        /// <summary>
        /// Only sets flags; a host loss stays recorded even if a later call passes false.
        /// </summary>
        private void EndSession(bool hostGone = false)
        {
            _sessionOver = true;
            _hostGone |= hostGone;
        }

        /// <summary>
        /// A desync cannot recover, so the session ends.
        /// </summary>
        private void OnDesynced(int tick, ulong theirs, ulong mine)
        {
            UnityEngine.Debug.LogError($"[Desync] the run desynced at tick {tick}: a peer hashed 0x{theirs:X16}, the host hashed " +
                $"0x{mine:X16}. Two machines are stepping different worlds from the same commands, which does " +
                "not heal, so the run ends here for everyone.");
            EndSession();
        }

        /// <summary>
        /// Closes the recording and the authority loop, and releases player names. Session and net
        /// callbacks are removed, including both local-drop handlers, whichever one was subscribed.
        /// The join, wire and stall log are then disposed.
        /// </summary>
        private void OnDestroy()
        {
            EndRunRecording();
            _authorityLoop?.Dispose();
            PlayerNames.Release(this);
            // A session outlives the scene it is handed to, so its callbacks are released here.
            if (_session != null) _session.Dropped -= OnPlayerDropped;
            if (_session != null) _session.Arrived -= OnPlayerArrived;
            if (Net != null) Net.Desynced -= OnDesynced;
            if (Net != null) Net.LocalPlayerDropped -= OnDroppedHere;
            if (Net != null) Net.LocalPlayerDropped -= OnDroppedFromParty;
            _join?.Dispose();
            ReleaseRunWire();
            _stallLog?.Dispose();
            _stallLog = null;
        }

        /// <summary>
        /// Unsubscribes and disposes the wire once; later calls do nothing.
        /// </summary>
        private void ReleaseRunWire()
        {
            if (Wire == null) return;
            Wire.Refused -= OnWireRefused;
            Wire.Dispose();
            Wire = null;
        }

        /// <summary>
        /// Queues a player action. On the authority path it is staged on the network for this
        /// frame. In lockstep it joins the next command, and only pings pass the floor intro. One
        /// choice may be in flight at a time: it is refused after this frame's actions closed the
        /// choice, or while a filed one has not landed.
        /// </summary>
        public bool Queue(PlayerAction action)
        {
            if (_authorityLoop != null)
            {
                if (_authorityNetwork != RunLaunch.AuthorityNetwork
                    || PresentationSuppressed
                    || (FloorIntroHeld && action.Kind != ActionKind.Ping)) return false;
                return _authorityNetwork.TryStageAction(action, Time.frameCount);
            }
            if (PresentationSuppressed) return false;
            // Chat is presentation, not play, so the floor intro does not hold it.
            if (FloorIntroHeld && action.Kind != ActionKind.Ping) return false;
            if (_choiceClosed || _pendingTick != NoChoicePending) return false;
            _actions.Add(action);
            return true;
        }

        /// <summary>
        /// Queues a chat ping. On the authority path it goes to the deferred outbox with the
        /// current floor and room, then an immediate flush attempt. In lockstep it rides the next
        /// command, but only once the session has bound a local player id.
        /// </summary>
        public bool QueuePing(PlayerAction action)
        {
            if (action.Kind != ActionKind.Ping) return false;
            if (PresentationSuppressed || FloorIntroHeld || Loop?.World.Run?.Over == true) return false;
            if (_authorityLoop != null)
            {
                if (_authorityNetwork != RunLaunch.AuthorityNetwork) return false;
                if (Loop?.World.FindPlayer(PlayerId) == null || !AuthorityCanSend) return false;
                _deferredPing.Offer(action, Time.unscaledTimeAsDouble, PingContext());
                FlushDeferredPing();
                return true;
            }
            // Never file a ping before this machine's player id is bound.
            if (_session?.LocalPlayerId == 0) return false;
            _pings.Add(action);
            return true;
        }

        private bool AuthorityCanSend => _authorityNetwork != null
            && _authorityNetwork.CanStageActions;

        /// <summary>
        /// Encodes floor and room into one number: floor 3 room 7 gives 300007. Outside a run it is
        /// 0.
        /// </summary>
        private int PingContext()
        {
            var run = Loop?.World.Run;
            return run != null ? run.Floor * 100000 + run.Room : 0;
        }

        private bool StageDeferredPing(PlayerAction ping) =>
            _authorityNetwork.TryStageAction(ping, Time.frameCount);

        /// <summary>
        /// Tries to stage the deferred ping. It is dropped instead when the network changed, the
        /// run is over, presentation is suppressed, the floor intro runs or the local player is
        /// missing.
        /// </summary>
        private void FlushDeferredPing()
        {
            if (!_deferredPing.Pending) return;
            if (_authorityNetwork == null || _authorityNetwork != RunLaunch.AuthorityNetwork
                || Loop?.World.Run?.Over == true
                || PresentationSuppressed || FloorIntroHeld
                || Loop?.World.FindPlayer(PlayerId) == null)
            {
                _deferredPing.Clear();
                return;
            }
            _deferredPing.TryFlush(StageDeferredPing, Time.unscaledTimeAsDouble, PingContext());
        }

        /// <summary>
        /// Supplies one tick's commands. Solo play builds the single command, extended by the bot
        /// party when present. In lockstep the local command is filed once per landing tick, its
        /// aim remembered and any due hash sent, and the net's agreed commands are returned, or
        /// null when it has none to read.
        /// </summary>
        private IReadOnlyList<PlayerCommand> ReadCommands()
        {
            if (Net == null)
            {
                _commands[0] = TakeLocalCommand();
                ChoicesAreOnTheirWay(Loop.World.Tick);
                return _bots == null ? _commands : _bots.Commands(Loop.World, _commands);
            }

            if (_join != null && _join.JoinsARun)
                PlayerId = _session.LocalPlayerId;
            bool iPlay = _session.LocalPlayerId != 0;
            // With Net.Tick 40 this command lands on 43; later pulls during tick 40 see 43 already
            // filed and skip it.
            int lands = Net.Tick + InputDelayTicks;
            if (iPlay && lands != _filedTick)
            {
                var own = TakeLocalCommand();
                _filedTick = lands;
                if (Wire != null) Wire.SubmitLocal(ref own);
                else Net.SubmitLocal(ref own);
                RememberSentAim(lands, own.AimPoint);
                ChoicesAreOnTheirWay(lands);
            }

            if (Net.TakeHashDue(Loop.World, out int hashedTick, out ulong hash))
                Wire?.SendHash(hashedTick, hash);

            if (!Net.TryRead(out var read)) return null;
            return read;
        }

        /// <summary>
        /// Builds the local command. While presentation is suppressed it is empty and carries no
        /// actions. Otherwise it reads input, blocked under overlays, during the floor intro, or on
        /// touch with no living caster, and appends queued actions followed by pings.
        /// </summary>
        private PlayerCommand TakeLocalCommand()
        {
            if (PresentationSuppressed)
            {
                return new PlayerCommand(PlayerId, Vec2.Zero, Vec2.Zero,
                    Buttons.None, null, default);
            }
            var observed = Loop.World.FindPlayer(PlayerId);
            Vec2 aimed = observed != null ? observed.AimPoint : Vec2.Zero;
            // Touch-stick presses mean where the caster stands. Mouse input ignores this.
            _input.TouchCasterPosition = observed != null ? observed.Position : Vec2.Zero;
            var command = _input.Read(PlayerId, _camera, aimed, Screens.Current != RunScreen.None,
                Overlays.BlocksInput || FloorIntroHeld || (_input.TouchEnabled && (observed == null || !observed.Alive)));
            PlayerAction[] actions = null;
            if (_actions.Count + _pings.Count > 0)
            {
                actions = new PlayerAction[_actions.Count + _pings.Count];
                _actions.CopyTo(actions); _pings.CopyTo(actions, _actions.Count);
            }
            return new PlayerCommand(command.PlayerId, command.Move, command.AimPoint,
                command.Held, actions, command.Recasts);
        }

        // Remembers the tick the filed choices land on, so a second choice is not filed
        // for the same room while the first is still in flight.
        private void ChoicesAreOnTheirWay(int landsOn)
        {
            // Only actions set the pending landing tick; pings never hold up the next choice.
            if (_actions.Count > 0) _pendingTick = landsOn;
            _actions.Clear();
            _pings.Clear();
            _choiceClosed = false;
        }

        /// <summary>
        /// Stress commands, in priority: the worst-room bots, its dash scenario, the kit pilot, or
        /// the plain pilot into the reused list.
        /// </summary>
        private IReadOnlyList<PlayerCommand> ReadStressCommands()
        {
            if (_worstStress?.Bots != null)
                return _worstStress.BotCommands(Loop.World);
            if (_worstStress != null && _worstStress.DashScenario > 0)
                return _worstStress.DashCommands(Loop.World);
            if (_worstStress != null && _worstStress.Kit)
                StressPilot.KitCommands(Loop.World, _stressCommands);
            else StressPilot.Commands(Loop.World, _stressCommands);
            return _stressCommands;
        }

        /// <summary>
        /// The run's casters in ascending-id order — which is exactly the order the session
        /// lists and the host seats casters in — checked against the session one player at a
        /// time, so a wrong assumption fails here rather than as commands dropped for the rest
        /// of a session.
        /// </summary>
        private void RequireOneIdSpace(RunState run)
        {
            // Collects the run's caster ids in the run's player order for the shared check.
            var casters = new int[run.Players.Count];
            for (int i = 0; i < casters.Length; ++i) casters[i] = run.Players[i].PlayerId;
            RequireOneIdSpace(casters,
                $"the run started {casters.Length} casters for a party of " +
                $"{_session.Players.Count}; " +
                "SetParty's classes array must carry exactly one entry per session player");
        }

        private void RequireHubIdSpace(SimWorld world)
        {
            var casters = new int[world.Players.Count];
            for (int i = 0; i < casters.Length; ++i) casters[i] = world.Players[i].Id;
            RequireOneIdSpace(casters,
                $"the hub seated {casters.Length} casters for a party of " +
                $"{_session.Players.Count}; " +
                "the hub seats exactly one caster per session player");
        }

        /// <summary>
        /// Both lists must have the same length, and the ids must match slot by slot: slot i's
        /// caster id must equal the session's i-th player id, or this throws.
        /// </summary>
        private void RequireOneIdSpace(int[] casterIds, string miscount)
        {
            var order = _session.Players;
            if (casterIds.Length != order.Count)
                throw new System.InvalidOperationException(miscount);
            for (int slot = 0; slot < order.Count; ++slot)
                if (casterIds[slot] != order[slot])
                    throw new System.InvalidOperationException(
                        $"party slot {slot} is session player {order[slot]} but its caster is sim player " +
                        $"{casterIds[slot]}; M5 runs one id space, so session ids must be the casters' own " +
                        "ids (1..N in ascending party order) — a session numbered any other way files " +
                        "commands the simulation cannot match to anybody");
        }
    }
}
