namespace Conflux.Sim
{
    /// <summary>
    /// Elemental reactions of a burst: the player's live fire is checked first, then recently fired
    /// bursts (stored as plain shapes). A burst never reacts with itself or with its own element.
    /// </summary>
    internal static class BurstReactions
    {
        // How many ticks a fired burst stays a reaction partner.
        internal const int WindowTicks = 3;

        internal static Partner First(SimWorld world, EffectState burst, in Capsule shape,
            Element? exclude = null, Capsule? alsoTouching = null)
        {
            Partner live = Partners.First(world, PartnerSide.Player, burst.Element, in shape, exclude,
                oneShots: true, selfId: burst.Id, alsoTouching);
            // Live player fire takes priority over recorded bursts. A neutral burst gets no
            // recorded partner, only what the live check finds.
            if (!live.IsNone || burst.Element == Element.None) return live;
            for (int i = 0; i < world.RecentBursts.Count; i++)
            {
                RecentBurst old = world.RecentBursts[i];
                // The cast converts old's element to a nullable so a null exclude matches nothing.
                if (old.Id == burst.Id || old.Element == burst.Element || (Element?)old.Element == exclude) continue;
                Partner partner = Partner.Of(old);
                if (!Partners.Touches(world, in partner, in shape, out _)) continue;
                // When alsoTouching is given, a partner must touch both shapes.
                if (alsoTouching is Capsule other && !Partners.Touches(world, in partner, in other, out _)) continue;
                return partner;
            }
            return Partner.None;
        }

        internal static bool IsDue(EffectState burst, int tick) =>
            burst.Body == Body.Burst && !burst.Dead && !burst.Fired && tick >= burst.FireTick;

        // Where a projectile met the body: its swept segment against the burst's own shape, inflated by
        // the projectile's radius. No contact found falls back to where it stopped.
        internal static Vec2 ContactPoint(EffectState projectile, in Capsule burst)
        {
            Vec2 from = projectile.PreviousPosition;
            Vec2 step = projectile.Position - from;
            SimScalar distance = step.Length;
            // A projectile that did not move gets a zero direction. The ray test then decides, and
            // if it finds no contact the projectile's position is used.
            Vec2 travel = distance > SimScalar.Zero ? step * (SimScalar.One / distance) : Vec2.Zero;
            if (!Geometry.RayEntersCapsule(from, travel, distance, in burst,
                    projectile.Radius + burst.Radius, out SimScalar t)) return projectile.Position;
            return from + travel * t;
        }

        // A moving effect walked into a recently fired burst. The first burst the projectile touches
        // reacts: an effect that has not reacted yet resolves a reaction with it, one that has reacted
        // completes a conflux when the burst carries the missing element.
        internal static bool MeetProjectile(SimWorld world, EffectState projectile)
        {
            // A projectile that has already reacted can only meet the one element its reaction
            // lacks. An unreacted one can meet any other element.
            Element? missing = projectile.HasReacted ? ReactionRules.Missing(projectile.Reacted) : null;
            for (int i = 0; i < world.RecentBursts.Count; i++)
            {
                RecentBurst recent = world.RecentBursts[i];
                if (recent.Element == projectile.Element) continue;             // one fire never ignites itself
                if (missing.HasValue && recent.Element != missing.Value) continue;
                Partner partner = Partner.Of(recent);
                Capsule shape = projectile.Shape;
                if (!Partners.Touches(world, in partner, in shape, out _)) continue;
                Vec2 point = ContactPoint(projectile, in recent.Shape);
                if (!missing.HasValue) EffectReactions.Resolve(world, projectile, in partner, point);
                else EffectReactions.ResolveConflux(world, projectile, in partner, point);
                return true;
            }
            return false;
        }

        // Drop bursts fired more than WindowTicks ago.
        internal static void Prune(SimWorld world)
        {
            int kept = 0;
            for (int i = 0; i < world.RecentBursts.Count; i++)
            {
                RecentBurst recent = world.RecentBursts[i];
                // A burst stays while its age is at most WindowTicks. With 3, a burst fired on
                // tick 10 is kept up to and including tick 13.
                if (world.Tick - recent.FiredTick <= WindowTicks) world.RecentBursts[kept++] = recent;
            }
            // Kept entries are compacted to the front in their original order, and the tail is
            // then removed in one call.
            world.RecentBursts.RemoveRange(kept, world.RecentBursts.Count - kept);
        }

        // Remember a burst's body once, the tick it fires: elementally neutral fire meets nothing.
        internal static void Record(SimWorld world, EffectState burst)
        {
            if (burst.Element == Element.None) return;
            world.RecentBursts.Add(new RecentBurst(burst.Id, burst.Element, burst.Shape,
                burst.HitValueAt(world.Tick), world.Tick));
        }
    }
}
