/*
 * Plans two things for party bots each tick: who revives which downed player, and how to dodge
 * forecast threats. BotRescuePolicy.Refresh rebuilds the per-bot targets and goals in a fixed
 * order: current revivers first, then the preferred body, then bodies outside the party, then
 * party bodies. Each revive spot must pass Goal and Safe. Callers then read the results through
 * TargetFor, GoalFor, PreservesHold and LeaveUnassignedRing. BotSurvival forecasts walks over
 * HorizonTicks through RiskPrepared and sums threat penetration along them. PlanPreparedWithEscape
 * uses those sums to choose a heading or a dash, and ShelterGoal and WinterShelterFor choose
 * sheltered points, the latter splitting pillar slots among bots with an exhaustive PillarSearch.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// Assigns party bots to fallen players and picks a safe spot to revive them from.
    /// </summary>
    internal sealed class BotRescuePolicy
    {
        /// <summary>
        /// Caches SafeHoldPrepared results for one Refresh pass. The key holds the threat list
        /// object itself, which for ordinary lists compares by reference, so results for the
        /// threats list and the approachThreats list are stored apart. Refresh clears the cache at
        /// its start.
        /// </summary>
        readonly Dictionary<(int Bot, int Body, Vec2 Goal, int Ticks, bool Holding, IReadOnlyList<BotThreat> Threats), bool> _holdResults = new();
        /// <summary>
        /// Shared forecast geometry, refreshed right before each uncached safe-hold check.
        /// </summary>
        readonly BotForecastGeometry _holdGeometry = new();
        /// <summary>
        /// Per-bot flag, indexed by player id, telling whether the bot's chosen goal certified an
        /// exact continuation of its hold.
        /// </summary>
        readonly bool[] _preservesHold = new bool[5];
        public BotRescuePolicy() { }

        /// <summary>
        /// Returns the body id this bot was assigned by the last Refresh, or 0 when it has none.
        /// </summary>
        internal int TargetFor(int actor) => _targets[actor];
        /// <summary>
        /// Refresh does not clear _goals, so the value is meaningful only while TargetFor for the
        /// same bot is nonzero.
        /// </summary>
        internal Vec2 GoalFor(int actor) => _goals[actor];
        /// <summary>
        /// Indexed by bot id with room for ids 0 to 4; a value of 0 means unassigned, which is why
        /// Claimed starts scanning at index 1.
        /// </summary>
        readonly int[] _targets = new int[5];
        readonly Vec2[] _goals = new Vec2[5];

        /// <summary>
        /// Eight unit bearings at 45-degree steps, starting at +X and turning toward +Y. They give
        /// the candidate revive spots around a body and a fallback direction when a bearing comes
        /// out as zero.
        /// </summary>
        static readonly Vec2[] Ring =
        {
            new Vec2((SimScalar)1, (SimScalar)0),
            new Vec2((SimScalar)1, (SimScalar)1).Normalized(),
            new Vec2((SimScalar)0, (SimScalar)1),
            new Vec2((SimScalar)(-1), (SimScalar)1).Normalized(),
            new Vec2((SimScalar)(-1), (SimScalar)0),
            new Vec2((SimScalar)(-1), (SimScalar)(-1)).Normalized(),
            new Vec2((SimScalar)0, (SimScalar)(-1)),
            new Vec2((SimScalar)1, (SimScalar)(-1)).Normalized(),
        };

        internal void Refresh(SimWorld world, BotParty party, EnemyNavigation navigation,
            IReadOnlyList<BotThreat> threats, IReadOnlyList<BotThreat> approachThreats, int preferredBody)
        {
            // All per-pass state is reset before any early return, so a skipped tick leaves every
            // bot unassigned.
            _holdResults.Clear();
            System.Array.Clear(_targets, 0, _targets.Length);
            System.Array.Clear(_preservesHold, 0, _preservesHold.Length);
            var run = world.Run;
            if (run == null || run.Over || run.Phase != RoomPhase.Fighting || run.Practice != null
                || BossRules.HoldsPlayers(world, world.Tick)) return;
            // A holder keeps its hold. Reassignment would break the progress continuation.
            foreach (var player in world.Players)
            {
                // Only downed players count as bodies; the living are skipped.
                if (player.Alive) continue;
                // The body's run status names which player is currently reviving it.
                var reviver = world.FindPlayer(run.For(player.Id).ReviverId);
                // A reviver keeps its body only if it is a live party bot, still unassigned (each
                // bot takes at most one body), inside the pickup radius, and Goal succeeds against
                // the full threat list with preserveHold forced on.
                if (reviver != null && reviver.Alive && party.Contains(reviver.Id)
                    && _targets[reviver.Id] == 0
                    && Vec2.Distance(reviver.Position, player.Position) <= Tuning.RevivePickupRadius
                    && Goal(world, reviver, player, navigation, threats, out var goal, out var hold, true))
                {
                    _targets[reviver.Id] = player.Id;
                    _goals[reviver.Id] = goal;
                    _preservesHold[reviver.Id] = hold;
                }
            }
            // A preferredBody of 0 means no preference. The preferred body is tried before the
            // ordered passes, so it gets first pick of the free bots.
            var likely = preferredBody == 0 ? null : world.FindPlayer(preferredBody);
            if (likely != null && !likely.Alive && !Claimed(likely.Id))
                Assign(likely);
            // Pass 0 assigns bodies of players outside the party and pass 1 assigns bodies of
            // party members, so non-party bodies get the nearer bots first.
            for (int pass = 0; pass < 2; pass++)
                foreach (var player in world.Players)
                    if (!player.Alive && party.Contains(player.Id) == (pass == 1) && !Claimed(player.Id))
                        Assign(player);

            // Gives the body to the nearest free bot whose Goal succeeds. Nearness is measured
            // from the bot to its goal point, not to the body.
            void Assign(PlayerState body)
            {
                // When a live player outside the party already stands within pickup range of the
                // body, no bot is sent to it.
                foreach (var ally in world.Players)
                    if (ally.Alive && !party.Contains(ally.Id)
                        && Vec2.Distance(ally.Position, body.Position) <= Tuning.RevivePickupRadius)
                        return;
                PlayerState? best = null;
                Vec2 bestGoal = default;
                bool bestHold = false;
                var bestDistance = SimScalar.MaxValue;
                foreach (var bot in world.Players)
                {
                    // A bot qualifies only if it is alive, in the party, unassigned, and neither
                    // rooted nor mid-dash. Its Goal is checked against approachThreats rather than
                    // the full threat list.
                    if (!bot.Alive || !party.Contains(bot.Id) || _targets[bot.Id] != 0
                        || world.Tick < bot.RootedUntilTick || world.Tick < bot.DashEndTick
                        || !Goal(world, bot, body, navigation, approachThreats, out var goal, out var hold)) continue;
                    // Ties on squared distance go to the lower id. For example, bots 2 and 3 both
                    // at squared distance 4 leave bot 2 assigned.
                    var distance = (bot.Position - goal).LengthSquared;
                    if (best == null || distance < bestDistance
                        || distance == bestDistance && bot.Id < best.Id)
                    { best = bot; bestGoal = goal; bestHold = hold; bestDistance = distance; }
                }
                if (best != null)
                {
                    _targets[best.Id] = body.Id;
                    _goals[best.Id] = bestGoal;
                    _preservesHold[best.Id] = bestHold;
                }
            }
        }

        /// <summary>
        /// Reports whether any bot slot from 1 to 4 already targets this body.
        /// </summary>
        bool Claimed(int body)
        {
            for (int i = 1; i < _targets.Length; i++) if (_targets[i] == body) return true;
            return false;
        }

        /// <summary>
        /// Looks for a standing point from which the bot can revive the body. It returns false when
        /// no point passes. certifiedHold is true only when the point continues an existing hold
        /// under the strict checks.
        /// </summary>
        bool Goal(SimWorld world, PlayerState bot, PlayerState body, EnemyNavigation navigation,
            IReadOnlyList<BotThreat> threats, out Vec2 goal, out bool certifiedHold, bool preserveHold = false)
        {
            // When no point is found, goal stays at the bot's own position.
            goal = bot.Position;
            certifiedHold = false;
            // Being the current reviver and already in range turns preserveHold on, even when the
            // caller passed false.
            preserveHold |= world.Run!.For(body.Id).ReviverId == bot.Id
                && Vec2.Distance(bot.Position, body.Position) <= Tuning.RevivePickupRadius;
            // A bot already in range whose own spot is safe stays put. This counts as a certified
            // hold.
            if (Vec2.Distance(bot.Position, body.Position) <= Tuning.RevivePickupRadius
                && Safe(world, bot, body, bot.Position, threats))
            { certifiedHold = true; return true; }
            // With preserveHold there are two passes. Pass 0 (exactHold) needs a straight clear
            // path and ReachBeforeImpact, and counts only the remaining revive ticks. Pass 1 drops
            // those path checks and judges a fresh revive.
            for (int pass = 0; pass < (preserveHold ? 2 : 1); pass++)
            {
                // The relaxed pass is skipped while the bot is rooted, channeling, or dashing; the
                // <= also excludes the tick on which the dash ends.
                if (pass > 0 && (world.Tick < bot.RootedUntilTick || world.Tick <= bot.DashEndTick
                    || bot.ChannelEffectId != 0)) break;
                var exactHold = preserveHold && pass == 0;
                var found = false;
                var distance = SimScalar.MaxValue;
                // Checks 18 candidate spots. Step 0 lies on the bearing from the body toward the
                // bot, and steps 1 to 8 use the Ring bearings; both sit at the pickup radius less
                // a fixed raw margin. Steps 9 to 16 reuse the Ring bearings at a fixed smaller raw
                // radius, and step 17 uses radius zero, which is the body's own position.
                for (int step = 0; step <= Ring.Length * 2 + 1; step++)
                {
                    var bearing = step == 0 ? (bot.Position - body.Position).Normalized() : Ring[(step - 1) % Ring.Length];
                    // A bot standing exactly on the body normalises to zero, so Ring[0] is used
                    // instead.
                    if (bearing.LengthSquared == 0) bearing = Ring[0];
                    var radius = step == Ring.Length * 2 + 1
                        ? SimScalar.Zero
                        : step > Ring.Length ? SimScalar.FromRaw(2576980378L)
                        : Tuning.RevivePickupRadius - SimScalar.FromRaw(3006477107L);
                    var candidate = body.Position + bearing * radius;
                    // A spot is rejected when it is blocked, fails Safe, or, in the exact pass,
                    // cannot be walked straight to or is hit before arrival. It is also rejected
                    // when it lies more than one unit away and navigation finds no direction
                    // toward it.
                    if (!navigation.ClearStep(candidate, Vec2.Zero, Tuning.PlayerRadius)
                        || !Safe(world, bot, body, candidate, threats, pass == 0)
                        || exactHold && (!navigation.ClearStep(bot.Position, candidate - bot.Position, Tuning.PlayerRadius)
                          || !ReachBeforeImpact(world, bot, candidate, threats))
                        || (candidate - bot.Position).LengthSquared > SimScalar.One
                        && navigation.Toward(bot.Position, candidate, Tuning.PlayerRadius).LengthSquared == SimScalar.Zero)
                        continue;
                    // The accepted spot closest to the bot wins. Because only a strictly smaller
                    // distance replaces the current choice, earlier steps win ties, so the bearing
                    // toward the bot is preferred.
                    var candidateDistance = (candidate - bot.Position).LengthSquared;
                    if (!found || candidateDistance < distance)
                    { found = true; distance = candidateDistance; goal = candidate; }
                }
                // A spot found in the relaxed pass returns true with certifiedHold false.
                if (found)
                { certifiedHold = exactHold; return true; }
            }
            return false;
        }

        /// <summary>
        /// Estimates the walk time to the point, then checks each tick of a straight-line walk
        /// against dash-worthy threats. It returns false at the first sample that any threat
        /// penetrates.
        /// </summary>
        static bool ReachBeforeImpact(SimWorld world, PlayerState bot, Vec2 point, IReadOnlyList<BotThreat> threats)
        {
            // A protective dome, vent pull or tornado pull makes this check pass without sampling.
            if (BotProtection.Cover(threats, world.Tick, out _)
                || new BotVentPull(world, bot).Present || new BotTornadoPull(world, bot).Present)
                return true;
            var sheet = Builds.SheetFor(world, bot.Id);
            var speed = PlayerSystem.WalkSpeed(world, bot, sheet, MomentumRules.SpeedFactor(world));
            // A bot that cannot walk never arrives, so the check fails.
            if (speed <= SimScalar.Zero) return false;
            // At least one tick, so the fraction step/ticks below is always defined and the last
            // sample lands on the point itself.
            var ticks = SimMath.Max(1,
                Tuning.Ticks(Vec2.Distance(bot.Position, point) / speed));
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                if (!threat.WorthDash || threat.EndTick <= world.Tick) continue;
                for (int step = 1; step <= ticks; step++)
                {
                    var at = world.Tick + step;
                    // Samples outside the threat's live window are skipped.
                    if (at < threat.LiveTick || at >= threat.EndTick) continue;
                    // Linear interpolation along the path. With 4 ticks, step 2 samples the
                    // midpoint.
                    var sampled = bot.Position + (point - bot.Position) * ((SimScalar)step / (SimScalar)ticks);
                    if (BotProtection.Penetration(world, bot, threats, threat, sampled,
                        Tuning.PlayerRadius, at) > SimScalar.Zero)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether the bot can stand at point until the body finishes reviving, given its
        /// arrival time, the threats, any dome, and nearby enemies. preserveProgress lets a current
        /// reviver count only the ticks it still needs.
        /// </summary>
        bool Safe(SimWorld world, PlayerState bot, PlayerState body, Vec2 point,
            IReadOnlyList<BotThreat> threats, bool preserveProgress = true)
        {
            var status = world.Run!.For(body.Id);
            // A continuation ends at the same tick as a fresh, fast hold.
            var ticks = Tuning.ReviveTicksFor(world, status);
            // A continuing reviver needs only the remaining ticks, with a minimum of 1. For
            // example, 30 required and 22 done leaves 8, and 30 done still leaves 1.
            if (preserveProgress && status.ReviverId == bot.Id)
                ticks = SimMath.Max(1, ticks - status.ReviveTicks);
            var speed = PlayerSystem.WalkSpeed(world, bot, Builds.SheetFor(world, bot.Id),
                MomentumRules.SpeedFactor(world));
            // An immobile bot can only use a point within one player radius of where it stands.
            if (speed <= SimScalar.Zero && Vec2.Distance(bot.Position, point) > Tuning.PlayerRadius)
                return false;
            // The arrival ticks plus the revive ticks set the window that every check below
            // covers.
            var arrival = speed <= SimScalar.Zero
                ? 0 : Tuning.Ticks(Vec2.Distance(bot.Position, point) / speed);
            // Any advisory area touching the point during that window rules the point out.
            for (int i = 0; i < threats.Count; i++)
                if (threats[i].Advisory
                    && threats[i].ThreatensDuring(point, Tuning.PlayerRadius, world.Tick, world.Tick + arrival + ticks))
                    return false;
            // inEffect receives the covering dome when there is one, and is reused in the final
            // dome test.
            var inEffectCover = BotProtection.Cover(threats, world.Tick, out var inEffect)
                || new BotVentPull(world, bot).Present || new BotTornadoPull(world, bot).Present;
            // The hold is treated as preserved only for a continuing, in-range reviver with no
            // dome or pull in play.
            var heldPreservation = preserveProgress && status.ReviverId == bot.Id
                && Vec2.Distance(bot.Position, body.Position) <= Tuning.RevivePickupRadius
                && !inEffectCover;
            // Identical queries within one Refresh hit the cache instead of refreshing geometry
            // and re-running SafeHoldPrepared.
            var key = (bot.Id, body.Id, point, ticks, heldPreservation, threats);
            if (!_holdResults.TryGetValue(key, out var holdSafe))
            {
                _holdGeometry.Refresh(world);
                holdSafe = BotProtection.SafeHoldPrepared(world, bot, body, threats, point, speed,
                    ticks, heldPreservation, _holdGeometry);
                _holdResults.Add(key, holdSafe);
            }
            if (!holdSafe) return false;
            // After the shared safe-hold check, any dash-worthy threat live in the window and
            // reaching a player radius widened by a fixed raw margin rejects the point.
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                // High hazards remain live while the body revives; embers do not.
                if (!threat.WorthDash || threat.EndTick <= world.Tick
                    || threat.LiveTick > world.Tick + arrival + ticks
                    || !threat.ThreatensDuring(point, Tuning.PlayerRadius + SimScalar.FromRaw(858993459L),
                        world.Tick, world.Tick + arrival + ticks))
                    continue;
                return false;
            }
            // When a dome stays up through the end of the revive and covers the point for the
            // bot's element, enemies are not checked at all.
            if (BotProtection.Cover(threats, world.Tick, out _) && inEffect.Up(world.Tick + arrival + ticks)
                && inEffect.Contains(point, WardenRules.ClassElementOf(world, bot.Id)))
                return true;
            // Visible, targetable enemies that are not obstacles reject a point within their
            // radius plus 4 for bosses or plus 3 otherwise. A bot below one third of its max
            // health also rejects every point while such an enemy is within 9 of the bot; health
            // 30 of 100 gives 90 < 100, which counts as low.
            foreach (var enemy in world.Enemies)
            {
                if (!enemy.Targetable || EnemyKinds.IsObstacle(enemy.Kind)
                    || !BotParty.Sight(world, point, enemy.Position)) continue;
                var limit = enemy.Radius + (enemy.IsBoss ? 4 : 3);
                if (Vec2.Distance(point, enemy.Position) < limit) return false;
                if (bot.Health * 3 < bot.MaxHealth && Vec2.Distance(bot.Position, enemy.Position) < 9)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Re-checks the stored certification against live state. The bot must still target the
        /// body, be its recorded reviver, and be within pickup range.
        /// </summary>
        internal bool PreservesHold(SimWorld world, PlayerState bot)
        {
            var body = _targets[bot.Id];
            if (body == 0 || !_preservesHold[bot.Id]) return false;
            var target = world.FindPlayer(body);
            return target != null && world.Run!.For(body).ReviverId == bot.Id
                && Vec2.Distance(bot.Position, target.Position) <= Tuning.RevivePickupRadius;
        }

        /// <summary>
        /// Moves an unassigned bot's goal just outside the pickup ring of any body it is standing
        /// near. It returns false and leaves goal untouched when the bot has a target or no body is
        /// close.
        /// </summary>
        internal bool LeaveUnassignedRing(SimWorld world, PlayerState bot, ref Vec2 goal)
        {
            if (_targets[bot.Id] != 0) return false;
            // An unassigned bot steps out of the pickup ring around any nearby body.
            bool leave = false;
            // Each nearby body overwrites goal, so with several bodies close by the last one in
            // world.Players decides.
            foreach (var body in world.Players)
            {
                if (body.Alive || Vec2.Distance(bot.Position, body.Position)
                    > Tuning.RevivePickupRadius + Tuning.PlayerRadius) continue;
                var away = (bot.Position - body.Position).Normalized();
                // When the bot stands exactly on the body, a fallback bearing chosen by bot id
                // keeps different bots moving in different directions.
                if (away.LengthSquared == 0) away = Ring[bot.Id % Ring.Length];
                // The new goal is one unit beyond the pickup radius plus the player radius, which
                // is also the distance threshold used above.
                goal = body.Position + away * (Tuning.RevivePickupRadius + Tuning.PlayerRadius + SimScalar.One);
                leave = true;
            }
            return leave;
        }
    }

    /// <summary>Threat avoidance for party bots: shelter, dashes and escape checks.</summary>
    internal static partial class BotSurvival
    {
        /// <summary>
        /// Forecast length in ticks. Arrays sized HorizonTicks + 1 are indexed by ticks ahead of
        /// the forecast's start.
        /// </summary>
        internal const int HorizonTicks = 18;
        /// <summary>
        /// How far ahead WaitsForRing checks whether a travelling ring reaches the player.
        /// </summary>
        const int RingWaitTicks = 4;
        /// <summary>
        /// How far ahead InwardRingDirection checks whether an incoming ring reaches the player.
        /// </summary>
        const int RingReserveTicks = 6;

        /// <summary>Finds a point where the bot is sheltered from the threats.</summary>
        internal static bool ShelterGoal(SimWorld world, PlayerState player,
            EnemyNavigation navigation, IReadOnlyList<BotThreat> threats, out Vec2 goal,
            int partyBots = 0)
        {
            // Returns true with goal set to a sheltered point. It also returns true with goal
            // unchanged when the player is already sheltered, and false with goal at the player's
            // position when nothing works.
            goal = player.Position;
            if (BotProtection.Cover(threats, world.Tick, out var dome))
            {
                // Each bot is offset half a unit from the dome centre along Directions[(id * 2) %
                // 8]. Id 1 goes +Y, id 2 goes -X, id 3 goes -Y and id 4 goes +X.
                var centre = dome.Centre(WardenRules.ClassElementOf(world, player.Id));
                var skirt = Directions[(player.Id * 2) % 8] * (SimScalar.One / 2);
                var desired = centre + skirt;
                if (navigation.ClearStep(desired, Vec2.Zero, Tuning.PlayerRadius))
                { goal = desired; return true; }
                if (navigation.ClearStep(centre, Vec2.Zero, Tuning.PlayerRadius))
                { goal = centre; return true; }
            }
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                // Only threats that offer shelter and have not ended are considered.
                if (!threat.HasShelter || threat.EndTick <= world.Tick) continue;
                // The clearance radius is the player radius widened by a fixed raw margin.
                var radius = Tuning.PlayerRadius + SimScalar.FromRaw(644245094L);
                // Zero penetration at the current position means the player is already sheltered.
                if (threat.Penetration(player.Position, radius, world.Tick) == SimScalar.Zero)
                    return true;
                // The shared pillar assignment is tried first and used only when navigation can
                // head toward it.
                if (WinterShelterFor(world, player, navigation, threat, radius,
                    partyBots, out var winter)
                    && navigation.Toward(player.Position, winter, Tuning.PlayerRadius).LengthSquared > SimScalar.Zero)
                { goal = winter; return true; }
                var best = SimScalar.MaxValue;
                var found = false;
                // Falls back to the nearest of six shelter points that is clear and reachable.
                for (int side = 0; side < 6; side++)
                {
                    var attempt = threat.ShelterPoint(player.Position, radius, side, true);
                    if (!navigation.ClearStep(attempt, Vec2.Zero, Tuning.PlayerRadius)
                        || navigation.Toward(player.Position, attempt,
                            Tuning.PlayerRadius).LengthSquared == SimScalar.Zero)
                        continue;
                    var distance = (attempt - player.Position).LengthSquared;
                    if (distance >= best) continue;
                    best = distance;
                    goal = attempt;
                    found = true;
                }
                // The first shelter threat that yields a point ends the search, so later threats
                // are not tried.
                if (found) return true;
            }
            return false;
        }

        /// <summary>
        /// The pillar-shadow point this bot takes when the party's bots share the pillars out: this
        /// bot and every live bot of the partyBots mask (bit id-1) are searched together, each option
        /// a pillar's shadow slot clear of the pillar itself, and a walk longer than the bot covers
        /// before the light goes live counts as late.
        /// </summary>
        static bool WinterShelterFor(SimWorld world, PlayerState player, EnemyNavigation navigation,
            BotThreat threat, SimScalar radius, int partyBots, out Vec2 winter)
        {
            // winter stays at the player's position when the method returns false.
            winter = player.Position;
            // Option index = pillar * Slots + slot, so option / Slots recovers the pillar and
            // option % Slots the slot.
            const int Pillars = Tuning.GravePillarCount, Slots = 2, Options = Pillars * Slots;
            // At most four bodies are searched; players beyond that are dropped once ids is full.
            Span<int> ids = stackalloc int[4];
            int count = 0, own = -1;
            foreach (var body in world.Players)
            {
                // The player is always included. Other players count only if alive, with id 1 to 4
                // and their bit set; partyBots = 0b0110 adds ids 2 and 3.
                if (!body.Alive || count == ids.Length || body.Id != player.Id
                    && (body.Id < 1 || body.Id > 4 || (partyBots & (1 << (body.Id - 1))) == 0)) continue;
                if (body.Id == player.Id) own = count;
                ids[count++] = body.Id;
            }
            // A dead player never gets an index, so it gets no winter point.
            if (own < 0) return false;
            // The three tables are flattened as body index * Options + option.
            Span<Vec2> points = stackalloc Vec2[count * Options];
            Span<SimScalar> distance = stackalloc SimScalar[count * Options];
            Span<bool> usable = stackalloc bool[count * Options];
            for (int at = 0; at < count; at++)
            {
                var body = world.FindPlayer(ids[at]);
                for (int option = 0; option < Options; option++)
                {
                    var index = at * Options + option;
                    points[index] = threat.ShelterPoint(body.Position, radius, option / Slots, true, option % Slots);
                    distance[index] = Vec2.Distance(body.Position, points[index]);
                    // A slot is usable when it is clear and either already within half a unit or
                    // reachable by navigation.
                    usable[index] = navigation.ClearStep(points[index], Vec2.Zero, Tuning.PlayerRadius)
                        && (distance[index] <= SimScalar.Half || navigation.Toward(body.Position, points[index],
                            Tuning.PlayerRadius).LengthSquared > SimScalar.Zero);
                }
            }
            var speed = PlayerSystem.WalkSpeed(world, player, Builds.SheetFor(world, player.Id),
                MomentumRules.SpeedFactor(world));
            Span<int> pick = stackalloc int[count];
            Span<int> bestPick = stackalloc int[count];
            bestPick.Fill(-1);
            // Body is the minimum gap between two bodies' chosen points. Reach is how far this
            // player walks before the threat goes live, and the same value judges lateness for
            // every body; if the live tick has passed, Reach is zero and any non-zero walk counts
            // as late.
            var search = new PillarSearch
            {
                Count = count,
                Options = Options,
                Slots = Slots,
                BestLate = int.MaxValue,
                BestShared = int.MaxValue,
                Body = Tuning.PlayerRadius * 2,
                Reach = speed * Tuning.TickSeconds * (SimScalar)SimMath.Max(0, threat.LiveTick - world.Tick),
                BestWorst = SimScalar.MaxValue,
                BestTotal = SimScalar.MaxValue,
                Points = points,
                Distance = distance,
                Usable = usable,
                Pick = pick,
                BestPick = bestPick,
            };
            // Starts the search at body 0 with no late, shared or distance cost.
            search.Run(0, 0, 0, SimScalar.Zero, SimScalar.Zero);
            // The search can leave the player with no slot (-1), and then there is no winter
            // point.
            if (bestPick[own] < 0) return false;
            winter = points[own * Options + bestPick[own]];
            return true;
        }

        /// <summary>True while any shelter-providing threat is still active.</summary>
        internal static bool WinterShelterLive(IReadOnlyList<BotThreat> threats, int tick)
        {
            for (int i = 0; i < threats.Count; i++)
                if (threats[i].HasShelter && threats[i].EndTick > tick) return true;
            return false;
        }

        /// <summary>
        /// True when a channeling bot would take damage by keeping its current move.
        /// </summary>
        internal static bool ChannelExposesToDamage(SimWorld world, PlayerState player,
            IReadOnlyList<BotThreat> threats, Vec2 move)
        {
            // A covering dome decides alone. The player is exposed when outside it or when its
            // walk speed is below the dome's wind strength.
            var sheet = Builds.SheetFor(world, player.Id);
            var speed = PlayerSystem.WalkSpeed(world, player, sheet, MomentumRules.SpeedFactor(world));
            if (BotProtection.Cover(threats, world.Tick, out var dome))
            {
                if (!dome.Contains(player.Position, WardenRules.ClassElementOf(world, player.Id))
                    || speed < dome.Wind.Length)
                    return true;
            }
            // Without a dome, exposure means positive damaging risk along the current move.
            return Risk(world, player, player.Position, move, speed, world.Tick,
                threats, damagingOnly: true) > SimScalar.Zero;
        }

        /// <summary>
        /// Returns true when the bot chose an escape this tick. The caller
        /// keeps ownership of navigation and firing.
        /// </summary>
        internal static bool Plan(SimWorld world, PlayerState player, EnemyNavigation navigation,
            IReadOnlyList<BotThreat> threats, ref Vec2 move, out bool dash)
        {
            // Builds and refreshes its own geometry, so repeated calls in a tick should use
            // PlanPrepared with shared geometry instead.
            dash = false;
            if (threats.Count == 0 || world.Tick < player.RootedUntilTick
                || world.Tick < player.DashEndTick) return false;
            var geometry = new BotForecastGeometry();
            geometry.Refresh(world);
            return PlanPrepared(world, player, navigation, threats, geometry, ref move, out dash);
        }

        /// <summary>
        /// Plans with forecast geometry the caller has already refreshed for this tick.
        /// </summary>
        internal static bool PlanPrepared(SimWorld world, PlayerState player, EnemyNavigation navigation,
            IReadOnlyList<BotThreat> threats, BotForecastGeometry geometry, ref Vec2 move, out bool dash,
            Vec2 previousDodge = default)
            => PlanPreparedWithEscape(world, player, navigation, threats, geometry, ref move, out dash,
                out _, previousDodge, false, false);

        /// <summary>
        /// The escape plan behind PlanPrepared. A requested move that stays clear over the horizon
        /// needs no escape. Otherwise the bot walks the clearest of the previous dodge, the eight
        /// headings and standing still; when no walk comes clear of damage, a dash whose landing
        /// fares better is taken instead. escapeStep is the walk kept after such a dash across a
        /// dormant crack, armed only for an ordinary command. On the final tick of a dash
        /// (forgingFinal) the plan covers the step after landing and takes no new dash.
        /// </summary>
        internal static bool PlanPreparedWithEscape(SimWorld world, PlayerState player, EnemyNavigation navigation,
            IReadOnlyList<BotThreat> threats, BotForecastGeometry geometry, ref Vec2 move, out bool dash,
            out Vec2 escapeStep, Vec2 previousDodge, bool ordinary, bool forgingFinal)
        {
            dash = false;
            escapeStep = Vec2.Zero;
            // forgingFinal lets planning run on the dash's final tick while a dash is otherwise
            // still in progress.
            if (threats.Count == 0 || world.Tick < player.RootedUntilTick
                || world.Tick < player.DashEndTick && !forgingFinal) return false;
            var sheet = Builds.SheetFor(world, player.Id);
            var speed = PlayerSystem.WalkSpeed(world, player, sheet, MomentumRules.SpeedFactor(world));
            // Nova cover for each forecast tick, prepared once and reused for every walking
            // candidate.
            Span<BotNovaCover> covers = stackalloc BotNovaCover[HorizonTicks + 1];
            PrepareCovers(threats, world.Tick, covers);
            // Per-tick speeds are only prepared when a slow, a rally or momentum runs out within the
            // horizon.
            Span<SimScalar> speeds = stackalloc SimScalar[HorizonTicks + 1];
            // An empty span tells the forecast to use the single speed throughout.
            scoped ReadOnlySpan<SimScalar> walking = ReadOnlySpan<SimScalar>.Empty;
            if (BotProtection.WalkingSpeedChangesWithin(world, player, world.Tick, HorizonTicks))
            {
                BotProtection.PrepareWalkingSpeeds(world, player, sheet, world.Tick, speeds);
                walking = speeds;
            }
            // The requested move, clamped to unit length, is the baseline every candidate must
            // beat.
            var best = move.ClampLength(SimScalar.One);
            var bestRisk = RiskPrepared(world, player, player.Position, best, speed, world.Tick, threats,
                geometry, covers, walking, out var bestResidual, false, false, 0UL, forgingFinal);
            // A clear baseline returns false and leaves move untouched.
            if (bestRisk == SimScalar.Zero && bestResidual == SimScalar.Zero) return false;
            // A travelling ring still a few ticks off is waited out rather than dodged early.
            if (WaitsForRing(player, threats, world.Tick)) return false;
            // Candidate -1 is the previous dodge, so an unfinished dodge wins ties; index 8 of
            // Directions is standing still.
            for (int i = -1; i < Directions.Length; i++)
            {
                var candidate = i < 0 ? previousDodge.Normalized() : Directions[i];
                // A zero previous dodge is skipped. Moving headings must clear one tick of
                // walking, and standing still is never blocked.
                if (i < 0 && candidate.LengthSquared == SimScalar.Zero
                    || candidate.LengthSquared > SimScalar.Zero
                    && !Clear(world, player, navigation, candidate * speed * Tuning.TickSeconds, false))
                    continue;
                var risk = RiskPrepared(world, player, player.Position, candidate, speed, world.Tick, threats,
                    geometry, covers, walking, out var residual, false, false, 0UL, forgingFinal);
                // A candidate replaces the best only with strictly lower risk, or equal risk and
                // strictly lower residual.
                if (risk > bestRisk || risk == bestRisk && residual >= bestResidual) continue;
                best = candidate;
                bestRisk = risk;
                bestResidual = residual;
            }
            move = best;
            // A fully clear walk is taken without dashing.
            if (bestRisk == SimScalar.Zero && bestResidual == SimScalar.Zero) return true;
            // Only damage is worth a dash; an advisory area is walked out of.
            var harm = RiskPrepared(world, player, player.Position, best, speed, world.Tick, threats, geometry,
                covers, walking, out var lasting, false, true, 0UL, forgingFinal);
            // No dash is considered on the final dash tick, without damage, without charges, while
            // the dash button was already held last tick, or while channeling without
            // RunningCurrent.
            if (forgingFinal || harm == SimScalar.Zero && lasting == SimScalar.Zero || player.DashCharges <= 0
                || (player.PreviousHeld & Buttons.Dash) != 0
                || player.ChannelEffectId != 0 && !sheet.Has(RuleId.RunningCurrent))
                return true;
            // reach is the full dash distance, and landingTick is the tick the forecast from the
            // landing point starts at.
            var dashTicks = Tuning.Ticks(Tuning.DashDuration);
            var reach = Tuning.DashSpeed * Tuning.TickSeconds * (SimScalar)dashTicks;
            var landingTick = world.Tick + dashTicks;
            // One-shots that a spare charge can still answer after landing are left to that dash.
            var ignored = IgnoredLater(world, player, sheet, threats, landingTick);
            Span<BotNovaCover> landingCovers = stackalloc BotNovaCover[HorizonTicks + 1];
            PrepareCovers(threats, landingTick, landingCovers);
            // A dormant crack anywhere in the list adds a keep-walking variant after each landing.
            var crack = false;
            for (int i = 0; i < threats.Count && !crack; i++)
                crack = threats[i].Hazard.GetValueOrDefault() == HazardKind.DormantCrack;
            var dashed = false;
            var lane = Vec2.Zero;
            var step = Vec2.Zero;
            // Candidate -1 dashes inward through a ring that is still coming; the rest are the eight
            // headings.
            for (int i = -1; i < Directions.Length - 1; i++)
            {
                // For i = -1, Directions[0] is only a placeholder that InwardRingDirection
                // replaces; the loop stops before the standing-still entry.
                var heading = Directions[SimMath.Max(i, 0)];
                if (i < 0 && !InwardRingDirection(player, threats, world.Tick, out heading)) continue;
                var delta = heading * reach;
                if (!Clear(world, player, navigation, delta, true)) continue;
                // After landing the bot stands, or keeps walking the same way to leave a growing
                // crack behind.
                for (int walk = 0; walk < (crack ? 2 : 1); walk++)
                {
                    var after = walk == 0 ? Vec2.Zero : heading;
                    // The landing forecast uses a constant speed and the ignored mask. A dash is
                    // chosen only when it beats the best walk's risk and residual, not merely when
                    // it is clear.
                    var risk = RiskPrepared(world, player, player.Position + delta, after, speed, landingTick,
                        threats, geometry, landingCovers, ReadOnlySpan<SimScalar>.Empty, out var residual,
                        false, false, ignored, false);
                    if (risk > bestRisk || risk == bestRisk && residual >= bestResidual) continue;
                    dashed = true;
                    lane = heading;
                    step = after;
                    bestRisk = risk;
                    bestResidual = residual;
                }
            }
            // When no dash improves on the walk, the walk heading stays in move.
            if (!dashed) return true;
            move = lane;
            dash = true;
            // escapeStep is reported only for an ordinary command; it is zero when the dash lands
            // and stands.
            escapeStep = ordinary ? step : Vec2.Zero;
            return true;
        }

        /// <summary>
        /// Picks a dash direction toward the goal when the dash is available, clear,
        /// makes progress and lands outside the relevant threats.
        /// </summary>
        internal static bool DashToward(SimWorld world, PlayerState player, EnemyNavigation navigation,
            IReadOnlyList<BotThreat> threats, BotForecastGeometry geometry, List<BotThreat> scratch,
            Vec2 goal, int wade, out Vec2 direction)
        {
            // Returns false, with direction zero, whenever a dash is unavailable or would not
            // help.
            direction = Vec2.Zero;
            if (player.DashCharges <= 0 || (player.PreviousHeld & Buttons.Dash) != 0
                || world.Tick < player.DashEndTick || world.Tick < player.RootedUntilTick) return false;
            if (player.ChannelEffectId != 0 && !Builds.SheetFor(world, player.Id).Has(RuleId.RunningCurrent))
                return false;
            var toward = navigation.Toward(player.Position, goal, Tuning.PlayerRadius);
            if (toward.LengthSquared == SimScalar.Zero) return false;
            var dashTicks = Tuning.Ticks(Tuning.DashDuration);
            var reach = Tuning.DashSpeed * Tuning.TickSeconds * (SimScalar)dashTicks;
            // A goal nearer than one full dash is walked to instead.
            if (Vec2.Distance(player.Position, goal) < reach) return false;
            var delta = toward * reach;
            if (!Clear(world, player, navigation, delta, true)) return false;
            var landing = player.Position + delta;
            // The landing must be at least one unit closer to the goal. From 10 away, a landing 8
            // away passes (8 + 1 ≤ 10) and one 9.5 away fails.
            if (Vec2.Distance(landing, goal) + SimScalar.One > Vec2.Distance(player.Position, goal))
                return false;
            // scratch receives the threats the landing must avoid. Nova and shelter threats are
            // left out, and sustained ground is left out when wade is 2, or when wade is 1 and the
            // ground is embers.
            scratch.Clear();
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                if (threat.Nova.Present || threat.HasShelter) continue;
                if (!threat.IsSustainedGround
                    || wade != 2 && (wade != 1 || threat.Hazard.GetValueOrDefault() != HazardKind.Embers))
                    scratch.Add(threat);
            }
            if (scratch.Count > 0)
            {
                var landingTick = world.Tick + dashTicks;
                Span<BotNovaCover> covers = stackalloc BotNovaCover[HorizonTicks + 1];
                PrepareCovers(threats, landingTick, covers);
                // The landing must show zero risk and zero residual while standing still from the
                // landing tick.
                if (RiskPrepared(world, player, landing, Vec2.Zero, SimScalar.Zero, landingTick, scratch,
                        geometry, covers, ReadOnlySpan<SimScalar>.Empty, out var residual,
                        false, false, 0UL, false) > SimScalar.Zero
                    || residual > SimScalar.Zero)
                    return false;
            }
            direction = toward;
            return true;
        }

        /// <summary>True when the bot cannot walk into the covering dome before it goes up.</summary>
        internal static bool NovaShelterWades(SimWorld world, PlayerState player,
            IReadOnlyList<BotThreat> threats, Vec2 goal)
        {
            // With no dome, or with the player already inside it, there is nothing to wade.
            if (!BotProtection.Cover(threats, world.Tick, out var dome)
                || dome.Contains(player.Position, WardenRules.ClassElementOf(world, player.Id)))
                return false;
            // Ticks left before the dome goes live, less one.
            var remaining = dome.Live - world.Tick - 1;
            var speed = PlayerSystem.WalkSpeed(world, player, Builds.SheetFor(world, player.Id),
                MomentumRules.SpeedFactor(world));
            if (remaining <= 0 || speed <= SimScalar.Zero) return true;
            // The distance is inflated by 5/4 for path slack, turned into ticks at one step per
            // tick, and given a 6-tick margin. Distance 8 at 0.5 per tick gives 20 + 6 = 26, which
            // wades when only 25 ticks remain.
            return (int)SimMath.Ceiling(Vec2.Distance(player.Position, goal) * (SimScalar)5 / (SimScalar)4
                / (speed * Tuning.TickSeconds)) + 6 > remaining;
        }

        /// <summary>The first tick at which the bot can dash again after landing.</summary>
        internal static int DashAgainFrom(SimWorld world, PlayerState player, StatSheet sheet, int landingTick)
        {
            // The earliest re-dash is 3 ticks after landing, and that holds when a second charge
            // is in hand.
            var afterLanding = landingTick + 3;
            if (player.DashCharges > 1) return afterLanding;
            var recharge = Tuning.Ticks(sheet.Time(StatId.DashRecharge, Tuning.DashRecharge));
            // With one charge, the bot also waits out the rest of the recharge from now, at least
            // one tick. Recharge 60 with 50 done gives now + 10, so the result is max(landing + 3,
            // now + 11).
            var recharged = world.Tick + SimMath.Max(1, recharge - player.DashRechargeTicks);
            return SimMath.Max(afterLanding, recharged + 1);
        }

        /// <summary>
        /// Bit mask of the earliest one-shot threats that spare dash charges can still answer later.
        /// </summary>
        internal static ulong IgnoredLater(SimWorld world, PlayerState player, StatSheet sheet,
            IReadOnlyList<BotThreat> threats, int landingTick)
        {
            var readyTick = DashAgainFrom(world, player, sheet, landingTick);
            // At least one spare is assumed, even with a single charge.
            var spares = SimMath.Max(1, player.DashCharges - 1);
            ulong ignored = 0;
            // Each spare claims, greedily, the earliest unclaimed one-shot that goes live between
            // readyTick and the end of the landing horizon. Only the first 64 threats fit in the
            // mask.
            for (int spare = 0; spare < spares; spare++)
            {
                var earliest = -1;
                for (int i = 0; i < threats.Count && i < 64; i++)
                {
                    var threat = threats[i];
                    if (((ignored >> i) & 1UL) != 0 || !threat.IsOneShot
                        || threat.LiveTick < readyTick || threat.LiveTick > landingTick + HorizonTicks) continue;
                    if (earliest < 0 || threat.LiveTick < threats[earliest].LiveTick) earliest = i;
                }
                if (earliest < 0) break;
                ignored |= 1UL << earliest;
            }
            return ignored;
        }

        /// <summary>
        /// Finds a damaging ring that is still coming and reaches the player within
        /// RingReserveTicks. The heading toward that threat's Shape.A is the inward direction.
        /// </summary>
        static bool InwardRingDirection(PlayerState player, IReadOnlyList<BotThreat> threats, int tick,
            out Vec2 inward)
        {
            inward = Vec2.Zero;
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                if (threat.Advisory || !threat.RingStillComing(player.Position, tick)
                    || !threat.ThreatensDuring(player.Position, Tuning.PlayerRadius, tick, tick + RingReserveTicks))
                    continue;
                inward = (threat.Shape.A - player.Position).Normalized();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits only when every active damaging threat is a travelling ring and none reaches the
        /// player within RingWaitTicks. With no active damaging threats it returns false.
        /// </summary>
        static bool WaitsForRing(PlayerState player, IReadOnlyList<BotThreat> threats, int tick)
        {
            var waiting = false;
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                if (threat.Advisory || threat.EndTick <= tick) continue;
                if (!threat.IsTravellingRing) return false;
                if (threat.ThreatensDuring(player.Position, Tuning.PlayerRadius, tick, tick + RingWaitTicks))
                    return false;
                waiting = true;
            }
            return waiting;
        }

        /// <summary>
        /// Checks a step from the player's current position.
        /// </summary>
        static bool Clear(SimWorld world, PlayerState player, EnemyNavigation navigation, Vec2 delta, bool dash)
            => ClearFrom(world, player, navigation, player.Position, delta, dash);

        /// <summary>
        /// Simulates one tick of the step with collisions and accepts it only if the reached point
        /// lies within a tiny raw tolerance of the intended one.
        /// </summary>
        internal static bool CanExecuteEscapeStep(SimWorld world, PlayerState player,
            BotForecastGeometry geometry, Vec2 move, SimScalar speed)
        {
            var delta = move.ClampLength(SimScalar.One) * speed * Tuning.TickSeconds;
            var reached = Collision.MoveCircleAmong(world.Room, player.Position, delta, Tuning.PlayerRadius,
                geometry.Bodies, geometry.Count, geometry.Walls);
            return Vec2.Distance(reached, player.Position + delta) <= SimScalar.FromRaw(4294967L);
        }

        internal static bool ClearFrom(SimWorld world, PlayerState player, EnemyNavigation navigation,
            Vec2 origin, Vec2 delta, bool dash)
        {
            // Walls and navigation block walks and dashes alike, but enemies block only walks.
            if (!navigation.ClearStep(origin, delta, Tuning.PlayerRadius)) return false;
            if (dash) return true;
            foreach (var enemy in world.Enemies)
            {
                if (!enemy.Targetable) continue;
                var reach = Tuning.PlayerRadius + enemy.Radius;
                // An enemy already overlapping the origin is ignored, so a bot touching an enemy
                // can still walk away from it.
                if ((origin - enemy.Position).LengthSquared < reach * reach) continue;
                // The step is blocked if its segment passes within the combined radius of any
                // other targetable enemy.
                if ((Geometry.ClosestPointOnSegment(origin, origin + delta, enemy.Position) - enemy.Position)
                    .LengthSquared < reach * reach)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Convenience form that builds its own geometry and covers; the prepared forms avoid
        /// repeating that work.
        /// </summary>
        static SimScalar Risk(SimWorld world, PlayerState player, Vec2 origin, Vec2 move, SimScalar speed,
            int tick, IReadOnlyList<BotThreat> threats, bool imminentOnly = false, bool damagingOnly = false)
        {
            var geometry = new BotForecastGeometry();
            geometry.Refresh(world);
            return RiskPrepared(world, player, origin, move, speed, tick, threats, geometry,
                imminentOnly, damagingOnly);
        }

        static SimScalar RiskPrepared(SimWorld world, PlayerState player, Vec2 origin, Vec2 move,
            SimScalar speed, int tick, IReadOnlyList<BotThreat> threats, BotForecastGeometry geometry,
            bool imminentOnly = false, bool damagingOnly = false)
        {
            Span<BotNovaCover> covers = stackalloc BotNovaCover[HorizonTicks + 1];
            PrepareCovers(threats, tick, covers);
            ReadOnlySpan<BotNovaCover> prepared = covers;
            return RiskPrepared(world, player, origin, move, speed, tick, threats, geometry, prepared,
                imminentOnly, damagingOnly);
        }

        /// <summary>
        /// Index 0 stays empty. For each tick ahead, the first nova in list order that is up at
        /// that tick claims the slot.
        /// </summary>
        static void PrepareCovers(IReadOnlyList<BotThreat> threats, int tick, Span<BotNovaCover> covers)
        {
            covers.Clear();
            for (int i = 0; i < threats.Count; i++)
            {
                var nova = threats[i].Nova;
                if (!nova.Present) continue;
                for (int ahead = 1; ahead <= HorizonTicks; ahead++)
                    if (!covers[ahead].Present && nova.Up(tick + ahead))
                        covers[ahead] = nova;
            }
        }

        static SimScalar RiskPrepared(SimWorld world, PlayerState player, Vec2 origin, Vec2 move,
            SimScalar speed, int tick, IReadOnlyList<BotThreat> threats, BotForecastGeometry geometry,
            ReadOnlySpan<BotNovaCover> covers, bool imminentOnly = false, bool damagingOnly = false)
            => RiskPrepared(world, player, origin, move, speed, tick, threats, geometry, covers,
                ReadOnlySpan<SimScalar>.Empty, imminentOnly, damagingOnly);

        static SimScalar RiskPrepared(SimWorld world, PlayerState player, Vec2 origin, Vec2 move,
            SimScalar speed, int tick, IReadOnlyList<BotThreat> threats, BotForecastGeometry geometry,
            ReadOnlySpan<BotNovaCover> covers, ReadOnlySpan<SimScalar> walkingSpeeds,
            bool imminentOnly = false, bool damagingOnly = false)
            => RiskPrepared(world, player, origin, move, speed, tick, threats, geometry, covers,
                walkingSpeeds, out _, imminentOnly, damagingOnly, 0UL, false);

        /// <summary>
        /// Forecasts the walk of move from origin over the horizon and sums every counted threat's
        /// penetration along it. residual is the deepest hold a threat that outlasts the horizon
        /// still has on the final point. Threat i is skipped when bit i of ignored is set;
        /// imminentOnly keeps only threats live on the first forecast tick, damagingOnly drops
        /// advisory areas, and honourImmunity skips the ticks before the player's invulnerability
        /// ends (a dash already under way).
        /// </summary>
        static SimScalar RiskPrepared(SimWorld world, PlayerState player, Vec2 origin, Vec2 move,
            SimScalar speed, int tick, IReadOnlyList<BotThreat> threats, BotForecastGeometry geometry,
            ReadOnlySpan<BotNovaCover> covers, ReadOnlySpan<SimScalar> walkingSpeeds, out SimScalar residual,
            bool imminentOnly, bool damagingOnly, ulong ignored, bool honourImmunity)
        {
            residual = SimScalar.Zero;
            // points and chaser are indexed by ticks ahead, matching at = tick + ahead below.
            Span<Vec2> points = stackalloc Vec2[HorizonTicks + 1];
            Span<Vec2> chaser = stackalloc Vec2[HorizonTicks + 1];
            // A tracking threat is measured against the tornado where the replay has pulled it.
            var chasing = new BotTornadoPull(world, player).Present;
            BotProtection.ForecastCore(world, player, threats, origin, move, speed, tick, points, geometry,
                walkingSpeeds, chasing ? chaser : Span<Vec2>.Empty);
            // The box around the whole path lets plain capsules lying elsewhere be skipped.
            var min = points[0];
            var max = points[0];
            for (int ahead = 1; ahead <= HorizonTicks; ahead++)
            {
                min = new Vec2(SimMath.Min(min.X, points[ahead].X), SimMath.Min(min.Y, points[ahead].Y));
                max = new Vec2(SimMath.Max(max.X, points[ahead].X), SimMath.Max(max.Y, points[ahead].Y));
            }
            var own = WardenRules.ClassElementOf(world, player.Id);
            var last = tick + HorizonTicks;
            var final = points[HorizonTicks];
            var risk = SimScalar.Zero;
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                // Masked threats (only indices below 64 can be masked), filtered advisory or
                // not-yet-live threats, threats ending by the next tick, and threats outside the
                // box add nothing.
                if (i < 64 && ((ignored >> i) & 1UL) != 0 || damagingOnly && threat.Advisory
                    || imminentOnly && threat.LiveTick > tick + 1 || threat.EndTick <= tick + 1
                    || !threat.MayIntersectTrajectory(min, max, Tuning.PlayerRadius))
                    continue;
                // Penetration is summed over every forecast tick inside the threat's live window,
                // so deeper or longer contact scores higher.
                for (int ahead = 1; ahead <= HorizonTicks; ahead++)
                {
                    var at = tick + ahead;
                    if (at < threat.LiveTick || at >= threat.EndTick
                        || honourImmunity && at < player.InvulnerableEndTick) continue;
                    // Some shapes report a negative depth when apart, so each sample is floored at zero.
                    risk += SimMath.Max(SimScalar.Zero, threat.Tracks && chasing
                        ? threat.ChasePenetration(points[ahead], Tuning.PlayerRadius, chaser[ahead])
                        : BotProtection.PenetrationPrepared(threat, points[ahead], Tuning.PlayerRadius, at, own,
                            covers.IsEmpty ? default : covers[ahead]));
                }
                // Threats over by the tick after the horizon leave no residual.
                if (threat.EndTick <= last + 1) continue;
                // The final point is measured once past the horizon; a ring or a moving shape that
                // misses it then but reaches it later still counts by one raw unit.
                var after = SimMath.Max(last + 1, threat.LiveTick);
                var cover = covers.IsEmpty ? default : covers[HorizonTicks];
                var hold = BotProtection.PenetrationPrepared(threat, final, Tuning.PlayerRadius, after, own, cover);
                // A zero sample becomes one raw unit when the threat still reaches the final point
                // before it ends, unless it is a nova threat or a dome covers the point.
                if (hold <= SimScalar.Zero && !threat.Nova.Present && !(cover.Present && cover.Contains(final, own))
                    && threat.ThreatensDuring(final, Tuning.PlayerRadius, after, threat.EndTick - 1))
                    hold = SimScalar.FromRaw(1);
                residual = SimMath.Max(residual, hold);
            }
            return risk;
        }

        /// <summary>True when a point stays threatened until some threat ends.</summary>
        internal static bool Doomed(IReadOnlyList<BotThreat> threats, Vec2 point, int fromTick)
        {
            // Only damaging threats count, each checked from fromTick to its own end.
            for (int i = 0; i < threats.Count; i++)
            {
                var threat = threats[i];
                if (!threat.Advisory && threat.EndTick > fromTick
                    && threat.ThreatensDuring(point, Tuning.PlayerRadius, fromTick, threat.EndTick))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The same eight bearings as Ring, plus a ninth zero entry used as the standing-still
        /// candidate.
        /// </summary>
        static readonly Vec2[] Directions =
        {
            new Vec2((SimScalar)1, (SimScalar)0),
            new Vec2((SimScalar)1, (SimScalar)1).Normalized(),
            new Vec2((SimScalar)0, (SimScalar)1),
            new Vec2((SimScalar)(-1), (SimScalar)1).Normalized(),
            new Vec2((SimScalar)(-1), (SimScalar)0),
            new Vec2((SimScalar)(-1), (SimScalar)(-1)).Normalized(),
            new Vec2((SimScalar)0, (SimScalar)(-1)),
            new Vec2((SimScalar)1, (SimScalar)(-1)).Normalized(),
            Vec2.Zero,
        };

        /// <summary>
        /// Exhaustive assignment of bodies to candidate points: fewest late arrivals,
        /// then fewest shared slots, then the smallest worst and total distance.
        /// </summary>
        ref struct PillarSearch
        {
            internal int Count;
            internal int Options;
            internal int Slots;
            internal int BestLate;
            internal int BestShared;
            internal SimScalar Body;
            internal SimScalar Reach;
            internal SimScalar BestWorst;
            internal SimScalar BestTotal;
            internal Span<Vec2> Points;
            internal Span<SimScalar> Distance;
            internal Span<bool> Usable;
            internal Span<int> Pick;
            internal Span<int> BestPick;

            /// <summary>
            /// Depth-first search over bodies: at is the body being placed, and the other arguments
            /// are the costs so far. Branches that already score worse on late or shared arrivals
            /// are cut off.
            /// </summary>
            internal void Run(int at, int late, int shared, SimScalar worst, SimScalar total)
            {
                // The prune compares only late and shared; worst and total distance decide only at
                // complete assignments.
                if (late > BestLate || late == BestLate && shared > BestShared) return;
                if (at == Count)
                {
                    // A complete assignment wins when it is better in this order: late, then
                    // shared, then worst, then total. The first one found wins exact ties.
                    if (late < BestLate || late == BestLate && (shared < BestShared
                        || shared == BestShared && (worst < BestWorst || worst == BestWorst && total < BestTotal)))
                    {
                        BestLate = late;
                        BestShared = shared;
                        BestWorst = worst;
                        BestTotal = total;
                        Pick.Slice(0, Count).CopyTo(BestPick);
                    }
                    return;
                }
                for (int option = 0; option < Options; option++)
                {
                    var index = at * Options + option;
                    if (!Usable[index]) continue;
                    var crowded = false;
                    // An option closer than Body to any earlier body's pick is skipped, so two
                    // bots never crowd one spot.
                    for (int prior = 0; prior < at && !crowded; prior++)
                        if (Pick[prior] >= 0
                            && Vec2.Distance(Points[prior * Options + Pick[prior]], Points[index]) < Body)
                            crowded = true;
                    if (crowded) continue;
                    Pick[at] = option;
                    // A walk longer than Reach adds one late arrival, and any slot past the first
                    // adds one shared use.
                    Run(at + 1, late + (Distance[index] > Reach ? 1 : 0), shared + (option % Slots > 0 ? 1 : 0),
                        SimMath.Max(worst, Distance[index]), total + Distance[index]);
                }
                // Leaving this body without a slot is always tried last and counts as late, so the
                // search completes even when no option is usable.
                Pick[at] = -1;
                Run(at + 1, late + 1, shared, worst, total);
            }
        }
    }
}
