using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// A boss's own state: its rift tile, its phase, its AI state and the
    /// attack it is running.
    /// </summary>
    public sealed class WardenState
    {
        public int EnemyId;
        public AiState Ai;
        public int Floor;
        public Vec2 Rift;
        public WardenPhase Phase;
        public Element Current;
        public int AttacksStarted;
        public bool UltimateDone;
        public int WindUpStartTick;
        // The fight's one timer: when the next attack starts.
        public int NextAttackTick;
        // Which move the last resolve started.
        public WardenAttack LastAttack;
        /// <summary>
        /// Every new warden gets its own ChainState.New value.
        /// </summary>
        public ChainState Chain = ChainState.New;
        // Live target memory for FireNova.
        public int TargetId;
        // The fight's focus: where the warden is facing.
        public int FocusId;
        // Where the warden is facing, south until a pull turns it. Every
        // pattern is laid from this and never from the focus or the pull
        // target again: both of those move while the line being drawn is live,
        // and a line that follows its own points in turn is not a pattern.
        public Vec2 Facing = HubZone.South;
        // Heat Fault's pull.
        public Vec2 Aim;
        // Heat Fault: the burn tiles, in the order the pull drew them.
        public readonly List<Vec2> Marks = new List<Vec2>();
        // FireNova's wind-up angle, rolled once at the pull.
        public SimScalar NovaWindAngle;
        // Eruption's ground-ring: when it opened, where, and which burns already fired.
        public int RingStartTick;
        public Vec2 RingCentre;
        public readonly List<int> RingHit = new List<int>();
        // A staged escape: whether one is due and where it lands.
        public bool TeleportDue;
        public Vec2 TeleportTo;
        // The banked stagger clock.
        public SimScalar Stagger;
        // HoldHeat's domes: seated at the pull, held until their detonation tick.
        public readonly List<Vec2> HoldDomes = new List<Vec2>();
        public int DomesHeld;
        public bool HoldDone;
        // Collapse's hit tracker: the players the walls caught, and where the walls started.
        public readonly List<int> CollapseHit = new List<int>();
        public readonly List<Vec2> CollapseOrigins = new List<Vec2>();
        public int TurnResumeTick;
        // The rift's swap: the warden sinks out of one corner and rises into the other a beat later.
        public const int RiftOut = 0;     // nothing opening
        public const int RiftSunk = 1;    // the warden is down, untargetable
        public const int RiftOpening = 2; // rising out, already real
        public int Encounter;
        public int SinkEndTick;
        public int RiseTick;
        /// <summary>
        /// Attack is derived from the AI state on each read and is not stored, so it cannot fall
        /// out of step with the machine.
        /// </summary>
        public WardenAttack Attack => AiAttacks.ToWarden(Ai.State.Attack);   // the live attack reads off the state's own attack word
        public bool WindingUp => Ai.State.Stage == AiStage.WindUp;
        /// <summary>
        /// Only the RiftHold attack in its Stand stage counts as a hold.
        /// </summary>
        public bool InHold => Ai.State == new StateId(AiAttack.RiftHold, AiStage.Stand);
        /// <summary>
        /// Sunk always counts as in the rift. Closing counts only outside the opening phases, and
        /// Opening counts only outside Rising.
        /// </summary>
        public bool InRift => Ai.State.Stage == AiStage.Sunk
            || (Ai.State.Stage == AiStage.RiftClosing && !InOpening())
            || (Ai.State.Stage == AiStage.RiftOpening && Phase != WardenPhase.Rising);
        // The element it moves to next.
        public Element Next => (Element)(((int)Current + 1) % 3);
        // The sink-rise swap: rising while the opening stage lasts.
        public bool Rising(int tick) => Ai.State.Stage == AiStage.RiftOpening && tick < Ai.StateEndTick;
        public bool Untouchable(int tick)
        {
            var machine = AiMachines.For(EnemyKind.Warden);
            // A state the warden's machine has no row for is never untouchable.
            if (!machine.Has(Ai.State)) return false;
            // Once an Intro or Emerging stage has passed its end tick, the warden is targetable
            // whatever the row says. An end tick of zero means there is no deadline. Emerging
            // inside the opening phases skips this override.
            if ((Ai.State.Stage == AiStage.Intro
                    || (Ai.State.Stage == AiStage.Emerging && !InOpening()))
                && Ai.StateEndTick != 0 && tick >= Ai.StateEndTick) return false;
            return !machine.Row(Ai.State).Targeted; // the machine's row decides
        }
        /// <summary>
        /// InRift and Untouchable both branch on this, so Rising and Attuned form the opening
        /// window.
        /// </summary>
        public bool InOpening() => Phase == WardenPhase.Rising || Phase == WardenPhase.Attuned;

        // Staggered while the stagger stage lasts.
        public bool Staggered(int tick) => Ai.State.Stage == AiStage.Staggered && tick < Ai.StateEndTick;
        /// <summary>
        /// Holding requires a phase no later than Attuned, the machine's row to say so, and, during
        /// Intro, an end tick not yet reached or none set.
        /// </summary>
        public bool HoldsPlayers(int tick)
            => Phase <= WardenPhase.Attuned
            && AiMachines.For(EnemyKind.Warden) is { } machine
            && machine.Has(Ai.State) && machine.Row(Ai.State).HoldsPlayers
            && (Ai.State.Stage != AiStage.Intro || Ai.StateEndTick == 0 || tick < Ai.StateEndTick);
        }
}
