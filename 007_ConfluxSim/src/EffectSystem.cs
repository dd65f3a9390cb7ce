using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// Advances effects one tick: flight, area sweeping, timed cast effects, expiry.
/// </summary>
internal static partial class EffectSystem
{
    /// <summary>How fast a seeking bolt turns toward its target, in degrees per second.</summary>
    internal const int HomingDegreesPerSecond = 180;

    /// <summary>
    /// Ticks a primary bolt flies straight before it turns toward its target.
    /// </summary>
    internal const int PrimaryBoltStraightTicks = 3;

    private static readonly SimScalar SweepBlockedShare = SimScalar.Half;
    private static readonly SimScalar SweepStopCosine = SimScalar.Half;

    internal static void Advance(SimWorld world)
    {
        SimScalar dt = Tuning.TickSeconds;
        // Index loop, not a foreach: Discharge and Detonation add effects mid-pass, and a
        // list enumerator would throw on the addition instead of reaching them later.
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState e = world.Effects[i];
            if (e.Dead)
            {
                continue;
            }

            switch (e.Body)
            {
                case Body.Projectile:
                    // A Cinder Orbit projectile does not move on the tick it starts. From the next
                    // tick on it flies like any other projectile.
                    if (e.Source != AbilityId.CinderOrbit || world.Tick != e.StartTick)
                    {
                        if (e.HomingHeading != Vec2.Zero)
                        {
                            int firstFlightTick = ProjectileFirstFlightTick(e);
                            // Forked bolts and ice effigy bolts wait one tick before turning. A
                            // primary bolt counts PrimaryBoltStraightTicks from its first flight
                            // tick. A bolt whose flight tick matches its launch tick locks its
                            // target on that first tick instead of steering.
                            if (world.Tick >= firstFlightTick + (e.Source == AbilityId.Bolt && !e.Forked ? PrimaryBoltStraightTicks : 1))
                            {
                                SteerBolt(world, e, dt);
                            }
                            else if (world.Tick == firstFlightTick && firstFlightTick == e.StartTick)
                            {
                                // The target is locked once, and only when flight starts on the
                                // launch tick. Bolts whose flight starts a tick later never lock
                                // here, so they keep whatever target they were given before.
                                LockBoltTarget(world, e);
                            }
                        }
                        // The step is taken after any turn, so the new heading already applies to
                        // this tick's move.
                        MoveProjectile(world, e, ProjectileStep(world, e));
                    }
                    break;
                case Body.Beam:
                case Body.Aura:
                    PlayerState owner = world.FindPlayer(e.OwnerId);
                    if (owner == null || !owner.Alive)
                    {
                        e.End(EndReason.OwnerGone);
                    }
                    else
                    {
                        e.Position = owner.Position;
                        if (e.Body == Body.Beam)
                        {
                            e.Direction = owner.Facing;
                        }
                    }
                    break;
                case Body.Zone:
                    // An orb mid-flight: steer, step, then under Discharge burst charge
                    // and leave the lightning trail. A zone that is no longer in
                    // flight (speed 0) falls through to the stationary dealing below.
                    if (e.Speed > SimScalar.Zero)
                    {
                        Vec2 flightFrom = e.Position;
                        if (e.IsOrb)
                        {
                            SteerOrb(world, e, dt);
                        }
                        FlyOrb(world, e, e.Velocity * dt);
                        if (e.IsOrb)
                        {
                            LightningOrb(world, e, flightFrom);
                        }
                        else if (e.TrailId != 0)
                        {
                            // An ice trail rides its boulder's flight.
                            GrowTrail(world, e);
                        }
                    }
                    else
                    {
                        if (e.Velocity != Vec2.Zero)
                        {
                            Sweep(world, e, dt);
                        }
                        if (e.Source == AbilityId.LightningOrb && e.CastGroup != 0 && !e.Forked)
                        {
                            TrimTrail(world, e);
                        }
                    }
                    break;
                case Body.Burst:
                    if (e.Source == AbilityId.Inferno)
                    {
                        UltimateSystem.ContainInfernoMeteor(world, e);
                    }
                    else if (e.Source == AbilityId.Meteor && !e.Forked)
                    {
                        PullMeteorTargets(world, e);
                    }
                    else if (UltimateRules.IsIcebreak(e))
                    {
                        // An icebreak is the one burst that runs a clock of its own. It ends on
                        // the tick after EndTick, not on EndTick itself.
                        if (world.Tick > e.EndTick)
                        {
                            e.End(EndReason.Expired);
                        }
                        else if (world.Tick > e.StartTick)
                        {
                            // Each tick after the start moves a marker one twelfth of Length
                            // further along Direction, placed at the midpoint of that tick's
                            // share. For example, at age 1 it sits at Length/12 × 0.5 from
                            // Position.
                            e.PreviousPosition = e.Position + e.Direction
                                * (e.Length / (SimScalar)12 * (((SimScalar)(world.Tick - e.StartTick)) - (SimScalar)1 / (SimScalar)2));
                            e.Fired = true;
                        }
                    }
                    else if (PulseRules.NeedsCaster(e))
                    {
                        PlayerState cast = world.FindPlayer(e.OwnerId);
                        if (cast == null || !cast.Alive)
                        {
                            e.End(EndReason.OwnerGone);
                        }
                        else if (PulseRules.FollowsCaster(e))
                        {
                            e.Position = cast.Position;
                        }
                    }
                    break;
            }

            // A burst is born as one hit pass at its place and is over the tick after --
            // it is not running a clock of its own.
            if (e.Body != Body.Burst && world.Tick >= e.EndTick)
            {
                e.End(EndReason.Expired);
                if (e.EndReason == EndReason.Expired)
                {
                    Backdraft(world, e);
                }
                if (e.EndReason == EndReason.Expired)
                {
                    FlashFreeze(world, e);
                }
                if (e.EndReason == EndReason.Expired)
                {
                    CastingSystem.Thunderlance(world, e);
                }
                if (e.EndReason == EndReason.Expired && e.IsOrb)
                {
                    // An orb that ended on a wall earlier this tick has a different EndReason, so
                    // it detonates only once, through LightningOrb.
                    Detonate(world, e);
                }
                if (e.EndReason == EndReason.Expired
                    && e.Source == AbilityId.CinderOrbit && e.Body == Body.Projectile && e.SplashRadius > SimScalar.Zero)
                {
                    HitSystem.WallSplash(world, e, 0);
                }
            }
        }
    }

    /// <summary>
    /// Stretches a boulder's trail so its tip stays riding the boulder's back, its tail
    /// left where it lies.
    /// </summary>
    private static void GrowTrail(SimWorld world, EffectState boulder)
    {
        EffectState trail = world.FindEffect(boulder.TrailId);
        if (trail == null || trail.Dead)
        {
            return;
        }
        Vec2 tail = trail.Position - trail.LineHalf;
        // The tail stays fixed. LineHalf becomes half of the tail-to-boulder vector, and the
        // centre is the midpoint between them.
        trail.LineHalf = (boulder.Position - tail) / 2;
        trail.Position = tail + trail.LineHalf;
        if (boulder.Dead)
        {
            // Once the boulder is gone, the trail's life is reset to last ImpactCraterSeconds from
            // now.
            trail.EndTick = world.Tick + Tuning.Ticks(Tuning.ImpactCraterSeconds);
        }
    }

    /// <summary>
    /// Advances a rider wall: to its end once its clock runs out or it is cut off, and
    /// while it runs pushing every enemy in its span along its bearing at its own speed.
    /// A living wall's place is its span's midpoint.
    /// </summary>
    private static void Sweep(SimWorld world, EffectState wall, SimScalar dt)
    {
        // The wall's run time is Length/3 seconds when it has a length, and FiresweepSeconds
        // otherwise. When it stops, its velocity drops to zero, and it then stays a stationary
        // zone.
        if (world.Tick - wall.StartTick >= Tuning.Ticks(wall.Length > 0 ? wall.Length / (SimScalar)3 : Tuning.FiresweepSeconds)
            || SweepBlocked(world.Room, wall, dt))
        {
            wall.Velocity = Vec2.Zero;
            return;
        }
        Vec2 before = wall.Position;
        // Position is advanced before the push, so `arrived` measures how far each enemy overlaps
        // the wall's new front.
        wall.Position += wall.Velocity * dt;

        Vec2 bearing = wall.Velocity.Normalized();
        Capsule span = wall.Shape;
        Collision.Body[] blockers = EnemySystem.PlayerBodies(world, out int playerBodies, true, false);
        for (int i = 0; i < world.Enemies.Count; i++)
        {
            EnemyState enemy = world.Enemies[i];
            if (!enemy.Targetable || Knockback.Immune(enemy))
            {
                continue;
            }
            // The wall cannot push what stands behind it.
            if (Vec2.Dot(enemy.Position - before, bearing) < SimScalar.Zero)
            {
                continue;
            }
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            if (!Geometry.Overlaps(in span, in body, out _))
            {
                continue;
            }
            // `arrived` is the distance the enemy must move to sit just ahead of the wall's front
            // edge, less the slack. When it is zero or negative, the enemy is already clear.
            SimScalar arrived = wall.Radius + enemy.Radius - Tuning.FiresweepPushSlack
                - Vec2.Dot(enemy.Position - wall.Position, bearing);
            if (arrived <= SimScalar.Zero)
            {
                continue;
            }
            EnemyAi.Interrupt(world, enemy, AiTrigger.Moved);
            Vec2 moved = Collision.MoveCircleAmong(world.Room, enemy.Position, bearing * arrived,
                enemy.Radius, blockers, playerBodies, RoomSolids.EnemySolids(world));
            // The wind-up is moved only when the collision move actually shifted the enemy.
            if (moved != enemy.Position)
            {
                enemy.Position = moved;
                EnemySystem.MoveWindUp(world, enemy);
            }
        }
    }

    /// <summary>Whether any rider wall is still sweeping across the room.</summary>
    internal static bool Sweeping(SimWorld world)
    {
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState e = world.Effects[i];
            if (!e.Dead && e.Body == Body.Zone && e.Speed <= SimScalar.Zero && e.Velocity != Vec2.Zero)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a sweeping rider wall is carrying this enemy.</summary>
    internal static bool Carried(SimWorld world, EnemyState enemy)
        => CarryVelocity(world, enemy) != Vec2.Zero;

    /// <summary>
    /// The velocity of the first sweeping rider wall that has this enemy in its span and
    /// not behind it; zero when none does or the enemy cannot be moved.
    /// </summary>
    internal static Vec2 CarryVelocity(SimWorld world, EnemyState enemy)
    {
        if (!enemy.Targetable || Knockback.Immune(enemy))
        {
            return Vec2.Zero;
        }

        SimScalar dt = Tuning.TickSeconds;
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState wall = world.Effects[i];
            if (wall.Dead || wall.Body != Body.Zone || wall.Speed > SimScalar.Zero || wall.Velocity == Vec2.Zero)
            {
                continue;
            }
            // This rebuilds the wall's position before this tick's step, so the "behind" test
            // matches the one Sweep uses.
            Vec2 before = wall.Position - wall.Velocity * dt;
            if (Vec2.Dot(enemy.Position - before, wall.Velocity.Normalized()) < SimScalar.Zero)
            {
                continue;
            }
            Capsule span = wall.Shape;
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            if (Geometry.Overlaps(in span, in body, out _))
            {
                return wall.Velocity;
            }
        }
        return Vec2.Zero;
    }

    /// <summary>
    /// Whether a rider wall has stopped short of the room's end: a solid edge its span has
    /// come to head-on will not let it pass. Edges it meets at a slant turn its bearing
    /// along them instead.
    /// </summary>
    private static bool SweepBlocked(RoomShape room, EffectState wall, SimScalar dt)
    {
        Vec2 step = wall.Velocity * dt;
        // Only a share of each half-span is sampled, so the wall's outer ends can overlap solids
        // without stopping it.
        Vec2 half = wall.LineHalf * SweepBlockedShare;
        int samples = SimMath.Max(1, (int)SimMath.Ceiling(
            half.Length * SimScalar.Two / (wall.Radius * SimScalar.Half)));
        Vec2 bearing = wall.Velocity;
        for (int i = 0; i <= samples; i++)
        {
            Vec2 point = wall.Position - half + half * (SimScalar.Two * i / samples);
            // Sample points already inside an outer wall are skipped, so the span's ends resting
            // in solids do not stop it.
            if (Inside(room, point))
            {
                continue;
            }
            for (int w = 0; w < room.OuterCount; w++)
            {
                if (!Geometry.CircleOverlapsBox(point + step, wall.Radius, room.Walls[w], out Vec2 normal)
                    || Seam(room, point + step, w))
                {
                    continue;
                }
                // The wall stops only when a wall normal opposes the step by more than
                // SweepStopCosine of its length. Shallower contacts instead take away the inward
                // part of the bearing.
                if (Vec2.Dot(normal.Normalized(), step) < -SweepStopCosine * step.Length)
                {
                    return true; // it refuses this much of a step head-on: it has come to the edge
                }
                SimScalar into = Vec2.Dot(normal.Normalized(), bearing);
                if (into < SimScalar.Zero)
                {
                    bearing -= normal.Normalized() * into; // it slides along
                }
            }
        }

        if (room.Bound != null)
        {
            for (int i = 0; i <= samples; i++)
            {
                Vec2 point = wall.Position - half + half * (SimScalar.Two * i / samples);
                if (!room.BodyBeyondBound(point + step, wall.Radius))
                {
                    continue;
                }
                Vec2 normal = point + step - room.Bound.Value.Centre;
                if (normal.LengthSquared <= SimScalar.Zero)
                {
                    continue;
                }
                // The normal is reversed and scaled to unit length, so it points inward from the
                // circular bound toward its centre.
                normal *= -SimScalar.One / normal.Length;
                if (Vec2.Dot(normal, step) < -SweepStopCosine * step.Length)
                {
                    return true;
                }
                SimScalar into = Vec2.Dot(normal, bearing);
                if (into < SimScalar.Zero)
                {
                    bearing -= normal * into;
                }
            }
        }
        // The bearing may have been slid along walls or the bound. Speed is not renormalised, so
        // sliding slows the wall.
        wall.Velocity = bearing;
        return false;
    }

    /// <summary>
    /// Whether the point of an outer wall nearest to a centre also lies in another outer
    /// wall: a seam between two walls, which does not block a sweep.
    /// </summary>
    private static bool Seam(RoomShape room, Vec2 centre, int index)
    {
        Box box = room.Walls[index];
        Vec2 contact = new Vec2(SimMath.Clamp(centre.X, box.Min.X, box.Max.X), SimMath.Clamp(centre.Y, box.Min.Y, box.Max.Y));
        for (int i = 0; i < room.OuterCount; i++)
        {
            if (i == index)
            {
                continue;
            }
            Box other = room.Walls[i];
            if (contact.X >= other.Min.X && contact.X <= other.Max.X
                && contact.Y >= other.Min.Y && contact.Y <= other.Max.Y)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a point lies strictly inside any of the outer walls.</summary>
    private static bool Inside(RoomShape room, Vec2 point)
    {
        for (int i = 0; i < room.OuterCount; i++)
        {
            Box w = room.Walls[i];
            if (point.X > w.Min.X && point.X < w.Max.X && point.Y > w.Min.Y && point.Y < w.Max.Y)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The radius a meteor pulls within: the caster's Polarity, scaled by the meteor's
    /// radius against its ability's base radius.
    /// </summary>
    internal static SimScalar PolarityRadius(SimWorld world, EffectState meteor)
        => CastingSystem.Facet(world, meteor.OwnerId, FacetId.Polarity)
            * meteor.Radius / AbilityCatalog.Get(AbilityId.Meteor).Radius;

    /// <summary>
    /// Marks the enemies a meteor will pull: every targetable enemy that can be moved and
    /// stands within its Polarity radius.
    /// </summary>
    internal static void MarkMeteorTargets(SimWorld world, EffectState meteor)
    {
        SimScalar radius = PolarityRadius(world, meteor);
        if (radius <= SimScalar.Zero)
        {
            return; // no polarity: nothing to pull
        }
        SimScalar reachSquared = radius * radius;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!enemy.Targetable || Knockback.Immune(enemy))
            {
                continue;
            }
            if ((enemy.Position - meteor.Position).LengthSquared <= reachSquared)
            {
                meteor.HitEnemies.Add(enemy.Id);
            }
        }
    }

    private static void PullMeteorTargets(SimWorld world, EffectState meteor)
    {
        int age = world.Tick - meteor.StartTick;
        // The pull lasts the first six ticks of the meteor. Targets are the ones marked in
        // HitEnemies, so with none marked nothing happens.
        if (age < 0 || age >= 6 || meteor.HitEnemies.Count == 0)
        {
            return;
        }

        var targets = world.Query.MeteorTargets;
        Collision.Body[] playerBodies = EnemySystem.PlayerBodies(world, out int playerCount, true, false);
        int enemyCount = world.Enemies.Count;
        int bodyCount = playerCount + enemyCount;
        Collision.Body[] blockers = world.Query.MeteorBlockers;
        if (blockers.Length < bodyCount)
        {
            // The shared buffer grows to at least twice its old size, so later ticks rarely
            // reallocate. It is reused across ticks.
            world.Query.MeteorBlockers = blockers = new Collision.Body[SimMath.Max(bodyCount, blockers.Length * 2)];
        }
        Array.Copy(playerBodies, blockers, playerCount);
        int blockerIndex = playerCount;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (enemy.Targetable)
            {
                if (meteor.HitEnemies.Contains(enemy.Id) && !Knockback.Immune(enemy))
                {
                    targets.Add((enemy, blockerIndex, (enemy.Position - meteor.Position).LengthSquared));
                }
                // Every targetable enemy becomes a blocker, including the ones being pulled.
                // `index` remembers each target's slot so the slot can follow the enemy after it
                // moves.
                blockers[blockerIndex++] = new Collision.Body(enemy.Position, enemy.Radius);
            }
        }

        if (targets.Count == 0)
        {
            return;
        }
        // Nearest first, then by id.
        targets.Sort((a, b) =>
        {
            int byDistance = a.Item3.CompareTo(b.Item3);
            return byDistance != 0 ? byDistance : a.Item1.Id.CompareTo(b.Item1.Id);
        });
        IReadOnlyList<Obb> walls = RoomSolids.EnemySolids(world);
        foreach ((EnemyState enemy, int index, _) in targets)
        {
            Vec2 goal = (meteor.Position - enemy.Position)
                * (((SimScalar)2) * Knockback.Factor(enemy) / (SimScalar)(6 - age + 1));
            if (goal == Vec2.Zero)
            {
                continue;
            }
            EnemyAi.Interrupt(world, enemy, AiTrigger.Moved);
            Vec2 moved = Collision.MoveCircleAmong(world.Room, enemy.Position, goal, enemy.Radius,
                blockers, blockerIndex, walls);
            // A move is kept only if it ended nearer the meteor. A deflection that would push the
            // enemy away is dropped.
            if ((moved - meteor.Position).LengthSquared < (enemy.Position - meteor.Position).LengthSquared)
            {
                enemy.Position = moved;
                blockers[index].Position = moved;
                EnemySystem.MoveWindUp(world, enemy);
            }
        }
        // The list is shared query scratch and must be left empty for the next use.
        targets.Clear();
    }

    /// <summary>
    /// Turns a Lightning Orb at the Seeking rate toward the aim its pack search picks,
    /// re-aiming every six ticks. With nothing to aim at, the orb holds straight.
    /// </summary>
    private static void SteerOrb(SimWorld world, EffectState orb, SimScalar dt)
    {
        SimScalar rate = CastingSystem.Facet(world, orb.OwnerId, FacetId.Seeking);
        if (rate <= SimScalar.Zero)
        {
            return;
        }

        Vec2 heading = orb.Velocity.Normalized();
        // Re-aiming runs on ticks divisible by six from the start, including tick zero. Between
        // re-aims, the orb keeps turning toward the last aim.
        if ((world.Tick - orb.StartTick) % 6 == 0)
        {
            orb.Direction = SeekPack(world, orb, heading, rate);
        }

        if (orb.Direction != Vec2.Zero)
        {
            orb.Velocity = EnemySystem.TurnToward(heading, orb.Direction, rate * dt) * orb.Speed;
        }
    }

    /// <summary>
    /// The pack search: among the targetable enemies inside the cone of <paramref name="rate"/>
    /// degrees either side of the heading, the one with the most targetable enemies within the
    /// orb's radius of it, then the one best aligned with the heading, then the lowest id. The aim
    /// is the unit vector toward the centre of that pack; zero when there is none.
    /// </summary>
    private static Vec2 SeekPack(SimWorld world, EffectState orb, Vec2 heading, SimScalar rate)
    {
        SimScalar cosine = SimMath.Cos(rate * SimMath.Pi / 180);
        Vec2 aim = Vec2.Zero;
        int bestCount = 0;
        SimScalar bestAlignment = cosine;
        int bestId = 0;
        foreach (EnemyState enemy in world.Enemies)
        {
            Vec2 to = enemy.Position - orb.Position;
            if (!enemy.Targetable || to == Vec2.Zero)
            {
                continue;
            }
            SimScalar alignment = Vec2.Dot(heading, to.Normalized());
            if (alignment < cosine)
            {
                continue;
            }
            List<EnemyState> pack = HitSystem.Within(world, enemy.Position, orb.Radius);
            int count = pack.Count;
            Vec2 sum = Vec2.Zero;
            foreach (EnemyState member in pack)
            {
                sum += member.Position;
            }
            // The list is pooled query scratch and goes back before the next search.
            world.Query.Enemies.Return(pack);
            // Most members first, then best aligned, then lowest id.
            if (count < bestCount || (count == bestCount && (alignment < bestAlignment
                || (alignment == bestAlignment && enemy.Id > bestId))))
            {
                continue;
            }
            Vec2 towardPack = sum / (SimScalar)count - orb.Position;
            aim = towardPack == Vec2.Zero ? to.Normalized() : towardPack.Normalized();
            bestCount = count;
            bestAlignment = alignment;
            bestId = enemy.Id;
        }
        return aim;
    }

    /// <summary>
    /// This tick's step for a projectile: its speed's worth, kept within what is left of
    /// its travel budget.
    /// </summary>
    internal static SimScalar ProjectileStep(SimWorld world, EffectState effect)
    {
        SimScalar step = effect.Speed * Tuning.TickSeconds;

        if (UsesBoltFacets(effect))
        {
            return SimMath.Min(step, ProjectileTravelLeft(world, effect, AbilityCatalog.Bolt));
        }

        if (AbilityCatalog.TryGet(effect.Source, out AbilityDef def) && def.Reach > SimScalar.Zero)
        {
            step = SimMath.Min(step, ProjectileTravelLeft(world, effect, def));
        }

        return step;
    }

    /// <summary>True for projectiles that fly with the bolt's facets: bolts and ice effigy bolts.</summary>
    internal static bool UsesBoltFacets(EffectState effect)
        => effect.Body == Body.Projectile
            && (effect.Source == AbilityId.Bolt
                || effect.Source == AbilityId.IceEffigy);

    /// <summary>The tick a projectile's flight is counted from: one after launch for forked and effigy bolts.</summary>
    private static int ProjectileFirstFlightTick(EffectState effect)
        => effect.StartTick + (UsesBoltFacets(effect) && (effect.Forked || effect.Source == AbilityId.IceEffigy) ? 1 : 0);

    /// <summary>
    /// Whatever part of this projectile's travel budget has not been spent by this tick:
    /// the catalogue's per-cast travel, keyed on the projectile's own radius -- or, for
    /// a forked bolt, the length it was launched with -- less Speed times the ticks
    /// travelled so far, floored at zero.
    /// </summary>
    internal static SimScalar ProjectileTravelLeft(SimWorld world, EffectState effect, AbilityDef ability)
    {
        SimScalar total = UsesBoltFacets(effect) && effect.Forked
            ? effect.Length
            : ability.TravelBudget(effect.Radius);
        int travelled = SimMath.Max(0, world.Tick - ProjectileFirstFlightTick(effect));
        // For example, with total 10, a step of 2 and 3 ticks flown, 4 is left. The result is
        // never below zero.
        return SimMath.Max(SimScalar.Zero, total - travelled * (effect.Speed * Tuning.TickSeconds));
    }

    /// <summary>
    /// Moves a projectile its step, stopping at the first wall it hits; such a hit ends
    /// it this tick.
    /// </summary>
    internal static void MoveProjectile(SimWorld world, EffectState effect, SimScalar step)
    {
        effect.PreviousPosition = effect.Position;
        Vec2 goal = effect.Position + effect.Direction * step;
        effect.EndsThisTick = Collision.SweepHitsWall(world.Room, effect.Position, goal,
            effect.Radius, out Vec2 end, leaveWallsItStartsIn: true,
            solids: RoomSolids.Live(world));
        effect.Position = end;
    }

    /// <summary>
    /// Picks the bolt's target: among the targetable enemies it has not hit yet, within
    /// the travel it has left and inside its Homing cone, the one best aligned with its
    /// homing heading, then the nearest, then the lowest id. With no candidate the bolt
    /// keeps no target.
    /// </summary>
    internal static void LockBoltTarget(SimWorld world, EffectState bolt, SimScalar spentThisTick = default)
    {
        AbilityDef ability = AbilityCatalog.Get(AbilityId.Bolt);
        // spentThisTick lets a caller account for a step already taken this tick.
        SimScalar reach = ProjectileTravelLeft(world, bolt, ability) - spentThisTick;
        bolt.HomingTargetId = 0;
        if (reach <= SimScalar.Zero)
        {
            return; // no flight left for a target to be worth turning for
        }
        // The Homing facet is treated as degrees, so its cosine is the cone's half-angle limit.
        // bestAlignment starts at that cosine, so an enemy outside the cone can never win.
        SimScalar cosine = SimMath.Cos(CastingSystem.Facet(world, bolt.OwnerId, FacetId.Homing) * SimMath.Pi / HomingDegreesPerSecond); // the cone's cosine

        EnemyState best = null;
        SimScalar bestAlignment = cosine;
        SimScalar bestDistance = SimScalar.MaxValue;
        foreach (EnemyState enemy in world.Enemies)
        {
            if (!HomingCandidate(bolt, enemy, reach, cosine, out SimScalar alignment, out SimScalar distance))
            {
                continue;
            }
            // Best aligned first, then nearest, then lowest id.
            if (alignment < bestAlignment)
            {
                continue;
            }
            if (alignment == bestAlignment && (distance > bestDistance || (distance == bestDistance && best != null && enemy.Id > best.Id)))
            {
                continue;
            }
            best = enemy;
            bestAlignment = alignment;
            bestDistance = distance;
        }
        bolt.HomingTargetId = best != null ? best.Id : 0;
    }

    private static bool HomingCandidate(
        EffectState bolt, EnemyState enemy, SimScalar reach, SimScalar cosine,
        out SimScalar alignment, out SimScalar distance)
    {
        alignment = distance = SimScalar.Zero;
        if (!enemy.Targetable || bolt.HitEnemies.Contains(enemy.Id))
        {
            return false;
        }

        Vec2 to = enemy.Position - bolt.Position;
        SimScalar pickupRadius = reach + enemy.Radius + bolt.Radius;
        // This is a cheap per-axis box reject before the square root, with one raw unit of slack.
        // The dot test also rejects enemies behind the bolt.
        SimScalar passTolerance = pickupRadius + SimScalar.FromRaw(65536L);
        if (SimMath.Abs(to.X) > passTolerance || SimMath.Abs(to.Y) > passTolerance
            || Vec2.Dot(bolt.Direction, to) <= SimScalar.Zero)
        {
            return false;
        }

        distance = to.Length;
        // A zero distance is rejected so the division below cannot divide by zero.
        if (distance <= SimScalar.Zero || distance > pickupRadius)
        {
            return false;
        }
        alignment = Vec2.Dot(bolt.HomingHeading, to / distance);
        return alignment >= cosine;
    }

    /// <summary>
    /// Turns the locked bolt a little toward its target this tick, at the homing rate.
    /// A target that is gone or no longer targetable is dropped, and the bolt flies straight.
    /// </summary>
    internal static void SteerBolt(SimWorld world, EffectState bolt, SimScalar time)
    {
        if (bolt.HomingTargetId == 0)
        {
            return;
        }
        EnemyState target = world.FindEnemy(bolt.HomingTargetId);
        if (target == null || !target.Targetable)
        {
            bolt.HomingTargetId = 0;
            return;
        }
        bolt.Direction = EnemySystem.TurnToward(
            bolt.Direction, (target.Position - bolt.Position).Normalized(),
            HomingDegreesPerSecond * time);
    }

    /// <summary>
    /// Flies an orb's step: whichever of the room's bound or a wall it meets first stops
    /// it there and ends it.
    /// </summary>
    private static void FlyOrb(SimWorld world, EffectState orb, Vec2 move)
    {
        bool hitsWall = Collision.FirstWallEntry(world.Room, orb.Position, move, out SimScalar wallAt,
            out bool owned, out bool uncovered,
            radius: Tuning.OrbCollisionRadius, outerOnly: true);
        if (Collision.FirstBoundEntry(world.Room, orb.Position, move, Tuning.OrbCollisionRadius,
            out SimScalar boundAt, out Vec2 normal))
        {
            // When the bound is met first, the orb stops on it. Otherwise a wall hit, if any,
            // decides below.
            if (!hitsWall || boundAt < wallAt)
            {
                orb.Position += move * boundAt;
                orb.End(EndReason.Wall);
                return;
            }
        }
        if (!hitsWall)
        {
            orb.Position += move;
        }
        else
        {
            orb.Position += move * wallAt;
            orb.End(EndReason.Wall);
        }
    }

    /// <summary>
    /// An orb's per-tick work: under Discharge, a burst at this place on each charge
    /// interval; the charged trail laid along the step just flown; and its detonation
    /// if it hit a wall.
    /// </summary>
    private static void LightningOrb(SimWorld world, EffectState orb, Vec2 from)
    {
        int age = world.Tick - orb.StartTick;
        int interval = Tuning.Ticks(Tuning.DischargeInterval);
        SimScalar discharge = CastingSystem.Facet(world, orb.OwnerId, FacetId.Discharge);
        // With age > 0, the orb never bursts on its launch tick. It fires on every interval tick
        // after that.
        if (discharge > SimScalar.Zero && age > 0 && age % interval == 0)
        {
            OrbBurst(world, orb, discharge, Tuning.DischargeRadius);
        }

        ChargedTrail(world, orb, from);
        if (orb.EndReason == EndReason.Wall)
        {
            Detonate(world, orb);
        }
    }

    /// <summary>
    /// An orb's end under Detonation: a last trail segment and a burst at its place.
    /// </summary>
    private static void Detonate(SimWorld world, EffectState orb)
    {
        SimScalar charge = CastingSystem.Facet(world, orb.OwnerId, FacetId.Detonation);
        if (charge <= SimScalar.Zero)
        {
            return;
        }

        ChargedTrail(world, orb, orb.Position, terminal: true);
        OrbBurst(world, orb, charge, Tuning.DetonationRadius);
    }

    /// <summary>
    /// An instant burst at the orb's place, its radius and damage scaled by the orb's own
    /// against the ability's base, attributed to the orb's caster.
    /// </summary>
    private static void OrbBurst(SimWorld world, EffectState orb, SimScalar damage, SimScalar radius)
    {
        AbilityDef def = AbilityCatalog.Get(AbilityId.LightningOrb);
        world.AddEffect(new EffectState
        {
            Source = AbilityId.LightningOrb, Element = orb.Element,
            Body = Body.Burst, OwnerId = orb.OwnerId,
            Position = orb.Position, PreviousPosition = orb.Position,
            Radius = radius * (orb.Radius / def.Radius),
            Damage = damage * (orb.Damage / def.Damage), DamageIncreased = orb.DamageIncreased,
            CastSlot = orb.CastSlot,
            StartTick = world.Tick, FireTick = world.Tick, EndTick = world.Tick,
        });
    }

    /// <summary>
    /// Lightning along the step just flown: a trail segment from where the orb was to
    /// where it is, lasting a short while after the orb passes.
    /// </summary>
    private static void ChargedTrail(SimWorld world, EffectState orb, Vec2 from, bool terminal = false)
    {
        SimScalar charge = CastingSystem.Facet(world, orb.OwnerId, FacetId.ChargedTrail);
        if (charge <= SimScalar.Zero)
        {
            return;
        }

        // The live segment is stretched to the orb; a new one is laid only when there is
        // none, when the orb has turned a corner, or when the orb ends.
        EffectState trail = world.FindEffect(orb.TrailId);
        bool readyToExtend = trail != null && !trail.Dead;
        Vec2 beforeStep = orb.Position - from;
        if (readyToExtend
            && beforeStep != Vec2.Zero && trail.StartTick < world.Tick)
        {
            Vec2 line = from - (trail.Position - trail.LineHalf);
            if (line != Vec2.Zero
                && Vec2.Dot(beforeStep.Normalized(), line.Normalized()) < Tuning.ChargedTrailBendCosine)
            {
                // The orb turned a real corner at this place: stretching the line now
                // would bridge the bend with a straight cut. A fresh segment starts at the
                // corner instead.
                readyToExtend = false;
            }
        }
        if (!readyToExtend || terminal)
        {
            // Carries the old segment's hit timing over, floored at the current tick.
            int nextHit = trail == null || trail.Dead ? world.Tick : SimMath.Max(trail.NextHitTick, world.Tick);
            AbilityDef def = AbilityCatalog.Get(AbilityId.LightningOrb);
            trail = world.AddEffect(new EffectState
            {
                Source = AbilityId.LightningOrb, Element = orb.Element,
                Body = Body.Zone, OwnerId = orb.OwnerId,
                Position = from, PreviousPosition = from,
                Radius = terminal ? Tuning.DetonationRadius * (orb.Radius / def.Radius) : orb.Radius,
                Damage = charge * Tuning.AreaTickInterval * (orb.Damage / def.Damage),
                DamageIncreased = orb.DamageIncreased, CastSlot = orb.CastSlot,
                CastGroup = orb.Id, Forked = terminal,
                TickIntervalTicks = Tuning.Ticks(Tuning.AreaTickInterval), NextHitTick = nextHit,
                StartTick = world.Tick,
            });
            if (!terminal)
            {
                orb.TrailId = trail.Id;
            }
        }
        Vec2 tail = trail.Position - trail.LineHalf;
        trail.LineHalf = (orb.Position - tail) / 2;
        trail.Position = tail + trail.LineHalf;
        // Every stretch pushes the segment's expiry ChargedTrailSeconds past now.
        trail.EndTick = world.Tick + Tuning.Ticks(Tuning.ChargedTrailSeconds);
    }

    /// <summary>
    /// Shortens a charged trail segment from its tail, one share per tick, as its oldest
    /// part runs out of time.
    /// </summary>
    private static void TrimTrail(SimWorld world, EffectState zone)
    {
        int life = Tuning.Ticks(Tuning.ChargedTrailSeconds);
        int birth = world.Tick - life;
        if (birth < zone.StartTick)
        {
            return;
        }
        // count is the number of ticks until the tail's remaining life runs out. Moving the tail
        // 1/count toward the tip each tick shortens the segment evenly to nothing at expiry. At
        // count ≤ 1 the segment is left as it is.
        int count = zone.EndTick - life - (birth - 1);
        if (count <= 1)
        {
            return;
        }
        Vec2 tip = zone.Position + zone.LineHalf;
        Vec2 tail = zone.Position - zone.LineHalf;
        tail += (tip - tail) / count;
        zone.LineHalf = (tip - tail) / 2;
        zone.Position = tail + zone.LineHalf;
    }

    /// <summary>
    /// Whether any live orb in the world has a Magnetic facet.
    /// </summary>
    internal static bool AnyMagnetic(SimWorld world)
    {
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState e = world.Effects[i];
            if (!e.Dead && e.IsOrb && CastingSystem.Facet(world, e.OwnerId, FacetId.Magnetic) > SimScalar.Zero)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// How far this enemy is pulled this tick toward the nearest live orb whose Magnetic
    /// reach covers it, scaled by its knockback factor and capped at the distance to the
    /// orb. Zero when no orb is close enough to draw it.
    /// </summary>
    internal static Vec2 MagneticStep(SimWorld world, EnemyState enemy)
    {
        if (!enemy.Targetable || Knockback.Immune(enemy))
        {
            return Vec2.Zero;
        }

        AbilityDef def = AbilityCatalog.Get(AbilityId.LightningOrb);
        EffectState nearest = null;
        SimScalar nearestDistance = SimScalar.MaxValue;
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState e = world.Effects[i];
            if (e.Dead || !e.IsOrb)
            {
                continue;
            }
            // The reach scales with the orb's radius against the base radius. Distances below are
            // compared squared.
            SimScalar radius = CastingSystem.Facet(world, e.OwnerId, FacetId.Magnetic) * (e.Radius / def.Radius);
            if (radius <= SimScalar.Zero)
            {
                continue;
            }
            SimScalar distance = (e.Position - enemy.Position).LengthSquared;
            SimScalar reach = radius + enemy.Radius;
            if (distance <= reach * reach && distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = e;
            }
        }

        if (nearest == null)
        {
            return Vec2.Zero;
        }
        Vec2 toOrb = nearest.Position - enemy.Position;
        SimScalar pull = CastingSystem.FacetB(world, nearest.OwnerId, FacetId.Magnetic) * Knockback.Factor(enemy);
        // The pull is capped at the distance to the orb, so the enemy can never be carried past
        // the orb's centre.
        return toOrb.Normalized() * SimMath.Min(toOrb.Length, pull * Tuning.TickSeconds);
    }

    /// <summary>
    /// A glacial field's end under Flash Freeze: every living enemy still inside the field
    /// is frozen. Fired once, the tick the field expires.
    /// </summary>
    private static void FlashFreeze(SimWorld world, EffectState field)
    {
        if (field.Source != AbilityId.GlacialField || field.Body != Body.Zone)
        {
            return;
        }
        SimScalar flash = CastingSystem.Facet(world, field.OwnerId, FacetId.FlashFreeze);
        if (flash <= SimScalar.Zero)
        {
            return;
        }

        Capsule area = field.Shape;
        for (int i = 0; i < world.Enemies.Count; i++)
        {
            EnemyState enemy = world.Enemies[i];
            if (!enemy.Alive)
            {
                continue;
            }
            Capsule body = Capsule.Circle(enemy.Position, enemy.Radius);
            if (Geometry.Overlaps(in area, in body, out _))
            {
                StatusSystem.FreezeFor(world, enemy, field.OwnerId, flash);
            }
        }
    }

    /// <summary>
    /// A flame wall's backdraft on its time-out: a burst of its own at its own place,
    /// sized by the caster's Backdraft. Fired once, the tick the wall expires.
    /// </summary>
    private static void Backdraft(SimWorld world, EffectState wall)
    {
        if (wall.Source != AbilityId.FlameWall || wall.Body != Body.Zone)
        {
            return;
        }
        if (!Builds.SheetFor(world, wall.OwnerId).Has(RuleId.Backdraft))
        {
            return;
        }

        AbilityDef def = AbilityCatalog.Get(AbilityId.FlameWall);
        world.AddEffect(new EffectState
        {
            Source = AbilityId.FlameWall, Element = wall.Element,
            Body = Body.Burst, OwnerId = wall.OwnerId,
            Position = wall.Position, PreviousPosition = wall.Position,
            LineHalf = wall.LineHalf,
            Radius = wall.Radius + Tuning.BackdraftRadius * (wall.Radius / def.Radius),
            Damage = CastingSystem.Facet(world, wall.OwnerId, FacetId.Backdraft) * (wall.Damage / def.Damage),
            DamageIncreased = wall.DamageIncreased,
            CastSlot = wall.CastSlot,
            StartTick = world.Tick, FireTick = world.Tick, EndTick = world.Tick,
        });
    }
}
