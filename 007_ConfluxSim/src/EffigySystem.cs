using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// Ice Effigy's full behaviour: summoned where the cast was placed, it taunts the
    /// enemies around it and absorbs every hit at its own rates. Lifeline shares the
    /// player's inbound damage with it while the two stand together, Frozen Idol makes
    /// it pulse, Sentinel makes it fire bolts, and Shattering Effigy and Entomb act
    /// when it ends.
    /// </summary>
    public static class EffigySystem
    {
        /// <summary>
        /// Builds the caster's one effigy. Any effigy they already own is ended first without
        /// shatter or Entomb, so a fresh cast never leaves two down at once.
        /// </summary>
        internal static void Summon(SimWorld world, PlayerState caster, int slot, AbilityDef def)
        {
            var sheet = Builds.SheetFor(world, caster.Id);
            var ctx = new StatContext(def.Element, def.Id, slot);
            var at = CastingSystem.PlacedTarget(caster, def);
            var fraction = Tuning.EffigyHealthFraction;
            var life = def.Duration;
            var idol = CastingSystem.Facet(world, caster.Id, FacetId.FrozenIdol);
            // Frozen Idol's first figure replaces the health fraction and its second figure
            // replaces the duration; without the facet the tuning fraction and the ability's own
            // duration apply.
            bool hasIdol = idol > SimScalar.Zero;
            if (hasIdol)
            {
                fraction = idol;
                life = CastingSystem.FacetB(world, caster.Id, FacetId.FrozenIdol);
            }
            var shatter = CastingSystem.Facet(world, caster.Id, FacetId.ShatteringEffigy);
            bool shatters = shatter > SimScalar.Zero;
            bool entombs = CastingSystem.Facet(world, caster.Id, FacetId.Entomb) > SimScalar.Zero;

            // One caster, one effigy: the new one replaces whatever I already had down.
            var stale = OwnedBy(world, caster.Id);
            if (stale != null) End(world, stale, EndReason.OwnerGone, burst: false);

            // Health is a share of the caster's max health, e.g. a fraction of 0.5 on a caster
            // with 200 max health gives 100.
            var maxHealth = fraction * caster.MaxHealth;
            var radiusScale = sheet.Value(StatId.Area, SimScalar.One, in ctx);
            var effigy = new EffigyState
            {
                Id = world.NextId(),
                OwnerId = caster.Id,
                CastSlot = slot,
                StartTick = world.Tick,
                EndTick = world.Tick + Tuning.Ticks(life),
                Position = at,
                Health = maxHealth,
                MaxHealth = maxHealth,
                ShatterDamage = shatters
                    ? sheet.Value(StatId.Damage, shatter, in ctx)
                    : SimScalar.Zero,
                PulseDamage = hasIdol
                    ? sheet.Value(StatId.Damage, Tuning.FrozenIdolPulseDamage, in ctx)
                    : SimScalar.Zero,
                PulseRadius = hasIdol
                    ? Tuning.EffigyTauntRadius * radiusScale
                    : SimScalar.Zero,
                DamageIncreased = sheet.Increased(StatId.Damage, in ctx),
                ShatterRadius = shatters || entombs
                    ? def.Radius * radiusScale
                    : SimScalar.Zero,
                Bursts = shatters,
                // Ending the effigy early is only worth a recast when it shatters or entombs.
                Recastable = shatters || entombs,
            };
            world.Effigies.Add(effigy);

            // The taunt radius and the summon pulse use the same Area scale as the Idol pulse
            // radius, so all three grow together.
            var radius = Tuning.EffigyTauntRadius * radiusScale;
            world.Emit(new SimEvent(SimEventType.EffigySummoned, effigy.Id, effigy.Position,
                caster.Id, effigy.MaxHealth, Element.None, ReactedState.None, AbilityId.None,
                StatusKind.None, Element.None, false, DamageGroup.Direct, 0, radius));
            // Taunt only reaches ordinary live enemies whose body touches the radius; dummies,
            // fixtures and bosses keep their targets.
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var e = world.Enemies[i];
                if (!e.Alive || e.Kind == EnemyKind.Dummy || EnemyKinds.IsFixture(e.Kind)
                    || e.IsBoss
                    || Vec2.Distance(e.Position, effigy.Position) > radius + e.Radius) continue;
                e.TauntTargetId = effigy.Id;
                EnemyAi.Interrupt(world, e, AiTrigger.Taunt);
            }
            QueuePulse(world, effigy, radius,
                sheet.Value(StatId.Damage, Tuning.EffigySummonDamage, in ctx));
        }

        /// <summary>
        /// Ice Effigy's own recast: ends the caster's effigy when the recast is
        /// available. True when one was ended.
        /// </summary>
        internal static bool TryRecast(SimWorld world, PlayerState caster, int slot)
        {
            // OwnedBy is only reached after RecastRules agrees, and End is then given its result
            // as it stands.
            if (!RecastRules.Available(world, caster, slot)) return false;
            End(world, OwnedBy(world, caster.Id), EndReason.Released);
            return true;
        }

        /// <summary>
        /// Whether the Lifeline relation is held for this player: Lifeline is taken and
        /// they are standing within its reach of their own live effigy.
        /// </summary>
        public static bool LifelineActive(SimWorld world, PlayerState player, EffigyState effigy)
        {
            var reach = LifelineReach(world, player, effigy);
            return reach > SimScalar.Zero
                && (player.Position - effigy.Position).LengthSquared <= reach * reach;
        }

        /// <summary>
        /// What Lifeline's extent is with this effigy: its close distance, scaled by the
        /// effigy's own Area. Zero when the relation is not held at all.
        /// </summary>
        public static SimScalar LifelineReach(SimWorld world, PlayerState player,
            EffigyState effigy)
        {
            // Every reason the relation cannot hold comes back as zero reach, and LifelineActive
            // treats zero as not held.
            if (player == null || !player.Alive || effigy == null || !effigy.Alive
                || world.Tick >= effigy.EndTick) return SimScalar.Zero;
            if (CastingSystem.Facet(world, player.Id, FacetId.Lifeline) <= SimScalar.Zero)
                return SimScalar.Zero;
            // Reach is read with the effigy's own slot and the Ice Effigy context, so Area
            // modifiers scoped to that cast widen it from the base of 10.
            var ctx = new StatContext(Element.Frost, AbilityId.IceEffigy, effigy.CastSlot);
            return Builds.SheetFor(world, player.Id)
                .Value(StatId.Area, (SimScalar)10, in ctx);
        }

        /// <summary>
        /// Redirects an inbound hit to the player's effigy when Lifeline is held and the
        /// two are standing together: the attacker is chilled, the effigy takes its cut,
        /// and what is left continues down the player's own pipeline.
        /// Contact tick damage (<paramref name="attacker"/> null) redirects too.
        /// </summary>
        internal static SimScalar RedirectDamage(SimWorld world, PlayerState player,
            EnemyState attacker, SimScalar amount)
        {
            if (CastingSystem.Facet(world, player.Id, FacetId.Lifeline) <= SimScalar.Zero)
                return amount;
            var effigy = OwnedBy(world, player.Id);
            // LifelineActive returns false for a null effigy, so a player with no effigy keeps the
            // whole hit.
            if (!LifelineActive(world, player, effigy)) return amount;

            if (attacker != null && attacker.Targetable)
                StatusSystem.Chill(world, attacker, effigy.OwnerId);
            var share = CastingSystem.Facet(world, player.Id, FacetId.Lifeline);
            // Lifeline's figure is the share sent to the effigy. Deal reports how much it actually
            // absorbed, e.g. 100 at a 0.3 share sends 30; if the effigy has 12 health left, only
            // 12 is taken off and the player still takes 88.
            return amount - Deal(world, effigy, null, amount * share, player.Id);
        }

        /// <summary>
        /// Lands a hit on the effigy, folding the reaction's molten and conflux figures
        /// into the amount first.
        /// </summary>
        public static void Hit(SimWorld world, EffigyState effigy, EnemyState attacker,
            SimScalar amount, ReactedState reacted = ReactedState.None,
            SimScalar moltenAmount = default, SimScalar confluxAmount = default)
        {
            // A Conflux reaction folds in both the molten and conflux figures, any other reaction
            // only the molten one, and no reaction passes the amount through unchanged.
            var done = reacted switch
            {
                ReactedState.Conflux => EffectReactions.Reacted(amount, moltenAmount, confluxAmount),
                ReactedState.None => amount,
                _ => EffectReactions.Reacted(amount, moltenAmount),
            };
            Deal(world, effigy, attacker, done);
        }

        private static SimScalar Deal(SimWorld world, EffigyState effigy, EnemyState attacker,
            SimScalar amount, int redirectedFrom = 0)
        {
            // A hit on an effigy that has already been removed or is dead is taken as zero, so
            // redirected damage falls back on the player in full.
            if (amount <= SimScalar.Zero || !effigy.Alive || !world.Effigies.Contains(effigy))
                return SimScalar.Zero;
            // The Bastion factor at the effigy's spot scales every hit. The returned amount stays
            // on the pre-scale side, which is why the cap divides by scale.
            var scale = PlayerSystem.BastionFactor(world, effigy.Position);
            var dealt = amount * scale;
            // A hit redirected by Lifeline cannot take more than the effigy has left;
            // only the part it could absorb is reported back as taken.
            if (redirectedFrom != 0 && dealt > effigy.Health)
            {
                // With a scale of 0.5 and 10 health left, a redirected 40 would deal 20. It is
                // capped to 10 dealt, which counts as 20 taken.
                amount = effigy.Health / scale;
                dealt = effigy.Health;
            }
            // Bastion's built cut can take what reaches the effigy to nothing; such a
            // hit neither lands nor chills, yet counts as taken in full.
            if (dealt <= SimScalar.Zero) return amount;

            effigy.Health -= dealt;
            world.Emit(new SimEvent(SimEventType.EffigyHit, effigy.Id, effigy.Position,
                attacker != null ? attacker.Id : 0, dealt, Element.None, ReactedState.None,
                AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct,
                redirectedFrom));
            // An attacker without ward is chilled by striking the effigy.
            if (attacker != null && attacker.Alive && attacker.Ward <= SimScalar.Zero)
                StatusSystem.Chill(world, attacker, effigy.OwnerId);
            return amount;
        }

        /// <summary>
        /// An area hit that reached the effigy: the reaction it meets on the effigy's
        /// footprint is folded in, scaled to this share of <paramref name="whole"/>
        /// when a whole is given.
        /// </summary>
        internal static void HitFromArea(SimWorld world, EffigyState effigy, SimScalar amount,
            Element element, bool ticking, int selfId,
            SimScalar whole = default,
            PartnerSide side = PartnerSide.Level, AttackShape shape = AttackShape.Area)
        {
            // Nothing lands on an effigy standing in a Nova circle.
            if (WardenRules.InAnyNovaCircle(world, effigy.Position)) return;
            var onEffigy = Capsule.Circle(effigy.Position, Tuning.EffigyRadius);
            var (reacted, moltenPart, confluxPart) = EnemyReactionSystem.Reaction(world, side,
                element, shape, ticking, selfId, in onEffigy);
            if (reacted == ReactedState.None) { Deal(world, effigy, null, amount); return; }
            // When part of a larger hit lands here, the reaction is worked on the whole and then
            // shared back pro rata, e.g. 30 of a whole of 120 gets a quarter of the combined
            // figure.
            var reference = whole > SimScalar.Zero ? whole : amount;
            var combined = reacted == ReactedState.Conflux
                ? EffectReactions.Reacted(reference, moltenPart, confluxPart)
                : EffectReactions.Reacted(reference, moltenPart);
            Deal(world, effigy, null, whole > SimScalar.Zero && reference > SimScalar.Zero
                ? combined * (amount / reference)
                : combined);
        }

        internal static void Step(SimWorld world)
        {
            // End removes from the list, so i only advances when nothing was removed this pass.
            // That keeps the next effigy from being skipped.
            for (int i = 0; i < world.Effigies.Count;)
            {
                var e = world.Effigies[i];
                int n = world.Effigies.Count;
                if (!e.Alive)
                {
                    End(world, e, EndReason.Spent);
                }
                else if (world.Tick >= e.EndTick)
                {
                    End(world, e, EndReason.Expired);
                }
                else
                {
                    if (Pulses(world, e)) QueuePulse(world, e, e.PulseRadius, e.PulseDamage);
                    Sentinel(world, e);
                }
                if (world.Effigies.Count == n) i++;
            }
        }

        /// <summary>
        /// Whether the effigy answers with Idol's own pulse in this tick — it does every
        /// <see cref="Tuning.FrozenIdolPulseSeconds"/> after its first beat.
        /// </summary>
        private static bool Pulses(SimWorld world, EffigyState effigy)
        {
            // The pulse never fires on the summon tick itself, because Summon already queued that
            // one; after it, one fires every pulse period.
            return effigy.PulseDamage > SimScalar.Zero
                && world.Tick > effigy.StartTick
                && (world.Tick - effigy.StartTick)
                    % Tuning.Ticks(Tuning.FrozenIdolPulseSeconds) == 0;
        }

        /// <summary>
        /// Sentinel's progress adds ten tenths per step, plus the Frostwind bonus that
        /// sits in the effigy's cell; a bolt fires each time the progress crosses a
        /// multiple of the interval.
        /// </summary>
        private static void Sentinel(SimWorld world, EffigyState effigy)
        {
            var period = CastingSystem.Facet(world, effigy.OwnerId, FacetId.Sentinel);
            if (period <= SimScalar.Zero) return;
            if (world.Tick <= effigy.StartTick) return;

            // Progress is kept in tenths of a tick so Frostwind's fractional bonus adds up
            // exactly. Before this tick, base progress was ten tenths lower, and the bonus gained
            // now only counts from this tick on.
            int tenths = (world.Tick - effigy.StartTick) * 10;
            int before = tenths - 10 + effigy.SentinelBonusTime;
            effigy.SentinelBonusTime += CastingSystem.FrostwindBonusTenths(world, effigy.Position);
            int interval = Tuning.Ticks(period) * 10;
            // A bolt fires when this tick's progress enters a new multiple of the interval. A big
            // bonus that skips several multiples still fires only one bolt.
            if ((tenths + effigy.SentinelBonusTime) / interval == before / interval) return;

            var enemy = SentinelTarget(world, effigy);
            // A crossing with nothing in reach is lost and does not carry over.
            if (enemy == null) return;

            // Exactly a Staff bolt — the effigy is where the projectile is cast from.
            var ability = AbilityCatalog.Bolt;
            var ctx = new StatContext(Element.Frost, AbilityId.IceEffigy, effigy.CastSlot);
            var aim = (enemy.Position - effigy.Position).Normalized();
            var at = CastingSystem.ProjectileSpawn(world, effigy.Position, aim,
                Tuning.EffigyRadius + ability.Radius, ability.Radius);
            var sentinel = new EffectState
            {
                Source = AbilityId.IceEffigy,
                Element = Element.Frost,
                Body = Body.Projectile,
                OwnerId = effigy.OwnerId,
                CastSlot = effigy.CastSlot,
                Position = at,
                PreviousPosition = at,
                Direction = aim,
                Speed = ability.Speed,
                Radius = ability.Radius,
                Damage = Builds.SheetFor(world, effigy.OwnerId)
                    .Value(StatId.Damage, Tuning.SentinelDamage, in ctx),
                DamageIncreased = effigy.DamageIncreased,
                StartTick = world.Tick,
                EndTick = world.Tick + ability.ReachTicks(ability.Radius) + 1,
            };
            CastingSystem.ApplyBoltFacets(world, sentinel);
            // A homing bolt locks its target as it spawns.
            if (sentinel.HomingHeading != Vec2.Zero)
                EffectSystem.LockBoltTarget(world, sentinel);
            world.AddEffect(sentinel);
        }

        /// <summary>
        /// The nearest live, targetable enemy within Basic reach of the effigy. Null
        /// when nothing is in reach.
        /// </summary>
        public static EnemyState SentinelTarget(SimWorld world, EffigyState effigy)
        {
            if (world == null || effigy == null) return null;
            EnemyState best = null;
            // The search starts at Basic reach squared, so only enemies strictly inside it are
            // picked. On equal distance the earlier enemy in the list wins.
            var bestD2 = Tuning.BasicReach * Tuning.BasicReach;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var e = world.Enemies[i];
                if (e.Alive && e.Targetable)
                {
                    var d2 = (e.Position - effigy.Position).LengthSquared;
                    if (d2 < bestD2) { bestD2 = d2; best = e; }
                }
            }
            return best;
        }

        /// <summary>
        /// A new phase takes every effigy down without a shatter and without Entomb.
        /// </summary>
        internal static void Clear(SimWorld world)
        {
            // Each End removes the first effigy, so the loop always ends.
            while (world.Effigies.Count > 0)
                End(world, world.Effigies[0], EndReason.OwnerGone, burst: false);
        }

        internal static void RemoveOwnedBy(SimWorld world, int ownerId)
        {
            var e = OwnedBy(world, ownerId);
            if (e != null) End(world, e, EndReason.OwnerGone, burst: false);
        }

        internal static EffigyState OwnedBy(SimWorld world, int ownerId)
        {
            for (int i = 0; i < world.Effigies.Count; i++)
                if (world.Effigies[i].OwnerId == ownerId) return world.Effigies[i];
            return null;
        }

        private static void End(SimWorld world, EffigyState effigy, EndReason reason,
            bool burst = true)
        {
            // The effigy is removed before the burst and Entomb run, so later hits from those
            // effects cannot land on it.
            world.Effigies.Remove(effigy);
            world.ForgetEffigyFlow(effigy.Id);
            var shatters = burst && effigy.Bursts;
            world.Emit(new SimEvent(SimEventType.EffigyEnded, effigy.Id, effigy.Position,
                (int)reason, shatters ? SimScalar.One : SimScalar.Zero), null, effigy);
            if (shatters) QueueBurst(world, effigy);
            // Entomb follows the burst flag and not Bursts, so an effigy with Entomb but no
            // shatter still freezes on expiry, release or spending.
            if (burst) Entomb(world, effigy);
        }

        /// <summary>
        /// Entomb freezes every enemy within the shatter radius when the effigy ends,
        /// for the facet's duration. Not on a replacement or a phase clear, which do
        /// not pass here at all.
        /// </summary>
        private static void Entomb(SimWorld world, EffigyState effigy)
        {
            var duration = CastingSystem.Facet(world, effigy.OwnerId, FacetId.Entomb);
            if (duration <= SimScalar.Zero) return;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var e = world.Enemies[i];
                // Uses the shatter radius, which Summon sets when shatter or Entomb is taken.
                if (!e.Alive || Vec2.Distance(e.Position, effigy.Position)
                    > effigy.ShatterRadius + e.Radius) continue;
                StatusSystem.FreezeFor(world, e, effigy.OwnerId, duration);
            }
        }

        /// <summary>
        /// The shatter is a frost burst at the effigy's position, with its shatter
        /// radius and damage.
        /// </summary>
        private static void QueueBurst(SimWorld world, EffigyState effigy)
        {
            world.AddEffect(new EffectState
            {
                Source = AbilityId.IceEffigy,
                Element = Element.Frost,
                Body = Body.Burst,
                OwnerId = effigy.OwnerId,
                CastSlot = effigy.CastSlot,
                Position = effigy.Position,
                PreviousPosition = effigy.Position,
                Radius = effigy.ShatterRadius,
                Damage = effigy.ShatterDamage,
                DamageIncreased = effigy.DamageIncreased,
                FireTick = world.Tick,
                StartTick = world.Tick,
                EndTick = world.Tick,
            });
        }

        private static void QueuePulse(SimWorld world, EffigyState effigy, SimScalar radius,
            SimScalar damage)
        {
            world.AddEffect(new EffectState
            {
                Source = AbilityId.IceEffigy,
                Element = Element.Frost,
                Body = Body.Burst,
                OwnerId = effigy.OwnerId,
                CastSlot = effigy.CastSlot,
                Position = effigy.Position,
                PreviousPosition = effigy.Position,
                Radius = radius,
                Damage = damage,
                DamageIncreased = effigy.DamageIncreased,
                FireTick = world.Tick,
                StartTick = world.Tick,
                EndTick = world.Tick,
                EffigyPulse = true,
            });
        }
    }
}
