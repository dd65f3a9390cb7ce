using System;

namespace Conflux.Sim;

/// <summary>
/// The per-room dials: the tier cap and the count band per floor, the modifier budget per
/// room, and the enrage readings that room modifiers drive.
/// </summary>
public static class RoomModifiers
{
    /// <summary>The tier cap for a room on this floor (0 = the floor is modifier-free):
    /// <c>min(floor/2, 5)</c> from floor 2 on.</summary>
    public static int TierCap(int floor) => floor >= 2 ? Math.Min(floor / 2, 5) : 0;

    /// <summary>Inclusive band of modifier counts for a room on this floor.</summary>
    public static (int Min, int Max) CountBand(int floor) =>
        floor >= 2 ? (Math.Min(floor - 1, 5), Math.Min(floor + 1, 5)) : (0, 0);

    /// <summary>The modifier budget for a room on this floor: rising one point every three
    /// rooms from floor 2 on, capped at 25.</summary>
    public static int Budget(int floor, int room)
    {
        if (floor < 2) return 0;
        // Counts rooms from floor 2, six per floor; e.g. floor 3, room 4: ((1*6)+3)/3 = 3, so the
        // budget is 4.
        int steps = ((floor - 2) * 6 + room - 1) / 3;
        // Plus one so floor 2, room 1 already has a budget of 1.
        return Math.Min(25, steps + 1);
    }

    /// <summary>The tier of <paramref name="kind"/> in the current room; 0 when there is no run.</summary>
    public static int TierOf(SimWorld world, RoomModifier kind) => world?.Run?.Current.TierOf(kind) ?? 0;

    /// <summary>The hardest room the dials describe: five modifiers, each at tier 5.</summary>
    public static RoomSpec WorstRoom => new(RoomReward.Rest,
        new RoomMod(RoomModifier.Horde, 5),
        new RoomMod(RoomModifier.Brood, 5),
        new RoomMod(RoomModifier.Escort, 5),
        new RoomMod(RoomModifier.VolatileDead, 5),
        new RoomMod(RoomModifier.LavaFloor, 5));

    /// <summary>The chance a brood splits: the brood tier's split chance, divided by one plus
    /// the horde tier's count percentage.</summary>
    public static SimScalar BroodChance(int broodTier, int hordeTier) => Tuning.Tier(Tuning.BroodSplitChance, broodTier)
                                                                / (SimScalar.One + (SimScalar)Tuning.Tier(
                                                                       Tuning.HordeCountPercent, hordeTier) / 100);

    /// <summary>The enrage tier in force on an enemy: the room's <see cref="RoomModifier.Enrage"/>
    /// tier once its health drops below the threshold, or the full tier count for an enemy
    /// carrying <see cref="EnemyModifier.Enraged"/>. Bosses never enrage here. <c>0</c> means
    /// no enrage.</summary>
    public static int EnrageTier(SimWorld world, EnemyState enemy)
    {
        // Bosses are checked first so neither the room tier nor the Enraged modifier applies to
        // them.
        if (IsBoss(enemy.Kind)) return 0;
        int buff = 0;
        int tier = TierOf(world, RoomModifier.Enrage);
        // The room tier applies only below the health threshold; at or above it the enemy is not
        // buffed by the room.
        if (tier > 0 && enemy.Health < enemy.MaxHealth * Tuning.EnrageThreshold) buff = tier;
        // The Enraged modifier gives the top tier, the count of cut entries, and never lowers a
        // room tier already in force.
        if (enemy.Modifier == EnemyModifier.Enraged) buff = Math.Max(buff, Tuning.EnrageCutPercent.Count);
        return buff;
    }

    /// <summary>Whether the kind is a boss.</summary>
    public static bool IsBoss(EnemyKind kind) => kind == EnemyKind.Warden || BossRules.Is(kind);

    /// <summary>Whether the enemy currently hunts enraged.</summary>
    public static bool Enraged(SimWorld world, EnemyState enemy) => EnrageTier(world, enemy) > 0;

    /// <summary>The wind-up length under the current enrage tier: the tier's cut, floored at
    /// <see cref="Tuning.EnrageMinWindUp"/> and never beyond the base window. A haste counts as a
    /// cut of 25; tier 0 with no haste reads the base window unchanged.</summary>
    public static int WindUpTicks(SimWorld world, EnemyState enemy)
    {
        int tier = EnrageTier(world, enemy);
        int cut = tier == 0 ? 0 : Tuning.Tier(Tuning.EnrageCutPercent, tier);
        // A live haste lifts the cut to at least 25 percent but never lowers an enrage cut.
        if (enemy.HastenedEndTick > world.Tick) cut = Math.Max(cut, 25);
        if (cut == 0) return enemy.WindUpTicks;
        // Never below one tick, even for a cut of 100.
        int eased = Math.Max(1, Tuning.Percent(enemy.WindUpTicks, 100 - cut));
        // The floor at EnrageMinWindUp never raises a window already shorter than it; e.g. base
        // 10, floor 20, eased 5 gives 10.
        return Math.Max(Math.Min(enemy.WindUpTicks, Tuning.Ticks(Tuning.EnrageMinWindUp)), eased);
    }

    /// <summary>The interval between swings under the current enrage tier: the tier's cut, a
    /// haste counting as a cut of 25, floored at one tick. Tier 0 with no haste reads the base
    /// interval unchanged.</summary>
    public static int AttackIntervalTicks(SimWorld world, EnemyState enemy)
    {
        int tier = EnrageTier(world, enemy);
        int cut = tier == 0 ? 0 : Tuning.Tier(Tuning.EnrageCutPercent, tier);
        if (enemy.HastenedEndTick > world.Tick) cut = Math.Max(cut, 25);
        // Unlike the wind-up, there is no minimum beyond one tick.
        return Math.Max(1, Tuning.Percent(enemy.AttackIntervalTicks, 100 - cut));
    }
}
