/*
 * Places three hold domes evenly around the Warden's rift, tracks which of them living players
 * occupy, and later turns them into expanding collapse rings that strike whatever stands outside
 * the domes. Place fills HoldDomes and zeroes DomesHeld, a bitmask with one bit per dome. Track
 * recomputes that mask and emits an event for each dome that changed and for each open or shut
 * transition. Burst copies the domes into CollapseOrigins, and StepCollapse then grows a ring from
 * each origin, recording struck targets in CollapseHit. Clear empties all three lists and the
 * mask.
 */
using System.Collections.Generic;

namespace Conflux.Sim;

internal static class WardenDomes
{
    internal const int Count = 3;

    internal static void Place(SimWorld world, WardenState state)
    {
        // The random start turns the whole set, while the 360 / Count step keeps the domes 120
        // degrees apart: a start of 30 gives 30, 150 and 270.
        SimScalar start = world.Random.NextFloat() * 360;
        state.HoldDomes.Clear();
        state.DomesHeld = 0;
        for (int i = 0; i < Count; i++)
        {
            state.HoldDomes.Add(OnCircle(state, start + 360 * i / (SimScalar)Count));
        }
        world.Emit(new SimEvent(
            SimEventType.WardenHoldMoment, state.EnemyId,
            state.Rift, amount: state.HoldDomes.Count));
    }

    private static Vec2 OnCircle(WardenState state, SimScalar degrees)
    {
        // The x unit vector is turned by the given degrees and scaled by WardenDomeDistance, which
        // puts the dome on a circle of that radius around the rift.
        Vec2 dome = state.Rift
            + BossGeometry.Rotate(new Vec2(SimScalar.One, SimScalar.Zero), degrees)
                * Tuning.WardenDomeDistance;
        return dome;
    }

    /// <summary>
    /// Every dome's bit must be set, so three domes need a mask of (1 &lt;&lt; 3) - 1 = 7. The
    /// Count check keeps zero domes from matching an empty mask of 0.
    /// </summary>
    internal static bool Open(WardenState state)
        => state.HoldDomes.Count > 0 && state.DomesHeld == (1 << state.HoldDomes.Count) - 1;

    internal static void Track(SimWorld world, WardenState state)
    {
        // Bit i is set when any living player is within WardenDomeRadius of dome i. The break
        // stops the player scan once the dome is held.
        int held = 0;
        for (int dome = 0; dome < state.HoldDomes.Count; dome++)
        {
            for (int p = 0; p < world.Players.Count; p++)
            {
                PlayerState player = world.Players[p];
                if (player.Alive && Vec2.Distance(player.Position, state.HoldDomes[dome]) <= Tuning.WardenDomeRadius)
                {
                    held |= 1 << dome;
                    break;
                }
            }
        }
        // Open is read before DomesHeld is overwritten and again after, so the 3 or 4 event fires
        // only on a transition.
        bool open = Open(state);
        // XOR keeps only the flipped domes: old 0b011 and new 0b110 give 0b101, so domes 0 and 2
        // emit 1 if now held or 2 if released.
        int change = held ^ state.DomesHeld;
        state.DomesHeld = held;
        for (int dome = 0; dome < state.HoldDomes.Count; dome++)
        {
            if ((change & (1 << dome)) != 0)
            {
                world.Emit(new SimEvent(
                    SimEventType.WardenHoldMoment, state.EnemyId,
                    state.HoldDomes[dome], (held & (1 << dome)) != 0 ? 1 : 2,
                    dome));
            }
        }
        bool nowOpen = Open(state);
        if (nowOpen != open)
        {
            world.Emit(new SimEvent(
                SimEventType.WardenHoldMoment, state.EnemyId, state.Rift,
                nowOpen ? 3 : 4));
        }
    }

    internal static bool Covers(WardenState state, Vec2 at)
    {
        // Domes shelter only during the rift hold, and not in its windup or burst stages.
        if (state == null || state.Ai.State.Attack != AiAttack.RiftHold
            || state.Ai.State.Stage == AiStage.WindUp || state.Ai.State.Stage == AiStage.Bursting)
        {
            return false;
        }
        for (int dome = 0; dome < state.HoldDomes.Count; dome++)
        {
            if (Vec2.Distance(at, state.HoldDomes[dome]) <= Tuning.WardenDomeRadius)
            {
                return true;
            }
        }
        return false;
    }

    internal static void Burst(SimWorld world, WardenState state, EnemyState body)
    {
        state.CollapseOrigins.Clear();
        state.CollapseOrigins.AddRange(state.HoldDomes);
        for (int ring = 0; ring < state.CollapseOrigins.Count; ring++)
        {
            world.Emit(new SimEvent(
                SimEventType.WardenHoldMoment, body.Id,
                state.CollapseOrigins[ring], 6, ring));
        }
    }

    internal static void Clear(SimWorld world, WardenState state)
    {
        state.HoldDomes.Clear();
        state.CollapseHit.Clear();
        state.CollapseOrigins.Clear();
        state.DomesHeld = 0;
        world.Emit(new SimEvent(
            SimEventType.WardenHoldMoment, state.EnemyId, state.Rift, 7));
    }

    /// <summary>
    /// At the state's first tick the radius equals WardenDomeRadius plus half the band. It then
    /// grows by the pulse speed for each elapsed second.
    /// </summary>
    internal static SimScalar CollapseRadius(WardenState state, int tick)
        => Tuning.WardenDomeRadius + Tuning.ExhaustPulseBand * SimScalar.Half
        + ForgeAttacks.ExhaustPulseSpeed(state.Floor)
            * (tick - state.Ai.StateStartTick) * Tuning.TickSeconds;

    private static bool Spared(WardenState state, int ring, Vec2 at)
        => Vec2.Distance(at, state.CollapseOrigins[ring]) <= Tuning.WardenDomeRadius;

    /// <summary>
    /// Ring 2 of id 5 gives the key 42.
    /// </summary>
    private static int CollapseKey(int ring, int id) => id * 8 + ring;

    internal static void StepCollapse(SimWorld world, WardenState state, EnemyState body)
    {
        SimScalar radius = CollapseRadius(state, world.Tick);
        SimScalar band = Tuning.ExhaustPulseBand * SimScalar.Half;
        SimScalar damage = Tuning.WardenCollapseDamage
            * RunState.BossFloorMultiplier(state.Floor);

        for (int ring = 0; ring < state.CollapseOrigins.Count; ring++)
        {
            for (int p = 0; p < world.Players.Count; p++)
            {
                PlayerState player = world.Players[p];
                int key = CollapseKey(ring, player.Id);
                // A target inside the dome that spawned this ring is spared. CollapseHit lets each
                // ring strike a given target at most once.
                if (!player.Alive || state.CollapseHit.Contains(key)
                    || Spared(state, ring, player.Position))
                {
                    continue;
                }
                // To be hit, the target's edge must reach the band: its distance from the ring's
                // centre line can be at most half the band plus its radius.
                if (SimMath.Abs(Vec2.Distance(player.Position, state.CollapseOrigins[ring]) - radius)
                    > band + Tuning.PlayerRadius)
                {
                    continue;
                }
                state.CollapseHit.Add(key);
                EnemyReactionSystem.Hit(world, player, damage, body.Id, state.Current,
                    AttackShape.Area, body.Id, false, default, HitThen.None, default, default,
                    PartnerSide.Enemy, AiAttack.RiftHold);
            }
            // Effigies pass the same checks, using EffigyRadius, and take damage through their own
            // hit call.
            for (int e = 0; e < world.Effigies.Count; e++)
            {
                EffigyState effigy = world.Effigies[e];
                int key = CollapseKey(ring, effigy.Id);
                if (!effigy.Alive || state.CollapseHit.Contains(key)
                    || Spared(state, ring, effigy.Position))
                {
                    continue;
                }
                if (SimMath.Abs(Vec2.Distance(effigy.Position, state.CollapseOrigins[ring]) - radius)
                    > band + Tuning.EffigyRadius)
                {
                    continue;
                }
                state.CollapseHit.Add(key);
                EnemyReactionSystem.HitEffigy(world, effigy, damage, state.Current,
                    AttackShape.Area, body.Id, false, default, PartnerSide.Enemy);
            }
        }
    }
}
