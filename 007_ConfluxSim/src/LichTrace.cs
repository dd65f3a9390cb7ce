/*
 * Records where each player has been and sends frost waves along those paths for the lich. Record
 * samples each living player's position every third tick into a fixed-size ring per player. Freeze
 * copies each ring into a TracePath, then adds the player's current spot and one more leg
 * projected ahead along the heading, ending where the wall sweep sets it. Start times the attack
 * from the longest path. Step moves each path's front forward by one tick of travel and hands each
 * newly covered stretch to Cross, which marks frost, declares the attack and hits players and
 * effigies not already in the boss's RingHit set.
 */
using System.Collections.Generic;

namespace Conflux.Sim
{
    public static class LichTrace
    {
        /// <summary>The wave's radius while it travels along a path.</summary>
        public static readonly SimScalar WaveRadius = SimScalar.FromInt(1);

        /// <summary>
        /// Linear search by player id. A null result tells Record to create a new history.
        /// </summary>
        private static TraceHistory HistoryOf(LichState s, int playerId)
        {
            for (int i = 0; i < s.History.Count; i++)
            {
                if (s.History[i].PlayerId == playerId)
                {
                    return s.History[i];
                }
            }
            return null;
        }

        public static void Record(SimWorld world, BossState s)
        {
            LichState lich = s.Lich;
            // Runs backwards so RemoveAt doesn't skip the entry that shifts into the freed index.
            // Histories of players the world no longer finds are dropped every tick, before the
            // every-third-tick gate below.
            for (int i = lich.History.Count - 1; i >= 0; i--)
            {
                if (world.FindPlayer(lich.History[i].PlayerId) == null)
                {
                    lich.History.RemoveAt(i);
                }
            }
            // Samples are taken only on ticks divisible by 3, so a ring holding N points spans
            // about 3N ticks of movement.
            if (world.Tick % 3 != 0)
            {
                return;
            }

            for (int i = 0; i < world.Players.Count; i++)
            {
                PlayerState player = world.Players[i];
                TraceHistory history = HistoryOf(lich, player.Id);
                // A dead player's ring is emptied but kept, so the next sample starts a new path
                // instead of joining older points.
                if (!player.Alive)
                {
                    if (history != null)
                    {
                        history.Head = 0;
                        history.Count = 0;
                    }
                    continue;
                }

                if (history == null)
                {
                    history = new TraceHistory { PlayerId = player.Id };
                    lich.History.Add(history);
                }
                // Ring buffer write. Head is the next slot to fill and wraps by modulo. Count
                // grows to the capacity and then stays there, so the oldest point is overwritten.
                // Example: with capacity 4 and Head 3, the write goes to slot 3 and Head becomes
                // 0.
                history.Points[history.Head] = player.Position;
                history.Head = (history.Head + 1) % history.Points.Length;
                if (history.Count < history.Points.Length)
                {
                    history.Count++;
                }
            }
        }

        /// <summary>Oldest first, ending at the point where the player stands.</summary>
        public static IReadOnlyList<Vec2> PathOf(LichState s, int playerId, Vec2 now)
        {
            List<Vec2> points = new List<Vec2>();
            TraceHistory history = HistoryOf(s, playerId);
            if (history != null)
            {
                int capacity = history.Points.Length;
                for (int i = 0; i < history.Count; i++)
                {
                    // Head minus Count is the slot of the oldest stored point, and adding capacity
                    // keeps the value non-negative before the modulo. Example: capacity 4, Head 1,
                    // Count 4 reads slots 1, 2, 3, 0, oldest first.
                    points.Add(history.Points[(history.Head - history.Count + i + capacity) % capacity]);
                }
            }
            // The current position is appended even when there is no history, so the result always
            // has at least one point.
            points.Add(now);

            // Drop points that repeat the one before them.
            for (int i = points.Count - 1; i > 0; i--)
            {
                // Only neighbours are compared, so this removes runs of a repeated point, such as
                // a player standing still across samples. Equal points with others between them
                // stay.
                if (points[i].X == points[i - 1].X && points[i].Y == points[i - 1].Y)
                {
                    points.RemoveAt(i);
                }
            }
            return points;
        }

        public static void Freeze(SimWorld world, BossState s)
        {
            LichState lich = s.Lich;
            // Paths from the previous trace are discarded, and dead players get no new path.
            lich.Paths.Clear();
            for (int i = 0; i < world.Players.Count; i++)
            {
                PlayerState player = world.Players[i];
                if (!player.Alive)
                {
                    continue;
                }

                IReadOnlyList<Vec2> history = PathOf(lich, player.Id, player.Position);
                // Each path gets a fresh world id as its SourceId, which Cross passes to
                // LichFrost.Trace.
                TracePath path = new TracePath { PlayerId = player.Id, SourceId = world.NextId() };
                path.Points.AddRange(history);

                // PathOf always ends with the player's current position, so history is never empty
                // and this is where the extra leg starts.
                Vec2 from = history[history.Count - 1];
                Vec2 heading = HeadingOf(history, player.Facing);
                Vec2 ahead;
                // The sweep's return value is not used. The point it writes to ahead becomes the
                // path's final point in either case.
                Collision.SweepHitsWall(
                    world.Room, from, from + heading * Tuning.LichTraceLegMax, WaveRadius,
                    out ahead);
                path.Points.Add(ahead);
                lich.Paths.Add(path);
            }
        }

        /// <summary>
        /// The direction of the path's last leg, else the player's facing,
        /// else <c>(0,1)</c>.
        /// </summary>
        private static Vec2 HeadingOf(IReadOnlyList<Vec2> points, Vec2 facing)
        {
            // Looks at legs from the newest backwards and uses the first whose squared length
            // exceeds the raw threshold. Legs at or below it are passed over, and the same
            // threshold gates the fallback to facing.
            for (int i = points.Count - 1; i > 0; i--)
            {
                Vec2 leg = points[i] - points[i - 1];
                if (leg.LengthSquared > SimScalar.FromRaw(42))
                {
                    return leg.Normalized();
                }
            }
            return facing.LengthSquared > SimScalar.FromRaw(42)
                ? facing.Normalized()
                : new Vec2(SimScalar.Zero, SimScalar.One);
        }

        /// <summary>The point <paramref name="distance"/> along a path's length.</summary>
        public static Vec2 PointAt(TracePath path, SimScalar distance)
        {
            // left is the length used up by earlier legs. Zero-length legs are skipped, so the
            // division never sees a zero leg. Past the total length, or on a one-point path, the
            // last point is returned. Example: legs of 3 and 4 with distance 5 land on the second
            // leg at fraction (5-3)/4 = 0.5.
            SimScalar left = SimScalar.Zero;
            for (int i = 1; i < path.Points.Count; i++)
            {
                SimScalar leg = Vec2.Distance(path.Points[i - 1], path.Points[i]);
                if (leg > SimScalar.Zero && distance <= left + leg)
                {
                    return path.Points[i - 1] + ((path.Points[i] - path.Points[i - 1]) * ((distance - left) / leg));
                }
                left += leg;
            }
            return path.Points[path.Points.Count - 1];
        }

        public static SimScalar PathLength(TracePath p)
        {
            SimScalar total = SimScalar.Zero;
            for (int i = 1; i < p.Points.Count; i++)
            {
                total += Vec2.Distance(p.Points[i - 1], p.Points[i]);
            }
            return total;
        }

        internal static void Start(SimWorld world, BossState s, EnemyState body)
        {
            // The active stage lasts long enough for the longest path's front to reach its end at
            // LichTraceSpeed, plus one tick. With no paths, longest stays zero.
            SimScalar longest = SimScalar.Zero;
            for (int i = 0; i < s.Lich.Paths.Count; i++)
            {
                longest = SimMath.Max(longest, PathLength(s.Lich.Paths[i]));
            }
            BossAi.Enter(world, s, new StateId(AiAttack.RimeTrace, AiStage.Active), Tuning.Ticks(longest / Tuning.LichTraceSpeed) + 1);
            world.Emit(new SimEvent(SimEventType.LichMoment, body.Id, body.Position, (int)LichMoment.TraceStarted));
        }

        internal static void Step(SimWorld world, BossState s, EnemyState body)
        {
            LichState lich = s.Lich;
            // Damage scales with the boss floor's multiplier.
            SimScalar amount = Tuning.LichTraceDamage * RunState.BossFloorMultiplier(s.Floor);
            for (int i = 0; i < lich.Paths.Count; i++)
            {
                TracePath path = lich.Paths[i];
                SimScalar length = PathLength(path);
                SimScalar before = path.Front;
                // The front is capped at the path length, so once a path is finished every leg
                // fails the walked <= before test and nothing more is covered.
                path.Front = SimMath.Min(length, before + (Tuning.LichTraceSpeed * Tuning.TickSeconds));
                SimScalar walked = SimScalar.Zero;
                // Accumulates distance leg by leg. A leg wholly behind the old front, or of zero
                // length, is skipped, and the loop stops at the first leg that starts at or past
                // the new front. On each remaining leg, the covered piece runs from max(before,
                // segBefore) to min(Front, walked), measured from segA. Example: legs of 2 and 3,
                // before 1.5, Front 2.5 cover 1.5 to 2 on the first leg and the first 0.5 of the
                // second.
                for (int j = 1; j < path.Points.Count; j++)
                {
                    Vec2 segA = path.Points[j - 1];
                    Vec2 segB = path.Points[j];
                    SimScalar segLength = Vec2.Distance(segA, segB);
                    SimScalar segBefore = walked;
                    walked += segLength;
                    if (walked <= before || segLength <= SimScalar.Zero)
                    {
                        continue;
                    }
                    if (segBefore >= path.Front)
                    {
                        break;
                    }
                    Vec2 direction = (segB - segA) / segLength;
                    Cross(world, s, body, path,
                        segA + (direction * (SimMath.Max(before, segBefore) - segBefore)),
                        segA + (direction * (SimMath.Min(path.Front, walked) - segBefore)),
                        amount, before);
                }
            }

            // The stage ends when the timer set in Start runs out, not when a path's front
            // finishes.
            if (AiCore.TimedOut(s.Ai, world.Tick))
            {
                BossSystem.EndEffect(world, s, body, s.Ai.State);
            }
        }

        private static void Cross(
            SimWorld world, BossState s, EnemyState body, TracePath path,
            Vec2 a, Vec2 b, SimScalar amount, SimScalar before)
        {
            LichFrost.Trace(s.Lich, path.SourceId, a, b, Tuning.LichTraceWidth);
            EnemyAttackDecl attack = EnemyAttackDecl.Segment(
                body.Id, Element.Frost, a, b, WaveRadius, amount);
            // After the first tick, the declared attack also carries the capsule of the stretch
            // covered one tick earlier. It runs from PointAt(before - reach), clamped at the path
            // start, to PointAt(before).
            if (before > SimScalar.Zero)
            {
                SimScalar reach = Tuning.LichTraceSpeed * Tuning.TickSeconds;
                attack = attack.WithPriorShape(new Capsule(
                    PointAt(path, SimMath.Max(SimScalar.Zero, before - reach)),
                    PointAt(path, before), WaveRadius));
            }
            EnemyReactionSystem.Declare(world, in attack);

            // Targets are tested against a capsule of WaveRadius over this stretch. Any id already
            // in RingHit is skipped and each id hit is added, so a target takes this damage at
            // most once while RingHit holds it.
            Capsule ring = new Capsule(a, b, WaveRadius);
            for (int i = 0; i < world.Players.Count; i++)
            {
                PlayerState player = world.Players[i];
                if (!player.Alive || s.RingHit.Contains(player.Id))
                {
                    continue;
                }
                Capsule body2 = Capsule.Circle(player.Position, Tuning.PlayerRadius);
                if (Geometry.Overlaps(ring, body2, out _))
                {
                    s.RingHit.Add(player.Id);
                    EnemyReactionSystem.Hit(world, player,
                        amount, body.Id, Element.Frost, AttackShape.Area,
                        body.Id, false, default(SimScalar), default(HitThen), default(Vec2),
                        default(SimScalar), PartnerSide.Enemy, AiAttack.RimeTrace);
                }
            }
            for (int i = 0; i < world.Effigies.Count; i++)
            {
                EffigyState effigy = world.Effigies[i];
                if (!effigy.Alive || s.RingHit.Contains(effigy.Id))
                {
                    continue;
                }
                Capsule body2 = Capsule.Circle(effigy.Position, Tuning.EffigyRadius);
                if (Geometry.Overlaps(ring, body2, out _))
                {
                    s.RingHit.Add(effigy.Id);
                    EnemyReactionSystem.HitEffigy(
                        world, effigy, amount, Element.Frost, AttackShape.Area, body.Id,
                        false, default(SimScalar), PartnerSide.Enemy);
                }
            }
        }
    }
}
