/*
 * Draws the lich's attacks each frame from the simulation's boss state. Moves reads the current
 * attack and its stage, then calls one painter per move; the painters here turn sim positions into
 * telegraph shapes for the painter and spawn ice spikes, mist and glints. Drawing keeps memory
 * across frames: per-shot dictionaries keyed by hostile id, a lane-reach cache keyed by spiral
 * start and seat, and tick snapshots of the tornado. That memory is pruned when the sim stops
 * reporting a thing, and ClearMoves wipes it outright. Describe separately fills a caller's list
 * with an attack's static telegraph shapes.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using Rng = UnityEngine.Random;
using Shake = Conflux.Presentation.FeedbackRules.ShakeTier;

namespace Conflux.Presentation
{
    /// <summary>The boss, made manifest.</summary>
    [DefaultExecutionOrder(100)]
    public sealed partial class LichView : MonoBehaviour, IBossPresence
    {
        /// <summary>
        /// Target of every Paint call in this part; the lanes, rings and arcs built here only show
        /// once handed to it.
        /// </summary>
        BossTelegraphs _guide;

        #region Moves

        /// <summary>
        /// Metres along a flying spiral line between spikes. For example, a new line starts at
        /// -0.6, so by 3.2 m of travel it has dropped spikes at 0.4, 1.4 and 2.4 m.
        /// </summary>
        const float LineSpikeEvery = 1f;
        const float LineSpikeSide = 0.3f;                             // sideways shrug, metres
        const float TraceRiseSeconds = 0.3f;
        const float WaveSpikeEvery = 0.55f;
        const float FootEvery = 0.8f;
        const float FootStride = 0.25f;

        const float FunnelHeight = 4.6f;
        const float FunnelWaist = 0.4f;
        const float FunnelMouth = 1.7f;
        /// <summary>
        /// BuildFunnel tops the shard pool up to this count, reusing shards already made.
        /// </summary>
        const int FunnelShards = 36;
        const int FunnelStrands = 3;

        const float WebSpikeEvery = 0.8f;
        const float WebFlashSeconds = 0.5f;
        const int WebSpikes = 150;

        /// <summary>
        /// SpiralLines removes an entry once its shot no longer appears among the hostiles, so ids
        /// do not pile up.
        /// </summary>
        readonly Dictionary<int, float> _lineSpiked = new Dictionary<int, float>();    // how far each salvo line has spiked
        readonly HashSet<int> _lineSeen = new HashSet<int>();                          // live spiral-line ids this frame
        readonly List<int> _lineGone = new List<int>();                                // …and the ids to drop
        readonly Dictionary<int, Front> _fronts = new Dictionary<int, Front>();
        readonly HashSet<int> _frontSeen = new HashSet<int>();
        readonly List<int> _frontGone = new List<int>();
        readonly List<Vec2> _ahead = new List<Vec2>();
        readonly List<Vec2> _dropped = new List<Vec2>();
        readonly List<float> _aheadAt = new List<float>();
        readonly List<Vector4[]> _tracePoly = new List<Vector4[]>();

        /// <summary>
        /// A change in LichState.TornadoId makes Tornado reset its tracking and rebuild the funnel.
        /// ClearMoves sets this to 0, so the next live tornado with a non-zero id counts as new.
        /// </summary>
        int _tornadoId;
        int _tornadoTick;
        int _tornadoNextSeen;
        /// <summary>
        /// Tornado positions at the previous and current sim tick; they are lerped by the loop's
        /// alpha when the loop owns the simulation.
        /// </summary>
        Vec2 _tornadoPrev, _tornadoCur;
        /// <summary>
        /// Time.time stamps: the hit flash fades over 0.18 s from _tornadoHitAt, and the funnel
        /// grows in over 0.3 s from _tornadoBorn.
        /// </summary>
        float _tornadoHitAt, _tornadoBorn;
        /// <summary>
        /// Pooled shard transforms. ClearMoves hides them, and BuildFunnel reactivates and tops
        /// them up, so they are reused rather than recreated.
        /// </summary>
        readonly List<Transform> _funnel = new List<Transform>();
        float _mistCarry;
        float _swirlCarry;

        Vector3 _tornadoLast;
        /// <summary>
        /// Copied from the sim every frame the tornado lives and read once by TornadoEnded to
        /// choose a quiet or a full ending, then zeroed.
        /// </summary>
        int _tornadoEndTickSeen;
        float _tornadoEndAt;
        bool _tornadoQuiet;

        readonly Vec2[] _webFrom, _webTo;
        int _webLines;
        int _webStartSeen;                                        // tick the wind-up began
        float _webStruckAt;
        Vec2 _pillarSeat;                                          // seat the cached pillars were cut for
        Vec2[] _pillarsAt;                                         //   …and their centres

        /// <summary>
        /// Seconds of warning before a spiral lane fires. Lanes further off are not drawn; nearer
        /// ones brighten linearly as firing comes closer.
        /// </summary>
        public const float SpiralLaneLead = 0.5f;
        const float SpiralLaneFaint = 0.12f;
        readonly Dictionary<int, float> _lineReach = new Dictionary<int, float>();
        /// <summary>
        /// Per-lane reach cache indexed by lane number modulo its length; NaN marks a slot not yet
        /// computed for the current key.
        /// </summary>
        readonly float[] _laneReach;
        int _laneReachStart;
        Vec2 _laneReachAt;
        Vec2 _laneReachFrom;
        readonly List<QueuedSpike> _spikeQueue = new List<QueuedSpike>();
        const float WebEruptSeconds = 0.14f;
        /// <summary>
        /// Spike budget per frame shared by all spiral lines; a line that outruns it skips ahead
        /// instead of catching up later.
        /// </summary>
        const int SpikesPerFrame = 40;
        const float StrikeRiseSeconds = 0.09f;
        const float StrikeSpikeWidth = 1.3f;
        const float StrikeSpikeFlash = 0.55f;

        Material _shadowMaterial;
        readonly MeshRenderer[] _shadows;
        readonly Mesh[] _shadowMeshes;
        Vec2 _shadowLight;
        Vec2 _shadowSeat;
        readonly List<(Renderer, ShadowCastingMode)> _pillarCasters = new List<(Renderer, ShadowCastingMode)>();
        bool _pillarShadowsHidden;
        int _pillarLookFrame;

        const float WinterBlastSeconds = 0.45f;
        const float WinterFadeSeconds = 0.45f;
        float _stormMist;
        float _stormSnow;
        float _blastMist;
        Transform _dome;
        MeshRenderer _domeRenderer;
        MaterialPropertyBlock _domeBlock;
        float _domeRise;
        float _domeFlashAt;
        Transform _orbCore;
        Transform _orbHalo;
        ParticleSystem _orbTrail;
        Camera _orbCamera;
        Vector3 _orbTrailAt;
        int _chainId;
        int _chainTick;
        Vec2 _chainPrev;
        Vec2 _chainCur;
        float _chainBorn;

        public const float WallRiseSeconds = 0.1f;
        public const float WallSinkSeconds = 0.4f;
        const float WallPeak = 2.45f;
        const float WallShoulder = 1.8f;
        const int WallShards = 10;
        public const int MaxFragments = 120;
        const float WallFlashSeconds = 0.5f;
        readonly List<WallSlot> _wallSlots = new List<WallSlot>();
        readonly List<RimeWall> _wallsSeen = new List<RimeWall>();
        readonly List<RimeWall> _wallsFlash = new List<RimeWall>();
        float _wallsBurstAt;
        float _wallRise;
        float _wallCharge;
        readonly Mesh[] _wallMeshes;
        readonly List<Vector3>[] _wallCrests;
        readonly List<Vec2> _vPoints = new List<Vec2>();
        readonly List<float> _vAt = new List<float>();
        readonly List<Vector4[]> _vBands = new List<Vector4[]>();
        readonly List<Vector4[]> _vFlashes = new List<Vector4[]>();
        readonly List<Fragment> _fragments = new List<Fragment>();
        readonly Stack<Fragment> _spareFragments = new Stack<Fragment>();

        /// Pillar centres for this seat, cut once per seat, so every reader
        /// in a frame sees the same positions. The array is shared; never write it.
        Vec2[] Pillars(Vec2 seat)
        {
            // Compares seat components exactly, so any change in seat recuts; while nothing is
            // cached the first call cuts too.
            if (_pillarsAt == null || seat.X != _pillarSeat.X || seat.Y != _pillarSeat.Y)
            {
                _pillarsAt = RoomGen.GravePillars(seat);
                _pillarSeat = seat;
            }
            return _pillarsAt;
        }

        float _conduct;

        Vector3[] _crystalAt;
        float _wakeCarry;

        [SerializeField] EnemyView _enemy;
        [SerializeField] Transform _model;
        [SerializeField] Renderer[] _skin;
        [SerializeField] Renderer[] _eyes;
        [SerializeField] Renderer[] _ice;
        [SerializeField] Transform _robe;        // the torn hem's pivot
        [SerializeField] Transform _cape;        // the shoulder drape
        [SerializeField] Transform _orbit;       // the lesser stars' pivot
        [SerializeField] Renderer[] _crystals;
        [SerializeField] Renderer[] _glowCards;
        [SerializeField] Color[] _glowColours;
        [SerializeField] float[] _glowKinds;
        [SerializeField] ParticleSystem _mist;
        [SerializeField] ParticleSystem _motes;
        [SerializeField] ParticleSystem[] _handFrost;
        [SerializeField] ParticleSystem _burst;
        [SerializeField] ParticleSystem _glints;
        [SerializeField] Light _light;
        Transform _spine, _chest, _head;
        Transform _upperL, _upperR, _foreL, _foreR;
        Transform _handL, _handR;
        Transform _shapes;
        GameLoop _loop;
        EffectLibrary _fx;
        System.Action<Vec2, Shake, float> _onImpact;
        System.Action<Vec2, Shake> _onShake;
        BossTelegraphs _tele;
        BossTelegraphs _winter;
        LichFrostView _frost;
        readonly BossAttackVfx _attackVfx = new BossAttackVfx();
        MaterialPropertyBlock _block;
        Vector3 _baseScale;
        float _born, _deadAt, _hitAt, _sunk;
        float _presence;
        bool _wasInRift;
        int _confirmedWindStart;
        bool _dead, _discarded, _cancelSeen;
        bool _poseSeeded, _settled;
        BossPhase _phaseSeen;
        LichLook.Pose _pose;
        LichLook.Pose _castEntry;
        StateId _castEntryState;
        int _castEntryTick;
        readonly List<BossTelegraphs.Shape> _live = new List<BossTelegraphs.Shape>();
        readonly List<BossTelegraphs.Shape> _one = new List<BossTelegraphs.Shape>(1);
        float _orbitTurn;
        float _launch;
        const float LaunchOut = 0.45f;
        int _launchStart, _launchSign, _launchTier;
        Vec2 _launchFrom;
        float _pulseAt;
        StateId _stateSeen;
        int _stateStartSeen;
        Vec2 _lastCentre;
        bool _hadCentre;
        float _glide;                                           // how far she has moved on from her seat this state (m)
        int _introBeat;
        Quaternion _robeRest, _capeRest;
        Quaternion _spineRest, _chestRest, _headRest;
        Quaternion _upperLRest, _upperRRest, _foreLRest, _foreRRest;
        public const float RearSeconds = 0.9f;
        public const float ShatterSeconds = 1.7f;
        public const float CreepShatterRadius = 3f;
        const float EnterLate = 0.25f;
        const float WakePerMetre = 9f;
        const float GlideEase = 6f;

        readonly List<Spike> _spikes = new List<Spike>();
        public const int MaxLiveSpikes = 220;
        readonly Stack<Spike> _spareSpikes = new Stack<Spike>();
        Mesh _spikeMesh;
        Material _iceMaterial;
        const int EruptSpikes = 170;
        const int EruptBursts = 16;
        const float EruptSpacing = 0.9f;
        const float EruptBurstEvery = 3.5f;

        Vec2 _deadSim;
        Vector3 _deadFloor;
        float _deadY;
        bool _shattered;
        float _shatteredAt;
        readonly List<Piece> _pieces = new List<Piece>();
        #endregion

        /// <summary>Drop every move's tracked state — salvo lines, wells, queued
        /// spikes, walls and the tornado's funnel — so a stun shows nothing of
        /// her attacks until she stands.</summary>
        void ClearMoves()
        {
            _lineSpiked.Clear();
            _lineReach.Clear();
            // Changing the start key makes the next LaneReach call refill its cache instead of
            // reusing the old spiral's reaches.
            _laneReachStart = int.MinValue;
            _fronts.Clear();
            _webLines = 0;
            // Negative infinity puts the last web strike infinitely far in the past.
            _webStruckAt = float.NegativeInfinity;
            _spikeQueue.Clear();
            DispelWalls();
            _wallsBurstAt = float.NegativeInfinity;
            _wallsFlash.Clear();
            // Shards are hidden, not destroyed, so BuildFunnel can reuse them; destroyed ones are
            // skipped here and dropped there.
            foreach (Transform shard in _funnel)
            {
                if (shard != null)
                {
                    shard.gameObject.SetActive(false);
                }
            }
            // With the end tick zeroed, TornadoTimedOut returns false, so a tornado that ends
            // after this shows only the quiet puff.
            _tornadoId = 0;
            _tornadoEndTickSeen = 0;
            ClearStand();
        }

        void Moves(SimWorld world, BossState s, StateId id, EnemyState body, Vec2 centre, int tier, float phase, bool winding, float dt)
        {
            // Time in sim seconds from the visual tick rather than Time.time; it drives the
            // tornado arcs' spin, so the arcs follow sim time.
            float now = _loop.VisualTick * (float)Tuning.TickSeconds;
            bool active = id.Stage == AiStage.Active;
            // Lanes show through both the wind-up and the active stage; the warning tick is passed
            // as a fractional tick, so brightening is smooth between ticks.
            if (id.Attack == AiAttack.RimeSpiral && (winding || active))
                SpiralLanes(s, id, body, centre, tier, _loop.WarningTick);
            // Runs whatever the current attack, so lines still flying after the state changes keep
            // spiking until they vanish and are pruned.
            SpiralLines(world, s);
            if (id.Attack == AiAttack.FrostTornado && winding)
            {
                // The pull ring fades in over the first 40% of the wind-up: phase times 2.5
                // reaches 1 at phase 0.4 and clamps there.
                var pull = BossTelegraphs.Ring(centre, (float)LichSpinMoves.PullRange(s), 0.1f);
                _guide.Paint(in pull, LichLook.Swirl, 0f, Mathf.Clamp01(phase * 2.5f), true);
            }
            Tornado(world, s, _loop.Alpha, now, dt);
            // During AbsoluteWinter the dome is hidden; under every other attack Dome keeps
            // updating it.
            if (id.Attack == AiAttack.AbsoluteWinter)
                HideDome();
            else
                Dome(s, centre, dt);
            Chain(world, s, _loop.Alpha, now);
            if (id.Attack == AiAttack.RimeTrace && winding)
                Footprints(s, phase);
            Waves(world, s, id, _loop.Alpha, dt);
            // The web is cached only while winding; WebFlash and WallFlash run every frame, so
            // flashes play out after the state moves on.
            if (id.Attack == AiAttack.PillarWeb && winding)
                CacheWeb(s);
            WebFlash();
            WallFlash();
        }

        /// The spiral's coming lanes, each brightening as its firing tick nears.
        void SpiralLanes(BossState s, StateId id, EnemyState body, Vec2 centre, int tier, float fine)
        {
            LichState lich = s.Lich;
            // Nothing to draw without a spin direction, or when the start vector is too short
            // (under a small fixed threshold) to normalise.
            if (lich.SpinSign == 0 || lich.SpinStart.LengthSquared < SimScalar.FromRaw(4294L)) return;
            Vec2 start = lich.SpinStart.Normalized();
            int lines = LichSpinMoves.SpiralLines(tier);
            bool active = id.Stage == AiStage.Active;
            int first = active ? lich.LinesFired : 1;
            if (first >= lines) return;
            // While winding, the state's end tick is when the active stage begins; while active,
            // its start tick is.
            int activeStart = active ? s.Ai.StateStartTick : s.Ai.StateEndTick;
            float half = (float)(Tuning.LichSpiralWidth * SimScalar.Half);
            for (int k = first; k < lines; k++)
            {
                // Seconds until line k fires, measured against the fractional tick; a negative
                // value means it is due or late.
                float until = (LichSpinMoves.SpiralLineTick(activeStart, tier, k) - fine) * (float)Tuning.TickSeconds;
                // The loop stops at the first lane further off than the lead and treats every
                // later lane as later still.
                if (until > SpiralLaneLead) break;
                // For example, 0.25 s out gives near 0.5, and alpha is scaled by lerp(0.12, 1,
                // 0.5) = 0.56; a late lane clamps to full brightness.
                float near = Mathf.Clamp01(1f - until / SpiralLaneLead);
                Color colour = EnemyLook.TelegraphColour;
                colour.a *= Mathf.Lerp(SpiralLaneFaint, 1f, near);
                // Lane k is the start direction turned by SpinSign times k steps of the spiral's
                // step angle, renormalised after the float rotation.
                Vec2 dir = Rotate(start, (float)((SimScalar)(lich.SpinSign * k) * Tuning.LichSpiralStepDegrees)).Normalized();
                // Lanes begin at the body's rim, not at its centre.
                Vec2 from = centre + dir * body.Radius;
                var lane = BossTelegraphs.Lane(from, from + dir * SimScalar.FromSingle(LaneReach(s, activeStart, centre, start, k, from, dir, half)), half);
                _guide.Paint(in lane, colour, 0f, 1f, true);
            }
        }

        /// <summary>
        /// Two short strokes running back from the tip, each offset sideways by spread; colour
        /// alpha is raised 1.6× and capped at 1 so the head reads above its lane.
        /// </summary>
        void Arrowhead(Vec2 tip, Vec2 dir, float length, float spread, Color colour, float fade)
        {
            // dir turned a quarter turn counter-clockwise, giving the sideways axis.
            Vec2 side = new Vec2(-dir.Y, dir.X);
            colour.a = Mathf.Min(1f, colour.a * 1.6f);
            var left = BossTelegraphs.Lane(tip, tip - dir * SimScalar.FromSingle(length) + side * SimScalar.FromSingle(spread), 0.11f);
            _guide.Paint(in left, colour, 0f, Mathf.Clamp01(fade), false);
            var right = BossTelegraphs.Lane(tip, tip - dir * SimScalar.FromSingle(length) - side * SimScalar.FromSingle(spread), 0.11f);
            _guide.Paint(in right, colour, 0f, Mathf.Clamp01(fade), false);
        }

        /// Spikes along each flying spiral line, and the strip still ahead of it.
        void SpiralLines(SimWorld world, BossState s)
        {
            _lineSeen.Clear();
            float half = (float)(Tuning.LichSpiralWidth * SimScalar.Half);
            // One budget for every line this frame, so many lines together still add at most
            // SpikesPerFrame spikes.
            int budget = SpikesPerFrame;
            for (int i = 0; i < world.Hostiles.Count; i++)
            {
                HostileState shot = world.Hostiles[i];
                // Only live spiral-line shots owned by this boss are tracked.
                if (shot.Dead || shot.BossShot != BossShot.SpiralLine || shot.OwnerId != EnemyId) continue;
                _lineSeen.Add(shot.Id);
                Vec2 dir = shot.Direction;
                // The launch point is rebuilt by backing the shot's position off along its
                // direction by the distance it has travelled.
                Vec2 origin = shot.Position - dir * shot.Travelled;
                Vec2 at = _loop.Interpolated(shot.Id, shot.Position);
                // Distance uses the interpolated position projected on the flight direction,
                // clamped at zero so a spike never lands behind the origin.
                float travelled = Mathf.Max(0f, (float)Vec2.Dot(at - origin, dir));
                // A new line starts at -0.6, so its first spike sits 0.4 m from the origin.
                if (!_lineSpiked.TryGetValue(shot.Id, out float spiked)) spiked = -0.6f;
                Vec2 side = new Vec2(-dir.Y, dir.X);
                // Leans each spike forward along the flight.
                Vector3 lean = SimSpace.ToWorld(dir, 0f) * 0.45f + Vector3.up;
                while (spiked + LineSpikeEvery <= travelled && budget > 0)
                {
                    spiked += LineSpikeEvery;
                    budget--;
                    Vec2 spot = origin + dir * SimScalar.FromSingle(spiked) + side * SimScalar.FromSingle(Rng.Range(-LineSpikeSide, LineSpikeSide));
                    AddSpike(spot, Rng.Range(0.75f, 1.15f), lean, Rng.Range(0.45f, 0.6f), false, false, 0.1f, 0.55f, 0f);
                    // About half the spikes also throw glints.
                    if (Rng.value < 0.5f)
                        Glints(SimSpace.ToWorld(spot, 0.4f), 4, 0.35f, 2.5f);
                }
                // If the budget ran out, the backlog is dropped. For example, travelled 10 with
                // spiked 2 becomes spiked 9, so only the spike at 10 remains due.
                if (spiked + LineSpikeEvery <= travelled) spiked = travelled - LineSpikeEvery;
                _lineSpiked[shot.Id] = spiked;
                if (!_lineReach.TryGetValue(shot.Id, out float reach))
                    _lineReach[shot.Id] = reach = Reach(s, origin, dir, (float)(Tuning.BossArenaRadius * SimScalar.Two), half);
                // Seconds in flight; a zero speed counts as 1 s, which leaves the strip at its
                // faint end.
                float flown = shot.Speed > SimScalar.Zero ? travelled / (float)shot.Speed : 1f;
                // The strip still ahead shows while more than 5 cm remains; its alpha falls from 1
                // to 0.55 over the first 0.3 s of flight.
                if (reach > travelled + 0.05f)
                {
                    var lane = BossTelegraphs.Lane(origin + dir * SimScalar.FromSingle(travelled), origin + dir * SimScalar.FromSingle(reach), half);
                    _guide.Paint(in lane, EnemyLook.TelegraphColour, 0f, Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(flown / 0.3f)), true);
                }
            }
            // Ids are gathered first and removed after, because a Dictionary cannot change while
            // its keys are being enumerated.
            _lineGone.Clear();
            foreach (int lineId in _lineSpiked.Keys)
                if (!_lineSeen.Contains(lineId)) _lineGone.Add(lineId);
            foreach (int lineId in _lineGone)
                _lineSpiked.Remove(lineId);
            _lineGone.Clear();
            foreach (int lineId in _lineReach.Keys)
                if (!_lineSeen.Contains(lineId)) _lineGone.Add(lineId);
            foreach (int lineId in _lineGone)
                _lineReach.Remove(lineId);
        }

        /// Each lane's reach, cached until the spiral, her seat or its start changes.
        float LaneReach(BossState s, int activeStart, Vec2 centre, Vec2 start, int k, Vec2 from, Vec2 dir, float half)
        {
            // The cache is keyed on the spiral's start tick, its start direction (compared
            // exactly) and her seat, which may drift only a small fixed distance before reaches
            // are recomputed.
            if (activeStart != _laneReachStart || Vec2.Distance(centre, _laneReachAt) > SimScalar.FromRaw(42949672L)
                || start.X != _laneReachFrom.X || start.Y != _laneReachFrom.Y)
            {
                _laneReachStart = activeStart;
                _laneReachAt = centre;
                _laneReachFrom = start;
                for (int i = 0; i < _laneReach.Length; i++)
                    _laneReach[i] = float.NaN;
            }
            // Lanes map into the cache by k modulo its length.
            int slot = k % _laneReach.Length;
            if (float.IsNaN(_laneReach[slot]))
                _laneReach[slot] = Reach(s, from, dir, (float)(Tuning.BossArenaRadius * SimScalar.Two), half);
            return _laneReach[slot];
        }

        void TornadoSpawned(Vec2 at)
        {
            // Burst of mist and glints where a new tornado appears.
            Mist(SimSpace.ToWorld(at, 0.4f), 40, 1.6f, 2.4f);
            Glints(SimSpace.ToWorld(at, 1.5f), 50, 1.4f, 4f);
        }

        /// <summary>
        /// True only with the boss present, an end tick seen (above zero) and that tick reached.
        /// For example, end 500 at tick 500 is true; at tick 498 it is false.
        /// </summary>
        public static bool TornadoTimedOut(int endTickSeen, int tickNow, bool bossThere)
        {
            return bossThere && endTickSeen > 0 && tickNow >= endTickSeen;
        }

        void TornadoEnded(Vec2 at)
        {
            _tornadoEndAt = Time.time;
            SimWorld world = _loop?.World;
            bool bossThere = world != null && world.Boss != null;
            // An ending that does not match the timeout counts as quiet; with no world, the tick
            // is taken as 0.
            _tornadoQuiet = !TornadoTimedOut(_tornadoEndTickSeen, world != null ? world.Tick : 0, bossThere);
            // Cleared so a later ending cannot reuse this end tick.
            _tornadoEndTickSeen = 0;
            // With no boss, only the timing is recorded and no effects are spawned.
            if (!bossThere) return;
            if (_tornadoQuiet)
            {
                // Quiet endings get a small puff of mist; a timed-out ending gets the larger mist
                // and glint burst below.
                Mist(SimSpace.ToWorld(at, 0.5f), 10, 1.2f, 0.8f);
                return;
            }
            Mist(SimSpace.ToWorld(at, 0.8f), 50, 2f, 2.6f);
            Glints(SimSpace.ToWorld(at, 2f), 70, 1.8f, 5f);
        }

        void Tornado(SimWorld world, BossState s, float alpha, float time, float dt)
        {
            LichState lich = s.Lich;
            // With no tornado alive the funnel fades out and nothing else is drawn.
            if (!lich.TornadoAlive)
            {
                FunnelFade(dt);
                return;
            }
            if (lich.TornadoId != _tornadoId)
            {
                _tornadoId = lich.TornadoId;
                _tornadoPrev = _tornadoCur = lich.TornadoAt;
                _tornadoTick = world.Tick;
                _tornadoNextSeen = lich.TornadoNextHitTick;
                _tornadoHitAt = Time.time;
                _tornadoBorn = Time.time;
                _tornadoEndAt = float.NegativeInfinity;
                _tornadoQuiet = false;
                BuildFunnel();
            }
            else if (world.Tick != _tornadoTick)
            {
                // After exactly one tick, the old current position becomes the lerp start; after a
                // larger jump both ends snap to the new spot, so it does not glide across skipped
                // ticks.
                _tornadoPrev = world.Tick == _tornadoTick + 1 ? _tornadoCur : lich.TornadoAt;
                _tornadoCur = lich.TornadoAt;
                _tornadoTick = world.Tick;
            }
            // A new next-hit tick marks a hit just landed, restarting the 0.18 s flash.
            if (lich.TornadoNextHitTick != _tornadoNextSeen)
            {
                _tornadoNextSeen = lich.TornadoNextHitTick;
                _tornadoHitAt = Time.time;
            }
            // Refreshed every live frame, so TornadoEnded sees the latest end tick.
            _tornadoEndTickSeen = lich.TornadoEndTick;

            // When the loop runs the sim, its own tick snapshots are lerped by alpha; otherwise
            // the loop's per-id interpolation gives the position.
            Vec2 at = _loop.OwnsSimulation
                ? _tornadoPrev + (_tornadoCur - _tornadoPrev) * SimScalar.FromSingle(alpha)
                : _loop.Interpolated(lich.TornadoId, lich.TornadoAt);
            float grown = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _tornadoBorn) / 0.3f));
            // Linear fade after a hit; for example, 0.09 s later hit is 0.5.
            float hit = Mathf.Clamp01(1f - (Time.time - _tornadoHitAt) / 0.18f);

            var core = BossTelegraphs.Circle(at, (float)LichSpinMoves.TornadoRadius);
            _guide.Paint(in core, EnemyLook.TelegraphColour, 0.5f * hit, 0.5f * grown, true);
            var pull = BossTelegraphs.Ring(at, (float)LichSpinMoves.PullRange(s), 0.1f);
            _guide.Paint(in pull, LichLook.Swirl, 0f, grown, true);
            // Three arcs at radii spread evenly (i/2 = 0, 0.5, 1) from just inside the pull range
            // to just outside the core.
            for (int i = 0; i < 3; i++)
            {
                float radius = Mathf.Lerp((float)(LichSpinMoves.PullRange(s) - SimScalar.FromRaw(1932735232L)),
                    (float)(LichSpinMoves.TornadoRadius + SimScalar.FromRaw(3221225472L)), i / 2f);
                var arc = BossTelegraphs.Ring(at, radius, 0.22f);
                arc.ArcCos = Mathf.Cos(2.3561945f);
                // Arcs start 120° apart and turn at 110, 180 and 250 degrees per second for i = 0,
                // 1, 2, wrapped into 0–360.
                arc.Yaw = Mathf.Repeat(i * 120f - time * (110f + 70f * i), 360f);
                Color swirl = LichLook.Swirl;
                swirl.a = Mathf.Min(1f, swirl.a * 1.7f);
                _guide.Paint(in arc, swirl, 0f, grown, false);
            }
            for (int i = 0; i < 2; i++)
            {
                // Two inner eddies at radii 0.9 and 1.5, starting 180° apart and turning at 420
                // and 330 degrees per second, flashing with each hit.
                var eddy = BossTelegraphs.Ring(at, 0.9f + 0.6f * i, 0.18f);
                eddy.ArcCos = Mathf.Cos(2.0943952f);
                eddy.Yaw = Mathf.Repeat(i * 180f - time * (420f - 90f * i), 360f);
                _guide.Paint(in eddy, LichLook.LiveIce, 0.3f * hit, 0.8f * grown, false);
            }
            DrawFunnel(at, time, dt, grown, (float)LichSpinMoves.PullRange(s));
        }

        void BuildFunnel()
        {
            // Unity reports destroyed objects as null; those are removed before the reuse pass.
            _funnel.RemoveAll(shard => shard == null);
            foreach (Transform shard in _funnel)
            {
                shard.gameObject.SetActive(true);
                // Reused shards restart tiny, as new ones do.
                shard.localScale = Vector3.one * 0.001f;
            }
            // Without a mesh, material or parent, only existing shards are reused and none are
            // made.
            if (_spikeMesh == null || _iceMaterial == null || _shapes == null) return;
            for (int i = _funnel.Count; i < FunnelShards; i++)
            {
                var go = new GameObject("TornadoShard");
                go.transform.SetParent(_shapes, false);
                go.AddComponent<MeshFilter>().sharedMesh = _spikeMesh;
                Renderer shardRenderer = go.AddComponent<MeshRenderer>();
                shardRenderer.sharedMaterial = _iceMaterial;
                // Funnel shards cast no shadows.
                shardRenderer.shadowCastingMode = ShadowCastingMode.Off;
                go.transform.localScale = Vector3.one * 0.001f;
                _funnel.Add(go.transform);
            }
        }

        /// <summary>
        /// Adds each shape for the attack to into; attacks without a case add nothing.
        /// </summary>
        void Describe(BossState s, StateId id, EnemyState body, Vec2 centre, int tier, List<BossTelegraphs.Shape> into)
        {
            SimScalar half = SimScalar.Half;
            SimScalar two = SimScalar.Two;
            switch (id.Attack)
            {
                case AiAttack.IceSpearVolley:
                {
                    int n = Tuning.Tier(Tuning.IceSpearCountTier, tier);
                    Vec2 face = s.Facing;
                    for (int i = 0; i < n; i++)
                    {
                        // The fan spreads evenly from minus half to plus half the fan angle. For
                        // example, a fan of 40° with n = 5 gives -20, -10, 0, 10 and 20. One spear
                        // flies straight ahead, which also avoids dividing by zero.
                        float a = n > 1 ? (float)(-Tuning.IceSpearFanDegrees * half + Tuning.IceSpearFanDegrees * (SimScalar)i / (SimScalar)(n - 1)) : 0f;
                        var dir = Rotate(face, a);
                        var from = centre + dir * body.Radius;
                        into.Add(BossTelegraphs.Lane(from, from + dir * SimScalar.FromSingle(Reach(s, from, dir,
                                (float)(Tuning.BossArenaRadius * two), (float)Tuning.IceSpearRadius)), (float)Tuning.IceSpearRadius));
                    }
                    break;
                }
                case AiAttack.RimeSpiral:
                {
                    var trail = s.Lich;
                    // Same guard as SpiralLanes: no spin direction or a start vector too short to
                    // normalise draws no lane.
                    if (trail.SpinSign == 0 || trail.SpinStart.LengthSquared < SimScalar.FromRaw(4294L)) break;
                    var d = trail.SpinStart.Normalized();
                    var from = centre + d * body.Radius;
                    into.Add(BossTelegraphs.Lane(from, from + d * SimScalar.FromSingle(Reach(s, from, d,
                            (float)(Tuning.BossArenaRadius * two), (float)(Tuning.LichSpiralWidth * half))),
                            (float)(Tuning.LichSpiralWidth * half)));
                    break;
                }
                case AiAttack.FrostTornado:
                    into.Add(BossTelegraphs.Circle(centre, (float)LichSpinMoves.TornadoRadius));
                    break;
                case AiAttack.RimeTrace:
                    TraceTelegraph(s, into);
                    break;
                case AiAttack.PillarWeb:
                    // Marks are read in pairs as lane ends, and an odd trailing mark is ignored.
                    // Each lane is clipped to the arena circle around her seat.
                    for (int i = 0; i + 1 < s.Marks.Count; i += 2)
                        into.Add(BossTelegraphs.LaneClip(s.Marks[i], s.Marks[i + 1],
                            (float)(Tuning.LichWebWidth * half), s.Seat, (float)Tuning.BossArenaRadius));
                    break;
            }
        }
    }
}
