namespace Conflux.Sim;

using System.Collections.Generic;

/// <summary>
/// Last-of-tick cleanup: drop ended effects, trigger volatile explosions, resolve deaths and splits.
/// </summary>
internal static class CleanupSystem
{
    /// <summary>
    /// Drop hostiles and effects marked dead, emitting their end events. All iteration is in
    /// slot order, so it is deterministic.
    /// </summary>
    internal static void RetireEnded(SimWorld world)
    {
        // Compacts in place: survivors are copied down to writeEnemy and the tail is cut once, so
        // relative order is kept and no per-item removal shifts the list.
        int writeEnemy = 0;

        for (int i = 0; i < world.Hostiles.Count; i++)
        {
            HostileState hostile = world.Hostiles[i];
            if (hostile.Dead)
            {
                world.Emit(new SimEvent(SimEventType.HostileEnded, hostile.Id, hostile.Position));
            }
            else
            {
                world.Hostiles[writeEnemy++] = hostile;
            }
        }

        // Count - writeEnemy is zero when nothing died, so this is then a no-op.
        world.Hostiles.RemoveRange(writeEnemy, world.Hostiles.Count - writeEnemy);

        int writeEffect = 0;

        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState effect = world.Effects[i];

            // A dead effect is both announced and kept in world.Ended, so later steps in the tick
            // can still read it after it leaves Effects.
            if (effect.Dead)
            {
                world.Emit(new SimEvent(SimEventType.EffectEnded, effect.Id, effect.Position,
                    other: (int)effect.EndReason, element: effect.Element, reaction: effect.Reacted,
                    ability: effect.Source));
                world.Ended.Add(effect);
            }
            else
            {
                world.Effects[writeEffect++] = effect;
            }
        }

        // Same compaction as for hostiles; the order of surviving effects is unchanged.
        world.Effects.RemoveRange(writeEffect, world.Effects.Count - writeEffect);
    }

    /// <summary>
    /// Order matters: explosions run before the status passes and before the death sweep, so
    /// enemies killed by a blast are still in Enemies and are swept, rewarded and split in this
    /// same call.
    /// </summary>
    internal static void Run(SimWorld world)
    {
        // Effects and hostiles are retired before anything else, so nothing below sees a dead
        // effect or hostile in the live lists.
        RetireEnded(world);

        Explode(world);

        // After explosions, so a blast's last hit + refresh still counts this tick.
        StatusSystem.LingeringFlames(world);
        StatusSystem.SpreadOnDeath(world);

        // Remove dead and emit death events. Kill rewards are paid the instant the enemy
        // drops. A Brood enemy always splits; otherwise the Brood room modifier gives each
        // death a chance to split.
        int write = 0;
        // Created only when a split is needed; a tick with no splits allocates nothing.
        List<(EnemyState Parent, int Children)>? pendingSplits = null;
        int broodTier = RoomModifiers.TierOf(world, RoomModifier.Brood);
        // With no Brood tier the chance is zero, and the random draw below is never made because
        // broodTier > 0 short-circuits first. Random draws therefore only happen when the modifier
        // is active, which keeps the random sequence deterministic.
        SimScalar broodChance = broodTier > 0
            ? RoomModifiers.BroodChance(broodTier, RoomModifiers.TierOf(world, RoomModifier.Horde))
            : SimScalar.Zero;

        // Death blasts from the room modifier apply only while a run exists and is not over;
        // otherwise the tier is treated as zero.
        int volatileDead = world.Run is { Over: false }
            ? RoomModifiers.TierOf(world, RoomModifier.VolatileDead) : 0;

        for (int i = 0; i < world.Enemies.Count; i++)
        {
            EnemyState enemy = world.Enemies[i];
            if (!enemy.Alive)
            {
                // Fixtures only announce their death: no reward, no death blast and no split.
                if (EnemyKinds.IsFixture(enemy.Kind))
                {
                    world.Emit(new SimEvent(SimEventType.EnemyDied, enemy.Id, enemy.Position));
                }
                else
                {
                    bool run = world.Run is { Over: false };
                    // The killer reward is read before RunRewards.EnemyDied runs, so the event
                    // carries the value as it stood at the moment of death.
                    int content = run ? RunRewards.Killer(world.Run!, enemy) : 0;
                    world.Emit(new SimEvent(SimEventType.EnemyDied, enemy.Id, enemy.Position, other: content));

                    if (run)
                    {
                        RunRewards.EnemyDied(world, enemy);
                    }

                    // Volatile Dead fires before brood decides.
                    if (volatileDead > 0)
                    {
                        RoomHazards.DeathBlast(world, enemy.Position, volatileDead, enemy.Kind);
                    }

                    // Bosses never split. SmallRunner children never split either, so a split
                    // cannot recurse.
                    if (!enemy.IsBoss)
                    {
                        // A Brood-modified enemy always splits, using the top tier of
                        // BroodChildren (its Count), whatever the room's tier is.
                        if (enemy.Modifier == EnemyModifier.Brood && enemy.Kind != EnemyKind.SmallRunner)
                        {
                            pendingSplits ??= new List<(EnemyState, int)>();
                            pendingSplits.Add((enemy, Tuning.Tier(Tuning.BroodChildren, Tuning.BroodChildren.Count)));
                        }
                        else if (broodTier > 0
                            && enemy.Kind != EnemyKind.SmallRunner
                            && world.Random.NextFloat() < broodChance)
                        {
                            pendingSplits ??= new List<(EnemyState, int)>();
                            pendingSplits.Add((enemy, Tuning.Tier(Tuning.BroodChildren, broodTier)));
                        }
                    }
                }
            }
            else
            {
                world.Enemies[write++] = enemy;
            }
        }

        // The list is compacted before the splits are queued, so no child can be placed while its
        // parent is still in Enemies.
        world.Enemies.RemoveRange(write, world.Enemies.Count - write);

        // Splits are only scheduled here. Children appear once BurstTick is reached, which is
        // SplitDelay converted to ticks after this one.
        if (pendingSplits != null)
        {
            for (int i = 0; i < pendingSplits.Count; i++)
            {
                var (parent, children) = pendingSplits[i];
                world.PendingSplits.Add(new PendingSplit
                {
                    ParentId = parent.Id,
                    Position = parent.Position,
                    // Facing and wave carry over to the children.
                    Facing = parent.Facing,
                    Wave = parent.Wave,
                    Children = children,
                    BurstTick = world.Tick + Tuning.Ticks(Tuning.SplitDelay),
                });
                world.Emit(new SimEvent(SimEventType.SplitPending, parent.Id, parent.Position,
                    other: children, amount: Tuning.SplitDelay));
            }
        }

        // Runs every tick, including ticks with no new deaths, so splits queued earlier still
        // burst on time.
        Burst(world);
    }

    /// <summary>
    /// Broods whose pause is over burst here: children are placed <see cref="Tuning.BroodChildOffset"/>
    /// from the parent's slot, each pushed out of walls (falling back to the parent's slot if that
    /// is not clear) and spawned.
    /// </summary>
    private static void Burst(SimWorld world)
    {
        var pending = world.PendingSplits;
        int write = 0;

        // Splits that are not due are kept in their original order; due ones burst and are dropped
        // by the RemoveRange below.
        for (int i = 0; i < pending.Count; i++)
        {
            PendingSplit split = pending[i];

            // A split with a zero tick delay is due on the tick it was queued, so it bursts in
            // this same Run.
            if (world.Tick < split.BurstTick)
            {
                pending[write++] = split;
                continue;
            }

            world.Emit(new SimEvent(SimEventType.SplitBurst, split.ParentId, split.Position,
                other: split.Children));
            Split(world, split);
        }

        pending.RemoveRange(write, pending.Count - write);
    }

    /// <summary>
    /// Two children land either side of the parent, across its facing; more are spread evenly
    /// around it.
    /// </summary>
    private static void Split(SimWorld world, PendingSplit split)
    {
        // Every child is a SmallRunner, so its radius is used both to place the child and to test
        // the fit.
        SimScalar radius = EnemyCatalog.Get(EnemyKind.SmallRunner).Radius;
        // The offset lies across the parent's facing. With two children this gives one on each
        // side of the parent, at +spread and -spread.
        Vec2 spread = split.Facing.Perpendicular * Tuning.BroodChildOffset;

        // For c other than 2, child k sits at angle 2πk/c around the parent. For example, with c =
        // 3 the angles are 0, 120° and 240°. With c = 1 the single child is placed at +spread.
        for (int c = split.Children, k = 0; k < c; k++)
        {
            Vec2 spot = split.Position + (c == 2 ? (k == 0 ? spread : -spread)
                : Rotate(spread, SimMath.Pi * SimScalar.FromInt(2) * SimScalar.FromInt(k) / SimScalar.FromInt(c)));
            Vec2 start = Collision.PushOutOfWalls(world.Room, spot, radius);
            // The parent's slot is used only when the pushed spot does not fit and the slot does.
            // If neither fits, the pushed spot is kept anyway, so a child is always spawned.
            if (!FitsSplit(world.Room, start, radius) && FitsSplit(world.Room, split.Position, radius))
            {
                // If the parent's own slot is still clear, use that slot rather than losing
                // a brood child.
                start = split.Position;
            }
            EnemyState child = world.SpawnEnemy(EnemyKind.SmallRunner, start);
            // Children inherit the parent's wave, so they count toward the same wave.
            child.Wave = split.Wave;
        }
    }

    // Accept only a body inside the room's bound and clear of every wall box.
    private static bool FitsSplit(RoomShape room, Vec2 point, SimScalar radius)
    {
        // The bound is checked first, before any wall is tested.
        if (room.BodyBeyondBound(point, radius))
        {
            return false;
        }
        foreach (Box wall in room.Walls)
        {
            if (Geometry.CircleOverlapsBox(point, radius, wall, out _))
            {
                return false;
            }
        }
        return true;
    }

    private static Vec2 Rotate(Vec2 v, SimScalar radians)
    {
        // A standard 2D rotation, counter-clockwise by radians.
        SimScalar cos = SimMath.Cos(radians), sin = SimMath.Sin(radians);
        return new Vec2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }

    /// <summary>
    /// Dead volatile enemies detonate. A blast that kills another volatile enemy detonates
    /// that one too this same tick, so this re-scans until a round finds nothing new.
    /// </summary>
    private static void Explode(SimWorld world)
    {
        // The tick is read once, so every round of the chain tests volatility against the same
        // tick.
        int tick = world.Tick;
        List<EnemyState>? chain = null;

        // The loop ends because each detonation sets Exploded and only enemies with Exploded false
        // are collected. An enemy therefore detonates at most once per tick.
        while (true)
        {
            // The list is reused across rounds. It is cleared rather than reallocated.
            chain?.Clear();

            for (int i = 0; i < world.Enemies.Count; i++)
            {
                EnemyState enemy = world.Enemies[i];
                // Only dead, not-yet-exploded enemies whose volatile is active this tick are
                // collected. Living volatile enemies are left alone.
                if (!enemy.Alive && !enemy.Exploded && enemy.IsVolatile(tick))
                {
                    (chain ??= new List<EnemyState>()).Add(enemy);
                }
            }

            if (chain is null || chain.Count == 0)
            {
                return;
            }

            for (int i = 0; i < chain.Count; i++)
            {
                Explode(world, chain[i]);
            }
        }
    }

    private static void Explode(SimWorld world, EnemyState enemy)
    {
        // Marked before dealing damage, so a blast that reaches this enemy's own position cannot
        // set it off again.
        enemy.Exploded = true;
        // The radius, the chain rule and the status duration come from the owner's stat sheet, not
        // from the dead enemy's.
        StatSheet sheet = Builds.SheetFor(world, enemy.VolatileOwnerId);
        SimScalar baseRadius = Tuning.VolatileExplosionRadius;
        SimScalar radius = baseRadius * sheet.Value(StatId.Area, SimScalar.One,
            new StatContext(enemy.VolatileElement));

        world.Emit(new SimEvent(SimEventType.EnemyExploded, enemy.Id, enemy.Position,
            amount: enemy.VolatileDamage, reaction: ReactedState.Plasma, ability: AbilityId.None,
            reactionAmount: radius));

        // Chain carrying needs the owner's ChainReaction rule; without it a blast only deals
        // damage.
        bool chains = sheet.Has(RuleId.ChainReaction);
        List<EnemyState> hit = HitSystem.Within(world, enemy.Position, radius);
        for (int i = 0; i < hit.Count; i++)
        {
            EnemyState other = hit[i];
            // With ChainReaction, every normal enemy caught in the blast carries its owner's
            // volatile, storing a share of this blast's damage. An already-volatile enemy is
            // only refreshed.
            bool carry = chains && !other.IsBoss && !EnemyKinds.IsFixture(other.Kind);
            if (carry)
            {
                // The volatile is applied before the damage, so an enemy killed by this blast is
                // already carrying it when the Alive check below runs.
                StatusSystem.Volatile(world, other,
                    Tuning.ChainReactionStoreShare * enemy.VolatileDamage,
                    StatusSystem.StatusSeconds(world, enemy.VolatileOwnerId, StatusKind.Volatile,
                        Tuning.StatusDuration),
                    enemy.VolatileOwnerId,
                    wasVolatile: other.IsVolatile(world.Tick), element: enemy.VolatileElement);
            }
            // The damage is DamageGroup.Status with no element, reacting as Plasma.
            HitSystem.DealDamage(world, other, enemy.VolatileDamage, Element.None,
                ReactedState.Plasma, enemy.VolatileOwnerId,
                0, DamageGroup.Status);

            if (!other.Alive)
            {
                // Volatile, carried onward or its own: the re-scan sees it this same tick and detonates it too.
                // Nothing to carry: it must not detonate later.
                other.Exploded = other.Exploded || !other.IsVolatile(world.Tick);
            }
        }

        // The list from HitSystem.Within is handed back to the query pool once the loop is done,
        // and must not be used after this.
        world.Query.Enemies.Return(hit);
    }
}
