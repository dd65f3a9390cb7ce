namespace Conflux.Sim;

/// <summary>the wave director's saved state: everything a loaded run needs to carry on the room's waves where they stood</summary>
internal sealed class WaveDirectorState
{
    public int Room;
    public int Floor;
    public int Wave;
    public int WaveStartTick;
    public bool Cleared;
    public int NextPoint;
    public Vec2[] SpawnPoints;
    public int[] Budgets;
    public WaveOrder[] Elites;
    /// <summary>
    /// orders not yet warned, in the order they will be taken
    /// </summary>
    public WaveOrder[] ToWarn;
    /// <summary>
    /// warned orders with their points and appear ticks; restoring them keeps spawns on the saved
    /// schedule
    /// </summary>
    public WavePending[] Pending;
}
