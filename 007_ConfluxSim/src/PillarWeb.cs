/*
 * The lich's pillar web, worked out in two calls. Start clears the boss's Marks and refills them
 * with endpoint pairs, one pair for each link drawn among six pillars, clipped to the arena disc
 * about the seat. Resolve later reads those pairs two at a time: it lays a frost strip, declares a
 * frost segment attack and hits the players and effigies each line reaches. Marks is the only
 * state the two calls share, so Resolve depends on Start having run first. Pick draws a separate
 * link for each pillar and touches no boss state.
 */
using System;

namespace Conflux.Sim
{
    public static class PillarWeb
    {
        // Each pillar links to another, never itself nor one already
        // linking back to it; a draw that runs out of choices is redone,
        // and after nine failures the shuffled order links in a ring.
        public static void Pick(SimRandom random, int[] into)
        {
            int[] order = new int[6];
            for (int attempt = 0; attempt <= 8; attempt++)
            {
                Shuffle(random, order);
                for (int j = 0; j < 6; j++) into[j] = -1;
                // placed turns true only when a pillar has no choice left, which abandons this
                // attempt; an attempt that ends with it false keeps its links and returns at once.
                bool placed = false;
                for (int i = 0; i < 6 && !placed; i++)
                {
                    int ban = order[i];
                    int free = 0;
                    for (int j = 0; j < 6; j++)
                        if (j != ban && into[j] != ban) free++;
                    if (free == 0) { placed = true; break; }
                    // The remainder picks which choice is taken, counted in index order: with
                    // three choices and a draw of 7, skip is 1, so the second choice is linked.
                    int skip = (int)(random.NextUInt() % (uint)free);
                    for (int j = 0; j < 6; j++)
                        if (j != ban && into[j] != ban)
                        {
                            if (skip-- == 0) { into[ban] = j; break; }
                        }
                }
                if (!placed) return;
            }
            // The ring links each shuffled pillar to the next and the last back to the first,
            // which meets both rules.
            for (int j = 0; j < 6; j++) into[order[j]] = order[(j + 1) % 6];
        }

        static void Shuffle(SimRandom random, int[] order)
        {
            for (int i = 0; i < 6; i++) order[i] = i;
            // A Fisher–Yates pass from the top, so each of the 720 orders can come out.
            for (int i = 5; i > 0; i--)
            {
                int swap = (int)(random.NextUInt() % (uint)(i + 1));
                int taken = order[i];
                order[i] = order[swap];
                order[swap] = taken;
            }
        }

        // The link's strip: the line through both pillars' centres,
        // clipped to the arena's disc about the seat.
        public static void Line(Vec2 seat, int a, int b,
            out Vec2 from, out Vec2 to)
        {
            Vec2 target = CatacombAttacks.PillarCentre(seat, a);
            Vec2 axis = (CatacombAttacks.PillarCentre(seat, b) - target)
                .Normalized();
            Vec2 offset = target - seat;
            // Points on the line are target + axis·t. Setting their distance from the seat equal
            // to the arena radius R gives t = -back ± √(back² − |offset|² + R²).
            SimScalar back = Vec2.Dot(offset, axis);
            // The clamp at zero means a line that misses the disc collapses both ends onto its
            // point nearest the seat.
            SimScalar half = SimMath.Sqrt(SimMath.Max(SimScalar.Zero,
                back * back - offset.LengthSquared +
                Tuning.BossArenaRadius * Tuning.BossArenaRadius));
            from = target + axis * (-back - half);
            to = target + axis * (-back + half);
        }

        internal static void Start(SimWorld world, BossState s)
        {
            s.Marks.Clear();
            // Six pillars carry fifteen links; the tier decides how many
            // of them are drawn.
            int lines = Tuning.LichWebLinesTier[WardenRules.BossTier(s.Encounter) - 1];
            int[] pairs = new int[15];
            int count = 0;
            for (int a = 0; a < 6; a++)
                for (int b = a + 1; b < 6; b++) pairs[count++] = a * 6 + b;
            for (int i = 0; i < lines; i++)
            {
                // A partial shuffle: slot i takes one of the pairs not yet drawn, so the lines
                // drawn are always distinct.
                int swap = i + (int)(world.Random.NextUInt() % (uint)(count - i));
                int taken = pairs[i];
                pairs[i] = pairs[swap];
                pairs[swap] = taken;
                Line(s.Seat, pairs[i] / 6, pairs[i] % 6,
                    out Vec2 from, out Vec2 to);
                s.Marks.Add(from);
                s.Marks.Add(to);
            }
        }

        // The web lands: a moment for the show, a frost strip along
        // every line, and its damage to each player and effigy the line
        // reaches.
        internal static void Resolve(SimWorld world, BossState s, EnemyState body)
        {
            LichState lich = s.Lich;
            SimScalar value = Tuning.LichWebDamage *
                RunState.BossFloorMultiplier(s.Floor);
            // Half the web width serves as the segment's radius, while the frost strip is given
            // the full width.
            SimScalar width = Tuning.LichWebWidth *
                SimScalar.Half;
            world.Emit(new SimEvent(SimEventType.LichMoment, body.Id,
                body.Position, (int)LichMoment.WebStruck, SimScalar.Zero, Element.None,
                ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false,
                DamageGroup.Direct, 0, SimScalar.Zero));
            // Marks are read two at a time; a lone trailing mark is skipped.
            for (int i = 0; i + 1 < s.Marks.Count; i += 2)
            {
                Vec2 from = s.Marks[i];
                Vec2 to = s.Marks[i + 1];
                LichFrost.AddStrip(lich, from, to, Tuning.LichWebWidth, 0);
                EnemyAttackDecl arm = EnemyAttackDecl.Segment(body.Id,
                    Element.Frost, from, to, width, value, true);
                EnemyReactionSystem.Declare(world, in arm);
                for (int p = 0; p < world.Players.Count; p++)
                {
                    PlayerState player = world.Players[p];
                    // A hit needs the player's circle to touch the strip: its distance to the
                    // segment is at most the half width plus the player radius.
                    if (player.Alive && Vec2.Distance(player.Position,
                        Geometry.ClosestPointOnSegment(from, to, player.Position)) <=
                        width + Tuning.PlayerRadius)
                        EnemyReactionSystem.Hit(world, player, value, body.Id,
                            Element.Frost, AttackShape.Burst,
                            body.Id, false, SimScalar.Zero, HitThen.None,
                            Vec2.Zero, SimScalar.Zero, PartnerSide.Enemy,
                            AiAttack.PillarWeb);
                }
                for (int e = 0; e < world.Effigies.Count; e++)
                {
                    EffigyState effigy = world.Effigies[e];
                    if (effigy.Alive && Vec2.Distance(effigy.Position,
                        Geometry.ClosestPointOnSegment(from, to, effigy.Position)) <=
                        width + Tuning.EffigyRadius)
                        EnemyReactionSystem.HitEffigy(world, effigy, value,
                            Element.Frost, AttackShape.Burst, body.Id, false,
                            SimScalar.Zero, PartnerSide.Enemy);
                }
            }
        }
    }
}
