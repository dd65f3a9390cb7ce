using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net;

/// <summary>
/// Wires <see cref="Session"/> and <see cref="TickBarrier"/> together and decides when a tick
/// may run. Everything here is synchronous and deterministic, so the same commands arriving in
/// the same order produce the same ticks on every machine.
/// </summary>
public sealed class NetLoop
{
    /// <summary>How often, in ticks, a machine's world is hashed for comparison with the party's.</summary>
    public const int HashEveryTicks = 30;

    /// <summary>How many ticks past the input delay a drop takes effect.</summary>
    private const int DropMarginTicks = 1;

    /// <summary>How many ticks past the input delay an arrival may take effect at the earliest.</summary>
    private const int ArrivalMarginTicks = 2;

    /// <summary>How long, in seconds, a client waits on a host that has gone silent before it ends its own run in place.</summary>
    public const float HostGoneTimeoutSeconds = 20f;

    private readonly Session _session;
    private readonly TickBarrier _barrier;
    private bool _stalled;
    private bool _sessionEnded;
    private readonly int[] _primed;

    /// <summary>True while the roster taken for the current tick is being held until that tick runs.</summary>
    private bool _rosterHeld;

    /// <summary>Whether a mismatch has already been reported; the same run must not report another.</summary>
    private bool _desyncReported;

    /// <summary>No tick recorded. -1 means none.</summary>
    private const int NoTick = -1;

    /// <summary>
    /// True for a spectator: a machine that joined a party already under way, holds no seat, sends
    /// no commands, and drives its world from what the host sends it instead.
    /// </summary>
    private bool _observer;

    /// <summary>Index of the oldest history entry still kept; anything below it has been forgotten.</summary>
    private int _historyHead;

    /// <summary>How many ticks behind the host an observer's freshest command is still called caught up.</summary>
    public const int CaughtUpSlackTicks = 2;

    /// <summary>How many ticks of commands and hashes the host keeps for observers catching up.</summary>
    public const int HistoryTicks = 900;

    /// <summary>The next tick this loop will step its world to. Starts at 0.</summary>
    public int Tick { get; private set; }

    /// <summary>How many ticks after the tick a drop is announced on it takes effect.</summary>
    public int DropLeadTicks => _barrier.InputDelayTicks + DropMarginTicks;

    /// <summary>
    /// How many ticks ahead of this loop's <see cref="Tick"/> a joiner's arrival tick must be at
    /// least. The floor for the <c>effectiveTick</c> passed to <see cref="AnnounceArrival(int,int)"/>.
    /// </summary>
    public int ArrivalLeadTicks => _barrier.InputDelayTicks + ArrivalMarginTicks;

    /// <summary>The earliest tick an arrival may take effect on: now plus <see cref="ArrivalLeadTicks"/>.</summary>
    public int EarliestArrivalTick => Tick + ArrivalLeadTicks;

    /// <summary>
    /// How many ticks ahead of this loop's <see cref="Tick"/> an arrival may take effect at most:
    /// <see cref="MaxHashSkewTicks"/> less the input delay.
    /// </summary>
    public int MaxArrivalLeadTicks => MaxHashSkewTicks - _barrier.InputDelayTicks;

    /// <summary>
    /// How many ticks ahead of this loop's <see cref="Tick"/> another machine can already be
    /// holding commands: <c>2·<see cref="TickBarrier.InputDelayTicks"/> + 2</c>.
    /// </summary>
    public int HearingLeadTicks => (2 * _barrier.InputDelayTicks) + 2;

    /// <summary>
    /// True while the newest recorded arrival has not yet gone live: this loop's tick has not
    /// passed its effective tick plus the input delay.
    /// </summary>
    public bool ArrivalCatchingUp => _newestArrivalEffective != NoTick
        && Tick <= _newestArrivalEffective + _barrier.InputDelayTicks;

    /// <summary>
    /// True for an observer whose tick is within <see cref="CaughtUpSlackTicks"/> (plus the input
    /// delay) of the newest tick the host has sent it commands for.
    /// </summary>
    public bool CaughtUp => _observer && _newestHostTick != NoTick
        && Tick + _barrier.InputDelayTicks + CaughtUpSlackTicks >= _newestHostTick;

    /// <summary>The input delay the barrier runs with.</summary>
    public int InputDelayTicks => _barrier.InputDelayTicks;

    /// <summary>How far ahead of this loop's own tick a command might legitimately be.</summary>
    public int MaxAheadTicks => ((2 * _barrier.InputDelayTicks) + 1) * 8;

    /// <summary>
    /// How many ticks behind or ahead of the tick this loop stands on a hash may be before it is
    /// <i>refused</i> rather than buffered, so a forged tick number cannot grow the buffer.
    /// </summary>
    public int MaxHashSkewTicks => (_barrier.InputDelayTicks + 1) * 8;

    /// <summary>Raised once when a client decides the host has gone.</summary>
    public event Action? SessionEnded;

    /// <summary>Raised when the host announces a drop: the player id and the tick it is announced on.</summary>
    public event Action<int, int>? DropAnnounced;

    /// <summary>Raised when the host admits a player, with their id, their transport, and the tick they join on.</summary>
    public event Action<int, int, int>? ArrivalAnnounced;

    /// <summary>Raised when a received arrival announcement was refused rather than recorded, with the reason.</summary>
    public event Action<string>? ArrivalRefused;

    /// <summary>Raised when a drop of this machine's own player is received, with the tick the announcement names.</summary>
    public event Action<int>? LocalPlayerDropped;

    /// <summary>
    /// Raised when a hash from another machine does not match this machine's own world:
    /// <c>(tick, theirs, mine)</c>. At most once per run.
    /// </summary>
    public event Action<int, ulong, ulong>? Desynced;

    /// <summary>Raised when a received hash or desync announcement was refused, with the reason.</summary>
    public event Action<string>? HashRefused;

    /// <summary>Raised when a received drop announcement was refused rather than filed, with the reason.</summary>
    public event Action<string>? DropRefused;

    /// <summary>Raised when a received command was refused rather than filed, with the reason.</summary>
    public event Action<string>? CommandRefused;

    /// <summary>
    /// Opens a loop with the first lead ticks of every starting player filled with neutral
    /// commands, so the first steps can run without waiting on a message that has not been sent.
    /// </summary>
    public NetLoop(Session session, TickBarrier barrier)
        : this(session, barrier, PrimedFrom(session ?? throw new ArgumentNullException(nameof(session))))
    {
        // Every starting seat is primed, including this machine's own. Its first real command
        // lands on the tick after the primed range.
        foreach (var id in _primed)
        {
            var neutral = new PlayerCommand(id, Vec2.Zero, Vec2.Zero, Buttons.None, null, default);

            // Fills ticks 0 to delay-1 because the earliest a local command can be filed for is
            // tick 0 plus the input delay. With delay 3, every starting player gets neutral
            // commands for ticks 0, 1 and 2, so those ticks never wait on anyone.
            for (var offset = 0; offset < _barrier.InputDelayTicks; offset++)
            {
                File(id, offset, in neutral);
            }
        }
    }

    // ---- drops -------------------------------------------------------------

    /// <summary>Ids with a drop standing. Kept sorted so lookups can binary search.</summary>
    private readonly List<int> _dropIds = [];

    /// <summary>The tick each drop was announced on.</summary>
    private readonly List<int> _dropFrom = [];

    /// <summary>The first tick the player no longer counts from.</summary>
    private readonly List<int> _dropEffective = [];

    /// <summary>Whether the drop has been applied to the session's roster.</summary>
    private readonly List<bool> _dropApplied = [];

    /// <summary>Ids with an arrival standing. Kept sorted so lookups can binary search.</summary>
    private readonly List<int> _arrivalIds = [];

    /// <summary>The tick each id's arrival takes effect on.</summary>
    private readonly List<int> _arrivalEffective = [];

    /// <summary>Whether the arrival has been applied to the session's roster.</summary>
    private readonly List<bool> _arrivalApplied = [];

    /// <summary>
    /// Whether each arrival still owes its silence timer. It is started from the tick loop the
    /// first time the joiner is on the roster, not when the announcement lands.
    /// </summary>
    private readonly List<bool> _arrivalUntimed = [];

    /// <summary>Whether each arrival is a new player or a rejoin.</summary>
    private readonly List<ArrivalKind> _arrivalKind = [];

    /// <summary>The class each arriving player takes.</summary>
    private readonly List<ClassId> _arrivalClass = [];

    /// <summary>The latest tick any arrival has been recorded for. -1 means none.</summary>
    private int _newestArrivalEffective = NoTick;

    /// <summary>The newest tick the host's commands name. -1 means none. See <see cref="CaughtUp"/>.</summary>
    private int _newestHostTick = NoTick;

    private readonly List<int> _roster = [];

    /// <summary>The tick a hash was last taken for.</summary>
    private int _hashTakenTick = NoTick;

    // Hashes meet here however they arrive: a machine's own is taken by its loop the instant the
    // world has stepped, while another machine's arrives as a message and may reach this machine
    // before its own world has stepped that far. Whichever comes first waits. The lists are
    // pruned once they fall behind the skew window, so their linear scans stay short.
    private readonly List<int> _myHashTicks = [];
    private readonly List<ulong> _myHashValues = [];
    private readonly List<int> _peerHashTicks = [];
    private readonly List<int> _peerHashFrom = [];
    private readonly List<ulong> _peerHashValues = [];

    // ---- catch-up ------------------------------------------------------------------------------
    // A spectator's world is driven entirely by what the host sends it, so the host records the
    // commands it files and sends them on demand, pruned to the window a catch-up can ask for.
    private readonly List<int> _observers = [];

    /// <summary>Oldest first; pruned to <see cref="HistoryTicks"/> behind the host's tick.</summary>
    private readonly List<TickCommand> _history = [];

    /// <summary>Every hash the host has taken; pruned to <see cref="HistoryTicks"/> like <see cref="_history"/>.</summary>
    private readonly List<int> _hashHistoryTicks = [];
    private readonly List<ulong> _hashHistoryValues = [];

    /// <summary>Ids the host has confirmed as departing, to be dropped once they are missing.</summary>
    private readonly HashSet<int> _confirmedDepartures = [];

    private NetLoop(Session session, TickBarrier barrier, int[] primed)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _barrier = barrier ?? throw new ArgumentNullException(nameof(barrier));
        _primed = primed;
    }

    private static int[] PrimedFrom(Session session)
    {
        var players = session?.Players ?? throw new ArgumentNullException(nameof(session));
        var ids = new int[players.Count];

        for (var i = 0; i < players.Count; i++)
        {
            ids[i] = players[i];
        }

        // Sorted so RequireAdmitted can use Array.BinarySearch on it. An unsorted array would make
        // that search miss ids that are present and throw on a valid roster.
        Array.Sort(ids);
        return ids;
    }

    /// <summary>
    /// Rebuilds a loop at <paramref name="tick"/> from what a snapshot recorded: the session's
    /// roster, the drops behind it, and the arrivals. Returns null, with the reason in
    /// <paramref name="refused"/>, when a record names a tick no host could have named.
    /// </summary>
    internal static NetLoop? Restore(Session session, TickBarrier barrier, int tick,
        IReadOnlyList<DropRecord> drops, IReadOnlyList<ArrivalRecord> arrivals, out string? refused,
        bool observer = false)
    {
        // The observer flag and tick are set before validation. A refused snapshot returns null
        // before anything reaches the barrier, so the half-built loop is simply discarded.
        var loop = new NetLoop(session, barrier, PrimedFrom(session))
        {
            Tick = tick,
            _observer = observer,
        };

        // Validated before anything is filed, so a refused snapshot leaves the barrier untouched.
        for (var i = 0; i < drops.Count; i++)
        {
            // A drop can only be announced on a tick the host has reached, so one named after the
            // snapshot's tick is refused.
            if (drops[i].AnnouncedOnTick > tick)
            {
                refused = $"player {drops[i].PlayerId}'s drop was announced on tick "
                    + $"{drops[i].AnnouncedOnTick}, after the snapshot's tick {tick}; no host "
                    + "announces a drop on a tick it has not reached";
                return null;
            }
        }

        for (var i = 0; i < arrivals.Count; i++)
        {
            // The ceiling matches the one AnnounceArrival enforces: tick plus MaxArrivalLeadTicks.
            if (arrivals[i].EffectiveTick > tick + loop.MaxArrivalLeadTicks)
            {
                refused = $"player {arrivals[i].PlayerId} arrives on tick {arrivals[i].EffectiveTick}, "
                    + $"more than {loop.MaxArrivalLeadTicks} ticks past the snapshot's tick {tick}; "
                    + "no host names an arrival that far ahead";
                return null;
            }
        }

        // Every record has passed validation, so filing can begin and nothing below refuses.
        refused = null;

        for (var i = 0; i < arrivals.Count; i++)
        {
            var record = arrivals[i];

            loop._arrivalIds.Add(record.PlayerId);
            loop._arrivalEffective.Add(record.EffectiveTick);
            // Counted as applied only when strictly before the snapshot's tick. An arrival landing
            // exactly on the snapshot's tick stays unapplied, so the first roster taken here
            // admits it, just as the live loop would have.
            loop._arrivalApplied.Add(record.EffectiveTick < tick);
            loop._arrivalUntimed.Add(false);
            loop._arrivalKind.Add(record.Kind);
            loop._arrivalClass.Add(record.Class);
            loop._newestArrivalEffective = Math.Max(loop._newestArrivalEffective, record.EffectiveTick);

            var neutral = new PlayerCommand(record.PlayerId, Vec2.Zero, Vec2.Zero, Buttons.None, null, default);

            // Starts at the later of the snapshot's tick and the arrival tick, because ticks
            // before the snapshot have already been stepped and their barrier slots are gone. The
            // fill stops at effective tick plus the input delay, where the joiner's own commands
            // begin to count. With delay 3, snapshot tick 100 and arrival 102, ticks 102 to 104
            // get neutral commands.
            for (var t = Math.Max(tick, record.EffectiveTick); t < record.EffectiveTick + barrier.InputDelayTicks; t++)
            {
                barrier.Submit(record.PlayerId, t, in neutral);
            }
        }

        for (var i = 0; i < drops.Count; i++)
        {
            var record = drops[i];
            // Effective tick is announcement tick plus the input delay plus one. With delay 3, a
            // drop announced on tick 100 takes effect on 104, and ticks 100 to 103 are filled with
            // neutral commands.
            var effective = record.AnnouncedOnTick + loop.DropLeadTicks;

            loop._dropIds.Add(record.PlayerId);
            loop._dropFrom.Add(record.AnnouncedOnTick);
            loop._dropEffective.Add(effective);
            // Same rule as arrivals: a drop effective on the snapshot's tick itself is applied by
            // the first roster taken, not counted as done.
            loop._dropApplied.Add(effective < tick);

            var neutral = new PlayerCommand(record.PlayerId, Vec2.Zero, Vec2.Zero, Buttons.None, null, default);

            // Starts no earlier than the snapshot's tick, because earlier ticks have already run.
            // The effective tick itself is left unfilled because the player no longer counts from
            // it.
            for (var t = Math.Max(tick, record.AnnouncedOnTick); t < effective; t++)
            {
                barrier.Submit(record.PlayerId, t, in neutral);
            }
        }

        return loop;
    }

    /// <summary>The drop at <paramref name="index"/> of the roster record, for recording it in a save.</summary>
    internal DropRecord DropAt(int index) => new(_dropIds[index], _dropFrom[index]);

    /// <summary>How many drops this loop records.</summary>
    internal int DropCount => _dropIds.Count;

    /// <summary>The arrival at <paramref name="index"/> of the roster record.</summary>
    internal ArrivalRecord ArrivalAt(int index)
        => new(_arrivalIds[index], _arrivalEffective[index], _arrivalKind[index], _arrivalClass[index]);

    /// <summary>The recorded arrival of <paramref name="playerId"/>, and whether there is one.</summary>
    public bool TryGetArrival(int playerId, out ArrivalRecord record)
    {
        var index = IndexOfArrival(playerId);
        record = index < 0 ? default : ArrivalAt(index);
        return index >= 0;
    }

    /// <summary>Whether <paramref name="playerId"/> has an arrival recorded that has not been applied yet.</summary>
    public bool IsArriving(int playerId)
    {
        var index = IndexOfArrival(playerId);
        return index >= 0 && !_arrivalApplied[index];
    }

    /// <summary>How many arrivals this loop records, applied or not.</summary>
    internal int ArrivalCount => _arrivalIds.Count;

    /// <summary>
    /// Buffers the local player's own command for the tick it counts toward. Returns false while
    /// that player is out of the world (dropped, or not yet live): the command is refused.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Called on an observer without a seat: it is in no wait set, so a command submitted here
    /// would be stepped here and nowhere else.
    /// </exception>
    public bool SubmitLocal(in PlayerCommand command)
    {
        // Only a seatless observer is refused. Once its arrival has landed and it holds a seat, it
        // submits like any member.
        if (_observer && _session.LocalPlayerId == 0)
        {
            throw new InvalidOperationException(
                "an observer (0.9.0 Task 14c) sends no commands: it is in nobody's wait set, so a "
                + "command of its own would be stepped here and nowhere else");
        }

        // The barrier keys readiness by the command's own PlayerId, so a mismatched id would fill
        // the wrong slot and leave the local one empty.
        if (command.PlayerId != _session.LocalPlayerId)
        {
            throw new ArgumentException(
                $"this command carries PlayerId {command.PlayerId} but the local player is "
                + $"{_session.LocalPlayerId}; TickBarrier decides readiness from the command's own "
                + "PlayerId, so filing it would stall every tick from here on", nameof(command));
        }

        // A command counts toward the tick the input delay ahead of now. With Tick 50 and delay 3
        // it is filed for tick 53, which gives it three ticks to reach the other machines.
        var tick = Tick + _barrier.InputDelayTicks;

        // Checked against the tick the command would land on, not the current tick. A drop taking
        // effect inside the delay window therefore refuses commands already.
        if (DroppedFrom(_session.LocalPlayerId, tick))
        {
            return false;
        }

        // A joiner's ticks up to arrival plus delay already hold neutral fills, so a real command
        // there would overwrite a slot the other machines hold neutral.
        if (NotYetLive(_session.LocalPlayerId, tick))
        {
            return false;
        }

        File(_session.LocalPlayerId, tick, in command);
        return true;
    }

    /// <summary>
    /// Host only: marks <paramref name="playerId"/> as departing, so the next stalled tick that
    /// misses their command drops them without waiting for their silence to run out.
    /// </summary>
    public void ConfirmDeparture(int playerId)
    {
        // Player 1 is the host, and the host does not drop itself.
        if (!_session.IsHost || playerId == 1)
        {
            return;
        }

        // Confirmation is ignored for anyone neither seated nor arriving, and for anyone whose
        // standing drop has not been followed by a rejoin, because they are already out.
        if ((!OnTheRoster(playerId) && IndexOfArrival(playerId) < 0) || (IndexOfDrop(playerId) >= 0
            && !Rejoined(playerId)))
        {
            return;
        }

        _confirmedDepartures.Add(playerId);
    }

    /// <summary>
    /// Starts owed arrival timers and, on a stalled host, drops every silent or confirmed-departing
    /// player whose command for the current tick is missing.
    /// </summary>
    public void AnnounceSilentPlayers(float now)
    {
        // Runs on every call, on clients and on a host that is not stalled, because the timer for
        // a newly seated joiner must start whether or not anything is waiting.
        StartArrivalsTimers(now);

        if (!_session.IsHost || !_stalled)
        {
            return;
        }

        var announced = false;
        // Ten seconds of silence makes a candidate. The list is copied before confirmed departures
        // are merged in, so the session's own list is not changed.
        var silent = _session.Silent(now, 10f);
        if (_confirmedDepartures.Count > 0)
        {
            var candidates = new List<int>(silent);
            foreach (var id in _confirmedDepartures)
            {
                // Only confirmed players still on the roster are added, and no id is added twice,
                // so one player cannot be dropped twice in one pass.
                if (OnTheRoster(id) && !candidates.Contains(id))
                    candidates.Add(id);
            }
            silent = candidates;
        }
        for (var i = 0; i < silent.Count; i++)
        {
            var playerId = silent[i];

            // A player already dropped is out of the roster; the silence is expected.
            if (IndexOfDrop(playerId) >= 0 && !Rejoined(playerId))
            {
                continue;
            }

            // A silent player is dropped only if the tick this loop is stalled on is actually
            // missing their command. Silence alone, with commands already buffered, does not block
            // anything.
            if (_barrier.IsMissing(Tick, playerId))
            {
                // The host files its own drop through the same path a client uses for the host's
                // message, with the announcement tick set to the current tick. The drop then lands
                // DropLeadTicks ahead on every machine.
                ReceiveDrop(fromPlayerId: 1, playerId, Tick);
                DropAnnounced?.Invoke(playerId, Tick);
                // The confirmation has been used and is cleared, so a later rejoin under the same
                // id is not dropped on sight.
                _confirmedDepartures.Remove(playerId);
                announced = true;
            }
        }

        if (announced)
        {
            // What we just did unblocked this loop; give the other silent players the full
            // wait again rather than letting their timers run out across one pause.
            _session.RestartSilenceTimers(now);
        }
    }

    /// <summary>Starts the silence timer on every arrival still owed one.</summary>
    private void StartArrivalsTimers(float now)
    {
        for (var i = 0; i < _arrivalIds.Count; i++)
        {
            // Cleared before starting the timer, so each arrival starts its timer exactly once.
            if (_arrivalUntimed[i])
            {
                _arrivalUntimed[i] = false;
                _session.StartSilenceTimer(_arrivalIds[i], now);
            }
        }
    }

    // ---- admission ---------------------------------------------------------
    // A joiner arrives on the tick the host names, so the roster change sits in the same place
    // in the command stream for everyone.

    /// <summary>Host only: admits a new player on <paramref name="effectiveTick"/>.</summary>
    /// <returns>False if the roster is already full; the caller should leave the seat open.</returns>
    public bool AnnounceArrival(int transportId, int effectiveTick)
        => AnnounceArrival(transportId, effectiveTick, ArrivalKind.New,
            default(ClassId));

    /// <summary>
    /// Host only: admits a new player, or a dropped player rejoining under
    /// <paramref name="heldPlayerId"/>, on <paramref name="effectiveTick"/>.
    /// </summary>
    /// <returns>False if the roster is already full; the caller should leave the seat open.</returns>
    public bool AnnounceArrival(int transportId, int effectiveTick, ArrivalKind kind,
        ClassId cls, int heldPlayerId = 0)
    {
        if (!_session.IsHost)
        {
            throw new InvalidOperationException(
                "only the host admits a player; a client that announced arrivals would be a "
                + "second authority picking a second effective tick");
        }

        // With delay 3 the lead is 5, so from tick 40 the earliest arrival is 45. Clients hear the
        // announcement up to the delay later and may already have taken rosters for earlier ticks.
        if (effectiveTick < EarliestArrivalTick)
        {
            throw new ArgumentOutOfRangeException(nameof(effectiveTick), effectiveTick,
                $"an arrival may take effect no earlier than tick {EarliestArrivalTick} (this "
                + $"loop's tick {Tick} plus {ArrivalLeadTicks}); a client can already have taken "
                + "its roster for any tick before it");
        }

        // With delay 3 the ceiling is 32 - 3 = 29 ticks ahead. An arrival further out would put
        // the joiner behind the hash skew window.
        if (effectiveTick > Tick + MaxArrivalLeadTicks)
        {
            throw new ArgumentOutOfRangeException(nameof(effectiveTick), effectiveTick,
                $"an arrival may take effect no later than tick {Tick + MaxArrivalLeadTicks} "
                + $"(this loop's tick {Tick} plus {MaxArrivalLeadTicks}); a newcomer that far "
                + "behind the party sends hashes the host refuses");
        }

        // Arrivals are applied in admission order, so a later effective tick behind an
        // earlier one would join the roster out of id order.
        if (_newestArrivalEffective != NoTick && effectiveTick < _newestArrivalEffective)
        {
            throw new ArgumentOutOfRangeException(nameof(effectiveTick), effectiveTick,
                $"an arrival was already admitted for tick {_newestArrivalEffective}; a later "
                + "admission may not land before it, or it would join the roster ahead of a lower "
                + "id and be seated under the wrong one");
        }
        if (kind != ArrivalKind.New && kind != ArrivalKind.Rejoin)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind,
                "an arrival is new or a rejoin");
        }
        // Count what is already standing — live seats plus unapplied arrivals — so two
        // in-flight requests cannot together admit what neither alone could.
        if (_session.Players.Count + ArrivalsPending() >= 4)
        {
            return false;
        }

        // A new player takes the session's next id. A rejoin replaces it below with the held id of
        // the dropped seat.
        var playerId = _session.NextPlayerId;

        if (kind == ArrivalKind.Rejoin)
        {
            var reason = WhyRejoinCannotLand(heldPlayerId, transportId, effectiveTick);

            if (reason is not null)
            {
                throw new ArgumentException(reason);
            }

            playerId = heldPlayerId;
        }

        RecordArrival(playerId, transportId, effectiveTick, kind, cls);
        // Raised after recording, so a handler that reads the loop already sees the arrival.
        ArrivalAnnounced?.Invoke(playerId, transportId, effectiveTick);
        return true;
    }

    /// <summary>
    /// Why a rejoin cannot land on this machine, or null when it can — the same checks a received
    /// announcement passes, available to the host before it announces one.
    /// </summary>
    public string? WhyRejoinCannotLand(int playerId, int transportId, int effectiveTick)
    {
        var mapping = _session.WhyRejoinCannotMap(playerId, transportId);

        if (mapping is not null)
        {
            return mapping;
        }

        var index = IndexOfDrop(playerId);

        // A rejoin needs a drop standing that no later arrival has already answered. Otherwise
        // there is no held seat to return to.
        if (index < 0 || Rejoined(playerId))
        {
            return $"player {playerId} has no drop standing on this machine, so there is no held "
                + "seat to rejoin";
        }

        // The rejoin may not take effect before the drop it undoes. On the same tick is allowed.
        if (_dropEffective[index] > effectiveTick)
        {
            return $"player {playerId}'s drop lands on tick {_dropEffective[index]}, after the "
                + $"rejoin's tick {effectiveTick}";
        }

        // A second arrival for an id whose first has not landed would overwrite that record in
        // RecordArrival.
        if (IsArriving(playerId))
        {
            return $"player {playerId}'s earlier arrival has not landed yet";
        }

        return null;
    }

    /// <summary>How many arrivals of <paramref name="kind"/> are recorded and not yet applied.</summary>
    public int ArrivalsUnderWay(ArrivalKind kind)
    {
        var under = 0;
        for (var i = 0; i < _arrivalApplied.Count; i++)
            if (!_arrivalApplied[i] && _arrivalKind[i] == kind)
                under++;
        return under;
    }

    /// <summary>A client files the host's arrival announcement, exactly as it files a drop.</summary>
    public void ReceiveArrival(int fromPlayerId, int playerId, int transportId, int effectiveTick)
        => ReceiveArrival(fromPlayerId, playerId, transportId, effectiveTick, ArrivalKind.New,
            default(ClassId));

    /// <summary>
    /// A client files the host's arrival announcement. <paramref name="mine"/> marks an arrival
    /// that seats this machine, which must then be an observer waiting for a seat.
    /// </summary>
    public void ReceiveArrival(int fromPlayerId, int playerId, int transportId, int effectiveTick,
        ArrivalKind kind, ClassId cls, bool mine = false)
    {
        // Player 1 is the host, the only one who admits anybody.
        if (fromPlayerId != 1)
        {
            ArrivalRefused?.Invoke(
                $"player {fromPlayerId} announced player {playerId} arriving, but only the host "
                + "admits anybody; the announcement is thrown away");
            return;
        }

        // Refused on the current tick too, not only on past ones, because this loop may already
        // hold its roster for Tick.
        if (effectiveTick <= Tick)
        {
            ArrivalRefused?.Invoke(
                $"player {playerId} was announced arriving on tick {effectiveTick}, but this loop "
                + $"already stands on tick {Tick}; it may have taken its roster for that tick, so "
                + "the arrival cannot land on the same tick here as everywhere else");
            return;
        }

        // Past this, no host can have named the tick. An observer's window is widened by the
        // history it is still catching up through.
        var newest = Tick + MaxArrivalLeadTicks + _barrier.InputDelayTicks + 1 + (_observer ? HistoryTicks : 0);
        if (effectiveTick > newest)
        {
            ArrivalRefused?.Invoke(
                $"player {playerId} was announced arriving on tick {effectiveTick}, but no host can "
                + $"name a tick past {newest} while this loop stands on tick {Tick}; the "
                + "announcement is thrown away");
            return;
        }

        // The same order the host enforced before naming it: arrivals are applied in
        // admission order.
        if (_newestArrivalEffective != NoTick && effectiveTick < _newestArrivalEffective)
        {
            ArrivalRefused?.Invoke(
                $"player {playerId} was announced arriving on tick {effectiveTick}, before an "
                + $"arrival admitted earlier lands on tick {_newestArrivalEffective}; arrivals "
                + "must land in the order they were admitted");
            return;
        }

        if (kind != ArrivalKind.New && kind != ArrivalKind.Rejoin)
        {
            ArrivalRefused?.Invoke(
                $"the arrival of player {playerId} is of no kind this build knows ({(int)kind})");
            return;
        }
        if (mine)
        {
            // Only a seatless observer can be seated by its own arrival. A member, or an observer
            // already holding an id, refuses it.
            if (!_observer || _session.LocalPlayerId != 0)
            {
                ArrivalRefused?.Invoke(
                    $"the arrival of player {playerId} names this machine's own transport, but this "
                    + "machine is " + (_observer
                        ? $"already player {_session.LocalPlayerId}"
                        : "not an observer waiting for a seat"));
                return;
            }
        }

        var mapping = kind == ArrivalKind.Rejoin
            ? WhyRejoinCannotLand(playerId, transportId, effectiveTick)
            : _session.WhyArrivalCannotMap(playerId, transportId);

        if (mapping is not null)
        {
            ArrivalRefused?.Invoke(
                $"the arrival of player {playerId} on transport {transportId} was refused: {mapping}");
            return;
        }

        RecordArrival(playerId, transportId, effectiveTick, kind, cls);

        if (mine)
        {
            // The seat is taken only after the record is filed. When the arrival applies,
            // ApplyDueArrivals sees the local id match and ends observing.
            _session.TakeSeat(playerId);
        }
    }

    /// <summary>
    /// Records one arrival — the host's own immediately, a client's when its announcement
    /// lands — together with its own primed ticks.
    /// </summary>
    private void RecordArrival(int playerId, int transportId, int effectiveTick, ArrivalKind kind,
        ClassId cls)
    {
        // The transport mapping is made first, so commands heard from that transport resolve to
        // the new id.
        if (kind == ArrivalKind.Rejoin)
        {
            _session.MapRejoin(playerId, transportId);
        }
        else
        {
            _session.MapArrival(playerId, transportId);
        }

        // Binary search keeps the parallel lists sorted by id. A hit means a rejoin of an id that
        // arrived before, and that entry is overwritten rather than duplicated.
        var index = _arrivalIds.BinarySearch(playerId);
        if (index >= 0)
        {
            _arrivalEffective[index] = effectiveTick;
            _arrivalApplied[index] = false;
            _arrivalUntimed[index] = false;
            _arrivalKind[index] = kind;
            _arrivalClass[index] = cls;
        }
        else
        {
            // The complement of a miss is the insertion point that keeps the ids sorted. Every
            // parallel list inserts at the same index so they stay aligned.
            index = ~index;
            _arrivalIds.Insert(index, playerId);
            _arrivalEffective.Insert(index, effectiveTick);
            _arrivalApplied.Insert(index, false);
            _arrivalUntimed.Insert(index, false);
            _arrivalKind.Insert(index, kind);
            _arrivalClass.Insert(index, cls);
        }

        // Only ever rises, so the ordering checks compare against the latest arrival recorded, not
        // the latest one applied.
        _newestArrivalEffective = Math.Max(_newestArrivalEffective, effectiveTick);

        // The joiner's first lead ticks get neutral commands, mirroring the ticks a starting
        // seat is primed with.
        var neutral = new PlayerCommand(playerId, Vec2.Zero, Vec2.Zero, Buttons.None, null, default);

        // With delay 3 and effective tick 60, ticks 60, 61 and 62 get neutral commands. The
        // joiner's first real command counts from 63, matching NotYetLive.
        for (var offset = effectiveTick; offset < effectiveTick + _barrier.InputDelayTicks; offset++)
        {
            File(playerId, offset, in neutral);
        }
    }

    /// <summary>Arrivals recorded but not yet applied — roster seats still to come.</summary>
    private int ArrivalsPending()
    {
        var pending = 0;

        for (var i = 0; i < _arrivalApplied.Count; i++)
        {
            if (!_arrivalApplied[i])
            {
                pending++;
            }
        }

        return pending;
    }

    // ---- host departure ------------------------------------------

    /// <summary>
    /// Client only: true once this stalled loop has heard nothing from the host for
    /// <see cref="HostGoneTimeoutSeconds"/>. Raises <see cref="SessionEnded"/> the first time.
    /// </summary>
    public bool HostHasGone(float now)
    {
        // Latched, so after the first timeout every later call returns true and the event is not
        // raised again.
        if (_sessionEnded)
        {
            return true;
        }

        // The host never waits on itself. A client that is not stalled is receiving what it needs,
        // so silence does not end the run.
        if (_session.IsHost || !_stalled)
        {
            return false;
        }

        // Waits on the longer HostGoneTimeoutSeconds, not the ten seconds used for dropping
        // players.
        var silent = _session.Silent(now, HostGoneTimeoutSeconds);
        for (var i = 0; i < silent.Count; i++)
        {
            if (silent[i] == 1)
            {
                _sessionEnded = true;
                SessionEnded?.Invoke();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Files the host's drop announcement: the player stops counting <see cref="DropLeadTicks"/>
    /// after <paramref name="announcedOnTick"/>, and the ticks in between are filled with neutral
    /// commands.
    /// </summary>
    public void ReceiveDrop(int fromPlayerId, int playerId, int announcedOnTick)
    {
        // Drops from anyone but the host are ignored without being reported, unlike arrivals.
        if (fromPlayerId != 1)
        {
            return;
        }

        // A second drop for a player still dropped is a duplicate and ignored. A drop after a
        // rejoin replaces the standing record.
        if (IndexOfDrop(playerId) >= 0 && !Rejoined(playerId))
        {
            return;
        }

        if (!OnTheRoster(playerId) && IndexOfArrival(playerId) < 0)
        {
            return;
        }

        var arrival = IndexOfArrival(playerId);
        // A drop cannot precede the arrival it removes, so the two stay in order on every machine.
        if (arrival >= 0 && announcedOnTick < _arrivalEffective[arrival])
        {
            DropRefused?.Invoke(
                $"a drop for player {playerId} was announced on tick {announcedOnTick}, but they only join the "
                + $"roster on tick {_arrivalEffective[arrival]}; a player cannot be dropped before they arrive");
            return;
        }

        // This machine has already stepped past the drop tick using its own commands, while the
        // party used neutral ones, so the run cannot continue. The listener is told either way.
        if (playerId == _session.LocalPlayerId && announcedOnTick < Tick)
        {
            DropRefused?.Invoke(
                $"this machine's own player {playerId} was dropped on tick {announcedOnTick}, "
                + $"but this machine had already stepped to {Tick} with commands nobody else holds; its world has "
                + "left the party's and cannot rejoin it");
            LocalPlayerDropped?.Invoke(announcedOnTick);
            return;
        }

        // The neutral fill must start on a tick no one has stepped. A past announcement would fill
        // a different range here than on the host.
        if (announcedOnTick < Tick)
        {
            DropRefused?.Invoke(
                $"a drop for player {playerId} was announced on tick {announcedOnTick}, which this loop has "
                + $"already stepped (it stands on {Tick}); the announced tick must be one no machine has passed, "
                + "or the neutral-command fill covers a different range here than on the machine that announced");
            return;
        }

        var effective = announcedOnTick + DropLeadTicks;
        RecordDrop(playerId, announcedOnTick, effective);

        var neutral = new PlayerCommand(playerId, Vec2.Zero, Vec2.Zero, Buttons.None, null, default);

        // Fills from the announcement tick itself. This overwrites whatever the player had already
        // sent for those ticks, so every machine steps the same neutral commands.
        for (var tick = announcedOnTick; tick < effective; tick++)
        {
            File(playerId, tick, in neutral);
        }

        if (playerId == _session.LocalPlayerId)
        {
            LocalPlayerDropped?.Invoke(announcedOnTick);
        }
    }

    /// <summary>The tick <paramref name="playerId"/>'s recorded drop takes effect on, and whether there is one.</summary>
    internal bool TryDropTick(int playerId, out int effectiveTick)
    {
        var index = IndexOfDrop(playerId);
        effectiveTick = index < 0 ? 0 : _dropEffective[index];
        return index >= 0;
    }

    /// <summary>
    /// Receives another machine's command, keyed exactly as <see cref="TickBarrier.Submit"/> keys
    /// it. Stale ticks are ignored; a tick too far ahead is refused and reported.
    /// </summary>
    public void Receive(int playerId, int tick, in PlayerCommand command, float atTime)
    {
        // Silence timers update before any filtering, so a sender whose commands are all stale or
        // refused still counts as heard.
        _session.Heard(playerId, atTime);

        // Noted before the stale check, so an observer's progress tracking sees every host
        // command, not only the ones it files.
        NoteHostTick(playerId, tick);

        // Stale ticks have already run and their slots are forgotten. Filing them would recreate
        // storage nothing reads.
        if (tick < Tick)
        {
            return;
        }

        // With delay 3 the window is (2·3 + 1)·8 = 56 ticks. An observer's is 56 + 900.
        if (tick > Tick + AheadWindowTicks)
        {
            CommandRefused?.Invoke(
                $"a command from player {playerId} was for tick {tick}, which is more than "
                + $"{AheadWindowTicks} ticks past the tick this loop stands on ({Tick}); nobody "
                + "in a lockstep party can be that far ahead, and filing it would make barrier "
                + "storage nothing will ever reach");
            return;
        }

        if (DroppedFrom(playerId, tick))
        {
            return;
        }

        if (NotYetLive(playerId, tick))
        {
            return;
        }

        File(playerId, tick, in command);
    }

    /// <summary>
    /// Attempts to take the tick this loop is stalled on. Returns false while some expected
    /// command for that tick is still missing.
    /// </summary>
    public bool TryRead(out IReadOnlyList<PlayerCommand> commands)
    {
        // The roster is taken once and held until this tick runs, so repeated polls while stalled
        // wait on the same set even if a drop or arrival is filed in between.
        if (!_barrier.IsReady(Tick, RosterForThisTick()))
        {
            commands = Array.Empty<PlayerCommand>();
            _stalled = true;
            return false;
        }

        // Commands are read before Forget releases the tick's storage, and the tick advances
        // before the roster is released. The next roster taken is therefore for the new tick.
        commands = _barrier.Commands(Tick);
        _barrier.Forget(Tick);
        _stalled = false;
        Tick++;
        _rosterHeld = false;
        // Runs after the increment, so pruning is measured from the new tick.
        ForgetOldHistory();
        return true;
    }

    /// <summary>
    /// How far past this loop's own tick input has arrived from every remote player: the
    /// smallest gap to the first tick any of them is missing, capped at <paramref name="limit"/>.
    /// With no remote players, the input delay capped at <paramref name="limit"/>.
    /// </summary>
    public int InputLead(int limit)
    {
        var lead = limit;
        var anyRemote = false;
        var now = Tick;
        var players = _session.Players;

        for (var i = 0; i < players.Count; i++)
        {
            var playerId = players[i];

            if (playerId == _session.LocalPlayerId)
            {
                continue;
            }

            anyRemote = true;

            var offset = 0;
            // The lead only ever shrinks across players, so the result is the smallest gap. If
            // remote players are buffered 4 and 2 ticks ahead with limit 5, the result is 2.
            while (offset < lead && !_barrier.IsMissing(now + offset, playerId))
            {
                offset++;
            }

            lead = offset;
        }

        // With nobody remote nothing can be missing, so the input delay stands in, capped by the
        // limit.
        return anyRemote ? lead : Math.Min(limit, _barrier.InputDelayTicks);
    }

    /// <summary>
    /// The first roster id no command has arrived for on the tick the loop stands on, or 0 when
    /// none is missing.
    /// </summary>
    public int WaitingOn()
    {
        var players = _session.Players;
        for (var i = 0; i < players.Count; i++)
        {
            if (_barrier.IsMissing(Tick, players[i]))
            {
                return players[i];
            }
        }
        return 0;
    }

    // ---- desync detection -------------------------------------------

    /// <summary>The world's hash when the current tick is a hash tick, otherwise null.</summary>
    public ulong? HashDue(SimWorld world)
        => Tick % HashEveryTicks == 0 ? WorldHash.Of(world) : null;

    /// <summary>
    /// Compares two hashes for <paramref name="tick"/>; a mismatch raises <see cref="Desynced"/>
    /// once per run.
    /// </summary>
    /// <returns>Whether the hashes matched.</returns>
    public bool CheckHash(int tick, ulong theirs, ulong mine)
    {
        if (theirs == mine)
        {
            return true;
        }

        if (!_desyncReported)
        {
            _desyncReported = true;
            Desynced?.Invoke(tick, theirs, mine);
        }

        return false;
    }

    /// <summary>
    /// Takes the hash for the current tick when it is a hash tick and has not been taken yet.
    /// </summary>
    /// <param name="tick">The tick the hash is for.</param>
    public bool TakeHashDue(SimWorld world, out int tick, out ulong hash)
    {
        tick = Tick;
        hash = 0;

        // Guards against a loop stalled on a hash tick taking and recording the same hash twice.
        if (_hashTakenTick == Tick)
        {
            return false;
        }

        var due = HashDue(world);

        if (!due.HasValue)
        {
            return false;
        }

        _hashTakenTick = Tick;
        hash = due.Value;
        // Pruned before the new entry is added, measured from the current tick.
        ForgetStaleHashes();

        // Only the host and an observer compare hashes, so only they keep their own.
        if (_session.IsHost || _observer)
        {
            _myHashTicks.Add(tick);
            _myHashValues.Add(hash);

            ComparePending(tick, hash);
        }

        if (_session.IsHost)
        {
            _hashHistoryTicks.Add(tick);
            _hashHistoryValues.Add(hash);
            // With Tick 1000, host hashes before tick 100 are dropped, matching the window History
            // serves.
            while (_hashHistoryTicks.Count > 0
                && _hashHistoryTicks[0] < Tick - HistoryTicks)
            {
                _hashHistoryTicks.RemoveAt(0);
                _hashHistoryValues.RemoveAt(0);
            }
        }

        return true;
    }

    /// <param name="fromPlayerId">
    /// The player whose world this hash belongs to. An observer only compares the host's.
    /// </param>
    public void ReceiveHash(int fromPlayerId, int tick, ulong hash)
    {
        // Only the host and an observer compare hashes. A plain client ignores them.
        if (!_session.IsHost && !_observer)
        {
            return;
        }
        if (_observer && fromPlayerId != 1)
        {
            return;
        }

        // A hash names a tick it is a hash of; anything else is a number of the sender's
        // choosing, and buffering it would fill slots nothing ever compares.
        if (tick < 0 || tick % HashEveryTicks != 0)
        {
            HashRefused?.Invoke(
                $"a hash from player {fromPlayerId} was for tick {tick}, which is not a tick any "
                + $"machine hashes (hashes fall due every {HashEveryTicks} ticks from zero); there is "
                + "nothing to compare it against and never will be");
            return;
        }

        // With delay 3 the window is 32 ticks behind and 32 ahead, or 932 ahead for an observer
        // catching up.
        var ahead = _observer ? MaxHashSkewTicks + HistoryTicks : MaxHashSkewTicks;
        if (tick < Tick - MaxHashSkewTicks || tick > Tick + ahead)
        {
            HashRefused?.Invoke(
                $"a hash from player {fromPlayerId} was for tick {tick}, which is more than "
                + $"{MaxHashSkewTicks} ticks behind or {ahead} ahead of the tick this loop stands "
                + $"on ({Tick}); nobody in a lockstep party can be that far away, and keeping it "
                + "would make a buffer entry nothing will ever compare or evict");
            return;
        }

        // A dropped player's hashes after their drop were stepped with their own commands, not the
        // party's neutral ones.
        if (DroppedFrom(fromPlayerId, tick))
        {
            return;
        }

        // A joiner's hashes before its arrival tick were stepped by a roster nobody else used.
        if (NotYetArrived(fromPlayerId, tick))
        {
            return;
        }

        var index = IndexOfMyHash(tick);

        // If the own hash is already here, it is compared at once and nothing is buffered.
        if (index >= 0)
        {
            CheckHash(tick, hash, _myHashValues[index]);
            return;
        }

        var peer = IndexOfPeerHash(fromPlayerId, tick);

        // A second hash from the same sender for the same tick replaces the first, so buffer
        // entries stay one per sender and tick.
        if (peer >= 0)
        {
            _peerHashValues[peer] = hash;
            return;
        }

        _peerHashTicks.Add(tick);
        _peerHashFrom.Add(fromPlayerId);
        _peerHashValues.Add(hash);
    }

    /// <summary>
    /// Receives the host's announcement that a comparison failed somewhere in the party. Only
    /// ever run on the host's word.
    /// </summary>
    public void ReceiveDesync(int fromPlayerId, int tick, ulong theirs, ulong mine)
    {
        if (fromPlayerId != 1)
        {
            HashRefused?.Invoke(
                $"player {fromPlayerId} announced a desync at tick {tick}, but only the host decides "
                + "that the run is over; the announcement is thrown away");
            return;
        }

        // Latched alongside CheckHash, so a local mismatch and the host's announcement together
        // raise Desynced at most once.
        if (_desyncReported)
        {
            return;
        }

        _desyncReported = true;
        Desynced?.Invoke(tick, theirs, mine);
    }

    /// <summary>Hashes held right now, own and other machines'.</summary>
    internal int HeldHashCount => _myHashTicks.Count + _peerHashTicks.Count;

    /// <summary>Own-world hashes held right now.</summary>
    internal int HeldOwnHashCount => _myHashTicks.Count;

    private void ComparePending(int tick, ulong mine)
    {
        // Walks backwards because RemovePeerHash shifts every later entry down one. Several
        // machines can have sent a hash for the same tick, so every match is compared and removed,
        // not only the first.
        for (var i = _peerHashTicks.Count - 1; i >= 0; i--)
        {
            if (_peerHashTicks[i] == tick)
            {
                var theirs = _peerHashValues[i];
                RemovePeerHash(i);
                CheckHash(tick, theirs, mine);
            }
        }
    }

    /// <summary>
    /// Hashes further behind <see cref="Tick"/> than <see cref="MaxHashSkewTicks"/> can never
    /// be compared again, so they are dropped rather than held for the life of the run.
    /// </summary>
    private void ForgetStaleHashes()
    {
        var oldest = Tick - MaxHashSkewTicks;

        // Backwards for the same reason: RemoveAt shifts what follows, and a forward walk would
        // skip the entry after each removal.
        for (var i = _myHashTicks.Count - 1; i >= 0; i--)
        {
            if (_myHashTicks[i] < oldest)
            {
                _myHashTicks.RemoveAt(i);
                _myHashValues.RemoveAt(i);
            }
        }

        // Peer hashes older than the window get no own hash to meet any more, because own hashes
        // behind the window were just removed above.
        for (var i = _peerHashTicks.Count - 1; i >= 0; i--)
        {
            if (_peerHashTicks[i] < oldest)
            {
                RemovePeerHash(i);
            }
        }
    }

    private void RemovePeerHash(int index)
    {
        _peerHashTicks.RemoveAt(index);
        _peerHashFrom.RemoveAt(index);
        _peerHashValues.RemoveAt(index);
    }

    private int IndexOfMyHash(int tick)
    {
        for (var i = 0; i < _myHashTicks.Count; i++)
        {
            if (_myHashTicks[i] == tick)
            {
                return i;
            }
        }

        return -1;
    }

    private int IndexOfPeerHash(int fromPlayerId, int tick)
    {
        for (var i = 0; i < _peerHashTicks.Count; i++)
        {
            if (_peerHashTicks[i] == tick && _peerHashFrom[i] == fromPlayerId)
            {
                return i;
            }
        }

        return -1;
    }


    // ---- spectating ----------------------------------------
    // An observer holds no seat; its world is driven entirely from what the host sends.

    /// <summary>Opens a spectator at <paramref name="fromTick"/>.</summary>
    public static NetLoop Observe(Session roster, TickBarrier barrier, int fromTick)
    {
        // The empty records cannot fail validation, so a null return is not expected here.
        var loop = Observe(roster, barrier, fromTick,
            Array.Empty<DropRecord>(), Array.Empty<ArrivalRecord>(), out var refused);

        return loop ?? throw new InvalidOperationException(refused);
    }

    /// <summary>
    /// As <see cref="Observe(Session,TickBarrier,int)"/>, with the drops and arrivals a catch-up
    /// carries.
    /// </summary>
    public static NetLoop? Observe(Session roster, TickBarrier barrier, int fromTick,
        IReadOnlyList<DropRecord> drops, IReadOnlyList<ArrivalRecord> arrivals, out string? refused)
    {
        if (roster is null)
        {
            throw new ArgumentNullException(nameof(roster));
        }
        // The host is the source of the history, so it has nobody to catch up from.
        if (roster.IsHost)
        {
            // The host is the history: there is nobody to catch it up from.
            throw new ArgumentException("the host is the one machine that never observes its own party",
                nameof(roster));
        }
        if (fromTick < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fromTick), fromTick, "there is no such tick");
        }

        // An observer is a restored loop with the observer flag set and no seat. The snapshot tick
        // becomes its starting tick.
        return Restore(roster, barrier, fromTick, drops, arrivals, out refused, observer: true);
    }

    /// <summary>True for the machine that joined a party already under way and has not been seated yet.</summary>
    public bool IsObserver => _observer;

    /// <summary>The transports being caught up.</summary>
    public IReadOnlyList<int> Observers => _observers;

    /// <summary>Host: an observer under transport <paramref name="transportId"/> wants history from here. Idempotent.</summary>
    public void AddObserver(int transportId)
    {
        if (!_session.IsHost)
        {
            throw new InvalidOperationException("only the host keeps the history an observer catches up from");
        }
        // Adding an observer is idempotent: a transport already on the list is not added again.
        if (!_observers.Contains(transportId))
        {
            _observers.Add(transportId);
        }
    }

    /// <summary>Host: an observer no longer needs history.</summary>
    public void RemoveObserver(int transportId) => _observers.Remove(transportId);

    /// <summary>The commands the host filed from <paramref name="fromTick"/> on, oldest first.</summary>
    /// <param name="fromTick">
    /// The first tick wanted; no more than <see cref="HistoryTicks"/> behind the host's tick.
    /// </param>
    public IReadOnlyList<TickCommand> History(int fromTick)
    {
        RequireHistory(fromTick);
        var commands = new List<TickCommand>();

        // Starts at the head, so entries already forgotten but not yet compacted are skipped.
        for (var i = _historyHead; i < _history.Count; i++)
        {
            if (_history[i].Tick >= fromTick)
            {
                commands.Add(_history[i]);
            }
        }

        return commands;
    }

    /// <summary>The hashes the host took from <paramref name="fromTick"/> on, oldest first.</summary>
    /// <inheritdoc cref="History(int)" path="/param[@name='fromTick']"/>
    public IReadOnlyList<TickHash> HashHistory(int fromTick)
    {
        RequireHistory(fromTick);
        var hashes = new List<TickHash>();
        for (var i = 0; i < _hashHistoryTicks.Count; i++)
        {
            if (_hashHistoryTicks[i] >= fromTick)
            {
                hashes.Add(new TickHash(_hashHistoryTicks[i], _hashHistoryValues[i]));
            }
        }
        return hashes;
    }

    /// <summary>
    /// Files one command of the host's history on an observer. Stale ticks return silently; a
    /// tick beyond the window is refused and reported.
    /// </summary>
    public void ReceiveHistory(int tick, in PlayerCommand command)
    {
        if (!_observer)
        {
            CommandRefused?.Invoke(
                $"a history command for tick {tick} arrived, but this loop is a member, not an observer; "
                + "a member takes its commands from their senders");
            return;
        }

        NoteHostTick(command.PlayerId, tick);

        // Ticks the observer has already stepped are ignored without a report.
        if (tick < Tick)
        {
            return;
        }

        if (tick > Tick + AheadWindowTicks)
        {
            CommandRefused?.Invoke(
                $"a history command from the host was for tick {tick}, more than {AheadWindowTicks} ticks past "
                + $"the tick this observer stands on ({Tick}); the host keeps no history that long");
            return;
        }

        // Goes straight to the barrier, not through File: the host's history is taken as recorded,
        // and an observer keeps no history of its own.
        _barrier.Submit(command.PlayerId, tick, in command);
    }

    /// <summary>
    /// Records the newest tick the host's commands name, while this machine is an observer.
    /// A tick beyond the window is ignored, so a forged tick cannot keep <see cref="CaughtUp"/> false.
    /// </summary>
    private void NoteHostTick(int playerId, int tick)
    {
        if (!_observer || playerId != 1)
        {
            return;
        }

        // The same window Receive uses. A forged far-future tick would otherwise raise the newest
        // tick so high that CaughtUp never turns true.
        if (tick > Tick + AheadWindowTicks)
        {
            return;
        }

        if (tick > _newestHostTick)
        {
            _newestHostTick = tick;
        }
    }

    /// <summary>
    /// How far ahead of this machine's own tick a command may arrive; an observer's window also
    /// covers the history it is catching up through.
    /// </summary>
    private int AheadWindowTicks => _observer ? MaxAheadTicks + HistoryTicks : MaxAheadTicks;

    private void File(int playerId, int tick, in PlayerCommand command)
    {
        _barrier.Submit(playerId, tick, in command);

        // Only the host records, and it records every filing, neutral fills included. A catch-up
        // then replays exactly what the barrier held.
        if (_session.IsHost)
        {
            _history.Add(new TickCommand(tick, in command));
        }
    }

    private void ForgetOldHistory()
    {
        var oldest = Tick - HistoryTicks;

        // Pruning only advances the head, which costs nothing per tick. The list itself is shrunk
        // below in bulk.
        while (_historyHead < _history.Count && _history[_historyHead].Tick < oldest)
        {
            _historyHead++;
        }

        // Compact only once the dead prefix is large and at least half the list, so the move
        // does not become a per-tick cost.
        if (_historyHead < 1024 || _historyHead * 2 < _history.Count)
        {
            return;
        }
        _history.RemoveRange(0, _historyHead);
        _historyHead = 0;
    }

    /// <summary>History only exists on the host, over the kept window.</summary>
    private void RequireHistory(int fromTick)
    {
        if (!_session.IsHost)
        {
            throw new InvalidOperationException("only the host keeps a history");
        }
        // With Tick 1000, requests from before tick 100 are refused, because that history has been
        // forgotten.
        if (fromTick < Tick - HistoryTicks)
        {
            throw new ArgumentOutOfRangeException(nameof(fromTick), fromTick,
                $"the host keeps {HistoryTicks} ticks of history and stands on tick {Tick}");
        }
    }

    /// <summary>
    /// The roster the current tick waits on. Taken once per tick, applying due drops and
    /// arrivals first, and held until the tick runs so a packet arriving mid-wait cannot change it.
    /// </summary>
    private IReadOnlyList<int> RosterForThisTick()
    {
        if (_rosterHeld)
        {
            return _roster;
        }

        // Drops are applied before arrivals, so a rejoin landing on the drop's own tick ends with
        // the player back on the roster.
        ApplyDueDrops();
        ApplyDueArrivals();

        _roster.Clear();

        // An observer does not wait on its own id.
        var players = _session.Players;
        for (var i = 0; i < players.Count; i++)
        {
            // An observer's own id is skipped. Once seated, its arrival clears the flag before
            // this loop runs, and it then waits on itself like any member.
            if (!_observer || players[i] != _session.LocalPlayerId)
            {
                _roster.Add(players[i]);
            }
        }

        _rosterHeld = true;
        // Checked after the roster is held, so a throw leaves the same roster for the next call.
        RequireAdmitted();
        return _roster;
    }

    /// <summary>
    /// A player on the session's roster that was neither primed nor admitted by an arrival would
    /// stall the loop forever, so this throws instead.
    /// </summary>
    private void RequireAdmitted()
    {
        for (var i = 0; i < _roster.Count; i++)
        {
            // Requires _primed to be sorted, which PrimedFrom guarantees.
            if (Array.BinarySearch(_primed, _roster[i]) < 0 && IndexOfArrival(_roster[i]) < 0)
            {
                throw new InvalidOperationException(
                    $"player {_roster[i]} is on the session's roster on tick {Tick} but was neither on "
                    + "it when this NetLoop was built nor admitted by an announced arrival, so nothing "
                    + "will ever file their commands and the loop would stall for good; a player joins "
                    + "a running session only through AnnounceArrival");
            }
        }
    }

    /// <summary>Puts due arrivals on the roster, in id order.</summary>
    private void ApplyDueArrivals()
    {
        for (var i = 0; i < _arrivalIds.Count; i++)
        {
            // Scanned in id order, so arrivals due on the same tick are admitted to the session in
            // ascending id order.
            if (!_arrivalApplied[i] && Tick >= _arrivalEffective[i])
            {
                _arrivalApplied[i] = true;

                // The silence timer starts from the tick loop from here on.
                _arrivalUntimed[i] = true;

                // This machine's own seat has arrived: it stops observing.
                if (_observer && _arrivalIds[i] == _session.LocalPlayerId)
                {
                    // The observer flag clears on the roster take that seats it, before its id is
                    // filtered, so from this tick on it waits on its own commands.
                    _observer = false;
                }

                _session.Admit(_arrivalIds[i]);
            }
        }
    }

    /// <summary>A joiner's hashes cannot be checked before its arrival tick.</summary>
    private bool NotYetArrived(int playerId, int tick)
    {
        var index = IndexOfArrival(playerId);
        // Hashes are filtered from the arrival tick itself, while commands count only from arrival
        // plus the input delay.
        return index >= 0 && tick < _arrivalEffective[index];
    }

    /// <summary>
    /// A joiner's own commands count only from its arrival tick plus the input delay; the ticks
    /// before that hold neutral commands.
    /// </summary>
    private bool NotYetLive(int playerId, int tick)
    {
        var index = IndexOfArrival(playerId);
        return index >= 0 && tick < _arrivalEffective[index] + _barrier.InputDelayTicks;
    }

    /// <summary>The index of the recorded arrival, or <c>-1</c> when nobody of that id has one.</summary>
    private int IndexOfArrival(int playerId)
    {
        var index = _arrivalIds.BinarySearch(playerId);
        return index >= 0 ? index : -1;
    }

    /// <summary>Takes due drops off the session's roster.</summary>
    private void ApplyDueDrops()
    {
        for (var i = 0; i < _dropIds.Count; i++)
        {
            if (!_dropApplied[i] && Tick >= _dropEffective[i])
            {
                _dropApplied[i] = true;
                _session.Drop(_dropIds[i]);
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="playerId"/>'s commands for <paramref name="tick"/> no longer count:
    /// the tick is at or past their drop, and no later rejoin has made them live again.
    /// </summary>
    private bool DroppedFrom(int playerId, int tick)
    {
        var dropIndex = IndexOfDrop(playerId);
        if (dropIndex < 0 || tick < _dropFrom[dropIndex])
            return false;

        var arrivalIndex = IndexOfArrival(playerId);
        // A drop stays in force unless a later arrival answered it, and then only for ticks before
        // that arrival. With a drop from 100 and a rejoin on 150, ticks 100 to 149 are dropped and
        // 150 onward count again.
        return arrivalIndex < 0 || _arrivalEffective[arrivalIndex] <= _dropFrom[dropIndex]
            || tick < _arrivalEffective[arrivalIndex];
    }

    private bool Rejoined(int playerId)
    {
        var dropIndex = IndexOfDrop(playerId);
        var arrivalIndex = IndexOfArrival(playerId);
        // A rejoin counts only if its arrival is after the drop's announcement tick. An earlier
        // arrival is the one the drop removed.
        return dropIndex >= 0 && arrivalIndex >= 0 && _arrivalEffective[arrivalIndex] > _dropFrom[dropIndex];
    }

    private int IndexOfDrop(int playerId)
    {
        var index = _dropIds.BinarySearch(playerId);
        return index >= 0 ? index : -1;
    }

    /// <summary>Records a drop, keeping the id lookup sorted.</summary>
    private void RecordDrop(int playerId, int from, int effective)
    {
        var index = _dropIds.BinarySearch(playerId);

        // A repeat drop, after a rejoin, overwrites the record and clears applied, so the drop
        // takes the player off the roster again.
        if (index >= 0)
        {
            _dropFrom[index] = from;
            _dropEffective[index] = effective;
            _dropApplied[index] = false;
            return;
        }

        // The complement of a miss is the insertion point that keeps the ids sorted for the binary
        // searches.
        index = ~index;
        _dropIds.Insert(index, playerId);
        _dropFrom.Insert(index, from);
        _dropEffective.Insert(index, effective);
        _dropApplied.Insert(index, false);
    }

    private bool OnTheRoster(int playerId)
    {
        var players = _session.Players;

        for (var i = 0; i < players.Count; i++)
        {
            if (players[i] == playerId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>One recorded drop, as a save carries it.</summary>
    public readonly struct DropRecord
    {
        public readonly int PlayerId;
        public readonly int AnnouncedOnTick;

        public DropRecord(int playerId, int announcedOnTick)
        {
            PlayerId = playerId;
            AnnouncedOnTick = announcedOnTick;
        }
    }

    /// <summary>One recorded arrival, as a save carries it.</summary>
    public readonly struct ArrivalRecord
    {
        public readonly int PlayerId;
        public readonly int EffectiveTick;
        public readonly ArrivalKind Kind;
        public readonly ClassId Class;

        public ArrivalRecord(int playerId, int effectiveTick)
            : this(playerId, effectiveTick, ArrivalKind.New, default(ClassId))
        {
        }

        public ArrivalRecord(int playerId, int effectiveTick, ArrivalKind kind, ClassId cls)
        {
            PlayerId = playerId;
            EffectiveTick = effectiveTick;
            Kind = kind;
            Class = cls;
        }
    }

    /// <summary>One filed command and the tick it was filed for.</summary>
    public readonly struct TickCommand
    {
        public readonly int Tick;
        public readonly PlayerCommand Command;

        public TickCommand(int tick, in PlayerCommand command)
        {
            Tick = tick;
            Command = command;
        }
    }

    /// <summary>One world hash and the tick it was taken for.</summary>
    public readonly struct TickHash
    {
        public readonly int Tick;
        public readonly ulong Hash;

        public TickHash(int tick, ulong hash)
        {
            Tick = tick;
            Hash = hash;
        }
    }
}
