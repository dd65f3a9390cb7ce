/*
 * Runs the lich's frost tornado, a hazard kept as fields of LichState. StartTornado sets its
 * position, id and timers from the boss body. StepTornado runs each tick: it steers the tornado
 * toward the nearest living player through SteerStep, lays a frost trail under it, and drags
 * players inward. On each hit tick it also damages players and effigies inside its disk and
 * declares that disk as an attack. Once the end tick arrives, StepTornado calls EndTornado, which
 * does nothing when no tornado is alive.
 */
namespace Conflux.Sim
{
    public static partial class LichSpinMoves
    {
        internal static void StartTornado(SimWorld world, BossState s, EnemyState body)
        {
            var lich = s.Lich;
            lich.TornadoAt = body.Position;
            // This id is also the frost trail's source, so the tornado's steps extend its own
            // strips through LichFrost.Trace.
            lich.TornadoId = world.NextId();
            lich.TornadoNextHitTick = world.Tick;   // the first hit lands at once
            lich.TornadoEndTick = world.Tick + Tuning.Ticks(Tuning.LichTornadoSeconds);
            // TornadoLastHit is declared as a prior shape only from the second hit tick on, so
            // this zero is never sent.
            lich.TornadoLastHit = Vec2.Zero;
            world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, body.Position, (int)LichMoment.TornadoSpawned));
        }

        // Chases the nearest player, pulls players in, and hits inside its radius on a timer.
        internal static void StepTornado(SimWorld world, BossState s, EnemyState body)
        {
            var lich = s.Lich;
            // Ties go to the first living player in list order, since only a strictly nearer
            // player replaces the current pick.
            PlayerState nearest = null;
            var best = SimScalar.MaxValue;
            foreach (var p in world.Players)
            {
                if (!p.Alive) continue;
                var d = Vec2.Distance(p.Position, lich.TornadoAt);
                if (d < best) { best = d; nearest = p; }
            }
            // With no living player the tornado stands still, but its timer still runs out.
            if (nearest != null)
            {
                // The body itself steers around room geometry while centring on its target.
                var toward = nearest.Position - lich.TornadoAt;
                var advance = SimMath.Min(Tuning.LichTornadoSpeed * Tuning.TickSeconds, toward.Length);
                if (advance > SimScalar.Zero)
                {
                    // The start of the step is kept so the trail segment can run from it to the
                    // new position.
                    var from = lich.TornadoAt;
                    lich.TornadoAt = SteerStep(world, lich, from, nearest.Position, advance);
                    LichFrost.Trace(lich, lich.TornadoId, from, lich.TornadoAt, Tuning.LichTornadoTrailWidth);
                }
            }

            var pull = Tuning.Tier(Tuning.LichTornadoPullSpeedTier, Tier(s));
            var range = PullRange(s);
            // Adding the player radius lets centre-to-centre distances stand for edge contact.
            var radius = TornadoRadius + Tuning.PlayerRadius;
            var area = world.Tick >= lich.TornadoNextHitTick;
            // Each hit deals the per-second rate times the hit interval, so damage per second
            // stays the same whatever interval is tuned.
            var amount = Tuning.LichTornadoDps * Tuning.LichTornadoHitSeconds * RunState.BossFloorMultiplier(s.Floor);

            for (var i = 0; i < world.Players.Count; i++)
            {
                var p = world.Players[i];
                if (!p.Alive) continue;
                // Players in the pull range are dragged up to the edge of the hit radius; a dashing
                // or immune player is not.
                var to = lich.TornadoAt - p.Position;
                var d = to.Length;
                // Players already inside the hit radius are not moved; the pull range, like the
                // hit radius, counts from the player's edge.
                if (d <= range + Tuning.PlayerRadius && d > radius && world.Tick >= p.DashEndTick && !ReviveRules.Immune(world, p))
                {
                    // Capping the move at d - radius stops the drag at the edge: with 0.5 units of
                    // pull this tick and 0.2 left to the edge, the player moves 0.2.
                    var move = SimMath.Min(pull * Tuning.TickSeconds, d - radius);
                    p.Position = Collision.MoveCircle(world.Room, p.Position, to * (move / d),
                                                      Tuning.PlayerRadius, RimeWalls.Live(world));
                    // Distance is measured again because walls can shorten the move, and a player
                    // pulled into the radius is hit on this same tick.
                    d = Vec2.Distance(p.Position, lich.TornadoAt);
                }

                if (area && d <= radius)
                    EnemyReactionSystem.Hit(world, p, amount, body.Id,
                        Element.Frost, AttackShape.Area, body.Id, false, SimScalar.Zero, HitThen.None, default, SimScalar.Zero, PartnerSide.Enemy, AiAttack.FrostTornado);
            }

            // The next hit is scheduled only after every player has been tested, so all players
            // share one hit tick.
            if (area)
                lich.TornadoNextHitTick = world.Tick + Tuning.Ticks(Tuning.LichTornadoHitSeconds);

            // On a hit tick the disk is declared, with the last hit's disk as its prior after the
            // first tick, and effigies inside it are hit too.
            if (area)
            {
                var disk = EnemyAttackDecl.Circle(body.Id, Element.Frost, lich.TornadoAt, TornadoRadius, amount, false,
                    amount / Tuning.LichTornadoHitSeconds);
                // TornadoEndTick minus the tornado's duration gives its start tick, so only the
                // first hit is declared without a prior.
                EnemyReactionSystem.Declare(world, world.Tick != lich.TornadoEndTick - Tuning.Ticks(Tuning.LichTornadoSeconds)
                    ? disk.WithPriorShape(Capsule.Circle(lich.TornadoLastHit, TornadoRadius)) : disk);
                lich.TornadoLastHit = lich.TornadoAt;
                var holdShield = TornadoRadius + Tuning.EffigyRadius;
                // Effigies are hit on the same ticks, out to the tornado radius plus the effigy
                // radius.
                for (var i = 0; i < world.Effigies.Count; i++)
                    if (Vec2.Distance(world.Effigies[i].Position, lich.TornadoAt) <= holdShield)
                        EnemyReactionSystem.HitEffigy(world, world.Effigies[i], amount, Element.Frost,
                            AttackShape.Area, body.Id, false, SimScalar.Zero, PartnerSide.Enemy);
            }

            // Ending after this tick's hits lets a hit that falls due on the end tick still land.
            if (world.Tick >= lich.TornadoEndTick) EndTornado(world, s, body);
        }

        // Steps straight at the target; when a wall cuts the step short, tries angles either side
        // and keeps the side it picked until the straight step is clear again.
        internal static Vec2 SteerStep(SimWorld world, LichState lich, Vec2 from, Vec2 target, SimScalar step)
        {
            // TornadoRadius serves as the collision radius for every trial move below.
            var aim = (target - from).Normalized();
            var direct = Collision.MoveCircle(world.Room, from, aim * step,
                                              TornadoRadius);
            var materialTravel = step * SteerClear;
            // A straight step that travels at least the SteerClear share of the step is taken at
            // once and clears the locked side.
            if (Vec2.Distance(from, direct) >= materialTravel)
            {
                lich.TornadoSide = 0;
                return direct;
            }

            var reach = Vec2.Distance(from, target);
            var best = from;
            var fallback = direct;
            var highest = SimScalar.MinValue;
            var longestFallback = Vec2.Distance(from, direct);
            var pick = 0;
            // Even j turns one way and odd j the other, in 15-degree steps: j 0 and 1 try +15 and
            // -15 degrees, and j 18 and 19 try +150 and -150 degrees.
            for (var j = 0; j < SteerFan * 2; j++)
            {
                var sign = (j & 1) == 0 ? 1 : -1;
                // Once a side is locked, only angles on that side are tried, so the tornado keeps
                // to one side of an obstacle from tick to tick.
                if (lich.TornadoSide != 0 && sign != lich.TornadoSide) continue;
                var angle = SimScalar.FromInt(15) * (SimScalar)(j / 2 + 1) * sign
                    * (SimMath.Pi / 180);
                var sin = SimMath.Sin(angle);
                var cos = SimMath.Cos(angle);
                var dir = new Vec2(aim.X * cos - aim.Y * sin, aim.X * sin + aim.Y * cos);
                var stepped = Collision.MoveCircle(world.Room, from, dir * step,
                                                   TornadoRadius);
                var moved = Vec2.Distance(from, stepped);
                // The fallback is whichever move, straight or turned, went furthest, even when it
                // is too short to count.
                if (moved > longestFallback)
                {
                    longestFallback = moved;
                    fallback = stepped;
                }
                if (moved < materialTravel) continue;
                // Progress is how much closer to the target the move ends; it can be negative, and
                // the largest value still wins.
                var progress = reach - Vec2.Distance(stepped, target);
                if (progress <= highest) continue;
                highest = progress;
                best = stepped;
                pick = sign;
            }
            // If no turned move is long enough, the furthest move is used and the locked side
            // stays as it was.
            if (highest == SimScalar.MinValue) return fallback;
            lich.TornadoSide = pick;
            return best;
        }

        internal static void EndTornado(SimWorld world, BossState s, EnemyState body)
        {
            var lich = s.Lich;
            // This guard lets EndTornado be called more than once while TornadoEnded is emitted
            // only once.
            if (!lich.TornadoAlive) return;
            // body may be null here, in which case the boss's EnemyId tags the event.
            world.Emit(new SimEvent(SimEventType.LichMoment, body != null ? body.Id : s.EnemyId, lich.TornadoAt, (int)LichMoment.TornadoEnded));
            lich.ClearTornado();
        }

        /// <summary>
        /// TornadoRadius is used as the hit disk, the edge where the pull stops, and the steering
        /// collision radius.
        /// </summary>
        public static readonly SimScalar TornadoRadius = SimScalar.FromInt(2);
        /// <summary>
        /// The factor applied to the step length that a move in SteerStep must reach to count as
        /// clear.
        /// </summary>
        static readonly SimScalar SteerClear = SimScalar.FromRaw(3865470464);
    }
}
