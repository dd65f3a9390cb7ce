using System;

namespace Conflux.Sim
{
    public static class LichChain
    {
        // Chained light: arc to the nearest living player; pause; hop to the nearest other living player in range.
        public static void Release(SimWorld world, BossState s, EnemyState body)
        {
            // A new release always ends any chain still in flight first.
            End(world, s);
            // Zero for both skip ids means no player is excluded from the first arc.
            var first = Nearest(world, body.Position, 0, 0, SimScalar.MaxValue);
            if (first == null) return;

            var lich = s.Lich;
            lich.ChainId = world.NextId();
            lich.ChainAt = body.Position;
            lich.ChainTargetId = first.Id;
            world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, body.Position, (int)LichMoment.ChainLaunched));
        }

        public static void Step(SimWorld world, BossState s, EnemyState body)
        {
            var lich = s.Lich;
            // A nonzero pause end marks a chain resting on the player it just hit.
            if (lich.ChainPauseEndTick != 0)
            {
                var prev = world.FindPlayer(lich.ChainTargetId);
                // While paused the light drifts after the player it struck, so the next hop starts
                // from where they moved to.
                if (prev != null && prev.Alive) lich.ChainAt = Settle(lich.ChainAt, prev.Position);
                if (world.Tick < lich.ChainPauseEndTick) return;
                // The next hop skips both the current and the previous target, so the chain cannot
                // bounce straight back between two players.
                var next = Nearest(world, lich.ChainAt, lich.ChainTargetId, lich.ChainLastId, Tuning.LichChainJumpRange);
                if (next == null) { End(world, s); return; }
                lich.ChainLastId = lich.ChainTargetId;
                lich.ChainTargetId = next.Id;
                lich.ChainPauseEndTick = 0;
                world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, lich.ChainAt, (int)LichMoment.ChainJumped));
            }

            var target = world.FindPlayer(lich.ChainTargetId);
            if (target == null || !target.Alive)
            {
                // A target that died mid-flight is replaced by the nearest other player within hop
                // range; with none left the chain ends.
                target = Nearest(world, lich.ChainAt, lich.ChainTargetId, lich.ChainLastId, Tuning.LichChainJumpRange);
                if (target == null) { End(world, s); return; }
                lich.ChainTargetId = target.Id;
            }

            var toward = target.Position - lich.ChainAt;
            var d = toward.Length;
            // The step is capped at the remaining gap so the light never overshoots its target.
            var step = SimMath.Min(Tuning.LichChainSpeed * Tuning.TickSeconds, d);
            // A zero step means the light already sits on the target; skipping it also avoids
            // dividing by a zero distance.
            if (step > SimScalar.Zero)
            {
                var dir = toward * (SimScalar.One / d);
                // A standing dome stops the light as it stops a shot.
                if (HostileSystem.TryFindDomeBlock(world, lich.ChainAt, dir, step,
                        Tuning.LichChainRadius, out var hit, out var dome))
                {
                    lich.ChainAt = hit;
                    world.Emit(new SimEvent(SimEventType.ShotBlocked, lich.ChainId, hit, dome.Id));
                    End(world, s);
                    return;
                }
                lich.ChainAt = lich.ChainAt + dir * step;
            }

            // Contact is when the light's radius reaches the player's radius.
            if (Vec2.Distance(lich.ChainAt, target.Position) > Tuning.PlayerRadius + Tuning.LichChainRadius) return;

            CatacombAttacks.Hit(world, body, target, Tuning.LichChainDamage * RunState.BossFloorMultiplier(s.Floor),
                                AttackShape.Burst, AiAttack.RimeStand);
            world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, target.Position, (int)LichMoment.ChainHit));
            // A hit starts the pause that leads to the next hop; the same target cannot be struck
            // twice without a hop between.
            lich.ChainPauseEndTick = world.Tick + Tuning.Ticks(Tuning.LichChainPauseSeconds);
        }

        static Vec2 Settle(Vec2 from, Vec2 to)
        {
            var delta = to - from;
            var d = delta.Length;
            var step = Tuning.LichChainSettleSpeed * Tuning.TickSeconds;
            // Moves at most the settle speed per tick and snaps onto the target once within one
            // step.
            return d <= step ? to : from + delta * (step / d);
        }

        public static void End(SimWorld world, BossState s)
        {
            var lich = s.Lich;
            // Ending an already ended chain emits nothing.
            if (!lich.ChainAlive) return;
            world.Emit(new SimEvent(SimEventType.LichMoment, s.EnemyId, lich.ChainAt, (int)LichMoment.ChainEnded));
            lich.ClearChain();
        }

        static PlayerState Nearest(SimWorld world, Vec2 from, int skipA, int skipB, SimScalar range)
        {
            PlayerState best = null;
            var bestD = SimScalar.MaxValue;
            foreach (var p in world.Players)
            {
                if (!p.Alive || p.Id == skipA || p.Id == skipB) continue;
                var d = Vec2.Distance(p.Position, from);
                // Strict less-than keeps the first player found on a tie, so ties go by player
                // order.
                if (d <= range && d < bestD) { bestD = d; best = p; }
            }
            return best;
        }
    }

    // The floor that stays: frost patches laid as strips along a trail or as boxes.
    public static class LichFrost
    {
        public static int AddStrip(LichState s, Vec2 from, Vec2 to, SimScalar width, int sourceId)
        {
            MakeRoom(s);
            s.Frost.Add(new FrostPatch { Shape = FrostShape.Strip, A = from, B = to,
                                         HalfWidth = width * (SimScalar.One / 2), SourceId = sourceId });
            // The returned index can move once MakeRoom removes older patches.
            return s.Frost.Count - 1;
        }

        public static int AddBox(LichState s, Vec2 centre, Vec2 axis, SimScalar length, SimScalar thickness)
        {
            MakeRoom(s);
            // For a box, A is the centre and B the half-length vector along its axis.
            s.Frost.Add(new FrostPatch { Shape = FrostShape.Box, A = centre, B = axis * (length * (SimScalar.One / 2)),
                                         HalfWidth = thickness * (SimScalar.One / 2) });
            return s.Frost.Count - 1;
        }

        // Once the cap bites, the oldest patch goes first.
        static void MakeRoom(LichState s)
        {
            while (s.Frost.Count >= 1024) s.Frost.RemoveAt(0);
        }

        static int LastOf(LichState s, int sourceId)
        {
            // Source id zero never matches a strip, so an untagged trail always starts fresh.
            if (sourceId == 0) return -1;
            for (var i = s.Frost.Count - 1; i >= 0; i--)
                if (s.Frost[i].SourceId == sourceId && s.Frost[i].Shape == FrostShape.Strip) return i;
            return -1;
        }

        // A step that keeps to the last strip's line, or is too short to tell, extends that strip up to
        // its maximum length; anything else starts a new strip.
        public static void Trace(LichState s, int sourceId, Vec2 from, Vec2 to, SimScalar width)
        {
            var last = LastOf(s, sourceId);
            if (last < 0) { AddStrip(s, from, to, width, sourceId); return; }

            var patch = s.Frost[last];
            var inDir = patch.B - patch.A;
            var outDir = to - patch.B;
            var span = to - patch.A;
            // Raw 42 is a tiny squared length; below it a direction is too short to normalise
            // reliably, so the step counts as on-line.
            if ((inDir.LengthSquared < SimScalar.FromRaw(42) || outDir.LengthSquared < SimScalar.FromRaw(42) ||
                 Vec2.Dot(inDir.Normalized(), outDir.Normalized()) >= SimMath.Cos(Tuning.LichFrostBendDegrees * SimMath.Pi / 180)) &&
                span.Length <= Tuning.LichFrostSegmentMax)
            { patch.B = to; s.Frost[last] = patch; return; }

            // The new strip starts at the old strip's end, not at `from`, so the trail stays
            // joined without gaps.
            AddStrip(s, patch.B, to, width, sourceId);
        }

        // Whether a source has laid a strip.
        public static bool Has(LichState s, int sourceId)
        {
            return LastOf(s, sourceId) >= 0;
        }

        // A shot flies straight, so its strip is extended outright rather than judged by the bend
        // rule the tornado's trail uses.
        public static void TraceStraight(LichState s, int sourceId, Vec2 from, Vec2 to, SimScalar width)
        {
            var last = LastOf(s, sourceId);
            if (last < 0) { AddStrip(s, from, to, width, sourceId); return; }

            var patch = s.Frost[last];
            patch.B = to;
            s.Frost[last] = patch;
        }

        /// <summary>
        /// The box's half-length is B's length and its axis is B's direction.
        /// </summary>
        static Obb BoxOf(in FrostPatch p) => new(p.A, p.B.Normalized(), p.B.Length, p.HalfWidth);

        // Whether a circle touches any patch.
        public static bool Touches(LichState s, Vec2 at, SimScalar radius)
        {
            var point = Capsule.Circle(at, radius);
            for (var i = 0; i < s.Frost.Count; i++)
            {
                var patch = s.Frost[i];
                // Anything not a box is tested as a strip capsule.
                var hit = patch.Shape != FrostShape.Box
                    ? Geometry.Overlaps(new Capsule(patch.A, patch.B, patch.HalfWidth), point, out _)
                    : Geometry.CircleOverlapsObb(at, radius, BoxOf(patch), out _);
                if (hit) return true;
            }
            return false;
        }

        public static bool Touches(LichState s, in Capsule shape, out Vec2 contact)
        {
            for (var i = 0; i < s.Frost.Count; i++)
            {
                var patch = s.Frost[i];
                if (Touches(in patch, shape, out contact)) return true;
            }
            contact = default;
            return false;
        }

        // A strip meets the shape as a capsule; a box meets the shape's segment, widened by its radius.
        public static bool Touches(in FrostPatch patch, in Capsule shape, out Vec2 contact)
        {
            if (patch.Shape != FrostShape.Box)
            {
                var line = new Capsule(patch.A, patch.B, patch.HalfWidth);
                return Geometry.Overlaps(line, shape, out contact);
            }
            if (Geometry.SegmentHitsObb(shape.A, shape.B, shape.Radius, BoxOf(patch), out var along))
            { contact = shape.A + (shape.B - shape.A) * along; return true; }
            contact = default;
            return false;
        }

        // Whether a declared attack covers this patch; with `prior`, the attack's previous shape and
        // radius are tested instead.
        public static bool Covered(in FrostPatch patch, EnemyAttackDecl attack, bool prior, out Vec2 contact)
        {
            contact = default;
            // `attack` is taken by value here; overwriting its shape and radius changes only this
            // copy.
            if (prior)
            {
                if (!attack.HasPrior) return false;
                if (attack.HasPriorShape) attack.Shape = attack.PriorShape;
                if (attack.Cover == CoverKind.Annulus || attack.Cover == CoverKind.Lane)
                    attack.Radius = attack.PriorRadius;
            }
            // Non-shape covers test the patch's capsule footprint against the cover's own rule.
            if (attack.Cover != CoverKind.Capsule)
            {
                var segment = Footprint(patch);
                return attack.Covers(in segment, out contact);
            }
            return Touches(in patch, in attack.Shape, out contact);
        }

        // A strip is a capsule as it is; a box is the capsule across its length, widened by its thickness.
        public static Capsule Footprint(in FrostPatch patch)
        {
            return patch.Shape != FrostShape.Box
                ? new Capsule(patch.A, patch.B, patch.HalfWidth)
                : new Capsule(patch.A - patch.B, patch.A + patch.B, patch.HalfWidth);
        }

        // What its own burst reaches: a strip's line out to the flare, a box widened by the flare.
        public static Capsule Blast(in FrostPatch p)
        {
            return p.Shape == FrostShape.Strip
                ? new Capsule(p.A, p.B, Tuning.LichShatterReach)
                : new Capsule(p.A - p.B, p.A + p.B, p.HalfWidth + Tuning.LichShatterReach);
        }

        public static void Clear(LichState s)
        {
            s.Frost.Clear();
        }
    }

    public static class LichGlide
    {
        const int GridReach = 8;

        // The boss picks a destination when the gap starts and glides toward it.
        public static void OnGapStart(SimWorld world, BossState s)
        {
            var lich = s.Lich;
            lich.GlideTrailId = 0;
            var body = world.FindEnemy(s.EnemyId);
            // With the body gone, the search starts from the arena's seat.
            lich.GlidePoint = EmptiestSpot(world, s, body != null ? body.Position : s.Seat);
            // With no living player the glide never starts.
            lich.Gliding = AnyoneLiving(world);
        }

        // Reaching the point picks the next one, so the glide reads as one unbroken skate.
        public static Vec2 Goal(SimWorld world, BossState s, EnemyState body)
        {
            var lich = s.Lich;
            if (!lich.Gliding) return body.Position;
            if (!AnyoneLiving(world)) { lich.Gliding = false; return body.Position; }
            // Within a quarter unit counts as arrived, so float drift cannot stall the boss short
            // of its goal.
            if (Vec2.Distance(body.Position, lich.GlidePoint) <= Arrived)
                lich.GlidePoint = EmptiestSpot(world, s, body.Position);
            return lich.GlidePoint;
        }

        public static void AfterWalk(SimWorld world, BossState s, EnemyState body, Vec2 from)
        {
            var lich = s.Lich;
            // A move under an eighth of one tick's glide counts as standing still and breaks the
            // trail.
            if (Vec2.Distance(body.Position, from) > Tuning.LichGlideSpeed * Tuning.TickSeconds * (SimScalar.FromInt(1) / 8))
            {
                // The first moving tick only claims a trail id; the strip starts on the next
                // moving tick.
                if (lich.GlideTrailId == 0) lich.GlideTrailId = world.NextId();
                else LichFrost.Trace(lich, lich.GlideTrailId, from, body.Position, Tuning.LichGlideTrailWidth);
            }
            else
                lich.GlideTrailId = 0;
        }

        // The candidate whose nearest player is furthest away.
        // Nearest rather than total because total is a population count: two players stacked could outscore
        // two facing apart, and the boss would run between them rather than away.
        public static Vec2 EmptiestSpot(SimWorld world, BossState s, Vec2 from)
        {
            var best = from;
            var highest = SimScalar.MinValue;
            var highestPlayerDistance = SimScalar.MinValue;  // the fallback when nothing clears MinimumPick
            var fallback = from;
            // Candidates form a 17 by 17 grid, two units apart, centred on the seat rather than on
            // the boss.
            for (var dy = -GridReach; dy <= GridReach; dy++)
            {
                for (var dx = -GridReach; dx <= GridReach; dx++)
                {
                    var candidate = s.Seat + new Vec2(GridStep * dx, GridStep * dy);
                    if (!Candidate(world, s, candidate)) continue;
                    var distance = NearestPlayer(world, candidate);
                    if (distance > highestPlayerDistance)
                    {
                        highestPlayerDistance = distance;
                        fallback = candidate;
                    }
                    // Spots within MinimumPick of the start are scored for the fallback but never
                    // picked as `best`.
                    if (distance <= highest || Vec2.Distance(candidate, from) <= MinimumPick) continue;
                    highest = distance;
                    best = candidate;
                }
            }
            // Every candidate nearer than MinimumPick leaves `best` unset: a near goal walks it to zero
            // motion per tick and strands the glide mid-arena, frozen until the gap timer ends.
            return highest > SimScalar.MinValue ? best : fallback;
        }

        // A spot counts when it is inside the wall, on open floor, and clear of the columns.
        static bool Candidate(SimWorld world, BossState s, Vec2 spot)
        {
            // Three units are kept clear of the arena wall.
            if (Vec2.Distance(spot, s.Seat) > Tuning.BossArenaRadius - WallClearance) return false;
            var grid = world.Run?.Layout?.Grid;
            if (grid != null && !grid.IsOpen(grid.ColumnOf(spot.X), grid.RowOf(spot.Y))) return false;
            if (!s.Pillars) return true;
            // Six pillars are checked, each widened by the boss's own radius.
            for (var i = 0; i < 6; i++)
                if (Vec2.Distance(spot, CatacombAttacks.PillarCentre(s.Seat, i)) <
                    CatacombAttacks.PillarReach + Tuning.LichBodyRadius) return false;
            return true;
        }

        static SimScalar NearestPlayer(SimWorld world, Vec2 at)
        {
            var d = SimScalar.MaxValue;
            // With no living player this stays at the maximum, so every spot ties.
            foreach (var p in world.Players) if (p.Alive) d = SimMath.Min(d, Vec2.Distance(at, p.Position));
            return d;
        }

        // The glide ends with its players: no live player means nothing to skate from or toward, so
        // the gap's remaining ticks stand the boss still however long they run.
        static bool AnyoneLiving(SimWorld world)
        {
            foreach (var player in world.Players) if (player.Alive) return true;
            return false;
        }

        static readonly SimScalar GridStep = SimScalar.FromInt(2);
        static readonly SimScalar WallClearance = SimScalar.FromInt(3);
        static readonly SimScalar MinimumPick = SimScalar.FromInt(2);
        static readonly SimScalar Arrived = SimScalar.FromInt(1) / 4;
    }

    // A spiral of lines sweeps the floor from the spot, turning either way per cast; each line lays a
    // frost strip as it flies.
    public static partial class LichSpinMoves
    {
        const int SteerFan = 10;   // steering angles tried on each side

        public static SimScalar PullRange(BossState s)
        {
            return Tuning.Tier(Tuning.LichTornadoPullRangeTier, Tier(s));
        }

        static int Tier(BossState s) => WardenRules.BossTier(s.Encounter);

        internal static void StartSpiral(SimWorld world, BossState s)
        {
            var lich = s.Lich;
            lich.SpinStart = BossGeometry.Rotate(new Vec2(1, 0), world.Random.NextFloat() * 360);
            // An even random draw spins one way, an odd draw the other.
            lich.SpinSign = world.Random.NextUInt() % 2 == 0 ? 1 : -1;
            lich.LinesFired = 0;
        }

        // Lines per cast: the sweep's arc at the launch cadence.
        public static int SpiralLines(int tier)
        {
            // Truncates: a 100-degree sweep at 15-degree steps gives 6 lines.
            return (int)(Tuning.Tier(Tuning.LichSpiralSweepTier, tier) / Tuning.LichSpiralStepDegrees);
        }

        // `k` is the line's index; the lines are spread evenly over the cast.
        public static int SpiralLineTick(BossState s, int k)
        {
            return SpiralLineTick(s.Ai.StateStartTick, WardenRules.BossTier(s.Encounter), k);
        }

        public static int SpiralLineTick(int activeStart, int tier, int k)
        {
            // Example: 60 ticks over 6 lines fires line 3 at the start plus 30 ticks. Multiplying
            // before dividing keeps the spacing even.
            return activeStart + k * Tuning.Ticks(Tuning.LichSpiralSeconds) / SpiralLines(tier);
        }

        internal static void StepSpiral(SimWorld world, BossState s, EnemyState body)
        {
            var lich = s.Lich;
            var lines = SpiralLines(Tier(s));
            // Fires every line whose time has passed, so a skipped tick does not lose lines.
            while (lich.LinesFired < lines && world.Tick >= SpiralLineTick(s, lich.LinesFired))
                FireLine(world, s, body, lich.LinesFired++);

            if (AiCore.TimedOut(s.Ai, world.Tick))
            { s.Facing = lich.SpinStart; BossSystem.EndEffect(world, s, body, s.Ai.State); }
        }

        static void FireLine(SimWorld world, BossState s, EnemyState body, int k)
        {
            var lich = s.Lich;
            var direction = BossGeometry.Rotate(lich.SpinStart,
                (SimScalar)(lich.SpinSign * k) * Tuning.LichSpiralStepDegrees);
            // The shot starts at the body's edge along its line.
            var shot = world.FireShot(body.Id, body.Position + direction * body.Radius, direction,
                Tuning.LichSpiralDamage * RunState.BossFloorMultiplier(s.Floor));
            shot.Speed = Tuning.LichSpiralSpeed;
            shot.Radius = Tuning.LichSpiralWidth * (SimScalar.One / 2);
            shot.Range = Tuning.BossArenaRadius * 2;
            shot.BossShot = BossShot.SpiralLine;
            s.Facing = direction;   // the boss faces the line
            if (k == 0) world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, body.Position, (int)LichMoment.SpiralStarted));
        }

        internal static void LineFlew(SimWorld world, HostileState shot, SimScalar before)
        {
            if (shot.BossShot != BossShot.SpiralLine || world.Boss == null) return;
            var from = shot.Position - shot.Direction *
                       (before > SimScalar.Zero ? (shot.Travelled - before) : shot.Travelled);
            LichFrost.TraceStraight(world.Boss.Lich, shot.Id, from, shot.Position, Tuning.LichSpiralWidth);
        }

        internal static void LineEnded(SimWorld world, HostileState shot)
        {
            if (shot.BossShot != BossShot.SpiralLine || world.Boss == null) return;
            if (!LichFrost.Has(world.Boss.Lich, shot.Id)) return;   // a line that laid nothing lays nothing now
            var from = shot.Position - shot.Direction * shot.Travelled;
            LichFrost.TraceStraight(world.Boss.Lich, shot.Id, from, shot.Position, Tuning.LichSpiralWidth);
        }
    }
}
