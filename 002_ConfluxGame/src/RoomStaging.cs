using System;
using Conflux.Sim;

namespace Conflux.Game;

/// <summary>
/// Stages a room into the running simulation, freshly entered or already cleared.
/// It is for renders and tests: a runner connected to a party is refused.
/// </summary>
public static class RoomStaging
{
    /// <summary>A freshly staged room: entered, not yet clear.</summary>
    public static void Enter(SimRunner runner, int floor, int room, RoomSpec spec) =>
        Sim(runner).StageRoom(floor, room, spec, cleared: false);

    /// <summary>Re-stage the run's current room as cleared.</summary>
    public static void Clear(SimRunner runner)
    {
        var sim = Sim(runner);
        var run = sim.World.Run ?? throw new InvalidOperationException("No run to clear a room in.");
        // Re-stages the same floor, room and spec, changing only the cleared flag.
        sim.StageRoom(run.Floor, run.Room, run.Current, cleared: true);
    }

    static Simulation Sim(SimRunner runner)
    {
        if (runner == null) throw new ArgumentNullException(nameof(runner));
        // Staging with a Wire attached would change only this client's world, so it is refused
        // outright.
        if (runner.Wire is not null)
            throw new InvalidOperationException("Room staging is for renders and tests, never a party.");
        // Throws both for a null loop and for a loop with no Sim.
        return runner.Loop?.Sim ?? throw new InvalidOperationException("The runner has no simulation yet.");
    }
}
