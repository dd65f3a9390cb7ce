/*
 * Collects each player's predicted input into a fixed four-seat table and builds frames of world
 * state and a bounded event journal for clients. Submit validates samples and buffers them by
 * target tick. Step runs the required cycle in order: PrepareCommands, the simulation step, then
 * ObserveStep. Most seat-reading methods first resynchronise the seats with the simulation roster;
 * while a step is prepared, any roster change throws instead. Capture writes the per-seat
 * acknowledgements, unacknowledged journal events and every world entity into one AuthorityFrame,
 * while CaptureWarnings writes only telegraphs.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Low-latency predicted-action authority. The host owns monotonic per-player
    /// input sequences and a bounded future input buffer for loss/reordering.
    /// </summary>
    public sealed partial class AuthorityHost
    {
        /// <summary>
        /// Submit accepts target ticks up to this many past the current tick; _pending has one
        /// extra slot per seat, so every accepted tick (Tick+1 .. Tick+24) maps to its own slot of
        /// tick % 25.
        /// </summary>
        public const int InputHorizon = 24;
        /// <summary>
        /// Event journal ring size: event sequence n lives at n % 512, so only the latest 512
        /// events can be replayed to a client.
        /// </summary>
        const int JournalSize = 512;
        /// <summary>
        /// Submit rejects any Pressed value that carries bits outside this set.
        /// </summary>
        const Buttons OneShots = Buttons.Dash | Buttons.Ultimate;
        readonly Simulation _sim;
        /// <summary>
        /// Per seat, a ring of future inputs indexed by target tick modulo InputHorizon + 1.
        /// </summary>
        readonly AuthorityInput[,] _pending = new AuthorityInput[4, InputHorizon + 1];
        /// <summary>
        /// Per seat, the newest lone Dash press, set aside only when immediate dash is enabled;
        /// cleared together with the pending ring.
        /// </summary>
        readonly AuthorityInput[] _defense = new AuthorityInput[4];
        /// <summary>
        /// Player id held by each seat; 0 marks a free seat, which is why Seat never matches ids at
        /// or below zero.
        /// </summary>
        readonly int[] _ids = new int[4];
        /// <summary>
        /// Highest sequence received per seat; Submit drops sequences 64 or more below it, which
        /// matches the 64-slot _seen window.
        /// </summary>
        readonly int[] _received = new int[4];
        readonly int[] _ack = new int[4];
        /// <summary>
        /// Duplicate filter: slot seq % 64 remembers the last sequence stored there, so a replay
        /// within the window is rejected.
        /// </summary>
        readonly int[,] _seen = new int[4, 64];
        readonly int[] _pressAck = new int[4];
        readonly int[] _castAck = new int[4];
        internal int CastRoom { get; set; } = 1;
        readonly ulong[] _inputMask = new ulong[4];
        readonly bool _immediateDash;
        /// <summary>
        /// Bit id-1 set means Submit refuses all client input for that player id.
        /// </summary>
        readonly int _autonomousActors;
        PlayerCommand[] _commands = Array.Empty<PlayerCommand>();
        readonly PlayerState[] _players = new PlayerState[4];
        /// <summary>
        /// -1 when no step is prepared; otherwise the tick the prepared commands target, which
        /// ObserveStep requires Tick to equal after the simulation step.
        /// </summary>
        int _preparedTick = -1;
        /// <summary>
        /// Read-only view over _commands, recreated whenever that array is replaced.
        /// </summary>
        IReadOnlyList<PlayerCommand> _preparedCommands;
        readonly AuthorityEvent[] _journal = new AuthorityEvent[JournalSize];
        int _observedTick;
        /// <summary>
        /// Incremented whenever ObserveStep sees a different room object.
        /// </summary>
        int _epoch = 1;
        RoomShape _room;
        /// <summary>
        /// Sequence of the last journaled event; the first event gets 1.
        /// </summary>
        int _latestEvent;

        public long MissingInputs { get; private set; }
        public long RejectedInputs { get; private set; }
        public long EarlyDashAttempts { get; private set; }
        public int Tick => _sim.World.Tick;
        public int Epoch => _epoch;
        public Simulation Simulation => _sim;

        /// <summary>
        /// Requires autonomousActors to fit in four bits (0..15) and the roster to hold one to four
        /// players. It then seats them and records the room, so later room swaps bump the epoch.
        /// </summary>
        public AuthorityHost(Simulation sim, bool immediateDash = false, int autonomousActors = 0)
        {
            _sim = sim ?? throw new ArgumentNullException(nameof(sim));
            _immediateDash = immediateDash;
            if ((uint)autonomousActors >= 16) throw new ArgumentOutOfRangeException(nameof(autonomousActors));
            _autonomousActors = autonomousActors;
            int players = sim.World.Players.Count;
            if (players < 1 || players > 4) throw new ArgumentOutOfRangeException(nameof(sim));
            RefreshRoster();
            _observedTick = Tick;
            _room = sim.World.Room;
        }
        int Seat(int id) => id > 0 ? Array.IndexOf(_ids, id) : -1;
        /// <summary>
        /// While a step is prepared, the roster may not change, so this only validates. Otherwise
        /// it checks ids and frees seats whose player left or was replaced. It then seats newcomers
        /// in the first free slot and sizes the command array to the player count.
        /// </summary>
        void RefreshRoster()
        {
            if (_preparedTick >= 0) { ValidatePreparedRoster(); return; }
            var actual = _sim.World.Players;
            if (actual.Count > 4) throw new InvalidOperationException("Authority roster exceeds four players");
            for (int i = 0; i < actual.Count; i++)
            {
                if (actual[i].Id <= 0) throw new InvalidOperationException("Authority player ids must be positive");
                for (int j = 0; j < i; j++) if (actual[i].Id == actual[j].Id)
                    throw new InvalidOperationException("Authority player ids must be unique");
            }
            // A seat is freed if its player object is gone or its id changed, wiping that seat's
            // sequences so a newcomer starts clean.
            for (int s = 0; s < _players.Length; s++) if (_players[s] != null && (!actual.Contains(_players[s]) || _players[s].Id != _ids[s])) ClearSeat(s);
            foreach (var player in actual) if (Seat(player.Id) < 0)
                {
                    // A free seat always exists here: there are at most four unique ids, and every
                    // departed seat was just cleared.
                    int free = Array.IndexOf(_ids, 0);
                    _ids[free] = player.Id; _players[free] = player;
                }
            // Replacing the array also replaces the read-only view; otherwise the view is only
            // created if still missing.
            if (_commands.Length != actual.Count) { _commands = new PlayerCommand[actual.Count];
                _preparedCommands = Array.AsReadOnly(_commands); } else if (_preparedCommands == null) _preparedCommands = Array.AsReadOnly(_commands);
        }
        /// <summary>
        /// Returns every per-seat counter, mask, buffered input and duplicate-filter slot to zero
        /// so the seat can be reused.
        /// </summary>
        void ClearSeat(int s)
        {
            _ids[s] = 0; _players[s] = null; _ack[s] = _received[s] = _pressAck[s] = _castAck[s] = 0; _inputMask[s] = 0UL;
            _defense[s] = default;
            for (int t = 0; t <= InputHorizon; t++) _pending[s, t] = default;
            for (int p = 0; p < 64; p++) _seen[s, p] = 0;
        }
        /// <summary>
        /// Requires the same count, the same player objects in their seats, and command i belonging
        /// to player i.
        /// </summary>
        void ValidatePreparedRoster()
        {
            var actual = _sim.World.Players;
            if (actual.Count != _commands.Length) throw new InvalidOperationException("Roster changed during prepared step");
            for (int i = 0; i < actual.Count; i++)
            {
                int s = Seat(actual[i].Id);
                if (s < 0 || !ReferenceEquals(actual[i], _players[s]) || actual[i].Id != _commands[i].PlayerId)
                    throw new InvalidOperationException("Roster changed during prepared step");
            }
        }
        public int Acknowledged(int id) { RefreshRoster(); int s = Seat(id); return s >= 0 ? _ack[s] : 0; }
        /// <summary>
        /// Snapshots a seat's acknowledgement, press and cast counters with the current tick; an
        /// unseated id yields the default receipt.
        /// </summary>
        internal AuthorityGameInputReceipt CaptureInputReceipt(int id, AuthorityActionScope scope, int stateSequence)
        {
            RefreshRoster();
            int s = Seat(id);
            return s < 0 ? default : new AuthorityGameInputReceipt(scope, id, stateSequence,
                Tick, _ack[s], _pressAck[s], _inputMask[s], _immediateDash, _castAck[s]);
        }
        /// <summary>
        /// Drops all buffered input for a player and raises the acknowledgement to at least
        /// throughSequence, so Submit then rejects anything at or below it. Example: received 40
        /// and throughSequence 50 give received and ack 50, and a late sequence 45 is refused.
        /// </summary>
        public void DiscardPending(int id, int throughSequence = 0)
        {
            RefreshRoster();
            int s = Seat(id);
            if (s < 0) return;
            _defense[s] = default;
            for (int i = 0; i <= InputHorizon; i++) _pending[s, i] = default;
            _received[s] = Math.Max(_received[s], throughSequence);
            _ack[s] = Math.Max(_ack[s], _received[s]);
            // Only when commands are already prepared for the next tick is the player's built
            // command replaced with an idle one (no movement or buttons, current aim) and bit 0 of
            // the seat's input mask cleared.
            if (_preparedTick != Tick + 1) return;
            _inputMask[s] &= ~1UL;
            for (int i = 0; i < _commands.Length; i++) if (_commands[i].PlayerId == id)
                _commands[i] = new PlayerCommand(id, Vec2.Zero, _players[s].AimPoint, Buttons.None,
                    null, default);
        }
        /// <summary>
        /// Unlike DiscardPending, this zeroes the sequence counters and the duplicate filter, so
        /// the player may restart numbering at 1.
        /// </summary>
        public void ResetInput(int id)
        {
            RefreshRoster();
            int s = Seat(id);
            if (s < 0) return;
            DiscardPending(id);
            _ack[s] = _received[s] = _pressAck[s] = _castAck[s] = 0;
            _inputMask[s] = 0UL;
            for (int i = 0; i < 64; i++) _seen[s, i] = 0;
        }
        /// <summary>Stores a predicted-action sample.</summary>
        public bool Submit(int boundPlayerId, AuthorityInput input)
        {
            // Returns false without storing when a check fails, which counts in RejectedInputs, or
            // when the tick slot already holds a newer sequence, which is not counted.
            RefreshRoster();
            int s = Seat(boundPlayerId);
            var command = input.Command;
            // Rejects unseated or autonomous ids and commands for another player. Also rejected
            // are sequences already acknowledged, 64 or more behind the newest, or already seen,
            // and target ticks not after both the current and prepared tick or beyond the horizon.
            // Further causes are more than four actions, negative press fields, presses outside
            // Dash/Ultimate, an invalid cast press, press or cast expiry past Tick+30, movement
            // outside [-1,1] and aim outside ±8192. Example: at Tick 100 with nothing prepared,
            // only ticks 101..124 pass.
            if (s < 0 || boundPlayerId <= 0 || ((_autonomousActors & (1 << (boundPlayerId - 1))) != 0) ||
                command.PlayerId != boundPlayerId ||
                input.Sequence < 1 || input.Sequence <= _ack[s] ||
                input.Sequence <= _received[s] - 64 || _seen[s, input.Sequence % 64] == input.Sequence ||
                input.Tick <= Math.Max(Tick, _preparedTick) || input.Tick > Tick + InputHorizon ||
                command.Actions?.Count > 4 ||
                input.PressSequence < 0 || input.PressExpires < 0 || (input.Pressed & OneShots) != input.Pressed ||
                input.PressExpires > Tick + InputHorizon + 6 ||
                (input.CastPress.Sequence != 0 && (!input.CastPress.ValidFor(boundPlayerId) ||
                input.CastPress.Expires > Tick + InputHorizon + 6)) ||
                command.Move.X < -1 || command.Move.X > 1 || command.Move.Y < -1 || command.Move.Y > 1 ||
                command.AimPoint.X < -8192 || command.AimPoint.X > 8192 ||
                command.AimPoint.Y < -8192 || command.AimPoint.Y > 8192) { RejectedInputs++; return false; }
            // Recorded as received and seen before the slot check, so a sample that loses to a
            // newer one in its slot is still refused if replayed.
            _received[s] = Math.Max(_received[s], input.Sequence);
            _seen[s, input.Sequence % 64] = input.Sequence;
            // Slot tick % 25 keeps whichever sample has the higher sequence.
            if (_pending[s, input.Tick % (InputHorizon + 1)].Sequence > input.Sequence) return false;
            _pending[s, input.Tick % (InputHorizon + 1)] = input;
            // A lone Dash press newer than both the acknowledged press and the one already kept,
            // and still live at the next tick, is also kept in _defense.
            if (_immediateDash && input.Pressed == Buttons.Dash && input.PressSequence > _pressAck[s] &&
                input.PressSequence > _defense[s].PressSequence && input.PressExpires >= Tick + 1)
                _defense[s] = input;
            return true;
        }
        public void Step() { var commands = PrepareCommands(); ObserveStep(_sim.Step(commands)); }

        /// <summary>Journals exactly the events returned by the step just prepared.</summary>
        public void ObserveStep(IReadOnlyList<SimEvent> events)
        {
            if (events == null) throw new ArgumentNullException(nameof(events));
            // Tick must have reached the prepared tick. Clearing _preparedTick makes a second call
            // for the same step throw.
            if (_preparedTick < 0 || Tick != _preparedTick)
                throw new InvalidOperationException("ObserveStep requires exactly one matching prepared simulation step");
            _observedTick = Tick; _preparedTick = -1;
            // A new room object starts a new epoch.
            if (!ReferenceEquals(_room, _sim.World.Room)) { _room = _sim.World.Room; _epoch++; }
            // Each event takes the next sequence and overwrites the journal slot of the event 512
            // before it.
            for (int i = 0; i < events.Count; i++) { var e = events[i]; int n = ++_latestEvent;
                _journal[n % JournalSize] = new AuthorityEvent { Sequence = n, Tick = Tick, Type = (int)e.Type,
                    Subject = e.Subject, Other = e.Other, X = AuthorityEntity.Q(e.Position.X),
                    Y = AuthorityEntity.Q(e.Position.Y), Amount = AuthorityEntity.Q(e.Amount) }; }
        }
        /// <summary>
        /// Fills a frame for one player: header counters, the journal events the player has not
        /// acknowledged, then every player, enemy, effect, hostile, hazard, warning and room shape
        /// as entities. Tag low bits give the kind (1 player up to 10 opening), bits from 8 carry a
        /// sub-kind, and bit 24 flags a telegraph or a hazard not yet live.
        /// </summary>
        public void Capture(AuthorityFrame f, int playerId, int eventAck, bool recovery, int recoveryToken = 1)
        {
            f.Epoch = _epoch; f.Tick = Tick; f.Ack = Acknowledged(playerId); f.LatestEvent = _latestEvent;
            int s = Seat(playerId);
            f.PressAck = s < 0 ? 0 : _pressAck[s]; f.InputMask = s < 0 ? 0UL : _inputMask[s];
            f.EventCount = f.Count = 0; f.RecoveryToken = recovery ? recoveryToken : 0;
            // Oldest event still in the journal. Example: latest 600 gives floor 89; an eventAck
            // below 88 means unrecoverable loss, so the frame is a reset carrying no events.
            int floor = Math.Max(1, _latestEvent - JournalSize + 1);
            f.Reset = recovery || eventAck < floor - 1;
            // Otherwise events resume after eventAck, clamped to the journal. With latest 600,
            // eventAck 550 sends 551..600, and an eventAck above 600 sends none. At most 128
            // events go per frame, so the client's next ack picks up the rest.
            f.EventFloor = f.Reset ? _latestEvent + 1 : Math.Max(floor, Math.Min(_latestEvent, eventAck) + 1);
            for (int n = f.EventFloor; n <= _latestEvent && f.EventCount < 128; n++)
                f.Events[f.EventCount++] = _journal[n % JournalSize];
            var w = _sim.World;
            foreach (var p in w.Players)
            {
                var rp = w.Run?.For(p.Id);
                // Bit 26 tells the client immediate dash is on; Root also covers the next tick
                // while a channel effect is active.
                Add(f, new AuthorityEntity { Id = p.Id, Tag = 1 | (_immediateDash ? 1 << 26 : 0),
                    X = Q(p.Position.X), Y = Q(p.Position.Y), DX = Q(p.Facing.X), DY = Q(p.Facing.Y),
                    Radius = Q(Tuning.PlayerRadius), Health = Q(p.Health), MaxHealth = Q(p.MaxHealth),
                    TX = Q(p.AimPoint.X), TY = Q(p.AimPoint.Y), End = p.DashEndTick, Aux = p.DashCharges,
                    Start = (int)p.PreviousHeld, Speed = Q(Tuning.PlayerSpeed * Builds.SheetFor(w, p.Id).Value(StatId.MoveSpeed, (SimScalar)1)),
                    Gold = rp != null ? rp.Gold : 0, Xp = rp != null ? rp.Xp : 0, Level = rp != null ? rp.Level : 1,
                    Root = Math.Max(p.RootedUntilTick, p.ChannelEffectId == 0 ? 0 : Tick + 1),
                    DashX = Q(p.DashDirection.X), DashY = Q(p.DashDirection.Y),
                    PushX = Q(p.PushVelocity.X), PushY = Q(p.PushVelocity.Y) }); }
            int order = 0;
            // Bit 24 marks an enemy winding up and bit 25 one alive but not moving; GeometryOrder
            // records enumeration order.
            foreach (var e in w.Enemies) { Add(f, new AuthorityEntity { Id = e.Id,
                    Tag = 2 | ((int)e.Kind << 8) | (e.WindingUp ? 1 << 24 : 0) | (e.Alive && !e.Moving ? 1 << 25 : 0),
                    X = Q(e.Position.X), Y = Q(e.Position.Y), DX = Q(e.Facing.X), DY = Q(e.Facing.Y),
                    Radius = Q(e.Radius), Health = Q(e.Health), MaxHealth = Q(e.MaxHealth),
                    TX = Q(e.AttackPoint.X), TY = Q(e.AttackPoint.Y), Start = e.Ai.StateStartTick,
                    End = e.Ai.StateEndTick, Aux = (int)e.Attack, GeometryOrder = order++ });
                AddAttackWarning(f, e); }
            foreach (var effect in w.Effects) Add(f, new AuthorityEntity { Id = effect.Id,
                Tag = 3 | ((int)effect.Source << 8), X = Q(effect.Position.X), Y = Q(effect.Position.Y),
                DX = Q(effect.Direction.X), DY = Q(effect.Direction.Y), Radius = Q(effect.Radius),
                End = effect.EndTick });
            foreach (var h in w.Hostiles) Add(f, new AuthorityEntity { Id = h.Id, Tag = 4,
                X = Q(h.Position.X), Y = Q(h.Position.Y), DX = Q(h.Direction.X), DY = Q(h.Direction.Y),
                Radius = Q(h.Radius) });
            // Bit 24 stays set until the hazard reaches its live tick.
            foreach (var h in w.Hazards) Add(f, new AuthorityEntity { Id = h.Id,
                Tag = 5 | ((int)h.Kind << 8) | (Tick < h.LiveTick ? 1 << 24 : 0),
                X = Q(h.Position.X), Y = Q(h.Position.Y), Radius = Q(h.Radius), TX = Q(h.SegmentEnd.X),
                TY = Q(h.SegmentEnd.Y), Start = h.AppearTick, End = h.LiveTick, Aux = h.EndTick });
            AddBossWarnings(f);
            // Walls take synthetic negative ids -1, -2, ... by index.
            for (int i = 0; i < w.Room.Walls.Count; i++) { var wall = w.Room.Walls[i]; Add(f,
                    new AuthorityEntity { Id = -i - 1, Tag = 6, X = Q(wall.Min.X), Y = Q(wall.Min.Y),
                        TX = Q(wall.Max.X), TY = Q(wall.Max.Y), GeometryOrder = i }); }
            // The bound and openings are sent only when the room has a bound; the bound uses
            // int.MinValue and openings the ids just above it.
            if (w.Room.Bound.HasValue)
            {
                var b = w.Room.Bound.Value;
                Add(f, new AuthorityEntity { Id = int.MinValue, Tag = 9,
                    X = Q(b.Centre.X), Y = Q(b.Centre.Y), Radius = Q(b.Radius) });
                for (int i = 0; i < w.Room.Openings.Count; i++)
                {
                    var o = w.Room.Openings[i];
                    Add(f, new AuthorityEntity { Id = -2147483647 + i,
                        Tag = 10, X = Q(o.Min.X), Y = Q(o.Min.Y),
                        TX = Q(o.Max.X), TY = Q(o.Max.Y) });
                }
            }
        }
        /// <summary>Overlays fast hit feedback from current state only; no input receipt changes.</summary>
        public void CaptureWarnings(AuthorityFrame frame)
        {
            // Resets the counts but leaves acks, masks and the event floor untouched. It then adds
            // enemy telegraphs, hazards not yet live and boss marks.
            frame.Epoch = Epoch; frame.Tick = Tick; frame.Count = frame.EventCount = 0;
            foreach (var e in _sim.World.Enemies) AddAttackWarning(frame, e);
            foreach (var h in _sim.World.Hazards) if (Tick < h.LiveTick)
                    Add(frame, new AuthorityEntity { Id = h.Id, Tag = 5 | ((int)h.Kind << 8) | (1 << 24),
                        X = Q(h.Position.X), Y = Q(h.Position.Y), Radius = Q(h.Radius),
                        TX = Q(h.SegmentEnd.X), TY = Q(h.SegmentEnd.Y), Start = h.AppearTick,
                        End = h.LiveTick, Aux = h.EndTick });
            AddBossWarnings(frame);
        }
        void AddAttackWarning(AuthorityFrame frame, EnemyState enemy)
        {
            // Bosses are skipped here; their marks come from AddBossWarnings.
            if (!enemy.WindingUp || enemy.IsBoss) return;
            var s = EnemyAttacks.Shape(enemy, Tick);
            // The -2000000 offset keeps the telegraph's id apart from its enemy's, and Aux names
            // the enemy.
            Add(frame, new AuthorityEntity { Id = -2000000 - enemy.Id,
                Tag = 8 | (1 << 24),
                X = Q(s.A.X), Y = Q(s.A.Y), TX = Q(s.B.X), TY = Q(s.B.Y), Radius = Q(s.Radius),
                Start = enemy.Ai.StateStartTick, End = enemy.Ai.StateEndTick, Aux = enemy.Id });
        }
        void AddBossWarnings(AuthorityFrame frame)
        {
            var boss = _sim.World.Warden;
            if (boss == null || !boss.WindingUp || boss.Attack != WardenAttack.EmberRain) return;
            for (int i = 0; i < boss.Marks.Count; i++)
                Add(frame, new AuthorityEntity { Id = -1000000 - i,
                    Tag = 7 | (1 << 24),
                    X = Q(boss.Marks[i].X), Y = Q(boss.Marks[i].Y), Radius = Q(Tuning.EmberRainRadius),
                    Start = boss.Ai.StateStartTick, End = boss.Ai.StateEndTick });
        }
        static int Q(SimScalar value) => AuthorityEntity.Q(value);
        static void Add(AuthorityFrame f, AuthorityEntity e)
        {
            // A frame holds at most 512 entities; overflowing throws rather than dropping
            // entities.
            if (f.Count == 512) throw new InvalidOperationException("Authority prototype entity budget exceeded");
            f.Entities[f.Count++] = e;
        }
    }
}
