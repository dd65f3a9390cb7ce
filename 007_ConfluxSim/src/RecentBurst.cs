namespace Conflux.Sim;

/// <summary>One burst from recent ticks, kept just long enough for a reaction window.</summary>
/// <remarks>What a potential reaction needs: the burst's id, its element, where it is and how
/// hard it hit, and when it fired so an entry that has outlived the window drops.</remarks>
public readonly struct RecentBurst
{
    public readonly int Id;
    public readonly Element Element;
    public readonly Capsule Shape;
    public readonly SimScalar HitValue;
    /// <summary>
    /// Compared against the reaction window to drop stale entries.
    /// </summary>
    public readonly int FiredTick;

    public RecentBurst(
        int id,
        Element element,
        Capsule shape,
        SimScalar hitValue,
        int firedTick)
    {
        Id = id;
        Element = element;
        Shape = shape;
        HitValue = hitValue;
        FiredTick = firedTick;
    }
}
