using System;

namespace Conflux.Sim;

/// <summary>
/// The boss opening: rift opening, emerging, rift closing and intro, each a
/// machine state with its own length.
/// </summary>
public static class BossSequence
{
    /// <summary>
    /// Wardens and every kind BossRules counts as a boss play the opening.
    /// </summary>
    public static bool Applies(EnemyKind kind) => kind == EnemyKind.Warden || BossRules.Is(kind);

    /// <summary>Ticks one opening stage owns.</summary>
    public static int OpeningTicks(AiStage stage) => stage switch
    {
        AiStage.RiftOpening => Tuning.Ticks(Tuning.BossGateSeconds + Tuning.BossRiftOpenSeconds),
        AiStage.Emerging => Tuning.Ticks(Tuning.BossEmergeSeconds),
        AiStage.RiftClosing => Tuning.Ticks(Tuning.BossRiftCloseSeconds),
        AiStage.Intro => Tuning.Ticks(Tuning.BossIntroSeconds),
        _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, "not a stage of the boss opening"),
    };

    /// <summary>Ticks the whole opening takes before the fight starts.</summary>
    public static int FightStartTicks =>
        OpeningTicks(AiStage.RiftOpening) + OpeningTicks(AiStage.Emerging) +
        OpeningTicks(AiStage.RiftClosing) + OpeningTicks(AiStage.Intro);
}
