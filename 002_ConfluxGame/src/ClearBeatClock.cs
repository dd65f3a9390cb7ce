/*
 * Turns a SimWorld's room clear into a timed series of presentation beats, each played at most
 * once per clear. Observe reads the world, this frame's events and, for a GameLoop peer, the
 * confirmed room outcomes. From them it fixes the tick the clear began and whether the doors still
 * count as locked. The seconds since that tick then decide which beats are due. _shown persists
 * across frames, but BeginFrame wipes _started on every observation, so Started reports only beats
 * that fired in the latest call. Settle marks everything as already presented, so a world swap or
 * catch-up plays nothing retroactively.
 */
using System.Collections.Generic;
using Conflux.Net;
using Conflux.Sim;

namespace Conflux.Game
{
    // Clear-beat presentation state for one SimWorld instance.
    // It has no Unity dependencies and can be driven directly by EditMode tests.
    // Shown means the beat has executed; Started says whether it should report.
    // Simulation ticks are 30 Hz, thus 0.5s == 15 ticks.
    /// <summary>One SimWorld's clear-beat presentation schedule. No Unity dependency, and fixed-tick.</summary>
    public sealed class ClearBeatClock
    {
        /// <summary>
        /// Sentinel for "no tick recorded"; it is checked before any tick arithmetic uses the
        /// fields.
        /// </summary>
        private const int Final = int.MinValue;

        private SimWorld _world;
        private RoomType _type;
        private int _clearTick = Final;
        private int _firstUnlockedTick = Final;
        private long _presentationGeneration = -1;
        private bool _awaitingUnlock;
        private int _observedFloor;
        private int _observedRoom;
        private bool _observedClear;
        /// <summary>
        /// Starts all true, so no beat can fire until BeginClear resets them for an actual clear.
        /// </summary>
        private readonly bool[] _shown = { true, true, true };
        private readonly bool[] _started = new bool[3];

        public bool Shown(ClearBeat beat)   => _shown[(int)beat];
        public bool Started(ClearBeat beat) => _started[(int)beat];
        public bool PayShownFor(SimWorld world) =>
            world != null && ReferenceEquals(_world, world) &&
            SameObservedClear(world.Run) && Shown(ClearBeat.Pay);

        /// <summary>
        /// A clear is identified by floor and room, so a newly cleared room is not mistaken for the
        /// one already being presented.
        /// </summary>
        private bool SameObservedClear(RunState run) =>
            _observedClear && run != null && run.Phase == RoomPhase.Cleared &&
            run.Floor == _observedFloor && run.Room == _observedRoom;

        private void RememberRoom(RunState run)
        {
            _observedClear = run?.Phase == RoomPhase.Cleared;
            _observedFloor = run?.Floor ?? 0;
            _observedRoom = run?.Room ?? 0;
        }

        private void BeginClear(int tick, RunState run, bool? doorsLocked = null)
        {
            _clearTick = tick; _firstUnlockedTick = Final; _type = run.Type;
            for (int i = 0; i < _shown.Length; i++) _shown[i] = false;
            // An explicit doorsLocked, which a peer takes from its confirmed outcome, wins over
            // the run's current flag.
            _awaitingUnlock = doorsLocked ?? run.DoorsLocked;
        }

        /// <summary>New local presentation/audible event batch.</summary>
        public void BeginFrame() => System.Array.Clear(_started, 0, _started.Length);

        public void Observe(SimWorld world, IReadOnlyList<SimEvent> events, bool catchingUp) =>
            ObserveCore(world, events, catchingUp, null);
        /// <summary>Observes a client's SimWorld once, with the real-time events from this frame.</summary>
        public void Observe(GameLoop loop)
        {
            BeginFrame();
            if (loop == null || loop.PresentationSuppressed)
                return;
            // Owners compare their local generation and peers the confirmed baseline. Any change
            // makes earlier ticks incomparable, so Settle drops the running clear.
            long presentationGeneration = loop.OwnsSimulation
                ? loop.PresentationGeneration
                : loop.ConfirmedBaselineGeneration;
            if (_presentationGeneration != presentationGeneration || !ReferenceEquals(_world, loop.World))
            {
                // Generations and raw ticks are not comparable between SimWorlds.
                _world = loop.World;
                _presentationGeneration = presentationGeneration;
                Settle(loop.World);
            }
            try
            {
                ObserveCore(loop.World, loop.BookkeepingEvents, false, loop);
            }
            finally
            {
                // Runs even if ObserveCore throws, closing whatever event BindPresentationEvent
                // last bound.
                loop.EndPresentationEvent();
            }
        }

        private void ObserveCore(SimWorld world, IReadOnlyList<SimEvent> events, bool catchingUp,
            GameLoop loop)
        {
            // Repeated here because the list overload reaches ObserveCore without passing through
            // Observe(GameLoop).
            BeginFrame();
            if (world == null) return;
            if (!ReferenceEquals(world, _world)) { _world = world; Settle(world); }

            // Owners keep the local per-tick clock; peers use their confirmed log.
            bool useConfirmed = loop != null && !loop.OwnsSimulation;
            int confirmedCleared = Final, confirmedUnlocked = Final;
            bool confirmedLocked = false;
            if (useConfirmed && world.Run?.Phase == RoomPhase.Cleared)
            {
                // Later log entries overwrite earlier ones, so the last RoomCleared and last
                // DoorsUnlocked outcomes win.
                foreach (ConfirmedRoomOutcome sealed_ in loop.ConfirmedRoomOutcomes)
                {
                    SimEvent ev = sealed_.Outcome.Event;
                    if (ev.Type == SimEventType.RoomCleared)
                    {
                        confirmedCleared = sealed_.Outcome.Tick;
                        confirmedLocked = sealed_.Outcome.DoorsLocked;
                    }
                    else if (ev.Type == SimEventType.DoorsUnlocked) confirmedUnlocked = sealed_.Outcome.Tick;
                }
                if (!SameObservedClear(world.Run))
                {
                    // A clear not yet seen starts at the confirmed tick, or at the current tick if
                    // there is none. A known clear only moves earlier; for example, 120 becomes
                    // 112, which brings its beats due sooner.
                    int clear = confirmedCleared != Final ? confirmedCleared : world.Tick;
                    BeginClear(clear, world.Run, confirmedCleared != Final ? confirmedLocked : null);
                }
                else if (_clearTick != Final && confirmedCleared != Final && confirmedCleared < _clearTick)
                    _clearTick = confirmedCleared;
            }
            RememberRoom(world.Run);

            for (int i = 0; i < events.Count; i++)
            {
                SimEventType type = events[i].Type;
                if (loop != null) loop.BindPresentationEvent(i);
                SimWorld effectWorld = loop?.EventWorld ?? world;
                // Owners, and peers without a confirmed unlock, reveal the doors beat on the live
                // event. Peers that have a confirmed unlock wait for the tick check further down.
                if (loop != null && type == SimEventType.DoorsUnlocked &&
                    (!useConfirmed || confirmedUnlocked == Final) && _awaitingUnlock)
                {
                    _awaitingUnlock = false;
                    if (!_shown[(int)ClearBeat.Doors])
                    { _shown[(int)ClearBeat.Doors] = true; _started[(int)ClearBeat.Doors] = true; }
                }
                if (type == SimEventType.RoomCleared ||
                    (type == SimEventType.DoorsUnlocked && catchingUp))
                {
                    // A peer with a confirmed clear already set its clock from the log, so the
                    // live event would start it twice.
                    if (useConfirmed && confirmedCleared != Final) continue;
                    // Catch-up or a missing run settles instead of replaying beats for ticks
                    // already past.
                    if (catchingUp || world.Run == null) Settle(world);
                    else
                    {
                        RunState run = effectWorld.Run ?? world.Run;
                        // For the same clear seen again, the tick is only pulled back, never
                        // restarted.
                        if (useConfirmed && _clearTick != Final && SameObservedClear(run) &&
                            effectWorld.Tick <= _clearTick) _clearTick = effectWorld.Tick;
                        else BeginClear(effectWorld.Tick, run);
                    }
                }
            }

            bool unlockReached = false;
            if (useConfirmed && _awaitingUnlock)
            {
                RunState run = world.Run;
                if (run != null && run.Phase == RoomPhase.Cleared && !run.DoorsLocked)
                {
                    // Records the first tick the doors were seen open, lowered to the confirmed
                    // unlock tick if that is earlier. The doors beat waits until PresentationTick
                    // reaches it.
                    if (_firstUnlockedTick == Final) _firstUnlockedTick = world.Tick;
                    if (confirmedUnlocked != Final)
                        _firstUnlockedTick = System.Math.Min(_firstUnlockedTick, confirmedUnlocked);
                    unlockReached = loop.PresentationTick >= _firstUnlockedTick;
                }
            }
            // With a loop, the doors count as locked until the unlock is reached. Without one, the
            // world's own DoorsLocked flag decides.
            bool locked = loop != null ? (_awaitingUnlock && !unlockReached)
                                       : world.Run?.DoorsLocked == true;
            if (_awaitingUnlock && !locked)
            {
                _awaitingUnlock = false;
                _shown[(int)ClearBeat.Doors] = true;
                // During catch-up the beat is marked shown silently, without reporting Started.
                _started[(int)ClearBeat.Doors] = !catchingUp;
            }
            if (_clearTick == Final) return;

            // Seconds since the clear, at 30 ticks per second: clear tick 100 and tick 145 give 45
            // / 30.0 = 1.5. Any tick before the clear clamps to 0.
            float elapsed = (float)(System.Math.Max(0, (loop != null ? loop.PresentationTick : world.Tick) - _clearTick) / 30.0);
            // The vote only counts while the doors beat is still pending.
            bool vote = !_shown[(int)ClearBeat.Doors] && ClearBeats.VoteStarted(world);
            for (int i = 0; i < _shown.Length; i++)
            {
                // A beat already shown is skipped, so each beat fires at most once per clear.
                if (_shown[i] || !ClearBeats.Due((ClearBeat)i, _type, elapsed, vote, locked)) continue;
                _shown[i] = true; _started[i] = true;
            }
        }

        /// <summary>
        /// Treats the world's present state as already presented. Every beat is marked shown,
        /// except Doors, which stays pending while the doors are locked so the unlock can still
        /// play.
        /// </summary>
        private void Settle(SimWorld world)
        {
            _clearTick = _firstUnlockedTick = Final;
            RememberRoom(world?.Run);
            for (int i = 0; i < _shown.Length; i++) _shown[i] = true;
            _awaitingUnlock = world?.Run?.DoorsLocked == true;
            if (_awaitingUnlock) _shown[(int)ClearBeat.Doors] = false;
        }
    }
}
