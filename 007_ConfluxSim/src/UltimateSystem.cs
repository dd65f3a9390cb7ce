using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The Ultimate. Every Ultimate except Tempest joins the ordinary effect list
/// under the player's own sheet, holding the Ultimate charge while it runs;
/// Tempest opens a window of strikes, one per `Tuning.TempestInterval`.
/// A slot's Facet deepens its Ultimate: Lightning Rod and Stormline Dance for
/// Tempest, the Firestorm and Heat Shock pulses for Inferno, Icebreak and
/// Glacial Draw for Whiteout.
/// </summary>
internal static class UltimateSystem
{
    /// <summary><see cref="Tuning.QuickeningShare"/>, paid to whoever has
    /// Quickening: every cooldown still running is brought forward by this
    /// share of its cooldown, never before the current Tick, and one
    /// `PassiveProc` whose `Value` is the share announces it when anything
    /// moved.</summary>
    static void Quicken(SimWorld world, PlayerState player)
    {
        // Set when at least one cooldown moved, so the PassiveProc is emitted once per cast at
        // most, and not at all when every slot was already ready.
        bool paid = false;
        for (var index = 0; index < 4; index++)
        {
            int ready = player.CooldownReadyTick[index];
            // A cooldown already ready (ready at or before now) has nothing to bring forward.
            if (ready <= world.Tick) continue;
            // A share that rounds to zero ticks moves nothing and must not count as paid.
            int forward = Tuning.Ticks(Tuning.QuickeningShare * Builds.CooldownSeconds(world, player, index));
            if (forward <= 0) continue;
            // Clamped at the current Tick so a large share makes the slot ready now, never in the
            // past; e.g. ready 100, now 90, forward 30 gives 90, not 70.
            player.CooldownReadyTick[index] = SimMath.Max(world.Tick, ready - forward);
            paid = true;
        }
        if (paid) world.Emit(new SimEvent(SimEventType.PassiveProc, player.Id,
            player.Position, 90, Tuning.QuickeningShare));
    }

    /// <summary>The press: a held slot with its charge full (`UltimateRules.Ready`),
    /// the player alive and unrooted and pressing Ultimate, in a Run that is not
    /// over and not yet Cleared (a Practice Run always passes), with no Ultimate
    /// of theirs still running. One `UltimateCast`, the charge spent, Quickening
    /// paid; then Tempest opens its strike window and every other Ultimate joins
    /// the ordinary effect list under the ability's own sheet, holding the
    /// charge. Whiteout also clears its owner's freeze marks.</summary>
    internal static void Cast(SimWorld world, IReadOnlyList<PlayerCommand> commands)
    {
        RunState? run = world.Run;
        if (run == null || run.Over) return;
        foreach (RunPlayer slot in run.Players)
        {
            PlayerState? player = world.FindPlayer(slot.PlayerId);
            if (player == null || !player.Alive || !UltimateRules.Held(slot)
                || !UltimateRules.Ready(player) || world.Tick < player.RootedUntilTick
                || (PlayerSystem.CommandFor(player, commands).Held
                    & Buttons.Ultimate) == 0) continue;
            // A Cleared Run's Ultimate is spent: the press is refused before the
            // cast event, so a refused press emits nothing; a Practice Run always
            // passes.
            if (run.Practice == null && run.Phase == RoomPhase.Cleared) continue;
            // Checked after the Cleared test, so a press in a Cleared Run is refused whether or
            // not an Ultimate is running.
            if (UltimateRules.Active(world, player)) continue; // a running Ultimate refuses the press
            AbilityId id = slot.Ultimate;

            // The cast event precedes the charge reset and Quickening, so listeners see the cast
            // before the PassiveProc it may cause.
            world.Emit(new SimEvent(SimEventType.UltimateCast, player.Id,
                player.Position, 0, default, Element.None, ReactedState.None, id));
            // Setting the cooldown to the full need spends the whole charge.
            player.UltimateCooldown = Tuning.UltimateChargeNeeded;
            if (Builds.SheetFor(world, player.Id).Has(RuleId.Quickening))
                Quicken(world, player);
            if (id == AbilityId.Tempest)
            {
                AbilityDef tempest = AbilityCatalog.Get(AbilityId.Tempest);
                var tempestC = new StatContext(tempest.Element, AbilityId.Tempest, -1,
                    ReactedState.None, StatusKind.None);
                // Duration comes from the sheet, so Duration bonuses lengthen the strike window.
                player.TempestEndTick = world.Tick
                    + Tuning.Ticks(Builds.SheetFor(world, player.Id).Value(
                        StatId.Duration, Tuning.TempestDuration, in tempestC));
                // The first strike is due this Tick; Step fires it in the same Tick if it runs
                // after Cast.
                player.TempestNextTick = world.Tick; // the first strike this Tick
                // A fresh window resets the Lightning Rod target and streak, so no streak carries
                // over from an earlier Tempest.
                player.TempestTargetId = 0;
                player.TempestStreak = 0;
            }
            else
            {
                EffectState cast = CastingSystem.Build(world, player, AbilityCatalog.Get(id), -1);
                // The effect holds the Ultimate charge while it lives; IsGlacialDraw relies on
                // this flag.
                cast.HoldsUltimateCooldown = true;
                world.AddEffect(cast);
                // Clearing the marks lets the new Whiteout freeze each enemy once again.
                if (id == AbilityId.Whiteout) ClearWhiteoutMarks(world, player.Id);
            }
        }
    }

    /// <summary>The window steps: every Tempest window due as of this Tick
    /// strikes for a living player; then each Facet's eruption is due every
    /// `EruptionInterval` from its aura's start; then every held Whiteout
    /// freeze is applied once per owner's window.</summary>
    internal static void Step(SimWorld world)
    {
        int now = world.Tick;
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            // The end Tick is exclusive: no strike lands on TempestEndTick itself.
            if (!player.Alive || now >= player.TempestEndTick || now < player.TempestNextTick)
                continue; // no strike due here
            // The next strike is paced from now, so a due Tick that passed while the player was
            // dead is not made up.
            player.TempestNextTick = now + Tuning.Ticks(Tuning.TempestInterval);
            Strike(world, player);
        }
        // Facet eruptions: an Inferno aura's pulse, or a Whiteout aura's
        // Icebreak under Facet 1, counted from the aura's start Tick.
        for (int i = 0; i < world.Players.Count; i++)
        {
            PlayerState player = world.Players[i];
            if (!player.Alive) continue;
            RunPlayer? slot = world.Run?.For(player.Id);
            if (slot == null || slot.UltimateFacet == 0) continue;
            EffectState? window = UltimateRules.LiveAura(world, player.Id);
            if (window == null || now >= window.EndTick) continue;
            bool ruins = window.Source == AbilityId.Inferno;
            bool carapace = window.Source == AbilityId.Whiteout && slot.UltimateFacet == 1;
            if (!ruins && !carapace) continue;
            // Age counts from the aura's start, so pulse 0 falls on the start Tick itself.
            int age = now - window.StartTick;
            int interval = Tuning.Ticks(UltimateRules.EruptionInterval(
                UltimateRules.FacetTier(world.Run, slot)));
            // Age 0 is a multiple of any interval, so each aura erupts on its first stepped Tick;
            // the pulse index is age / interval, e.g. age 60 with interval 30 is pulse 2.
            if (age < 0 || age % interval != 0) continue;
            if (ruins) InfernoPulse(world, window, slot.UltimateFacet, age / interval);
            else LaunchIcebreak(world, player);
        }
        // A held Whiteout freezes each enemy once per owner's window: the
        // owner's mark is set when the freeze takes and cleared at the owner's
        // next Whiteout cast. Glacial Draw's freeze lasts its own time.
        for (int i = 0; i < world.Enemies.Count; i++)
        {
            EnemyState enemy = world.Enemies[i];
            if (!enemy.Targetable || EnemyKinds.IsFixture(enemy.Kind)) continue;
            for (int e = 0; e < world.Effects.Count; e++)
            {
                EffectState window = world.Effects[e];
                if (!UltimateRules.IsWhiteoutHolding(window, enemy)) continue;
                int mark = WhiteoutMark(window.OwnerId);
                // A player id outside 1–4 has no mark bit and never freezes here; an enemy already
                // marked by this owner is skipped.
                if (mark == 0 || (enemy.WhiteoutTicks & mark) != 0) continue;
                SimScalar seconds = IsGlacialDraw(world, window)
                    ? UltimateRules.GlacialDrawFreezeSeconds(UltimateRules.FacetTier(
                        world.Run, world.Run?.For(window.OwnerId)))
                    : Tuning.FreezeDuration;
                if (StatusSystem.FreezeWithDuration(world, enemy, window.OwnerId, seconds))
                    enemy.WhiteoutTicks |= mark;
                // Only the first holding window per enemy is tried each Tick, whether or not the
                // freeze took; the mark is set only when it took, so a refused freeze is retried
                // on a later Tick.
                break;
            }
        }
    }

    /// <summary>The player's bit in an enemy's `WhiteoutTicks`: one per player
    /// id 1–4, 0 for any other.</summary>
    internal static int WhiteoutMark(int playerId)
    {
        int index = playerId - 1;
        // Ids 1–4 map to bits 1, 2, 4, 8; e.g. player 3 gets 1 << 2 = 4.
        return index >= 0 && index < 4 ? 1 << index : 0;
    }

    /// <summary>Clears the player's Whiteout mark from every enemy.</summary>
    static void ClearWhiteoutMarks(SimWorld world, int playerId)
    {
        // Inverting the mark keeps every other owner's bit; an id with no mark gives ~0 and
        // changes nothing.
        int keep = ~WhiteoutMark(playerId);
        foreach (EnemyState enemy in world.Enemies)
            enemy.WhiteoutTicks &= keep;
    }

    /// <summary>One strike: a burst of the Tempest ability under the sheet
    /// (`Area` widens the splash), firing this Tick on the picked enemy.
    /// Lightning Rod (Facet 1) raises the damage with each consecutive strike
    /// on the same target; Stormline Dance (Facet 2) adds a line burst.</summary>
    static void Strike(SimWorld world, PlayerState player)
    {
        AbilityDef ability = AbilityCatalog.Get(AbilityId.Tempest);
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        var c = new StatContext(ability.Element, AbilityId.Tempest, -1,
            ReactedState.None, StatusKind.None);
        SimScalar range = UltimateRules.TempestRange(sheet, ability);
        // Lightning Rod keeps its target while it stays targetable and in range;
        // otherwise Stormline picks the farthest in range, every other the nearest.
        RunPlayer? slot = world.Run?.For(player.Id);
        int facet = slot != null ? slot.UltimateFacet : 0;
        // Only Lightning Rod tries to keep the last target; other Facets pick fresh each strike.
        EnemyState? pick = facet == 1 ? world.FindEnemy(player.TempestTargetId) : null;
        if (pick == null || !pick.Targetable
            || HitSystem.Gap(player.Position, 0, pick) > range)
        {
            // Losing the target resets the streak, so Lightning Rod's bonus restarts at the new
            // pick.
            player.TempestTargetId = 0;
            player.TempestStreak = 0;
            pick = facet == 2
                ? Farthest(world, player.Position, range)
                : HitSystem.NearestOneByGap(world, player.Position, 0, range, default(HitSystem.GapFilter));
        }
        // With no enemy in range the strike is skipped, but the next one is already scheduled.
        if (pick == null) return;

        SimScalar damage = sheet.Value(StatId.Damage, ability.Damage, in c);
        if (facet == 1)
        {
            player.TempestTargetId = pick.Id;
            // The streak caps at 4, so the bonus is at most 3 times LightningRodBonus; e.g. bonus
            // 0.25 gives ×1.75 from the fourth consecutive strike on.
            player.TempestStreak = SimMath.Min(4, player.TempestStreak + 1);
            damage *= SimScalar.One + (player.TempestStreak - 1)
                * UltimateRules.LightningRodBonus(UltimateRules.FacetTier(world.Run, slot));
            world.Emit(new SimEvent(SimEventType.LightningRodStrike, player.Id, pick.Position,
                player.TempestStreak, default, Element.Storm, ReactedState.None,
                AbilityId.None, StatusKind.None, Element.Storm, false, owner: player.Id));
        }
        else if (facet == 2)
            world.Emit(new SimEvent(SimEventType.StormlineStrike, player.Id, player.Position,
                0, default, Element.None, ReactedState.None, AbilityId.None, StatusKind.None,
                Element.None, false, owner: player.Id, segmentEnd: pick.Position));
        // FireTick equals EndTick, so the burst fires and ends within this Tick.
        world.AddEffect(new EffectState
        {
            Source = AbilityId.Tempest, Element = ability.Element, Body = Body.Burst,
            OwnerId = player.Id, Position = pick.Position, Radius = ability.Radius,
            SplashRadius = sheet.Value(StatId.Area, Tuning.TempestSplashRadius, in c),
            Damage = damage, DamageIncreased = sheet.Increased(StatId.Damage, in c),
            FireTick = world.Tick, EndTick = world.Tick,
        });
        // Stormline Dance: a second burst along the line from the player to
        // the chosen target.
        if (facet != 2 || pick.Position == player.Position) return;
        // The line burst sits at the midpoint with LineHalf as half the segment, covering player
        // to target. It is skipped when both share a position, where the line has no length.
        Vec2 half = (pick.Position - player.Position) / 2;
        world.AddEffect(new EffectState
        {
            Source = AbilityId.Tempest, Element = ability.Element, Body = Body.Burst,
            OwnerId = player.Id, Position = player.Position + half, LineHalf = half,
            Radius = (SimScalar)4 / 2,
            Damage = sheet.Value(StatId.Damage, UltimateRules.StormlineDamageAt(
                UltimateRules.FacetTier(world.Run, slot)), in c),
            DamageIncreased = sheet.Increased(StatId.Damage, in c),
            FireTick = world.Tick, EndTick = world.Tick,
        });
    }

    /// <summary>The farthest targetable enemy within range, ties by lowest
    /// id.</summary>
    static EnemyState? Farthest(SimWorld world, Vec2 origin, SimScalar range)
    {
        EnemyState? best = null;
        SimScalar bestGap = 0;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Targetable) continue;
            SimScalar gap = HitSystem.Gap(origin, 0, enemy);
            if (gap > range) continue;
            // The id <= test lets a later lower id win a tie, so ties go to the lowest id whatever
            // the list order.
            if (best == null || gap > bestGap || (gap == bestGap && enemy.Id <= best.Id))
            {
                best = enemy;
                bestGap = gap;
            }
        }
        return best;
    }

    /// <summary>
    /// One tick's pull toward the nearest Glacial Draw aura holding this enemy. Knockback-immune or
    /// untargetable enemies are not moved.
    /// </summary>
    internal static Vec2 GlacialDrawStep(SimWorld world, EnemyState enemy)
    {
        if (!enemy.Targetable || Knockback.Immune(enemy)) return Vec2.Zero;
        Vec2 toward = Vec2.Zero;
        SimScalar best = SimScalar.MaxValue;
        int drawer = -1;
        foreach (EffectState candidate in world.Effects)
        {
            if (IsGlacialDraw(world, candidate)
                && UltimateRules.IsWhiteoutHolding(candidate, enemy))
            {
                Vec2 step = candidate.Position - enemy.Position;
                SimScalar length = step.LengthSquared;
                // Strictly less keeps the first of equally near auras, so ties go to the earlier
                // effect in the list.
                if (length >= best) continue;
                best = length;
                toward = step;
                drawer = candidate.OwnerId;
            }
        }
        // Also zero when the enemy sits exactly on the aura's centre, which avoids normalising a
        // zero vector.
        if (toward == Vec2.Zero) return Vec2.Zero;
        // The pull stops when the enemy's edge meets a player radius from the centre; the clamp
        // keeps it from overshooting or pushing outward.
        SimScalar gap = toward.Length - enemy.Radius - Tuning.PlayerRadius;
        return toward.Normalized() * SimMath.Clamp(gap, 0,
            UltimateRules.GlacialDrawSpeedAt(UltimateRules.FacetTier(world.Run,
                world.Run?.For(drawer))) * Tuning.TickSeconds);
    }

    /// <summary>
    /// Pulls a point inside the aura so a circle of this radius stays within it; if the radius
    /// exceeds the aura's, the point goes to the centre.
    /// </summary>
    internal static Vec2 ContainedImpact(Vec2 point, EffectState aura, SimScalar radius)
        => aura.Position + (point - aura.Position).ClampLength(SimMath.Max(0, aura.Radius - radius));

    internal static void ContainInfernoMeteor(SimWorld world, EffectState meteor)
    {
        EffectState? owner = UltimateRules.LiveAura(world, meteor.OwnerId);
        // Only meteors cast under the owner's live aura (matched by CastGroup) are contained;
        // those from an older aura are left alone.
        if (owner != null && owner.Id == meteor.CastGroup)
            meteor.Position = ContainedImpact(meteor.Position, owner, meteor.Radius);
    }

    /// <summary>One Inferno Facet pulse on a seed-drawn point, uniform over the
    /// aura's inner `radius - impact radius` (impact radius 3, widened by
    /// `Area`, never beyond the aura). Heat Shock (Facet 2) stuns every enemy
    /// within reach of the point and announces the pulse. Otherwise a
    /// Firestorm meteor lands there after its omen — on every odd pulse on a
    /// random enemy inside the aura instead, contained within it.</summary>
    static void InfernoPulse(SimWorld world, EffectState aura, int facet, int pulse)
    {
        int tier = UltimateRules.FacetTier(world.Run, world.Run?.For(aura.OwnerId));
        StatSheet sheet = Builds.SheetFor(world, aura.OwnerId);
        var c = new StatContext(Element.Fire, AbilityId.Inferno, -1,
            ReactedState.None, StatusKind.None);
        SimScalar radius = (SimScalar)3
            * sheet.Value(StatId.Area, SimScalar.One, in c);
        // The impact radius never exceeds the aura, so the inner spread radius stays zero or more.
        radius = SimMath.Min(radius, aura.Radius);
        SimScalar angle = world.Random.NextFloat() * SimMath.TwoPi;
        // Taking the square root of a uniform draw spreads points evenly over the disc's area
        // instead of bunching them at the centre.
        SimScalar distance = SimMath.Sqrt(world.Random.NextFloat())
            * SimMath.Max(0, aura.Radius - radius);
        Vec2 at = aura.Position
            + new Vec2(SimMath.Cos(angle), SimMath.Sin(angle)) * distance;

        if (facet == 2) // Heat Shock: stun everything in reach of the point
        {
            List<EnemyState> inReach = HitSystem.Within(world, at, radius);
            foreach (EnemyState victim in inReach)
                EnemySystem.HeatShockStun(world, victim, aura.OwnerId,
                    UltimateRules.HeatShockSeconds(tier));
            // The list from Within is returned to the query pool; it must not be used after this.
            world.Query.Enemies.Return(inReach);
            world.Emit(new SimEvent(SimEventType.HeatShockPulse, aura.OwnerId, at,
                0, radius, Element.None, ReactedState.None, AbilityId.None,
                StatusKind.None, Element.None, false, owner: aura.OwnerId));
            return;
        }

        List<EnemyState> caught = HitSystem.Within(world, aura.Position, aura.Radius);
        if (pulse % 2 == 1 && caught.Count > 0)
        {
            // Picks an enemy from the seeded stream; the draw happens only on odd pulses with a
            // catch, which keeps the random sequence deterministic.
            EnemyState struck = caught[(int)(world.Random.NextUInt() % (uint)caught.Count)];
            at = ContainedImpact(struck.Position, aura, radius);
        }
        // Returned to the pool before the impact is built; struck's position has already been
        // read.
        world.Query.Enemies.Return(caught);

        // The meteor lands 12 ticks after its omen, which is emitted now.
        var impact = new EffectState
        {
            Source = AbilityId.Inferno, Element = Element.Fire, Body = Body.Burst,
            OwnerId = aura.OwnerId, CastGroup = aura.Id, Position = at, Radius = radius,
            Damage = sheet.Value(StatId.Damage, UltimateRules.FirestormDamage(tier), in c),
            DamageIncreased = sheet.Increased(StatId.Damage, in c),
            FireTick = world.Tick + 12,
            EndTick = world.Tick + 12,
        };
        world.AddEffect(impact);
        world.Emit(new SimEvent(SimEventType.FirestormMeteor, aura.OwnerId, at,
            0, default, Element.None, ReactedState.None, AbilityId.None,
            StatusKind.None, Element.None, false, owner: aura.OwnerId));
    }

    /// <summary>Whether this Effect is the live Glacial Draw aura: a held
    /// Whiteout window whose owner's Facet is 2.</summary>
    internal static bool IsGlacialDraw(SimWorld world, EffectState aura)
        => !aura.Dead && aura.Source == AbilityId.Whiteout && aura.HoldsUltimateCooldown
            && world.Run?.For(aura.OwnerId)?.UltimateFacet == 2;

    /// <summary>
    /// Fires one Icebreak wave along the player's facing, only while their Facet 1 Whiteout aura is
    /// live. Area scales both the width and the length.
    /// </summary>
    internal static void LaunchIcebreak(SimWorld world, PlayerState player)
    {
        RunPlayer? slot = world.Run?.For(player.Id);
        if (slot == null || slot.Ultimate != AbilityId.Whiteout || slot.UltimateFacet != 1)
            return;
        EffectState? aura = UltimateRules.LiveAura(world, player.Id);
        if (aura == null || aura.Source != AbilityId.Whiteout || world.Tick >= aura.EndTick)
            return;
        Vec2 direction = player.Facing;
        var scalar = new StatContext(Element.Frost, AbilityId.Whiteout, -1,
            ReactedState.None, StatusKind.None);
        // The wave fires 12 ticks after launch; AdvanceIcebreak does nothing until it has fired.
        int fire = world.Tick + 12;
        world.AddEffect(new EffectState
        {
            Source = AbilityId.Whiteout, Element = Element.Frost, Body = Body.Burst,
            OwnerId = player.Id, Position = player.Position, Direction = direction,
            StartTick = world.Tick, FireTick = fire, EndTick = fire,
            Radius = (SimScalar)8 / 2
                * slot.Sheet.Value(StatId.Area, SimScalar.One, in scalar),
            Length = 10 * slot.Sheet.Value(StatId.Area, SimScalar.One, in scalar),
            Damage = slot.Sheet.Value(StatId.Damage,
                UltimateRules.IcebreakDamage(UltimateRules.FacetTier(world.Run, slot)),
                in scalar),
            DamageIncreased = slot.Sheet.Increased(StatId.Damage, in scalar),
            HitsOnce = true,
        });
        world.Emit(new SimEvent(SimEventType.IcebreakWave, player.Id, player.Position,
            default, default, Element.None, ReactedState.None, AbilityId.None,
            StatusKind.None, Element.None, false,
            owner: player.Id, segmentEnd: player.Position + direction * 10));
    }

    internal static void AdvanceIcebreak(SimWorld world, EffectState wave)
    {
        if (!wave.Fired) return;
        EffectState? owner = UltimateRules.LiveAura(world, wave.OwnerId);
        int mark = WhiteoutMark(wave.OwnerId);
        // Freezing is allowed only if no aura is live or the live one started no later than the
        // wave, so a wave from an earlier Whiteout does not mark enemies for a newer one.
        bool halo = mark != 0 && (owner == null || owner.StartTick <= wave.StartTick);
        foreach (var target in DamageTargets.In(world, wave.Shape))
        {
            if (!wave.OverlapsShape(Capsule.Circle(target.Position, target.Radius), out _)
                || !wave.HitEnemies.Add(target.Id)) continue;
            // A hit that DamageObject handles is not an enemy; it skips the freeze and the area
            // hit.
            if (target.DamageObject(world, wave.Damage)) continue;
            EnemyState victim = target.Enemy!;
            if (halo && (victim.WhiteoutTicks & mark) == 0
                && StatusSystem.IcebreakFreeze(world, victim, wave.OwnerId))
                victim.WhiteoutTicks |= mark;
            HitSystem.HitAreaEnemy(world, wave, victim, wave.Damage);
        }
    }
}
