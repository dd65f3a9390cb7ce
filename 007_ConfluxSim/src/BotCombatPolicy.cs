/*
 * Decides how a bot fights in the simulation. It works out where the bot stands: an engagement
 * band of distances and a seat during boss phases (a warden dome, the standing lich's centre, or a
 * spot behind a venting forge boss). It also works out which buttons it presses each tick.
 * ButtonsFor is the main entry. It presses recasts first, then may take a Frost Nova escape.
 * Otherwise it builds a mask of candidate skills and the ultimate through Classify, BestAreaPoint
 * and Fires, lets BotAimMemory pace the opening, and lets ReactionOpening hold a payload for a
 * setup before the basic is added. BotAimMemory carries per-player opening and reaction state
 * across ticks. Callers can then strip casts with RetreatButtons or ProtectPartyFromBarrels.
 */
namespace Conflux.Sim;

using System;
internal static partial class BotCombatPolicy
{
    /// <summary>
    /// Four distances produced by Band. Far is never below Near, and ApproachStart sits above Far.
    /// With no close-range tool the band gives start = Far + 1.5 and stop = Far - 1; otherwise
    /// start = Far + 0.5 and stop = Far.
    /// </summary>
    internal readonly struct EngagementBand
    {
        internal readonly SimScalar Near;
        internal readonly SimScalar Far;
        internal readonly SimScalar ApproachStart;
        internal readonly SimScalar ApproachStop;
        internal EngagementBand(
            SimScalar near,
            SimScalar far,
            SimScalar start,
            SimScalar stop)
        {
            Near = near;
            Far = far;
            ApproachStart = start;
            ApproachStop = stop;
        }
    }
    /// <summary>
    /// Cosine of the shield half arc after converting degrees to radians. MatchingShieldBlocks
    /// compares it with the dot product over length, so a spawn point counts as in front of the
    /// shield when its angle from the enemy's facing is within the half arc.
    /// </summary>
    private static readonly SimScalar ShieldArcCos = SimMath.Cos(
        Tuning.ShieldHalfArc * SimMath.Pi / 180);
    /// <summary>
    /// A flight time of 0.85 seconds. It caps the firing distance of projectile basics at speed
    /// times this budget, and it caps the lead time used in LeadProjectile.
    /// </summary>
    private static readonly SimScalar FlightBudgetSeconds = (SimScalar)85 / 100;
    /// <summary>
    /// How many hittable enemies must overlap the circle of PlayerRadius plus CloseThreatGap around
    /// the body for it to count as swarmed when deciding the ultimate.
    /// </summary>
    private const int SwarmedBy = 3;
    private const int LanceCrowd = 3;
    /// <summary>
    /// Enemies inside the ultimate's reach that fire it with no other condition; fewer hits need a
    /// boss, elite, swarm or room-clearing reason.
    /// </summary>
    private const int UltimateCrowd = 5;
    /// <summary>
    /// Upper bound on other enemies tried as area aim points in BestAreaPoint; it is also the size
    /// of the stack buffer, so the scan stops once this many are gathered.
    /// </summary>
    private const int ClusterEnemies = 12;
    /// <summary>
    /// A reaction setup slot must come ready within this many ticks for the payload to be held back
    /// for it.
    /// </summary>
    private const int ReactionMaxTicks = 60;
    internal static readonly SimScalar DefaultFiringDistanceCap = 12;
    /// <summary>
    /// Upper bound on the near edge of the band: Band clamps the close range into [1, DefaultNear].
    /// </summary>
    internal static readonly SimScalar DefaultNear = 5;
    /// <summary>
    /// How far from the forge boss's centre the punish seat lies, on the side opposite its facing.
    /// </summary>
    private static readonly SimScalar BackConeSeatDistance = 7;
    /// <summary>
    /// Cosine threshold for the rear cone: a body whose direction from the boss has a dot product
    /// with the seat direction below this is still outside and owes the seat.
    /// </summary>
    private static readonly SimScalar BackConeSeatCos = SimScalar.FromRaw(3037000500L);
    /// <summary>
    /// Seconds a slot must stay ready before Fires accepts it on any single hit.
    /// </summary>
    private static readonly SimScalar PatienceSeconds = 3;
    /// <summary>
    /// Edge-to-edge gap (centre distance minus both radii) under which an enemy counts as a close
    /// threat. It also widens the swarm circle around the body.
    /// </summary>
    private static readonly SimScalar CloseThreatGap = 2;
    /// <summary>
    /// Statuses whose damage modifiers must not be penalties for a basic
    /// attack to count as a finish.
    /// </summary>
    private static readonly StatusKind[] CleanupStatuses =
    {
        StatusKind.Burn, StatusKind.Chill, StatusKind.Shocked,
        StatusKind.Blind, StatusKind.Volatile, StatusKind.Brittle,
    };
    /// <summary>
    /// How far you shoot from: half the basic reach under the cap, and no
    /// farther than a projectile basic travels within the flight budget.
    /// </summary>
    internal static SimScalar FiringDistance(PlayerState player, SimScalar cap)
    {
        // Starts from half the basic reach, capped. For example, with cap 12 and a basic reach of
        // 16 the start is 8.
        SimScalar distance = SimMath.Min(cap, Tuning.BasicReach / 2);
        // An empty basic slot leaves only the reach and cap limits.
        if (player.Slots[0] is not AbilityId.None)
        {
            AbilityDef basic = AbilityCatalog.Get(player.Slots[0]);
            // A projectile basic also cannot fire from farther than it flies within the budget. At
            // speed 6 the limit is 6 × 0.85 = 5.1, so the 8 above becomes 5.1. Other bodies, or a
            // speed of zero, keep the reach-based distance.
            if (basic.Body == Body.Projectile && basic.Speed > 0)
            {
                distance = SimMath.Min(
                    distance, basic.Speed * FlightBudgetSeconds);
            }
        }
        return distance;
    }
    /// <summary>
    /// The bands the pursuit steers between. A ready close-range slot sets
    /// where you fight; otherwise the band runs out to the firing distance.
    /// </summary>
    internal static EngagementBand Band(
        SimWorld world,
        PlayerState player,
        SimScalar firingCap)
    {
        // Any standing boss pulls the outer edge to one unit inside the lich dome radius, whatever
        // the caller's cap.
        if (world.Boss != null && world.Boss.Standing)
        {
            firingCap = SimMath.Min(firingCap, Tuning.LichStandDomeRadius - 1);
        }
        // SimScalar.MaxValue here means no close-range tool is ready; the checks below use that
        // value as the marker.
        SimScalar near = CloseRange(world, player);
        // Clamps the near edge into [1, DefaultNear]: a close range of 3 gives 3, 0.2 gives 1, and
        // MaxValue gives 5.
        SimScalar from = SimMath.Max(
            1, SimMath.Min(DefaultNear, near));
        // The far edge never falls below the near edge, so a very short firing distance collapses
        // the band to one point.
        SimScalar far = SimMath.Max(
            from, FiringDistance(player, firingCap));
        // With no close tool and a real spread, the band runs from near to the firing distance
        // with hysteresis. For example, from 5 and far 8 give (5, 8, 9.5, 7).
        if (near == SimScalar.MaxValue && far > from)
        {
            return new EngagementBand(from, far, far + (SimScalar)3 / 2, far - 1);
        }
        // Otherwise the fight distance is the close range itself (at least 1). It can exceed Near:
        // a close range of 7 gives from 5 and a band of (5, 7, 7.5, 7). With no close tool and far
        // equal to from, it stays at from.
        SimScalar engage = near == SimScalar.MaxValue
            ? from
            : SimMath.Max(1, near);
        return new EngagementBand(
            from, engage,
            engage + (SimScalar)1 / 2, engage);
    }

    /// <summary>
    /// Asks for a punish seat with no party bots, so every other living player counts as a human
    /// whose dome is taken if they stand in it.
    /// </summary>
    internal static bool PunishSeat(
        SimWorld world, PlayerState player, out Vec2 seat)
    {
        return PunishSeatFor(world, player, out seat, 0);
    }
    /// <summary>
    /// Checks three seat kinds in a fixed order: a warden dome phase, then a standing lich, then a
    /// venting forge boss. True means the body should move to seat; false leaves seat at its
    /// default.
    /// </summary>
    internal static bool PunishSeatFor(
        SimWorld world, PlayerState player, out Vec2 seat, int partyBots)
    {
        seat = default;
        WardenState warden = world.Warden;
        // During a hold or rift step, the dome answer is final and no boss seat is considered;
        // outside those stages a warden with domes falls through to the boss checks.
        if (warden != null && warden.HoldDomes.Count > 0)
        {
            if (warden.InHold
                || warden.Ai.State.Stage == AiStage.RiftStep)
            {
                return DomeSeatFor(world, player, out seat, partyBots);
            }
        }
        BossState boss = world.Boss;
        // The boss's enemy may be gone; both a missing boss and a missing enemy return false.
        EnemyState bossEnemy = boss == null
            ? null
            : world.FindEnemy(boss.EnemyId);
        if (bossEnemy == null)
        {
            return false;
        }
        // For the lich the seat is its centre, owed only while the body is more than one unit
        // short of the dome radius from it.
        if (boss.Kind == EnemyKind.CatacombBoss)
        {
            if (!boss.Standing)
            {
                return false;
            }
            seat = bossEnemy.Position;
            return Vec2.Distance(player.Position, seat)
                > Tuning.LichStandDomeRadius - 1;
        }
        // Any other boss kind, or a forge boss that is not venting, gives no seat.
        if (boss.Kind != EnemyKind.ForgeBoss
            || boss.Venting == false)
        {
            return false;
        }
        // The seat lies BackConeSeatDistance along the reverse of the boss's facing.
        Vec2 deadAhead = -boss.Facing.Normalized();
        seat = bossEnemy.Position + deadAhead * BackConeSeatDistance;
        Vec2 fromBoss = player.Position - bossEnemy.Position;
        // A body exactly on the boss centre has no direction and is always sent to the seat.
        // Otherwise it owes the seat until it is inside the rear cone set by BackConeSeatCos.
        return fromBoss.LengthSquared == 0
            || Vec2.Dot(fromBoss.Normalized(), deadAhead) < BackConeSeatCos;
    }
    /// <summary>
    /// The dome this body takes when no other bots share the assignment.
    /// </summary>
    internal static bool WardenDomeFor(
        SimWorld world, PlayerState player, out Vec2 seat)
    {
        return DomeSeatFor(world, player, out seat, 0);
    }
    /// <summary>
    /// The warden dome this body takes: a dome a human already stands in is theirs, and this body
    /// with the live bots of the partyBots mask shares the free domes out by Assign. The seat is
    /// the dome's centre, and true means a dome is owed, whether or not the body stands in it.
    /// </summary>
    private static bool DomeSeatFor(
        SimWorld world, PlayerState player, out Vec2 seat, int partyBots)
    {
        seat = default;
        WardenState warden = world.Warden;
        if (warden == null || warden.HoldDomes.Count == 0)
        {
            return false;
        }
        // Bit i stands for dome i and is set while it is free. Three domes give 0b111. The count
        // is capped at 30 so the shift stays inside an int.
        int free = (1 << SimMath.Min(warden.HoldDomes.Count, 30)) - 1;
        // Holds at most four bodies: this one and the party bots. Bodies past the fourth are not
        // assigned, and if this body is one of them it gets no dome.
        Span<int> ids = stackalloc int[4];
        int count = 0;
        int own = -1;
        foreach (PlayerState other in world.Players)
        {
            // Dead players neither take a dome nor hold one free.
            if (!other.Alive)
            {
                continue;
            }
            // The body and its party bots enter the assignment; own records this body's index in
            // ids.
            if (other.Id == player.Id || IsBot(partyBots, other.Id))
            {
                if (count < ids.Length)
                {
                    own = other.Id == player.Id ? count : own;
                    ids[count++] = other.Id;
                }
                continue;
            }
            // Any other living player standing within a dome's radius claims it, and a player
            // inside overlapping domes clears every one of them.
            for (int rift = 0; rift < warden.HoldDomes.Count; rift++)
            {
                if (InRift(warden, rift, other))
                {
                    free &= ~(1 << rift);
                }
            }
        }
        // Own stays -1 when this body is dead or did not fit in the four entries.
        if (own < 0)
        {
            return false;
        }
        // Buffers sized to the bodies found; pick is the trial assignment, bestPick the winner,
        // and -1 means unassigned.
        Span<int> pick = stackalloc int[count];
        Span<int> bestPick = stackalloc int[count];
        bestPick.Fill(-1);
        int bestAssigned = -1;
        SimScalar bestWorst = SimScalar.MaxValue;
        SimScalar bestTotal = SimScalar.MaxValue;
        // Runs the search from the first body with nothing assigned and zero walk; the best
        // results come back through bestPick and the ref totals.
        Assign(world, warden, ids.Slice(0, count), free, 0, 0, SimScalar.Zero, SimScalar.Zero,
            pick, bestPick, ref bestAssigned, ref bestWorst, ref bestTotal);
        // With more bodies than free domes, the search may leave this body out in favour of one
        // with a shorter walk.
        if (bestPick[own] < 0)
        {
            return false;
        }
        seat = warden.HoldDomes[bestPick[own]];
        return true;
    }
    /// <summary>
    /// Exhaustive assignment of bodies to free domes: the most bodies
    /// assigned first, then the shortest worst walk, then the shortest
    /// total walk.
    /// </summary>
    private static void Assign(
        SimWorld world, WardenState state, ReadOnlySpan<int> ids, int free,
        int at, int assigned, SimScalar worst, SimScalar total,
        Span<int> pick, Span<int> bestPick, ref int bestAssigned,
        ref SimScalar bestWorst, ref SimScalar bestTotal)
    {
        // At the leaf, compares by bodies assigned (more wins), then worst walk (shorter wins),
        // then total walk (shorter wins). Comparisons are strict, so among equal assignments the
        // first one reached is kept.
        if (at == ids.Length)
        {
            if (assigned > bestAssigned || (assigned == bestAssigned
                && (worst < bestWorst || (worst == bestWorst && total < bestTotal))))
            {
                bestAssigned = assigned; bestWorst = worst; bestTotal = total;
                // Copies the whole trial so later branches can overwrite pick freely.
                pick.CopyTo(bestPick);
            }
            return;
        }
        // Ids came from living players in world.Players, so this lookup finds the body.
        PlayerState player = world.FindPlayer(ids[at]);
        for (int rift = 0; rift < state.HoldDomes.Count; rift++)
        {
            // A dome already given to an earlier body, or claimed by a human, is skipped.
            if ((free & (1 << rift)) == 0)
            {
                continue;
            }
            SimScalar gap = Vec2.Distance(player.Position, state.HoldDomes[rift]);
            pick[at] = rift;
            // Example with body A at distances (2, 10) and body B at (4, 3) to domes 0 and 1: A→0,
            // B→1 gives worst 3 and total 5, which beats A→1, B→0 with worst 10.
            Assign(world, state, ids, free & ~(1 << rift), at + 1, assigned + 1,
                SimMath.Max(worst, gap), total + gap, pick, bestPick,
                ref bestAssigned, ref bestWorst, ref bestTotal);
        }
        // Also tries leaving this body unassigned, so cases with fewer domes than bodies are
        // covered. Resetting pick keeps the trial accurate when it reaches the leaf. With four
        // bodies the search visits up to (domes + 1)^4 leaves.
        pick[at] = -1;
        Assign(world, state, ids, free, at + 1, assigned, worst, total, pick, bestPick,
            ref bestAssigned, ref bestWorst, ref bestTotal);
    }
    /// <summary>
    /// Ids 1 to 4 map to mask bits 0 to 3, and any other id is never a party bot. For example, mask
    /// 0b0101 marks ids 1 and 3.
    /// </summary>
    private static bool IsBot(int bots, int id) =>
        id >= 1 && id <= 4 && (bots & (1 << (id - 1))) != 0;
    /// <summary>
    /// Counts the player's centre only, inclusive at the radius; the player's own radius is
    /// ignored.
    /// </summary>
    private static bool InRift(WardenState state, int rift, PlayerState player) =>
        Vec2.Distance(player.Position, state.HoldDomes[rift]) <= Tuning.WardenDomeRadius;
    /// <summary>
    /// Uses the same phase gate as PunishSeatFor but reports only the dome, so lich and forge seats
    /// never make this true.
    /// </summary>
    internal static bool OwesDome(
        SimWorld world, PlayerState player, int partyBots)
    {
        WardenState warden = world.Warden;
        if (warden != null && warden.HoldDomes.Count > 0)
        {
            if (warden.InHold || warden.Ai.State.Stage == AiStage.RiftStep)
            {
                return DomeSeatFor(world, player, out _, partyBots);
            }
        }
        return false;
    }
    /// <summary>
    /// A dash is taken only toward a seat PunishSeatFor says is owed, and each phase then adds its
    /// own condition.
    /// </summary>
    internal static bool SeatToDashTo(
        SimWorld world, PlayerState player, int partyBots, out Vec2 seat)
    {
        if (!PunishSeatFor(world, player, out seat, partyBots))
        {
            return false;
        }
        // In a dome phase the dash is wanted only while the body's centre is outside the dome
        // radius from the seat.
        WardenState warden = world.Warden;
        if (warden != null && warden.HoldDomes.Count > 0
            && (warden.InHold || warden.Ai.State.Stage == AiStage.RiftStep))
        {
            return Vec2.Distance(player.Position, seat)
                > Tuning.WardenDomeRadius;
        }
        BossState boss = world.Boss;
        // Against a venting boss, the dash is worth it only if the next dash, counted from when
        // this one ends, comes no later than the end tick of the boss's current AI state.
        if (boss != null && boss.Venting)
        {
            int after = world.Tick + Tuning.Ticks(Tuning.DashDuration);
            return BotSurvival.DashAgainFrom(
                    world, player, Builds.SheetFor(world, player.Id), after)
                <= boss.Ai.StateEndTick;
        }
        // Remaining owed seats, such as the standing lich's, are dashed to without further check.
        return true;
    }
    internal static bool WadesThroughSlag(
        SimWorld world, PlayerState player, int partyBots = 0)
    {
        // At least half health is required: health 50 of 100 passes since 100 ≥ 100, while 49 does
        // not.
        return player.Health * 2 >= player.MaxHealth
            && PunishSeatFor(world, player, out _, partyBots);
    }
    /// <summary>
    /// The closest anything you have to hand reaches: an owned orbit,
    /// pending or ultimate-holding effects, and ready caster-centred bursts.
    /// </summary>
    internal static SimScalar CloseRange(SimWorld world, PlayerState player)
    {
        // MaxValue stands for nothing close; Band tests for exactly this value.
        SimScalar close = SimScalar.MaxValue;
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        OrbitState orbit = OrbitSystem.OwnedBy(world, player.Id);
        // A slingshot orbit is fired off rather than kept around the body, so it does not count.
        if (orbit != null && !orbit.Slingshot)
        {
            close = SimMath.Min(close, Tuning.CinderOrbitRadius);
        }
        foreach (EffectState effect in world.Effects)
        {
            if (effect.OwnerId != player.Id || effect.Dead)
            {
                continue;
            }
            // A caster-following pulse counts while it has not fired and its fire tick has not
            // passed.
            bool pending = PulseRules.FollowsCaster(effect)
                && !effect.Fired
                && effect.FireTick >= world.Tick;
            // An effect that holds the ultimate cooldown counts until its end tick.
            bool held = world.Tick < effect.EndTick
                && effect.HoldsUltimateCooldown;
            if (pending || held)
            {
                // Half a unit of margin is taken off so the body stands inside the effect's edge;
                // radius 4 gives 3.5.
                close = SimMath.Min(
                    close, effect.Radius - (SimScalar)1 / 2);
            }
        }
        // Only skill slots 1 to 3 count, and only when ready and not held down.
        for (int slot = 1; slot < 4; slot++)
        {
            if (player.Slots[slot] is AbilityId.None
                || world.Tick < player.CooldownReadyTick[slot]
                || HoldRules.SlotHeld(world, player.Id, slot))
            {
                continue;
            }
            AbilityDef def = AbilityCatalog.Get(player.Slots[slot]);
            StatContext context = new(
                Kits.ElementOf(world, player, def),
                def.Id, slot,
                ReactedState.None, StatusKind.None);
            // The area multiplier for this slot, applied to burst radii below.
            SimScalar radius = sheet.Value(
                StatId.Area, SimScalar.One, in context);
            // An orbit not yet fired reaches the orbit radius whether or not its area is scaled.
            if (def.Id == AbilityId.CinderOrbit
                && !sheet.Has(RuleId.Slingshot))
            {
                close = SimMath.Min(close, Tuning.CinderOrbitRadius);
            }
            else if (def.Body == Body.Burst
                && def.Origin is BurstOrigin.Caster)
            {
                // Frost Nova's centre moves by the FrostStep facet, extending its reach. Radius 3,
                // area 1.2 and a step of 2 give 3.6 + 2 - 0.5 = 5.1.
                SimScalar throat = def.Id == AbilityId.FrostNova
                    ? CastingSystem.Facet(
                        world, player.Id, FacetId.FrostStep)
                    : SimScalar.Zero;
                close = SimMath.Min(
                    close, def.Radius * radius + throat - (SimScalar)1 / 2);
            }
        }
        return close;
    }
    /// <summary>
    /// Abilities a retreating body may still cast: caster-centred bursts and
    /// the ice effigy.
    /// </summary>
    internal static bool RetreatAllows(AbilityDef def) =>
        (def.Body == Body.Burst && def.Origin == BurstOrigin.Caster)
        || def.Id == AbilityId.IceEffigy;
    /// <summary>
    /// During a retreat the ultimate is dropped, and so is every fresh cast
    /// of a slot the retreat does not allow; recasts stay pressed.
    /// </summary>
    internal static Buttons RetreatButtons(
        PlayerState player, Buttons pressed, RecastIntents recasts)
    {
        // The ultimate is dropped unconditionally.
        pressed &= ~Buttons.Ultimate;
        for (int slot = 0; slot < 4; slot++)
        {
            Buttons bit = PlayerState.ButtonFor(slot);
            // Buttons that are not pressed, slots whose press is a recast, and empty slots are
            // left alone, as are allowed abilities. Slot 0 is checked too, so a basic that is not
            // a caster burst is released.
            if ((pressed & bit) == 0 || recasts[slot] != 0
                || player.Slots[slot] is AbilityId.None
                || RetreatAllows(AbilityCatalog.Get(player.Slots[slot])))
            {
                continue;
            }
            pressed &= ~bit;
        }
        return pressed;
    }
    /// <summary>
    /// The buttons a fighting body holds this tick, the aim they fire at and the recasts they
    /// name. Live effects are recast when ShouldRecast asks, with a fresh press. Then a low,
    /// crowded body steps out with Frost Nova; otherwise at most one ready skill or the ultimate
    /// that Fires (or combines at once) is chosen through the opening pacing and may be held back
    /// for a reaction setup, and the basic fires whenever it is useful at the chosen aim. While the
    /// basic cleans up the room's last enemy no skill is spent.
    /// </summary>
    internal static Buttons ButtonsFor(
        SimWorld world,
        PlayerState player,
        EnemyState target,
        BotAimMemory memory,
        ref Vec2 aim,
        out RecastIntents recasts)
    {
        // Starts with no recasts, so every early return hands back an empty set unless a slot was
        // added.
        recasts = new RecastIntents();
        Buttons held = Buttons.None;
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        // Records the offered target id, or 0 for none, for the opening pacing read later this
        // tick.
        memory.OpeningFor(player.Id).OfferedTarget = target?.Id ?? 0;
        // Line of sight gates recasts, sighted skills and the basic.
        bool visible = target != null
            && BotParty.Sight(world, player.Position, target.Position);
        for (int slot = 0; slot < 4; slot++)
        {
            Buttons bit = PlayerState.ButtonFor(slot);
            // A nonzero id means the slot has a live effect that a press would recast.
            int id = player.Slots[slot] is AbilityId.None
                ? 0
                : RecastRules.TargetId(world, player, slot);
            // A recast needs a press edge, so a button held last tick waits a tick.
            if (id == 0 || (player.PreviousHeld & bit) != 0
                || !ShouldRecast(world, player, slot, id, aim, visible, target))
            {
                continue;
            }
            // Each slot whose effect ShouldRecast asks for is pressed and named in the recasts.
            held |= bit;
            recasts = recasts.With(slot, id);
        }
        // Without a hittable target only the recasts are pressed.
        if (target == null || !Hittable(world, target, player.Id))
        {
            return held;
        }
        // The escape runs only when no recast was pressed. It returns the Frost Nova button alone
        // and moves the aim to the escape point.
        if (held == Buttons.None
            && FrostStepEscape(world, player, out int escapeSlot, out Vec2 away))
        {
            aim = away;
            return PlayerState.ButtonFor(escapeSlot);
        }
        // The target's remembered velocity, used to lead projectiles and area casts.
        Vec2 velocity = memory.VelocityOf(target.Id);
        // Counts living non-obstacle enemies so that Fires can relax its thresholds near the end
        // of a room.
        int remaining = RemainingEnemies(world);
        // A recast already spends this tick's aim, and cleanup or a channel holds the skills back.
        bool skills = held == Buttons.None
            && player.ChannelEffectId == 0
            && !BasicCleanup(world, player, target, memory);
        // Collects every slot that would fire; the opening logic then picks at most one of them.
        Buttons candidates = Buttons.None;
        // Aim points indexed by slot; index 0 is unused.
        Span<Vec2> points = stackalloc Vec2[4];
        for (int slot = 1; slot < 4; slot++)
        {
            // Ready here also excludes a slot with a live effect, which belongs to the recast path
            // above.
            bool ready = player.Slots[slot] is not AbilityId.None
                && SlotReady(world, player, slot)
                && RecastRules.TargetId(world, player, slot) == 0;
            // Tracked before the skip below so the ready-since record stays current even on ticks
            // when skills are held back.
            int since = memory.Track(player.Id, slot, ready, world.Tick);
            if (!ready || !skills)
            {
                continue;
            }
            AbilityDef def = AbilityCatalog.Get(player.Slots[slot]);
            SkillKind kind = Classify(def, sheet);
            // Single-target, moving-zone and sweeping casts are skipped when the target is out of
            // sight.
            if (!visible && NeedsSight(def, kind, sheet))
            {
                continue;
            }
            // A slot left ready for PatienceSeconds fires on any hit.
            bool patient = since != BotAimMemory.NotReady
                && world.Tick - since >= Tuning.Ticks(PatienceSeconds);
            // For a single-target cast, hits is 1 or 0, and special marks a boss or elite target.
            int hits;
            bool special;
            if (kind == SkillKind.Single)
            {
                // Projectiles are led against the target's velocity; beams and orbits aim at where
                // it stands.
                points[slot] = def.Body == Body.Projectile
                    ? LeadProjectile(player.Position, target.Position, velocity, def.Speed)
                    : target.Position;
                hits = Useful(world, player, sheet, def, slot, points[slot], false, target)
                    ? 1
                    : 0;
                special = target.IsBoss || EnemyCatalog.IsElite(target.Kind);
            }
            else
            {
                // Area, caster and effigy casts search for the point that hits the most.
                BestAreaPoint(
                    world, player, sheet, def, slot, target, memory,
                    out points[slot], out hits, out special);
            }
            // A slot becomes a candidate when Fires accepts it, or when at least one hit sets off
            // an immediate combination, unless its shape would set off a barrel beside a party
            // member.
            if ((Fires(world, player, kind, hits, special, remaining, patient)
                    || (hits > 0
                        && ImmediateCombination(world, player, sheet, def, slot, points[slot])))
                && !RisksBarrel(world, player, sheet, def, slot, points[slot]))
            {
                candidates |= PlayerState.ButtonFor(slot);
            }
        }
        // Run may be null, and with no run record the ultimate is never considered.
        RunPlayer record = world.Run?.For(player.Id);
        // The ultimate must be held in the record, ready, and not already active.
        if (skills && record != null && UltimateRules.Held(record)
            && UltimateRules.Ready(player) && !UltimateRules.Active(world, player))
        {
            AbilityDef ultimate = AbilityCatalog.Get(record.Ultimate);
            StatContext context = new(
                Kits.ElementOf(world, player, ultimate), ultimate.Id, -1,
                ReactedState.None, StatusKind.None);
            // Tempest has its own range; every other ultimate is a circle of its radius scaled by
            // area around the caster.
            SimScalar reach = ultimate.Id == AbilityId.Tempest
                ? UltimateRules.TempestRange(world, player)
                : sheet.Value(StatId.Area, ultimate.Radius, in context);
            // Counts hittable enemies overlapping the reach circle.
            int hits = CountIn(
                world, player.Id, Capsule.Circle(player.Position, reach), out _);
            // A crowd of UltimateCrowd, or any hit on a boss or elite, while swarmed, or on all
            // that is left.
            bool swarmed = CountIn(
                world, player.Id,
                Capsule.Circle(player.Position, Tuning.PlayerRadius + CloseThreatGap),
                out _) >= SwarmedBy;
            // For example, with 2 enemies left, 2 hits fire the ultimate even though fewer than
            // UltimateCrowd are caught.
            if (hits >= UltimateCrowd
                || (hits > 0 && (hits >= remaining || swarmed
                    || UltimateHitsSpecial(world, player, sheet))))
            {
                candidates |= Buttons.Ultimate;
            }
        }
        if (skills)
        {
            // The pacing may forbid any cast this tick, which empties the choice below.
            bool paced = memory.OpeningPaced(world, player, target, out bool mayCast);
            // Ties between slots eligible since the same tick go to the ultimate, then slot order.
            ReadOnlySpan<int> priority = stackalloc int[] { 0, 1, 2, 3, 0 };
            // Picks at most one button from the candidates.
            Buttons next = memory.ChooseOpening(world, player, candidates, priority);
            if (paced && !mayCast)
            {
                next = Buttons.None;
            }
            // A reaction setup may replace or withhold the chosen cast.
            next = ReactionOpening(
                world, player, target, memory, sheet, next, candidates, points);
            // Only slots 1 to 3 move the aim; the ultimate centres on the caster and leaves it as
            // it was.
            for (int slot = 1; slot < 4; slot++)
            {
                if (next == PlayerState.ButtonFor(slot))
                {
                    aim = points[slot];
                }
            }
            held |= next;
        }
        // The basic is not fired blind or from an empty slot.
        if (player.Slots[0] is AbilityId.None || !visible)
        {
            return held;
        }
        AbilityDef basic = AbilityCatalog.Get(player.Slots[0]);
        // With no skill aimed, the basic leads the target.
        Vec2 shot = (held & (Buttons.Secondary | Buttons.SlotQ | Buttons.SlotE)) != 0
            ? aim
            : basic.Body == Body.Projectile
                ? LeadProjectile(player.Position, target.Position, velocity, basic.Speed)
                : target.Position;
        // The basic is pressed only if Useful says it reaches the shot point and no matching
        // shield stops it.
        if (Useful(world, player, sheet, basic, 0, shot, false, target))
        {
            aim = shot;
            held |= Buttons.Primary;
        }
        return held;
    }
    /// <summary>
    /// Categories Fires uses to decide how many hits a cast needs.
    /// </summary>
    private enum SkillKind
    {
        Single,
        Area,
        Caster,
        Effigy,
    }
    /// <summary>
    /// Checks run in order, so Cinder Orbit counts as single before its body is looked at, and the
    /// Ice Effigy before anything else. Anything not matched falls to Area.
    /// </summary>
    private static SkillKind Classify(
        AbilityDef def,
        StatSheet sheet)
    {
        if (def.Id == AbilityId.CinderOrbit)
        {
            return SkillKind.Single;
        }
        if (def.Id == AbilityId.IceEffigy)
        {
            return SkillKind.Effigy;
        }
        if (def.Body is Body.Beam or Body.Projectile)
        {
            return SkillKind.Single;
        }
        if (def.Body == Body.Zone && def.Speed > 0)
        {
            return SkillKind.Area;
        }
        if (def.Body == Body.Burst
            && def.Origin == BurstOrigin.Caster)
        {
            return SkillKind.Caster;
        }
        return SkillKind.Area;
    }
    /// <summary>
    /// Single casts, moving zones and a Firesweep flame wall need line of sight to the target;
    /// other area and caster casts do not.
    /// </summary>
    private static bool NeedsSight(
        AbilityDef def,
        SkillKind kind,
        StatSheet sheet)
    {
        if (kind == SkillKind.Single)
        {
            return true;
        }
        if (def.Body == Body.Zone && def.Speed > 0)
        {
            return true;
        }
        return def.Id == AbilityId.FlameWall && sheet.Has(RuleId.Firesweep);
    }
    /// <summary>
    /// Hittable means targetable, not an obstacle, not invulnerable to bosses' rules, and not
    /// nullified for this owner.
    /// </summary>
    private static bool Hittable(
        SimWorld world, EnemyState enemy, int ownerId)
    {
        return enemy.Targetable
            && !EnemyKinds.IsObstacle(enemy.Kind)
            && !BossRules.Invulnerable(world, enemy)
            && !BossRules.Nullified(world, enemy, ownerId);
    }
    /// <summary>
    /// Per-enemy cache in BestAreaPoint. Cached is set only when the point's shape still covers the
    /// main target.
    /// </summary>
    private struct AreaCandidate
    {
        internal bool Cached;
        internal bool Special;
        internal int Hits;
        internal Vec2 Point;
    }
    /// <summary>
    /// Up to three capsules counted by N, or one swept shape described by Origin, Direction,
    /// Distance, HalfWidth and Radius. A swept shape adds no capsules, so N stays 0.
    /// </summary>
    private struct AreaShape
    {
        internal Capsule A;
        internal Capsule B;
        internal Capsule C;
        internal int N;
        internal bool Swept;
        internal Vec2 Origin;
        internal Vec2 Direction;
        internal SimScalar Distance;
        internal SimScalar HalfWidth;
        internal SimScalar Radius;

        /// <summary>
        /// Only three capsules are kept; a fourth Add replaces C while N keeps counting.
        /// </summary>
        internal void Add(Capsule shape)
        {
            if (N == 0)
            {
                A = shape;
            }
            else if (N == 1)
            {
                B = shape;
            }
            else
            {
                C = shape;
            }
            N++;
        }
        /// <summary>
        /// A swept shape tests the enemy against the wall at the point on its path nearest the
        /// enemy. With Origin (0,0), Direction (1,0), Distance 6 and an enemy at (9,1), ahead
        /// clamps to 6 and the wall is tested centred at (6,0).
        /// </summary>
        internal bool Touches(EnemyState enemy)
        {
            if (Swept)
            {
                // The wall sweeps along its path, so a target needs to
                // overlap the wall at its closest point on that path.
                SimScalar ahead = SimMath.Clamp(Vec2.Dot(enemy.Position - Origin, Direction), 0, Distance);
                Vec2 center = Origin + Direction * ahead;
                Vec2 side = Direction.Perpendicular * HalfWidth;
                Capsule sweep = new(center - side, center + side, Radius);
                Capsule target = Capsule.Circle(enemy.Position, enemy.Radius);
                return Geometry.Overlaps(sweep, target, out _);
            }
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            return (N > 0 && Geometry.Overlaps(A, body, out _))
                || (N > 1 && Geometry.Overlaps(B, body, out _))
                || (N > 2 && Geometry.Overlaps(C, body, out _));
        }
        /// <summary>
        /// A swept shape has N 0 and so never counts as near a barrel. For barrel checks
        /// TryAreaShape builds a plain capsule covering the sweep instead.
        /// </summary>
        internal bool NearBarrel(SimWorld world)
        {
            return (N > 0
                    && BotCombatPolicy.NearProtectedBarrel(world, A))
                || (N > 1 && BotCombatPolicy.NearProtectedBarrel(world, B))
                || (N > 2 && BotCombatPolicy.NearProtectedBarrel(world, C));
        }
    }
    /// <summary>
    /// More of the room is coming when a non-boss director has a later wave, pending spawns, or
    /// enemy splits waiting.
    /// </summary>
    private static bool FutureRoomWork(SimWorld world)
    {
        WaveDirector director = world.Director;
        return director != null
            && !director.IsBoss
            && (director.Wave + 1 < director.WaveCount
                || director.PendingCount > 0
                || world.PendingSplits.Count > 0);
    }
    /// <summary>
    /// Ready needs the cooldown over and the slot not held. It also needs no reset still waiting
    /// for a fresh press while that button was held last tick.
    /// </summary>
    private static bool SlotReady(
        SimWorld world, PlayerState player, int slot)
    {
        return world.Tick >= player.CooldownReadyTick[slot]
            && !HoldRules.SlotHeld(world, player.Id, slot)
            && (player.PreviousHeld & player.ResetWaitsForPress
                & PlayerState.ButtonFor(slot)) == 0;
    }
    /// <summary>
    /// Whether a basic attack should finish the last enemy in the room
    /// while more of the room is still to come.
    /// </summary>
    private static bool BasicCleanup(
        SimWorld world,
        PlayerState player,
        EnemyState target,
        BotAimMemory memory)
    {
        // The target must be the only enemy left, more must be coming, the basic must qualify, and
        // one basic must deal at least twice the target's health. With damage 10, health 5 passes
        // and 6 does not.
        if (RemainingEnemies(world) != 1
            || !FutureRoomWork(world)
            || !BasicFinishDamage(world, player, target,
                out AbilityDef basic, out SimScalar damage)
            || target.Health * 2 > damage)
        {
            return false;
        }
        // Once a target is chosen for cleanup it keeps the cleanup even while the basic cools
        // down; a new target needs the basic ready now.
        BotOpeningState opening = memory.OpeningFor(player.Id);
        if (opening.CleanupTarget != target.Id
            && !SlotReady(world, player, 0))
        {
            return false;
        }
        // Ticks for a basic to fly to the target, plus two; at distance 6 and speed 12 that is the
        // ticks in 0.5 seconds plus 2.
        int arrival = Tuning.Ticks(
            Vec2.Distance(player.Position, target.Position) / basic.Speed) + 2;
        return memory.CleanupOpportunity(world, player, target, arrival);
    }
    /// <summary>
    /// Whether a basic attack would kill this enemy within
    /// <paramref name="waitTicks"/> ticks from now.
    /// </summary>
    private static bool BasicFinishesFirst(
        SimWorld world, PlayerState player, EnemyState target,
        int waitTicks)
    {
        // The same twice-the-health margin as BasicCleanup.
        if (!BasicFinishDamage(world, player, target,
                out AbilityDef basic, out SimScalar damage)
            || target.Health * 2 > damage)
        {
            return false;
        }
        // A basic already in flight that will reach the target within the wait counts.
        if (BotAimMemory.BasicHeadsAt(
                world, player, target, -1, waitTicks))
        {
            return true;
        }
        // Otherwise a new basic must be ready to fire now.
        if (!SlotReady(world, player, 0))
        {
            return false;
        }
        // The fresh shot's flight ticks plus two must fit within the wait.
        return Tuning.Ticks(
                   Vec2.Distance(player.Position, target.Position) / basic.Speed)
               + 2 <= waitTicks;
    }

    /// <summary>
    /// The basic attack's damage against the target, and whether that
    /// basic is a usable finisher at all.
    /// </summary>
    private static bool BasicFinishDamage(
        SimWorld world, PlayerState player, EnemyState target,
        out AbilityDef basic, out SimScalar damage)
    {
        // Both outputs are cleared so every false path leaves them empty.
        basic = null;
        damage = default;
        // Dummies, warded, guarded and shielder targets are not finished this way, and neither is
        // a channelling body, an empty basic, or a target out of sight.
        if (target == null
            || target.Kind == EnemyKind.Dummy
            || target.Ward > 0
            || target.GuardedEndTick > world.Tick
            || target.Kind == EnemyKind.Shielder
            || player.ChannelEffectId != 0
            || player.Slots[0] is AbilityId.None
            || !BotParty.Sight(world, player.Position, target.Position))
        {
            return false;
        }
        basic = AbilityCatalog.Get(player.Slots[0]);
        // Only a moving projectile basic qualifies, since its flight time is what the callers
        // measure.
        if (basic.Body != Body.Projectile || basic.Speed <= 0)
        {
            return false;
        }
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        // Either lens rule disqualifies the basic.
        if (sheet.Has(RuleId.FarLens) || sheet.Has(RuleId.NearLens))
        {
            return false;
        }
        // Each cleanup status is checked on its own, and any negative increase or a more
        // multiplier below 1 disqualifies the basic.
        foreach (StatusKind status in CleanupStatuses)
        {
            StatContext statusContext = StatContext.ForStatus(status);
            if (sheet.Increased(StatId.Damage, in statusContext) < 0
                || sheet.More(StatId.Damage, in statusContext) < 1)
            {
                return false;
            }
        }
        // A negative brittle, mark or brand effect on the target disqualifies it.
        if (target.BrittleEffect < 0 || target.MarkEffect < 0
            || target.BrandEffect < 0)
        {
            return false;
        }
        StatContext context = new(
            Kits.ElementOf(world, player, basic), basic.Id, 0,
            ReactedState.None, StatusKind.None);

        // Direct-group damage of one basic, with no reaction assumed.
        damage = sheet.Value(StatId.Damage, basic.Damage, in context)
            * HitSystem.GroupMultiplier(
                sheet, DamageGroup.Direct, ReactedState.None);
        // Rally can only scale damage down here: a rally factor of 0.8 gives 80 percent, and 1.3
        // leaves the damage unchanged.
        if (player.RallyEndTick > world.Tick)
        {
            damage = damage * SimMath.Min(1, player.RallyDamage);
        }
        // The basic must also reach the target and not be stopped by a matching shield.
        return Useful(
            world, player, sheet, basic, 0, target.Position,
            false, target);
    }

    /// <summary>
    /// A two-phase hold on the opening. When the chosen cast is a burst payload and another slot
    /// will soon ready a zone setup that reacts with it, nothing is pressed until the setup is
    /// ready. Then the setup is pressed, and on a later tick the payload is chosen normally.
    /// </summary>
    private static Buttons ReactionOpening(
        SimWorld world,
        PlayerState player,
        EnemyState target,
        BotAimMemory memory,
        StatSheet sheet,
        Buttons next,
        Buttons candidates,
        ReadOnlySpan<Vec2> points)
    {
        BotOpeningState opening = memory.OpeningFor(player.Id);
        // Losing the target drops any armed setup.
        if (target == null || !Hittable(world, target, player.Id))
        {
            opening.ReactionSetup = -1;
            return next;
        }
        // While channelling, the armed state is kept untouched for a later tick.
        if (player.ChannelEffectId != 0)
        {
            return next;
        }
        int payload = opening.ReactionPayload;
        int setup = opening.ReactionSetup;
        // An armed setup exists; each tick rechecks it before continuing to wait.
        if (setup >= 0)
        {
            // Ticks left on the setup's cooldown, floored at zero.
            int wait = SimMath.Max(
                0, player.CooldownReadyTick[setup] - world.Tick);
            // Drops the setup when the target changes or the deadline passes, or when the payload
            // is no longer a candidate or no longer pays. It also drops it when a basic would kill
            // the target first.
            if (target.Id != opening.ReactionTarget
                || world.Tick > opening.ReactionUntil
                || player.CooldownReadyTick[setup] > opening.ReactionUntil
                || (candidates & PlayerState.ButtonFor(payload)) == 0
                || !ReactionPair(world, player, target, memory, sheet, payload,
                    setup, points[payload], wait, out _)
                || BasicFinishesFirst(world, player, target, wait))
            {
                opening.ReactionSetup = -1;
                return next;
            }
            Buttons setupButton = PlayerState.ButtonFor(setup);
            // A setup held down cannot be pressed as a fresh cast, so the plan is dropped.
            if (HoldRules.SlotHeld(world, player.Id, setup))
            {
                opening.ReactionSetup = -1;
                return next;
            }
            // Once the setup is ready it is pressed if it is itself a candidate; if not, the
            // normal choice goes ahead.
            if (world.Tick >= player.CooldownReadyTick[setup])
            {
                return (candidates & setupButton) == 0 ? next : setupButton;
            }
            // The setup is still cooling, so nothing is cast this tick.
            return Buttons.None;
        }
        // Only one reaction is armed per opening state; nothing here resets ReactionUsed.
        if (opening.ReactionUsed)
        {
            return next;
        }
        // The payload must be the cast already chosen this tick.
        for (payload = 1; payload < 4; payload++)
        {
            if (next != PlayerState.ButtonFor(payload))
            {
                continue;
            }
            for (setup = 1; setup < 4; setup++)
            {
                // The setup must be cooling but ready within 1 to ReactionMaxTicks ticks, free, a
                // valid pair, and not beaten by a basic kill.
                int wait = player.CooldownReadyTick[setup] - world.Tick;
                if (setup == payload || wait <= 0
                    || wait > ReactionMaxTicks
                    || HoldRules.SlotHeld(world, player.Id, setup)
                    || !ReactionPair(world, player, target, memory, sheet, payload,
                        setup, points[payload], wait, out _)
                    || BasicFinishesFirst(world, player, target, wait))
                {
                    continue;
                }
                // Arms the plan; the deadline runs two ticks past the setup's ready tick.
                opening.ReactionUsed = true;
                opening.ReactionSetup = setup;
                opening.ReactionPayload = payload;
                opening.ReactionTarget = target.Id;
                opening.ReactionUntil = player.CooldownReadyTick[setup] + 2;
                // Nothing is pressed on the tick the plan is armed.
                return Buttons.None;
            }
        }
        return next;
    }

    /// <summary>
    /// A ticking zone setup and an instant burst payload of a different
    /// element whose shapes overlap on the target, where the reaction's
    /// extra damage is worth the wait for the setup.
    /// </summary>
    private static bool ReactionPair(
        SimWorld world,
        PlayerState player,
        EnemyState target,
        BotAimMemory memory,
        StatSheet sheet,
        int payloadSlot,
        int setupSlot,
        Vec2 payloadPoint,
        int waitTicks,
        out Vec2 setupPoint)
    {
        setupPoint = default;
        if (player.Slots[payloadSlot] is AbilityId.None
            || player.Slots[setupSlot] is AbilityId.None)
        {
            return false;
        }
        AbilityDef payload = AbilityCatalog.Get(player.Slots[payloadSlot]);
        AbilityDef setup = AbilityCatalog.Get(player.Slots[setupSlot]);
        // The payload must be an instant, static burst, and the setup a static zone that ticks. A
        // Firesweep flame wall is excluded.
        if (payload.Body != Body.Burst
            || payload.Delay > 0
            || payload.Speed > 0
            || setup.Body != Body.Zone
            || setup.Speed > 0
            || setup.TickInterval <= 0
            || (setup.Id == AbilityId.FlameWall && sheet.Has(RuleId.Firesweep)))
        {
            return false;
        }
        Element payloadElement = Kits.ElementOf(
            world, player, payload);
        Element setupElement = Kits.ElementOf(
            world, player, setup);
        // Both casts need an element, and the elements must differ.
        if (payloadElement == Element.None
            || setupElement == Element.None
            || payloadElement == setupElement)
        {
            return false;
        }
        StatContext area = new(
            setupElement, setup.Id, setupSlot,
            ReactedState.None, StatusKind.None);
        // The setup must last more than a fifth of a second after duration scaling.
        if (sheet.Value(StatId.Duration, setup.Duration, in area)
            <= (SimScalar)1 / 5)
        {
            return false;
        }
        StatContext impact = new(
            payloadElement, payload.Id, payloadSlot,
            ReactedState.None, StatusKind.None);
        // The payload's scaled damage; a reaction is assumed in neither base value.
        SimScalar payloadBase = sheet.Value(
            StatId.Damage, payload.Damage, in impact);
        // The setup's damage per tick divided by its tick interval gives damage per second, and
        // multiplying by HitValueSeconds gives the value of one hit.
        SimScalar tickBase = sheet.Value(
            StatId.Damage, setup.Damage, in area)
            / setup.TickInterval * Tuning.HitValueSeconds;
        SimScalar directValue =
            payloadBase * HitSystem.GroupMultiplier(
                sheet, DamageGroup.Direct, ReactedState.None);
        // The extra damage the reaction adds over the plain payload, scaled by the reaction group
        // multiplier for the pair.
        SimScalar channelValue = (EffectReactions.Reacted(
                payloadBase, tickBase) - payloadBase)
            * HitSystem.GroupMultiplier(
                sheet, DamageGroup.Reaction,
                ReactionRules.For(payloadElement, setupElement));
        // Extra damage beyond what the target has left after the direct hit is worthless. At
        // health 100 and direct 40, the gain is capped at 60.
        channelValue = SimMath.Min(channelValue, SimMath.Max(
            0, target.Health - directValue));
        // At least one tick, so the share below never divides by zero.
        SimScalar cooldown = SimMath.Max(
            Tuning.TickSeconds,
            CastingSystem.CooldownOf(
                world, player, payload, payloadSlot));
        // The wait as a share of the payload's cooldown, never below 1/8. A 0.5-second wait on a
        // 4-second cooldown gives 0.125, and a 2-second wait gives 0.5.
        SimScalar windowShare = SimMath.Max(
            1 / SimScalar.FromInt(8),
            (SimScalar)waitTicks * Tuning.TickSeconds / cooldown);
        // The extra must be worth at least the direct damage times that share, and the target must
        // survive the direct hit alone.
        if (directValue <= 0
            || channelValue < directValue * windowShare
            || target.Health <= directValue)
        {
            return false;
        }
        // The setup aims at its own best area point.
        BestAreaPoint(
            world, player, sheet, setup, setupSlot, target, memory,
            out setupPoint, out int hits, out bool special);
        SkillKind kind = Classify(setup, sheet);
        int remaining = RemainingEnemies(world);
        // The setup must pass Fires with no patience bonus and risk no barrel, and neither shape
        // may be swept.
        if (!Fires(world, player, kind, hits, special,
                remaining, false)
            || RisksBarrel(world, player, sheet, setup,
                setupSlot, setupPoint)
            || !TryAreaShape(world, player, sheet, setup,
                setupSlot, setupPoint, false, out AreaShape setupShape)
            || !TryAreaShape(world, player, sheet, payload,
                payloadSlot, payloadPoint, false, out AreaShape payloadShape)
            || setupShape.Swept
            || payloadShape.Swept)
        {
            return false;
        }
        // Both shapes must cover the target.
        if (!setupShape.Touches(target) || !payloadShape.Touches(target))
        {
            return false;
        }
        // True once any setup capsule overlaps any payload capsule.
        for (int sourceShape = 0; sourceShape < setupShape.N; sourceShape++)
        {
            Capsule source = sourceShape == 0
                ? setupShape.A
                : sourceShape == 1
                    ? setupShape.B
                    : setupShape.C;
            for (int impactShape = 0; impactShape < payloadShape.N;
                 impactShape++)
            {
                Capsule payloadBody = impactShape == 0
                    ? payloadShape.A
                    : impactShape == 1
                        ? payloadShape.B
                        : payloadShape.C;
                if (Geometry.Overlaps(source, payloadBody, out _))
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// True when any hittable boss or elite overlaps the ultimate's circle around the caster.
    /// world.Run is read without a null check; ButtonsFor calls this only after finding the run
    /// record.
    /// </summary>
    private static bool UltimateHitsSpecial(
        SimWorld world, PlayerState player, StatSheet sheet)
    {
        AbilityDef def = AbilityCatalog.Get(
            world.Run.For(player.Id).Ultimate);
        StatContext context = new(
            Kits.ElementOf(world, player, def),
            def.Id, -1,
            ReactedState.None, StatusKind.None);
        SimScalar radius = def.Id == AbilityId.Tempest
            ? UltimateRules.TempestRange(world, player)
            : sheet.Value(StatId.Area, def.Radius, in context);
        Capsule shape = Capsule.Circle(player.Position, radius);
        foreach (EnemyState enemy in world.Enemies)
        {
            if ((!enemy.IsBoss && !EnemyCatalog.IsElite(enemy.Kind))
                || !Hittable(world, enemy, player.Id))
            {
                continue;
            }
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            if (Geometry.Overlaps(shape, body, out _))
            {
                return true;
            }
        }
        return false;
    }
    private static bool ImmediateCombination(
        SimWorld world, PlayerState player, StatSheet sheet,
        AbilityDef def, int slot, Vec2 aim)
    {
        // Delayed, moving or effigy casts, and swept shapes, are not considered.
        if (def.Delay > 0 || def.Speed > 0
            || def.Id == AbilityId.IceEffigy
            || !TryAreaShape(world, player, sheet, def, slot, aim,
                false, out AreaShape shape)
            || shape.Swept)
        {
            return false;
        }
        Element casterElement = Kits.ElementOf(world, player, def);
        if (casterElement == Element.None)
        {
            return false;
        }
        // For each hittable enemy the shape touches, each capsule is tested. Partners.First is
        // asked for a player-side partner of the caster's element for that capsule and the enemy's
        // body, and any non-None answer counts.
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!Hittable(world, enemy, player.Id)
                || !shape.Touches(enemy))
            {
                continue;
            }
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            if (shape.N > 0
                    && !Partners.First(
                            world, PartnerSide.Player, casterElement,
                            shape.A, null, true, 0, body)
                        .IsNone
                || shape.N > 1
                    && !Partners.First(
                            world, PartnerSide.Player, casterElement,
                            shape.B, null, true, 0, body)
                        .IsNone
                || shape.N > 2
                    && !Partners.First(
                            world, PartnerSide.Player, casterElement,
                            shape.C, null, true, 0, body)
                        .IsNone)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An escape for a body below half health with at least three enemies
    /// close: a ready, unaimed Frost Nova stepped away from the crowd.
    /// </summary>
    private static bool FrostStepEscape(
        SimWorld world,
        PlayerState player,
        out int slot,
        out Vec2 away)
    {
        slot = -1;
        away = player.AimPoint;
        // Only below half health: health 49 of 100 qualifies, 50 does not. A channel blocks the
        // escape.
        if (player.Health * 2 >= player.MaxHealth
            || player.ChannelEffectId != 0)
        {
            return false;
        }
        // Without a FrostStep facet the nova does not move the body, so there is no escape.
        SimScalar step = CastingSystem.Facet(
            world, player.Id, FacetId.FrostStep);
        if (step <= SimScalar.Zero)
        {
            return false;
        }
        // If several slots hold a ready, unrecast Frost Nova, the highest one is used.
        for (int candidate = 1; candidate < 4; candidate++)
        {
            if (player.Slots[candidate] == AbilityId.FrostNova
                && RecastRules.TargetId(world, player, candidate) == 0
                && SlotReady(world, player, candidate))
            {
                slot = candidate;
            }
        }
        if (slot < 0)
        {
            return false;
        }
        Vec2 sum = Vec2.Zero;
        int crowd = 0;
        // Counts targetable non-obstacle enemies whose edge gap is below CloseThreatGap and sums
        // their positions.
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Targetable
                || EnemyKinds.IsObstacle(enemy.Kind)
                || Vec2.Distance(enemy.Position, player.Position)
                    - enemy.Radius - Tuning.PlayerRadius
                    >= CloseThreatGap)
            {
                continue;
            }
            sum += enemy.Position;
            crowd++;
        }
        // Fewer than three close enemies is not a crowd.
        if (crowd < 3)
        {
            return false;
        }
        // Away from the crowd's centre of mass.
        Vec2 outward = (player.Position - sum * ((SimScalar)1 / crowd)).Normalized();
        // A body at the exact centre of the crowd steps opposite its facing instead.
        if (outward.LengthSquared == 0)
        {
            outward = -player.Facing;
        }
        // The escape point lies one step outward; a body at (0,0) with the crowd centred at (1,0)
        // and a step of 3 aims at (-3,0).
        away = player.Position + outward * step;
        return true;
    }
    private static bool Fires(
        SimWorld world,
        PlayerState player,
        SkillKind kind,
        int hits,
        bool special,
        int remaining,
        bool patient)
    {
        // Nothing fires on zero hits.
        if (hits <= 0)
        {
            return false;
        }
        // On the room's last enemy, or the last two for the effigy, or after waiting long enough,
        // one hit is enough.
        if (remaining <= (kind == SkillKind.Effigy ? 2 : 1) || patient)
        {
            return true;
        }
        // Area casts need two hits or a boss or elite. Caster bursts also fire at a close threat.
        // The effigy needs three hits or a close threat. Single casts fire on their one hit.
        switch (kind)
        {
            case SkillKind.Area:
                return hits >= 2 || special;
            case SkillKind.Caster:
                return hits >= 2 || special || CloseThreat(world, player);
            case SkillKind.Effigy:
                return hits >= 3 || CloseThreat(world, player);
            default:
                return true;
        }
    }
    /// <summary>
    /// Counts alive, non-obstacle enemies, including ones that are not currently targetable.
    /// </summary>
    private static int RemainingEnemies(SimWorld world)
    {
        int remaining = 0;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (enemy.Alive && !EnemyKinds.IsObstacle(enemy.Kind))
            {
                remaining++;
            }
        }
        return remaining;
    }
    /// <summary>
    /// True as soon as any targetable non-obstacle enemy's edge gap is below CloseThreatGap.
    /// </summary>
    private static bool CloseThreat(SimWorld world, PlayerState player)
    {
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Targetable
                || EnemyKinds.IsObstacle(enemy.Kind)
                || Vec2.Distance(enemy.Position, player.Position)
                    - enemy.Radius - Tuning.PlayerRadius >= CloseThreatGap)
            {
                continue;
            }
            return true;
        }
        return false;
    }
    /// <summary>
    /// Leads against a moving target by iterating the flight-time to
    /// travelled-distance fixed point twice, with the flight time capped
    /// by the flight budget.
    /// </summary>
    internal static Vec2 LeadProjectile(
        Vec2 from, Vec2 position, Vec2 velocity, SimScalar speed)
    {
        // A still target or a non-moving cast needs no lead.
        if (velocity.LengthSquared == 0 || speed <= 0)
        {
            return position;
        }
        Vec2 lead = position;
        // Target at (10,0) moving (0,2) from (0,0) at speed 10: the first round measures distance
        // 10, giving time 1, capped to 0.85, so the lead is (10,1.7). The second round measures
        // about 10.14 and is capped again, so the lead stays (10,1.7).
        for (int round = 0; round < 2; round++)
        {
            lead = position + velocity
                * SimMath.Min(
                    FlightBudgetSeconds,
                    Vec2.Distance(from, lead) / speed);
        }
        return lead;
    }
    private static Vec2 LeadArea(
        StatSheet sheet,
        AbilityDef def,
        Vec2 from,
        Vec2 position,
        Vec2 velocity)
    {
        if (def.Body == Body.Zone && def.Speed > 0)
        {
            // A moving zone travels like a projectile, so lead it the same way.
            return LeadProjectile(from, position, velocity, def.Speed);
        }
        // A delayed burst at the aim point lands after its delay; velocity (2,0) and a delay of
        // 0.5 shift the aim by (1,0).
        if (def.Body == Body.Burst
            && def.Origin == BurstOrigin.AimPoint
            && def.Delay > 0)
        {
            return position + velocity * def.Delay;
        }
        return position;
    }
    /// <summary>
    /// The aim for an area slot: the target's led spot, unless the led spot of one of up to
    /// ClusterEnemies other enemies, or the midpoint between it and the target, still covers the
    /// target and hits more, or as many with a boss or elite among them. A caster-centred burst
    /// goes off around the caster, so only the target's spot is tried for it.
    /// </summary>
    private static void BestAreaPoint(
        SimWorld world,
        PlayerState player,
        StatSheet sheet,
        AbilityDef def,
        int slot,
        EnemyState target,
        BotAimMemory memory,
        out Vec2 point,
        out int hits,
        out bool special)
    {
        // The starting point is the target's own led spot and its hit count.
        Vec2 led = LeadArea(
            sheet, def, player.Position, target.Position, memory.VelocityOf(target.Id));
        point = led;
        hits = CountHits(world, player, sheet, def, slot, led, out special);
        // A caster-centred burst goes off around the caster, so other aim points change nothing.
        if (Classify(def, sheet) == SkillKind.Caster)
        {
            return;
        }
        Span<AreaCandidate> cluster = stackalloc AreaCandidate[ClusterEnemies];
        int count = 0;
        foreach (EnemyState enemy in world.Enemies)
        {
            // Enemies are taken in world.Enemies order until ClusterEnemies are gathered.
            if (count == ClusterEnemies)
            {
                break;
            }
            if (enemy.Id == target.Id || !Hittable(world, enemy, player.Id))
            {
                continue;
            }
            // Each other hittable enemy's led spot becomes a candidate.
            cluster[count++].Point = LeadArea(
                sheet, def, player.Position, enemy.Position, memory.VelocityOf(enemy.Id));
        }
        for (int i = 0; i < count; i++)
        {
            ref AreaCandidate candidate = ref cluster[i];
            // A spot whose shape misses the target falls back to the midpoint toward the target.
            if (!AreaTouches(world, player, sheet, def, slot, candidate.Point, target))
            {
                // The midpoint between the candidate and the target's led spot is the one fallback
                // tried.
                candidate.Point = (candidate.Point + led) / 2;
                if (!AreaTouches(world, player, sheet, def, slot, candidate.Point, target))
                {
                    continue;
                }
            }
            // Only points that still cover the target are scored and marked cached.
            candidate.Hits = CountHits(
                world, player, sheet, def, slot, candidate.Point, out candidate.Special);
            candidate.Cached = true;
        }
        // Only a strict gain moves the aim off the target, so ties keep the earlier pick.
        for (int i = 0; i < count; i++)
        {
            AreaCandidate candidate = cluster[i];
            // A candidate replaces the current pick only with more hits, or with equal hits that
            // add a boss or elite.
            if (candidate.Cached
                && (candidate.Hits > hits
                    || (candidate.Hits == hits && candidate.Special && !special)))
            {
                point = candidate.Point;
                hits = candidate.Hits;
                special = candidate.Special;
            }
        }
    }
    private static bool TryAreaShape(
        SimWorld world,
        PlayerState player,
        StatSheet sheet,
        AbilityDef def,
        int slot,
        Vec2 aim,
        bool protectBarrels,
        out AreaShape shape)
    {
        // Orbits and projectiles have no area shape; callers treat false as no hits.
        shape = default;
        if (def.Id == AbilityId.CinderOrbit || def.Body == Body.Projectile)
        {
            return false;
        }
        StatContext context = new(
            Kits.ElementOf(world, player, def),
            def.Id, slot, ReactedState.None, StatusKind.None);
        // The area multiplier scales radii and lengths below.
        SimScalar area = sheet.Value(
            StatId.Area, SimScalar.One, in context);
        Vec2 toward = (aim - player.Position).Normalized();
        // Aim-point shapes centre on the aim, pulled back to the cast's MaxRange from the body.
        Vec2 center = player.Position + (aim - player.Position)
            .ClampLength(def.MaxRange);
        SimScalar radius = def.Radius * area;
        // The effigy's shape is its taunt circle, not its own radius.
        if (def.Id == AbilityId.IceEffigy)
        {
            shape.Add(Capsule.Circle(
                center, Tuning.EffigyTauntRadius * area));
            return true;
        }
        // A beam runs from the body along the aim; Thunderlance swaps in its own length and width.
        if (def.Body == Body.Beam)
        {
            SimScalar length = (sheet.Has(RuleId.Thunderlance)
                    ? Tuning.ThunderlanceLength
                    : def.Length) * area;
            SimScalar width = (sheet.Has(RuleId.Thunderlance)
                    ? Tuning.ThunderlanceRadius
                    : def.Radius) * area;
            shape.Add(new Capsule(
                player.Position, player.Position + toward * length, width));
            return true;
        }
        // A moving zone covers its whole travel of speed times duration from the body.
        if (def.Body == Body.Zone && def.Speed > 0)
        {
            shape.Add(new Capsule(
                player.Position, player.Position + toward * def.Speed
                * def.Duration, radius));
            return true;
        }
        // A caster burst centres on the body, shifted toward the aim by at most the FrostStep
        // facet for Frost Nova.
        if (def.Body == Body.Burst && def.Origin == BurstOrigin.Caster)
        {
            SimScalar throat = def.Id == AbilityId.FrostNova
                ? CastingSystem.Facet(world, player.Id, FacetId.FrostStep)
                : SimScalar.Zero;
            shape.Add(Capsule.Circle(
                player.Position + (aim - player.Position).ClampLength(throat),
                radius));
            return true;
        }
        if (def.Shape == ZoneShape.Line)
        {
            // Flame wall with Firesweep sweeps along the path the cast line
            // marks.
            if (def.Id == AbilityId.FlameWall
                && sheet.Has(RuleId.Firesweep))
            {
                // For barrel checks the sweep becomes one capsule covering its full path, widened
                // by half the wall length. NearBarrel ignores swept shapes, so this capsule is
                // what it sees.
                if (protectBarrels)
                {
                    shape.Add(new Capsule(
                        player.Position,
                        player.Position + toward * Tuning.FiresweepDistance,
                        radius + def.Length * area / 2));
                }
                else
                {
                    // For hit checks the sweep is kept as a path, so Touches tests each enemy
                    // against the wall where it passes.
                    shape.Swept = true;
                    shape.Origin = player.Position;
                    shape.Direction = toward;
                    shape.Distance = Tuning.FiresweepDistance;
                    shape.HalfWidth = def.Length * area / 2;
                    shape.Radius = radius;
                }
                return true;
            }
            // A line wall stands across the aim direction, centred on the aim point, half its
            // scaled length to each side.
            Vec2 across = toward.Perpendicular * (
                def.Length * area / 2);
            shape.Add(new Capsule(center - across, center + across, radius));
            return true;
        }
        // Anything else is a circle at the clamped aim point.
        shape.Add(Capsule.Circle(center, radius));
        return true;
    }
    private static bool RisksBarrel(
        SimWorld world,
        PlayerState player,
        StatSheet sheet,
        AbilityDef def,
        int slot,
        Vec2 aim)
    {
        // Checks only when barrels exist, asking Useful for its barrel answer rather than its hit
        // answer.
        return world.BarrelSpots.Count > 0
            && Useful(
                world, player, sheet, def, slot, aim, true, null);
    }
    private static bool AreaTouches(
        SimWorld world,
        PlayerState player,
        StatSheet sheet,
        AbilityDef def,
        int slot,
        Vec2 aim,
        EnemyState enemy)
    {
        // False when the cast has no area shape.
        return TryAreaShape(
            world, player, sheet, def, slot, aim, false, out AreaShape shape)
            && shape.Touches(enemy);
    }
    private static int CountHits(
        SimWorld world,
        PlayerState player,
        StatSheet sheet,
        AbilityDef def,
        int slot,
        Vec2 aim,
        out bool special)
    {
        // Counts hittable enemies, which is stricter than Useful's targetable check.
        special = false;
        if (!TryAreaShape(
                world, player, sheet, def, slot, aim, false, out AreaShape shape))
        {
            return 0;
        }
        int hits = 0;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!Hittable(world, enemy, player.Id) || !shape.Touches(enemy))
            {
                continue;
            }
            hits++;
            special |= enemy.IsBoss || EnemyCatalog.IsElite(enemy.Kind);
        }
        return hits;
    }
    /// <summary>
    /// Whether a matching shield stops this body's primary cast.
    /// </summary>
    internal static bool MatchingShieldBlocksPrimary(
        SimWorld world,
        PlayerState player,
        EnemyState enemy)
    {
        if (player.Slots[0] is AbilityId.None)
        {
            return false;
        }
        AbilityDef def = AbilityCatalog.Get(player.Slots[0]);
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        StatContext context = new(
            Kits.ElementOf(world, player, def), def.Id, 0,
            ReactedState.None, StatusKind.None);
        // The primary's projectile radius after area scaling.
        SimScalar radius = def.Radius
            * sheet.Value(StatId.Area, SimScalar.One, in context);
        return MatchingShieldBlocks(
            world, player, enemy, def, radius);
    }
    private static bool MatchingShieldBlocks(
        SimWorld world,
        PlayerState player,
        EnemyState enemy,
        AbilityDef def,
        SimScalar radius)
    {
        // Only a projectile against a shielded enemy whose affinity is the same element as the
        // cast can be blocked.
        if (!enemy.Shielded
            || def.Body != Body.Projectile
            || enemy.ElementalAffinity == Element.None
            || enemy.ElementalAffinity
                != Kits.ElementOf(world, player, def))
        {
            return false;
        }
        // The shot is taken straight at the enemy from the spawn point the casting system would
        // use.
        Vec2 toward = (enemy.Position - player.Position).Normalized();
        Vec2 spawn = CastingSystem.ProjectileSpawn(
            world, player, toward, radius);
        SimScalar gap = Vec2.Distance(player.Position, spawn);
        // A shield surface between the body and the spawn point catches the shot before it exists.
        if (HitSystem.ShieldContact(
                enemy, player.Position, toward,
                gap,
                radius,
                out _, out _))
        {
            return true;
        }
        // A spawn point inside the shield's reach and within its arc around the enemy's facing is
        // blocked.
        Vec2 fromSpawn = (spawn - ShieldMotion.Centre(enemy))
            ;
        SimScalar spawnReach = Tuning.ShieldSurfaceRadius + radius;
        if (fromSpawn.LengthSquared <= spawnReach * spawnReach
            && Vec2.Dot(fromSpawn, enemy.Facing)
                >= ShieldArcCos * fromSpawn.Length)
        {
            return true;
        }
        // Ray length from the spawn to past the far side of the enemy's body.
        SimScalar gapFromSpawn = Vec2.Distance(spawn, enemy.Position)
            + enemy.Radius + radius;
        // A ray from the spawn that never meets the shield is not blocked.
        if (!HitSystem.ShieldContact(
                enemy, spawn, toward, gapFromSpawn, radius,
                out SimScalar contactFromSpawn, out _))
        {
            return false;
        }
        Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
        // Blocked when the ray misses the body or reaches the shield no later than the body.
        return !Geometry.RayEntersCapsule(
                spawn, toward, gapFromSpawn, body,
                enemy.Radius + radius, out SimScalar bodyStart)
            || contactFromSpawn <= bodyStart;
    }
    /// <summary>
    /// Releases any held cast whose shape would set off a barrel standing
    /// next to a party member.
    /// </summary>
    internal static Buttons ProtectPartyFromBarrels(
        SimWorld world,
        PlayerState player,
        Vec2 aim,
        Buttons held,
        ref RecastIntents recasts)
    {
        // With no barrels, or only a dash held, nothing changes.
        if (world.BarrelSpots.Count == 0
            || (held & ~Buttons.Dash) == 0)
        {
            return held;
        }
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        for (int slot = 0; slot < 4; slot++)
        {
            Buttons bit = PlayerState.ButtonFor(slot);
            if ((held & bit) == 0
                || player.Slots[slot] is AbilityId.None)
            {
                continue;
            }
            AbilityDef def = AbilityCatalog.Get(player.Slots[slot]);
            int existing = recasts[slot];
            // A fresh press is checked through Useful's barrel answer and a recast through
            // RecastRisksBarrel. A risky slot is released and its recast intent cleared.
            if (existing == 0
                ? Useful(world, player, sheet, def, slot, aim, true)
                : RecastRisksBarrel(
                    world, player, def, slot, existing, aim))
            {
                held &= ~bit;
                recasts = recasts.With(slot, 0);
            }
        }
        // An ultimate no longer held in the run record is released.
        if ((held & Buttons.Ultimate) != 0
            && !UltimateRules.Held(world.Run.For(player.Id)))
        {
            held &= ~Buttons.Ultimate;
        }
        if ((held & Buttons.Ultimate) != 0)
        {
            AbilityDef def = AbilityCatalog.Get(
                world.Run.For(player.Id).Ultimate);
            StatContext context = new(
                Kits.ElementOf(world, player, def), def.Id, -1,
                ReactedState.None, StatusKind.None);
            // Tempest is checked as a circle of its unscaled radius around the nearest enemy
            // within its range. Other ultimates are checked as their scaled circle around the
            // caster.
            if (def.Id == AbilityId.Tempest)
            {
                EnemyState enemy = HitSystem.NearestOneByGap(
                    world, player.Position, 0,
                    UltimateRules.TempestRange(world, player),
                    default);
                if (enemy != null && NearProtectedBarrel(world,
                        Capsule.Circle(enemy.Position, def.Radius)))
                {
                    held &= ~Buttons.Ultimate;
                }
            }
            else if (NearProtectedBarrel(
                    world,
                    Capsule.Circle(
                        player.Position,
                        sheet.Value(
                            StatId.Area, def.Radius, in context))))
            {
                held &= ~Buttons.Ultimate;
            }
        }
        return held;
    }
    private static bool RecastRisksBarrel(
        SimWorld world,
        PlayerState player,
        AbilityDef def,
        int slot,
        int existing,
        Vec2 aim)
    {
        // Releasing the slot's own channel is never blocked here.
        if (player.ChannelEffectId == existing)
        {
            // The active same-slot release is the only recast exempt from this
            // guard because declining it cancels the live effect.
            return false;
        }
        // An orbit recast fires the slingshot, so it is checked as a projectile with the
        // slingshot's reach, orb radius and scaled splash.
        if (def.Id == AbilityId.CinderOrbit)
        {
            StatContext context = new(
                Kits.ElementOf(world, player, def), def.Id, slot,
                ReactedState.None, StatusKind.None);
            SimScalar radius = Builds.SheetFor(world, player.Id).Value(
                StatId.Area, Tuning.SlingshotRadius, in context);
            return ProjectileRisksBarrel(
                world, player, aim, Tuning.SlingshotReach,
                Tuning.SlingshotOrbRadius, radius);
        }
        if (def.Id == AbilityId.IceEffigy)
        {
            // The effigy recast shatters it, so its shatter circle is checked.
            EffigyState effigy = world.FindEffigy(existing);
            return effigy != null
                && NearProtectedBarrel(
                    world,
                    Capsule.Circle(effigy.Position, effigy.ShatterRadius));
        }
        EffectState zone = world.FindEffect(existing);
        // A missing zone, or a Firesweep build, is not checked.
        if (zone == null
            || Builds.SheetFor(world, player.Id).Has(
                RuleId.Firesweep))
        {
            return false;
        }
        // The backdraft radius grows with the zone's size over the ability's base radius: a zone
        // of radius 3 from a base of 2 gives 1.5 times BackdraftRadius.
        SimScalar returning = Tuning.BackdraftRadius
            * (zone.Radius / def.Radius);
        return NearProtectedBarrel(
            world,
            new Capsule(
                zone.Position - zone.LineHalf,
                zone.Position + zone.LineHalf,
                returning));
    }
    private static bool ProjectileRisksBarrel(
        SimWorld world,
        PlayerState player,
        Vec2 aim,
        SimScalar reach,
        SimScalar radius,
        SimScalar splash)
    {
        Vec2 direction = (aim - player.Position).Normalized();
        // An aim on the body falls back to the facing direction.
        if (direction.LengthSquared == 0)
        {
            direction = player.Facing;
        }
        Vec2 from = CastingSystem.ProjectileSpawn(
            world, player, direction, radius);
        Vec2 to = from + direction * reach;
        // If the shot meets a wall, it ends there. A barrel at the impact point, widened by a
        // fixed raw margin, counts when a party member stands next to it.
        if (Collision.SweepHitsWall(
                world.Room, from, to, radius, out Vec2 wall,
                leaveWallsItStartsIn: false,
                solids: RoomSolids.Live(world)))
        {
            to = wall;
            int first = Demolition.BarrelAtImpact(
                world, from, to, radius + SimScalar.FromRaw(42_950));
            if (first >= 0
                && BarrelExposesParty(world, world.BarrelSpots[first]))
            {
                return true;
            }
        }
        // With splash, any live barrel beside the party along the whole path counts.
        return splash > 0 && NearProtectedBarrel(
            world, new Capsule(from, to, splash));
    }
    private static bool BarrelExposesParty(
        SimWorld world, BarrelSpot spot)
    {
        // A destroyed barrel exposes no one.
        if (spot.Health <= 0)
        {
            return false;
        }
        foreach (PlayerState player in world.Players)
        {
            // Any living player whose centre is strictly within 3 units of the barrel, checked
            // squared against 9.
            if (player.Alive
                && (player.Position - spot.Position).LengthSquared
                    < 3 * 3)
            {
                return true;
            }
        }
        return false;
    }
    private static bool NearProtectedBarrel(
        SimWorld world, Capsule shape)
    {
        // Each live barrel's circle is tested against the shape, and it counts only if it is also
        // beside a party member.
        foreach (BarrelSpot spot in world.BarrelSpots)
        {
            if (spot.Health <= 0)
            {
                continue;
            }
            Capsule barrel = Capsule.Circle(
                spot.Position, Demolition.BarrelRadius);
            if (Geometry.Overlaps(
                    shape, barrel, out _)
                && BarrelExposesParty(world, spot))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// One answer for two questions: with protectBarrels false it says whether the cast would reach
    /// an enemy, and with it true whether it would set off a barrel beside the party.
    /// </summary>
    private static bool Useful(
        SimWorld world,
        PlayerState player,
        StatSheet sheet,
        AbilityDef def,
        int slot,
        Vec2 aim,
        bool protectBarrels = false,
        EnemyState target = null)
    {
        StatContext context = new(
            Kits.ElementOf(world, player, def),
            def.Id, slot,
            ReactedState.None, StatusKind.None);
        SimScalar area = sheet.Value(
            StatId.Area, SimScalar.One, in context);
        SimScalar distance = Vec2.Distance(player.Position, aim);
        SimScalar radius = def.Radius * area;
        // An orbit is never a barrel risk as a fresh cast and is not cast again while one is
        // owned. Otherwise it needs an enemy within slingshot reach, or within orbit radius plus
        // its own radius.
        if (def.Id == AbilityId.CinderOrbit)
        {
            if (protectBarrels)
            {
                return false;
            }
            if (OrbitSystem.OwnedBy(world, player.Id) != null)
            {
                return false;
            }
            return AnyAt(
                world,
                player.Position,
                sheet.Has(RuleId.Slingshot)
                    ? Tuning.SlingshotReach
                    : Tuning.CinderOrbitRadius + radius);
        }
        if (def.Id == AbilityId.IceEffigy)
        {
            // Only one effigy is kept, and it is never a barrel risk as a fresh cast; otherwise it
            // falls through to the area checks.
            if (protectBarrels || EffigySystem.OwnedBy(world, player.Id) != null)
            {
                return false;
            }
        }
        if (def.Body == Body.Projectile)
        {
            if (protectBarrels)
            {
                // A projectile's reach is its fixed reach or, when that is zero, speed times
                // duration.
                SimScalar reach = def.Reach > 0
                    ? def.Reach
                    : def.Speed * def.Duration;
                return ProjectileRisksBarrel(
                    world, player, aim, reach, radius,
                    def.SplashRadius * area);
            }
            // A matching shield on the given target stops the cast. With no target, any targetable
            // enemy standing exactly at the aim point is checked.
            if (target != null)
            {
                if (MatchingShieldBlocks(
                        world, player, target, def, radius))
                {
                    return false;
                }
            }
            else
            {
                foreach (EnemyState candidate in world.Enemies)
                {
                    if (candidate.Targetable && candidate.Position == aim
                        && MatchingShieldBlocks(
                            world, player, candidate, def, radius))
                    {
                        return false;
                    }
                }
            }
            // The aim must lie within the flight plus the target's radius. Speed 10 and duration
            // 0.8 give 8, plus, say, 0.5 for the body gives 8.5.
            SimScalar flight = def.Reach > 0
                ? def.Reach
                : def.Speed * def.Duration;
            return distance <= flight
                + (target != null ? target.Radius : TargetRadius(world, aim));
        }
        if (!TryAreaShape(
                world, player, sheet, def, slot, aim, protectBarrels,
                out AreaShape shape))
        {
            return false;
        }
        // For barrels, only the shape's capsules are tested.
        if (protectBarrels)
        {
            return shape.NearBarrel(world);
        }
        // Any targetable non-obstacle enemy touching the shape is enough, even one that Hittable
        // would reject.
        foreach (EnemyState enemy in world.Enemies)
        {
            if (enemy.Targetable
                && !EnemyKinds.IsObstacle(enemy.Kind)
                && shape.Touches(enemy))
            {
                return true;
            }
        }
        return false;
    }
    private static bool ShouldRecast(
        SimWorld world,
        PlayerState player,
        int slot,
        int id,
        Vec2 aim,
        bool visible,
        EnemyState enemy)
    {
        AbilityId ability = player.Slots[slot];
        StatSheet sheet = Builds.SheetFor(world, player.Id);
        // A live channel is released when out of sight or no longer useful at the aim. Without the
        // Thunderlance facet it is kept otherwise.
        if (player.ChannelEffectId == id)
        {
            if (!visible || !Useful(
                    world, player, sheet,
                    AbilityCatalog.Get(ability),
                    slot, aim, false, enemy))
            {
                return true;
            }
            EffectState channel = world.FindEffect(id);
            if (channel == null || CastingSystem.Facet(
                    world, player.Id, FacetId.Thunderlance) <= SimScalar.Zero)
            {
                return false;
            }
            // Thunderlance widens the beam; release once it covers three
            // targets.
            SimScalar scale = channel.Radius
                / AbilityCatalog.Get(AbilityId.ArcBeam).Radius;
            Capsule shape = new(
                player.Position,
                player.Position + channel.Direction
                    * Tuning.ThunderlanceLength * scale,
                Tuning.ThunderlanceRadius * scale);
            // Released once three hittable enemies lie in the widened lance.
            return CountIn(
                    world, player.Id, shape, out _) >= 3;
        }
        // Other recasts wait for line of sight.
        if (!visible)
        {
            return false;
        }
        if (ability == AbilityId.CinderOrbit)
        {
            OrbitState owned = OrbitSystem.OwnedBy(world, player.Id);
            if (owned == null || enemy == null)
            {
                return false;
            }
            Vec2 direction = (aim - player.Position).Normalized();
            if (direction.LengthSquared <= 0)
            {
                return false;
            }
            // The recast fires the orbs along the aim: the enemy must touch
            // that lance.
            Vec2 spawn = player.Position + direction * Tuning.CinderOrbitRadius;
            Capsule lance = new(
                spawn,
                spawn + direction * Tuning.SlingshotReach,
                Tuning.SlingshotOrbRadius);
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            return Geometry.Overlaps(lance, body, out _);
        }
        if (ability == AbilityId.IceEffigy)
        {
            EffigyState effigy = EffigySystem.OwnedBy(world, player.Id);
            // The effigy is shattered in its last second or at a third of its health or less, and
            // only with an enemy in the shatter circle. Health 30 of 90 qualifies, since 90 ≤ 90.
            if (effigy != null
                && (effigy.EndTick - world.Tick
                        <= Tuning.Ticks((SimScalar)1)
                    || effigy.Health * 3 <= effigy.MaxHealth))
            {
                return AnyAt(
                    world, effigy.Position, effigy.ShatterRadius);
            }
            return false;
        }
        EffectState zone = world.FindEffect(id);
        // A live effect that cannot be found is not recast.
        if (zone == null)
        {
            return false;
        }
        int remaining = RemainingEnemies(world);
        if (ability == AbilityId.LightningOrb)
        {
            // The detonation circle scales with the orb's growth over its base radius. It fires on
            // two hits, any boss or elite, or one hit on the room's last enemy.
            SimScalar detonate = Tuning.DetonationRadius
                * (zone.Radius / AbilityCatalog.Get(
                    AbilityId.LightningOrb).Radius);
            int hits = CountIn(
                world, player.Id, Capsule.Circle(
                    zone.Position, detonate),
                out bool special);
            return hits >= 2 || special || (hits > 0 && remaining <= 1);
        }
        if (ability == AbilityId.GlacialField)
        {
            // Three hits in the field, or every remaining enemy when fewer are left.
            int hits = CountIn(world, player.Id, zone.Shape,
                out _);
            return hits >= 3 || (hits > 0 && hits >= remaining);
        }
        // Without Backdraft, any enemy in the zone is enough.
        if (!sheet.Has(RuleId.Backdraft))
        {
            return AnyIn(world, zone.Shape);
        }
        // With Backdraft, a moving Firesweep wall may recast at once, while a still one waits one
        // second. Either way, an enemy must be inside the returning capsule along the wall, sized
        // as in RecastRisksBarrel.
        bool sweeping = sheet.Has(RuleId.Firesweep)
            && zone.Velocity != Vec2.Zero;
        SimScalar returning = Tuning.BackdraftRadius
            * (zone.Radius / AbilityCatalog.Get(
                AbilityId.FlameWall).Radius);
        return (sweeping || world.Tick - zone.StartTick
                >= Tuning.Ticks((SimScalar)1))
            && AnyIn(world, new Capsule(
                zone.Position - zone.LineHalf,
                zone.Position + zone.LineHalf, returning));
    }
    private static int CountIn(
        SimWorld world,
        int ownerId,
        Capsule shape,
        out bool special)
    {
        // Counts hittable enemies overlapping the shape and notes whether any is a boss or elite.
        int count = 0;
        special = false;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!Hittable(world, enemy, ownerId))
            {
                continue;
            }
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            if (Geometry.Overlaps(shape, body, out _))
            {
                count++;
                special |= enemy.IsBoss || EnemyCatalog.IsElite(enemy.Kind);
            }
        }
        return count;
    }
    /// <summary>
    /// Only an enemy actually at the aim point has a measurable body radius.
    /// </summary>
    private static SimScalar TargetRadius(SimWorld world, Vec2 aim)
    {
        // The match is exact position equality, so a led or offset aim point gives zero.
        foreach (EnemyState enemy in world.Enemies)
        {
            if (enemy.Targetable && !EnemyKinds.IsObstacle(enemy.Kind)
                && enemy.Position == aim)
            {
                return enemy.Radius;
            }
        }
        return SimScalar.Zero;
    }
    private static bool AnyAt(
        SimWorld world, Vec2 at, SimScalar radius)
    {
        return AnyIn(
            world, Capsule.Circle(at, radius));
    }
    private static bool AnyIn(SimWorld world, Capsule shape)
    {
        // True as soon as any targetable non-obstacle enemy overlaps the shape.
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Targetable || EnemyKinds.IsObstacle(enemy.Kind))
            {
                continue;
            }
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            if (Geometry.Overlaps(shape, body, out _))
            {
                return true;
            }
        }
        return false;
    }
}
