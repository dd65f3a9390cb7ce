using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>A bot-local danger shape with a bot-local digital life.</summary>
internal readonly struct BotThreat
{
    internal readonly long Id;
    internal readonly int LiveTick, EndTick;
    internal readonly Capsule Shape;
    internal readonly BotNovaCover Nova;
    internal readonly bool WorthDash;
    internal readonly bool Advisory;       // An area to keep away from, not a hit.
    internal readonly bool Tracks;         // Follows a moving target.
    internal readonly bool IsGlacialRing;  // A Glacial Ring follow-up.
    internal readonly HazardKind? Hazard;  // Present for a floor hazard.
    private readonly BotThreatShape _kind;
    private readonly Vec2 _direction;
    private readonly SimScalar _degrees, _inner, _speed, _halfWidth;
    private readonly int _referenceTick;
    internal BotThreat(long id, Capsule shape, int live, int end, bool worthDash = true,
        HazardKind? hazard = null) : this(id, shape, live, end, worthDash, hazard, advisory: false) { }
    private BotThreat(long id, Capsule shape, int live, int end, bool worthDash, HazardKind? hazard, bool advisory)
    { Id = id; Shape = shape; LiveTick = live; EndTick = end; WorthDash = worthDash; Hazard = hazard;
      Advisory = advisory; Nova = default; Tracks = false; IsGlacialRing = false;
      _kind = BotThreatShape.Capsule; _direction = default; _degrees = _inner = _speed = _halfWidth = 0;
      _referenceTick = 0; }
    private BotThreat(long id, Capsule shape, int live, int end, BotThreatShape kind, Vec2 direction,
        SimScalar degrees, SimScalar inner, SimScalar speed, SimScalar halfWidth, int reference,
        BotNovaCover nova = default, bool advisory = false, bool tracks = false, bool glacial = false)
    { Id = id; Shape = shape; LiveTick = live; EndTick = end; WorthDash = !advisory; Hazard = null;
      Advisory = advisory; Nova = nova; Tracks = tracks; IsGlacialRing = glacial;
      _kind = kind;
      _direction = direction; _degrees = degrees; _inner = inner; _speed = speed;
      _halfWidth = halfWidth; _referenceTick = reference; }

    /// <summary>A careful spot — an advisory area that needs no dash to reach.</summary>
    internal static BotThreat Careful(Vec2 spot, int live, int end) =>
        new(long.MinValue + 1, Capsule.Circle(spot, Tuning.CalloutOrderRadius), live, end, worthDash: false,
            hazard: null, advisory: true);
    /// <summary>A circular avoidance area.</summary>
    internal static BotThreat Keepaway(long id, Vec2 at, SimScalar radius, int live, int end) =>
        new(id, Capsule.Circle(at, radius), live, end, worthDash: false, hazard: null, advisory: true);
    internal static BotThreat Sector(long id, Vec2 at, Vec2 direction, SimScalar reach,
        SimScalar degrees, int live, int end, SimScalar inner = default) =>
        new(id, Capsule.Circle(at, reach), live, end, BotThreatShape.Sector, direction, degrees,
            inner, 0, 0, 0);
    internal static BotThreat ThickSector(long id, Vec2 at, Vec2 direction, SimScalar reach,
        SimScalar degrees, SimScalar halfWidth, int live, int end) =>
        new(id, Capsule.Circle(at, reach), live, end, BotThreatShape.Sector, direction, degrees, 0, 0,
            halfWidth, 0);
    /// <summary>A thin edge whose radius changes with time from the reference tick.</summary>
    internal static BotThreat Ring(long id, Vec2 at, SimScalar radius, SimScalar speed,
        SimScalar halfWidth, int referenceTick, int live, int end) =>
        new(id, Capsule.Circle(at, radius), live, end, BotThreatShape.Ring, default, 0, 0, speed,
            halfWidth, referenceTick);
    /// <summary>The paired aftershock ring.</summary>
    internal static BotThreat GlacialRing(long id, Vec2 at, SimScalar radius, SimScalar speed,
        SimScalar halfWidth, int referenceTick, int live, int end) =>
        new(id, Capsule.Circle(at, radius), live, end, BotThreatShape.Ring, default, 0, 0, speed,
            halfWidth, referenceTick, default, false, false, true);
    /// <summary>The boss arena light, with or without pillar shelter.</summary>
    internal static BotThreat Winter(long id, Vec2 seat, Vec2 light, bool pillars,
        int live, int end) =>
        new(id, Capsule.Circle(seat, Tuning.BossArenaRadius), live, end,
            BotThreatShape.Winter, light, pillars ? 1 : 0, 0, 0, 0, 0);
    /// <summary>The Warden sweep's gap function.</summary>
    internal static BotThreat Flame(long id, Vec2 at, Vec2 facing, SimScalar gap, int live) =>
        new(id, Capsule.Circle(at, Tuning.FlameSweepReach), live, live + 1, BotThreatShape.Flame,
            facing, gap, 0, 0, 0, 0);
    /// <summary>A moving circular hazard, simulated tick-by-tick.</summary>
    internal static BotThreat Projectile(long id, Vec2 from, Vec2 to, SimScalar radius,
        SimScalar speed, int live, int deadline = int.MaxValue)
    {
        // A stopped projectile is just a circle with finite life.
        if (speed <= 0)
            return new BotThreat(id, Capsule.Circle(from, radius), live,
                SimMath.Min(deadline, live + 18), worthDash: true);
        // Travel time in ticks is the path length over the per-tick step, rounded up, plus one
        // tick so the final sample at the destination stays live. For example, a length of 10 at
        // speed 20 with a tick of 1/60 gives a step of 1/3, so 30 ticks and an end of live + 31. A
        // deadline earlier than that cuts the life short.
        var end = live + (int)SimMath.Ceiling(Vec2.Distance(from, to) / ((speed * Tuning.TickSeconds)))
            + 1;
        return new BotThreat(id, new(from, to, radius), live,
            SimMath.Min(deadline, end), BotThreatShape.Projectile,
            (to - from).Normalized(), 0, 0, speed, 0, live);
    }
    internal static BotThreat MovingKeepaway(long id, Vec2 from, Vec2 to, SimScalar radius,
        SimScalar speed, int live, int deadline) =>
        new(id, new(from, to, radius), live,
            SimMath.Min(deadline, live + (int)SimMath.Ceiling(Vec2.Distance(from, to) / ((speed * Tuning.TickSeconds))) + 1),
            BotThreatShape.Projectile, (to - from).Normalized(), 0, 0, speed, 0, live, default,
            advisory: true, tracks: true);
    internal static BotThreat Chaser(long id, Vec2 from, Vec2 to, SimScalar radius,
        SimScalar speed, int live, int deadline) =>
        new(id, new(from, to, radius), live,
            SimMath.Min(deadline, live + (int)SimMath.Ceiling(Vec2.Distance(from, to) / ((speed * Tuning.TickSeconds))) + 1),
            BotThreatShape.Projectile, (to - from).Normalized(), 0, 0, speed, 0, live, default, tracks: true);
    /// <summary>
    /// Measured against the chaser's supplied position, not the stored path, so a tracking threat
    /// can be tested wherever its target has pulled it. The result is clamped to zero when apart.
    /// </summary>
    internal SimScalar ChasePenetration(Vec2 point, SimScalar bodyRadius, Vec2 chaser) =>
        SimMath.Max(0, Shape.Radius + bodyRadius - Vec2.Distance(point, chaser));
    /// <summary>
    /// The speed is the origin-to-point distance spread over the release-to-arrival flight in
    /// seconds, so a wave whose arrival tick equals its release tick divides by zero. The life ends
    /// one tick after arrival.
    /// </summary>
    internal static BotThreat ShieldWave(EnemyDeliveryState wave, int tick) =>
        new(wave.Id, new(ShieldWaveSystem.Position(wave, tick), wave.Point,
            ShieldWaveSystem.Thickness), tick, wave.ArrivalTick + 1, BotThreatShape.ShieldWave,
            (wave.Point - wave.Origin).Normalized(), 0, 0, Vec2.Distance(wave.Origin, wave.Point)
            / ((SimScalar)(wave.ArrivalTick - wave.ReleaseTick) * Tuning.TickSeconds),
            ShieldWaveSystem.HalfWidth, tick);
    /// <summary>
    /// This is the same wave shape as above, built from a known release and flight before the wave
    /// exists. The flight must be positive for the speed division.
    /// </summary>
    internal static BotThreat ShieldWaveTell(long id, Vec2 from, Vec2 to, int release,
        int flight) => new(id, new(from, to, ShieldWaveSystem.Thickness), release,
            release + flight + 1, BotThreatShape.ShieldWave, (to - from).Normalized(), 0, 0,
            Vec2.Distance(from, to) / ((SimScalar)flight * Tuning.TickSeconds),
            ShieldWaveSystem.HalfWidth, release);
    /// <summary>An active Frostveil Nova dome as an exact shelter threat.</summary>
    internal static BotThreat NovaShelter(long id, Vec2 seat, BotNovaCover cover) =>
        new(id, Capsule.Circle(seat, Tuning.BossArenaRadius * 2), cover.Live, cover.End,
            BotThreatShape.Capsule, default, 0, 0, 0, 0, 0, cover);
    /// <summary>
    /// Conservative trajectory broadphase. Only a plain capsule without a Nova
    /// cover can be rejected by its bounding box; everything else stays a
    /// candidate.
    /// </summary>
    internal bool MayIntersectTrajectory(Vec2 min, Vec2 max, SimScalar bodyRadius)
    {
        // Sectors, rings, moving shapes, the arena light, the sweep and any shape with a Nova
        // cover are not bounded by their capsule, so they are never rejected here.
        if (_kind != BotThreatShape.Capsule || Nova.Present)
            return true;
        try
        {
            // The extra raw 1 << 16 margin widens the box beyond the exact reach, so a trajectory
            // that only grazes the radius is still kept as a candidate rather than rejected on
            // rounding.
            var limit = Shape.Radius + bodyRadius + SimScalar.FromRaw(1L << 16);
            var low = new Vec2(SimMath.Min(Shape.A.X, Shape.B.X) - limit,
                SimMath.Min(Shape.A.Y, Shape.B.Y) - limit);
            var high = new Vec2(SimMath.Max(Shape.A.X, Shape.B.X) + limit,
                SimMath.Max(Shape.A.Y, Shape.B.Y) + limit);
            return max.X >= low.X && min.X <= high.X && max.Y >= low.Y && min.Y <= high.Y;
        }
        // An overflowing bound cannot manufacture a false "safe".
        catch (System.OverflowException) { return true; }
    }
    /// <summary>
    /// A hazard whose life spans many ticks is working ground, not a one-shot
    /// threat.
    /// </summary>
    internal bool IsSustainedGround =>
        Hazard is HazardKind.Lava or HazardKind.Embers or HazardKind.Rime or HazardKind.Static
            or HazardKind.IceTrail or HazardKind.StormPatch
            or HazardKind.MoltenCrack or HazardKind.FrostCreep or HazardKind.ChargeTrail
            or HazardKind.EliteFirePatch or HazardKind.EliteFrostPatch
            or HazardKind.EliteFireTrail or HazardKind.EliteFrostTrail or HazardKind.EliteStormTrail;
    /// <summary>A ring whose radius changes over time.</summary>
    internal bool IsTravellingRing => _kind == BotThreatShape.Ring && _speed > 0;

    // A paired aftershock stays a threat while its travelling ring can still
    // reach the point before it ends.
    internal bool RingStillComing(Vec2 point, int tick) =>
        IsTravellingRing && IsGlacialRing
            && ThreatensDuring(point, Tuning.PlayerRadius, tick, EndTick);
    /// <summary>A short timed threat worth a dash.</summary>
    internal bool IsOneShot =>
        WorthDash && !Advisory && !Nova.Present && !HasShelter && !IsSustainedGround
            && Hazard.GetValueOrDefault() != HazardKind.DormantCrack
            && !IsTravellingRing && EndTick <= LiveTick + 6;
    internal bool IsWinter => _kind == BotThreatShape.Winter;
    internal bool HasShelter => _kind == BotThreatShape.Winter && _degrees > 0;
    /// <summary>
    /// The point nearest to the given one inside a pillar's shadow. Each slot
    /// pushes the point one player diameter deeper into the shadow; slot zero
    /// is the plain nearest point.
    /// </summary>
    internal Vec2 ShelterPoint(Vec2 point, SimScalar radius, int pillar, bool clearPillar,
        int slot = 0)
    {
        var pillarPoint = CatacombAttacks.PillarCentre(Shape.A, pillar);
        var sun = (pillarPoint - _direction).Normalized();
        var lateral = new Vec2(-sun.Y, sun.X);
        var v = point - pillarPoint;
        var low = clearPillar
            ? SimMath.Max(radius, Tuning.GravePillarHalf * SimMath.Sqrt(2) + radius) : radius;
        var shadowLimit = Tuning.WinterShadowLength - radius;
        low = SimMath.Min(shadowLimit, low + slot * (Tuning.PlayerRadius * 2 + (SimScalar)1 / 5));
        var half = SimMath.Max(0, Tuning.WinterShadowWidth / 2 - radius);
        return pillarPoint + sun * SimMath.Clamp(Vec2.Dot(v, sun), low, shadowLimit)
            + lateral * SimMath.Clamp(Vec2.Dot(v, lateral), -half, half);
    }
    internal bool InShelter(Vec2 point, SimScalar radius, int pillar) =>
        Vec2.Distance(ShelterPoint(point, radius, pillar, false), point) <= (SimScalar)1 / 1000;
    /// <summary>
    /// Penetration into the threat at the given tick. Moving shapes are
    /// measured at their sampled position, not over their whole path.
    /// </summary>
    internal SimScalar Penetration(Vec2 point, SimScalar bodyRadius, int tick)
    {
        if (_kind == BotThreatShape.ShieldWave)
        {
            // The wave is sampled as arc strips around the midpoint of its
            // step from the previous tick.
            var endpoint = ProjectilePoint(tick - 1);
            var center = ProjectilePoint(tick);
            var midpoint = (endpoint + center) / 2;
            SimScalar penetration = 0;
            // Every one of the 32 strips is tested and the deepest wins; the result may be
            // negative, so callers compare against zero.
            for (var index = 0; index < 32; index++)
            {
                var strip = ShieldWaveSystem.ArcSegment(midpoint, _direction,
                    Vec2.Distance(endpoint, center) / 2, index);
                var covered = Vec2.Distance(point,
                    Geometry.ClosestPointOnSegment(strip.A, strip.B, point));
                penetration = SimMath.Max(penetration, strip.Radius + bodyRadius - covered);
            }
            return penetration;
        }
        if (_kind == BotThreatShape.Projectile)
        {
            var covered = Vec2.Distance(point,
                Geometry.ClosestPointOnSegment(ProjectilePoint(tick - 1), ProjectilePoint(tick), point));
            return SimMath.Max(0, Shape.Radius + bodyRadius - covered);
        }
        if (_kind == BotThreatShape.Flame)
        {
            var v = point - Shape.A;
            if (!WardenAttacks.InFlameSweep(_direction, v, bodyRadius, _degrees)) return 0;
            WardenAttacks.FlameBandAt(v.Length, v.Length, bodyRadius, _degrees, out var genuineInner, out var genuineOuter);
            // The body's radius widens the danger band at both ends.
            return SimMath.Max(SimScalar.FromRaw(1), SimMath.Min(v.Length + bodyRadius - genuineInner, genuineOuter + bodyRadius - v.Length));
        }
        if (_kind == BotThreatShape.Winter)
        {
            // Without pillar shelter there is no safe spot, so the whole
            // arena reports as penetrated.
            if (!HasShelter) return Tuning.BossArenaRadius;
            // Standing in any pillar's shadow is safe. Otherwise the reported depth is the
            // distance to the nearest of the six shelter points, so the value shrinks as the point
            // moves toward cover.
            if (CatacombAttacks.InWinterShadow(Shape.A, _direction, true, point, bodyRadius)) return 0;
            var permitted = SimScalar.MaxValue;
            for (var pillar = 0; pillar < 6; pillar++)
                permitted = SimMath.Min(permitted, Vec2.Distance(point,
                    ShelterPoint(point, bodyRadius, pillar, false)));
            // The floor of one raw unit keeps an unsheltered point from reading as zero, which
            // would mean safe.
            return SimMath.Max(SimScalar.FromRaw(1), permitted);
        }
        if (_kind == BotThreatShape.Capsule)
        {
            var radius = Shape.Radius + bodyRadius;
            const long margin = 1L << 16;
            // Bounding-box reject with a margin, so a point exactly on the
            // radius boundary still reaches the exact distance test.
            var reach = radius + SimScalar.FromRaw(margin);
            var loX = SimMath.Min(Shape.A.X, Shape.B.X) - reach;
            var hiX = SimMath.Max(Shape.A.X, Shape.B.X) + reach;
            var loY = SimMath.Min(Shape.A.Y, Shape.B.Y) - reach;
            var hiY = SimMath.Max(Shape.A.Y, Shape.B.Y) + reach;
            if (point.X < loX || point.X > hiX || point.Y < loY || point.Y > hiY) return 0;
            return SimMath.Max(0, radius - Vec2.Distance(point,
                Geometry.ClosestPointOnSegment(Shape.A, Shape.B, point)));
        }
        // Rings and sectors measure from the shape's centre.
        var found = Vec2.Distance(point, Shape.A);
        if (_kind == BotThreatShape.Ring)
            return SimMath.Max(0, _halfWidth + bodyRadius - SimMath.Abs(found - RingRadius(tick)));
        // A thick sector widens its side edges by its half width, which is folded into the body
        // radius so every later test uses the combined value.
        bodyRadius += _halfWidth;
        // A point wholly inside the inner hollow, with its body included, is untouched.
        if (found + bodyRadius <= _inner
            || !BossGeometry.InSector(Shape.A, _direction, point, bodyRadius, Shape.Radius,
                _degrees)) return 0;
        var along = Shape.Radius + bodyRadius - found;
        if (_inner > 0) along = SimMath.Min(along, found + bodyRadius - _inner);
        var left = BossGeometry.Rotate(_direction, _degrees / 2);
        var right = BossGeometry.Rotate(_direction, -_degrees / 2);
        var side = SimMath.Min(
            Vec2.Distance(point, Geometry.ClosestPointOnSegment(Shape.A, Shape.A + left * Shape.Radius,
                point)),
            Vec2.Distance(point, Geometry.ClosestPointOnSegment(Shape.A, Shape.A + right * Shape.Radius,
                point)));
        // Depth is the least of the radial distance to the outer or inner edge and the distance
        // past the nearer side edge, floored at one raw unit so an inside point never reads as
        // zero.
        return SimMath.Max(SimScalar.FromRaw(1), SimMath.Min(along, side + bodyRadius));
    }
    /// <summary>
    /// The radius grows or shrinks linearly from the reference tick and is clamped at zero, so a
    /// shrinking ring never turns negative.
    /// </summary>
    private SimScalar RingRadius(int tick) => SimMath.Max(0,
        Shape.Radius + _speed * Tuning.TickSeconds * (tick - _referenceTick));
    /// <summary>
    /// Progress along the path is clamped between the start and the destination, so ticks before
    /// the reference sit at the start and later ticks stay at the end.
    /// </summary>
    private Vec2 ProjectilePoint(int tick) => Shape.A + _direction
        * SimMath.Clamp(_speed * Tuning.TickSeconds * (tick - _referenceTick), 0, Vec2.Distance(Shape.A, Shape.B));
    /// <summary>Any penetrating sample in the closed continuous-time window.</summary>
    internal bool ThreatensDuring(Vec2 point, SimScalar bodyRadius, int fromTick, int toTick)
    {
        // The window is closed at both ends and trimmed to the threat's own life, whose end tick
        // is exclusive.
        var from = SimMath.Max(fromTick, LiveTick);
        var to = SimMath.Min(toTick, EndTick - 1);
        if (to < from) return false;
        if (_kind == BotThreatShape.ShieldWave)
        {
            for (var tick = from; tick <= to; tick++)
                if (Penetration(point, bodyRadius, tick) > 0) return true;
            return false;
        }
        if (_kind == BotThreatShape.Projectile)
        {
            // The whole path swept from the sample before the window to its
            // last sample, clamped to the destination.
            return Vec2.Distance(point, Geometry.ClosestPointOnSegment(ProjectilePoint(from - 1),
                ProjectilePoint(to), point)) < Shape.Radius + bodyRadius;
        }
        // Static shapes do not change over time, so one sample at the start of the window stands
        // for all of it.
        if (_kind != BotThreatShape.Ring) return Penetration(point, bodyRadius, from) > 0;
        var a = RingRadius(from);
        var b = RingRadius(to);
        var found = Vec2.Distance(point, Shape.A);
        // A ring only moves one way, so every radius between the two ends of the window is
        // covered. The point counts if its band overlaps that span.
        return found + bodyRadius + _halfWidth >= SimMath.Min(a, b)
            && found - bodyRadius - _halfWidth <= SimMath.Max(a, b);
    }
}

/// <summary>Separates settled Nova safety from its blast and wind timestamps.</summary>
internal readonly struct BotNovaCover(Vec2 dome, Vec2 wind, int start, int live, int end)
{
    internal readonly Vec2 Dome = dome;
    internal readonly Vec2 Wind = wind;
    internal readonly int Start = start;
    internal readonly int Live = live;
    internal readonly int End = end;
    /// <summary>
    /// A cover with an end tick no later than its start is treated as absent, which makes the
    /// default value absent.
    /// </summary>
    internal bool Present => End > Start;
    internal Vec2 Centre(Element own) => Dome;
    internal bool Up(int tick) => Present && tick >= Start && tick < End;
    /// <summary>Settled safety radius. The dome is static once alive.</summary>
    internal bool Contains(Vec2 at, Element own) => Any(at);
    /// <summary>The element-independent spatial predicate.</summary>
    internal bool Any(Vec2 at) => Vec2.Distance(at, Dome) <= Tuning.NovaSafeRadius;
}

/// <summary>
/// Dynamic geometry captured once per turn for the bot's walk queries: the
/// enemy bodies and the live room walls, so every candidate walk reuses them
/// instead of querying the world again.
/// </summary>
internal sealed class BotForecastGeometry
{
    internal Collision.Body[] Bodies = [];
    private Collision.Body[] _obstacles = [];
    private int _obstacleCount = -1;
    internal int Count;
    internal IReadOnlyList<Obb> Walls;
    /// <summary>
    /// The bodies that block the player's walk. With free pathing, moving
    /// enemies are left out; otherwise the whole enemy field applies.
    /// </summary>
    internal Collision.Body[] ForWalking(SimWorld world, PlayerState player, out int count)
    {
        if (!PlayerSystem.HasFreePathing(world, player.Id)) { count = Count; return Bodies; }
        // A negative count marks the filtered obstacle list as not yet built this turn. It is
        // filled lazily on first use and reused until the next refresh.
        if (_obstacleCount < 0)
        {
            // The obstacle buffer grows to hold at least the full enemy count and is never shrunk.
            if (_obstacles.Length < Count) System.Array.Resize(ref _obstacles, Count);
            _obstacleCount = PlayerSystem.FillEnemyBodies(world, _obstacles, obstaclesOnly: true);
        }
        count = _obstacleCount;
        return _obstacles;
    }
    internal void Refresh(SimWorld world)
    {
        // The buffer grows to at least the enemy count, at least 8 and at least double its old
        // size, so repeated growth stays rare.
        if (Bodies.Length < world.Enemies.Count) System.Array.Resize(ref Bodies,
            SimMath.Max(world.Enemies.Count, SimMath.Max(8, Bodies.Length * 2)));
        Count = PlayerSystem.FillEnemyBodies(world, Bodies, obstaclesOnly: false);
        // Resetting the count forces the filtered obstacles to be rebuilt from the new enemy
        // state.
        _obstacleCount = -1;
        Walls = RoomSolids.Live(world);
    }
}

/// <summary>
/// The forge boss's furnace vent pull on one player, captured during its
/// wind-up so the bot can replay it tick by tick.
/// </summary>
internal readonly struct BotVentPull
{
    private readonly Vec2 _centre;
    private readonly SimScalar _range, _step, _contact;
    private readonly int _end, _dashEnd, _immuneEnd, _pauseEnd;
    internal bool Present => _end > 0;
    internal BotVentPull(SimWorld world, PlayerState player)
    {
        // Starting from default leaves the end tick at zero, so any early return produces an
        // absent pull.
        this = default;
        var boss = world.Boss;
        if (boss == null || boss.Kind != EnemyKind.ForgeBoss
            || boss.Attack != BossAttack.FurnaceVent || boss.Ai.State.Stage != AiStage.WindUp) return;
        var anchor = world.FindEnemy(boss.EnemyId);
        if (anchor is not { Alive: true }) return;
        var tier = WardenRules.BossTier(boss.Encounter);
        _centre = anchor.Position;
        _range = Tuning.Tier(Tuning.VentPullRangeTier, tier);
        _step = Tuning.Tier(Tuning.VentPullSpeedTier, tier) * Tuning.TickSeconds;
        _contact = anchor.Radius + Tuning.PlayerRadius;
        _end = boss.Ai.StateEndTick;
        _dashEnd = player.DashEndTick;
        _immuneEnd = ReviveRules.ImmunityEndTick(world.Run?.For(player.Id), player);
        _pauseEnd = boss.InvulnerableEndTick;
    }
    /// <summary>One tick of the pull toward the vent, skipped while the player
    /// dashes, is immune or the boss is paused.</summary>
    internal Vec2 Apply(SimWorld world, Vec2 point, int tick)
    {
        // The dash, immunity and pause guards each cover ticks before their end tick. The pull
        // ends after its own end tick, which stays inclusive.
        if (!Present || tick > _end || tick < _dashEnd || tick < _immuneEnd || tick < _pauseEnd)
            return point;
        var delta = _centre - point;
        var distance = delta.Length;
        // Outside the range there is no pull. At or inside contact the player is already touching,
        // so it stops, which also avoids dividing by zero.
        if (distance > _range || distance <= _contact) return point;
        // The step is capped at the gap to contact, so the pull never drags the player into the
        // vent's body.
        return Collision.MoveCircle(world.Room, point, delta * (SimMath.Min(_step,
            distance - _contact) / distance), Tuning.PlayerRadius);
    }
}

/// <summary>
/// The catacomb boss's tornado, replayed tick by tick: it chases the nearest
/// player, then pulls the forecast player toward it.
/// </summary>
internal struct BotTornadoPull
{
    private Vec2 _at, _other;
    private bool _hasOther, _anyOther;
    private SimScalar _range, _pullStep, _chaseStep, _contact;
    private int _end, _dashEnd, _immuneEnd, _from;
    internal bool Present => _end > 0;
    internal Vec2 At => _at;
    internal BotTornadoPull(SimWorld world, PlayerState player)
    {
        this = default;
        var boss = world.Boss;
        if (boss == null || boss.Kind != EnemyKind.CatacombBoss
            || !boss.Lich.TornadoAlive || world.Tick >= boss.Lich.TornadoEndTick) return;
        var tier = WardenRules.BossTier(boss.Encounter);
        _at = boss.Lich.TornadoAt;
        _range = LichSpinMoves.PullRange(boss) + Tuning.PlayerRadius;
        _pullStep = Tuning.Tier(Tuning.LichTornadoPullSpeedTier, tier) * Tuning.TickSeconds;
        _chaseStep = Tuning.LichTornadoSpeed * Tuning.TickSeconds;
        _contact = LichSpinMoves.TornadoRadius + Tuning.PlayerRadius;
        _end = boss.Lich.TornadoEndTick;
        _dashEnd = player.DashEndTick;
        _immuneEnd = ReviveRules.ImmunityEndTick(world.Run?.For(player.Id), player);
        _from = world.Tick;
        // Only living players other than this one are candidates. Ties keep the first player
        // found.
        var nearest = SimScalar.MaxValue;
        for (var i = 0; i < world.Players.Count; i++)
        {
            var candidate = world.Players[i];
            if (!candidate.Alive || candidate.Id == player.Id) continue;
            var distance = Vec2.Distance(candidate.Position, _at);
            if (distance >= nearest) continue;
            nearest = distance;
            _other = candidate.Position;
            _hasOther = true;
        }
        _anyOther = _hasOther;
    }
    /// <summary>Moves the tornado toward its nearest target, then applies its
    /// pull to the point unless the player dashes or is immune.</summary>
    internal Vec2 Apply(SimWorld world, Vec2 point, int tick)
    {
        // Ticks at or before the capture tick are skipped, so the replay only starts moving the
        // tornado on the next tick.
        if (!Present || tick >= _end || tick <= _from) return point;
        var target = point;
        // The remembered other player stays fixed through the replay, while the forecast point
        // moves. The tornado switches to whichever is closer on each tick.
        if (_hasOther && Vec2.Distance(_other, _at) < Vec2.Distance(point, _at)) target = _other;
        var chase = target - _at;
        var chaseDistance = chase.Length;
        // A zero chase distance would divide by zero, so the tornado stays still when it is
        // already on its target.
        if (chaseDistance > (SimScalar)0)
            _at = Collision.MoveCircle(world.Room, _at, chase
                * (SimMath.Min(_chaseStep, chaseDistance) / chaseDistance), LichSpinMoves.TornadoRadius);
        // The tornado moves before the pull is measured, so the pull uses its new position. Its
        // state is mutated, so each copy of this struct replays its own run.
        var delta = _at - point;
        var distance = delta.Length;
        if (distance > _range || distance <= _contact || tick < _dashEnd || tick < _immuneEnd) return point;
        return Collision.MoveCircle(world.Room, point, delta
            * (SimMath.Min(_pullStep, distance - _contact) / distance), Tuning.PlayerRadius);
    }
}
