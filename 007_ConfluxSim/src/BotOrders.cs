using System.Linq;

namespace Conflux.Sim;

/// <summary>
/// One standing call a human has made, held by the book until it expires.
/// Value type on purpose: every hash and resimulation sees it by value, never by identity.
/// </summary>
public readonly struct BotOrder
{
    /// <summary>
    /// Ticks a call must stand before bots obey it, so a fresh call is ignored for its first six
    /// ticks.
    /// </summary>
    private const int CallWindow = 6;

    public readonly Callout Callout;

    /// <summary>The calling player's id; 0 when none is standing.</summary>
    public readonly int Caller;
    public readonly Vec2 Spot;

    /// <summary>The tick the standing call began — held across repeat calls, so committed
    /// parties break away only when the target actually changes.</summary>
    public readonly int StartTick;
    public readonly int EndTick;

    /// <summary><see cref="PingSystem.AttackTarget"/>'s pick.</summary>
    public readonly int Target;

    /// <summary>
    /// Target defaults to 0 for callouts that carry no target.
    /// </summary>
    public BotOrder(Callout callout, int caller, Vec2 spot, int startTick, int endTick, int target = 0)
    {
        Callout = callout;
        Caller = caller;
        Spot = spot;
        StartTick = startTick;
        EndTick = endTick;
        Target = target;
    }

    /// <summary>
    /// Caller 0 marks the empty default, so default(BotOrder) is absent.
    /// </summary>
    public bool Present => Caller != 0;

    /// <summary>The call has stood for its window by <paramref name="tick"/> and has not
    /// yet expired.</summary>
    public bool Obeyed(int tick) => Present && tick >= StartTick + CallWindow && tick < EndTick;

    /// <summary>Whether this actor keeps to the call: never the caller itself, and only
    /// while the call has held for the window.</summary>
    public bool AppliesTo(int actor, int tick) => actor != Caller && Obeyed(tick);
}

/// <summary>
/// Reads the callouts of players outside the bot party and keeps the latest one as the
/// standing order.
/// </summary>
internal sealed class BotOrderBook
{
    internal BotOrder Current { get; private set; }

    internal void Observe(SimWorld world, BotParty party, System.Collections.Generic.IReadOnlyList<PlayerCommand>? humans)
    {
        if (humans is null) return;
        foreach (var member in world.Players)
            if (!party.Contains(member.Id))
                for (var c = 0; c < humans.Count; c++)
                    if (humans[c].PlayerId == member.Id && humans[c].Actions is { } actions)
                        for (var i = 0; i < actions.Count; i++)
                            if (PingSystem.TryRead(actions[i], out var callout, out var spot))
                                Issue(world, member.Id, callout, spot);
    }

    internal void Issue(SimWorld world, int caller, Callout callout, Vec2 spot)
    {
        var run = world.Run;
        // No calls outside a live, non-practice run.
        if (run is null || run.Over || run.Practice is not null) return;
        var target = 0;
        switch (callout)
        {
            case Callout.Ping: return; // a plain pin is not a call
            case Callout.Attack:
                // Spot is passed by reference and may be moved onto the chosen target; no target
                // means the call is dropped.
                target = PingSystem.AttackTarget(world, ref spot);
                if (target == 0) return;
                break;
        }

        var current = Current;
        // A repeat of the same obeyed call, with the same attack target, keeps its start tick so
        // obedience continues; anything else restarts the window.
        var start = current.Callout == callout && current.Obeyed(world.Tick)
            && (callout != Callout.Attack || current.Target == target)
            ? current.StartTick
            : world.Tick;
        // Each call lasts 120 ticks from the latest issue, so repeats extend it.
        Current = new BotOrder(callout, caller, spot, start, world.Tick + 120, target);
    }

    internal void Refresh(SimWorld world)
    {
        var order = Current;
        if (!order.Present) return;
        if (world.Tick >= order.EndTick)
        {
            Clear();
            return;
        }

        // Negative targets name demolition barrels, positive ones enemies; the order clears once
        // its target is gone or dead.
        if (order.Callout == Callout.Attack
            && (order.Target < 0
                ? !Demolition.TryGetTarget(world, order.Target, out var barrel) || barrel.Health <= (SimScalar)0
                : world.FindEnemy(order.Target)?.Alive != true))
            Clear();
    }

    internal void Clear() => Current = default;

    /// <summary>
    /// Replace the running book; an absent or already expired order clears it.
    /// </summary>
    internal void Restore(SimWorld world, BotOrder order)
    {
        // An order already expired at restore time is dropped instead of waiting for Refresh.
        Current = order.Present && order.EndTick > world.Tick
            ? order
            : default;
    }
}
