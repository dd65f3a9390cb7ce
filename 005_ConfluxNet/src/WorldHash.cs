/*
 * Reduces a SimWorld to one 64-bit fingerprint by feeding its state, value by value, through
 * FNV-1a. Of walks the world in a fixed order of sections and passes each piece to an overloaded
 * private Mix. The typed overloads break records into smaller values until everything reaches the
 * int, bool and byte overloads, and every byte then goes through the single-byte step that updates
 * the running hash. The only shared state is that ulong, passed by ref through every call, so the
 * order of the Mix calls is part of the result. Several blocks depend on their content and add
 * nothing while their values sit at rest.
 */
namespace Conflux.Net {
    using System;
    using Conflux.Sim;

    /// <summary>
    /// FNV-1a over every bit of world state that can influence the simulation. Used by desync
    /// detection. If a field gets added to sim state and forgotten here, a desync hides. That is
    /// the cost of doing it by hand, accepted in exchange for zero reflection in the hot path.
    /// </summary>
    public static class WorldHash {
        /// <summary>
        /// The FNV-1a 64-bit offset basis. Every hash starts here, so a stream with no bytes would
        /// return this value unchanged.
        /// </summary>
        const ulong Offset = 14695981039346656037UL;

        /// <summary>
        /// The FNV 64-bit prime. The byte step multiplies by it after each byte is XORed in, which
        /// spreads every input byte across all 64 bits.
        /// </summary>
        const ulong Prime = 1099511628211UL;

        /// <summary>
        /// Threads one accumulator through every section in a fixed order and returns it. Two
        /// worlds match only when they feed the same byte sequence. Moving, adding or removing a
        /// call therefore changes the hash for every world, not only for worlds where that field
        /// differs. The method only reads the world; nothing is written back.
        /// </summary>
        public static ulong Of(SimWorld world) {
            ulong h = Offset;
            // World-level scalars come first: tick, id counter, enemy scale and random state, then
            // the flow's built tick. Each one reaches the matching Mix overload for its type.
            Mix(ref h, world.Tick);
            Mix(ref h, world.NextIdPeek);
            Mix(ref h, world.EnemyScale);
            Mix(ref h, world.RandomState);
            Mix(ref h, world.Flow.BuiltTick);
            // Each list is preceded by its count, so one list's elements cannot run into the next
            // list's bytes. For example, two players followed by one enemy and three players
            // followed by none give different counts, even before any element bytes are compared.
            Mix(ref h, world.Players.Count);
            for (int i = 0; i < world.Players.Count; i++) Mix(ref h, world.Players[i]);
            Mix(ref h, world.Enemies.Count);
            for (int i = 0; i < world.Enemies.Count; i++) Mix(ref h, world.Enemies[i]);
            Mix(ref h, world.Effects.Count);
            // Effects are the only records that also receive the world, because their hit tracking
            // is hashed against the current enemy list rather than by enumerating the set itself.
            for (int i = 0; i < world.Effects.Count; i++) Mix(ref h, world.Effects[i], world);
            // RecentBursts drives client animation queues, but it is still replicated world
            // state: the host trims it and reads it for age, so old bursts are not pure cosmetics.
            Mix(ref h, world.RecentBursts.Count);
            // Each burst contributes its id, element, the shape's A, B and radius, its hit value
            // and its fired tick, always in that order.
            foreach (RecentBurst burst in world.RecentBursts) {
                RecentBurst value = burst;
                Mix(ref h, value.Id);
                Mix(ref h, (int)value.Element);
                Mix(ref h, value.Shape.A);
                Mix(ref h, value.Shape.B);
                Mix(ref h, value.Shape.Radius);
                Mix(ref h, value.HitValue);
                Mix(ref h, value.FiredTick);
            }
            Mix(ref h, world.Hostiles.Count);
            for (int i = 0; i < world.Hostiles.Count; i++) Mix(ref h, world.Hostiles[i]);
            // The whole delivery block is skipped, including its count, when there are no
            // deliveries. An empty list therefore adds no bytes at all, unlike the other lists,
            // which always add at least their count.
            if (world.EnemyDeliveries.Count > 0) {
                // A fixed four-byte marker opens the block. It puts a recognisable run of bytes in
                // front of the delivery data whenever the block is present.
                Mix(ref h, 0x4445_4C49);
                Mix(ref h, world.EnemyDeliveries.Count);
                foreach (EnemyDeliveryState delivery in world.EnemyDeliveries) {
                    Mix(ref h, delivery.Id);
                    Mix(ref h, delivery.OwnerId);
                    Mix(ref h, delivery.TargetId);
                    Mix(ref h, delivery.ReleaseTick);
                    Mix(ref h, delivery.ArrivalTick);
                    Mix(ref h, (int)delivery.Kind);
                    Mix(ref h, delivery.Origin);
                    Mix(ref h, delivery.Point);
                    Mix(ref h, (int)delivery.Element);
                    Mix(ref h, delivery.Amount);
                    // HitMask is always hashed for ShieldWave deliveries, even at zero. For other kinds
                    // it is hashed only when nonzero, so those keep their earlier byte stream.
                    if (delivery.Kind == EnemyDeliveryKind.ShieldWave || delivery.HitMask != 0) {
                        // Mixed as the last value of each delivery, after Amount. A nonzero mask
                        // on any kind still reaches the hash.
                        Mix(ref h, delivery.HitMask);
                    }
                }
            }
            // Pickups, hazards, the two hazard timers, grates and pending splits follow the same
            // pattern: count, then elements in list order.
            Mix(ref h, world.Pickups.Count);
            for (int i = 0; i < world.Pickups.Count; i++) Mix(ref h, world.Pickups[i]);
            Mix(ref h, world.Hazards.Count);
            for (int i = 0; i < world.Hazards.Count; i++) Mix(ref h, world.Hazards[i]);
            Mix(ref h, world.NextLavaTick);
            Mix(ref h, world.NextStrikeTick);
            Mix(ref h, world.Grates.Count);
            for (int i = 0; i < world.Grates.Count; i++) Mix(ref h, world.Grates[i]);
            Mix(ref h, world.PendingSplits.Count);
            for (int i = 0; i < world.PendingSplits.Count; i++) Mix(ref h, world.PendingSplits[i]);

            // Special rooms. Gated exactly like Run's so rooms new to the NEXT build don't move
            // this build's fingerprint any more than the protocol version already has. Otherwise
            // every desync check would show 2/4 for a whole patch window.
            if (world.BarrelSpots.Count != 0 || world.NextBarrelRefillTick != 0) {
                Mix(ref h, world.NextBarrelRefillTick);
                Mix(ref h, world.BarrelSpots.Count);
                foreach (BarrelSpot spot in world.BarrelSpots) {
                    Mix(ref h, spot.Position);
                    Mix(ref h, spot.Health);
                    Mix(ref h, spot.FuseTick);
                    Mix(ref h, spot.RefillTick);
                    Mix(ref h, spot.CueTick);
                }
            }
            Mix(ref h, world.Effigies.Count);
            for (int i = 0; i < world.Effigies.Count; i++) Mix(ref h, world.Effigies[i]);
            Mix(ref h, world.Orbits.Count);
            for (int i = 0; i < world.Orbits.Count; i++) Mix(ref h, world.Orbits[i]);
            // Optional singletons are written as a presence byte followed by their contents only
            // when present. Null therefore hashes differently from a present object whose fields
            // are all at defaults.
            Mix(ref h, world.Warden != null);
            if (world.Warden != null) Mix(ref h, world.Warden);
            Mix(ref h, world.Boss != null);
            if (world.Boss != null) Mix(ref h, world.Boss);
            Mix(ref h, world.Director != null);
            if (world.Director != null) {
                Mix(ref h, world.Director.Room);
                Mix(ref h, world.Director.Floor);
                Mix(ref h, world.Director.Wave);
                Mix(ref h, world.Director.WaveStartTick);
                Mix(ref h, world.Director.Cleared);
                Mix(ref h, world.Director.PendingCount);
                // Queued orders are read by index through QueuedOrderAt, up to QueuedCount, after
                // that count has itself been mixed.
                int queued = world.Director.QueuedCount;
                Mix(ref h, queued);
                for (int i = 0; i < queued; i++) {
                    WaveOrder order = world.Director.QueuedOrderAt(i);
                    Mix(ref h, (int)order.Kind);
                    Mix(ref h, order.Wave);
                    // OrbitalDrop adds one byte of 1 only when it is set. False adds nothing, so
                    // an order without the flag produces the same bytes as kind and wave alone.
                    if (order.OrbitalDrop) Mix(ref h, true);
                }
                // Fixed elite orders use the same layout per order, read through FixedOrderAt up
                // to EliteCount.
                int elites = world.Director.EliteCount;
                Mix(ref h, elites);
                for (int i = 0; i < elites; i++) {
                    WaveOrder order = world.Director.FixedOrderAt(i);
                    Mix(ref h, (int)order.Kind);
                    Mix(ref h, order.Wave);
                    if (order.OrbitalDrop) Mix(ref h, true);
                }
            }

            // The RunState overload checks for null itself and writes its own presence byte, so no
            // check is needed here.
            Mix(ref h, world.Run);

            Mix(ref h, world.Hub != null);
            if (world.Hub != null) {
                Mix(ref h, world.Hub.Portal);
                Mix(ref h, world.Hub.RunGateRadius);
                Mix(ref h, world.Hub.CountdownEndTick);
                // The flag and a Vec2 are always mixed, using Vec2.Zero when there is no portal.
                // The stream length does not depend on the portal, and the flag tells a missing
                // portal apart from one placed at the origin.
                Mix(ref h, world.Hub.PracticePortal.HasValue);
                Mix(ref h, world.Hub.PracticePortal ?? Vec2.Zero);
                Mix(ref h, world.Hub.PracticeFacing);
                Mix(ref h, world.Hub.VotedZone);
            }
            return h;
        }

        /// <summary>
        /// Mixes a player in a fixed field order. Most values are always present; a few trailing
        /// ones are added only when they are nonzero or set.
        /// </summary>
        static void Mix(ref ulong h, PlayerState p) {
            Mix(ref h, p.Id);
            Mix(ref h, p.Position);
            Mix(ref h, p.AimPoint);
            Mix(ref h, p.Facing);
            Mix(ref h, p.Health);
            Mix(ref h, p.MaxHealth);
            // Exactly four slots and four cooldowns are read. Both collections must hold at least
            // four entries, and entries past index 3 never reach the hash.
            for (int i = 0; i < 4; i++) Mix(ref h, (int)p.Slots[i]);
            for (int i = 0; i < 4; i++) Mix(ref h, p.CooldownReadyTick[i]);
            Mix(ref h, p.DashCharges);
            Mix(ref h, p.DashRechargeTicks);
            Mix(ref h, p.DashEndTick);
            Mix(ref h, p.InvulnerableEndTick);
            Mix(ref h, p.DashDirection);
            Mix(ref h, p.ChannelEffectId);
            Mix(ref h, p.ChannelSlot);
            Mix(ref h, p.UltimateCooldown);
            // Tempest state gated so a no-ult game's fingerprint (a matrix axis about to live
            // alongside a future build) moves only with protocol bumps, same rule as
            // Unyielding's.
            Mix(ref h, p.TempestEndTick);
            Mix(ref h, p.TempestNextTick);
            // Only the target id and the streak depend on this condition; the two tick fields
            // above are always mixed. When either value is nonzero, the tag goes in first, then
            // both values.
            if (p.TempestTargetId != 0 || p.TempestStreak != 0) {
                // Each character's code is shifted into one byte of an int, giving a four-byte tag
                // that marks the start of this optional block in the stream.
                Mix(ref h, 'T' << 24 | 'E' << 16 | 'M' << 8 | 'P');
                Mix(ref h, p.TempestTargetId);
                Mix(ref h, p.TempestStreak);
            }
            Mix(ref h, p.EchoTick);
            Mix(ref h, p.RootedUntilTick);
            Mix(ref h, p.DashStart);
            Mix(ref h, p.HubClass);
            Mix(ref h, p.Ready);
            Mix(ref h, p.EmberPending);
            Mix(ref h, (int)p.PreviousHeld);

            Mix(ref h, p.ChillEndTick);
            Mix(ref h, p.ShockedEndTick);
            Mix(ref h, p.BurnStored);
            Mix(ref h, p.BurnTicksLeft);
            Mix(ref h, p.BurnNextTick);
            Mix(ref h, p.PushVelocity);
            Mix(ref h, p.EchoLeft);
            Mix(ref h, p.Ward);
            Mix(ref h, p.RegainPool);
            Mix(ref h, p.RegainTicksLeft);
            Mix(ref h, p.RallyEndTick);
            Mix(ref h, p.RallySpeed);
            Mix(ref h, p.RallyDamage);
            Mix(ref h, p.FrostShellReadyTick);
            Mix(ref h, p.VeilRefundReadyTick);
            Mix(ref h, (int)p.ResetWaitsForPress);
            Mix(ref h, p.BlindEndTick);
            Mix(ref h, p.BrittleEndTick);
            Mix(ref h, p.VolatileEndTick);
            Mix(ref h, p.VolatileDamage);
            Mix(ref h, (int)p.DodgedSourceKey);
            // UnyieldingEndTick adds its four bytes only when it is nonzero.
            if (p.UnyieldingEndTick != 0) Mix(ref h, p.UnyieldingEndTick);
            // A true DashDodged mixes the int 1, which is four bytes. False adds nothing.
            if (p.DashDodged) Mix(ref h, 1);
            // FrostWind cooldown remainders for the next install's recast reset, hashed only
            // while nonzero.
            if (p.FrostwindCooldownRemainders != 0) Mix(ref h, p.FrostwindCooldownRemainders);
        }

        /// <summary>
        /// Mixes the AI attack, stage and the start and end ticks of the current state. The enemy,
        /// warden and boss overloads all start with this.
        /// </summary>
        static void Mix(ref ulong h, AiState ai) {
            Mix(ref h, (int)ai.State.Attack);
            Mix(ref h, (int)ai.State.Stage);
            Mix(ref h, ai.StateStartTick);
            Mix(ref h, ai.StateEndTick);
        }

        /// <summary>
        /// Mixes an enemy, starting with its AI state and then its identity, movement, combat and
        /// status fields. The trailing blocks are added only when their content is active.
        /// </summary>
        static void Mix(ref ulong h, EnemyState e) {
            Mix(ref h, e.Ai);
            Mix(ref h, e.Id);
            Mix(ref h, (int)e.Kind);
            Mix(ref h, e.Position);
            Mix(ref h, e.Velocity);
            Mix(ref h, e.Radius);
            Mix(ref h, e.Speed);
            Mix(ref h, e.Health);
            Mix(ref h, e.MaxHealth);
            Mix(ref h, e.AttackDamage);
            Mix(ref h, e.AttackIntervalTicks);
            Mix(ref h, e.NextAttackTick);
            Mix(ref h, (int)e.Attack);
            Mix(ref h, e.TriggerGap);
            Mix(ref h, e.WindUpTicks);
            Mix(ref h, e.Price);
            Mix(ref h, e.Shielded);
            Mix(ref h, e.ShieldOffset);
            Mix(ref h, (int)e.Modifier);
            Mix(ref h, e.Ward);
            Mix(ref h, e.MaxWard);
            Mix(ref h, e.Wave);
            Mix(ref h, e.LastHitBy);
            Mix(ref h, e.Facing);
            // Telegraph anchors: commitment state the client reads to draw the wind-up. Explicit
            // fields, changelog rule.
            Mix(ref h, e.AttackOrigin);
            Mix(ref h, e.AttackDirection);
            // Aim lock's id, the twin of the two anchors above.
            Mix(ref h, e.AttackTargetId);
            Mix(ref h, e.ChaseTargetId);
            Mix(ref h, e.Heavy);
            Mix(ref h, e.Exploded);
            Mix(ref h, e.WanderDirection);
            Mix(ref h, e.NextWanderTick);
            Mix(ref h, e.BurnNextTick);
            // Burn state is held in four parallel slots of stored amount, ticks left and source.
            // Each array must have at least four entries, and only the first four are hashed.
            for (int i = 0; i < 4; i++) Mix(ref h, e.BurnStored[i]);
            for (int i = 0; i < 4; i++) Mix(ref h, e.BurnTicksLeft[i]);
            for (int i = 0; i < 4; i++) Mix(ref h, (int)e.BurnSources[i]);
            Mix(ref h, e.ChillEndTick);
            Mix(ref h, e.ChillSlow);
            Mix(ref h, e.ChillStacks);
            Mix(ref h, e.ChillStackSlow);
            Mix(ref h, e.ChillFrostbound);
            Mix(ref h, e.ShockedEndTick);
            Mix(ref h, e.ShockEffect);
            Mix(ref h, e.ShockOwnerId);
            Mix(ref h, e.ShockConduction);
            Mix(ref h, e.ShockRange);
            Mix(ref h, e.VolatileEndTick);
            Mix(ref h, e.VolatileDamage);
            Mix(ref h, e.VolatileOwnerId);
            Mix(ref h, (int)e.VolatileElement);
            Mix(ref h, e.BlindEndTick);
            Mix(ref h, e.BlindVision);
            Mix(ref h, e.BlindOwnerId);
            Mix(ref h, (int)e.BlindElement);
            Mix(ref h, e.BrittleEndTick);
            Mix(ref h, e.BrittleEffect);
            Mix(ref h, e.BrittleOwnerId);
            Mix(ref h, (int)e.BrittleElement);
            Mix(ref h, e.FreezeEndTick);
            Mix(ref h, e.FreezeImmuneEndTick);
            Mix(ref h, e.WhiteoutTicks);
            // Icebreak marks join the hash, behind their own tag, only when nonzero.
            if (e.IcebreakMarks != 0) {
                Mix(ref h, 'I' << 24 | 'C' << 16 | 'E' << 8 | 'B');
                Mix(ref h, e.IcebreakMarks);
            }
            Mix(ref h, e.AttackPoint);
            Mix(ref h, e.StunEndTick);
            Mix(ref h, e.RushHits);
            Mix(ref h, e.MarkEndTick);
            Mix(ref h, e.MarkEffect);
            Mix(ref h, e.BrandEndTick);
            Mix(ref h, e.BrandEffect);
            Mix(ref h, e.TauntTargetId);
            // Buff state is gated so rooms without buffers move no fingerprint.
            if (e.EmpoweredEndTick != 0 || e.GuardedEndTick != 0 || e.HastenedEndTick != 0 || e.AttackMultiplier != SimScalar.One || e.HealTargets[0] != 0 || e.HealTargets[1] != 0 || e.HealTargets[2] != 0) {
                Mix(ref h, 'B' << 24 | 'O' << 16 | 'O' << 8 | 'N');
                Mix(ref h, e.EmpoweredEndTick);
                Mix(ref h, e.GuardedEndTick);
                Mix(ref h, e.HastenedEndTick);
                Mix(ref h, e.AttackMultiplier);
                for (int i = 0; i < 3; i++) Mix(ref h, e.HealTargets[i]);
            }
            // Elemental affinity, gated.
            if (e.ElementalAffinity != Element.None) {
                // A separate tag for the affinity block, so it cannot line up with the buff block
                // above when only one of the two is present.
                Mix(ref h, 'E' << 24 | 'L' << 16 | 'I' << 8 | 'T');
                Mix(ref h, (int)e.ElementalAffinity);
            }
        }

        /// <summary>
        /// Mixes an effect's fields in a fixed order, then its hit set and labelled partners. The
        /// world is needed only to walk the enemy list for hit membership.
        /// </summary>
        static void Mix(ref ulong h, EffectState f, SimWorld world) {
            Mix(ref h, f.Id);
            Mix(ref h, (int)f.Source);
            Mix(ref h, (int)f.Element);
            Mix(ref h, (int)f.Body);
            Mix(ref h, f.OwnerId);
            Mix(ref h, (int)f.Reacted);
            Mix(ref h, f.HasReacted);
            Mix(ref h, f.ReactionB);
            Mix(ref h, f.ReactionC);
            Mix(ref h, f.Position);
            Mix(ref h, f.PreviousPosition);
            Mix(ref h, f.Direction);
            Mix(ref h, f.LineHalf);
            Mix(ref h, f.Speed);
            Mix(ref h, f.Radius);
            Mix(ref h, f.Length);
            Mix(ref h, f.Damage);
            Mix(ref h, f.DamageIncreased);
            Mix(ref h, f.SplashRadius);
            Mix(ref h, f.Knockback);
            Mix(ref h, f.Velocity);
            Mix(ref h, f.StartTick);
            Mix(ref h, f.Bounces);
            Mix(ref h, f.HitsOnce);
            Mix(ref h, f.Ramps);
            Mix(ref h, f.RampRate);
            Mix(ref h, f.RampCapTicks);
            Mix(ref h, f.TickIntervalTicks);
            Mix(ref h, f.NextHitTick);
            Mix(ref h, f.EndTick);
            Mix(ref h, f.FireTick);
            Mix(ref h, f.HitsLeft);
            Mix(ref h, f.Fired);
            Mix(ref h, f.Dead);
            Mix(ref h, f.EndsThisTick);
            Mix(ref h, (int)f.EndReason);
            Mix(ref h, f.HoldSlot);
            Mix(ref h, f.HoldsUltimateCooldown);
            Mix(ref h, f.CastSlot);
            Mix(ref h, f.EffigyPulse);
            Mix(ref h, f.Forked);
            Mix(ref h, f.FiringLine);
            // Homing ball fields.
            Mix(ref h, f.HomingHeading);
            Mix(ref h, f.HomingTargetId);
            Mix(ref h, f.FrostImbuerId);
            Mix(ref h, f.ImbuedFreezeSeconds);
            Mix(ref h, f.BeamSpread);
            Mix(ref h, f.CastGroup);
            Mix(ref h, f.TrailId);
            Mix(ref h, f.ParentEffectId);
            // The hit set is hashed as its count, then one membership byte per current enemy in
            // world order, so the set's own iteration order never matters. Example: enemies 7, 9,
            // 12 and hits {12, 7} give count 2, then bytes 1, 0, 1. Ids of enemies no longer in
            // the world change only the count.
            Mix(ref h, f.HitEnemies.Count);
            for (int i = 0; i < world.Enemies.Count; i++) Mix(ref h, f.HitEnemies.Contains(world.Enemies[i].Id));
            Mix(ref h, f.LabelledPartners.Count);
            // Partners are mixed in list order after their count, so the same partners in a
            // different order hash differently.
            for (int i = 0; i < f.LabelledPartners.Count; i++) Mix(ref h, f.LabelledPartners[i]);
        }

        /// <summary>
        /// Mixes a hostile projectile's always-present fields, then the optional reflection block.
        /// </summary>
        static void Mix(ref ulong h, HostileState s) {
            Mix(ref h, s.Id);
            Mix(ref h, s.OwnerId);
            Mix(ref h, s.Position);
            Mix(ref h, s.Direction);
            Mix(ref h, s.Speed);
            Mix(ref h, s.Radius);
            Mix(ref h, s.Damage);
            Mix(ref h, s.Travelled);
            Mix(ref h, s.TargetId);
            Mix(ref h, s.Dead);
            Mix(ref h, s.Range);
            Mix(ref h, s.Shard);
            Mix(ref h, (int)s.BossShot);
            Mix(ref h, (int)s.Reacted);
            Mix(ref h, s.ReactionB);
            Mix(ref h, s.ReactionC);
            // ReflectedElement, gated on content alone so every no-reflector game keeps its
            // fingerprint; the window end joins the same gate.
            if (s.ReflectedElement != Element.None || s.EndTick != 0) {
                // A four-byte tag marks the optional reflection block, which carries the element
                // and the window end.
                Mix(ref h, 'R' << 24 | 'E' << 16 | 'F' << 8 | 'L');
                Mix(ref h, (int)s.ReflectedElement);
                Mix(ref h, s.EndTick);
            }
        }

        /// <summary>
        /// A pickup contributes its id, position, end tick and heal fraction.
        /// </summary>
        static void Mix(ref ulong h, PickupState p) {
            Mix(ref h, p.Id);
            Mix(ref h, p.Position);
            Mix(ref h, p.EndTick);
            Mix(ref h, p.HealFraction);
        }

        /// <summary>
        /// Mixes an effigy's fields in order. The sentinel bonus sits between the pulse radius and
        /// the burst count, and is included only when nonzero.
        /// </summary>
        static void Mix(ref ulong h, EffigyState e) {
            Mix(ref h, e.Id);
            Mix(ref h, e.OwnerId);
            Mix(ref h, e.CastSlot);
            Mix(ref h, e.StartTick);
            Mix(ref h, e.EndTick);
            Mix(ref h, e.Position);
            Mix(ref h, e.Health);
            Mix(ref h, e.MaxHealth);
            Mix(ref h, e.ShatterDamage);
            Mix(ref h, e.DamageIncreased);
            Mix(ref h, e.ShatterRadius);
            Mix(ref h, e.PulseDamage);
            Mix(ref h, e.PulseRadius);
            // Forked-time accrual, gated zero: it joins this hash only while nonzero, so solo
            // games (always 0 on Sentinel) keep their fingerprint.
            if (e.SentinelBonusTime != 0) Mix(ref h, e.SentinelBonusTime);
            Mix(ref h, e.Bursts);
            Mix(ref h, e.Recastable);
        }

        /// <summary>
        /// An orbit's scalars come first, then its marks and its partners, each list preceded by
        /// its count.
        /// </summary>
        static void Mix(ref ulong h, OrbitState o) {
            Mix(ref h, o.Id);
            Mix(ref h, o.OwnerId);
            Mix(ref h, o.CastSlot);
            Mix(ref h, o.StartTick);
            Mix(ref h, o.EndTick);
            Mix(ref h, o.OrbCount);
            Mix(ref h, o.ThrownMask);
            Mix(ref h, o.Damage);
            Mix(ref h, o.DamageIncreased);
            Mix(ref h, o.HitRadius);
            Mix(ref h, o.Slingshot);
            Mix(ref h, o.Marks.Count);
            for (int i = 0; i < o.Marks.Count; i++) {
                // Each mark adds three values: orb, enemy id and tick.
                Mix(ref h, o.Marks[i].Orb);
                Mix(ref h, o.Marks[i].EnemyId);
                Mix(ref h, o.Marks[i].Tick);
            }
            // Mirror partners: explicit packed ids, insertion order.
            Mix(ref h, o.LabelledPartners.Count);
            for (int i = 0; i < o.LabelledPartners.Count; i++) Mix(ref h, o.LabelledPartners[i]);
        }

        /// <summary>
        /// Mixes the warden, starting with its AI state. Its lists (marks, ring hits, hold domes,
        /// collapse hits and collapse origins) are each preceded by their count.
        /// </summary>
        static void Mix(ref ulong h, WardenState w) {
            Mix(ref h, w.Ai);
            Mix(ref h, w.EnemyId);
            Mix(ref h, w.Floor);
            Mix(ref h, w.Rift);
            Mix(ref h, (int)w.Phase);
            Mix(ref h, (int)w.Current);
            Mix(ref h, w.AttacksStarted);
            Mix(ref h, w.WindUpStartTick);
            Mix(ref h, w.NextAttackTick);
            Mix(ref h, (int)w.LastAttack);
            Mix(ref h, w.TargetId);
            Mix(ref h, w.FocusId);
            Mix(ref h, w.Aim);
            Mix(ref h, w.Facing);
            Mix(ref h, w.Marks.Count);
            for (int i = 0; i < w.Marks.Count; i++) Mix(ref h, w.Marks[i]);
            Mix(ref h, w.RingHit.Count);
            for (int i = 0; i < w.RingHit.Count; i++) Mix(ref h, w.RingHit[i]);
            Mix(ref h, w.Stagger);
            Mix(ref h, w.HoldDomes.Count);
            for (int i = 0; i < w.HoldDomes.Count; i++) Mix(ref h, w.HoldDomes[i]);
            Mix(ref h, w.CollapseHit.Count);
            for (int i = 0; i < w.CollapseHit.Count; i++) Mix(ref h, w.CollapseHit[i]);
            Mix(ref h, w.CollapseOrigins.Count);
            for (int i = 0; i < w.CollapseOrigins.Count; i++) Mix(ref h, w.CollapseOrigins[i]);
            Mix(ref h, w.DomesHeld);
            Mix(ref h, w.HoldDone);
            Mix(ref h, w.UltimateDone);
            Mix(ref h, w.TurnResumeTick);
            Mix(ref h, w.NovaWindAngle);
            Mix(ref h, w.RingStartTick);
            Mix(ref h, w.RingCentre);
            Mix(ref h, w.TeleportDue);
            Mix(ref h, w.TeleportTo);
            Mix(ref h, w.Encounter);
            Mix(ref h, w.SinkEndTick);
            Mix(ref h, w.RiseTick);
            Mix(ref h, w.Chain);
        }

        /// <summary>
        /// Mixes a boss, starting with its AI state. The nested chain, lich and hound states follow
        /// at the end.
        /// </summary>
        static void Mix(ref ulong h, BossState b) {
            Mix(ref h, b.Ai);
            Mix(ref h, (int)b.Kind);
            Mix(ref h, b.EnemyId);
            Mix(ref h, b.Floor);
            Mix(ref h, b.Encounter);
            Mix(ref h, b.Seat);

            // When OnAi is set, intro end, attack, wind-up end, attack end, stagger end,
            // invulnerable end and rift stage are all left out. The AI state at the top and every
            // other field are always mixed.
            if (!b.OnAi) Mix(ref h, b.IntroEndTick);
            Mix(ref h, (int)b.Phase);

            if (!b.OnAi) Mix(ref h, (int)b.Attack);
            Mix(ref h, b.WindUpStartTick);
            if (!b.OnAi) Mix(ref h, b.WindUpEndTick);
            if (!b.OnAi) Mix(ref h, b.AttackEndTick);
            Mix(ref h, b.NextAttackTick);
            Mix(ref h, (int)b.LastAttack);
            Mix(ref h, b.AttacksStarted);
            Mix(ref h, b.SignatureUsed);
            Mix(ref h, b.UltimateDone);
            Mix(ref h, b.TargetId);
            Mix(ref h, b.LastTargetId);
            Mix(ref h, b.Aim);
            Mix(ref h, b.Facing);
            Mix(ref h, b.TurnResumeTick);
            Mix(ref h, b.Marks.Count);
            for (int i = 0; i < b.Marks.Count; i++) Mix(ref h, b.Marks[i]);
            Mix(ref h, b.RingHit.Count);
            for (int i = 0; i < b.RingHit.Count; i++) Mix(ref h, b.RingHit[i]);
            Mix(ref h, b.Stagger);
            Mix(ref h, b.LastFillTick);
            if (!b.OnAi) Mix(ref h, b.StaggerEndTick);
            if (!b.OnAi) Mix(ref h, b.InvulnerableEndTick);
            Mix(ref h, b.DazeEndTick);
            if (!b.OnAi) Mix(ref h, b.RiftStage);
            Mix(ref h, b.SinkEndTick);
            Mix(ref h, b.RiseTick);
            Mix(ref h, b.PhaseChanges);
            Mix(ref h, b.Goal);
            Mix(ref h, b.FocusId);
            Mix(ref h, b.FocusEndTick);
            Mix(ref h, b.BlockedSinceTick);
            Mix(ref h, b.StuckSinceTick);
            Mix(ref h, b.LastProgressPos);
            Mix(ref h, b.LoopSign);
            Mix(ref h, b.BlinkLandTick);
            Mix(ref h, b.BlinkTo);
            Mix(ref h, b.ChargeEndTick);
            Mix(ref h, b.ChargeTo);
            Mix(ref h, b.ChargeHit.Count);
            for (int i = 0; i < b.ChargeHit.Count; i++) Mix(ref h, b.ChargeHit[i]);
            Mix(ref h, b.Pillars);
            // StackDownUntilTick is walked over its whole length with no count in front, so only
            // its elements enter the hash.
            for (int i = 0; i < b.StackDownUntilTick.Length; i++) Mix(ref h, b.StackDownUntilTick[i]);
            Mix(ref h, b.ChargeLeg);
            Mix(ref h, b.SidestepEndTick);
            Mix(ref h, b.StuckStage);
            Mix(ref h, b.SecondRingHit.Count);
            for (int i = 0; i < b.SecondRingHit.Count; i++) Mix(ref h, b.SecondRingHit[i]);
            Mix(ref h, b.ForgeAttacksStarted);
            Mix(ref h, b.Chain);
            Mix(ref h, b.Lich);
            // Hound state is hashed for every boss kind, like the lich state above, with no
            // presence byte.
            Mix(ref h, b.Hound);
        }

        /// <summary>
        /// Mixes hound state for the boss. Trails, hit lists, orbs and books are each preceded by
        /// their count.
        /// </summary>
        static void Mix(ref ulong h, HoundState s) {
            Mix(ref h, s.Origin);
            Mix(ref h, s.MoveFrom);
            Mix(ref h, s.MoveTo);
            Mix(ref h, s.LinksSinceReposition);
            Mix(ref h, s.EffectIndex);
            Mix(ref h, s.TrailLiveTick);
            Mix(ref h, s.TrailEndTick);
            Mix(ref h, s.TrailGraceTick);
            Mix(ref h, s.TrailStarts.Count);
            foreach (Vec2 v in s.TrailStarts) Mix(ref h, v);
            Mix(ref h, s.TrailEnds.Count);
            foreach (Vec2 v in s.TrailEnds) Mix(ref h, v);
            Mix(ref h, s.TrailHit.Count);
            foreach (int v in s.TrailHit) Mix(ref h, v);
            Mix(ref h, s.ImpactHit.Count);
            foreach (int v in s.ImpactHit) Mix(ref h, v);
            // RackReturnTick is the one collection here mixed without a count in front.
            foreach (int v in s.RackReturnTick) Mix(ref h, v);
            Mix(ref h, s.Orbs.Count);
            // Each orb adds its position, previous position, velocity and its two ticks, then its
            // two hit lists, each with its count.
            foreach (HoundOrb orb in s.Orbs) {
                Mix(ref h, orb.Position);
                Mix(ref h, orb.PreviousPosition);
                Mix(ref h, orb.Velocity);
                Mix(ref h, orb.SpawnTick);
                Mix(ref h, orb.EndTick);
                Mix(ref h, orb.HitPlayers.Count);
                foreach (int v in orb.HitPlayers) Mix(ref h, v);
                Mix(ref h, orb.NextHitTicks.Count);
                foreach (int v in orb.NextHitTicks) Mix(ref h, v);
            }
            Mix(ref h, s.Books.Count);
            foreach (Vec2 book in s.Books) Mix(ref h, book);
            Mix(ref h, s.SquallWaves);
            Mix(ref h, s.Tomes);
        }

        /// <summary>
        /// Mixes lich state: frost patches, glide, teleport, spin, tornado and chain fields, trace
        /// histories and paths, web picks, walls and the winter seat.
        /// </summary>
        static void Mix(ref ulong h, LichState l) {
            Mix(ref h, l.Frost.Count);
            for (int i = 0; i < l.Frost.Count; i++) {
                FrostPatch patch = l.Frost[i];
                // The shape is cast to byte, so it costs one FNV round instead of four.
                Mix(ref h, (byte)patch.Shape);
                Mix(ref h, patch.A);
                Mix(ref h, patch.B);
                Mix(ref h, patch.HalfWidth);
                Mix(ref h, patch.SourceId);
            }
            Mix(ref h, l.AttacksSinceShatter);
            Mix(ref h, l.Gliding);
            Mix(ref h, l.GlidePoint);
            Mix(ref h, l.GlideTrailId);
            Mix(ref h, l.TeleportDue);
            Mix(ref h, l.TeleportTo);
            Mix(ref h, l.SpinStart);
            Mix(ref h, l.SpinSign);
            Mix(ref h, l.LinesFired);
            Mix(ref h, l.TornadoAt);
            Mix(ref h, l.TornadoId);
            Mix(ref h, l.TornadoNextHitTick);
            Mix(ref h, l.TornadoEndTick);
            Mix(ref h, l.TornadoLastHit);
            Mix(ref h, l.TornadoSide);
            Mix(ref h, l.ChainId);
            Mix(ref h, l.ChainAt);
            Mix(ref h, l.ChainTargetId);
            Mix(ref h, l.ChainLastId);
            Mix(ref h, l.ChainPauseEndTick);
            Mix(ref h, l.History.Count);
            for (int i = 0; i < l.History.Count; i++) {
                TraceHistory history = l.History[i];
                Mix(ref h, history.PlayerId);
                // The history's Points array is walked in full without a length prefix; Head and
                // Count follow as ordinary values.
                for (int j = 0; j < history.Points.Length; j++) Mix(ref h, history.Points[j]);
                Mix(ref h, history.Head);
                Mix(ref h, history.Count);
            }
            Mix(ref h, l.Paths.Count);
            for (int i = 0; i < l.Paths.Count; i++) {
                TracePath path = l.Paths[i];
                Mix(ref h, path.PlayerId);
                Mix(ref h, path.SourceId);
                Mix(ref h, path.Points.Count);
                for (int j = 0; j < path.Points.Count; j++) Mix(ref h, path.Points[j]);
                Mix(ref h, path.Front);
            }
            // WebPick is walked over its length with no count in front.
            for (int i = 0; i < l.WebPick.Length; i++) Mix(ref h, l.WebPick[i]);
            Mix(ref h, l.Walls.Count);
            for (int i = 0; i < l.Walls.Count; i++) {
                Mix(ref h, l.Walls[i].Centre);
                Mix(ref h, l.Walls[i].Axis);
            }
            Mix(ref h, l.WinterSeat);

        }

        /// <summary>
        /// Mixes a chain's plan, link, pattern position, both draw masks, link target and last
        /// element.
        /// </summary>
        static void Mix(ref ulong h, ChainState c) {
            Mix(ref h, c.Planned);
            Mix(ref h, c.Link);
            Mix(ref h, c.PatternPos);
            // Each 64-bit mask is split into its low 32 bits and the bits from 32 upward. Each
            // half is mixed as an int, so one mask adds eight bytes.
            Mix(ref h, unchecked((int)c.DrawMask));
            Mix(ref h, unchecked((int)(c.DrawMask >> 32)));
            Mix(ref h, unchecked((int)c.PrevDrawMask));
            Mix(ref h, unchecked((int)(c.PrevDrawMask >> 32)));
            Mix(ref h, c.LinkTargetId);
            Mix(ref h, (int)c.LastElement);
        }

        /// <summary>
        /// A pending split contributes its parent id, position, facing, wave, children and burst
        /// tick.
        /// </summary>
        static void Mix(ref ulong h, PendingSplit s) {
            Mix(ref h, s.ParentId);
            Mix(ref h, s.Position);
            Mix(ref h, s.Facing);
            Mix(ref h, s.Wave);
            Mix(ref h, s.Children);
            Mix(ref h, s.BurstTick);
        }

        /// <summary>
        /// Mixes a hazard's common fields, then up to two optional values depending on its kind and
        /// content.
        /// </summary>
        static void Mix(ref ulong h, HazardState z) {
            Mix(ref h, z.Id);
            Mix(ref h, (int)z.Kind);
            Mix(ref h, z.Position);
            Mix(ref h, z.Radius);
            Mix(ref h, z.LiveTick);
            Mix(ref h, z.EndTick);
            Mix(ref h, z.NextDamageTick);
            Mix(ref h, z.Damage);
            Mix(ref h, z.SegmentEnd);
            Mix(ref h, z.AppearTick);
            // DropEnemy is hashed only for OrbitalDrop hazards. Other kinds skip it entirely.
            if (z.Kind == HazardKind.OrbitalDrop) Mix(ref h, (int)z.DropEnemy);
            // OwnerEnemyId + ChargePending share one gate: an instance that never hands the
            // strike back must hash differently in that window. Gated on content so every game
            // without them keeps its fingerprint.
            if (z.OwnerEnemyId != 0 || z.ChargePending) {
                // A four-byte tag marks the owner and charge block. Both values are then mixed
                // together, even if only one of them triggered the condition.
                Mix(ref h, 'E' << 24 | 'L' << 16 | 'H' << 8 | 'Z');
                Mix(ref h, z.OwnerEnemyId);
                Mix(ref h, z.ChargePending);
            }
        }

        /// <summary>
        /// Mixes run state, or only a presence byte when there is no run.
        /// </summary>
        static void Mix(ref ulong h, RunState run) {
            Mix(ref h, run != null);
            // A null run contributes the single byte 0 and nothing more.
            if (run == null) return;
            Mix(ref h, run.Floor);
            Mix(ref h, run.Room);
            Mix(ref h, (int)run.Phase);
            Mix(ref h, run.Over);
            Mix(ref h, run.StartTick);
            Mix(ref h, run.EndTick);
            Mix(ref h, run.PartyGoldCarry);
            Mix(ref h, run.MomentumKills);
            Mix(ref h, run.MomentumLastKillTick);
            Mix(ref h, run.MomentumRecovery);
            Mix(ref h, run.Generated);
            Mix(ref h, run.RunSeed);
            Mix(ref h, run.LayoutSeed);
            Mix(ref h, run.Current);
            Mix(ref h, run.Offer.Count);
            // Offered rooms are mixed in order through the RoomSpec overload, after their count.
            for (int i = 0; i < run.Offer.Count; i++) Mix(ref h, run.Offer[i]);
            Mix(ref h, run.VotedDoor);
            Mix(ref h, run.BotActors);
            Mix(ref h, run.DoorCountdownEndTick);
            Mix(ref h, run.DoorsLocked);
            Mix(ref h, run.BossHealTick);
            Mix(ref h, run.RoomXp);
            Mix(ref h, run.RoomGold);
            Mix(ref h, run.FrostCells);
            Mix(ref h, run.Players.Count);
            // Run players are mixed in list order through the RunPlayer overload; the run stats
            // follow.
            for (int i = 0; i < run.Players.Count; i++) Mix(ref h, run.Players[i]);
            Mix(ref h, run.Stats);
            // Gated on Practice being present: every run that is not a lobby must keep the exact
            // fingerprint it always had, or every in-flight desync check resets.
            Mix(ref h, run.Practice != null);
            if (run.Practice != null) Mix(ref h, run.Practice);
        }

        /// <summary>
        /// Mixes practice state: pending spawns, the next point, the portal countdown, the
        /// no-cooldown flag, the floor and the dummy meters.
        /// </summary>
        static void Mix(ref ulong h, PracticeState p) {
            Mix(ref h, p.Pending.Count);
            for (int i = 0; i < p.Pending.Count; i++) {
                PracticeSpawn spawn = p.Pending[i];
                Mix(ref h, (int)spawn.Kind);
                Mix(ref h, (int)spawn.Modifier);
                Mix(ref h, spawn.Point);
                Mix(ref h, spawn.AppearTick);
            }
            Mix(ref h, p.NextPoint);
            Mix(ref h, p.PortalCountdownEndTick);
            Mix(ref h, p.NoCooldowns);
            Mix(ref h, p.Floor);
            Mix(ref h, p.Dummies.Count);
            for (int i = 0; i < p.Dummies.Count; i++) {
                DummyMeter meter = p.Dummies[i];
                Mix(ref h, meter.EnemyId);
                Mix(ref h, meter.LastHitTick);
                Mix(ref h, meter.SessionStartTick);
                Mix(ref h, meter.SessionTotal);
                // Buckets and Stamps are walked over their full lengths with no count prefix,
                // buckets first.
                for (int j = 0; j < meter.Buckets.Length; j++) Mix(ref h, meter.Buckets[j]);
                for (int j = 0; j < meter.Stamps.Length; j++) Mix(ref h, meter.Stamps[j]);
            }
        }

        /// <summary>
        /// Writes the reward, then five mod slots read through the indexer at 0 to 4, each as its
        /// kind and tier. The indexer must accept all five positions.
        /// </summary>
        static void Mix(ref ulong h, RoomSpec spec) {
            Mix(ref h, (int)spec.Reward);
            for (int i = 0; i < 5; i++) {
                RoomMod slot = spec[i];
                Mix(ref h, (int)slot.Kind);
                Mix(ref h, slot.Tier);
            }
        }

        /// <summary>
        /// Mixes one run player: identity, then the optional facet block, then progression, held
        /// state, spellbook, relics, counters, facets, hand and ultimate.
        /// </summary>
        static void Mix(ref ulong h, RunPlayer m) {
            Mix(ref h, m.PlayerId);
            Mix(ref h, (int)m.Class);
            Mix(ref h, m.Level);

            // The facet block appears only when UltimateFacet is nonzero. The practice tier sits
            // inside it and is also skipped when zero, so a tier without a facet never reaches the
            // hash.
            if (m.UltimateFacet != 0) {
                Mix(ref h, 'F' << 24 | 'A' << 16 | 'C' << 8 | 'E');
                Mix(ref h, m.UltimateFacet);
                if (m.PracticeUltimateFacetTier != 0) Mix(ref h, m.PracticeUltimateFacetTier);
            }
            Mix(ref h, m.Xp);
            Mix(ref h, m.Points);
            Mix(ref h, m.Gold);
            Mix(ref h, m.HeartsBought);
            Mix(ref h, m.Rested);
            Mix(ref h, (int)m.RestedWith);
            Mix(ref h, m.ShopVisited);
            Mix(ref h, m.Vote);
            Mix(ref h, m.FortifyPercent);
            Mix(ref h, m.Away);
            Mix(ref h, m.HeldCharge);
            Mix(ref h, m.HeldHealth);
            // Exactly four held slots are read. HeldSlots must have at least four entries.
            for (int i = 0; i < 4; i++) Mix(ref h, (int)m.HeldSlots[i]);
            Mix(ref h, m.Spellbook.Count);
            for (int i = 0; i < m.Spellbook.Count; i++) Mix(ref h, (int)m.Spellbook[i]);
            Mix(ref h, m.Learned.Count);
            for (int i = 0; i < m.Learned.Count; i++) Mix(ref h, m.Learned[i]);
            for (int i = 0; i < m.Equipped.Length; i++) Mix(ref h, (int)m.Equipped[i]);
            for (int i = 0; i < m.Tiers.Length; i++) Mix(ref h, m.Tiers[i]);
            Mix(ref h, m.RelicOffers.Count);
            for (int i = 0; i < m.RelicOffers.Count; i++) Mix(ref h, (int)m.RelicOffers[i]);
            Mix(ref h, m.OfferedRelics.Count);
            for (int i = 0; i < m.OfferedRelics.Count; i++) Mix(ref h, (int)m.OfferedRelics[i]);
            Mix(ref h, m.BasicCasts);
            Mix(ref h, m.FireballsCast);
            Mix(ref h, m.Rerolls);
            Mix(ref h, m.LastBreathLeft);
            Mix(ref h, m.WardRefillTick);
            Mix(ref h, m.ReviverId);
            Mix(ref h, m.ReviveTicks);
            for (int i = 0; i < m.RingEnteredTick.Length; i++) Mix(ref h, m.RingEnteredTick[i]);

            Mix(ref h, m.ImmuneEndTick);
            for (int i = 0; i < m.Facets.Length; i++) Mix(ref h, (int)m.Facets[i]);
            for (int i = 0; i < m.FacetTiers.Length; i++) Mix(ref h, m.FacetTiers[i]);
            Mix(ref h, m.PendingCards);
            // The HandKey result is mixed before the cards themselves. Each card then adds its
            // kind, ability, facet and tier.
            Mix(ref h, m.HandKey());
            for (int i = 0; i < m.Hand.Length; i++) {
                Mix(ref h, (int)m.Hand[i].Kind);
                Mix(ref h, (int)m.Hand[i].Ability);
                Mix(ref h, (int)m.Hand[i].Facet);
                Mix(ref h, m.Hand[i].Tier);
            }
            Mix(ref h, (int)m.Ultimate);
            Mix(ref h, m.MightStacks);
            Mix(ref h, m.UltimateRewards);
            Mix(ref h, m.OverflowLevels.Count);
            for (int i = 0; i < m.OverflowLevels.Count; i++) Mix(ref h, m.OverflowLevels[i]);
        }

        /// <summary>
        /// Mixes the kill counts per slot, elite kills, damage, the reaction counts per slot and
        /// gold. Both arrays are walked without a count in front.
        /// </summary>
        static void Mix(ref ulong h, RunStats s) {
            for (int i = 0; i < s.Kills.Length; i++) Mix(ref h, s.Kills[i]);
            Mix(ref h, s.ElitesKilled);
            Mix(ref h, s.DamageDealt);
            for (int i = 0; i < s.Reactions.Length; i++) Mix(ref h, s.Reactions[i]);
            Mix(ref h, s.GoldEarned);
        }

        /// <summary>
        /// A Vec2 is its X value followed by its Y value, each through its own overload.
        /// </summary>
        static void Mix(ref ulong h, Vec2 v) {
            Mix(ref h, v.X);
            Mix(ref h, v.Y);
        }

        /// <summary>
        /// Raw is split into its low 32 bits and the bits from 32 upward, each mixed as an int, for
        /// eight bytes in total. Two values that differ only in the high half still hash
        /// differently.
        /// </summary>
        static void Mix(ref ulong h, SimScalar v) {
            Mix(ref h, unchecked((int)v.Raw));
            Mix(ref h, unchecked((int)(v.Raw >> 32)));
        }

        /// <summary>
        /// A bool costs one FNV round, 1 or 0. This is why the presence flags are one byte, while
        /// an int such as the DashDodged marker is four.
        /// </summary>
        static void Mix(ref ulong h, bool v) => Mix(ref h, v ? (byte)1 : (byte)0);

        /// <summary>
        /// Reinterprets the bits unchanged, so a uint and an int with the same bit pattern feed
        /// identical bytes.
        /// </summary>
        static void Mix(ref ulong h, uint v) => Mix(ref h, unchecked((int)v));

        /// <summary>
        /// Feeds the int low byte first. Example: 258, which is 0x0102, feeds 2, 1, 0, 0; -1 feeds
        /// 255 four times.
        /// </summary>
        static void Mix(ref ulong h, int v) {
            Mix(ref h, (byte)v);
            Mix(ref h, (byte)(v >> 8));
            Mix(ref h, (byte)(v >> 16));
            Mix(ref h, (byte)(v >> 24));
        }

        /// <summary>
        /// The FNV-1a step: XOR the byte in first, then multiply by the prime. The multiplication
        /// keeps only the low 64 bits, and every overload above ends up here.
        /// </summary>
        static void Mix(ref ulong h, byte b) {
            h ^= b;
            h *= Prime;
        }
    }
}
