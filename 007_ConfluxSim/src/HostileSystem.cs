/*
 * Moves every live enemy shot one fixed tick and settles what its path meets first. Each shot's
 * step is swept against the walls, and also against barrel solids when the world has barrel spots.
 * The nearest living player, a targeted effigy and the entry into a glacial field owned by a
 * GlacialBastion build are then ranked along the clipped path. Dome entry wins over any contact at
 * or beyond it; otherwise the shot moves to its wall reach and hits the effigy or player, or dies
 * on a wall or at the end of its range. ShardFlew and ShardEnded pass each move and each death on
 * to the warden, catacomb and lich-spin systems.
 */
namespace Conflux.Sim;

internal static class HostileSystem
{
    /// <summary>
    /// Only the first count entries of world.Hostiles are handled, capped at the list size. Dead
    /// shots are skipped but never removed here.
    /// </summary>
    internal static void Advance(SimWorld world, int count)
    {
        SimScalar dt = Tuning.TickSeconds;
        for (int index = 0, limit = SimMath.Min(count, world.Hostiles.Count); index < limit; index++)
        {
            HostileState shot = world.Hostiles[index];
            if (shot.Dead)
                continue;
            // An EndTick of zero or less means the shot has no tick limit. Otherwise it dies on
            // that tick without moving.
            if (shot.EndTick > 0 && world.Tick >= shot.EndTick)
            {
                shot.Dead = true;
                continue;
            }
            // The step is capped at the range left. For example, speed times dt of 2 with range 10
            // and travelled 9 gives a travel of 1.
            SimScalar travel = SimMath.Min(shot.Speed * dt, shot.Range - shot.Travelled);
            Vec2 target = shot.Position + shot.Direction * travel;
            bool blocked = Collision.SweepHitsWall(world.Room, shot.Position, target, shot.Radius, out Vec2 reach, false,
                world.BarrelSpots.Count > 0 ? RoomSolids.EnemySolids(world) : null);
            // A barrel is looked up only when the sweep was blocked, using a radius padded by a
            // raw margin; -1 means no barrel.
            int barrel = blocked
                ? Demolition.BarrelAtImpact(world, shot.Position, reach, shot.Radius + SimScalar.FromRaw(42_950))
                : -1;
            // Every contact distance below is clipped to this wall-limited length, so nothing
            // behind the wall can be hit.
            SimScalar wallDistance = Vec2.Distance(shot.Position, reach);
            // Travelled is captured before it changes, so the flew callbacks receive the value
            // from before this step.
            SimScalar pathStart = shot.Travelled;
            Capsule pathShape = new Capsule(shot.Position, reach, shot.Radius);
            PlayerState? supported = FirstPlayerOnPath(world, shot, pathShape, wallDistance,
                out SimScalar playerDistance);
            // An effigy is a candidate only if the shot names a target, and that effigy is alive
            // and its circle overlaps the path.
            EffigyState? effigy = shot.TargetId == 0 ? null : world.FindEffigy(shot.TargetId);
            if (effigy is not null && !(effigy.Alive
                && Geometry.Overlaps(Capsule.Circle(effigy.Position, Tuning.EffigyRadius), pathShape, out _)))
                effigy = null;
            SimScalar effigyDistance = effigy is null
                ? SimScalar.Zero
                : ContactDistance(shot, effigy.Position, Tuning.EffigyRadius + shot.Radius, wallDistance);
            // The comparison is strict, so on an equal distance the player wins. When the effigy
            // wins, playerDistance takes its distance, so the dome test below always compares
            // against the first contact.
            bool effigyFirst = effigy is not null
                && (supported is null || effigyDistance < playerDistance);
            if (effigyFirst)
                playerDistance = effigyDistance;
            // The dome blocks when there is no contact at all, or when its entry is at or before
            // the first contact.
            if (TryFindDomeBlock(world, shot, wallDistance, out Vec2 domeEntry, out EffectState domeField)
                && (supported is null && !effigyFirst
                    || Vec2.Distance(shot.Position, domeEntry) <= playerDistance))
            {
                // A blocked shot stops at the dome entry, not at its wall reach. The event carries
                // the field id.
                shot.Travelled += Vec2.Distance(shot.Position, domeEntry);
                shot.Position = domeEntry;
                ShardFlew(world, shot, pathStart);
                shot.Dead = true;
                world.Emit(new SimEvent(SimEventType.ShotBlocked, shot.Id, domeEntry,
                    domeField.Id, SimScalar.Zero, Element.None, ReactedState.None,
                    AbilityId.None, StatusKind.None, Element.None, false,
                    DamageGroup.Direct, 0, SimScalar.Zero, false, Vec2.Zero, AiAttack.None));
                ShardEnded(world, shot);
                continue;
            }
            bool reactive = Reactive(shot);
            if (reactive)
            {
                // The in-flight meeting covers only the stretch before the winning body's contact
                // point, or the whole wall distance when nothing is hit.
                SimScalar effigyReach = effigyFirst ? Tuning.EffigyRadius : Tuning.PlayerRadius;
                Vec2 meetCentre = effigyFirst ? effigy!.Position
                    : supported is null ? Vec2.Zero : supported.Position;
                SimScalar meetDistance = effigyFirst || supported is not null
                    ? ContactDistance(shot, meetCentre, effigyReach + shot.Radius, wallDistance)
                    : wallDistance;
                MeetInFlight(world, shot, new Capsule(shot.Position,
                    shot.Position + shot.Direction * meetDistance, shot.Radius));
            }
            // The shot's position always ends at the wall reach, even when it hits a body earlier
            // on the path.
            shot.Travelled += wallDistance;
            shot.Position = reach;
            ShardFlew(world, shot, pathStart);
            if (effigyFirst)
            {
                // The reacted state goes to the effigy only for reactive shots.
                EffigySystem.Hit(world, effigy!, world.FindEnemy(shot.OwnerId), shot.Damage,
                    reactive ? shot.Reacted : ReactedState.None, shot.ReactionB, shot.ReactionC);
                shot.Dead = true;
                ShardEnded(world, shot);
                continue;
            }
            if (supported is not null)
            {
                // Reactive shots deal damage through the reaction pipeline, with their reflected
                // element or else Frost. Plain shots deal elementless player damage.
                if (reactive)
                    HazardReactions.HitResolved(world, supported, shot.Damage, shot.OwnerId,
                        DamageGroup.Direct,
                        shot.ReflectedElement != Element.None ? shot.ReflectedElement : Element.Frost,
                        shot.Reacted, shot.ReactionB, shot.ReactionC, false, SimScalar.Zero, CauseOf(shot));
                else
                    PlayerSystem.Damage(world, supported, shot.Damage, shot.OwnerId,
                        DamageGroup.Direct, Element.None, ReactedState.None, false);
                shot.Dead = true;
                ShardEnded(world, shot);
            }
            else if (blocked || shot.Travelled >= shot.Range - SimScalar.FromRaw(429_496))
            {
                if (barrel >= 0)
                    Demolition.Damage(world, barrel, shot.Damage);
                shot.Dead = true;
                ShardEnded(world, shot);
            }
        }
    }

    // The move a recorded shot belongs to.
    internal static AiAttack CauseOf(HostileState shot) =>
        shot.Shard ? AiAttack.ShardVolley
        : shot.BossShot == BossShot.Spear ? AiAttack.IceSpearVolley
        : shot.BossShot == BossShot.SpiralLine ? AiAttack.RimeSpiral
        : AiAttack.None;

    /// <summary>
    /// A shot counts as reactive if it carries a reflected element, is a shard, or is a boss Spear,
    /// RingShard or SpiralLine shot. CauseOf maps RingShard to None.
    /// </summary>
    private static bool Reactive(HostileState shot) =>
        shot.ReflectedElement != Element.None
        || shot.Shard
        || shot.BossShot == BossShot.Spear
        || shot.BossShot == BossShot.RingShard
        || shot.BossShot == BossShot.SpiralLine;

    /// <summary>
    /// Distance along the shot's direction at which a circle of the given reach around centre is
    /// first touched. along is the projection of the centre and away is the squared sideways
    /// offset, and the result is along minus sqrt(reach² − away), clamped to [0, max]. Example: a
    /// centre 10 ahead, directly in line, with reach 2 gives 8. A start already inside gives 0, and
    /// a sideways miss wider than reach gives along.
    /// </summary>
    private static SimScalar ContactDistance(HostileState shot, Vec2 centre,
        SimScalar reach, SimScalar max)
    {
        Vec2 delta = centre - shot.Position;
        SimScalar along = Vec2.Dot(delta, shot.Direction);
        SimScalar away = SimMath.Max(SimScalar.Zero, delta.LengthSquared - along * along);
        return SimMath.Min(SimMath.Max(along
            - SimMath.Sqrt(SimMath.Max(SimScalar.Zero, reach * reach - away)), SimScalar.Zero), max);
    }

    /// <summary>
    /// A shot that has already reacted meets only if ReactionRules.Missing names an element; a null
    /// result skips the meeting. Unreacted shots pass a null holder.
    /// </summary>
    private static void MeetInFlight(SimWorld world, HostileState shot, in Capsule path)
    {
        Element? holder = null;
        if (shot.Reacted != ReactedState.None)
        {
            holder = ReactionRules.Missing(shot.Reacted);
            if (holder is null)
                return;
        }
        ContactSystem.MeetFirst(world, shot, PartnerSide.Enemy, path, holder);
    }

    private static void ShardFlew(SimWorld world, HostileState shot, SimScalar before)
    {
        WardenSystem.ShardFlew(world, shot, before);
        CatacombAttacks.SpearFlew(world, shot, before);
        LichSpinMoves.LineFlew(world, shot, before);
    }

    private static void ShardEnded(SimWorld world, HostileState shot)
    {
        WardenSystem.ShardEnded(world, shot);
        CatacombAttacks.SpearEnded(world, shot);
        LichSpinMoves.LineEnded(world, shot);
    }

    // The nearest supported player whose body a path runs through, and how far along
    // that same path it stands.
    private static PlayerState? FirstPlayerOnPath(SimWorld world, HostileState shot,
        in Capsule path, SimScalar pathLength, out SimScalar distance)
    {
        // The comparison is strict, so on equal distances the player earlier in the list is kept.
        // Distance is zero when no player is found.
        PlayerState? first = null;
        SimScalar best = SimScalar.MaxValue;
        for (int index = 0; index < world.Players.Count; index++)
        {
            PlayerState player = world.Players[index];
            if (!player.Alive)
                continue;
            Capsule mark = Capsule.Circle(player.Position, Tuning.PlayerRadius);
            if (!Geometry.Overlaps(mark, path, out _))
                continue;
            SimScalar at = ContactDistance(shot, player.Position,
                Tuning.PlayerRadius + shot.Radius, pathLength);
            if (at < best)
            {
                best = at;
                first = player;
            }
        }
        distance = first is null ? SimScalar.Zero : best;
        return first;
    }

    /// <summary>
    /// Only live GlacialField zones whose owner's build has GlacialBastion are considered, and the
    /// nearest entry wins, with ties going to the earlier effect.
    /// </summary>
    internal static bool TryFindDomeEntry(SimWorld world, Vec2 from, Vec2 to,
        SimScalar radius, out Vec2 point, out int fieldId)
    {
        point = Vec2.Zero;
        fieldId = 0;
        Vec2 delta = to - from;
        SimScalar distance = delta.Length;
        // Moves no longer than a tiny raw length find nothing, which also keeps the division on
        // the next line away from zero.
        if (distance <= SimScalar.FromRaw(4_294))
            return false;
        Vec2 direction = delta * (SimScalar.FromRaw(4_294_967_296) / distance);
        bool found = false;
        SimScalar nearest = SimScalar.MaxValue;
        for (int index = 0; index < world.Effects.Count; index++)
        {
            EffectState field = world.Effects[index];
            if (field.Dead || field.Source != AbilityId.GlacialField
                || field.Body != Body.Zone
                || !Builds.SheetFor(world, field.OwnerId).Has(RuleId.GlacialBastion))
                continue;
            Capsule band = field.Shape;
            SimScalar reach = band.Radius + radius;
            Vec2 fromStart = from - band.A;
            SimScalar entry;
            // When the start lies inside the field's circle around band.A, the core shrunk by the
            // body radius decides the result. Starting in the rim outside that core gives an entry
            // of 0. Starting inside the core gives the forward distance to its edge, which is
            // skipped if it lies past the move.
            if (fromStart.LengthSquared <= band.Radius * band.Radius)
            {
                SimScalar safe = SimMath.Max(SimScalar.Zero, band.Radius - radius);
                SimScalar projection = Vec2.Dot(direction, fromStart);
                SimScalar constant = fromStart.LengthSquared - safe * safe;
                entry = constant > SimScalar.Zero
                    ? SimScalar.Zero
                    : -projection + SimMath.Sqrt(SimMath.Max(SimScalar.Zero,
                        projection * projection - constant));
                if (entry > distance)
                    continue;
            }
            else if (fromStart.LengthSquared <= reach * reach
                || !Geometry.RayEntersCapsule(from, direction, distance, band, reach, out entry))
                continue;
            if (entry >= nearest)
                continue;
            nearest = entry;
            point = from + direction * entry;
            fieldId = field.Id;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Shot-based shortcut that uses the shot's position, direction and radius.
    /// </summary>
    private static bool TryFindDomeBlock(SimWorld world, HostileState shot,
        SimScalar pathLength, out Vec2 entryPoint, out EffectState? blockingField)
        => TryFindDomeBlock(world, shot.Position, shot.Direction, pathLength, shot.Radius,
            out entryPoint, out blockingField);

    // The entry of a travelling body into a counter field wins against any contact
    // beyond it.
    internal static bool TryFindDomeBlock(SimWorld world, Vec2 from, Vec2 direction,
        SimScalar pathLength, SimScalar radius, out Vec2 entryPoint,
        out EffectState? blockingField)
    {
        entryPoint = Vec2.Zero;
        blockingField = null;
        bool found = false;
        SimScalar nearest = SimScalar.MaxValue;
        for (int index = 0; index < world.Effects.Count; index++)
        {
            EffectState field = world.Effects[index];
            if (field.Dead || field.Source != AbilityId.GlacialField
                || field.Body != Body.Zone
                || !Builds.SheetFor(world, field.OwnerId).Has(RuleId.GlacialBastion))
                continue;
            Capsule band = field.Shape;
            SimScalar reach = band.Radius + radius;
            Vec2 fromStart = from - band.A;
            SimScalar entry;
            // Inside the padded circle around band.A, entry is the forward distance to where the
            // ray leaves that circle, so a body starting inside is stopped only at the rim.
            // Example: starting at A with reach 3 gives an entry of 3.
            if (fromStart.LengthSquared <= reach * reach)
            {
                SimScalar projection = Vec2.Dot(direction, fromStart);
                SimScalar constant = fromStart.LengthSquared - reach * reach;
                entry = -projection + SimMath.Sqrt(SimMath.Max(SimScalar.Zero,
                    projection * projection - constant));
                if (entry > pathLength)
                    continue;
            }
            else if (!Geometry.RayEntersCapsule(from, direction, pathLength, band, reach, out entry))
                continue;
            if (entry >= nearest)
                continue;
            nearest = entry;
            entryPoint = from + direction * entry;
            blockingField = field;
            found = true;
        }
        return found;
    }

}
