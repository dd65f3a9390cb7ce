using System.Collections.ObjectModel;

namespace Conflux.Sim;

/// <summary>One row of the shared control effect vocabulary.</summary>
public readonly struct ControlRow
{
    public readonly ControlEffect Effect;
    public readonly Can Denies;
    public readonly PushRule Push;

    public ControlRow(ControlEffect effect, Can denies, PushRule push)
    { Effect = effect; Denies = denies; Push = push; }
}

/// <summary>
/// Stun, freeze and carry as one reader: while the effect is on, its row
/// denies those capabilities; push rules fold to the strongest (hold beats
/// drop beats apply).
/// </summary>
public static class ControlEffects
{
    /// <summary>The vocabulary.</summary>
    public static readonly ReadOnlyCollection<ControlRow> Rows = new(new[]
    {
        new ControlRow(ControlEffect.Stun, Can.All, PushRule.Apply),
        new ControlRow(ControlEffect.Freeze, Can.All, PushRule.Apply),
        new ControlRow(ControlEffect.Carried, Can.All, PushRule.Apply),
    });

    /// <summary>
    /// Stun and freeze are on until their end tick; any other effect follows the carried flag.
    /// </summary>
    public static bool IsOn(EnemyState e, ControlEffect c, int tick, bool carried) => c switch
    {
        ControlEffect.Stun => tick < e.StunEndTick,
        ControlEffect.Freeze => tick < e.FreezeEndTick,
        _ => carried,
    };

    /// <summary>Capabilities the on-effects take away, union of their rows.</summary>
    public static Can Denied(EnemyState e, int tick, bool carried)
    {
        var denied = Can.None;
        for (int i = 0; i < Rows.Count; i++)
            if (IsOn(e, Rows[i].Effect, tick, carried))
                denied |= Rows[i].Denies;
        return denied;
    }

    /// <summary>Strongest push rule among the on-effects.</summary>
    public static PushRule Push(EnemyState e, int tick, bool carried)
    {
        var rule = PushRule.Apply;
        for (int i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (!IsOn(e, row.Effect, tick, carried)) continue;
            // Hold is strongest, so the first on-effect that holds ends the search.
            if (row.Push == PushRule.Hold) return PushRule.Hold;
            if (row.Push == PushRule.Drop) rule = PushRule.Drop;
        }
        return rule;
    }

    /// <summary>The state's own capability row minus the denials.</summary>
    public static Can Effective(StateRow row, EnemyState e, int tick, bool carried) =>
        row.Can & ~Denied(e, tick, carried);

    public static bool CanWalk(StateRow row, EnemyState e, int tick, bool carried) =>
        (Effective(row, e, tick, carried) & Can.Move) != 0;

    public static bool CanTurn(StateRow row, EnemyState e, int tick, bool carried) =>
        (Effective(row, e, tick, carried) & Can.Turn) != 0;

    public static bool CanAttack(StateRow row, EnemyState e, int tick, bool carried) =>
        (Effective(row, e, tick, carried) & Can.Attack) != 0;
}
