/*
 * Predicts the local player's movement ahead of an authoritative simulation and eases the drawn
 * position when the authority disagrees. Confirm takes each authority receipt and copies the
 * confirmed player, solid enemies and live walls into private state. It then drops inputs the
 * authority has already consumed and replays the rest through Advance and Move to rebuild the
 * predicted present. Predict appends one movement-only input and advances at once. Sample draws
 * the predicted position, pushed forward by the last tick's velocity plus an offset that fades
 * out. A per-tick forecast ring lets Confirm measure how far earlier predictions missed and keep
 * diagnostic counters.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Diagnostic record of one correction, built by Confirm only when its displacement is the
    /// largest seen so far.
    /// </summary>
    public readonly struct AuthorityGameCorrection
    {
        public readonly int Sequence;
        /// <summary>
        /// World tick of the confirmed receipt; PredictedTick is the local tick reached after
        /// pending inputs were replayed on top of it.
        /// </summary>
        public readonly int StateTick;
        public readonly int PredictedTick;
        /// <summary>
        /// Pending input counts before the receipt and after acknowledged or already simulated
        /// inputs were dropped.
        /// </summary>
        public readonly int PendingBefore;
        public readonly int PendingAfter;
        /// <summary>
        /// Distance from the position drawn before the receipt to the replayed, extrapolated
        /// position, before any correction offset.
        /// </summary>
        public readonly float Metres;
        /// <summary>Distance between the previously rendered position and the freshly corrected sample.</summary>
        public readonly float RenderedMetres;
        /// <summary>
        /// Set when the confirmed player is dead or the run is over, which turns prediction off.
        /// </summary>
        public readonly bool StopsPrediction;
        /// <summary>True only when an earlier locally predicted tick can be compared with this confirmed tick.</summary>
        public readonly bool HasConfirmedForecast;
        /// <summary>Distance between the unconsumed local forecast and the confirmed authority transform.</summary>
        public readonly float ConfirmedErrorMetres;
        /// <summary>
        /// Before is the drawn position before the receipt, Corrected the replayed position without
        /// offset, and Confirmed the authority's own position.
        /// </summary>
        public readonly Vec2 Before;
        public readonly Vec2 Corrected;
        public readonly Vec2 Confirmed;
        /// <summary>
        /// Confirmed knockback velocity at the receipt.
        /// </summary>
        public readonly Vec2 Push;
        /// <summary>
        /// Solid body counts before and after the receipt rebuilt the body list.
        /// </summary>
        public readonly int PreviousBodies;
        public readonly int Bodies;
        /// <summary>Last dash tick used for this comparison.</summary>
        public readonly int DashEndTick;
        /// <summary>Root tick used for this comparison.</summary>
        public readonly int RootedUntilTick;
        /// <summary>Active ability id used for this comparison; zero means no channel.</summary>
        public readonly int ChannelEffectId;
        /// <summary>Chill tick used for this comparison.</summary>
        public readonly int ChillEndTick;
        /// <summary>Local gap before correction.</summary>
        public readonly float PreviousBodyGap;
        /// <summary>Gap from the previous position to the newly confirmed bodies.</summary>
        public readonly float CurrentBodyGap;

        public AuthorityGameCorrection(int sequence, int stateTick, int predictedTick,
            int pendingBefore, int pendingAfter, float metres, bool stopsPrediction,
            Vec2 before, Vec2 corrected, Vec2 confirmed, Vec2 push, int previousBodies, int bodies,
            float previousBodyGap, float currentBodyGap,
            int dashEndTick, int rootedUntilTick, int channelEffectId, int chillEndTick,
            float renderedMetres, bool hasConfirmedForecast, float confirmedErrorMetres)
        {
            Sequence = sequence; StateTick = stateTick; PredictedTick = predictedTick;
            PendingBefore = pendingBefore; PendingAfter = pendingAfter; Metres = metres;
            StopsPrediction = stopsPrediction; Before = before; Corrected = corrected;
            Confirmed = confirmed; Push = push; PreviousBodies = previousBodies; Bodies = bodies;
            PreviousBodyGap = previousBodyGap; CurrentBodyGap = currentBodyGap;
            DashEndTick = dashEndTick; RootedUntilTick = rootedUntilTick;
            ChannelEffectId = channelEffectId; ChillEndTick = chillEndTick;
            RenderedMetres = renderedMetres; HasConfirmedForecast = hasConfirmedForecast;
            ConfirmedErrorMetres = confirmedErrorMetres;
        }
    }

    public sealed class AuthorityGamePrediction
    {
        /// <summary>
        /// Inputs may be predicted at most this many ticks past the latest confirmed world tick.
        /// </summary>
        public const int MaxAheadTicks = 32;
        /// <summary>Fixed simulation duration, independent of host frame rate.</summary>
        private const double TickDuration = 1d / 30d;
        /// <summary>
        /// Unacknowledged inputs in send order; Predict rejects new input once all 64 slots are
        /// used.
        /// </summary>
        private readonly AuthorityInput[] _pending = new AuthorityInput[64];
        /// <summary>
        /// Ring of predicted positions indexed by tick modulo 64; the tick array tells a current
        /// entry from one left by an earlier lap, and the flag tells it from a slot never written.
        /// </summary>
        private readonly Vec2[] _forecastPositions = new Vec2[64];
        private readonly int[] _forecastTicks = new int[64];
        private readonly bool[] _forecastValid = new bool[64];
        private readonly PlayerState _player = new PlayerState();
        /// <summary>
        /// Scratch buffer for copying the confirmed player through its game-record encoding, so
        /// prediction works on its own PlayerState instance.
        /// </summary>
        private readonly byte[] _record = new byte[324];
        /// <summary>
        /// Fixed capacities for enemy bodies and walls; a receipt that needs more makes Confirm
        /// reset and fail.
        /// </summary>
        private readonly Collision.Body[] _bodies = new Collision.Body[2048];
        private readonly Obb[] _walls = new Obb[256];
        /// <summary>
        /// _tick is the newest predicted tick, _press the highest press sequence already applied,
        /// _lastInput the highest input sequence accepted or acknowledged, and _count the used
        /// length of _pending.
        /// </summary>
        private int _count, _sequence, _room, _recovery, _tick, _bodyCount, _wallCount, _press, _lastInput;
        private Vec2 _velocity;
        private bool _walking;
        /// <summary>
        /// Length of the current correction blend in seconds; Confirm sets it on each receipt.
        /// </summary>
        private double _correctionSeconds = 1d / 10d;
        private Vec2 _correction;
        /// <summary>
        /// _inputAt is when the last input was accepted, _motionAt is the reference time for
        /// walking extrapolation, and _correctionAt and _correctionEndAt bound the correction
        /// blend.
        /// </summary>
        private double _inputAt, _motionAt, _correctionAt, _correctionEndAt;
        private bool _slowCorrection;
        private readonly LiveWallSpan _liveWalls = new LiveWallSpan();
        private AuthorityActionScope _scope;
        private SimWorld _world;
        private StatSheet _sheet;
        public bool Active { get; private set; }
        public int PendingInputs => _count;
        public int ConfirmedSequence => _sequence;
        public int ActorId => _player.Id;
        public Vec2 Position => _player.Position;
        public Vec2 Facing => _player.Facing;
        /// <summary>Count of confirmed transforms whose displacement exceeded epsilon.</summary>
        public long Corrections { get; private set; }
        /// <summary>Count of receipts that replaced the local transform without inheriting an earlier sequence.</summary>
        public long BaselinePlacements { get; private set; }
        /// <summary>Largest immediate transform displacement after confirmation, replay, and collision sweep.</summary>
        public float MaxCorrection { get; private set; }
        /// <summary>Largest distance between an unconsumed forecast and its confirmed tick.</summary>
        public float MaxConfirmedError { get; private set; }
        public long MatchedConfirmedForecasts { get; private set; }
        public long UnmatchedConfirmedForecasts { get; private set; }
        /// <summary>Context for the largest immediate transform displacement.</summary>
        public AuthorityGameCorrection WorstCorrection { get; private set; }
        public long RejectedInputs { get; private set; }

        /// <summary>
        /// Counters, bodies and walls are left as they are; zeroing _sequence makes the next
        /// Confirm a new identity and so a baseline placement.
        /// </summary>
        public void Reset()
        {
            Active = false;
            _world = null;
            _count = _sequence = _lastInput = 0;
            _velocity = _correction = Vec2.Zero;
            _slowCorrection = _walking = false;
        }

        public bool Confirm(
            SimWorld world,
            AuthorityGameInputReceipt receipt,
            int room,
            int recovery,
            double now,
            bool reset = false,
            double frameSeconds = 0d)
        {
            // Rejects a receipt that doesn't match this world tick, or that carries an unusable
            // scope, room, recovery or clock value, before any state changes.
            if (world == null || world.Tick < 0 || !receipt.Scope.Valid ||
                receipt.StateSequence < 1 || receipt.Tick != world.Tick || room < 1 || recovery < 1 ||
                double.IsNaN(now) || double.IsInfinity(now) || now < 0d ||
                double.IsNaN(frameSeconds) || double.IsInfinity(frameSeconds) || frameSeconds < 0d)
                return false;
            var confirmedPlayer = world.FindPlayer(receipt.ActorId);
            // The actor is missing from the authoritative world, so prediction stops until a later
            // baseline.
            if (confirmedPlayer == null) { Reset(); return false; }
            // A change of scope, room, recovery or actor, or a forced reset to a different
            // sequence, starts a new identity whose history must not be compared.
            bool newIdentity = _sequence == 0 ||
                !_scope.Equals(receipt.Scope) || _room != room || _recovery != recovery ||
                _player.Id != receipt.ActorId || (reset && receipt.StateSequence != _sequence);
            bool baseline = reset || !Active || newIdentity;
            // Within one identity, a receipt no newer than the last confirmed one is stale and
            // ignored.
            if (!baseline && receipt.StateSequence <= _sequence) return false;
            // Finds the forecast made earlier for this exact tick; for example tick 130 uses slot
            // 2, and the stored tick must be 130 and not 66 from an earlier lap.
            int forecastIndex = world.Tick % _forecastPositions.Length;
            bool hasPreviousForecast = !baseline && _forecastValid[forecastIndex] &&
                _forecastTicks[forecastIndex] == world.Tick;
            float confirmedError = hasPreviousForecast
                ? (float)(_forecastPositions[forecastIndex] - confirmedPlayer.Position).Length : 0f;
            // Matches and misses are counted only for non-baseline receipts; a baseline wipes the
            // ring because forecasts from another identity cannot be compared.
            if (hasPreviousForecast) { MatchedConfirmedForecasts++; MaxConfirmedError = Math.Max(MaxConfirmedError, confirmedError); }
            else if (!baseline) UnmatchedConfirmedForecasts++;
            if (baseline) Array.Clear(_forecastValid, 0, _forecastValid.Length);
            int pendingBefore = _count;
            // The position drawn right now, captured before any state changes so the jump can be
            // measured and eased.
            var before = Active ? Sample(now) : confirmedPlayer.Position;
            var previousVelocity = _velocity;
            bool wasWalking = _walking;
            int previousBodies = _bodyCount;
            float previousGap = NearestBodyGap(before);
            _world = world;
            _scope = receipt.Scope;
            _room = room;
            _recovery = recovery;
            _sequence = receipt.StateSequence;
            _sheet = Builds.SheetFor(world, confirmedPlayer.Id);
            // This rule lets the player pass through some enemies, which changes which enemies
            // count as solid.
            bool phased = _sheet.Has(RuleId.SwiftWraps);
            _bodyCount = 0;
            foreach (var enemy in world.Enemies)
                if (PlayerSystem.IsWalkingSolid(enemy, phased))
                {
                    // Direct predictor tests may have a room denser than one network snapshot.
                    if (_bodyCount == _bodies.Length) { Reset(); return false; }
                    _bodies[_bodyCount++] = new Collision.Body(enemy.Position, enemy.Radius);
                }
            var liveWalls = RoomSolids.Live(world);
            // Direct predictor tests may name a larger room than one network snapshot.
            if (liveWalls.Count > _walls.Length) { Reset(); return false; }
            _wallCount = liveWalls.Count;
            for (int i = 0; i < _wallCount; i++) _walls[i] = liveWalls[i];
            _liveWalls.Count = _wallCount;
            _liveWalls.Values = _walls;
            // Round-trips the confirmed player through its game record into _player.
            int used = WorldSnapshot.WriteGameRecord(confirmedPlayer, _record, 0);
            WorldSnapshot.ReadGameRecordInto(_player, _record, 0, used);
            _tick = world.Tick;
            // Starts press tracking at the acknowledged press, so replayed inputs don't dash again
            // for presses the authority already handled.
            _press = receipt.PressAcknowledged;
            // Velocity and walking are cleared so that, with no pending inputs, the drawn position
            // isn't extrapolated from stale motion.
            _velocity = Vec2.Zero;
            _walking = false;
            // Records the confirmed position as the forecast for the confirmed tick.
            RememberForecast();
            // Pending inputs are dropped on baseline, death or run end; otherwise _lastInput only
            // moves forward.
            if (baseline || !confirmedPlayer.Alive || (world.Run?.Over ?? false)) _lastInput = _count = 0;
            _lastInput = Math.Max(_lastInput, receipt.Acknowledged);
            int kept = 0;
            // Keeps, in order, the inputs the authority has neither simulated (their tick is after
            // the world tick) nor acknowledged.
            for (int i = 0; i < _count; i++)
                if (_pending[i].Tick > world.Tick && _pending[i].Sequence > receipt.Acknowledged)
                    _pending[kept++] = _pending[i];
            _count = kept;
            Active = confirmedPlayer.Alive && !(world.Run?.Over ?? false);
            // Replays the remaining inputs from the confirmed state; Advance fills the idle ticks
            // between them.
            for (int i = 0; i < _count; i++) Advance(_pending[i]);
            if (baseline) _inputAt = now;
            // The motion clock restarts unless the same walking velocity carries on across the
            // correction, which keeps extrapolation continuous.
            if (baseline || !wasWalking || !_walking || _velocity != previousVelocity)
                _motionAt = _inputAt;
            // renderedCurrent has no offset, so difference is the whole jump that the new
            // correction will fade out.
            var renderedCurrent = Active ? Visual(now, Vec2.Zero) : Position;
            var difference = before - renderedCurrent;
            float metres = (float)difference.Length;
            bool renderedSlow = !baseline && _slowCorrection && now < _correctionEndAt;
            // A slow correction is chosen for long frames (over 0.05 s, up to 0.5 s) while the
            // authority reports knockback, or kept while an earlier slow window is still running.
            _slowCorrection = !baseline && Active && (renderedSlow ||
                (frameSeconds > 0.05 && frameSeconds <= 0.5 && confirmedPlayer.PushVelocity.LengthSquared > SimScalar.FromRaw(4294L)));
            // A short knock can end before the normal decay completes; keep the asked-for slower phase.
            _correctionSeconds = renderedSlow
                ? _correctionEndAt - now
                : (_slowCorrection ? Math.Clamp(frameSeconds * 2d, 0.1, 0.4) : 0.1);
            if (!renderedSlow) _correctionEndAt = now + _correctionSeconds;
            // Baseline placements and inactive prediction snap with no offset.
            _correction = !baseline && Active ? difference : Vec2.Zero;
            _correctionAt = now;
            if (newIdentity) BaselinePlacements++;
            if (!baseline)
            {
                // Only displacements over 0.02 m count as corrections.
                if (metres > 0.02f) Corrections++;
                if (metres > MaxCorrection)
                {
                    MaxCorrection = metres;
                    var previousPosition = before;
                    // Sampling at the same instant applies the full offset, so RenderedMetres is
                    // the visible jump left after walls clip that offset; it is zero when nothing
                    // blocks it.
                    var currentPosition = Sample(now);
                    WorstCorrection = new AuthorityGameCorrection(
                        receipt.StateSequence, world.Tick, _tick, pendingBefore, _count, metres,
                        !Active, previousPosition, renderedCurrent, confirmedPlayer.Position,
                        confirmedPlayer.PushVelocity, previousBodies, _bodyCount, previousGap,
                        NearestBodyGap(previousPosition),
                        confirmedPlayer.DashEndTick, confirmedPlayer.RootedUntilTick,
                        confirmedPlayer.ChannelEffectId, confirmedPlayer.ChillEndTick,
                        (float)(previousPosition - currentPosition).Length,
                        hasPreviousForecast, confirmedError);
                }
            }
            return true;
        }

        /// <summary>
        /// Smallest edge-to-edge gap between the player's circle at a point and any solid body; a
        /// negative value means overlap, and no bodies gives positive infinity.
        /// </summary>
        private float NearestBodyGap(Vec2 at)
        {
            if (_bodyCount == 0) return float.PositiveInfinity;
            SimScalar nearest = (at - _bodies[0].Position).Length - _bodies[0].Radius - Tuning.PlayerRadius;
            for (int i = 1; i < _bodyCount; i++)
                nearest = SimMath.Min(nearest, (at - _bodies[i].Position).Length -
                    _bodies[i].Radius - Tuning.PlayerRadius);
            return (float)nearest;
        }

        public bool Predict(AuthorityInput input, double now)
        {
            // Accepts only movement-only input from this actor that is newer than anything seen,
            // and lies after the predicted tick but within MaxAheadTicks of the confirmed tick.
            // The buffer must have room and the input must arrive no earlier than the previous
            // one.
            if (!Active || input.Command.PlayerId != _player.Id || input.Sequence <= _lastInput ||
                input.Tick <= _tick || input.Tick > _world.Tick + MaxAheadTicks ||
                _count == _pending.Length || (input.Command.Actions?.Count ?? 0) != 0 ||
                double.IsNaN(now) || double.IsInfinity(now) || now < _inputAt)
            {
                RejectedInputs++;
                return false;
            }
            // Consecutive walking ticks keep a steady motion clock instead of restarting it at
            // each arrival time.
            bool preservesMotion = _walking && input.Tick == _tick + 1;
            var before = _velocity;
            _pending[_count++] = input;
            _lastInput = input.Sequence;
            _inputAt = now;
            Advance(input);
            // Advances the clock by exactly one tick but keeps it within half a tick of now; with
            // _motionAt 1.000, now 1.040 and a 0.0333 s tick, 1.0333 lies inside 1.0233–1.0567 and
            // is kept.
            _motionAt = preservesMotion && _walking && _velocity == before
                ? Math.Clamp(_motionAt + TickDuration, now - TickDuration / 2, now + TickDuration / 2)
                : now;
            return true;
        }

        /// <summary>
        /// Fills skipped ticks with idle commands held at the current aim point, so from tick 10 an
        /// input for tick 13 simulates 11 and 12 without movement before 13; every tick is recorded
        /// in the forecast ring.
        /// </summary>
        private void Advance(AuthorityInput input)
        {
            while (_tick < input.Tick - 1)
            {
                Move(++_tick, new AuthorityInput(0, _tick, new PlayerCommand(_player.Id, Vec2.Zero,
                    _player.AimPoint, 0, null, default), 0, 0, 0, default));
                RememberForecast();
            }
            _tick = input.Tick;
            Move(_tick, input);
            RememberForecast();
        }

        private void RememberForecast()
        {
            int index = _tick % _forecastPositions.Length;
            _forecastTicks[index] = _tick;
            _forecastPositions[index] = Position;
            _forecastValid[index] = true;
        }

        /// <summary>
        /// Predicts one tick: dash recharge, facing, dash start, speed modifiers, knockback decay
        /// and collision, then velocity taken from the actual displacement.
        /// </summary>
        private void Move(int tick, AuthorityInput input)
        {
            var before = Position;
            _walking = false;
            // During a floor intro or a boss hold the player stays put, and nothing else on this
            // tick runs.
            if (FloorIntroRules.Active(_world, (SimScalar)tick) || BossRules.HoldsPlayers(_world, tick))
            {
                _velocity = Vec2.Zero; return;
            }
            // Below the maximum, one dash charge comes back each time enough recharge ticks have
            // built up.
            if (_player.DashCharges < Builds.MaxDashCharges(_sheet))
                if (++_player.DashRechargeTicks >= Tuning.Ticks(_sheet.Time(StatId.DashRecharge, Tuning.DashRecharge)))
                {
                    _player.DashCharges++;
                    _player.DashRechargeTicks = 0;
                }

            var command = input.Command;
            _player.AimPoint = command.AimPoint;
            var aim = command.AimPoint - Position;
            // Facing snaps to the aim when free and turns gradually while channeling or rooted; an
            // aim point too close leaves facing unchanged.
            if (aim.LengthSquared > SimScalar.FromRaw(429496L))
                _player.Facing = _player.ChannelEffectId == 0 && tick > _player.RootedUntilTick
                    ? aim.Normalized() : PlayerSystem.TurnToward(_player.Facing, aim.Normalized());
            bool rooted = tick < _player.RootedUntilTick;
            var direction = command.Move.ClampLength((SimScalar)1);
            // A dash fires only for a press newer than any already applied, and only up to the
            // press's expiry tick.
            bool dashPressed = input.PressSequence > _press && tick <= input.PressExpires &&
                (input.Pressed & Buttons.Dash) != 0;
            // Press entries make a short-lived missing/reordered datagram survivable; stale duplicates do not.
            _press = Math.Max(_press, input.PressSequence);
            // A dash needs a charge and no dash in progress, and a rooted player can't start one.
            if (!rooted && dashPressed && _player.DashCharges > 0 && tick >= _player.DashEndTick)
            {
                if (!PracticeRules.NoCooldowns(_world)) _player.DashCharges--;
                _player.DashDirection = direction.LengthSquared > SimScalar.FromRaw(429496L) ? direction.Normalized() : _player.Facing;
                _player.DashEndTick = tick + Tuning.Ticks(Tuning.DashDuration);
                // Dashing cancels a channel unless a rule keeps it.
                if (!_sheet.Has(RuleId.RunningCurrent)) _player.ChannelEffectId = 0;
            }

            // Walking speed is scaled by the stat, momentum, channel, chill and rally factors;
            // while dashing, dash speed replaces it entirely.
            var speed = Tuning.PlayerSpeed * _sheet.Value(StatId.MoveSpeed, (SimScalar)1) * MomentumRules.SpeedFactor(_world);
            if (_player.ChannelEffectId != 0) speed *= PlayerSystem.ChannelSpeedFactor(_world, _player, _sheet);
            if (tick < _player.ChillEndTick) speed *= (SimScalar)1 - Tuning.ChillSlow;
            if (tick < _player.RallyEndTick) speed *= _player.RallySpeed;
            bool dashing = tick < _player.DashEndTick;
            var local = rooted ? Vec2.Zero : (dashing ? _player.DashDirection * Tuning.DashSpeed : direction * speed);
            // Walking is plain movement after any dash has ended, with no knockback in play.
            bool endedWithWalk = tick > _player.DashEndTick && _player.PushVelocity == Vec2.Zero
                && local != Vec2.Zero;
            // One tick's displacement is bounded to a fixed number of player radii.
            var step = ((local + _player.PushVelocity) * Tuning.TickSeconds)
                .ClampLength(Tuning.PlayerRadius * (SimScalar)64);
            // Knockback decays only after it has added to this tick's step, and the factor never
            // goes below zero.
            _player.PushVelocity *= SimMath.Max((SimScalar)0, (SimScalar)1 - Tuning.KnockbackDecay * Tuning.TickSeconds);
            if (_player.PushVelocity.LengthSquared < SimScalar.FromRaw(4294L)) _player.PushVelocity = Vec2.Zero;

            // On the tick a dash ends, step out of any body the dash passed into.
            if (tick == _player.DashEndTick) _player.Position = ClearDashExit(Position);
            // A dash collides with walls only; other movement also collides with bodies.
            _player.Position = dashing
                ? Collision.MoveCircle(_world.Room, Position, step, Tuning.PlayerRadius, _liveWalls)
                : Collision.MoveCircleAmong(_world.Room, Position, step, Tuning.PlayerRadius,
                    _bodies, _bodyCount, _liveWalls);
            // Velocity comes from where collision actually let the player go, so blocked movement
            // gives zero and Visual won't extrapolate into a wall.
            _velocity = (Position - before) / Tuning.TickSeconds;
            _walking = endedWithWalk && _velocity != Vec2.Zero;
        }

        // Tries forward first, then a push-out that crosses no wall, then backward and sideways scans.
        private Vec2 ClearDashExit(Vec2 start)
        {
            if (!Collision.Overlaps(start, Tuning.PlayerRadius, _bodies, _bodyCount)) return start;
            var dash = _player.DashDirection.LengthSquared > SimScalar.FromRaw(429496L)
                ? _player.DashDirection.Normalized() : _player.Facing;
            if (Scan(start, dash, out var clear)) return clear;
            // The push-out is biased against the dash direction. It is taken only if the straight
            // path to it crosses no wall and it overlaps no body.
            var push = Collision.PushOutOfBodiesAndWalls(_world.Room, start, Tuning.PlayerRadius,
                _bodies, _bodyCount, -dash, _liveWalls);
            bool wallCrossesDashPath = false;
            SimScalar hit = default;
            for (int i = 0; i < _wallCount; i++)
                if (Geometry.SegmentHitsObb(start, push, Tuning.PlayerRadius, in _walls[i], out hit))
                {
                    wallCrossesDashPath = true;
                    break;
                }
            if (!wallCrossesDashPath && !Collision.Overlaps(push, Tuning.PlayerRadius, _bodies, _bodyCount))
                return push;

            // If that fails, scans backward, then the two sideways directions.
            var perpendicular = new Vec2(-dash.Y, dash.X);
            if (Scan(start, -dash, out clear) || Scan(start, perpendicular, out clear) ||
                Scan(start, -perpendicular, out clear))
                return clear;
            // With nothing clear, stays put if the push-out crosses a wall; otherwise takes the
            // push-out even if it still overlaps.
            return wallCrossesDashPath ? start : push;
        }

        private bool Scan(Vec2 start, Vec2 direction, out Vec2 clear)
        {
            var at = start;
            // Moves in fixed steps with walls blocking, for up to 80 steps, and stops early once a
            // wall halts progress.
            var step = direction * SimScalar.FromRaw(429496736L);
            for (int i = 0; i < 80; i++)
            {
                var next = Collision.MoveCircle(_world.Room, at, step, Tuning.PlayerRadius, _liveWalls);
                if ((next - at).LengthSquared < SimScalar.FromRaw(4294L)) break;
                at = next;
                // Returns the first position where the player overlaps no body.
                if (!Collision.Overlaps(at, Tuning.PlayerRadius, _bodies, _bodyCount)) { clear = at; return true; }
            }
            clear = start;
            return false;
        }

        public Vec2 Sample(double now)
        {
            // Inactive prediction draws the confirmed position with no extrapolation.
            if (!Active) return Position;
            // With a 0.1 s window, half the offset remains 0.05 s after the correction and none
            // after 0.1 s.
            float decay = (float)Math.Clamp((now - _correctionAt) / _correctionSeconds, 0d, 1d);
            // The correction offset fades out linearly over the correction window.
            return Visual(now, _correction * SimScalar.FromSingle(1f - decay));
        }

        private Vec2 Visual(double now, Vec2 offset)
        {
            // While walking, extrapolation runs from the steady motion clock, from half a tick
            // before it up to 0.05 s after. Otherwise it covers time since the last input, capped
            // at one tick.
            double motionElapsed = _walking
                ? Math.Clamp(now - _motionAt, -TickDuration / 2, 0.05)
                : Math.Clamp(now - _inputAt, 0d, TickDuration);
            var moved = _velocity * SimScalar.FromSingle((float)motionElapsed);
            // Extrapolation uses the same collision as Move, with walls only during a dash and
            // bodies too otherwise; the correction offset is then applied against walls only.
            var plannedBase = _tick < _player.DashEndTick
                ? Collision.MoveCircle(_world.Room, Position, moved, Tuning.PlayerRadius, _liveWalls)
                : Collision.MoveCircleAmong(_world.Room, Position, moved,
                    Tuning.PlayerRadius, _bodies, _bodyCount, _liveWalls);
            return Collision.MoveCircle(_world.Room, plannedBase, offset,
                Tuning.PlayerRadius, _liveWalls);
        }

        /// <summary>
        /// Exposes the first Count entries of _walls as a read-only list without copying; indexing
        /// past Count throws and enumeration is unsupported, so consumers must index.
        /// </summary>
        private sealed class LiveWallSpan : IReadOnlyList<Obb>
        {
            internal Obb[] Values;
            public int Count { get; set; }
            public Obb this[int index]
            {
                get { if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index)); return Values[index]; }
            }
            public IEnumerator<Obb> GetEnumerator() { throw new NotSupportedException("Collision uses indexed geometry."); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
