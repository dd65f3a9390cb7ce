/*
 * Runs an ability whose fire orbs circle their caster and can be thrown or turned into waves. Cast
 * keeps one OrbitState per caster and, when Slingshot is not in play, a recast only extends its
 * end. Step moves the unthrown orbs around the owner each tick and hits targets in reach, using
 * per-orb marks that expire after one revolution. Launch turns the remaining orbs into projectiles
 * spread around the aim, either on recast or when a Slingshot orbit expires. DashEnded turns them
 * into Burst effects, which AdvanceFireDance widens over nine ticks. Thrown orbs are bits in
 * ThrownMask, and an orbit stops being live once every bit is set.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    public static class OrbitSystem
    {
        /// <summary>
        /// Full width of the wave's arc. AdvanceFireDance turns half of it to each side of the
        /// wave's direction.
        /// </summary>
        public const int FireDanceArcDegrees = 120;

        public const int FireDanceTravel = 4;

        /// <summary>The mask with every one of the caster's orbs thrown.</summary>
        private static int AllThrown(OrbitState orbit)
        {
            // One bit per orb: 3 orbs give (1 << 3) - 1 = 7, binary 111.
            return (1 << orbit.OrbCount) - 1;
        }

        internal static void Cast(SimWorld world, PlayerState caster, int slot, AbilityDef def)
        {
            StatSheet sheet = Builds.SheetFor(world, caster.Id);
            StatContext ability = new StatContext(def.Element, def.Id, slot, ReactedState.None, StatusKind.None);

            OrbitState before = OwnedBy(world, caster.Id);
            // Only when neither the existing orbit nor the sheet has Slingshot does a recast just
            // move EndTick. Otherwise any old orbit is removed and a new one is built.
            if (before != null && !before.Slingshot && !sheet.Has(RuleId.Slingshot))
            {
                // Recasting extends the orbs already circling.
                before.EndTick = world.Tick + Tuning.Ticks(def.Duration);
                return;
            }
            RemoveOwnedBy(world, caster.Id);

            SimScalar damage = sheet.Value(StatId.Damage, def.Damage, in ability);

            // OrbCount is 3 plus the Corona facet rounded half to even, so 1.5 and 2.5 both add 2.
            // Slingshot is stored so Step knows to launch the orbs when the orbit expires.
            world.Orbits.Add(new OrbitState
            {
                Id = world.NextId(),
                OwnerId = caster.Id,
                CastSlot = slot,
                StartTick = world.Tick,
                EndTick = world.Tick + Tuning.Ticks(def.Duration),
                OrbCount = 3 + (int)SimMath.Round(CastingSystem.Facet(world, caster.Id, FacetId.Corona), MidpointRounding.ToEven),
                Slingshot = sheet.Has(RuleId.Slingshot),
                Damage = damage,
                DamageIncreased = sheet.Increased(StatId.Damage, in ability),
                HitRadius = def.Radius * sheet.Value(StatId.Area, SimScalar.One, in ability),
            });
        }

        /// <summary>
        /// Recasting while orbs are circling throws them, the lead one toward the aim.
        /// </summary>
        internal static bool TryRecast(SimWorld world, PlayerState caster, int slot)
        {
            if (!RecastRules.Available(world, caster, slot))
            {
                return false;
            }
            // The orbit is removed right after launching, so Step never sees it again.
            OrbitState orbit = OwnedBy(world, caster.Id);
            Launch(world, orbit, caster);
            world.Orbits.Remove(orbit);
            return true;
        }

        private static void Launch(SimWorld world, OrbitState orbit, PlayerState owner)
        {
            AbilityDef def = AbilityCatalog.Get(AbilityId.CinderOrbit);
            StatSheet sheet = Builds.SheetFor(world, owner.Id);
            StatContext ability = new StatContext(def.Element, def.Id, orbit.CastSlot, ReactedState.None, StatusKind.None);
            SimScalar slingDamage = sheet.Value(StatId.Damage, CastingSystem.Facet(world, owner.Id, FacetId.Slingshot), in ability);
            SimScalar slingRadius = Tuning.SlingshotRadius * sheet.Value(StatId.Area, SimScalar.One, in ability);
            SimScalar shove = CastingSystem.Facet(world, owner.Id, FacetId.HeatShove);
            Vec2 toAim = owner.AimPoint - owner.Position;
            // Uses the owner's facing when the aim point lies within the raw threshold of the
            // owner.
            Vec2 aim = toAim.LengthSquared > SimScalar.FromRaw(429496) ? toAim.Normalized() : owner.Facing;
            // The lead orb goes straight at the aim, and Heading spreads the others evenly around
            // the circle from it.
            int lead = LeadOrb(orbit, world.Tick, owner.Position, aim);

            for (int orb = 0; orb < orbit.OrbCount; orb++)
            {
                if (Thrown(orbit, orb))
                {
                    continue;
                }

                // Every unthrown orb gets its bit set here, so after a launch the mask is full and
                // Live returns false.
                orbit.ThrownMask |= 1 << orb;
                Vec2 heading = Heading(orbit, orb, lead, aim);
                Vec2 spawn = CastingSystem.ProjectileSpawn(world, owner.Position, heading, Tuning.CinderOrbitRadius, Tuning.SlingshotOrbRadius);

                world.Emit(new SimEvent(SimEventType.OrbThrown, orbit.Id, spawn, owner.Id));
                world.AddEffect(new EffectState
                {
                    Source = AbilityId.CinderOrbit,
                    Element = Element.Fire,
                    Body = Body.Projectile,
                    OwnerId = owner.Id,
                    CastSlot = orbit.CastSlot,
                    Position = spawn,
                    PreviousPosition = spawn,
                    Direction = heading,
                    Speed = Tuning.SlingshotSpeed,
                    Radius = Tuning.SlingshotOrbRadius,
                    Damage = slingDamage,
                    DamageIncreased = sheet.Increased(StatId.Damage, in ability),
                    SplashRadius = slingRadius,
                    Knockback = shove,
                    HitsLeft = 1,
                    StartTick = world.Tick,
                    EndTick = world.Tick + Tuning.Ticks(Tuning.SlingshotSeconds),
                });
            }
        }

        internal static void Step(SimWorld world)
        {
            int revolution = Tuning.Ticks(Tuning.CinderRevolutionSeconds);
            // i advances only when the orbit is kept, because RemoveAt shifts the next orbit into
            // index i.
            for (int i = 0; i < world.Orbits.Count;)
            {
                OrbitState orbit = world.Orbits[i];
                PlayerState owner;
                if (!Live(world, orbit, out owner))
                {
                    // An orbit that is no longer live is removed. If it reached EndTick with
                    // Slingshot set and a living owner, its remaining orbs are launched first.
                    if (owner != null && owner.Alive && orbit.Slingshot && world.Tick >= orbit.EndTick)
                    {
                        Launch(world, orbit, owner);
                    }
                    world.Orbits.RemoveAt(i);
                    continue;
                }

                // Marks older than one revolution are dropped, so the same orb can hit a target
                // again after a full turn.
                for (int mark = orbit.Marks.Count - 1; mark >= 0; mark--)
                {
                    if (world.Tick - orbit.Marks[mark].Tick >= revolution)
                    {
                        orbit.Marks.RemoveAt(mark);
                    }
                }

                // A temporary effect stands in for the orbit in hit handling. It shares the
                // orbit's Id and takes each orb's position in turn.
                EffectState carrier = new EffectState
                {
                    Id = orbit.Id,
                    Source = AbilityId.CinderOrbit,
                    Element = Element.Fire,
                    Body = Body.Summon,
                    OwnerId = orbit.OwnerId,
                    CastSlot = orbit.CastSlot,
                    Damage = orbit.Damage,
                    DamageIncreased = orbit.DamageIncreased,
                };
                SimScalar shove = CastingSystem.Facet(world, orbit.OwnerId, FacetId.HeatShove);
                for (int orb = 0; orb < orbit.OrbCount; orb++)
                {
                    if (!Thrown(orbit, orb))
                    {
                        Vec2 position = OrbPosition(orbit, orb, (SimScalar)world.Tick, owner.Position);
                        carrier.Position = position;
                        // Each target is marked before damage so this orb skips it on later ticks.
                        // When DamageObject returns false, the target is handled as an enemy and
                        // is pushed away from the owner if it survives.
                        foreach (DamageTargets.Target target in DamageTargets.Within(world, position, orbit.HitRadius))
                        {
                            if (Marked(orbit, orb, target.Id))
                            {
                                continue;
                            }
                            orbit.Marks.Add(new OrbitMark { Orb = orb, EnemyId = target.Id, Tick = world.Tick });
                            if (!target.DamageObject(world, orbit.Damage))
                            {
                                HitOrb(world, carrier, target.Enemy, orbit.Damage);
                                if (target.Enemy.Alive)
                                {
                                    Knockback.FromPoint(world, target.Enemy, owner.Position, shove);
                                }
                            }
                        }
                    }
                }
                i++;
            }
        }

        private static void HitOrb(SimWorld world, EffectState carrier, EnemyState enemy, SimScalar damage)
        {
            Capsule targetArea = Capsule.Circle(enemy.Position, enemy.Radius);
            // A second lookup, given the first partner's element, is made only when a first
            // partner exists. Two partners make a Conflux hit carrying both values, one partner
            // uses the reaction for fire and its element, and none gives a plain hit.
            Partner partner = Partners.FirstArea(world, carrier, in targetArea, true);
            Partner second = !partner.IsNone
                ? Partners.FirstArea(world, carrier, in targetArea, partner.Element, true)
                : Partner.None;
            if (!second.IsNone)
            {
                HitSystem.Hit(world, carrier, enemy, damage, ReactedState.Conflux, Partners.HitValue(world, in partner), Partners.HitValue(world, in second));
                return;
            }
            if (!partner.IsNone)
            {
                HitSystem.Hit(world, carrier, enemy, damage, ReactionRules.For(carrier.Element, partner.Element), Partners.HitValue(world, in partner));
                return;
            }
            HitSystem.Hit(world, carrier, enemy, damage);
        }

        /// <summary>The wave left by a dash.</summary>
        public static bool IsFireDance(EffectState effect)
        {
            return effect.Source == AbilityId.CinderOrbit && effect.Body == Body.Burst;
        }

        /// <summary>
        /// A dash turns every orb still circling into a wave that travels
        /// outward from it.
        /// </summary>
        internal static void DashEnded(SimWorld world, PlayerState owner)
        {
            OrbitState orbit = OwnedBy(world, owner.Id);
            PlayerState playerOwner;
            // Nothing happens without a live orbit and a positive FireDance facet.
            if (orbit == null || !Live(world, orbit, out playerOwner))
            {
                return;
            }
            SimScalar dance = CastingSystem.Facet(world, owner.Id, FacetId.FireDance);
            if (dance <= SimScalar.Zero)
            {
                return;
            }
            StatContext ability = new StatContext(Element.Fire, AbilityId.CinderOrbit, orbit.CastSlot, ReactedState.None, StatusKind.None);
            StatSheet sheet = Builds.SheetFor(world, owner.Id);
            SimScalar area = sheet.Value(StatId.Area, SimScalar.One, in ability);
            SimScalar start = area * Tuning.FireDanceStartRadius;
            bool launched = false;
            for (int orb = 0; orb < orbit.OrbCount; orb++)
            {
                if (Thrown(orbit, orb))
                {
                    continue;
                }
                launched = true;
                // Each unthrown orb becomes a Burst whose Position sits start behind the orb along
                // the outward direction, with Radius start, so the band begins at the orb and
                // reaches 4 times area further over nine ticks. The orbit is left as it was.
                Vec2 center = OrbPosition(orbit, orb, (SimScalar)world.Tick, owner.Position);
                Vec2 direction = (center - owner.Position).Normalized();
                world.AddEffect(new EffectState
                {
                    Source = AbilityId.CinderOrbit,
                    Element = Element.Fire,
                    Body = Body.Burst,
                    OwnerId = owner.Id,
                    Position = center - direction * start,
                    Direction =
                        direction,
                    Radius = start,
                    Length =
                        (SimScalar)4 * area,
                    CastSlot = orbit.CastSlot,
                    Damage = sheet.Value(StatId.Damage, dance, in ability),
                    DamageIncreased = sheet.Increased(StatId.Damage, in ability),
                    HitsOnce = true,
                    Knockback = CastingSystem.Facet(world, owner.Id, FacetId.HeatShove),
                    StartTick = world.Tick,
                    FireTick = world.Tick + 9,
                    EndTick = world.Tick + 9,
                });
            }
            // The event is emitted only if at least one orb became a wave.
            if (launched)
            {
                world.Emit(new SimEvent(
                    SimEventType.FacetMoment, owner.Id, owner.Position, 44,
                    default(SimScalar), Element.None, ReactedState.None, AbilityId.CinderOrbit,
                    StatusKind.None, Element.Fire));
            }
        }

        /// <summary>
        /// Widens the wave by one step each tick and hits what the new band of
        /// its arc reaches.
        /// </summary>
        internal static void AdvanceFireDance(SimWorld world, EffectState pulse)
        {
            int step = world.Tick - pulse.StartTick;
            // outer uses min(step, 9) ninths of Length and inner uses one step less, so each tick
            // covers a new band. Example: Radius 1, Length 4 and step 3 give inner 1 + 4·2/9 ≈
            // 1.89 and outer 1 + 4·3/9 ≈ 2.33.
            SimScalar outer = pulse.Radius + pulse.Length
                * (SimScalar)SimMath.Clamp(step, 0, 9) / (SimScalar)9;
            SimScalar inner = pulse.Radius + pulse.Length
                * (SimScalar)SimMath.Clamp(step - 1, 0, 9) / (SimScalar)9;
            Vec2 leftRay = EnemySystem.Rotate(pulse.Direction, (SimScalar)(-FireDanceArcDegrees / 2));
            Vec2 rightRay = EnemySystem.Rotate(pulse.Direction, (SimScalar)(FireDanceArcDegrees / 2));
            foreach (DamageTargets.Target target in DamageTargets.Within(world, pulse.Position, outer))
            {
                if (!pulse.HitEnemies.Contains(target.Id))
                {
                    Vec2 offset = target.Position - pulse.Position;
                    SimScalar distance = offset.Length;
                    // A target wholly inside the inner edge was in an earlier band.
                    if (distance + target.Radius < inner)
                    {
                        continue;
                    }
                    // A target counts when its centre lies within the arc, meaning its projection
                    // on Direction is at least distance times the projection of the edge ray. It
                    // also counts when its circle touches either edge ray between inner and outer.
                    bool inWave =
                        Vec2.Dot(offset, pulse.Direction) >= distance * Vec2.Dot(leftRay, pulse.Direction)
                        || (offset - Geometry.ClosestPointOnSegment(leftRay * inner, leftRay * outer,
                            offset)).LengthSquared <= target.Radius * target.Radius
                        || (offset - Geometry.ClosestPointOnSegment(rightRay * inner, rightRay * outer,
                            offset)).LengthSquared <= target.Radius * target.Radius;
                    if (!inWave)
                    {
                        continue;
                    }
                    // HitEnemies keeps each target to one hit per wave.
                    pulse.HitEnemies.Add(target.Id);
                    if (!target.DamageObject(world, pulse.Damage))
                    {
                        HitSystem.Hit(world, pulse, target.Enemy, pulse.Damage, target.Position);
                    }
                }
            }

            if (world.Tick >= pulse.EndTick)
            {
                pulse.End(EndReason.Fired);
            }
        }

        internal static bool Live(SimWorld world, OrbitState orbit, out PlayerState owner)
        {
            owner = world.FindPlayer(orbit.OwnerId);
            // An orbit is live only while its owner exists and is alive, the tick is before
            // EndTick, and at least one orb is unthrown.
            return owner != null && owner.Alive && world.Tick < orbit.EndTick &&
                orbit.ThrownMask != AllThrown(orbit);
        }

        private static bool Marked(OrbitState orbit, int orb, int enemyId)
        {
            for (int i = 0; i < orbit.Marks.Count; i++)
            {
                if (orbit.Marks[i].Orb == orb && orbit.Marks[i].EnemyId == enemyId)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Clear(SimWorld world)
        {
            world.Orbits.Clear();
        }

        internal static void RemoveOwnedBy(SimWorld world, int ownerId)
        {
            // Runs backwards so removals don't skip entries.
            for (int i = world.Orbits.Count - 1; i >= 0; i--)
            {
                if (world.Orbits[i].OwnerId == ownerId)
                {
                    world.Orbits.RemoveAt(i);
                }
            }
        }

        public static OrbitState OwnedBy(SimWorld world, int ownerId)
        {
            // Returns the first orbit found for the owner, and Cast keeps at most one per owner.
            for (int i = 0; i < world.Orbits.Count; i++)
            {
                if (world.Orbits[i].OwnerId == ownerId)
                {
                    return world.Orbits[i];
                }
            }
            return null;
        }

        internal static int LeadOrb(OrbitState orbit, int tick, Vec2 centre, Vec2 aim)
        {
            int lead = 0;
            // best starts at -2, below any dot product of two unit vectors, so an orb is always
            // picked when OrbCount is positive. Ties keep the lower index.
            SimScalar best = SimScalar.FromInt(-2);
            for (int orb = 0; orb < orbit.OrbCount; orb++)
            {
                Vec2 offset = OrbPosition(orbit, orb, (SimScalar)tick, centre) - centre;
                SimScalar alignment = Vec2.Dot(offset.Normalized(), aim);
                if (alignment > best)
                {
                    best = alignment;
                    lead = orb;
                }
            }
            return lead;
        }

        internal static Vec2 Heading(OrbitState orbit, int orb, int lead, Vec2 aim)
        {
            // spokes counts positions from the lead around the ring, and aim is rotated by that
            // many equal shares of a full turn. Example: with 3 orbs and lead 1, orb 0 has spokes
            // 2 and is turned two thirds of a turn.
            int spokes = (orb - lead + orbit.OrbCount) % orbit.OrbCount;
            if (spokes == 0)
            {
                return aim;
            }
            SimScalar turn = SimMath.TwoPi * (SimScalar)spokes / (SimScalar)orbit.OrbCount;
            SimScalar c = SimMath.Cos(turn);
            SimScalar s = SimMath.Sin(turn);
            return new Vec2(aim.X * c - aim.Y * s, aim.X * s + aim.Y * c).Normalized();
        }

        public static bool Thrown(OrbitState orbit, int orb)
        {
            return (orbit.ThrownMask & (1 << orb)) != 0;
        }

        public static Vec2 OrbPosition(OrbitState orbit, int orb, SimScalar tick, Vec2 centre)
        {
            // The angle makes one full turn per revolution since StartTick, plus each orb's even
            // share. At StartTick, 3 orbs sit at 0, one third and two thirds of a turn.
            SimScalar angle = SimMath.TwoPi * (tick - (SimScalar)orbit.StartTick) / (SimScalar)Tuning.Ticks(Tuning.CinderRevolutionSeconds)
                + SimMath.TwoPi * (SimScalar)orb / (SimScalar)orbit.OrbCount;
            return centre + new Vec2(SimMath.Cos(angle), SimMath.Sin(angle)) * Tuning.CinderOrbitRadius;
        }
    }
}
