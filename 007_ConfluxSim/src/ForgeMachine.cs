/*
 * Builds the forge boss's single AiMachine. It starts with a fixed set of marker rows (idle,
 * chase, stagger, the rift and intro sequence, sinking and death), then adds one StateRow for each
 * stage of every attack. Stages gives each attack its ordered stage cycle. Row turns one
 * attack-stage pair into a row with its duration and permissions, and WindUp and Recovery pick the
 * timed lengths for those two stages. Build walks Attacks and then Overheat, adding the stage rows
 * and a matching AttackRow whose group interrupts route stagger, phase change, the ultimate
 * trigger and death to the shared marker states.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>Construction of the graph <see cref="EnemyKind.ForgeBoss"/> authors.</summary>
internal static class ForgeMachine
{
  /// <summary>
  /// Interrupt targets shared by the marker rows and every attack group; Build adds a row carrying
  /// each of these ids.
  /// </summary>
  private static readonly StateId Dead = new(AiStage.Dead);
  private static readonly StateId Staggered = new(AiStage.Staggered);
  private static readonly StateId Sunk = new(AiStage.Sunk);
  /// <summary>
  /// The ultimate trigger lands on the first stage of GreatForging's cycle, its Chase stage in
  /// Stages, so the ultimate opens with its pursuit beat rather than its wind-up.
  /// </summary>
  private static readonly StateId UltimateEntry = new(AiAttack.GreatForging, AiStage.Chase);

  /// <summary>Every casting attack (Overheat is authored separately).</summary>
  internal static readonly BossAttack[] Attacks =
  {
    BossAttack.HammerSlam, BossAttack.Stomp, BossAttack.ForgeSweep, BossAttack.SlagPour,
    BossAttack.AnvilToss, BossAttack.FurnaceVent, BossAttack.GreatForging,
  };

  /// <summary>The row cycle each attack carries.</summary>
  internal static AiStage[] Stages(AiAttack attack) => attack switch
  {
    AiAttack.HammerSlam or AiAttack.ForgeSweep =>
      new[] { AiStage.Turn, AiStage.WindUp, AiStage.Active, AiStage.Recovery },
    AiAttack.SlagPour or AiAttack.FurnaceVent =>
      new[] { AiStage.WindUp, AiStage.Active, AiStage.Recovery },
    AiAttack.Stomp =>
      new[] { AiStage.WindUp, AiStage.Stomping, AiStage.Recovery },
    AiAttack.AnvilToss =>
      new[] { AiStage.Turn, AiStage.WindUp, AiStage.Flight, AiStage.Recovery },
    AiAttack.GreatForging =>
      new[] { AiStage.Chase, AiStage.WindUp, AiStage.Growing, AiStage.Fuse, AiStage.Bursting, AiStage.Recovery },
    AiAttack.Overheat => new[] { AiStage.Stand, AiStage.WindUp, AiStage.Bursting, AiStage.Recovery },
    _ => throw new ArgumentOutOfRangeException(nameof(attack), attack, "not a Colossus attack"),
  };

  /// <summary>
  /// All attacks except FurnaceVent and GreatForging use the scaled BossWindUp. Any attack outside
  /// the set throws instead of getting a default, so an attack added to Attacks also needs an arm
  /// here, in Recovery and in Stages, or Build throws.
  /// </summary>
  private static StateDuration WindUp(AiAttack attack) => attack switch
  {
    AiAttack.HammerSlam or AiAttack.Stomp or AiAttack.ForgeSweep or AiAttack.SlagPour or AiAttack.Overheat =>
      StateDuration.OfScaled(Tuning.BossWindUp),
    AiAttack.AnvilToss => StateDuration.OfScaled(Tuning.BossWindUp),
    AiAttack.FurnaceVent => StateDuration.OfScaled(Tuning.VentWindUp),
    AiAttack.GreatForging => StateDuration.OfScaled(BossLadder.UltimateWindUpBase),
    _ => throw new ArgumentOutOfRangeException(nameof(attack), attack, "not a Colossus attack"),
  };

  /// <summary>
  /// Fixed, unscaled recovery length per attack, which Row reads for each cycle's last stage. Every
  /// cycle in Stages ends in Recovery, so each attack needs an arm here.
  /// </summary>
  private static StateDuration Recovery(AiAttack attack) => attack switch
  {
    AiAttack.HammerSlam => StateDuration.Of(Tuning.ForgeSlamRecoverySeconds),
    AiAttack.Stomp => StateDuration.Of(Tuning.ForgeStompRecoverySeconds),
    AiAttack.ForgeSweep => StateDuration.Of(Tuning.ForgeSweepRecoverySeconds),
    AiAttack.SlagPour => StateDuration.Of(Tuning.SlagPourRecoverySeconds),
    AiAttack.AnvilToss => StateDuration.Of(Tuning.AnvilRecoverySeconds),
    AiAttack.FurnaceVent => StateDuration.Of(Tuning.VentRecoverySeconds),
    AiAttack.GreatForging => StateDuration.Of(Tuning.GreatForgingRecoverSeconds),
    AiAttack.Overheat => StateDuration.Of(Tuning.ForgeVentStandRecoverySeconds),
    _ => throw new ArgumentOutOfRangeException(nameof(attack), attack, "not a Colossus attack"),
  };

  /// <summary>
  /// Each row starts with no permissions and targeted, and the switch then sets its duration and
  /// any extra Can. Interrupts stay unset here; Build supplies these rows' reactions through the
  /// AttackRow's GroupInterrupts. For HammerSlam the cycle Turn, WindUp, Active, Recovery becomes a
  /// caller-timed Turn that may rotate, a scaled BossWindUp, a fixed HammerCascadeSeconds and
  /// ForgeSlamRecoverySeconds.
  /// </summary>
  private static StateRow Row(AiAttack attack, AiStage stage)
  {
    var row = new StateRow { Id = new StateId(attack, stage), Can = Can.None, Targeted = true };
    // GreatForging is untargeted until its recovery.
    if (attack == AiAttack.GreatForging && stage != AiStage.Recovery) row.Targeted = false;
    switch (stage)
    {
      // Chase, Turn, Growing and every Active stage except HammerSlam's carry StateDuration.Caller
      // instead of a Tuning length.
      case AiStage.Chase: row.Duration = StateDuration.Caller; break;
      case AiStage.Turn: row.Duration = StateDuration.Caller; row.Can = Can.Turn; break;
      case AiStage.WindUp: row.Duration = WindUp(attack); break;
      case AiStage.Active:
        row.Duration = attack == AiAttack.HammerSlam ? StateDuration.Of(Tuning.HammerCascadeSeconds) : StateDuration.Caller;
        break;
      case AiStage.Growing: row.Duration = StateDuration.Caller; break;
      // Stomping is the only attack stage built here that may move as well as turn.
      case AiStage.Stomping: row.Duration = StateDuration.Of(Tuning.StompSeconds); row.Can = Can.Move | Can.Turn; break;
      case AiStage.Flight: row.Duration = StateDuration.OfScaled(Tuning.AnvilFlightSeconds); break;
      case AiStage.Fuse: row.Duration = StateDuration.Of(Tuning.GreatForgingFuseSeconds); break;
      case AiStage.Bursting:
        // Both attacks with a Bursting stage diverge: Overheat's burst is a scaled exhaust pulse,
        // while GreatForging's is the unscaled ultimate window.
        row.Duration = attack == AiAttack.Overheat
          ? StateDuration.OfScaled(Tuning.ExhaustPulseSeconds) : StateDuration.Of(Tuning.UltimateWindowSeconds);
        break;
      // Stand is Overheat's opening beat and the only row Row gives an OnTimeout. When
      // ForgeVentSeconds runs out, it passes straight into Overheat's own wind-up.
      case AiStage.Stand:
        row.Duration = StateDuration.Of(Tuning.ForgeVentSeconds);
        row.OnTimeout = new StateId(AiAttack.Overheat, AiStage.WindUp);
        break;
      case AiStage.Recovery: row.Duration = Recovery(attack); break;
    }
    return row;
  }

  internal static AiMachine Build()
  {
    // Emerging and Intro share this list, so during those rows only a phase change or death cuts
    // in; stagger and the ultimate trigger are ignored.
    Interrupt[] reacts =
    {
      new(AiTrigger.PhaseChange, Sunk), new(AiTrigger.Death, Dead),
    };
    var rows = new List<StateRow>
    {
      new()
      {
        // Idle and Chase hold Can.All and react to stagger, phase change, the ultimate trigger and
        // death. The Staggered row below drops Stagger from its list, so a stagger cannot restart
        // itself. RiftOpening is the only marker that chains onward by timeout, into Emerging.
        Id = StateId.Idle, Duration = StateDuration.Open, Can = Can.All, Targeted = true,
        Interrupts = new[]
        {
          new Interrupt(AiTrigger.Stagger, Staggered), new Interrupt(AiTrigger.PhaseChange, Sunk),
          new Interrupt(AiTrigger.Ultimate, UltimateEntry), new Interrupt(AiTrigger.Death, Dead),
        },
      },
      new()
      {
        Id = new StateId(AiStage.Chase), Duration = StateDuration.Open, Can = Can.All, Targeted = true,
        Interrupts = new[]
        {
          new Interrupt(AiTrigger.Stagger, Staggered), new Interrupt(AiTrigger.PhaseChange, Sunk),
          new Interrupt(AiTrigger.Ultimate, UltimateEntry), new Interrupt(AiTrigger.Death, Dead),
        },
      },
      new()
      {
        Id = new StateId(AiStage.SeatStep), Duration = StateDuration.Of(Tuning.BossSinkSeconds),
        Can = Can.None, Targeted = false, Interrupts = new[] { new Interrupt(AiTrigger.Death, Dead) },
      },
      new()
      {
        Id = Staggered, Duration = StateDuration.Of(Tuning.StaggerSeconds), Can = Can.None, Targeted = true,
        Interrupts = new[]
        {
          new Interrupt(AiTrigger.PhaseChange, Sunk), new Interrupt(AiTrigger.Ultimate, UltimateEntry),
          new Interrupt(AiTrigger.Death, Dead),
        },
      },
      new()
      {
        Id = new StateId(AiStage.RiftOpening), Duration = StateDuration.Of(Tuning.WardenIntroSeconds),
        Can = Can.None, Targeted = false, HoldsPlayers = true,
        OnTimeout = new StateId(AiStage.Emerging), Interrupts = new[] { new Interrupt(AiTrigger.Death, Dead) },
      },
      new()
      {
        Id = new StateId(AiStage.Emerging), Duration = StateDuration.Of(Tuning.BossEmergeSeconds),
        Can = Can.None, Targeted = false, HoldsPlayers = true, Interrupts = reacts,
      },
      new()
      {
        Id = new StateId(AiStage.RiftClosing), Duration = StateDuration.Of(Tuning.BossRiftCloseSeconds),
        Can = Can.None, Targeted = false, HoldsPlayers = true, Interrupts = new[] { new Interrupt(AiTrigger.Death, Dead) },
      },
      new()
      {
        Id = new StateId(AiStage.Intro), Duration = StateDuration.Of(Tuning.BossIntroSeconds),
        Can = Can.None, Targeted = false, HoldsPlayers = true, Interrupts = reacts,
      },
      new()
      {
        Id = Sunk, Duration = StateDuration.Open, Can = Can.None, Targeted = false,
        Interrupts = new[] { new Interrupt(AiTrigger.Death, Dead) },
      },
      new() { Id = Dead, Duration = StateDuration.Open, Can = Can.None, Targeted = false },
    };
    var attacks = new List<AttackRow>();

    // Each casting attack adds its stage rows and one AttackRow. The group interrupts repeat the
    // Idle list, so any attack stage can be staggered, sunk, pulled into the ultimate or killed.
    foreach (BossAttack boss in Attacks)
    {
      AiAttack attack = AiAttacks.Of(boss);
      AiStage[] stages = Stages(attack);
      foreach (AiStage stage in stages) rows.Add(Row(attack, stage));
      attacks.Add(new AttackRow
      {
        Attack = attack, Stages = stages, Requires = Can.Attack, Lane = LaneGuard.None,
        GroupInterrupts = new[]
        {
          new Interrupt(AiTrigger.Stagger, Staggered), new Interrupt(AiTrigger.PhaseChange, Sunk),
          new Interrupt(AiTrigger.Ultimate, UltimateEntry), new Interrupt(AiTrigger.Death, Dead),
        },
      });
    }

    // Overheat is kept out of Attacks but is built the same way, appending its Stand, WindUp,
    // Bursting and Recovery rows after the seven casting attacks.
    AiStage[] overheat = Stages(AiAttack.Overheat);
    foreach (AiStage stage in overheat) rows.Add(Row(AiAttack.Overheat, stage));
    attacks.Add(new AttackRow
    {
      Attack = AiAttack.Overheat, Stages = overheat, Requires = Can.Attack, Lane = LaneGuard.None,
      GroupInterrupts = new[]
      {
        new Interrupt(AiTrigger.Stagger, Staggered), new Interrupt(AiTrigger.PhaseChange, Sunk),
        new Interrupt(AiTrigger.Ultimate, UltimateEntry), new Interrupt(AiTrigger.Death, Dead),
      },
    });

    // ForgeStopRange fills the slot where EnemyMachines passes an enemy's TriggerGap.
    return new AiMachine(EnemyKind.ForgeBoss, Tuning.ForgeStopRange, rows.ToArray(), attacks.ToArray());
  }
}
