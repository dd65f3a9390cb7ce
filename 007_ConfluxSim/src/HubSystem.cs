using System;
using System.Collections.Generic;

namespace Conflux.Sim;

// The hub is voluntary combat: no enemies spawn and the run phase never starts
// from here. The countdown end tick is stored on the hub state.

internal static class HubSystem
{
    // Hub commands. Action.Kind decides what each action does. Invalid input is
    // answered with `ActionRefused` (`BadAction`, `NoClass`); nothing mutates on
    // refusal.
    internal static void Apply(SimWorld world, IReadOnlyList<PlayerCommand> commands)
    {
        // Hub commands are ignored once a run exists, so a stale hub never reacts to input during
        // a run.
        if (world.Hub is null || world.Run is not null)
        {
            return;
        }

        for (var i = 0; i < world.Players.Count; i++)
        {
            var player = world.Players[i];
            // A player without actions this tick is skipped; players are processed in list order,
            // so events come out in that order.
            var actions = PlayerSystem.CommandFor(player, commands).Actions;
            if (actions is null)
            {
                continue;
            }

            for (var j = 0; j < actions.Count; j++)
            {
                Apply(world, player, actions[j]);
            }
        }
    }

    private static void Apply(SimWorld world, PlayerState player, PlayerAction action)
    {
        switch (action.Kind)
        {
            case ActionKind.ClaimClass:
                // Any integer outside the enum is refused before HubClass or the slot is touched.
                if (!Enum.IsDefined(typeof(ClassId), action.Value))
                {
                    Refuse(world, player, action, RefuseReason.BadAction);
                    return;
                }
                // A re-claim reports through the event list: the old class as the
                // integer value, the new class as the scalar value.
                if (player.HubClass != action.Value)
                {
                    world.Emit(new SimEvent(SimEventType.ClassClaimed, player.Id, player.Position, player.HubClass, (SimScalar)action.Value, Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default(SimScalar), false, default(Vec2), AiAttack.None));
                }
                // Claim snaps the basic slot to the class and nothing else —
                // equipment and charms carry over.
                player.HubClass = action.Value;
                player.Slots[0] = ClassCatalog.Get((ClassId)action.Value).Basic;
                return;

            case ActionKind.Ready:
                // -1 is the unclaimed marker; Ready requires a class but Unready never refuses.
                if (player.HubClass == -1)
                {
                    Refuse(world, player, action, RefuseReason.NoClass);
                    return;
                }
                // Step recomputes Ready from position every tick, so this flag lasts only until
                // the next Step.
                player.Ready = true;
                return;

            case ActionKind.Unready:
                player.Ready = false;
                return;
        }
    }

    private static void Refuse(SimWorld world, PlayerState player, PlayerAction action, RefuseReason reason)
    {
        world.Emit(new SimEvent(SimEventType.ActionRefused, player.Id, player.Position, (int)reason, (SimScalar)(int)action.Kind, Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default(SimScalar), false, default(Vec2), AiAttack.None));
    }

    internal static void Step(SimWorld world)
    {
        var hub = world.Hub;
        if (hub is null || world.Run is not null)
        {
            return;
        }

        // Readiness is recomputed from positions every tick: standing in a vote
        // zone readies, leaving it clears it.
        for (var i = 0; i < world.Players.Count; i++)
        {
            var player = world.Players[i];
            // Players who fail the voter rule count as outside every zone, which clears their
            // Ready.
            var zone = StandVote.CanVote(player, VoterRule.HubClassed) ? StandVote.ZoneOf(player.Position, hub.Zones) : -1;
            bool ready = zone != -1;
            // The event fires only on a change, so standing still in a zone emits nothing.
            if (ready != player.Ready)
            {
                player.Ready = ready;
                world.Emit(new SimEvent(SimEventType.VoteChanged, player.Id, player.Position, zone, default(SimScalar), Element.None, ReactedState.None, AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default(SimScalar), false, default(Vec2), AiAttack.None));
            }
        }

        // This runs after every player's Ready is refreshed, so the tally sees this tick's
        // positions.
        int agreed = StandVote.Agreed(world.Players, hub.Zones, VoterRule.HubClassed);
        if (agreed != hub.VotedZone)
        {
            hub.VotedZone = agreed;
            // Zeroing first makes Countdown start fresh for the new zone instead of inheriting the
            // old end tick.
            hub.CountdownEndTick = 0;   // restart on change
        }
        hub.CountdownEndTick = StandVote.Countdown(hub.CountdownEndTick, agreed != -1, world.Tick, Tuning.Ticks(Tuning.VoteCountdownSeconds));
    }
}
