namespace Conflux.Sim;

/// <summary>A Headwind trail's source: a ground zone (fire arc's defensible exception) or a hostile shot
/// (ice/storm shots, its baseline). Exactly one side is set — the engine's
/// two-backing rule, chosen explicitly.</summary>
public struct TrailSource {
    /// <summary>
    /// Exactly one of the two references is expected to be set; readers test for null to tell which
    /// source applies.
    /// </summary>
    public HazardState Segment;
    public HostileState Shot;
}
