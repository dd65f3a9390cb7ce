/*
 * Turns each world player into one PlayerCommand per tick: bots decide through Decide, humans pass
 * their own command through, and later passes over the whole list adjust the bots' moves. Commands
 * runs these passes in a fixed order: approach eligibility and shared approach lanes, a retreat
 * clamp, predicted travel for spacing, then React (spacing, governor, anti-reversal hold, escape
 * planning and dashes), a stopped-approach repair, and final leg bookkeeping. Per-bot state lives
 * in five-slot arrays indexed by actor id and in BotMovementState records, which carry legs,
 * holds, maneuver goals and governor history from tick to tick. That memory belongs to one run,
 * floor and room: RefreshSteeringContext clears it when any of them changes, and controller
 * capture and restore move lanes, flanks, movement, order and aim together.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// A local party of rule-following players. It reads the same room,
/// communication and forecast surfaces as a human and emits ordinary
/// PlayerCommand values; it has no authority hooks.
public sealed partial class BotParty
{
    public const int PolicyVersion = 43;

    /// <summary>
    /// Members are keyed by actor id. Add only admits ids 1 to 4, so every per-actor array below
    /// has five slots and is indexed directly by id, and bots never use slot 0.
    /// </summary>
    private readonly Dictionary<int, BotLoadout> _members = new();
    /// <summary>
    /// Refreshed once per Commands call with both threat lists and the rally body; Decide and React
    /// then query its per-actor rescue assignments and ring rules.
    /// </summary>
    private readonly BotRescuePolicy _rescue = new();
    /// <summary>
    /// Refreshed in every Commands call before any bot decides. Spacing, maneuvers, shelter and
    /// escape planning all read its Threats list.
    /// </summary>
    private readonly BotPerception _perception = new();
    /// <summary>
    /// Cleared whenever the steering context changes. Observe and Refresh run at the start of each
    /// Commands call, so Current reflects this tick's human callouts.
    /// </summary>
    private readonly BotOrderBook _orders = new();
    /// <summary>
    /// Holds the perception threats plus, under an obeyed Careful callout, one synthetic threat at
    /// the callout spot. It is rebuilt in every Commands call and replaces Threats for bots the
    /// Careful order applies to.
    /// </summary>
    private readonly List<BotThreat> _orderThreats = new();
    /// <summary>
    /// Refreshed only on ticks that have at least one order threat. Its Bodies and Count feed the
    /// dash and escape checks in React.
    /// </summary>
    private readonly BotForecastGeometry _forecast = new();
    private readonly EnemyNavigation _navigation = new(true, true);
    /// <summary>
    /// Scratch list shared by RetreatFromCrowd and PreserveRetreatExits; each of them clears and
    /// refills it before use.
    /// </summary>
    private readonly List<EnemyState> _retreatEnemies = new();
    /// <summary>
    /// Reused result list: Commands clears it on entry and returns it. A caller that keeps the
    /// previous result will see it rewritten on the next call.
    /// </summary>
    private readonly List<PlayerCommand> _commands = new(4);
    /// <summary>
    /// Eight unit directions 45 degrees apart, starting on +X and turning toward +Y. SafeOrderGoal
    /// and OutsideCareful scan them in this order, so earlier entries win ties.
    /// </summary>
    private static readonly Vec2[] CarefulRing =
    {
        new(SimScalar.One, SimScalar.Zero), new Vec2(SimScalar.One, SimScalar.One).Normalized(),
        new(SimScalar.Zero, SimScalar.One), new Vec2(-SimScalar.One, SimScalar.One).Normalized(),
        new(-SimScalar.One, SimScalar.Zero), new Vec2(-SimScalar.One, -SimScalar.One).Normalized(),
        new(SimScalar.Zero, -SimScalar.One), new Vec2(SimScalar.One, -SimScalar.One).Normalized(),
    };
    /// <summary>
    /// Radius of a bot's personal space in spacing costs and maneuvers. A Careful order that
    /// applies to the bot widens it by one unit, to 4.
    /// </summary>
    private static readonly SimScalar PersonalSpace = (SimScalar)3;
    /// <summary>
    /// Half pace. It scales a move while a maneuver goal is held, sets the pace of spacing
    /// candidates for a standing bot, and halves the pace of the second, slower ring of spacing
    /// candidates.
    /// </summary>
    private static readonly SimScalar StrafePace = (SimScalar)1 / (SimScalar)2;
    /// <summary>
    /// To start for ally space, a maneuver must cut the summed ally space deficit by at least this
    /// much.
    /// </summary>
    private static readonly SimScalar ManeuverBenefit = (SimScalar)1 / (SimScalar)2;
    /// <summary>
    /// An ally-space maneuver that has started stays worthwhile only while the deficit where the
    /// bot stands is still at least this large.
    /// </summary>
    private static readonly SimScalar ManeuverResolved = (SimScalar)1 / (SimScalar)4;
    /// <summary>
    /// Crowding (the summed deficit inside personal space) at or above 0.4 allows a spacing leg. A
    /// leg is committed only when its goal improves crowding by at least the same amount.
    /// </summary>
    private static readonly SimScalar SpaceLegMaterial = (SimScalar)2 / (SimScalar)5;
    /// <summary>
    /// Added to personal space to form the relieved radius. A leg scan stops once a candidate has
    /// no deficit at that wider radius, and a running leg continues only while the bot still has
    /// one.
    /// </summary>
    private static readonly SimScalar SpaceLegPad = (SimScalar)1 / (SimScalar)5;
    /// <summary>
    /// Longest leg that is scanned, stepping in quarter units from half a unit.
    /// </summary>
    private static readonly SimScalar SpaceLegReach = (SimScalar)3;
    /// <summary>
    /// A running leg ends once its goal is within this distance.
    /// </summary>
    private static readonly SimScalar SpaceLegArrive = (SimScalar)1 / (SimScalar)10;
    /// <summary>
    /// Same eight directions as CarefulRing. Callers offset the start index by twice the actor id,
    /// so bot 1 starts at +Y, bot 2 at -X, bot 3 at -Y and bot 4 at +X, and different bots break
    /// cost ties toward different headings.
    /// </summary>
    private static readonly Vec2[] SpacingDirections =
    {
        new(SimScalar.One, SimScalar.Zero), new Vec2(SimScalar.One, SimScalar.One).Normalized(),
        new(SimScalar.Zero, SimScalar.One), new Vec2(-SimScalar.One, SimScalar.One).Normalized(),
        new(-SimScalar.One, SimScalar.Zero), new Vec2(-SimScalar.One, -SimScalar.One).Normalized(),
        new(SimScalar.Zero, -SimScalar.One), new Vec2(SimScalar.One, -SimScalar.One).Normalized(),
    };
    /// <summary>
    /// Predicted travel for the spacing pass: the advertised move clamped to unit length and
    /// multiplied by the social lookahead, stored in a human table or a bot table by id. Bots that
    /// are rooted, dashing, pushed or channeling advertise zero.
    /// </summary>
    private readonly Vec2[] _humanTravel = new Vec2[5];
    private readonly Vec2[] _botTravel = new Vec2[5];
    /// <summary>
    /// Per-id lookahead distance from SocialLookahead, recomputed in each Commands call. A zero
    /// value turns spacing off for that bot.
    /// </summary>
    private readonly SimScalar[] _socialDistances = new SimScalar[5];
    /// <summary>
    /// Walk speed divided by 30 for each live player. Spacing, leg progress and the governor's
    /// repeat test use it as a one-step distance.
    /// </summary>
    private readonly SimScalar[] _walkSteps = new SimScalar[5];
    /// <summary>
    /// Enemy id whose assigned lane each bot holds, or 0 for none. Together with
    /// _approachDirections it persists across ticks and is captured in controller state.
    /// </summary>
    private readonly int[] _approachTargets = new int[5];
    /// <summary>
    /// Enemy id the bot fights this tick, or 0 for none. Decide sets it, and it is cleared at the
    /// start of each Commands call.
    /// </summary>
    private readonly int[] _combatTargets = new int[5];
    /// <summary>
    /// Unit offset from the target to each bot's assigned approach lane point.
    /// </summary>
    private readonly Vec2[] _approachDirections = new Vec2[5];
    /// <summary>
    /// Scratch for Approach's relaxation: the current proposal per id here, the next proposal per
    /// id below.
    /// </summary>
    private readonly Vec2[] _approachProposal = new Vec2[5];
    private readonly Vec2[] _approachNext = new Vec2[5];
    /// <summary>
    /// Set by spacing. It is true unless the requested step's claim is blocked at the claim
    /// distance or at one walk step. React reads it to decide whether the order-anchor guard may
    /// restore the request.
    /// </summary>
    private readonly bool[] _spacingSafe = new bool[5];
    /// <summary>
    /// Whether spacing changed the move this tick; SpacingActed exposes it.
    /// </summary>
    private readonly bool[] _spacingActedNow = new bool[5];
    /// <summary>
    /// Set when Govern zeroes a move. A bot held this way is not a stopped-approach candidate.
    /// </summary>
    private readonly bool[] _governorHeld = new bool[5];
    /// <summary>
    /// Set when a bot stepped aside for a human walking at it. Govern then lets the bot's reversing
    /// asks through.
    /// </summary>
    private readonly bool[] _yielded = new bool[5];
    /// <summary>
    /// Near range of the engagement band. With the three arrays below, it records the band Decide
    /// fetched for the bot's combat target this tick.
    /// </summary>
    private readonly SimScalar[] _approachRanges = new SimScalar[5];
    private readonly SimScalar[] _approachStops = new SimScalar[5];
    private readonly SimScalar[] _approachStarts = new SimScalar[5];
    private readonly SimScalar[] _farRanges = new SimScalar[5];
    /// <summary>
    /// Scratch marking the ids whose approach lane Approach may move in this call.
    /// </summary>
    private readonly bool[] _approachMovable = new bool[5];
    /// <summary>
    /// Bots that the eligibility pass cleared to have Approach replace their move this tick.
    /// </summary>
    private readonly bool[] _approachEligible = new bool[5];
    /// <summary>
    /// Per-actor steering memory that outlives a tick: legs, holds, maneuver goals, governor
    /// history and stopped-approach stamps. It is cleared when the room changes.
    /// </summary>
    private readonly BotMovementState[] _movement = new BotMovementState[5];
    /// <summary>
    /// Last intent and goal per bot. Decide writes Idle first, so an early exit leaves that record.
    /// </summary>
    private readonly BotDecision[] _decisions = new BotDecision[5];
    /// <summary>
    /// Scratch threat lists rebuilt where they are used. The wade list drops embers, the shelter
    /// list drops winter or sustained ground threats, and the maneuver list keeps only threats
    /// culled to a walk's bounds.
    /// </summary>
    private readonly List<BotThreat> _wadeThreats = new();
    private readonly List<BotThreat> _shelterThreats = new();
    private readonly List<BotThreat> _maneuverThreats = new();
    /// <summary>
    /// Enemy id and side (+1 or -1) of each bot's flank lane around a shield. The side is kept for
    /// as long as the same target stays shielded.
    /// </summary>
    private readonly int[] _flankTargets = new int[5];
    private readonly int[] _flankSides = new int[5];
    /// <summary>
    /// Observed in every Commands call and handed to the combat button policy.
    /// </summary>
    private readonly BotAimMemory _aim = new();
    /// <summary>
    /// Each approach-eligible bot's move as it stood before React. It is used to restore an
    /// approach that has stalled.
    /// </summary>
    private readonly Vec2[] _stoppedApproachRequest = new Vec2[5];
    /// <summary>
    /// Enemy collision bodies for the stopped-approach check. The buffer is reallocated only when
    /// the enemy count exceeds its length.
    /// </summary>
    private Collision.Body[] _stoppedBodies = Array.Empty<Collision.Body>();
    /// <summary>
    /// Id of the bot whose approach move was restored in this Commands call, or 0.
    /// </summary>
    internal int StoppedApproachActor;
    /// <summary>
    /// Run seed, floor and room that the per-room memory belongs to.
    /// </summary>
    private int _steeringSeed;
    private int _steeringFloor;
    private int _steeringRoom;
    /// <summary>
    /// A maneuver or exit sidestep made for exits must add at least two open headings.
    /// </summary>
    private const int ManeuverExitGain = 2;
    /// <summary>
    /// Six of the eight headings being open counts as roomy.
    /// </summary>
    private const int ManeuverRoomyExits = 6;
    /// <summary>
    /// Bit flags stored in GoalReason, recording why a maneuver started.
    /// </summary>
    private const int ReasonAllySpace = 1;
    private const int ReasonExits = 2;
    /// <summary>
    /// A spacing leg lasts at most this many ticks from its start.
    /// </summary>
    private const int SpaceLegMaxTicks = 60;
    /// <summary>
    /// Bit (id - 1) is set for each member; for example bots 2 and 4 give 0b1010.
    /// </summary>
    private int _botMask;
    /// <summary>
    /// Ticks the stopped state must stay unchanged before an approach move is restored.
    /// </summary>
    private const int StoppedApproachConfirmTicks = 15;
    /// <summary>
    /// Set by SpaceFromAlliesCore when it continues or starts a leg. The wrapper reads it to decide
    /// whether to keep SpaceLegTick or drop it.
    /// </summary>
    private bool _spaceLegHeld;
    /// <summary>
    /// The return lane may be followed again only during this many ticks from the start of an evade
    /// leg.
    /// </summary>
    private const int DodgeMinTicks = 4;
    /// <summary>
    /// An empty ask repeats a live leg only while the leg is shorter than this.
    /// </summary>
    private const int LegStartAsks = 3;
    /// <summary>
    /// After more than this many ticks without moving, a fresh ask passes the governor at once.
    /// </summary>
    private const int LegRestartTicks = 8;
    /// <summary>
    /// A fresh ask inside the restart window must agree with itself for this many ticks.
    /// </summary>
    private const int LegMinTicks = 3;
    /// <summary>
    /// Window after the last move in which reversals are held. It is also added to the dash length
    /// to get the end of a forging escape.
    /// </summary>
    private const int LegReverseDwell = 18;
    /// <summary>
    /// Legs this long are no longer guarded against reversal. Its reciprocal, 0.1, also serves as
    /// the clearance margin and as the cost step for turning and for keeping a heading.
    /// </summary>
    private const int LegLongTicks = 10;
    /// <summary>
    /// Ticks SteadyMove holds still after it detects a back-and-forth.
    /// </summary>
    private const int ReversalHoldTicks = 7;
    /// <summary>
    /// Ticks a retreat exit sidestep stays committed.
    /// </summary>
    private const int ExitLegTicks = 15;

    public int Count => _members.Count;
    public BotOrder Order => _orders.Current;
    public void IssueOrder(SimWorld world, int caller, Callout callout, Vec2 spot)
    {
        // The refresh must come before Issue. If the room changed, the refresh clears the order
        // book, so running it after Issue would erase the new order.
        RefreshSteeringContext(world);
        _orders.Issue(world, caller, callout, spot);
    }
    /// <summary>
    /// Counts every Decide call, including calls for dead bots that return early.
    /// </summary>
    public long Decisions { get; private set; }
    public long NavigationQueries => _navigation.QueryCount;
    /// <summary>
    /// Counts decisions where navigation found no step and fell back to Wander.
    /// </summary>
    public long BlockedDecisions { get; private set; }

    /// Whether the anti-reversal hold is armed for this actor at the given tick.
    public bool ReversalHeld(int actor, int tick)
        => actor >= 0 && actor < _movement.Length && _movement[actor].ReversalHoldUntil > tick;
    /// Whether the bot spent its feet on spacing, read after Commands.
    public bool SpacingActed(int actor)
        => actor >= 0 && actor < _spacingActedNow.Length && _spacingActedNow[actor];
    /// <summary>
    /// Counts the holds started by SteadyMove.
    /// </summary>
    public long ReversalHolds { get; private set; }
    public bool Contains(int actor) => _members.ContainsKey(actor);
    /// <summary>
    /// Ids outside 1 to 4 get a default decision. Any other id reads the array, which stays default
    /// for an id no bot has decided for.
    /// </summary>
    public BotDecision DecisionFor(int actor) =>
        actor is < 1 or > 4 ? new BotDecision() : _decisions[actor];

    /// <summary>
    /// Rejects ids outside 1 to 4, duplicate ids and unknown loadouts before recording the member.
    /// For example, actor 3 sets the mask bit of value 4.
    /// </summary>
    public void Add(int actor, BotLoadout loadout)
    {
        if (actor is < 1 or > 4 || _members.ContainsKey(actor))
            throw new ArgumentOutOfRangeException(nameof(actor));
        if (!BotLoadout.TryKnown(loadout.Class, loadout.Theme, out _))
            throw new ArgumentException("Unknown bot loadout.", nameof(loadout));
        _members.Add(actor, loadout);
        _botMask |= 1 << (actor - 1);
    }

    /// The bot's look and mute comparison uses remembered statuses and
    /// outbound calls only. It never reads another player's inputs.
    public BotPerceptionState CaptureControllerState(SimWorld world)
    {
        // The refresh runs first, so a room change clears stale legs and orders before they are
        // packed into the snapshot.
        RefreshSteeringContext(world);
        _perception.Refresh(world);
        _aim.Observe(world);
        // The snapshot combines perception's tick, seed, floor, room and seen data with the live
        // flank, approach and movement arrays, the current order and the aim capture.
        var state = _perception.Capture();
        return new BotPerceptionState(state.Tick, state.Seed, state.Floor, state.Room,
                                      state.Seen, _flankTargets, _flankSides, _approachTargets,
                                      _approachDirections, _movement, _orders.Current, _aim.Capture());
    }

    public void RestoreControllerState(SimWorld world, BotPerceptionState state)
    {
        // Approach lanes, approach directions and movement are required. The flank arrays are
        // optional and stay cleared when they are absent.
        if (state?.ApproachTargets == null || state.ApproachDirections == null
            || state.Movement == null)
            throw new ArgumentException(
                "Controller history lacks approach lanes required by this bot policy.", nameof(state));
        // Perception is restored before the steering refresh, and every array is copied after it.
        // A context change therefore clears only stale state, and the restored values survive.
        // Array.Copy throws if a source array holds fewer than five entries.
        _perception.Restore(world, state);
        RefreshSteeringContext(world);
        Array.Clear(_flankTargets, 0, _flankTargets.Length);
        Array.Clear(_flankSides, 0, _flankSides.Length);
        if (state.FlankTargets != null)
            Array.Copy(state.FlankTargets, _flankTargets, _flankTargets.Length);
        if (state.FlankSides != null)
            Array.Copy(state.FlankSides, _flankSides, _flankSides.Length);
        Array.Clear(_approachTargets, 0, _approachTargets.Length);
        Array.Clear(_approachDirections, 0, _approachDirections.Length);
        if (state.ApproachTargets != null)
            Array.Copy(state.ApproachTargets, _approachTargets, _approachTargets.Length);
        if (state.ApproachDirections != null)
            Array.Copy(state.ApproachDirections, _approachDirections, _approachDirections.Length);
        Array.Copy(state.Movement, _movement, _movement.Length);
        _orders.Restore(world, state.Order);
        _aim.Restore(state.Aim);
    }

    private void RefreshSteeringContext(SimWorld world)
    {
        // A world without a run maps to seed, floor and room 0.
        int seed = world.Run?.RunSeed ?? 0;
        int floor = world.Run?.Floor ?? 0;
        int room = world.Run?.Room ?? 0;
        // Legs, orders and aim memory belong to one room of one run.
        if (seed == _steeringSeed && floor == _steeringFloor && room == _steeringRoom)
            return;
        // Only movement, order, aim, lane and flank memory is cleared here. The band arrays and
        // the decisions are not touched.
        Array.Clear(_movement, 0, _movement.Length);
        _orders.Clear();
        _aim.Clear();
        _steeringSeed = seed;
        _steeringFloor = floor;
        _steeringRoom = room;
        Array.Clear(_approachTargets, 0, _approachTargets.Length);
        Array.Clear(_approachDirections, 0, _approachDirections.Length);
        Array.Clear(_flankTargets, 0, _flankTargets.Length);
        Array.Clear(_flankSides, 0, _flankSides.Length);
    }
    public bool TryGetLoadout(int actor, out BotLoadout loadout) => _members.TryGetValue(actor, out loadout);

    /// A companion bot fills the first theme no human chose.
    public BotTheme ThemeOf(SimWorld world, int actor)
    {
        RunState run = world.Run;
        if (run == null || !_members.TryGetValue(actor, out BotLoadout loadout)) return BotTheme.None;
        if (loadout.Theme != BotTheme.None) return loadout.Theme;
        // Collects the bits of themes that each non-bot player's build already leans toward; the
        // bots fill in around them.
        int claimed = 0;
        foreach (var player in run.Players)
            if (!_members.ContainsKey(player.PlayerId))
            {
                BotTheme chosen = BotDraftPolicy.Dominant(player, BotTheme.None);
                if (chosen != BotTheme.None) claimed |= BotDraftPolicy.Bit(chosen);
            }
        BotTheme team = BotTheme.None;
        // Bots are assigned in ascending id up to the requested actor, and each adds its theme to
        // the claimed bits, so a bot's result depends on every lower-id bot. For example, asking
        // for bot 3 with members 1 and 3 assigns bot 1 first and claims its theme before bot 3's.
        for (int member = 1; member <= actor; ++member)
            if (_members.TryGetValue(member, out BotLoadout memberLoadout))
            {
                team = memberLoadout.Theme != BotTheme.None
                    ? memberLoadout.Theme
                    : BotDraftPolicy.Assign(run.RunSeed, member, claimed);
                claimed |= BotDraftPolicy.Bit(team);
            }
        // When a run record exists, Refit has the final say over the team theme.
        RunPlayer record = run.For(actor);
        return record == null ? team : BotDraftPolicy.Refit(record, team);
    }
    public IReadOnlyList<PlayerCommand> Commands(SimWorld world,
        IReadOnlyList<PlayerCommand> humans, int autonomousDoor = -1)
    {
        // An autonomousDoor other than -1 is allowed only when every player is a bot and the index
        // lies inside the run's door offer. The value -1 leaves door choice to humans.
        if (world == null) throw new ArgumentNullException(nameof(world));
        if (autonomousDoor != -1)
        {
            foreach (PlayerState p in world.Players)
                if (!Contains(p.Id))
                    throw new InvalidOperationException("Humans own route choices in companion parties.");
            if (world.Run == null || autonomousDoor < 0 || autonomousDoor >= world.Run.Offer.Count)
                throw new ArgumentOutOfRangeException(nameof(autonomousDoor));
        }
        // Combat targets, the result list and the stopped-approach outputs are per tick. Lanes and
        // movement memory persist.
        Array.Clear(_combatTargets, 0, _combatTargets.Length);
        _commands.Clear();
        StoppedApproachActor = 0;
        Array.Clear(_stoppedApproachRequest, 0, _stoppedApproachRequest.Length);
        // The refresh order matters. The context check may clear orders before they observe this
        // tick's human commands, and navigation, perception and aim must be current before any bot
        // decides.
        RefreshSteeringContext(world);
        _orders.Observe(world, this, humans);
        _orders.Refresh(world);
        _navigation.Refresh(world);
        _perception.Refresh(world);
        _aim.Observe(world);
        _orderThreats.Clear();
        _orderThreats.AddRange(_perception.Threats);
        // An obeyed Careful callout adds a synthetic threat at its spot, live from six ticks after
        // the callout starts until it ends.
        BotOrder calloutOrder = _orders.Current;
        if (calloutOrder.Callout == Callout.Careful && calloutOrder.Obeyed(world.Tick))
            _orderThreats.Add(BotThreat.Careful(
                calloutOrder.Spot, calloutOrder.StartTick + 6, calloutOrder.EndTick));
        _rescue.Refresh(world, this, _navigation, _perception.Threats, _orderThreats,
                        RallyBody(world, calloutOrder));
        // The forecast is only needed when some threat exists to plan against.
        if (_orderThreats.Count > 0) _forecast.Refresh(world);
        // Each world player gets one command, in world order. Bots decide, humans pass their own
        // command through, and a human without one gets an idle command aimed where it already
        // aims.
        foreach (PlayerState player in world.Players)
        {
            PlayerCommand result = new(player.Id, Vec2.Zero, player.AimPoint, Buttons.None, null,
                                       new RecastIntents());
            if (_members.TryGetValue(player.Id, out BotLoadout loadout))
                result = Decide(world, player, loadout, autonomousDoor);
            else if (humans != null)
                for (int i = 0; i < humans.Count; i++)
                    if (humans[i].PlayerId == player.Id) { result = humans[i]; break; }
            _commands.Add(result);
        }
        // Eligibility pass. A bot keeps or gets an approach lane only when it is alive, fights a
        // target it aims at exactly, is not rallied, holding position or owing a punish seat, is
        // free of root, dash, push and channel, and is still Closing. Any other bot drops its
        // lane.
        Array.Clear(_approachEligible, 0, _approachEligible.Length);
        for (int i = 0; i < _commands.Count; ++i)
        {
            PlayerCommand decision = _commands[i];
            PlayerState player = world.FindPlayer(decision.PlayerId);
            if (!Contains(player.Id)) continue;
            if (player.Alive && !Rallied(world, player.Id)
                && _movement[player.Id].PositioningTarget == 0
                && _decisions[player.Id].Intent == BotIntent.Combat && _combatTargets[player.Id] != 0
                && !BotCombatPolicy.PunishSeatFor(world, player, out _, _botMask)
                && world.Tick >= player.RootedUntilTick && world.Tick > player.DashEndTick
                && player.PushVelocity.LengthSquared == SimScalar.Zero
                && player.ChannelEffectId == 0)
            {
                EnemyState target = world.FindEnemy(_combatTargets[player.Id]);
                if (target != null && decision.AimPoint == target.Position
                    && Closing(player.Id, target, Vec2.Distance(player.Position, target.Position)))
                    _approachEligible[player.Id] = true;
            }
            if (!_approachEligible[player.Id]) _approachTargets[player.Id] = 0;
        }
        // Approach pass. It runs only after every bot's eligibility is known, because Approach
        // spreads the lanes of all eligible bots on the same target at once. The recorded goal
        // becomes one step along the new move.
        for (int i = 0; i < _commands.Count; ++i)
        {
            PlayerCommand decision = _commands[i];
            PlayerState player = world.FindPlayer(decision.PlayerId);
            if (!Contains(player.Id) || !_approachEligible[player.Id]) continue;
            EnemyState target = world.FindEnemy(_combatTargets[player.Id]);
            Vec2 move = Approach(world, player, target, _approachStops[player.Id], decision.Move);
            _commands[i] = new PlayerCommand(player.Id, move, decision.AimPoint, decision.Held,
                                             decision.Actions, decision.Recasts);
            _decisions[player.Id] = new BotDecision(player.Id, world.Tick, BotIntent.Combat,
                                                    player.Position + move);
        }
        // A retreating bot spends only the distance left before its band edge.
        for (int i = 0; i < _commands.Count; ++i)
        {
            PlayerCommand decision = _commands[i];
            PlayerState player = world.FindPlayer(decision.PlayerId);
            if (!Contains(player.Id) || _decisions[player.Id].Intent != BotIntent.Combat
                || _movement[player.Id].GoalTarget != 0) continue;
            EnemyState target = world.FindEnemy(_combatTargets[player.Id]);
            if (target == null) continue;
            Vec2 targetVector = player.Position - target.Position;
            SimScalar targetDistance = targetVector.Length;
            if (_movement[player.Id].RetreatTarget != target.Id) continue;
            // Spendable distance is how far inside the near range the bot stands. The clamp
            // applies only to a move that points away from the target.
            SimScalar spendable = _approachRanges[player.Id] - targetDistance;
            if (spendable <= (SimScalar)0 || Vec2.Dot(decision.Move, targetVector) <= (SimScalar)0) continue;
            SimScalar advancePerTick = PlayerSystem.WalkSpeed(world, player, Builds.SheetFor(world, player.Id),
                                                              MomentumRules.SpeedFactor(world))
                                       * Tuning.TickSeconds;
            // fraction = clamp(min(4s, 3s / (4a)), 0, 1) for spendable distance s and per-tick
            // advance a. For example, s = 0.05 and a = 0.1 give min(0.2, 0.375) = 0.2, so the move
            // is cut to a fifth. A zero advance stops the move.
            SimScalar fraction = advancePerTick > (SimScalar)0
                ? SimMath.Clamp(SimMath.Min(spendable * (SimScalar)4, spendable * (SimScalar)3 / (advancePerTick * (SimScalar)4)),
                                SimScalar.Zero, SimScalar.One)
                : SimScalar.Zero;
            _commands[i] = new PlayerCommand(player.Id, decision.Move * fraction, decision.AimPoint,
                                             decision.Held, decision.Actions, decision.Recasts);
        }
        // Travel pass. It runs after the approach and retreat edits, so spacing sees the moves
        // bots will actually advertise.
        Array.Clear(_humanTravel, 0, _humanTravel.Length);
        Array.Clear(_botTravel, 0, _botTravel.Length);
        Array.Clear(_socialDistances, 0, _socialDistances.Length);
        Array.Clear(_walkSteps, 0, _walkSteps.Length);
        foreach (PlayerCommand advertised in _commands)
        {
            PlayerState player = world.FindPlayer(advertised.PlayerId);
            if (player == null || !player.Alive || player.Id < 1 || player.Id >= _humanTravel.Length)
                continue;
            // speed is a quarter of walk speed and is the unshortened lookahead. The walk step is
            // speed * 4 / 30, which equals walk speed / 30.
            SimScalar speed = PlayerSystem.WalkSpeed(world, player, Builds.SheetFor(world, player.Id),
                                                     MomentumRules.SpeedFactor(world))
                              / (SimScalar)4;
            _walkSteps[player.Id] = speed * (SimScalar)4 / (SimScalar)30;
            _socialDistances[player.Id] = SocialLookahead(world, player, speed);
            Vec2 current = advertised.Move.ClampLength(SimScalar.One) * _socialDistances[player.Id];
            // A bot that cannot steer this tick advertises no travel, so others do not space
            // around a move that will not happen.
            if (Contains(player.Id))
            {
                if (world.Tick < player.RootedUntilTick || world.Tick <= player.DashEndTick ||
                    player.PushVelocity.LengthSquared > SimScalar.Zero || player.ChannelEffectId != 0)
                    current = Vec2.Zero;
                _botTravel[player.Id] = current;
            }
            else _humanTravel[player.Id] = current;
        }
        // React runs only in a live, non-practice run. The request snapshot is taken before
        // spacing or the governor can change the move.
        if (world.Run != null && !world.Run.Over && world.Run.Practice == null)
        {
            for (int i = 0; i < _commands.Count; ++i)
            {
                PlayerState player = world.FindPlayer(_commands[i].PlayerId);
                if (!player.Alive || !Contains(player.Id)) continue;
                if (_approachEligible[player.Id])
                    _stoppedApproachRequest[player.Id] = _commands[i].Move;
                _commands[i] = React(world, player, _commands[i], humans);
            }
        }
        // Runs after React, so it sees the moves that spacing and the governor left.
        RepairStoppedApproach(world);
        // Final bookkeeping for bots: record the sent move for the governor's next fold, end legs
        // the move no longer follows, drop the reversal guard while evading or dashing, and retire
        // an exit sidestep.
        for (int i = 0; i < _commands.Count; ++i)
            if (Contains(_commands[i].PlayerId))
            {
                ref BotMovementState m = ref _movement[_commands[i].PlayerId];
                m.GovOut = _commands[i].Move;
                OwnOptionalMovement(world, _commands[i], ref m);
                PlayerState own = world.FindPlayer(_commands[i].PlayerId);
                if (_decisions[_commands[i].PlayerId].Intent == BotIntent.Evade
                    || (_commands[i].Held & Buttons.Dash) != 0
                    || own != null && world.Tick + 1 < own.DashEndTick)
                    ReleaseOrdinaryGuard(ref m);
                // ExitTick equals this tick only when PreserveRetreatExits set or confirmed the
                // exit in this call. A combat move within about 20 degrees of the exit (dot 15/16)
                // keeps it; any other move clears it.
                if (m.ExitDirection != Vec2.Zero && m.ExitTick == world.Tick)
                {
                    // A combat move that still follows the exit keeps it.
                    if (_decisions[_commands[i].PlayerId].Intent == BotIntent.Combat
                        && _commands[i].Move.LengthSquared > (SimScalar)0
                        && Vec2.Dot(_commands[i].Move.Normalized(), m.ExitDirection.Normalized())
                           >= (SimScalar)15 / (SimScalar)16)
                        continue;
                    m.ExitDirection = Vec2.Zero;
                }
            }
        return _commands;
    }

    private void RepairStoppedApproach(SimWorld world)
    {
        // When the repair check fails, every slot's stopped-approach count and snapshot is reset,
        // so confirmation starts again from scratch.
        if (TryRepairStoppedApproach(world)) return;
        for (int i = 0; i < _movement.Length; i++)
        {
            _movement[i].StoppedApproachTicks = 0;
            _movement[i].StoppedApproachTick = 0;
            _movement[i].StoppedApproachTarget = 0;
            _movement[i].StoppedApproachMembers = 0;
            _movement[i].StoppedApproachPosition = Vec2.Zero;
        }
    }

    /// Advances the stopped-approach confirmation once for the committed
    /// party tick. A moving party must already be confirmed; a stopped party
    /// counts up while membership, targets and positions stay unchanged.
    private bool ConfirmStoppedApproach(SimWorld world, bool moving, out bool confirmed)
    {
        // Membership mask: bit id for every commanded player, plus bit id + 4 for bots. For
        // example, human 1 and bot 2 give 2 + 4 + 64 = 70.
        int membership = 0;
        foreach (PlayerCommand decision in _commands)
        {
            membership |= 1 << decision.PlayerId;
            if (Contains(decision.PlayerId))
                membership |= 1 << (decision.PlayerId + 4);
        }
        int ticks = StoppedApproachConfirmTicks;
        bool preserved = true;
        bool positionsPreserved = true;
        bool postSnapshot = true;
        foreach (PlayerCommand decision in _commands)
        {
            PlayerState player = world.FindPlayer(decision.PlayerId);
            BotMovementState state = _movement[player.Id];
            // Each player's stamp is the combat target id for a candidate, 0 for any other bot and
            // -1 for a human.
            int member = StoppedApproachCandidate(world, player)
                ? _combatTargets[player.Id]
                : (Contains(player.Id) ? 0 : -1);
            // preserved fails on any change of stamp or membership, or when the last stamp is
            // neither this tick nor the previous one.
            if (state.StoppedApproachTicks == 0 || state.StoppedApproachTarget != member
                || state.StoppedApproachMembers != membership
                || (state.StoppedApproachTick != world.Tick - 1 && state.StoppedApproachTick != world.Tick))
                preserved = false;
            if (state.StoppedApproachTicks < StoppedApproachConfirmTicks) positionsPreserved = false;
            // postSnapshot is true only if every player was already stamped this tick, which marks
            // a repeat call that must not count again.
            if (state.StoppedApproachTick != world.Tick) postSnapshot = false;
            ticks = SimMath.Min(ticks, state.StoppedApproachTicks);
        }
        // Until every count has reached the threshold, all players must stand exactly where they
        // were stamped. Once confirmed, only non-candidates must stay put, so a restored candidate
        // may keep walking.
        foreach (PlayerCommand decision in _commands)
            if (!positionsPreserved || !StoppedApproachCandidate(world, world.FindPlayer(decision.PlayerId)))
                if (_movement[decision.PlayerId].StoppedApproachPosition
                    != world.FindPlayer(decision.PlayerId).Position)
                    preserved = false;
        confirmed = false;
        // A moving party cannot start a count. It needs an intact, confirmed record; otherwise the
        // call fails and the caller resets.
        if (moving) { if (!preserved || !positionsPreserved) return false; }
        // The count advances by one per new tick up to the threshold, or restarts at 1. For
        // example, a count of 14 on the previous tick becomes 15 and confirms.
        ticks = preserved
            ? SimMath.Min(StoppedApproachConfirmTicks, ticks + (postSnapshot ? 0 : 1))
            : 1;
        // Every player is restamped, humans included, and their ids index the same movement array.
        foreach (PlayerCommand decision in _commands)
        {
            PlayerState player = world.FindPlayer(decision.PlayerId);
            _movement[player.Id].StoppedApproachMembers = membership;
            _movement[player.Id].StoppedApproachTick = world.Tick;
            _movement[player.Id].StoppedApproachTicks = ticks;
            _movement[player.Id].StoppedApproachTarget = StoppedApproachCandidate(world, player)
                ? _combatTargets[player.Id]
                : (Contains(player.Id) ? 0 : -1);
            _movement[player.Id].StoppedApproachPosition = player.Position;
        }
        confirmed = ticks >= StoppedApproachConfirmTicks;
        return true;
    }

    private bool TryRepairStoppedApproach(SimWorld world)
    {
        // The repair applies only to plain fights: a live run in the fighting phase with no boss,
        // no warden and no perceived threat.
        if (world.Run == null || world.Run.Over || world.Run.Practice != null ||
            world.Run.Phase != RoomPhase.Fighting || world.Boss != null || world.Warden != null ||
            _perception.Threats.Count != 0)
            return false;
        int candidates = 0;
        bool moving = false;
        foreach (PlayerCommand committed in _commands)
        {
            PlayerCommand decision = committed;
            PlayerState player = world.FindPlayer(decision.PlayerId);
            if (player == null) continue;
            // Any dead player cancels the repair. So does a pending action, a held button other
            // than Primary, a recast, a channel, a push, a dash lasting into the next tick, or a
            // revive rising on the next tick.
            if (!player.Alive) return false;
            if (PlayerAction.AnyChoice(decision.Actions) || (decision.Held & ~Buttons.Primary) != 0 ||
                decision.Recasts.Primary != 0 || decision.Recasts.Secondary != 0 ||
                decision.Recasts.SlotQ != 0 || decision.Recasts.SlotE != 0 ||
                player.ChannelEffectId != 0 || player.PushVelocity != Vec2.Zero ||
                player.DashEndTick >= world.Tick + 1 || ReviveRules.RisingAt(world, player.Id, world.Tick + 1))
                return false;
            // Only candidates may have a nonzero move; any other moving player fails the check.
            bool candidate = StoppedApproachCandidate(world, player);
            if (decision.Move != Vec2.Zero)
            {
                if (!candidate) return false;
                moving = true;
            }
            if (candidate) candidates++;
        }
        // A stalled approach needs at least two candidates.
        if (candidates < 2) return false;

        // Players overlapping each other (closer than two radii) fail the check.
        foreach (PlayerState player in world.Players)
            foreach (PlayerState other in world.Players)
                if (other.Id < player.Id && Vec2.Distance(player.Position, other.Position)
                    < Tuning.PlayerRadius * (SimScalar)2)
                    return false;
        // Confirmation both advances the count and reports whether it has reached the threshold.
        // Until then, or while a candidate is already moving, the record is kept and no move is
        // changed.
        if (!ConfirmStoppedApproach(world, moving, out bool postCommit)) return false;
        if (!postCommit || moving) return true;
        if (_stoppedBodies.Length < world.Enemies.Count)
            _stoppedBodies = new Collision.Body[world.Enemies.Count];
        int bodyCount = PlayerSystem.FillEnemyBodies(world, _stoppedBodies, false);
        IReadOnlyList<Obb> roomSolids = RoomSolids.Live(world);
        // Every living body must already stand clear before anyone is moved.
        foreach (PlayerState player in world.Players)
            if (player.Alive && (Collision.Overlaps(player.Position, Tuning.PlayerRadius,
                    _stoppedBodies, bodyCount)
                || Collision.MoveCircleAmong(world.Room, player.Position, Vec2.Zero,
                    Tuning.PlayerRadius, _stoppedBodies, bodyCount, roomSolids) != player.Position))
                return false;

        // The first candidate whose requested step is clear of walls, bodies
        // and allies gets its approach back.
        for (int i = 0; i < _commands.Count; ++i)
        {
            PlayerCommand decision = _commands[i];
            PlayerState player = world.FindPlayer(decision.PlayerId);
            if (!StoppedApproachCandidate(world, player)) continue;
            Vec2 requested = _stoppedApproachRequest[player.Id];
            if (requested == Vec2.Zero) continue;
            // The step uses walk speed at the next tick, the tick on which the restored move will
            // be applied.
            SimScalar speed = PlayerSystem.WalkSpeedAt(world, player,
                Builds.SheetFor(world, player.Id), MomentumRules.SpeedFactorAt(world, world.Tick + 1),
                world.Tick + 1);
            Vec2 step = requested.ClampLength(SimScalar.One) * speed * Tuning.TickSeconds;
            if (step == Vec2.Zero) continue;
            Vec2 end = player.Position + step;
            // Collision must leave the full step untouched; any shortening skips this candidate.
            if (Collision.MoveCircleAmong(world.Room, player.Position, step, Tuning.PlayerRadius,
                    _stoppedBodies, bodyCount, roomSolids) != end)
                continue;
            bool clear = true;
            foreach (PlayerState other in world.Players)
            {
                if (!other.Alive || other.Id == player.Id) continue;
                Vec2 relative = player.Position - other.Position;
                Vec2 projected = end - other.Position;
                // Seen from the other player as origin, the walk segment must not come closer to
                // it than it already is, nor closer than 1.1 units (squared 121/100), with a 0.001
                // tolerance.
                if (Geometry.ClosestPointOnSegment(relative, projected, Vec2.Zero).LengthSquared
                    + (SimScalar)1 / (SimScalar)1000
                    < SimMath.Min(relative.LengthSquared, (SimScalar)121 / (SimScalar)100))
                {
                    clear = false;
                    break;
                }
            }
            if (!clear) continue;
            _commands[i] = new PlayerCommand(player.Id, requested, decision.AimPoint, decision.Held,
                                             decision.Actions, decision.Recasts);
            StoppedApproachActor = player.Id;
            return true;
        }
        // Returning true even when nobody qualified keeps the count, so a later tick may still
        // restore someone.
        return true;
    }

    /// <summary>
    /// Hysteresis: beyond ApproachStart the bot is always closing; between ApproachStop and
    /// ApproachStart it is closing only while ApproachTarget already names this target. For
    /// example, with start 8 and stop 6, a bot at distance 7 closes only if it was already
    /// approaching.
    /// </summary>
    private bool Closing(int id, EnemyState target, SimScalar distance) =>
        distance > _approachStarts[id] || _movement[id].ApproachTarget == target.Id &&
        distance > _approachStops[id];

    /// <summary>
    /// A candidate must be eligible and fighting, hold no maneuver or positioning goal, be unrooted
    /// by the next tick, have a recorded request, not be held by the governor, and still be closing
    /// on a targetable combat target.
    /// </summary>
    private bool StoppedApproachCandidate(SimWorld world, PlayerState p)
        => p != null && p.Alive && Contains(p.Id)
        && _approachEligible[p.Id] && _decisions[p.Id].Intent == BotIntent.Combat
        && _movement[p.Id].GoalTarget == 0 && _movement[p.Id].PositioningTarget == 0
        && world.Tick + 1 >= p.RootedUntilTick && _stoppedApproachRequest[p.Id] != Vec2.Zero
        && !_governorHeld[p.Id]
        && world.FindEnemy(_combatTargets[p.Id]) is { } stopTarget && stopTarget.Targetable
        && Closing(p.Id, stopTarget, Vec2.Distance(p.Position, stopTarget.Position));

    /// <summary>
    /// Shortens the lookahead to the distance left to a held lane point or maneuver goal, minus
    /// half a unit, but never below 4/30 of the original. For example, distance 1.5 with the lane
    /// point 0.8 away gives max(0.2, 0.3) = 0.3.
    /// </summary>
    private SimScalar SocialLookahead(SimWorld world, PlayerState player, SimScalar distance)
    {
        if (Contains(player.Id) && _approachTargets[player.Id] != 0)
        {
            foreach (EnemyState target in world.Enemies)
                if (target.Id == _approachTargets[player.Id])
                {
                    Vec2 destination = target.Position + _approachDirections[player.Id]
                        * _approachStops[player.Id];
                    distance = SimMath.Min(distance, SimMath.Max(distance
                        * (SimScalar)4 / (SimScalar)30,
                        Vec2.Distance(player.Position, destination) - SimScalar.One / (SimScalar)2));
                    break;
                }
        }
        if (Contains(player.Id) && _movement[player.Id].GoalTarget != 0)
            distance = SimMath.Min(distance, SimMath.Max(
                distance * (SimScalar)4 / (SimScalar)30,
                Vec2.Distance(player.Position, _movement[player.Id].Goal) - SimScalar.One / (SimScalar)2));
        return distance;
    }

    private Vec2 SpaceFromAllies(SimWorld world, PlayerState player, Vec2 requested,
                                 IReadOnlyList<PlayerCommand> humans, bool completingDash = false)
    {
        // Reset so that only a leg continued or started by this call keeps SpaceLegTick.
        _spaceLegHeld = false;
        Vec2 chosen = SpaceFromAlliesCore(world, player, requested, humans, completingDash);
        // A dash completion is travel, not a choice point: it never enters
        // the record.
        if (!completingDash)
        {
            ref BotMovementState m = ref _movement[player.Id];
            if (!_spaceLegHeld) m.SpaceLegTick = 0;
            // The first call in a tick shifts the previous tick's choice into SpacePrev, so a
            // repeat call in the same tick still sees what was chosen a tick earlier.
            if (m.SpaceChoiceTick != world.Tick)
            {
                m.SpacePrevChoice = m.SpaceChoice;
                m.SpacePrevTick = m.SpaceChoiceTick;
            }
            m.SpaceChoice = chosen;
            m.SpaceChoiceTick = world.Tick;
        }
        return chosen;
    }

    private Vec2 SpaceFromAlliesCore(SimWorld world, PlayerState player, Vec2 requested,
                                 IReadOnlyList<PlayerCommand> humans, bool completingDash = false,
                                 bool finishingLeg = false)
    {
        // A body that cannot steer keeps its request, except on the final dash tick when
        // completing a dash.
        if (world.Tick < player.RootedUntilTick
            || (world.Tick <= player.DashEndTick && !completingDash)
            || player.PushVelocity.LengthSquared > SimScalar.Zero ||
            player.ChannelEffectId != 0) return requested;
        // The claim is the social lookahead. With no claim there is nothing to space, and the step
        // is reported safe.
        SimScalar claim = _socialDistances[player.Id];
        _spacingSafe[player.Id] = true;
        if (claim <= SimScalar.Zero) return requested;
        SimScalar personal = CarefulFor(world, player.Id) ? PersonalSpace + SimScalar.One : PersonalSpace;

        // Step aside from a human walking straight at this bot.
        bool yielding = false;
        if (humans != null)
            for (int i = 0; i < humans.Count; i++)
            {
                PlayerState other = world.FindPlayer(humans[i].PlayerId);
                if (other == null || !other.Alive || Contains(other.Id)) continue;
                PlayerCommand otherDecision = humans[i];
                Vec2 otherMove = otherDecision.Move.Normalized();
                if (otherMove.LengthSquared == SimScalar.Zero) continue;
                Vec2 fromMover = player.Position - other.Position;
                SimScalar along = Vec2.Dot(fromMover, otherMove);
                Vec2 across = fromMover - otherMove * along;
                // Only a human within seven units ahead along its heading and within 1.5 units of
                // its line (squared 9/4) counts as walking at the bot.
                if (along <= SimScalar.Zero || along > (SimScalar)7
                    || across.LengthSquared > (SimScalar)9 / (SimScalar)4) continue;
                // The sidestep is perpendicular to the human's heading and mirrored for even ids.
                // The bot takes whichever side has a clear personal-space step, or else walks
                // ahead along the human's heading.
                Vec2 side = new(-otherMove.Y, otherMove.X);
                if ((player.Id & 1) == 0) side = -side;
                if (_navigation.ClearStep(player.Position, side * personal, Tuning.PlayerRadius))
                    requested = side;
                else if (_navigation.ClearStep(player.Position, -side * personal, Tuning.PlayerRadius))
                    requested = -side;
                else requested = otherMove;
                yielding = true;
                break;
            }
        _yielded[player.Id] = yielding;

        // Repositioning means a waiting bot in a fight while the director's wave is negative.
        bool repositioning = world.Run.Phase == RoomPhase.Fighting &&
            _decisions[player.Id].Intent == BotIntent.Wait &&
            world.Director != null && world.Director.Wave < 0;
        // A bot with no request that is repositioning or has a maneuver deadline stays still,
        // unless another player stands within touching reach: two radii plus 0.1, or the revive
        // pickup reach plus a radius around a downed player.
        bool contending = !yielding && requested.LengthSquared == SimScalar.Zero &&
            (repositioning || _decisions[player.Id].Intent == BotIntent.Combat &&
             _movement[player.Id].DeadlineTick != 0);
        if (contending)
        {
            foreach (PlayerState other in world.Players)
            {
                if (other.Id == player.Id) continue;
                SimScalar blocker = other.Alive ? Tuning.PlayerRadius * (SimScalar)2 + SimScalar.One / (SimScalar)LegLongTicks
                    : Tuning.RevivePickupRadius + Tuning.PlayerRadius;
                Vec2 apart = player.Position - other.Position;
                if (apart.LengthSquared < blocker * blocker) { contending = false; break; }
            }
            if (contending) return requested;
        }
        // The active modes each pursue a goal: standing (a maneuver goal is held), queueing
        // (repositioning with a request) and orderSpacing (rallied but outside the order edge).
        bool standing = !yielding && _decisions[player.Id].Intent == BotIntent.Combat &&
            _movement[player.Id].GoalTarget != 0;
        bool queueing = !yielding && repositioning && requested.LengthSquared > SimScalar.Zero;
        bool orderSpacing =
            !yielding && Rallied(world, player.Id) && OrderAnchor(world, player.Id, out Vec2 orderAnchor,
                                                         out SimScalar orderEdge)
            && Vec2.Distance(player.Position, orderAnchor) > orderEdge;
        bool active = standing || queueing || orderSpacing;

        // An active request whose full claim is clear is kept unchanged.
        if (active && _navigation.ClearStep(player.Position, requested * claim, Tuning.PlayerRadius)
            && ClaimClear(player.Position + requested * claim))
            return requested;

        // legTarget is the goal the active mode heads for. progressGoal is the larger squared
        // distance to it, measured from here or after one walk step along the request. A candidate
        // whose one-step endpoint ends farther than that is rejected.
        Vec2 legTarget = queueing ? _decisions[player.Id].Goal
            : standing ? _movement[player.Id].Goal
            : orderSpacing ? _orders.Current.Spot : Vec2.Zero;
        SimScalar progressGoal = SimScalar.Zero;
        SimScalar progressStep = SimScalar.Zero;
        if (active)
        {
            Vec2 now = legTarget - player.Position;
            Vec2 stepAway = legTarget - player.Position - requested * _walkSteps[player.Id];
            progressGoal = SimMath.Max(now.LengthSquared, stepAway.LengthSquared);
            progressStep = _walkSteps[player.Id] / claim;
        }
        // A sidestepping bot only needs the first 4/30 of human travel to be clear at one walk
        // step.
        SimScalar nextTick = (SimScalar)4 / (SimScalar)30;
        if (yielding && _navigation.ClearStep(player.Position, requested * claim, Tuning.PlayerRadius)
            && ClaimClear(player.Position + requested * _walkSteps[player.Id], nextTick))
            return requested;
        // _spacingSafe also requires the request to be clear at one walk step whenever that step
        // is longer than the claim.
        SimScalar cost = ClaimCost(player.Position + requested * claim);
        bool requestedClear = ClaimClear(player.Position + requested * claim);
        _spacingSafe[player.Id] = requestedClear
            && ClaimClear(player.Position + requested * SimMath.Max(claim, _walkSteps[player.Id]));
        // Zero cost and a clear claim leave nothing to space.
        if (cost == SimScalar.Zero && requestedClear) return requested;
        Vec2 best = requestedClear ? requested : Vec2.Zero;
        ref BotMovementState previous = ref _movement[player.Id];
        // record means a choice exists from the previous tick, or the wrapper stored one this tick
        // after a previous-tick choice (not when finishing a governor leg). lastChoice is that
        // previous-tick choice.
        bool record = previous.SpaceChoiceTick == world.Tick - 1 ||
                      (!finishingLeg && previous.SpaceChoiceTick == world.Tick &&
                       previous.SpacePrevTick == world.Tick - 1);
        Vec2 lastChoice = !record ? Vec2.Zero
            : previous.SpaceChoiceTick == world.Tick - 1 ? previous.SpaceChoice : previous.SpacePrevChoice;
        // Keeping the previous heading is cheaper than a fresh turn.
        if (record && lastChoice.LengthSquared > SimScalar.Zero && requested.LengthSquared > SimScalar.Zero
            && Vec2.Dot(lastChoice.Normalized(), requested.Normalized()) > (SimScalar)98 / (SimScalar)100
            && requestedClear)
            cost -= SimScalar.One / (SimScalar)LegLongTicks;
        // A blocked request is priced as standing still plus 0.1, so a candidate must beat staying
        // put by that margin.
        if (!requestedClear) cost = ClaimCost(player.Position) + SimScalar.One / (SimScalar)LegLongTicks;
        // Candidate pace is half for a standing bot, otherwise the request's length, or full pace
        // when there is no request.
        SimScalar pace = standing ? StrafePace
            : requested.LengthSquared > SimScalar.Zero ? requested.Length : SimScalar.One;
        SimScalar slowPace = pace * StrafePace;
        // Candidates are index -1 for stopping, then eight directions at pace and eight at half of
        // it, starting from the id-based offset. Directions against the request are skipped unless
        // the bot is yielding.
        for (int i = -1; i < SpacingDirections.Length * 2; ++i)
        {
            Vec2 direction = i < 0 ? Vec2.Zero
                : SpacingDirections[(i + player.Id * 2) % SpacingDirections.Length]
                  * (i < SpacingDirections.Length ? pace : slowPace);
            if (!yielding && requested.LengthSquared > SimScalar.Zero
                && Vec2.Dot(direction, requested) < SimScalar.Zero) continue;
            Vec2 step = player.Position + direction * claim;
            if (active && (player.Position + (step - player.Position) * progressStep - legTarget).LengthSquared
                > progressGoal + SimScalar.One / (SimScalar)1000) continue;
            // The cost adds a turning penalty of (1 - dot) / 10 and subtracts 0.1 for repeating
            // last tick's choice. A candidate must undercut the best by 0.01 and have both a clear
            // step and a clear claim.
            SimScalar stepCost = ClaimCost(step)
                + (SimScalar.One - Vec2.Dot(direction, requested)) / (SimScalar)LegLongTicks;
            if (record && direction.LengthSquared > SimScalar.Zero && lastChoice == direction)
                stepCost -= SimScalar.One / (SimScalar)LegLongTicks;
            if (stepCost + SimScalar.One / (SimScalar)100 >= cost
                || !_navigation.ClearStep(player.Position, direction * claim, Tuning.PlayerRadius)) continue;
            if (ClaimClear(step)) { cost = stepCost; best = direction; }
        }

        // A standing combat bot may commit to a short spacing leg that stays
        // inside its firing band.
        EnemyState spaceTarget = world.FindEnemy(_combatTargets[player.Id]);
        // Space legs apply only to a standing combat bot with no request that is not closing, not
        // positioning and under no order anchor.
        if (!completingDash && !finishingLeg && !yielding && !active
            && requested.LengthSquared == SimScalar.Zero
            && _decisions[player.Id].Intent == BotIntent.Combat && spaceTarget != null
            && !Closing(player.Id, spaceTarget, Vec2.Distance(player.Position, spaceTarget.Position))
            && _movement[player.Id].PositioningTarget == 0
            && !OrderAnchor(world, player.Id, out _, out _))
        {
            SimScalar relieved = personal + SpaceLegPad;
            SimScalar targetDistance = Vec2.Distance(player.Position, spaceTarget.Position);
            // The band limits never exclude the current spot: the far limit is at least the
            // current distance, and the near limit at most it.
            SimScalar farLimit = SimMath.Max(targetDistance,
                _farRanges[player.Id] + SimScalar.One / (SimScalar)2);
            SimScalar nearLimit = SimMath.Min(targetDistance,
                _approachRanges[player.Id] - SimScalar.One / (SimScalar)2);

            // A leg point is in band when it lies within the far limit and the straight walk to it
            // never passes closer to the target than the near limit.
            bool InBand(Vec2 point) =>
                Vec2.Distance(point, spaceTarget.Position) <= farLimit
                && Vec2.Distance(Geometry.ClosestPointOnSegment(player.Position, point, spaceTarget.Position),
                                 spaceTarget.Position) >= nearLimit;

            SimScalar standingSpaceNow = SpaceDeficit(player.Position, relieved);
            ref BotMovementState live = ref _movement[player.Id];
            // A leg continues when it was marked for this tick or the next, names the same target
            // and is younger than 60 ticks. It must still relieve crowding, not have arrived, stay
            // in band, and have a clear path, clear claims, clear bodies and a less crowded goal.
            if (live.SpaceLegTick != 0 && (live.SpaceLegTick == world.Tick
                                           || live.SpaceLegTick == world.Tick + 1)
                && live.SpaceLegTarget == _combatTargets[player.Id]
                && world.Tick < live.SpaceLegStart + SpaceLegMaxTicks)
            {
                Vec2 remaining = live.SpaceLegGoal - player.Position;
                SimScalar remainingLength = remaining.Length;
                if (standingSpaceNow > SimScalar.Zero && remainingLength > SpaceLegArrive
                    && InBand(live.SpaceLegGoal))
                {
                    Vec2 direction = remaining / remainingLength;
                    // Speed is capped at what reaches the goal in one walk step. For example, 0.2
                    // left with a 0.25 step gives 0.8.
                    SimScalar speed = SimMath.Min(live.SpaceLegPace,
                        remainingLength / SimMath.Max(_walkSteps[player.Id], SimScalar.One / (SimScalar)1000));
                    Vec2 claimEnd = player.Position + direction * SimMath.Max(claim, _walkSteps[player.Id]);
                    if (_navigation.ClearStep(player.Position, remaining, Tuning.PlayerRadius)
                        && ClaimClear(player.Position + direction * claim)
                        && ClaimClear(claimEnd)
                        && ClaimClear(live.SpaceLegGoal) && BodiesClear(world, player, live.SpaceLegGoal)
                        && SpaceDeficit(live.SpaceLegGoal, relieved) < standingSpaceNow)
                    {
                        live.SpaceLegTick = world.Tick + 1; // continues next tick
                        _spaceLegHeld = true;
                        return direction * speed;
                    }
                }
                // Any failed check ends the leg.
                live.SpaceLegTick = 0;
            }
            // A new leg starts only from a fresh choice when there was no previous-tick choice.
            if (best.LengthSquared > SimScalar.Zero && lastChoice.LengthSquared == SimScalar.Zero)
            {
                SimScalar crowding = SpaceDeficit(player.Position, personal);
                Vec2 heading = best.Normalized();
                Vec2 legGoal = player.Position;
                SimScalar social = SimScalar.Zero;
                // Scans points from half a unit to three units along the chosen heading in quarter
                // steps. It stops at the first point that is out of band, blocked or not clear,
                // keeps the point with the largest crowding improvement, and stops early once
                // relief is reached.
                if (crowding >= SpaceLegMaterial)
                    for (SimScalar length = SimScalar.One / (SimScalar)2; length <= SpaceLegReach;
                         length += SimScalar.One / (SimScalar)4)
                    {
                        Vec2 candidate = player.Position + heading * length;
                        if (!InBand(candidate)
                            || !_navigation.ClearStep(player.Position, candidate - player.Position,
                                Tuning.PlayerRadius)) break;
                        if (!ClaimClear(candidate) || !BodiesClear(world, player, candidate)) break;
                        SimScalar improvement = crowding - SpaceDeficit(candidate, personal);
                        if (improvement > social) { social = improvement; legGoal = candidate; }
                        if (SpaceDeficit(candidate, relieved) == SimScalar.Zero) break; // relief reached
                    }
                bool direct = social >= SpaceLegMaterial;
                // Mild crowding (below 0.4) drops the sidestep unless a nearby ally is moving.
                // Heavy crowding with enough improvement commits a leg at the candidate's pace,
                // capped at one. Heavy crowding without enough improvement keeps the sidestep.
                if (crowding < SpaceLegMaterial) { if (!AllyMovingNear()) best = Vec2.Zero; }
                else if (direct)
                {
                    live.SpaceLegGoal = legGoal;
                    live.SpaceLegPace = SimMath.Min(best.Length, SimScalar.One);
                    live.SpaceLegTarget = _combatTargets[player.Id];
                    live.SpaceLegStart = world.Tick;
                    live.SpaceLegTick = world.Tick + 1;
                    _spaceLegHeld = true;
                    return heading * live.SpaceLegPace;
                }
            }
        }
        // With nobody inside personal space, a detour must stay clear twice as far out.
        if (!yielding && !active && requested.LengthSquared > SimScalar.Zero
            && best.LengthSquared > SimScalar.Zero && best != requested
            && lastChoice.LengthSquared == SimScalar.Zero && Uncrowded())
        {
            // For example, with a claim of 1.2 the endpoint 2.4 units out must have zero cost and
            // a clear claim.
            Vec2 farEnd = player.Position + best * claim * (SimScalar)2;
            if (ClaimCost(farEnd) > SimScalar.Zero || !ClaimClear(farEnd)) best = Vec2.Zero;
        }
        return best;

        // Local check of a segment end against door zones and against the other players.
        bool ClaimClear(Vec2 end, SimScalar fraction = default)
        {
            // In a cleared room, a waiting bot may not cross any door zone other than the one it
            // stands in. A bot in no zone may cross none.
            if (world.Run.Phase == RoomPhase.Cleared && _decisions[player.Id].Intent == BotIntent.Wait)
            {
                int zone = StandVote.ZoneOf(player.Position, world.Run.DoorZones);
                for (int z = 0; z < world.Run.DoorZones.Count; z++)
                {
                    Box door = world.Run.DoorZones[z];
                    if (Geometry.SegmentIntersectsBox(player.Position, end, door) && zone != z)
                        return false;
                }
            }
            // A default fraction means full predicted travel.
            if (fraction == SimScalar.Zero) fraction = SimScalar.One;
            foreach (PlayerState ally in world.Players)
            {
                if (ally.Id == player.Id) continue;
                // Reach is two radii plus 0.1 for a living player, and revive pickup reach plus a
                // radius for a downed one.
                SimScalar reach = ally.Alive
                    ? Tuning.PlayerRadius * (SimScalar)2 + SimScalar.One / (SimScalar)LegLongTicks
                    : Tuning.RevivePickupRadius + Tuning.PlayerRadius;
                Vec2 start = player.Position - ally.Position;
                // Working relative to the other player, only human travel shifts the endpoint;
                // bots are treated as standing.
                Vec2 finish = end - ally.Position - (Contains(ally.Id) ? Vec2.Zero : Travel(ally) * fraction);
                // The check fails if the segment dips below both the current separation and the
                // reach, so a segment that starts inside reach may still move away.
                if (Geometry.ClosestPointOnSegment(start, finish, Vec2.Zero).LengthSquared
                    + SimScalar.One / (SimScalar)1000 < SimMath.Min(start.LengthSquared, reach * reach))
                    return false;
            }
            return true;
        }

        bool AllyMovingNear()
        {
            foreach (PlayerState ally in world.Players)
                if (ally.Id != player.Id && ally.Alive && Travel(ally).LengthSquared > SimScalar.Zero
                    && Vec2.Distance(player.Position, ally.Position) < personal + (SimScalar)2)
                    return true;
            return false;
        }

        bool Uncrowded()
        {
            foreach (PlayerState ally in world.Players)
                if (ally.Id != player.Id && ally.Alive
                    && (player.Position - ally.Position).LengthSquared < personal * personal)
                    return false;
            return true;
        }

        // Predicted displacement of another player: the bot travel table (zero while yielding),
        // the human travel table, or else the human's command scaled to a quarter of walk speed.
        Vec2 Travel(PlayerState ally)
        {
            if (!ally.Alive) return Vec2.Zero;
            if (Contains(ally.Id)) return yielding ? Vec2.Zero : _botTravel[ally.Id];
            if (humans == null) return Vec2.Zero;
            if (ally.Id >= 1 && ally.Id < _humanTravel.Length) return _humanTravel[ally.Id];
            for (int h = 0; h < humans.Count; h++)
                if (humans[h].PlayerId == ally.Id)
                    return humans[h].Move.ClampLength(SimScalar.One)
                        * PlayerSystem.WalkSpeed(world, ally, Builds.SheetFor(world, ally.Id),
                                                 MomentumRules.SpeedFactor(world))
                        / (SimScalar)4;
            return Vec2.Zero;
        }

        // Sum over living others of how far each predicted position intrudes into the given
        // radius. For example, radius 3 with allies at 1 and 2.5 gives 2 + 0.5 = 2.5.
        SimScalar SpaceDeficit(Vec2 at, SimScalar space)
        {
            SimScalar total = SimScalar.Zero;
            foreach (PlayerState ally in world.Players)
                if (ally.Id != player.Id && ally.Alive)
                    total += SimMath.Max(SimScalar.Zero,
                        space - Vec2.Distance(at, ally.Position + Travel(ally)));
            return total;
        }

        // Sum over other players of r² minus the squared distance, when positive. Living players
        // use the personal radius and downed players the revive reach, and ally drift applies only
        // when the bot requested a move. For example, an ally 2 units away inside radius 3 adds 9
        // - 4 = 5.
        SimScalar ClaimCost(Vec2 at)
        {
            SimScalar total = SimScalar.Zero;
            foreach (PlayerState ally in world.Players)
            {
                if (ally.Id == player.Id) continue;
                SimScalar radius = ally.Alive ? personal : Tuning.RevivePickupRadius + Tuning.PlayerRadius;
                Vec2 drift = requested.LengthSquared == SimScalar.Zero ? Vec2.Zero : Travel(ally);
                total += SimMath.Max(SimScalar.Zero, radius * radius - (at - ally.Position - drift).LengthSquared);
            }
            return total;
        }
    }

    private PlayerCommand Decide(SimWorld world, PlayerState player, BotLoadout loadout, int autonomousDoor)
    {
        Decisions++;
        RunState run = world.Run;
        RunPlayer record = run?.For(player.Id);
        PlayerCommand command = new(player.Id, Vec2.Zero, player.AimPoint, Buttons.None, null, new RecastIntents());
        // Idle is recorded first, so every early return leaves an Idle decision at the bot's
        // position.
        _decisions[player.Id] = new(player.Id, world.Tick, BotIntent.Idle, player.Position);
        // A dead bot, a missing run record, an ended run or practice gets an idle command.
        if (!player.Alive || record == null || run.Over || run.Practice != null) return command;
        if (record.Class != loadout.Class) throw new InvalidOperationException("Bot class no longer matches its fixed loadout.");

        // rank counts bots with lower ids and orders the spread, door and ready slots; for
        // example, bots 2 and 4 get ranks 0 and 1.
        int rank = 0;
        foreach (var item in world.Players) if (Contains(item.Id) && item.Id < player.Id) rank++;
        Vec2 goal = player.Position, aim = player.AimPoint, stickGoal = Vec2.Zero;
        Buttons held = Buttons.None;
        RecastIntents recasts = new();
        BotIntent intent = BotIntent.Wait;
        bool barrelAttack = false;
        EnemyState target = null;
        BotTheme theme = ThemeOf(world, player.Id);
        // A build action may be learned in any phase. In cleared rooms a draft pick takes
        // precedence over it, and equipment is the last fallback.
        PlayerAction? action = BotBuildPolicy.Learn(run, record, theme);
        if (run.Phase == RoomPhase.Cleared)
        {
            PickKind pick = Kits.NextPick(record, run.Tree);
            // Either an ultimate facet pick or a card pick; the card pick is told whether health
            // is below half.
            var refresh = pick == PickKind.UltimateFacet ? new PlayerAction?(PlayerAction.ChooseUltimateFacet(BotDraftPolicy.PickUltimateFacet(record, theme))) :
                          pick == PickKind.Card && record.HandLevel != 0 ? new PlayerAction?(PlayerAction.PickCard(record.HandLevel, BotDraftPolicy.PickCard(record, theme, player.Health * (SimScalar)2 < player.MaxHealth), record.HandRerolled)) : null;
            PlayerAction? chosen = refresh ?? action;
            action = chosen ?? BotBuildPolicy.Equip(world, player, record);
            // Service equipment is a rest heal in an unrested rest room or a shop action in a shop
            // room.
            var equipment = run.Type == RoomType.Rest && !record.Rested ? new PlayerAction?(PlayerAction.Rest(RestChoice.Heal)) : run.Type == RoomType.Shop ? BotBuildPolicy.Shop(record, theme) : null;
            BotOrder order = _orders.Current;
            // Retreat still gathers the party on its caller between fights.
            PlayerState ordered = order.Callout == Callout.Retreat 
                && order.AppliesTo(player.Id, world.Tick)
                ? world.FindPlayer(order.Caller) : null;
            // A retreat order spreads the bots around the caller by rank and bot count.
            if (ordered != null) goal = PlayerSystem.SpreadAround(ordered.Position, rank, Count);
            else if (equipment != null)
            {
                intent = BotIntent.Service;
                Vec2 servicePoint = ServiceGoal(world, player, run.ServicePoint);
                goal = servicePoint;
                if (run.InServiceReach(player.Position))
                {
                    // Within reach the bot stops and uses the service this tick.
                    goal = player.Position;
                    // Equipment is used only when no pick or learned action is pending.
                    if (chosen == null) action = equipment;
                }
            }
            else
            {
                // The door goal is used only when doors are unlocked and an autonomous door index
                // was given.
                int door = autonomousDoor;
                if (!run.DoorsLocked && door != -1)
                {
                    intent = BotIntent.Door;
                    goal = DoorSlot(run.DoorZones[door], rank, Count);
                }
                else
                {
                    // Waiting bots step out of door zones so they do not cast votes.
                    goal = WaitingGoal(world, player.Position);
                    BotOrder waitingOrder = _orders.Current;
                    if (waitingOrder.Callout == Callout.Rally && waitingOrder.AppliesTo(player.Id, world.Tick))
                        goal = PlayerSystem.SpreadAround(waitingOrder.Spot, rank, Count);
                    // A Careful order pushes the waiting goal out of its zone.
                    if (CarefulFor(world, player.Id)) goal = OutsideCareful(goal);
                }
            }
        }
        else
        {
            BotOrder order = _orders.Current;
            // An attack order on a barrel sends the bot to shoot that barrel.
            barrelAttack = order.Callout == Callout.Attack && order.Target < 0 && order.AppliesTo(player.Id, world.Tick) && !Cautious(player, ref _movement[player.Id])
                                && Demolition.TryGetTarget(world, order.Target, out _);
            target = barrelAttack ? null : Target(world, player);
            if (barrelAttack)
            {
                aim = order.Spot;
                intent = BotIntent.Combat;
                // The barrel heading doubles as the stick goal, so the move follows it directly
                // rather than pathing.
                Vec2 barrelHeading = BarrelHeading(world, player, order, out bool canShoot);
                stickGoal = barrelHeading;
                goal = player.Position + barrelHeading;
                if (canShoot) held = Buttons.Primary;
            }
            else if (target != null)
            {
                aim = target.Position; intent = BotIntent.Combat;
                // The band from combat policy is stored per bot for the approach, retreat and
                // spacing passes that run after every bot has decided.
                BotCombatPolicy.EngagementBand band = BotCombatPolicy.Band(
                    world, player, FiringDistanceCap);
                SimScalar range = band.Near;
                _combatTargets[player.Id] = target.Id;
                _approachRanges[player.Id] = range;
                _approachStops[player.Id] = band.ApproachStop;
                _approachStarts[player.Id] = band.ApproachStart;
                _farRanges[player.Id] = band.Far;
                SimScalar targetDistance = Vec2.Distance(player.Position, target.Position);
                ref BotMovementState tracked = ref _movement[player.Id];
                // Retreat hysteresis: retreat starts below near - 0.5 and ends at near - 0.02 or
                // on a change of target. For example, a near range of 6 starts retreat under 5.5
                // and ends it at 5.98.
                if (tracked.RetreatTarget != target.Id
                    || targetDistance >= range - SimScalar.One / (SimScalar)50)
                    tracked.RetreatTarget = 0;
                if (targetDistance < range - SimScalar.One / (SimScalar)2)
                    tracked.RetreatTarget = target.Id;
                bool retreating = tracked.RetreatTarget == target.Id;
                // Inside the approach start the lane is dropped, unless the bot is still
                // approaching this target beyond the stop distance.
                if (targetDistance <= band.ApproachStart)
                {
                    if (tracked.ApproachTarget != target.Id || !(targetDistance > band.ApproachStop))
                        _approachTargets[player.Id] = 0;
                }
                // The bot positions itself half a unit inside its near range.
                SimScalar standDistance = range - SimScalar.One / (SimScalar)2;
                // Only a bot free to move may hold position; channeling is allowed when the
                // RunningCurrent rule is present.
                bool rootOk = world.Tick >= player.RootedUntilTick && world.Tick > player.DashEndTick
                    && player.PushVelocity.LengthSquared == SimScalar.Zero
                    && (player.ChannelEffectId == 0
                        || Builds.SheetFor(world, player.Id).Has(RuleId.RunningCurrent));
                // The hold survives only for the same target and stand distance while the bot is
                // not retreating.
                if (!rootOk || retreating || tracked.PositioningTarget != target.Id
                    || tracked.PositioningDistance != standDistance)
                    tracked.PositioningTarget = 0;
                bool openingBand = false;
                Vec2 heading;
                // While holding, the bot repositions to the stand distance. A zero heading ends
                // the hold, and beyond the approach start the bot then walks straight toward the
                // target instead.
                bool standing = tracked.PositioningTarget == target.Id;
                if (standing)
                {
                    heading = _navigation.Reposition(player.Position, target.Position,
                        Tuning.PlayerRadius, standDistance);
                    if (heading.LengthSquared == SimScalar.Zero)
                    {
                        tracked.PositioningTarget = 0; // held
                        if (targetDistance > band.ApproachStart)
                            heading = _navigation.Toward(player.Position, target.Position, Tuning.PlayerRadius,
                                false);
                    }
                }
                else
                {
                    // When not holding, the bot walks toward the target while the approach band is
                    // open; otherwise it repositions to the near range when retreating, or to the
                    // stand distance.
                    openingBand = ApproachBand(ref tracked, target.Id, targetDistance,
                        band);
                    heading = openingBand
                        ? _navigation.Toward(player.Position, target.Position, Tuning.PlayerRadius, false)
                        : _navigation.Reposition(player.Position, target.Position,
                            Tuning.PlayerRadius,
                            retreating ? range : standDistance);
                }
                // A shield that matches the primary makes the bot drop its lane, combat target and
                // hold and walk to a flank point instead.
                if (Sight(world, player.Position, target.Position)
                    && BotCombatPolicy.MatchingShieldBlocksPrimary(world, player, target))
                {
                    _approachTargets[player.Id] = 0; _combatTargets[player.Id] = 0;
                    tracked.PositioningTarget = 0;
                    Vec2 radial = (player.Position - target.Position).Normalized();
                    if (radial.LengthSquared == SimScalar.Zero) radial = new(SimScalar.One, SimScalar.Zero);
                    if (_flankTargets[player.Id] != target.Id)
                    {
                        // Party identity gives blocked members deterministic separate lanes.
                        _flankTargets[player.Id] = target.Id;
                        // Even ids take side +1 and odd ids side -1.
                        _flankSides[player.Id] = player.Id % 2 == 0 ? 1 : -1;
                    }
                    int side = _flankSides[player.Id];
                    Vec2 sideVector = radial.Perpendicular * (SimScalar)side;
                    // The flank point lies 45 degrees off the radial, at min(range, 2) from the
                    // target. If the chosen side is blocked or unreachable, the other side is
                    // tried and kept.
                    for (int attempt = 0; attempt < 2; ++attempt)
                    {
                        Vec2 lane = target.Position + (radial + sideVector).Normalized()
                                    * SimMath.Min(range, (SimScalar)2);
                        if (_navigation.ClearStep(lane, Vec2.Zero, Tuning.PlayerRadius))
                        {
                            Vec2 candidate = _navigation.Toward(player.Position, lane,
                                Tuning.PlayerRadius, false);
                            if (candidate.LengthSquared > SimScalar.Zero)
                            {
                                heading = candidate;
                                _flankSides[player.Id] = side;
                                break;
                            }
                        }
                        sideVector = -sideVector; side = -side;
                    }
                }
                // A live glacial draw aura also sends the bot through RetreatFromCrowd in escape
                // mode and skips the combat maneuver.
                var originAura = UltimateRules.LiveAura(world, player.Id);
                bool aura = originAura != null
                            && UltimateSystem.IsGlacialDraw(world, originAura);
                if ((retreating || aura) && _combatTargets[player.Id] != 0)
                    heading = RetreatFromCrowd(world, player, target, range, heading, aura);
                // Exit preservation applies only to a free, non-channeling retreat with no aura,
                // rally, retreat order or punish seat.
                if (retreating && rootOk && player.ChannelEffectId == 0 && !aura
                    && _combatTargets[player.Id] != 0
                    && !Rallied(world, player.Id) && !Retreating(world, player.Id)
                    && !BotCombatPolicy.PunishSeatFor(world, player, out _, _botMask))
                    heading = PreserveRetreatExits(world, player, target, range, heading);
                // OpenHeading bends the heading along a legal quarter step.
                heading = OpenHeading(player, heading);
                // Holding position suppresses maneuvers and restarts the quiet dwell.
                if (tracked.PositioningTarget != 0)
                {
                    tracked.GoalTarget = 0; tracked.NextTick = world.Tick + QuietDwell(player.Id);
                }
                else if (!aura) heading = CombatManeuver(world, player, target, range, heading);
                else tracked.GoalTarget = 0;
                // Begin the positioning hold once inside the approach band.
                if (rootOk && !retreating && _combatTargets[player.Id] != 0
                    && tracked.GoalTarget == 0 && targetDistance <= band.ApproachStart
                    && heading.LengthSquared > SimScalar.Zero && !openingBand)
                {
                    tracked.PositioningTarget = target.Id;
                    tracked.PositioningDistance = standDistance;
                }
                // A held maneuver steers toward its goal. Otherwise the heading is also the stick
                // goal, which lets the move skip pathfinding.
                goal = _movement[player.Id].GoalTarget != 0
                    ? _movement[player.Id].Goal : player.Position + heading;
                if (_movement[player.Id].GoalTarget == 0) stickGoal = heading;
            }
            else if (world.Director != null && world.Director.Wave < 0)
                goal = ReadyGoal(world, player, rank);
            // A punish seat overrides positioning and maneuvers whenever a step toward it exists,
            // detouring around enemy bodies.
            if (!barrelAttack && BotCombatPolicy.PunishSeatFor(world, player, out Vec2 seat, _botMask))
            {
                Vec2 punish = AroundBodies(world, player, seat);
                Vec2 punishStep = _navigation.Toward(player.Position, punish, Tuning.PlayerRadius, false);
                if (punishStep.LengthSquared > SimScalar.Zero)
                {
                    _movement[player.Id].PositioningTarget = 0;
                    _movement[player.Id].GoalTarget = 0;
                    goal = player.Position + punishStep;
                    stickGoal = punishStep;
                }
            }
            // desiredGoal keeps the combat goal from before the order handling.
            Vec2 desiredGoal = goal;
            // Retreat order: drop combat, then walk to a safe spread spot around the caller when
            // outside its edge. With no safe spot the bot stands; otherwise it steers around
            // bodies.
            if (Retreating(world, player.Id))
            {
                _combatTargets[player.Id] = 0;
                intent = BotIntent.Wait;
                var caller = world.FindPlayer(_orders.Current.Caller);
                if (caller != null)
                {
                    SimScalar orderEdge = Tuning.CalloutOrderRadius
                        - Tuning.PlayerRadius;
                    // Outside the caller's radius, head for a spread spot around them.
                    Vec2 rallyGoal = Vec2.Distance(player.Position, caller.Position) > orderEdge
                        ? PlayerSystem.SpreadAround(caller.Position, rank, Count) : player.Position;
                    rallyGoal = SafeOrderGoal(world, rallyGoal, caller.Position, orderEdge, player.Position, out bool visibleRetreat);
                    if (!visibleRetreat) goal = player.Position;
                    else goal = rallyGoal == player.Position ? rallyGoal : AroundBodies(world, player, rallyGoal);
                }
                else goal = player.Position;
            }
            else if (Rallied(world, player.Id))
            {
                // Rally: a fighting bot stays within the order edge of the rally spot, and with no
                // target it goes to the spot itself. If no safe spot is found, the clamped goal is
                // kept.
                Vec2 rallyCentre = _orders.Current.Spot;
                if (target != null)
                {
                    Vec2 delta = desiredGoal - rallyCentre;
                    desiredGoal = rallyCentre
                        + delta.ClampLength(Tuning.CalloutOrderRadius - Tuning.PlayerRadius);
                }
                else desiredGoal = rallyCentre;
                goal = desiredGoal;
                goal = SafeOrderGoal(world, goal, rallyCentre, Tuning.CalloutOrderRadius - Tuning.PlayerRadius,
                                     goal, out bool visibleRally);
                if (!visibleRally) goal = desiredGoal;
            }
        }
        // Rescue assignments win over combat unless a dome is owed. An unassigned bot may instead
        // be pushed off a rescue ring, which drops combat.
        if (run.Phase == RoomPhase.Fighting && !BotCombatPolicy.OwesDome(world, player, _botMask))
        {
            if (_rescue.TargetFor(player.Id) != 0)
            {
                intent = BotIntent.Rescue;
                goal = _rescue.GoalFor(player.Id);
            }
            else if (_rescue.LeaveUnassignedRing(world, player, ref goal))
            {
                _combatTargets[player.Id] = 0;
                _movement[player.Id].GoalTarget = 0;
                _movement[player.Id].NextTick = world.Tick + QuietDwell(player.Id);
            }
        }
        // Shelter overrides every earlier goal unless the rescue keeps its hold.
        if (run.Phase == RoomPhase.Fighting
            && !_rescue.PreservesHold(world, player)
            && BotSurvival.ShelterGoal(world, player, _navigation, _perception.Threats,
                out Vec2 sheltered, _botMask))
        {
            intent = BotIntent.Shelter;
            goal = sheltered;
        }

        Vec2 move = Vec2.Zero;
        // Movement starts only beyond the arrival distance, which is a separate fixed value for
        // rescue and shelter. Service keeps walking until the bot is in reach.
        if (Vec2.Distance(player.Position, goal) >
            (intent == BotIntent.Rescue || intent == BotIntent.Shelter
                ? SimScalar.FromRaw(214748365L) : SimScalar.Half)
            || (intent == BotIntent.Service && !run.InServiceReach(player.Position)))
        {
            // A stick goal is used directly while the goal still equals it; otherwise navigation
            // picks the step.
            move = stickGoal.LengthSquared > SimScalar.Zero && goal == player.Position + stickGoal
                ? stickGoal.Normalized()
                : _navigation.Toward(player.Position, goal, Tuning.PlayerRadius, false);
            // Between fights, try the alternative route when the direct step is blocked.
            if (run.Phase == RoomPhase.Cleared && move.LengthSquared > SimScalar.Zero
                && stickGoal.LengthSquared == SimScalar.Zero
                && !_navigation.ClearStep(player.Position, move, Tuning.PlayerRadius))
            {
                Vec2 around = _navigation.Toward(player.Position, goal, Tuning.PlayerRadius, true);
                if (around.LengthSquared > SimScalar.Zero
                    && _navigation.ClearStep(player.Position, around, Tuning.PlayerRadius))
                    move = around;
            }
            // When no step is found, the decision is recorded as blocked and the bot wanders in
            // the goal's direction.
            if (move.LengthSquared == SimScalar.Zero)
            {
                intent = BotIntent.Blocked;
                BlockedDecisions++;
                Vec2 unstuck = (goal - player.Position).Normalized();
                move = _navigation.Wander(player.Position, unstuck, Tuning.PlayerRadius);
            }
        }
        // A visible obstacle lying on the path is shot down.
        if (move.LengthSquared > SimScalar.Zero || intent == BotIntent.Blocked)
        {
            // Finds the nearest visible obstacle within three units (squared 9) whose body crosses
            // the path to the goal. It is shot, and the target is cleared before the combat
            // buttons are chosen.
            EnemyState exposed = null; SimScalar exposedDistance = (SimScalar)9;
            foreach (EnemyState enemy in world.Enemies)
                if (enemy.Alive && EnemyKinds.IsObstacle(enemy.Kind))
                {
                    SimScalar distance = (player.Position - enemy.Position).LengthSquared;
                    SimScalar reach = Tuning.PlayerRadius + enemy.Radius;
                    if (distance < exposedDistance
                        && (Geometry.ClosestPointOnSegment(player.Position, goal, enemy.Position)
                            - enemy.Position).LengthSquared < reach * reach
                        && Sight(world, player.Position, enemy.Position))
                    { exposed = enemy; exposedDistance = distance; }
                }
            if (exposed != null) { aim = exposed.Position; held = Buttons.Primary; target = null; }
        }
        // A barrel shot is released when rescue or shelter took over.
        if (barrelAttack && (intent == BotIntent.Rescue || intent == BotIntent.Shelter))
            held = Buttons.None;
        // Maneuver moves walk at half pace.
        if (intent == BotIntent.Combat && _movement[player.Id].GoalTarget != 0) move *= StrafePace;
        if (run.Phase == RoomPhase.Fighting && !barrelAttack)
        {
            // The combat buttons may change the aim. Under a retreat order they pass through
            // RetreatButtons.
            Buttons combatHeld = BotCombatPolicy.ButtonsFor(world, player, target, _aim, ref aim, out recasts);
            held |= Retreating(world, player.Id)
                ? BotCombatPolicy.RetreatButtons(player, combatHeld, recasts) : combatHeld;
        }
        // Rescue and shelter never start an arc beam channel.
        if (intent == BotIntent.Rescue || intent == BotIntent.Shelter)
            for (int slot = 1; slot < 4; ++slot)
                if (player.Slots[slot] == AbilityId.ArcBeam && player.ChannelEffectId == 0)
                    held &= ~PlayerState.ButtonFor(slot);
        // At most one action is sent.
        _decisions[player.Id] = new(player.Id, world.Tick, intent, goal);
        return new(player.Id, move, aim, held, action.HasValue ? new[] { action.Value } : null, recasts);
    }

    private PlayerCommand React(SimWorld world, PlayerState player, PlayerCommand command,
        IReadOnlyList<PlayerCommand> humans)
    {
        RunState run = world.Run;
        // planned is the decision recorded by Decide or by the approach pass.
        BotDecision planned = _decisions[player.Id];
        // GovernBegin folds last tick's output before anything reads governor state.
        GovernBegin(world, player);
        BotIntent intent = planned.Intent;
        Vec2 goal = planned.Goal;
        Vec2 move = command.Move;
        Vec2 aim = command.AimPoint;
        Buttons held = command.Held;
        RecastIntents recasts = command.Recasts;
        // LeaveUnassignedRing may move the goal; when it does, a combat bot is detached from
        // ordinary movement.
        bool detachedFromCombat = intent == BotIntent.Combat
            && _rescue.LeaveUnassignedRing(world, player, ref goal);
        // Ordinary movement means no actions, not detached, and not rescuing or sheltering. Only
        // ordinary movement outside a forging dash is governed and smoothed.
        bool ordinary = (command.Actions == null || command.Actions.Count == 0)
                        && !detachedFromCombat && intent != BotIntent.Rescue
                        && intent != BotIntent.Shelter;
        // Spacing applies to combat, follow and wait intents during fights, and to waiting in
        // cleared rooms.
        bool spaced = run.Phase == RoomPhase.Fighting &&
                      (intent == BotIntent.Combat || intent == BotIntent.Follow || intent == BotIntent.Wait) ||
                      run.Phase == RoomPhase.Cleared && intent == BotIntent.Wait;
        bool sheltering = intent == BotIntent.Shelter;
        ref BotMovementState mov = ref _movement[player.Id];
        // A forging escape is a stored dash lane; its final tick is the tick before DashEndTick.
        bool forgingDash = mov.ForgingEscape.LengthSquared > SimScalar.Zero;
        bool forgingFinal = forgingDash && world.Tick + 1 == player.DashEndTick;
        // returnLane is the last evade direction while its window lasts, except when sheltering or
        // rescuing. An ordinary fighter may follow it again during the first four ticks of an
        // evade leg if ContinuesSafely agrees, and a combat move more than 120 degrees against it
        // waits.
        Vec2 returnLane = !sheltering && intent != BotIntent.Rescue
            && world.Tick < _movement[player.Id].EvadeUntilTick
            ? _movement[player.Id].EvadeDirection : Vec2.Zero;
        bool nudging = false;
        _yielded[player.Id] = false;
        if (spaced)
        {
        Vec2 request0 = move;
        move = SpaceFromAllies(world, player, move, humans);
        nudging = move != request0;
        _spacingActedNow[player.Id] = nudging;
        // Spacing may not push a bot further away from its order anchor.
        if (OrderAnchor(world, player.Id, out Vec2 anchor0, out SimScalar edge0)
            && Vec2.Distance(player.Position, anchor0) > edge0 && _spacingSafe[player.Id]
            && Vec2.Dot(move, player.Position - anchor0) > Vec2.Dot(request0, player.Position - anchor0))
            move = request0;
        }
        // Only combat bots with a target are governed; every ordinary move then passes the
        // anti-oscillation hold.
        if (ordinary && !forgingDash)
        {
            if (intent == BotIntent.Combat && _combatTargets[player.Id] != 0)
                move = Govern(world, player, move, nudging, nudging || _yielded[player.Id], humans);
            move = SteadyMove(world, player, move);
        }
        // Under nova cover, CounterMove bends the move using threats at the next tick.
        if (BotProtection.Cover(_perception.Threats, world.Tick, out BotNovaCover cover))
        {
            SimScalar walk = PlayerSystem.WalkSpeed(world, player,
                Builds.SheetFor(world, player.Id), MomentumRules.SpeedFactor(world));
            move = BotProtection.CounterMove(world, player, _perception.Threats, player.Position, goal,
                move, walk, world.Tick + 1);
        }
        // The forging lane is dropped unless everything still matches: no overlap on the final
        // tick, ordinary fight movement, a live dormant crack with the recorded live tick, time
        // left, the same dash end and speed, a free body, no rescue, shelter or channel, and an
        // executable step on the last tick.
        if (forgingDash)
        {
            bool flat = false;
            foreach (BotThreat threat in _perception.Threats)
                if (threat.Hazard.GetValueOrDefault() == HazardKind.DormantCrack
                    && threat.LiveTick == mov.ForgingLive
                    && threat.EndTick > world.Tick) { flat = true; break; }
            SimScalar speed = PlayerSystem.WalkSpeed(world, player,
                Builds.SheetFor(world, player.Id), MomentumRules.SpeedFactor(world));
            if ((forgingFinal
                    && Collision.Overlaps(player.Position, Tuning.PlayerRadius, _forecast.Bodies, _forecast.Count))
                || (!ordinary || !flat || run.Phase != RoomPhase.Fighting
                    || world.Tick >= mov.ForgingEscapeEnd
                    || player.DashEndTick != mov.ForgingDashEnd
                    || world.Tick < player.RootedUntilTick
                    || player.PushVelocity.LengthSquared > SimScalar.Zero)
                || intent == BotIntent.Rescue || sheltering || player.ChannelEffectId != 0
                || speed != mov.ForgingSpeed
                || (world.Tick + 1 >= player.DashEndTick && !BotSurvival.CanExecuteEscapeStep(
                        world, player, _forecast, mov.ForgingEscape, speed)))
            { mov.ForgingEscape = Vec2.Zero; forgingDash = false; }
            else
            {
                // Mid-dash the move is left alone, and only the intent marks evasion.
                intent = BotIntent.Evade;
                if (world.Tick + 1 >= player.DashEndTick)
                {
                    // On the dash's final tick spacing may still replace the stored lane.
                    Vec2 completion = SpaceFromAllies(world, player, mov.ForgingEscape, humans, true);
                    if (completion != mov.ForgingEscape)
                    {
                        mov.ForgingEscape = Vec2.Zero;
                        forgingDash = false;
                        move = completion;
                    }
                    else
                    {
                        move = mov.ForgingEscape;
                        goal = player.Position + move;
                    }
                }
            }
        }
        // Careful bots plan against the order threats unless they are sheltering.
        var escapeThreats = CarefulFor(world, player.Id) && !sheltering
            ? _orderThreats : _perception.Threats;
        bool wintering = false;
        // Winter shelter drops winter and sustained ground threats from planning, and a nova
        // shelter that must wade drops sustained ground threats. Both then plan dashes in mode 2.
        if (sheltering && BotSurvival.WinterShelterLive(_perception.Threats, world.Tick))
        {
            wintering = true;
            _shelterThreats.Clear();
            foreach (var threat in escapeThreats)
                if (!threat.IsWinter && !threat.IsSustainedGround)
                    _shelterThreats.Add(threat);
            escapeThreats = _shelterThreats;
        }
        else if (sheltering && BotSurvival.NovaShelterWades(world, player, _perception.Threats, goal))
        {
            wintering = true;
            _shelterThreats.Clear();
            foreach (var threat in escapeThreats)
                if (!threat.IsSustainedGround)
                    _shelterThreats.Add(threat);
            escapeThreats = _shelterThreats;
        }
        bool dashedOut = false;
        if (sheltering && run.Phase == RoomPhase.Fighting && !forgingDash
            && (held & Buttons.Dash) == 0)
        {
            // A bot already covered where it stands does not dash for shelter.
            bool coveredHere = BotProtection.Cover(_perception.Threats, world.Tick, out BotNovaCover coverHere)
                               && coverHere.Contains(player.Position,
                               WardenRules.ClassElementOf(world, player.Id));
            Vec2 dashLane;
            // DashToward supplies the lane, and the dash button starts the dash.
            if (!coveredHere && BotSurvival.DashToward(world, player, _navigation,
                    _perception.Threats, _forecast, _wadeThreats, goal, wintering ? 2 : 0,
                    out dashLane))
            {
                dashedOut = true;
                move = dashLane;
                held |= Buttons.Dash;
            }
        }
        // slog means the bot may wade through slag. It enables the ember-free replan and selects
        // mode 1 for the punish dash.
        bool slog = !sheltering
            && BotCombatPolicy.WadesThroughSlag(world, player, _botMask);
        bool evading = false, escapeSettled = false;
        Vec2 escapeStep = Vec2.Zero;
        // Escape planning runs in fights when no dash was taken, unless the rescue keeps its hold;
        // sheltering overrides that exception.
        if (run.Phase == RoomPhase.Fighting && !dashedOut && (sheltering || !_rescue.PreservesHold(world, player)))
        {
            Vec2 talk = move;
            evading = BotSurvival.PlanPreparedWithEscape(world, player, _navigation,
                                                         escapeThreats, _forecast, ref move,
                                                         out escapeSettled, out escapeStep, returnLane,
                                                         ordinary, forgingFinal);
            // A bot that may wade through embers replans ignoring them.
            if (slog && evading && (move.LengthSquared == SimScalar.Zero
                                    || Vec2.Dot(move, talk) < SimScalar.Zero))
            {
                _wadeThreats.Clear();
                foreach (var threat in escapeThreats)
                    if (threat.Hazard.GetValueOrDefault() != HazardKind.Embers)
                        _wadeThreats.Add(threat);
                move = talk;
                evading = BotSurvival.PlanPreparedWithEscape(world, player, _navigation,
                                                             _wadeThreats, _forecast, ref move,
                                                             out escapeSettled, out escapeStep, returnLane,
                                                             ordinary, forgingFinal);
            }
        }
        // Evasion bookkeeping: a new leg is stamped when the previous window has ended. A settled
        // escape stores no lane direction, but it presses dash and records the forging lane, dash
        // end, escape end, speed and the first dormant crack's live tick.
        if (evading)
        {
            intent = BotIntent.Evade;
            goal = player.Position + move;
            if (world.Tick >= _movement[player.Id].EvadeUntilTick)
                _movement[player.Id].EvadeLegStart = world.Tick;
            _movement[player.Id].EvadeDirection = escapeSettled ? Vec2.Zero : move;
            // Evade windows last six ticks. An unsettled zero move also keeps combat moves still
            // for six ticks.
            _movement[player.Id].EvadeUntilTick = world.Tick + 6;
            if (!escapeSettled && move.LengthSquared == SimScalar.Zero)
                _movement[player.Id].EvadeStandUntil = world.Tick + 6;
            if (forgingDash && move != mov.ForgingEscape) mov.ForgingEscape = Vec2.Zero;
            if (escapeSettled)
            {
                held |= Buttons.Dash;
                mov.ForgingEscape = escapeStep;
                if (escapeStep.LengthSquared > SimScalar.Zero)
                {
                    // For example, at tick 100 with a 10-tick dash, the dash ends at 111 and the
                    // escape window at 128.
                    mov.ForgingDashEnd = world.Tick + 1 + Tuning.Ticks(Tuning.DashDuration);
                    mov.ForgingEscapeEnd = world.Tick + Tuning.Ticks(Tuning.DashDuration)
                        + LegReverseDwell;
                    mov.ForgingSpeed = PlayerSystem.WalkSpeed(world, player,
                        Builds.SheetFor(world, player.Id), MomentumRules.SpeedFactor(world));
                    foreach (var threat in _perception.Threats)
                        if (threat.Hazard.GetValueOrDefault() == HazardKind.DormantCrack)
                        { mov.ForgingLive = threat.LiveTick; break; }
                }
            }
        }
        else if (intent == BotIntent.Combat && move.LengthSquared > SimScalar.Zero
                 && world.Tick < _movement[player.Id].EvadeStandUntil)
            move = Vec2.Zero;
        else if (run.Phase == RoomPhase.Fighting && ordinary && !sheltering
                 && returnLane.LengthSquared > SimScalar.Zero
                 && world.Tick < _movement[player.Id].EvadeLegStart + DodgeMinTicks
                 && ContinuesSafely(world, player, returnLane, humans))
        { intent = BotIntent.Evade; move = returnLane; goal = player.Position + move; }
        // A combat move straight back against a recent dodge waits instead.
        else if (intent == BotIntent.Combat && returnLane.LengthSquared > SimScalar.Zero
                 && move.LengthSquared > SimScalar.Zero
                 && Vec2.Dot(move.Normalized(), returnLane.Normalized()) < -SimScalar.One / (SimScalar)2)
            move = Vec2.Zero;

        // An ordinary bot that is not evading and not dashing may dash to a punish seat, routed
        // around enemy bodies.
        if (run.Phase == RoomPhase.Fighting && ordinary && intent != BotIntent.Evade
            && (held & Buttons.Dash) == 0 && BotCombatPolicy.SeatToDashTo(world, player,
            _botMask, out Vec2 punish) && BotSurvival.DashToward(world, player, _navigation,
            escapeThreats, _forecast, _wadeThreats, AroundBodies(world, player, punish), slog ? 1 : 0,
            out Vec2 punishLane))
        { move = punishLane; held |= Buttons.Dash; }
        // A live channel that would expose the bot to damage counts as arc channeling.
        bool arcChanneling = player.ChannelEffectId != 0
                             && BotSurvival.ChannelExposesToDamage(world, player, _perception.Threats, move);
        // ArcBeam buttons are released while sheltering, evading or exposed, unless RunningCurrent
        // lets an unexposed channel continue.
        if (sheltering || intent == BotIntent.Evade || arcChanneling)
        {
            for (int slot = 1; slot < 4; ++slot)
                if (player.Slots[slot] == AbilityId.ArcBeam)
                {
                    if (player.ChannelEffectId == 0 || !Builds.SheetFor(world, player.Id).Has(RuleId.RunningCurrent) || arcChanneling)
                    {
                        held &= ~PlayerState.ButtonFor(slot);
                        // Breaking a live channel needs a fresh press of its slot.
                        if (player.ChannelEffectId != 0 && player.ChannelSlot == slot
                            && (!Builds.SheetFor(world, player.Id).Has(RuleId.RunningCurrent) || arcChanneling)
                            && (held & Buttons.Dash) == 0
                            && (player.PreviousHeld & PlayerState.ButtonFor(slot)) == 0)
                        {
                            // The press happens only if the slot was not held last tick and no
                            // dash is pressed; the recast names the live channel.
                            held |= PlayerState.ButtonFor(slot);
                            recasts = recasts.With(slot, player.ChannelEffectId);
                        }
                    }
                }
        }
        // Leaving combat drops the lane, maneuver, leg, focus and hold, and delays the next strafe
        // by 90 + 15 * id ticks, for example 120 ticks for bot 2.
        if (intent != BotIntent.Combat)
        {
            _approachTargets[player.Id] = 0;
            _movement[player.Id].GoalTarget = 0;
            _movement[player.Id].SpaceLegTick = 0;
            _movement[player.Id].FocusTarget = 0;
            _movement[player.Id].PositioningTarget = 0;
            _movement[player.Id].NextTick = world.Tick + 90 + player.Id * 15;
        }
        // A non-combat bot with no buttons held looks where it walks.
        if (intent != BotIntent.Combat && held == Buttons.None
            && move.LengthSquared > SimScalar.Zero) aim = player.Position + move;
        _decisions[player.Id] = new(player.Id, world.Tick, intent, goal);
        // GovernEnd runs only after the final move is known.
        GovernEnd(world, player, move);
        // Barrel protection has the last word on buttons.
        held = BotCombatPolicy.ProtectPartyFromBarrels(world, player, aim, held, ref recasts);
        return new(player.Id, move, aim, held, command.Actions, recasts);
    }

    private Vec2 Approach(SimWorld world, PlayerState player, EnemyState target, SimScalar range, Vec2 fallback)
    {
        // A held lane point stays in use while it is reachable by a clear step and in sight of the
        // target; otherwise it is dropped.
        if (_approachTargets[player.Id] == target.Id)
        {
            Vec2 held = target.Position + _approachDirections[player.Id] * range;
            if (_navigation.ClearStep(player.Position, held - player.Position, Tuning.PlayerRadius) &&
                Sight(world, held, target.Position))
                return _navigation.Toward(player.Position, held, Tuning.PlayerRadius, false);
            _approachTargets[player.Id] = 0;
        }
        // The direct destination lies on the current radial at the given range. If it is blocked
        // or out of sight, the caller's move stands.
        Vec2 destination = target.Position + (player.Position - target.Position).Normalized() * range;
        if (!_navigation.ClearStep(player.Position, destination - player.Position, Tuning.PlayerRadius) ||
            !Sight(world, destination, target.Position)) return fallback;

        // Every player's proposal starts at its own position. Eligible bots closing on this target
        // take their held lane point, or become movable at the stop distance along their radial.
        Array.Clear(_approachMovable, 0, _approachMovable.Length);
        foreach (PlayerState other in world.Players)
        {
            if (other.Id < 1 || other.Id >= _approachProposal.Length) continue;
            _approachProposal[other.Id] = other.Position;
            if (!_approachEligible[other.Id] || _combatTargets[other.Id] != target.Id) continue;
            SimScalar rangeOther = _approachStops[other.Id];
            if (!Closing(other.Id, target, Vec2.Distance(other.Position, target.Position))) continue;
            if (_approachTargets[other.Id] == target.Id)
                _approachProposal[other.Id] = target.Position + _approachDirections[other.Id] * rangeOther;
            else
            {
                _approachMovable[other.Id] = true;
                _approachProposal[other.Id] = target.Position
                    + (other.Position - target.Position).Normalized() * rangeOther;
            }
        }
        // A bounded push relaxation spreads the movable proposals around the
        // target; each is validated against its current body afterwards.
        for (int pass = 0; pass < 16; ++pass)
        {
            // Each pass computes the push for every movable proposal from the previous pass before
            // applying any, so the result does not depend on player order.
            foreach (PlayerState mover in world.Players)
            {
                int id = mover.Id;
                if (id < 1 || id >= _approachMovable.Length || !_approachMovable[id]) continue;
                Vec2 push = Vec2.Zero;
                foreach (PlayerState otherSeed in world.Players)
                {
                    if (!otherSeed.Alive || otherSeed.Id == id || otherSeed.Id < 1 || otherSeed.Id >= _approachProposal.Length)
                        continue;
                    Vec2 relative = _approachProposal[id] - _approachProposal[otherSeed.Id];
                    SimScalar distance = relative.Length;
                    SimScalar socialDistance = PersonalSpace;
                    // Pushes come from living proposals closer than PersonalSpace. A push is
                    // halved when the other proposal is also movable, and coincident proposals use
                    // the id-offset direction.
                    if (distance >= socialDistance) continue;
                    Vec2 direction = distance > SimScalar.Zero ? relative / distance
                        : SpacingDirections[id * 2 % SpacingDirections.Length];
                    push += direction * (socialDistance - distance) / (SimScalar)(_approachMovable[otherSeed.Id] ? 2 : 1);
                }
                // After pushing, the proposal is put back at the member's near range from the
                // target.
                _approachNext[id] = target.Position
                    + (_approachProposal[id] + push - target.Position).Normalized() * _approachRanges[id];
            }
            foreach (PlayerState settled in world.Players)
                if (settled.Id > 0 && settled.Id < _approachMovable.Length && _approachMovable[settled.Id])
                    _approachProposal[settled.Id] = _approachNext[settled.Id];
        }

        // Each movable member gets a lane only if its proposal is reachable by a clear step and in
        // sight of the target. This also assigns lanes for other bots, which later use the
        // held-lane branch.
        foreach (PlayerState member in world.Players)
        {
            int id = member.Id;
            if (id < 1 || id >= _approachMovable.Length || !_approachMovable[id]) continue;
            Vec2 proposal = _approachProposal[id];
            _approachTargets[id] = 0;
            if (_navigation.ClearStep(member.Position, proposal - member.Position, Tuning.PlayerRadius) &&
                Sight(world, proposal, target.Position))
            {
                _approachTargets[id] = target.Id;
                _approachDirections[id] = (proposal - target.Position).Normalized();
            }
        }
        // Without a lane, the caller's move stands.
        if (_approachTargets[player.Id] != target.Id) return fallback;
        Vec2 goal = target.Position + _approachDirections[player.Id] * range;
        return _navigation.Toward(player.Position, goal, Tuning.PlayerRadius, false);
    }

    /// <summary>
    /// The band opens beyond ApproachStart and stays open down to ApproachStop for the same target.
    /// The target is recorded while the band is open and cleared otherwise.
    /// </summary>
    private static bool ApproachBand(ref BotMovementState movement, int target, SimScalar distance,
        BotCombatPolicy.EngagementBand band)
    {
        bool open = distance > band.ApproachStart ||
            movement.ApproachTarget == target && distance > band.ApproachStop;
        movement.ApproachTarget = open ? target : 0;
        return open;
    }

    /// <summary>
    /// Returns the centre of the rank's cell in a grid of one column for a single bot or two
    /// columns otherwise. For example, three bots give a 2x2 grid, and rank 2 sits at a quarter of
    /// the width and three quarters of the height.
    /// </summary>
    private static Vec2 DoorSlot(Box zone, int rank, int count)
    {
        int columns = count <= 1 ? 1 : 2;
        int rows = (count + columns - 1) / columns;
        int column = rank % columns, row = rank / columns;
        SimScalar width = zone.Max.X - zone.Min.X, height = zone.Max.Y - zone.Min.Y;
        return new Vec2(zone.Min.X + width * (SimScalar)(2 * column + 1) / (SimScalar)(2 * columns),
                        zone.Min.Y + height * (SimScalar)(2 * row + 1) / (SimScalar)(2 * rows));
    }

    private bool ContinuesSafely(SimWorld world, PlayerState player, Vec2 dodge,
        IReadOnlyList<PlayerCommand> humans)
    {
        Vec2 continued = dodge;
        var continuedThreats = CarefulFor(world, player.Id) ? _orderThreats : _perception.Threats;
        // A lane that would itself trigger evasion is not continued.
        if (BotSurvival.PlanPreparedWithEscape(world, player, _navigation, continuedThreats,
                _forecast, ref continued, out _, out _, dodge, false, false))
            return false;
        // Otherwise a clear walk step along the lane is enough.
        return _navigation.ClearStep(player.Position, dodge * _walkSteps[player.Id], Tuning.PlayerRadius);
    }

    // GovernBegin and GovernEnd bracket every React call, so the governor
    // record is folded exactly once per tick.
    private void GovernBegin(SimWorld world, PlayerState player)
    {
        ref BotMovementState m = ref _movement[player.Id];
        _governorHeld[player.Id] = false;
        if (m.GovTick == world.Tick && world.Tick != 0) return; // repeated call
        // A gap of more than one tick resets the leg and pending history; GovLastMove = -100
        // places the last move far in the past.
        if (m.GovTick == 0 || m.GovTick != world.Tick - 1)
        {
            m.GovLeg = Vec2.Zero; m.GovPend = Vec2.Zero; m.GovLegTicks = 0;
            m.GovLastMove = -100; m.GovPendCount = 0;
        }
        else
        {
            // Fold the previous tick's final output exactly once.
            if (m.GovOut.LengthSquared > SimScalar.Zero)
            {
                // Leg ticks count consecutive moving ticks whose headings stay within about 70
                // degrees (dot above 1/3) of the leg.
                Vec2 d = m.GovOut.Normalized();
                if (m.GovLeg.LengthSquared > SimScalar.Zero && m.GovLastMove == world.Tick - 2
                    && Vec2.Dot(d, m.GovLeg) > SimScalar.One / (SimScalar)3) m.GovLegTicks++;
                else m.GovLegTicks = 1;
                m.GovLeg = d;
                m.GovLegMove = m.GovOut;
                m.GovLastMove = world.Tick - 1;
            }
            if (m.GovAsk.LengthSquared > SimScalar.Zero)
            {
                // Pending asks count consecutive ticks that agree within 60 degrees (dot above
                // 1/2); an empty ask clears the count.
                Vec2 d = m.GovAsk.Normalized();
                if (m.GovPendCount > 0 && Vec2.Dot(d, m.GovPend) > SimScalar.One / (SimScalar)2)
                    m.GovPendCount++;
                else { m.GovPend = d; m.GovPendCount = 1; }
            }
            else m.GovPendCount = 0;
        }
        m.GovTick = world.Tick;
        // -1 lets GovernEnd see whether Govern ran this tick.
        m.GovAskTick = -1;
    }

    private Vec2 Govern(SimWorld world, PlayerState player, Vec2 ask, bool spacingActed,
        bool yielded, IReadOnlyList<PlayerCommand> humans)
    {
        ref BotMovementState m = ref _movement[player.Id];
        // The ask is stored before any early return, so GovernBegin can fold it on the next tick.
        m.GovAsk = ask;
        m.GovAskTick = world.Tick;
        // A rooted, dashing, pushed or channeling body is not governed.
        if (world.Tick < player.RootedUntilTick || world.Tick <= player.DashEndTick
            || player.PushVelocity.LengthSquared > SimScalar.Zero
            || player.ChannelEffectId != 0)
            return ask;
        // A leg is live when the bot moved on the previous tick.
        bool legLive = m.GovLeg.LengthSquared > SimScalar.Zero
                       && m.GovLastMove == world.Tick - 1;
        if (ask.LengthSquared == SimScalar.Zero)
        {
            // A short live leg is repeated instead of stopping at once.
            if (!legLive
                || m.GovLegTicks >= LegStartAsks
                || spacingActed
                || _movement[player.Id].RetreatTarget != 0
                || Rallied(world, player.Id)) return Vec2.Zero;
            // The repeated move must be a clear walk step that spacing, in finishing-leg mode,
            // leaves unchanged.
            Vec2 repeat = m.GovLegMove;
            if (!_navigation.ClearStep(player.Position, repeat.ClampLength(SimScalar.One)
                    * _walkSteps[player.Id], Tuning.PlayerRadius)
                || SpaceFromAlliesCore(world, player, repeat, humans, false, true) != repeat)
                return Vec2.Zero;
            return repeat;
        }
        // A bot touching another player is never held.
        foreach (PlayerState other in world.Players)
            if (other.Id != player.Id && Vec2.Distance(other.Position,
                player.Position) < Tuning.PlayerRadius * (SimScalar)2 + SimScalar.One / (SimScalar)LegLongTicks)
                return ask;
        if (Rallied(world, player.Id)) return ask;
        // Hold when a fresh ask reverses the recent leg.
        Vec2 fresh = ask.Normalized();
        // A reversal points more than about 110 degrees away from the leg (dot below -1/3).
        bool reverses = m.GovLeg.LengthSquared > SimScalar.Zero
                        && Vec2.Dot(fresh, m.GovLeg) < -SimScalar.One / (SimScalar)3;
        if (legLive)
        {
            // A live leg lets a reversal through once the leg is long, or when the bot yielded,
            // holds a maneuver, or the ask is OutOfBand.
            if (!reverses || m.GovLegTicks >= LegLongTicks || yielded || m.GoalTarget != 0
                || OutOfBand(world, player, fresh)) return ask;
            _governorHeld[player.Id] = true;
            return Vec2.Zero;
        }
        // A short leg that ended recently still blocks reversals for up to 18 ticks.
        if (reverses && !yielded && m.GoalTarget == 0
            && world.Tick - m.GovLastMove <= LegReverseDwell
            && m.GovLegTicks < LegLongTicks
            && !OutOfBand(world, player, fresh))
        { _governorHeld[player.Id] = true; return Vec2.Zero; }
        // Asks after spacing acted, or after more than eight idle ticks, pass. Otherwise an ask
        // must persist for three ticks: it is held at persistence 1 and 2 and passes at 3.
        if (spacingActed || world.Tick - m.GovLastMove > LegRestartTicks)
            return ask;
        int persist = m.GovPendCount > 0 && Vec2.Dot(fresh, m.GovPend) > SimScalar.One / (SimScalar)2
            ? m.GovPendCount + 1 : 1;
        if (persist >= LegMinTicks) return ask;
        _governorHeld[player.Id] = true;
        return Vec2.Zero;
    }

    private void GovernEnd(SimWorld world, PlayerState player, Vec2 final)
    {
        ref BotMovementState m = ref _movement[player.Id];
        if (m.GovAskTick != world.Tick) m.GovAsk = final; // a path that never asked
    }

    /// Whether a move would leave the working band around the combat target.
    private bool OutOfBand(SimWorld world, PlayerState player, Vec2 dir)
    {
        EnemyState target = world.FindEnemy(_combatTargets[player.Id]);
        if (target == null) return false;
        Vec2 back = (target.Position - player.Position).Normalized();
        SimScalar distance = Vec2.Distance(player.Position, target.Position);
        SimScalar range = _approachRanges[player.Id];
        // Beyond start + 1 the result is true for a direction within 60 degrees toward the target.
        // Inside near - 1.5 it is true for a direction within 60 degrees away from it. Elsewhere
        // it is false, and Govern lets true directions pass.
        if (distance > _approachStarts[player.Id] + SimScalar.One)
            return Vec2.Dot(dir, back) > SimScalar.One / (SimScalar)2;
        return distance < range - (SimScalar)3 / (SimScalar)2
            && Vec2.Dot(dir, back) < -SimScalar.One / (SimScalar)2;
    }

    /// <summary>
    /// Clears SteadyMove's ask history and any active reversal hold.
    /// </summary>
    private static void ReleaseOrdinaryGuard(ref BotMovementState m)
    {
        m.AskedNow = Vec2.Zero;
        m.AskedLast = Vec2.Zero;
        m.AskedBefore = Vec2.Zero;
        m.ReversalHoldUntil = 0;
    }

    /// Anti-oscillation hold: a move that reverses the previous ask while
    /// matching the one before it is held for a few ticks.
    private Vec2 SteadyMove(SimWorld world, PlayerState player, Vec2 move)
    {
        // The history shifts once per tick, and a gap of more than one tick clears it.
        ref BotMovementState m = ref _movement[player.Id];
        if (m.AskedTick != world.Tick)
        {
            if (m.AskedTick == world.Tick - 1)
            { m.AskedBefore = m.AskedLast; m.AskedLast = m.AskedNow; }
            else { m.AskedBefore = Vec2.Zero; m.AskedLast = Vec2.Zero; }
            m.AskedTick = world.Tick;
        }
        // Zero moves are recorded too, so a stop between two opposite moves breaks the pattern.
        m.AskedNow = move;
        if (move.LengthSquared == SimScalar.Zero) return move;
        if (world.Tick < m.ReversalHoldUntil) return Vec2.Zero;
        if (m.AskedLast.LengthSquared > SimScalar.Zero
            && m.AskedBefore.LengthSquared > SimScalar.Zero)
        {
            Vec2 current = move.Normalized();
            Vec2 one = m.AskedLast.Normalized();
            Vec2 two = m.AskedBefore.Normalized();
            // For example, asks east, west, east: the third is opposite the last and matches the
            // one before, so the bot stands still for seven ticks.
            if (Vec2.Dot(current, one) < -SimScalar.One / (SimScalar)2
                && Vec2.Dot(current, two) > SimScalar.One / (SimScalar)2)
            {
                m.ReversalHoldUntil = world.Tick + ReversalHoldTicks;
                ReversalHolds++;
                return Vec2.Zero;
            }
        }
        return move;
    }

    private Vec2 OpenHeading(PlayerState player, Vec2 heading)
    {
        if (heading.LengthSquared == SimScalar.Zero) return heading;
        // A quarter-length probe is checked. If SafeStep alters it, the altered direction replaces
        // the heading.
        Vec2 probe = heading * (SimScalar.One / (SimScalar)4);
        Vec2 legal = _navigation.SafeStep(player.Position, probe, Vec2.Zero, Tuning.PlayerRadius);
        return legal != probe ? legal.Normalized() : heading;
    }

    private Vec2 ServiceGoal(SimWorld world, PlayerState player, Vec2 point)
    {
        // When the service point is clear, or there are no service bounds, the bot goes to the
        // point.
        if (_navigation.ClearStep(point, Vec2.Zero, Tuning.PlayerRadius)
            || world.Run.ServiceBounds is not Box) return point;
        ref BotMovementState movement = ref _movement[player.Id];
        // A ring point chosen on this tick or the previous one is kept while it stays reachable.
        if (movement.ServiceApproachTick >= world.Tick - 1 && movement.ServiceApproachTick > 0
            && ReachableRingPoint(player, movement.ServiceApproach, world.Run))
        {
            // Keep the previous ring point while it stays reachable.
            movement.ServiceApproachTick = world.Tick;
            return movement.ServiceApproach;
        }
        Box bounds = (Box)world.Run.ServiceBounds;
        // The ring is the bounds grown by one unit and sampled at half-unit spacing around its
        // perimeter. For example, 2 by 1 bounds grow to 4 by 3, giving 8 columns, 6 rows and 28
        // points.
        SimScalar step = SimScalar.One, inset = SimScalar.One / (SimScalar)2;
        Vec2 start = bounds.Min - new Vec2(step, step);
        Vec2 finish = bounds.Max + new Vec2(step, step);
        int columns = Math.Max(1, (int)SimMath.Ceiling((finish.X - start.X) / inset));
        int rows = Math.Max(1, (int)SimMath.Ceiling((finish.Y - start.Y) / inset));
        Vec2 best = point;
        SimScalar nearest = SimScalar.MaxValue;
        bool found = false;
        for (int item = 0; item < 2 * (columns + rows); ++item)
        {
            Vec2 candidate =
                item < columns ? new Vec2(start.X + (finish.X - start.X) * (SimScalar)item / (SimScalar)columns, start.Y)
                : item < columns + rows ? new Vec2(finish.X, start.Y + (finish.Y - start.Y) * (SimScalar)(item - columns) / (SimScalar)rows)
                : item < 2 * columns + rows ? new Vec2(finish.X - (finish.X - start.X) * (SimScalar)(item - columns - rows) / (SimScalar)columns, finish.Y)
                : new Vec2(start.X, finish.Y - (finish.Y - start.Y) * (SimScalar)(item - 2 * columns - rows) / (SimScalar)rows);
            // Kept points lie within one unit of the box, are clear and nearest to the bot, and
            // are reachable unless within half a unit.
            if (Geometry.DistanceToBox(bounds, candidate) > SimScalar.One) continue;
            if (!_navigation.ClearStep(candidate, Vec2.Zero, Tuning.PlayerRadius)) continue;
            SimScalar candidateDistance = Vec2.Distance(player.Position, candidate);
            if (candidateDistance >= nearest) continue;
            if (candidateDistance > SimScalar.One / (SimScalar)2
                && _navigation.Toward(player.Position, candidate, Tuning.PlayerRadius, false).LengthSquared
                == SimScalar.Zero) continue;
            best = candidate;
            nearest = candidateDistance;
            found = true;
        }
        // With no usable point, the bot falls back to the service point.
        if (!found) return point;
        movement.ServiceApproach = best;
        movement.ServiceApproachTick = world.Tick;
        return best;
    }

    private bool ReachableRingPoint(PlayerState player, Vec2 point, RunState run)
    {
        // A remembered point must still be within service reach and clear, and it must be
        // reachable unless the bot is within half a unit.
        if (!run.InServiceReach(point) || !_navigation.ClearStep(point, Vec2.Zero, Tuning.PlayerRadius))
            return false;
        if (Vec2.Distance(player.Position, point) <= SimScalar.One / (SimScalar)2) return true;
        return _navigation.Toward(player.Position, point, Tuning.PlayerRadius, false).LengthSquared > SimScalar.Zero;
    }

    /// <summary>
    /// Ticks between strafe decisions are 7 + id, for example 9 for bot 2.
    /// </summary>
    private static int QuietDwell(int actor) { return 7 + actor; }
    /// <summary>
    /// StrafeDwell adds three ticks per unit beyond five, capped at 12; for example, bot 2 at
    /// distance 7 waits 9 + 6 = 15 ticks.
    /// </summary>
    private static int StrafeDwell(int actor, SimScalar distance) =>
        QuietDwell(actor) + (int)SimMath.Clamp((distance - (SimScalar)5) * (SimScalar)3,
            SimScalar.Zero, (SimScalar)12);

    private Vec2 CombatManeuver(SimWorld world, PlayerState player, EnemyState target,
        SimScalar range, Vec2 heading)
    {
        ref BotMovementState m = ref _movement[player.Id];
        // calm means free of root, dash, push and channel.
        bool calm = world.Tick >= player.RootedUntilTick && world.Tick > player.DashEndTick
            && player.PushVelocity.LengthSquared == SimScalar.Zero
            && player.ChannelEffectId == 0;
        SimScalar distance = Vec2.Distance(player.Position, target.Position);
        // A sweep only runs inside the firing band.
        if (!calm || _combatTargets[player.Id] == 0
            || distance < range - SimScalar.One
            || distance > _farRanges[player.Id] + SimScalar.One / (SimScalar)2)
        {
            m.GoalTarget = 0;
            m.NextTick = world.Tick + QuietDwell(player.Id);
            return heading;
        }
        SimScalar personal = CarefulFor(world, player.Id) ? PersonalSpace + SimScalar.One : PersonalSpace;
        // A held maneuver ends on a target change, at its deadline, on arrival within half a unit,
        // or when its goal becomes unsafe or no longer worthwhile. The bot then waits a strafe
        // dwell before another.
        if (m.GoalTarget != 0)
        {
            if (m.GoalTarget != target.Id || world.Tick >= m.DeadlineTick
                || Vec2.Distance(player.Position, m.Goal) <= SimScalar.One / (SimScalar)2
                || !ManeuverSafe(world, player, target, range, m.Goal)
                || !ManeuverWorthwhile(world, player, ref m, personal))
            {
                m.GoalTarget = 0;
                m.NextTick = world.Tick + StrafeDwell(player.Id, distance);
                return heading;
            }
            return _navigation.Toward(player.Position, m.Goal, Tuning.PlayerRadius, false);
        }
        // Any heading takes priority, and the dwell restarts.
        if (heading.LengthSquared > SimScalar.Zero)
        {
            m.NextTick = world.Tick + QuietDwell(player.Id);
            return heading;
        }
        if (m.NextTick == 0) m.NextTick = world.Tick + QuietDwell(player.Id);
        // With no heading, a new sweep is considered only once NextTick is reached.
        if (world.Tick < m.NextTick) return heading;
        m.NextTick = world.Tick + StrafeDwell(player.Id, distance);
        Vec2 away = (player.Position - target.Position).Normalized();
        if (away.LengthSquared == SimScalar.Zero) return heading;
        int baselineExits = OpenEscapeHeadings(player.Position);
        SimScalar spaceNow = AllySpaceDeficit(world, player, player.Position, personal);
        // The sweep is skipped when the bot is not crowded (deficit under 0.5) and roomy (six or
        // more open headings).
        if (spaceNow < ManeuverBenefit && baselineExits >= ManeuverRoomyExits)
            return heading;
        Vec2 bestGoal = player.Position;
        SimScalar bestGap = (SimScalar)(-1);
        int bestSide = 0;
        int bestExits = -1, bestReason = 0;
        // The last strafe side is tried first, or else +1 for even ids and -1 for odd ids; the
        // opposite side is tried second.
        int first = m.StrafeSide != 0 ? m.StrafeSide : ((player.Id & 1) == 0 ? 1 : -1);
        for (int pass = 0; pass < 2; ++pass)
        {
            int direction = first * (pass == 0 ? 1 : -1);
            // The sweep arc scales with the current distance.
            Vec2 sweep = away + away.Perpendicular * (SimScalar)direction
                               * SimMath.Min((SimScalar)7 / (SimScalar)20,
                                             (SimScalar)7 / (SimScalar)4 / distance);
            // The sweep factor is 0.35 up to distance 5 and 1.75 / distance beyond, for example
            // 0.175 at distance 10. The goal stays at the current distance from the target.
            Vec2 goal = target.Position + sweep.Normalized() * distance;
            if (!ManeuverSafe(world, player, target, range, goal)) continue;
            int goalExits = OpenEscapeHeadings(goal);
            // A goal may not lose exits unless it is roomy, and it may not bring the bot inside
            // another ally's personal space.
            if (goalExits < ManeuverRoomyExits && goalExits < baselineExits) continue;
            if (ClosesOnAnotherAlly(world, player, goal, personal)) continue;
            // A goal needs a reason: it cuts the ally space deficit by at least 0.5, or it gains
            // two exits from a cramped start.
            int reason = 0;
            if (spaceNow >= ManeuverBenefit
                && AllySpaceDeficit(world, player, goal, personal)
                   <= spaceNow - ManeuverBenefit)
                reason |= ReasonAllySpace;
            if (baselineExits < ManeuverRoomyExits && goalExits >= baselineExits + ManeuverExitGain)
                reason |= ReasonExits;
            if (reason == 0) continue;
            // gap is the distance to the nearest other living player, capped at PersonalSpace.
            SimScalar gap = PersonalSpace;
            foreach (PlayerState other in world.Players)
                if (other.Alive && other.Id != player.Id)
                    gap = SimMath.Min(gap, Vec2.Distance(goal, other.Position));
            // The first valid side wins unless the second gains two exits over a cramped best, or
            // is not two exits worse and is more than one unit roomier.
            bool exitImproves = bestSide != 0 && bestExits < ManeuverRoomyExits
                && goalExits >= bestExits + ManeuverExitGain;
            bool exitWorse = bestSide != 0 && goalExits < ManeuverRoomyExits
                && bestExits >= goalExits + ManeuverExitGain;
            if (bestSide == 0 || exitImproves || !exitWorse && gap > bestGap + SimScalar.One)
            {
                bestGoal = goal; bestGap = gap; bestSide = direction;
                bestExits = goalExits;
                bestReason = reason;
            }
        }
        // With no valid side, the heading is kept.
        if (bestGap < SimScalar.Zero) return heading;
        m.StrafeSide = bestSide;
        m.Goal = bestGoal;
        m.GoalTarget = target.Id;
        // The maneuver is committed for at most 90 ticks, remembering its side, reason and
        // baseline exits, and the approach lane is dropped.
        m.DeadlineTick = world.Tick + 90;
        m.GoalReason = bestReason;
        m.GoalBaselineExits = baselineExits;
        _approachTargets[player.Id] = 0;
        return _navigation.Toward(player.Position, bestGoal, Tuning.PlayerRadius, false);
    }

    /// A sent move that no longer follows a remembered maneuver or spacing
    /// leg ends that leg.
    private void OwnOptionalMovement(SimWorld world, PlayerCommand sent, ref BotMovementState state)
    {
        PlayerState player = world.FindPlayer(sent.PlayerId);
        if (player == null) return;
        // A move counts as owned only for a free combat bot that is moving, not dashing and under
        // no order anchor.
        bool optionalMovement = _decisions[player.Id].Intent != BotIntent.Combat
            || sent.Move.LengthSquared == SimScalar.Zero || world.Tick < player.RootedUntilTick
            || player.PushVelocity.LengthSquared > SimScalar.Zero || player.ChannelEffectId != 0
            || (sent.Held & Buttons.Dash) != 0 || world.Tick <= player.DashEndTick
            || OrderAnchor(world, player.Id, out Vec2 orderAnchor, out SimScalar orderEdge);
        Vec2 ownedMove = optionalMovement ? Vec2.Zero : sent.Move.Normalized();
        // Keeping a leg requires the sent move to be within about 20 degrees (dot 15/16) of the
        // navigation step toward the leg's goal.
        SimScalar keepLeg = (SimScalar)15 / (SimScalar)16;
        if (state.GoalTarget != 0)
        {
            Vec2 remembered = _navigation.Toward(player.Position, state.Goal, Tuning.PlayerRadius, false);
            if (optionalMovement || remembered.LengthSquared == SimScalar.Zero
                || Vec2.Dot(ownedMove, remembered.Normalized()) < keepLeg)
            { state.GoalTarget = 0; state.NextTick = world.Tick + QuietDwell(player.Id); }
        }
        // Only a leg marked for the next tick is checked.
        if (state.SpaceLegTick == world.Tick + 1)
        {
            Vec2 remembered = _navigation.Toward(player.Position, state.SpaceLegGoal, Tuning.PlayerRadius, false);
            if (optionalMovement || remembered.LengthSquared == SimScalar.Zero
                || Vec2.Dot(ownedMove, remembered.Normalized()) < keepLeg) state.SpaceLegTick = 0;
        }
    }

    /// <summary>
    /// Like SpaceDeficit, but measured against the current positions of living others; for example,
    /// personal 3 with one ally 1 away gives 2.
    /// </summary>
    private static SimScalar AllySpaceDeficit(SimWorld world, PlayerState player, Vec2 at,
        SimScalar personal)
    {
        SimScalar total = SimScalar.Zero;
        foreach (PlayerState other in world.Players)
            if (other.Alive && other.Id != player.Id)
                total += SimMath.Max(SimScalar.Zero, personal - Vec2.Distance(at, other.Position));
        return total;
    }

    /// <summary>
    /// True when the spot enters the personal space of a living ally that the bot is currently
    /// outside.
    /// </summary>
    private static bool ClosesOnAnotherAlly(SimWorld world, PlayerState player, Vec2 at,
        SimScalar personal)
    {
        foreach (PlayerState other in world.Players)
            if (other.Alive && other.Id != player.Id
                && Vec2.Distance(player.Position, other.Position) >= personal
                && Vec2.Distance(at, other.Position) < personal) return true;
        return false;
    }

    private bool ManeuverWorthwhile(SimWorld world, PlayerState player,
        ref BotMovementState state, SimScalar personal)
    {
        // A maneuver without a reason stays worthwhile.
        if (state.GoalReason == 0) return true;
        if (ClosesOnAnotherAlly(world, player, state.Goal, personal)) return false;
        // For ally space, the bot must still be crowded by at least 0.25 and the goal must be no
        // more crowded.
        if ((state.GoalReason & ReasonAllySpace) != 0)
        {
            SimScalar now = AllySpaceDeficit(world, player, player.Position, personal);
            if (now >= ManeuverResolved
                && AllySpaceDeficit(world, player, state.Goal, personal) <= now)
                return true;
        }
        // For exits, the bot must still be cramped and not yet two exits above the baseline, and
        // the goal must offer at least as many exits as here and more than the baseline.
        if ((state.GoalReason & ReasonExits) != 0)
        {
            int now = OpenEscapeHeadings(player.Position);
            if (now < ManeuverRoomyExits && now < state.GoalBaselineExits + ManeuverExitGain)
            {
                int at = OpenEscapeHeadings(state.Goal);
                if (at >= now && at > state.GoalBaselineExits) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only stationary living enemies block. The walk may not pass within their radius plus the
    /// player's, except when the bot is already touching one and stepping away.
    /// </summary>
    private static bool BodiesClear(SimWorld world, PlayerState player, Vec2 goal)
    {
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Alive || enemy.Moving) continue;
            SimScalar clear = enemy.Radius + Tuning.PlayerRadius;
            Vec2 fromPlayer = player.Position - enemy.Position;
            // Stepping away from a body already touching is allowed.
            if (fromPlayer.LengthSquared < clear * clear
                && Vec2.Dot(goal - player.Position, fromPlayer) >= SimScalar.Zero) continue;
            if (Vec2.Distance(Geometry.ClosestPointOnSegment(player.Position, goal, enemy.Position),
                              enemy.Position) < clear) return false;
        }
        return true;
    }

    /// <summary>
    /// ManeuverSafeUnculled over only the threats whose bounds may reach the straight walk to the
    /// goal. Every sample of the walk lies in that box, so the others cannot change the answer.
    /// </summary>
    private bool ManeuverSafe(SimWorld world, PlayerState player, EnemyState target,
        SimScalar range, Vec2 goal)
    {
        Vec2 min = new(SimMath.Min(player.Position.X, goal.X), SimMath.Min(player.Position.Y, goal.Y));
        Vec2 max = new(SimMath.Max(player.Position.X, goal.X), SimMath.Max(player.Position.Y, goal.Y));
        _maneuverThreats.Clear();
        foreach (var threat in _perception.Threats)
            if (threat.MayIntersectTrajectory(min, max, Tuning.PlayerRadius))
                _maneuverThreats.Add(threat);
        return ManeuverSafeUnculled(world, player, target, range, goal, _maneuverThreats);
    }

    private bool ManeuverSafeUnculled(SimWorld world, PlayerState player, EnemyState target,
        SimScalar range, Vec2 goal, IReadOnlyList<BotThreat> threats)
    {
        // The goal must lie between near - 1 and max(near, far) + 0.5 from the target, with a
        // clear path and sight of the target.
        SimScalar distance = Vec2.Distance(goal, target.Position);
        if (distance < range - SimScalar.One
            || distance > SimMath.Max(range, _farRanges[player.Id]) + SimScalar.One / (SimScalar)2) return false;
        if (!_navigation.ClearStep(player.Position, goal - player.Position, Tuning.PlayerRadius)
            || !Sight(world, goal, target.Position)) return false;
        foreach (EnemyState body in world.Enemies)
        {
            if (!body.Alive || body.Moving) continue;
            SimScalar clear = body.Radius + Tuning.PlayerRadius;
            Vec2 fromPlayer = player.Position - body.Position;
            if (fromPlayer.LengthSquared < clear * clear
                && Vec2.Dot(goal - player.Position, fromPlayer) >= SimScalar.Zero) continue;
            if (Vec2.Distance(Geometry.ClosestPointOnSegment(player.Position, goal, body.Position),
                              body.Position) < clear) return false;
        }
        // Other living players must stay at least 1.1 units (11/10) from the walk.
        foreach (PlayerState body in world.Players)
            if (body.Alive && body.Id != player.Id
                && Vec2.Distance(Geometry.ClosestPointOnSegment(player.Position, goal, body.Position),
                                 body.Position) < (SimScalar)11 / (SimScalar)LegLongTicks)
                return false;
        // The sweep's per-tick march must stay clear of every threat it
        // will stand through.
        SimScalar life = PlayerSystem.WalkSpeed(world, player,
            Builds.SheetFor(world, player.Id), MomentumRules.SpeedFactor(world))
            * StrafePace * Tuning.TickSeconds;
        // life is the per-tick distance at half walk pace; a bot that cannot walk never maneuvers.
        if (life <= SimScalar.Zero) return false;
        if (threats.Count == 0) return true;
        Vec2 route = goal - player.Position;
        SimScalar spanned = route.Length;
        // Samples cover the walk plus six ticks standing at the goal, with the walk capped at 90
        // ticks. For example, 1.5 units at 0.1 per tick gives a stride of 16 and samples ticks 0
        // to 22.
        int stride = SimMath.Min(90, (int)(spanned / life) + 1);
        Element bodyElement = WardenRules.ClassElementOf(world, player.Id);
        bool novaPresent = false;
        foreach (var threat in threats)
            if (threat.Nova.Present) { novaPresent = true; break; }
        for (int tick = 0; tick <= stride + 6; ++tick)
        {
            int sample = world.Tick + tick;
            SimScalar covered = life * (SimScalar)tick;
            // The sample position moves along the route until it is covered, or once the route is
            // no longer than a fixed raw threshold, and is the goal after that.
            Vec2 at = player.Position + (spanned > covered && spanned > SimScalar.FromRaw(4294L)
                ? route * (covered / spanned) : route);
            BotNovaCover cover = default;
            // Nova cover is computed per sample only when some threat has a nova.
            if (novaPresent) BotProtection.Cover(threats, sample, out cover);
            // Any active threat that the sample would penetrate fails the goal.
            foreach (var threat in threats)
                if (sample >= threat.LiveTick && sample < threat.EndTick
                    && BotProtection.PenetrationPrepared(threat, at, Tuning.PlayerRadius, sample,
                        bodyElement, cover) > SimScalar.Zero) return false;
        }
        return true;
    }

    /// Turns a retreat heading away from a crowd of visible enemies toward
    /// the neighbouring direction with the most clearance.
    private Vec2 RetreatFromCrowd(SimWorld world, PlayerState player, EnemyState target,
        SimScalar range, Vec2 heading, bool escapeCrowd)
    {
        // Clearance is the smallest gap between the point and a crowd enemy's body edge, capped at
        // range.
        SimScalar Clearance(Vec2 point)
        {
            SimScalar result = range;
            foreach (var enemy in _retreatEnemies)
                result = SimMath.Min(result,
                    Vec2.Distance(point, enemy.Position) - enemy.Radius - Tuning.PlayerRadius);
            return result;
        }

        ref BotMovementState m = ref _movement[player.Id];
        // Outside escape mode, a zero heading needs no help and releases the veto.
        if (!escapeCrowd && heading.LengthSquared == SimScalar.Zero)
        {
            m.CrowdVetoTarget = 0;
            return heading;
        }
        _retreatEnemies.Clear();
        // The crowd is every targetable, non-obstacle, visible enemy within twice the range
        // (squared 4 * range²).
        foreach (EnemyState enemy in world.Enemies)
            if (enemy.Targetable && !EnemyKinds.IsObstacle(enemy.Kind)
                && (enemy.Position - player.Position).LengthSquared < range * range * (SimScalar)4
                && Sight(world, player.Position, enemy.Position))
                _retreatEnemies.Add(enemy);
        // A direction vetoed on this tick or the previous one for the same target is being held.
        bool holdingDirection = m.CrowdVetoTarget == target.Id
                                && m.CrowdVetoTick >= world.Tick - 1;
        // Two enemies make a crowd; one is enough while a direction is held.
        if (_retreatEnemies.Count < (holdingDirection ? 1 : 2))
        {
            m.CrowdVetoTarget = 0;
            return heading;
        }
        SimScalar currentClearance = Clearance(player.Position);
        SimScalar headingClearance = Clearance(player.Position + heading);
        // The heading stands if it does not lose clearance (it needs 0.25 more while holding) or
        // if it reaches full range clearance.
        if (heading != Vec2.Zero
            // Holding a committed direction needs a quarter unit more clearance.
            && (headingClearance >= currentClearance + (holdingDirection
                ? SimScalar.One / (SimScalar)4 : SimScalar.Zero)
                || headingClearance >= range))
        {
            m.CrowdVetoTarget = 0;
            return heading;
        }

        // The fallback search tries eight unit steps from the id offset. Outside escape mode,
        // steps toward the target or losing sight of it are skipped. Only a clearance strictly
        // better than here wins; otherwise the bot stands.
        Vec2 fallback = Vec2.Zero;
        SimScalar fallbackClearance = currentClearance;
        Vec2 toTarget = player.Position - target.Position;
        for (int offset = 0; offset < SpacingDirections.Length; ++offset)
        {
            Vec2 candidate = SpacingDirections[(offset + player.Id * 2) % SpacingDirections.Length];
            if (!escapeCrowd && Vec2.Dot(candidate, toTarget) < SimScalar.Zero) continue;
            if (!_navigation.ClearStep(player.Position, candidate, Tuning.PlayerRadius)) continue;
            Vec2 point = player.Position + candidate;
            if (!escapeCrowd && !Sight(world, point, target.Position)) continue;
            SimScalar clearance = Clearance(point);
            // A committed escape direction gets a small tiebreak.
            if (holdingDirection && candidate == m.CrowdVetoDirection)
                clearance += SimScalar.One / (SimScalar)LegLongTicks;
            if (clearance > fallbackClearance) { fallback = candidate; fallbackClearance = clearance; }
        }
        // The veto is recorded even when the fallback is zero.
        m.CrowdVetoTarget = target.Id;
        m.CrowdVetoTick = world.Tick;
        m.CrowdVetoDirection = fallback;
        return fallback;
    }

    private Vec2 PreserveRetreatExits(SimWorld world, PlayerState player, EnemyState target,
        SimScalar range, Vec2 heading)
    {
        ref BotMovementState m = ref _movement[player.Id];
        // A committed exit is still valid when it names the same target, was used this tick or
        // last, and has not expired.
        bool committed = m.ExitDirection != Vec2.Zero && m.ExitTarget == target.Id
                         && m.ExitTick >= world.Tick - 1 && world.Tick < m.ExitUntil;
        if (!committed) m.ExitDirection = Vec2.Zero;
        if (heading == Vec2.Zero) { m.ExitDirection = Vec2.Zero; return heading; }

        Vec2 away = heading.Normalized();
        // Exits are counted one unit ahead along the retreat. A roomy count with no commitment
        // needs no change.
        int baseExits = OpenEscapeHeadings(player.Position + away);
        if (baseExits >= ManeuverRoomyExits && !committed) return heading;
        _retreatEnemies.Clear();
        foreach (EnemyState enemy in world.Enemies)
            if (enemy.Targetable && !EnemyKinds.IsObstacle(enemy.Kind)
                && (enemy.Position - player.Position).LengthSquared < range * range * (SimScalar)4
                && Sight(world, player.Position, enemy.Position))
                _retreatEnemies.Add(enemy);
        // here is the clearance from the crowd at the current spot. Unlike RetreatFromCrowd it is
        // uncapped, and with no crowd it is the maximum value.
        SimScalar here = Clearance(player.Position);

        // A step is valid when its path is clear, the target is in sight from its end, clearance
        // does not drop, and the walk never comes closer to a crowd body than the smaller of its
        // current distance and touching distance.
        bool ExitStepValid(Vec2 direction)
        {
            Vec2 end = player.Position + direction;
            if (!_navigation.ClearStep(player.Position, direction, Tuning.PlayerRadius)
                || !Sight(world, end, target.Position) || Clearance(end) < here) return false;
            // The whole segment, not only its endpoint, must keep clear of each body.
            foreach (EnemyState enemy in _retreatEnemies)
            {
                SimScalar clear = enemy.Radius + Tuning.PlayerRadius;
                SimScalar startDistance = Vec2.Distance(player.Position, enemy.Position);
                if (Vec2.Distance(Geometry.ClosestPointOnSegment(player.Position, end, enemy.Position),
                                  enemy.Position) < SimMath.Min(startDistance, clear))
                    return false;
            }
            return true;
        }

        SimScalar Clearance(Vec2 point)
        {
            SimScalar clearance = SimScalar.MaxValue;
            foreach (EnemyState enemy in _retreatEnemies)
                clearance = SimMath.Min(clearance,
                    Vec2.Distance(point, enemy.Position) - enemy.Radius - Tuning.PlayerRadius);
            return clearance;
        }

        // A valid commitment is confirmed and reused. An invalid one is dropped, and if the base
        // is roomy the heading stands.
        if (committed)
        {
            if (ExitStepValid(m.ExitDirection)) { m.ExitTick = world.Tick; return m.ExitDirection; }
            m.ExitDirection = Vec2.Zero;
            if (baseExits >= ManeuverRoomyExits) return heading;
        }
        // Unit sidesteps perpendicular to the retreat are tried, strafe side first. One must add
        // two exits over the base and beat the best so far.
        int side = m.StrafeSide != 0 ? m.StrafeSide : ((player.Id & 1) == 0 ? 1 : -1);
        Vec2 best = heading;
        int bestExits = baseExits;
        for (int pass = 0; pass < 2; ++pass)
        {
            Vec2 candidate = away.Perpendicular * (SimScalar)side * (SimScalar)(pass == 0 ? 1 : -1);
            if (!ExitStepValid(candidate)) continue;
            int exits = OpenEscapeHeadings(player.Position + candidate);
            if (exits >= baseExits + ManeuverExitGain && exits > bestExits) { best = candidate; bestExits = exits; }
        }
        // A chosen sidestep is committed for 15 ticks.
        if (best != heading)
        {
            m.ExitDirection = best; m.ExitTarget = target.Id;
            m.ExitTick = world.Tick; m.ExitUntil = world.Tick + ExitLegTicks;
        }
        return best;
    }

    /// <summary>
    /// Counts the directions, out of eight, that have a clear two-unit step from the point, giving
    /// 0 to 8.
    /// </summary>
    private int OpenEscapeHeadings(Vec2 point)
    {
        int result = 0;
        foreach (Vec2 direction in SpacingDirections)
            if (_navigation.ClearStep(point, direction * (SimScalar)2, Tuning.PlayerRadius))
                result++;
        return result;
    }

    /// <summary>
    /// Outside any door zone the bot stays put. Inside one it moves to the nearest of four points
    /// one unit past each edge of that zone (keeping the other coordinate) that lies in no zone and
    /// is clear and reachable, or else stays.
    /// </summary>
    private Vec2 WaitingGoal(SimWorld world, Vec2 position)
    {
        int zone = StandVote.ZoneOf(position, world.Run.DoorZones);
        if (zone == -1) return position;
        Box door = world.Run.DoorZones[zone];
        Vec2 best = position;
        SimScalar bestDistance = SimScalar.MaxValue;
        for (int side = 0; side < 4; ++side)
        {
            Vec2 candidate = side switch
            {
                0 => new(position.X, door.Min.Y - SimScalar.One),
                1 => new(position.X, door.Max.Y + SimScalar.One),
                2 => new(door.Min.X - SimScalar.One, position.Y),
                _ => new(door.Max.X + SimScalar.One, position.Y)
            };
            SimScalar distance = (candidate - position).LengthSquared;
            if (distance >= bestDistance || StandVote.ZoneOf(candidate, world.Run.DoorZones) != -1
                || !_navigation.ClearStep(candidate, Vec2.Zero, Tuning.PlayerRadius)
                || _navigation.Toward(position, candidate, Tuning.PlayerRadius, false).LengthSquared ==
                   SimScalar.Zero) continue;
            best = candidate;
            bestDistance = distance;
        }
        return best;
    }


    private Vec2 ReadyGoal(SimWorld world, PlayerState player, int rank)
    {
        // Used as a bot's goal when it has no target while the director's wave is negative. The
        // room's heart is a circle bound's centre, or the centre of the walls' bounding box when
        // there is no bound, and otherwise the origin.
        Vec2 heart = world.Room.Bound is Circle bound ? bound.Centre : Vec2.Zero;
        if (world.Room.Bound is null && world.Room.Walls.Count > 0)
        {
            Vec2 min = world.Room.Walls[0].Min, max = world.Room.Walls[0].Max;
            foreach (Box wall in world.Room.Walls)
            {
                min = new(SimMath.Min(min.X, wall.Min.X), SimMath.Min(min.Y, wall.Min.Y));
                max = new(SimMath.Max(max.X, wall.Max.X), SimMath.Max(max.Y, wall.Max.Y));
            }
            heart = (min + max) / (SimScalar)2;
        }
        Vec2 spawn = world.Run.Arena.PlayerSpawn;
        // The bots line up facing from the spawn into the room, using +Y when the spawn and heart
        // coincide.
        Vec2 fromEntrance = (heart - spawn).Normalized();
        if (fromEntrance.LengthSquared == SimScalar.Zero) fromEntrance = new(SimScalar.Zero, SimScalar.One);
        Vec2 across = fromEntrance.Perpendicular;
        // originalRank is the player's index in world order, placed with SpreadAround as at spawn.
        int originalRank = 0;
        for (int i = 0; i < world.Players.Count; ++i)
            if (world.Players[i].Id == player.Id) { originalRank = i; break; }
        Vec2 spawnOffset = PlayerSystem.SpreadAround(Vec2.Zero, originalRank, world.Players.Count);
        SimScalar alongSpawn = Vec2.Dot(spawnOffset, across);
        SimScalar intoRoom = Vec2.Dot(spawnOffset, fromEntrance);
        // rank counts the other bots with a smaller across coordinate. Ties go to the larger depth
        // when the coordinate is positive and to the smaller depth otherwise, then to the lower
        // id.
        rank = 0;
        for (int i = 0; i < world.Players.Count; ++i)
        {
            PlayerState other = world.Players[i];
            if (other.Id == player.Id || !Contains(other.Id)) continue;
            Vec2 otherOffset = PlayerSystem.SpreadAround(Vec2.Zero, i, world.Players.Count);
            SimScalar otherAlong = Vec2.Dot(otherOffset, across);
            SimScalar otherInto = Vec2.Dot(otherOffset, fromEntrance);
            if (otherAlong < alongSpawn || otherAlong == alongSpawn &&
                (alongSpawn > SimScalar.Zero ? otherInto > intoRoom : otherInto < intoRoom) ||
                otherAlong == alongSpawn && otherInto == intoRoom && other.Id < player.Id) rank++;
        }
        // Columns are 3.5 units apart and centred on the bot count; for example, three bots stand
        // at -3.5, 0 and 3.5.
        SimScalar columns = ((SimScalar)rank - (SimScalar)(Count - 1) / (SimScalar)2) * (SimScalar)7 / (SimScalar)2;
        // Depths of 5 to 8 units into the room are tried. The first that is outside door zones,
        // clear, and reachable (or already within half a unit) wins; otherwise the bot stays.
        for (int depth = 0; depth < 4; ++depth)
        {
            Vec2 candidate = spawn + fromEntrance * (SimScalar)(5 + depth) + across * columns;
            if (StandVote.ZoneOf(candidate, world.Run.DoorZones) == -1
                && _navigation.ClearStep(candidate, Vec2.Zero, Tuning.PlayerRadius)
                && (Vec2.Distance(player.Position, candidate) < SimScalar.One / (SimScalar)2
                    || _navigation.Toward(player.Position, candidate, Tuning.PlayerRadius, false).LengthSquared > SimScalar.Zero))
                return candidate;
        }
        return player.Position;
    }
    private static int RallyBody(SimWorld world, BotOrder order)
    {
        // Only an obeyed rally names a body, and downed players count only within the order radius
        // of the spot.
        if (order.Callout != Callout.Rally || !order.Obeyed(world.Tick)) return 0;
        // The downed player nearest the rally spot, lowest id on ties.
        PlayerState nearest = null;
        SimScalar distance = SimScalar.MaxValue;
        SimScalar radius = Tuning.CalloutOrderRadius * Tuning.CalloutOrderRadius;
        foreach (var candidate in world.Players)
        {
            if (candidate.Alive) continue;
            SimScalar value = (candidate.Position - order.Spot).LengthSquared;
            if (value > radius) continue;
            if (nearest == null || value < distance || value == distance && candidate.Id < nearest.Id)
            {
                nearest = candidate;
                distance = value;
            }
        }
        return nearest == null ? 0 : nearest.Id;
    }

    /// <summary>
    /// True during a fight under a rally that applies to the bot, unless the bot's cautious flag is
    /// set.
    /// </summary>
    private bool Rallied(SimWorld world, int actor)
    {
        BotOrder order = _orders.Current;
        return order.Callout == Callout.Rally && order.AppliesTo(actor, world.Tick)
            && world.Run?.Phase == RoomPhase.Fighting
            && !_movement[actor].OrderCautious;
    }

    /// <summary>
    /// Finds the nearest targetable enemy ahead whose body crosses the walk to the goal. The detour
    /// is a point beside it at its radius plus the player radius plus 0.5, on the side the bot is
    /// already on; on an exact tie, even ids take the negative side.
    /// </summary>
    private static Vec2 AroundBodies(SimWorld world, PlayerState player, Vec2 goal)
    {
        EnemyState nearest = null;
        SimScalar nearestDistance = SimScalar.MaxValue;
        foreach (EnemyState body in world.Enemies)
        {
            if (!body.Targetable) continue;
            SimScalar clear = body.Radius + Tuning.PlayerRadius;
            SimScalar distance = (body.Position - player.Position).LengthSquared;
            if (distance >= nearestDistance || Vec2.Dot(body.Position - player.Position,
                goal - player.Position) <= SimScalar.Zero) continue;
            if ((Geometry.ClosestPointOnSegment(player.Position, goal, body.Position)
                - body.Position).LengthSquared >= clear * clear) continue;
            nearest = body; nearestDistance = distance;
        }
        if (nearest == null) return goal;
        Vec2 direction = (goal - player.Position).Normalized();
        Vec2 side = direction.Perpendicular;
        if (Vec2.Dot(player.Position - nearest.Position, side) < SimScalar.Zero ||
            Vec2.Dot(player.Position - nearest.Position, side) == SimScalar.Zero && (player.Id & 1) == 0)
            side = -side;
        return nearest.Position + side
            * (nearest.Radius + Tuning.PlayerRadius + SimScalar.One / (SimScalar)2);
    }

    /// <summary>
    /// A rally anchors at its spot, and a retreat anchors at the caller's current position when the
    /// caller is found. Both use the order radius minus a player radius as the edge.
    /// </summary>
    private bool OrderAnchor(SimWorld world, int actor, out Vec2 anchor, out SimScalar edge)
    {
        anchor = default; edge = default;
        if (Rallied(world, actor))
        {
            anchor = _orders.Current.Spot;
            edge = Tuning.CalloutOrderRadius - Tuning.PlayerRadius;
            return true;
        }
        PlayerState called = Retreating(world, actor)
            ? world.FindPlayer(_orders.Current.Caller) : null;
        if (called == null) return false;
        anchor = called.Position;
        edge = Tuning.CalloutOrderRadius - Tuning.PlayerRadius;
        return true;
    }

    /// <summary>
    /// Retreat orders bind only during fights.
    /// </summary>
    private bool Retreating(SimWorld world, int actor)
    {
        BotOrder order = _orders.Current;
        return order.Callout == Callout.Retreat && order.AppliesTo(actor, world.Tick)
            && world.Run?.Phase == RoomPhase.Fighting;
    }

    /// <summary>
    /// Careful orders bind in any phase.
    /// </summary>
    private bool CarefulFor(SimWorld world, int actor)
    {
        BotOrder order = _orders.Current;
        return order.Callout == Callout.Careful && order.AppliesTo(actor, world.Tick);
    }

    private Vec2 SafeOrderGoal(SimWorld world, Vec2 goal, Vec2 centre, SimScalar radius, Vec2 prefer, out bool safe)
    {
        var threats = _perception.Threats;
        safe = true;
        // A goal that is not doomed is returned as safe.
        if (!BotSurvival.Doomed(threats, goal, world.Tick)) return goal;
        bool found = false;
        Vec2 best = goal;
        SimScalar bestDistance = SimScalar.Zero;
        // Try rings from the edge inward and keep the safe spot nearest the preference.
        for (int attempt = 3; attempt >= 1; --attempt)
            foreach (Vec2 outward in CarefulRing)
            {
                // Three rings at the full, two-thirds and one-third radius, eight points each; on
                // ties the earlier point is kept.
                Vec2 candidate = centre + outward * (radius * (SimScalar)attempt / (SimScalar)3);
                if (!_navigation.ClearStep(candidate, Vec2.Zero, Tuning.PlayerRadius) ||
                    BotSurvival.Doomed(threats, candidate, world.Tick)) continue;
                SimScalar distance = Vec2.Distance(candidate, prefer);
                if (!found || distance < bestDistance)
                { best = candidate; bestDistance = distance; found = true; }
            }
        // When safe is false, the original goal is returned.
        safe = found;
        return best;
    }

    /// Moves a goal inside the careful zone out to its edge.
    private Vec2 OutsideCareful(Vec2 goal)
    {
        Vec2 centre = _orders.Current.Spot;
        // The edge is the order radius plus a player radius. A goal at the centre is pushed along
        // +X, and if the clamped point is blocked each ring direction is tried in order.
        SimScalar edge = Tuning.CalloutOrderRadius + Tuning.PlayerRadius;
        if (Vec2.Distance(goal, centre) >= edge) return goal;
        Vec2 outward = (goal - centre).Normalized();
        if (outward.LengthSquared == SimScalar.Zero) outward = CarefulRing[0];
        Vec2 clamped = centre + outward * edge;
        if (_navigation.ClearStep(clamped, Vec2.Zero, Tuning.PlayerRadius)) return clamped;
        foreach (Vec2 direction in CarefulRing)
        {
            clamped = centre + direction * edge;
            if (_navigation.ClearStep(clamped, Vec2.Zero, Tuning.PlayerRadius)) return clamped;
        }
        return goal;
    }

    /// <summary>
    /// Hysteresis on health: the bot becomes cautious below 35 percent and recovers at 50 percent
    /// or more. For example, with maximum 200 it becomes cautious under 70 and recovers at 100.
    /// </summary>
    private static bool Cautious(PlayerState p, ref BotMovementState m)
    {
        SimScalar percent = p.Health * (SimScalar)100, maximum = p.MaxHealth;
        if (m.OrderCautious) { if (percent >= maximum * (SimScalar)50) m.OrderCautious = false; }
        else if (percent < maximum * (SimScalar)35) m.OrderCautious = true;
        return m.OrderCautious;
    }

    /// Fire along the committed unit line when its first body is the named
    /// demolition target.
    private Vec2 BarrelHeading(SimWorld world, PlayerState player, BotOrder order, out bool canShoot)
    {
        canShoot = false;
        // Only a projectile ability in slot 0 can shoot a barrel.
        AbilityId ability = player.Slots[0];
        if (ability == AbilityId.None) return Vec2.Zero;
        AbilityDef def = AbilityCatalog.Get(ability);
        if (def.Body != Body.Projectile) return Vec2.Zero;

        Vec2 range = order.Spot - player.Position;
        if (range.LengthSquared < (SimScalar)9)
            // Too close to the barrel's blast: back off first.
            return _navigation.Retreat(player.Position, order.Spot, Tuning.PlayerRadius,
                (SimScalar)3 + Tuning.PlayerRadius);

        // The shot is modelled with the Area stat as its radius, and with its travel budget (or
        // speed times duration) as its length.
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        SimScalar baseRange = def.Radius;
        var statContext = new StatContext(Kits.ElementOf(world, player, def), def.Id,
            0, ReactedState.None, StatusKind.None);
        SimScalar shotRange = sheet.Value(StatId.Area, baseRange, statContext);
        Vec2 shootDir = range.Normalized();
        Vec2 origin = CastingSystem.ProjectileSpawn(world, player, shootDir, shotRange);
        Vec2 end = origin + shootDir * (def.Reach > SimScalar.Zero
            ? def.TravelBudget(shotRange) : def.Speed * def.Duration);
        // The shot counts only when BarrelAtImpact returns -1 - order.Target, for example 2 for
        // target -3. The bot then stands still and fires once it is unrooted and slot 0 is off
        // cooldown.
        if (Collision.SweepHitsWall(world.Room, origin, end, shotRange, out Vec2 shotImpact,
                false, RoomSolids.Live(world))
            && Demolition.BarrelAtImpact(world, origin, shotImpact,
                   shotRange + SimScalar.FromRaw(42950L)) == -1 - order.Target)
        {
            canShoot = world.Tick >= player.RootedUntilTick
                       && world.Tick >= player.CooldownReadyTick[0];
            return Vec2.Zero;
        }
        // Otherwise the bot walks toward the barrel spot.
        return _navigation.Toward(player.Position, order.Spot, Tuning.PlayerRadius, false);
    }

    private EnemyState Target(SimWorld world, PlayerState player)
    {
        // Caution blocks attack orders.
        bool caution = Cautious(player, ref _movement[player.Id]);
        bool bossWindow = world.Boss != null && world.Boss.InTomeWindow;
        BotOrder order = _orders.Current;
        // An attack order wins when its enemy is targetable, matches the boss tome window, and is
        // either visible or reachable. A new focus resets the visibility timer.
        if (!caution && order.Callout == Callout.Attack && order.AppliesTo(player.Id, world.Tick)
            && world.FindEnemy(order.Target) is { Targetable: true } focused
            && bossWindow == (focused.Kind == EnemyKind.Tome)
            && (Sight(world, player.Position, focused.Position)
                || _navigation.Toward(player.Position, focused.Position,
                    Tuning.PlayerRadius, false).LengthSquared > SimScalar.Zero))
        {
            ref BotMovementState movement = ref _movement[player.Id];
            if (movement.FocusTarget != focused.Id) movement.FocusVisibleUntilTick = 0;
            movement.FocusTarget = focused.Id;
            return focused;
        }
        // Otherwise the bot picks among targetable non-obstacles that match the tome window,
        // preferring visible ones, then the nearest, then the lowest id.
        EnemyState result = null;
        SimScalar resultDistance = SimScalar.MaxValue;
        bool resultSeen = false;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Targetable || EnemyKinds.IsObstacle(enemy.Kind)
                || bossWindow != (enemy.Kind == EnemyKind.Tome)) continue;
            Vec2 delta = enemy.Position - player.Position;
            SimScalar distance = delta.LengthSquared;
            bool seen = Sight(world, player.Position, enemy.Position);
            if (result == null || seen && !resultSeen ||
                seen == resultSeen && (distance < resultDistance || distance == resultDistance && enemy.Id < result.Id))
            { result = enemy; resultDistance = distance; resultSeen = seen; }
        }
        ref BotMovementState live = ref _movement[player.Id];
        // Lock: a remembered enemy that is still valid and either visible or seen within the last
        // six ticks is kept, unless it is more than half a unit farther than the best pick.
        EnemyState remembered = world.FindEnemy(live.FocusTarget);
        bool hadLock = remembered != null && remembered.Targetable
            && !EnemyKinds.IsObstacle(remembered.Kind)
            && bossWindow == (remembered.Kind == EnemyKind.Tome);
        bool rememberedVisible = hadLock && Sight(world, player.Position,
            remembered.Position);
        bool candidateVisible = resultSeen;
        if (result != null && hadLock && (rememberedVisible || world.Tick < live.FocusVisibleUntilTick)
            && Vec2.Distance(player.Position, remembered.Position)
               <= Vec2.Distance(player.Position, result.Position) + SimScalar.One / (SimScalar)2)
        { result = remembered; candidateVisible = rememberedVisible; }
        int? previous = live.FocusTarget;
        int? selected = result?.Id;
        // Changing focus resets the timer, and a visible pick extends it by six ticks.
        if (selected != previous) live.FocusVisibleUntilTick = 0;
        if (result != null && candidateVisible)
            live.FocusVisibleUntilTick = world.Tick + 6;
        live.FocusTarget = result != null ? result.Id : 0;
        return result;
    }

    /// <summary>
    /// Line of sight needs both the room walls and every live room solid to leave the segment
    /// clear.
    /// </summary>
    internal static bool Sight(SimWorld world, Vec2 from, Vec2 to)
    {
        if (!Collision.LineOfSight(world.Room, from, to)) return false;
        // Live room solids block sight as well as walls.
        foreach (Obb obb in RoomSolids.Live(world))
            if (Geometry.SegmentHitsObb(from, to, SimScalar.Zero, obb, out _))
                return false;
        return true;
    }

    /// <summary>
    /// Cap handed to the combat band; it defaults to the policy's default and may be changed
    /// between calls.
    /// </summary>
    public SimScalar FiringDistanceCap { get; set; } = BotCombatPolicy.DefaultFiringDistanceCap;
}
