/*
 * Builds the data tables for the two boss state machines, the Rime Lich's and the Warden's. Each
 * Build fills a list of StateRow entries: first the fixed non-attack states, then one row per
 * stage of every attack. It pairs them with AttackRow entries that give each attack's ordered
 * stages and the interrupt set applied to it as a group, and passes both to AiMachine. A row's
 * length is fixed (Of), scaled (OfScaled), Open, or Caller, which means something outside the
 * table decides when it ends. Each Interrupt maps a trigger to the state it jumps to.
 */
namespace Conflux.Sim;

using System;
using System.Collections.Generic;
using static BossSequence;

/// <summary>
/// The Rime Lich's machine as data: nine attacks, explicit states,
/// completion by duration or a caller-resolved watch.
/// </summary>
internal static class LichMachine
{
    /// <summary>
    /// Build walks this array in order, so it also sets the order of the attack rows. Every entry
    /// needs a case in Stages, which throws for anything else.
    /// </summary>
    internal static readonly AiAttack[] Attacks =
    [
        AiAttack.IceSpearVolley,
        AiAttack.RimeSpiral,
        AiAttack.FrostTornado,
        AiAttack.RimeTrace,
        AiAttack.PillarWeb,
        AiAttack.RimeWall,
        AiAttack.Shatter,
        AiAttack.RimeStand,
        AiAttack.AbsoluteWinter,
    ];

    /// <summary>
    /// These ids are shared by every interrupt table below, so a trigger always lands on the same
    /// row whichever state it interrupts.
    /// </summary>
    private static readonly StateId Sunk = new(AiAttack.None, AiStage.Sunk);
    private static readonly StateId Staggered = new(AiAttack.None, AiStage.Staggered);
    private static readonly StateId Dead = new(AiAttack.None, AiStage.Dead);
    /// <summary>
    /// The Ultimate trigger enters AbsoluteWinter at Gathering, not at its first stage Vanish, so
    /// an interrupted Lich skips Vanish and Appear.
    /// </summary>
    private static readonly StateId UltimateEntry =
        new(AiAttack.AbsoluteWinter, AiStage.Gathering);

    /// <summary>The stages each attack performs, in order.</summary>
    internal static AiStage[] Stages(AiAttack attack)
    {
        // Each call returns a new array, and Build uses that one array for both the attack's state
        // rows and its AttackRow, so the two always list the same stages.
        switch (attack)
        {
            // IceSpearVolley is the only Lich attack with a Turn stage, and so the only one with a
            // row that allows turning.
            case AiAttack.IceSpearVolley:
                return [AiStage.Turn, AiStage.WindUp, AiStage.Active, AiStage.Recovery];
            // FrostTornado has no Active stage, so it goes straight from WindUp to Recovery.
            case AiAttack.FrostTornado:
                return [AiStage.WindUp, AiStage.Recovery];
            case AiAttack.RimeSpiral:
            case AiAttack.RimeTrace:
            case AiAttack.PillarWeb:
                return [AiStage.WindUp, AiStage.Active, AiStage.Recovery];
            case AiAttack.RimeWall:
                return [
                    AiStage.WindUp, AiStage.Fuse, AiStage.Active, AiStage.Recovery,
                ];
            // Shatter ends on Active and has no Recovery row.
            case AiAttack.Shatter:
                return [AiStage.WindUp, AiStage.Active];
            case AiAttack.RimeStand:
                // RimeStand opens with Stand, so its WindUp comes after a fixed standing time.
                return [AiStage.Stand, AiStage.WindUp, AiStage.Recovery];
            case AiAttack.AbsoluteWinter:
                return [
                    AiStage.Vanish, AiStage.Appear, AiStage.Gathering,
                    AiStage.Bursting, AiStage.Recovery,
                ];
            // AiAttack.None and every attack outside this list land here.
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(attack), attack, "not a Rime Lich attack");
        }
    }

    /// <summary>
    /// RimeWall's wind-up uses Of while every other Lich attack uses OfScaled, with RimeStand
    /// drawing on its own tuning value.
    /// </summary>
    private static StateDuration WindUp(AiAttack attack) => attack switch
    {
        AiAttack.RimeWall => StateDuration.Of(Tuning.LichWallWindUp),
        AiAttack.RimeStand => StateDuration.OfScaled(Tuning.LichStandTell),
        _ => StateDuration.OfScaled(Tuning.BossWindUp),
    };

    /// <summary>
    /// Both Turn and, apart from RimeSpiral, Active are Caller rows, so the table never ends them
    /// by time. For example (RimeSpiral, Active) gives Of(LichSpiralSeconds), while (PillarWeb,
    /// Active) falls through to Caller. The guarded Active arm must stay above the plain one, or it
    /// would never match.
    /// </summary>
    private static StateDuration Duration(AiAttack attack, AiStage stage) => stage switch
    {
        AiStage.Turn => StateDuration.Caller,
        AiStage.WindUp => WindUp(attack),
        AiStage.Active when attack == AiAttack.RimeSpiral =>
            StateDuration.Of(Tuning.LichSpiralSeconds),
        AiStage.Active => StateDuration.Caller,
        AiStage.Fuse => StateDuration.OfScaled(Tuning.LichWallFuse),
        AiStage.Recovery => StateDuration.Of(Tuning.LichRecoverySeconds),
        AiStage.Vanish => StateDuration.Of(Tuning.WinterOutSeconds),
        AiStage.Appear => StateDuration.Of(Tuning.WinterInSeconds),
        AiStage.Stand => StateDuration.Of(Tuning.LichStandSeconds),
        AiStage.Gathering => StateDuration.OfScaled(BossLadder.UltimateWindUpBase),
        AiStage.Bursting => StateDuration.Of(Tuning.UltimateWindowSeconds),
        _ => throw new ArgumentOutOfRangeException(
            nameof(stage), stage, "not a Rime Lich stage"),
    };

    /// <summary>
    /// Row sets no Interrupts. Build gives the attack's interrupt set once, as GroupInterrupts on
    /// its AttackRow.
    /// </summary>
    private static StateRow Row(AiAttack attack, AiStage stage)
    {
        // By default an attack row is targetable and allows nothing, and its length comes from
        // Duration.
        var row = new StateRow
        {
            Id = new StateId(attack, stage),
            Can = Can.None,
            Targeted = true,
            Duration = Duration(attack, stage),
        };
        // Only a Turn stage allows anything, and what it allows is turning, not attacking.
        if (stage == AiStage.Turn) row.Can = Can.Turn;
        // No stage of the ultimate but its recovery can be targeted.
        if (attack == AiAttack.AbsoluteWinter && stage != AiStage.Recovery)
            row.Targeted = false;
        // For example, (AbsoluteWinter, Gathering) comes back untargeted, with Can.None and
        // OfScaled(BossLadder.UltimateWindUpBase).
        return row;
    }

    internal static AiMachine Build()
    {
        // This set holds only PhaseChange and Death. The Emerging and Intro rows use it, so
        // Stagger and Ultimate cannot cut into them.
        var groupInterrupts = new[]
        {
            new Interrupt(AiTrigger.PhaseChange, Sunk),
            new Interrupt(AiTrigger.Death, Dead),
        };
        // This is the full set of four triggers. Idle, Chase and every attack except Shatter use
        // it, so a Stagger drops them into Staggered.
        var droppable = new[]
        {
            new Interrupt(AiTrigger.Stagger, Staggered),
            new Interrupt(AiTrigger.PhaseChange, Sunk),
            new Interrupt(AiTrigger.Ultimate, UltimateEntry),
            new Interrupt(AiTrigger.Death, Dead),
        };
        // This set lacks Stagger. Teleport and Shatter use it, so a Stagger trigger has no row to
        // go to from them.
        var unstaggerable = new[]
        {
            new Interrupt(AiTrigger.PhaseChange, Sunk),
            new Interrupt(AiTrigger.Ultimate, UltimateEntry),
            new Interrupt(AiTrigger.Death, Dead),
        };

        var states = new List<StateRow>
        {
            new()
            {
                // Idle and Chase are Open and allow everything, so they last until a transition or
                // an interrupt moves the machine on.
                Id = StateId.Idle, Duration = StateDuration.Open,
                Can = Can.All, Targeted = true, Interrupts = droppable,
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.Chase), Duration = StateDuration.Open,
                Can = Can.All, Targeted = true, Interrupts = droppable,
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.SeatStep),
                Duration = StateDuration.Of(Tuning.BossSinkSeconds),
                Can = Can.None, Targeted = false,
                Interrupts =
                [
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = Staggered,
                Duration = StateDuration.Of(Tuning.StaggerSeconds), Can = Can.None,
                Targeted = true,
                Interrupts =
                [
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Ultimate, UltimateEntry),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.Teleport),
                Duration = StateDuration.Caller, Can = Can.None, Targeted = false,
                Interrupts = unstaggerable,
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.RiftOpening),
                Duration = StateDuration.Of(Tuning.WardenIntroSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                OnTimeout = new(AiAttack.None, AiStage.Emerging),
                Interrupts =
                [
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.Emerging),
                Duration = StateDuration.Of(Tuning.BossEmergeSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                Interrupts = groupInterrupts,
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.RiftClosing),
                Duration = StateDuration.Of(Tuning.BossRiftCloseSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                Interrupts =
                [
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.Intro),
                Duration = StateDuration.Of(Tuning.BossIntroSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                Interrupts = groupInterrupts,
            },
            new()
            {
                Id = Sunk,
                Duration = StateDuration.Open, Can = Can.None, Targeted = false,
                Interrupts =
                [
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = Dead, Duration = StateDuration.Open,
                Can = Can.None, Targeted = false,
            },
        };

        // Each pass adds the attack's stage rows to states, after the fixed rows, and adds one
        // AttackRow.
        var attacks = new List<AttackRow>();
        foreach (var attack in Attacks)
        {
            // Stages throws on anything outside Attacks, so a new attack needs a case there before
            // it goes into the array.
            var stages = Stages(attack);
            foreach (var stage in stages)
                states.Add(Row(attack, stage));
            // Every attack requires Can.Attack. Of the fixed rows, only Idle and Chase allow it
            // with Can.All.
            attacks.Add(new AttackRow
            {
                Attack = attack,
                Stages = stages,
                Requires = Can.Attack,
                Lane = LaneGuard.None,
                GroupInterrupts = attack == AiAttack.Shatter
                    ? unstaggerable : droppable,
            });
        }

        // The Lich machine uses the CatacombBoss kind and passes LichGlideStop, where the Warden
        // passes SimScalar.Zero.
        return new AiMachine(
            EnemyKind.CatacombBoss,
            Tuning.LichGlideStop,
            [.. states],
            [.. attacks]);
    }
}

/// <summary>
/// The Warden's attack set: nine attacks, one watch per state row,
/// interrupts from the data.
/// </summary>
internal static class WardenMachine
{
    /// <summary>
    /// Build maps each WardenAttack to an AiAttack with AiAttacks.Of. RiftHold is not listed here
    /// and gets its rows separately.
    /// </summary>
    internal static readonly WardenAttack[] Attacks =
    [
        WardenAttack.EmberRain,
        WardenAttack.FlameSweep,
        WardenAttack.ShardVolley,
        WardenAttack.GlacialRing,
        WardenAttack.ThunderCall,
        WardenAttack.ArcLines,
        WardenAttack.RiftSlam,
        WardenAttack.ConfluxNova,
        WardenAttack.RimLash,
    ];

    /// <summary>
    /// The Ultimate id points at ConfluxNova's WindUp, so an Ultimate interrupt skips any Turn row
    /// the attack has.
    /// </summary>
    private static readonly StateId Dead = new(AiAttack.None, AiStage.Dead);
    private static readonly StateId Staggered = new(AiAttack.None, AiStage.Staggered);
    private static readonly StateId Sunk = new(AiAttack.None, AiStage.Sunk);
    private static readonly StateId Ultimate = new(AiAttack.ConfluxNova, AiStage.WindUp);

    /// <summary>Attacks that hold a caller-resolved Active stage.</summary>
    internal static bool Lasts(WardenAttack attack) =>
        attack == WardenAttack.ThunderCall || attack == WardenAttack.ConfluxNova;

    /// <summary>The wind-up length of each attack.</summary>
    private static StateDuration WindUp(WardenAttack attack) => attack switch
    {
        WardenAttack.EmberRain or WardenAttack.FlameSweep
            or WardenAttack.ShardVolley
            or WardenAttack.ThunderCall or WardenAttack.RiftSlam =>
            StateDuration.OfScaled(Tuning.BossWindUp),
        WardenAttack.GlacialRing => StateDuration.OfScaled(Tuning.GlacialRingWindUp),
        WardenAttack.ArcLines => StateDuration.OfScaled(Tuning.ArcLineWindUp),
        WardenAttack.ConfluxNova => StateDuration.OfScaled(BossLadder.UltimateWindUpBase),
        WardenAttack.RimLash => StateDuration.OfScaled(Tuning.RimLashWindUp),
        _ => throw new ArgumentOutOfRangeException(
            nameof(attack), attack, "not a Warden attack"),
    };

    /// <summary>
    /// This must add stages under the same conditions as the row-adding steps in Build's loop. For
    /// example, turns=true and lasts=false gives [Turn, WindUp, Recovery], which matches the three
    /// rows added for such an attack.
    /// </summary>
    private static AiStage[] Stages(bool turns, bool lasts)
    {
        var stages = new List<AiStage>();
        if (turns) stages.Add(AiStage.Turn);
        stages.Add(AiStage.WindUp);
        if (lasts) stages.Add(AiStage.Active);
        stages.Add(AiStage.Recovery);
        return [.. stages];
    }

    internal static AiMachine Build()
    {
        var states = new List<StateRow>
        {
            new()
            {
                // Warden Idle sets up its four interrupts in place rather than sharing an array as
                // the Lich does. Unlike the Lich, the Warden has no Chase row.
                Id = StateId.Idle, Duration = StateDuration.Open, Can = Can.All,
                Targeted = true,
                Interrupts =
                [
                    new Interrupt(AiTrigger.Stagger, Staggered),
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Ultimate, Ultimate),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiStage.ElementTelegraph),
                Duration = StateDuration.Of(Tuning.WardenChangeSeconds), Can = Can.None,
                Targeted = false,
                OnTimeout = StateId.Idle,
                Interrupts =
                [
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.RiftStep),
                Duration = StateDuration.Of(Tuning.BossRiftStepSeconds),
                Can = Can.None, Targeted = false,
                Interrupts =
                [
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.Teleport),
                Duration = StateDuration.Caller, Can = Can.None, Targeted = false,
                Interrupts =
                [
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = Staggered,
                Duration = StateDuration.Of(Tuning.StaggerSeconds), Can = Can.None,
                Targeted = true,
                Interrupts =
                [
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Ultimate, Ultimate),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            // The opening sequence holds the players and is never targeted.
            new()
            {
                Id = new(AiStage.RiftOpening),
                Duration = StateDuration.Of(Tuning.WardenIntroSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                OnTimeout = new(AiStage.Emerging),
                Interrupts =
                [
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiAttack.None, AiStage.Emerging),
                Duration = StateDuration.Of(Tuning.BossEmergeSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                Interrupts =
                [
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiStage.RiftClosing),
                Duration = StateDuration.Of(Tuning.BossRiftCloseSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                Interrupts =
                [
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = new(AiStage.Intro),
                Duration = StateDuration.Of(Tuning.BossIntroSeconds),
                Can = Can.None, Targeted = false, HoldsPlayers = true,
                Interrupts =
                [
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = Sunk, Duration = StateDuration.Open, Can = Can.None,
                Targeted = false, Interrupts =
                [
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
            new()
            {
                Id = Dead, Duration = StateDuration.Open,
                Can = Can.None, Targeted = false,
            },
        };

        // The rift hold's rows: hold, collapse tell, exhaust pulse.
        states.Add(new StateRow
        {
            Id = new(AiAttack.RiftHold, AiStage.Stand),
            Duration = StateDuration.Of(Tuning.WardenHoldSeconds), Can = Can.None,
            Targeted = true,
        });
        // The rift hold's rows carry no Interrupts. Their interrupt set is the GroupInterrupts
        // given on the RiftHold AttackRow below.
        states.Add(new StateRow
        {
            Id = new(AiAttack.RiftHold, AiStage.WindUp),
            Duration = StateDuration.OfScaled(Tuning.WardenCollapseTell), Can = Can.None,
            Targeted = true,
        });
        // The exhaust pulse is OfScaled like the collapse tell, while the hold itself is a fixed
        // Of length.
        states.Add(new StateRow
        {
            Id = new(AiAttack.RiftHold, AiStage.Bursting),
            Duration = StateDuration.OfScaled(Tuning.ExhaustPulseSeconds), Can = Can.None,
            Targeted = true,
        });

        var attacks = new List<AttackRow>
        {
            new()
            {
                // This stage list must name the three RiftHold rows added above, in the same
                // order.
                Attack = AiAttack.RiftHold,
                Stages = [AiStage.Stand, AiStage.WindUp, AiStage.Bursting],
                Requires = Can.Attack, Lane = LaneGuard.None,
                GroupInterrupts =
                [
                    new Interrupt(AiTrigger.Stagger, Staggered),
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Ultimate, Ultimate),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            },
        };
        // Each pass adds up to four rows, Turn, WindUp, Active and Recovery, in the order Stages
        // gives, and then one AttackRow.
        foreach (var attack in Attacks)
        {
            // These flags decide which optional rows are added. The AttackRow's stage list is
            // built from the same turns and lasts values, so the two stay in step.
            var turns = WardenSystem.TurnsFirst(attack);
            var lasts = Lasts(attack);
            var aims = WardenSystem.AimsBody(attack);
            var aid = AiAttacks.Of(attack);

            if (turns)
            {
                states.Add(new StateRow
                {
                    Id = new(aid, AiStage.Turn),
                    Duration = StateDuration.Caller,
                    Can = Can.Turn,
                    Targeted = true,
                });
            }
            // An attack that aims at the body may turn during its wind-up, while the others allow
            // nothing. ConfluxNova's wind-up cannot be targeted.
            states.Add(new StateRow
            {
                Id = new(aid, AiStage.WindUp),
                Duration = WindUp(attack),
                Can = aims ? Can.Turn : Can.None,
                Targeted = attack != WardenAttack.ConfluxNova,
            });
            if (lasts)
            {
                // Only ThunderCall and ConfluxNova reach this step, and their Active row ends only
                // when the caller resolves it.
                states.Add(new StateRow
                {
                    Id = new(aid, AiStage.Active),
                    Duration = StateDuration.Caller, Can = Can.None,
                    Targeted = attack != WardenAttack.ConfluxNova,
                });
            }
            // Every Warden attack ends on a fixed WardenRecoverySeconds row that can be targeted.
            states.Add(new StateRow
            {
                Id = new(aid, AiStage.Recovery),
                Duration = StateDuration.Of(Tuning.WardenRecoverySeconds), Can = Can.None,
                Targeted = true,
            });

            // All Warden attacks share the four-trigger set, including Stagger. No Warden attack
            // has an exception like the Lich's Shatter.
            attacks.Add(new AttackRow
            {
                Attack = aid,
                Stages = Stages(turns, lasts),
                Requires = Can.Attack, Lane = LaneGuard.None,
                GroupInterrupts =
                [
                    new Interrupt(AiTrigger.Stagger, Staggered),
                    new Interrupt(AiTrigger.PhaseChange, Sunk),
                    new Interrupt(AiTrigger.Ultimate, Ultimate),
                    new Interrupt(AiTrigger.Death, Dead),
                ],
            });
        }

        // The machine is built with the Warden kind.
        return new AiMachine(
            EnemyKind.Warden, SimScalar.Zero, [.. states], [.. attacks]);
    }
}
