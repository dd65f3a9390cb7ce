/*
 * Advances every player one simulation tick and decides how hits on players resolve. Move works in
 * two passes. The first pass reads each player's command, refills dash charges, turns the facing,
 * starts dashes and works out a walk or dash step from start-of-tick state. The second pass adds
 * pairwise shoves and decaying knockback, then moves each circle against the room, statics and
 * standing enemies; dashing players skip the enemies. Damage runs a hit through Lands (death,
 * shields, invulnerability with Close Call refunds, blind misses, relic cancels) and then applies
 * it in Deal, which scales it, subtracts it, may spread shock and clears state on death.
 */
using System.Collections.Generic;

namespace Conflux.Sim
{
    public static class PlayerSystem
    {
        /// <summary>
        /// TurnToward uses both constants: the cosine is the snap threshold on the dot product, and
        /// the pair forms the rotation applied once per call.
        /// </summary>
        private static readonly SimScalar CosTurnStep = SimScalar.FromRaw(4289081088L);   // cos 3 degrees
        private static readonly SimScalar SinTurnStep = SimScalar.FromRaw(224781408L);    // sin 3 degrees

        internal static void Move(SimWorld world, IReadOnlyList<PlayerCommand> commands)
        {
            // Four per-player scratch arrays indexed like world.Players. separation holds
            // start-of-tick positions so that shoves are worked out before anyone moves.
            int count = world.Players.Count;
            var separation = new Vec2[count];
            var walked = new Vec2[count];
            var shaded = new bool[count];
            var dashing = new bool[count];

            // Recover runs before SpeedFactor is read, so this tick's walk speed already uses the
            // recovered momentum.
            MomentumRules.Recover(world);
            var momentum = MomentumRules.SpeedFactor(world);

            for (int p = 0; p < count; p++)
            {
                var player = world.Players[p];
                // The position is recorded before the Alive check, so every index has an entry. A
                // dead player's walked step stays zero, and Separation skips them.
                separation[p] = player.Position;
                player.MoveVelocity = Vec2.Zero;
                if (!player.Alive) continue;
                // An UnyieldingEndTick of 0 means no window is running, and an expired window is
                // reset to 0. DodgedSourceKey is cleared once invulnerability lapses, so a later
                // window can report a cancelled hit from the same source again.
                if (player.UnyieldingEndTick != 0 && world.Tick >= player.UnyieldingEndTick) player.UnyieldingEndTick = 0;
                if (world.Tick >= player.InvulnerableEndTick) player.DodgedSourceKey = 0;

                var sheet = Builds.SheetFor(world, player.Id);
                RelicRules.PracticeWardRefill(world, player);
                // The recharge counter only advances while below the maximum. For example, if the
                // recharge time converts to 90 ticks, a charge returns on the 90th counted tick
                // and the counter restarts from 0.
                if (player.DashCharges < Builds.MaxDashCharges(sheet))
                {
                    player.DashRechargeTicks += 1;
                    if (player.DashRechargeTicks >= Tuning.Ticks(sheet.Time(StatId.DashRecharge, Tuning.DashRecharge)))
                    {
                        player.DashCharges++;
                        player.DashRechargeTicks = 0;
                    }
                }

                // A player with no command this tick gets zero move, the same aim point and no
                // buttons, so they stand still.
                var command = CommandFor(player, commands);
                // A pending ember resolves once the dash has ended. This happens before the root
                // check, so rooted players resolve it too.
                if (player.EmberPending && world.Tick >= player.DashEndTick) RelicRules.DashEnded(world, player);
                player.AimPoint = command.AimPoint;
                var toAim = command.AimPoint - player.Position;
                // While channeling or rooted (including the root's last tick), the facing turns
                // gradually. Otherwise it snaps to the aim. An aim point almost on the player
                // leaves the facing unchanged, so a near-zero vector is never normalized.
                bool channeling = player.ChannelEffectId != 0 || world.Tick <= player.RootedUntilTick;
                if (toAim.LengthSquared > SimScalar.FromRaw(429496L))
                    player.Facing = channeling ? TurnToward(player.Facing, toAim.Normalized()) : toAim.Normalized();
                // Rooted players cannot dash and get no walk step, but the second pass still
                // applies shoves and knockback to them.
                if (world.Tick < player.RootedUntilTick) continue;

                // Input longer than one is clamped, so a full diagonal walks no faster than a
                // straight push.
                var move = command.Move.ClampLength(SimScalar.One);
                // A dash starts only on the press edge (Dash held now but not in PreviousHeld),
                // with at least one charge and no dash running. Holding the button does not repeat
                // it.
                if ((command.Held & Buttons.Dash) != 0 && (player.PreviousHeld & Buttons.Dash) == 0
                    && player.DashCharges > 0 && world.Tick >= player.DashEndTick)
                {
                    // Dashing breaks a channel unless the build has RunningCurrent.
                    if (player.ChannelEffectId != 0 && !sheet.Has(RuleId.RunningCurrent)) CastingSystem.EndChannel(world, player, true);
                    // In practice runs with no cooldowns the charge is not spent.
                    if (!PracticeRules.NoCooldowns(world)) player.DashCharges--;
                    // When a new dash starts on the exact tick the old one ends, DashEndTick is
                    // moved forward below. The second pass would then miss the end, so the
                    // end-of-dash hooks fire here instead.
                    if (world.Tick == player.DashEndTick)
                    {
                        RelicRules.RallyDashEnded(world, player);
                        OrbitSystem.DashEnded(world, player);
                    }
                    // The dash follows the movement input, or the facing when there is no
                    // meaningful input.
                    player.DashDirection = move.LengthSquared > SimScalar.FromRaw(429496L) ? move.Normalized() : player.Facing;
                    player.DashEndTick = world.Tick + Tuning.Ticks(Tuning.DashDuration);
                    player.DashDodged = false;
                    player.DodgedSourceKey = 0;
                    // Max keeps any longer invulnerability that is already running.
                    player.InvulnerableEndTick = SimMath.Max(player.InvulnerableEndTick, world.Tick + Tuning.Ticks(Tuning.DashInvulnerable));
                    world.Emit(new SimEvent(SimEventType.PlayerDashed, player.Id, player.Position));
                    RelicRules.Dashed(world, player);
                }

                bool isDashing = world.Tick < player.DashEndTick;
                dashing[p] = isDashing;
                shaded[p] = move.LengthSquared > SimScalar.FromRaw(429496L);
                // MoveVelocity stores the walk velocity even during a dash. The actual step uses
                // the dash velocity, turned into a per-tick distance by TickSeconds.
                var walk = move * WalkSpeed(world, player, sheet, momentum);
                var velocity = isDashing ? player.DashDirection * Tuning.DashSpeed : walk;
                player.MoveVelocity = walk;
                walked[p] = velocity * Tuning.TickSeconds;
            }

            // Shoves come off the start-of-tick positions.
            var separate = Separation(world, count, separation, shaded, dashing);
            var walkers = world.Query.MoveBodies;
            // The buffer is reused across ticks and grows to the largest of the enemy count, 8 and
            // double its length. For example, 8 slots with 12 enemies become 16, and 8 with 20
            // enemies become 20.
            if (walkers.Length < world.Enemies.Count) world.Query.MoveBodies = walkers = new Collision.Body[SimMath.Max(world.Enemies.Count, SimMath.Max(8, walkers.Length * 2))];
            int samplers = FillEnemyBodies(world, walkers);
            // Players with free pathing are only blocked by obstacle enemies.
            var walls = world.Query.MoveObstacles;
            // -1 means the obstacle-only body list has not been built this tick. The first
            // free-pathing player builds it, and any others reuse it.
            int samplerCount = -1;
            var statics = RoomSolids.Live(world);
            var dt = Tuning.TickSeconds;
            for (int p = 0; p < count; p++)
            {
                var player = world.Players[p];
                // Dead players lose their knockback and do not move.
                if (!player.Alive) { player.PushVelocity = Vec2.Zero; continue; }
                // The knockback step uses the velocity before this tick's decay. With decay 6 and
                // dt 1/60, the velocity keeps 0.9 of itself each tick. The Max with zero stops a
                // large decay from reversing it.
                var knockback = player.PushVelocity * dt;
                player.PushVelocity *= SimMath.Max(SimScalar.Zero, SimScalar.One - Tuning.KnockbackDecay * dt);
                // A tiny leftover push is snapped to zero so it does not drift forever.
                if (player.PushVelocity.LengthSquared < SimScalar.FromRaw(4294L)) player.PushVelocity = Vec2.Zero;
                var step = walked[p] + separate[p] + knockback;
                // Dashing players collide only with the room and statics, so they pass through
                // enemies.
                if (world.Tick < player.DashEndTick)
                    player.Position = Collision.MoveCircle(world.Room, player.Position, step, Tuning.PlayerRadius, statics);
                else
                {
                    var bodies = walkers;
                    var bodyCount = samplers;
                    if (HasFreePathing(world, player.Id))
                    {
                        if (samplerCount < 0)
                        {
                            // The obstacle-only filter is stricter than the full one over the same
                            // enemies, so samplers slots are always enough.
                            if (walls.Length < samplers) world.Query.MoveObstacles = walls = new Collision.Body[samplers];
                            samplerCount = FillEnemyBodies(world, walls, true);
                        }
                        bodies = walls;
                        bodyCount = samplerCount;
                    }
                    // If the dash ended inside a body, put the player on open ground first.
                    if (player.DashEndTick == world.Tick)
                    {
                        // The position is fixed before the step so that MoveCircleAmong starts
                        // from a spot that does not overlap.
                        player.Position = ClearOfEnemies(world, player, bodies, bodyCount, statics);
                        RelicRules.RallyDashEnded(world, player);
                        OrbitSystem.DashEnded(world, player);
                    }
                    player.Position = Collision.MoveCircleAmong(world.Room, player.Position, step, Tuning.PlayerRadius, bodies, bodyCount, statics);
                }
            }
        }

        /// <summary>
        /// The array is sized to the enemy count. Only the first count entries are valid.
        /// </summary>
        internal static Collision.Body[] EnemyBodies(SimWorld world, out int count)
        {
            var bodies = new Collision.Body[world.Enemies.Count];
            count = FillEnemyBodies(world, bodies);
            return bodies;
        }

        // Builds with Swift Wraps walk past enemies that are not obstacles.
        internal static bool HasFreePathing(SimWorld world, int playerId)
            => Builds.SheetFor(world, playerId).Has(RuleId.SwiftWraps);

        /// <summary>
        /// Moving enemies and Tome enemies never block, whatever the filter.
        /// </summary>
        internal static bool IsWalkingSolid(EnemyState enemy, bool obstaclesOnly)
            => enemy.Alive && !enemy.Moving && enemy.Kind != EnemyKind.Tome
               && (!obstaclesOnly || EnemyKinds.IsObstacle(enemy.Kind));

        // Living enemies that stand still block movement; with obstaclesOnly, only obstacle kinds count.
        internal static int FillEnemyBodies(SimWorld world, Collision.Body[] bodies, bool obstaclesOnly = false)
        {
            // The array must have room for every qualifying enemy. Entries are packed from index
            // 0, and the return value is how many were written.
            int count = 0;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var enemy = world.Enemies[i];
                if (IsWalkingSolid(enemy, obstaclesOnly)) bodies[count++] = new Collision.Body(enemy.Position, enemy.Radius);
            }
            return count;
        }

        // Re-homes a dash that came to rest inside a body.
        private static Vec2 ClearOfEnemies(SimWorld world, PlayerState player, Collision.Body[] solids,
                                           int solidCount, IReadOnlyList<Obb> walls)
            => DashRecoveryPoint(world, player, player.Position, solids, solidCount, walls);

        /// <summary>
        /// When the start overlaps a body, it tries these in order: stepping forward along the
        /// dash, a push-out biased against the travel, stepping back, then stepping to each side.
        /// The first clear result wins.
        /// </summary>
        internal static Vec2 DashRecoveryPoint(SimWorld world, PlayerState player, Vec2 start, Collision.Body[] solids,
                                               int solidCount, IReadOnlyList<Obb> walls)
        {
            var radius = Tuning.PlayerRadius;
            if (!Collision.Overlaps(start, radius, solids, solidCount))
            {
                return start;
            }

            // Falls back to the facing when the dash direction is close to zero.
            var travel = player.DashDirection.LengthSquared > SimScalar.FromRaw(429496L)
                ? player.DashDirection.Normalized()
                : player.Facing;
            if (ScanClear(world, start, travel, solids, solidCount, walls, out var clear)) return clear;

            var push = Collision.PushOutOfBodiesAndWalls(world.Room, start, radius, solids, solidCount, -travel, walls);
            // The push is rejected if its path crosses an oriented wall or the room boundary,
            // because that would place the player on the far side.
            bool wallBroke = CrossesAWall(start, push, radius, walls)
                             || Collision.SweepHitsWall(world.Room, start, push, radius, out _);
            if (!wallBroke && !Collision.Overlaps(push, radius, solids, solidCount)) return push;

            // side is the travel direction turned a quarter counterclockwise.
            var side = new Vec2(-travel.Y, travel.X);
            if (ScanClear(world, start, -travel, solids, solidCount, walls, out clear)) return clear;
            if (ScanClear(world, start, side, solids, solidCount, walls, out clear)) return clear;
            if (ScanClear(world, start, -side, solids, solidCount, walls, out clear)) return clear;

            // If nothing was clear, it keeps the overlapping push result unless that crossed a
            // wall; in that case the player stays at the start.
            return wallBroke ? start : push;
        }

        // True when the swept circle from one point to the other touches a wall.
        private static bool CrossesAWall(Vec2 from, Vec2 to, SimScalar radius, IReadOnlyList<Obb> walls)
        {
            for (int w = 0; w < walls.Count; w++)
            {
                if (Geometry.SegmentHitsObb(from, to, radius, walls[w], out _)) return true;
            }
            return false;
        }

        // Steps along the direction a tenth at a time until the circle is clear of the bodies.
        private static bool ScanClear(SimWorld world, Vec2 start, Vec2 direction, Collision.Body[] solids,
                                      int solidCount, IReadOnlyList<Obb> walls, out Vec2 clear)
        {
            var candidate = start;
            // There are at most 80 steps. Each one goes through MoveCircle against the walls, so
            // the candidate slides along walls instead of through them.
            for (int i = 1; i <= 80; i++)
            {
                var next = Collision.MoveCircle(world.Room, candidate, direction * SimScalar.FromRaw(429496736L),
                                                Tuning.PlayerRadius, walls);
                // A step that barely moves means walls block the way and further steps cannot
                // help, so the scan fails early.
                if ((next - candidate).LengthSquared < SimScalar.FromRaw(4294L)) break;
                candidate = next;
                if (!Collision.Overlaps(candidate, Tuning.PlayerRadius, solids, solidCount))
                {
                    clear = candidate;
                    return true;
                }
            }
            // On failure clear holds the start, and callers go by the returned bool.
            clear = start;
            return false;
        }

        /// <summary>
        /// Each living, non-dashing pair is visited once (b &gt; a). Their overlap is split into
        /// opposite shoves. Example: radius 0.5 at distance 0.8 gives reach 0.2; with both moving,
        /// each is shoved 0.1 apart.
        /// </summary>
        private static Vec2[] Separation(SimWorld world, int count, Vec2[] position, bool[] moving, bool[] dashing)
        {
            var shoves = new Vec2[count];
            for (int a = 0; a < count; a++)
            {
                if (!world.Players[a].Alive || dashing[a]) continue;
                for (int b = a + 1; b < count; b++)
                {
                    if (!world.Players[b].Alive || dashing[b]) continue;
                    var gap = position[a] - position[b];
                    var length = gap.Length;
                    var reach = Tuning.PlayerRadius * SimScalar.Two - length;
                    // Players who are only touching, or apart, get no shove.
                    if (reach <= SimScalar.Zero) continue;
                    // Players stacked at almost the same point get a random axis. That draws from
                    // world.Random once per such pair, so the random sequence depends on the pair
                    // order.
                    var axis = length > SimScalar.FromRaw(429496L) ? gap / length : RandomDirection(world);
                    var share = ShoveShare(moving[a], moving[b]);
                    // a moves along the axis, away from b, and b moves the opposite way. The two
                    // shares add up to the whole overlap.
                    shoves[a] += axis * (reach * share);
                    shoves[b] -= axis * (reach * (SimScalar.One - share));
                }
            }
            return shoves;
        }

        // When only one of the pair moves, the standing player takes the standing share of the shove.
        private static SimScalar ShoveShare(bool moving, bool otherMoving)
        {
            // Example with a standing share of 0.3: the moving player gets 0.7 of the overlap and
            // the standing player gets 0.3.
            if (moving == otherMoving) return SimScalar.Half;
            return moving ? SimScalar.One - Tuning.PlayerShoveStandingShare : Tuning.PlayerShoveStandingShare;
        }

        private static Vec2 RandomDirection(SimWorld world)
        {
            var angle = world.Random.NextFloat() * SimMath.Pi * SimScalar.Two;
            return new Vec2(SimMath.Cos(angle), SimMath.Sin(angle));
        }

        /// <summary>
        /// Gives spawn offsets: one or two players on a horizontal line, three in a triangle, and
        /// four or more in a two-column grid.
        /// </summary>
        internal static Vec2 SpreadAround(Vec2 center, int index, int count)
        {
            var spacing = Tuning.PlayerSpawnSpacing;
            // With two players, index 0 sits spacing/2 left and index 1 sits spacing/2 right. A
            // single player sits on the center.
            if (count <= 2) return center + new Vec2(((SimScalar)index - (SimScalar)(count - 1) * SimScalar.Half) * spacing, SimScalar.Zero);
            if (count == 3)
            {
                // Index 0 sits on the vertical axis at positive y. Indices 1 and 2 sit half a
                // spacing left and right, at negative y.
                var fore = SimScalar.FromRaw(3719550720L);
                var side = spacing * fore;
                return center + (index == 0 ? new Vec2(SimScalar.Zero, side * (SimScalar.Two / SimScalar.FromRaw(12884901888L)))
                                : new Vec2((index == 1 ? -spacing : spacing) * SimScalar.Half, -side / SimScalar.FromRaw(12884901888L)));
            }
            // Grid example: index 0 is at (-0.5, -0.5)·spacing, 1 at (0.5, -0.5), 2 at (-0.5, 0.5)
            // and 3 at (0.5, 0.5). Later indices continue in further rows.
            return center + new Vec2(((SimScalar)(index % 2) - SimScalar.Half) * spacing,
                                     ((SimScalar)(index / 2) - SimScalar.Half) * spacing);
        }

        // Move speed stat, channeling, chill, rally boots and momentum all scale the walk speed.
        internal static SimScalar WalkSpeed(SimWorld world, PlayerState player, StatSheet sheet, SimScalar momentum)
            => WalkSpeedAt(world, player, sheet, momentum, world.Tick);

        /// <summary>
        /// The tick argument sets when rally and chill are checked. The stat, channel and momentum
        /// factors use the current state.
        /// </summary>
        internal static SimScalar WalkSpeedAt(SimWorld world, PlayerState player, StatSheet sheet, SimScalar momentum, int tick)
            => Tuning.PlayerSpeed * sheet.Value(StatId.MoveSpeed, SimScalar.One)
               * ChannelSpeedFactor(world, player, sheet) * ChillFactorAt(player, tick) * BootsSpeedAt(player, tick) * momentum;

        /// <summary>
        /// The rally bonus applies while its end tick is still ahead. On the end tick itself the
        /// factor is one.
        /// </summary>
        private static SimScalar BootsSpeedAt(PlayerState player, int tick)
            => player.RallyEndTick > tick ? player.RallySpeed : SimScalar.One;

        /// <summary>
        /// The chill slow applies up to, but not including, the chill end tick.
        /// </summary>
        private static SimScalar ChillFactorAt(PlayerState player, int tick)
            => tick < player.ChillEndTick ? SimScalar.One - Tuning.ChillSlow : SimScalar.One;

        // Channeling stops walking unless the build has Running Current, which walks at its facet's rate.
        internal static SimScalar ChannelSpeedFactor(SimWorld world, PlayerState player, StatSheet sheet)
        {
            // A player who is not channeling walks at full rate.
            if (player.ChannelEffectId == 0) return SimScalar.One;
            return sheet.Has(RuleId.RunningCurrent) ? CastingSystem.Facet(world, player.Id, FacetId.RunningCurrent) : SimScalar.Zero;
        }

        // The facing turns at most three degrees a tick. A smaller turn lands exactly.
        internal static Vec2 TurnToward(Vec2 from, Vec2 to)
        {
            // Both vectors are taken as unit length, so the dot product is the cosine of the angle
            // between them.
            var along = Vec2.Dot(from, to);
            if (along >= CosTurnStep) return to;
            // A negative cross product means the target lies clockwise, so the turn is -3 degrees.
            // An exactly opposite target gives zero and turns counterclockwise.
            var turn = from.X * to.Y - from.Y * to.X < SimScalar.Zero ? -SinTurnStep : SinTurnStep;
            // Standard rotation by the fixed step, renormalized so rounding does not let the
            // length drift.
            return new Vec2(from.X * CosTurnStep - from.Y * turn, from.X * turn + from.Y * CosTurnStep).Normalized();
        }

        internal static PlayerCommand CommandFor(PlayerState player, IReadOnlyList<PlayerCommand> commands)
        {
            // The first command with a matching id wins.
            for (int i = 0; i < commands.Count; i++)
                if (commands[i].PlayerId == player.Id) return commands[i];
            return new PlayerCommand(player.Id, Vec2.Zero, player.AimPoint, Buttons.None);
        }

        internal static bool Damage(SimWorld world, PlayerState player, SimScalar amount, int sourceId, DamageGroup group,
                                    Element element, ReactedState reaction = ReactedState.None, bool ticking = false)
        {
            // Shock is read at the current tick, before Deal changes anything.
            if (!Lands(world, player, amount, sourceId, group, ticking)) return false;
            Deal(world, player, amount, sourceId, group, element, reaction, world.Tick < player.ShockedEndTick, AiAttack.None);
            return true;
        }

        // Emits a zero-damage hit on a living player who is not invulnerable.
        internal static void ImmuneTick(SimWorld world, PlayerState player, int sourceId, Element element)
        {
            // Only the event is emitted: the amount is zero and health does not change.
            if (!player.Alive || world.Tick < player.InvulnerableEndTick) return;
            world.Emit(new SimEvent(SimEventType.PlayerHit, player.Id, player.Position, sourceId, SimScalar.Zero, element,
                                    ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct,
                                    -4, default(SimScalar), false, default(Vec2), AiAttack.None));
        }

        // With Close Call, a hit dodged mid-dash buys back a slice of the dash recharge.
        private static void CloseCall(SimWorld world, PlayerState player)
        {
            var sheet = Builds.SheetFor(world, player.Id);
            // Without the rule nothing happens, and DashDodged stays unset.
            if (!sheet.Has(RuleId.CloseCall)) return;
            // Set before the full-charge check, so this dash's single Close Call is spent even
            // when it refunds nothing.
            player.DashDodged = true;
            int charges = Builds.MaxDashCharges(sheet);
            if (player.DashCharges >= charges) return;
            var cycle = sheet.Time(StatId.DashRecharge, Tuning.DashRecharge);
            // At least one tick, so the refill loop below always ends.
            int oneCharge = SimMath.Max(1, Tuning.Ticks(cycle));
            // The refund is capped at what is still needed to fill every charge. Example: 2 max
            // charges, 0 held, 60 ticks per charge, counter 50, share 30: min(30, 120-50) = 30, so
            // the counter becomes 80, one charge returns and 20 remains.
            int refund = SimMath.Min(Tuning.Ticks(Tuning.CloseCallShare * cycle),
                                     (charges - player.DashCharges) * oneCharge - player.DashRechargeTicks);
            if (refund <= 0) return;
            player.DashRechargeTicks += refund;
            while (player.DashCharges < charges && player.DashRechargeTicks >= oneCharge)
            {
                player.DashCharges++;
                player.DashRechargeTicks -= oneCharge;
            }
            // At full charges the counter restarts from zero, so there is no stored progress.
            if (player.DashCharges >= charges) player.DashRechargeTicks = 0;
            // The event value is the refund as a fraction of one charge, e.g. 30/60 = 0.5.
            world.Emit(new SimEvent(SimEventType.PassiveProc, player.Id, player.Position, 92, (SimScalar)refund / oneCharge));
        }

        /// <summary>
        /// Checks run in this order: dead, nova shields, invulnerability, blind miss, relic cancel.
        /// The first one that stops the hit returns false.
        /// </summary>
        internal static bool Lands(SimWorld world, PlayerState player, SimScalar amount, int sourceId, DamageGroup group, bool ticking)
        {
            if (!player.Alive)
            {
                return false;
            }
            if (WardenRules.NovaShields(world, player))
            {
                return false;
            }
            if (world.Tick < player.InvulnerableEndTick)
            {
                // One line per attack: a shotgun is several shells from the same source.
                var sourceKey = (byte)((sourceId + 1) & 255);
                if (sourceKey == 0) sourceKey = 255;
                // The cancel is reported only for direct, non-ticking hits from a source not
                // already reported in this window, and never under int.MaxValue invulnerability.
                if (group != DamageGroup.Status && !ticking && player.DodgedSourceKey != sourceKey
                    && player.InvulnerableEndTick != int.MaxValue)
                {
                    player.DodgedSourceKey = sourceKey;
                    world.Emit(new SimEvent(SimEventType.HitCancelled, player.Id, player.Position, sourceId, amount, Element.None,
                                            ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct,
                                            -1, default(SimScalar), false, default(Vec2), AiAttack.None));
                }
                // Only a hit dodged during a dash counts for Close Call, once per dash.
                if (group != DamageGroup.Status && !ticking && world.Tick < player.DashEndTick
                    && !player.DashDodged && player.InvulnerableEndTick != int.MaxValue
                    && !ReviveRules.Immune(world, player))
                {
                    CloseCall(world, player);
                }
                // Every hit during invulnerability fails, whether or not it was reported.
                return false;
            }
            // A blinded attacker that is not a boss may miss.
            if (group != DamageGroup.Status && !ticking)
            {
                var fogged = AttackerOf(world, sourceId);
                // Because of short-circuiting, the random draw is taken only when an eligible
                // blinded, non-boss attacker exists.
                if (fogged != null && !fogged.IsBoss && fogged.IsBlind(world.Tick) && Builds.SheetFor(world, fogged.BlindOwnerId).Has(RuleId.BlindMiss)
                    && world.Random.NextFloat() < Tuning.BlindMissChance)
                {
                    world.Emit(new SimEvent(SimEventType.HitCancelled, player.Id, player.Position, sourceId, amount, Element.None,
                                            ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct,
                                            -3, default(SimScalar), false, default(Vec2), AiAttack.None));
                    return false;
                }
            }
            // Brittle scaling here only feeds the relic cancel check. Deal applies its own brittle
            // scaling.
            var dealt = player.IsBrittle(world.Tick) ? amount * (SimScalar.One + Tuning.BrittleEffect) : amount;
            return !RelicRules.Cancels(world, player, sourceId, dealt);
        }

        // Resolves a source to its enemy, or to the enemy that owns the hazard.
        internal static EnemyState AttackerOf(SimWorld world, int sourceId)
        {
            // A hazard whose owner id is 0 resolves to null, as does an unknown source.
            var enemy = world.FindEnemy(sourceId);
            if (enemy != null) return enemy;
            for (int i = 0; i < world.Hazards.Count; i++)
                if (world.Hazards[i].Id == sourceId)
                    return world.Hazards[i].OwnerEnemyId != 0 ? world.FindEnemy(world.Hazards[i].OwnerEnemyId) : null;
            return null;
        }

        public static bool InFrostwind(SimWorld world, Vec2 position)
            => CastingSystem.FrostwindBonusTenths(world, position) > 0;

        // The share of a hit that gets through the Glacial Bastion zones covering the player.
        // The strongest bastion wins; outside every zone the hit comes through whole.
        public static SimScalar BastionFactor(SimWorld world, PlayerState player)
            => BastionFactor(world, player.Position);

        /// <summary>
        /// Example: two zones covering the position soak 0.3 and 0.5 after the owner multiplier.
        /// The strongest, 0.5, wins, giving a factor of 0.5.
        /// </summary>
        public static SimScalar BastionFactor(SimWorld world, Vec2 position)
        {
            var soaked = SimScalar.Zero;
            for (int i = 0; i < world.Effects.Count; i++)
            {
                var effect = world.Effects[i];
                if (effect.Dead || effect.Source != AbilityId.GlacialField || effect.Body != Body.Zone) continue;
                var circle = effect.Shape;
                // A point exactly on the zone's edge counts as inside.
                if ((position - circle.A).LengthSquared > circle.Radius * circle.Radius) continue;
                var soak = CastingSystem.Facet(world, effect.OwnerId, FacetId.GlacialBastion);
                if (soak > SimScalar.Zero) soaked = SimMath.Max(soaked, soak * StatusSystem.GeneralEffectMultiplier(world, effect.OwnerId));
            }
            // The soak is clamped to one, so the factor stays between zero and one.
            return SimScalar.One - SimMath.Min(soaked, SimScalar.One);
        }

        internal static void Deal(SimWorld world, PlayerState player, SimScalar amount, int sourceId, DamageGroup group, Element element,
                                  ReactedState reaction, bool arrivedShocked, AiAttack cause = AiAttack.None)
        {
            // Multipliers apply in order: the player's brittleness, the attacker's brittle
            // weakening (non-boss only), then the bastion.
            if (player.IsBrittle(world.Tick)) amount *= SimScalar.One + Tuning.BrittleEffect;
            var hitAttacker = AttackerOf(world, sourceId);
            if (hitAttacker != null && !hitAttacker.IsBoss && hitAttacker.IsBrittle(world.Tick) && Builds.SheetFor(world, hitAttacker.BrittleOwnerId).Has(RuleId.BrittleWeaken))
                amount *= Tuning.BrittleWeakenFactor;
            amount *= BastionFactor(world, player);
            // landed is the hit after the multipliers but before relics and the effigy. Relic
            // hooks and shock spreading use it.
            var landed = amount;
            bool shocked = group != DamageGroup.Status && arrivedShocked;
            amount = RelicRules.Reduce(world, player, amount);
            amount = RelicRules.Absorb(world, player, amount);
            // An effigy may take part of what is left of the blow.
            amount = EffigySystem.RedirectDamage(world, player, hitAttacker, amount);
            // Practice handling needs a practice run that includes this player.
            bool practice = world.Run != null && world.Run.Practice != null && world.Run.For(player.Id) != null;
            SimScalar before = player.Health;
            // In practice, health cannot drop below the smaller of current health and one.
            // Example: health 10 hit for 15 ends at 1, and health 0.5 hit for 2 stays 0.5.
            if (practice) player.Health = SimMath.Max(SimMath.Min(player.Health, SimScalar.One), player.Health - amount);
            else if (before - amount <= SimScalar.Zero && RelicRules.SavesFromDeath(world, player))
            {
                // When a relic saves the player, health is set to one and the reported amount
                // shrinks to what it took to get there, e.g. 7 to 1 reports 6.
                amount = SimMath.Max(SimScalar.Zero, before - SimScalar.One);
                player.Health = SimScalar.One;
            }
            else player.Health = SimMath.Max(SimScalar.Zero, player.Health - amount);
            // dealt is the health actually lost, never negative. It can be less than amount
            // because of clamping.
            SimScalar dealt = SimMath.Max(SimScalar.Zero, before - player.Health);
            world.Emit(new SimEvent(SimEventType.PlayerHit, player.Id, player.Position, sourceId, amount, element, reaction,
                                    AbilityId.None, StatusKind.None, shocked ? Element.Storm : Element.None, false, group,
                                    0, default(SimScalar), false, default(Vec2), cause));
            RelicRules.AfterHit(world, player, landed, dealt);
            // Shock spreading uses landed, so relic reductions do not shrink what is passed on.
            if (shocked) SpreadShock(world, player, landed);
            // On death, pending regain, ember and unyielding state are cleared, and any running
            // channel effect is ended.
            if (!player.Alive)
            {
                world.Emit(new SimEvent(SimEventType.PlayerDied, player.Id, player.Position));
                player.RegainPool = SimScalar.Zero;
                player.RegainTicksLeft = 0;
                player.EmberPending = false;
                player.UnyieldingEndTick = 0;
                if (player.ChannelEffectId != 0)
                {
                    world.FindEffect(player.ChannelEffectId)?.End(EndReason.OwnerGone);
                    player.ChannelEffectId = 0;
                }
            }
        }

        // Passes a share of the hit as storm damage to the three nearest living players in range.
        private static void SpreadShock(SimWorld world, PlayerState from, SimScalar hit)
        {
            // For example, a ShockFraction of 0.25 on a landed hit of 8 passes 2. A zero result
            // passes nothing.
            var passed = hit * Tuning.ShockFraction;
            if (passed <= SimScalar.Zero) return;
            var close = new List<PlayerState>();
            // The range is measured center to center, with one player radius added to it.
            var reach = Tuning.ShockRange + Tuning.PlayerRadius;
            foreach (var other in world.Players)
            {
                if (other == from || !other.Alive) continue;
                var gap = other.Position - from.Position;
                if (gap.LengthSquared <= reach * reach) close.Add(other);
            }
            if (close.Count == 0) return;
            // Sorting by distance, then by id, fixes the order when distances tie.
            close.Sort((a, b) =>
            {
                int byDistance = (a.Position - from.Position).LengthSquared.CompareTo((b.Position - from.Position).LengthSquared);
                return byDistance == 0 ? a.Id.CompareTo(b.Id) : byDistance;
            });
            // Only the three closest are kept.
            if (close.Count > 3) close.RemoveRange(3, close.Count - 3);
            foreach (var player in close)
            {
                world.Emit(new SimEvent(SimEventType.PassiveProc, player.Id, player.Position, from.Id, passed, Element.Storm,
                                        ReactedState.None, AbilityId.None, StatusKind.None, Element.Storm, false, DamageGroup.Direct,
                                        0, default(SimScalar), false, default(Vec2), AiAttack.None));
                // Passed as a Status hit, so the recipient can neither spread shock on nor trigger
                // a dodge report or Close Call.
                Damage(world, player, passed, from.Id, DamageGroup.Status, Element.Storm);
            }
        }
    }
}
