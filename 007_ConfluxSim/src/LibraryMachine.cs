/*
 * Builds the library boss's AiMachine in three passes. First come bare marker rows for idle,
 * chase, stagger, daze, the opening sequence, sinking and death. Next come attack-free Gathering,
 * Dash and Reform rows. Last is one row per stage for each of ten attacks plus the PageHold
 * sequence, each attack with its own AttackRow. Two interrupt lists are shared: reacts sends
 * stagger, phase change, the ultimate trigger and death to their marker states, and deathOnly
 * handles death alone.
 */
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>Construction of the graph <see cref="EnemyKind.LibraryBoss"/> authors — see <see cref="BossAi"/>.</summary>
internal static class LibraryMachine
{
  internal static AiMachine Build()
  {
    var dead = new StateId(AiStage.Dead);
    var sinkBack = new StateId(AiStage.Sunk);
    var ultimateEntry = new StateId(AiAttack.StormCircuit, AiStage.Gathering);
    // The ultimate trigger enters StormCircuit at Gathering, the first stage of the cycle built
    // for it below.
    Interrupt[] reacts = { new(AiTrigger.Stagger, new StateId(AiStage.Staggered)), new(AiTrigger.PhaseChange, sinkBack), new(AiTrigger.Ultimate, ultimateEntry), new(AiTrigger.Death, dead) };
    Interrupt[] deathOnly = { new(AiTrigger.Death, dead) };

    var rows = new List<StateRow>();
    // The bare markers: Idle and Chase cycle freely; Staggered and Dazed keep the full reactions,
    // the rest react to death alone and Dead to nothing.
    foreach (AiStage marker in new[] { AiStage.Idle, AiStage.Chase, AiStage.Staggered, AiStage.Dazed, AiStage.SeatStep,
      AiStage.RiftOpening, AiStage.Emerging, AiStage.RiftClosing, AiStage.Intro, AiStage.Sunk, AiStage.Dead })
    {
      bool cycles = marker == AiStage.Idle || marker == AiStage.Chase;
      // roots decides both Targeted and whether a row gets reacts or deathOnly. As a result
      // Staggered and Dazed stay targeted and keep a Stagger interrupt of their own.
      bool roots = cycles || marker == AiStage.Staggered || marker == AiStage.Dazed;
      StateDuration duration = StateDuration.Open;
      if (marker == AiStage.Staggered) duration = StateDuration.Of(Tuning.StaggerSeconds);
      else if (marker == AiStage.Dazed) duration = StateDuration.Of(SimScalar.FromRaw((long)1 << 32)); // 1 s
      else if (marker == AiStage.SeatStep) duration = StateDuration.Of(Tuning.BossSinkSeconds);
      else if (marker == AiStage.RiftOpening) duration = StateDuration.Of(Tuning.WardenIntroSeconds);
      else if (marker == AiStage.Emerging) duration = StateDuration.Of(Tuning.BossEmergeSeconds);
      else if (marker == AiStage.RiftClosing) duration = StateDuration.Of(Tuning.BossRiftCloseSeconds);
      else if (marker == AiStage.Intro) duration = StateDuration.Of(Tuning.BossIntroSeconds);
      // HoldsPlayers comes from BossAi.IsOpeningStage, so which markers pin players is decided
      // there. Dead gets a null interrupt list rather than an empty array.
      rows.Add(new StateRow
      {
        Id = new StateId(marker), Duration = duration, Can = cycles ? Can.All : Can.None,
        Targeted = roots, HoldsPlayers = BossAi.IsOpeningStage(marker),
        Interrupts = marker == AiStage.Dead ? null : roots ? reacts : deathOnly,
      });
    }

    var attacks = new List<AttackRow>();
    // These rows are keyed by stage alone, so they are distinct from an attack's own Gathering or
    // Dash rows. Each reacts fully and takes its length from the matching zap tuning: Gathering
    // from HoundZapGather, Dash from HoundZapTravel, and Reform, the remaining case, from
    // HoundZapReform.
    foreach (AiStage stage in new[] { AiStage.Gathering, AiStage.Dash, AiStage.Reform })
      rows.Add(new StateRow { Id = new StateId(stage), Can = Can.None, Targeted = true, Interrupts = reacts, Duration = StateDuration.Of(stage == AiStage.Gathering ? Tuning.HoundZapGather : stage == AiStage.Dash ? Tuning.HoundZapTravel : Tuning.HoundZapReform) });
    foreach (AiAttack attack in new[] { AiAttack.HoundBite, AiAttack.ChargedSwipe, AiAttack.ThunderCharge, AiAttack.Cutoff,
      AiAttack.ThunderHowl, AiAttack.BoltLines, AiAttack.PageStorm, AiAttack.ChainLash, AiAttack.DoubleBack, AiAttack.StormCircuit })
    {
      bool holdsStill = attack == AiAttack.StormCircuit;
      bool leaps = attack == AiAttack.DoubleBack;
      // DoubleBack, for example, gets Gathering, Dash, WindUp, Active, Recovery, while
      // StormCircuit skips Turn and WindUp. Any attack not singled out gets Turn, WindUp, Active,
      // Recovery.
      AiStage[] stages = attack == AiAttack.PageStorm ? new[] { AiStage.Turn, AiStage.Gathering, AiStage.WindUp, AiStage.Active, AiStage.Recovery }
        : holdsStill ? new[] { AiStage.Gathering, AiStage.Bursting, AiStage.Recovery }
        : leaps ? new[] { AiStage.Gathering, AiStage.Dash, AiStage.WindUp, AiStage.Active, AiStage.Recovery }
        : new[] { AiStage.Turn, AiStage.WindUp, AiStage.Active, AiStage.Recovery };
      foreach (AiStage stage in stages)
      {
        // Turn and Active match no rule below and keep this caller-set duration. Gathering's
        // length depends on the attack: PageStorm's summon time, DoubleBack's fixed short beat, or
        // StormCircuit's scaled frenzy tell.
        StateDuration duration = StateDuration.Caller;
        if (stage == AiStage.WindUp) duration = StateDuration.OfScaled(Tuning.BossWindUp);
        if (stage == AiStage.Gathering) duration = attack == AiAttack.PageStorm ? StateDuration.Of(HoundRules.PageStormSummonSeconds)
          : leaps ? StateDuration.Of(SimScalar.FromRaw(1288490240L)) // 0.3 s
          : StateDuration.OfScaled(HoundRules.FrenzyTellBase);
        if (stage == AiStage.Dash) duration = StateDuration.Of(SimScalar.FromRaw(1717986944L)); // 0.4 s
        if (stage == AiStage.Bursting) duration = StateDuration.Caller;
        if (stage == AiStage.Recovery) duration = StateDuration.Of(Tuning.HoundRecovery);
        rows.Add(new StateRow
        {
          Id = new StateId(attack, stage), Can = stage == AiStage.Turn ? Can.Turn : Can.None,
          Duration = duration, Targeted = !holdsStill || stage == AiStage.Recovery,
        });
      }
      // StormCircuit's group reacts to death alone, so once its cycle starts it cannot be
      // staggered, sunk or re-triggered.
      attacks.Add(new AttackRow { Attack = attack, Stages = stages, Requires = Can.Attack, Lane = LaneGuard.None,
        GroupInterrupts = holdsStill ? deathOnly : reacts });
    }

    // The page hold: a standing dare, a gathering beat, a wind-up, then recovery.
    AiStage[] holdPage = { AiStage.Stand, AiStage.Gathering, AiStage.WindUp, AiStage.Recovery };
    // The PageHold rows carry no per-row interrupts and rely on the reacts group set on their
    // AttackRow. Unlike the forge's Overheat Stand, this Stand has no OnTimeout.
    rows.Add(new StateRow { Id = new StateId(AiAttack.PageHold, AiStage.Stand), Duration = StateDuration.Of(Tuning.HoundZoneSeconds), Can = Can.None, Targeted = true });
    rows.Add(new StateRow { Id = new StateId(AiAttack.PageHold, AiStage.Gathering), Duration = StateDuration.Of(Tuning.HoundTomeZapGap), Can = Can.None, Targeted = true });
    rows.Add(new StateRow { Id = new StateId(AiAttack.PageHold, AiStage.WindUp), Duration = StateDuration.OfScaled(Tuning.HoundSquallTell), Can = Can.None, Targeted = true });
    rows.Add(new StateRow { Id = new StateId(AiAttack.PageHold, AiStage.Recovery), Duration = StateDuration.Of(Tuning.HoundRecovery), Can = Can.None, Targeted = true });
    attacks.Add(new AttackRow { Attack = AiAttack.PageHold, Stages = holdPage, Requires = Can.Attack, Lane = LaneGuard.None, GroupInterrupts = reacts });

    // HoundBiteReach fills the slot ForgeMachine fills with ForgeStopRange.
    return new AiMachine(EnemyKind.LibraryBoss, Tuning.HoundBiteReach, rows.ToArray(), attacks.ToArray());
  }
}
