/*
 * Maps each enemy kind to its state machine and supplies the tick arithmetic every machine shares.
 * Entering a state stamps its start and end ticks, and that end tick later decides the timed exit.
 */
namespace Conflux.Sim;

/// <summary>The one walk/attack state machine every enemy runs through.</summary>
internal static class AiCore
{
    internal static void Set(ref AiState ai, StateId next, int tick, int durationTicks)
    {
        ai.State = next;
        ai.StateStartTick = tick;
        // A length of zero or less stores 0, which TimedOut reads as no timed exit; at tick 100 a
        // length of 30 gives an end of 130, so TimedOut turns true from tick 130 on.
        ai.StateEndTick = durationTicks > 0 ? tick + durationTicks : 0;
    }

    internal static bool TimedOut(in AiState ai, int tick) =>
        ai.StateEndTick != 0 && tick >= ai.StateEndTick;

    internal static int DefaultTicks(StateRow row, int tier, int floor = 1)
    {
        switch (row.Duration.Kind)
        {
            case DurationKind.Seconds: return Tuning.Ticks(row.Duration.Seconds);
            case DurationKind.Tier: return Tuning.Ticks(Tuning.Tier(row.Duration.Tier, tier));
            case DurationKind.Scaled: return BossLadder.Ticks(row.Duration.Seconds, floor);
            // Open and Caller lengths reach this branch and yield 0, so Set leaves the state
            // untimed.
            default: return 0;
        }
    }
}

/// <summary>Every enemy's machine, built once and read often.</summary>
public static class AiMachines
{
    /// <summary>
    /// Built once when the class is first used: twelve ordinary kinds share one builder, and each
    /// of the four bosses has its own.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<EnemyKind, AiMachine> ByKind = Build();

    private static System.Collections.Generic.Dictionary<EnemyKind, AiMachine> Build()
    {
        var map = new System.Collections.Generic.Dictionary<EnemyKind, AiMachine>();
        foreach (var kind in new[]
        {
            EnemyKind.Runner, EnemyKind.SmallRunner, EnemyKind.Bruiser, EnemyKind.Spitter,
            EnemyKind.Shielder, EnemyKind.Leaper, EnemyKind.Charger, EnemyKind.Dummy,
            EnemyKind.Anvil, EnemyKind.Bombardier, EnemyKind.Mender, EnemyKind.Tome,
        })
            map[kind] = EnemyMachines.Build(kind);
        map[EnemyKind.Warden] = WardenMachine.Build();
        map[EnemyKind.ForgeBoss] = ForgeMachine.Build();
        map[EnemyKind.CatacombBoss] = LichMachine.Build();
        map[EnemyKind.LibraryBoss] = LibraryMachine.Build();
        return map;
    }

    public static bool Exists(EnemyKind kind) => ByKind.ContainsKey(kind);

    public static AiMachine For(EnemyKind kind)
    {
        // An unmapped kind throws here, so callers that may see one check Exists first.
        if (!ByKind.TryGetValue(kind, out var m))
            throw new System.InvalidOperationException(kind + " has no state machine yet");
        return m;
    }
}
