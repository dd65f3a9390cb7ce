using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>
    /// Which abilities a touch-only player aims with and how their crosshair
    /// turns into a target.
    /// </summary>
    public static class TouchTargeting
    {
        /// <summary>
        /// An ability centred on the caster: a self platform always, an area
        /// burst only when it originates on the caster.
        /// </summary>
        public static bool SelfCentred(AbilityDef ability)
        {
            // A self platform counts as self-centred whatever its origin; only an area burst
            // depends on where it originates.
            if (ability.Body == Body.Aura) return true;
            return ability.Body == Body.Burst && ability.Origin == BurstOrigin.Caster;
        }

        /// <summary>
        /// Which abilities fire along a straight line: projectiles, beams, and
        /// platforms that move.
        /// </summary>
        public static bool Directional(AbilityDef ability)
        {
            if (ability.Body == Body.Projectile) return true;
            if (ability.Body == Body.Beam) return true;
            // A platform with zero speed stays put, so it is aimed at a point like any placed
            // ability rather than along a line.
            return ability.Body == Body.Zone && ability.Speed > 0;
        }

        /// <summary>
        /// How far out an ability reaches: its own <see cref="AbilityDef.Reach"/>
        /// when it has one, else the beam's length, a projectile's or platform's
        /// flight, or its maximum range but at least one.
        /// </summary>
        public static SimScalar Range(AbilityDef ability)
        {
            // An explicit reach wins over every derived figure, even for a beam with a length.
            if (ability.Reach > 0) return ability.Reach;
            if (ability.Body == Body.Beam && ability.Length > 0) return ability.Length;
            if ((ability.Body == Body.Projectile || ability.Body == Body.Zone) && ability.Speed > 0 && ability.Duration > 0)
                return ability.Speed * ability.Duration;
            // The floor of one keeps a zero or negative maximum range from collapsing the
            // crosshair onto the caster.
            return SimMath.Max(1, ability.MaxRange);
        }

        /// <summary>
        /// A point along <paramref name="direction"/> at <see cref="Range"/>:
        /// where a straight-line ability's crosshair rests before anything snaps
        /// it to a target.
        /// </summary>
        public static Vec2 Along(Vec2 caster, Vec2 direction, AbilityDef ability)
        {
            direction = direction.Normalized();
            // A zero direction cannot be normalised into a heading, so the crosshair falls back to
            // straight up rather than sitting on the caster.
            if (direction == Vec2.Zero) direction = new Vec2(0, SimScalar.One);
            return caster + direction * Range(ability);
        }

        /// <summary>
        /// Keeps the crosshair where the ability can aim: on the caster for a
        /// self-centred ability, within reach for any other.
        /// </summary>
        public static Vec2 ClampAim(PlayerState caster, AbilityDef ability, Vec2 point)
            => ClampAim(caster.Position, ability, point);

        /// <summary>
        /// The same, from the caster's position alone.
        /// </summary>
        public static Vec2 ClampAim(Vec2 caster, AbilityDef ability, Vec2 point)
        {
            // Any aimed point is discarded here, so a self-centred ability never lands off the
            // caster.
            if (SelfCentred(ability)) return caster;
            Vec2 origin = caster;

            Vec2 offset = point - origin;
            // Straight-line abilities are limited by their derived range; placed ones use only
            // MaxRange, which may be zero and then pins the point to the caster.
            SimScalar range = Directional(ability) ? Range(ability) : ability.MaxRange;
            // Only the distance is capped; the direction from the caster to the point is kept.
            return origin + offset.ClampLength(range);
        }

        /// <summary>
        /// Where an ability with no manual aim would go this frame: the caster
        /// for a self-centred ability, otherwise the nearest targetable enemy in
        /// reach (lowest id on a tie); with no such enemy, along the last
        /// direction for a directional ability or the caster's own position.
        /// </summary>
        public static TouchTarget Resolve(
            SimWorld world, PlayerState caster, AbilityDef ability, Vec2 lastDirection, int previousTargetId)
        {
            Vec2 direction = lastDirection.Normalized();
            // Fallback order is last aim, then facing, then straight up, so a direction is always
            // returned even when both are zero.
            if (direction == Vec2.Zero) direction = caster.Facing.Normalized();
            if (direction == Vec2.Zero) direction = new Vec2(0, SimScalar.One);

            if (SelfCentred(ability)) return new TouchTarget(0, caster.Position, direction);

            SimScalar maxRange = Range(ability);
            EnemyState nearest = null;
            // Distances are compared squared throughout, so this holds a squared length and no
            // square root is taken.
            SimScalar nearestDistance = 0;
            foreach (EnemyState enemy in world.Enemies)
            {
                if (!enemy.Targetable) continue;
                Vec2 offset = enemy.Position - caster.Position;
                SimScalar distance = offset.LengthSquared;
                // Adding the enemy's radius lets an enemy whose edge is in reach count, e.g. range
                // 5 and radius 1 accepts a centre up to 6 away (36 squared).
                SimScalar within = maxRange + enemy.Radius;
                if (distance > within * within) continue;
                // The lower-id tie-break makes the choice independent of the order in which
                // enemies are listed.
                if (nearest == null || distance < nearestDistance
                    || (distance == nearestDistance && enemy.Id < nearest.Id))
                {
                    nearest = enemy;
                    nearestDistance = distance;
                }
            }

            if (nearest == null)
            {
                // Target id 0 marks no enemy; a placed ability with nothing in reach rests on the
                // caster.
                return new TouchTarget(
                    0,
                    Directional(ability) ? Along(caster.Position, direction, ability) : caster.Position,
                    direction);
            }

            // The enemy's centre may lie beyond reach by up to its radius, so the aim point is
            // clamped back within range.
            Vec2 point = ClampAim(caster, ability, nearest.Position);

            Vec2 fromCaster = (nearest.Position - caster.Position).Normalized();
            // An enemy exactly on the caster gives a zero heading, so the earlier fallback
            // direction is kept.
            return new TouchTarget(nearest.Id, point, fromCaster == Vec2.Zero ? direction : fromCaster);
        }
    }
}
