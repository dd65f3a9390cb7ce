using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net;

/// <summary>
/// A replicated cache of recent authority frames. The host remains authoritative;
/// this only receives snapshots, remembers unacknowledged local inputs, and
/// replays those inputs on top of the latest snapshot.
/// </summary>
public sealed class AuthorityClient
{
    /// <summary>
    /// Number of authority frames kept in the `_frames` ring. `Bracket` can only interpolate back
    /// as far as these eight slots reach within one epoch.
    /// </summary>
    private const int History = 8;
    /// <summary>
    /// Limit on unacknowledged inputs. `Predict` starts recovery when the buffer is full or when an
    /// input's tick is more than this many ticks past `Current.Tick`.
    /// </summary>
    private const int MaxPending = 128;
    /// <summary>
    /// Converts wall-clock seconds into sim ticks for the clock, playback, jitter and dash
    /// forecast.
    /// </summary>
    private const double TicksPerSecond = 30;
    /// <summary>
    /// The correction offset fades to zero over this many seconds. For example, 0.06 s after a
    /// snapshot the weight is 0.5.
    /// </summary>
    private const double SmoothingSeconds = 0.12;
    /// <summary>
    /// Ring of frame objects indexed by `_head`, which is the newest accepted frame. The slots are
    /// allocated once in the constructor and then only swapped with `_scratch`.
    /// </summary>
    private readonly AuthorityFrame[] _frames = new AuthorityFrame[History];
    /// <summary>
    /// Decode target for incoming snapshots. On acceptance it is swapped into the ring and the
    /// displaced frame becomes the next scratch, so no frame is allocated per packet. A rejected
    /// decode is simply overwritten next time.
    /// </summary>
    private AuthorityFrame _scratch = new AuthorityFrame();
    private readonly AuthorityReplication _baselines = new AuthorityReplication();
    /// <summary>
    /// Unacknowledged local inputs in strictly increasing tick order, because `Predict` rejects any
    /// input whose tick is not after the last pending one.
    /// </summary>
    private readonly AuthorityInput[] _pending = new AuthorityInput[MaxPending];
    /// <summary>
    /// Circular presentation queue read from `_eventHead` with `_eventCount` live entries. It is
    /// emptied rather than overwritten when full.
    /// </summary>
    private readonly AuthorityEvent[] _events = new AuthorityEvent[512];
    private readonly AuthorityWarnings _warnings = new AuthorityWarnings(sender: false);
    // Collision geometry used by local prediction.
    private readonly Collision.Body[] _clearanceBodies = new Collision.Body[512];
    /// <summary>
    /// Indices into `Current.Entities`, insertion-sorted by `GeometryOrder` in
    /// `BuildCollisionGeometry`.
    /// </summary>
    private readonly int[] _clearanceOrder = new int[512];
    /// <summary>
    /// Rebuilt from each accepted frame. Both lists are passed to every `RoomShape` this class
    /// creates.
    /// </summary>
    private readonly List<Box> _clearanceWalls = new List<Box>(512);
    private readonly List<Box> _clearanceOpenings = new List<Box>(512);
    private RoomShape _clearanceRoom;
    /// <summary>
    /// Number of valid leading entries in `_clearanceBodies`. Later entries are leftovers from
    /// earlier frames.
    /// </summary>
    private int _solidCount;
    private int _eventHead, _eventCount;
    private readonly int _playerId;
    private int _head, _framesUsed, _pendingCount;
    /// <summary>
    /// Wall time of the last accepted snapshot. `Stale` compares against it, and `Predict(input)`
    /// uses it as `now`.
    /// </summary>
    private double _receivedAt;
    public AuthorityTiming Timing { get; } = new AuthorityTiming();
    public AuthorityPredictionDiagnostics Diagnostics { get; } = new AuthorityPredictionDiagnostics();
    public AuthorityFrame Current => _frames[_head];
    /// <summary>
    /// Starts true, so the first snapshot accepted must carry `RecoveryToken` 1.
    /// </summary>
    public bool Recovering { get; private set; } = true;
    public int RecoveryToken { get; private set; } = 1;
    public long WarningOverflow => _warnings.Overflow;
    public long AcceptedWarnings { get; private set; }
    /// <summary>
    /// Warnings are sampled on the smoothed clock and are unavailable while recovering or more than
    /// half a second after the last snapshot.
    /// </summary>
    public bool SampleWarning(int slot, double now, out AuthorityEntity entity)
    {
        entity = default;
        return !Stale(now) && _warnings.Sample(slot, Clock(now), out entity);
    }

    public Vec2 PredictedPosition => _predicted.Position;
    public int EventAck { get; private set; }
    public long DeliveredEvents { get; private set; }
    public long DroppedPresentationEvents { get; private set; }
    public int QueuedEvents => _eventCount;
    public long Corrections { get; private set; }
    public float MaxCorrection { get; private set; }
    public int PendingInputs => _pendingCount;
    // Seven-tick cap: three ticks when steady, widening by two ticks per tick of jitter.
    public double InterpolationDelayTicks => Math.Min(7, 3 + 2 * _jitterTicks);
    public double PlaybackTick { get { return _renderTick; } }
    public event Action<AuthorityEvent> Event;
    /// <summary>
    /// Fills every ring slot with a frame up front so that `Current` and the swap in `Receive`
    /// never see null.
    /// </summary>
    public AuthorityClient(int playerId)
    {
        _playerId = playerId;
        _clearanceRoom = new RoomShape(_clearanceWalls, null, _clearanceOpenings);
        for (int i = 0; i < History; i++) _frames[i] = new AuthorityFrame();
    }

    // Discard local state until a snapshot carrying the new recovery token arrives.
    public void BeginRecovery()
    {
        Recovering = true;
        RecoveryToken++;
        _pendingCount = _framesUsed = _eventHead = _eventCount = 0;
        ClearDashForecast();
        Timing.Reset();
        Diagnostics.ClearHistory();
        _warnings.Clear();
    }

    /// <summary>
    /// True while recovering or when no snapshot has been accepted for more than 0.5 s.
    /// </summary>
    public bool Stale(double now) { return Recovering || now - _receivedAt > 0.5d; }

    // Advance through jitter instead of jumping directly to each newly-arrived
    // host tick. This keeps short receive gaps from appearing as stutters.
    private double Clock(double now)
    {
        // Elapsed ticks since the last anchor, with elapsed time clamped to 0–2 s. When the clock
        // runs ahead of its target, it gives back up to half of that advance. For example, with
        // tick 100, target 98 and 0.1 s elapsed: raw is 3, advanced is 103, behind is 2, and the
        // result is 103 − 1.5 = 101.5.
        double raw = Math.Min(2, Math.Max(0, now - _clockAt)) * TicksPerSecond;
        double advanced = _clockTick + raw;
        double behind = Math.Max(0, _clockTick - _clockTarget);
        return advanced - Math.Min(behind, raw / 2);
    }
    /// <summary>
    /// Truncates the smoothed clock to a whole tick.
    /// </summary>
    public int EstimatedTick(double now) { return (int)Clock(now); }
    /// <summary>
    /// Falls back to a six-tick lead when the timing data is not fresh.
    /// </summary>
    public int InputLeadTicks(double now) { return Timing.Fresh(now) ? Timing.LeadTicks : 6; }
    // The caller adds one tick for every earlier input in its batch.
    public int TargetTick(double now, int batchOffset)
    {
        // The small epsilon keeps a clock value such as 99.9999999 from truncating to 99 instead
        // of 100.
        return (int)(Clock(now) + 1e-6) + InputLeadTicks(now) + batchOffset;
    }

    /// <summary>
    /// Delivers queued events once playback reaches their tick. Handlers run synchronously inside
    /// this call.
    /// </summary>
    public void PumpPresentation(double now)
    {
        if (Recovering) return;
        AdvancePlayback(now);
        // Stops at the first event not yet due, so delivery keeps queue order even if a later
        // entry has an earlier tick.
        while (_eventCount > 0 && _events[_eventHead].Tick <= _renderTick)
        {
            AuthorityEvent item = _events[_eventHead];
            _eventHead = (_eventHead + 1) % _events.Length;
            _eventCount--;
            DeliveredEvents++;
            Event?.Invoke(item);
        }
    }

    public bool ReceiveTiming(byte[] bytes, int length, double now)
    {
        // Sampled before re-anchoring so the clock never moves backwards. The new tick is the
        // larger of this value and the target.
        double raw = Clock(now);
        if (Recovering || !Timing.Receive(bytes, length, Current.Epoch, now))
            return false;
        // Target is the host tick estimate, but never below the newest snapshot's tick.
        _clockTarget = Math.Max(Current.Tick, Timing.HostTick(now));
        _clockTick = Math.Max(raw, _clockTarget);
        _clockAt = now;
        return true;
    }

    /// <summary>
    /// Moves the render tick by elapsed wall time at 1.1× speed when it lags the delayed clock by
    /// more than a tick, and at 0.9× when it leads by more than a tick. For example, 0.1 s elapsed
    /// with an error of 2 advances 3.3 ticks. The result never passes `Current.Tick + 3`.
    /// </summary>
    private void AdvancePlayback(double now)
    {
        if (_framesUsed == 0) return;
        double elapsed = Math.Max(0, now - _renderAt);
        // Keeps `_renderAt` monotonic, so a `now` earlier than the last call yields zero elapsed
        // time instead of rewinding.
        _renderAt = Math.Max(now, _renderAt);
        double target = Clock(now) - InterpolationDelayTicks;
        double error = target - (_renderTick + elapsed * TicksPerSecond);
        double rate = error > 1 ? 1.1d : error < -1 ? 0.9d : 1;
        _renderTick = Math.Min(Current.Tick + 3, _renderTick + elapsed * TicksPerSecond * rate);
    }
    private double _clockTick, _clockTarget, _clockAt;
    private double _renderTick, _renderAt, _jitterTicks;
    /// <summary>
    /// Offset between what was on screen and the rebuilt prediction, in entity position units. It
    /// fades by `CorrectionWeight` from `_correctionAt`.
    /// </summary>
    private double _correctionAt; private int _correctionX, _correctionY;
    private AuthorityEntity _predicted;
    private int _predictedPress;
    private int _predictedTick;
    private AuthorityInput _dashForecast; private int _dashForecastTick;
    private int _forecastSeen;
    /// <summary>
    /// One bit per predicted tick, newest in bit 0. A set bit marks a tick driven by a real command
    /// rather than an idle filler.
    /// </summary>
    private ulong _expectedInputMask;
    // Linear wall-clock fade of the presented correction offset.
    private double CorrectionWeight(double now) { return Math.Max(0, 1 - Math.Max(0, now - _correctionAt) / SmoothingSeconds); }

    /// <summary>
    /// Handles both warning packets and authority frames. Frames are validated, their events
    /// queued, the frame is pushed into the ring, collision geometry is rebuilt, and pending inputs
    /// are replayed from the snapshot tick.
    /// </summary>
    public bool Receive(byte[] bytes, int length, double now)
    {
        if (AuthorityWarnings.IsPacket(bytes, length))
        {
            // Warning packets are ignored during recovery. When accepted, they only pull the clock
            // and target forward to the warning's tick.
            if (Recovering || !_warnings.Receive(bytes, length, Current.Epoch,
                    RecoveryToken, Current.Tick, out int tick))
                return false;
            AcceptedWarnings++;
            _clockTick = Math.Max(Clock(now), tick);
            _clockTarget = Math.Max(_clockTarget, tick);
            _clockAt = now;
            return true;
        }
        // A failed decode leaves the ring untouched. `_scratch` may hold partial data, but it is
        // overwritten on the next call.
        if (!_baselines.Decode(bytes, length, _scratch)) return false;
        // During recovery, only frames echoing the current token are accepted.
        if (Recovering && _scratch.RecoveryToken != RecoveryToken) return false;
        // Rejects older epochs and same-epoch frames whose tick is not newer than `Current`. The
        // `_framesUsed` check lets the first frame through even if its tick is not newer than
        // whatever the unused `Current` slot holds.
        if (_scratch.Epoch < Current.Epoch ||
            (_scratch.Epoch == Current.Epoch && _scratch.Tick <= Current.Tick && _framesUsed > 0))
            return false;

        // A `Reset` flag restarts the timeline within the same epoch. `epochChanged` excludes that
        // case, so warnings and the clock anchoring below treat it differently.
        bool replaceEpoch = Recovering || _scratch.Reset ||
                            _scratch.Epoch != Current.Epoch;
        bool epochChanged = Recovering || _scratch.Epoch != Current.Epoch;
        if (epochChanged) _warnings.Clear();
        // Baselines are dropped only when the epoch number itself differs, not on recovery within
        // the same epoch.
        if (_scratch.Epoch != Current.Epoch) _baselines.Clear();
        _baselines.Store(_scratch);
        if (replaceEpoch) Diagnostics.ClearHistory(); else Diagnostics.Observe(_scratch, _playerId);

        double raw = Clock(now);
        AdvancePlayback(now);
        // Capture the presented local view before the prediction is rebuilt.
        double weight = CorrectionWeight(now);
        int visualX = _predicted.X + (int)(_correctionX * weight);
        int visualY = _predicted.Y + (int)(_correctionY * weight);

        if (replaceEpoch)
        {
            // A new epoch or a reset starts a new timeline; re-anchor the clocks to it.
            Timing.Reset();
            // On a new epoch, the clock snaps exactly to the snapshot tick. On a same-epoch reset,
            // it keeps the current clock if that is already ahead.
            _clockTick = _clockTarget = epochChanged ? _scratch.Tick : Math.Max(raw, _scratch.Tick);
            _clockAt = now;
            // Playback restarts three ticks behind the snapshot, and any correction offset is
            // discarded.
            _renderAt = now; _renderTick = _scratch.Tick - 3; _jitterTicks = 0; _correctionX = _correctionY = 0;
        }
        else
        {
            // Mismatch between wall time since the last snapshot and the tick gap. For example,
            // 0.1 s is 3 ticks, so a tick advance of 5 gives 2.
            double behind = Math.Abs((now - _receivedAt) * TicksPerSecond - (_scratch.Tick - Current.Tick));
            // Jitter rises by half the gap when the gap is larger and decays by only 2% per
            // snapshot otherwise, so spikes widen the delay quickly and it narrows slowly.
            _jitterTicks += (behind - _jitterTicks) * (behind > _jitterTicks ? 0.5 : 0.02);
            _jitterTicks = Math.Min(2, _jitterTicks);
            _clockTarget = Math.Max(_scratch.Tick,
                                    Timing.Fresh(now) ? Timing.HostTick(now) : 0);
            _clockTick = Math.Max(raw, _clockTarget); _clockAt = now;
        }
        if (replaceEpoch)
        {
            // A new timeline discards pending inputs, frame history and queued events. `EventAck`
            // is set so the next expected sequence is the frame's `EventFloor`.
            _pendingCount = _framesUsed = _eventHead = _eventCount = 0;
            ClearDashForecast();
            EventAck = _scratch.EventFloor - 1;
        }

        _warnings.Observe(_scratch);
        // When the host's floor passes what has been acknowledged, the missing events cannot
        // arrive any more. The queue is counted as dropped and the acknowledgement jumps forward.
        if (EventAck < _scratch.EventFloor - 1)
        {
            EventAck = _scratch.EventFloor - 1;
            DroppedPresentationEvents += _eventCount;
            _eventCount = _eventHead = 0;
        }
        // Events are accepted strictly in sequence. A gap stops the loop, so later events wait for
        // a snapshot that fills it. On a new timeline, events are acknowledged but never queued.
        for (int i = 0; i < _scratch.EventCount; i++)
        {
            AuthorityEvent item = _scratch.Events[i];
            if (item.Sequence <= EventAck) continue;
            if (item.Sequence != EventAck + 1) break;
            EventAck = item.Sequence;
            if (replaceEpoch) continue;
            // A full queue is emptied wholesale and counted as dropped before the new item is
            // added.
            if (_eventCount == _events.Length)
            {
                // A local UI queue is bounded even when nobody removes items.
                DroppedPresentationEvents += _eventCount;
                _eventCount = _eventHead = 0;
            }
            _events[(_eventHead + _eventCount++) % _events.Length] = item;
        }
        // Only true for the first frame after recovery. That frame replaced the timeline, so
        // nothing was queued, and the acknowledgement skips to the newest event.
        if (Recovering)
            // A recovered client skips events that happened before it resynchronised.
            EventAck = _scratch.LatestEvent;

        // Advances `_head` and swaps the accepted frame in. The evicted frame object becomes the
        // next `_scratch`.
        _head = (_head + 1) % History;
        AuthorityFrame old = _frames[_head];
        _frames[_head] = _scratch;
        _scratch = old;
        _framesUsed = Math.Min(History, _framesUsed + 1);
        _receivedAt = now;
        Recovering = false;
        // Geometry comes from the new `Current` and must exist before inputs are replayed through
        // `Move`.
        BuildCollisionGeometry();

        // Prediction before replay, used only for the correction statistics.
        Vec2 previousPrediction = PredictedPosition;
        // Reconcile by replaying the unacknowledged inputs from the snapshot tick.
        _predictedTick = Current.Tick;
        _expectedInputMask = 0;
        if (Current.Find(_playerId, out _predicted))
        {
            // The dash forecast is dropped once authority reaches its tick, acknowledges its
            // press, or the player no longer has `ImmediateDash`.
            if (Current.Tick >= _dashForecastTick ||
                Current.PressAck >= _dashForecast.PressSequence ||
                !_predicted.ImmediateDash)
                _dashForecast = default;
            _predictedPress = Current.PressAck;
            int keep = 0;
            for (int i = 0; i < _pendingCount; i++)
            {
                AuthorityInput input = _pending[i];
                // Inputs already acknowledged, or at or before the snapshot tick, are discarded.
                // The rest are compacted in order and replayed from the authority entity.
                if (input.Sequence <= Current.Ack || input.Tick <= Current.Tick) continue;
                _pending[keep++] = input; AdvancePrediction(input);
            }
            _pendingCount = keep;

            if (!replaceEpoch)
            {
                float correction = (float)Vec2.Distance(previousPrediction, PredictedPosition);
                if (correction > 0.02f) Corrections++;
                MaxCorrection = Math.Max(MaxCorrection, correction);
                // Differences are computed in 64-bit arithmetic. The offset is dropped rather than
                // faded for a dead player or when its squared length exceeds the fixed threshold.
                double cx = (long)visualX - _predicted.X, cy = (long)visualY - _predicted.Y;
                bool stale = _predicted.Health <= 0 || cx * cx + cy * cy > 2415919104d;
                _correctionX = stale ? 0 : (int)cx; _correctionY = stale ? 0 : (int)cy; _correctionAt = now;
            }
        }
        else
        {
            // Without a local entity there is nothing to replay from, so pending inputs and the
            // forecast are discarded.
            _pendingCount = 0;
            ClearDashForecast();
            // The local player is absent from this frame, so drop its prediction.
            Diagnostics.ClearHistory();
        }
        return true;
    }

    /// <summary>
    /// Uses the last snapshot's receive time as the current time.
    /// </summary>
    public void Predict(AuthorityInput input) { Predict(input, _receivedAt); }
    public void Predict(AuthorityInput input, double now)
    {
        // Ignores input while recovering, for another player, when the player is absent, or when
        // its tick is not after both the snapshot and the last pending input.
        if (Recovering || !Current.Find(_playerId, out _) || input.Command.PlayerId != _playerId ||
            input.Tick <= Current.Tick || (_pendingCount > 0 && input.Tick <= _pending[_pendingCount - 1].Tick)) return;
        // When prediction has no bounded room to grow, resynchronise instead of
        // replaying an unbounded range of inputs.
        if (_pendingCount == MaxPending || (long)input.Tick - Current.Tick > MaxPending)
        {
            BeginRecovery();
            return;
        }
        _pending[_pendingCount++] = input;
        // A dash press is forecast only for the next unacknowledged press sequence, only once per
        // sequence, and only while timing data is fresh.
        if (Current.Find(_playerId, out AuthorityEntity p) && p.ImmediateDash && Timing.Fresh(now) &&
            input.Pressed == Buttons.Dash && input.PressSequence == Current.PressAck + 1 &&
            input.PressSequence > _forecastSeen)
        {
            _forecastSeen = input.PressSequence;
            // Predict only the press that the host is about to acknowledge.
            int hostTick = (int)(Clock(now) + Math.Min(8, Timing.RttSeconds * 0.5 * TicksPerSecond) + 1e-6) + 1;
            // Applies the press no later than its own tick and no earlier than the tick after the
            // snapshot. For example, an input at tick 106 with a host estimate of 104 is forecast
            // at 104.
            int forecast = Math.Max(Current.Tick + 1, Math.Min(input.Tick, hostTick));
            if (forecast <= input.PressExpires)
            {
                // Rebuild the prediction from the authority frame with the forecast applied.
                _dashForecast = input; _dashForecastTick = forecast;
                // Restarts from the authority entity and replays every pending input, including
                // this one, so `ForecastDash` can apply the press at the earlier tick.
                _predicted = p;
                _predictedTick = Current.Tick; _predictedPress = Current.PressAck; _expectedInputMask = 0;
                for (int i = 0; i < _pendingCount; i++) AdvancePrediction(_pending[i]);
                return;
            }
        }
        AdvancePrediction(input);
    }

    private void ClearDashForecast()
    {
        _dashForecast = default; _dashForecastTick = _forecastSeen = 0;
    }
    /// <summary>
    /// At the forecast tick, and only while that press is still the next one unconsumed,
    /// substitutes a dash press. It takes move and aim from the forecast input but keeps this
    /// tick's held buttons, actions and recasts.
    /// </summary>
    private AuthorityInput ForecastDash(AuthorityInput input)
    {
        if (input.Tick != _dashForecastTick || _dashForecast.PressSequence == 0 ||
            _dashForecast.PressSequence != _predictedPress + 1 ||
            input.PressSequence > _predictedPress)
            return input;
        PlayerCommand c = input.Command;
        return new AuthorityInput(input.Sequence, input.Tick,
            new PlayerCommand(c.PlayerId, _dashForecast.Command.Move,
                _dashForecast.Command.AimPoint, c.Held, c.Actions, c.Recasts),
            _dashForecast.PressSequence, Buttons.Dash,
            _dashForecast.PressExpires, default);
    }

    /// <summary>
    /// Fills each skipped tick with an idle input aiming at the entity's target point, then applies
    /// the real input. For example, from predicted tick 100 to an input at 103, ticks 101 and 102
    /// are fillers.
    /// </summary>
    private void AdvancePrediction(AuthorityInput input)
    {
        while (_predictedTick < input.Tick - 1)
        {
            _predictedTick++;
            Move(ForecastDash(new AuthorityInput(0, _predictedTick,
                new PlayerCommand(_playerId, Vec2.Zero,
                    new Vec2(AuthorityEntity.U(_predicted.TX), AuthorityEntity.U(_predicted.TY)),
                    Buttons.None, null, default),
                0, Buttons.None, 0, default)));
            RecordPrediction(false);
        }
        Move(ForecastDash(input));
        _predictedTick = input.Tick;
        // Sequence 0 marks the filler inputs built above, so only real commands set a mask bit.
        RecordPrediction(input.Sequence > 0);
    }
    private void RecordPrediction(bool command)
    {
        // Shifting a 64-bit mask keeps only the last 64 ticks.
        _expectedInputMask = (_expectedInputMask << 1) | (command ? 1UL : 0UL);
        Diagnostics.Record(Current.Epoch, _predictedTick, Current.Tick, _predicted, _expectedInputMask);
    }
    /// <summary>
    /// Applies one tick of movement to `_predicted`. Dead players only lose knockback. A dash
    /// starts on a new unexpired press when not rooted, when a charge remains in `Aux`, and when
    /// the previous dash has ended.
    /// </summary>
    private void Move(AuthorityInput input)
    {
        PlayerCommand command = input.Command;
        Vec2 p = PredictedPosition;
        Vec2 unit = command.Move.ClampLength((SimScalar)1);
        if (_predicted.Health <= 0) { _predicted.PushX = _predicted.PushY = 0; return; }
        bool rootedTick = input.Tick < _predicted.Root;
        bool pressed = input.PressSequence > _predictedPress &&
            input.Tick <= input.PressExpires && (input.Pressed & Buttons.Dash) != 0;
        _predictedPress = Math.Max(_predictedPress, input.PressSequence);
        if (!rootedTick && pressed && _predicted.Aux > 0 && input.Tick >= _predicted.End)
        {
            // A dash follows the move direction, or points at the aim point when there is no move
            // input.
            Vec2 d = unit.LengthSquared > (SimScalar)0 ? unit.Normalized() :
                (command.AimPoint - p).Normalized();
            _predicted.DashX = AuthorityEntity.Q(d.X); _predicted.DashY = AuthorityEntity.Q(d.Y);
            _predicted.End = input.Tick + Tuning.Ticks(Tuning.DashDuration);
            _predicted.Aux--;
        }
        Vec2 intended = rootedTick ? Vec2.Zero : input.Tick < _predicted.End ?
            new Vec2(AuthorityEntity.U(_predicted.DashX), AuthorityEntity.U(_predicted.DashY)) * Tuning.DashSpeed :
            unit * AuthorityEntity.U(_predicted.Speed);
        Vec2 push = new Vec2(AuthorityEntity.U(_predicted.PushX), AuthorityEntity.U(_predicted.PushY));
        // Per-tick displacement is clamped to 64 player radii.
        Vec2 displacement = ((intended + push) * Tuning.TickSeconds).ClampLength(
            Tuning.PlayerRadius * (SimScalar)64);
        push *= SimMath.Max((SimScalar)0, (SimScalar)1 -
            Tuning.KnockbackDecay * Tuning.TickSeconds);
        // Knockback that has decayed below a tiny threshold is zeroed so it does not linger.
        if (push.LengthSquared < SimScalar.FromRaw(4294L)) push = Vec2.Zero;
        _predicted.PushX = AuthorityEntity.Q(push.X); _predicted.PushY = AuthorityEntity.Q(push.Y);
        // On the tick a dash ends, the player is moved out of any solid body, because dash
        // movement below only collides with the room.
        if (input.Tick == _predicted.End) p = ClearDashExit(p);
        p = input.Tick < _predicted.End
            ? Collision.MoveCircle(_clearanceRoom, p, displacement, Tuning.PlayerRadius)
            : Collision.MoveCircleAmong(_clearanceRoom, p, displacement, Tuning.PlayerRadius, _clearanceBodies, _solidCount);
        _predicted.X = AuthorityEntity.Q(p.X); _predicted.Y = AuthorityEntity.Q(p.Y);
    }

    /// <summary>
    /// Collects the room bound, door openings, walls and player-blocking bodies from `Current`.
    /// Insertion sort by `GeometryOrder` is stable, because equal orders are not shifted.
    /// </summary>
    private void BuildCollisionGeometry()
    {
        int solidCount = 0; int boundaryCount = 0;
        _clearanceWalls.Clear();
        _clearanceOpenings.Clear();
        Circle? bound = null;
        for (int i = 0; i < Current.Count; i++)
        {
            AuthorityEntity entity = Current.Entities[i];
            // If several bound entities exist, the last one wins.
            if (entity.Category == AuthorityKind.RoomBound)
                bound = new Circle(entity.Position, AuthorityEntity.U(entity.Radius));
            else if (entity.Category == AuthorityKind.DoorOpening)
                _clearanceOpenings.Add(new Box(entity.Position,
                                              new Vec2(AuthorityEntity.U(entity.TX), AuthorityEntity.U(entity.TY))));
            if (!entity.BlocksPlayer && entity.Category != AuthorityKind.Wall) continue;
            int slot = boundaryCount++;
            while (slot > 0 && Current.Entities[_clearanceOrder[slot - 1]]
                .GeometryOrder > entity.GeometryOrder)
            {
                _clearanceOrder[slot] = _clearanceOrder[slot - 1]; slot--;
            }
            _clearanceOrder[slot] = i;
        }
        for (int i = 0; i < boundaryCount; i++)
        {
            AuthorityEntity entity = Current.Entities[_clearanceOrder[i]];
            // An entity that blocks the player becomes a circular body even if its category is
            // `Wall`.
            if (entity.BlocksPlayer)
                _clearanceBodies[solidCount++] = new Collision.Body(entity.Position, AuthorityEntity.U(entity.Radius));
            else if (entity.Category == AuthorityKind.Wall)
                _clearanceWalls.Add(new Box(entity.Position, new Vec2(AuthorityEntity.U(entity.TX), AuthorityEntity.U(entity.TY))));
        }
        // The room shape is recreated only when the bound appears, disappears or changes centre or
        // radius.
        Circle? current = _clearanceRoom.Bound;
        if (current.HasValue != bound.HasValue ||
            (bound.HasValue && (current.Value.Centre != bound.Value.Centre ||
                                current.Value.Radius != bound.Value.Radius)))
            _clearanceRoom = new RoomShape(_clearanceWalls, bound, _clearanceOpenings);
        _solidCount = solidCount;
    }
    /// <summary>
    /// Tries in order: scanning along the dash direction, pushing out backwards, then scanning
    /// backwards and to either side. If all of these fail, it returns the push-out result.
    /// </summary>
    private Vec2 ClearDashExit(Vec2 start)
    {
        int count = _solidCount; SimScalar r = Tuning.PlayerRadius;
        if (!Collision.Overlaps(start, r, _clearanceBodies, count)) return start;
        Vec2 dir = new Vec2(AuthorityEntity.U(_predicted.DashX), AuthorityEntity.U(_predicted.DashY));
        // Uses the dash vector when it is not tiny, otherwise the facing direction.
        dir = dir.LengthSquared > SimScalar.FromRaw(429496L) ? dir.Normalized() : new Vec2(AuthorityEntity.U(_predicted.DX), AuthorityEntity.U(_predicted.DY));
        if (ScanDashExit(start, dir, count, out Vec2 clear)) return clear;
        Vec2 fallback = Collision.PushOutOfBodiesAndWalls(_clearanceRoom, start, r, _clearanceBodies, count, -dir);
        if (!Collision.Overlaps(fallback, r, _clearanceBodies, count)) return fallback;
        Vec2 side = new Vec2(-dir.Y, dir.X);
        if (ScanDashExit(start, -dir, count, out clear)) return clear;
        if (ScanDashExit(start, side, count, out clear)) return clear;
        if (ScanDashExit(start, -side, count, out clear)) return clear;
        return fallback;
    }
    /// <summary>
    /// Steps up to 80 times in one direction with room collision. It returns the first point clear
    /// of bodies, or fails when walls stall movement.
    /// </summary>
    private bool ScanDashExit(Vec2 start, Vec2 direction, int count, out Vec2 clear)
    {
        Vec2 p = start;
        for (int i = 0; i < 80; i++)
        {
            Vec2 next = Collision.MoveCircle(_clearanceRoom, p, direction * SimScalar.FromRaw(429496736L),
                                             Tuning.PlayerRadius);
            if ((next - p).LengthSquared < SimScalar.FromRaw(4294L)) break;
            p = next;
            if (!Collision.Overlaps(p, Tuning.PlayerRadius, _clearanceBodies, count)) { clear = p; return true; }
        }
        clear = start; return false;
    }

    /// <summary>
    /// Walks back from the newest frame within the current epoch. `older` is the first frame at or
    /// before the tick, and `newer` is the frame after it. For example, with ticks 100, 98 and 96
    /// and a tick of 97.2, `older` is 96 and `newer` is 98. If no frame is old enough, both are the
    /// oldest frame examined.
    /// </summary>
    private void Bracket(double tick, out AuthorityFrame older, out AuthorityFrame newer)
    {
        older = newer = Current;
        if (tick >= Current.Tick) return;
        for (int depth = 1; depth < _framesUsed; depth++)
        {
            AuthorityFrame f = _frames[(_head - depth + History) % History];
            if (f.Epoch != Current.Epoch) break;
            older = f;
            if (f.Tick <= tick) break;
            newer = f;
        }
    }

    // Render at an older wall-clock-derived sim tick and return the older
    // frame of its bracket.
    public AuthorityFrame PresentationFrame(double now)
    {
        // Advances playback so the bracket uses an up-to-date render tick.
        AdvancePlayback(now);
        Bracket(_renderTick, out AuthorityFrame olderFrame, out _);
        return olderFrame;
    }

    /// <summary>
    /// The local player gets its prediction plus the fading offset. Other entities are interpolated
    /// between bracket frames, or extrapolated a short way past the newest frame.
    /// </summary>
    public bool Sample(int id, double now, out AuthorityEntity result)
    {
        result = default;
        if (_framesUsed == 0 || Recovering) return false;
        AdvancePlayback(now);
        if (id == _playerId && Current.Find(id, out result))
        {
            // Only local controlled motion gets a bounded presentation overlay.
            double weight = CorrectionWeight(now);
            // Only position comes from prediction. All other fields come from the newest authority
            // frame.
            result.X = _predicted.X + (int)(_correctionX * weight);
            result.Y = _predicted.Y + (int)(_correctionY * weight);
            return true;
        }
        Bracket(_renderTick, out AuthorityFrame olderFrame, out AuthorityFrame newerFrame);
        if (!olderFrame.Find(id, out result)) return false;
        // Room metadata entities are never displayed.
        if (result.RoomMetadata) return false;
        // Expired attack marks, boss marks and hazards are hidden.
        if (result.Telegraph && result.End > 0 && _renderTick >= result.End &&
            (result.Category == AuthorityKind.AttackMark ||
             result.Category == AuthorityKind.BossMark ||
             result.Category == AuthorityKind.Hazard))
            return false;
        if (newerFrame.Tick > olderFrame.Tick && newerFrame.Find(id, out AuthorityEntity newer) &&
            Continuous(result, newer))
        {
            // Interpolate between the two authority samples.
            double amount = Math.Max(0, Math.Min(1, (_renderTick - olderFrame.Tick) / (newerFrame.Tick - olderFrame.Tick)));
            result.X += (int)((newer.X - (long)result.X) * amount);
            result.Y += (int)((newer.Y - (long)result.Y) * amount);
            if ((result.DX != 0 || result.DY != 0) && (newer.DX != 0 || newer.DY != 0))
            {
                // Rotate along the shortest arc between the two authority facings.
                double a = Math.Atan2(result.DY, result.DX), b = Math.Atan2(newer.DY, newer.DX) - a;
                if (b > Math.PI) b -= 2 * Math.PI;
                if (b < -Math.PI) b += 2 * Math.PI;
                a += b * amount;
                // Facing is written back as a unit vector scaled by 65536.
                result.DX = (int)(Math.Cos(a) * 65536); result.DY = (int)(Math.Sin(a) * 65536);
            }
        }
        else if (_renderTick > Current.Tick && _framesUsed > 1 && result.Health > 0 && !result.Telegraph)
        {
            // Only players and enemies advance past the newest sample, using the
            // velocity over the last two frames and a bounded step.
            if (result.Category == AuthorityKind.Player || result.Category == AuthorityKind.Enemy)
            {
            AuthorityFrame previous = _frames[(_head - 1 + History) % History];
            if (previous.Find(id, out AuthorityEntity prior) && Continuous(prior, result) && Current.Tick > previous.Tick)
            {
                // Extrapolation covers at most three ticks, as a multiple of the last
                // frame-to-frame displacement. For example, 2 ticks ahead with frames 2 ticks
                // apart repeats that displacement once.
                double ticks = Math.Min(3, _renderTick - Current.Tick) / (Current.Tick - previous.Tick);
                double dx = (result.X - (long)prior.X) * ticks;
                double dy = (result.Y - (long)prior.Y) * ticks;
                // The extrapolated step is clamped to a length of 131072 units.
                double limit = Math.Min(1, (131072.0) / Math.Max(1, Math.Sqrt(dx * dx + dy * dy)));
                result.X += (int)(dx * limit);
                result.Y += (int)(dy * limit);
            }
            }
        }
        return true;
    }

    /// <summary>
    /// Two samples are continuous when they share a `Tag` and moved at most 131072 units. Otherwise
    /// the entity snaps instead of sliding.
    /// </summary>
    private static bool Continuous(AuthorityEntity a, AuthorityEntity b)
    {
        double dx = (long)b.X - a.X, dy = (long)b.Y - a.Y;
        return a.Tag == b.Tag && dx * dx + dy * dy <= 131072.0 * 131072.0;
    }
}
