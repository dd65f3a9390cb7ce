/*
 * Resolves element reactions between live effects and records lasting reaction labels for overlaps
 * among area effects, orbs, hazards, ground and frost. Resolve first pairs effects with each
 * other, then lets projectiles that stayed unreacted meet one non-effect partner, then runs the
 * two labelling passes. Labels are kept as sorted id lists (LabelledPartners on effects and
 * orbits), searched with BinarySearch and extended by inserting at the complement of a miss, so a
 * holder labels a given partner once. A conflux label is emitted when a pair's missing third
 * element is also present and touches both, searched in a fixed order.
 */
using System;

namespace Conflux.Sim;

internal static class ContactSystem
{
    /// <summary>
    /// Return codes of the partner form of LabelConflux: no trio found, a conflux event was
    /// emitted, or a trio area already held the partner, so the caller emits nothing.
    /// </summary>
    private const int NoTrio = 0;
    private const int TrioLabelled = 1;
    private const int TrioCovered = 2;

    internal static void Resolve(SimWorld world)
    {
        // The count is captured once, so effects appended while reactions resolve are not visited
        // in this pass.
        var count = world.Effects.Count;
        ReactedState[]? before = null;
        // The Reacted snapshot is taken only when some non-effect partner may exist; otherwise
        // before stays null and MeetPartners returns at once.
        if (world.Hazards.Count > 0 || world.Run?.Frost is not null ||
            world.Boss?.Lich?.Frost.Count > 0 || Partners.GroundCount(world) > 0 ||
            world.Orbits.Count > 0 || world.RecentBursts.Count > 0)
        {
            // The shared Query buffer is reused and grows to at least double its old length. For
            // example, length 8 with 10 effects becomes 16; with 20 effects it becomes 20.
            if (world.Query.Reacted.Length < count)
                world.Query.Reacted = new ReactedState[Math.Max(count, world.Query.Reacted.Length * 2)];
            before = world.Query.Reacted;
            for (var i = 0; i < count; i++) before[i] = world.Effects[i].Reacted;
        }
        for (var i = 0; i < count; i++)
        {
            var a = world.Effects[i];
            // An effect takes part if it is still unreacted, or if it is a reacted projectile that
            // can complete a conflux.
            if (a.Dead || (!CanContact(a) && !CompletesConflux(a))) continue;
            var contact = CanContact(a);
            for (var j = i + 1; j < count; j++)
            {
                // Resolving a reaction can mark a as reacted or dead; once that happens an effect
                // that entered as a direct contact stops pairing with later effects.
                if (contact && !CanContact(a)) break;
                var b = world.Effects[j];
                // BodiesCanReact needs at least one projectile. The other body must be a
                // projectile, react as an area, or be a burst that is due on this tick.
                if (b.Dead || a.Element == b.Element || !BodiesCanReact(a, b, world.Tick)) continue;
                var completes = ConfluxPair(a, b, out var reacted, out var met);
                // A pair goes on if it completes a conflux, or if both sides are still unreacted
                // and can form a plain reaction.
                if (!completes && !CanPair(a, b)) continue;
                if (!a.Shape.Overlaps(b.Shape, out var contactPoint)) continue;
                // When either side is a burst, the geometric overlap point is replaced by the
                // point that BurstReactions computes against the burst's shape.
                if (a.Body == Body.Burst)
                    contactPoint = BurstReactions.ContactPoint(b, a.Shape);
                else if (b.Body == Body.Burst)
                    contactPoint = BurstReactions.ContactPoint(a, b.Shape);
                if (completes)
                {
                    EffectReactions.ResolveConflux(world, reacted!, met!, contactPoint);
                    continue;
                }
                // A burst is always passed second to Resolve, so the non-burst effect is the first
                // argument.
                if (a.Body == Body.Burst)
                    EffectReactions.Resolve(world, b, a, contactPoint);
                else
                    EffectReactions.Resolve(world, a, b, contactPoint);
            }
        }
        MeetPartners(world, before, count);
        LabelAreaOverlaps(world);
        LabelOrbs(world);
    }

    private static void MeetPartners(SimWorld world, ReactedState[]? before, int count)
    {
        // before is null when no partner kinds exist, so there is nothing to meet.
        if (before is null) return;
        for (var i = 0; i < count; i++)
        {
            var effect = world.Effects[i];
            if (effect.Dead || effect.Element == Element.None || effect.Body != Body.Projectile) continue;
            // A projectile whose Reacted value changed during the pairwise pass already reacted
            // there and is skipped.
            if (effect.Reacted != before[i]) continue;
            var direct = CanContact(effect);
            if (!direct && !CompletesConflux(effect)) continue;
            if (BurstReactions.MeetProjectile(world, effect)) continue;
            // An unreacted projectile meets with no element filter and resolves a plain reaction.
            // A reacted one must meet its missing element and resolves a conflux.
            MeetFirst(world, effect, PartnerSide.Player, effect.Shape,
                direct ? null : ReactionRules.Missing(effect.Reacted));
        }
    }

    // One partner meeting resolves at most one reaction.
    internal static bool MeetFirst(SimWorld world, IReactor a, PartnerSide side,
        in Capsule shape, Element? missing)
    {
        // Partners are tried in order: orbs (player side, and only for non-fire effects), enemy
        // attacks (enemy side), hazards, ground, then frost. The first partner that touches wins.
        if (side == PartnerSide.Player && a.Element != Element.Fire)
            for (var i = 0; i < world.Orbits.Count; i++)
            {
                var orbit = world.Orbits[i];
                if (!OrbitSystem.Live(world, orbit, out var player)) continue;
                for (var j = 0; j < orbit.OrbCount; j++)
                    if (!OrbitSystem.Thrown(orbit, j) &&
                        Meets(world, a, Partners.OrbOf(world, orbit, j, player), shape, missing))
                        return true;
            }
        if (side == PartnerSide.Enemy)
            for (var i = 0; i < world.EnemyAttackDecls.Count; i++)
            {
                var attack = world.EnemyAttackDecls[i];
                // An enemy attack is skipped if it has no element, shares the effect's element, or
                // has the effect as its own source.
                if (attack.Element != Element.None && attack.Element != a.Element &&
                    attack.SourceKey != a.Id &&
                    Meets(world, a, Partner.Of(attack), shape, missing)) return true;
            }
        for (var i = 0; i < world.Hazards.Count; i++)
        {
            var hazard = world.Hazards[i];
            var element = Partners.ElementOf(hazard);
            if (!Partners.Live(hazard, world.Tick) || element == Element.None || element == a.Element) continue;
            if (Meets(world, a, Partner.Of(hazard), shape, missing)) return true;
        }
        for (var i = 0; i < Partners.GroundCount(world); i++)
        {
            if (Partners.GroundAt(world, i, out var ground) && ground.Id != a.Id &&
                ground.Element != a.Element && Meets(world, a, ground, shape, missing)) return true;
        }
        // Frost is the last fallback and is never used by a frost effect.
        return a.Element != Element.Frost && Meets(world, a, Partner.Frost, shape, missing);
    }

    // Returns true when the meeting actually reacted (handler fired).
    private static bool Meets(SimWorld world, IReactor a, in Partner partner,
        in Capsule shape, Element? missing)
    {
        // With a missing element set, only a partner of exactly that element counts.
        if (missing is not null && partner.Element != missing.Value) return false;
        if (!Partners.Touches(world, partner, shape, out var at)) return false;
        // Both resolve paths return true, so one touch is enough to stop the MeetFirst search.
        if (missing is null)
            EffectReactions.Resolve(world, a, partner, at);
        else
            EffectReactions.ResolveConflux(world, a, partner, at);
        return true;
    }

    private static bool CanContact(EffectState effect) =>
        !effect.Dead && !effect.HasReacted;

    private static bool CompletesConflux(EffectState effect) =>
        !effect.Dead && effect.HasReacted && ReactionRules.Missing(effect.Reacted) is not null &&
        effect.Body == Body.Projectile;

    /// <summary>
    /// Either side can be the reacted projectile. a is checked first, so when both qualify, a
    /// becomes the reacted one.
    /// </summary>
    private static bool ConfluxPair(EffectState a, EffectState b,
        out EffectState? reacted, out EffectState? met)
    {
        reacted = met = null;
        if (CompletesConflux(a) && IsMissingFor(a, b)) { reacted = a; met = b; return true; }
        if (CompletesConflux(b) && IsMissingFor(b, a)) { reacted = b; met = a; return true; }
        return false;
    }

    /// <summary>
    /// The partner must be alive, unreacted and of the exact element that is missing from the
    /// reacted effect's reaction.
    /// </summary>
    private static bool IsMissingFor(EffectState reacted, EffectState other) =>
        !other.Dead && !other.HasReacted && other.Element == ReactionRules.Missing(reacted.Reacted);

    private static bool CanPair(EffectState a, EffectState b) =>
        CanContact(a) && CanContact(b);

    private static bool BodiesCanReact(EffectState a, EffectState b, int tick) =>
        a.Body == Body.Projectile
            ? ProjectilePartner(b, tick)
            : b.Body == Body.Projectile && ProjectilePartner(a, tick);

    private static bool ProjectilePartner(EffectState other, int tick) =>
        other.Body == Body.Projectile || other.ReactsAsArea || BurstReactions.IsDue(other, tick);

    // Every area effect permanently labels its reaction set while actually
    // overlapping a partner. This uses geometry, not ticks.
    private static void LabelAreaOverlaps(SimWorld world)
    {
        var count = world.Effects.Count;
        for (var i = 0; i < count; i++)
        {
            var a = world.Effects[i];
            // Only the lower-index effect of a pair stores the other's id, which is the rule
            // Labelled relies on.
            if (a.Dead || !a.ReactsAsArea) continue;
            for (var j = i + 1; j < count; j++)
            {
                var b = world.Effects[j];
                if (b.Dead || !b.ReactsAsArea || a.Element == b.Element) continue;
                var insert = a.LabelledPartners.BinarySearch(b.Id);
                if (insert >= 0) continue;
                if (!a.Shape.Overlaps(b.Shape, out var contact)) continue;
                // The id is inserted before the event is emitted, so a pair that keeps overlapping
                // on later calls is labelled only once.
                a.LabelledPartners.Insert(~insert, b.Id);
                world.Emit(new SimEvent(SimEventType.ReactionLabelled, a.Id,
                    contact, b.Id, element: a.Element,
                    reaction: ReactionRules.For(a.Element, b.Element), otherElement: b.Element));
                // After a new area pair label, LabelConflux checks whether the pair's missing
                // third element also overlaps both.
                LabelConflux(world, i, j, contact);
            }
            // Hazard, ground, frost and orb labels are collected for every live area effect,
            // whether or not it overlapped another area.
            LabelHazards(world, i);
        }
    }

    private static void LabelHazards(SimWorld world, int i)
    {
        var a = world.Effects[i];
        // An area with no element labels no partners.
        if (a.Element == Element.None) return;
        for (var j = 0; j < world.Hazards.Count; j++)
        {
            var hazard = world.Hazards[j];
            if (!Partners.Live(hazard, world.Tick) || Partners.ElementOf(hazard) == Element.None ||
                Partners.ElementOf(hazard) == a.Element) continue;
            LabelPartner(world, i, Partner.Of(hazard));
        }
        for (int j = 0, grounds = Partners.GroundCount(world); j < grounds; j++)
        {
            if (Partners.GroundAt(world, j, out var ground) && ground.Element != a.Element)
                LabelPartner(world, i, ground);
        }
        if (a.Element != Element.Frost) LabelPartner(world, i, Partner.Frost);
        // LabelOrbPartner labels orbs with Element.Fire, so a fire area does not label orbs.
        if (a.Element == Element.Fire) return;
        for (var j = 0; j < world.Orbits.Count; j++)
        {
            var orbit = world.Orbits[j];
            if (!OrbitSystem.Live(world, orbit, out var player)) continue;
            for (var k = 0; k < orbit.OrbCount; k++)
                if (!OrbitSystem.Thrown(orbit, k))
                    LabelPartner(world, i, Partners.OrbOf(world, orbit, k, player));
        }
    }

    private static void LabelOrbs(SimWorld world)
    {
        for (var i = 0; i < world.Orbits.Count; i++)
        {
            var orbit = world.Orbits[i];
            if (!OrbitSystem.Live(world, orbit, out var player)) continue;
            for (var slot = 0; slot < orbit.OrbCount; slot++)
            {
                if (OrbitSystem.Thrown(orbit, slot)) continue;
                var self = Partners.OrbOf(world, orbit, slot, player);
                for (var j = 0; j < world.Hazards.Count; j++)
                {
                    var hazard = world.Hazards[j];
                    var element = Partners.ElementOf(hazard);
                    // Fire hazards and fire ground are skipped, matching the fire element the orbs
                    // carry.
                    if (Partners.Live(hazard, world.Tick) && element != Element.None &&
                        element != Element.Fire)
                        LabelOrbPartner(world, orbit, self, Partner.Of(hazard));
                }
                for (int j = 0, grounds = Partners.GroundCount(world); j < grounds; j++)
                    if (Partners.GroundAt(world, j, out var ground) && ground.Element != Element.Fire)
                        LabelOrbPartner(world, orbit, self, ground);
                LabelOrbPartner(world, orbit, self, Partner.Frost);
            }
        }
    }

    private static void LabelOrbPartner(SimWorld world, OrbitState orbit,
        in Partner self, in Partner p)
    {
        var insert = orbit.LabelledPartners.BinarySearch(p.Id);
        // The id is inserted before the trail and trio checks. A label held back because of a
        // continuing ice trail therefore still counts as done and is not tried again.
        if (insert >= 0 || !Partners.Touches(world, p, self.OrbShape, out var at)) return;
        orbit.LabelledPartners.Insert(~insert, p.Id);
        if (p.Kind == PartnerKind.Hazard && TrailContinuesTouching(world, orbit, p.Hazard)) return;
        // A hazard whose kind does not tick takes the strike path. It tries the trio first and,
        // when one exists, adds only a conflux strike label; otherwise it emits the plain label
        // and adds a plain strike label.
        var burning = p.Kind == PartnerKind.Hazard && !HazardSystem.Ticks(p.Hazard.Kind);
        if (burning && LabelOrbTrio(world, orbit, self, p, at))
        {
            StrikeLabel.Add(world, ReactedState.Conflux, self,
                Partners.ShapeOf(p, world.Tick));
            return;
        }
        world.Emit(new SimEvent(SimEventType.ReactionLabelled, orbit.Id,
            at, p.Id, element: Element.Fire,
            reaction: ReactionRules.For(Element.Fire, p.Element), otherElement: p.Element));
        if (burning) StrikeLabel.Add(world, ReactionRules.For(Element.Fire, p.Element), self,
            Partners.ShapeOf(p, world.Tick));
        else LabelOrbTrio(world, orbit, self, p, at);
    }

    private static bool LabelOrbTrio(SimWorld world, OrbitState orbit,
        in Partner self, in Partner p, Vec2 contact)
    {
        // The missing element is taken from the fire and partner reaction. If there is none, no
        // trio is possible.
        var third = ReactionRules.Missing(ReactionRules.For(Element.Fire, p.Element));
        if (third is null) return false;
        for (var j = 0; j < world.Effects.Count; j++)
        {
            var area = world.Effects[j];
            if (area.Dead || !area.ReactsAsArea || area.Element != third) continue;
            // The third-element area must already have labelled both the orbit and the partner,
            // overlap the orb's shape, and be touched by the partner.
            if (area.LabelledPartners.BinarySearch(orbit.Id) < 0 ||
                area.LabelledPartners.BinarySearch(p.Id) < 0 ||
                !area.Shape.Overlaps(self.OrbShape, out var fromOrbit)) continue;
            var shape = area.Shape;
            if (!Partners.Touches(world, p, shape, out var fromPartner)) continue;
            world.Emit(new SimEvent(SimEventType.ReactionLabelled, orbit.Id,
                (contact + fromOrbit + fromPartner) * (SimScalar.One / SimScalar.FromRaw(3L << 32)),
                p.Id, element: Element.Fire, reaction: ReactedState.Conflux, otherElement: p.Element));
            return true;
        }
        return false;
    }

    internal static void InheritStrikeLabel(SimWorld world, int strikeId, int patchId)
    {
        for (var i = 0; i < world.Effects.Count; i++)
        {
            var effect = world.Effects[i];
            // Any live effect and any orbit that holds the strike id also gains the patch id, so
            // existing labels carry over to the new patch and are not emitted again. Orbits are
            // not filtered by liveness.
            if (!effect.Dead) Inherit(effect.LabelledPartners, strikeId, patchId);
        }
        for (var i = 0; i < world.Orbits.Count; i++)
            Inherit(world.Orbits[i].LabelledPartners, strikeId, patchId);
    }

    private static void Inherit(System.Collections.Generic.List<int> held,
        int strikeId, int patchId)
    {
        // A holder without the strike id gains nothing, and a patch id that is already present is
        // not duplicated.
        if (held.BinarySearch(strikeId) < 0) return;
        var insert = held.BinarySearch(patchId);
        if (insert < 0) held.Insert(~insert, patchId);
    }

    private static void LabelPartner(SimWorld world, int i, in Partner p)
    {
        var a = world.Effects[i];
        var insert = a.LabelledPartners.BinarySearch(p.Id);
        if (insert >= 0 || !Partners.Touches(world, p, a.Shape, out var at)) return;
        a.LabelledPartners.Insert(~insert, p.Id);
        // A hazard label is recorded but emits nothing when another ice trail piece ending next to
        // this one already touches the same shape.
        if (p.Kind == PartnerKind.Hazard && TrailPredecessorTouches(world, p.Hazard, a.Shape)) return;
        var burning = p.Kind == PartnerKind.Hazard && !HazardSystem.Ticks(p.Hazard.Kind);
        if (burning)
        {
            // In strike mode, TrioCovered means the trio area already labelled this hazard, so
            // neither an event nor a strike label is added.
            var result = LabelConflux(world, i, p, at, strike: true);
            if (result != NoTrio)
            {
                if (result == TrioLabelled)
                    StrikeLabel.Add(world, ReactedState.Conflux, Partner.Of(a),
                        Partners.ShapeOf(p, world.Tick));
                return;
            }
        }
        world.Emit(new SimEvent(SimEventType.ReactionLabelled, a.Id,
            at, p.Id,
            element: a.Element,
            reaction: ReactionRules.For(a.Element, p.Element),
            otherElement: p.Element));
        if (burning)
            StrikeLabel.Add(world, ReactionRules.For(a.Element, p.Element), Partner.Of(a),
                Partners.ShapeOf(p, world.Tick));
        else LabelConflux(world, i, p, at, strike: false);
    }

    // Swept ice is one trail, not a train of pairwise droplets. Overlapping its
    // tip would otherwise label and freeze the same pool twice.
    private static bool TrailPredecessorTouches(SimWorld world, HazardState hazard, in Capsule shape)
    {
        if (hazard.Kind != HazardKind.IceTrail) return false;
        var hazards = world.Hazards;
        // A predecessor is any other live ice trail whose SegmentEnd lies within a fixed distance
        // of this hazard's Position.
        for (var n = 0; n < hazards.Count; n++)
        {
            var previous = hazards[n];
            if (previous == hazard || previous.Kind != HazardKind.IceTrail ||
                !Partners.Live(previous, world.Tick) ||
                Vec2.Distance(previous.SegmentEnd, hazard.Position) >
                    SimScalar.FromRaw(42949672L))
                continue;
            if (Partners.Touches(world, Partner.Of(previous), shape, out _))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Applies the predecessor test to every orb of a live orbit that has not been thrown; one
    /// touching orb is enough.
    /// </summary>
    private static bool TrailContinuesTouching(SimWorld world, OrbitState orbit, HazardState hazard)
    {
        if (hazard.Kind != HazardKind.IceTrail ||
            !OrbitSystem.Live(world, orbit, out var player)) return false;
        for (var j = 0; j < orbit.OrbCount; j++)
            if (!OrbitSystem.Thrown(orbit, j) && TrailPredecessorTouches(world, hazard,
                    Partners.OrbOf(world, orbit, j, player).OrbShape)) return true;
        return false;
    }

    // Same third-ability missing rule, evaluated against hazard patches and the effect's own labelled set.
    private static int LabelConflux(SimWorld world, int i, in Partner p, Vec2 contact, bool strike)
    {
        var effect = world.Effects[i];
        var third = ReactionRules.Missing(ReactionRules.For(effect.Element, p.Element));
        // Sources are searched in order: area effects, hazard patches, ground, frost, then orbs,
        // and orbs only when the missing element is fire. The first match emits and returns.
        if (third is null) return NoTrio;
        for (var j = 0; j < world.Effects.Count; j++)
        {
            var area = world.Effects[j];
            // The area must share a label with the effect, checked through the lower index of the
            // two.
            if (area.Dead || !area.ReactsAsArea || area.Element != third || !Labelled(world, i, j)) continue;
            // Outside strike mode the area must already have labelled the partner. In strike mode
            // that same condition yields TrioCovered instead.
            if (!strike && area.LabelledPartners.BinarySearch(p.Id) < 0) continue;
            if (!effect.Shape.Overlaps(area.Shape, out var fromA)) continue;
            if (!Partners.Touches(world, p, area.Shape, out var fromPartner)) continue;
            if (strike && area.LabelledPartners.BinarySearch(p.Id) >= 0) return TrioCovered;
            // Sum of three contact points, scaled by a fixed SimScalar factor.
            EmitConflux(world, effect, p, (contact + fromA + fromPartner) * (SimScalar.One / SimScalar.FromRaw(3L << 32)));
            return TrioLabelled;
        }
        for (var j = 0; j < world.Hazards.Count; j++)
        {
            var patch = world.Hazards[j];
            if (!Partners.Live(patch, world.Tick) || Partners.ElementOf(patch) != third) continue;
            // In strike mode a patch counts if it touches the partner's shape. Otherwise the
            // effect must already have labelled it and its kind must tick.
            var skip = strike
                ? !Partners.Touches(world, Partner.Of(patch), Partners.ShapeOf(p, world.Tick), out _)
                : effect.LabelledPartners.BinarySearch(patch.Id) < 0 || !HazardSystem.Ticks(patch.Kind);
            if (skip || !Partners.Touches(world, Partner.Of(patch), effect.Shape, out var fromPatch)) continue;
            // For an orb partner the patch must also touch the orb and hold the orbit label.
            if (p.Kind == PartnerKind.Orb && (!Partners.Touches(world, Partner.Of(patch), p.OrbShape, out _) ||
                !HoldsOrbit(Partner.Of(patch), p.Orbit))) continue;
            // Two contact points are summed and scaled by SimScalar.Half.
            EmitConflux(world, effect, p, (contact + fromPatch) * SimScalar.Half);
            return TrioLabelled;
        }
        for (var j = 0; j < Partners.GroundCount(world); j++)
            if (Partners.GroundAt(world, j, out var ground) && ground.Element == third &&
                effect.LabelledPartners.BinarySearch(ground.Id) >= 0 &&
                Partners.Touches(world, ground, effect.Shape, out var fromA) &&
                Partners.Touches(world, p, Partners.ShapeOf(ground, world.Tick), out _))
            {
                EmitConflux(world, effect, p, (contact + fromA) * SimScalar.Half);
                return TrioLabelled;
            }
        // In strike mode frost must touch the partner's shape. Otherwise the effect's labelled set
        // must contain id 0. In both modes frost must touch the effect, and for an orb partner it
        // must also touch and hold the orbit.
        if (third == Element.Frost && (strike ? Partners.Touches(world, Partner.Frost, Partners.ShapeOf(p, world.Tick), out _) :
            effect.LabelledPartners.BinarySearch(0) >= 0) &&
            Partners.Touches(world, Partner.Frost, effect.Shape, out var frostContact) &&
            (p.Kind != PartnerKind.Orb ||
                (Partners.Touches(world, Partner.Frost, p.OrbShape, out _) &&
                HoldsOrbit(Partner.Frost, p.Orbit))))
        {
            EmitConflux(world, effect, p, (contact + frostContact) * SimScalar.Half);
            return TrioLabelled;
        }
        // Orbs carry fire, so they can only complete a trio whose missing element is fire.
        if (third != Element.Fire) return NoTrio;
        for (var j = 0; j < world.Orbits.Count; j++)
        {
            var orbit = world.Orbits[j];
            // The effect must have labelled the orbit, and the partner must hold it, before any
            // orb is tested.
            if (!OrbitSystem.Live(world, orbit, out var player) ||
                effect.LabelledPartners.BinarySearch(orbit.Id) < 0 ||
                !HoldsOrbit(p, orbit)) continue;
            for (var orb = 0; orb < orbit.OrbCount; orb++)
            {
                if (OrbitSystem.Thrown(orbit, orb)) continue;
                var stored = Partners.OrbOf(world, orbit, orb, player);
                if (!Partners.Touches(world, stored, effect.Shape, out var fromA) ||
                    !Partners.Touches(world, p, stored.OrbShape, out _)) continue;
                EmitConflux(world, effect, p, (contact + fromA) * SimScalar.Half);
                return TrioLabelled;
            }
        }
        return NoTrio;
    }

    private static bool HoldsOrbit(in Partner p, OrbitState orbit)
    {
        // The label lives on whichever side recorded it. Effects store orbit ids, while an orbit
        // stores the ids of hazard, ground and frost partners.
        if (p.Kind != PartnerKind.Effect)
            return orbit.LabelledPartners.BinarySearch(p.Id) >= 0;
        return p.Effect.LabelledPartners.BinarySearch(orbit.Id) >= 0;
    }

    private static void EmitConflux(SimWorld world, EffectState a, in Partner p, Vec2 at)
    {
        world.Emit(new SimEvent(SimEventType.ReactionLabelled, a.Id,
            at,
            p.Id, element: a.Element, reaction: ReactedState.Conflux,
            otherElement: p.Element));
    }

    // An effect and a partner already overlap; the missing member of the
    // conflux trio must overlap both.
    private static void LabelConflux(SimWorld world, int i, int j, Vec2 contact)
    {
        var a = world.Effects[i];
        var b = world.Effects[j];
        // Same search order as the partner form, but every third element must be labelled by, and
        // overlap, both a and b.
        var third = ReactionRules.Missing(ReactionRules.For(a.Element, b.Element));
        if (third is null) return;
        for (var k = 0; k < world.Effects.Count; k++)
        {
            var c = world.Effects[k];
            // Labelled is used with both i and j, so the label is read from whichever of each pair
            // has the lower index.
            if (c.Dead || !c.ReactsAsArea || c.Element != third || !Labelled(world, i, k) || !Labelled(world, j, k))
                continue;
            if (!a.Shape.Overlaps(c.Shape, out var fromA) ||
                !b.Shape.Overlaps(c.Shape, out var fromB)) continue;
            world.Emit(new SimEvent(SimEventType.ReactionLabelled, a.Id,
                (contact + fromA + fromB) * (SimScalar.One / SimScalar.FromRaw(3L << 32)),
                b.Id, element: a.Element, reaction: ReactedState.Conflux,
                otherElement: b.Element));
            return;
        }
        for (var k = 0; k < world.Hazards.Count; k++)
        {
            var patch = world.Hazards[k];
            if (Partners.Live(patch, world.Tick) && Partners.ElementOf(patch) == third &&
                EmitHazardTrio(world, a, b, Partner.Of(patch), contact)) return;
        }
        for (var k = 0; k < Partners.GroundCount(world); k++)
            if (Partners.GroundAt(world, k, out var ground) && ground.Element == third &&
                EmitHazardTrio(world, a, b, ground, contact)) return;
        // Frost is only considered when the missing element is frost. Both effects must hold its
        // label and be touched by it.
        if (third == Element.Frost && EmitHazardTrio(world, a, b, Partner.Frost, contact)) return;
        if (third != Element.Fire) return;
        for (var k = 0; k < world.Orbits.Count; k++)
        {
            var orbit = world.Orbits[k];
            // Both effects must have labelled the orbit, and some orb that has not been thrown
            // must overlap both shapes.
            if (!OrbitSystem.Live(world, orbit, out var player) ||
                a.LabelledPartners.BinarySearch(orbit.Id) < 0 ||
                b.LabelledPartners.BinarySearch(orbit.Id) < 0) continue;
            for (var slot = 0; slot < orbit.OrbCount; slot++)
            {
                if (OrbitSystem.Thrown(orbit, slot)) continue;
                var stored = Partners.OrbOf(world, orbit, slot, player).OrbShape;
                if (!a.Shape.Overlaps(stored, out var fromA) ||
                    !b.Shape.Overlaps(stored, out var fromB)) continue;
                world.Emit(new SimEvent(SimEventType.ReactionLabelled, a.Id,
                    (contact + fromA + fromB) * (SimScalar.One / SimScalar.FromRaw(3L << 32)),
                    b.Id, element: a.Element, reaction: ReactedState.Conflux,
                    otherElement: b.Element));
                return;
            }
        }
    }

    private static bool EmitHazardTrio(SimWorld world, EffectState a, EffectState b,
        in Partner third, Vec2 contact)
    {
        // Both effects must have labelled the third partner, and the partner must touch each
        // effect's shape.
        if (a.LabelledPartners.BinarySearch(third.Id) < 0 || b.LabelledPartners.BinarySearch(third.Id) < 0 ||
            !Partners.Touches(world, third, a.Shape, out var fromA) ||
            !Partners.Touches(world, third, b.Shape, out var fromB)) return false;
        world.Emit(new SimEvent(SimEventType.ReactionLabelled, a.Id,
            (contact + fromA + fromB) * (SimScalar.One / SimScalar.FromRaw(3L << 32)),
            b.Id, element: a.Element, reaction: ReactedState.Conflux,
            otherElement: b.Element));
        return true;
    }

    private static bool Labelled(SimWorld world, int x, int y)
    {
        // LabelAreaOverlaps stores a pair's label only on the lower-index effect, so the lookup
        // reads that one's list. For example, indexes 5 and 2 check effect 2 for effect 5's id.
        var kept = world.Effects[Math.Min(x, y)];
        var other = world.Effects[Math.Max(x, y)];
        return kept.LabelledPartners.BinarySearch(other.Id) >= 0;
    }
}
