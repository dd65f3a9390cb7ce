using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The simulation's own authored <see cref="StateRow"/> tables: one machine per enemy kind.
/// Every timed duration cites a <see cref="Tuning"/> scalar.
/// </summary>
/// <remarks>
/// A kind with no attacks gets a single Idle row that reacts to nothing. Every other kind gets Idle,
/// Chase and Wander, a wind-up row, and the strike stage its attack moves into: a lunger dashes and a
/// charger rushes, both with Body-lane guards; a leaper goes airborne and then recovers; the spitter's
/// active stage carries a Shot-lane guard.
/// </remarks>
internal static class EnemyMachines
{
  /// <summary>Terminal state every machine resolves death to.</summary>
  private static readonly StateId Dead = new(AiStage.Dead);

  /// <summary>
  /// Builds the machine for one kind. Every machine ends in the shared Dead row, and every row but
  /// Dead breaks off to it on death.
  /// </summary>
  internal static AiMachine Build(EnemyKind kind)
  {
    // These kinds have no attack, so they get one Idle row with no interrupts and a null attack
    // table; no Dead row is added, so nothing here resolves death for them.
    if (kind is EnemyKind.Dummy or EnemyKind.Anvil or EnemyKind.Tome)
      return new AiMachine(kind, EnemyCatalog.Get(kind).TriggerGap, new[] { Locomotion(AiStage.Idle, Interruptible.None) },
        attacks: null);

    EnemyDef def = EnemyCatalog.Get(kind);
    AiAttack attack = AiAttacks.Of(def.Attack);

    // Locomotion rows are open-ended and allow everything; only death interrupts them.
    var rows = new List<StateRow>
    {
      Locomotion(AiStage.Idle, Interruptible.Death),
      Locomotion(AiStage.Chase, Interruptible.Death),
      Locomotion(AiStage.Wander, Interruptible.Death),
    };
    // Roles that keep their distance also get a retreat posture.
    if (def.Attack is AttackKind.Spit or AttackKind.Leap or AttackKind.Charge or AttackKind.Bombard or AttackKind.Mend)
      rows.Add(Locomotion(AiStage.Retreat, Interruptible.Death));

    // The wind-up's length is set by the caller. A taunt or a loss of control sends it back to
    // Idle before the strike starts, and only a swing may still turn while winding up.
    rows.Add(new StateRow
    {
      Id = new StateId(attack, AiStage.WindUp),
      Duration = StateDuration.Caller,
      Can = attack is AiAttack.Swing ? Can.Turn : Can.None,
      Targeted = true,
      Needs = Can.Attack,
      Interrupts = new[]
      {
        new Interrupt(AiTrigger.Taunt, StateId.Idle),
        new Interrupt(AiTrigger.ControlDenied, StateId.Idle),
        new Interrupt(AiTrigger.Death, Dead),
      },
    });

    // The default Can.Attack and LaneGuard.None hold for every attack that reaches the default
    // branch; only the dash, rush and leap branches widen the requirement to Move as well.
    AiStage strike;
    Can moving = Can.Attack;
    LaneGuard guard = LaneGuard.None;
    switch (def.Attack)
    {
      case AttackKind.Lunge:
        strike = AiStage.Dash;
        moving = Can.Move | Can.Attack;
        guard = LaneGuard.Body;
        // A dash breaks off on being moved, taunted, denied control or knocked back, each
        // returning to Idle; death is always appended last.
        rows.Add(Moving(attack, AiStage.Dash, targeted: true, interrupts: Interruptible.Moved | Interruptible.Taunt | Interruptible.Control | Interruptible.Knockback));
        break;
      case AttackKind.Charge:
        strike = AiStage.Rush;
        moving = Can.Move | Can.Attack;
        guard = LaneGuard.Body;
        rows.Add(Moving(attack, AiStage.Rush, targeted: true, interrupts: Interruptible.Moved | Interruptible.Taunt | Interruptible.Control | Interruptible.Knockback));
        break;
      case AttackKind.Leap:
        strike = AiStage.Airborne;
        moving = Can.Move | Can.Attack;
        guard = LaneGuard.None;
        // The leap ignores everything but death once airborne, and its airborne row is untargeted,
        // so it cannot be hit or retargeted mid-flight.
        rows.Add(Moving(attack, AiStage.Airborne, targeted: false, interrupts: Interruptible.Death));
        // The neutral beat after landing.
        rows.Add(new StateRow
        {
          Id = new StateId(attack, AiStage.Recovery),
          Duration = StateDuration.Of(Tuning.LeapRecovery),
          Can = Can.None,
          Targeted = true,
          Interrupts = new[] { new Interrupt(AiTrigger.Death, Dead) },
        });
        break;
      // Any attack kind not listed above lands here, including Bombard and Mend, and gets an open
      // Active stage that only death ends.
      default: // Spit and the rest — an open Active stage.
        strike = AiStage.Active;
        if (def.Attack is AttackKind.Spit) guard = LaneGuard.Shot;
        rows.Add(new StateRow
        {
          Id = new StateId(attack, AiStage.Active),
          Duration = StateDuration.Open,
          Can = Can.None,
          Targeted = true,
          Interrupts = new[] { new Interrupt(AiTrigger.Death, Dead) },
        });
        break;
    }

    // Dead is open and lists no interrupts, so nothing leaves it.
    rows.Add(new StateRow { Id = Dead, Duration = StateDuration.Open, Can = Can.None, Targeted = false });

    // The stage list must name rows added above: a leap adds Recovery after its strike, and the
    // others end at the strike.
    AttackRow row = new AttackRow
    {
      Attack = attack,
      Stages = def.Attack == AttackKind.Leap ? new[] { AiStage.WindUp, strike, AiStage.Recovery } : new[] { AiStage.WindUp, strike },
      Requires = moving, Lane = guard,
    };
    return new AiMachine(kind, def.TriggerGap, rows.ToArray(), new[] { row });
  }

  /// <summary>
  /// Passing None yields an empty interrupt array; any other value yields only the death interrupt,
  /// since no other flag is read here.
  /// </summary>
  private static StateRow Locomotion(AiStage stage, Interruptible reacts) => new()
  {
    Id = new StateId(stage),
    Duration = StateDuration.Open,
    Can = Can.All,
    Targeted = true,
    Interrupts = reacts == Interruptible.None ? Array.Empty<Interrupt>() : new[] { new Interrupt(AiTrigger.Death, Dead) },
  };

  /// <summary>
  /// Moving rows need Move and allow nothing else while they run; their length comes from the
  /// caller.
  /// </summary>
  private static StateRow Moving(AiAttack attack, AiStage stage, bool targeted, Interruptible interrupts) => new()
  {
    Id = new StateId(attack, stage),
    Duration = StateDuration.Caller,
    Can = Can.None,
    Targeted = targeted,
    Needs = Can.Move,
    Interrupts = MovingInterrupts(interrupts),
  };

  /// <summary>
  /// Interrupts are added in a fixed order, knockback, moved, taunt, control, then death, and death
  /// is added whatever flags are passed.
  /// </summary>
  private static Interrupt[] MovingInterrupts(Interruptible interrupts)
  {
    var list = new List<Interrupt>(5);
    if ((interrupts & Interruptible.Knockback) != 0) list.Add(new(AiTrigger.Knockback, StateId.Idle));
    if ((interrupts & Interruptible.Moved) != 0) list.Add(new(AiTrigger.Moved, StateId.Idle));
    if ((interrupts & Interruptible.Taunt) != 0) list.Add(new(AiTrigger.Taunt, StateId.Idle));
    if ((interrupts & Interruptible.Control) != 0) list.Add(new(AiTrigger.ControlDenied, StateId.Idle));
    list.Add(new(AiTrigger.Death, Dead));
    return list.ToArray();
  }

  /// <summary>
  /// Bit flags, so several reactions can be combined with |.
  /// </summary>
  [Flags]
  private enum Interruptible
  {
    None = 0,
    Death = 1 << 0,
    Moved = 1 << 1,
    Taunt = 1 << 2,
    Control = 1 << 3,
    Knockback = 1 << 4,
  }
}
