using System.Runtime.CompilerServices;

namespace Conflux.Sim;

/// <summary>
/// Plain mutable struct held per bot; every field starts at zero, so a zero tick or zero target
/// must read as "nothing recorded yet".
/// </summary>
struct BotMovementState {
    internal int FocusTarget;
    internal int FocusVisibleUntilTick;
    internal int GoalTarget;
    internal int NextTick;
    internal int DeadlineTick;
    internal int EvadeUntilTick;
    internal int RetreatTarget;
    internal int PositioningTarget;
    internal Vec2 Goal;
    internal Vec2 EvadeDirection;

    // The bot's current forging escape, chosen once on the overlap tick and then HELD: the
    // direction (a cardinal when a wall holds the player against an arena edge — see
    // ForgingCardinalEscape) and the half-walk speed.
    internal Vec2 ForgingEscape;
    /// <summary>
    /// Tick fields here are absolute simulation ticks, compared against the current tick rather
    /// than counted down.
    /// </summary>
    internal int ForgingDashEnd;
    internal int ForgingEscapeEnd;
    internal int ForgingLive;
    internal SimScalar ForgingSpeed;
    internal int StoppedApproachTick;
    internal int StoppedApproachTicks;
    internal int StoppedApproachTarget;
    internal int StoppedApproachMembers;
    internal Vec2 StoppedApproachPosition;
    internal SimScalar PositioningDistance;
    internal bool OrderCautious;
    internal int ApproachTarget;
    // The crowd-dispersion veto that broke the step out, by ordinal and unit normal: a second
    // threat on the same side reads the blocked target again, otherwise the kept perpendicular is
    // taken for as long as it stands (a record, not a clock — see CrowdClear).
    internal int CrowdVetoTarget;
    internal int CrowdVetoTick;
    internal Vec2 CrowdVetoDirection;

    // Leaving a threat's reach holds the direction it chose for as long as the threat stands: a
    // position crossing the sensed line flips it out and back around the target, and the two
    // press-alternate overlays then average to nothing — the exact timing of a squall tick-back,
    // or of a falling revive that lands while one is being escaped.  A fresh exit takes a fresh
    // reading of the ground (another threat riding the first closing the way out).
    internal Vec2 ExitDirection;
    internal int ExitTarget;
    internal int ExitTick;
    internal int ExitUntil;

    // The last two directions ASKED of the walk (see AskDirection): a reversal against the
    // immediately previous one is what doubles the rider's course turn time.
    internal Vec2 AskedLast;
    internal Vec2 AskedBefore;
    // The newest ask and its tick: asking the same direction again (the approach leg's bearing,
    // re-pressed every 2 ticks by a step that has not carried it over the retarget line yet)
    // merely continues, and must not push the previous direction out of the reversal memory.
    internal Vec2 AskedNow;
    internal int AskedTick;
    internal int ReversalHoldUntil;

    // The two-beat governor's equilibrium memory: the last drawn leg fading out, the leg holding
    // its own bearing to the doorway — the moving point the bot is actually heading for, whose
    // turn at each retarget is the half circle's turn — a drawn shortcut cut through it, and a
    // shortcut that crossed is stopped outright until the same answer comes twice.  The holding
    // direction is a held value, the rider for one, not an equilibrium: the governor hands it
    // back whenever no equilibrium has formed.
    internal Vec2 GovLeg;
    internal Vec2 GovPend;
    internal Vec2 GovAsk;
    internal Vec2 GovOut;

    // Evasion's three beats (walk to the threat's meeting point, hold the stop, launch the short
    // burst), the completed walk's bearing for the second launch, and the chosen lateral offset.
    internal int EvadeLegStart;
    internal int EvadeStandUntil;
    internal int StrafeSide;

    // The space-seeking walk's held aim (recomputed every SpaceAimTicks, not every tick) and the
    // previous aim, kept for the hold's handover via SinceLastAsk.
    internal Vec2 SpaceChoice;
    internal int SpaceChoiceTick;
    internal Vec2 SpacePrevChoice;
    internal int SpacePrevTick;

    // The current leg's start (when the point stopped moving for a full 2-tick step — the turn
    // happened AT that moment: SinceLastAsk is this tick minus it) and start pace, plus the goal
    // point it was aimed at: when the point moves, the hold's arithmetic (point minus current
    // rate times age) must be taken from the leg's own rate and goal.  One rate for the WHOLE
    // leg: the hold's delivery catches up optimally only at the leg START rate times LegTicks.
    internal Vec2 SpaceLegGoal;
    internal SimScalar SpaceLegPace;
    // The aimed target and the tick the leg is being observed: a different target (or too long a
    // pause) restarts the leg clock.
    internal int SpaceLegTarget;
    internal int SpaceLegStart;
    internal int SpaceLegTick;

    // What the current goal serves and that reason's baseline expired-exit count, for scoring
    // each completed leg against the returns so far.
    internal int GoalReason;
    internal int GoalBaselineExits;

    // The rim governor's one memory: the direction asked last tick — chiefly whether the previous
    // tick asked a direction at all, which gates its answer.  A direction held past the play area
    // presses a wall, not a corridor in the room centre's direction; see BotGovernor.cs.
    internal Vec2 GovLegMove;
    internal int GovLegTicks;
    internal int GovLastMove;
    // Movement mapping's one memory: the same three-tick grace the room governor uses, over the
    // increasing-distance leg a mapping arbiter is currently accepted on.
    internal int GovPendCount;

    // The last tick the governor ran: the movement arbiter evaluates up to three rules inside one
    // idle task, and the budget runs once per tick regardless of how many rule-engines hit mid-tick.
    internal int GovTick;

    // The tick the last clock (non-governor) entry was decided: the governor's handover bridge
    // between two asks for the same cell — see NowAsk.
    internal int GovAskTick;

    // The approach's remembered target: the continuing check's own answer when the behind band
    // cannot reach it — see ApproachContinues.
    internal Vec2 ServiceApproach;
    internal int ServiceApproachTick;
}
