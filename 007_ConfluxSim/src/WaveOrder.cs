namespace Conflux.Sim;

/// <summary>One order issued by a claim, draining into the round as units fall below the trickle's
/// floor. The spawn grid drawn at dispatch travels with it.</summary>
struct WaveOrder {
    /// <summary>
    /// OrbitalDrop marks an order that arrives by drop rather than a floor spawn.
    /// </summary>
    public EnemyKind Kind;
    public bool OrbitalDrop;
    public int Wave;
}
