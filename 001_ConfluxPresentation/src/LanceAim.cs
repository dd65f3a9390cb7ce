using System;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // The bearing a charging lance will fire along, predicted on the client from the aims already sent.
    public static class LanceAim
    {
        // Scratch for the aims already sent, read back each call.
        private static readonly Vec2[] SentAims = new Vec2[8];

        // The bearing the caster faces once every aim already sent has been run: the sim's turn rule replayed over
        // the buffered aims, then the live aim. While rooted the caster turns toward the aim; otherwise it snaps to it.
        // 'sentAims[k]' is the aim for tick 'tick + 1 + k'.
        public static Vec2 Predicted(Vec2 facing, Vec2 casterPosition, Vec2[] sentAims, int sentCount, Vec2 liveAim,
            int tick, int rootedUntilTick, int fireTick, int delayTicks, float alpha)
        {
            // Past the fire tick nothing remains to replay, and the result is just the facing.
            var remaining = Math.Max(0, fireTick - tick);
            // fireIndex is the replay step whose bearing the lance fires along. Zero leaves start
            // at the current facing.
            var fireIndex = Math.Min(Math.Max(0, delayTicks), remaining);
            // One step beyond the fire index is replayed, so alpha can blend between the fire
            // bearing and the next.
            var stepsToDraw = Math.Min(Math.Max(0, delayTicks) + 1, remaining);
            var start = facing;
            var end = facing;
            for (var step = 1; step <= stepsToDraw; step++)
            {
                // Steps past the buffered aims, or with no buffer, use the live aim.
                var target = step <= sentCount && sentAims != null ? sentAims[step - 1] : liveAim;
                var toward = target - casterPosition;
                // Aims this close to the caster leave the bearing unchanged, so a zero-length
                // direction is never normalized.
                if (toward.LengthSquared > SimScalar.FromRaw(429496L))
                {
                    var bearing = toward.Normalized();
                    // A step counts as rooted while its tick is at or before rootedUntilTick.
                    end = tick + step <= rootedUntilTick ? PlayerSystem.TurnToward(end, bearing) : bearing;
                }
                if (step == fireIndex) start = end;
            }
            return ViewMotion.Between(start, end, alpha);
        }

        // The controlled player's predicted lance direction while a live lance is theirs.
        public static bool TryLocal(GameLoop loop, SimRunner local, EffectState lance, out Vec2 direction)
        {
            direction = Vec2.Zero;
            // Only a live lance owned by the controlled player is predicted.
            if (loop == null || local == null || lance == null || lance.Dead || lance.OwnerId != local.PlayerId) return false;

            var body = loop.World.FindPlayer(lance.OwnerId);
            if (body == null || !body.Alive) return false;

            // Each tick the sim is still to run is one of the buffered aims or the live bearing.
            var delay = local.LocalInputDelayTicks;
            var delivered = 0;
            // Collection stops at the scratch size, after delay + 1 aims, or at the first aim not
            // yet available, so only a contiguous run is replayed.
            while (delivered < SentAims.Length && delivered <= delay && local.TrySentAim(delivered + 1, out SentAims[delivered]))
                delivered++;

            var aim = AimLine.AimToDraw(local, body);
            direction = Predicted(body.Facing, body.Position, SentAims, delivered, aim,
                loop.World.Tick, body.RootedUntilTick, lance.FireTick, delay, loop.Alpha);
            return true;
        }

        public static EffectState ChargingOf(SimWorld world, int playerId)
        {
            // The first charging lance found is returned. Null means none.
            foreach (var effect in world.Effects)
                if (effect.OwnerId == playerId && !effect.Dead && EffectLook.ChargedLance(effect)) return effect;
            return null;
        }
    }
}
