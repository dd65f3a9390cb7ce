/*
 * Runs the host side of a networked game session, tying a seat table, an action queue, a state
 * publisher and a bound simulation together. BindWorld attaches a simulation and maps seats to
 * actors, starting a new phase epoch; each step then goes PrepareCommands, the simulation's step,
 * then ObserveStep, and Step does all three. Between steps, TryPublish sends snapshots on a timer
 * or on request, and guests read them through TryWriteState, welcomes and input receipts. Context,
 * metadata and phase counters, plus a publish-requested flag, record what changed since the last
 * publish. Every mutating call goes through RequireIdle, so none may run between a prepare and its
 * observe.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;
using ClassCatalog = Conflux.Sim.ClassCatalog;
using ClassId = Conflux.Sim.ClassId;
using PlayerCommand = Conflux.Sim.PlayerCommand;
using Vec2 = Conflux.Sim.Vec2;

namespace Conflux.Net;

public sealed class AuthorityGameHostSession : IDisposable
{
    /// <summary>
    /// Set by BindWorld; World reads through it, so World is null before the first bind and after
    /// Dispose.
    /// </summary>
    private Conflux.Sim.Simulation _simulation;
    /// <summary>
    /// Input receipts captured at the last publish, indexed by seat id minus one for seats 1 to 4.
    /// </summary>
    private readonly AuthorityGameInputReceipt[] _receipts = new AuthorityGameInputReceipt[4];
    /// <summary>
    /// Replaced with a new party on every BindWorld and filled only with actors on bot seats.
    /// </summary>
    private Conflux.Sim.BotParty _bots = new Conflux.Sim.BotParty();
    /// <summary>
    /// Loadout per seat id, written by PreparePhaseBots and checked and used by BindWorld; only
    /// indexes 2 to 4 are written.
    /// </summary>
    private readonly Conflux.Sim.BotLoadout[] _botLoadouts = new Conflux.Sim.BotLoadout[5];
    /// <summary>
    /// Scratch list reused by SyncBotHumans on every call.
    /// </summary>
    private readonly List<ClassId> _humanClasses = new List<ClassId>(4);
    /// <summary>
    /// Capacity 96 matches the two caps in ObserveEffectEnds: 32 meteor ends plus 64 other effect
    /// ends.
    /// </summary>
    private readonly List<ConfirmedEffectEnd> _effectEnds = new List<ConfirmedEffectEnd>(96);
    /// <summary>
    /// Never holds more than 128 entries; ObserveRoomOutcomes drops the oldest to add a new one.
    /// </summary>
    private readonly List<ConfirmedRoomOutcome> _roomOutcomes = new List<ConfirmedRoomOutcome>(128);
    // Class each seat last played, indexed by seat id; -1 when unknown.
    private readonly int[] _seatClasses = new int[] { -1, -1, -1, -1, -1 };
    // Last time passed to TryPublish; publish times must not go backwards.
    private double _lastPublishCall = -1;
    /// <summary>
    /// Room generation last seen from the presentation capture; BindWorld resets it to 1 and
    /// SyncRoom replaces it.
    /// </summary>
    private int _room;
    /// <summary>
    /// Tick at which the current room began; ObserveEffectEnds uses it to skip ends that belong to
    /// the previous room.
    /// </summary>
    private int _roomStartTick;
    public Conflux.Sim.BotParty Bots { get { return _bots; } }

    // Host-selected bot identity for a seat, absent when the seat is human or unselected.
    public Conflux.Sim.BotChoice BotChoiceFor(int seat)
    {
        // Only guest seats 2 to 4 carry bot choices, so seat 1 and out-of-range seats always get
        // the default, absent choice.
        if (seat < 2 || seat > 4) return default;
        AuthoritySeatView view;
        // For a seat in the table, the recorded choice shows only while a bot occupies it.
        if (Seats.TryGetSeat(seat, out view)) {
            if (view.Kind != AuthoritySeatKind.Bot) { return default; }
            return _botConfiguration.For(seat);
        }
        // A seat never bound: report any recorded choice, but only in the hub.
        return World?.Hub == null ? default : _botConfiguration.For(seat);
    }

    // Records a bot choice for an unoccupied seat while in the hub. Refused outside the
    // hub, for an occupied seat, or at metadata-revision exhaustion; an accepted but
    // unchanged choice publishes nothing.
    public bool SelectBot(int seat, int cls, BotTheme theme)
    {
        RequireIdle();
        AuthoritySeatView view;
        if (World?.Hub == null || Seats.TryGetSeat(seat, out view)
            || MetadataRevision == int.MaxValue) { return false; }
        // Generation is sampled before the change so the comparison below can tell whether Select
        // actually changed the stored choice.
        int generation = _botConfiguration.For(seat).Generation;
        // Brings the configuration up to date with the current hub classes before the new choice
        // is made against them.
        SyncBotHumans();
        if (!_botConfiguration.Select(seat, cls, theme, ExcludedBotSeats())) { return false; }
        if (_botConfiguration.For(seat).Generation != generation) {
            MetadataRevision++;
            _publishRequested = true;
        }
        return true;
    }

    // Bit mask of the guest seats without a present bot choice.
    private int ExcludedBotSeats()
    {
        // Only bits 2 to 4 can be set. Example: if seats 2 and 4 have no present choice, the mask
        // is (1 << 2) | (1 << 4) = 20.
        int excluded = 0;
        for (int seat = 2; seat <= 4; seat++) {
            if (!BotChoiceFor(seat).Present) { excluded |= 1 << seat; }
        }
        return excluded;
    }

    // Passes the hub players' classes on to the bot configuration.
    private void SyncBotHumans()
    {
        // Does nothing outside the hub, and stops before a revision increment could overflow.
        if (World?.Hub == null || MetadataRevision == int.MaxValue) { return; }
        _humanClasses.Clear();
        foreach (var player in World.Players) {
            // A negative HubClass means the player has no class yet, so it is left out.
            if (player.HubClass >= 0) { _humanClasses.Add((ClassId)player.HubClass); }
        }
        if (_botConfiguration.SetHumanClasses(_humanClasses, ExcludedBotSeats())) {
            MetadataRevision++;
            _publishRequested = true;
        }
    }

    // Releases the current bot seats and, for an expedition, reserves a bot with its
    // selected loadout on every seat that can take one. The roster stays fixed while
    // an expedition is still running.
    public void PreparePhaseBots(int seed, bool expedition)
    {
        RequireIdle();
        SyncBotHumans();
        // Outside the hub, an expedition roster may be rebuilt only once a run exists and is over;
        // in the hub or with no world it is always allowed.
        if (expedition && World != null && World.Hub == null) {
            if (World.Run?.Over != true) { throw new InvalidOperationException("Bot roster is fixed for an active expedition."); }
        }
        for (int seat = 2; seat <= 4; seat++) {
            AuthoritySeatView view;
            // The current bot is released first so that TryReserveBot below can take the same seat
            // again.
            if (Seats.TryGetSeat(seat, out view) && view.Kind == AuthoritySeatKind.Bot) {
                Seats.ReleaseBot(seat, view.OccupantGeneration);
            }
            AuthoritySeatView reserved;
            if (expedition && Seats.TryReserveBot(seat, out reserved)) {
                // The host-selected bot plays exactly the chosen loadout.
                var loadout = _botConfiguration.For(seat).Loadout;
                // The loadout, its class and the seat's bit in _assignedBotLoadouts are what
                // BindWorld later checks a bot seat's actor against.
                _botLoadouts[seat] = loadout;
                _seatClasses[seat] = (int)loadout.Class;
                _assignedBotLoadouts |= 1 << seat;
            }
        }
    }

    // Class a seat last played this session; -1 when unknown.
    public int SeatClass(int seatId)
    {
        // Seat ids run 1 to 4; index 0 of the array is never read here.
        if (seatId < 1 || seatId > 4) { return -1; }
        return _seatClasses[seatId];
    }

    public void RememberSeatClasses()
    {
        if (World == null) { return; }
        for (int seat = 1; seat <= 4; seat++) {
            AuthoritySeatView view;
            if (!Seats.TryGetSeat(seat, out view)) { continue; }
            var player = World.FindPlayer(view.ActorId);
            if (player == null) { continue; }
            // A class from the run record wins; without one, the hub class is kept, which may be
            // -1.
            _seatClasses[seat] = (int?)World.Run?.For(view.ActorId)?.Class ?? player.HubClass;
        }
    }

    // Restores a bound seat's missing actor with the seat's remembered class: in the hub
    // beside the host's actor, or by arriving in a run that is still going on.
    public bool RestoreGuestBody(int seatId)
    {
        RequireIdle();
        AuthoritySeatView view;
        // Needs a world and a bound, unsuspended seat with an actor id whose player is currently
        // missing.
        if (World == null || !Seats.TryGetSeat(seatId, out view) || !view.Bound || view.Suspended
            || view.ActorId <= 0 || World.FindPlayer(view.ActorId) != null) {
            return false;
        }
        if (World.Hub != null) {
            var player = new PlayerState { Id = view.ActorId, HubClass = _seatClasses[seatId] };
            // Looks up the player with id 1; if there is none, the restored player starts at the
            // origin.
            var anchor = World.FindPlayer(1);
            player.Position = anchor != null ? anchor.Position : Vec2.Zero;
            // With a known class, the first slot gets that class's basic ability from the catalog.
            if (player.HubClass >= 0) { player.Slots[0] = ClassCatalog.Get((ClassId)player.HubClass).Basic; }
            World.Players.Add(player);
            // Flow is rebuilt from the player list so it includes the added player.
            World.Flow.Rebuild(World.Players, World.Tick);
        } else if (World.Run != null && !World.Run.Over) {
            // With no remembered class, the player arrives as Pyromancer.
            RunEdits.Arrive(_simulation, view.ActorId, _seatClasses[seatId] >= 0 ? (ClassId)_seatClasses[seatId] : ClassId.Pyromancer);
        } else {
            return false;
        }
        // Bumps context and metadata revisions and requests a publish so guests see the restored
        // actor.
        NotifyContextChanged();
        return true;
    }

    internal bool PublishStateAtSimulationRate { get; set; }

    /// <summary>
    /// Seat 1 is bound in the action queue with occupant generation 1 at construction, before any
    /// guest can claim a seat.
    /// </summary>
    public AuthorityGameHostSession(int session, AuthoritySeatWire hostWire, AuthorityGameLimits limits)
    {
        _botConfiguration = new BotConfiguration(session);
        Seats = new AuthoritySeatTable(hostWire);
        Actions = new AuthorityActions(session);
        _session = session;
        Actions.BindSeat(1, 1);
        Publisher = new AuthorityGamePublisher(session, limits, 32);
    }
    public AuthoritySeatTable Seats { get; }
    public AuthorityGamePublisher Publisher { get; }
    public AuthorityActions Actions { get; }
    public AuthorityPresentationCapture Presentation { get; private set; }
    public SimWorld World
    {
        get { return _simulation?.World; }
    }
    /// <summary>
    /// Zero until the first successful BindWorld, then one higher on each bind.
    /// </summary>
    public int PhaseEpoch { get; private set; }
    public int ContextRevision { get; private set; }
    public int MetadataRevision { get; private set; }
    public long SimulationSteps { get; private set; }
    /// <summary>
    /// Both counters read zero while no world has been bound.
    /// </summary>
    public long MissingInputs { get { return _host?.MissingInputs ?? 0; } }
    public long RejectedInputs { get { return _host?.RejectedInputs ?? 0; } }
    private readonly int _session;
    private AuthorityHost _host;
    private bool _prepared;
    private bool _disposed;
    private bool _publishRequested;
    private int _publishedPhase;
    private IReadOnlyList<Conflux.Sim.PlayerCommand> _preparedCommands;
    private int _issuedActorHighWater;
    private int _assignedBotLoadouts;
    private readonly BotConfiguration _botConfiguration;
    private int _nextRoomOutcome;
    private double _nextPublish;
    public int SessionId { get { return _session; } }
    public bool HostSuspended
    {
        get
        {
            AuthoritySeatView view;
            return Seats.TryGetSeat(1, out view) && view.Suspended;
        }
    }
    /// <summary>
    /// Changes nothing and requests no publish when the suspension state is already the requested
    /// one.
    /// </summary>
    public void SetHostSuspended(bool suspended)
    {
        RequireIdle();
        AuthoritySeatView view;
        if (!Seats.TryGetSeat(1, out view) || view.Suspended == suspended) { return; }
        Seats.SetSuspended(view.Wire, suspended);
        if (_host != null) {
            // Drop pending input whenever the host's suspension changes.
            foreach (var player in World.Players) {
                // Pending input is discarded for every player in the world, not only the host's
                // actor.
                _host.DiscardPending(player.Id, 0);
            }
        }
        _publishRequested = true;
    }

    public bool TryCaptureWelcome(AuthoritySeatWire wire, int request, AuthorityGameWelcome welcome)
    {
        RequireIdle();
        AuthoritySeatView seat;
        // Fails for the host's own seat, a request id below 1, or a seat with no recovery
        // generation or action high-water mark.
        if (welcome == null || request < 1 || !Seats.TryGetByWire(wire, out seat) || seat.SeatId == 1
            || !Publisher.TryGetRecoveryGeneration(Key(seat), out int recovery)
            || !Actions.TryGetHighWater(seat.SeatId, seat.OccupantGeneration, out int highWater)) { return false; }
        welcome.Request = request;
        welcome.Session = _session;
        welcome.Status = AuthorityGameWelcomeStatus.Accepted;
        welcome.Seat = seat.SeatId;
        welcome.Occupant = seat.OccupantGeneration;
        welcome.Connection = seat.ConnectionGeneration;
        welcome.Phase = PhaseEpoch;
        welcome.Actor = seat.ActorId;
        welcome.Context = ContextRevision;
        welcome.Metadata = MetadataRevision;
        welcome.Room = _room;
        // A state sequence is reported only once this phase has been published; 0 tells the guest
        // there is no state to expect yet.
        welcome.StateSequence = _publishedPhase == PhaseEpoch && PhaseEpoch > 0
            ? Publisher.Sequence : 0;
        welcome.Recovery = recovery;
        welcome.ActionHighWater = highWater;
        welcome.ResultReplayFloor = Actions.ResultReplayFloor(seat.SeatId);
        // Order of tests: no world gives Pending, a hub gives Hub, a run with practice gives
        // Practice, anything else gives Dungeon.
        welcome.Kind = World == null ? AuthorityGamePhase.Pending
            : World.Hub != null ? AuthorityGamePhase.Hub
            : World.Run?.Practice != null ? AuthorityGamePhase.Practice
            : AuthorityGamePhase.Dungeon;
        welcome.CompatibleBuild = true;
        // Roster slot index maps to seat index + 1; a seat missing from the table leaves a default
        // entry.
        for (int index = 0; index < welcome.Roster.Length; index++) {
            welcome.Roster[index] = Seats.TryGetSeat(index + 1, out var view)
                ? new AuthorityGameRosterSeat(view.OccupantGeneration, view.ConnectionGeneration,
                    view.ActorId,
                    AuthorityGameRosterFlags.Known | (view.Bound ? AuthorityGameRosterFlags.Bound : 0)
                    | (view.Suspended ? AuthorityGameRosterFlags.Suspended : 0)
                    | (view.Kind == AuthoritySeatKind.Bot ? AuthorityGameRosterFlags.Bot : 0)) : default;
        }
        // The first entry is seat 1, for which BotChoiceFor always returns the default choice.
        for (int bot = 1; bot <= 4; bot++) {
            welcome.BotChoices[bot - 1] = BotChoiceFor(bot);
        }
        return true;
    }

    private int NextRevision
    {
        // One past the publisher's current sequence; checked, so reaching int.MaxValue throws
        // OverflowException instead of wrapping.
        get { return checked(Publisher.Sequence + 1); }
    }

    public bool TryGetPublishedInputReceipt(AuthoritySeatWire wire, out AuthorityGameInputReceipt receipt)
    {
        RequireIdle();
        receipt = default;
        // Needs a publish in the current phase and a seat with an actor.
        if (_publishedPhase != PhaseEpoch || PhaseEpoch < 1
            || !Seats.TryGetByWire(wire, out var seat) || seat.ActorId < 1) { return false; }
        var candidate = _receipts[seat.SeatId - 1];
        // The scope holds the phase epoch and connection generation, so a receipt from before a
        // rebind or reconnect no longer matches.
        if (candidate.StateSequence != Publisher.Sequence || candidate.ActorId != seat.ActorId || !candidate.Scope.Equals(Scope(seat))) { return false; }
        receipt = candidate;
        return true;
    }

    public bool TryGetActionHighWater(AuthoritySeatWire wire, out int sequence)
    {
        RequireIdle();
        sequence = 0;
        return Seats.TryGetByWire(wire, out var seat) && Actions.TryGetHighWater(seat.SeatId, seat.OccupantGeneration, out sequence);
    }

    private AuthorityActionScope Scope(AuthoritySeatView seat)
    {
        var scope = new AuthorityActionScope(_session, seat.SeatId, seat.OccupantGeneration, PhaseEpoch, seat.ConnectionGeneration);
        return scope;
    }

    /// <summary>
    /// _prepared is true from PrepareCommands until ObserveStep, and every ownership-changing call
    /// throws in that window.
    /// </summary>
    private void RequireIdle()
    {
        if (_disposed) { throw new ObjectDisposedException(nameof(AuthorityGameHostSession)); }
        if (_prepared) { throw new InvalidOperationException("Observe the matching actual step before changing session ownership"); }
    }

    private static AuthorityGamePeerKey Key(AuthoritySeatView seat)
    {
        return new AuthorityGamePeerKey(seat.SeatId, seat.OccupantGeneration, seat.ConnectionGeneration);
    }

    public AuthoritySeatAdmission ClaimGuest(byte[] claim, AuthoritySeatWire wire, out AuthoritySeatBinding binding)
    {
        RequireIdle();
        binding = default;
        // Outside the hub, or once all actor ids are issued, only a resuming guest is
        // admitted; this is checked before the seat table decides.
        if (World != null && (World.Hub == null || _issuedActorHighWater >= 4)
            && !Seats.CanResumeGuest(claim)) { return AuthoritySeatAdmission.JoinUnavailable; }
        var admission = Seats.TryClaimGuest(claim, wire, out binding);
        if (admission != AuthoritySeatAdmission.Claimed && admission != AuthoritySeatAdmission.Existing
            && admission != AuthoritySeatAdmission.Resumed) { return admission; }
        Actions.BindSeat(binding.Seat.SeatId, binding.Seat.OccupantGeneration);
        // A fresh claim forgets whatever class the seat's previous occupant played.
        if (admission == AuthoritySeatAdmission.Claimed) { _seatClasses[binding.Seat.SeatId] = -1; }
        // A failed peer binding throws rather than leaving a bound seat without a publish stream.
        if (!Publisher.BindPeer(Key(binding.Seat))) { throw new InvalidOperationException("Seat/stream generation mismatch"); }
        if (admission == AuthoritySeatAdmission.Resumed && binding.Seat.ActorId > 0) { _host?.ResetInput(binding.Seat.ActorId); }
        // A resumed guest mid-run gets its actor back; the result of RestoreGuestBody is not
        // checked.
        if (admission == AuthoritySeatAdmission.Resumed
            && World?.Run != null) { RestoreGuestBody(binding.Seat.SeatId); }
        _publishRequested = true;
        return admission;
    }

    public bool BindWorld(Conflux.Sim.Simulation sim, IReadOnlyList<AuthoritySeatActor> actors)
    {
        RequireIdle();
        // The actor list must match the world's player count (1 to 4), and the world may carry no
        // observer other than the current presentation capture.
        if (sim == null || PhaseEpoch == int.MaxValue || actors == null || actors.Count != sim.World.Players.Count || actors.Count < 1 || actors.Count > 4
            || sim.World.PresentationObserver != null && sim.World.PresentationObserver != Presentation) { return false; }
        // Verify every actor before changing any state.
        int seats = 0;
        int actor = 0;
        // Masks catch duplicates: seat 1 with actor 1 and seat 3 with actor 2 give seats = 0b101
        // and actor = 0b011, and a repeat of either id fails the check.
        for (int index = 0; index < actors.Count; index++) {
            var value = actors[index];
            if (!Seats.TryGetSeat(value.SeatId, out var seat) || seat.OccupantGeneration != value.OccupantGeneration
                || value.ActorId < 1 || value.ActorId > 4 || sim.World.FindPlayer(value.ActorId) == null
                || (seats & (1 << (value.SeatId - 1))) != 0 || (actor & (1 << (value.ActorId - 1))) != 0) { return false; }
            if (seat.Kind == AuthoritySeatKind.Bot) {
                // A bot seat binds only into a non-practice run whose simulated class
                // matches the loadout assigned to that seat.
                if (!(sim.World.Run?.Practice == null && (_assignedBotLoadouts & (1 << value.SeatId)) != 0
                    && sim.World.Run?.For(value.ActorId)?.Class == _botLoadouts[value.SeatId].Class)) { return false; }
            }
            seats |= 1 << (value.SeatId - 1);
            actor |= 1 << (value.ActorId - 1);
        }
        // Bit 0 is seat 1, so the host's seat must be in the list.
        if ((seats & 1) == 0) { return false; }
        // Runs while World is still the previous world, so the classes remembered are the ones
        // played before the switch.
        RememberSeatClasses();
        // The seat table takes the new epoch first; if it refuses, nothing below has changed.
        if (!Seats.SetPhaseActors(PhaseEpoch + 1, actors)) { return false; }
        // Actions still queued from the old phase are resolved as stale before the simulation is
        // replaced.
        Actions.Flush(AuthorityActionOutcome.StalePhase, NextRevision, World?.Tick ?? 0);
        Presentation?.Dispose();
        ClearOutcomes();
        _simulation = sim;
        _bots = new Conflux.Sim.BotParty();
        int botActors = 0;
        // Bot actors are marked by actor id minus one in botActors, unlike _assignedBotLoadouts,
        // which is keyed by seat id.
        foreach (var current in actors) {
            if (Seats.TryGetSeat(current.SeatId, out var seat) && seat.Kind == AuthoritySeatKind.Bot) {
                _bots.Add(current.ActorId, _botLoadouts[current.SeatId]);
                botActors |= 1 << (current.ActorId - 1);
            }
        }
        if (sim.World.Run != null) { sim.World.Run.BotActors = botActors; }
        _host = new AuthorityHost(sim, false, botActors);
        _issuedActorHighWater = 0;
        // The high-water mark restarts at the largest player id in the new world.
        foreach (var player in World.Players) { _issuedActorHighWater = Math.Max(_issuedActorHighWater, player.Id); }
        PhaseEpoch = checked(PhaseEpoch + 1);
        // Context, metadata and room all restart at 1 for the new phase.
        MetadataRevision = ContextRevision = _room = 1;
        // Zero until TryPublish succeeds, so welcomes report no sequence and TryWriteState and
        // receipts refuse until then.
        _publishedPhase = 0;
        _roomStartTick = World.Tick;
        Presentation = new AuthorityPresentationCapture(sim.World, PhaseEpoch);
        _publishRequested = true;
        return true;
    }

    public bool Suspend(AuthoritySeatWire wire, bool suspended)
    {
        RequireIdle();
        AuthoritySeatView seat;
        if (!Seats.TryGetByWire(wire, out seat) || !Seats.SetSuspended(wire, suspended)) { return false; }
        // Pending input is dropped only when suspending, not when resuming.
        if (suspended && seat.ActorId > 0) { _host?.DiscardPending(seat.ActorId, 0); }
        return true;
    }

    public bool Disconnect(AuthoritySeatWire wire)
    {
        RequireIdle();
        // Called before the actor is removed so its class is still recorded.
        RememberSeatClasses();
        AuthoritySeatView seat;
        // Refuses the host's seat. Disconnect unbinds the wire, while Leave releases the seat
        // through its occupant generation.
        if (!Seats.TryGetByWire(wire, out seat) || seat.SeatId == 1 || !Seats.Unbind(wire)) { return false; }
        Publisher.UnbindPeer(Key(seat));
        if (seat.ActorId > 0) {
            _host?.DiscardPending(seat.ActorId, 0);
            if (World != null) { RunEdits.Remove(World, seat.ActorId); }
        }
        if (World != null) NotifyContextChanged();
        return true;
    }

    public bool Leave(AuthoritySeatWire wire)
    {
        RequireIdle();
        AuthoritySeatView seat;
        if (!Seats.TryGetByWire(wire, out seat) || seat.SeatId == 1
            || !Seats.ReleaseGuest(seat.SeatId, seat.OccupantGeneration)) { return false; }
        Publisher.UnbindPeer(Key(seat));
        if (seat.ActorId > 0) {
            _host?.DiscardPending(seat.ActorId, 0);
            if (World != null) { RunEdits.Remove(World, seat.ActorId); }
        }
        if (World != null) { NotifyContextChanged(); }
        return true;
    }

    public bool SubmitInput(AuthoritySeatWire wire, int phase, AuthorityInput input)
    {
        RequireIdle();
        AuthoritySeatView seat;
        // Input is refused while the host is suspended, for another phase, for a seat with input
        // disabled, or when the command names another seat's actor.
        return _host != null && !HostSuspended && phase == PhaseEpoch && Seats.TryGetByWire(wire, out seat)
            && seat.InputEnabled && seat.PhaseEpoch == phase && input.Command.PlayerId == seat.ActorId
            && _host.Submit(seat.ActorId, input);
    }

    public AuthorityActionAdmission EnqueueActions(AuthoritySeatWire wire, AuthorityActionBatchId id, int context, IReadOnlyList<Conflux.Sim.PlayerAction> actions)
    {
        RequireIdle();
        if (_host == null || !Seats.TryGetByWire(wire, out var seat) || !seat.Bound || seat.Suspended || id.SeatId != seat.SeatId || id.Occupant != seat.OccupantGeneration) {
            return AuthorityActionAdmission.BadIdentity;
        }
        var admission = Actions.Enqueue(id, context, actions);
        // Once the run is over, queued actions are resolved at once as terminal rather than
        // waiting for a step.
        if (World.Run?.Over == true) { Actions.Flush(AuthorityActionOutcome.Terminal, NextRevision, World.Tick); }
        return admission;
    }

    // Called once per prepared step, before the simulation advances, with a copy of the
    // prepared player commands and the commands that include the bots' input.
    public Action<SimWorld, IReadOnlyList<PlayerCommand>, IReadOnlyList<PlayerCommand>> BotCommandsObserved { get; set; }

    /// <summary>
    /// Copies each command and its action list into new arrays, so the observer's first list does
    /// not share action lists with the commands passed to the bots.
    /// </summary>
    private static PlayerCommand[] CopyCommands(IReadOnlyList<PlayerCommand> commands)
    {
        var copy = new PlayerCommand[commands.Count];
        for (int index = 0; index < commands.Count; index++) {
            var command = commands[index];
            PlayerAction[] actions = null;
            if (command.Actions != null) {
                actions = new PlayerAction[command.Actions.Count];
                for (int action = 0; action < actions.Length; action++) { actions[action] = command.Actions[action]; }
            }
            copy[index] = new PlayerCommand(command.PlayerId, command.Move, command.AimPoint, command.Held, actions, command.Recasts);
        }
        return copy;
    }

    public IReadOnlyList<PlayerCommand> PrepareCommands()
    {
        // No RequireIdle here, because a repeated call while already prepared is allowed.
        if (_disposed) { throw new ObjectDisposedException(nameof(AuthorityGameHostSession)); }
        if (_host == null) { throw new InvalidOperationException("Bind the host world first"); }
        if (HostSuspended) { throw new InvalidOperationException("A suspended host cannot prepare a simulation step."); }
        // A repeated preparation of the same step does not read the room again.
        if (!_prepared) { SyncRoom(); }
        // On a repeat call, the host and action queue are asked again, but the list cached by the
        // first call is what gets returned.
        var human = _host.PrepareCommands();
        var commands = Actions.PrepareCommands(World, PhaseEpoch, ContextRevision, human, NextRevision, Seats);
        if (!_prepared) {
            var observer = BotCommandsObserved;
            var human_copy = observer != null ? CopyCommands(commands) : null;
            // Without bots, the merged command list is used as is.
            _preparedCommands = _bots.Count > 0 ? _bots.Commands(World, commands, -1) : commands;
            _prepared = true;
            // The observer runs after _prepared is set, so a session call from inside it that goes
            // through RequireIdle throws.
            if (observer != null) observer(World, human_copy, _preparedCommands);
        }
        _prepared = true;
        return _preparedCommands;
    }

    public void ObserveStep(IReadOnlyList<Conflux.Sim.SimEvent> events)
    {
        if (_disposed) { throw new ObjectDisposedException(nameof(AuthorityGameHostSession)); }
        if (!_prepared) { throw new InvalidOperationException("No prepared actual step"); }
        // The host and the action queue observe the step before _prepared clears.
        _host.ObserveStep(events);
        Actions.ObserveStep(World, events, NextRevision);
        // Must be cleared before SyncRoom, since a room change calls NotifyContextChanged, which
        // throws through RequireIdle while prepared.
        _prepared = false;
        ++SimulationSteps;
        Presentation.EndTick(events);
        int room = _room;
        SyncRoom();
        // A room change or a finished run discards retained outcomes instead of adding this
        // step's.
        if (room != _room || World.Run?.Over == true) { ClearOutcomes(); }
        else { ObserveEffectEnds(); ObserveRoomOutcomes(); }
        SyncBotHumans();
        if (World.Run?.Over == true) { Actions.Flush(AuthorityActionOutcome.Terminal, NextRevision, World.Tick); }
    }

    public void Step()
    {
        var commands = PrepareCommands();
        ObserveStep(_simulation.Step(commands));
    }

    private void ObserveEffectEnds()
    {
        int write = 0;
        int meteors = 0;
        int effects = 0;
        // Compacts the list in place: expired ends are dropped, order is kept, and the survivors
        // are counted per kind.
        for (int index = 0; index < _effectEnds.Count; index++) {
            var value = _effectEnds[index];
            if (!value.ValidAt(World.Tick)) { continue; }
            _effectEnds[write++] = value;
            if (ConfirmedEffectEnd.IsMeteor(value.State)) { ++meteors; } else { ++effects; }
        }
        _effectEnds.RemoveRange(write, _effectEnds.Count - write);
        var ended = World.EndedEffects;
        for (int index = 0; index < ended.Count; index++) {
            var value = new ConfirmedEffectEnd(ended[index], World.Tick);
            // A room-change ending of an effect that started at or before the room began is not recorded,
            // since it belongs to the previous room.
            if (!value.ValidAt(World.Tick) || value.State.EndReason == EndReason.OwnerGone && value.State.StartTick <= _roomStartTick) { continue; }
            bool meteor = ConfirmedEffectEnd.IsMeteor(value.State);
            // At a cap (32 meteor ends or 64 other ends), the oldest entry of the same kind is
            // evicted, so the total never exceeds 96.
            if (meteor ? meteors == 32 : effects == 64) {
                int oldest = 0;
                // The list stays in insertion order, so the first entry of the matching kind is
                // the oldest.
                while (ConfirmedEffectEnd.IsMeteor(_effectEnds[oldest].State) != meteor) { ++oldest; }
                _effectEnds.RemoveAt(oldest);
            } else if (meteor) { ++meteors; }
            else { ++effects; }
            _effectEnds.Add(value);
        }
    }

    private void ClearOutcomes()
    {
        _effectEnds.Clear();
        _roomOutcomes.Clear();
        _nextRoomOutcome = 0;
    }

    private void ObserveRoomOutcomes()
    {
        int expired = 0;
        // Only the leading run of expired entries is removed; the scan stops at the first entry
        // still valid.
        while (expired < _roomOutcomes.Count && !_roomOutcomes[expired].ValidAt(World.Tick)) { ++expired; }
        _roomOutcomes.RemoveRange(0, expired);
        foreach (var outcome in World.RoomOutcomes) {
            if (_roomOutcomes.Count == 128) { _roomOutcomes.RemoveAt(0); }
            // Ids restart at 1 after each ClearOutcomes and increase by one per recorded outcome.
            _roomOutcomes.Add(new ConfirmedRoomOutcome(++_nextRoomOutcome, outcome));
        }
    }

    private void SyncRoom()
    {
        // The room generation comes from the presentation capture rather than from the world
        // directly.
        Presentation.ObserveCurrentRoom();
        int room = Presentation.CurrentRoomGeneration;
        if (room == _room) { return; }
        ClearOutcomes();
        NotifyContextChanged();
        _room = room;
        _roomStartTick = World.Tick;
        // The host is given the new room generation along with the cleared outcomes and new start
        // tick.
        _host.CastRoom = room;
    }

    public void NotifyContextChanged()
    {
        RequireIdle();
        // Both new values are computed checked before either is stored, so an overflow leaves both
        // revisions unchanged.
        int context = checked(ContextRevision + 1);
        int metadata = checked(MetadataRevision + 1);
        // Actor ids seen in the world raise the high-water mark that ClaimGuest uses to close
        // joining.
        foreach (var player in World.Players) { _issuedActorHighWater = Math.Max(_issuedActorHighWater, player.Id); }
        ContextRevision = context;
        MetadataRevision = metadata;
        _publishRequested = true;
    }

    public bool TryPublish(double now, out AuthorityGameFailure failure)
    {
        RequireIdle();
        failure = AuthorityGameFailure.InvalidArgument;
        // A non-finite, negative or earlier time fails with InvalidArgument and is not recorded as
        // the last call.
        if (_host == null || double.IsNaN(now) || double.IsInfinity(now) || now < 0 || now < _lastPublishCall) { return false; }
        _lastPublishCall = now;
        failure = AuthorityGameFailure.None;
        // Not requested and not yet due: returns false with failure None, which marks a skip, not
        // an error.
        if (!_publishRequested && now + 1e-9 < _nextPublish) { return false; }
        SyncRoom();
        // While a run is over, neither effect ends nor room outcomes are sent.
        var effectEnds = World.Run?.Over == true ? null : _effectEnds;
        if (!Publisher.TryPublish(World, PhaseEpoch, MetadataRevision, _room, out failure, effectEnds, World.Run?.Over == true ? null : _roomOutcomes)) { return false; }
        for (int index = 0; index < _receipts.Length; index++) {
            // Receipts are taken only for bound seats in the current phase that have an actor;
            // every other slot is reset to default.
            _receipts[index] = !Seats.TryGetSeat(index + 1, out var seat) || !seat.Bound || seat.PhaseEpoch != PhaseEpoch || seat.ActorId <= 0
                ? default : _host.CaptureInputReceipt(seat.ActorId, Scope(seat), Publisher.Sequence);
        }
        _publishedPhase = PhaseEpoch;
        _publishRequested = false;
        // The interval is 1/30 at simulation rate and 2/30 otherwise, in the same units as now.
        double interval = (PublishStateAtSimulationRate ? 1.0 : 2.0) / 30.0;
        // Example: interval 2/30, _nextPublish 1.0, now 1.15: floor(0.15 / 0.0667) = 2, plus 1, so
        // the next publish moves to 1.2. An early requested publish leaves the schedule alone.
        if (now + 1e-9 >= _nextPublish) { _nextPublish += (Math.Floor(Math.Max(0, now - _nextPublish) / interval) + 1) * interval; }
        return true;
    }

    public bool TryWriteState(AuthoritySeatWire wire, byte[] bytes, out int n, out AuthorityGameFailure failure)
    {
        RequireIdle();
        n = 0;
        failure = AuthorityGameFailure.InvalidMetadata;
        // Nothing is written before a publish in this phase or for the host's seat; failure stays
        // InvalidMetadata in those cases.
        return _publishedPhase == PhaseEpoch && PhaseEpoch > 0 && Seats.TryGetByWire(wire, out var seat) && seat.SeatId != 1
            && Publisher.TryWrite(Key(seat), bytes, out n, out failure);
    }

    public bool AcceptStateAck(AuthoritySeatWire wire, byte[] bytes, int length)
    {
        RequireIdle();
        return Seats.TryGetByWire(wire, out var seat) && Publisher.TryAcknowledge(Key(seat), bytes, length);
    }

    public bool RequestRecovery(AuthoritySeatWire wire, int requestSequence)
    {
        RequireIdle();
        // An accepted recovery request asks for a publish so the peer gets fresh state on the next
        // TryPublish.
        if (!Seats.TryGetByWire(wire, out var seat) || !Publisher.RequestRecovery(Key(seat), requestSequence)) { return false; }
        _publishRequested = true;
        return true;
    }

    public bool ForceRecovery(AuthoritySeatWire wire)
    {
        RequireIdle();
        if (!Seats.TryGetByWire(wire, out var seat) || !Publisher.ForceRecovery(Key(seat))) { return false; }
        _publishRequested = true;
        return true;
    }

    /// <summary>
    /// Can be called between prepare and observe, and repeated calls do nothing; afterwards every
    /// RequireIdle call throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        Presentation?.Dispose();
        BotCommandsObserved = null;
        _host = null;
        _simulation = null;
        _prepared = false;
        _disposed = true;
    }
}
