namespace Conflux.Sim
{
    // The uniform view of whatever an effect can react with.
    static class Partners
    {
        // The boss's ground the player walks over: the storm boss's
        // trails while they are live, the forge boss's hazards during
        // its great forging.
        internal static int GroundCount(SimWorld world)
        {
            // An absent boss, one in its rift or a dead one lays no ground, so GroundAt is only
            // reached with a live boss.
            BossState state = world.Boss;
            if (state == null || state.InRift ||
                state.Ai.State.Stage == AiStage.Dead) return 0;
            // The storm boss's trails count only outside its circuit attack and between their live
            // and end ticks; a live tick of zero or less means no trails are laid.
            if (state.Kind == EnemyKind.LibraryBoss)
                return state.Ai.State.Attack == AiAttack.StormCircuit ||
                    state.Hound.TrailLiveTick <= 0 ||
                    world.Tick < state.Hound.TrailLiveTick ||
                    world.Tick >= state.Hound.TrailEndTick ? 0
                    : state.Hound.TrailStarts.Count;
            // Any other boss lays no ground; the forge boss's hazards join only while the great
            // forging runs.
            return state.Kind == EnemyKind.ForgeBoss &&
                state.Ai.State.Attack == AiAttack.GreatForging ? world.Hazards.Count : 0;
        }

        /// <summary>
        /// The index counts trails for the storm boss and hazards for the forge boss, matching
        /// GroundCount on the same tick.
        /// </summary>
        internal static bool GroundAt(SimWorld world, int index,
            out Partner partner)
        {
            partner = Partner.None;
            BossState state = world.Boss;
            if (state.Kind == EnemyKind.LibraryBoss)
            {
                // The storm boss's trails have no hazard record; each is
                // declared as an enemy attack segment carrying the whole
                // value and its rate over the trail's span.
                SimScalar trailDamage = (SimScalar)8 *
                    RunState.BossFloorMultiplier(state.Floor);
                // The span is at least one tick, so the rate division never divides by zero when
                // the live and end ticks meet.
                SimScalar span = SimMath.Max(Tuning.TickSeconds,
                    (SimScalar)(state.Hound.TrailEndTick - state.Hound.TrailLiveTick) *
                    Tuning.TickSeconds);
                EnemyAttackDecl trail = EnemyAttackDecl.Segment(
                    state.EnemyId, Element.Storm,
                    state.Hound.TrailStarts[index], state.Hound.TrailEnds[index],
                    HoundRules.TrailHalfWidth, trailDamage, false,
                    trailDamage / span);
                partner = Partner.Of(in trail);
                return true;
            }
            HazardState h = world.Hazards[index];
            // Only live dormant cracks are arms of the forging; every other hazard in the list is
            // skipped here and left to the hazard loop in First.
            if (h.Kind != HazardKind.DormantCrack ||
                world.Tick < h.LiveTick || world.Tick >= h.EndTick) return false;
            SimScalar damage = Tuning.ForgeNovaUltimateTotalDamage *
                RunState.BossFloorMultiplier(state.Floor);
            // The half-scale raw factor turns the forging width into the segment's half-width.
            EnemyAttackDecl arm = EnemyAttackDecl.Segment(h.Id, Element.Fire,
                h.Position, h.SegmentEnd, Tuning.GreatForgingWidth *
                    SimScalar.Half, damage, false,
                damage / Tuning.UltimateWindowSeconds);
            partner = Partner.Of(in arm);
            return true;
        }

        // A ticking hazard is live between its cues; any other only on
        // the tick it lands.
        internal static bool Live(HazardState h, int tick)
        {
            // A non-ticking hazard matches only on its landing tick, so a partner found a tick
            // late is missed.
            return HazardSystem.Ticks(h.Kind)
                ? tick >= h.LiveTick && tick < h.EndTick
                : tick == h.LiveTick;
        }

        internal static Element ElementOf(HazardState h)
        { return HazardSystem.ElementOf(h.Kind); }

        // A ticking source delivers its value over its interval, so
        // its rate is what it delivers per second.
        internal static SimScalar Dps(HazardState h)
        {
            return HazardSystem.Ticks(h.Kind)
                ? h.Damage / Tuning.BurnTickInterval
                : SimScalar.Zero;
        }

        // What the partner is worth for a direct exchange: what it
        // holds for one, what it delivers over the hit window for a
        // ticking source.
        internal static SimScalar HitValue(SimWorld world, in Partner p)
        {
            switch (p.Kind)
            {
                case PartnerKind.Effect: return p.Effect.HitValueAt(world.Tick);
                case PartnerKind.Burst: return p.Burst.HitValue;
                case PartnerKind.Hazard:
                    // A ticking hazard is worth its rate over the hit window, not its per-tick
                    // damage.
                    return HazardSystem.Ticks(p.Hazard.Kind)
                        ? Dps(p.Hazard) * Tuning.HitValueSeconds
                        : p.Hazard.Damage;
                case PartnerKind.Orb: return p.Orbit.Damage;
                case PartnerKind.EnemyAttack:
                    // A deliverer's rate is what it holds; a ring's is delivered.
                    return p.Attack.Rate > SimScalar.Zero
                        ? p.Attack.Rate * Tuning.HitValueSeconds
                        : p.Attack.Value;
                default: return SimScalar.Zero;
            }
        }

        // What the partner is worth to one tick's reaction with an
        // effect. Ticking sources deliver over the effect's interval;
        // others only once, so their value is taken once.
        internal static SimScalar TickB(SimWorld world, EffectState self,
            in Partner p)
        {
            switch (p.Kind)
            {
                case PartnerKind.Effect:
                    return self.ReactionBFrom(p.Effect, world.Tick);
                case PartnerKind.Burst: return p.Burst.HitValue;
                case PartnerKind.Hazard:
                    if (!HazardSystem.Ticks(p.Hazard.Kind))
                        return p.Hazard.Damage;
                    // A one-shot effect takes the same window as a direct hit; a repeating one
                    // takes the rate times its own interval, e.g. an interval of 6 ticks at rate
                    // 10 per second and a tick of 1/60 second gives 1.
                    return self.HitsOnce
                        ? Dps(p.Hazard) * Tuning.HitValueSeconds
                        : Dps(p.Hazard) * (SimScalar)self.TickIntervalTicks *
                            Tuning.TickSeconds;
                case PartnerKind.Orb: return p.Orbit.Damage;
                case PartnerKind.EnemyAttack:
                    // A non-ticking attack has a zero rate, so a repeating effect draws nothing
                    // from it.
                    return self.HitsOnce
                        ? HitValue(world, in p)
                        : p.Attack.Rate * (SimScalar)self.TickIntervalTicks * Tuning.TickSeconds;
                default: return SimScalar.Zero;
            }
        }

        // Whether the partner currently reaches a shape.
        internal static bool Touches(SimWorld world, in Partner p,
            in Capsule shape, out Vec2 contact)
        { return Touches(world, in p, in shape, world.Tick, out contact); }

        // The same test at a named tick.
        internal static bool Touches(SimWorld world, in Partner p,
            in Capsule shape, int tick, out Vec2 contact)
        {
            switch (p.Kind)
            {
                case PartnerKind.Effect:
                    return p.Effect.OverlapsShape(in shape, out contact);
                case PartnerKind.Burst:
                    return Geometry.Overlaps(in shape, in p.Burst.Shape, out contact);
                case PartnerKind.Orb:
                return Geometry.Overlaps(in shape, in p.OrbShape, out contact);
                case PartnerKind.EnemyAttack:
                    return p.Attack.Covers(in shape, out contact);
                case PartnerKind.Hazard:
                    HazardState h = p.Hazard;
                    // The lava pool is reckoned by distance to its floor, not by its record's
                    // circle.
                    if (h.Kind == HazardKind.Lava)
                    {
                        // The pool's floor against one segment, which
                        // covers a dash arriving by the same reckoning
                        // it stands by rather than only a spot test.
                        contact = Geometry.ClosestPointOnSegment(
                            shape.A, shape.B, h.Position);
                        return RoomHazards.LavaDistance(h.Position, h.Radius,
                            contact) <= shape.Radius;
                    }
                    Capsule their = ShapeOf(p, tick);
                    return Geometry.Overlaps(in shape, in their, out contact);
                // Any kind not listed above is treated as frost: first the lich's strips, then the
                // room's frost grid.
                default:
                    LichState lich = world.Boss?.Lich;
                    if (lich != null && LichFrost.Touches(lich, in shape, out contact))
                        return true;
                    RunState run = world.Run;
                    // Room frost counts only during a stage, with a laid-out grid.
                    if (run?.Frost == null || run.Phase != RoomPhase.Fighting ||
                        run.Layout?.Grid == null)
                    {
                        contact = default;
                        return false;
                    }
                    return RoomHazards.FrostTouches(
                        run.Layout.Grid, run.Frost, in shape, out contact);
            }
        }

        // A partner's footprint at the tick the exchange is made at,
        // which can differ from now: a frost creep's radius grows with
        // the tick.
        internal static Capsule ShapeOf(in Partner p, int tick)
        {
            switch (p.Kind)
            {
                case PartnerKind.Effect: return p.Effect.Shape;
                case PartnerKind.Burst: return p.Burst.Shape;
                case PartnerKind.Orb: return p.OrbShape;
                case PartnerKind.EnemyAttack: return p.Attack.Shape;
                case PartnerKind.Hazard:
                    // Every remaining hazard fills its own record.
                    return p.Hazard.Kind == HazardKind.IceTrail ||
                        p.Hazard.Kind == HazardKind.MoltenCrack ||
                        EliteHazards.IsTrail(p.Hazard.Kind)
                        ? new Capsule(p.Hazard.Position,
                            p.Hazard.SegmentEnd, p.Hazard.Radius)
                        : Capsule.Circle(p.Hazard.Position,
                            p.Hazard.Kind == HazardKind.FrostCreep
                                ? HazardSystem.CreepRadius(p.Hazard, tick)
                                : p.Hazard.Radius);
                default: return default;
            }
        }

        // One satellite at its live position, exactly as the overlap
        // test in the player systems reads it.
        internal static Partner OrbOf(SimWorld world, OrbitState orbit, int orb,
            PlayerState owner)
        {
            Vec2 at = OrbitSystem.OrbPosition(orbit, orb, (SimScalar)world.Tick,
                owner.Position);
            return Partner.Of(orbit, orb,
                Capsule.Circle(at, orbit.HitRadius));
        }

        // The first live reactant under a shape, in the fixed order an
        // area takes its partners: effects, enemy attacks, orbital orbs,
        // hazards, the boss's ground, frost.
        internal static Partner FirstArea(SimWorld world, EffectState effect,
            in Capsule shape, bool oneShots = false)
        {
            return First(world, PartnerSide.Player, effect.Element, in shape,
                null, oneShots, effect.Id);
        }

        // The same, skipping partners of one more element.
        internal static Partner FirstArea(SimWorld world, EffectState effect,
            in Capsule shape, Element exclude, bool oneShots = false)
        {
            return First(world, PartnerSide.Player, effect.Element, in shape,
                exclude, oneShots, effect.Id);
        }

        /// <summary>
        /// Partners are tried in a fixed order and the first match wins, so reordering these loops
        /// changes which reaction fires. A partner of the caller's own element, of the excluded
        /// one, or with the caller's own id is never returned.
        /// </summary>
        internal static Partner First(SimWorld world, PartnerSide side,
            Element element, in Capsule shape, Element? exclude, bool oneShots,
            int selfId, Capsule? alsoTouching = default)
        {
            if (side == PartnerSide.Player)
            {
                for (int i = 0; i < world.Effects.Count; i++)
                {
                    EffectState other = world.Effects[i];
                    if (other.Dead || !other.ReactsAsArea || other.Id == selfId ||
                        other.Element == element || other.Element == exclude)
                        continue;
                    if (!other.OverlapsShape(in shape, out _)) continue;
                    if (TouchesAlso(world, Partner.Of(other), alsoTouching))
                        return Partner.Of(other);
                }
            }
            // An element-less caller reacts only with effects.
            if (element == Element.None) return Partner.None;
            // Enemy attacks are checked for enemy callers, and for level callers only when
            // one-shots are asked for.
            if (side == PartnerSide.Enemy || (side == PartnerSide.Level && oneShots))
            {
                for (int i = 0; i < world.EnemyAttackDecls.Count; i++)
                {
                    EnemyAttackDecl attack = world.EnemyAttackDecls[i];
                    if (attack.SourceKey == selfId || attack.Element == element ||
                        attack.Element == exclude || attack.Element == Element.None)
                        continue;
                    // Burst attacks count only for a one-shot query from a non-level side.
                    if (attack.Burst && !(oneShots && side != PartnerSide.Level))
                        continue;
                    Partner partner = Partner.Of(in attack);
                    if (Touches(world, in partner, in shape, out _) &&
                        TouchesAlso(world, in partner, alsoTouching))
                        return partner;
                }
            }
            // Orbs are fire partners, so excluding fire skips them all.
            if (side == PartnerSide.Player && element != Element.None &&
                exclude != Element.Fire)
            {
                for (int i = 0; i < world.Orbits.Count; i++)
                {
                    OrbitState orbit = world.Orbits[i];
                    if (!OrbitSystem.Live(world, orbit, out PlayerState owner))
                        continue;
                    for (int orb = 0; orb < orbit.OrbCount; orb++)
                    {
                        // A thrown orb is away from its orbit and is left to whatever tracks it in
                        // flight.
                        if (OrbitSystem.Thrown(orbit, orb)) continue;
                        Partner partner = OrbOf(world, orbit, orb, owner);
                        if (Geometry.Overlaps(in shape, in partner.OrbShape, out _) &&
                            TouchesAlso(world, in partner, alsoTouching))
                            return partner;
                    }
                }
            }
            for (int i = 0; i < world.Hazards.Count; i++)
            {
                HazardState h = world.Hazards[i];
                if (h.Id == selfId || !Live(h, world.Tick)) continue;
                // Without one-shots, only ticking hazards are partners.
                if (!oneShots && !HazardSystem.Ticks(h.Kind)) continue;
                Element hazardElement = ElementOf(h);
                if (hazardElement == Element.None || hazardElement == element ||
                    hazardElement == exclude) continue;
                Partner partner = Partner.Of(h);
                if (Touches(world, in partner, in shape, out _) &&
                    TouchesAlso(world, in partner, alsoTouching))
                    return partner;
            }
            for (int i = 0, count = GroundCount(world); i < count; i++)
            {
                if (!GroundAt(world, i, out Partner partner) ||
                    partner.Id == selfId || partner.Element == element ||
                    partner.Element == exclude) continue;
                if (Touches(world, in partner, in shape, out _) &&
                    TouchesAlso(world, in partner, alsoTouching))
                    return partner;
            }
            // Frost is last and never reacts with frost.
            if (element != Element.Frost && exclude != Element.Frost)
            {
                Partner frost = Partner.Frost;
                if (Touches(world, in frost, in shape, out _) &&
                    TouchesAlso(world, in frost, alsoTouching))
                    return frost;
            }
            return Partner.None;
        }

        // An area carried by a body must reach the partner with that
        // body too; a call with no body changes nothing.
        static bool TouchesAlso(SimWorld world, in Partner p, Capsule? body)
        {
            if (!body.HasValue) return true;
            Capsule value = body.Value;
            return Touches(world, in p, in value, out _);
        }

        // The same as FirstArea, where the partner must also touch the
        // body carrying the area.
        internal static Partner FirstAreaFor(SimWorld world, EffectState effect,
            in Capsule shape, in Capsule body, bool oneShots)
        {
            return First(world, PartnerSide.Player, effect.Element, in shape,
                null, oneShots, effect.Id, body);
        }
    }
}
