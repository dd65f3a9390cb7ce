using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>The Warden's cast -- resolution and the turn.</summary>
internal static class WardenAttacks
{
    /// <summary>How long an attack telegraphs, per cast and floor.</summary>
    internal static SimScalar WindUpSeconds(WardenAttack attack, int floor) => attack switch
    {
        WardenAttack.EmberRain => WardenRules.EmberWindUp(floor), WardenAttack.FlameSweep => WardenRules.FlameWindUp(floor), WardenAttack.ShardVolley => WardenRules.ShardWindUp(floor),
        WardenAttack.GlacialRing => WardenRules.RingWindUp(floor), WardenAttack.ThunderCall => WardenRules.ThunderWindUp(floor), WardenAttack.ArcLines => WardenRules.ArcWindUp(floor),
        WardenAttack.RiftSlam => WardenRules.SlamWindUp(floor), WardenAttack.ConfluxNova => WardenRules.NovaWindUp(floor), WardenAttack.RimLash => WardenRules.LashWindUp(floor), _ => SimScalar.Zero,
    };

    /// <summary>Hits one player, where the rest hit whoever stands in it.</summary>
    internal static bool SingleTarget(WardenAttack attack) => attack is WardenAttack.FlameSweep or WardenAttack.ShardVolley or WardenAttack.ThunderCall or WardenAttack.RiftSlam;

    /// <summary>Which of them needs somewhere to point.</summary>
    internal static bool Aimed(WardenAttack attack) => SingleTarget(attack) || attack == WardenAttack.ArcLines;

    /// <summary>Starts one counted cast, turning first when it needs to.</summary>
    internal static void Begin(SimWorld world, WardenState s, EnemyState body, WardenAttack attack, int exclude = 0) => BeginLink(world, s, body, attack, exclude, true);

    /// <summary>Starts a clock link, which finishes the already-started call rather than charging a new one.</summary>
    internal static void BeginLink(SimWorld world, WardenState s, EnemyState body, WardenAttack attack, int exclude, bool counts)
    {
        // The target and marks are reset first so nothing from the previous cast leaks into this
        // one's aim or bolts.
        s.TargetId = 0;
        s.Marks.Clear();
        if (counts) s.AttacksStarted++;
        s.LastAttack = attack;
        if (Aimed(attack))
        {
            var current = world.FindPlayer(s.FocusId);
            // A counted cast keeps the living focus; otherwise the next target is drawn.
            s.TargetId = counts && current is { Alive: true } ? current.Id : WardenSystem.NextTargetExcept(world, s, exclude);
        }
        if (WardenSystem.TurnsFirst(attack))
        {
            var played = world.FindPlayer(s.TargetId);
            // Zero ticks when there is no living target, so the cast skips the turn and goes
            // straight to the windup.
            var turn = played is { Alive: true } ? BossTurn.Ticks(s.Facing, played.Position - body.Position) : 0;
            if (turn > 0)
            {
                WardenAi.Enter(world, s, new StateId(AiAttacks.Of(attack), AiStage.Turn), turn);
                // The first turn step runs on the entry tick itself, so the facing moves on the
                // same frame the Turn stage begins.
                StepTurn(world, s, body);
                return;
            }
        }
        EnterWindUp(world, s, body, attack);
    }

    // ----- the counted-out turn -------------------------------------------------------------------

    internal static void StepTurn(SimWorld world, WardenState s, EnemyState body)
    {
        var played = world.FindPlayer(s.TargetId);
        // The cast has its target from `Begin`.
        if (played is not { Alive: true }) return;
        // The aim follows the facing on every turn step, so an aimed cast points where the boss
        // now looks.
        s.Facing = BossTurn.Step(s.Facing, played.Position - body.Position);
        s.Aim = s.Facing;
    }

    internal static void BeginWindUp(SimWorld world, WardenState s, EnemyState body) => EnterWindUp(world, s, body, s.Attack);

    private static void EnterWindUp(SimWorld world, WardenState s, EnemyState body, WardenAttack attack)
    {
        var start = world.Tick;
        WardenAi.Enter(world, s, new StateId(AiAttacks.Of(attack), AiStage.WindUp), -1);
        // Read after Enter, because Enter (given -1) sets the stage's end tick. The windup length
        // is therefore the stage's length.
        var windup = s.Ai.StateEndTick - start;
        s.WindUpStartTick = start;
        // The default aim is the +X unit vector. It stays that way for single-target casts whose
        // target was never set.
        s.Aim = new Vec2(SimScalar.One, SimScalar.Zero);
        if (SingleTarget(attack))
        {
            var aim = world.FindPlayer(s.TargetId);
            if (aim is { Alive: true })
            {
                var to = aim.Position - body.Position;
                // A near-zero offset would make the normalisation divide by almost nothing, so the
                // default aim is kept.
                if (to.LengthSquared > SimScalar.FromRaw(42L)) s.Aim = to.Normalized();
                if (attack == WardenAttack.ThunderCall) s.Marks.Add(aim.Position);
            }
            else if (s.TargetId != 0) s.Aim = s.Facing;
        }
        else if (attack == WardenAttack.EmberRain)
            MarkEmberRain(world, s);
        else if (attack == WardenAttack.ArcLines)
            // Random first so the server draw order matches the predecessor for as long as nobody acts.
            s.Aim = Rotate(new Vec2(SimScalar.One, SimScalar.Zero), world.Random.NextFloat() * SimScalar.FromRaw(360L << 32));
        else if (attack == WardenAttack.ConfluxNova)
        {
            // The dome is picked before the wind angle is drawn, so the order of random draws
            // stays fixed.
            s.Marks.Add(WardenTeleport.PickDome(world, s, body));
            // Drawn last, after the dome's own points (the order contract).
            s.NovaWindAngle = world.Random.NextFloat() * SimScalar.FromRaw(360L << 32);
        }
        var telegraphEvent = new SimEvent(
            SimEventType.TelegraphStarted,
            body.Id,
            body.Position,
            s.TargetId,
            (SimScalar)windup * Tuning.TickSeconds);
        world.Emit(in telegraphEvent);
        if (attack == WardenAttack.ConfluxNova)
        {
            var windEvent = new SimEvent(
                SimEventType.WardenWind,
                body.Id,
                body.Position,
                1,
                s.NovaWindAngle);
            world.Emit(in windEvent);
        }
    }

    /// <summary>The room's own wind.</summary>
    internal static bool NovaWindBlows(WardenState? s) =>
        s is not null && s.Ai.State.Attack == AiAttack.ConfluxNova
            && (s.Ai.State.Stage == AiStage.WindUp || s.Ai.State.Stage == AiStage.Active);

    internal static void StepNovaWind(SimWorld world, WardenState s)
    {
        // One tick of wind push along the drawn angle, at NovaWindSpeed.
        var step = Rotate(new Vec2(SimScalar.One, SimScalar.Zero), s.NovaWindAngle) * (Tuning.NovaWindSpeed * Tuning.TickSeconds);
        var bodies = PlayerSystem.EnemyBodies(world, out var count);
        foreach (var p in world.Players)
            if (p.Alive && world.Tick >= p.DashEndTick && !ReviveRules.Immune(world, p))
                p.Position = Collision.MoveCircleAmong(world.Room, p.Position, step, Tuning.PlayerRadius, bodies, count);
    }

    /// <summary>The break — the windup survived the very tick it dies on, so nothing else fires that
    /// frame and the client's <c>charging</c> flag would stay lit.</summary>
    internal static void EmitNovaWindEnded(SimWorld world, WardenState s, EnemyState? body)
    {
        var windEvent = new SimEvent(
            SimEventType.WardenWind,
            s.EnemyId,
            body?.Position ?? s.Rift,
            0,
            SimScalar.Zero);
        world.Emit(in windEvent);
    }

    /// <summary>The live path's whole arming step — full windup, sentence held until delivery.</summary>
    internal static void Start(SimWorld world, WardenState s, EnemyState body, WardenAttack attack)
    {
        // A cast that would turn first keeps the face it had and winds up at once.
        var faceBefore = s.Facing;
        Begin(world, s, body, attack);
        // Begin parks a cast in the Turn stage only when the cast needs to turn. Any other stage
        // means the windup has already started.
        if (s.Ai.State.Stage != AiStage.Turn) return;
        // The turn step inside Begin has already rotated the facing, so the facing from before is
        // restored before the windup starts at once.
        s.Facing = faceBefore;
        BeginWindUp(world, s, body);
    }

    /// <summary>The lines close onto the target, or whoever now stands nearest once it is gone -- and
    /// when they stop, the swing froze on the last tick of them, which is why Resolve
    /// reads <c>s.Aim</c>, never the target's position.</summary>
    internal static void TrackArcLines(SimWorld world, WardenState s)
    {
        var body = world.FindEnemy(s.EnemyId);
        if (body is null) return;
        var target = world.FindPlayer(s.TargetId);
        if (target is not { Alive: true })
        {
            target = ClosestLiving(world, body.Position);
        }
        if (target is null) return;
        s.TargetId = target.Id;
        var to = target.Position - body.Position;
        // The reciprocal of a near-zero length is absurd; stopping under the player is a clean freeze.
        if (to.LengthSquared < SimScalar.FromRaw(42L)) return;
        var bearing = to.Normalized();
        // Signed, so the shortest way round is taken rather than always turning one way; the
        // pitch is folded into the signed range.
        var pitch = SimMath.Atan2(s.Aim.X * bearing.Y - s.Aim.Y * bearing.X, Vec2.Dot(s.Aim, bearing)) * SimScalar.FromRaw(180L << 32) / SimMath.Pi;
        var step = SimScalar.FromRaw(360L << 32) / (SimScalar)WardenRules.ArcLineCount(s.Encounter);
        // Folds the pitch into the signed range of one line spacing. Example: 4 lines give a step
        // of 90; a pitch of 100 gives floor(100/90 + 0.5) = 1, leaving 10. The evenly spaced lines
        // look alike, so they turn 10 degrees instead of 100.
        pitch -= step * SimMath.Floor(pitch / step + SimScalar.Half);
        var limit = Tuning.ArcLineTrackDegreesPerSecond * Tuning.TickSeconds;
        // Clamped to the per-tick track rate, then renormalised so repeated fixed-point rotations
        // do not let the aim's length drift.
        s.Aim = Rotate(s.Aim, SimMath.Clamp(pitch, -limit, limit)).Normalized();
    }

    // ----- resolution ----------------------------------------------------------------------------

    internal static int Resolve(SimWorld world, WardenState s, EnemyState body, WardenAttack attack)
    {
        switch (attack)
        {
            case WardenAttack.RiftSlam: ResolveSlam(world, s, body); break;
            case WardenAttack.EmberRain: ResolveCircles(world, s, body, Tuning.EmberRainDamage, Tuning.EmberRainRadius, Element.Fire, HazardKind.Embers); break;
            case WardenAttack.ThunderCall: return ResolveThunder(world, s, body);
            case WardenAttack.FlameSweep: ResolveFlameSweep(world, s, body); break;
            case WardenAttack.ArcLines: ResolveArcLines(world, s, body); break;
            case WardenAttack.ShardVolley: ResolveShards(world, s, body); break;
            case WardenAttack.ConfluxNova: return ResolveNova(world, s, body);
            case WardenAttack.RimLash: ResolveRimLash(world, s, body); break;
            case WardenAttack.GlacialRing: ReleaseRing(world, s, body); break;
        }

        // Casts that resolve at once report the current tick as their end.
        return world.Tick;
    }

    private static void ResolveRimLash(SimWorld world, WardenState s, EnemyState body)
    {
        // Everything outside the inner circle is lashed and pulled in.
        var damage = Tuning.RimLashDamage * RunState.BossFloorMultiplier(s.Floor);
        foreach (var p in world.Players)
        {
            var gap = Vec2.Distance(p.Position, body.Position);
            // Measured against the inner radius minus the body radius, so a body that only touches
            // the inner circle still counts as outside it.
            if (!p.Alive || gap < Tuning.RimLashInner - Tuning.PlayerRadius) continue;
            EnemyReactionSystem.Hit(world, p, damage, body.Id, Element.Storm, AttackShape.Burst, body.Id, false, default, HitThen.Pull, body.Position, Tuning.RimLashPush, PartnerSide.Enemy, AiAttack.RimLash);
        }
        for (var k = 0; k < world.Effigies.Count; k++)
        {
            if (Vec2.Distance(world.Effigies[k].Position, body.Position) < Tuning.RimLashInner - Tuning.EffigyRadius) continue;
            EnemyReactionSystem.HitEffigy(world, world.Effigies[k], damage, Element.Storm, AttackShape.Burst, body.Id);
        }
    }

    /// <summary>The count per class and the pool the floor brings, but fixed fan spacing and
    /// shard speed. Every shard carries <c>Range</c>.</summary>
    private static void ResolveShards(SimWorld world, WardenState s, EnemyState body)
    {
        var damage = Tuning.ShardDamage * RunState.BossFloorMultiplier(s.Floor);
        var count = WardenRules.ShardCount(s.Encounter);
        for (var k = 0; k < count; k++)
        {
            // Example with 3 shards: arms are -2, 0 and 2. Dividing by 2*(count-1) = 4 gives
            // -fan/2, 0 and +fan/2.
            var arm = 2 * k - (count - 1);
            var angle = count > 1 ? (SimScalar)arm * Tuning.ShardFanDegrees / (SimScalar)(2 * (count - 1)) : SimScalar.Zero;
            var shot = arm == 0 ? s.Facing : Rotate(s.Facing, angle);
            // Each shard spawns on the boss's rim, not at its centre.
            world.FireShard(body.Id, body.Position + shot * body.Radius, shot, damage).Range = Tuning.WardenShardRange;
        }
    }

    /// <summary>The ring's charted radius — centre to far arena wall.
    /// The boss's own centre, not <see cref="SimWorld.BossCentre"/>: this fixture's boss starts at
    /// the <i>spawn</i> and only walks home during the windup, so measuring from the origin sized the
    /// radius to the wrong room.</summary>
    public static SimScalar RingTo(WardenState s) => RingToFrom(s, s.RingCentre);

    /// <summary>An explicit centre, so a caller apart from the expanding ring can ask the same question
    /// — a freeze placing its aftershock wants the radius itself, not the sector that expands through it.</summary>
    public static SimScalar RingToFrom(WardenState s, Vec2 centre) => Tuning.BossArenaRadius + Vec2.Distance(centre, s.Rift);

    /// <summary>The ring's own charted-and-walked length.</summary>
    public static int RingSpanTicks(WardenState s) => RingSpanTicksFrom(s, s.RingCentre);

    /// <summary>An explicit centre, so a caller apart from the expanding ring can measure the same span
    /// a new sheet will last — a freeze placing its aftershock wants a duration, not the ring's.</summary>
    public static int RingSpanTicksFrom(WardenState s, Vec2 centre) => Tuning.Ticks((RingToFrom(s, centre) - Tuning.GlacialRingFrom) / WardenRules.RingSpeed(s.Floor));

    private static void ReleaseRing(SimWorld world, WardenState s, EnemyState body)
    {
        s.RingStartTick = world.Tick;
        s.RingCentre = body.Position;
        s.RingHit.Clear();
        StepRing(world, s);
    }

    internal static void ClearRing(WardenState s)
    {
        s.RingStartTick = 0;
        s.RingCentre = new Vec2(SimScalar.Zero, SimScalar.Zero);
        s.RingHit.Clear();
    }

    public static bool RingRunning(WardenState s, int tick) => s.RingStartTick != 0 && tick >= s.RingStartTick && tick <= s.RingStartTick + RingTotalTicks(s);

    /// <summary>Until the LAST front arrives — each later one trails its predecessor by a fixed beat.</summary>
    public static int RingTotalTicks(WardenState s) => RingSpanTicks(s) + (WardenRules.RingCount(s.Encounter) - 1) * Tuning.Ticks(Tuning.GlacialRingGapSeconds);

    /// <summary>When front <paramref name="front"/> lets go.</summary>
    public static int RingFrontStartTick(WardenState s, int front) => s.RingStartTick + front * Tuning.Ticks(Tuning.GlacialRingGapSeconds);

    /// <summary>The leading edge right now, on front <paramref name="front"/>'s own sheet.</summary>
    public static SimScalar RingRadius(WardenState s, int tick, int front = 0)
    {
        var span = RingSpanTicks(s);
        // Progress is clamped to 0..1. A front before its start stays at GlacialRingFrom, and one
        // past its span stays at the far wall.
        var progress = SimMath.Clamp((SimScalar)(tick - RingFrontStartTick(s, front)) / (SimScalar)span, SimScalar.Zero, SimScalar.One);
        return Tuning.GlacialRingFrom + (RingTo(s) - Tuning.GlacialRingFrom) * progress;
    }

    public static bool RingFrontRunning(WardenState s, int tick, int front) => s.RingStartTick != 0 && tick >= RingFrontStartTick(s, front) && tick <= RingFrontStartTick(s, front) + RingSpanTicks(s);

    /// <summary>Half the collision width — half the ring's thickness plus the player's own
    /// body, so no stepped position separates them from the band.</summary>
    public static SimScalar RingBandHalfWidth(int encounter) => WardenRules.RingThickness(encounter) * SimScalar.Half + Tuning.PlayerRadius;

    internal static void StepRing(SimWorld world, WardenState s)
    {
        // RingStartTick of zero means no ring is running.
        if (s.RingStartTick == 0) return;
        var center = s.RingCentre;
        var halfWidth = RingBandHalfWidth(s.Encounter);
        var damage = Tuning.GlacialRingDamage * RunState.BossFloorMultiplier(s.Floor);
        for (var k = 0; k < WardenRules.RingCount(s.Encounter); k++)
        {
            if (!RingFrontRunning(s, world.Tick, k)) continue;
            var radius = RingRadius(s, world.Tick, k);
            // The conditional prior replaces the whole curve, so the final connected leading edge cannot
            // inherit old tick-0 geometry when the player skips or lengthens the confirmation.
            var decl = EnemyAttackDecl.Ring(s.EnemyId, Element.Frost, center, radius, halfWidth - Tuning.PlayerRadius, damage);
            // A prior radius is given only when this front was also running last tick. On its
            // first tick a front has no earlier edge.
            if (RingFrontRunning(s, world.Tick - 1, k)) decl = decl.WithPrior(RingRadius(s, world.Tick - 1, k));
            EnemyReactionSystem.Declare(world, in decl);
            foreach (var p in world.Players)
            {
                var key = RingKey(p.Id, k);
                // A key records one hit per body per front. A body that stays in the band for
                // several ticks is hit only once by that front.
                if (!p.Alive || s.RingHit.Contains(key)) continue;
                // The band is hit when the distance from the centre is within halfWidth of the
                // front's radius. halfWidth already includes the player's radius.
                if (SimMath.Abs(Vec2.Distance(p.Position, center) - radius) > halfWidth) continue;
                s.RingHit.Add(key);
                EnemyReactionSystem.Hit(world, p, damage, s.EnemyId, Element.Frost, AttackShape.Area, s.EnemyId, false, default, HitThen.None, default, default, PartnerSide.Enemy, AiAttack.GlacialRing);
            }
            for (var j = 0; j < world.Effigies.Count; j++)
            {
                var e = world.Effigies[j];
                // Effigy keys share the RingHit set with player keys, so the sign keeps the two id
                // spaces apart.
                var key = -RingKey(e.Id, k); // negative, so it can never collide with a player's own key
                if (!e.Alive || s.RingHit.Contains(key)) continue;
                // The player radius is taken back out of halfWidth and the effigy's radius added,
                // so an effigy is tested with its own body size.
                if (SimMath.Abs(Vec2.Distance(e.Position, center) - radius) > halfWidth - Tuning.PlayerRadius + Tuning.EffigyRadius) continue;
                s.RingHit.Add(key);
                EnemyReactionSystem.HitEffigy(world, e, damage, Element.Frost, AttackShape.Area, s.EnemyId);
            }
        }
        // The ring state resets only after the last front has finished its span. Any front still
        // running keeps RingHit alive.
        if (world.Tick >= s.RingStartTick + RingTotalTicks(s)) ClearRing(s);
    }

    /// <summary>One player's front — so two fronts passing the same tick are two hits, not one.</summary>
    private static int RingKey(int playerId, int front) => playerId + front * 65536;

    // ----- Conflux Nova ---------------------------------------------------------------------------

    private static int NovaWindowTicks => UltimateWindow.WindowTicks(Tuning.UltimateWindowSeconds);
    private static int NovaCount => UltimateWindow.Count(Tuning.UltimateWindowSeconds, Tuning.UltimateTickSeconds);

    internal static int NovaWindowStartTick(WardenState s) => s.Ai.StateEndTick - NovaWindowTicks;

    private static int ResolveNova(SimWorld world, WardenState s, EnemyState body)
    {
        WardenAi.Enter(world, s, new StateId(AiAttack.ConfluxNova, AiStage.Active), NovaWindowTicks);
        StepNova(world, s, body);
        // The nova's Active window runs NovaWindowTicks. Its end tick is returned as the cast's
        // end.
        return s.Ai.StateEndTick;
    }

    internal static void StepNova(SimWorld world, WardenState s, EnemyState body)
    {
        var index = UltimateWindow.IndexAt(world.Tick - NovaWindowStartTick(s), NovaWindowTicks, NovaCount);
        // Ticks that are not damage ticks of the window give a negative index and do nothing.
        if (index < 0) return;
        // The floor-scaled total is split across the NovaCount damage ticks.
        var damage = UltimateWindow.Share(Tuning.ForgeNovaUltimateTotalDamage * RunState.BossFloorMultiplier(s.Floor), NovaCount);
        var windowEvent = new SimEvent(SimEventType.BossWindowTick, body.Id, body.Position, index, damage);
        world.Emit(in windowEvent);
        foreach (var p in world.Players)
            // Whoever stands outside the dome's circle takes the tick.
            if (p.Alive && !WardenRules.InNovaCircle(world, p))
                EnemyReactionSystem.HitTagged(world, p, damage, body.Id, ReactedState.Conflux, body.Id, AiAttack.ConfluxNova);
    }

    /// <summary>Turns a direction by the given degrees.</summary>
    private static Vec2 Rotate(Vec2 direction, SimScalar degrees)
    {
        var radians = degrees * SimMath.Pi / SimScalar.FromRaw(180L << 32);
        var c = SimMath.Cos(radians);
        var s = SimMath.Sin(radians);
        return new Vec2(direction.X * c - direction.Y * s, direction.X * s + direction.Y * c);
    }

    /// <summary>Each player stands under a mark of his own; EmberRainCount - 1 more fall on open
    /// cells around each of those singles.</summary>
    private static void MarkEmberRain(SimWorld world, WardenState s)
    {
        var living = new List<PlayerState>();
        foreach (var p in world.Players)
            if (p.Alive) living.Add(p);
        foreach (var l in living) s.Marks.Add(l.Position);
        // With nobody alive there are no marks, so the cast lands nowhere.
        if (living.Count == 0) return;
        var grid = world.Run?.Layout?.Grid;
        // Two circles clear of each other.
        var apart = Tuning.EmberRainRadius * SimScalar.FromRaw(2L << 32);
        var extra = WardenRules.EmberRainCount(s.Encounter) - 1;
        foreach (var l in living)
        {
            var centre = l.Position;
            for (var k = 0; k < extra; k++)
            {
                if (grid is null)
                {
                    // The spawn-only fixture the specs build by hand: neighbours at fixed offsets,
                    // there to exercise the hit test and the patch.
                    s.Marks.Add(centre + Rotate(new Vec2(SimScalar.One, SimScalar.Zero), SimScalar.FromRaw(72L << 32) * (SimScalar)(k + 1)) * SimScalar.FromRaw(19327352832L));
                }
                else
                {
                    // Open cells on an annulus around the centre, clear of every mark so far.
                    var candidates = new List<Vec2>();
                    for (var row = 0; row < grid.Rows; row++)
                        for (var col = 0; col < grid.Columns; col++)
                            if (grid.IsOpen(col, row))
                            {
                                var spot = grid.Centre(col, row);
                                var d = Vec2.Distance(spot, centre);
                                // Only cells on the annulus between the spread limits qualify, and
                                // each must sit at least two radii from every mark so far,
                                // including marks added in this loop.
                                if (d < Tuning.EmberRainSpreadMin || d > Tuning.EmberRainSpreadMax) continue;
                                var clear = true;
                                for (var j = 0; j < s.Marks.Count && clear; j++)
                                    if (Vec2.Distance(spot, s.Marks[j]) < apart) clear = false;
                                if (clear) candidates.Add(spot);
                            }
                    // No room clear of the other marks -- the centre keeps only its own mark.
                    if (candidates.Count != 0) s.Marks.Add(candidates[(int)(world.Random.NextUInt() % (uint)candidates.Count)]);
                }
            }
        }
    }

    private static void ResolveCircles(SimWorld world, WardenState s, EnemyState body, SimScalar damage, SimScalar radius, Element element, HazardKind patch)
    {
        var hit = damage * RunState.BossFloorMultiplier(s.Floor);
        // Touching a circle counts, because the player's radius is added to the reach.
        var reach = radius + Tuning.PlayerRadius;
        for (var k = 0; k < s.Marks.Count; k++) EnemyReactionSystem.Declare(world, EnemyAttackDecl.Circle(body.Id, element, s.Marks[k], radius, hit));
        foreach (var p in world.Players)
        {
            if (!p.Alive) continue;
            for (var k = 0; k < s.Marks.Count; k++)
                if (Vec2.Distance(p.Position, s.Marks[k]) <= reach)
                {
                    EnemyReactionSystem.Hit(world, p, hit, body.Id, element, AttackShape.Burst, body.Id, false, default, HitThen.None, default, default, PartnerSide.Enemy, AiAttack.EmberRain);
                    break;
                }
        }
        // An effigy standing in a circle takes it too.
        for (var k = 0; k < world.Effigies.Count; k++)
            for (var m = 0; m < s.Marks.Count; m++)
                if (Vec2.Distance(world.Effigies[k].Position, s.Marks[m]) <= radius + Tuning.EffigyRadius)
                {
                    EnemyReactionSystem.HitEffigy(world, world.Effigies[k], hit, element, AttackShape.Burst, body.Id);
                    break;
                }
        // The marked landings become the patch, same centres, and the player walks out the way they read it.
        for (var k = 0; k < s.Marks.Count; k++) RoomHazards.AddPatch(world, patch, s.Marks[k], radius, s.Floor);
    }

    /// <summary>Whether a body at this distance touches one of the flame bands.</summary>
    public static bool TouchesFlameBand(SimScalar distance, SimScalar radius, SimScalar gap)
    { return FlameBandAt(distance, distance, radius, gap, out _, out _); }

    /// <summary>The first band that the span from <paramref name="near"/> to <paramref name="far"/>,
    /// widened by <paramref name="radius"/>, overlaps.</summary>
    internal static bool FlameBandAt(SimScalar near, SimScalar far, SimScalar radius, SimScalar gap, out SimScalar inner, out SimScalar outer)
    {
        var stride = Tuning.FlameSweepBandThickness + gap;
        // Bands repeat every thickness-plus-gap outward from BandStart. The last band is cut off
        // at FlameSweepReach.
        for (inner = Tuning.FlameSweepBandStart; inner < Tuning.FlameSweepReach; inner += stride)
        {
            outer = SimMath.Min(inner + Tuning.FlameSweepBandThickness, Tuning.FlameSweepReach);
            // The span is widened by the radius at both ends, so grazing a band counts.
            if (far + radius > inner && near - radius < outer) return true;
        }
        // When no band is touched, both outputs are zero.
        inner = outer = SimScalar.Zero;
        return false;
    }

    public static bool InFlameSweep(Vec2 facing, Vec2 away, SimScalar radius, SimScalar gap)
        => TouchesFlameBand(away.Length, radius, gap) && InSector(Vec2.Zero, facing, away, radius, Tuning.FlameSweepReach, Tuning.FlameSweepDegrees);

    private static void ResolveFlameSweep(SimWorld world, WardenState s, EnemyState body)
    {
        var damage = Tuning.FlameSweepDamage * RunState.BossFloorMultiplier(s.Floor);
        var gap = WardenRules.FlameGapThickness(s.Encounter);
        EnemyReactionSystem.Declare(world, EnemyAttackDecl.FlameSweep(body.Id, Element.Fire, body.Position, s.Facing, gap, damage));
        foreach (var p in world.Players)
            if (p.Alive && InFlameSweep(s.Facing, p.Position - body.Position, Tuning.PlayerRadius, gap))
                EnemyReactionSystem.Hit(world, p, damage, body.Id, Element.Fire, AttackShape.Burst, body.Id, false, default, HitThen.None, default, default, PartnerSide.Enemy, AiAttack.FlameSweep);
        for (var k = 0; k < world.Effigies.Count; k++)
            if (InFlameSweep(s.Facing, world.Effigies[k].Position - body.Position, Tuning.EffigyRadius, gap))
                EnemyReactionSystem.HitEffigy(world, world.Effigies[k], damage, Element.Fire, AttackShape.Burst, body.Id);
    }

    // Evenly spaced lines around the boss, each starting at the body's edge; a player or effigy is hit
    // at most once, however many lines cross it.
    private static void ResolveArcLines(SimWorld world, WardenState s, EnemyState body)
    {
        var damage = Tuning.ArcLineDamage * RunState.BossFloorMultiplier(s.Floor);
        var count = WardenRules.ArcLineCount(s.Encounter);
        for (var k = 0; k < count; k++)
        {
            var angle = (SimScalar)k * (SimScalar.FromRaw(360L << 32) / (SimScalar)count);
            var ray = Rotate(s.Aim, angle);
            EnemyReactionSystem.Declare(world, EnemyAttackDecl.Segment(body.Id, Element.Storm, body.Position + ray * body.Radius, body.Position + ray * Tuning.ArcLineLength, Tuning.ArcLineWidth * SimScalar.Half, damage));
        }
        foreach (var p in world.Players)
        {
            if (!p.Alive) continue;
            var hull = Capsule.Circle(p.Position, Tuning.PlayerRadius);
            for (var k = 0; k < count; k++)
            {
                var ray = Rotate(s.Aim, (SimScalar)k * (SimScalar.FromRaw(360L << 32) / (SimScalar)count));
                var shaft = new Capsule(body.Position + ray * body.Radius, body.Position + ray * Tuning.ArcLineLength, Tuning.ArcLineWidth * SimScalar.Half);
                // A player crossed by several lines is hit once.
                if (Geometry.Overlaps(in shaft, in hull, out _))
                {
                    EnemyReactionSystem.Hit(world, p, damage, body.Id, Element.Storm, AttackShape.Burst, body.Id, false, default, HitThen.None, default, default, PartnerSide.Enemy, AiAttack.ArcLines);
                    break;
                }
            }
        }
        for (var k = 0; k < world.Effigies.Count; k++)
        {
            var hull = Capsule.Circle(world.Effigies[k].Position, Tuning.EffigyRadius);
            for (var arm = 0; arm < count; arm++)
            {
                var ray = Rotate(s.Aim, (SimScalar)arm * (SimScalar.FromRaw(360L << 32) / (SimScalar)count));
                var shaft = new Capsule(body.Position + ray * body.Radius, body.Position + ray * Tuning.ArcLineLength, Tuning.ArcLineWidth * SimScalar.Half);
                if (!Geometry.Overlaps(in shaft, in hull, out _)) continue;
                EnemyReactionSystem.HitEffigy(world, world.Effigies[k], damage, Element.Storm, AttackShape.Burst, body.Id);
                break;
            }
        }
    }

    /// <summary>Turns the boss toward the living target of the cast.</summary>
    internal static void TurnSwipe(SimWorld world, WardenState s)
    {
        var body = world.FindEnemy(s.EnemyId);
        var target = world.FindPlayer(s.TargetId);
        if (body is null || target is not { Alive: true }) return;
        TurnToward(s, target.Position - body.Position, world.Tick);
    }

    /// <summary>Turns toward the focus, drawing a new one when the focus is gone.</summary>
    internal static void TurnToFocus(SimWorld world, WardenState s, EnemyState body)
    {
        var focus = world.FindPlayer(s.FocusId);
        if (focus is not { Alive: true })
        {
            // Draws a new focus when the old one is gone. The focus may still be null if nobody is
            // found.
            s.FocusId = BossMovement.DrawExcept(world, 0);
            focus = world.FindPlayer(s.FocusId);
        }
        if (focus is not null) TurnToward(s, focus.Position - body.Position, world.Tick);
    }

    private static void TurnToward(WardenState s, Vec2 toward, int tick)
    {
        // No turning before TurnResumeTick, or when the target sits almost on the boss's centre.
        if (tick < s.TurnResumeTick || toward.LengthSquared < SimScalar.FromRaw(42L)) return;
        var goal = toward.Normalized();
        var char_ = SimMath.Atan2(s.Facing.X * goal.Y - s.Facing.Y * goal.X, Vec2.Dot(s.Facing, goal)) * SimScalar.FromRaw(180L << 32) / SimMath.Pi;
        // The turn rate per tick caps each step. The signed angle takes the shorter way round.
        var full = Tuning.WardenTurnRate * Tuning.TickSeconds;
        s.Facing = Rotate(s.Facing, SimMath.Clamp(char_, -full, full)).Normalized();
    }

    private static PlayerState? ClosestLiving(SimWorld world, Vec2 from)
    {
        PlayerState? closest = null;
        var best = SimScalar.MaxValue;
        foreach (var p in world.Players)
        {
            if (!p.Alive) continue;
            var squared = (p.Position - from).LengthSquared;
            // Takes a strictly closer player, or on an equal distance the lower id. The result
            // then does not depend on the order of the player list.
            if (squared >= best && (squared != best || closest is null || p.Id >= closest.Id)) continue;
            best = squared; closest = p;
        }
        return closest;
    }

    /// <summary>A swipe's angular fan on the boss's face.</summary>
    public static bool InSwipe(Vec2 origin, Vec2 direction, Vec2 at, SimScalar radius, int encounter = 1) => InSector(origin, direction, at, radius, Tuning.RiftSlamReach, WardenRules.SlamDegrees(encounter));

    /// <summary>THE SWIPE IS A FAN (HAND-OFF OPEN-6 ruling): an angular sector on its direction, so the
    /// server hit and the client's rendering can never disagree about the shape under them. Each edge
    /// is edge-INCLUSIVE — the width belongs to the player.</summary>
    private static bool InSector(Vec2 origin, Vec2 direction, Vec2 at, SimScalar radius, SimScalar reach, SimScalar degrees)
    {
        var offset = at - origin;
        var dist = offset.Length;
        if (dist > reach + radius) return false;              // out of the swept arc entirely
        // A body overlapping the origin is inside whatever the direction.
        if (dist <= radius) return true;                      // covering the boss — the whole disc counts
        // Half the sector's angle, in radians. Multiplying by FromRaw(1L << 31) halves the
        // degrees.
        var half = degrees * SimScalar.Half * SimMath.Pi / SimScalar.FromRaw(180L << 32);
        var cos = SimMath.Cos(half);
        var sin = SimMath.Sin(half);
        // The centre lies inside the wedge when its angle from the direction is within the half
        // angle.
        if (Vec2.Dot(offset, direction) >= cos * dist) return true;
        // Decisive only in the gap between the covering disc and the wedge: a body whose centre lies
        // outside the wedge still counts when its disc reaches either edge.
        var edge = new Vec2(direction.X * cos - direction.Y * sin, direction.X * sin + direction.Y * cos);
        var edge2 = new Vec2(direction.X * cos + direction.Y * sin, -direction.X * sin + direction.Y * cos);
        return EdgeDistance(offset, edge, reach) <= radius || EdgeDistance(offset, edge2, reach) <= radius;
    }

    private static SimScalar EdgeDistance(Vec2 p, Vec2 u, SimScalar length)
    { var t = Vec2.Dot(p, u); t = t < SimScalar.Zero ? SimScalar.Zero : t > length ? length : t; return (p - u * t).Length; }

    private static void ResolveSlam(SimWorld world, WardenState s, EnemyState body)
    {
        var damage = Tuning.RiftSlamDamage * RunState.BossFloorMultiplier(s.Floor);
        foreach (var p in world.Players)
            if (p.Alive && InSwipe(body.Position, s.Facing, p.Position, Tuning.PlayerRadius, s.Encounter)) EnemyReactionSystem.Hit(world, p, damage, body.Id, Element.Storm, AttackShape.Burst, body.Id, false, default, HitThen.Shove, body.Position, Tuning.RiftSlamPush, PartnerSide.Enemy, AiAttack.RiftSlam);
        for (var k = 0; k < world.Effigies.Count; k++)
            if (InSwipe(body.Position, s.Facing, world.Effigies[k].Position, Tuning.EffigyRadius, s.Encounter))
                EnemyReactionSystem.HitEffigy(world, world.Effigies[k], damage, Element.Storm, AttackShape.Burst, body.Id);
    }

    /// <summary>When bolt <paramref name="k"/>'s position locks, counted from the windup's start.</summary>
    public static int ThunderLockTick(WardenState s, int k) => s.WindUpStartTick + k * Tuning.Ticks(WardenRules.ThunderGap(s.Floor));
    private static int ThunderSpan(WardenState s) => (WardenRules.ThunderBolts(s.Encounter) - 1) * Tuning.Ticks(WardenRules.ThunderGap(s.Floor));
    // One whole tick of life beyond the final landing.
    private static int ThunderEndTick(WardenState s, int resolve) => resolve + ThunderSpan(s) + 1;

    /// <summary>WHEN bolt <paramref name="k"/> actually LANDS — from the running phase: the recorded
    /// resolve during the wind-up, the ACTIVE state's first tick after it.</summary>
    public static int ThunderLandTick(WardenState s, int k) => (s.WindingUp ? s.Ai.StateEndTick : s.Ai.StateEndTick - ThunderSpan(s) - 1) + k * Tuning.Ticks(WardenRules.ThunderGap(s.Floor));

    internal static void LockThunder(SimWorld world, WardenState s)
    {
        var focus = world.FindPlayer(s.TargetId);
        // The loop catches up on every bolt whose lock tick has passed. A dead target repeats the
        // last mark. With no mark at all it stops, so the bolt count can end short.
        while (s.Marks.Count < WardenRules.ThunderBolts(s.Encounter) && world.Tick >= ThunderLockTick(s, s.Marks.Count))
        {
            if (focus is not null && focus.Alive) s.Marks.Add(focus.Position);
            else if (s.Marks.Count > 0) s.Marks.Add(s.Marks[^1]);
            else break;
        }
    }

    /// <summary>The windup resolve strikes the FIRST bolt where it stands NOW, then plays the rest at
    /// their own gaps. The ACTIVE state spans the later bolts plus one extra tick.</summary>
    private static int ResolveThunder(SimWorld world, WardenState s, EnemyState body)
    {
        // With no target or no locked mark, nothing strikes and the cast ends this tick.
        if (s.TargetId == 0 || s.Marks.Count == 0) return world.Tick;
        Strike(world, s, body, 0);
        // Example: 3 bolts with a 10-tick gap give a span of 20, so a resolve at tick 100 ends at
        // tick 121.
        var end = ThunderEndTick(s, world.Tick);
        WardenAi.Enter(world, s, new StateId(AiAttack.ThunderCall, AiStage.Active), end - world.Tick);
        return end;
    }

    internal static void StepThunder(SimWorld world, WardenState s, EnemyState body)
    {
        LockThunder(world, s);
        // Bolt 0 struck at the resolve. Later bolts land only on their exact tick and only if a
        // mark was locked for them.
        for (var k = 1; k < WardenRules.ThunderBolts(s.Encounter) && k < s.Marks.Count; k++)
            if (world.Tick == ThunderLandTick(s, k)) Strike(world, s, body, k);
    }

    /// <summary>ONE LANDING: the boss's burst plus the storm patch — the point on the ground.</summary>
    private static void Strike(SimWorld world, WardenState s, EnemyState body, int k)
    {
        var damage = Tuning.ThunderCallDamage * RunState.BossFloorMultiplier(s.Floor);
        var reach = Tuning.ThunderCallRadius + Tuning.PlayerRadius;
        EnemyReactionSystem.Declare(world, EnemyAttackDecl.Circle(body.Id, Element.Storm, s.Marks[k], Tuning.ThunderCallRadius, damage));
        foreach (var p in world.Players)
            if (p.Alive && Vec2.Distance(p.Position, s.Marks[k]) <= reach)
                EnemyReactionSystem.Hit(world, p, damage, body.Id, Element.Storm, AttackShape.Burst, body.Id, false, default, HitThen.None, default, default, PartnerSide.Enemy, AiAttack.ThunderCall);
        // An effigy under the bolt takes it too.
        for (var j = 0; j < world.Effigies.Count; j++)
            if (Vec2.Distance(world.Effigies[j].Position, s.Marks[k]) <= Tuning.ThunderCallRadius + Tuning.EffigyRadius)
                EnemyReactionSystem.HitEffigy(world, world.Effigies[j], damage, Element.Storm, AttackShape.Burst, body.Id);
        RoomHazards.AddPatch(world, HazardKind.Static, s.Marks[k], Tuning.ThunderCallRadius, s.Floor);
    }
}
