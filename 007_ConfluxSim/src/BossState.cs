using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>A boss's whole state — one class shared by all bosses, a field that does not apply to a boss left zero.</summary>
public sealed class BossState
{
    /// <summary>Which boss this state belongs to.</summary>
    public EnemyKind Kind;

    /// <summary>The world id of this boss's entity.</summary>
    public int EnemyId;

    /// <summary>The boss's decision-graph state; the clocks below are read from it for a boss on the graph.</summary>
    public AiState Ai;

    /// <summary>The floor it fights on.</summary>
    public int Floor;

    /// <summary>Which boss encounter of the run this is, zero-based.</summary>
    public int Encounter;

    /// <summary>The ground the boss stands on and draws its zone around.</summary>
    public Vec2 Seat;

    /// <summary>Whether this boss runs on the decision graph.</summary>
    public bool OnAi
    {
        get
        {
            // Decided by kind alone, so it cannot change during the encounter.
            return BossRules.Is(Kind);
        }
    }

    /// <summary>Refuses a stored write for a boss whose clocks are computed from the graph.</summary>
    private void Stored()
    {
        // A stored value would be ignored by the getters below while the boss is on the graph, so
        // the write is refused rather than lost.
        if (OnAi) throw new InvalidOperationException("the Colossus's and the Lich's clock is computed from Ai: enter a state with BossAi.Enter instead");
    }

    /// <summary>The boss's attack — read from the graph's state for a boss on the graph, which refuses a write.</summary>
    public BossAttack Attack
    {
        get
        {
            // On the graph this is mapped from the graph's attack, and _attack is not read.
            if (OnAi) return AiAttacks.ToBoss(Ai.State.Attack);
            return _attack;
        }
        set
        {
            Stored();
            _attack = value;
        }
    }

    private BossAttack _attack;

    /// <summary>When the boss finishes rising from the intro rift. 0 outside the intro.</summary>
    public int IntroEndTick
    {
        get
        {
            // Off the graph the stored value is returned as it was written.
            if (!OnAi) return _introEndTick;
            // Computed from the intro chain's timing values, so raising one of them moves the read too.
            return Ai.State.Stage switch
            {
                AiStage.RiftOpening => Ai.StateEndTick,
                AiStage.Emerging => Ai.StateStartTick,
                AiStage.RiftClosing => Ai.StateStartTick - BossSequence.OpeningTicks(AiStage.Emerging),
                AiStage.Intro => Ai.StateStartTick - BossSequence.OpeningTicks(AiStage.RiftClosing) - BossSequence.OpeningTicks(AiStage.Emerging),
                _ => 0
            };
        }
        set
        {
            Stored();
            _introEndTick = value;
        }
    }

    private int _introEndTick;

    /// <summary>When the wind-up ends and the attack fires. 0 when the boss is not in a wind-up.</summary>
    public int WindUpEndTick
    {
        get
        {
            if (!OnAi) return _windUpEndTick;
            // Outside the WindUp stage this reads 0, so Rising-style tick < checks read false.
            return Ai.State.Stage == AiStage.WindUp ? Ai.StateEndTick : 0;
        }
        set
        {
            Stored();
            _windUpEndTick = value;
        }
    }

    private int _windUpEndTick;

    /// <summary>When the attack's recovery ends.</summary>
    public int AttackEndTick
    {
        get
        {
            if (!OnAi) return _attackEndTick;
            // Worked out by BossAi rather than from a single stage.
            return BossAi.AttackEnd(this);
        }
        set
        {
            Stored();
            _attackEndTick = value;
        }
    }

    private int _attackEndTick;

    /// <summary>When the stagger ends. 0 when not staggered.</summary>
    public int StaggerEndTick
    {
        get
        {
            if (!OnAi) return _staggerEndTick;
            return Ai.State.Stage == AiStage.Staggered ? Ai.StateEndTick : 0;
        }
        set
        {
            Stored();
            _staggerEndTick = value;
        }
    }

    private int _staggerEndTick;

    /// <summary>Before this tick the boss takes no damage. 0 outside that window.</summary>
    public int InvulnerableEndTick
    {
        get
        {
            if (!OnAi) return _invulnerableEndTick;
            // Only SeatStep grants invulnerability for a boss on the graph.
            return Ai.State.Stage == AiStage.SeatStep ? Ai.StateEndTick : 0;
        }
        set
        {
            Stored();
            _invulnerableEndTick = value;
        }
    }

    private int _invulnerableEndTick;

    /// <summary>When the current wind-up started.</summary>
    public int WindUpStartTick;

    /// <summary>When the next attack may start.</summary>
    public int NextAttackTick;

    /// <summary>The attack the boss used last.</summary>
    public BossAttack LastAttack;

    /// <summary>How many attacks the boss has started.</summary>
    public int AttacksStarted;

    /// <summary>Whether the boss's signature attack has been used.</summary>
    public bool SignatureUsed;

    /// <summary>Whether the boss's ultimate has been used.</summary>
    public bool UltimateDone;

    /// <summary>The player the boss targets.</summary>
    public int TargetId;

    /// <summary>The player the boss targeted before.</summary>
    public int LastTargetId;

    /// <summary>Where the boss aims.</summary>
    public Vec2 Aim;

    /// <summary>When the boss may turn again.</summary>
    public int TurnResumeTick;

    /// <summary>The stagger bracket's fill.</summary>
    public SimScalar Stagger;

    /// <summary>When the stagger bracket last filled.</summary>
    public int LastFillTick;

    /// <summary>Which phase the boss is in.</summary>
    public BossPhase Phase;

    /// <summary>Where the rift is — 0 none, 1 sunk or closing after the intro, 2 reopening in a later phase.</summary>
    public int RiftStage
    {
        get
        {
            if (!OnAi) return _riftStage;
            // && binds tighter than ||, so this is Sunk, or RiftClosing outside the opening intro.
            if (Ai.State.Stage == AiStage.Sunk || Ai.State.Stage == AiStage.RiftClosing && !OpeningIntro) return 1;
            // Phase 0 is excluded, so rift opening in the first phase reads 0 and not 2.
            return Ai.State.Stage == AiStage.RiftOpening && (int)Phase != 0 ? 2 : 0;
        }
        set
        {
            Stored();
            _riftStage = value;
        }
    }

    private int _riftStage;

    /// <summary>True while the boss stands in its Overheat vent.</summary>
    public bool Venting
    {
        get
        {
            // This reads the graph state whatever the kind; off the graph Ai is not guarded.
            return Ai.State.Attack == AiAttack.Overheat && Ai.State.Stage == AiStage.Stand;
        }
    }

    /// <summary>Whether the reach this tick is the back arc's alone — the same as <see cref="Venting"/>.</summary>
    public bool BackConeOnly { get { return Venting; } }

    /// <summary>True while the rear-cone plant is being cast.</summary>
    public bool Standing { get { return Ai.State == new StateId(AiAttack.RimeStand, AiStage.Stand); } }

    /// <summary>True while the Lich's tome attack is being cast.</summary>
    public bool InTomeWindow { get { return Ai.State == new StateId(AiAttack.PageHold, AiStage.Stand); } }

    /// <summary>True while the Stomp attack is stomping.</summary>
    public bool Stomping { get { return Ai.State.Attack == AiAttack.Stomp && Ai.State.Stage == AiStage.Stomping; } }

    /// <summary>True while the boss is in the rift.</summary>
    public bool InRift
    {
        get
        {
            return RiftStage != 0;
        }
    }

    /// <summary>True before the boss has risen on this tick.</summary>
    /// <param name="tick">The tick to ask about.</param>
    public bool Rising(int tick)
    {
        return tick < IntroEndTick;
    }

    /// <summary>Whether the encounter is still in its opening intro — a boss on the graph before its first phase change.</summary>
    public bool OpeningIntro { get { return OnAi && PhaseChanges == 0; } }

    /// <summary>End tick of the boss's whole entry rise. 0 for a boss on the graph outside the intro chain.</summary>
    public int EmergeEndTick
    {
        get
        {
            // Any graph stage outside the intro chain gives 0.
            if (OnAi && Ai.State.Stage != AiStage.RiftOpening && Ai.State.Stage != AiStage.Emerging && Ai.State.Stage != AiStage.RiftClosing && Ai.State.Stage != AiStage.Intro) return 0;
            // The opening intro adds the remaining chain stages after the rise; a later rise adds
            // the fixed emerge time instead.
            return IntroEndTick + (OpeningIntro ? BossSequence.OpeningTicks(AiStage.Emerging) + BossSequence.OpeningTicks(AiStage.RiftClosing) + BossSequence.OpeningTicks(AiStage.Intro) : Tuning.Ticks(Tuning.BossEmergeSeconds));
        }
    }

    /// <summary>True while the boss's emerge is holding the players back.</summary>
    /// <param name="tick">The tick to ask about.</param>
    public bool HoldsPlayers(int tick)
    {
        // OpeningIntro is false off the graph, so this branch always returns false.
        if (!OnAi) return OpeningIntro && tick < EmergeEndTick;
        // An Intro stage with a zero end tick holds the players with no time limit.
        return OpeningIntro && BossAi.Row(this).HoldsPlayers && (Ai.State.Stage != AiStage.Intro || Ai.StateEndTick == 0 || tick < Ai.StateEndTick);
    }

    /// <summary>True before <see cref="InvulnerableEndTick"/>.</summary>
    /// <param name="tick">The tick to ask about.</param>
    public bool Invulnerable(int tick) => tick < InvulnerableEndTick;

    /// <summary>Whether the boss is staggered at <paramref name="tick"/>.</summary>
    public bool Staggered(int tick)
    {
        if (!OnAi) return tick < StaggerEndTick;
        return Ai.State.Stage == AiStage.Staggered && tick < Ai.StateEndTick;
    }

    /// <summary>Whether a daze is in force.</summary>
    /// <param name="tick">The tick to ask through.</param>
    public bool Dazed(int tick) => tick < DazeEndTick;

    /// <summary>When a daze ends.</summary>
    public int DazeEndTick;

    /// <summary>When the boss's sink ends.</summary>
    public int SinkEndTick;

    /// <summary>When the boss is back above the ground.</summary>
    public int RiseTick;

    /// <summary>How many phase changes the boss has gone through.</summary>
    public int PhaseChanges;

    /// <summary>Where the boss is heading.</summary>
    public Vec2 Goal;

    /// <summary>True while the boss cannot be hit.</summary>
    /// <param name="tick">The tick to ask about.</param>
    public bool Untouchable(int tick)
    {
        // Off the graph, being in the rift, invulnerable or still emerging each makes the boss
        // untouchable.
        if (OnAi) return BossAi.Untouchable(this, tick);
        return InRift || Invulnerable(tick) || tick < EmergeEndTick;
    }

    /// <summary>The boss's hound state.</summary>
    public readonly HoundState Hound = new();

    /// <summary>Which way the boss faces.</summary>
    public Vec2 Facing = HubZone.South;

    /// <summary>The marks the boss has placed.</summary>
    public readonly List<Vec2> Marks = [];

    /// <summary>Which players the first ring has already struck.</summary>
    public readonly List<int> RingHit = [];

    /// <summary>Which players the second ring has already struck.</summary>
    public readonly List<int> SecondRingHit = [];

    /// <summary>The sweep's rotation direction.</summary>
    public int LoopSign = 1;

    /// <summary>Which players the charge has already struck.</summary>
    public readonly List<int> ChargeHit = [];

    /// <summary>Until when each player's stack is down.</summary>
    public readonly int[] StackDownUntilTick = new int[4];

    /// <summary>The boss's chain state.</summary>
    public ChainState Chain = ChainState.New;

    /// <summary>The Tome-Lich's own state.</summary>
    public readonly LichState Lich = new();

    /// <summary>The player the boss focuses.</summary>
    public int FocusId;

    /// <summary>When the focus ends.</summary>
    public int FocusEndTick;

    /// <summary>When the boss became blocked.</summary>
    public int BlockedSinceTick;

    /// <summary>When the boss became stuck.</summary>
    public int StuckSinceTick;

    /// <summary>Where the boss last made progress.</summary>
    public Vec2 LastProgressPos;

    /// <summary>When the committed blink lands.</summary>
    public int BlinkLandTick;

    /// <summary>Where the committed blink lands.</summary>
    public Vec2 BlinkTo;

    /// <summary>Until when the charge holds on its line.</summary>
    public int ChargeEndTick;

    /// <summary>Where the charge was committed.</summary>
    public Vec2 ChargeTo;

    /// <summary>Whether the charge runs along the pillars.</summary>
    public bool Pillars;

    /// <summary>Which leg the charge is on.</summary>
    public int ChargeLeg;

    /// <summary>Until when the side-step window lasts.</summary>
    public int SidestepEndTick;

    /// <summary>The stuck-watch stage.</summary>
    public int StuckStage;

    /// <summary>How many forge attacks have started.</summary>
    public int ForgeAttacksStarted;
}
