/*
 * Records, on the server, each simulation event, burst label and strike label that a SimWorld
 * emits into an AuthorityPresentationBatch, and attaches serialized context records for the
 * players, run, boss, warden and actors each one names. The constructor registers the instance as
 * the world's presentation observer, and it refuses if another observer already holds that slot.
 * Each record is stamped with phase epoch, room generation, tick and a per-tick ordinal. EndTick
 * must follow each step: it checks the observed events against that step's event list, joins
 * deferred hostile snapshots and appends ended effects. A failure there, or a call to OnFault,
 * disables capture, clears the batch and detaches; ResumeAfterBaseline or SetPhaseEpoch attaches
 * again.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    // Server-only observer of the existing discrete simulation state. It copies
    // committed replay bytes beside observed integer facts at the instant of
    // emission, without altering authority simulation or controlling when a
    // recipient observes the resulting batch.
    public sealed class AuthorityPresentationCapture
        : ISimPresentationObserver, ISimTransientPresentationObserver, IDisposable
    {
        /// <summary>
        /// Scratch buffer shared by every record write; each Write overwrites it and returns the
        /// byte count, so callers hand that slice on immediately.
        /// </summary>
        private readonly byte[] _scratch = new byte[262144];
        private readonly SimWorld _world;
        /// <summary>
        /// Preallocated pool sized to the event limit; only the first _birthCount slots are in use
        /// during the current step.
        /// </summary>
        private readonly Birth[] _births;
        /// <summary>
        /// Room or layout object compared by reference plus two numbers; the third element holds
        /// run.Room as it stands. Any change bumps CurrentRoomGeneration.
        /// </summary>
        private (object Room, int Floor, int Tick) _roomIdentity;
        /// <summary>
        /// _ignoredEvents counts list entries that were present before observing began,
        /// _observedEvents counts callbacks this step, and _eventFloor is the batch index of this
        /// step's first event.
        /// </summary>
        private int _birthCount, _ignoredEvents, _observedEvents, _eventFloor, _lastEndedTick;
        /// <summary>
        /// int.MinValue marks that no tick has numbered an event yet, so the first event always
        /// resets the ordinal.
        /// </summary>
        private int _ordinalTick = int.MinValue, _ordinal;
        public AuthorityPresentationBatch Batch { get; }
        public long Faults { get; private set; }
        public bool Enabled { get; private set; } = true;
        public int PhaseEpoch { get; private set; }
        public int CurrentRoomGeneration { get; private set; } = 1;
        /// <summary>
        /// Last ordinal handed out this tick, or -1 if none: after three events at tick 40,
        /// _ordinal is 3, so this returns 2.
        /// </summary>
        public int OrdinalAtCurrentTick => _ordinalTick == _world.Tick ? _ordinal - 1 : -1;

        public AuthorityPresentationCapture(SimWorld world, int phaseEpoch = 1)
            : this(world, phaseEpoch, AuthorityPresentationLimits.Default) { }

        public AuthorityPresentationCapture(SimWorld world, int phaseEpoch,
            AuthorityPresentationLimits limits)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            // Epochs start at 1 and SetPhaseEpoch only moves them upward.
            if (phaseEpoch < 1) throw new ArgumentOutOfRangeException(nameof(phaseEpoch));
            if (world.PresentationObserver != null)
                throw new InvalidOperationException(
                    "A presentation observer already owns this world");
            PhaseEpoch = phaseEpoch;
            Batch = new AuthorityPresentationBatch(limits);
            _births = new Birth[limits.Events];
            for (int i = 0; i < _births.Length; i++) _births[i] = new Birth();
            _roomIdentity = RoomIdentity();
            _lastEndedTick = world.Tick;
            // Events already in the world's list are skipped, so that EndTick lines its cumulative
            // list up after them.
            _ignoredEvents = world.Events.Count;
            Stamp();
            // Registration comes last, once the batch, births and stamps are ready for the first
            // callback.
            world.PresentationObserver = this;
        }

        private (object Room, int Floor, int Tick) RoomIdentity()
        {
            RunState run = _world.Run;
            // With a layout, only the layout object identifies the room; floor and room numbers
            // are zeroed so their changes are not counted.
            if (run?.Layout != null) return (run.Layout, 0, 0);
            return (_world.Room, run?.Floor ?? 0, run?.Room ?? 0);
        }

        public bool ObserveCurrentRoom()
        {
            var current = RoomIdentity();
            if (current == _roomIdentity) return false;
            // Incrementing past int.MaxValue would overflow, so capture faults and disables
            // instead.
            if (CurrentRoomGeneration == int.MaxValue)
            {
                OnFault();
                return false;
            }
            _roomIdentity = current;
            CurrentRoomGeneration++;
            Stamp();
            return true;
        }

        private void Stamp()
        {
            Batch.PhaseEpoch = PhaseEpoch;
            Batch.RoomGeneration = CurrentRoomGeneration;
            Batch.LastTick = _world.Tick;
        }

        public void OnEvent(SimWorld world, in SimEvent value,
            PlayerState retiredPlayer, EffigyState retiredEffigy)
        {
            // A disabled observer also throws here, so no callback can reach a cleared batch.
            if (!Enabled || !ReferenceEquals(world, _world))
                throw new InvalidOperationException(
                    "Presentation observer world mismatch");
            ObserveCurrentRoom();
            // ObserveCurrentRoom may have faulted on generation overflow, which disables capture
            // and clears the batch; the event is then dropped.
            if (!Enabled) return;
            // Ordinals restart on each tick: two events at tick 7 get 0 and 1, and the first event
            // at tick 8 gets 0.
            if (_ordinalTick != world.Tick)
            {
                _ordinalTick = world.Tick;
                _ordinal = 0;
            }
            int index = Batch.AddEvent(PhaseEpoch, CurrentRoomGeneration, world.Tick,
                _ordinal++, in value);
            _observedEvents++;
            // All current players, and the run with its players, are attached to every event,
            // whatever its type.
            foreach (PlayerState player in world.Players) Add(index, player);
            if (world.Run != null)
            {
                Add(index, world.Run);
                foreach (RunPlayer player in world.Run.Players) Add(index, player);
            }
            if (retiredPlayer != null) Add(index, retiredPlayer);
            if (retiredEffigy != null) Add(index, retiredEffigy);
            // A spawning hostile is deferred because its frozen birth image is attached at EndTick
            // instead.
            CaptureActor(index, value.Subject,
                value.Type == SimEventType.HostileSpawned);
            CaptureActor(index, value.Other, false);
            CaptureActor(index, value.Owner, false);
            if (world.Boss != null)
            {
                Add(index, world.Boss);
                CaptureActor(index, world.Boss.EnemyId, false);
            }
            if (world.Warden != null)
            {
                Add(index, world.Warden);
                CaptureActor(index, world.Warden.EnemyId, false);
            }
            // This is the committed replay snapshot: after movement and max
            // range, but before the backend removes a spent hostile.
            if (value.Type == SimEventType.HostileSpawned)
            {
                HostileState hostile = FindHostile(value.Subject);
                if (hostile != null)
                {
                    // The slot pool is the size of the event limit, so more spawns in one step
                    // than events allowed throws.
                    if (_birthCount == _births.Length)
                        throw new InvalidOperationException(
                            "Presentation birth budget exceeded");
                    var birth = _births[_birthCount++];
                    birth.Event = index;
                    birth.Live = hostile;
                    // Writing the hostile and reading the bytes back fills this slot's own Frozen
                    // object with the spawn-time state.
                    int count = AuthorityPresentationRecords.Write(hostile, _scratch);
                    WorldSnapshot.ReadGameRecordInto(birth.Frozen, _scratch, 0, count);
                }
            }
            Stamp();
        }

        private void CaptureActor(int index, int id, bool deferHostile)
        {
            // Ids of zero or below name no actor.
            if (id <= 0) return;
            EnemyState enemy = _world.FindEnemy(id);
            if (enemy != null) Add(index, enemy);
            EffectState effect = _world.FindEffect(id);
            // An effect that ended during the step is no longer found by FindEffect, only in
            // EndedEffects.
            if (effect == null)
                foreach (EffectState ended in _world.EndedEffects)
                    if (ended.Id == id) { effect = ended; break; }
            if (effect != null) Add(index, effect);
            HostileState hostile = FindHostile(id);
            if (hostile != null)
            {
                // A kill or Home Run may retire the hostile in the same event;
                // its birth already owns the joinable replay image.
                if (!deferHostile) Add(index, hostile);
                // The enemy that owns the hostile is attached as well.
                EnemyState creator = _world.FindEnemy(hostile.OwnerId);
                if (creator != null) Add(index, creator);
            }
            // One id may match records of several kinds, and each match is attached.
            foreach (EffigyState effigy in _world.Effigies)
                if (effigy.Id == id) Add(index, effigy);
            foreach (HazardState hazard in _world.Hazards)
                if (hazard.Id == id) Add(index, hazard);
            foreach (OrbitState orbit in _world.Orbits)
                if (orbit.Id == id) Add(index, orbit);
            foreach (PickupState pickup in _world.Pickups)
                if (pickup.Id == id) Add(index, pickup);
            foreach (EnemyDeliveryState delivery in _world.EnemyDeliveries)
                if (delivery.Id == id) Add(index, delivery);
        }

        private HostileState FindHostile(int id)
        {
            foreach (HostileState hostile in _world.Hostiles)
                if (hostile.Id == id) return hostile;
            return null;
        }

        private int Context(object value)
        {
            // Returns the batch index of the new context record, which the callers link to an
            // event or label.
            int count = AuthorityPresentationRecords.Write(value, _scratch);
            return Batch.AddContext(AuthorityPresentationRecords.Kind(value),
                AuthorityPresentationRecords.Id(value),
                new ReadOnlySpan<byte>(_scratch, 0, count));
        }

        private void Add(int index, object value)
        {
            Batch.AddEventContext(index, Context(value));
        }

        public void OnBurstLabel(SimWorld world, in BurstLabel label)
        {
            if (!Enabled || !ReferenceEquals(world, _world))
                throw new InvalidOperationException(
                    "Presentation observer world mismatch");
            ObserveCurrentRoom();
            if (!Enabled) return;
            // Label storage has a fixed size, and overrunning it throws rather than dropping the
            // label.
            if (Batch.BurstCount == Batch.Limits.Labels)
                throw new InvalidOperationException(
                    "Presentation burst-label budget exceeded");
            Batch.BurstStorage[Batch.BurstCount++] = new AuthorityPresentationBurst(
                PhaseEpoch, CurrentRoomGeneration, label,
                label.Hazard == null ? -1 : Context(label.Hazard));
            Stamp();
        }

        public void OnStrikeLabel(SimWorld world, in StrikeLabel label)
        {
            if (!Enabled || !ReferenceEquals(world, _world))
                throw new InvalidOperationException(
                    "Presentation observer world mismatch");
            ObserveCurrentRoom();
            if (!Enabled) return;
            if (Batch.StrikeCount == Batch.Limits.Labels)
                throw new InvalidOperationException(
                    "Presentation strike-label budget exceeded");
            Batch.StrikeStorage[Batch.StrikeCount++] = new AuthorityPresentationStrike(
                PhaseEpoch, CurrentRoomGeneration, label,
                label.Grate == null ? -1 : Context(label.Grate));
            Stamp();
        }

        public bool EndTick(IReadOnlyList<SimEvent> events)
        {
            // The tick is still tracked while disabled, so the step check lines up once capture
            // resumes.
            if (!Enabled)
            {
                _lastEndedTick = _world.Tick;
                return false; // disabling invalidated the retained streams
            }
            try
            {
                // The world must be exactly one tick past the last EndTick, and the list must hold
                // ignored plus observed events: with 2 ignored and 3 observed, the list must have
                // 5.
                if (events == null || _world.Tick != _lastEndedTick + 1 ||
                    events.Count != _ignoredEvents + _observedEvents)
                    throw new InvalidOperationException(
                        "Presentation EndTick must match exactly one actual step");
                // Batch entries from _eventFloor on must match the list entries after the ignored
                // prefix, one for one and in order.
                for (int i = 0; i < _observedEvents; i++)
                {
                    ref readonly SimEvent actual =
                        ref Batch.EventStorage[_eventFloor + i].Value;
                    SimEvent cumulative = events[_ignoredEvents + i];
                    if (!AuthorityPresentationCodec.SameEvent(in actual, in cumulative))
                        throw new InvalidOperationException(
                            "Presentation events differ from the observed emission order");
                }
                for (int i = 0; i < _birthCount; i++)
                {
                    Birth birth = _births[i];
                    HostileState live = birth.Live;
                    // Speed and later motion fields are mutated outside event
                    // emission while other hostiles are moving, continue firing,
                    // or charging. Join those current facts to the frozen birth.
                    birth.Frozen.Speed = live.Speed;
                    birth.Frozen.Radius = live.Radius;
                    birth.Frozen.Range = live.Range;
                    birth.Frozen.Shard = live.Shard;
                    birth.Frozen.BossShot = live.BossShot;
                    // The joined image is attached to the spawn event recorded at birth, not to
                    // any later event.
                    Add(birth.Event, birth.Frozen);
                    // The live reference is dropped so the slot holds nothing borrowed into the
                    // next step.
                    birth.Live = null;
                }
                _birthCount = 0;
                // Ordinary movement earlier in the step still occurs after the
                // last event. A later room swap was omitted by the authority and
                // must have a marker even when no event or label identifies it.
                ObserveCurrentRoom();
                foreach (EffectState ended in _world.EndedEffects)
                {
                    if (Batch.EndedCount == Batch.Limits.Ended)
                        throw new InvalidOperationException(
                            "Presentation ended-effect budget exceeded");
                    int generation = CurrentRoomGeneration;
                    // An effect ended by an EffectEnded event takes the room generation of that
                    // event, not the current one, so a room swap later in the step does not move
                    // it. The search runs newest first and stays within this step's events.
                    for (int i = Batch.EventCount - 1; i >= _eventFloor; i--)
                        if (Batch.EventStorage[i].Value.Type == SimEventType.EffectEnded &&
                            Batch.EventStorage[i].Value.Subject == ended.Id)
                        {
                            generation = Batch.EventStorage[i].RoomGeneration;
                            break;
                        }
                    // Ended-effect records take the current tick, not the tick of their
                    // EffectEnded event.
                    Batch.EndedStorage[Batch.EndedCount++] = new AuthorityPresentationEnded(
                        PhaseEpoch, generation, _world.Tick, Context(ended));
                }
                _lastEndedTick = _world.Tick;
                // Ownership moves to the recipient only after this exact step;
                // retries retain the same contiguous range until acknowledgement.
                _observedEvents = _ignoredEvents = 0;
                // The next step's events start here, and earlier entries stay in the batch until
                // ClearBatch.
                _eventFloor = Batch.EventCount;
                Stamp();
                return true;
            }
            catch
            {
                OnFault();
                _lastEndedTick = _world.Tick;
                return false;
            }
        }

        public void OnFault()
        {
            // Faults counts only transitions from enabled to disabled, so repeated faults add one.
            if (Enabled) Faults++;
            Enabled = false;
            Batch.Clear(true);
            Stamp();
            ClearBorrowed();
            // The world's observer slot is cleared only if this instance still holds it.
            if (ReferenceEquals(_world.PresentationObserver, this))
                _world.PresentationObserver = null;
        }

        private void ClearBorrowed()
        {
            // Live references are released before the slot counts reset.
            for (int i = 0; i < _birthCount; i++) _births[i].Live = null;
            _birthCount = _observedEvents = _eventFloor = _ignoredEvents = 0;
        }

        public void ClearBatch()
        {
            // Clearing mid-step would lose events that EndTick still has to check.
            if (_observedEvents != 0 || _birthCount != 0)
                throw new InvalidOperationException(
                    "EndTick before clearing presentation data");
            // Passes true when disabled, the same argument OnFault uses.
            Batch.Clear(!Enabled);
            _eventFloor = 0;
            Stamp();
        }

        public void ResumeAfterBaseline()
        {
            // Resuming is allowed only when the world has no observer or already has this one.
            if (_world.PresentationObserver != null &&
                !ReferenceEquals(_world.PresentationObserver, this))
                throw new InvalidOperationException("Another observer owns this world");
            ClearBorrowed();
            Batch.Clear(false);
            // Events emitted while detached are treated as already ignored.
            _ignoredEvents = _world.Events.Count;
            _lastEndedTick = _world.Tick;
            Enabled = true;
            // A room change that happened while disabled receives a new generation here.
            ObserveCurrentRoom();
            Stamp();
            _world.PresentationObserver = this;
        }

        // A later phase is a separate discrete room/animation sequence: move
        // future stamps forward and let the next actual snapshot join the new
        // visible backend room.
        public void SetPhaseEpoch(int epoch)
        {
            if (epoch <= PhaseEpoch)
                throw new ArgumentOutOfRangeException(nameof(epoch));
            PhaseEpoch = epoch;
            // The generation restarts at 1 and the identity is re-read first, so the
            // ObserveCurrentRoom inside ResumeAfterBaseline does not bump it again.
            CurrentRoomGeneration = 1;
            _roomIdentity = RoomIdentity();
            // Clears the ordinal tick so that ordinals for the new phase start at 0 even on the
            // same tick.
            _ordinalTick = int.MinValue;
            ResumeAfterBaseline();
        }

        public void Dispose()
        {
            // The batch is not cleared here, so its contents remain readable after disposal.
            if (ReferenceEquals(_world.PresentationObserver, this))
                _world.PresentationObserver = null;
            ClearBorrowed();
            Enabled = false;
        }

        /// <summary>
        /// Explicit interface members forward to the public methods, which hold all the checks.
        /// </summary>
        void ISimTransientPresentationObserver.OnBurstLabel(SimWorld world, in BurstLabel label)
        {
            OnBurstLabel(world, in label);
        }

        void ISimTransientPresentationObserver.OnStrikeLabel(SimWorld world, in StrikeLabel label)
        {
            OnStrikeLabel(world, in label);
        }

        void ISimPresentationObserver.OnEvent(SimWorld world, in SimEvent value,
            PlayerState retiredPlayer, EffigyState retiredEffigy)
        {
            OnEvent(world, in value, retiredPlayer, retiredEffigy);
        }

        /// <summary>
        /// Pairs a spawn event index with the live hostile and a private frozen copy until EndTick
        /// joins them.
        /// </summary>
        private sealed class Birth
        {
            internal int Event;
            internal HostileState Live;
            internal readonly HostileState Frozen = new HostileState();
        }
    }
}
