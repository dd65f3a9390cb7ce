namespace Conflux.Sim;

/// <summary>Which point a gust burst is drawn from: where its aim fell, or the caster's ring
/// (Backdraft, Gust — everything without a target point).</summary>
public enum BurstOrigin {
    AimPoint,
    Caster,
}
