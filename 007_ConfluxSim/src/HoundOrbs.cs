/*
 * Runs a boss's four storm orbs. LockVolley picks four spread headings around s.Aim and appends a
 * start point and a guide point for each to s.Marks. Spawn reads those pairs from index 0, so
 * index 2i is the start and 2i+1 the guide, and turns each pair into an orb with a speed and a
 * lifetime. Tick removes expired orbs and moves each live one, reflecting it off walls and the
 * arena circle. HitAlong then hits bodies under each sub-leg with a per-target cooldown and
 * declares the swept segment as a moving strike.
 */
namespace Conflux.Sim;

internal static class HoundOrbs
{
    internal static void LockVolley(SimWorld w, BossState s, EnemyState body)
    {
        const int Each = 4;
        for (int i = 0; i < Each; i++)
        {
            // The anchors step evenly from -50 by a raw spacing, then get up to ±6 of random
            // jitter and are clamped to [-50, 50].
            SimScalar anchor = (SimScalar)(-50)
                + (SimScalar)i * SimScalar.FromRaw(429_496_729_600) / (Each - 1);
            SimScalar centre = anchor + (w.Random.NextFloat() * 2 - SimScalar.One)
                * (SimScalar)6;
            centre = SimMath.Clamp(centre, (SimScalar)(-50), (SimScalar)50);
            // Offsets under 7 in size are pushed out to ±7, so no orb heads straight along the
            // aim. Zero goes to +7; for example, 3 becomes 7 and -2 becomes -7.
            if (SimMath.Abs(centre) < (SimScalar)7)
                centre = (SimScalar)(centre < SimScalar.Zero ? -7 : 7);
            Vec2 direction = BossGeometry.Rotate(s.Aim, centre);
            // The first guide foot falls on an unbroken course: a leg that starts inside a
            // buried pillar never leaves it, and the telegraph it advertises would be a lie.
            SimScalar spot = SimMath.Min(body.Radius + HoundRules.OrbRadius,
                Vec2.Distance(body.Position, HoundRules.ArenaEdge(s.Seat, body.Position, direction,
                    HoundRules.OrbRadius)));
            Vec2 first = Collision.PushOutOfWalls(Arena(w, s),
                body.Position + direction * spot, HoundRules.OrbRadius);
            s.Marks.Add(first);
            // The guide sits 12 units from the pushed start, so Spawn recovers the chosen heading
            // even when PushOutOfWalls moved the start.
            s.Marks.Add(first + direction * (SimScalar)12);
        }
    }

    // Four orbs leave the opener's readable pairs.
    internal static void Spawn(SimWorld w, BossState s, EnemyState body)
    {
        const int Each = 4;
        for (int i = 0; i < Each; i++)
        {
            // Eight marks must already be in place; these pairs line up with LockVolley only if
            // Marks was empty before it ran.
            Vec2 anchor = s.Marks[i * 2];
            Vec2 direction = (s.Marks[i * 2 + 1] - anchor).Normalized();
            s.Hound.Orbs.Add(new HoundOrb
            {
                Position = anchor,
                PreviousPosition = anchor,
                Velocity = direction * HoundRules.OrbSpeed,
                SpawnTick = w.Tick,
                EndTick = w.Tick + Tuning.Ticks(HoundRules.OrbLifetime),
            });
        }
    }

    /// <summary>
    /// The arena is the room's walls plus a circular bound of BossArenaRadius around the boss seat.
    /// </summary>
    private static RoomShape Arena(SimWorld w, BossState s) =>
        new(w.Room.Walls, new Circle(s.Seat, Tuning.BossArenaRadius), null, w.Room.OuterCount);

    // One fixed step of drift. Expired orbs are swept first so a later reader never sees
    // one, and each accepted leg puts the orb at the exact entry before folding its
    // remainder.
    internal static void Tick(SimWorld w, BossState s, EnemyState body)
    {
        RoomShape arena = Arena(w, s);
        // The loop runs backwards so RemoveAt does not skip the next orb.
        for (int index = s.Hound.Orbs.Count - 1; index >= 0; index--)
        {
            HoundOrb orb = s.Hound.Orbs[index];
            if (w.Tick >= orb.EndTick)
            {
                s.Hound.Orbs.RemoveAt(index);
                continue;
            }
            orb.PreviousPosition = orb.Position;
            Vec2 leg = orb.Velocity * Tuning.TickSeconds;
            // At most four folds are taken per tick, and any leg left after the fourth is dropped.
            for (int fold = 0; fold < 4; fold++)
            {
                bool walled = Collision.FirstWallEntry(arena, orb.Position, leg,
                    out SimScalar wallT, out bool flipX, out bool flipY,
                    HoundRules.OrbRadius, false);
                // The arena bound takes priority only when it is strictly earlier than the wall
                // entry.
                bool bounded = Collision.FirstBoundEntry(arena, orb.Position, leg,
                    HoundRules.OrbRadius, out SimScalar boundT, out Vec2 normal) && (!walled || boundT < wallT);
                Vec2 from = orb.Position;
                orb.Position += leg * (bounded ? boundT : walled ? wallT : SimScalar.One);
                HitAlong(w, s, body, orb, from, orb.Position);
                if (!walled && !bounded)
                    break;
                // The leg keeps the unused fraction. For example, a leg of (4,0) that hits a wall
                // at t 0.25 moves 1 and keeps (3,0), which flipX turns into (-3,0).
                leg *= SimScalar.One - (bounded ? boundT : wallT);
                if (bounded)
                {
                    // The arena bound reflects by v − 2(v·n)n, while walls flip the flagged axes.
                    // Velocity is reflected too, so the next tick continues the bounce.
                    leg -= normal * (2 * Vec2.Dot(leg, normal));
                    orb.Velocity -= normal * (2 * Vec2.Dot(orb.Velocity, normal));
                }
                else
                {
                    leg = new Vec2(flipX ? -leg.X : leg.X, flipY ? -leg.Y : leg.Y);
                    orb.Velocity = new Vec2(flipX ? -orb.Velocity.X : orb.Velocity.X,
                        flipY ? -orb.Velocity.Y : orb.Velocity.Y);
                }
            }
        }
    }

    // Every supported body the swept leg reaches pays its own frame, a second orb later
    // through the same gap is a separate hit rather than one that the first swallowed.
    private static void HitAlong(SimWorld w, BossState s, EnemyState body, HoundOrb orb,
        Vec2 from, Vec2 to)
    {
        // A body is reached when the segment passes within the orb radius plus the body radius of
        // its centre.
        SimScalar reach = HoundRules.OrbRadius + Tuning.PlayerRadius;
        foreach (PlayerState player in w.Players)
        {
            if (!player.Alive || Geometry.SegmentDistanceSquared(from, to,
                player.Position, player.Position, out _, out _) > reach * reach)
                continue;
            // HitPlayers and NextHitTicks are parallel lists keyed by id, one cooldown slot per
            // target. A target is skipped until its tick comes due.
            int frame = orb.HitPlayers.IndexOf(player.Id);
            if (frame >= 0 && w.Tick < orb.NextHitTicks[frame])
                continue;
            if (frame < 0)
            {
                frame = orb.HitPlayers.Count;
                orb.HitPlayers.Add(player.Id);
                orb.NextHitTicks.Add(0);
            }
            orb.NextHitTicks[frame] = w.Tick + Tuning.Ticks(HoundRules.OrbHitCooldown);
            LibraryAttacks.Hit(w, s, body, player, Tuning.HoundOrbDamage, Element.Storm,
                AiAttack.ThunderHowl);
        }
        SimScalar effigyReach = HoundRules.OrbRadius + Tuning.EffigyRadius;
        foreach (EffigyState effigy in w.Effigies)
        {
            if (!effigy.Alive || Geometry.SegmentDistanceSquared(from, to,
                effigy.Position, effigy.Position, out _, out _) > effigyReach * effigyReach)
                continue;
            // Effigies share the same id list as players.
            int frame = orb.HitPlayers.IndexOf(effigy.Id);
            if (frame >= 0 && w.Tick < orb.NextHitTicks[frame])
                continue;
            if (frame < 0)
            {
                frame = orb.HitPlayers.Count;
                orb.HitPlayers.Add(effigy.Id);
                orb.NextHitTicks.Add(0);
            }
            orb.NextHitTicks[frame] = w.Tick + Tuning.Ticks(HoundRules.OrbHitCooldown);
            LibraryAttacks.HitEffigy(w, s, body, effigy, Tuning.HoundOrbDamage, Element.Storm);
        }
        // Each sub-leg is declared with floor-scaled damage and a rate of that damage divided by
        // the hit cooldown. The moving flag is false on the spawn tick and the tick after it.
        LibraryAttacks.Declare(w, LibraryAttacks.MovingStrike(EnemyAttackDecl.Segment(body.Id, Element.Storm, from, to,
            HoundRules.OrbRadius,
            Tuning.HoundOrbDamage * RunState.BossFloorMultiplier(s.Floor),
            false, Tuning.HoundOrbDamage * RunState.BossFloorMultiplier(s.Floor) / HoundRules.OrbHitCooldown),
            w.Tick > orb.SpawnTick + 1, from, HoundRules.OrbRadius));
    }
}
