using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// The catacomb lich's attacks: ice spears, the shatter, the absolute winter ultimate
    /// and the pillar shadows that shelter from it.
    /// </summary>
    public static class CatacombAttacks
    {
        private static readonly SimScalar Half = SimScalar.Half;

        internal static bool Plants(BossAttack attack) => attack != BossAttack.None;
        /// <summary>
        /// The lich's attack conditions: only Pillar Web asks one — it needs the pillars standing.
        /// </summary>
        internal static bool Condition(SimWorld world, BossState state, EnemyState body, BossAttack attack)
            => attack != BossAttack.PillarWeb || state.Pillars;

        private static int Tier(BossState state) => WardenRules.BossTier(state.Encounter);

        /// <summary>The number of living players.</summary>
        private static int Living(SimWorld world)
        {
            var living = 0;
            for (var i = 0; i < world.Players.Count; i++)
                if (world.Players[i].Alive) living++;
            return living;
        }

        /// <summary>
        /// The seat of pillar i of six on the ring around the boss's seat, sixty degrees apart.
        /// </summary>
        public static Vec2 PillarCentre(Vec2 seat, int i)
        {
            // Pillar i sits at i·60 degrees, i.e. i·π/3. Pillar 0 lies on +X from the seat, and
            // pillar 3 lies on -X.
            var angle = SimScalar.FromInt(i) * (SimMath.Pi / SimScalar.FromInt(3));
            return seat + new Vec2(SimMath.Cos(angle), SimMath.Sin(angle)) * Tuning.GravePillarRing;
        }

        /// <summary>
        /// The winter-shadow test: behind a standing pillar, farther out along the
        /// winter seat → pillar ray than the pillar, within the shadow length, and within
        /// half the shadow width to either side of the ray.
        /// </summary>
        public static bool InWinterShadow(BossState state, Vec2 at) => InWinterShadow(state.Seat, state.Lich.WinterSeat, state.Pillars, at, SimScalar.Zero);

        public static bool InWinterShadow(BossState state, Vec2 at, SimScalar radius) => InWinterShadow(state.Seat, state.Lich.WinterSeat, state.Pillars, at, radius);

        /// <summary>The shadow test from the two seats and the pillar flag.</summary>
        public static bool InWinterShadow(Vec2 seat, Vec2 light, bool pillars, Vec2 at) => InWinterShadow(seat, light, pillars, at, SimScalar.Zero);

        /// <summary>
        /// The shadow test with the target's own radius folded in: the whole body must fit
        /// inside the shadow, so the radius narrows every bound.
        /// </summary>
        public static bool InWinterShadow(Vec2 seat, Vec2 light, bool pillars, Vec2 at, SimScalar radius)
        {
            // Without standing pillars there is no shadow, so every body is exposed.
            if (!pillars) return false;
            for (var i = 0; i < Tuning.GravePillarCount; i++)
            {
                var centre = PillarCentre(seat, i);
                // The shadow runs away from the winter seat through the pillar. If the winter seat
                // sits exactly on a pillar centre, this direction has no length.
                var dir = (centre - light).Normalized();
                var offset = at - centre;
                var depth = Vec2.Dot(offset, dir);
                var across = SimMath.Abs(offset.X * dir.Y - offset.Y * dir.X);
                // With a radius r, depth must lie in [r, length - r] and the sideways distance
                // within half width - r. A radius of half the width or more can therefore never
                // fit. A radius of zero gives the bare point test.
                if (depth >= radius && depth <= Tuning.WinterShadowLength - radius
                    && across <= Tuning.WinterShadowWidth * Half - radius) return true;
            }
            return false;
        }

        /// <summary>
        /// One straight from → to, asked of every pillar shadow: does the whole of it stand
        /// in shadow? The shadows may overlap, so each pillar's clip window is gathered into
        /// a stack buffer, insertion-sorted by its start, and the windows together must
        /// cover the straight without a gap. No heap is used.
        /// </summary>
        public static bool SegmentInShadows(Vec2 seat, Vec2 light, bool pillars, Vec2 from, Vec2 to)
        {
            if (!pillars) return false;
            Span<SimScalar> starts = stackalloc SimScalar[Tuning.GravePillarCount];
            Span<SimScalar> ends = stackalloc SimScalar[Tuning.GravePillarCount];
            var open = 0;
            var d = to - from;
            for (var i = 0; i < Tuning.GravePillarCount; i++)
            {
                var centre = PillarCentre(seat, i);
                var dir = (centre - light).Normalized();
                var offset = from - centre;
                var depth0 = Vec2.Dot(offset, dir);
                var depthStep = Vec2.Dot(d, dir);
                // The cross product against the unit ray gives the signed sideways distance.
                // Unlike the point test, the sign is kept here because the strip is clipped from
                // -half width to +half width.
                var across0 = offset.X * dir.Y - offset.Y * dir.X;
                var acrossStep = d.X * dir.Y - d.Y * dir.X;
                var t0 = SimScalar.Zero;
                var t1 = SimScalar.One;
                // The depth strip runs from the pillar centre out to the shadow length. The across
                // strip is centred on the ray and is the shadow width wide. Both clip one shared
                // t-window, so t0 and t1 are carried from the first call into the second.
                if (ClipAxis(depth0, depthStep, SimScalar.Zero, Tuning.WinterShadowLength, ref t0, ref t1)
                    && ClipAxis(across0, acrossStep, -Tuning.WinterShadowWidth * Half, Tuning.WinterShadowWidth * Half, ref t0, ref t1))
                {
                    var j = open++;
                    // Insertion sort by window start keeps starts ascending, so the coverage sweep
                    // below can run in one pass. At most GravePillarCount windows are ever
                    // written, so the stack buffers cannot overflow.
                    while (j > 0 && starts[j - 1] > t0) { starts[j] = starts[j - 1]; ends[j] = ends[j - 1]; j--; }
                    starts[j] = t0;
                    ends[j] = t1;
                }
            }
            var cover = SimScalar.Zero;
            for (var i = 0; i < open; i++)
            {
                // A window that starts past the covered prefix, beyond a small tolerance, leaves a
                // gap that no later window can fill, because the starts are sorted. The straight
                // is then not wholly in shadow.
                if (starts[i] > cover + SimScalar.FromRaw(42949L)) return false;
                if (ends[i] > cover) cover = ends[i];
            }
            // The union must reach the far end of the straight, within the same tolerance, for the
            // whole segment to count as sheltered.
            return cover >= SimScalar.One - SimScalar.FromRaw(42949L);
        }

        private static readonly SimScalar Sqrt2 = SimScalar.FromRaw(6074372096L);

        /// <summary>A pillar's centre out to its corner.</summary>
        internal static readonly SimScalar PillarReach = SimScalar.FromRaw(4555779072L);

        /// <summary>Clips [t0..t1] of one axis of the parametric line by the strip's two bounds; false when nothing of it remains.</summary>
        internal static bool ClipAxis(SimScalar p0, SimScalar d, SimScalar min, SimScalar max, ref SimScalar t0, ref SimScalar t1)
        {
            // A near-zero step means the line runs parallel to this strip. Dividing by it would
            // blow up, so the answer is whether the start point already lies between the bounds,
            // and t0 and t1 stay unchanged.
            if (SimMath.Abs(d) < SimScalar.FromRaw(4L)) return p0 >= min && p0 <= max;
            var a = (min - p0) / d;
            var b = (max - p0) / d;
            // A negative step reverses which bound is met first, so the pair is swapped to keep a
            // as the entry and b as the exit.
            if (a > b) (a, b) = (b, a);
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            // The window only narrows, so clipping the depth strip and then the across strip
            // leaves their intersection. For example, depth [0.2, 0.9] then across [0.4, 1.0]
            // gives [0.4, 0.9].
            return t0 <= t1;
        }

        // ----------------------------------------------------------- per-attack rules

        internal static bool TurnsFirst(BossAttack attack) => attack == BossAttack.IceSpearVolley;
        internal static bool SingleTarget(BossAttack attack) => attack == BossAttack.IceSpearVolley;

        internal static int PickTarget(SimWorld world, BossState state, EnemyState body, BossAttack attack, int exclude)
        {
            var living = Living(world);
            // The excluded player is only passed over while another player lives.
            var avoid = exclude != 0 && living > 1 ? exclude : 0;
            var eligible = 0;
            for (var i = 0; i < world.Players.Count; i++)
                if (world.Players[i].Alive && world.Players[i].Id != avoid) eligible++;
            var picked = 0;
            if (eligible > 0)
            {
                // Walk the eligible players in order to the drawn rank; no list is allocated.
                var rank = (int)(world.Random.NextUInt() % (uint)eligible);
                for (var i = 0; i < world.Players.Count && picked == 0; i++)
                {
                    var player = world.Players[i];
                    // The rank is only decremented for eligible players, and the loop stops as
                    // soon as one is picked.
                    if (player.Alive && player.Id != avoid && rank-- == 0) picked = player.Id;
                }
            }
            state.TargetId = picked;
            // LastTargetId keeps the most recent real target. A failed pick sets TargetId to 0 but
            // leaves LastTargetId alone.
            if (picked != 0) state.LastTargetId = picked;
            return picked;
        }

        /// <summary>Turns the boss toward its target.</summary>
        internal static void StepTurn(SimWorld world, BossState state, EnemyState body)
        {
            var target = world.FindPlayer(state.TargetId);
            if (target == null || !target.Alive) return;
            state.Facing = BossTurn.Step(state.Facing, target.Position - body.Position);
        }

        /// <summary>Turns the facing toward the target, at most the spear track rate per tick.</summary>
        internal static void TrackTarget(SimWorld world, BossState state, EnemyState body)
        {
            var target = world.FindPlayer(state.TargetId);
            if (target == null || !target.Alive) return;

            var to = target.Position - body.Position;
            // A target on top of the boss gives a direction too short to normalise, so the facing
            // is kept as it is.
            if (to.LengthSquared < SimScalar.FromRaw(42L)) return;

            var desired = to.Normalized();
            // The sign of atan2(cross, dot) tells which way to turn. The result is converted to
            // degrees to match the track rate.
            var signed = SimMath.Atan2(
                state.Facing.X * desired.Y - state.Facing.Y * desired.X,
                Vec2.Dot(state.Facing, desired)) * SimScalar.FromInt(180) / SimMath.Pi;
            var step = Tuning.IceSpearTrackDegreesPerSecond * Tuning.TickSeconds;
            // The turn is clamped to the per-tick step and renormalised so that repeated
            // fixed-point rotation does not drift the facing's length.
            state.Facing = BossGeometry.Rotate(state.Facing, SimMath.Clamp(signed, -step, step)).Normalized();
        }

        internal static void Start(SimWorld world, BossState state, EnemyState body, BossAttack attack)
        {
            // The volley holds its turn until the wind-up ends. Meanwhile Run tracks the target
            // during the wind-up instead.
            if (TurnsFirst(attack)) state.TurnResumeTick = state.WindUpEndTick;
            if (attack == BossAttack.RimeSpiral) LichSpinMoves.StartSpiral(world, state);
            if (attack == BossAttack.PillarWeb) PillarWeb.Start(world, state);
            if (attack == BossAttack.RimeTrace) LichTrace.Freeze(world, state);
        }

        /// <summary>Steps the attacks that act while their state runs.</summary>
        internal static void Run(SimWorld world, BossState state, EnemyState body)
        {
            // During the volley wind-up only tracking runs; the other attack steps do not run on
            // that tick.
            if (state.Ai.State == new StateId(AiAttack.IceSpearVolley, AiStage.WindUp)) { TrackTarget(world, state, body); return; }
            if (state.Ai.State.Attack == AiAttack.AbsoluteWinter) StepWinter(world, state, body);
            else if (state.Ai.State == new StateId(AiAttack.RimeSpiral, AiStage.Active)) LichSpinMoves.StepSpiral(world, state, body);
            else if (state.Ai.State == new StateId(AiAttack.RimeTrace, AiStage.Active)) LichTrace.Step(world, state, body);
            // The raised walls burst once their hold runs out.
            else if (state.Ai.State == new StateId(AiAttack.RimeWall, AiStage.Fuse)
                     && AiCore.TimedOut(state.Ai, world.Tick)) RimeWalls.Burst(world, state, body);
        }

        /// <summary>Fires or places the attack and returns its AI clock.</summary>
        internal static int Resolve(SimWorld world, BossState state, EnemyState body, BossAttack attack)
        {
            // Every cast, whatever it does, shoots down the boss's own facing.
            state.Aim = state.Facing;
            switch (attack)
            {
                case BossAttack.IceSpearVolley: FireSpears(world, state, body); return Strike(world, state, body, AiAttack.IceSpearVolley);
                case BossAttack.Shatter: return ResolveShatter(world, state, body);
                case BossAttack.RimeSpiral:
                    // The spiral is entered and stepped once on the resolving tick, so its first
                    // step lands on the same tick as the cast.
                    BossAi.Enter(world, state, new StateId(AiAttack.RimeSpiral, AiStage.Active), -1);
                    LichSpinMoves.StepSpiral(world, state, body);
                    return BossAi.AttackEnd(state);
                case BossAttack.FrostTornado:
                    LichSpinMoves.StartTornado(world, state, body);
                    LichSpinMoves.StepTornado(world, state, body);
                    BossSystem.EndEffect(world, state, body, state.Ai.State);
                    return state.Ai.StateEndTick;
                case BossAttack.RimeTrace: LichTrace.Start(world, state, body); LichTrace.Step(world, state, body); return BossAi.AttackEnd(state);
                case BossAttack.PillarWeb: PillarWeb.Resolve(world, state, body); return Strike(world, state, body, AiAttack.PillarWeb);
                case BossAttack.RimeWall: RimeWalls.Raise(world, state, body); return BossAi.AttackEnd(state);
                default: return world.Tick;
            }
        }

        /// <summary>Parks the boss in its declared instant Active state and emits the edge.</summary>
        internal static int Strike(SimWorld world, BossState state, EnemyState body, AiAttack attack)
        {
            BossAi.Enter(world, state, new StateId(attack, AiStage.Active), 0);
            BossSystem.EndEffect(world, state, body, state.Ai.State);
            return state.Ai.StateEndTick;
        }

        /// <summary>Hurts a body as frost boss damage, with the attack as its cause.</summary>
        internal static void Hit(SimWorld world, EnemyState body, PlayerState player, SimScalar amount, AttackShape shape, AiAttack cause, SimScalar whole = default)
            => EnemyReactionSystem.Hit(world, player, amount, body.Id, Element.Frost, shape, body.Id, cause: cause, whole: whole);

        private static void HitEffigy(SimWorld world, EnemyState body, EffigyState effigy, SimScalar amount, AttackShape shape, SimScalar whole = default)
            => EnemyReactionSystem.HitEffigy(world, effigy, amount, Element.Frost, shape, body.Id, whole: whole);

        private static SimScalar Floor(BossState state) => RunState.BossFloorMultiplier(state.Floor);

        // ---------------------------------------------------------------- ice spear

        private static void FireSpears(SimWorld world, BossState state, EnemyState body)
        {
            var count = Tuning.Tier(Tuning.IceSpearCountTier, Tier(state));
            for (var i = 0; i < count; i++)
            {
                // Spears are spread evenly across the fan, centred on the aim. For example, a 40
                // degree fan with 5 spears gives -20, -10, 0, 10 and 20 degrees. A single spear
                // flies straight.
                var angle = count > 1
                    ? -Tuning.IceSpearFanDegrees * Half + Tuning.IceSpearFanDegrees * SimScalar.FromInt(i) / SimScalar.FromInt(count - 1)
                    : SimScalar.Zero;
                var direction = BossGeometry.Rotate(state.Aim, angle);
                // Spears spawn at the body's rim along their own direction, not at its centre.
                var shot = world.FireShot(body.Id, body.Position + direction * body.Radius, direction,
                                          Tuning.IceSpearDamage * Floor(state), 0);
                shot.Speed = Tuning.IceSpearSpeed;
                shot.Radius = Tuning.IceSpearRadius;
                // Flies until something stops it — walls, players. The hard cap
                // is a safety net, not a gameplay range.
                shot.Range = Tuning.BossArenaRadius * SimScalar.FromInt(2);
                shot.BossShot = BossShot.Spear;
            }
        }

        /// <summary>A spear's tick of flight leaves a frost trail behind it.</summary>
        internal static void SpearFlew(SimWorld world, HostileState shot, SimScalar before)
        {
            if (shot.BossShot != BossShot.Spear || world.Boss == null) return;
            // With a positive before, only this tick's leg from before to Travelled is traced.
            // Otherwise the whole flight so far is traced from the origin.
            var from = shot.Position - shot.Direction * (before > SimScalar.Zero ? shot.Travelled - before : shot.Travelled);
            LichFrost.TraceStraight(world.Boss.Lich, shot.Id, from, shot.Position, Tuning.LichVolleyTrailWidth);
        }

        /// <summary>The trail as the whole flight recorded it: wall-stopped and player-hit shots do not step again, but they still travelled.</summary>
        internal static void SpearEnded(SimWorld world, HostileState shot)
        {
            if (shot.BossShot != BossShot.Spear || world.Boss == null) return;
            // Only a spear that already left a trail is re-traced at its end, over the full
            // distance it travelled.
            if (!LichFrost.Has(world.Boss.Lich, shot.Id)) return;
            var from = shot.Position - shot.Direction * shot.Travelled;
            LichFrost.TraceStraight(world.Boss.Lich, shot.Id, from, shot.Position, Tuning.LichVolleyTrailWidth);
        }

        // ---------------------------------------------------------------- frozen ground

        /// <summary>A frozen-ground circle's radius at the given tick.</summary>
        public static SimScalar CreepRadius(HazardState h, int tick) => HazardSystem.CreepRadius(h, tick);

        // ---------------------------------------------------------------- shatter

        /// <summary>The lich's shatter cadence by tier.</summary>
        public static int ShatterCadence(BossState s) => Tuning.Tier(Tuning.LichAttacksPerShatterTier, Tier(s));
        public static bool ShatterDue(BossState s) => s.Lich.AttacksSinceShatter >= ShatterCadence(s);

        /// <summary>The lich takes no stagger edge while it shatters.</summary>
        internal static bool NoStaggerEdge(BossState s) => s.Kind == EnemyKind.CatacombBoss && s.Ai.State.Attack == AiAttack.Shatter;

        /// <summary>
        /// Runs the stand that follows a shatter and starts a due shatter once the boss
        /// can attack. Paused, a shatter that is due does not start.
        /// </summary>
        internal static bool StepShatter(SimWorld world, BossState state, EnemyState body, bool paused)
        {
            var tick = world.Tick;
            var current = state.Ai.State;
            // While the post-shatter stand runs, this method owns the boss and reports it handled.
            // The Recovery stage is left to the normal AI.
            if (current.Attack == AiAttack.RimeStand && current.Stage != AiStage.Recovery)
            {
                if (tick < state.Ai.StateEndTick) return true;
                if (current.Stage == AiStage.Stand)
                {
                    // Stagger is reset when the stand turns into the wind-up.
                    state.Stagger = SimScalar.Zero;
                    BossAi.Enter(world, state, new StateId(AiAttack.RimeStand, AiStage.WindUp), -1);
                    var tell = new SimEvent(SimEventType.TelegraphStarted, body.Id, body.Position, 0, BossLadder.Scaled(Tuning.LichStandTell, state.Floor),
                        Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
                    world.Emit(in tell, null, null);
                    var moment = new SimEvent(SimEventType.LichMoment, body.Id, body.Position, (int)LichMoment.StandFailed, default,
                        Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
                    world.Emit(in moment, null, null);
                }
                else
                {
                    LichChain.Release(world, state, body);
                    BossAi.Enter(world, state, new StateId(AiAttack.RimeStand, AiStage.Recovery), -1);
                    state.Lich.TeleportDue = true;
                    // The next attack waits at least until the recovery ends plus the usual gap.
                    // It never pulls an earlier-scheduled attack closer.
                    state.NextAttackTick = SimMath.Max(state.NextAttackTick, state.Ai.StateEndTick + BossSystem.Gap(world, state, body));
                }
                return true;
            }
            // A due shatter only starts from idle, when the boss's row allows attacking, and when
            // not paused. Otherwise normal attack selection goes on.
            if (paused || current.Attack != AiAttack.None
                || (BossAi.Row(state).Can & Can.Attack) == 0 || !ShatterDue(state)) return false;
            // The counter is reset before the wind-up, so the shatter is not chosen again while it
            // winds up.
            state.Lich.AttacksSinceShatter = 0;
            BossChain.Cancel(ref state.Chain); // a queued chain gives way to the shatter
            state.TargetId = 0;
            state.LastAttack = BossAttack.Shatter;
            BossSystem.BeginWindUp(world, state, body);
            return true;
        }

        /// <summary>Breaks every frost patch: declares and hits each blast, clears the frost and opens the stand that follows.</summary>
        private static int ResolveShatter(SimWorld world, BossState state, EnemyState body)
        {
            var damage = Tuning.ShatterDamage * Floor(state);
            var patches = state.Lich.Frost;
            for (var i = 0; i < patches.Count; i++)
            {
                var patch = patches[i];
                // Each patch is declared before any damage is dealt, and the hits come after.
                // Every patch blast is a segment capsule.
                var blast = LichFrost.Blast(in patch);
                var decl = EnemyAttackDecl.Segment(body.Id, Element.Frost, blast.A, blast.B, blast.Radius, damage, true, default);
                EnemyReactionSystem.Declare(world, in decl);
            }
            for (var i = 0; i < world.Players.Count; i++)
            {
                var player = world.Players[i];
                // A body caught by several patches is hit only once, because InBlast stops at the
                // first overlap.
                if (player.Alive && InBlast(patches, Capsule.Circle(player.Position, Tuning.PlayerRadius)))
                    Hit(world, body, player, damage, AttackShape.Burst, AiAttack.Shatter);
            }
            for (var i = 0; i < world.Effigies.Count; i++)
                if (InBlast(patches, Capsule.Circle(world.Effigies[i].Position, Tuning.EffigyRadius)))
                    HitEffigy(world, body, world.Effigies[i], damage, AttackShape.Burst);
            var shattered = new SimEvent(SimEventType.LichMoment, body.Id, body.Position, (int)LichMoment.Shattered, damage,
                Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
            world.Emit(in shattered, null, null);
            // Frost is cleared only after every blast has been declared and dealt, because the hit
            // tests read the patches.
            LichFrost.Clear(state.Lich);
            BossAi.Enter(world, state, new StateId(AiAttack.RimeStand, AiStage.Stand), -1);
            // Stagger is zeroed after entering the stand.
            state.Stagger = SimScalar.Zero;
            var offered = new SimEvent(SimEventType.LichMoment, body.Id, body.Position, (int)LichMoment.StandStarted, default,
                Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
            world.Emit(in offered, null, null);
            return state.Ai.StateEndTick;
        }

        private static bool InBlast(List<FrostPatch> frost, in Capsule target)
        {
            for (var i = 0; i < frost.Count; i++)
            {
                var patch = frost[i];
                var blast = LichFrost.Blast(in patch);
                if (Geometry.Overlaps(in blast, in target, out _)) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- winter

        internal static void BeginWinter(SimWorld world, BossState state, EnemyState body)
        {
            // Uniform random point in the disc around the arena seat: the square root of
            // the draw keeps the area density flat (no clump at the centre).
            var distance = Tuning.LichWinterSeatRadius * SimMath.Sqrt(world.Random.NextFloat());
            // The angle is drawn in degrees, since BossGeometry.Rotate takes degrees, as in
            // TrackTarget.
            var angle = world.Random.NextFloat() * SimScalar.FromInt(360);
            var offset = new Vec2(SimScalar.One, SimScalar.Zero);
            var seat = state.Seat + BossGeometry.Rotate(offset, angle) * distance;
            // The seat is only pushed clear of pillars when they stand.
            state.Lich.WinterSeat = state.Pillars ? ClearOfPillars(state.Seat, seat) : seat;
            var tell = new SimEvent(SimEventType.TelegraphStarted, body.Id, body.Position, 0, Tuning.AbsoluteWinterWindUpSeconds(state.Floor),
                Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
            world.Emit(in tell, null, null);
            var blink = new SimEvent(SimEventType.BossBlinked, body.Id, state.Lich.WinterSeat, 1, default,
                Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
            world.Emit(in blink, null, null);
        }

        /// <summary>
        /// Winter never lands inside a pillar's box: the seat is pushed out through the
        /// nearer face until the body clears it.
        /// </summary>
        internal
        static Vec2 ClearOfPillars(Vec2 arenaSeat, Vec2 seat)
        {
            // The seat must clear the pillar's half-extent plus the lich's body radius on an axis.
            // An extra margin keeps it from resting exactly on the boundary.
            var clear = Tuning.GravePillarHalf + Tuning.LichBodyRadius;
            var margin = SimScalar.FromRaw(214748368L);
            for (var i = 0; i < Tuning.GravePillarCount; i++)
            {
                var centre = PillarCentre(arenaSeat, i);
                var dx = seat.X - centre.X;
                var dy = seat.Y - centre.Y;
                // Boxes are axis-aligned. Clearing on either axis is enough to be outside this
                // pillar.
                if (SimMath.Abs(dx) >= clear || SimMath.Abs(dy) >= clear) continue;
                // The seat is pushed out along the axis needing the shorter move. Each pillar is
                // checked once in order, so a later push is not rechecked against earlier pillars.
                if (clear - SimMath.Abs(dx) <= clear - SimMath.Abs(dy))
                    seat = new Vec2(centre.X + (dx < SimScalar.Zero ? -(clear + margin) : clear + margin), seat.Y);
                else
                    seat = new Vec2(seat.X, centre.Y + (dy < SimScalar.Zero ? -(clear + margin) : clear + margin));
            }
            return seat;
        }

        /// <summary>Vanish → appear → gather → the bursting window → recovery.</summary>
        private static void StepWinter(SimWorld world, BossState state, EnemyState body)
        {
            if (!AiCore.TimedOut(state.Ai, world.Tick))
            {
                if (state.Ai.State.Stage == AiStage.Bursting) StepWinterWindow(world, state, body);
                return;
            }
            switch (state.Ai.State.Stage)
            {
                case AiStage.Vanish: // the body takes its winter seat
                    body.Position = state.Lich.WinterSeat; BossRules.PushOut(world, body);
                    // Both the goal and the progress position are moved to the new seat.
                    state.Goal = body.Position; state.LastProgressPos = body.Position; // the relocation must not count as movement progress
                    BossAi.Enter(world, state, new StateId(AiAttack.AbsoluteWinter, AiStage.Appear), -1);
                    var blink = new SimEvent(SimEventType.BossBlinked, body.Id, body.Position, 2, default,
                        Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
                    world.Emit(in blink, null, null);
                    break;
                case AiStage.Appear:
                    BossAi.Enter(world, state, new StateId(AiAttack.AbsoluteWinter, AiStage.Gathering), -1);
                    break;
                case AiStage.Gathering: // the gathering is over: the damage window opens at once
                    BossAi.Enter(world, state, new StateId(AiAttack.AbsoluteWinter, AiStage.Bursting), -1);
                    StepWinterWindow(world, state, body);
                    break;
                case AiStage.Bursting: // the window is over: recovery, then the cooldown
                    BossAi.Enter(world, state, new StateId(AiAttack.AbsoluteWinter, AiStage.Recovery), -1);
                    state.UltimateDone = true;
                    // At least one tick of gap is kept after recovery, even if the floor's attack
                    // gap rounds to zero.
                    state.NextAttackTick = SimMath.Max(state.NextAttackTick, state.Ai.StateEndTick + SimMath.Max(1, Tuning.Ticks(WardenRules.AttackGap(state.Floor))));
                    break;
            }
        }

        private static int WinterWindowTicks => UltimateWindow.WindowTicks(Tuning.UltimateWindowSeconds);
        private static int WinterCount => UltimateWindow.Count(Tuning.UltimateWindowSeconds, Tuning.UltimateTickSeconds);

        private static void StepWinterWindow(SimWorld world, BossState state, EnemyState body)
        {
            // A negative index means no damage pulse falls on this tick of the window.
            var index = UltimateWindow.IndexAt(world.Tick - state.Ai.StateStartTick, WinterWindowTicks, WinterCount);
            if (index < 0) return;
            var total = Tuning.ForgeNovaUltimateTotalDamage * Floor(state);
            // Each pulse carries an equal share of the total. The full total is passed alongside
            // as the whole amount.
            var tickWhole = UltimateWindow.Share(total, WinterCount);
            var windowTick = new SimEvent(SimEventType.BossWindowTick, body.Id, body.Position, index, tickWhole,
                Element.Frost, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
            world.Emit(in windowTick, null, null);
            var winter = EnemyAttackDecl.Winter(body.Id, Element.Frost, state.Seat, state.Lich.WinterSeat, state.Pillars, total, total / Tuning.UltimateWindowSeconds);
            // Only the first pulse is declared with its prior amount. Later pulses declare zero
            // prior, so the warning is not repeated.
            EnemyReactionSystem.Declare(world, index > 0 ? winter.WithPrior(SimScalar.Zero) : winter);
            for (var i = 0; i < world.Players.Count; i++)
            {
                var player = world.Players[i];
                // The full body radius must fit in a shadow. Being partly covered still takes the
                // pulse.
                if (player.Alive && !InWinterShadow(state, player.Position, Tuning.PlayerRadius)) Hit(world, body, player, tickWhole, AttackShape.Area, AiAttack.AbsoluteWinter, total);
            }
            for (var i = 0; i < world.Effigies.Count; i++)
                if (!InWinterShadow(state, world.Effigies[i].Position, Tuning.EffigyRadius)) HitEffigy(world, body, world.Effigies[i], tickWhole, AttackShape.Area, total);
        }
    }
}
