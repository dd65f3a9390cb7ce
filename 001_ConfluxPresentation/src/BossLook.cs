using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>
/// The boss tier's look: scale, head height and hue per kind, seat colours, and the shell
/// shown while a boss cannot be hurt.
/// </summary>
public static class BossLook
{
    /// <summary>The boss's display title.</summary>
    public static string Name(EnemyKind kind) => DoorVoteLook.BossTitleOf(kind);

    public const float HoundStunScale = 2.2f;
    public const float HoundStunLift = 1.1f;

    public static float Scale(EnemyKind kind) => kind switch
    {
        EnemyKind.ForgeBoss => ForgeLook.Scale,
        EnemyKind.CatacombBoss => LichLook.Scale,
        _ => 1f
    };

    /// <summary>A readable anchor above the scaled body; it does not redefine sim size.</summary>
    public static float HeadHeight(EnemyKind kind) => kind switch
    {
        EnemyKind.LibraryBoss => 4.2f,
        EnemyKind.CatacombBoss => 5.3f,
        EnemyKind.ForgeBoss => 5.4f,
        _ => 1.6f
    };

    /// <summary>Element hue per boss kind, the rift tone for any other.</summary>
    public static Color Hue(EnemyKind kind) => kind switch
    {
        EnemyKind.ForgeBoss => ElementPalette.For(Element.Fire),
        EnemyKind.CatacombBoss => ElementPalette.For(Element.Frost),
        EnemyKind.LibraryBoss => ElementPalette.For(Element.Storm),
        _ => WardenLook.RiftTone
    };

    public static readonly Color SeatRed = DoorView.BossTint;
    public static readonly Color SeatGlow = new(2.6f, 0.55f, 0.35f, 1f);

    /// <summary>Pulse frequency of the untouchable shell.</summary>
    public const float UntouchableHertz = 1.25f;

    /// <summary>Seconds per shell sweep.</summary>
    public const float UntouchableSweepSeconds = 1.4f;

    public const float ShellFadeSeconds = 0.25f;

    public const float ShellPop = 1.12f;

    public const float ShellRadiusOverBody = 1.3f;

    public const float ShellMinWidth = 0.42f;
    public const float ShellOverHeight = 1.3f;

    /// <summary>A 0.85..1.15 sine pulse at the untouchable frequency.</summary>
    public static float UntouchablePulse(float time) =>
        0.85f + 0.3f * Mathf.Sin(time * UntouchableHertz * 2f * Mathf.PI);

    /// <summary>Sweep position running from -0.25 to 1.25 over each sweep period.</summary>
    public static float UntouchableSweep(float time) =>
        Mathf.Repeat(time / UntouchableSweepSeconds, 1f) * 1.5f - ShellFadeSeconds;

    /// <summary>The Warden and every boss can wear a shell; every other kind has none.</summary>
    public static bool HasShell(EnemyKind kind) => kind == EnemyKind.Warden || EnemyLook.IsBoss(kind);

    /// <summary>The Warden, the forge and the lich have their own bodies; any other enemy keeps the plain fallback.</summary>
    public static bool HasOwnLook(EnemyKind kind) => kind is EnemyKind.Warden or EnemyKind.ForgeBoss or EnemyKind.CatacombBoss;

    /// <summary>Shell height: fixed for the Warden, the head height for any other kind.</summary>
    public static float ShellHeight(EnemyKind kind) => kind != EnemyKind.Warden ? HeadHeight(kind) : 6f;

    public static readonly Color UntouchableColour = new(1.75f, 1.45f, 0.78f, 1f);

    /// <summary>
    /// True while the Warden or boss is alive and invulnerable, outside Skyfall and while it
    /// holds no players.
    /// </summary>
    public static bool Untouchable(SimWorld world, int enemyId, int tick)
    {
        EnemyState enemy = world.FindEnemy(enemyId);
        // A missing, dead or hurtable enemy never shows the shell.
        if (enemy == null || !enemy.Alive || !BossRules.Invulnerable(world, enemy)) return false;
        WardenState warden = world.Warden;
        if (warden != null && warden.EnemyId == enemyId)
            return warden.Ai.State.Stage != AiStage.Sunk && !warden.HoldsPlayers(tick);
        BossState boss = world.Boss;
        return boss != null && boss.EnemyId == enemyId
            && (!boss.OnAi || boss.Ai.State.Stage != AiStage.Sunk) && !boss.HoldsPlayers(tick);
    }
}
