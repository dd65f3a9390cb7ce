/*
 * Creates and ends the ground hazards left by elemental Bruisers and Chargers, registering each
 * through RoomHazards and tagging it with its owner enemy's id. A slam or a charge start first
 * clears that enemy's earlier hazards, keeping only armed Storm ones. A Storm Charger's trail is
 * created pending and never expiring, has its far end stretched by Travel on each moving tick, and
 * is then armed for a short life by EndCharge, or by CompleteAbandoned once the owner is gone,
 * dead or out of Rush. A pending trail that barely grew is dropped instead. Fire and Frost
 * Chargers lay one short-lived segment per moving tick.
 */
namespace Conflux.Sim
{
    /// <summary>
    /// The ground an elite leaves behind: a Bruiser's slam leaves a patch of its
    /// element, a Charger's charge a trail. Fire and Frost ground lasts 3s; Storm
    /// ground arms after a 0.8s wind-up, and a Storm Charger's trail stays pending
    /// until the charge ends, then lives 0.8s.
    /// </summary>
    internal static class EliteHazards
    {
        internal static bool IsElite(HazardKind kind)
        {
            // This is a range test on the enum's underlying values, so any kind declared between
            // EliteFirePatch and EliteStormTrail counts as elite, and it depends on their declared
            // order.
            return kind >= HazardKind.EliteFirePatch && kind <= HazardKind.EliteStormTrail;
        }

        internal static bool IsTrail(HazardKind kind)
        {
            return kind == HazardKind.EliteFireTrail
                || kind == HazardKind.EliteFrostTrail
                || kind == HazardKind.EliteStormTrail;
        }

        internal static bool IsFire(HazardKind kind)
        {
            return kind == HazardKind.EliteFirePatch || kind == HazardKind.EliteFireTrail;
        }

        internal static bool IsFrost(HazardKind kind)
        {
            return kind == HazardKind.EliteFrostPatch || kind == HazardKind.EliteFrostTrail;
        }

        /// <summary>A Bruiser's slam leaves a patch of its element where it landed.</summary>
        internal static void Slam(SimWorld world, EnemyState enemy)
        {
            if (enemy.Kind != EnemyKind.Bruiser || enemy.ElementalAffinity == Element.None)
            {
                return;
            }
            // This clears the Bruiser's previous patch. Armed Storm circles survive and run out on
            // their own.
            Replace(world, enemy.Id);
            // Every affinity other than Fire or Frost, Storm included, gets a Storm circle.
            var kind = enemy.ElementalAffinity == Element.Fire ? HazardKind.EliteFirePatch :
                enemy.ElementalAffinity == Element.Frost ? HazardKind.EliteFrostPatch : HazardKind.EliteStormCircle;
            Add(world, enemy, kind, enemy.AttackOrigin, enemy.AttackOrigin, (SimScalar)3);
        }

        /// <summary>A Storm Charger marks its whole charge as one pending trail at wind-up.</summary>
        internal static void BeginCharge(SimWorld world, EnemyState enemy)
        {
            if (enemy.Kind != EnemyKind.Charger || enemy.ElementalAffinity == Element.None)
            {
                return;
            }
            // Replace runs before the Storm check, so a Fire or Frost Charger's leftover trails
            // are removed at each charge start even though nothing is added here.
            Replace(world, enemy.Id);
            if (enemy.ElementalAffinity != Element.Storm)
            {
                return;
            }
            var zone = Add(world, enemy, HazardKind.EliteStormTrail, enemy.Position, enemy.Position, SimScalar.FromRaw(3221225472L)); // 0.75
            // Setting both ticks to int.MaxValue keeps the pending trail unarmed and unexpired
            // until EndCharge or CompleteAbandoned gives them real ticks.
            zone.ChargePending = true; zone.LiveTick = zone.EndTick = int.MaxValue;
        }

        /// <summary>
        /// Called after a Charger spends a tick moving: a Storm Charger stretches its
        /// pending trail, the others lay one trail segment that ends with the charge.
        /// </summary>
        internal static void Travel(SimWorld world, EnemyState enemy, Vec2 before)
        {
            if (enemy.Kind != EnemyKind.Charger
                || enemy.ElementalAffinity == Element.None
                || (enemy.Position - before).LengthSquared <= SimScalar.Zero)
            {
                return;
            }
            if (enemy.ElementalAffinity == Element.Storm)
            {
                for (int i = 0; i < world.Hazards.Count; i++)
                {
                    // Only the far end moves; the start stays where the charge began, so the
                    // trail's capsule grows along the whole path.
                    if (world.Hazards[i].OwnerEnemyId == enemy.Id && world.Hazards[i].ChargePending)
                    {
                        world.Hazards[i].SegmentEnd = enemy.Position;
                    }
                }
                return;
            }
            // Every segment of a charge shares one end tick, 3s after the enemy's current AI state
            // began, so they all vanish together. Movement after that tick lays nothing.
            var end = enemy.Ai.StateStartTick + Tuning.Ticks((SimScalar)3);
            if (world.Tick >= end)
            {
                return;
            }
            var kind = enemy.ElementalAffinity == Element.Fire ? HazardKind.EliteFireTrail : HazardKind.EliteFrostTrail;
            var trail = Add(world, enemy, kind, before, enemy.Position, SimScalar.FromRaw(3221225472L)); // 0.75
            trail.EndTick = end;
        }

        internal static void EndCharge(SimWorld world, EnemyState enemy)
        {
            // The loop walks backward because Remove shifts the later entries down.
            for (int i = world.Hazards.Count - 1; i >= 0; i--)
            {
                var hazard = world.Hazards[i];
                if (hazard.OwnerEnemyId != enemy.Id || !hazard.ChargePending)
                {
                    continue;
                }
                // A trail no longer than this tiny threshold, from a charge that barely moved, is
                // removed rather than armed.
                if (Vec2.Distance(hazard.Position, hazard.SegmentEnd) <= SimScalar.FromRaw(42949L))
                {
                    Remove(world, i);
                }
                else
                {
                    hazard.ChargePending = false;
                    hazard.LiveTick = hazard.EndTick = world.Tick + Tuning.Ticks(SimScalar.FromRaw(3435973888L)); // 0.8
                    // Damage is first due on the tick the trail arms.
                    hazard.NextDamageTick = hazard.LiveTick;
                }
            }
        }

        internal static void CompleteAbandoned(SimWorld world)
        {
            for (int i = world.Hazards.Count - 1; i >= 0; i--)
            {
                var hazard = world.Hazards[i];
                if (!hazard.ChargePending)
                {
                    continue;
                }
                var enemy = world.FindEnemy(hazard.OwnerEnemyId);
                // This handles charges that ended without EndCharge, applying the same arm-or-drop
                // rule to them.
                if (enemy == null || !enemy.Alive || enemy.Ai.State.Stage != AiStage.Rush)
                {
                    if (Vec2.Distance(hazard.Position, hazard.SegmentEnd) <= SimScalar.FromRaw(42949L))
                    {
                        Remove(world, i);
                    }
                    else
                    {
                        hazard.ChargePending = false;
                        hazard.LiveTick = hazard.EndTick = world.Tick + Tuning.Ticks(SimScalar.FromRaw(3435973888L)); // 0.8
                        hazard.NextDamageTick = hazard.LiveTick;
                    }
                }
            }
        }

        private static HazardState Add(SimWorld world, EnemyState enemy, HazardKind kind, Vec2 from, Vec2 to, SimScalar radius)
        {
            bool shock = kind == HazardKind.EliteStormCircle || kind == HazardKind.EliteStormTrail;
            // With no run the damage figure is left unscaled.
            var multiplier = world.Run == null
                ? SimScalar.One
                : RunState.FloorMultiplier(world.Run.ScalingFloor);
            // Storm kinds start after the wind-up; Fire and Frost are live on the current tick.
            int start = world.Tick + (shock ? Tuning.Ticks(SimScalar.FromRaw(3435973888L)) : 0); // 0.8
            // Storm hazards end on their start tick, while Fire and Frost last 3s. The damage
            // figure is 12 for Storm, 8 burn intervals for Fire and zero for Frost, each times the
            // floor multiplier.
            var zone = RoomHazards.Add(world, kind, from, radius, start,
                shock ? start : start + Tuning.Ticks((SimScalar)3),
                (shock ? (SimScalar)12
                    : IsFire(kind)
                        ? (SimScalar)8 * Tuning.BurnTickInterval
                        : SimScalar.Zero) * multiplier);
            zone.OwnerEnemyId = enemy.Id;
            zone.SegmentEnd = to;
            if (IsFire(kind))
            {
                int period = Tuning.Ticks(Tuning.BurnTickInterval);
                // The start is rounded up to the next multiple of the burn period, so fire ground
                // damages on the shared burn grid. With period 5 and start 12, (12 + 4) / 5 * 5 =
                // 15.
                zone.NextDamageTick = (start + period - 1) / period * period;
            }
            return zone;
        }

        private static void Replace(SimWorld world, int owner)
        {
            for (int i = world.Hazards.Count - 1; i >= 0; i--)
            {
                if (world.Hazards[i].OwnerEnemyId == owner)
                {
                    var hazard = world.Hazards[i];
                    // Pending trails and all Fire and Frost ground are removed; armed Storm
                    // circles and trails are kept.
                    if (hazard.ChargePending || (hazard.Kind != HazardKind.EliteStormCircle
                        && hazard.Kind != HazardKind.EliteStormTrail))
                    {
                        Remove(world, i);
                    }
                }
            }
        }

        private static void Remove(SimWorld world, int index)
        {
            var hazard = world.Hazards[index];
            // The event is emitted before removal, while the hazard's id, position and kind are
            // still at hand.
            world.Emit(new SimEvent(SimEventType.HazardEnded, hazard.Id, hazard.Position,
                (int)hazard.Kind));
            world.Hazards.RemoveAt(index);
        }
    }
}
