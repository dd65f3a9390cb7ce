namespace Conflux.Sim;

/// <summary>The relic behaviors that cannot work as stat lines: a trail laid behind a dash, a
/// ward, a cancelled hit, a death that does not happen. Reviving is separate (ReviveRules).</summary>
internal static class RelicRules
{
    /// <summary>
    /// Null when there is no run or the player is not a member of it; every rule below then does
    /// nothing.
    /// </summary>
    private static RunPlayer Member(SimWorld world, int playerId) => world.Run?.For(playerId);

    /// <summary>A member's relic tier, or null when they are not carrying it.</summary>
    internal static TierDef Tier(RunPlayer member, RelicId item)
    {
        // A tier of zero or less means the relic is not carried, so the catalog is never asked for
        // tier 0.
        int tier = member.TierOf(item);
        return tier > 0 ? RelicCatalog.Get(item).Tier(tier) : null;
    }

    /// <summary>Equip or swap one relic slot (tier 0 unequips), then refresh the build.</summary>
    internal static void Set(SimWorld world, RunPlayer member, RelicId item, int tier,
                             bool fillWard = false)
    {
        // One relic per slot: equipping into an occupied slot replaces whatever was there.
        int slot = (int)RelicCatalog.Get(item).Slot;
        RelicId prior = member.Equipped[slot];
        member.Equipped[slot] = tier > 0 ? item : RelicId.None;
        // A negative tier is stored as 0, matching the None item written beside it.
        member.Tiers[slot] = tier > 0 ? tier : 0;
        // The build is refreshed before the ward checks below, so they see the new sheet.
        Builds.Refresh(world, member);
        // A ward is not a stat line: unequipping the stone clears what is left of it.
        PlayerState player = world.FindPlayer(member.PlayerId);
        // A member without a live player state keeps the equipped slot but gets no ward change.
        if (player == null)
        {
            return;
        }
        // Only dropping the stone clears the ward; swapping in the same stone at another tier
        // keeps what is left.
        if (prior == RelicId.WardStone && member.Equipped[slot] != RelicId.WardStone)
        {
            player.Ward = SimScalar.Zero;
            member.WardRefillTick = 0;
        }
        // A shrine hands the ward over full, on the spot.
        if (fillWard && item == RelicId.WardStone && tier > 0)
        {
            // Without fillWard an equipped stone starts empty and fills later, on a full heal or a
            // practice refill.
            player.Ward = WardFill(RelicCatalog.Get(item).Tier(tier), player);
        }
    }

    // ------------------------------------------------------------- movement

    /// <summary>Remember where a dash began, so a member carrying treads can lay their line from
    /// it when the dash ends.</summary>
    internal static void Dashed(SimWorld world, PlayerState player)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return;
        }
        // Only treads wearers record a start, so DashStart is stale for everyone else and only
        // valid while EmberPending is set.
        if (member.Sheet.Has(RuleId.EmberTreads) || member.Sheet.Has(RuleId.FrostTreads)
            || member.Sheet.Has(RuleId.StormTreads))
        {
            player.DashStart = player.Position;
            player.EmberPending = true;
        }
    }

    /// <summary>A dash ended with the rally rule in the build: every living member inside the rally
    /// radius around the finishing player takes the boost; a member already rallied keeps the higher
    /// of the old and the new.</summary>
    internal static void RallyDashEnded(SimWorld world, PlayerState player)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return;
        }
        TierDef def = member.Sheet.Has(RuleId.RallyBoots)
            ? Tier(member, RelicId.RallyBoots)
            : null;
        if (def == null)
        {
            return;
        }
        int rallied = 0;
        // Adding the player radius makes a mate count when their edge, not just their centre, is
        // inside the rally radius.
        SimScalar reach = Tuning.RallyRadius + Tuning.PlayerRadius;
        SimScalar reachSquared = reach * reach;
        foreach (PlayerState mate in world.Players)
        {
            if (!mate.Alive || (mate.Position - player.Position).LengthSquared > reachSquared)
            {
                continue;
            }
            // An expired rally does not carry over: its old values are replaced by the tier's,
            // with 1 as the floor.
            bool refresh = mate.RallyEndTick > world.Tick;
            mate.RallyEndTick = world.Tick + Tuning.Ticks(Tuning.RallySeconds);
            // For example, an active 1.3 speed against a tier's 1.2 stays 1.3, though the timer
            // still restarts.
            mate.RallySpeed = SimMath.Max(refresh ? mate.RallySpeed : SimScalar.One,
                                          def.A);
            mate.RallyDamage = SimMath.Max(refresh ? mate.RallyDamage : SimScalar.One,
                                           def.B);
            rallied++;
        }
        // Emitted even when nobody was in reach.
        world.Emit(new SimEvent(SimEventType.RallyGiven, player.Id, player.Position, rallied));
    }

    /// <summary>A member's dash ended: each pair of treads they wear lays its line and burst.</summary>
    internal static void DashEnded(SimWorld world, PlayerState player)
    {
        // Cleared first, so the pending flag drops even when the member is gone.
        player.EmberPending = false;
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return;
        }
        LayTreads(world, player, member, RelicId.EmberTreads, AbilityId.EmberTrail,
                  AbilityId.EmberBlast);
        LayTreads(world, player, member, RelicId.FrostTreads, AbilityId.FrostTrail,
                  AbilityId.FrostBlast);
        LayTreads(world, player, member, RelicId.StormTreads, AbilityId.StormTrail,
                  AbilityId.StormBlast);
    }

    /// <summary>Lay one pair of treads' line along the dash stroke, centred on its midpoint, then
    /// its burst when the tier has one. A member not wearing them lays nothing.</summary>
    private static void LayTreads(SimWorld world, PlayerState player, RunPlayer member,
                                  RelicId item, AbilityId lineId, AbilityId blastId)
    {
        TierDef tier = Tier(member, item);
        if (tier == null)
        {
            return;
        }
        AbilityDef line = AbilityCatalog.Get(lineId);
        // Half the dash vector; the line's centre is start plus this, and its full length is twice
        // its length. A 6-unit dash gives a 3-unit half and a 6-unit line.
        Vec2 reach = (player.Position - player.DashStart) * SimScalar.Half;
        var effect = Zone(world, member, player, line,
                          player.DashStart + reach,
                          tier.A);
        effect.LineHalf = reach;
        effect.Length = reach.Length * SimScalar.Two;
        world.AddEffect(effect);
        // A tier whose B is zero or less lays the trail without the burst.
        if (tier.B <= SimScalar.Zero)
        {
            return;
        }
        Blast(world, player, member, blastId, player.Position);
    }

    /// <summary>The burst at a trail's end, scaled by the caster's area and damage stats.</summary>
    private static void Blast(SimWorld world, PlayerState player, RunPlayer member,
                              AbilityId blastId, Vec2 at)
    {
        AbilityDef def = AbilityCatalog.Get(blastId);
        // Slot -1 marks the effect as coming from a relic, not a cast slot.
        var context = new StatContext(def.Element, def.Id, -1, ReactedState.None, StatusKind.None);
        world.AddEffect(new EffectState
        {
            Source = def.Id,
            Element = def.Element,
            Body = Body.Burst,
            OwnerId = player.Id,
            Position = at,
            PreviousPosition = at,
            Radius = def.Radius * member.Sheet.Value(StatId.Area, SimScalar.One, in context),
            Damage = member.Sheet.Value(StatId.Damage, def.Damage, in context),
            DamageIncreased = member.Sheet.Increased(StatId.Damage, in context),
            CastSlot = -1,
            FireTick = world.Tick,
            NextHitTick = world.Tick,
        });
    }

    private static EffectState Zone(SimWorld world, RunPlayer member, PlayerState player,
                                    AbilityDef def, Vec2 at, SimScalar seconds)
    {
        var context = new StatContext(def.Element, def.Id, -1, ReactedState.None, StatusKind.None);
        SimScalar area = member.Sheet.Value(StatId.Area, SimScalar.One, in context);
        SimScalar damage = member.Sheet.Value(StatId.Damage, def.Damage, in context);
        return new EffectState
        {
            Source = def.Id,
            Element = def.Element,
            Body = Body.Zone,
            OwnerId = player.Id,
            Position = at,
            PreviousPosition = at,
            Radius = def.Radius * area,
            Damage = damage,
            DamageIncreased = member.Sheet.Increased(StatId.Damage, in context),
            CastSlot = -1,
            TickIntervalTicks = Tuning.Ticks(def.TickInterval),
            NextHitTick = world.Tick,
            StartTick = world.Tick,
            EndTick = world.Tick + Tuning.Ticks(seconds),
        };
    }

    // ---------------------------------------------------------- blink

    /// <summary>A member carrying the phantom veil may cancel a hit by the tier's chance. A tier
    /// with a refund gives back a dash charge for a cancel, at most once per cooldown and never
    /// past the cap.</summary>
    internal static bool Cancels(SimWorld world, PlayerState player, int sourceId,
                                 SimScalar arrived)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null || !member.Sheet.Has(RuleId.PhantomVeil))
        {
            return false;
        }
        TierDef def = Tier(member, RelicId.PhantomVeil);
        // A is a chance in [0, 1): an A of 0.25 cancels when the roll is below 0.25, about one hit
        // in four.
        if (def == null || world.Random.NextFloat() >= def.A)
        {
            return false;
        }
        // The cancel event is emitted before the refund check, so it fires whether or not a charge
        // comes back.
        world.Emit(new SimEvent(SimEventType.HitCancelled, player.Id, player.Position, sourceId,
                                arrived));
        // All three must hold: the tier refunds, the refund cooldown is over, and the charges are
        // below the build's cap.
        if (def.B > SimScalar.Zero && world.Tick >= player.VeilRefundReadyTick
            && player.DashCharges < Builds.MaxDashCharges(member.Sheet))
        {
            player.DashCharges++;
            player.VeilRefundReadyTick = world.Tick + Tuning.Ticks(Tuning.PhantomRefundCooldown);
        }
        return true;
    }

    // ------------------------------------------------------------- ward

    /// <summary>A full ward's worth of the given tier, off the player's own pool.</summary>
    internal static SimScalar WardFill(TierDef tier, PlayerState player)
    {
        // A is a fraction of max health: 0.2 on a 500 pool gives a 100-point ward.
        return tier.A * player.MaxHealth;
    }

    /// <summary>The player came back to full health: a ward stone tier without a B value refills
    /// its ward now.</summary>
    internal static void FullHealed(SimWorld world, PlayerState player)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return;
        }
        TierDef tier = Tier(member, RelicId.WardStone);
        // A stone tier with a positive B never refills here; only a shrine or a practice refill
        // fills it.
        if (tier != null && tier.B <= SimScalar.Zero)
        {
            player.Ward = WardFill(tier, player);
        }
    }

    /// <summary>Whether the treads the player wears make them immune to ground of the given
    /// element (the tier's C value).</summary>
    public static bool GroundImmune(SimWorld world, PlayerState player, Element element)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return false;
        }
        var item = element switch
        {
            Element.Fire => RelicId.EmberTreads,
            Element.Frost => RelicId.FrostTreads,
            Element.Storm => RelicId.StormTreads,
            _ => RelicId.None,
        };
        if (item == RelicId.None)
        {
            return false;
        }
        TierDef def = Tier(member, item);
        // Only fire, frost and storm ground can be resisted, and only by a treads tier with a
        // positive C.
        return def != null && def.C > SimScalar.Zero;
    }

    // ------------------------------------------------------- plating

    /// <summary>Scale incoming damage by the damage-taken stat, and by the iron charm's factor
    /// while the player is below its health threshold.</summary>
    internal static SimScalar Reduce(SimWorld world, PlayerState player, SimScalar amount)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return amount;
        }
        // The damage-taken stat defaults to 1, so a sheet without it leaves the amount unchanged.
        amount *= member.Sheet.Value(StatId.DamageTaken, SimScalar.One);
        if (member.Sheet.Has(RuleId.IronPendantLow))
        {
            TierDef def = Tier(member, RelicId.IronCharm);
            // B is a health fraction: with B at 0.3 and 400 max health, the factor A applies below
            // 120 health.
            if (def != null && player.Health < def.B * player.MaxHealth)
            {
                amount *= def.A;
            }
        }
        return amount;
    }

    /// <summary>Drain the ward before health: it takes as much of the hit as it holds, and breaks
    /// when it runs empty.</summary>
    internal static SimScalar Absorb(SimWorld world, PlayerState player, SimScalar amount)
    {
        // Returns the amount untouched when there is no ward or nothing to absorb, so no event
        // fires.
        if (player.Ward <= SimScalar.Zero || amount <= SimScalar.Zero)
        {
            return amount;
        }
        // A 60 hit into a 40 ward absorbs 40 and passes 20 through; a 30 hit leaves 10 ward and
        // passes 0.
        SimScalar absorbed = SimMath.Min(amount, player.Ward);
        player.Ward -= absorbed;
        world.Emit(new SimEvent(SimEventType.PlayerWardHit, player.Id, player.Position,
                                0, absorbed));
        if (player.Ward <= SimScalar.Zero)
        {
            // Clamped to exactly zero so the no-ward check above holds on later hits.
            player.Ward = SimScalar.Zero;
            WardBroke(world, player);
        }
        return amount - absorbed;
    }

    /// <summary>The ward just gave: a member carrying the ward stone stuns the enemies around them
    /// (dummies excepted); in practice the ward comes back after a pause.</summary>
    internal static void WardBroke(SimWorld world, PlayerState player)
    {
        // The broken event fires for every player, even those who are not members.
        world.Emit(new SimEvent(SimEventType.PlayerWardBroken, player.Id, player.Position));
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return;
        }
        if (Tier(member, RelicId.WardStone) != null)
        {
            var enemies = HitSystem.Within(world, player.Position, Tuning.WardStunRadius);
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyState enemy = enemies[i];
                if (enemy.Kind != EnemyKind.Dummy)
                {
                    EnemySystem.Stun(world, enemy, Tuning.WardStunSeconds, player.Id);
                }
            }
            // The list comes from the query pool and has to go back to it after the loop.
            world.Query.Enemies.Return(enemies);
        }
        // The refill is only armed in the practice room; elsewhere the ward stays broken until
        // something else fills it.
        if (world.Run.Practice != null)
        {
            member.WardRefillTick = world.Tick + Tuning.Ticks(Tuning.PracticeWardRefill);
        }
    }

    /// <summary>In the practice room a broken ward comes back after a short pause, once per
    /// break.</summary>
    internal static void PracticeWardRefill(SimWorld world, PlayerState player)
    {
        RunPlayer member = Member(world, player.Id);
        // A tick of 0 means no refill is pending.
        if (member == null || member.WardRefillTick == 0 || world.Tick < member.WardRefillTick)
        {
            return;
        }
        // Cleared before the fill, so each break refills at most once.
        member.WardRefillTick = 0;
        // A member no longer carrying the stone refills nothing.
        TierDef tier = Tier(member, RelicId.WardStone);
        if (tier != null)
        {
            player.Ward = WardFill(tier, player);
        }
    }

    // ----------------------------------------------------- after a hit

    /// <summary>After a hit: the blood vial regains part of the health lost over time, and the
    /// frost shell bursts around the player for part of the damage that arrived, then cools
    /// down.</summary>
    internal static void AfterHit(SimWorld world, PlayerState player, SimScalar arrived,
                                  SimScalar lost)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null)
        {
            return;
        }
        if (lost > SimScalar.Zero && member.Sheet.Has(RuleId.BloodVial))
        {
            TierDef def = Tier(member, RelicId.BloodVial);
            if (def != null)
            {
                // The pool adds up across hits; only its duration is restarted by each new hit.
                player.RegainPool += def.A * lost;
                // At least one tick, so a B of zero still pays out instead of leaving the pool
                // stuck.
                player.RegainTicksLeft = SimMath.Max(1, Tuning.Ticks(def.B));
            }
        }
        if (member.Sheet.Has(RuleId.FrostShell) && world.Tick >= player.FrostShellReadyTick)
        {
            TierDef def = Tier(member, RelicId.FrostShell);
            if (def != null)
            {
                AbilityDef shell = AbilityCatalog.Get(AbilityId.FrostShell);
                var context = new StatContext(shell.Element, shell.Id, -1, ReactedState.None,
                                              StatusKind.None);
                world.AddEffect(new EffectState
                {
                    Source = AbilityId.FrostShell,
                    Element = shell.Element,
                    Body = Body.Burst,
                    OwnerId = player.Id,
                    Position = player.Position,
                    PreviousPosition = player.Position,
                    Radius = def.B * member.Sheet.Value(StatId.Area, SimScalar.One, in context),
                    Damage = arrived * def.A,
                    DamageIncreased = SimScalar.Zero,
                    CastSlot = -1,
                    FireTick = world.Tick,
                    NextHitTick = world.Tick,
                });
                // The cooldown starts only after a burst is actually fired.
                player.FrostShellReadyTick = world.Tick + Tuning.Ticks(Tuning.FrostTalismanCooldown);
            }
        }
    }

    /// <summary>The hit that would have killed a member carrying Last Breath: a charge is spent,
    /// they stay up and are invulnerable for the tier's seconds.</summary>
    internal static bool SavesFromDeath(SimWorld world, PlayerState player)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null || member.LastBreathLeft <= 0 || !member.Sheet.Has(RuleId.LastBreath))
        {
            return false;
        }
        // A charge is spent even when the tier lookup fails and no invulnerability is granted.
        member.LastBreathLeft--;
        TierDef def = Tier(member, RelicId.LastBreath);
        if (def != null)
        {
            // Max keeps a longer invulnerability already running.
            player.InvulnerableEndTick = SimMath.Max(player.InvulnerableEndTick,
                                                     world.Tick + Tuning.Ticks(def.B));
        }
        world.Emit(new SimEvent(SimEventType.LastBreath, player.Id, player.Position));
        return true;
    }

    // ------------------------------------------------ marked targets

    /// <summary>A hit from a member carrying the conductor's baton marks the target, or refreshes
    /// an existing mark, keeping the stronger effect.</summary>
    internal static void Mark(SimWorld world, EnemyState enemy, EffectState effect)
    {
        // Checked before the owner lookup, so these targets are skipped whatever the source.
        if (enemy.Ward > SimScalar.Zero || EnemyKinds.IsFixture(enemy.Kind))
        {
            return; // warded targets and fixtures take no mark
        }
        if (BossRules.Ignores(world, enemy, StatusKind.Marked))
        {
            return; // this boss ignores marks
        }
        RunPlayer member = Member(world, effect.OwnerId);
        if (member == null || !member.Sheet.Has(RuleId.ConductorsBaton))
        {
            return;
        }
        TierDef def = Tier(member, RelicId.ConductorsBaton);
        if (def == null)
        {
            return;
        }
        // An expired mark's old effect is ignored, so a weaker tier can replace it.
        SimScalar strongest = enemy.IsMarked(world.Tick) ? enemy.MarkEffect : SimScalar.Zero;
        enemy.MarkEffect = SimMath.Max(strongest, def.A);
        enemy.MarkEndTick = world.Tick + Tuning.Ticks(Tuning.MarkSeconds);
        StatusSystem.Emit(world, enemy, StatusKind.Marked, effect.OwnerId);
    }

    // ------------------------------------------------------ reactions

    /// <summary>A member's basic cast: with the echo stone, every N-th one queues echoes after a
    /// short delay.</summary>
    internal static void BasicCast(SimWorld world, PlayerState player)
    {
        RunPlayer member = Member(world, player.Id);
        if (member == null || !member.Sheet.Has(RuleId.EchoStone))
        {
            return;
        }
        TierDef def = Tier(member, RelicId.EchoStone);
        if (def == null)
        {
            return;
        }
        // The count rises on every basic cast, so with A at 3 the 3rd, 6th and 9th casts queue
        // echoes. A must be at least 1 or the modulo divides by zero.
        if (++member.BasicCasts % (int)def.A != 0)
        {
            return;
        }
        player.EchoTick = world.Tick + Tuning.Ticks(Tuning.EchoStoneDelay);
        // B is how many echoes are queued.
        player.EchoLeft = (int)def.B;
    }

    /// <summary>A skill cast with the wand reset rule: by the tier's chance the skill is ready
    /// again at once.</summary>
    internal static void AbilityCast(SimWorld world, PlayerState player, int slot)
    {
        // Only slots 1 to 3 can be reset; practice without cooldowns has nothing to reset.
        if (slot < 1 || slot > 3 || PracticeRules.NoCooldowns(world))
        {
            return;
        }
        RunPlayer member = Member(world, player.Id);
        if (member == null || !member.Sheet.Has(RuleId.WandReset))
        {
            return;
        }
        TierDef wand = Tier(member, RelicId.SigilOfRecovery);
        if (wand == null || world.Random.NextFloat() >= wand.A)
        {
            return;
        }
        // Ready now, not cleared, so the readiness check still runs the normal way.
        player.CooldownReadyTick[slot] = world.Tick;
        // The skill waits for a fresh press before it fires again.
        player.ResetWaitsForPress |= PlayerState.ButtonFor(slot);
        world.Emit(new SimEvent(SimEventType.CooldownReset, player.Id, player.Position, slot));
    }
}
