using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    // Players' map callouts: each is read from the ping action's packed
    // value and announced as an event; an attack callout snaps to the
    // nearest target and a retreat to the caller's own position.
    static class PingSystem
    {
        internal static void Apply(SimWorld world,
            IReadOnlyList<PlayerCommand> commands)
        {
            for (int p = 0; p < world.Players.Count; p++)
            {
                PlayerState player = world.Players[p];
                IReadOnlyList<PlayerAction> actions =
                    PlayerSystem.CommandFor(player, commands).Actions;
                if (actions == null) continue;
                for (int a = 0; a < actions.Count; a++)
                {
                    PlayerAction action = actions[a];
                    if (action.Kind != ActionKind.Ping) continue;
                    if (!TryRead(action, out Callout callout, out Vec2 spot))
                    {
                        // A ping that cannot be read is refused with an event and does not stop
                        // the player's other actions.
                        world.Emit(new SimEvent(SimEventType.ActionRefused,
                            player.Id, player.Position, 15, (SimScalar)21,
                            Element.None, ReactedState.None, AbilityId.None, StatusKind.None,
                            Element.None, false, DamageGroup.Direct, 0,
                            SimScalar.Zero));
                        continue;
                    }
                    // Zero means no target; any callout but attack keeps it.
                    int target = 0;
                    if (callout == Callout.Attack)
                        target = AttackTarget(world, ref spot);
                    else if (callout == Callout.Retreat)
                        spot = player.Position;
                    world.Emit(new SimEvent(SimEventType.Pinged,
                        player.Id, spot, (int)callout, SimScalar.Zero,
                        Element.None, ReactedState.None, AbilityId.None, StatusKind.None,
                        Element.None, false, DamageGroup.Direct, target,
                        SimScalar.Zero));
                }
            }
        }

        // The callout and point packed in a ping's value, or false.
        internal static bool TryRead(PlayerAction action,
            out Callout callout, out Vec2 point)
        {
            callout = PingPacking.CalloutOf(action.Value);
            point = default;
            // A negative value, or one whose callout is not a defined member, is refused.
            if (action.Kind != ActionKind.Ping || action.Value < 0 ||
                !Enum.IsDefined(typeof(Callout), callout)) return false;
            point = PingPacking.PointOf(action.Value);
            return true;
        }

        // The nearest targetable enemy or standing barrel within the
        // order radius of the spot, which moves onto it; with none, 0
        // and the spot kept as the player saw it. Ties keep the lower
        // enemy id, and enemies before barrels.
        internal static int AttackTarget(SimWorld world, ref Vec2 spot)
        {
            int bestId = 0;
            Vec2 bestAt = spot;
            // Distances are compared squared, so the radius is squared once here.
            SimScalar bestDistance = Tuning.CalloutOrderRadius *
                Tuning.CalloutOrderRadius;
            foreach (EnemyState enemy in world.Enemies)
            {
                if (!enemy.Targetable || EnemyKinds.IsObstacle(enemy.Kind))
                    continue;
                SimScalar d = (enemy.Position - spot).LengthSquared;
                if (d > bestDistance) continue;
                // An equal distance takes the lower id, unless nothing has been found yet.
                if (d == bestDistance && bestId != 0 && enemy.Id >= bestId)
                    continue;
                bestId = enemy.Id;
                bestAt = enemy.Position;
                bestDistance = d;
            }
            for (int i = 0; i < world.BarrelSpots.Count; i++)
            {
                BarrelSpot spot0 = world.BarrelSpots[i];
                if (spot0.Health <= SimScalar.Zero) continue;
                SimScalar d = (spot0.Position - spot).LengthSquared;
                if (d > bestDistance) continue;
                // On a tie a barrel never replaces a target already found, so enemies win ties.
                if (d == bestDistance && bestId != 0) continue;
                // Barrels are reported by a target id built from their index.
                bestId = Demolition.BarrelTarget(i);
                bestAt = spot0.Position;
                bestDistance = d;
            }
            spot = bestAt;
            return bestId;
        }
    }
}
