/*
 * Applies and ticks enemy status effects from elemental hits and reactions, scaled by the owning
 * player's build sheet. ApplyElemental and ApplyReaction screen out fixtures, warded enemies and
 * boss immunity, then route to per-status appliers. Each applier rechecks ward and boss ignore
 * rules, keeps the strongest value on the EnemyState, extends the end tick with Max so a status
 * never shortens, and emits a StatusApplied event. Burn is held as four per-owner pools (owner ids
 * 1–4), which Tick drains in equal shares each burn interval. LingeringFlames and SpreadOnDeath
 * scan dead enemies to pass leftover burn, blind and brittle to neighbours according to the
 * owners' rules.
 */
using System.Collections.Generic;

namespace Conflux.Sim
{
    internal static class StatusSystem
    {
        /// <summary>
        /// Clears the four burn pools, every status end tick and the taunt. Strength fields such as
        /// ChillSlow, ShockEffect and VolatileDamage are left in place; the appliers overwrite them
        /// when a status is next applied fresh.
        /// </summary>
        internal static void Cleanse(EnemyState body)
        {
            SimScalar[] slots = body.BurnStored;
            for (int i = 0; i < 4; i++)
            {
                slots[i] = SimScalar.Zero;
                body.BurnTicksLeft[i] = 0;
            }
            body.BurnNextTick = 0;
            body.ChillEndTick = 0;
            body.ShockedEndTick = 0;
            body.VolatileEndTick = 0;
            body.BlindEndTick = 0;
            body.BrittleEndTick = 0;
            body.FreezeEndTick = 0;
            body.MarkEndTick = 0;
            // A cleanse drops a standing taunt too.
            body.TauntTargetId = 0;
        }
        internal static void ApplyElemental(SimWorld world, EnemyState enemy,
            EffectState effect, SimScalar hitDamage)
        {
            if (EnemyKinds.IsFixture(enemy.Kind)) return;
            if (enemy.Ward > 0) return;
            if (BossRules.Invulnerable(world, enemy) || BossRules.Nullified(world, enemy, effect.OwnerId)) return;
            switch (effect.Element)
            {
                case Element.Fire: Burn(world, enemy, hitDamage, effect.OwnerId, effect.Source); break;
                // Lingering frost still chills but passes canStack false, so it never adds
                // AbsoluteZero stacks.
                case Element.Frost: ApplyChill(world, enemy, effect.OwnerId, !effect.IsLingeringFrost); break;
                // Elements other than Fire, Frost and Storm apply nothing here.
                case Element.Storm: Shock(world, enemy, effect.OwnerId); break;
            }
        }
        internal static void ApplyReaction(SimWorld world, EnemyState enemy,
            ReactedState state, SimScalar hitDamage, int ownerId, Element element)
        {
            if (EnemyKinds.IsFixture(enemy.Kind)) return;
            if (enemy.Ward > 0) return;
            if (BossRules.Invulnerable(world, enemy) || BossRules.Nullified(world, enemy, ownerId)) return;
            // Plasma applies volatile, Conflux applies volatile plus blind and brittle, Steam
            // applies blind and Blizzard applies brittle; any other state applies nothing.
            switch (state)
            {
                case ReactedState.Plasma:
                {
                    // The stored blast is a fraction of the hit scaled by the owner's volatile
                    // status-effect stat. A hit of 100 with multiplier 1.2 stores 120 ×
                    // VolatileStoreFraction.
                    SimScalar gain = Tuning.VolatileStoreFraction * hitDamage *
                                     Builds.SheetFor(world, ownerId).Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(StatusKind.Volatile));
                    Volatile(world, enemy, gain,
                        StatusSeconds(world, ownerId, StatusKind.Volatile, Tuning.StatusDuration),
                        ownerId, enemy.IsVolatile(world.Tick), element);
                    break;
                }
                case ReactedState.Conflux:
                {
                    SimScalar gain = Tuning.VolatileStoreFraction * hitDamage *
                                     Builds.SheetFor(world, ownerId).Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(StatusKind.Volatile));
                    Volatile(world, enemy, gain,
                        StatusSeconds(world, ownerId, StatusKind.Volatile, Tuning.StatusDuration),
                        ownerId, enemy.IsVolatile(world.Tick), element);
                    Blind(world, enemy, ownerId, element);
                    Brittle(world, enemy, ownerId, element);
                    break;
                }
                case ReactedState.Steam:
                    Blind(world, enemy, ownerId, element);
                    break;
                case ReactedState.Blizzard:
                    Brittle(world, enemy, ownerId, element);
                    break;
            }
        }
        internal static void Burn(SimWorld world, EnemyState enemy, SimScalar hitDamage, int ownerId, AbilityId source)
        {
            // Burn pools are indexed by owner id minus one; owners outside 1–4 add no burn.
            int slot = ownerId - 1;
            if (slot < 0 || slot >= 4) return;
            if (enemy.Ward > 0) return;
            if (BossRules.Ignores(world, enemy, StatusKind.Burn)) return;
            StatSheet sheet = Builds.SheetFor(world, ownerId);
            SimScalar seconds = StatusSeconds(world, ownerId, StatusKind.Burn, Tuning.StatusDuration);
            // The gain is the full burn over the whole duration, not a per-second rate. Hit 100, a
            // BurnPerSecond of 0.2, multiplier 1 and 4 seconds give a pool of 80.
            SimScalar gain = hitDamage * Tuning.BurnPerSecond * sheet.Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(StatusKind.Burn)) * seconds;
            AddToPool(world, enemy, slot, gain, source);
        }
        static void AddToPool(SimWorld world, EnemyState enemy, int slot, SimScalar amount, AbilityId source)
        {
            // AddToPool repeats the ward and ignore checks because LingeringFlames calls it
            // directly. It also needs a live player for the slot.
            if (world.FindPlayer(slot + 1) is null) return;
            if (enemy.Ward > 0) return;
            if (BossRules.Ignores(world, enemy, StatusKind.Burn)) return;
            int interval = Tuning.Ticks(Tuning.BurnTickInterval);
            bool wasBurning = enemy.IsBurning(world.Tick);
            enemy.BurnStored[slot] += amount;
            // New burn is added to the pool, and the remaining quanta reset to the full duration
            // divided by the burn interval (integer division, minimum 1). The whole pool is
            // therefore re-spread over a fresh duration. For example, 240 ticks with an interval
            // of 30 gives 8 quanta.
            enemy.BurnTicksLeft[slot] = SimMath.Max(1, Tuning.Ticks(StatusSeconds(world, slot + 1, StatusKind.Burn, Tuning.StatusDuration)) / interval);
            enemy.BurnSources[slot] = source;
            // wasBurning is read before the add, so an enemy already burning keeps its existing
            // BurnNextTick cadence; only a fresh burn schedules its first quantum one interval
            // ahead.
            if (!wasBurning) StartBurnPhase(world, enemy);
            Emit(world, enemy, StatusKind.Burn, slot + 1);
        }
        static void StartBurnPhase(SimWorld world, EnemyState enemy)
        {
            enemy.BurnNextTick = world.Tick + Tuning.Ticks(Tuning.BurnTickInterval);
        }
        internal static void Chill(SimWorld world, EnemyState enemy, int ownerId) =>
            ApplyChill(world, enemy, ownerId, true);
        static void ApplyChill(SimWorld world, EnemyState enemy, int ownerId, bool canStack)
        {
            if (enemy.Ward > 0) return;
            if (BossRules.Ignores(world, enemy, StatusKind.Chill)) return;
            StatSheet sheet = Builds.SheetFor(world, ownerId);
            bool absoluteZero = sheet.Has(RuleId.AbsoluteZero);
            bool wasChilled = enemy.IsChilled(world.Tick);
            SimScalar slow = Tuning.ChillSlow * sheet.Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(StatusKind.Chill));
            SimScalar seconds = StatusSeconds(world, ownerId, StatusKind.Chill, Tuning.StatusDuration);
            // A fresh chill wipes the slows carried over from an earlier chill and starts at one
            // stack.
            if (!wasChilled)
            {
                enemy.ChillSlow = enemy.ChillStackSlow = 0;
                enemy.ChillStacks = 1;
            }
            if (absoluteZero && canStack)
            {
                // With AbsoluteZero, a stacking hit adds a stack up to 3 if stack slow is already
                // active, otherwise it restarts at 1. The slow stored is the largest offered.
                // Non-stacking chill only raises ChillSlow.
                enemy.ChillStacks = enemy.ChillStackSlow > 0 ? SimMath.Min(3, enemy.ChillStacks + 1) : 1;
                enemy.ChillStackSlow = SimMath.Max(enemy.ChillStackSlow, slow);
            }
            else enemy.ChillSlow = SimMath.Max(enemy.ChillSlow, slow);
            // Frostbound stays set for the rest of an active chill once any owner with the rule
            // applies it. It is cleared only on a fresh chill from an owner without the rule.
            if (sheet.Has(RuleId.Frostbound)) enemy.ChillFrostbound = true;
            else if (!wasChilled) enemy.ChillFrostbound = false;
            enemy.ChillEndTick = SimMath.Max(enemy.ChillEndTick, world.Tick + Tuning.Ticks(seconds));
            Emit(world, enemy, StatusKind.Chill, ownerId);
        }
        internal static void Shock(SimWorld world, EnemyState enemy, int ownerId)
        {
            if (enemy.Ward > 0) return;
            if (BossRules.Ignores(world, enemy, StatusKind.Shocked)) return;
            StatSheet sheet = Builds.SheetFor(world, ownerId);
            SimScalar shockBase = Tuning.ShockFraction * sheet.Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(StatusKind.Shocked));
            bool conduction = sheet.Has(RuleId.Conduction);
            SimScalar range = sheet.Has(RuleId.Overload) ? Tuning.OverloadShockRange : Tuning.ShockRange;
            bool wasShocked = enemy.IsShocked(world.Tick);
            // Shocks are compared by base strength times targets reached (3, or 5 with
            // Conduction). Base 0.2 with Conduction (1.0) beats a stored 0.3 without (0.9). Ties
            // go to the newcomer, and a weaker shock still extends the duration.
            SimScalar strength = shockBase * ShockTargets(conduction);
            SimScalar storedStrength = enemy.ShockEffect * ShockTargets(enemy.ShockConduction);
            if (!wasShocked || strength >= storedStrength)
            {
                enemy.ShockEffect = shockBase;
                enemy.ShockOwnerId = ownerId;
                enemy.ShockConduction = conduction;
                enemy.ShockRange = range;
            }
            SimScalar seconds = StatusSeconds(world, ownerId, StatusKind.Shocked, Tuning.StatusDuration);
            enemy.ShockedEndTick = SimMath.Max(enemy.ShockedEndTick, world.Tick + Tuning.Ticks(seconds));
            Emit(world, enemy, StatusKind.Shocked, ownerId);
        }
        internal static int ShockTargets(bool conduction) => conduction ? 5 : 3;
        /// <summary>
        /// The status-effect stat with no per-status context, unlike the status-specific values
        /// used by the appliers.
        /// </summary>
        internal static SimScalar GeneralEffectMultiplier(SimWorld world, int ownerId) =>
            Builds.SheetFor(world, ownerId).Value(StatId.StatusEffect, SimScalar.One);

        /// <summary>
        /// Duration comes from the owner's StatusSeconds stat with baseSeconds as the base value,
        /// evaluated in the context of the given status.
        /// </summary>
        internal static SimScalar StatusSeconds(SimWorld world, int ownerId,
            StatusKind status, SimScalar baseSeconds) =>
            Builds.SheetFor(world, ownerId).Value(StatId.StatusSeconds, baseSeconds, StatContext.ForStatus(status));

        internal static void Volatile(SimWorld world, EnemyState enemy,
            SimScalar damage, SimScalar seconds, int ownerId, bool wasVolatile, Element element)
        {
            if (enemy.Ward > 0) return;
            if (BossRules.Ignores(world, enemy, StatusKind.Volatile)) return;
            // While volatile, only a strictly larger damage replaces the stored one, and owner and
            // element move with it.
            if (!wasVolatile || damage > enemy.VolatileDamage)
            {
                enemy.VolatileDamage = damage;
                enemy.VolatileOwnerId = ownerId;
                enemy.VolatileElement = element;
            }
            enemy.VolatileEndTick = SimMath.Max(enemy.VolatileEndTick,
                world.Tick + Tuning.Ticks(seconds));
            Emit(world, enemy, StatusKind.Volatile, ownerId);
        }

        internal static bool Freeze(SimWorld world, EnemyState enemy, int ownerId) =>
            ApplyFreeze(world, enemy, ownerId, false);

        internal static bool FreezeWithDuration(SimWorld world, EnemyState enemy, int ownerId, SimScalar seconds) =>
            ApplyFreeze(world, enemy, ownerId, false, seconds);

        /// <summary>
        /// Unlike ApplyFreeze, this extends an existing freeze instead of refusing, and returns
        /// false only for ward or boss immunity.
        /// </summary>
        internal static bool FreezeFor(SimWorld world, EnemyState enemy, int ownerId, SimScalar seconds)
        {
            if (enemy.Ward > SimScalar.Zero || BossRules.Ignores(world, enemy, StatusKind.Freeze)) return false;
            enemy.FreezeEndTick = SimMath.Max(enemy.FreezeEndTick, world.Tick + Tuning.Ticks(seconds));
            Emit(world, enemy, StatusKind.Freeze, ownerId);
            return true;
        }

        internal static bool IcebreakFreeze(SimWorld world, EnemyState enemy, int ownerId) =>
            ApplyFreeze(world, enemy, ownerId, true);
        /// <summary>
        /// Returns false without changing anything if the enemy is warded, already frozen or
        /// immune. The duration is the explicit value if given, else 3 seconds for icebreak, else
        /// FreezeDuration.
        /// </summary>
        static bool ApplyFreeze(SimWorld world, EnemyState enemy, int ownerId, bool icebreak, SimScalar? duration = null)
        {
            if (enemy.Ward > 0) return false;
            if (enemy.IsFrozen(world.Tick)) return false;
            if (BossRules.Ignores(world, enemy, StatusKind.Freeze)) return false;
            SimScalar wanted = duration ?? (icebreak ? (SimScalar)3 : Tuning.FreezeDuration);
            enemy.FreezeEndTick = SimMath.Max(enemy.FreezeEndTick, world.Tick + Tuning.Ticks(wanted));
            Emit(world, enemy, StatusKind.Freeze, ownerId);
            return true;
        }

        internal static void Blind(SimWorld world, EnemyState enemy, int ownerId,
            Element element)
        {
            if (enemy.Ward > 0) return;
            if (BossRules.Ignores(world, enemy, StatusKind.Blind)) return;
            StatSheet sheet = Builds.SheetFor(world, ownerId);
            // A stronger status effect divides the vision range, down to the floor. Multiplier 2
            // halves BlindVisionRange unless that falls below BlindVisionFloor.
            SimScalar vision = SimMath.Max(Tuning.BlindVisionFloor,
                Tuning.BlindVisionRange / sheet.Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(StatusKind.Blind)));
            MergeBlind(world.Tick, enemy, vision, ownerId, element);
            SimScalar seconds = StatusSeconds(world, ownerId, StatusKind.Blind, Tuning.StatusDuration);
            enemy.BlindEndTick = SimMath.Max(enemy.BlindEndTick, world.Tick + Tuning.Ticks(seconds));
            Emit(world, enemy, StatusKind.Blind, ownerId);
        }
        static void MergeBlind(int tick, EnemyState enemy, SimScalar vision, int ownerId,
            Element element)
        {
            // While blind, only a strictly smaller vision replaces the current one and its owner;
            // once the blind has lapsed, any value replaces it.
            if (enemy.IsBlind(tick) && vision >= enemy.BlindVision) return;
            enemy.BlindVision = vision;
            enemy.BlindOwnerId = ownerId;
            enemy.BlindElement = element;
        }

        internal static void Brittle(SimWorld world, EnemyState enemy, int ownerId,
            Element element)
        {
            if (enemy.Ward > 0) return;
            if (BossRules.Ignores(world, enemy, StatusKind.Brittle)) return;
            StatSheet sheet = Builds.SheetFor(world, ownerId);
            SimScalar effect = Tuning.BrittleEffect * sheet.Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(StatusKind.Brittle));
            // Bosses receive only BossBrittleShare of the effect, and the scaled value is what is
            // compared and stored.
            if (enemy.IsBoss) effect *= Tuning.BossBrittleShare;
            if (!enemy.IsBrittle(world.Tick) || effect > enemy.BrittleEffect)
            {
                enemy.BrittleEffect = effect;
                enemy.BrittleOwnerId = ownerId;
                enemy.BrittleElement = element;
            }
            SimScalar seconds = StatusSeconds(world, ownerId, StatusKind.Brittle, Tuning.StatusDuration);
            enemy.BrittleEndTick = SimMath.Max(enemy.BrittleEndTick, world.Tick + Tuning.Ticks(seconds));
            Emit(world, enemy, StatusKind.Brittle, ownerId);
        }

        internal static void Tick(SimWorld world)
        {
            int interval = Tuning.Ticks(Tuning.BurnTickInterval);
            for (int index = 0; index < world.Enemies.Count; index++)
            {
                EnemyState enemy = world.Enemies[index];
                // An enemy is processed only when alive, burning and due; BurnNextTick is the next
                // quantum's tick.
                if (!enemy.Alive || !enemy.IsBurning(world.Tick) || world.Tick < enemy.BurnNextTick) continue;
                for (int slot = 0; slot < 4; slot++)
                {
                    int quanta = enemy.BurnTicksLeft[slot];
                    if (quanta <= 0) continue;
                    // Each quantum takes stored/quanta, so the pool drains evenly. Stored 80 over
                    // 8 quanta deals 10 and leaves 70 over 7, and the next quantum deals 10 again.
                    // The last quantum zeroes the pool so no remainder is left.
                    SimScalar tick = enemy.BurnStored[slot] / quanta;
                    enemy.BurnStored[slot] -= tick;
                    enemy.BurnTicksLeft[slot] = --quanta;
                    if (quanta == 0) enemy.BurnStored[slot] = 0;
                    HitSystem.DealDamage(world, enemy, tick, Element.Fire,
                        ReactedState.None, slot + 1, 0, DamageGroup.Status, source: enemy.BurnSources[slot]);
                    // Wildfire is checked per slot against that slot owner's build, with the same
                    // quantum damage.
                    if (Builds.SheetFor(world, slot + 1).Has(RuleId.Wildfire)) Wildfire(world, enemy, tick, slot);
                    // Once the enemy dies, the remaining slots are not drained; their pools stay
                    // for LingeringFlames.
                    if (!enemy.Alive) break;
                }
                // The next tick advances from the scheduled tick rather than the current one,
                // keeping a fixed cadence.
                enemy.BurnNextTick += interval;
            }
        }
        private static void Wildfire(SimWorld world, EnemyState burning, SimScalar damage, int slot)
        {
            // The splash radius scales with the owner's fire Area stat. Neighbours take
            // WildfireShare of the quantum, and the list is handed back to the query pool
            // afterwards.
            List<EnemyState> neighbours = HitSystem.Within(world, burning.Position, Tuning.WildfireSplashRadius * Builds.SheetFor(world, slot + 1).Value(StatId.Area, SimScalar.One, new(Element.Fire)));
            for (int index = 0; index < neighbours.Count; index++)
            {
                EnemyState other = neighbours[index];
                if (ReferenceEquals(other, burning) || !other.Alive) continue;
                HitSystem.DealDamage(world, other, damage * Tuning.WildfireShare,
                    Element.Fire, ReactedState.None, slot + 1, 0, DamageGroup.Status, source: burning.BurnSources[slot]);
            }
            world.Query.Enemies.Return(neighbours);
        }
        /// <summary>
        /// For each dead enemy, every non-empty pool whose owner has LingeringFlames is cleared and
        /// moved whole to the nearest valid enemy. The pool is zeroed first, so a later call cannot
        /// move it twice. If no enemy is in range, the burn is discarded. AddToPool resets the
        /// receiver's quanta to a full duration.
        /// </summary>
        internal static void LingeringFlames(SimWorld world)
        {
            for (int b = 0; b < world.Enemies.Count; b++)
            {
                EnemyState body = world.Enemies[b];
                if (body.Alive) continue;
                for (int slot = 0; slot < 4; slot++)
                {
                    SimScalar stored = body.BurnStored[slot];
                    if (stored <= 0 || !Builds.SheetFor(world, slot + 1).Has(RuleId.LingeringFlames)) continue;
                    body.BurnStored[slot] = SimScalar.Zero;
                    body.BurnTicksLeft[slot] = 0;
                    EnemyState? target = Nearest(world, body, Tuning.LingeringFlamesRange * Builds.SheetFor(world, slot + 1).Value(StatId.Area, SimScalar.One, new(Element.Fire)));
                    if (target is not null) AddToPool(world, target, slot, stored, body.BurnSources[slot]);
                }
            }
        }
        internal static void SpreadOnDeath(SimWorld world)
        {
            int tick = world.Tick;
            for (int b = 0; b < world.Enemies.Count; b++)
            {
                EnemyState body = world.Enemies[b];
                if (body.Alive) continue;
                // Active blind spreads only with the blind owner's PressureFront rule, and brittle
                // only with the brittle owner's Splinter rule.
                if (body.IsBlind(tick) && Builds.SheetFor(world, body.BlindOwnerId).Has(RuleId.PressureFront))
                    Spread(world, body, body.BlindOwnerId, body.BlindElement, StatusKind.Blind);
                if (body.IsBrittle(tick) && Builds.SheetFor(world, body.BrittleOwnerId).Has(RuleId.Splinter))
                    Spread(world, body, body.BrittleOwnerId, body.BrittleElement, StatusKind.Brittle);
            }
        }
        private static void Spread(SimWorld world, EnemyState dead, int ownerId, Element element, StatusKind status)
        {
            // The spread radius reuses VolatileExplosionRadius scaled by the owner's Area stat for
            // that element. The list is returned to the query pool after use.
            List<EnemyState> neighbours = HitSystem.Within(world, dead.Position, Tuning.VolatileExplosionRadius * Builds.SheetFor(world, ownerId).Value(StatId.Area, SimScalar.One, new(element)));
            for (int index = 0; index < neighbours.Count; index++)
            {
                EnemyState other = neighbours[index];
                // Bosses, fixtures and the dead enemy itself are skipped. Each neighbour then goes
                // through the normal applier with its own ward and immunity checks.
                if (ReferenceEquals(other, dead) || other.IsBoss || EnemyKinds.IsFixture(other.Kind)) continue;
                if (status == StatusKind.Blind) Blind(world, other, ownerId, element);
                else Brittle(world, other, ownerId, element);
            }
            world.Query.Enemies.Return(neighbours);
        }
        /// <summary>
        /// Picks the closest enemy by gap within range, excluding the source and warded enemies.
        /// </summary>
        private static EnemyState? Nearest(SimWorld world, EnemyState from, SimScalar range) =>
            HitSystem.NearestOneByGap(world, from.Position, SimScalar.Zero, range,
                new HitSystem.GapFilter { Exclude = from, Unwarded = true, NoObstacles = true });

        internal static void Emit(SimWorld world, EnemyState enemy,
            StatusKind kind, int ownerId) =>
            world.Emit(new SimEvent(SimEventType.StatusApplied, enemy.Id, enemy.Position,
                status: kind, owner: ownerId));
    }
}
