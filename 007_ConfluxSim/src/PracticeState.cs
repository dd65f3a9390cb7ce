namespace Conflux.Sim;

/// <summary>Run state for the sandbox, carried by <see cref="RunState.Practice"/>.</summary>
public sealed class PracticeState
{
    /// <summary>The next spawn point to use.</summary>
    public int NextPoint;

    /// <summary>When set, no ability begins a cooldown.</summary>
    public bool NoCooldowns;

    /// <summary>
    /// Starts at one, not zero.
    /// </summary>
    public int Floor = 1;

    /// <summary>The portal's countdown end, in ticks.</summary>
    public int PortalCountdownEndTick;

    /// <summary>Spawns counted but not yet placed.</summary>
    public readonly System.Collections.Generic.List<PracticeSpawn> Pending = new();

    /// <summary>
    /// One meter per training dummy, found by enemy id through PracticeRules.Meter.
    /// </summary>
    public readonly System.Collections.Generic.List<DummyMeter> Dummies = new();
}
