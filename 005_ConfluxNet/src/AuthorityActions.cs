/*
 * Queues numbered batches of player actions for up to four seats, feeds them into the simulation
 * one action per seat per tick, and keeps a bounded, serial-ordered log of each action's outcome
 * for replay. Enqueue admits a batch only at the sequence right after the seat's high-water mark,
 * so batches stay in order. Each tick calls PrepareCommands, then one simulation step, then
 * ObserveStep. PrepareCommands resolves stale batches and places each seat's head action into its
 * mapped actor's command, and ObserveStep turns refusal events into Refused or Accepted results.
 * BindSeat and Flush resolve queued work without a step and may only run between ticks.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Conflux.Net;

/// <summary>Host-owned durable batches for four seats.</summary>
public sealed class AuthorityActions
{
    /// <summary>
    /// Per seat there are up to 4 queued batches of 1..256 actions each, plus the newest 256
    /// results; a full batch ring rejects new batches as QueueFull, while a full result ring evicts
    /// its oldest entry.
    /// </summary>
    public const int BatchCapacity = 4, MaxActionsPerBatch = 256, ResultCapacity = 256;
    private readonly int _session;
    private Conflux.Sim.SimWorld? _preparedWorld;
    private AuthoritySeatTable? _preparedSeats;
    /// <summary>
    /// _phase and _context hold the epoch and context revision of the pending prepared step, and a
    /// repeated PrepareCommands call must pass the same values.
    /// </summary>
    private int _phase, _context;
    /// <summary>
    /// One counter shared by all seats, so results carry strictly increasing serials across the
    /// whole object and each seat's result ring stays in serial order.
    /// </summary>
    private long _serial;
    /// <summary>
    /// Queued actions not yet resolved, across all seats: Enqueue adds a batch's size and every
    /// CompleteAction subtracts one.
    /// </summary>
    public int PendingActions { get; private set; }
    private readonly Seat[] _seats = new Seat[4];
    private readonly Commands _commands = new();
    /// <summary>
    /// _actors and _occupants hold the seat-to-actor mapping committed for the current prepared
    /// step; ValidateMapping rebuilds the staged pair on every PrepareCommands call, and it is
    /// copied into the committed pair only when a new step is prepared.
    /// </summary>
    private readonly int[] _actors = new int[4], _occupants = new int[4], _stagedActors = new int[4], _stagedOccupants = new int[4];
    /// <summary>
    /// -1 when idle; otherwise the tick the world should reach after the prepared step, that is the
    /// tick at preparation plus one.
    /// </summary>
    private int _preparedTick = -1;
    /// <summary>
    /// Next is the index of the first unresolved action; entries at or beyond Count are left over
    /// from earlier use of the same slot.
    /// </summary>
    private sealed class Batch { public AuthorityActionBatchId Id; public int Context, Count, Next; public readonly Conflux.Sim.PlayerAction[] Actions = new Conflux.Sim.PlayerAction[MaxActionsPerBatch]; }
    /// <summary>
    /// A one-element list, reused per seat, that hands a single action to a command.
    /// </summary>
    private sealed class OneAction : IReadOnlyList<Conflux.Sim.PlayerAction>
    {
        public Conflux.Sim.PlayerAction Value; public int Count => 1;
        public Conflux.Sim.PlayerAction this[int index] => index == 0 ? Value : throw new ArgumentOutOfRangeException(nameof(index));
        public IEnumerator<Conflux.Sim.PlayerAction> GetEnumerator() { yield return Value; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    private sealed class Seat
    {
        /// <summary>
        /// Head/Count index the batch ring and ResultHead/ResultCount the result ring; HighWater is
        /// the last admitted sequence for the current occupant, and ReplayFloor is the serial of
        /// the most recently evicted result.
        /// </summary>
        public int Occupant, HighWater, Head, Count, ResultHead, ResultCount, InjectedActor; public long ReplayFloor;
        public bool Injected;
        public readonly Batch[] Batches = new Batch[BatchCapacity];
        public readonly AuthorityActionResult[] Results = new AuthorityActionResult[ResultCapacity];
        public readonly OneAction Dispatch = new();
        public Seat() { for (int i = 0; i < Batches.Length; i++) Batches[i] = new Batch(); }
    }
    private sealed class Commands : IReadOnlyList<Conflux.Sim.PlayerCommand>
    {
        /// <summary>
        /// Fixed four slots; Count is set to the roster size on each prepare, and the indexer
        /// rejects slots beyond it.
        /// </summary>
        public readonly Conflux.Sim.PlayerCommand[] Items = new Conflux.Sim.PlayerCommand[4]; public int Count { get; set; }
        public Conflux.Sim.PlayerCommand this[int index] => index >= 0 && index < Count ? Items[index] : throw new ArgumentOutOfRangeException(nameof(index));
        public IEnumerator<Conflux.Sim.PlayerCommand> GetEnumerator() { for (int i = 0; i < Count; i++) yield return Items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    /// <summary>
    /// The session generation must be at least 1, and Enqueue rejects batch ids from any other
    /// session.
    /// </summary>
    public AuthorityActions(int sessionGeneration) { if (sessionGeneration < 1) throw new ArgumentOutOfRangeException(nameof(sessionGeneration)); _session = sessionGeneration; for (int i = 0; i < _seats.Length; i++) _seats[i] = new Seat(); }
    /// <summary>
    /// Seat ids 1..4 map to array slots 0..3; any other id yields null, which callers treat as an
    /// unknown seat.
    /// </summary>
    private Seat? For(int id) => id is >= 1 and <= 4 ? _seats[id - 1] : null;
    /// <summary>
    /// Fails unless the caller names the seat's current occupant, so the sequence of a replaced
    /// occupant cannot be read.
    /// </summary>
    public bool TryGetHighWater(int seatId, int occupantGeneration, out int sequence) { sequence = 0; if (For(seatId) is not { } s || occupantGeneration < 1 || s.Occupant != occupantGeneration) return false; sequence = s.HighWater; return true; }
    private void RequireIdle() { if (_preparedTick >= 0) throw new InvalidOperationException("Observe the actual prepared step first"); }
    public void BindSeat(int playerId, int occupantGeneration)
    {
        RequireIdle();
        // Occupant generations may not go backwards; binding the same generation again is a no-op
        // that keeps its queue and high-water mark.
        if (For(playerId) is not { } s || occupantGeneration < 1 || occupantGeneration < s.Occupant) throw new ArgumentOutOfRangeException(nameof(occupantGeneration));
        if (s.Occupant == occupantGeneration) return;
        while (s.Count > 0) CompleteBatch(s, AuthorityActionOutcome.OccupantReplaced, 0, 0);
        s.Occupant = occupantGeneration; s.HighWater = 0;
    }

    public AuthorityActionAdmission Enqueue(AuthorityActionBatchId id, int contextRevision, IReadOnlyList<Conflux.Sim.PlayerAction> actions)
    {
        // An id must name this session, the seat's current occupant and positive phase and
        // sequence values, or it is rejected before any sequencing check.
        if (For(id.PlayerId) is not { } s || id.Session != _session || id.Occupant < 1 || id.Occupant != s.Occupant || id.Phase < 1 || id.Sequence < 1) return AuthorityActionAdmission.BadIdentity;
        // A sequence at or below the high-water mark was admitted before. It is Duplicate while
        // the batch is still queued or any of its results is retained, and ReplayExpired once both
        // are gone.
        if (id.Sequence <= s.HighWater)
        {
            for (int i = 0; i < s.Count; i++) if (s.Batches[(s.Head + i) % BatchCapacity].Id.Equals(id)) return AuthorityActionAdmission.Duplicate;
            for (int i = 0; i < s.ResultCount; i++) if (s.Results[(s.ResultHead + i) % ResultCapacity].Batch.Equals(id)) return AuthorityActionAdmission.Duplicate;
            return AuthorityActionAdmission.ReplayExpired;
        }
        // Only the immediate next sequence is admitted: with HighWater 5, sequence 6 passes and 7
        // is OutOfOrder. Adding 1L does the sum in long, so HighWater + 1 cannot overflow.
        if (id.Sequence != s.HighWater + 1L) return AuthorityActionAdmission.OutOfOrder;
        // Batch shape is checked after sequencing, so a malformed batch carrying the correct next
        // sequence does not advance the high-water mark.
        if (contextRevision < 1 || actions is null || actions.Count < 1 || actions.Count > MaxActionsPerBatch) return AuthorityActionAdmission.BadBatch;
        if (s.Count == BatchCapacity) return AuthorityActionAdmission.QueueFull;
        // The batch goes into the ring slot after the last queued one; with Head 3 and Count 2 it
        // writes slot (3+2)%4 = 1.
        Batch b = s.Batches[(s.Head + s.Count) % BatchCapacity]; b.Id = id; b.Context = contextRevision; b.Count = actions.Count; b.Next = 0;
        // The caller's list is copied element by element into the slot's own array and is not
        // kept.
        for (int i = 0; i < actions.Count; i++) b.Actions[i] = actions[i];
        s.Count++; s.HighWater = id.Sequence; PendingActions += actions.Count;
        return AuthorityActionAdmission.Queued;
    }

    public IReadOnlyList<Conflux.Sim.PlayerCommand> PrepareCommands(Conflux.Sim.SimWorld world, int phaseEpoch, int contextRevision,
        IReadOnlyList<Conflux.Sim.PlayerCommand>? movement, int stateRevision = 0, AuthoritySeatTable? seats = null)
    {
        if (world is null) throw new ArgumentNullException(nameof(world));
        if (phaseEpoch < 1 || contextRevision < 1 || stateRevision < 0) throw new ArgumentOutOfRangeException(nameof(phaseEpoch));
        // The mapping is staged even on a repeated call, so the check below can detect a seat
        // table whose contents changed since preparation.
        ValidateMapping(seats, phaseEpoch);
        // A second prepare before ObserveStep must describe the same step and returns the already
        // built commands; any change in world, tick, epoch, context, roster or seat mapping
        // throws.
        if (_preparedTick >= 0)
        {
            if (!ReferenceEquals(world, _preparedWorld) || world.Tick != _preparedTick - 1 || phaseEpoch != _phase || contextRevision != _context ||
                world.Players.Count != _commands.Count || !ReferenceEquals(seats, _preparedSeats))
                throw new InvalidOperationException("Observe the matching actual step before preparing a new one");
            for (int i = 0; i < _commands.Count; i++) if (_commands.Items[i].PlayerId != world.Players[i].Id) throw new InvalidOperationException("Prepared roster changed");
            for (int i = 0; i < _seats.Length; i++)
                if (_actors[i] != _stagedActors[i] || _occupants[i] != _stagedOccupants[i]) throw new InvalidOperationException("Prepared seat mapping changed");
            return _commands;
        }
        if (world.Players.Count > 4) throw new InvalidOperationException("Authority supports at most four actors");
        int ids = 0;
        for (int i = 0; i < world.Players.Count; i++)
        {
            // Bit id-1 marks each id seen: ids 1 and 3 set bits 0 and 2 (mask 5), and a second 3
            // finds bit 2 already set and throws.
            int id = world.Players[i].Id; if (id is < 1 or > 4 || (ids & (1 << id - 1)) != 0) throw new InvalidOperationException("Authority actors require unique IDs 1..4");
            ids |= 1 << id - 1;
        }
        _preparedWorld = world; _preparedSeats = seats; _phase = phaseEpoch; _context = contextRevision;
        // Commits the staged mapping for this step; it stays fixed until ObserveStep.
        Array.Copy(_stagedActors, _actors, _actors.Length); Array.Copy(_stagedOccupants, _occupants, _occupants.Length);
        for (int si = 0; si < _seats.Length; si++)
        {
            Seat s = _seats[si]; s.Injected = false;
            // Failing batches are resolved whole and unsupported actions one by one, so several
            // stale batches can be cleared in a single prepare before an action is injected.
            while (s.Count > 0)
            {
                Batch b = s.Batches[s.Head];
                // Checks run in order: phase, context revision, finished run, seat mapping, then
                // actor presence. The first failure decides the outcome for all remaining actions
                // of the batch. A seat with no mapped actor gives ActorUnavailable, and a mapped
                // seat whose occupant differs gives OccupantReplaced.
                AuthorityActionOutcome? fail = b.Id.Phase != phaseEpoch ? AuthorityActionOutcome.StalePhase : b.Context != contextRevision ? AuthorityActionOutcome.StaleContext
                    : world.Run?.Over == true ? AuthorityActionOutcome.Terminal : _actors[si] == 0 || _occupants[si] != s.Occupant ? _actors[si] == 0 ? AuthorityActionOutcome.ActorUnavailable : AuthorityActionOutcome.OccupantReplaced
                    : world.FindPlayer(_actors[si]) is null || (world.Run is not null && world.Run.For(_actors[si]) is null) ? AuthorityActionOutcome.ActorUnavailable : null;
                if (fail is not null) { CompleteBatch(s, fail.Value, stateRevision, world.Tick); continue; }
                Conflux.Sim.PlayerAction action = b.Actions[b.Next];
                // An unsupported action is resolved alone, and the loop moves on to the next
                // action, which may be in the same batch.
                if (!Supported(world, action.Kind)) { CompleteAction(s, AuthorityActionOutcome.Unsupported, null, stateRevision, world.Tick); continue; }
                // At most one action per seat is injected per step; the rest wait for later ticks.
                s.Dispatch.Value = action; s.InjectedActor = _actors[si]; s.Injected = true; break;
            }
        }
        _commands.Count = world.Players.Count;
        for (int i = 0; i < _commands.Count; i++)
        {
            Conflux.Sim.PlayerState p = world.Players[i];
            // Players without a movement entry get a neutral command: zero move, current aim
            // point, nothing held and no action.
            Conflux.Sim.PlayerCommand command = new(p.Id, Conflux.Sim.Vec2.Zero, p.AimPoint, 0, null, default);
            if (movement is not null) for (int j = 0; j < movement.Count; j++) if (movement[j].PlayerId == p.Id) { command = movement[j]; break; }
            // A player receives the action of the seat whose mapped actor it is, which need not be
            // the seat with the same number.
            Seat? injected = null; for (int s = 0; s < _seats.Length; s++) if (_seats[s].Injected && _seats[s].InjectedActor == p.Id) { injected = _seats[s]; break; }
            _commands.Items[i] = new(p.Id, command.Move, command.AimPoint, command.Held, injected?.Injected == true ? injected.Dispatch : null, command.Recasts);
        }
        _preparedTick = world.Tick + 1;
        return _commands;
    }

    public void ObserveStep(Conflux.Sim.SimWorld world, IReadOnlyList<Conflux.Sim.SimEvent> rawEvents, int stateRevision)
    {
        if (rawEvents is null) throw new ArgumentNullException(nameof(rawEvents));
        if (stateRevision < 0) throw new ArgumentOutOfRangeException(nameof(stateRevision));
        // The world must be the prepared one and exactly one tick further along; calling without a
        // prior prepare also throws.
        if (_preparedTick < 0 || !ReferenceEquals(world, _preparedWorld) || world.Tick != _preparedTick)
            throw new InvalidOperationException("ObserveStep requires exactly one matching actual simulation step");
        for (int i = 0; i < _seats.Length; i++)
        {
            Seat s = _seats[i]; if (!s.Injected) continue;
            Conflux.Sim.RefuseReason? refusal = null;
            // A refusal matches on actor and action kind; if several match, the last one in the
            // event list supplies the reason.
            for (int j = 0; j < rawEvents.Count; j++)
            {
                Conflux.Sim.SimEvent e = rawEvents[j];
                if (e.Type == Conflux.Sim.SimEventType.ActionRefused && e.Subject == s.InjectedActor && e.Amount == (int)s.Dispatch.Value.Kind)
                    refusal = (Conflux.Sim.RefuseReason)e.Other;
            }
            // With no matching refusal, the injected action counts as accepted.
            CompleteAction(s, refusal is null ? AuthorityActionOutcome.Accepted : AuthorityActionOutcome.Refused, refusal, stateRevision, world.Tick);
            s.Injected = false;
        }
        _preparedTick = -1; _preparedWorld = null; _preparedSeats = null;
    }
    private void ValidateMapping(AuthoritySeatTable? seats, int phaseEpoch)
    {
        // Without a table, seat n maps to actor n and to the seat's own occupant, so the occupant
        // check in PrepareCommands passes; with a table, a seat it lacks maps to actor 0, which
        // means unavailable.
        if (seats is not null && seats.PhaseEpoch != phaseEpoch) throw new InvalidOperationException("Seat mapping belongs to a different phase epoch");
        int assigned = 0;
        for (int i = 0; i < _seats.Length; i++)
        {
            int actor = i + 1, occupant = _seats[i].Occupant;
            if (seats is not null)
            {
                actor = occupant = 0;
                if (seats.TryGetSeat(i + 1, out AuthoritySeatView view)) { actor = view.ActorId; occupant = view.OccupantGeneration; }
            }
            // Actor 0 may repeat, but each actor 1..4 may be claimed by only one seat.
            if (actor is < 0 or > 4 || actor > 0 && (assigned & 1 << actor - 1) != 0)
                throw new InvalidOperationException("Seat mapping requires unique bounded actor IDs");
            if (actor > 0) assigned |= 1 << actor - 1;
            _stagedActors[i] = actor; _stagedOccupants[i] = occupant;
        }
    }

    /// <summary>Flush every queued batch and its exact remaining actions without advancing the simulation.</summary>
    public void Flush(AuthorityActionOutcome reason, int stateRevision, int tick)
    {
        RequireIdle();
        // Accepted and Refused are reserved for outcomes of an observed step, so they are not
        // valid flush reasons.
        if (reason == AuthorityActionOutcome.Accepted || reason == AuthorityActionOutcome.Refused || stateRevision < 0 || tick < 0)
            throw new ArgumentOutOfRangeException(nameof(reason));
        foreach (Seat seat in _seats) while (seat.Count > 0) CompleteBatch(seat, reason, stateRevision, tick);
    }
    private void CompleteBatch(Seat seat, AuthorityActionOutcome outcome, int revision, int tick)
    {
        // Resolves only the head batch's remaining actions; CompleteAction moves Head on after the
        // last one, so calling this in a loop walks the whole ring.
        Batch b = seat.Batches[seat.Head]; int remaining = b.Count - b.Next;
        for (int i = 0; i < remaining; i++) CompleteAction(seat, outcome, null, revision, tick);
    }

    private void CompleteAction(Seat seat, AuthorityActionOutcome outcome, Conflux.Sim.RefuseReason? refusal, int revision, int tick)
    {
        Batch b = seat.Batches[seat.Head];
        // Each result is keyed by batch id and action index and takes the next global serial.
        AuthorityActionResult result = new(b.Id, b.Next, tick, revision, ++_serial, outcome, refusal);
        // When the ring is full, the oldest result is evicted and its serial becomes the replay
        // floor, so a reader whose last serial is below the floor may have missed results.
        if (seat.ResultCount == ResultCapacity) { seat.ReplayFloor = seat.Results[seat.ResultHead].Serial; seat.ResultHead = (seat.ResultHead + 1) % ResultCapacity; seat.ResultCount--; }
        seat.Results[(seat.ResultHead + seat.ResultCount++) % ResultCapacity] = result;
        b.Next++; PendingActions--;
        if (b.Next == b.Count) { seat.Head = (seat.Head + 1) % BatchCapacity; seat.Count--; }
    }

    public bool TryGetResult(AuthorityActionBatchId id, int actionIndex, out AuthorityActionResult result)
    {
        // Linear search over the seat's retained results; an evicted or unknown result returns
        // false.
        if (For(id.PlayerId) is { } s) for (int i = 0; i < s.ResultCount; i++) { AuthorityActionResult r = s.Results[(s.ResultHead + i) % ResultCapacity]; if (r.Batch.Equals(id) && r.ActionIndex == actionIndex) { result = r; return true; } }
        result = default; return false;
    }
    public int AcceptedBatchHighWater(int playerId) => For(playerId)?.HighWater ?? 0;
    public long ResultReplayFloor(int playerId) => For(playerId)?.ReplayFloor ?? 0;
    /// <summary>Copy the oldest retained results after <paramref name="afterSerial"/>.</summary>
    public int CopyResults(int playerId, long afterSerial, AuthorityActionResult[] destination)
    {
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        int c = 0;
        // Results are in ascending serial order, so this copies the oldest ones newer than
        // afterSerial until the destination is full; passing the last copied serial continues from
        // there.
        if (For(playerId) is { } s)
            for (int i = 0; i < s.ResultCount && c < destination.Length; i++)
            {
                AuthorityActionResult r = s.Results[(s.ResultHead + i) % ResultCapacity];
                if (r.Serial > afterSerial) destination[c++] = r;
            }
        return c;
    }
    /// <summary>
    /// A ping is always allowed. Outside a run, only the hub's claim and ready actions are allowed,
    /// and only when a hub exists.
    /// </summary>
    private static bool Supported(Conflux.Sim.SimWorld world, Conflux.Sim.ActionKind kind) => kind == Conflux.Sim.ActionKind.Ping || (world.Run is null
        ? world.Hub is not null && kind is Conflux.Sim.ActionKind.ClaimClass or Conflux.Sim.ActionKind.Ready or Conflux.Sim.ActionKind.Unready
        : kind is Conflux.Sim.ActionKind.Buy or Conflux.Sim.ActionKind.LearnNode or Conflux.Sim.ActionKind.Unlearn or Conflux.Sim.ActionKind.Equip
            or Conflux.Sim.ActionKind.Rest or Conflux.Sim.ActionKind.BuyRelic or Conflux.Sim.ActionKind.UpgradeItem or Conflux.Sim.ActionKind.SellItem or Conflux.Sim.ActionKind.RerollOffers
            or Conflux.Sim.ActionKind.SetItem or Conflux.Sim.ActionKind.VisitShop or Conflux.Sim.ActionKind.Abandon or Conflux.Sim.ActionKind.SwapClass or Conflux.Sim.ActionKind.ToggleCooldowns or Conflux.Sim.ActionKind.SpawnEnemies or Conflux.Sim.ActionKind.ClearEnemies
            or Conflux.Sim.ActionKind.SpawnWarden or Conflux.Sim.ActionKind.SetPracticeFloor or Conflux.Sim.ActionKind.ChooseUltimateFacet or Conflux.Sim.ActionKind.PickCard or Conflux.Sim.ActionKind.RerollCard or Conflux.Sim.ActionKind.SetKit or Conflux.Sim.ActionKind.ChooseUltimate);
}
