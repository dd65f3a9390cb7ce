using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// All hits are resolved in order within one tick. Results depend on effect list order and on the
/// world's random stream.
/// </summary>
public static class HitSystem
{
    /// <summary>Cosine of the shield's half arc: a contact normal at least this close to the facing is on the shield.</summary>
    private static readonly SimScalar ShieldArcCosine =
        SimMath.Cos(Tuning.ShieldHalfArc * SimMath.Pi / SimScalar.FromInt(180));

    /// <summary>
    /// Sine of the same half arc. It places the shield's two corner spheres,
    /// so a shot cannot slip past the arc's edge without meeting a corner.
    /// </summary>
    private static readonly SimScalar ShieldArcSine =
        SimMath.Sin(Tuning.ShieldHalfArc * SimMath.Pi / SimScalar.FromInt(180));

    /// <summary>Slack on the filters' box bounds, so the exact distance test decides ties.</summary>
    private static readonly SimScalar BoundPad = SimScalar.FromRaw(16_777_216);

    /// <summary>Which enemies a nearest-by-gap search may pick.</summary>
    internal struct GapFilter
    {
        /// <summary>One enemy left out of the ranking, by reference.</summary>
        public EnemyState Exclude;
        public bool Unwarded;
        public bool NoObstacles;

        /// <summary>An effect's can-hit-once record; its recorded enemies are out of the ranking.</summary>
        public EffectState NotHitBy;

        /// <summary>
        /// The default filter has a null Exclude and no flags, so it accepts every enemy.
        /// </summary>
        public bool Accepts(EnemyState enemy)
            => enemy != Exclude
               && (!Unwarded || enemy.Ward <= SimScalar.Zero)
               && (!NoObstacles || !EnemyKinds.IsObstacle(enemy.Kind))
               && (NotHitBy == null || !NotHitBy.HitEnemies.Contains(enemy.Id));
    }

    private enum BurstHits
    {
        None,
        Pair,
        Conflux,
    }

    internal static void Apply(SimWorld world)
    {
        // The cast-group guard is single-tick: an area of a shared cast group
        // hits each target once per tick between all its members.
        world.CastGroupHits.Clear();

        // Imbue Frost's glacial fields live this tick, gathered once on the
        // first bolt that needs them.
        List<EffectState>? frostFields = null;
        // Effects added during the pass, such as forks, pools or chain bursts, are appended and
        // still reached in this same loop.
        for (int index = 0; index < world.Effects.Count; index++)
        {
            EffectState effect = world.Effects[index];
            if (effect.Dead)
            {
                continue;
            }

            switch (effect.Body)
            {
                case Body.Projectile:
                    // The glacial fields are gathered at most once per tick, and only when some
                    // bolt can use them.
                    if (EffectSystem.UsesBoltFacets(effect) && frostFields == null)
                    {
                        // Rented from the query workspace, so gathering costs
                        // no allocation per tick.
                        frostFields = world.Query.FrostFields;
                        foreach (EffectState field in world.Effects)
                        {
                            if (!field.Dead
                                && field.Source == AbilityId.GlacialField
                                && field.Body == Body.Zone
                                && CastingSystem.Facet(world, field.OwnerId, FacetId.ImbueFrost) > SimScalar.Zero)
                            {
                                frostFields.Add(field);
                            }
                        }
                    }

                    ApplyProjectile(world, effect, frostFields);

                    // A projectile that ends this tick strikes the object at
                    // its impact, splashes, and a facet-built bolt bursts there.
                    if (effect.EndsThisTick)
                    {
                        int struck = 0;
                        // Each step after a hit checks Dead again, because a hit can end the
                        // projectile.
                        if (!effect.Dead)
                        {
                            DamageTargets.Target? wallTarget =
                                DamageTargets.ObjectAtImpact(world, effect.PreviousPosition, effect.Position,
                                    effect.Radius + SimScalar.FromRaw(42950L));
                            if (wallTarget is { } nearWall)
                            {
                                struck = nearWall.Id;
                                nearWall.DamageObject(world, effect.Damage);
                            }
                        }

                        if (!effect.Dead && effect.SplashRadius > SimScalar.Zero)
                        {
                            WallSplash(world, effect, struck);
                        }

                        if (!effect.Dead && EffectSystem.UsesBoltFacets(effect))
                        {
                            BoltBurst(world, effect, effect.Position, effect.Damage, struck);
                        }

                        // Every projectile that ends this tick is marked as ending against a wall,
                        // whether or not it struck anything at the end.
                        effect.End(EndReason.Wall);
                    }

                    continue;
                case Body.Burst:
                    if (OrbitSystem.IsFireDance(effect))
                    {
                        OrbitSystem.AdvanceFireDance(world, effect);
                        continue;
                    }

                    if (UltimateRules.IsIcebreak(effect))
                    {
                        UltimateSystem.AdvanceIcebreak(world, effect);
                        continue;
                    }

                    // A burst waits for its FireTick and fires only once.
                    if (world.Tick < effect.FireTick || effect.Fired)
                    {
                        continue;
                    }

                    effect.Fired = true;
                    FireBurst(world, effect);
                    BurstReactions.Record(world, effect);
                    effect.End(EndReason.Fired);
                    continue;
            }

            if (world.Tick < effect.NextHitTick)
            {
                continue;
            }

            effect.NextHitTick = world.Tick + effect.TickIntervalTicks;
            TickArea(world, effect);
        }

        // The rented list is emptied for the next tick's use.
        frostFields?.Clear();
        OneShotTicks(world);
    }

    /// <summary>A boulder rolls along the meteor's velocity, or along +Y when the meteor had none.</summary>
    public static Vec2 BoulderDirection(EffectState meteor)
        => meteor.Velocity == Vec2.Zero ? new Vec2(SimScalar.Zero, SimScalar.One) : meteor.Velocity;

    /// <summary>
    /// One burst, wherever it landed: the first partner it meets decides the
    /// reaction, the hits land, and the burst's facets leave what they leave.
    /// </summary>
    private static void FireBurst(SimWorld world, EffectState burst)
    {
        Capsule burstShape = burst.Shape;
        Partner partner = BurstReactions.First(world, burst, in burstShape);
        BurstHits resolved = HitBurst(world, burst, in partner, out int enemiesHit);

        // Only a burst that met a partner announces a reaction.
        if (!partner.IsNone)
        {
            AnnounceBurst(world, burst, in partner, resolved);
        }

        ImpactCrater(world, burst);
        RollBoulder(world, burst);
        CastingSystem.Afterfall(world, burst);
        StaticGround(world, burst);
        if (burst.Source == AbilityId.FrostNova)
        {
            LeaveFrostGround(world, burst);
        }

        Feedback(world, burst, enemiesHit);
    }

    /// <summary>
    /// The burst's reaction event and strike labels: a Conflux when the hits
    /// made one, or when no enemy was hit but a third element touches both.
    /// </summary>
    private static void AnnounceBurst(SimWorld world, EffectState burst, in Partner partner, BurstHits hits)
    {
        Partner third = Partner.Frost;
        // && binds tighter than ||. TouchesThird is tried only when no enemy was hit, and a
        // Conflux from the hits needs no third partner.
        bool conflux = hits == BurstHits.Conflux
                       || hits == BurstHits.None && TouchesThird(world, burst, in partner, out third);
        ReactedState reaction = conflux
            ? ReactedState.Conflux
            : ReactionRules.For(burst.Element, partner.Element);
        Capsule shape = burst.Shape;
        Partners.Touches(world, in partner, in shape, out Vec2 point);
        world.Emit(new SimEvent(SimEventType.Reaction, burst.Id, point, partner.Id, default,
            burst.Element, reaction, AbilityId.None, StatusKind.None, partner.Element));

        // A frost trio gets its own label when it can be placed.
        if (conflux && TouchesThird(world, burst, in partner, out third)
            && (partner.Kind == PartnerKind.Frost || third.Kind == PartnerKind.Frost))
        {
            Partner other = partner.Kind == PartnerKind.Frost ? third : partner;
            Capsule otherShape = Partners.ShapeOf(in other, world.Tick);
            if (StrikeLabel.AddFrostTrio(world, in shape, in otherShape))
            {
                return;
            }
        }

        StrikeLabel.Add(world, reaction, in partner, in shape, false, default);
        // The extra Freeze label goes to the third partner. If the third is still the frost
        // default, the search runs once more.
        if (conflux && partner.Kind == PartnerKind.Frost
            && (third.Kind != PartnerKind.Frost || TouchesThird(world, burst, in partner, out third)))
        {
            StrikeLabel.Add(world, ReactedState.Conflux, in third, in shape, false, default);
        }
    }

    /// <summary>
    /// A third element under the burst, distinct from both the burst's and
    /// the partner's, that also touches the partner: areas, orbs, hazards,
    /// grounds, the frost fallback, then recent bursts.
    /// </summary>
    private static bool TouchesThird(SimWorld world, EffectState burst, in Partner partner, out Partner third)
    {
        third = Partner.Frost;
        Capsule shape = burst.Shape;
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState effect = world.Effects[i];
            if (effect.Dead || !effect.ReactsAsArea
                || effect.Element == burst.Element || effect.Element == partner.Element)
            {
                continue;
            }

            Capsule effectShape = effect.Shape;
            if (Geometry.Overlaps(in shape, in effectShape, out _)
                && Partners.Touches(world, in partner, effect.Shape, out _))
            {
                third = Partner.Of(effect);
                return true;
            }
        }

        if (burst.Element != Element.None && partner.Element != Element.None)
        {
            for (int i = 0; i < world.Orbits.Count; i++)
            {
                OrbitState orbit = world.Orbits[i];
                if (!OrbitSystem.Live(world, orbit, out PlayerState owner))
                {
                    continue;
                }

                for (int orb = 0; orb < orbit.OrbCount; orb++)
                {
                    if (OrbitSystem.Thrown(orbit, orb))
                    {
                        continue;
                    }

                    Partner candidate = Partners.OrbOf(world, orbit, orb, owner);
                    if (Geometry.Overlaps(in shape, candidate.OrbShape, out _)
                        && Partners.Touches(world, in partner, candidate.OrbShape, out _))
                    {
                        third = candidate;
                        return true;
                    }
                }
            }
        }

        for (int i = 0; i < world.Hazards.Count; i++)
        {
            HazardState hazard = world.Hazards[i];
            Element element = Partners.ElementOf(hazard);
            if (!Partners.Live(hazard, world.Tick) || element == Element.None
                || element == burst.Element || element == partner.Element)
            {
                continue;
            }

            Partner candidate = Partner.Of(hazard);
            if (Partners.Touches(world, in candidate, in shape, out _)
                && TouchesPartner(world, in candidate, in partner))
            {
                third = candidate;
                return true;
            }
        }

        for (int i = 0, count = Partners.GroundCount(world); i < count; i++)
        {
            if (Partners.GroundAt(world, i, out Partner ground)
                && ground.Element != burst.Element && ground.Element != partner.Element
                && Partners.Touches(world, in ground, in shape, out _)
                && TouchesPartner(world, in ground, in partner))
            {
                third = ground;
                return true;
            }
        }

        if (burst.Element != Element.Frost && partner.Element != Element.Frost)
        {
            Partner frost = Partner.Frost;
            if (Partners.Touches(world, in frost, in shape, out _)
                && TouchesPartner(world, in frost, in partner))
            {
                return true;
            }
        }

        foreach (RecentBurst recent in world.RecentBursts)
        {
            if (recent.Element == burst.Element || recent.Element == partner.Element
                || recent.Id == burst.Id)
            {
                continue;
            }

            Partner candidate = Partner.Of(recent);
            if (Partners.Touches(world, in candidate, in shape, out _)
                && Partners.Touches(world, in partner, recent.Shape, out _))
            {
                third = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a third partner touches the partner; only shaped partners need the check.</summary>
    private static bool TouchesPartner(SimWorld world, in Partner third, in Partner partner)
    {
        if (partner.Kind != PartnerKind.Effect && partner.Kind != PartnerKind.Orb
            && partner.Kind != PartnerKind.Burst)
        {
            return true;
        }

        Capsule partnerShape = Partners.ShapeOf(in partner, world.Tick);
        return Partners.Touches(world, in third, in partnerShape, out _);
    }

    /// <summary>
    /// Lingering Frost's ground pool: where the nova burst, a light Frost
    /// damage-over-time area through the area-tick pipe. A pool the same
    /// caster already has live lends its cast group and its next tick, so
    /// an enemy standing in both takes one tick between them.
    /// </summary>
    private static void LeaveFrostGround(SimWorld world, EffectState nova)
    {
        SimScalar fraction = CastingSystem.Facet(world, nova.OwnerId, FacetId.LingeringFrost);
        if (fraction <= SimScalar.Zero)
        {
            return;
        }

        // The nova's context at the pool's hits, derived like an area tick's.
        StatContext ground = new(nova.Element, nova.Source, nova.CastSlot);
        int group = 0;
        int firstTick = world.Tick + 1;
        foreach (EffectState field in world.Effects)
        {
            if (!field.Dead && field.IsLingeringFrost && field.OwnerId == nova.OwnerId)
            {
                group = field.CastGroup;
                // A new pool never ticks before the pool that is already live, so the two share a
                // tick.
                firstTick = SimMath.Max(firstTick, field.NextHitTick);
                break;
            }
        }

        EffectState pool = world.AddEffect(new EffectState
        {
            Source = nova.Source,
            Element = nova.Element,
            Body = Body.Zone,
            OwnerId = nova.OwnerId,
            Position = nova.Position,
            PreviousPosition = nova.Position,
            Radius = nova.Radius,
            Damage = Builds.SheetFor(world, nova.OwnerId).Value(
                StatId.Damage, fraction * Tuning.AreaTickInterval, ground),
            DamageIncreased = nova.DamageIncreased,
            CastSlot = nova.CastSlot,
            TickIntervalTicks = Tuning.Ticks(Tuning.AreaTickInterval),
            NextHitTick = firstTick,
            StartTick = world.Tick,
            EndTick = world.Tick + Tuning.Ticks(Tuning.LingeringFrostSeconds),
        });
        // Without a live pool to join, a pool starts its own group, keyed by its own Id.
        pool.CastGroup = group != 0 ? group : pool.Id;
    }

    /// <summary>
    /// A burst against each distinct enemy it touches: the direct element
    /// always lands, the reaction against the partner found at the enemy
    /// adds, and a second partner there makes it a Conflux.
    /// </summary>
    private static BurstHits HitBurst(SimWorld world, EffectState burst, in Partner partner, out int enemiesHit)
    {
        BurstHits resolved = BurstHits.None;
        enemiesHit = 0;
        DamageTargets.Query targets = BurstTargets(world, burst);

        // The clap's echo record, if it has one: an enemy counts toward
        // Feedback once across the clap and its echo.
        EffectState? feedback = FeedbackHistory(world, burst);

        // Stormline's hits are placed at the enemy, not the burst's centre.
        bool placedHit = UltimateRules.IsStormline(burst);

        // The Eye strikes harder toward the epicentre, full bonus at the
        // centre and none at the rim.
        SimScalar eye = burst.Source == AbilityId.Thunderclap
            ? CastingSystem.Facet(world, burst.OwnerId, FacetId.EyeOfTheStorm)
            : SimScalar.Zero;
        if (eye > SimScalar.Zero)
        {
            world.Emit(new SimEvent(SimEventType.FacetMoment, burst.OwnerId, burst.Position,
                (int)FacetId.EyeOfTheStorm, burst.Radius, burst.Element, ability: burst.Source));
        }

        Capsule burstShape = burst.Shape;
        foreach (DamageTargets.Target target in targets)
        {
            // A can-hit-once burst records the target even when it is an object.
            if (burst.HitsOnce && !burst.HitEnemies.Add(target.Id))
            {
                continue;
            }

            // Objects are damaged by the full burst and get no reaction, Eye bonus or status.
            if (target.DamageObject(world, burst.Damage))
            {
                continue;
            }

            EnemyState hit = target.Enemy!;

            // Without a record every enemy counts. With one, an enemy already counted by the clap
            // or its echo adds nothing.
            if (feedback == null || feedback.HitEnemies.Add(hit.Id))
            {
                enemiesHit++;
            }

            SimScalar damage = burst.Damage;
            if (eye > SimScalar.Zero && burst.Radius > SimScalar.Zero)
            {
                // For example, an Eye value of 0.5 and an enemy at half the radius gives ×1.25. At
                // the rim or beyond, the bonus is zero. A zero radius skips the bonus.
                damage *= SimScalar.One + eye * SimMath.Max(
                    SimScalar.Zero, SimScalar.One - Vec2.Distance(burst.Position, hit.Position) / burst.Radius);
            }

            Vec2 at = placedHit ? hit.Position : burst.Position;

            // The partner at this enemy makes the reaction; a second partner
            // of another element there turns it into a Conflux.
            Capsule hitCircle = Capsule.Circle(hit.Position, hit.Radius);
            // A burst that met no partner anywhere skips the search at each enemy.
            Partner reactor = partner.IsNone
                ? partner
                : BurstReactions.First(world, burst, in burstShape, null, hitCircle);
            bool withCounterpart = !reactor.IsNone;
            if (withCounterpart)
            {
                Element counterpart = reactor.Element;
                ReactedState reaction = ReactionRules.For(burst.Element, counterpart);
                Partner second = BurstReactions.First(world, burst, in burstShape,
                    counterpart, hitCircle);
                if (second.IsNone)
                {
                    Hit(world, burst, hit, damage, reaction, Partners.HitValue(world, in reactor),
                        SimScalar.Zero, at);
                    // A Pair never replaces a Conflux that an earlier enemy made.
                    if (resolved == BurstHits.None)
                    {
                        resolved = BurstHits.Pair;
                    }
                }
                else
                {
                    Hit(world, burst, hit, damage, ReactedState.Conflux,
                        Partners.HitValue(world, in reactor), Partners.HitValue(world, in second), at);
                    resolved = BurstHits.Conflux;
                }
            }
            else
            {
                Hit(world, burst, hit, damage, at);
            }

            Thunderstruck(world, burst, hit);
            StunIfConcussed(world, burst, hit);
            FreezeIfDeep(world, burst, hit);
        }

        return resolved;
    }

    /// <summary>
    /// Searing Brand's mark: a Cinder Orbit hit leaves the enemy branded,
    /// taking more damage while it runs. A refresh keeps the stronger
    /// effect and restarts the window.
    /// </summary>
    private static void Brand(SimWorld world, EffectState effect, EnemyState enemy)
    {
        if (effect.Source != AbilityId.CinderOrbit || !enemy.Alive)
        {
            return;
        }

        SimScalar effect_ = CastingSystem.Facet(world, effect.OwnerId, FacetId.SearingBrand);
        effect_ *= StatusSystem.GeneralEffectMultiplier(world, effect.OwnerId);
        if (effect_ <= SimScalar.Zero)
        {
            return;
        }

        // A refresh keeps the larger effect only while the brand is still running. An expired
        // brand starts over from zero.
        enemy.BrandEffect = SimMath.Max(
            enemy.IsBranded(world.Tick) ? enemy.BrandEffect : SimScalar.Zero, effect_);
        enemy.BrandEndTick = world.Tick + Tuning.Ticks(Tuning.SearingBrandSeconds);
    }

    /// <summary>
    /// Arc Beam's facet: a beam that connects stuns its target for a
    /// flat beat.
    /// </summary>
    private static void Paralyse(SimWorld world, EffectState effect, EnemyState enemy)
    {
        if (effect.Source != AbilityId.ArcBeam)
        {
            return;
        }

        SimScalar beat = CastingSystem.Facet(world, effect.OwnerId, FacetId.Paralysis);
        if (beat > SimScalar.Zero)
        {
            EnemySystem.Stun(world, enemy, beat, effect.OwnerId);
        }
    }

    /// <summary>
    /// Thunderstruck: a Thunderclap with the facet stuns each enemy in its
    /// blast for a beat.
    /// </summary>
    private static void Thunderstruck(SimWorld world, EffectState burst, EnemyState enemy)
    {
        if (burst.Source != AbilityId.Thunderclap || !enemy.Alive)
        {
            return;
        }

        SimScalar beat = CastingSystem.Facet(world, burst.OwnerId, FacetId.Thunderstruck);
        if (beat > SimScalar.Zero)
        {
            EnemySystem.Stun(world, enemy, beat, burst.OwnerId);
        }
    }

    /// <summary>
    /// Static Ground: a clap with the facet leaves a short damaging pool
    /// where it landed. A clap ground the caster already has live lends its
    /// cast group and next tick, so the two tick once between them.
    /// </summary>
    private static void StaticGround(SimWorld world, EffectState clap)
    {
        if (clap.Source != AbilityId.Thunderclap)
        {
            return;
        }

        SimScalar fraction = CastingSystem.Facet(world, clap.OwnerId, FacetId.StaticGround);
        if (fraction <= SimScalar.Zero)
        {
            return;
        }

        int group = 0;
        int firstTick = world.Tick;
        for (int i = 0; i < world.Effects.Count && group == 0; i++)
        {
            EffectState live = world.Effects[i];
            if (!live.Dead && live.Source == AbilityId.Thunderclap && live.Body == Body.Zone
                && live.OwnerId == clap.OwnerId)
            {
                group = live.CastGroup;
                // A clap ground can tick as early as this tick, because of the world.Tick lower
                // bound.
                firstTick = SimMath.Max(live.NextHitTick, world.Tick);
            }
        }

        EffectState ground = world.AddEffect(new EffectState
        {
            Source = AbilityId.Thunderclap,
            Element = clap.Element,
            Body = Body.Zone,
            OwnerId = clap.OwnerId,
            Position = clap.Position,
            PreviousPosition = clap.Position,
            Radius = clap.Radius,
            Damage = Builds.SheetFor(world, clap.OwnerId).Value(
                StatId.Damage, fraction * Tuning.AreaTickInterval,
                new StatContext(clap.Element, AbilityId.Thunderclap, clap.CastSlot)),
            DamageIncreased = clap.DamageIncreased,
            CastSlot = clap.CastSlot,
            TickIntervalTicks = Tuning.Ticks(Tuning.AreaTickInterval),
            NextHitTick = firstTick,
            StartTick = world.Tick,
            EndTick = world.Tick + Tuning.Ticks(Tuning.StaticGroundSeconds),
        });
        ground.CastGroup = group != 0 ? group : ground.Id;
    }

    /// <summary>
    /// The record whose enemies a feedback clap counts: the echo itself,
    /// or the clap's live echo when Aftershock and Feedback are both taken.
    /// A clap with no echo has none.
    /// </summary>
    private static EffectState? FeedbackHistory(SimWorld world, EffectState clap)
    {
        if (clap.Source != AbilityId.Thunderclap)
        {
            return null;
        }

        // An echo keeps its own record.
        if (clap.CastGroup != 0)
        {
            return clap;
        }

        if (CastingSystem.Facet(world, clap.OwnerId, FacetId.Aftershock) <= SimScalar.Zero
            || CastingSystem.Facet(world, clap.OwnerId, FacetId.Feedback) <= SimScalar.Zero)
        {
            return null;
        }

        foreach (EffectState live in world.Effects)
        {
            // An echo is tied to its clap by carrying the clap's Id as its cast group.
            if (!live.Dead && live.Body == Body.Burst && live.Source == AbilityId.Thunderclap
                && live.CastGroup == clap.Id)
            {
                return live;
            }
        }

        return null;
    }

    /// <summary>
    /// Feedback: every enemy the blast caught takes time off the clap's
    /// running cooldown, never below ready.
    /// </summary>
    private static void Feedback(SimWorld world, EffectState clap, int enemiesHit)
    {
        if (clap.Source != AbilityId.Thunderclap || enemiesHit == 0)
        {
            return;
        }

        SimScalar per = CastingSystem.Facet(world, clap.OwnerId, FacetId.Feedback);
        PlayerState? owner = world.FindPlayer(clap.OwnerId);
        int slot = clap.CastSlot;
        if (per <= SimScalar.Zero || owner == null
            || slot < 0 || slot >= 4
            || owner.Slots[slot] != AbilityId.Thunderclap)
        {
            return;
        }

        int now = world.Tick;
        int before = owner.CooldownReadyTick[slot];
        // A cooldown that is already ready gains nothing, and no event is sent.
        if (before <= now)
        {
            return;
        }

        // Each enemy caught takes Ticks(per) off the cooldown, but the cooldown never goes past
        // now. For example, with the cooldown ready at tick 600, now at 500, 3 enemies and
        // Ticks(per) of 30, the result is max(500, 510) = 510.
        int after = System.Math.Max(now,
            before - enemiesHit * Tuning.Ticks(per));
        owner.CooldownReadyTick[slot] = after;
        world.Emit(new SimEvent(
            SimEventType.FacetMoment,
            clap.OwnerId,
            clap.Position,
            (int)FacetId.Feedback,
            clap.Radius,
            clap.Element,
            ability: AbilityId.Thunderclap,
            reactionAmount: (SimScalar)(before - after) * Tuning.TickSeconds));
    }

    /// <summary>
    /// Concussion: a meteor's landing or a boulder's roll stuns each enemy
    /// it catches for a beat.
    /// </summary>
    private static void StunIfConcussed(SimWorld world, EffectState effect, EnemyState enemy)
    {
        if (effect.Source != AbilityId.Meteor || !enemy.Alive
            || (effect.Body != Body.Burst && !effect.IsBoulder))
        {
            return;
        }

        SimScalar beat = CastingSystem.Facet(world, effect.OwnerId, FacetId.Concussion);
        if (beat > SimScalar.Zero)
        {
            EnemySystem.Stun(world, enemy, beat, effect.OwnerId);
        }
    }

    /// <summary>
    /// Deep Freeze: a Frost Nova whose burst connects freezes what it
    /// caught for the facet's duration.
    /// </summary>
    private static void FreezeIfDeep(SimWorld world, EffectState burst, EnemyState enemy)
    {
        if (burst.Source != AbilityId.FrostNova || !enemy.Alive)
        {
            return;
        }

        SimScalar beats = CastingSystem.Facet(world, burst.OwnerId, FacetId.DeepFreeze);
        if (beats > SimScalar.Zero)
        {
            StatusSystem.FreezeFor(world, enemy, burst.OwnerId, beats);
        }
    }

    /// <summary>
    /// The targets a burst lands on: Stormline's line box, a Tempest's wider
    /// splash circle, or everyone in the effect's shape.
    /// </summary>
    private static DamageTargets.Query BurstTargets(SimWorld world, EffectState burst)
    {
        if (UltimateRules.IsStormline(burst))
        {
            return DamageTargets.In(world, new Obb(burst.Position,
                burst.LineHalf.Normalized(), burst.LineHalf.Length, burst.Radius));
        }

        return DamageTargets.In(world,
            burst.Source == AbilityId.Tempest && burst.SplashRadius > burst.Radius
                ? Capsule.Circle(burst.Position, burst.SplashRadius)
                : burst.Shape);
    }

    /// <summary>
    /// Impact Crater: a fired meteor burst with the facet leaves a short
    /// scorched area through the ordinary area-tick pipe, scaled by the
    /// burst's size and damage. A forked drop keeps its cast group and
    /// aligns its first tick to the area-tick period after the drop delay.
    /// </summary>
    private static void ImpactCrater(SimWorld world, EffectState meteor)
    {
        if (meteor.Source != AbilityId.Meteor
            || !Builds.SheetFor(world, meteor.OwnerId).Has(RuleId.ImpactCrater))
        {
            return;
        }

        AbilityDef meteorDef = AbilityCatalog.Get(AbilityId.Meteor);
        int period = Tuning.Ticks(Tuning.AreaTickInterval);
        // A forked drop aligns its first tick so that the drop delay plus this offset lands on an
        // area-tick boundary. For example, with a period of 30 and a delay of 45, (30 - 15) % 30 =
        // 15. With a delay of 60 it is 0.
        int firstTick = meteor.Forked
            ? (period - Tuning.Ticks(Tuning.AfterfallDelay) % period) % period
            : 0;

        world.AddEffect(new EffectState
        {
            Source = AbilityId.Meteor,
            Element = meteor.Element,
            Body = Body.Zone,
            OwnerId = meteor.OwnerId,
            Position = meteor.Position,
            PreviousPosition = meteor.Position,
            Radius = Tuning.ImpactCraterRadius * (meteor.Radius / meteorDef.Radius),
            Damage = CraterTick(world, meteor.OwnerId) * (meteor.Damage
                / (meteor.Forked ? Tuning.AfterfallDamage : meteorDef.Damage)),
            DamageIncreased = meteor.DamageIncreased,
            CastSlot = meteor.CastSlot,
            CastGroup = meteor.Forked ? meteor.CastGroup : meteor.Id,
            TickIntervalTicks = period,
            NextHitTick = world.Tick + firstTick,
            StartTick = world.Tick,
            EndTick = world.Tick + Tuning.Ticks(Tuning.ImpactCraterSeconds),
        });
    }

    private static SimScalar CraterTick(SimWorld world, int ownerId)
        => CastingSystem.Facet(world, ownerId, FacetId.ImpactCrater) * Tuning.AreaTickInterval;

    /// <summary>
    /// Rolling Boulder: a fired, unforked meteor burst with the facet rolls
    /// a boulder that hits each enemy once, scaled by the burst, for as far
    /// as the facet allows. With Impact Crater the boulder also leaves a
    /// crater trail that outlasts the roll.
    /// </summary>
    private static void RollBoulder(SimWorld world, EffectState meteor)
    {
        if (meteor.Source != AbilityId.Meteor || meteor.Forked)
        {
            return;
        }

        // The facet gives the roll length. The boulder's lifetime is that length over its speed.
        SimScalar length = CastingSystem.Facet(world, meteor.OwnerId, FacetId.RollingBoulder);
        if (length <= SimScalar.Zero)
        {
            return;
        }

        AbilityDef meteorDef = AbilityCatalog.Get(AbilityId.Meteor);
        Vec2 heading = BoulderDirection(meteor);
        SimScalar pattern = meteor.Radius / meteorDef.Radius;
        SimScalar amount = meteor.Damage / meteorDef.Damage;
        EffectState boulder = world.AddEffect(new EffectState
        {
            Source = AbilityId.Meteor,
            Element = meteor.Element,
            Body = Body.Zone,
            OwnerId = meteor.OwnerId,
            Position = meteor.Position,
            PreviousPosition = meteor.Position,
            Speed = Tuning.RollingBoulderSpeed,
            Velocity = heading * Tuning.RollingBoulderSpeed,
            Radius = Tuning.RollingBoulderRadius * pattern,
            ParentEffectId = meteor.Id,
            Damage = Tuning.RollingBoulderDamage * amount,
            DamageIncreased = meteor.DamageIncreased,
            CastSlot = meteor.CastSlot,
            HitsOnce = true,
            TickIntervalTicks = 1,
            NextHitTick = world.Tick,
            StartTick = world.Tick,
            EndTick = world.Tick + Tuning.Ticks(length / Tuning.RollingBoulderSpeed),
        });

        if (!Builds.SheetFor(world, meteor.OwnerId).Has(RuleId.ImpactCrater))
        {
            return;
        }

        // The boulder's crater trail: the boulder's size, the crater's
        // damage, and the meteor's id as its cast group.
        EffectState crater = world.AddEffect(new EffectState
        {
            Source = AbilityId.Meteor,
            Element = meteor.Element,
            Body = Body.Zone,
            OwnerId = meteor.OwnerId,
            Position = meteor.Position,
            PreviousPosition = meteor.Position,
            Radius = boulder.Radius,
            Damage = CraterTick(world, meteor.OwnerId) * amount,
            DamageIncreased = meteor.DamageIncreased,
            CastSlot = meteor.CastSlot,
            CastGroup = meteor.Id,
            TickIntervalTicks = Tuning.Ticks(Tuning.AreaTickInterval),
            NextHitTick = world.Tick,
            StartTick = world.Tick,
            EndTick = boulder.EndTick + Tuning.Ticks(Tuning.ImpactCraterSeconds),
        });
        boulder.TrailId = crater.Id;
    }

    /// <summary>
    /// One continuous area's damage pass. Areas of one cast group hit each
    /// target once per tick between them.
    /// </summary>
    private static void TickArea(SimWorld world, EffectState area)
    {
        SimScalar damage = area.DamageAt(world.Tick);

        // Undying Flame's walls record who they damaged this tick, so their
        // deaths can extend the wall; the record starts afresh each tick.
        bool undying = area.Source == AbilityId.FlameWall
            && CastingSystem.Facet(world, area.OwnerId, FacetId.UndyingFlame) > SimScalar.Zero;
        if (undying)
        {
            // Undying Flame's walls reuse HitEnemies as a record that lasts only one tick, so it
            // is cleared before every pass.
            area.HitEnemies.Clear();
        }

        // A scattered beam is gathered by its bounding box and then tested
        // against its exact outline.
        bool scattered = area.Body == Body.Beam
                         && area.BeamSpread > SimScalar.Zero
                         && area.Length > SimScalar.Zero;
        // This buffer holds the scattered beam's outline. It is filled only when the beam
        // scatters.
        Span<Vec2> outline = stackalloc Vec2[15];
        if (scattered)
        {
            area.ScatteringOutline(outline);
        }

        // The box runs from the beam's origin to its tip, centred at half its length. Its
        // half-width is the tip radius, so the box covers the whole outline before the exact test
        // runs.
        DamageTargets.Query targets = scattered
            ? DamageTargets.In(world, new Obb(
                area.Position + area.Direction * (area.Length / SimScalar.FromInt(2)),
                area.Direction, area.Length / SimScalar.FromInt(2), area.BeamTipRadius()))
            : DamageTargets.In(world, area.Shape);

        foreach (DamageTargets.Target target in targets)
        {
            if (scattered)
            {
                Capsule circle = Capsule.Circle(target.Position, target.Radius);
                if (!EffectState.OverlapsScatteringOutline(in circle, outline, out _))
                {
                    continue;
                }
            }

            // The can-hit-once record is checked before the cast-group guard. A target the area
            // has already hit this way never claims the group's slot.
            if (area.HitsOnce && !area.HitEnemies.Add(target.Id))
            {
                continue;
            }

            // The key packs the cast group into the high 32 bits and the target Id into the low 32
            // bits. The cast to uint keeps a negative Id from sign-extending over the group bits.
            if (area.CastGroup != 0
                && !world.CastGroupHits.Add((long)area.CastGroup << 32 | (uint)target.Id))
            {
                continue;
            }

            // Objects take the damage and end there. Everything after this point assumes an enemy.
            if (target.DamageObject(world, damage))
            {
                continue;
            }

            if (undying)
            {
                // The enemy is recorded before the hit, so a wall that kills the enemy with this
                // hit is already listed when the death extends the walls.
                area.HitEnemies.Add(target.Id);
            }

            EnemyState enemy = target.Enemy!;
            HitAreaEnemy(world, area, enemy, damage);
            StunIfConcussed(world, area, enemy);
        }
    }

    /// <summary>
    /// One area's hit against one enemy: the direct element always lands,
    /// with a reaction against the first partner under the enemy, or a
    /// Conflux when a second partner of another element is there too.
    /// </summary>
    internal static void HitAreaEnemy(SimWorld world, EffectState area, EnemyState enemy,
        SimScalar damage)
    {
        Capsule circle = Capsule.Circle(enemy.Position, enemy.Radius);
        Partner first = Partners.FirstArea(world, area, in circle);
        Partner second = first.IsNone
            ? Partner.None
            : Partners.FirstArea(world, area, in circle, first.Element);
        if (!second.IsNone)
        {
            Hit(world, area, enemy, damage, ReactedState.Conflux,
                Partners.TickB(world, area, in first), Partners.TickB(world, area, in second));
        }
        else if (!first.IsNone)
        {
            Hit(world, area, enemy, damage,
                ReactionRules.For(area.Element, first.Element), Partners.TickB(world, area, in first));
        }
        else
        {
            Hit(world, area, enemy, damage, ReactedState.None, SimScalar.Zero);
        }
    }

    /// <summary>
    /// Hazards that fire once, this tick, react with every area of another
    /// element they touch: the area hits the enemies inside both shapes with
    /// the hazard as partner, or a Conflux when a second partner is there.
    /// </summary>
    internal static void OneShotTicks(SimWorld world)
    {
        for (int index = 0; index < world.Hazards.Count; index++)
        {
            HazardState fired = world.Hazards[index];
            if (fired.LiveTick != world.Tick || HazardSystem.Ticks(fired.Kind)
                || Partners.ElementOf(fired) == Element.None)
            {
                continue;
            }

            Partner partner = Partner.Of(fired);
            Capsule circle = Partners.ShapeOf(in partner, world.Tick);
            for (int effectIndex = 0; effectIndex < world.Effects.Count; effectIndex++)
            {
                EffectState area = world.Effects[effectIndex];
                if (area.Dead || !area.ReactsAsArea || area.Element == Element.None
                    || area.Element == partner.Element
                    || !Partners.Touches(world, in partner, area.Shape, out _))
                {
                    continue;
                }

                SimScalar damage = area.DamageAt(world.Tick);
                foreach (DamageTargets.Target target in DamageTargets.In(world, area.Shape))
                {
                    // Only targets inside the hazard's own shape as well.
                    Capsule targetCircle = Capsule.Circle(target.Position, target.Radius);
                    if (!Geometry.Overlaps(in targetCircle, in circle, out _)
                        || (area.HitsOnce && !area.HitEnemies.Add(target.Id))
                        || target.DamageObject(world, damage))
                    {
                        continue;
                    }

                    EnemyState enemy = target.Enemy!;
                    Partner against = Partners.FirstArea(world, area,
                        in targetCircle, partner.Element);
                    if (!against.IsNone)
                    {
                        Hit(world, area, enemy, damage, ReactedState.Conflux,
                            Partners.TickB(world, area, in partner),
                            Partners.TickB(world, area, in against));
                    }
                    else
                    {
                        Hit(world, area, enemy, damage,
                            ReactionRules.For(area.Element, partner.Element),
                            Partners.TickB(world, area, in partner));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Firing Line: a bolt crossing a Fire Wall with the facet gains the
    /// facet's damage once, from the first such wall it crosses.
    /// </summary>
    private static void FiringLine(SimWorld world, EffectState bolt, Vec2 from, Vec2 to)
    {
        // Firing Line boosts a bolt only once in its whole life. Forks inherit the flag.
        if (bolt.FiringLine)
        {
            return;
        }

        Capsule step = new(from, to, bolt.Radius);
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState wall = world.Effects[i];
            if (wall.Dead || wall.Source != AbilityId.FlameWall || wall.Body != Body.Zone)
            {
                continue;
            }

            SimScalar severity = CastingSystem.Facet(world, wall.OwnerId, FacetId.FiringLine);
            if (severity <= SimScalar.Zero || !Geometry.Overlaps(in step, wall.Shape, out _))
            {
                continue;
            }

            bolt.Damage *= SimScalar.One + severity;
            bolt.FiringLine = true;

            world.Emit(new SimEvent(SimEventType.FacetMoment, wall.OwnerId, to,
                (int)FacetId.FiringLine, default, bolt.Element, ReactedState.None,
                AbilityId.Bolt, StatusKind.None, Element.Fire));
            return;
        }
    }

    /// <summary>
    /// Imbue Frost: a bolt crossing a glacial field with the facet carries
    /// the strongest crossed field's freeze, applied at its enemy hits.
    /// </summary>
    private static void ImbueBolt(SimWorld world, EffectState bolt, Vec2 from, Vec2 to,
        List<EffectState> frostFields)
    {
        Capsule step = new(from, to, bolt.Radius);
        foreach (EffectState field in frostFields)
        {
            if (field.Dead)
            {
                continue;
            }

            SimScalar effect = CastingSystem.Facet(world, field.OwnerId, FacetId.ImbueFrost);
            // Only a stronger field replaces the imbue. Crossing a weaker or equal field changes
            // nothing and sends no event.
            if (effect <= bolt.ImbuedFreezeSeconds
                || !Geometry.Overlaps(in step, field.Shape, out Vec2 point))
            {
                continue;
            }

            bolt.ImbuedFreezeSeconds = effect;
            bolt.FrostImbuerId = field.OwnerId;
            world.Emit(new SimEvent(SimEventType.FacetMoment, bolt.Id, point, (int)FacetId.ImbueFrost,
                element: Element.Frost, ability: AbilityId.Bolt, owner: field.OwnerId));
        }
    }

    /// <summary>
    /// A projectile's pass this tick; a homing bolt's step is the budget a
    /// pierce may continue with.
    /// </summary>
    private static void ApplyProjectile(SimWorld world, EffectState projectile,
        List<EffectState> frostFields)
        => ApplyProjectileSegment(world, projectile, frostFields,
            projectile.HomingHeading == Vec2.Zero
                ? SimScalar.Zero
                : EffectSystem.ProjectileStep(world, projectile));

    /// <summary>
    /// Resolve a projectile against the enemies its segment meets, ordered
    /// by along-path distance so a piercing projectile hits the nearer
    /// enemy before the farther one regardless of list order.
    /// </summary>
    private static void ApplyProjectileSegment(SimWorld world, EffectState projectile,
        List<EffectState> frostFields, SimScalar budget)
    {
        bool bolt = EffectSystem.UsesBoltFacets(projectile);
        // The imbue check runs only when there is at least one glacial field to test against.
        bool ductile = bolt && frostFields.Count > 0;
        Vec2 path = projectile.PreviousPosition;
        List<HitSystem.ProjectileContact> contacts = ProjectileContacts(world, projectile);
        Vec2 segment = projectile.Position - projectile.PreviousPosition;
        SimScalar segmentLength = segment.Length;
        Vec2 segmentDirection = segmentLength > SimScalar.Zero
            ? segment * (SimScalar.One / segmentLength)
            : Vec2.Zero;
        for (int i = 0; i < contacts.Count; i++)
        {
            HitSystem.ProjectileContact contact = contacts[i];
            EnemyState enemy = contact.Enemy;
            if (projectile.HitsLeft <= 0)
            {
                break;
            }

            // An enemy already hit, for example through a splash earlier in this same loop, is
            // passed over.
            if (projectile.HitEnemies.Contains(enemy.Id))
            {
                continue;
            }

            // A shield contact stops the projectile on the shield's surface and ends it. Contacts
            // further along are never reached.
            if (contact.Shield)
            {
                Vec2 impact = ShieldMotion.Centre(enemy) + contact.Normal * Tuning.ShieldSurfaceRadius;
                projectile.Position = impact;
                projectile.End(EndReason.Blocked);
                world.Emit(new SimEvent(SimEventType.AttackBlocked, enemy.Id, impact, projectile.Id));
                break;
            }

            projectile.HitEnemies.Add(enemy.Id);

            // The impact lies along the segment at the contact's distance. With a zero-length
            // segment every impact is the previous position.
            Vec2 impactPoint = projectile.PreviousPosition + segmentDirection * contact.Distance;
            if (bolt)
            {
                FiringLine(world, projectile, path, impactPoint);
                if (ductile)
                {
                    ImbueBolt(world, projectile, path, impactPoint, frostFields);
                }

                // The Firing Line and Imbue Frost checks cover the path piece by piece, so each
                // piece is tested once.
                path = impactPoint;
            }

            // A bolt forks only on its first hit, while HitsLeft still equals its full hit count,
            // and only when it is not a fork itself. The facet's value is rounded to even, so 2.5
            // gives 2 forks and 3.5 gives 4.
            int forks = bolt && projectile.HitsLeft == CastingSystem.BoltHits(world, projectile.OwnerId)
                        && !projectile.Forked
                ? (int)SimMath.Round(CastingSystem.Facet(world, projectile.OwnerId, FacetId.Fork),
                    MidpointRounding.ToEven)
                : 0;

            // The last hit leaves the projectile at its impact.
            if (projectile.HitsLeft <= 1)
            {
                projectile.Position = impactPoint;
            }

            SimScalar damage = projectile.Damage;
            Hit(world, projectile, enemy, damage, impactPoint);

            // Arc Lightning chains off the struck enemy.
            if (projectile.Source == AbilityId.ArcLightning)
            {
                Chain(world, projectile, enemy);
            }

            if (bolt)
            {
                if (enemy.Alive && projectile.ImbuedFreezeSeconds > SimScalar.Zero)
                {
                    StatusSystem.FreezeFor(world, enemy, projectile.FrostImbuerId,
                        projectile.ImbuedFreezeSeconds);
                }

                BoltHit(world, projectile, enemy, damage, impactPoint);
            }

            // A splash spares the struck enemy and everyone the projectile
            // already hit.
            if (projectile.SplashRadius > SimScalar.Zero)
            {
                foreach (DamageTargets.Target target in DamageTargets.Within(world,
                             impactPoint, projectile.SplashRadius))
                {
                    // Objects in the splash are damaged once per projectile, through the same hit
                    // record as enemies.
                    if (target.Enemy == null)
                    {
                        if (projectile.HitEnemies.Add(target.Id))
                        {
                            target.DamageObject(world, projectile.Damage);
                        }

                        continue;
                    }

                    EnemyState other = target.Enemy;
                    // Shielded enemies facing the impact are spared. This happens before they are
                    // recorded, so they stay hittable later.
                    if (other == enemy
                        || (other.Shielded && ShieldBlocks(other, impactPoint))
                        || !projectile.HitEnemies.Add(other.Id))
                    {
                        continue;
                    }

                    Hit(world, projectile, other, projectile.Damage, impactPoint);
                }
            }

            // A forking bolt ends at the impact. The forks carry on in its place, even when there
            // is no travel left for them.
            if (forks > 0)
            {
                // The forks get the travel the bolt had left after reaching this contact.
                SimScalar travelLeft = EffectSystem.ProjectileTravelLeft(world, projectile,
                    AbilityCatalog.Get(AbilityId.Bolt)) - contact.Distance;
                if (travelLeft > SimScalar.Zero)
                {
                    Fork(world, projectile, impactPoint, forks, travelLeft);
                }

                projectile.Position = impactPoint;
                projectile.End(EndReason.Spent);
                break;
            }

            // Bolts that keep piercing lose a fixed share of their damage on each hit.
            if (--projectile.HitsLeft <= 0)
            {
                projectile.End(EndReason.Spent);
            }
            else if (bolt)
            {
                projectile.Damage *= Tuning.BoltPierceFade;
                if (projectile.HomingHeading != Vec2.Zero)
                {
                    // A homing bolt continues from the struck enemy: it locks
                    // a new target and spends the rest of its budget from there.
                    projectile.Position = impactPoint;
                    projectile.HomingHeading = segmentLength == SimScalar.Zero
                        ? projectile.Direction
                        : segmentDirection;
                    // The travel used so far is the full step, minus this segment's budget, plus
                    // the distance to the contact. The lock takes this travel into account.
                    SimScalar usedTravel = EffectSystem.ProjectileStep(world, projectile) - budget
                                           + contact.Distance;
                    EffectSystem.LockBoltTarget(world, projectile, usedTravel);
                    // The rest of this segment's budget, never below zero, carries the bolt on
                    // from the struck enemy.
                    SimScalar remaining = SimMath.Max(
                        SimScalar.Zero, budget - contact.Distance);
                    if (remaining > SimScalar.Zero)
                    {
                        EffectSystem.SteerBolt(world, projectile,
                            remaining / projectile.Speed);
                        EffectSystem.MoveProjectile(world, projectile, remaining);
                        // The continuation resolves its new segment itself, with the reduced
                        // budget. This pass stops here.
                        ApplyProjectileSegment(world, projectile, frostFields,
                            remaining);
                    }
                    // Each pass returns its own rented contact list. The nested pass rents and
                    // returns a separate one.
                    world.Query.Contacts.Return(contacts);
                    return;
                }
            }
        }

        // A live bolt also checks the piece after its last hit, up to where it now stands.
        if (bolt && !projectile.Dead)
        {
            // The rest of the segment past the last hit.
            FiringLine(world, projectile, path, projectile.Position);
            if (ductile)
            {
                ImbueBolt(world, projectile, path, projectile.Position, frostFields);
            }
        }
        world.Query.Contacts.Return(contacts);
    }

    /// <summary>
    /// A bolt's hit knocks the struck enemy back along the bolt's travel,
    /// then the bolt may burst, sparing the struck enemy.
    /// </summary>
    private static void BoltHit(SimWorld world, EffectState bolt, EnemyState struck,
        SimScalar damage, Vec2 impact)
    {
        Knockback.Along(world, struck, bolt.Direction, bolt.Knockback);
        BoltBurst(world, bolt, impact, damage, struck.Id);
    }

    /// <summary>
    /// Explosive's blast where a bolt lands, shared by the enemy hit above
    /// and the bolt's expiry against terrain: a fraction of the bolt's damage
    /// to everyone in the blast but the spared target, pushed from the centre.
    /// </summary>
    internal static void BoltBurst(SimWorld world, EffectState bolt, Vec2 at, SimScalar damage,
        int sparedId)
    {
        SimScalar rank = CastingSystem.Facet(world, bolt.OwnerId, FacetId.Explosive);
        if (rank <= SimScalar.Zero)
        {
            return;
        }

        SimScalar relicRadius = rank * Builds.SheetFor(world, bolt.OwnerId).Value(StatId.Area,
            SimScalar.One, new StatContext(bolt.Element, bolt.Source, bolt.CastSlot));
        SimScalar blast = damage * Tuning.BoltExplosiveFraction;
        world.Emit(new SimEvent(SimEventType.FacetMoment, bolt.OwnerId, at,
            (int)FacetId.Explosive, relicRadius, bolt.Element, ability: AbilityId.Bolt));
        foreach (DamageTargets.Target target in DamageTargets.Within(world, at, relicRadius))
        {
            if (target.Id == sparedId)
            {
                continue;
            }

            if (target.Enemy == null)
            {
                target.DamageObject(world, blast);
                continue;
            }

            EnemyState other = target.Enemy;
            if (other.Shielded && ShieldBlocks(other, at))
            {
                continue;
            }

            Hit(world, bolt, other, blast, at);
            if (other.Alive)
            {
                Knockback.FromPoint(world, other, at, bolt.Knockback);
            }
        }
    }

    /// <summary>
    /// A bolt splits at the hit it lands: the forks fan out around its
    /// heading, carry a fraction of its damage and the rest of its travel,
    /// and skip the enemies it already hit. Forks cannot fork again.
    /// </summary>
    private static void Fork(SimWorld world, EffectState bolt, Vec2 impact, int children,
        SimScalar travelLeft)
    {
        int hits = CastingSystem.BoltHits(world, bolt.OwnerId);
        // The fork's lifetime is counted in ticks, rounded up from travel over per-tick distance.
        // For example, 10 units of travel at 20 units a second, with 60 ticks a second, is 1/3 of
        // a unit per tick, so 30 notches and an end 31 ticks from now.
        int notches = (int)SimMath.Ceiling(travelLeft / (bolt.Speed * Tuning.TickSeconds));
        Vec2 forward = bolt.Direction;
        // The forks fan out evenly around the bolt's heading. For example, 3 forks at a 15-degree
        // spread span -15, 0 and +15 degrees. A single fork goes straight ahead.
        SimScalar span = Tuning.BoltForkSpreadDegrees * SimScalar.FromInt(children - 1)
                         / SimScalar.FromInt(2);
        for (int i = 0; i < children; i++)
        {
            SimScalar offset = (children == 1
                                   ? SimScalar.Zero
                                   : -span + Tuning.BoltForkSpreadDegrees * SimScalar.FromInt(i))
                               * SimMath.Pi / SimScalar.FromInt(180);
            SimScalar cos = SimMath.Cos(offset);
            SimScalar sin = SimMath.Sin(offset);
            // This rotates the heading by the offset angle, using a standard 2D rotation.
            Vec2 heading = new(forward.X * cos - forward.Y * sin, forward.X * sin + forward.Y * cos);
            EffectState fork = new()
            {
                Source = bolt.Source,
                Element = bolt.Element,
                Body = Body.Projectile,
                OwnerId = bolt.OwnerId,
                CastSlot = bolt.CastSlot,
                // The fork keeps the bolt's reaction and imbue.
                Reacted = bolt.Reacted,
                HasReacted = bolt.HasReacted,
                ReactionB = bolt.ReactionB,
                ReactionC = bolt.ReactionC,
                Position = impact,
                PreviousPosition = impact,
                Direction = heading,
                Speed = bolt.Speed,
                Radius = bolt.Radius,
                Length = travelLeft,
                Damage = bolt.Damage * Tuning.BoltForkFraction,
                DamageIncreased = bolt.DamageIncreased,
                Knockback = bolt.Knockback,
                HitsLeft = hits,
                Forked = true,
                FiringLine = bolt.FiringLine,
                HomingHeading = bolt.HomingHeading == Vec2.Zero ? Vec2.Zero : heading,
                FrostImbuerId = bolt.FrostImbuerId,
                ImbuedFreezeSeconds = bolt.ImbuedFreezeSeconds,
                NextHitTick = world.Tick,
                StartTick = world.Tick,
                EndTick = world.Tick + notches + 1,
            };
            // A fork copies the bolt's hit record, so it never hits an enemy the bolt has already
            // struck.
            foreach (int hitId in bolt.HitEnemies)
            {
                fork.HitEnemies.Add(hitId);
            }

            // A homing fork locks its own target from the start.
            if (fork.HomingHeading != Vec2.Zero)
            {
                // The fork locks its target before it is added to the world, with no travel used
                // yet.
                EffectSystem.LockBoltTarget(world, fork, SimScalar.Zero);
            }
            world.AddEffect(fork);
        }
    }

    /// <summary>
    /// The enemies the projectile's segment meets, nearest first. A shield
    /// met no later than the body takes the contact.
    /// </summary>
    private static List<ProjectileContact> ProjectileContacts(SimWorld world, EffectState projectile)
    {
        List<ProjectileContact> contacts = world.Query.Contacts.Rent();
        Vec2 segment = projectile.Position - projectile.PreviousPosition;
        SimScalar length = segment.Length;
        Vec2 heading = length > SimScalar.Zero
            ? segment * (SimScalar.One / length)
            : Vec2.Zero;
        SimScalar minX = SimMath.Min(projectile.PreviousPosition.X, projectile.Position.X);
        SimScalar maxX = SimMath.Max(projectile.PreviousPosition.X, projectile.Position.X);
        SimScalar minY = SimMath.Min(projectile.PreviousPosition.Y, projectile.Position.Y);
        SimScalar maxY = SimMath.Max(projectile.PreviousPosition.Y, projectile.Position.Y);
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Targetable || projectile.HitEnemies.Contains(enemy.Id))
            {
                continue;
            }

            // A shield can stick out past the body, so the filter box widens to the shield's
            // surface plus its offset when that is the larger of the two.
            SimScalar reach = (enemy.Shielded
                                  ? SimMath.Max(enemy.Radius,
                                      Tuning.ShieldSurfaceRadius + SimMath.Abs(enemy.ShieldOffset))
                                  : enemy.Radius)
                              + projectile.Radius;
            if (enemy.Position.X < minX - reach || enemy.Position.X > maxX + reach
                || enemy.Position.Y < minY - reach || enemy.Position.Y > maxY + reach)
            {
                continue;
            }

            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            bool bodyHit = Geometry.RayEntersCapsule(projectile.PreviousPosition, heading, length,
                in body, enemy.Radius + projectile.Radius, out SimScalar bodyDistance);
            // When the shield is met no later than the body, the shield wins the tie and the body
            // contact is dropped.
            if (enemy.Shielded
                && ShieldContact(enemy, projectile.PreviousPosition, heading, length, projectile.Radius,
                    out SimScalar shieldDistance, out Vec2 normal)
                && (!bodyHit || shieldDistance <= bodyDistance))
            {
                contacts.Add(new ProjectileContact(enemy, shieldDistance, true, normal));
                continue;
            }

            if (bodyHit)
            {
                contacts.Add(new ProjectileContact(enemy, bodyDistance));
            }
        }

        if (contacts.Count > 1)
        {
            // The sort is by distance and then by Id, so equal distances resolve the same way
            // whatever order the enemy list is in.
            contacts.Sort(ByDistanceThenId);
        }

        return contacts;
    }

    /// <summary>
    /// One enemy a projectile's segment meets: the distance along the
    /// segment, and for a shield contact, the shield's normal there.
    /// </summary>
    internal readonly struct ProjectileContact(EnemyState enemy, SimScalar distance,
        bool shield = false, Vec2 normal = default)
    {
        public readonly EnemyState Enemy = enemy;
        public readonly SimScalar Distance = distance;
        public readonly bool Shield = shield;
        public readonly Vec2 Normal = normal;
    }

    internal static bool ShieldContact(EnemyState enemy, Vec2 from, Vec2 heading,
        SimScalar length, SimScalar radius, out SimScalar distance, out Vec2 normal)
    {
        distance = SimScalar.Zero;
        normal = Vec2.Zero;
        // A segment at or below this length makes no shield contact at all.
        if (length <= SimScalar.FromRaw(4294L))
        {
            return false;
        }

        Vec2 centre = ShieldMotion.Centre(enemy);
        Vec2 offset = from - centre;
        SimScalar surface = Tuning.ShieldSurfaceRadius + radius;
        SimScalar along = Vec2.Dot(offset, heading);
        // This is a ray against the padded shield circle. The discriminant is non-negative when
        // the line meets the circle, and near is the entry distance along the ray.
        SimScalar discriminant = along * along - (offset.LengthSquared - surface * surface);
        bool found = false;

        if (discriminant >= SimScalar.Zero)
        {
            SimScalar near = -along - SimMath.Sqrt(discriminant);
            // Only an entry within this step counts. A ray that starts inside the circle gives a
            // negative near and is rejected.
            if (near >= SimScalar.Zero && near <= length)
            {
                Vec2 normalAtContact = (offset + heading * near).Normalized();
                // The contact counts only when it lies within the shield's arc and the shot is
                // moving into the surface there.
                if (Vec2.Dot(normalAtContact, enemy.Facing) >= ShieldArcCosine
                    && Vec2.Dot(heading, normalAtContact) < SimScalar.Zero)
                {
                    found = true;
                    distance = near;
                    normal = normalAtContact;
                }
            }
        }

        Vec2 centre2D = enemy.Facing.Normalized();
        Vec2 side = new(-centre2D.Y, centre2D.X);
        for (int sign = -1; sign <= 1; sign += 2)
        {
            // Each corner sits on the shield surface at one edge of the arc. Its normal is the
            // facing rotated by the half arc, to one side or the other.
            Vec2 normalAtContact = centre2D * ShieldArcCosine + side * (SimScalar.FromInt(sign) * ShieldArcSine);
            // Only a corner the shot moves toward can stop it.
            if (Vec2.Dot(heading, normalAtContact) >= SimScalar.Zero)
            {
                continue;
            }

            Vec2 cornerCentre = ShieldMotion.Centre(enemy) + normalAtContact * Tuning.ShieldSurfaceRadius;
            Capsule corner = Capsule.Circle(cornerCentre, radius);
            // A corner takes the contact only when it is strictly nearer than what has been found
            // so far.
            if (Geometry.RayEntersCapsule(from, heading, length, corner, radius, out SimScalar cornerDistance)
                && (!found || cornerDistance < distance))
            {
                found = true;
                distance = cornerDistance;
                normal = normalAtContact;
            }
        }

        return found;
    }

    private static readonly Comparison<ProjectileContact> ByDistanceThenId = static (a, b) =>
    {
        int byDistance = a.Distance.CompareTo(b.Distance);
        return byDistance != 0 ? byDistance : a.Enemy.Id.CompareTo(b.Enemy.Id);
    };

    /// <summary>
    /// A projectile's splash where it ended against terrain: everyone in the
    /// splash radius but the excluded target and those already hit, unless
    /// a shield faces the splash.
    /// </summary>
    internal static void WallSplash(SimWorld world, EffectState projectile, int excluded = 0)
    {
        foreach (DamageTargets.Target target in DamageTargets.Within(world,
                     projectile.Position, projectile.SplashRadius))
        {
            if (target.Id == excluded)
            {
                continue;
            }

            if (target.Enemy == null)
            {
                if (projectile.HitEnemies.Add(target.Id))
                {
                    target.DamageObject(world, projectile.Damage);
                }

                continue;
            }

            EnemyState enemy = target.Enemy;
            // A raised shield facing the splash blocks it.
            if (enemy.Shielded && ShieldBlocks(enemy, projectile.Position))
            {
                continue;
            }

            if (projectile.HitEnemies.Add(enemy.Id))
            {
                Hit(world, projectile, enemy, projectile.Damage, projectile.Position);
            }
        }
    }

    /// <summary>
    /// Arc Lightning's chain: from the struck enemy the lightning jumps to
    /// the nearest enemy not yet hit within range, a fraction weaker each
    /// jump. Wide Arc adds a jump and range, Focused Bolt takes a jump away.
    /// </summary>
    private static void Chain(SimWorld world, EffectState projectile, EnemyState from)
    {
        StatSheet sheet = Builds.SheetFor(world, projectile.OwnerId);
        bool wide = sheet.Has(RuleId.WideArc);
        // Chain jumps start at 2, Wide Arc makes 3, and Focused Bolt takes one off, so the count
        // runs from 1 to 3.
        int remaining = wide ? 3 : 2;
        if (sheet.Has(RuleId.FocusedBolt))
        {
            remaining--;
        }
        SimScalar chainRange = (wide ? Tuning.WideArcRange : Tuning.ArcChainRange)
            * sheet.Value(StatId.Area, SimScalar.One,
                new StatContext(Element.Storm, AbilityId.ArcLightning, projectile.CastSlot));
        // Each jump is weaker by the fraction. For example, 100 damage with a fraction of 0.5
        // gives 50 and then 25.
        SimScalar damage = projectile.Damage * Tuning.ArcChainFraction;
        EnemyState current = from;
        for (int bounce = 0; bounce < remaining; bounce++)
        {
            EnemyState? next = NearestUnhitByBolt(world, projectile, current.Position, chainRange);
            if (next == null)
            {
                break;
            }

            // Each jump is a small burst at the next enemy, fired this tick.
            world.AddEffect(new EffectState
            {
                Source = AbilityId.ArcLightning,
                Element = projectile.Element,
                Body = Body.Burst,
                OwnerId = projectile.OwnerId,
                Position = next.Position,
                Radius = SimScalar.FromRaw(429496736L),
                Damage = damage,
                DamageIncreased = projectile.DamageIncreased,
                CastSlot = projectile.CastSlot,
                FireTick = world.Tick,
                EndTick = world.Tick,
            });
            world.Emit(new SimEvent(SimEventType.ArcStruck, current.Id, next.Position,
                next.Id, damage, projectile.Element));

            // Jumped enemies are added to the projectile's record, so the chain never returns to
            // one of them.
            projectile.HitEnemies.Add(next.Id);
            current = next;
            damage *= Tuning.ArcChainFraction;
        }
    }

    /// <summary>The chain's next target: the nearest enemy by gap that the projectile has not hit.</summary>
    private static EnemyState? NearestUnhitByBolt(SimWorld world, EffectState projectile,
        Vec2 from, SimScalar radius)
        => NearestOneByGap(world, from, SimScalar.Zero, radius,
            new GapFilter { NotHitBy = projectile });

    private static bool ShieldBlocks(EnemyState enemy, Vec2 from)
    {
        Vec2 offset = (from - ShieldMotion.Centre(enemy)).Normalized();
        // A point at the shield's centre normalises to zero length and is never blocked.
        return offset.LengthSquared > SimScalar.Zero && Vec2.Dot(offset, enemy.Facing) >= ShieldArcCosine;
    }

    internal static void Hit(SimWorld world, EffectState effect, EnemyState enemy,
        SimScalar damage)
        => Hit(world, effect, enemy, damage, effect.Reacted, effect.ReactionB,
            effect.ReactionC, enemy.Position);

    internal static void Hit(SimWorld world, EffectState effect, EnemyState enemy,
        SimScalar damage, Vec2 at)
        => Hit(world, effect, enemy, damage, effect.Reacted, effect.ReactionB,
            effect.ReactionC, at);

    internal static void Hit(SimWorld world, EffectState effect, EnemyState enemy,
        SimScalar damage, ReactedState reacted, SimScalar b)
        => Hit(world, effect, enemy, damage, reacted, b, SimScalar.Zero, enemy.Position);

    internal static void Hit(SimWorld world, EffectState effect, EnemyState enemy,
        SimScalar damage, ReactedState reacted, SimScalar b, SimScalar c)
        => Hit(world, effect, enemy, damage, reacted, b, c, enemy.Position);

    /// <summary>
    /// The direct element always damages; a reaction adds its part on top,
    /// and the enemy's statuses scale both parts before the damage is dealt.
    /// </summary>
    internal static void Hit(SimWorld world, EffectState effect, EnemyState enemy,
        SimScalar damage, ReactedState reacted, SimScalar b, SimScalar c, Vec2 at)
    {
        if (!enemy.Alive)
        {
            return;
        }

        // The lens relics scale the first slot's hits by the caster's distance.
        if (effect.CastSlot == 0)
        {
            damage *= LensFactor(world, effect, at);
        }

        // Sharp Edge: a Frost Nova burst cuts deeper into a chilled enemy.
        SimScalar sharpEdge = effect.Source == AbilityId.FrostNova && effect.Body == Body.Burst
                              && enemy.IsChilled(world.Tick)
            ? CastingSystem.Facet(world, effect.OwnerId, FacetId.SharpEdge)
            : SimScalar.Zero;

        SimScalar reaction = SimScalar.Zero;
        if (reacted != ReactedState.None)
        {
            SimScalar before = damage;
            // A Conflux combines both partners' values. Any other reaction uses only the first.
            damage = reacted == ReactedState.Conflux
                ? EffectReactions.Reacted(before, b, c)
                : EffectReactions.Reacted(before, b);
            reaction = damage - before;
        }

        // Statuses are applied with the reacted amount, before the status bonuses scale it.
        StatusSystem.ApplyElemental(world, enemy, effect, damage);
        if (reacted != ReactedState.None)
        {
            StatusSystem.ApplyReaction(world, enemy, reacted, damage,
                effect.OwnerId, effect.Element);
        }

        // Ability casts carry the relics' marks.
        if (UltimateRules.IsAbilityCast(effect.CastSlot, effect.Source))
        {
            RelicRules.Mark(world, enemy, effect);
        }

        // The direct amount and the reaction part are scaled the same way, so the share that is
        // reaction stays correct for the group split in Deal.
        damage = AgainstStatus(world, effect, enemy, damage);
        reaction = AgainstStatus(world, effect, enemy, reaction);
        if (sharpEdge > SimScalar.Zero)
        {
            damage *= SimScalar.One + sharpEdge;
            reaction *= SimScalar.One + sharpEdge;
            world.Emit(new SimEvent(SimEventType.FacetMoment, enemy.Id, enemy.Position,
                (int)FacetId.SharpEdge, element: effect.Element, ability: effect.Source,
                owner: effect.OwnerId));
        }

        DamageGroup group = reacted == ReactedState.None ? DamageGroup.Direct : DamageGroup.Reaction;
        Deal(world, enemy, damage, effect.Element, reacted, effect.OwnerId, effect.Id, group,
            effect.Source, reaction, effect.CastSlot);
        Brand(world, effect, enemy);
        // Paralysis and knockback apply only to enemies that survive the hit.
        if (!enemy.Alive)
        {
            return;
        }

        Paralyse(world, effect, enemy);
        // Bolts are left out here because they knock back along their travel instead of away from
        // a point.
        if (!EffectSystem.UsesBoltFacets(effect))
        {
            Knockback.FromPoint(world, enemy, effect.Position, effect.Knockback);
        }
    }

    /// <summary>
    /// What the target's live statuses add to the hit: their increased
    /// bonuses join the hit's own increased section, then their more
    /// multipliers apply. A hit with no increased section takes no increased
    /// bonus.
    /// </summary>
    private static SimScalar AgainstStatus(SimWorld world, EffectState effect, EnemyState enemy,
        SimScalar damage)
    {
        StatSheet sheet = Builds.SheetFor(world, effect.OwnerId);
        int now = world.Tick;
        SimScalar increased = SimScalar.Zero;
        if (enemy.IsBurning(now))
        {
            increased += sheet.Increased(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Burn));
        }
        if (enemy.IsChilled(now))
        {
            increased += sheet.Increased(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Chill));
        }
        if (enemy.IsShocked(now))
        {
            increased += sheet.Increased(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Shocked));
        }
        if (enemy.IsBlind(now))
        {
            increased += sheet.Increased(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Blind));
        }
        if (enemy.IsVolatile(now))
        {
            increased += sheet.Increased(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Volatile));
        }
        if (enemy.IsBrittle(now))
        {
            increased += sheet.Increased(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Brittle));
        }

        SimScalar hitIncreased = SimScalar.One + effect.DamageIncreased;
        if (increased != SimScalar.Zero && hitIncreased > SimScalar.Zero)
        {
            // The hit already carries its own increased section (1 + DamageIncreased), so the
            // status bonus joins that section instead of stacking on top of it. For example, with
            // 0.5 increased on the hit and 0.25 from statuses, the damage is multiplied by 1.75 /
            // 1.5. When the hit's section is zero or less, no increased bonus is taken, which also
            // avoids a division by zero.
            damage = damage * (hitIncreased + increased) / hitIncreased;
        }

        // The more multipliers apply after the increased section and multiply with each other, one
        // per live status.
        if (enemy.IsBurning(now))
        {
            damage *= sheet.More(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Burn));
        }
        if (enemy.IsChilled(now))
        {
            damage *= sheet.More(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Chill));
        }
        if (enemy.IsShocked(now))
        {
            damage *= sheet.More(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Shocked));
        }
        if (enemy.IsBlind(now))
        {
            damage *= sheet.More(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Blind));
        }
        if (enemy.IsVolatile(now))
        {
            damage *= sheet.More(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Volatile));
        }
        if (enemy.IsBrittle(now))
        {
            damage *= sheet.More(StatId.HitDamageVsStatus, StatContext.ForStatus(StatusKind.Brittle));
        }

        return damage;
    }

    /// <summary>
    /// The lens relics' multiplier for the hit, by the distance from the
    /// caster to the hit point. Identity without a run player or a player.
    /// </summary>
    private static SimScalar LensFactor(SimWorld world, EffectState effect, Vec2 at)
    {
        RunPlayer? state = world.Run?.For(effect.OwnerId);
        if (state == null)
        {
            return SimScalar.One;
        }

        PlayerState? player = world.FindPlayer(effect.OwnerId);
        if (player == null)
        {
            return SimScalar.One;
        }

        SimScalar distance = (player.Position - at).Length;
        SimScalar multiplier = SimScalar.One;
        if (state.Sheet.Has(RuleId.FarLens))
        {
            multiplier *= ItemMath.LensMultiplier(RelicId.FarLens, state.TierOf(RelicId.FarLens),
                distance);
        }

        if (state.Sheet.Has(RuleId.NearLens))
        {
            multiplier *= ItemMath.LensMultiplier(RelicId.NearLens, state.TierOf(RelicId.NearLens),
                distance);
        }

        return multiplier;
    }

    /// <summary>Damage from outside the hit path, such as a status or a spread.</summary>
    internal static void DealDamage(SimWorld world, EnemyState enemy, SimScalar amount,
        Element element, ReactedState reaction, int ownerId, int sourceEffectId,
        DamageGroup group, AbilityId source = AbilityId.None, SimScalar reactionPart = default,
        int castSlot = -1)
        => Deal(world, enemy, amount, element, reaction, ownerId, sourceEffectId, group,
            source, reactionPart, castSlot);

    private static void Deal(SimWorld world, EnemyState enemy, SimScalar amount, Element element,
        ReactedState reaction, int ownerId, int sourceEffectId, DamageGroup group,
        AbilityId source, SimScalar reactionPart, int castSlot)
    {
        // Zero or negative amounts and dead enemies are ignored entirely, with no event sent.
        if (amount <= SimScalar.Zero || !enemy.Alive)
        {
            return;
        }

        // An invulnerable or nullifying boss takes nothing; the hit still reports.
        if (BossRules.Invulnerable(world, enemy) || BossRules.Nullified(world, enemy, ownerId))
        {
            world.Emit(new SimEvent(SimEventType.EnemyHit, enemy.Id, enemy.Position, sourceEffectId,
                SimScalar.Zero, element, reaction, source, group: group, owner: ownerId));
            return;
        }

        // The spread is measured from the amount before any group, status or crit multiplier, so
        // conduction does not compound the owner's bonuses.
        SimScalar amountBeforeGroup = amount;
        // The shock is read before the hit lands, so a hit that kills or changes the shock still
        // conducts by the shock that was live when it struck.
        bool wasShocked = enemy.IsShocked(world.Tick);

        // An owner Id of 0 deals damage without becoming the enemy's last hitter.
        if (ownerId != 0)
        {
            enemy.LastHitBy = ownerId;
        }

        StatSheet sheet = Builds.SheetFor(world, ownerId);
        SimScalar reactionConducted = SimScalar.Zero;
        if (group == DamageGroup.Reaction)
        {
            // The reaction part takes the reaction multiplier, the rest the
            // direct one.
            SimScalar directGroup = GroupMultiplier(sheet, DamageGroup.Direct, reaction);
            SimScalar reactionGroup = GroupMultiplier(sheet, DamageGroup.Reaction, reaction);
            reactionConducted = reactionPart * reactionGroup;
            // The reaction part and the rest of the hit are scaled separately. For example, an
            // amount of 150 with a reaction part of 50, a direct multiplier of 1.2 and a reaction
            // multiplier of 1.5 gives 100 × 1.2 + 75 = 195. When the two multipliers are equal,
            // one multiply covers both parts.
            amount = directGroup == reactionGroup
                ? amount * directGroup
                : (amount - reactionPart) * directGroup + reactionConducted;
        }
        else
        {
            amount *= GroupMultiplier(sheet, group, reaction);
        }

        if (enemy.IsBrittle(world.Tick))
        {
            amount *= SimScalar.One + enemy.BrittleEffect;
            reactionConducted *= SimScalar.One + enemy.BrittleEffect;
        }

        if (BossRules.Staggered(world, enemy))
        {
            amount *= SimScalar.One + Tuning.StaggerDamageBonus;
            reactionConducted *= SimScalar.One + Tuning.StaggerDamageBonus;
        }

        if (enemy.IsMarked(world.Tick))
        {
            amount *= SimScalar.One + enemy.MarkEffect;
            reactionConducted *= SimScalar.One + enemy.MarkEffect;
        }

        if (enemy.IsBranded(world.Tick))
        {
            amount *= SimScalar.One + enemy.BrandEffect;
            reactionConducted *= SimScalar.One + enemy.BrandEffect;
        }

        // A live rally scales the owner's damage.
        if (ownerId != 0)
        {
            PlayerState? owner = world.FindPlayer(ownerId);
            if (owner != null && owner.RallyEndTick > world.Tick)
            {
                amount *= owner.RallyDamage;
                reactionConducted *= owner.RallyDamage;
            }
        }

        // The Overcharge Rod gives ability hits a chance to crit.
        bool critical = false;
        // The crit roll draws from the world's shared random stream. Adding, removing or
        // reordering an ability hit shifts every later draw in the tick.
        if (UltimateRules.IsAbilityCast(castSlot, source) && group != DamageGroup.Status
            && sheet.Has(RuleId.OverchargeCrit))
        {
            TierDef? roll = RelicRules.Tier(world.Run.For(ownerId), RelicId.OverchargeRod);
            // The roll's chance is the tier's A value, compared against a fresh float.
            if (roll != null && world.Random.NextFloat() < roll.A)
            {
                critical = true;
                amount *= Tuning.CritMultiplier;
                reactionConducted *= Tuning.CritMultiplier;
            }
        }

        SimScalar healthBeforeHit = enemy.Health;
        bool wardHit = enemy.Ward > SimScalar.Zero;
        if (!wardHit)
        {
            // Guarding applies only to unwarded enemies. Any change made by the guard halves the
            // conducted reaction, whatever the size of the change.
            SimScalar guarded = EnemySupportSystem.GuardDamage(world, enemy, amount, group);
            if (guarded != amount)
            {
                reactionConducted /= SimScalar.FromInt(2);
                amount = guarded;
            }
        }

        if (wardHit)
        {
            // A warded enemy's hit goes only into the ward. Any part beyond the ward is dropped,
            // and Health is untouched. The conducted reaction shrinks by the same share. For
            // example, a hit of 100 with 30 reaction against a ward of 40 reports 40, with 12
            // reaction.
            SimScalar ward = SimMath.Min(amount, enemy.Ward);
            if (ward < amount)
            {
                reactionConducted = amount > SimScalar.Zero
                    ? reactionConducted * ward / amount
                    : SimScalar.Zero;
            }
            amount = ward;
            enemy.Ward -= amount;
        }
        else
        {
            // A Target Dummy never drops below one; bosses stop at their floor.
            SimScalar floor = enemy.Kind == EnemyKind.Dummy
                ? SimScalar.One
                : BossRules.DamageFloor(world, enemy, group);
            // Health never drops below the floor. A Target Dummy keeps at least one health, and a
            // boss keeps whatever its rules set.
            enemy.Health = SimMath.Max(floor, enemy.Health - amount);
        }

        world.Emit(new SimEvent(SimEventType.EnemyHit, enemy.Id, enemy.Position,
            sourceEffectId, amount, element, reaction, source, group: group,
            owner: ownerId, reactionAmount: reactionConducted, crit: critical));
        if (enemy.Kind == EnemyKind.Dummy)
        {
            PracticeSystem.Record(world, enemy, amount);
        }

        if (enemy.Kind == EnemyKind.Warden)
        {
            // The Warden and the bosses are told the health actually lost, after the floor has
            // applied, not the amount that was dealt.
            WardenSystem.Fill(world, enemy, healthBeforeHit - enemy.Health, group);
        }
        else if (enemy.Kind == EnemyKind.Tome)
        {
            HoundTomes.TomeDamaged(world, enemy);
        }
        else if (BossRules.Is(enemy.Kind))
        {
            BossSystem.DamageTaken(world, enemy, healthBeforeHit - enemy.Health, group, ownerId);
        }

        if (world.Run != null && !world.Run.Over && world.Run.For(ownerId) != null)
        {
            world.Run.Stats.DamageDealt += amount;
        }

        // A ward that is broken or overdrawn is snapped back to exactly zero before the break is
        // announced.
        if (wardHit && enemy.Ward <= SimScalar.Zero)
        {
            enemy.Ward = SimScalar.Zero;
            world.Emit(new SimEvent(SimEventType.WardBroken, enemy.Id, enemy.Position));
        }

        // Volatile Cull: a volatile, non-boss enemy low enough dies outright
        // when its volatile owner has the rule.
        if (enemy.Alive && enemy.IsVolatile(world.Tick)
            && !enemy.IsBoss && enemy.Kind != EnemyKind.Dummy
            && enemy.Health <= Tuning.VolatileCullFraction * enemy.MaxHealth
            && Builds.SheetFor(world, enemy.VolatileOwnerId).Has(RuleId.VolatileCull))
        {
            enemy.Health = SimScalar.Zero;
        }

        // A wall extends when the death comes from either this hit or the cull.
        if (!enemy.Alive)
        {
            ExtendFlameWalls(world, enemy);
        }

        // Status damage never spreads. The spread's own hits are Status damage, so a spread cannot
        // start another spread.
        if (wasShocked && group != DamageGroup.Status)
        {
            Spread(world, enemy, amountBeforeGroup);
        }
    }

    /// <summary>
    /// Undying Flame's extension: every living Fire Wall that damaged the
    /// enemy this tick lasts longer by the facet's time when it dies, and a
    /// ramping wall's ramp cap moves with it.
    /// </summary>
    private static void ExtendFlameWalls(SimWorld world, EnemyState enemy)
    {
        foreach (EffectState wall in world.Effects)
        {
            if (wall.Dead || wall.Source != AbilityId.FlameWall || wall.Body != Body.Zone
                || !wall.HitEnemies.Contains(enemy.Id))
            {
                continue;
            }

            SimScalar per = CastingSystem.Facet(world, wall.OwnerId, FacetId.UndyingFlame);
            if (per <= SimScalar.Zero)
            {
                continue;
            }

            int tick = Tuning.Ticks(per);
            wall.EndTick += tick;
            if (wall.Ramps)
            {
                wall.RampCapTicks += tick;
            }

            world.Emit(new SimEvent(SimEventType.FacetMoment, wall.OwnerId, enemy.Position,
                (int)FacetId.UndyingFlame, per, Element.Fire, ability: AbilityId.FlameWall));
        }
    }

    /// <summary>
    /// Shock Conduction: hitting a shocked enemy conducts a share of the
    /// hit, before multipliers, to randomly chosen enemies in its shock range.
    /// </summary>
    private static void Spread(SimWorld world, EnemyState enemy, SimScalar amountBeforeGroup)
    {
        SimScalar magnitude = amountBeforeGroup * enemy.ShockEffect;
        if (magnitude <= SimScalar.Zero)
        {
            return;
        }

        List<EnemyState> targets = RandomShockTargets(world, enemy,
            StatusSystem.ShockTargets(enemy.ShockConduction));
        if (targets.Count == 0)
        {
            world.Query.Enemies.Return(targets);
            return;
        }

        SimScalar shock = magnitude;
        for (int i = 0; i < targets.Count; i++)
        {
            EnemyState other = targets[i];
            world.Emit(new SimEvent(SimEventType.ShockSpread, other.Id, other.Position,
                enemy.Id, shock));
            DealDamage(world, other, shock, Element.Storm, ReactedState.None,
                enemy.ShockOwnerId, 0, DamageGroup.Status);
        }

        world.Query.Enemies.Return(targets);
    }

    /// <summary>The sheet's multiplier for a damage group.</summary>
    internal static SimScalar GroupMultiplier(StatSheet sheet, DamageGroup group,
        ReactedState reaction) => group switch
    {
        DamageGroup.Reaction => sheet.Value(StatId.ReactionDamage, SimScalar.One, StatContext.ForReaction(reaction)),
        DamageGroup.Status => sheet.Value(StatId.StatusDamage, SimScalar.One),
        _ => sheet.Value(StatId.DirectDamage, SimScalar.One),
    };

    /// <summary>The targetable enemies overlapping a capsule, in a list rented from the query workspace.</summary>
    internal static List<EnemyState> Overlapping(SimWorld world, in Capsule shape)
    {
        // Rented from the query workspace, so no list is allocated per call.
        List<EnemyState> overlapped = world.Query.Enemies.Rent();
        List<EnemyState> enemies = world.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            EnemyState enemy = enemies[i];
            if (enemy.Targetable && !CannotOverlap(enemy, in shape))
            {
                Capsule circle = Capsule.Circle(enemy.Position, enemy.Radius);
                if (Geometry.Overlaps(in circle, in shape, out _))
                {
                    overlapped.Add(enemy);
                }
            }
        }

        return overlapped;
    }

    private static bool CannotOverlap(EnemyState enemy, in Capsule shape)
    {
        // The box is padded by BoundPad, so the exact overlap test decides ties.
        SimScalar reach = shape.Radius + enemy.Radius + BoundPad;
        Vec2 point = enemy.Position;
        return point.X < SimMath.Min(shape.A.X, shape.B.X) - reach
               || point.X > SimMath.Max(shape.A.X, shape.B.X) + reach
               || point.Y < SimMath.Min(shape.A.Y, shape.B.Y) - reach
               || point.Y > SimMath.Max(shape.A.Y, shape.B.Y) + reach;
    }

    /// <summary>The targetable enemies within a radius of a point.</summary>
    internal static List<EnemyState> Within(SimWorld world, Vec2 centre, SimScalar radius)
    {
        List<EnemyState> within = world.Query.Enemies.Rent();
        List<EnemyState> enemies = world.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            EnemyState enemy = enemies[i];
            if (enemy.Targetable && TouchesRadius(enemy, centre, radius))
            {
                within.Add(enemy);
            }
        }
        return within;
    }

    /// <summary>A circle's reach over an enemy: the straight-line distance between the two surfaces (negative while overlapping).</summary>
    internal static SimScalar Gap(Vec2 from, SimScalar fromRadius, EnemyState enemy)
        => Vec2.Distance(from, enemy.Position) - fromRadius - enemy.Radius;

    /// <summary>
    /// The targetable enemy nearest a circle within a reach, by gap, among
    /// those the filter accepts. Equal gaps go to the lower Id.
    /// </summary>
    internal static EnemyState? NearestOneByGap(SimWorld world, Vec2 from, SimScalar fromRadius,
        SimScalar reach, in GapFilter filter = default)
    {
        SimScalar limit = fromRadius + reach;
        EnemyState? pick = null;
        SimScalar pickGap = SimScalar.Zero;
        List<EnemyState> enemies = world.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            EnemyState enemy = enemies[i];
            if (!enemy.Targetable || !filter.Accepts(enemy))
            {
                continue;
            }

            if (!TryGapInRadius(enemy, from, fromRadius, limit, out SimScalar gap))
            {
                continue;
            }

            // Equal gaps go to the lower Id, so the pick does not depend on list order.
            if (pick == null || gap < pickGap || (gap == pickGap && enemy.Id < pick.Id))
            {
                pick = enemy;
                pickGap = gap;
            }
        }

        return pick;
    }

    /// <summary>The enemy's gap from a circle, when it lies within the limit.</summary>
    private static bool TryGapInRadius(EnemyState enemy, Vec2 from, SimScalar fromRadius,
        SimScalar limit, out SimScalar gap)
    {
        gap = default;
        Vec2 offset = enemy.Position - from;
        if (!InPaddedRadius(offset, limit + enemy.Radius, out SimScalar squared))
        {
            return false;
        }

        // Offsets along one axis skip the square root and give the exact distance.
        SimScalar distance = offset.X == SimScalar.Zero ? SimMath.Abs(offset.Y)
            : offset.Y == SimScalar.Zero ? SimMath.Abs(offset.X)
            : SimMath.Sqrt(squared);
        gap = distance - fromRadius - enemy.Radius;
        return true;
    }

    /// <summary>A padded box check, then one <c>LengthSquared</c> against the reach.</summary>
    private static bool InPaddedRadius(Vec2 offset, SimScalar reach, out SimScalar squared)
    {
        // The absolute value keeps the box valid for a negative reach. The pad lets the exact
        // squared test decide borderline cases.
        SimScalar limit = SimMath.Abs(reach) + BoundPad;
        squared = default;
        if (offset.X < -limit || offset.X > limit || offset.Y < -limit || offset.Y > limit)
        {
            return false;
        }

        squared = offset.LengthSquared;
        return squared <= reach * reach;
    }

    /// <summary>
    /// The shock spread's targets: up to <paramref name="limit"/> enemies in
    /// the source's shock range, sampled uniformly by reservoir sampling
    /// without building the full candidate list.
    /// </summary>
    private static List<EnemyState> RandomShockTargets(SimWorld world, EnemyState source, int limit)
    {
        List<EnemyState> picked = world.Query.Enemies.Rent();
        // The spread draws from its own local state, mixed from the world's random state, the
        // shocked enemy's Id, the tick and the count of events so far. Two spreads in one tick
        // therefore sample differently, and the order of events decides which one gets which draw.
        uint state = ((world.Random.State ^ (uint)source.Id) * 16777619u
                      ^ (uint)world.Tick) * 16777619u ^ (uint)world.Events.Count;
        // An all-zero state is replaced by a fixed non-zero constant before any draw is taken from
        // it.
        if (state == 0u)
        {
            state = 0x9E3779B9u;
        }

        uint seen = 0u;
        Vec2 from = source.Position;
        SimScalar reach = source.ShockRange;
        List<EnemyState> enemies = world.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            EnemyState enemy = enemies[i];
            // The shocked enemy itself never receives its own spread.
            if (enemy == source || !enemy.Targetable
                || !InPaddedRadius(enemy.Position - from, reach + enemy.Radius, out _))
            {
                continue;
            }

            seen++;
            // The first limit candidates fill the reservoir directly. With a limit of 0 nothing is
            // ever picked.
            if (picked.Count < limit)
            {
                picked.Add(enemy);
                continue;
            }

            // This is reservoir sampling. The seen-th candidate replaces a random pick with chance
            // limit/seen. For example, with a limit of 2, the third candidate draws a slot below 3
            // and is kept on 0 or 1, a 2-in-3 chance, so every candidate ends equally likely to be
            // picked.
            uint slot = SimRandom.NextBelow(ref state, seen);
            if (slot < (uint)limit)
            {
                picked[(int)slot] = enemy;
            }
        }

        return picked;
    }

    private static bool TouchesRadius(EnemyState enemy, Vec2 centre, SimScalar radius)
    {
        SimScalar combined = radius + enemy.Radius;
        // An enemy that just touches the edge counts as within.
        return (enemy.Position - centre).LengthSquared <= combined * combined;
    }
}
