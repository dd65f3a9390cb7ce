using System;

namespace Conflux.Sim;

/// <summary>
/// One machine's view of one state: identity, length, capability and
/// interrupt table.
/// </summary>
public sealed class StateRow
{
    /// <summary>
    /// Must be unique within a machine; the AiMachine constructor throws on a duplicate.
    /// </summary>
    public StateId Id;
    public StateDuration Duration;
    public Can Can;
    public bool Targeted;
    public bool HoldsPlayers;
    /// <summary>Capabilities the state needs.</summary>
    public Can Needs;
    /// <summary>What happens when a state with no next stage of its attack ends.</summary>
    public StateId? OnTimeout;
    /// <summary>
    /// Checked before the attack's group interrupts, so a row entry overrides the group's answer to
    /// the same beat.
    /// </summary>
    public Interrupt[] Interrupts = Array.Empty<Interrupt>();
}

/// <summary>One attack's physical contract: its stages in order, and the
/// interrupt rows every stage of the attack shares.</summary>
public sealed class AttackRow
{
    public AiAttack Attack;
    public Can Requires;
    public LaneGuard Lane;
    /// <summary>Stages in the order timeouts step through them.</summary>
    public AiStage[] Stages = Array.Empty<AiStage>();
    /// <summary>Beats every stage of this attack answers the same way.</summary>
    public Interrupt[] GroupInterrupts = Array.Empty<Interrupt>();
}

/// <summary>A machine: the stop point, the state rows and the attack rows.</summary>
public sealed class AiMachine
{
    public readonly EnemyKind Kind;
    /// <summary>Where the body stops closing on its target.</summary>
    public readonly SimScalar StopDistance;
    public readonly StateRow[] Rows;
    public readonly AttackRow[] Attacks;
    private readonly System.Collections.Generic.Dictionary<StateId, StateRow> _byId;
    private readonly System.Collections.Generic.Dictionary<AiAttack, AttackRow> _byAttack;

    public AiMachine(EnemyKind kind, SimScalar stopDistance, StateRow[] rows, AttackRow[] attacks)
    {
        Kind = kind;
        StopDistance = stopDistance;
        // A null array becomes empty, giving a machine where every Row or Attack lookup throws.
        Rows = rows ?? Array.Empty<StateRow>();
        Attacks = attacks ?? Array.Empty<AttackRow>();
        _byId = new System.Collections.Generic.Dictionary<StateId, StateRow>();
        // Dictionary.Add throws on a duplicate StateId, so a machine with two rows for one state
        // fails at build time.
        foreach (var row in Rows)
            _byId.Add(row.Id, row);
        _byAttack = new System.Collections.Generic.Dictionary<AiAttack, AttackRow>();
        // One AttackRow per attack; a duplicate throws here.
        foreach (var row in Attacks)
            _byAttack.Add(row.Attack, row);
    }

    public StateRow Row(StateId id)
    {
        if (!_byId.TryGetValue(id, out var row))
            throw new InvalidOperationException($"{Kind} has no state {id}");
        return row;
    }

    public bool Has(StateId id) => _byId.ContainsKey(id);

    public AttackRow Attack(AiAttack a)
    {
        if (!_byAttack.TryGetValue(a, out var row))
            throw new InvalidOperationException($"{Kind} has no attack {a}");
        return row;
    }

    /// <summary>The state a timeout leads to.</summary>
    public StateId Next(StateId from)
    {
        var row = Row(from);
        // An explicit OnTimeout wins over the attack's stage order.
        if (row.OnTimeout != null)
            return row.OnTimeout.Value;
        // Otherwise step to the next listed stage; the last stage, a stage not listed, or a walk
        // state falls back to Idle.
        if (_byAttack.TryGetValue(from.Attack, out var attack))
            for (int i = 0; i + 1 < attack.Stages.Length; i++)
                if (attack.Stages[i] == from.Stage)
                    return new StateId(from.Attack, attack.Stages[i + 1]);
        return StateId.Idle;
    }

    /// <summary>
    /// Throws if the attack is missing or has no stages.
    /// </summary>
    public StateId FirstStage(AiAttack a) => new StateId(a, Attack(a).Stages[0]);

    /// <summary>The handler the state gives the beat, then the attack's group
    /// row; false when the machine ignores it (the idle answer).</summary>
    public bool TryInterrupt(StateId from, AiTrigger on, out StateId to)
    {
        // State-specific handlers first, then the attack-wide group handlers.
        foreach (var step in Row(from).Interrupts)
            if (step.On == on) { to = step.To; return true; }
        if (_byAttack.TryGetValue(from.Attack, out var attack))
            foreach (var step in attack.GroupInterrupts)
                if (step.On == on) { to = step.To; return true; }
        to = default;
        return false;
    }
}
