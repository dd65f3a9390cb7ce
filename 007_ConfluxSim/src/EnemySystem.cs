/*
 * Runs one simulation tick for every live enemy that is not a boss, dummy or fixture. It picks
 * targets, steers through the crowd, moves bodies, and starts or resolves telegraphed attacks.
 * Step first calls Gather, which fills a per-thread Crowd with each enemy's target, pace and
 * free-path walk. Gather then adds pairwise separation, spacing, firing spread and blocking, using
 * either an all-pairs scan or a uniform grid. Step bends that walk with Bent, moves the body
 * through collision, turns it, and starts or finishes an attack. Enemies already leaping, rushing
 * or dashing skip all of that and advance through StepMoving into Fly, Rush or Dash. Crowd tables
 * are indexed by an enemy's position in world.Enemies and sized from the count that Step reads
 * once at its start.
 */
using System;

namespace Conflux.Sim
{
    /// Per-tick enemy behaviour: target choice, crowd-aware steering and wandering, telegraphed
    /// attacks and the movement phases (leap, charge rush, lunge dash) those attacks start.
    static class EnemySystem
    {
        // One reusable set of per-enemy crowd tables per thread, so each tick allocates nothing new.
        [ThreadStatic] static Crowd _crowd;
        // The effigy's bit in RushHits, above any player's bit.
        const int EffigyRushBit = 1 << 30;
        /// <summary>
        /// The flow field is rebuilt once at least this many ticks have passed since its last
        /// build. For example, a build at tick 100 is next rebuilt at tick 105.
        /// </summary>
        const int FlowRebuildTicks = 5;
        // How close a healer lets a player come before backing away.
        const int MendKeepAway = 6;
        /// <summary>
        /// A bombarder closer than this retreats to regain the distance.
        /// </summary>
        const int BombardNearRange = 7;
        /// <summary>
        /// Beyond this distance a bombarder walks in; between the two ranges it holds still, and
        /// InTrigger lets it start a wind-up anywhere inside this range.
        /// </summary>
        const int BombardFarRange = 14;

        // Movement and steering first, against last tick's positions; then telegraphs and strikes
        // against the positions just reached.
        internal static void Step(SimWorld world)
        {
            // The tick length and the enemy count are read once, so every table index below refers
            // to the same list positions.
            var dt = Tuning.TickSeconds;
            var tick = world.Tick;
            var count = world.Enemies.Count;
            // One rebuild per tick keeps steering and the eligibility filter on the same free-path plan.
            world.Navigation.Refresh(world);
            // The int.MinValue sentinel is tested first so that tick minus int.MinValue, which
            // would overflow int, is only evaluated once a real build tick exists.
            if (world.Flow.BuiltTick == int.MinValue || tick - world.Flow.BuiltTick >= FlowRebuildTicks)
                world.Flow.Rebuild(world.Players, tick);
            // These world-wide flags are computed once per tick. The effect loop stops at the
            // first glacial draw it finds.
            var sweeping = EffectSystem.Sweeping(world);
            var glacialDraw = false;
            foreach (var effect in world.Effects)
                if (UltimateSystem.IsGlacialDraw(world, effect)) { glacialDraw = true; break; }
            var magnetic = EffectSystem.AnyMagnetic(world);
            // Gather runs before any enemy moves, so targets, walks and all pairwise crowd terms
            // are computed from positions as they stood at the start of the tick.
            var crowd = Gather(world, count, tick, sweeping);
            // These bodies are players and live obstacle enemies captured once per tick. They are
            // kept in their own scratch array because Dash, Land and EndRush refill the shared
            // BodyScratch while this loop still holds this one.
            var bodies = StepBodies(world, out var obstacleCount);
            for (var i = 0; i < count; i++)
            {
                var enemy = world.Enemies[i];
                if (!enemy.Alive)
                {
                    // A dead non-boss whose machine has not reached the Dead stage gets the Death
                    // trigger. Dead enemies never take part in the rest of the loop.
                    if (!enemy.IsBoss && enemy.Ai.State.Stage != AiStage.Dead) EnemyAi.Interrupt(world, enemy, AiTrigger.Death);
                    continue;
                }
                // Dummies, fixtures and bosses are not driven here. Gather still marks a boss as a
                // body, so the pool keeps spacing around it.
                if (enemy.Kind == EnemyKind.Dummy || EnemyKinds.IsFixture(enemy.Kind)) continue;
                if (enemy.IsBoss) continue;
                // A living enemy whose machine still reads Dead is put back into Idle before its
                // row is read.
                if (enemy.Ai.State.Stage == AiStage.Dead)
                    EnemyAi.Enter(world, enemy, StateId.Idle, -1);
                if (enemy.TauntTargetId != 0 && EnemyTargets.Find(world, enemy.TauntTargetId).IsNone)
                    enemy.TauntTargetId = 0;   // the taunt lapsed, or its source is gone

                // The row is the machine's entry for the current state. Its Needs and Can masks
                // gate which control effects interrupt it and what it may do.
                var machine = AiMachines.For(enemy.Kind);
                var row = machine.Row(enemy.Ai.State);
                var carried = crowd.Carried[i];
                // An enemy in a leap, rush or dash is either interrupted or advanced by
                // StepMoving. It never walks, turns or starts an attack in the same tick it
                // advances.
                if (enemy.Moving)
                {
                    // Denial here ignores being carried. A blocked flag is only set when the
                    // interrupt is actually accepted by the machine.
                    var unstable = ControlEffects.Denied(enemy, tick, false);
                    var blocked = (row.Needs & unstable) != 0
                        && EnemyAi.Interrupt(world, enemy, AiTrigger.ControlDenied);
                    // A glacial or magnetic pull that really yields a step interrupts the moving
                    // phase. Carried enemies are skipped, so a sweep never triggers it.
                    if (!blocked && (glacialDraw || magnetic) && !carried && enemy.Targetable
                        && Pull(world, enemy, glacialDraw, magnetic) != Vec2.Zero)
                        blocked = EnemyAi.Interrupt(world, enemy, AiTrigger.Moved);
                    // Only an accepted interrupt falls through into the walking code below with a
                    // refreshed row.
                    if (!blocked) { StepMoving(world, enemy); continue; }
                    row = machine.Row(enemy.Ai.State);   // the interrupt entered Idle: fresh legal needs
                }
                // Recovery's timer precedes denial, so an expired row returns before it is checked.
                if (row.Id.Stage == AiStage.Recovery && tick >= enemy.Ai.StateEndTick)
                {
                    // The expired Recovery is replaced by Idle, and the row is reread so the
                    // denial masks below come from Idle.
                    EnemyAi.Enter(world, enemy, StateId.Idle, -1);
                    row = machine.Row(enemy.Ai.State);
                }
                // This denial counts being carried. The other one ignores carrying, so a carry
                // alone strips capabilities without breaking a wind-up.
                var denied = ControlEffects.Denied(enemy, tick, carried);
                var unstableActor = carried ? ControlEffects.Denied(enemy, tick, false) : denied;
                if (row.Id.Stage == AiStage.WindUp && (row.Needs & unstableActor) != 0
                    && EnemyAi.Interrupt(world, enemy, AiTrigger.ControlDenied))
                    row = machine.Row(enemy.Ai.State);
                // Despite its name, cannot holds the row's Can bits with every denied bit cleared,
                // so a set bit means the action is still allowed. For example, with Can of
                // Move|Turn and Move denied, only Turn remains.
                var cannot = (Can)((byte)row.Can & ~(byte)denied);
                var targeted = crowd.Target[i];
                // Targets are re-resolved for current positions. A healer whose target names an
                // enemy keeps the snapshot Gather produced.
                if (!targeted.IsNone && (enemy.Attack != AttackKind.Mend || world.FindEnemy(targeted.Id) == null))
                    targeted = EnemyTargets.Find(world, targeted.Id);
                var pace = crowd.Pace[i];
                // A striking, stunned, or anchored actor keeps its state but will not walk.
                var canMove = (cannot & Can.Move) != 0;
                var steering = Vec2.Zero;
                var chosen = Vec2.Zero;
                var directedWalk = false;
                if (!targeted.IsNone)
                {
                    // While a target is held, the wander timer is pinned to now, so a fresh wander
                    // direction is drawn on the first tick without a target.
                    enemy.NextWanderTick = tick;
                    if (canMove)
                    {
                        chosen = Bent(world, enemy, targeted, crowd, i, out directedWalk);
                        steering = chosen * pace;
                    }
                }
                else if (canMove && enemy.Attack != AttackKind.Mend)
                {
                    // Wanderers redraw a random heading every WanderInterval. Healers never wander
                    // and stand still without a target.
                    if (tick >= enemy.NextWanderTick)
                    {
                        enemy.WanderDirection = RandomDirection(world);
                        enemy.NextWanderTick = tick + Tuning.Ticks(Tuning.WanderInterval);
                    }
                    chosen = world.Navigation.Wander(enemy.Position, enemy.WanderDirection, enemy.Radius);
                    // Spaced mixes in this enemy's crowd spacing and renormalises, then pace sets
                    // the speed.
                    steering = Spaced(chosen, crowd.Space[i]) * pace;
                }
                // The free path is being followed only while there is a walk and the enemy is not
                // backing off.
                var followingFreePath = canMove
                    && crowd.Walk[i].LengthSquared > SimScalar.Zero && !crowd.Retreat[i];
                // The facing is the steering when there is no target, the path heading when
                // following a free path, and otherwise straight at the target.
                var facing = targeted.IsNone ? steering : followingFreePath ? chosen : targeted.Position - enemy.Position;
                // An unshielded enemy taking a directed step while no attack is active faces the
                // way it walks rather than at the target.
                if (!enemy.Shielded && directedWalk && enemy.Ai.State.Attack == AiAttack.None && steering.LengthSquared > SimScalar.Zero)
                    facing = steering;

                // Locomotion derives the walk state from four flags: target held, can move,
                // retreating, and following the free path.
                EnemyAi.Locomote(world, enemy, EnemyAi.Locomotion(
                    !targeted.IsNone,
                    canMove,
                    crowd.Retreat[i],
                    followingFreePath));

                // A directional shield caps walking pace to the share along the facing; Velocity stays free.
                var shielded = enemy.Shielded ? steering.Length : SimScalar.Zero;
                // The walk is scaled by the forward share of the facing, clamped at zero. Facing
                // (1,0) and steering (2,0) keeps full speed; steering (0,2) becomes zero; at 60
                // degrees off the facing, half remains.
                if (enemy.Shielded && steering.LengthSquared > SimScalar.Zero)
                    steering *= SimMath.Max(SimScalar.Zero, Vec2.Dot(enemy.Facing, steering.Normalized()));

                var straight = steering * dt;
                // SafeStep takes the straight step plus the free-path step at the same pace, and
                // may bend the straight step around obstacles.
                var cleared = world.Navigation.SafeStep(enemy.Position, straight,
                    crowd.Walk[i] * (pace * dt), enemy.Radius);
                // Shielded actuation remains capped after the safe step bends it.
                if (enemy.Shielded && cleared != straight && cleared.LengthSquared > SimScalar.Zero)
                    cleared = cleared.ClampLength(shielded * dt * SimMath.Max(SimScalar.Zero, Vec2.Dot(enemy.Facing, cleared.Normalized())));
                // The cleared step is turned back into a velocity so it can be summed with
                // knockback below.
                steering = cleared / dt;
                // The pull is sampled again here for enemies that reached this point.
                var pull = (glacialDraw || magnetic) && !carried
                    ? Pull(world, enemy, glacialDraw, magnetic) : Vec2.Zero;
                // Knockback or a pull can move even an enemy that may not walk. When it does,
                // MoveWindUp below has to refresh the attack origin.
                var mayPush = enemy.Velocity != Vec2.Zero || pull != Vec2.Zero;
                // Steering and knockback are velocities and are scaled by dt. Separation and pull
                // are already displacements. Separation is left out while anything is denied or
                // during Recovery.
                var desired = (steering + enemy.Velocity) * dt
                    + ((byte)denied == 0 && row.Id.Stage != AiStage.Recovery
                       ? crowd.Separation[i] : Vec2.Zero)
                    + pull;
                // Knockback decays linearly each tick and clamps at zero. If KnockbackDecay·dt
                // were 0.25, velocity would keep 75% per tick; once the product reaches 1 it stops
                // at once.
                enemy.Velocity *= SimMath.Max(SimScalar.Zero,
                    (SimScalar)1 - Tuning.KnockbackDecay * dt);
                // All enemies collide against the same start-of-tick body list and the room's
                // enemy solids.
                enemy.Position = Collision.MoveCircleAmong(world.Room,
                    enemy.Position, desired, enemy.Radius, bodies, obstacleCount, RoomSolids.EnemySolids(world));
                var swinging = enemy.Attack == AttackKind.Swing;
                // Turning happens only when the row still allows Turn after denial.
                if ((cannot & Can.Turn) != 0) Face(enemy, facing, dt);
                if (swinging && enemy.WindingUp)
                    enemy.AttackDirection = enemy.Facing;   // the swing direction tracks the facing through its windup
                if (enemy.WindingUp)
                {
                    // The wind-up is re-anchored at the enemy's new position only when something
                    // could have pushed it. A charge also re-aims until its lock window.
                    if (mayPush) MoveWindUp(world, enemy);
                    if (enemy.Attack == AttackKind.Charge) AimCharge(world, enemy);
                }
                if (enemy.WindingUp)
                {
                    // The wind-up resolves on the tick its state end is reached. Strike then picks
                    // the follow-up by attack kind.
                    if (tick >= enemy.Ai.StateEndTick) Strike(world, enemy);
                }
                else if (enemy.Attack == AttackKind.Mend
                    && tick >= enemy.NextAttackTick
                    && Covers(cannot, machine, enemy))
                {
                    // PrepareHeal fills HealTargets, and the wind-up aims at its first entry if
                    // that ally is still found.
                    EnemySupportSystem.PrepareHeal(world, enemy);
                    var hurt = world.FindEnemy(enemy.HealTargets[0]);
                    if (hurt != null) StartWindUp(world, enemy, new EnemyTarget(hurt.Id, hurt.Position, hurt.Radius, false));
                }
                else if (!targeted.IsNone
                    && enemy.AttackDamage > SimScalar.Zero
                    && tick >= enemy.NextAttackTick
                    && Covers(cannot, machine, enemy)
                    && InTrigger(world, enemy, targeted)
                    && EnemyAi.LaneClear(world, enemy, targeted))
                    StartWindUp(world, enemy, targeted);
            }
        }

        // An attack only starts when the actor can do everything its row requires.
        static bool Covers(Can can, AiMachine machine, EnemyState enemy)
        {
            // Every required bit must survive in the allowed set. For example, if the attack
            // requires Move|Turn and only Turn is allowed, it fails.
            var requires = machine.Attack(AiAttacks.Of(enemy.Attack)).Requires;
            return (can & requires) == requires;
        }

        // Fills this tick's target, pace, carry, walk, retreat, stop share, and the pairwise
        // separation, spacing and blocking terms for every live enemy.
        static Crowd Gather(SimWorld world, int count, int tick, bool sweeping)
        {
            // The per-thread instance is created on first use and reused afterwards. Reset only
            // clears the first count entries or regrows the arrays.
            var crowd = (_crowd ??= new Crowd());
            crowd.Reset(count);

            for (var i = 0; i < count; i++)
            {
                var enemy = world.Enemies[i];
                // Dead enemies, dummies and fixtures leave every table at its cleared value, so
                // they contribute nothing to any pair.
                if (!enemy.Alive || enemy.Kind == EnemyKind.Dummy || EnemyKinds.IsFixture(enemy.Kind)) continue;
                // A boss's body crowds the pool like any other; its phases decide where it stands.
                if (enemy.IsBoss) { crowd.Body[i] = true; continue; }
                // A taunt only counts while its source can still be found.
                var taunted = enemy.TauntTargetId != 0 ? EnemyTargets.Find(world, enemy.TauntTargetId) : EnemyTarget.None;
                // A wind-up aimed at an effigy keeps that effigy as its target.
                var attackTarget = enemy.WindingUp ? EnemyTargets.Find(world, enemy.AttackTargetId) : EnemyTarget.None;
                // Only an effigy stays locked as the wind-up target; a player aim is re-chosen
                // like any other target.
                if (!attackTarget.IsNone && !attackTarget.IsEffigy) attackTarget = EnemyTarget.None;
                // A blinded enemy sees only as far as its blind vision allows.
                var vision = enemy.IsBlind(tick) ? enemy.BlindVision : Tuning.EnemyVisionRange;
                // Priority runs from an effigy under wind-up, to a taunt, to a plain choice. The
                // plain choice is the nearest target while winding up or healing, otherwise the
                // sticky ChaseTarget.
                crowd.Target[i] = attackTarget.IsNone
                    ? taunted.IsNone
                        ? enemy.WindingUp || enemy.Attack == AttackKind.Mend
                            ? NearestTarget(world, enemy.Position, vision)
                            : ChaseTarget(world, enemy, vision)
                        : taunted
                    : attackTarget;
                // A healer faces a player who comes too close, and otherwise heads for the ally it treats.
                if (enemy.Attack == AttackKind.Mend)
                {
                    PlayerState sightedPlayer = null;
                    // The search starts at the squared keep-away distance of 36 with a strict
                    // less-than. A player exactly 6 units away is not sighted; one at 5 is.
                    var bestSight = (SimScalar)(MendKeepAway * MendKeepAway);
                    foreach (var player in world.Players)
                    {
                        var d2 = (player.Position - enemy.Position).LengthSquared;
                        if (player.Alive && d2 < bestSight) { sightedPlayer = player; bestSight = d2; }
                    }
                    // The ally to approach is only looked up when no player is too close.
                    var approach = sightedPlayer == null ? EnemySupportSystem.ApproachTarget(world, enemy)
                        : null;
                    // This overrides the choice made above, so a healer's target is always a close
                    // player, an ally to treat, or none.
                    crowd.Target[i] = sightedPlayer != null ? EnemyTarget.Of(sightedPlayer)
                        : approach != null
                            ? new EnemyTarget(approach.Id, approach.Position, approach.Radius, false) : EnemyTarget.None;
                }
                // Pace is move speed scaled by the chill slow. For example, speed 4 with a slow of
                // 0.25 gives 3.
                crowd.Pace[i] = EnemySupportSystem.MoveSpeed(world, enemy)
                    * (enemy.IsChilled(tick) ? (SimScalar)1 - enemy.ChillSlowNow : (SimScalar)1);
                // Carrying is only checked while a sweep is active.
                crowd.Carried[i] = sweeping && EffectSystem.Carried(world, enemy);
                // Moving enemies get no body, walk or stop share, and the pair passes skip them.
                if (enemy.Moving) continue;
                crowd.Body[i] = true;
                var frozen = enemy.IsFrozen(tick);
                var stunned = enemy.Stunned(tick);
                var walkLost = false;
                var recovering = enemy.Ai.State.Stage == AiStage.Recovery;
                // Only an enemy free to act gets a free-path walk. A frozen, stunned, carried,
                // winding-up or recovering enemy keeps a zero walk.
                if (!crowd.Target[i].IsNone && !frozen && !crowd.Carried[i] && !stunned && !enemy.WindingUp && !recovering)
                {
                    crowd.Walk[i] = Approach(world, enemy, crowd.Target[i], out crowd.Retreat[i]);
                    // A zero walk from Approach means the enemy holds its place, and it then
                    // counts as inert.
                    walkLost = crowd.Walk[i].LengthSquared <= SimScalar.Zero;
                }
                var inert = enemy.WindingUp || recovering
                    || frozen || crowd.Carried[i] || stunned || walkLost;
                // How firmly this body holds its place against neighbours walking into it.
                crowd.StopShare[i] = inert ? (SimScalar)1 : SimScalar.Zero;
                // Melee chasers ramp StopShare from 0 at TriggerGap plus the fade distance up to 1
                // at TriggerGap. With TriggerGap 1, fade 2 and a gap of 2, the share is (1+2−2)/2
                // = 0.5.
                if (!inert && !crowd.Target[i].IsNone && !Ranged(enemy) && enemy.Attack != AttackKind.Spit)
                    crowd.StopShare[i] = SimMath.Clamp(
                        (enemy.TriggerGap + Tuning.EnemyBlockStandFade - Gap(enemy, crowd.Target[i]))
                            / Tuning.EnemyBlockStandFade, SimScalar.Zero, (SimScalar)1);
            }

            // The grid is used only for large enough, well-spread crowds. Otherwise every pair is
            // tested directly.
            var grid = crowd.TryBuildPairGrid(world, count);
            if (!grid)
            {
                // Every pair with i below j is visited once, with the same membership as the grid:
                // live and not moving.
                for (var i = 0; i < count; i++)
                {
                    var a = world.Enemies[i];
                    if (!a.Alive || a.Moving) continue;
                    for (var j = i + 1; j < count; j++)
                    {
                        var b = world.Enemies[j];
                        if (!b.Alive || b.Moving) continue;
                        PairInteract(world, crowd, i, j, a, b);
                    }
                }
                return crowd;
            }
            for (var i = 0; i < count; i++)
            {
                // PairMember was filled by TryBuildPairGrid with the same live and not-moving
                // rule.
                if (!crowd.PairMember[i]) continue;
                var a = world.Enemies[i];
                // Only indices above i are returned, so each pair is handled once, exactly as in
                // the fallback loop.
                var near = crowd.GatherLater(i);
                for (var c = 0; c < near; c++)
                {
                    var j = crowd.Candidates[c];
                    PairInteract(world, crowd, i, j, a, world.Enemies[j]);
                }
            }
            return crowd;
        }

        // One pair of nearby enemies: overlap separation, spacing, firing-line spread and blocking.
        static void PairInteract(SimWorld world, Crowd c,
            int i, int j, EnemyState a, EnemyState b)
        {
            var delta = a.Position - b.Position;
            // The reach covers both radii, the larger of the spacing and blocking distances, and a
            // fixed margin. Pairs farther apart than this skip all four terms.
            var reach = a.Radius + b.Radius
                + SimMath.Max(Tuning.EnemySpaceGap, Tuning.EnemyBlockLookAhead) + SimScalar.FromRaw(42949672L);
            if (delta.LengthSquared > reach * reach) return;
            var distance = delta.Length;
            var overlap = a.Radius + b.Radius - distance;
            var half = (SimScalar)1 / (SimScalar)2;
            // Overlap is split evenly. Radii 1 and 1 at distance 1.5 overlap by 0.5, and each
            // enemy is moved 0.25 apart.
            if (overlap > SimScalar.Zero)
            {
                // Centres closer than a fixed threshold give no usable direction, so a random one
                // is drawn from the world's generator.
                var away = distance > SimScalar.FromRaw(429496L) ? delta / distance : RandomDirection(world);
                c.Separation[i] += away * (overlap * half);
                c.Separation[j] -= away * (overlap * half);
            }
            // Spacing, firing spread and blocking apply only between two bodies, so a dummy or
            // fixture never receives them.
            if (!c.Body[i] || !c.Body[j] || distance <= SimScalar.FromRaw(429496L)) return;
            var direction = delta / distance;
            // The surface gap is positive when the bodies are apart and negative when they
            // overlap.
            var spaceGap = -overlap;
            if (spaceGap < Tuning.EnemySpaceGap)
            {
                // Heavier bodies push proportionally harder.
                var resist = Tuning.EnemySpaceWeight * ((SimScalar)1 - SimMath.Max(SimScalar.Zero, spaceGap) / Tuning.EnemySpaceGap);
                var aWeight = SpaceWeight(a);
                var bWeight = SpaceWeight(b);
                // Each side gets twice the other's share of the combined weight. Equal weights
                // give 1 each; a heavy weight of 3 against 1 gives the light body 1.5 and the
                // heavy one 0.5.
                c.Space[i] += direction * (resist * (SimScalar)2 * bWeight / (aWeight + bWeight));
                c.Space[j] -= direction * (resist * (SimScalar)2 * aWeight / (aWeight + bWeight));
            }
            // Two spitters or bombarders that share a real target nudge each other apart so they
            // do not stand in the same firing line.
            if (spaceGap < Tuning.EnemyBlockLookAhead && c.Target[i].Id != 0
                && c.Target[i].Id == c.Target[j].Id && FiringPosition(a) && FiringPosition(b))
            {
                var offset = (SimScalar)1 - SimMath.Max(SimScalar.Zero, spaceGap) / Tuning.EnemyBlockLookAhead;
                c.FiringSpace[i] += direction * offset;
                c.FiringSpace[j] -= direction * offset;
            }
            if (spaceGap <= Tuning.EnemyBlockLookAhead)
            {
                // Blocking is tested both ways, so either enemy may be standing in the other's
                // walk.
                Blocks(c, i, j, a, b, spaceGap);
                Blocks(c, j, i, b, a, spaceGap);
            }
        }

        /// <summary>
        /// Only the heavy flag changes spacing weight; every other enemy weighs 1.
        /// </summary>
        static SimScalar SpaceWeight(EnemyState enemy)
            => enemy.Heavy ? Tuning.EnemySpaceHeavyWeight : (SimScalar)1;

        // How strongly the body at b stands in the walk of the enemy at a, nearer to a's target.
        static void Blocks(Crowd c, int a, int b,
            EnemyState slow, EnemyState fast, SimScalar gap)
        {
            // Here slow is the walker at index a and fast is the body at index b. A retreating
            // walker or one without a free path is never blocked.
            var walk = c.Walk[a];
            if (c.Retreat[a] || walk.LengthSquared <= SimScalar.Zero) return;
            // A blocker slower than the walker blocks fully; otherwise its stop share decides.
            var stop = c.Pace[b] < c.Pace[a] ? (SimScalar)1 : c.StopShare[b];
            if (stop <= SimScalar.Zero) return;
            var toFast = fast.Position - slow.Position;
            // Bodies behind the walker relative to its walk direction are ignored.
            if (Vec2.Dot(toFast, walk) <= SimScalar.Zero) return;
            // This cross product is the blocker's side offset from the walk line, scaled by the
            // walk's length.
            var lateral = SimMath.Abs(toFast.X * walk.Y - toFast.Y * walk.X);
            var clearance = slow.Radius + fast.Radius;
            if (lateral >= clearance + Tuning.EnemyBlockFade) return;

            var route = c.Target[a].Position;
            // Only a body nearer the walker's target than the walker itself counts as blocking.
            if ((route - fast.Position).LengthSquared >= (route - slow.Position).LengthSquared) return;

            // Strength fades over EnemyBlockFade past contact. With clearance 2, fade 1 and a side
            // offset of 2.5, it is 0.5 times the stop share.
            var strength = SimMath.Clamp(
                (clearance + Tuning.EnemyBlockFade - lateral) / Tuning.EnemyBlockFade,
                SimScalar.Zero, (SimScalar)1) * stop;
            // Strength also fades with the surface gap out to the look-ahead distance. The
            // strongest blocker over all pairs is kept.
            var resolved = ((SimScalar)1 - SimMath.Max(SimScalar.Zero, gap)
                / Tuning.EnemyBlockLookAhead) * strength;
            if (resolved > c.BlockStrength[a]) c.BlockStrength[a] = resolved;
        }

        // The chase direction and its closing fraction, bent around blockers and crowd spacing.
        static Vec2 Bent(SimWorld world, EnemyState enemy, in EnemyTarget target,
            Crowd c, int i, out bool directedWalk)
        {
            // Bent works in two modes. With no free path it makes a small positioning drift; with
            // one it makes a chase heading whose length is the closing fraction.
            var freePath = c.Walk[i];
            var space = c.Space[i];
            directedWalk = freePath.LengthSquared > SimScalar.Zero;
            if (freePath.LengthSquared <= SimScalar.Zero)
            {
                // Holding position: spacing may push sideways or back, never toward the target.
                var toward = (target.Position - enemy.Position).Normalized();
                var awayFromTarget = -Vec2.Dot(space, toward);
                if (awayFromTarget > SimScalar.Zero) space += toward * awayFromTarget;
                // The spacing push is capped at unit length and then scaled down to the stand
                // fraction.
                var crowded = space.ClampLength((SimScalar)1)
                    * Tuning.EnemySpaceStandFraction;
                if (FiringPosition(enemy) && !enemy.WindingUp
                    && c.FiringSpace[i].LengthSquared > SimScalar.Zero)
                {
                    // The firing spread is projected onto the sideways axis. When that projection
                    // is nearly zero, its full length is used, signed by whether it leans toward
                    // the target.
                    var sideways = new Vec2(-toward.Y, toward.X);
                    var drift = Vec2.Dot(c.FiringSpace[i], sideways);
                    if (SimMath.Abs(drift) < (SimScalar)1 / (SimScalar)100)
                        drift = c.FiringSpace[i].Length
                            * (SimScalar)(Vec2.Dot(c.FiringSpace[i], toward) >= SimScalar.Zero ? 1 : -1);
                    // The sideways step is clamped to half a unit. A drift of 0.3 gives a step of
                    // 0.15.
                    var firingStep = sideways * SimMath.Clamp(drift, (SimScalar)(-1), (SimScalar)1) * ((SimScalar)1 / (SimScalar)2);
                    // The firing step is kept only if the room lets the body take it.
                    if (world.Navigation.ClearStep(enemy.Position, firingStep, enemy.Radius))
                    {
                        crowded += firingStep;
                        directedWalk = firingStep.LengthSquared > SimScalar.Zero;
                    }
                }
                var positioningStep = CooldownStep(world, enemy, target);
                directedWalk |= positioningStep.LengthSquared > SimScalar.Zero;
                crowded += positioningStep;
                // The combined hold-position drift never exceeds half a unit.
                return crowded.ClampLength((SimScalar)1 / (SimScalar)2);
            }
            // A retreating enemy just mixes spacing into its escape heading. It is not bent around
            // blockers.
            if (c.Retreat[i]) return Spaced(freePath, space);
            var heading = freePath;
            if (c.BlockStrength[i] > SimScalar.Zero)
            {
                // Blocked chasers turn aside, even ids one way and odd ids the other.
                var turn = Tuning.EnemyBlockTurnDegrees * c.BlockStrength[i];
                // Even ids turn one way and odd ids the other, so a queue behind one blocker
                // splits to both sides.
                heading = Rotate(heading, enemy.Id % 2 == 0 ? turn : -turn);
            }
            var steered = heading + space;
            var closingPortion = Vec2.Dot(steered, freePath);
            // Any part of the steered heading pointing back along the free path is removed. With a
            // free path (1,0) and steered (−0.2, 0.5), it becomes (0, 0.5).
            if (closingPortion < SimScalar.Zero) steered -= freePath * closingPortion;
            // A near-zero heading stops the enemy rather than normalising noise.
            if (steered.LengthSquared <= SimScalar.FromRaw(42L)) return Vec2.Zero;
            // The closing fraction uses the projection before that correction, so a backward
            // heading gives 0 and the enemy holds. If EnemyCrowdHeadway were 0.5, a projection of
            // 0.25 would give 0.5.
            var progress = SimMath.Clamp(closingPortion / Tuning.EnemyCrowdHeadway,
                SimScalar.Zero, (SimScalar)1);
            // The final heading stays within EnemyBendMaxDegrees of the free path.
            return TurnToward(freePath, steered.Normalized(), Tuning.EnemyBendMaxDegrees) * progress;
        }

        static Vec2 Spaced(Vec2 direction, Vec2 space)
        {
            var spaced = direction + space;
            // If the spacing cancels the direction to nearly nothing, the unspaced direction is
            // kept.
            return spaced.LengthSquared > SimScalar.FromRaw(42L) ? spaced.Normalized() : direction;
        }

        // The walk toward, or away from, the target that the enemy's attack wants.
        static Vec2 Approach(SimWorld world, EnemyState enemy, in EnemyTarget target, out bool retreat)
        {
            // retreat is reported only for the backing-away cases. Blocks and Bent use it to skip
            // blocking and bending.
            retreat = false;
            var toTarget = target.Position - enemy.Position;
            if (enemy.Attack == AttackKind.Mend)
            {
                // For a healer, a player target is the one that came too close, so it backs off to
                // the keep-away distance.
                if (world.FindPlayer(target.Id) != null)
                {
                    retreat = true;
                    return world.Navigation.Retreat(enemy.Position, target.Position, enemy.Radius, (SimScalar)MendKeepAway);
                }
                if (toTarget.Length <= (SimScalar)MendKeepAway)
                {
                    // Near its ally, a healer tucks in on the far side from the nearest player.
                    var threat = NearestTarget(world, enemy.Position, Tuning.EnemyVisionRange);
                    if (!threat.IsNone && !threat.IsEffigy)
                    {
                        // The tuck spot is 3 units past the ally, on the line from the threat
                        // through the ally.
                        var behind = (target.Position - threat.Position).Normalized();
                        var spot = target.Position + behind * (SimScalar)3;
                        var step = spot - enemy.Position;
                        // The spot is used only if it is more than half a unit away, at least 6
                        // from the threat, and reachable in a straight clear step. The step is
                        // capped at unit length.
                        if (step.Length > (SimScalar)1 / (SimScalar)2
                            && Vec2.Distance(spot, threat.Position) >= (SimScalar)MendKeepAway
                            && world.Navigation.ClearStep(enemy.Position, step, enemy.Radius))
                            return step.ClampLength((SimScalar)1);
                    }
                    return Vec2.Zero;
                }
                // A healer farther than 6 from its ally walks toward it.
                return Steer(world, enemy, target);
            }
            if (enemy.Attack == AttackKind.Bombard)
            {
                var distance = toTarget.Length;
                if (distance < (SimScalar)BombardNearRange)
                {
                    retreat = true;
                    return world.Navigation.Retreat(enemy.Position, target.Position, enemy.Radius, (SimScalar)BombardNearRange);
                }
                return distance > (SimScalar)BombardFarRange ? Steer(world, enemy, target) : Vec2.Zero;
            }
            // Leapers and chargers keep within a near-to-far band. Too close backs off, too far
            // walks in, and inside the band they reposition only when sight or the lane is
            // blocked.
            if (Ranged(enemy))
            {
                RangeOf(enemy, out var near, out var far);
                var distance = toTarget.Length;
                if (distance < near)
                {
                    retreat = true;
                    return world.Navigation.Reposition(enemy.Position, target.Position, enemy.Radius, near);
                }
                if (distance > far) return Steer(world, enemy, target);
                if (!Collision.LineOfSight(world.Room, enemy.Position, target.Position))
                    return world.Navigation.Reposition(enemy.Position, target.Position, enemy.Radius, near);
                if (!EnemyAi.LaneClear(world, enemy, target))
                    return world.Navigation.Reposition(enemy.Position, target.Position, enemy.Radius, near);
                return Vec2.Zero;
            }
            // Spitters use the same band without the sight check here; InTrigger requires sight
            // before firing.
            if (enemy.Attack == AttackKind.Spit)
            {
                var distance = toTarget.Length;
                if (distance < Tuning.SpitterNearRange)
                {
                    retreat = true;
                    return world.Navigation.Reposition(enemy.Position, target.Position, enemy.Radius, Tuning.SpitterNearRange);
                }
                if (distance > Tuning.SpitterFarRange) return Steer(world, enemy, target);
                if (!EnemyAi.LaneClear(world, enemy, target))
                    return world.Navigation.Reposition(enemy.Position, target.Position, enemy.Radius, Tuning.SpitterNearRange);
                return Vec2.Zero;
            }
            if (Gap(enemy, target) > enemy.TriggerGap)
            {
                // Two lanes of the basic chaser curve in from the side as they close on a player.
                var lane = enemy.Id % 6;
                if (enemy.Kind == EnemyKind.Runner && (lane == 1 || lane == 4) && !target.IsEffigy)
                {
                    var distance = toTarget.Length;
                    var contact = enemy.Radius + target.Radius + enemy.TriggerGap;
                    // The flank is strongest at mid range. With distance 10 and contact distance
                    // 2, it is clamp(4) × clamp(0.5) = 0.5, giving a side weight of 0.25. It
                    // reaches zero at distance 12 or more.
                    var flank = SimMath.Clamp((distance - contact) / (SimScalar)2, SimScalar.Zero, (SimScalar)1)
                        * SimMath.Clamp(((SimScalar)12 - distance) / (SimScalar)4, SimScalar.Zero, (SimScalar)1);
                    if (flank > SimScalar.Zero && world.Navigation.ClearStep(enemy.Position, toTarget, enemy.Radius))
                    {
                        var ahead = toTarget / distance;
                        // Lane 4 curves to one side and lane 1 to the other.
                        var side = new Vec2(-ahead.Y, ahead.X) * (SimScalar)(lane == 4 ? 1 : -1);
                        var curved = (ahead + side * flank * ((SimScalar)1 / (SimScalar)2)).Normalized();
                        if (world.Navigation.ClearStep(enemy.Position, curved, enemy.Radius)) return curved;
                    }
                }
                return Steer(world, enemy, target);
            }
            // Within trigger distance a melee enemy stands still when its lane is clear, and
            // otherwise asks navigation for a route around the blocked lane.
            return EnemyAi.LaneClear(world, enemy, target) ? Vec2.Zero : Steer(world, enemy, target, true);
        }

        // A small sidestep early in the attack cooldown, for shooters and the flanking chaser lanes.
        static Vec2 CooldownStep(SimWorld world, EnemyState enemy, in EnemyTarget target)
        {
            // Spitters, bombarders and the two runner flank lanes sidestep, unless they are
            // taunted or aiming at an effigy.
            var lane = enemy.Id % 6;
            var sidesteps = !target.IsEffigy && enemy.TauntTargetId == 0
                && (FiringPosition(enemy) || enemy.Kind == EnemyKind.Runner && (lane == 1 || lane == 4));
            if (!sidesteps) return Vec2.Zero;
            var interval = RoomModifiers.AttackIntervalTicks(world, enemy);
            var remaining = enemy.NextAttackTick - world.Tick;
            // The step happens only in the first third of the cooldown. With an interval of 30,
            // remaining must be between 21 and 30 ticks.
            if (interval <= 0 || remaining <= interval * 2 / 3 || remaining > interval) return Vec2.Zero;
            var toward = (target.Position - enemy.Position).Normalized();
            // A third of a unit sideways, to the side chosen by id parity, and only if that step
            // is clear.
            var step = new Vec2(-toward.Y, toward.X) * (SimScalar)(enemy.Id % 2 == 0 ? 1 : -1)
                * ((SimScalar)1 / (SimScalar)3);
            return world.Navigation.ClearStep(enemy.Position, step, enemy.Radius) ? step : Vec2.Zero;
        }

        static bool FiringPosition(EnemyState enemy)
            => enemy.Attack == AttackKind.Spit || enemy.Attack == AttackKind.Bombard;

        static Vec2 Steer(SimWorld world, EnemyState enemy, in EnemyTarget target, bool laneBlocked = false)
            => world.Navigation.Toward(enemy.Position, target.Position, enemy.Radius, laneBlocked);

        static bool InTrigger(SimWorld world, EnemyState enemy, in EnemyTarget target)
        {
            // Bombarders fire on distance alone, with no sight check.
            if (enemy.Attack == AttackKind.Bombard)
                return Vec2.Distance(enemy.Position, target.Position) <= (SimScalar)BombardFarRange;
            if (Ranged(enemy))
            {
                RangeOf(enemy, out _, out var far);
                return Vec2.Distance(enemy.Position, target.Position) <= far
                    && Collision.LineOfSight(world.Room, enemy.Position, target.Position);
            }
            if (enemy.Attack == AttackKind.Spit)
                return Vec2.Distance(enemy.Position, target.Position) <= Tuning.SpitterFarRange
                    && Collision.LineOfSight(world.Room, enemy.Position, target.Position);
            if (Gap(enemy, target) > enemy.TriggerGap) return false;
            if (enemy.Attack != AttackKind.Swing) return true;
            var toTarget = target.Position - enemy.Position;
            // A swing also needs the target within its half arc. If SwingHalfArcCos were 0.5, that
            // would be within 60 degrees of the facing.
            return Vec2.Dot(enemy.Facing, toTarget) >= Tuning.SwingHalfArcCos * toTarget.Length;
        }

        /// <summary>
        /// The distance between the two bodies' edges; negative when they overlap.
        /// </summary>
        static SimScalar Gap(EnemyState enemy, in EnemyTarget target)
            => Vec2.Distance(enemy.Position, target.Position) - enemy.Radius - target.Radius;

        // A charge keeps turning toward its target until the last ticks of the windup lock it.
        static void AimCharge(SimWorld world, EnemyState enemy)
        {
            // The aim freezes for the last ChargeLockTicks of the wind-up.
            if (world.Tick >= enemy.Ai.StateEndTick - EnemyAttacks.ChargeLockTicks(enemy)) return;
            var target = EnemyTargets.Find(world, enemy.AttackTargetId);
            if (target.IsNone) return;
            var aim = (target.Position - enemy.AttackOrigin).Normalized();
            if (aim == Vec2.Zero) return;
            // The aim turns at most ChargeAimTurnRate degrees per second, measured from the
            // current origin. The endpoint is then recomputed.
            enemy.AttackDirection = TurnToward(enemy.AttackDirection, aim, Tuning.ChargeAimTurnRate * Tuning.TickSeconds);
            UpdateChargeEndpoint(world, enemy);
        }

        internal static void MoveWindUp(SimWorld world, EnemyState enemy)
        {
            // This is a no-op unless the enemy is winding up and its origin has moved.
            if (!enemy.WindingUp || enemy.AttackOrigin == enemy.Position) return;
            enemy.AttackOrigin = enemy.Position;
            if (enemy.Attack == AttackKind.Charge) UpdateChargeEndpoint(world, enemy);
        }

        static void UpdateChargeEndpoint(SimWorld world, EnemyState enemy)
        {
            // The charge ends ChargeLength along the aim, or where the swept body first meets a
            // wall.
            var end = enemy.AttackOrigin + enemy.AttackDirection * Tuning.ChargeLength;
            enemy.AttackPoint = Collision.SweepHitsWall(world.Room, enemy.AttackOrigin, end, enemy.Radius,
                out var hit, false, RoomSolids.EnemySolids(world)) ? hit : end;
        }

        static void StartWindUp(SimWorld world, EnemyState enemy, in EnemyTarget target)
        {
            var tick = world.Tick;
            var toward = (target.Position - enemy.Position).Normalized();
            // The wind-up lasts at least one tick, however short the room modifiers make it.
            EnemyAi.Enter(world, enemy, new StateId(AiAttacks.Of(enemy.Attack), AiStage.WindUp),
                SimMath.Max(1, RoomModifiers.WindUpTicks(world, enemy)));
            enemy.AttackOrigin = enemy.Position;
            // Swings keep the current facing, and so does a target sitting exactly on the enemy.
            enemy.AttackDirection = enemy.Attack == AttackKind.Swing || toward.LengthSquared <= SimScalar.Zero
                ? enemy.Facing : toward;
            enemy.AttackTargetId = target.Id;
            // Attacking the taunter uses up the taunt.
            if (target.Id == enemy.TauntTargetId) enemy.TauntTargetId = 0;
            if (enemy.Attack == AttackKind.Leap || enemy.Attack == AttackKind.Bombard)
            {
                // Leaps and bombardments aim at a landing point derived from the target, and the
                // attack direction follows that point when it differs from the enemy's position.
                enemy.AttackPoint = EnemyAttacks.LandingPoint(world.Room, target.Position, enemy.Radius);
                var landing = (enemy.AttackPoint - enemy.Position).Normalized();
                if (landing.LengthSquared > SimScalar.Zero) enemy.AttackDirection = landing;
            }
            else if (enemy.Attack == AttackKind.Charge)
            {
                var end = enemy.Position + enemy.AttackDirection * Tuning.ChargeLength;
                enemy.AttackPoint = Collision.SweepHitsWall(world.Room, enemy.Position, end, enemy.Radius,
                    out var hit, false, RoomSolids.EnemySolids(world)) ? hit : end;
            }
            // The telegraph event carries the wind-up length in seconds.
            Emit(world, SimEventType.TelegraphStarted, enemy.Id, enemy.AttackOrigin, target.Id,
                (SimScalar)(enemy.Ai.StateEndTick - tick) * Tuning.TickSeconds);
        }

        internal static void CancelWindUp(SimWorld world, EnemyState enemy)
        {
            // A cancelled wind-up still costs a full attack interval before the next one.
            enemy.NextAttackTick = world.Tick + RoomModifiers.AttackIntervalTicks(world, enemy);
            Emit(world, SimEventType.TelegraphCancelled, enemy.Id, enemy.Position, 0, default);
        }

        static void Strike(SimWorld world, EnemyState enemy)
        {
            // Every attack but a heal is committed here, before it branches.
            if (enemy.Attack != AttackKind.Mend) EnemySupportSystem.CommitAttack(world, enemy);
            // Leap, charge and lunge hand over to their moving phases and set their own cooldowns
            // when those phases end.
            if (enemy.Attack == AttackKind.Leap) { TakeOff(world, enemy); return; }
            if (enemy.Attack == AttackKind.Charge) { StartRush(world, enemy); return; }
            if (enemy.Attack == AttackKind.Lunge) { StartDash(world, enemy); return; }

            EnemyAi.Enter(world, enemy, new StateId(AiAttacks.Of(enemy.Attack), AiStage.Active), -1);
            enemy.NextAttackTick = world.Tick + RoomModifiers.AttackIntervalTicks(world, enemy);
            Emit(world, SimEventType.EnemyAttacked, enemy.Id, enemy.AttackOrigin, enemy.AttackTargetId, default);
            if (enemy.Attack == AttackKind.Mend || enemy.Attack == AttackKind.Bombard)
            {
                if (enemy.Attack == AttackKind.Mend) EnemySupportSystem.ReleaseHeal(world, enemy);
                else EnemySupportSystem.ReleaseBombardment(world, enemy);
                EnemyAi.Enter(world, enemy, StateId.Idle, -1);
                return;
            }
            if (enemy.Attack == AttackKind.Spit)
            {
                var direction = enemy.AttackDirection;
                // The shot starts at the edge of the body along the attack direction and carries
                // the damage times the multiplier.
                world.FireShot(enemy.Id, enemy.AttackOrigin + direction * enemy.Radius, direction,
                    enemy.AttackDamage * enemy.AttackMultiplier, enemy.AttackTargetId);
                EnemyAi.Enter(world, enemy, StateId.Idle, -1);
                return;
            }
            // A shielder with an elemental affinity releases a wave instead of a melee hit.
            if (enemy.Kind == EnemyKind.Shielder && enemy.ElementalAffinity != Element.None)
            {
                ShieldWaveSystem.Release(world, enemy);
                EnemyAi.Enter(world, enemy, StateId.Idle, -1);
                return;
            }
            for (var p = 0; p < world.Players.Count; p++)
            {
                var player = world.Players[p];
                // Melee hits every living player inside the attack shape, then the aimed effigy,
                // then any elite slam.
                if (player.Alive && EnemyAttacks.Hits(enemy, world.Tick, player.Position, Tuning.PlayerRadius))
                    PlayerSystem.Damage(world, player, enemy.AttackDamage * enemy.AttackMultiplier, enemy.Id,
                        DamageGroup.Direct, Element.None, ReactedState.None, false);
            }
            HitAimedEffigy(world, enemy);
            EliteHazards.Slam(world, enemy);
            EnemyAi.Enter(world, enemy, StateId.Idle, -1);
        }

        static void StartDash(SimWorld world, EnemyState enemy)
        {
            // A lunge dash lasts at least one tick. Its hit mask is cleared so each player can be
            // hit once.
            EnemyAi.Enter(world, enemy, new StateId(AiAttack.Lunge, AiStage.Dash),
                SimMath.Max(1, Tuning.Ticks(Tuning.LungeSeconds)));
            enemy.RushHits = 0;
            enemy.AttackPoint = enemy.AttackOrigin + enemy.AttackDirection * Tuning.LungeLength;
            Emit(world, SimEventType.EnemyAttacked, enemy.Id, enemy.AttackOrigin, enemy.AttackTargetId, default);
        }

        // One tick of a lunge: each player and the aimed effigy is hit at most once.
        static void Dash(SimWorld world, EnemyState enemy)
        {
            var tick = world.Tick;
            // Chill slows the dash only when it is frostbound.
            var slow = enemy.IsChilled(tick) && enemy.ChillFrostbound ? (SimScalar)1 - enemy.ChillSlowNow : (SimScalar)1;
            var step = Tuning.LungeSpeed * slow * Tuning.TickSeconds;
            var direction = enemy.AttackDirection;
            // Progress is measured along the dash direction from the origin, so a sideways push
            // does not count.
            var travelled = Vec2.Dot(enemy.Position - enemy.AttackOrigin, direction);
            var remaining = Tuning.LungeLength - travelled;
            // The advance never overshoots the dash length and never goes negative. With length 4,
            // travelled 3.5 and step 0.6, the advance is 0.5 and the dash finishes.
            var advance = SimMath.Max(SimScalar.Zero, SimMath.Min(remaining, step));
            var finished = step >= remaining - SimScalar.FromRaw(42949L);
            var from = enemy.Position;
            // Players are solid to the dash through the shared body scratch.
            var bodies = PlayerBodies(world, out var bodyCount, true);
            enemy.Position = Collision.MoveCircleAmong(world.Room, enemy.Position, direction * advance, enemy.Radius,
                bodies, bodyCount, RoomSolids.EnemySolids(world));
            // The hit test reaches from the origin to the body's front edge after this tick's
            // advance.
            var reach = travelled + advance + enemy.Radius;
            for (var p = 0; p < world.Players.Count; p++)
            {
                var player = world.Players[p];
                if (!player.Alive) continue;
                // Each player id maps to one bit; id 1 uses bit 0.
                var bit = 1 << ((player.Id - 1) & 31);
                if ((enemy.RushHits & bit) == 0 && EnemyAttacks.DashHits(enemy, reach, player.Position, Tuning.PlayerRadius))
                {
                    enemy.RushHits |= bit;
                    PlayerSystem.Damage(world, player, enemy.AttackDamage * enemy.AttackMultiplier, enemy.Id,
                        DamageGroup.Direct, Element.None, ReactedState.None, false);
                }
            }
            var effigy = world.FindEffigy(enemy.AttackTargetId);
            if (effigy != null && (enemy.RushHits & EffigyRushBit) == 0
                && EnemyAttacks.DashHits(enemy, reach, effigy.Position, Tuning.EffigyRadius))
            {
                enemy.RushHits |= EffigyRushBit;
                EffigySystem.Hit(world, effigy, enemy, enemy.AttackDamage * enemy.AttackMultiplier,
                    ReactedState.None, default, default);
            }
            // A barrel met along this tick's segment takes damage and ends the dash.
            var barrel = Demolition.BarrelAtImpact(world, from, from + direction * advance, enemy.Radius);
            if (barrel >= 0) Demolition.Damage(world, barrel, enemy.AttackDamage * enemy.AttackMultiplier);
            // The dash also ends when it finishes or stalls against something.
            if (barrel >= 0 || finished || (enemy.Position - from).LengthSquared < SimScalar.FromRaw(42L))
            {
                enemy.Velocity = Vec2.Zero;
                enemy.NextAttackTick = tick + RoomModifiers.AttackIntervalTicks(world, enemy);
                EnemyAi.Enter(world, enemy, StateId.Idle, -1);
            }
        }

        static void HitAimedEffigy(SimWorld world, EnemyState enemy)
        {
            // Demolition is resolved before the aimed effigy is hit.
            Demolition.EnemyAttack(world, enemy);
            var effigy = world.FindEffigy(enemy.AttackTargetId);
            if (effigy != null && EnemyAttacks.Hits(enemy, world.Tick, effigy.Position, Tuning.EffigyRadius))
                EffigySystem.Hit(world, effigy, enemy, enemy.AttackDamage * enemy.AttackMultiplier,
                    ReactedState.None, default, default);
        }

        internal static Collision.Body[] PlayerBodies(SimWorld world, out int count, bool scratch = false, bool skipShoved = false)
            => FillBodies(world, out count, scratch, skipShoved, false);

        static Collision.Body[] StepBodies(SimWorld world, out int count)
            => FillBodies(world, out count, false, false, true);

        // Solid players (not dashing or free-pathing) and live obstacle enemies.
        static Collision.Body[] FillBodies(SimWorld world, out int count, bool scratch, bool skipShoved, bool stepScratch)
        {
            // Room is sized for every player plus every live obstacle enemy, an upper bound since
            // some players are filtered out below.
            var needed = world.Players.Count;
            for (var e = 0; e < world.Enemies.Count; e++)
                if (world.Enemies[e].Alive && EnemyKinds.IsObstacle(world.Enemies[e].Kind)) needed++;
            Collision.Body[] bodies;
            // Step's scratch only grows and is kept. The shared scratch is reused only when asked
            // for; otherwise a fresh array of at least 4 is returned.
            if (stepScratch)
            {
                bodies = world.StepBodyScratch.Length >= needed
                    ? world.StepBodyScratch : new Collision.Body[SimMath.Max(4, needed)];
                world.StepBodyScratch = bodies;
            }
            else
            {
                bodies = scratch && world.BodyScratch.Length >= needed
                    ? world.BodyScratch : new Collision.Body[SimMath.Max(4, needed)];
                if (scratch) world.BodyScratch = bodies;
            }
            count = 0;
            for (var p = 0; p < world.Players.Count; p++)
            {
                var player = world.Players[p];
                // Dead or dashing players and players with free pathing are not solid.
                if (!player.Alive || world.Tick < player.DashEndTick || PlayerSystem.HasFreePathing(world, player.Id)) continue;
                // Players already shoved can be excluded, so a charger is not pushed back by the
                // players it just knocked aside.
                if (skipShoved && player.PushVelocity.LengthSquared > SimScalar.Zero) continue;
                bodies[count++] = new Collision.Body(player.Position, Tuning.PlayerRadius);
            }
            for (var e = 0; e < world.Enemies.Count; e++)
            {
                var enemy = world.Enemies[e];
                if (enemy.Alive && EnemyKinds.IsObstacle(enemy.Kind))
                    bodies[count++] = new Collision.Body(enemy.Position, enemy.Radius);
            }
            return bodies;
        }

        /// <summary>
        /// Leapers and chargers are the band-keeping attackers; spit and bombard are handled
        /// separately.
        /// </summary>
        static bool Ranged(EnemyState enemy)
            => enemy.Attack == AttackKind.Leap || enemy.Attack == AttackKind.Charge;

        static void RangeOf(EnemyState enemy, out SimScalar near, out SimScalar far)
        {
            var leaper = enemy.Attack == AttackKind.Leap;
            near = leaper ? Tuning.LeaperNearRange : Tuning.ChargerNearRange;
            far = leaper ? Tuning.LeaperFarRange : Tuning.ChargerFarRange;
        }

        static void StepMoving(SimWorld world, EnemyState enemy)
        {
            // Any stage other than the three moving ones drops the enemy back into Idle.
            switch (enemy.Ai.State.Stage)
            {
                case AiStage.Airborne: Fly(world, enemy); return;
                case AiStage.Rush: Rush(world, enemy); return;
                case AiStage.Dash: Dash(world, enemy); return;
                default: EnemyAi.Enter(world, enemy, StateId.Idle, -1); return;
            }
        }

        static void TakeOff(SimWorld world, EnemyState enemy)
        {
            enemy.AttackOrigin = enemy.Position;
            // A frostbound chill stretches the flight by 1 over (1 − slow). With 20 ticks and a
            // slow of 0.5, the flight becomes 40 ticks.
            var flight = Tuning.Ticks(Tuning.LeapFlight);
            if (enemy.IsChilled(world.Tick) && enemy.ChillFrostbound)
                flight = SimMath.Max(flight, Tuning.Ticks(Tuning.LeapFlight / ((SimScalar)1 - enemy.ChillSlowNow)));
            EnemyAi.Enter(world, enemy, new StateId(AiAttack.Leap, AiStage.Airborne), flight);
            // Fly reads the flight length back from this field; Land clears it.
            enemy.RushHits = flight;   // the flight length, read back while airborne
            Emit(world, SimEventType.EnemyLeapt, enemy.Id, enemy.Position, enemy.AttackTargetId,
                (SimScalar)flight * Tuning.TickSeconds);
        }

        static void Fly(SimWorld world, EnemyState enemy)
        {
            var tick = world.Tick;
            if (tick >= enemy.Ai.StateEndTick)
            {
                // At the end of the flight, a dome between the body and the landing point stops it
                // at the entry point without a stomp.
                if (HostileSystem.TryFindDomeEntry(world, enemy.Position, enemy.AttackPoint, enemy.Radius, out var entry, out var domeId))
                {
                    enemy.AttackPoint = entry;
                    Emit(world, SimEventType.ShotBlocked, enemy.Id, entry, domeId, default);
                    Land(world, enemy, false);
                    return;
                }
                Land(world, enemy);
                return;
            }
            // Without a stored length, the base flight time is assumed.
            var flight = enemy.RushHits > 0 ? enemy.RushHits : Tuning.Ticks(Tuning.LeapFlight);
            // The position is interpolated linearly from the origin. With flight 20, an end at
            // tick 120 and the current tick at 110, progress is 10/20 = 0.5.
            var progress = (SimScalar)(tick - (enemy.Ai.StateEndTick - flight)) / (SimScalar)flight;
            var next = enemy.AttackOrigin + (enemy.AttackPoint - enemy.AttackOrigin) * progress;
            // A dome met mid-flight ends the leap at its entry point without a stomp.
            if (HostileSystem.TryFindDomeEntry(world, enemy.Position, next, enemy.Radius, out var blockedAt, out var blocker))
            {
                enemy.AttackPoint = blockedAt;
                Emit(world, SimEventType.ShotBlocked, enemy.Id, blockedAt, blocker, default);
                Land(world, enemy, false);
                return;
            }
            enemy.Position = next;
        }

        static void Land(SimWorld world, EnemyState enemy, bool stomp = true)
        {
            enemy.Position = enemy.AttackPoint;
            // Landing enters Recovery, and the cooldown is restarted from this tick.
            EnemyAi.Enter(world, enemy, new StateId(AiAttack.Leap, AiStage.Recovery), -1);
            enemy.RushHits = 0;
            enemy.Velocity = Vec2.Zero;
            enemy.NextAttackTick = world.Tick + RoomModifiers.AttackIntervalTicks(world, enemy);
            // The event value is 0 for a stomp and 1 for a landing blocked by a dome.
            Emit(world, SimEventType.EnemyAttacked, enemy.Id, enemy.AttackPoint, enemy.AttackTargetId,
                stomp ? SimScalar.Zero : (SimScalar)1);
            if (stomp)
            {
                for (var p = 0; p < world.Players.Count; p++)
                {
                    var player = world.Players[p];
                    if (player.Alive && EnemyAttacks.Hits(enemy, world.Tick, player.Position, Tuning.PlayerRadius))
                        PlayerSystem.Damage(world, player, enemy.AttackDamage * enemy.AttackMultiplier, enemy.Id,
                            DamageGroup.Direct, Element.None, ReactedState.None, false);
                }
                HitAimedEffigy(world, enemy);
            }
            var bodies = PlayerBodies(world, out var bodyCount, true);
            var flown = enemy.AttackPoint - enemy.AttackOrigin;
            // The body is pushed out of players and walls opposite to the flight. A negligible
            // flight pushes along +X instead.
            enemy.Position = Collision.PushOutOfBodiesAndWalls(world.Room, enemy.Position, enemy.Radius, bodies, bodyCount,
                flown.LengthSquared > SimScalar.FromRaw(4294L) ? -flown.Normalized() : new Vec2((SimScalar)1, SimScalar.Zero),
                RoomSolids.EnemySolids(world));
        }

        static void StartRush(SimWorld world, EnemyState enemy)
        {
            enemy.RushHits = 0;
            EliteHazards.BeginCharge(world, enemy);
            var length = Vec2.Distance(enemy.AttackOrigin, enemy.AttackPoint);
            // The rush lasts its length over its speed, and at least one tick.
            EnemyAi.Enter(world, enemy, new StateId(AiAttack.Charge, AiStage.Rush),
                SimMath.Max(1, Tuning.Ticks(length / RushSpeed(enemy))));
            Emit(world, SimEventType.EnemyAttacked, enemy.Id, enemy.AttackOrigin, enemy.AttackTargetId, default);
        }

        static void Rush(SimWorld world, EnemyState enemy)
        {
            var tick = world.Tick;
            var slow = enemy.IsChilled(tick) && enemy.ChillFrostbound ? (SimScalar)1 - enemy.ChillSlowNow : (SimScalar)1;
            var step = RushSpeed(enemy) * slow * Tuning.TickSeconds;
            var toEnd = enemy.AttackPoint - enemy.Position;
            var left = toEnd.Length;
            // The last step lands exactly on the endpoint instead of overshooting it.
            var arriving = left <= step;
            var from = enemy.Position;
            var move = arriving ? toEnd : toEnd * (step / left);
            // The rush moves through walls only, not bodies, so players in its way are shoved
            // rather than stopping it.
            enemy.Position = Collision.MoveCircle(world.Room, enemy.Position, move, enemy.Radius, RoomSolids.EnemySolids(world));
            EliteHazards.Travel(world, enemy, from);
            Shove(world, enemy);
            // The barrel test uses a slightly widened radius along this tick's segment.
            var barrel = Demolition.BarrelAtImpact(world, from, from + move, enemy.Radius + SimScalar.FromRaw(42950L));
            if (barrel >= 0) Demolition.Damage(world, barrel, enemy.AttackDamage * enemy.AttackMultiplier);
            // A barrel, arriving, or a stall against a wall ends the rush.
            if (barrel >= 0 || arriving || (enemy.Position - from).LengthSquared < SimScalar.FromRaw(42L))
                EndRush(world, enemy);
        }

        static SimScalar RushSpeed(EnemyState enemy)
            => Tuning.ChargeSpeed * (enemy.Speed / EnemyCatalog.Get(enemy.Kind).Speed);

        // Players in the rush's path are hit once and shoved to the side they stand on.
        static void Shove(SimWorld world, EnemyState enemy)
        {
            var side = new Vec2(-enemy.AttackDirection.Y, enemy.AttackDirection.X);
            var reach = enemy.Radius + Tuning.PlayerRadius;
            for (var p = 0; p < world.Players.Count; p++)
            {
                var player = world.Players[p];
                if (!player.Alive) continue;
                // The same per-player bit mask as the lunge, so each player is hit at most once
                // per rush.
                var bit = 1 << ((player.Id - 1) & 31);
                if ((enemy.RushHits & bit) != 0) continue;
                if ((player.Position - enemy.Position).LengthSquared > reach * reach) continue;
                enemy.RushHits |= bit;
                // A player is shoved only if the damage landed and they survived it.
                if (!PlayerSystem.Damage(world, player, enemy.AttackDamage * enemy.AttackMultiplier, enemy.Id,
                        DamageGroup.Direct, Element.None, ReactedState.None, false) || !player.Alive)
                    continue;
                var offset = Vec2.Dot(player.Position - enemy.AttackOrigin, side);
                // The shove goes toward the side of the charge line the player stands on. A player
                // exactly on the line is sent left or right by list index parity.
                var sign = (SimScalar)(offset > SimScalar.Zero ? 1 : offset < SimScalar.Zero ? -1 : p % 2 == 0 ? 1 : -1);
                if (!ReviveRules.Immune(world, player))
                    player.PushVelocity = side * (sign * Tuning.ChargeShove * Tuning.KnockbackDecay);
            }
            var effigy = world.FindEffigy(enemy.AttackTargetId);
            var effigyReach = enemy.Radius + Tuning.EffigyRadius;
            if (effigy != null && (enemy.RushHits & EffigyRushBit) == 0
                && (effigy.Position - enemy.Position).LengthSquared <= effigyReach * effigyReach)
            {
                enemy.RushHits |= EffigyRushBit;
                EffigySystem.Hit(world, effigy, enemy, enemy.AttackDamage * enemy.AttackMultiplier,
                    ReactedState.None, default, default);
            }
        }

        // A rush that ran into a wall leaves the charger stunned.
        static void EndRush(SimWorld world, EnemyState enemy)
        {
            var tick = world.Tick;
            // Shoved players are left out, so the charger is pushed back only by walls and players
            // it did not shove.
            var bodies = PlayerBodies(world, out var bodyCount, true, true);
            enemy.Position = Collision.PushOutOfBodiesAndWalls(world.Room, enemy.Position, enemy.Radius, bodies, bodyCount,
                -enemy.AttackDirection, RoomSolids.EnemySolids(world));
            var end = enemy.AttackOrigin + enemy.AttackDirection * Tuning.ChargeLength;
            // The stun depends on whether the full planned charge line from the origin meets a
            // wall, not on where the rush actually stopped.
            var hitWall = Collision.SweepHitsWall(world.Room, enemy.AttackOrigin, end, enemy.Radius,
                out _, false, RoomSolids.EnemySolids(world));
            EliteHazards.EndCharge(world, enemy);
            if (!hitWall)
            {
                enemy.NextAttackTick = tick + RoomModifiers.AttackIntervalTicks(world, enemy);
                EnemyAi.Enter(world, enemy, StateId.Idle, -1);
                return;
            }
            enemy.StunEndTick = tick + Tuning.Ticks(Tuning.ChargeStun);
            enemy.NextAttackTick = tick + RoomModifiers.AttackIntervalTicks(world, enemy);
            Emit(world, SimEventType.EnemyCollided, enemy.Id, enemy.Position, 0, Tuning.ChargeStun);
            EnemyAi.Enter(world, enemy, StateId.Idle, -1);
        }

        internal static void Stun(SimWorld world, EnemyState enemy, SimScalar seconds, int ownerId)
            => ApplyStun(world, enemy, seconds, ownerId, false);

        internal static void HeatShockStun(SimWorld world, EnemyState enemy, int ownerId, SimScalar seconds)
            => ApplyStun(world, enemy, seconds, ownerId, true);

        static void ApplyStun(SimWorld world, EnemyState enemy, SimScalar seconds, int ownerId, bool heatShock)
        {
            // Bosses that ignore control, fixtures, and warded enemies are never stunned.
            if (BossRules.IgnoresControl(enemy) || EnemyKinds.IsFixture(enemy.Kind)) return;
            if (enemy.Ward > SimScalar.Zero) return;
            EnemyAi.Interrupt(world, enemy, AiTrigger.ControlDenied);
            // Stuns never shorten an existing stun, and the next attack waits at least until the
            // stun ends.
            enemy.StunEndTick = SimMath.Max(enemy.StunEndTick, world.Tick + Tuning.Ticks(seconds));
            enemy.NextAttackTick = SimMath.Max(enemy.NextAttackTick, enemy.StunEndTick);
            // A heat shock stun is tagged with Inferno, and a negative owner id is reported as 0.
            Emit(world, SimEventType.EnemyStunned, enemy.Id, enemy.Position, 0, seconds,
                heatShock ? AbilityId.Inferno : AbilityId.None, SimMath.Max(0, ownerId));
        }

        internal static void StopRush(SimWorld world, EnemyState enemy)
        {
            EliteHazards.EndCharge(world, enemy);
            enemy.NextAttackTick = world.Tick + RoomModifiers.AttackIntervalTicks(world, enemy);
        }

        internal static Vec2 Rotate(Vec2 direction, SimScalar degrees)
        {
            // Degrees are converted to radians; positive angles rotate from +X toward +Y.
            var radians = degrees * SimMath.Pi / (SimScalar)180;
            var cos = SimMath.Cos(radians);
            var sin = SimMath.Sin(radians);
            return new Vec2(direction.X * cos - direction.Y * sin, direction.X * sin + direction.Y * cos);
        }

        // Shielded enemies turn at a capped rate; others face their heading at once.
        static void Face(EnemyState enemy, Vec2 toward, SimScalar dt)
        {
            var heading = toward.Normalized();
            // A zero direction leaves the facing unchanged.
            if (heading.LengthSquared <= SimScalar.Zero) return;
            // Shielded enemies turn at most ShieldTurnRate degrees per second.
            enemy.Facing = enemy.Shielded ? TurnToward(enemy.Facing, heading, Tuning.ShieldTurnRate * dt) : heading;
        }

        internal static Vec2 TurnToward(Vec2 from, Vec2 to, SimScalar maxDegrees)
        {
            // atan2 of the cross and dot products gives the signed angle. Rotating (1,0) toward
            // (0,1) with a 30 degree cap yields the direction at 30 degrees.
            var degrees = SimMath.Atan2(from.X * to.Y - from.Y * to.X, Vec2.Dot(from, to)) * (SimScalar)180 / SimMath.Pi;
            return Rotate(from, SimMath.Clamp(degrees, -maxDegrees, maxDegrees)).Normalized();
        }

        // Keeps the current chase target unless a target of the same sort is more than half a unit nearer.
        static EnemyTarget ChaseTarget(SimWorld world, EnemyState enemy, SimScalar range)
        {
            var nearest = NearestTarget(world, enemy.Position, range);
            var held = EnemyTargets.Find(world, enemy.ChaseTargetId);
            // The held target must still be in range and of the same sort as the nearest one. If
            // the held target is 5.4 away and the nearest is 5.0, it is kept because 5.4 ≤ 5.5.
            if (!held.IsNone
                && (held.Position - enemy.Position).LengthSquared < range * range
                && !nearest.IsNone
                && held.IsEffigy == nearest.IsEffigy
                && Vec2.Distance(enemy.Position, held.Position)
                    <= Vec2.Distance(enemy.Position, nearest.Position) + (SimScalar)1 / (SimScalar)2)
                nearest = held;
            // The choice is remembered so next tick's comparison starts from it.
            enemy.ChaseTargetId = nearest.Id;
            return nearest;
        }

        // The closest live player or effigy within range; an effigy wins only when strictly closer.
        static EnemyTarget NearestTarget(SimWorld world, Vec2 from, SimScalar range)
        {
            PlayerState nearestPlayer = null;
            // Players and effigies share one best distance. Because an effigy must beat it
            // strictly, a tie goes to the player.
            var best = range * range;
            foreach (var player in world.Players)
            {
                if (!player.Alive) continue;
                var d2 = (player.Position - from).LengthSquared;
                if (d2 < best) { best = d2; nearestPlayer = player; }
            }
            EffigyState nearestEffigy = null;
            foreach (var effigy in world.Effigies)
            {
                if (!effigy.Alive) continue;
                var d2 = (effigy.Position - from).LengthSquared;
                if (d2 < best) { best = d2; nearestEffigy = effigy; nearestPlayer = null; }
            }
            if (nearestEffigy != null) return EnemyTarget.Of(nearestEffigy);
            if (nearestPlayer != null) return EnemyTarget.Of(nearestPlayer);
            return EnemyTarget.None;
        }

        static Vec2 RandomDirection(SimWorld world)
        {
            // A uniform angle over a full turn from the world's generator, returned as a unit
            // vector.
            var angle = world.Random.NextFloat() * SimMath.Pi * (SimScalar)2;
            return new Vec2(SimMath.Cos(angle), SimMath.Sin(angle));
        }

        /// <summary>
        /// Glacial draw and magnetic pull add when both are active.
        /// </summary>
        static Vec2 Pull(SimWorld world, EnemyState enemy, bool glacialDraw, bool magnetic)
            => (glacialDraw ? UltimateSystem.GlacialDrawStep(world, enemy) : Vec2.Zero)
                + (magnetic ? EffectSystem.MagneticStep(world, enemy) : Vec2.Zero);

        static void Emit(SimWorld world, SimEventType type, int enemyId, Vec2 position, int targetId, SimScalar value,
            AbilityId ability = AbilityId.None, int ownerId = 0)
        {
            var simEvent = new SimEvent(type, enemyId, position, targetId, value, Element.None, ReactedState.None,
                ability, StatusKind.None, Element.None, false, DamageGroup.Direct, ownerId, default, false, default,
                AiAttack.None);
            // Enemy events always carry no element, no reaction and Direct damage group.
            world.Emit(in simEvent, null, null);
        }

        // Per-enemy tables for one tick, plus a uniform grid that finds nearby pairs in large crowds.
        sealed class Crowd
        {
            /// <summary>
            /// Below this many standing enemies, Gather uses the all-pairs scan.
            /// </summary>
            const int MinGridMembers = 24;

            /// <summary>
            /// Every table is sized to this capacity and grows only when a tick has more enemies.
            /// </summary>
            int _capacity;
            public EnemyTarget[] Target;
            public SimScalar[] Pace;
            public bool[] Carried;
            /// <summary>
            /// Walk is the free-path heading from Approach. Zero means the enemy holds its
            /// position.
            /// </summary>
            public Vec2[] Walk;
            public bool[] Retreat;
            public bool[] Body;
            public Vec2[] Separation;
            public Vec2[] Space;
            public Vec2[] FiringSpace;
            public SimScalar[] StopShare;
            public SimScalar[] BlockStrength;
            public bool[] PairMember;
            public int[] Candidates;
            /// <summary>
            /// Grid storage: the cell of each enemy index, then enemy indices grouped by cell, then
            /// a bit set of candidate indices that GatherLater clears as it reads.
            /// </summary>
            int[] _cellOf;
            int[] _cellItems;
            ulong[] _bits;
            int _cols;
            int _rows;
            /// <summary>
            /// Starts empty, so the first grid build always allocates it.
            /// </summary>
            int[] _cellStart = new int[0];

            /// <summary>
            /// Lookup table for TrailingZeros, indexed by the top six bits of the product.
            /// </summary>
            static readonly int[] DeBruijn =
            {
                0, 1, 48, 2, 57, 49, 28, 3, 61, 58, 50, 42, 38, 29, 17, 4,
                62, 55, 59, 36, 53, 51, 43, 22, 45, 39, 33, 30, 24, 18, 12, 5,
                63, 47, 56, 27, 60, 41, 37, 16, 54, 35, 52, 21, 44, 32, 23, 11,
                46, 26, 40, 15, 34, 20, 31, 10, 25, 14, 19, 9, 13, 8, 7, 6,
            };

            // Buckets standing enemies into cells at least one interaction reach wide; small crowds
            // and degenerate layouts fall back to the all-pairs scan.
            public bool TryBuildPairGrid(SimWorld world, int count)
            {
                // Bounds are taken over the raw fixed-point coordinates of standing enemies only.
                var minX = long.MaxValue;
                var minY = long.MaxValue;
                var maxX = long.MinValue;
                var maxY = long.MinValue;
                var maxRadius = 0L;
                var members = 0;
                for (var i = 0; i < count; i++)
                {
                    var enemy = world.Enemies[i];
                    if (!enemy.Alive || enemy.Moving) { PairMember[i] = false; continue; }
                    PairMember[i] = true;
                    members++;
                    var x = enemy.Position.X.Raw;
                    var y = enemy.Position.Y.Raw;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    if (enemy.Radius.Raw > maxRadius) maxRadius = enemy.Radius.Raw;
                }
                if (members < MinGridMembers) return false;
                // A cell is at least as wide as the largest reach PairInteract can test, plus
                // extra slack. Any interacting pair therefore lies in the same or an adjacent
                // cell.
                var cell = 2L * maxRadius + SimMath.Max(Tuning.EnemySpaceGap, Tuning.EnemyBlockLookAhead).Raw
                    + 42949672L + 214748365L;
                var extent = SimMath.Max(maxX - minX, maxY - minY);
                if (cell <= 0L || extent < 0L) return false;
                // Cells are widened so neither axis gets more than 48 columns or rows.
                var minCell = extent / 48L + 1L;
                if (minCell > cell) cell = minCell;
                var cols = (maxX - minX) / cell + 1L;
                var rows = (maxY - minY) / cell + 1L;
                // Layouts of fewer than 9 or more than 4096 cells fall back to the all-pairs scan.
                if (cols * rows < 9L || cols * rows > 4096L) return false;
                _cols = (int)cols;
                _rows = (int)rows;
                var cells = _cols * _rows;
                // The offsets array only grows. One extra slot holds the end of the last cell.
                if (_cellStart.Length < cells + 1) _cellStart = new int[cells + 1];
                Array.Clear(_cellStart, 0, cells + 1);
                for (var i = 0; i < count; i++)
                {
                    if (!PairMember[i]) continue;
                    var position = world.Enemies[i].Position;
                    var home = (int)((position.Y.Raw - minY) / cell) * _cols + (int)((position.X.Raw - minX) / cell);
                    _cellOf[i] = home;
                    // A counting sort: each cell's count goes into the slot after it.
                    _cellStart[home + 1]++;
                }
                // Prefix sums turn counts into start offsets. For counts 2, 0, 1, the array
                // becomes 0, 2, 2, 3.
                for (var k = 0; k < cells; k++) _cellStart[k + 1] += _cellStart[k];
                for (var i = 0; i < count; i++)
                    if (PairMember[i]) _cellItems[_cellStart[_cellOf[i]]++] = i;
                // Shifting right by one slot restores the starts to 0, 2, 2, 3.
                for (var k = cells; k > 0; k--) _cellStart[k] = _cellStart[k - 1];
                _cellStart[0] = 0;
                return true;
            }

            static int TrailingZeros(ulong word)
                => DeBruijn[(int)(((word & (0ul - word)) * 285870213051386505UL) >> 58)];

            // Writes the indices above i in the surrounding 3x3 cells into Candidates, ascending.
            public int GatherLater(int i)
            {
                var home = _cellOf[i];
                var col = home % _cols;
                var row = home / _cols;
                // The 3x3 block is clamped at the grid edges.
                var top = row > 0 ? row - 1 : 0;
                var bottom = row + 1 < _rows ? row + 1 : _rows - 1;
                var left = col > 0 ? col - 1 : 0;
                var right = col + 1 < _cols ? col + 1 : _cols - 1;
                for (var r = top; r <= bottom; r++)
                {
                    for (var c = left; c <= right; c++)
                    {
                        var cellIndex = r * _cols + c;
                        var end = _cellStart[cellIndex + 1];
                        for (var k = _cellStart[cellIndex]; k < end; k++)
                        {
                            var other = _cellItems[k];
                            // Only indices above i are marked, so each pair is produced once.
                            if (other > i) _bits[other >> 6] |= 1ul << (other & 63);
                        }
                    }
                }
                var found = 0;
                // Scanning starts at the word holding i + 1 and goes upward, so candidates come
                // out in ascending order.
                for (var word = (i + 1) >> 6; word < _bits.Length; word++)
                {
                    var bits = _bits[word];
                    if (bits == 0ul) continue;
                    // Each word is cleared as it is read, leaving the bit set empty for the next
                    // call.
                    _bits[word] = 0ul;
                    for (; bits != 0ul; bits &= bits - 1ul)
                        Candidates[found++] = (word << 6) + TrailingZeros(bits);
                }
                return found;
            }

            public void Reset(int count)
            {
                // Growth allocates at least 16 entries. Fresh arrays are already zeroed, so the
                // method returns without clearing.
                if (count > _capacity || Target == null)
                {
                    _capacity = SimMath.Max(count, 16);
                    Target = new EnemyTarget[_capacity];
                    Pace = new SimScalar[_capacity];
                    Carried = new bool[_capacity];
                    Walk = new Vec2[_capacity];
                    Retreat = new bool[_capacity];
                    Body = new bool[_capacity];
                    Separation = new Vec2[_capacity];
                    Space = new Vec2[_capacity];
                    FiringSpace = new Vec2[_capacity];
                    StopShare = new SimScalar[_capacity];
                    BlockStrength = new SimScalar[_capacity];
                    PairMember = new bool[_capacity];
                    _cellOf = new int[_capacity];
                    _cellItems = new int[_capacity];
                    Candidates = new int[_capacity];
                    // One bit per index, rounded up to whole 64-bit words; a capacity of 100 needs
                    // 2 words.
                    _bits = new ulong[(_capacity + 63) >> 6];
                    return;
                }
                // Only the first count entries are cleared. PairMember and the grid arrays are
                // rewritten by TryBuildPairGrid before they are read.
                Array.Clear(Target, 0, count);
                Array.Clear(Pace, 0, count);
                Array.Clear(Carried, 0, count);
                Array.Clear(Walk, 0, count);
                Array.Clear(Retreat, 0, count);
                Array.Clear(Body, 0, count);
                Array.Clear(Separation, 0, count);
                Array.Clear(Space, 0, count);
                Array.Clear(FiringSpace, 0, count);
                Array.Clear(StopShare, 0, count);
                Array.Clear(BlockStrength, 0, count);
            }
        }
    }
}
