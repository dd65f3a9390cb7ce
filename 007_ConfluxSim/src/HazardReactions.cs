/*
 * Decides how elemental hits, reactions and volatile blasts play out on players, and emits
 * reaction labels where hazards meet. A player hit enters through HitPlayerWindow, which asks
 * EnemyReactionSystem for a reaction against the player's footprint and passes it to HitResolved.
 * HitResolved scales the damage, lets PlayerSystem decide whether it lands, puts element statuses
 * and reaction states on the player, and then deals the damage. Detonations runs on its own to
 * spend the stored volatile damage. Label scans every pair of hazards for the tick and, before
 * emitting a plain reaction, checks cases that silence the pair or turn it into a conflux, keeping
 * a list of trios that lasts for one pass.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    internal static class HazardReactions
    {
        /// <summary>A hazard that keeps ticking and carries an element of its own.</summary>
        internal static bool Persistent(HazardState h)
        {
            // True only for a kind that ticks and has an element other than None; a ticking kind
            // with no element gives false, and so does an elemental kind that does not tick.
            return HazardSystem.Ticks(h.Kind) && !HazardSystem.ElementOf(h.Kind).Equals(Element.None);
        }
        /// <summary>Works out the reaction a hit makes against a player standing in a circle of her
        /// own radius, then lands the hit with it.</summary>
        internal static bool HitPlayerWindow(
            SimWorld world, PlayerState p, SimScalar amount, int sourceId, DamageGroup group,
            Element element, bool ticking, SimScalar whole,
            int selfId = 0, PartnerSide side = PartnerSide.Level, AttackShape shape = AttackShape.Area,
            AiAttack cause = AiAttack.None)
        {
            // The player's footprint is a zero-length capsule: a circle of PlayerRadius at her
            // position, so the lookup sees her as an area of that size rather than a point. The
            // two scalars in the tuple reach HitResolved as b and c.
            var (reaction, a, b) = EnemyReactionSystem.Reaction(
                world, side, element, shape, ticking, selfId, Capsule.Circle(p.Position, Tuning.PlayerRadius));
            return HitResolved(world, p, amount, sourceId, group, element, reaction, a, b,
                ticking, whole, cause);
        }
        /// <summary>Lands a hit whose reaction is already decided.</summary>
        internal static bool HitResolved(SimWorld world, PlayerState p, SimScalar amount, int sourceId,
            DamageGroup group, Element element, ReactedState reaction, SimScalar b, SimScalar c,
            bool ticking, SimScalar whole, AiAttack cause = AiAttack.None)
        {
            // With no reaction, the hit lands at its given amount and reacted stays default.
            SimScalar reacted = default, full = amount;
            if (!reaction.Equals(ReactedState.None))
            {
                // A positive whole is the full damage of which amount is a share, and the reaction
                // is worked out on that full value; otherwise it is worked out on amount.
                var paid = whole > SimScalar.Zero ? whole : amount;
                // Conflux is the only reaction that uses both scalars.
                reacted = reaction.Equals(ReactedState.Conflux)
                    ? EffectReactions.Reacted(paid, b, c) : EffectReactions.Reacted(paid, b);
                // Scales the reacted whole back down to this hit's share. For example, whole 100,
                // amount 25 and reacted 150 give full = 150 × (25 / 100) = 37.5. When whole is
                // zero or below, paid equals amount and full is reacted itself.
                full = whole > SimScalar.Zero && paid > SimScalar.Zero
                    ? reacted * (amount / paid) : reacted;
            }
            // If PlayerSystem.Lands refuses the hit, no status, no reaction state and no damage
            // event follow, and the caller gets false.
            if (!PlayerSystem.Lands(world, p, full, sourceId, group, ticking)) return false;
            // Status-group hits put no element status or reaction state on the player, but they
            // still go through Deal.
            if (group != DamageGroup.Status)
            {
                ApplyElement(world, p, element, full, group);
                // ApplyToPlayer gets reacted rather than the scaled share, so when whole was
                // given, the stored volatile damage comes from the whole hit.
                if (!reaction.Equals(ReactedState.None)) ApplyToPlayer(world, p, reaction, reacted);
            }
            // The shocked flag is read after ApplyElement has run, so a storm hit that has just
            // moved ShockedEndTick past the current tick already counts as shocked here.
            PlayerSystem.Deal(world, p, full, sourceId, group, element, reaction,
                world.Tick < p.ShockedEndTick, cause);
            return true;
        }
        /// <summary>A hit's element puts its own status on the player, on any group that is not a
        /// status tick.</summary>
        internal static void ApplyElement(SimWorld world, PlayerState p, Element element,
            SimScalar hit, DamageGroup group)
        {
            // Checked here as well because this method is internal and can be called without
            // HitResolved's own guard.
            if (group == DamageGroup.Status) return;
            // Only Fire, Frost and Storm put a status on the player, and any other element does
            // nothing; burn is the only one that uses the size of the hit.
            switch (element)
            {
                case Element.Fire: HazardSystem.Burn(world, p, hit, world.Tick); break;
                case Element.Frost: HazardSystem.Chill(world, p, world.Tick); break;
                case Element.Storm: HazardSystem.Shock(world, p, world.Tick); break;
            }
        }
        /// <summary>A reacted hit gives its reaction back as states on the player. A player still
        /// immune after a revive takes none.</summary>
        internal static void ApplyToPlayer(SimWorld world, PlayerState p, ReactedState r, SimScalar reactedHit)
        {
            if (ReviveRules.Immune(world, p)) return;
            // All three states share a single end tick: StatusDuration turned into ticks and
            // counted from now.
            int tick = world.Tick, end = tick + Tuning.Ticks(Tuning.StatusDuration);
            // Conflux matches all three branches, so a conflux gives blind, volatile and brittle
            // together.
            if (r.Equals(ReactedState.Steam) || r.Equals(ReactedState.Conflux))
            {
                // Max keeps a longer blind that is already running instead of cutting it short.
                // The status event is emitted even when the end tick does not move.
                p.BlindEndTick = SimMath.Max(p.BlindEndTick, end); Changed(world, p, StatusKind.Blind);
            }
            if (r.Equals(ReactedState.Plasma) || r.Equals(ReactedState.Conflux))
            {
                var stored = Tuning.VolatileStoreFraction * reactedHit;
                // A VolatileEndTick of zero means the player is not volatile; Detonations sets it
                // back to zero once she explodes.
                bool fresh = p.VolatileEndTick == 0;
                // While the state runs, the store only goes up: a smaller reacted hit leaves a
                // bigger store as it is.
                if (fresh || stored > p.VolatileDamage) p.VolatileDamage = stored;
                if (fresh || tick < p.VolatileEndTick) p.VolatileEndTick = SimMath.Max(p.VolatileEndTick, end);
                Changed(world, p, StatusKind.Volatile);
            }
            if (r.Equals(ReactedState.Blizzard) || r.Equals(ReactedState.Conflux))
            {
                p.BrittleEndTick = SimMath.Max(p.BrittleEndTick, end); Changed(world, p, StatusKind.Brittle);
            }
        }
        /// <summary>
        /// Every status event reports the full StatusDuration, even when Max kept an end tick that
        /// lies further out.
        /// </summary>
        private static void Changed(SimWorld world, PlayerState p, StatusKind kind)
        {
            world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, (int)kind,
                Tuning.StatusDuration, Element.None, ReactedState.None));
        }
        /// <summary>A volatile player goes up when the state runs out or she dies: the stored damage
        /// hits every living player within the explosion radius, herself included, once.</summary>
        internal static void Detonations(SimWorld world, int tick)
        {
            // The tick argument, not world.Tick, decides when the state has run out.
            for (int i = 0; i < world.Players.Count; i++)
            {
                var p = world.Players[i];
                if (p.VolatileEndTick == 0) continue;
                // She explodes once the end tick is reached or once she is dead; a living player
                // before her end tick keeps the state.
                if (tick < p.VolatileEndTick && p.Alive) continue;
                var stored = p.VolatileDamage;
                // Cleared before the blast, so her own damage cannot set it off again. A volatile
                // player killed by the blast who comes later in the list explodes in this same
                // call; one who comes earlier explodes on a later call.
                p.VolatileEndTick = 0; p.VolatileDamage = SimScalar.Zero;
                world.Emit(new SimEvent(SimEventType.PlayerExploded, p.Id, p.Position, 0, stored));
                world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, 4));
                for (int j = 0; j < world.Players.Count; j++)
                {
                    var q = world.Players[j];
                    // The exploding player is hit whatever the distance. Anyone else is hit when
                    // the distance between centres is at most VolatileExplosionRadius +
                    // PlayerRadius, that is, when the blast reaches the edge of their body. Dead
                    // players are skipped, and that includes an exploder who has died.
                    if (!q.Alive || (q != p && Vec2.Distance(q.Position, p.Position) > Tuning.VolatileExplosionRadius + Tuning.PlayerRadius))
                        continue;
                    // Dealt as a Status-group Plasma hit with source 0, so HitResolved's element
                    // and reaction steps play no part in it.
                    PlayerSystem.Damage(world, q, stored, 0, DamageGroup.Status, Element.None, ReactedState.Plasma, false);
                }
            }
        }
        /// <summary>A hazard with an element reacts while it is live if it ticks, otherwise only on
        /// the tick it goes live.</summary>
        private static bool Reacting(HazardState h, int tick)
        {
            // A hazard without an element never reacts.
            if (HazardSystem.ElementOf(h.Kind).Equals(Element.None)) return false;
            // A ticking hazard reacts for its whole live span; any other hazard reacts only on the
            // tick it goes live.
            return HazardSystem.Ticks(h.Kind) ? Partners.Live(h, tick) : tick == h.LiveTick;
        }
        /// <summary>Emits the reaction labels for pairs of reacting hazards of different elements
        /// that meet this tick, and for a fresh non-frost hazard laid over frost. Where a third
        /// field touches both, the meeting is a conflux instead; each trio is labelled once per
        /// pass.</summary>
        internal static void Label(SimWorld world, int tick)
        {
            var hz = world.Hazards;
            // LabelConflux creates this list the first time it needs it. The list holds flat
            // triples of partner ids, so each trio is labelled at most once in this call.
            List<int> trios = null;
            // Each unordered pair is visited once, since j starts after i.
            for (int i = 0; i < hz.Count; i++)
            {
                var a = hz[i];
                if (!Reacting(a, tick)) continue;
                var ea = HazardSystem.ElementOf(a.Kind);
                for (int j = i + 1; j < hz.Count; j++)
                {
                    var b = hz[j];
                    if (!Reacting(b, tick)) continue;
                    // At least one of the two must tick; two non-ticking hazards never label each
                    // other here.
                    if (!HazardSystem.Ticks(a.Kind) && !HazardSystem.Ticks(b.Kind)) continue;
                    var eb = HazardSystem.ElementOf(b.Kind);
                    // Two hazards of the same element make no reaction.
                    if (ea.Equals(eb)) continue;
                    // On the tick the later of the two goes live any contact counts; after that only
                    // a contact that is new since the tick before, while either one still changes size.
                    var pa = Partner.Of(a);
                    var pb = Partner.Of(b);
                    Vec2 contact;
                    if (tick == Math.Max(a.LiveTick, b.LiveTick))
                    {
                        if (!Partners.Touches(world, pb,
                                Partners.ShapeOf(pa, tick), tick, out contact)) continue;
                    }
                    else
                    {
                        if (Partners.ShapeOf(pa, tick).Radius == Partners.ShapeOf(pa, tick - 1).Radius &&
                            Partners.ShapeOf(pb, tick).Radius == Partners.ShapeOf(pb, tick - 1).Radius) continue;
                        // The pair must touch now with a's current shape and must not have touched
                        // a tick earlier with a's earlier shape.
                        if (!Partners.Touches(world, pb, Partners.ShapeOf(pa, tick), tick, out contact)) continue;
                        if (Partners.Touches(world, pb, Partners.ShapeOf(pa, tick - 1), tick - 1, out _)) continue;
                    }
                    // A meeting inside a nova circle gives no label.
                    if (WardenRules.InAnyNovaCircle(world, contact)) continue;
                    var pair = ReactionRules.For(ea, eb);
                    if (TrailPairSilenced(world, tick, a, b, pair)) continue;
                    // The subject is the one that went live later; when both went live on the same
                    // tick, it is b.
                    var subject = a.LiveTick > b.LiveTick ? a : b;
                    var other = ReferenceEquals(subject, a) ? b : a;
                    // Checked both ways, since either hazard may be the one that has just gone
                    // live.
                    if (LabelledByItsLayer(world, tick, a, b) || LabelledByItsLayer(world, tick, b, a)) continue;
                    // A pair is standing when one member does not tick. For a standing pair, the
                    // trio checks come before the plain label and a conflux takes its place; for
                    // two ticking hazards, the plain label comes first and a conflux can follow
                    // it.
                    bool standing = !HazardSystem.Ticks(a.Kind) || !HazardSystem.Ticks(b.Kind);
                    if (standing && PlayerAreaHoldsTrio(world, pa, pb, pair)) continue;
                    if (standing && LastingAttackHoldsTrio(world, pa, pb, pair)) continue;
                    if (standing && LabelConflux(world, pa, pb, subject.Id, other.Id, contact, pair, ref trios)) continue;
                    EmitReaction(world, subject.Id, contact, other.Id, HazardSystem.ElementOf(subject.Kind), pair,
                        HazardSystem.ElementOf(other.Kind));
                    if (!HazardSystem.Ticks(a.Kind)) StrikeLabel.Add(world, pair, pb, Partners.ShapeOf(pa, tick), false, default);
                    else if (!HazardSystem.Ticks(b.Kind)) StrikeLabel.Add(world, pair, pa, Partners.ShapeOf(pb, tick), false, default);
                    if (!standing) LabelConflux(world, pa, pb, subject.Id, other.Id, contact, pair, ref trios);
                }
                // A non-frost, non-storm-patch hazard going live over frost reacts with it, unless
                // the enemy attack that laid it already did.
                if (ea.Equals(Element.Frost) || tick != a.LiveTick) continue;
                if (a.Kind == HazardKind.StormPatch) continue;
                if (LayingAttackLabelsFrost(world, a)) continue;
                // The frost partner stands in for frost ground rather than a hazard, so its labels
                // carry 0 as the other id.
                var frost = Partner.Frost;
                var self = Partner.Of(a);
                if (!Partners.Touches(world, frost, Partners.ShapeOf(self, tick),
                        out var overFrost)) continue;
                if (WardenRules.InAnyNovaCircle(world, overFrost)) continue;
                var byFrost = ReactionRules.For(ea, Element.Frost);
                // As in the pair loop, a non-ticking hazard tries the trio cases first, while a
                // ticking one labels first and then tries a conflux.
                if (!HazardSystem.Ticks(a.Kind) && PlayerAreaHoldsTrio(world, self, frost, byFrost)) continue;
                if (!HazardSystem.Ticks(a.Kind) && LastingAttackHoldsTrio(world, self, frost, byFrost)) continue;
                if (!HazardSystem.Ticks(a.Kind) && LabelConflux(world, self, frost, a.Id, 0, overFrost, byFrost, ref trios)) continue;
                EmitReaction(world, a.Id, overFrost, 0, ea, byFrost, Element.Frost);
                if (!HazardSystem.Ticks(a.Kind)) StrikeLabel.Add(world, byFrost, frost, Partners.ShapeOf(self, tick), false, default);
                if (HazardSystem.Ticks(a.Kind)) LabelConflux(world, self, frost, a.Id, 0, overFrost, byFrost, ref trios);
            }
        }
        /// <summary>
        /// Every reaction label passes through here as a Direct-group Reaction event that carries
        /// both elements.
        /// </summary>
        private static void EmitReaction(SimWorld world, int subject, Vec2 at, int other, Element element,
            ReactedState reaction, Element element2)
        {
            world.Emit(new SimEvent(SimEventType.Reaction, subject, at, other, default, element, reaction,
                AbilityId.None, StatusKind.None, element2, false, DamageGroup.Direct, -2));
        }
        /// <summary>A conflux: a third field of the pair's missing element touching both members of
        /// the pair. It is labelled once per trio per pass, halfway between the two contacts.</summary>
        private static bool LabelConflux(SimWorld world, in Partner x, in Partner y,
            int subject, int other, Vec2 contact, ReactedState pair, ref List<int> trios)
        {
            // A pair with no missing element cannot form a conflux.
            var missing = ReactionRules.Missing(pair);
            if (missing == null) return false;
            if (!EnemyReactionSystem.ThirdTouchingBoth(world, x, y, missing.Value, true, false, -1,
                out var also, out var want, out var third)) return false;
            // The label sits halfway between the two contacts: contact (10, 0) and also (20, 4)
            // give (15, 2).
            var at = (contact + also) * SimScalar.Half;
            if (WardenRules.InAnyNovaCircle(world, at)) return false;
            // Deduplication keyed by partner ids in ascending order.
            var lo = Math.Min(x.Id, Math.Min(y.Id, want));
            var hi = Math.Max(x.Id, Math.Max(y.Id, want));
            var mid = x.Id + y.Id + want - lo - hi;
            trios ??= new List<int>();
            // A repeated trio returns true, so the caller still treats the conflux as handled and
            // emits no plain label.
            for (int t = 0; t < trios.Count; t += 3)
                if (trios[t] == lo && trios[t + 1] == mid && trios[t + 2] == hi) return true;
            trios.Add(lo); trios.Add(mid); trios.Add(hi);
            // When y is the frost partner, its element is given as Frost, since there is no hazard
            // to read it from.
            EmitReaction(world, subject, at, other, HazardSystem.ElementOf(x.Hazard.Kind),
                ReactedState.Conflux, y.Kind == PartnerKind.Frost
                    ? Element.Frost : HazardSystem.ElementOf(y.Hazard.Kind));
            // With frost as y, strike labels are added only when the third is a hazard and only
            // one of x and the third ticks.
            if (y.Kind == PartnerKind.Frost)
            {
                if (third.Kind != PartnerKind.Hazard) return true;
                var hitX = HazardSystem.Ticks(x.Hazard.Kind);
                var hitThird = HazardSystem.Ticks(third.Hazard.Kind);
                if (hitX != hitThird)
                {
                    var engulfed = hitX ? third : x;
                    var engulfedShape = Partners.ShapeOf(engulfed, world.Tick);
                    var marker = hitX ? x : third;
                    var markerShape = Partners.ShapeOf(marker, world.Tick);
                    // When AddFrostTrio reports true, the conflux strike label below is not added.
                    if (StrikeLabel.AddFrostTrio(world, engulfedShape, markerShape)) return true;
                }
                if (hitX != hitThird)
                {
                    var speaking = hitX ? x : third;
                    var sampled = hitX ? third : x;
                    StrikeLabel.Add(world, ReactedState.Conflux, speaking,
                        Partners.ShapeOf(sampled, world.Tick), false, default);
                }
                return true;
            }
            // persists is true when the pair or a hazard third has a member that does not tick.
            var persists = !HazardSystem.Ticks(x.Hazard.Kind) || !HazardSystem.Ticks(y.Hazard.Kind)
                || (third.Kind == PartnerKind.Hazard && !HazardSystem.Ticks(third.Hazard.Kind));
            var thirdIsFrost = third.Kind == PartnerKind.Frost;
            if (persists && thirdIsFrost)
            {
                var engulfed2 = !HazardSystem.Ticks(x.Hazard.Kind) ? x : y;
                var engulfed2Shape = Partners.ShapeOf(engulfed2, world.Tick);
                var marker2 = !HazardSystem.Ticks(x.Hazard.Kind) ? y : x;
                var marker2Shape = Partners.ShapeOf(marker2, world.Tick);
                if (StrikeLabel.AddFrostTrio(world, engulfed2Shape, marker2Shape)) return true;
            }
            if (persists)
                StrikeLabel.Add(world, ReactedState.Conflux, x, Partners.ShapeOf(y, world.Tick),
                    !thirdIsFrost, !thirdIsFrost ? Partners.ShapeOf(third, world.Tick) : default);
            return true;
        }
        /// <summary>Whether an enemy attack of the pair's missing element covering the standing
        /// field completes a trio with the other partner.</summary>
        private static bool LastingAttackHoldsTrio(SimWorld world, in Partner x, in Partner y, ReactedState pair)
        {
            // ticking is true when x is a hazard that does not tick; in that case x is the
            // standing field, and otherwise y is used and must itself be a non-ticking hazard.
            var ticking = x.Kind == PartnerKind.Hazard && !HazardSystem.Ticks(x.Hazard.Kind);
            var standing = ticking ? x : y;
            if (standing.Kind != PartnerKind.Hazard || HazardSystem.Ticks(standing.Hazard.Kind)) return false;
            var beside = ticking ? y : x;
            var besideElement = beside.Kind == PartnerKind.Frost
                ? Element.Frost : HazardSystem.ElementOf(beside.Hazard.Kind);
            var wanted = ReactionRules.Missing(pair);
            if (wanted == null) return false;
            var seat = Partners.ShapeOf(standing, world.Tick);
            if (WardenRules.InAnyNovaCircle(world, (seat.A + seat.B) * SimScalar.Half)) return false;
            for (int i = 0; i < world.EnemyAttackDecls.Count; i++)
            {
                var decl = world.EnemyAttackDecls[i];
                // Burst attacks are skipped; only a declaration of the wanted element that covers
                // the standing field counts.
                if (decl.Burst || decl.Element != wanted.Value || !decl.Covers(seat, out _)) continue;
                var elementMissing = ReactionRules.Missing(
                    ReactionRules.For(decl.Element, HazardSystem.ElementOf(standing.Hazard.Kind)));
                // The element missing from attack plus standing field must be the element of the
                // partner beside it, so that the three make up a full trio.
                if (elementMissing != besideElement) continue;
                // The third-touch test must succeed, and the point halfway between the seat centre
                // and its contact must lie outside every nova circle.
                if (EnemyReactionSystem.ThirdTouchingBoth(world, Partner.Of(decl), standing, elementMissing.Value,
                        false, true, decl.SourceKey, out var contact, out _, out _) && !WardenRules.InAnyNovaCircle(world,
                    ((seat.A + seat.B) * SimScalar.Half + contact) * SimScalar.Half))
                    return true;
            }
            return false;
        }
        private static bool PlayerAreaHoldsTrio(SimWorld world, in Partner x, in Partner y, ReactedState pair)
        {
            var missing = ReactionRules.Missing(pair);
            if (missing == null) return false;
            for (int i = 0; i < world.Effects.Count; i++)
            {
                var effect = world.Effects[i];
                if (effect.Dead || !effect.ReactsAsArea || effect.Element != missing) continue;
                // BinarySearch needs LabelledPartners to be sorted; the effect must have recorded
                // both partner ids.
                if (effect.LabelledPartners.BinarySearch(x.Id) < 0 || effect.LabelledPartners.BinarySearch(y.Id) < 0) continue;
                if (Partners.Touches(world, x, effect.Shape, out _) &&
                    Partners.Touches(world, y, effect.Shape, out _))
                    return true;
            }
            return false;
        }
        /// <summary>Whether a hazard going live this tick already answers the other one: a storm
        /// patch that touched it the tick before, or the enemy attack that laid the hazard covering
        /// the other one.</summary>
        private static bool LabelledByItsLayer(SimWorld world, int tick, HazardState layer, HazardState other)
        {
            // Applies only on the layer's first live tick.
            if (layer.LiveTick != tick) return false;
            var shape = Partners.ShapeOf(Partner.Of(other), tick);
            if (layer.Kind == HazardKind.StormPatch)
                return other.LiveTick < tick && Partners.Touches(world, Partner.Of(layer),
                    Partners.ShapeOf(Partner.Of(other), tick - 1), tick - 1, out _);
            int index = LayingAttack(world, layer);
            if (index < 0) return false;
            var decl = world.EnemyAttackDecls[index];
            // fresh is true when the other hazard went live on this same tick and is not a storm
            // patch, or when the attack did not cover its shape before.
            bool fresh = (other.LiveTick == tick && other.Kind != HazardKind.StormPatch) || !decl.CoversPrior(shape);
            return decl.Covers(shape, out _) && fresh
                && !WardenRules.InAnyNovaCircle(world, (shape.A + shape.B) * SimScalar.Half);
        }
        /// <summary>The index of the enemy attack of the hazard's element whose shape sits where the
        /// hazard sits, or -1.</summary>
        private static int LayingAttack(SimWorld world, HazardState h)
        {
            var element = HazardSystem.ElementOf(h.Kind);
            var near = SimScalar.FromRaw(4294967L);
            // Returns the first match in list order. The same tolerance is used for both capsule
            // ends and for the radius.
            for (int i = 0; i < world.EnemyAttackDecls.Count; i++)
            {
                var decl = world.EnemyAttackDecls[i];
                if (decl.Element == element && Vec2.Distance(decl.Shape.A, h.Position) < near
                    && Vec2.Distance(decl.Shape.B, h.Position) < near
                    && SimMath.Abs(decl.Shape.Radius - h.Radius) < near)
                    return i;
            }
            return -1;
        }
        private static bool LayingAttackLabelsFrost(SimWorld world, HazardState h)
        {
            int index = LayingAttack(world, h);
            if (index < 0) return false;
            var decl = world.EnemyAttackDecls[index];
            // The frost meeting counts only when the attack first lies over frost outside every
            // nova circle.
            return EnemyReactionSystem.AttackFirstOverFrost(world, decl, out var at, false)
                && !WardenRules.InAnyNovaCircle(world, at);
        }
        /// <summary>An ice trail's pair is silent when the trail's source shot already carried this
        /// reaction or a conflux, or when the other hazard touches a live ice trail segment that
        /// ends at this trail's start.</summary>
        private static bool TrailPairSilenced(SimWorld world, int tick, HazardState a, HazardState b,
            ReactedState reaction)
        {
            // When both hazards are ice trails, a is taken as the trail.
            HazardState trail = a.Kind == HazardKind.IceTrail ? a
                : b.Kind == HazardKind.IceTrail ? b : null;
            if (trail == null) return false;
            HazardState other = ReferenceEquals(trail, a) ? b : a;
            var spoken = false;
            // Any source entry for this segment whose shot reacted with the same reaction, or with
            // a conflux, silences the pair.
            for (int i = 0; i < world.TrailSources.Count; i++)
                if (ReferenceEquals(world.TrailSources[i].Segment, trail))
                    if (world.TrailSources[i].Shot.Reacted == reaction
                        || world.TrailSources[i].Shot.Reacted == ReactedState.Conflux)
                    { spoken = true; break; }
            if (spoken) return true;
            var hz = world.Hazards;
            for (int i = 0; i < hz.Count; i++)
            {
                var patch = hz[i];
                if (ReferenceEquals(patch, trail) || patch.Kind != HazardKind.IceTrail || !Partners.Live(patch, tick)) continue;
                // Only live ice trail segments ending within a fixed distance of this trail's
                // position count.
                if (Vec2.Distance(patch.SegmentEnd, trail.Position) > SimScalar.FromRaw(42949672L)) continue;
                if (Partners.Touches(world, Partner.Of(other), Partners.ShapeOf(Partner.Of(patch), tick),
                        tick, out _)) return true;
            }
            return false;
        }
    }
}
