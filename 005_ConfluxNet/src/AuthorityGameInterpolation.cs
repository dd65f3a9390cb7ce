/*
 * Keeps a short ring of confirmed simulation snapshots as per-id poses and answers render-time
 * queries by blending the two snapshots that bracket the render tick. TryCapture builds each frame
 * in a spare staging frame and swaps it into the ring, so the evicted frame is reused without
 * allocation. A pose's SnapTick hides older history from blending, so teleports, big jumps and
 * fresh starts do not slide across the map. One local player's position and facing can be
 * overridden by prediction, and ended effects can still glide to their confirmed end point.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net;

public sealed class AuthorityGameInterpolation : IGamePresentationPoses
{
    public int Epoch { get; private set; }
    public int Sequence { get; private set; }
    /// <summary>
    /// Stays -1 until the first capture; Reset clamps it to 0 when setting the render tick.
    /// </summary>
    public int LatestTick { get; private set; } = -1;
    public const int MaxExtrapolationTicks = 3;
    /// <summary>
    /// Pose kinds; a pose only blends with earlier poses of the same id and kind.
    /// </summary>
    const byte Player = 1, Enemy = 2, Effect = 3, Hostile = 4, BossMotion = 5, VolleyOrb = 6;
    /// <summary>
    /// Flag bits: Eligible allows extrapolation and local prediction, and the others say which
    /// optional pose fields hold data.
    /// </summary>
    const byte Eligible = 1, Facing = 2, Shield = 4, Attack = 8;
    /// <summary>
    /// Ring of captured frames: _next is where the next one goes and _count how many are filled, so
    /// the newest sits just before _next.
    /// </summary>
    readonly PoseFrame[] _history;
    PoseFrame _staging;
    readonly HashSet<int> _pendingSnaps;
    /// <summary>
    /// Confirmed final tick and position of effects that ended, replaced on every capture.
    /// </summary>
    readonly Dictionary<int, (int Tick, Vec2 Position)> _effectEndpoints = new(96);
    readonly int _maxActors;
    readonly float _discontinuityMetres;
    int _next, _count, _localId;
    Vec2 _localPosition, _localFacing;
    double _renderTick;
    public AuthorityGameInterpolation(int maxActors = 2048, int historyFrames = 8, float discontinuityMetres = 6f)
    {
        if (maxActors < 1 || maxActors > 1 << 26 || historyFrames is < 2 or > 64 ||
            float.IsNaN(discontinuityMetres) || float.IsInfinity(discontinuityMetres) || discontinuityMetres <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxActors));
        _maxActors = maxActors;
        _discontinuityMetres = discontinuityMetres;
        _history = new PoseFrame[historyFrames];
        for (var i = 0; i < _history.Length; i++) _history[i] = new(maxActors);
        _staging = new(maxActors);
        _pendingSnaps = new(maxActors);
    }
    public bool TryCapture(SimWorld world, int epoch, int sequence, out AuthorityGameFailure failure,
        bool resetHistory = false, IReadOnlyList<ConfirmedEffectEnd>? effectEnds = null)
    {
        failure = AuthorityGameFailure.InvalidArgument;
        if (world is null) return false;
        // Epochs may not go back; within one epoch the sequence must rise and the tick may not
        // fall. A new epoch accepts any tick because it starts a fresh history.
        if (epoch < 1 || sequence < 1 || world.Tick < 0 ||
            (epoch < Epoch || (epoch == Epoch && (sequence <= Sequence || world.Tick < LatestTick))))
        {
            failure = AuthorityGameFailure.InvalidMetadata;
            return false;
        }
        // Summed as long so the count cannot overflow. Boss motion and volley orbs are not
        // counted; they are added only while room remains and are dropped once it runs out.
        if ((long)world.Players.Count + world.Enemies.Count + world.Effects.Count + world.Hostiles.Count > _maxActors)
        {
            failure = AuthorityGameFailure.RecordLimit;
            return false;
        }
        var finished = world.Run?.Over == true;
        // A fresh capture discards all history and lets every pose snap at this tick, so nothing
        // blends across a reset, an epoch change or a finished run.
        var fresh = resetHistory || epoch != Epoch || _count == 0 || finished;
        _staging.Clear(); _staging.Tick = world.Tick;
        foreach (var p in world.Players)
        {
            var pose = MakePose(p.Id, Player, p.Position, world.Tick, fresh);
            pose.Flags = (byte)(Facing | (p.Alive && !finished ? Eligible : 0));
            pose.Facing = p.Facing;
            if (!_staging.Add(pose, out failure)) return false;
        }
        foreach (var e in world.Enemies)
        {
            var pose = MakePose(e.Id, Enemy, e.Position, world.Tick, fresh);
            pose.Flags = Facing;
            pose.Facing = e.Facing;
            // Enemies extrapolate only in movement stages; in any other stage they hold their last
            // pose.
            if (e.Alive && !finished && MovingStage(e.Ai.State.Stage)) pose.Flags |= Eligible;
            if (e.Shielded) { pose.Flags |= Shield; pose.ShieldOffset = e.ShieldOffset; }
            if (e.WindingUp && e.Attack == AttackKind.Charge) { pose.Flags |= Attack; pose.AttackPoint = e.AttackPoint; }
            if (!_staging.Add(pose, out failure)) return false;
        }
        foreach (var effect in world.Effects)
        {
            var pose = MakePose(effect.Id, Effect, effect.Position, world.Tick, fresh);
            // Beams and homing effects face their travel direction, others face along their line
            // half-extent, and a zero heading leaves Facing unset.
            var heading = effect.Body == Body.Beam || effect.HomingHeading != Vec2.Zero
                ? effect.Direction : effect.LineHalf;
            if (heading != Vec2.Zero) { pose.Flags |= Facing; pose.Facing = heading.Normalized(); }
            // The Player constant has value 1, the same bit as Eligible, so live projectiles with
            // positive speed and drifting zones or bursts can extrapolate.
            if (!effect.Dead && !finished && ((effect.Body == Body.Projectile && effect.Speed > SimScalar.Zero) ||
                ((effect.Body == Body.Zone || effect.Body == Body.Burst) && effect.Velocity != Vec2.Zero)))
                pose.Flags |= Player;
            if (!_staging.Add(pose, out failure)) return false;
        }
        foreach (var hostile in world.Hostiles)
        {
            var pose = MakePose(hostile.Id, Hostile, hostile.Position, world.Tick, fresh);
            if (!hostile.Dead && !finished && hostile.Speed > SimScalar.Zero) pose.Flags |= Player;
            if (!_staging.Add(pose, out failure)) return false;
        }
        var lich = world.Boss?.Lich;
        if (lich is not null)
        {
            if (lich.TornadoAlive && _staging.HasCapacity)
            {
                var pose = MakePose(lich.TornadoId, BossMotion, lich.TornadoAt, world.Tick, fresh);
                if (!_staging.Add(pose, out failure)) return false;
            }
            if (lich.ChainAlive && _staging.HasCapacity)
            {
                var pose = MakePose(lich.ChainId, BossMotion, lich.ChainAt, world.Tick, fresh);
                if (!_staging.Add(pose, out failure)) return false;
            }
            foreach (var path in lich.Paths)
            {
                if (!_staging.HasCapacity) break;
                // A path pose keeps only its front, as X, with Y at zero.
                var pose = MakePose(path.SourceId, BossMotion, new(path.Front, SimScalar.Zero), world.Tick, fresh);
                if (!_staging.Add(pose, out failure)) return false;
            }
        }
        var orbs = world.Boss?.Hound.Orbs;
        if (orbs is not null)
            for (var i = 0; i < orbs.Count && _staging.HasCapacity; i++)
            {
                var orb = orbs[i];
                var pose = MakePose(VolleyKey(orb, i), VolleyOrb, orb.Position, world.Tick, fresh);
                if (!_staging.Add(pose, out failure)) return false;
            }
        // Clearing before the swap leaves the new frame as the only history and moves the render
        // tick up to it.
        if (fresh) { ClearHistory(); _renderTick = world.Tick; }
        // The new frame enters the ring, and the frame it overwrites becomes the next staging
        // buffer.
        var free = _history[_next];
        _history[_next] = _staging;
        _staging = free;
        _next = (_next + 1) % _history.Length;
        _count = Math.Min(_count + 1, _history.Length);
        Epoch = epoch; Sequence = sequence; LatestTick = world.Tick;
        // Pending teleports were consumed by MakePose during this capture.
        _pendingSnaps.Clear();
        _effectEndpoints.Clear();
        if (effectEnds is not null)
            for (var i = 0; i < effectEnds.Count; i++)
            {
                var end = effectEnds[i];
                // Only projectiles or moving effects keep an end point to glide toward after they
                // vanish.
                if (end.State.Body == Body.Projectile || end.State.Velocity != Vec2.Zero)
                    _effectEndpoints[end.State.Id] = (end.Tick, end.State.Position);
            }
        // Prediction is dropped once the local player is missing, no longer a player pose, or
        // ineligible.
        if (_localId != 0 && (!Latest(_localId, out var localPose) || localPose.Kind != Player || (localPose.Flags & Eligible) == 0))
            ClearLocalPrediction();
        failure = AuthorityGameFailure.None;
        return true;
    }
    /// <summary>
    /// Negative keys keep volley orbs apart from positive entity ids; orb 5 spawned at tick 10
    /// gives -(1 + 40 + 1) = -42.
    /// </summary>
    static long VolleyKey(HoundOrb orb, int index) => -(1 + orb.SpawnTick * 4L + (index % 4));
    Pose MakePose(long id, byte kind, Vec2 position, int tick, bool fresh)
    {
        var pose = new Pose { Id = id, Kind = kind, Position = position, SnapTick = tick };
        if (!fresh && Latest(id, out var old) && old.Kind == kind)
        {
            if (id < 0 || !_pendingSnaps.Contains((int)id))
            {
                pose.SnapTick = old.SnapTick;
                if (kind is Player or Enemy)
                {
                    // LatestTick still holds the previous capture here. The allowed jump is the
                    // discontinuity distance plus twice a dash's travel over the gap, with the gap
                    // clamped to 1 to 6 ticks; a larger move starts a new snap.
                    var ticks = Math.Min(MaxExtrapolationTicks * 2, Math.Max(1L, (long)tick - LatestTick));
                    var limit = _discontinuityMetres + (float)Tuning.DashSpeed * (float)Tuning.TickSeconds * (double)ticks * 2d;
                    // Squared distance is compared with the squared limit, so no square root is
                    // needed.
                    var dx = (double)(float)position.X - (float)old.Position.X;
                    var dy = (double)(float)position.Y - (float)old.Position.Y;
                    if (dx * dx + dy * dy > limit * limit) pose.SnapTick = tick;
                }
            }
        }
        return pose;
    }
    static bool MovingStage(AiStage stage)
        => stage is AiStage.Chase or AiStage.Retreat or AiStage.Wander or
            AiStage.Rush or AiStage.Dash or AiStage.Idle;
    /// <summary>
    /// Any finite tick is accepted; Resolve never renders a pose before its snap tick.
    /// </summary>
    public void SetRenderTick(double tick)
    {
        if (double.IsNaN(tick) || double.IsInfinity(tick)) throw new ArgumentOutOfRangeException(nameof(tick));
        _renderTick = tick;
    }
    /// <summary>
    /// Epoch and Sequence survive, so later captures must still advance; with no frames left, the
    /// next capture is fresh.
    /// </summary>
    public void Reset() { ClearHistory(); _renderTick = Math.Max(0, LatestTick); }
    void ClearHistory()
    {
        _next = _count = 0;
        _pendingSnaps.Clear();
        _effectEndpoints.Clear();
        ClearLocalPrediction();
    }
    /// <summary>
    /// Only positive ids are accepted, and the set is bounded by maxActors; the id snaps on the
    /// next capture.
    /// </summary>
    public bool MarkTeleport(int id)
    {
        if (id < 1 || (_pendingSnaps.Count == _maxActors && !_pendingSnaps.Contains(id))) return false;
        _pendingSnaps.Add(id);
        if (_localId == id) ClearLocalPrediction();
        return true;
    }
    /// <summary>
    /// Acts at once, unlike MarkTeleport, by moving the snap to the newest frame, so older frames
    /// stop blending for that id.
    /// </summary>
    public bool ForceSnap(int id)
    {
        if (_count == 0) return false;
        var latest = _history[(_next + _history.Length - 1) % _history.Length];
        var index = latest.Find(id);
        if (index < 0) return false;
        latest.Poses[index].SnapTick = latest.Tick;
        if (_localId == id) ClearLocalPrediction();
        return true;
    }
    public bool SetLocalPrediction(int id, Vec2 position, Vec2 facing)
    {
        if (!Latest(id, out var latest) || (latest.Kind != Player || (latest.Flags & Eligible) == 0)) return false;
        _localId = id;
        _localPosition = position;
        // A near-zero facing is replaced by the last confirmed facing.
        _localFacing = facing.LengthSquared > SimScalar.FromRaw(42L) ? facing.Normalized() : latest.Facing;
        return true;
    }
    public void ClearLocalPrediction() { _localId = 0; _localPosition = _localFacing = default; }
    bool Latest(long id, out Pose pose)
    {
        pose = default;
        if (_count == 0) return false;
        var frame = _history[(_next + _history.Length - 1) % _history.Length];
        var index = frame.Find(id);
        if (index < 0) return false;
        pose = frame.Poses[index];
        return true;
    }
    bool Resolve(long id, out Pair pair, out Pose latest)
    {
        pair = default;
        if (!Latest(id, out latest)) return false;
        // Clamping to the snap tick keeps a pose from blending with frames before a discontinuity.
        var render = Math.Max(_renderTick, latest.SnapTick);
        var hasOld = false; var hasNew = false; var hasPrevious = false;
        Pose old = default, next = default, previous = default;
        int oldTick = 0, nextTick = 0, previousTick = 0;
        // Frames are walked oldest to newest: old ends as the newest frame at or before render,
        // previous as the one before it, and next as the first frame after render.
        var first = (_next + _history.Length - _count) % _history.Length;
        for (var i = 0; i < _count; i++)
        {
            var frame = _history[(first + i) % _history.Length];
            if (frame.Tick < latest.SnapTick) continue;
            var slot = frame.Find(id);
            if (slot < 0 || frame.Poses[slot].Kind != latest.Kind) continue;
            var pose = frame.Poses[slot];
            if (frame.Tick <= render)
            {
                if (hasOld && frame.Tick > oldTick)
                {
                    previous = old;
                    previousTick = oldTick;
                    hasPrevious = true;
                }
                old = pose;
                oldTick = frame.Tick;
                hasOld = true;
            }
            else if (!hasNew)
            {
                next = pose;
                nextTick = frame.Tick;
                hasNew = true;
            }
        }
        // Example: old at tick 10, next at 12 and render 11.5 give weight 0.75. With no newer
        // frame, two eligible frames extrapolate along their segment: previous at 8, old at 10 and
        // render 13 give weight 1 + 3/2 = 2.5, and later render ticks keep that cap. Otherwise the
        // single known pose is held.
        if (hasOld && hasNew) pair = new() { A = old, B = next, Weight = (float)((render - oldTick) / (nextTick - oldTick)) };
        else if (hasOld)
        {
            // Continue the last finite segment for up to three ticks.
            if (hasPrevious && oldTick > previousTick && (old.Flags & previous.Flags & Eligible) != 0)
                pair = new() { A = previous, B = old, Weight = 1f + (float)(Math.Min(MaxExtrapolationTicks, Math.Max(0.0, render - oldTick)) / (oldTick - previousTick)) };
            else pair = new() { A = old, B = old };
        }
        else if (hasNew) pair = new() { A = next, B = next };
        else pair = new() { A = latest, B = latest };
        return true;
    }
    public bool TryPosition(int id, out Vec2 position)
    {
        // Ids missing from the newest frame fall back to an ended effect's glide; local prediction
        // replaces only the blended position.
        if (!Resolve(id, out var pair, out _)) return TryEndingEffectPosition(id, out position);
        position = _localId == id ? _localPosition : Mix(pair.A.Position, pair.B.Position, pair.Weight);
        return true;
    }
    bool TryEndingEffectPosition(int id, out Vec2 position)
    {
        position = default;
        if (!_effectEndpoints.TryGetValue(id, out var end)) return false;
        // Once render reaches the end tick the end point is final. Otherwise frames before the end
        // tick are walked newest to oldest: one at or before render is blended toward the end,
        // while a later one becomes the new end. Example: end at tick 20, pose at 18 and render 19
        // give the halfway point.
        if (_renderTick >= end.Tick) { position = end.Position; return true; }
        for (var i = 1; i <= _count; i++)
        {
            var frame = _history[(_next + _history.Length - i) % _history.Length];
            if (frame.Tick >= end.Tick) continue;
            var slot = frame.Find(id);
            if (slot < 0 || frame.Poses[slot].Kind != Effect) continue;
            var previous = frame.Poses[slot].Position;
            if (frame.Tick <= _renderTick)
            {
                position = Mix(previous, end.Position, (float)((_renderTick - frame.Tick) / (end.Tick - frame.Tick)));
                return true;
            }
            end = (frame.Tick, previous);
        }
        position = end.Position;
        return true;
    }
    public bool TryVolleyPosition(HoundOrb orb, int index, out Vec2 position)
    {
        position = default;
        if (!Resolve(VolleyKey(orb, index), out var pair, out _)) return false;
        position = Mix(pair.A.Position, pair.B.Position, pair.Weight);
        return true;
    }
    public bool TryFacing(int id, out Vec2 facing)
    {
        facing = default;
        if (!Resolve(id, out var pair, out var latest) || (latest.Flags & Facing) == 0) return false;
        if (_localId == id) { facing = _localFacing; return true; }
        // Weight is capped at 1 so facing never extrapolates, then renormalised; a near-zero blend
        // falls back to the newer pose's facing.
        facing = Mix(pair.A.Facing, pair.B.Facing, Math.Min(1f, pair.Weight));
        facing = facing.LengthSquared > SimScalar.FromRaw(42L) ? facing.Normalized() : pair.B.Facing;
        return true;
    }
    public bool TryShieldOffset(int id, out SimScalar offset)
    {
        offset = default;
        if (!Resolve(id, out var pair, out var latest) || (latest.Flags & Shield) == 0) return false;
        // Blends only when both ends carry a shield; otherwise the newest value is used.
        offset = (pair.A.Flags & pair.B.Flags & Shield) != 0
            ? pair.A.ShieldOffset + (pair.B.ShieldOffset - pair.A.ShieldOffset) * SimScalar.FromSingle(Math.Min(1f, pair.Weight))
            : latest.ShieldOffset;
        return true;
    }
    public bool TryAttackPoint(int id, out Vec2 point)
    {
        point = default;
        if (!Resolve(id, out var pair, out var latest) || (latest.Flags & Attack) == 0) return false;
        point = (pair.A.Flags & pair.B.Flags & Attack) != 0
            ? Mix(pair.A.AttackPoint, pair.B.AttackPoint, Math.Min(1f, pair.Weight))
            : latest.AttackPoint;
        return true;
    }
    static Vec2 Mix(Vec2 a, Vec2 b, float weight) => a + (b - a) * SimScalar.FromSingle(weight);

    /// <summary>
    /// Open-addressed hash of poses by id with linear probing. The table is a power of two at least
    /// twice maxActors, so it is at most half full and every probe reaches an empty slot; 2048
    /// actors give 4096 slots.
    /// </summary>
    sealed class PoseFrame
    {
        public readonly Pose[] Poses;
        /// <summary>
        /// Holds the pose index plus one, so zero marks an empty slot.
        /// </summary>
        readonly int[] _index;
        int _count;
        public int Tick;
        public PoseFrame(int maxActors)
        {
            Poses = new Pose[maxActors];
            var capacity = 2;
            while (capacity < maxActors * 2) capacity <<= 1;
            _index = new int[capacity];
        }
        /// <summary>
        /// Only the index is zeroed; stale poses at or beyond _count become unreachable.
        /// </summary>
        public void Clear() { _count = 0; Array.Clear(_index, 0, _index.Length); }
        public bool HasCapacity => _count < Poses.Length;
        /// <summary>
        /// Multiplicative hash of the id's low 32 bits, masked to the power-of-two table size.
        /// </summary>
        int Slot(long id) => (int)((uint)id * 2654435761u & (_index.Length - 1));
        public int Find(long id)
        {
            for (var slot = Slot(id); _index[slot] != 0; slot = (slot + 1) & (_index.Length - 1))
            {
                var index = _index[slot] - 1;
                if (Poses[index].Id == id) return index;
            }
            return -1;
        }
        public bool Add(Pose pose, out AuthorityGameFailure failure)
        {
            failure = AuthorityGameFailure.None;
            // Ids below 1 are refused except for volley orbs, which use negative keys.
            if (pose.Id < 1 && pose.Kind != VolleyOrb) failure = AuthorityGameFailure.InvalidKey;
            else if (Find(pose.Id) >= 0) failure = AuthorityGameFailure.DuplicateKey;
            else if (_count == Poses.Length) failure = AuthorityGameFailure.RecordLimit;
            if (failure != AuthorityGameFailure.None) return false;
            var slot = Slot(pose.Id);
            while (_index[slot] != 0) slot = (slot + 1) & (_index.Length - 1);
            Poses[_count] = pose;
            // Poses are appended in order and never removed singly; only Clear empties the frame.
            _index[slot] = ++_count;
            return true;
        }
    }
    struct Pair { public Pose A, B; public float Weight; }
    struct Pose
    {
        public long Id;
        public int SnapTick;
        public byte Kind;
        public byte Flags;
        public Vec2 Position, Facing, AttackPoint;
        public SimScalar ShieldOffset;
    }
}
