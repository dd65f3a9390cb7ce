/*
 * Runs a GameLoop in one of two roles, chosen by whether the network has a HostSession. The host
 * binds its simulation to the session and advances it. Each step's commands come from
 * ReadHostCommands, which first admits arriving seats and submits the host's own input. Each
 * presentation batch is then handed to the network. A guest only presents the network's passive
 * world: it captures snapshots into interpolation, drives two playback clocks and local
 * prediction, and takes queued presentation batches once they are due. AuthorityInputEdges and
 * AuthorityCastPresses keep button presses alive across frames and retries so they reach an
 * authority tick.
 */
using System;
using System.Collections.Generic;
using Conflux.Net;
using Conflux.Sim;

namespace Conflux.Game
{
    // Converts the persistent game loop's normal frame callback into exact
    // authority ticks plus presentation. The host owns authority; guests
    // consume snapshots and only present them.
    public sealed class AuthorityGameLoop : IDisposable
    {
        /// <summary>
        /// Caps how many ticks one frame's input window may cover, and bounds coverageTicks in
        /// TryInputTarget.
        /// </summary>
        public const int MaxInputBurst = 8;
        private readonly AuthorityGameNetwork _network;
        private readonly Func<IReadOnlyList<PlayerCommand>> _commands;
        private readonly List<AuthoritySeatActor> _actors = new();
        private readonly AuthorityGameInterpolation _poses;
        private readonly AuthorityGamePlaybackClock _playback;
        private readonly AuthorityGamePlaybackClock _warnings;
        /// <summary>
        /// _cueThroughTick is the highest last tick of any batch taken and is set back to -1 on a
        /// reset. _nextActor is the next player id the host hands out.
        /// </summary>
        private int _capturedSequence, _cueThroughTick, _nextActor;
        private readonly int _epoch;
        private bool _disposed;
        /// <summary>
        /// The epoch, room and recovery generations of the last captured snapshot; a change in any
        /// of them counts as a phase reset.
        /// </summary>
        private int _capturedPhase, _capturedRoom, _capturedRecovery;
        /// <summary>
        /// Cumulative counts of the last appended host batch, passed into the next append; they are
        /// zeroed when the batch revision changes.
        /// </summary>
        private int _presentationRevision, _presentationEvents, _presentationEnded, _presentationBursts, _presentationStrikes;
        private int _hostPresentationRoom;
        private long _observedPresentationResets;
        private AuthorityPresentationBatch _duePresentation;
        /// <summary>
        /// _lastNow is the time of the previous Advance, and Advance refuses to let it go backward.
        /// </summary>
        private double _lastNow, _receivedAt = -1;

        /// <summary>
        /// Each factory throws if its role does not match the network: Host passes a non-null sim,
        /// which a guest network rejects, and Guest passes a null sim, which a host network
        /// rejects.
        /// </summary>
        public static AuthorityGameLoop Host(
            AuthorityGameNetwork network,
            Sim.Simulation sim,
            IReadOnlyList<AuthoritySeatActor> actors)
            => new AuthorityGameLoop(network, sim, actors);

        public static AuthorityGameLoop Guest(AuthorityGameNetwork network)
            => new AuthorityGameLoop(network, null, null);

        private AuthorityGameLoop(
            AuthorityGameNetwork network,
            Sim.Simulation sim,
            IReadOnlyList<AuthoritySeatActor> actors)
        {
            _network = network ?? throw new ArgumentNullException(nameof(network));
            // The role comes from the network having a HostSession, not from which factory was
            // called.
            if (network.HostSession != null)
            {
                // The session must accept this simulation and roster as its world before any loop
                // is created.
                if (sim == null || !network.HostSession.BindWorld(sim, actors))
                    throw new ArgumentException("Invalid host world/roster binding.", nameof(sim));
                Loop = new GameLoop(sim);
                _commands = ReadHostCommands;
                // Advance compares this epoch against the session and throws once a newer phase
                // replaces it.
                _epoch = network.HostSession.PhaseEpoch;
                // Ids continue after the highest existing player; for players 1 and 2 the next
                // arrival gets 3.
                foreach (PlayerState player in sim.World.Players) _nextActor = Math.Max(_nextActor, player.Id + 1);
                // Dispose removes this handler again.
                Loop.AfterStep += network.HostSession.ObserveStep;
            }
            else
            {
                // A guest takes no simulation or roster and needs the passive world produced by an
                // accepted admission.
                if (sim != null || actors != null || network.World == null)
                    throw new ArgumentException("Guest requires accepted admission and a passive world.", nameof(network));
                Loop = GameLoop.Presentation(network.World);
                _poses = new AuthorityGameInterpolation();
                _playback = new AuthorityGamePlaybackClock();
                // A second, buffered clock whose render tick drives warnings separately from pose
                // playback.
                _warnings = new AuthorityGamePlaybackClock(buffered: true);
                Loop.PresentationPoses = _poses;
                LocalPrediction = new AuthorityGamePrediction();
            }
        }

        public Func<int, int, AuthorityInput> ReadLocalInput { get; set; }
        public Vec2 HubSpawn { get; set; }
        public double InterpolationDelayTicks => _playback.DelayTicks;

        // Wall-clock receipt of the newest state, in milliseconds; -1 before the
        // first one arrives.
        internal double StateAgeMs(double now) => _receivedAt < 0 ? -1 : (now - _receivedAt) * 1000;

        // Ticks a scheduled input must stay alive after its target is reached;
        // one unless the last frame spanned more than one tick.
        public int InputCoverage { get; private set; } = 1;

        // A frame covers as many ticks as it spans, up to MaxInputBurst. A stall
        // of more than half a second counts as a single tick.
        public static int InputCoverageTicks(double frameSeconds)
        {
            // Non-finite, zero, negative and stall-length frames all fall back to a one-tick
            // window.
            if (double.IsNaN(frameSeconds) || double.IsInfinity(frameSeconds) || frameSeconds <= 0
                || frameSeconds > 0.5)
            {
                return 1;
            }

            // At 30 ticks per second, 0.05 s gives ceil(1.5) = 2 and 0.4 s gives 12, which is
            // clamped to 8. The epsilon keeps a product a hair above an integer from rounding up
            // an extra tick.
            return Math.Clamp((int)Math.Ceiling(frameSeconds * 30d - 1e-6), 1, MaxInputBurst);
        }

        // Target an integral authority tick at or ahead of both confirmed time and
        // the current host estimate. `covered` means the previous target already
        // reaches the last tick of this frame's bounded input window. If the target
        // has been reached but its window was too narrow, take the immediate next
        // tick so a small edge can widen coverage; an already queued target must
        // not be retargeted, or a held input could be left pending forever.
        public static bool TryInputTarget(
            int confirmedTick,
            double estimatedTick,
            int lead,
            int previousTarget,
            out int target,
            out bool covered,
            int coverageTicks = 1)
        {
            target = 0;
            covered = false;
            // Rejects negative ticks, a lead outside 1..8, a coverage outside 1..MaxInputBurst,
            // and a non-finite estimate.
            if (confirmedTick < 0 || previousTarget < 0 || lead < 1
                || lead > 8 || coverageTicks < 1 || coverageTicks > MaxInputBurst
                || double.IsNaN(estimatedTick) || double.IsInfinity(estimatedTick))
                return false;
            // Start from the later of confirmed and estimated time, rounded up, then add the lead.
            // With confirmed 100, estimate 102.3 and lead 2, that is 103 + 2 = 105.
            double floor = Math.Ceiling(Math.Max(confirmedTick, estimatedTick) - 1e-6) + lead;
            // The last tick the window must reach; with a coverage of 3 it is 107.
            double coveredTarget = floor + coverageTicks - 1;
            // A window ending more than 32 ticks past confirmed time, or beyond int range, is
            // refused.
            if (coveredTarget > int.MaxValue || coveredTarget > confirmedTick + 32L)
                return false;
            target = (int)floor;
            // If the previous target already reaches 107, no new target is needed and the method
            // returns false.
            covered = coveredTarget <= previousTarget;
            // A previous target still ahead of confirmed time is only extended by one tick, capped
            // at the window end. With previous 104 and window end 107 the target becomes 105; once
            // the previous target is reached, the target is the plain floor.
            if (!covered && previousTarget > confirmedTick)
                target = Math.Min((int)coveredTarget, previousTarget + 1);
            return !covered;
        }

        public bool TryInputTarget(double now, int previousTarget, out int target, out bool covered)
        {
            target = 0;
            covered = false;
            // Only a guest with a ready network and fresh timing can target input.
            if (Loop.OwnsSimulation || !_network.Ready || !_network.Timing.Fresh(now)) return false;
            // On first use the playback clock is seeded from the current world tick.
            if (_playback.LatestTick < 0) _playback.Observe(Loop.World.Tick, now, reset: true);
            // A frame gap of more than half a second pauses the playback clocks.
            if (_lastNow >= 0 && now - _lastNow > 0.5)
            {
                _playback.Pause(now);
                _warnings.Pause(now);
            }

            var estimatedTick = _network.Timing.HostTick(now);
            // The frame length is measured from the last Advance, because only Advance updates
            // _lastNow.
            var frameSeconds = _lastNow < 0 ? 0 : now - _lastNow;
            // Stored so callers know how many ticks each scheduled input must stay alive.
            InputCoverage = InputCoverageTicks(frameSeconds);
            return TryInputTarget(Loop.World.Tick, estimatedTick, _network.Timing.InputLeadTicks(now, frameSeconds),
                previousTarget, out target, out covered, InputCoverage);
        }

        public static bool TryInputTarget(int confirmedTick, int previousTarget, out int target)
        {
            target = 0;
            if (confirmedTick < 0 || previousTarget < 0) return false;
            // At least six ticks ahead of confirmed time and after the previous target. With
            // confirmed 100: previous 103 gives 106, previous 110 gives 111, and previous 112
            // gives 113, which exceeds 112 and fails.
            var floor = Math.Max((long)confirmedTick + 6,
                (long)previousTarget + 1);
            if (floor > int.MaxValue || floor > (long)confirmedTick + 12)
                return false;
            target = (int)floor;
            return true;
        }
        public GameLoop Loop { get; }
        public AuthorityGamePrediction LocalPrediction { get; }
        public void ResetLocalPrediction()
        {
            // Null-conditional because a host has neither prediction nor interpolation.
            LocalPrediction?.Reset();
            _poses?.ClearLocalPrediction();
        }

        private bool RefreshLocalPrediction(double now, double frameSeconds)
        {
            if (LocalPrediction is null) return false;
            // Prediction is dropped whenever the channel is not ready, the world needs rebinding,
            // or timing is stale.
            if (!_network.Ready || RequiresGuestRebind || !_network.Timing.Fresh(now))
            {
                ResetLocalPrediction();
                return false;
            }

            var receipt = _network.LastInputReceipt;
            var client = _network.Client;
            // Re-confirms against the latest input receipt only when that receipt carries a
            // different state sequence or prediction went inactive.
            if (LocalPrediction.ConfirmedSequence != receipt.StateSequence || !LocalPrediction.Active)
            {
                LocalPrediction.Confirm(Loop.World, receipt, client.RoomGeneration,
                    client.RecoveryGeneration, now, client.ResetPresentation, frameSeconds);
            }
            return LocalPrediction.Active;
        }

        public bool PredictLocalInput(AuthorityInput input, double now)
        {
            // The host never predicts; it runs the real simulation.
            if (_disposed || Loop.OwnsSimulation
                || !RefreshLocalPrediction(now, _lastNow < 0 ? 0 : now - _lastNow)) return false;
            return LocalPrediction.Predict(input, now);
        }

        // The locally predicted position of the given actor, for input planning
        // only; gameplay resolution remains authoritative.
        public bool TryInputPlanningPosition(int actor, double now, out Vec2 position)
        {
            position = Vec2.Zero;
            // Actor ids must lie in 1..4, and now may not precede the last Advance. Only the actor
            // being predicted gets a position.
            if (_disposed || Loop.OwnsSimulation || actor is < 1 or > 4
                || !double.IsFinite(now) || now < 0 || now < _lastNow
                || !RefreshLocalPrediction(now, _lastNow < 0 ? 0 : now - _lastNow)
                || LocalPrediction.ActorId != actor) return false;
            position = LocalPrediction.Position;
            return true;
        }

        // True on a guest whose loop still presents a world other than the
        // connection's current passive world.
        public bool RequiresGuestRebind => !Loop.OwnsSimulation && !ReferenceEquals(Loop.World, _network.World);

        // Why the most recent snapshot capture failed; `None` after a successful one.
        public AuthorityGameFailure LastPresentationFailure { get; private set; }

        private IReadOnlyList<PlayerCommand> ReadHostCommands()
        {
            // Order matters: arrivals get actors first, then the host seat's input for the next
            // tick is submitted, and only then are commands prepared.
            AdmitHubGuests();
            if (ReadLocalInput != null
                && _network.HostSession.Seats.TryGetSeat(1, out var hostSeat))
                _network.SubmitLocalInput(ReadLocalInput(hostSeat.ActorId, Loop.World.Tick + 1));
            return _network.HostSession.PrepareCommands();
        }

        // Seats that should take part but have no actor yet get their player on
        // this host tick; seats that should not take part lose their body.
        private void AdmitHubGuests()
        {
            // Only the hub or a run still in progress admits arrivals.
            if (Loop.World.Hub is null && (Loop.World.Run is null || Loop.World.Run.Over)) return;
            var session = _network.HostSession;
            int missing = 0;
            _actors.Clear();
            bool hub = Loop.World.Hub != null;
            // The first pass lists every seat that already has an actor and counts wanted seats
            // that still lack one. In the hub a seat is wanted if it can participate; in a run, a
            // bot or a bound, unsuspended seat is wanted.
            for (int seat = 1; seat <= 4; seat++)
            {
                if (!session.Seats.TryGetSeat(seat, out var info)) continue;
                bool wanted = hub ? _network.CanParticipateInHub(seat)
                    : info.Kind == AuthoritySeatKind.Bot
                      || (info.Bound && !info.Suspended);
                // Seat 1 is never restored or removed here. A guest seat that is wanted gets its
                // body back; one that is unwanted and still in the world has its classes
                // remembered and its player removed.
                if (seat != 1 && info.ActorId > 0)
                {
                    if (wanted)
                    {
                        session.RestoreGuestBody(seat);
                    }
                    else if (Loop.World.FindPlayer(info.ActorId) != null)
                    {
                        session.RememberSeatClasses();
                        RunEdits.Remove(Loop.World, info.ActorId);
                        session.NotifyContextChanged();
                    }
                }
                // A seat whose player was just removed still keeps its actor binding in the list.
                if (info.ActorId > 0)
                {
                    _actors.Add(new AuthoritySeatActor(seat, info.OccupantGeneration, info.ActorId));
                    continue;
                }
                if (wanted) missing++;
            }
            // Nothing is added if no seat is missing, if the world would exceed four players, or
            // if ids would pass 4; with _nextActor 3, two arrivals end at id 4, but three would
            // end at 5.
            if (missing == 0 || Loop.World.Players.Count + missing > 4
                || (long)_nextActor + missing - 1 > 4) return;

            // The second pass covers only seats 2..4. In a run it admits only bound, unsuspended
            // seats.
            for (int seat = 2;
                 seat <= 4; seat++)
            {
                if (!session.Seats.TryGetSeat(seat, out var info)) continue;
                if (!(hub ? _network.CanParticipateInHub(seat)
                    : info.Bound && !info.Suspended) || info.ActorId != 0) continue;
                int secondClass = session.SeatClass(seat);
                // Hub arrivals stand at HubSpawn shifted by seat - 1 along x, so seat 3 is at +2.
                // Run arrivals use the seat's class, or Pyromancer when the seat class is
                // negative.
                PlayerState state = hub
                    ? Loop.World.AddHubPlayer(_nextActor,
                        HubSpawn + new Vec2(seat - 1, 0))
                    : RunEdits.Arrive(Loop.Sim, _nextActor, secondClass >= 0 ? (ClassId)secondClass : ClassId.Pyromancer);

                // In the hub the seat's chosen class also sets the basic slot.
                if (hub && secondClass >= 0)
                {
                    state.HubClass = secondClass;
                    state.Slots[0] = ClassCatalog.Get((ClassId)secondClass).Basic;
                }

                if (!hub)
                {
                    RunRecorder.For(Loop.World)?.Seat(new RunRecordingSeat(seat, state.Id,
                        RunSeatKind.Human, ""));
                }
                // Ids advance once per arrival, so arrivals get consecutive ids.
                _nextActor++;
                _actors.Add(new AuthoritySeatActor(seat, info.OccupantGeneration, state.Id));
            }

            // The complete actor list, both old and new bindings, is committed in one call.
            if (!session.Seats.SetPhaseActors(session.PhaseEpoch, _actors))
                throw new InvalidOperationException("Hub arrival changed an existing actor binding.");
            session.NotifyContextChanged();
        }

        public int Advance(float deltaTime, double now)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AuthorityGameLoop));
            // A host whose session has moved to another epoch or world refuses to step.
            if (Loop.OwnsSimulation &&
                (_network.HostSession.PhaseEpoch != _epoch
                || !ReferenceEquals(Loop.World, _network.HostSession.World)))
                throw new InvalidOperationException("This host scene binding was replaced by a newer phase.");
            // Rejects a negative or non-finite delta, and a now that is negative, non-finite or
            // earlier than the last call.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0
                || double.IsNaN(now) || double.IsInfinity(now) || now < 0 || now < _lastNow)
                throw new ArgumentOutOfRangeException(nameof(now));
            _lastNow = now;
            if (Loop.OwnsSimulation)
            {
                // The host advances the simulation and hands each frame's
                // presentation batch to the network before clearing it.
                if (_network.HostSuspended)
                {
                    // A suspended host starts a suppressed presentation frame and runs no ticks.
                    Loop.BeginPresentationFrame(suppressPresentation: true);
                    return 0;
                }

                var ticks = Loop.Advance(deltaTime, _commands);
                var presentation = _network.HostSession.Presentation;
                // A new room generation on the host resets the presentation baseline.
                if (_hostPresentationRoom != presentation.CurrentRoomGeneration)
                {
                    _hostPresentationRoom = presentation.CurrentRoomGeneration;
                    Loop.ResetPresentationBaseline();
                }
                if (ticks > 0 && presentation.Enabled)
                {
                    // Counts are cumulative within one batch revision.
                    var batch = presentation.Batch;
                    // A new revision starts the counts from zero, so the counts passed in are
                    // always relative to the current batch.
                    if (_presentationRevision != batch.Revision)
                    {
                        _presentationEvents = _presentationEnded = 0;
                        _presentationBursts = _presentationStrikes = 0;
                    }
                    Loop.AppendAuthorityPresentation(batch, _epoch, presentation.CurrentRoomGeneration,
                        _presentationEvents, _presentationEnded,
                        _presentationBursts, _presentationStrikes);
                    _presentationRevision = batch.Revision;
                    _presentationEvents = batch.EventCount;
                    _presentationEnded = batch.EndedCount;
                    _presentationBursts = batch.BurstCount;
                    _presentationStrikes = batch.StrikeCount;
                    // The network keeps the batch before it is cleared for the next frame.
                    _network.RetainPresentation(batch);
                    presentation.ClearBatch();
                }
                // Only the host reports ticks; the guest path always returns 0.
                return ticks;
            }
            if (RequiresGuestRebind)
                throw new InvalidOperationException(
                    "Rebind the scene views to this connection's passive world before advancing presentation.");

            Loop.BeginPresentationFrame(suppressPresentation: !_network.Ready);
            if (!_network.Ready)
            {
                // No live channel means no playback clock either.
                _playback.Pause(now);
                _warnings.Pause(now);
            }
            // The guest passes this frame's deltaTime as the frame length.
            RefreshLocalPrediction(now, deltaTime);
            var client = _network.Client;
            // A snapshot is captured only for a positive sequence that differs from the last one
            // captured.
            if (client != null && client.Sequence > 0
                && client.Sequence != _capturedSequence)
            {
                var phaseReset = client.Epoch != _capturedPhase
                    || client.RoomGeneration != _capturedRoom
                    || client.RecoveryGeneration != _capturedRecovery;
                // Decided before capture, while the poses still hold the previous latest tick.
                var newerState = phaseReset || Loop.World.Tick > _poses.LatestTick;
                if (!_poses.TryCapture(Loop.World, client.Epoch, client.Sequence, out var captureFailure,
                        resetHistory: phaseReset, effectEnds: client.EffectEnds))
                {
                    // On failure _capturedSequence stays unchanged, so the same snapshot is tried
                    // again next frame, and no batches are taken this frame.
                    LastPresentationFailure = captureFailure;
                    return 0;
                }
                LastPresentationFailure = AuthorityGameFailure.None;
                if (phaseReset)
                {
                    // A phase reset bumps the baseline generation and restarts the cue clock.
                    Loop.ConfirmedBaselineGeneration++;
                    Loop.ResetPresentationBaseline();
                    _cueThroughTick = -1;
                }
                // Both clocks restart on a phase reset.
                _playback.Observe(Loop.World.Tick, now, phaseReset);
                _warnings.Observe(Loop.World.Tick, now, phaseReset);
                _capturedPhase = client.Epoch;
                _capturedRoom = client.RoomGeneration;
                _capturedRecovery = client.RecoveryGeneration;
                _capturedSequence = client.Sequence;
                Loop.ConfirmedStateSequence = client.Sequence;
                Loop.ConfirmedRoomGeneration = client.RoomGeneration;
                Loop.ConfirmedEffectEnds = client.EffectEnds;
                Loop.ConfirmedRoomOutcomes = client.RoomOutcomes;
                // The receipt time follows every newer state.
                if (newerState) _receivedAt = now;
            }
            // A presentation reset received on the channel is applied after the
            // snapshot of this frame has been captured.
            if (_observedPresentationResets != _network.PresentationResetsReceived)
            {
                _observedPresentationResets = _network.PresentationResetsReceived;
                Loop.ResetPresentationBaseline();
                _cueThroughTick = -1;
            }

            double renderTick = 0;
            // The render tick stays 0 until interpolation holds at least one captured tick.
            if (_poses.LatestTick >= 0)
            {
                renderTick = _playback.RenderTick(now);
                _poses.SetRenderTick(renderTick);
            }
            if (LocalPrediction.Active)
                _poses.SetLocalPrediction(LocalPrediction.ActorId, LocalPrediction.Sample(now), LocalPrediction.Facing);
            else
                _poses.ClearLocalPrediction();

            // Take queued batches in order while they are due, keeping the reset
            // marker of the first one taken.
            _duePresentation?.Clear();
            int dueResetId = -1, dueResetTick = 0;
            int dueCount = 0;
            // At most 16 batches are taken per frame, strictly in queue order.
            for (var batches = 0; batches < 16
                && _network.TryPeekPresentation(out var batch, out var batchResetTick, out var batchResetId); batches++)
            {
                // With render tick 103.4 and cue tick 100, a batch ending at 105 is held and one
                // ending at 103 is due.
                if (Held(batch.LastTick, renderTick, _cueThroughTick))
                {
                    // A held batch is taken early only when it carries a death
                    // after its reset marker; otherwise the ordered backlog waits.
                    var hasNewDeath = false;
                    for (var i = 0; i < batch.EventCount; i++)
                    {
                        var indexed = batch.Event(i);
                        // A death is new if it falls on a later tick than the reset marker, or on
                        // the same tick with a higher ordinal.
                        if (indexed.Value.Type == SimEventType.EnemyDied
                            && (indexed.Tick > batchResetTick || (indexed.Tick == batchResetTick && indexed.Ordinal > batchResetId)))
                        {
                            hasNewDeath = true;
                            break;
                        }
                    }
                    if (!hasNewDeath) break;
                }
                // Allocated lazily with the limits of the first batch taken.
                _duePresentation ??= new AuthorityPresentationBatch(batch.Limits);
                // A batch that does not fit stays queued, because it is not accepted.
                if (!_duePresentation.TryAppend(batch)) break;
                _cueThroughTick = CueThroughAfter(_cueThroughTick, batch.LastTick);
                // Only the first batch taken supplies the reset marker.
                if (dueCount++ == 0)
                {
                    dueResetId = batchResetId;
                    dueResetTick = batchResetTick;
                }
                // A peeked batch is accepted only after it has been appended.
                _network.AcceptPresentation();
            }
            if (_poses.LatestTick >= 0)
                Loop.SetGuestPresentationClocks(renderTick, _warnings.RenderTick(now), _cueThroughTick);
            // Guest batches are appended with zero starting counts and the first batch's reset
            // marker.
            if (dueCount > 0 && !Loop.AppendAuthorityPresentation(_duePresentation,
                    client.Epoch, client.RoomGeneration, 0, 0, 0, 0,
                    false, dueResetTick, dueResetId))
                throw new InvalidOperationException("Owned due presentation no longer matches the passive world.");
            return 0;
        }

        // A batch is held while its last tick lies beyond both the render clock
        // and the cue clock.
        public static bool Held(int lastTick, double renderTick, int cueThroughTick)
            => lastTick > Math.Max(renderTick, cueThroughTick);

        /// <summary>
        /// The cue clock never moves backward.
        /// </summary>
        public static int CueThroughAfter(int cueThroughTick, int lastTick)
            => Math.Max(cueThroughTick, lastTick);

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            ResetLocalPrediction();
            if (Loop.OwnsSimulation)
                Loop.AfterStep -= _network.HostSession.ObserveStep;
        }
    }

    // A tap can sit inside one variable frame; the authority needs its rising
    // edge even when that frame rounds to no simulation tick.
    public sealed class AuthorityInputEdges
    {
        /// <summary>
        /// Starts at -1 so the first non-neutral Note always latches its presses.
        /// </summary>
        private int _frame = -1;
        private Buttons _held, _pending;
        public void Note(int frame, Buttons pressed, bool neutral = false, bool blockCombat = false)
        {
            // A neutral frame drops every pending and held button.
            if (neutral) { Clear(); _frame = frame; return; }
            var mask = blockCombat
                ? Buttons.Ultimate
                : Buttons.Ultimate | Buttons.Dash;
            // Pending bits that are now blocked are dropped even on a repeated frame.
            _pending &= mask;
            // Only the first Note of a frame adds presses; later calls for the same frame add
            // nothing.
            if (frame == _frame) return;
            _frame = frame;
            _pending |= pressed & mask;
        }
        public Buttons Take(Buttons held, bool blockCombat = false)
        {
            var mask = blockCombat
                ? Buttons.Ultimate
                : Buttons.Ultimate | Buttons.Dash;
            // The edge is the pending presses plus buttons held now but not at the last Take;
            // holding Dash after an empty Take yields Dash.
            var edge = (_pending | (held & ~_held)) & mask;
            _held = held;
            _pending = Buttons.None;
            return edge;
        }
        public void Clear() => _pending = _held = Buttons.None;
    }

    // The host vouches only for the slot's room and issue time. The receiver
    // still checks that the bound cast is ready at the exact tick.
    public sealed class AuthorityCastPresses
    {
        /// <summary>
        /// At most eight presses wait for acknowledgement.
        /// </summary>
        private const int Capacity = 8;
        private readonly Queue<AuthorityCastPress> _pending = new(Capacity);
        private Buttons _previous;
        private int _sequence;

        public PlayerCommand Sample(PlayerCommand command, Buttons presses, int tick,
            int room, int acknowledged, out AuthorityCastPress retry)
        {
            // Sequence numbers never fall below what the receiver has acknowledged.
            _sequence = Math.Max(_sequence, acknowledged);
            // Acknowledged, expired or other-room presses are dropped only from the front; removal
            // stops at the first live press.
            while (_pending.Count > 0
                   && (_pending.Peek().Sequence <= acknowledged
                       || _pending.Peek().Expires < tick || _pending.Peek().Room != room))
                _pending.Dequeue();
            var held = command.Held;
            // New edges of held buttons join the given presses, masked to the four cast buttons.
            presses = (presses | (held & ~_previous)) & (Buttons.Primary | Buttons.Secondary | Buttons.SlotQ | Buttons.SlotE);
            _previous = held;
            // A press expires six ticks after it is issued and carries no movement; its buttons
            // are stored as held.
            if (presses != Buttons.None && _pending.Count < Capacity && _sequence < int.MaxValue)
                _pending.Enqueue(new AuthorityCastPress(++_sequence, tick + 6, room,
                    new PlayerCommand(command.PlayerId, Vec2.Zero, command.AimPoint, presses, null, command.Recasts)));
            // The oldest pending press is the one offered for retry, or default when the queue is
            // empty.
            retry = _pending.Count == 0 ? default : _pending.Peek();
            foreach (var press in _pending)
                if (press.Sequence != retry.Sequence) held &= ~press.Command.Held;
            return new PlayerCommand(command.PlayerId, command.Move, command.AimPoint, held, command.Actions, command.Recasts);
        }
        public void Clear()
        {
            _pending.Clear();
            // Also forgets the previous held buttons, so a button still down counts as a new edge.
            _previous = Buttons.None;
        }
    }
}
