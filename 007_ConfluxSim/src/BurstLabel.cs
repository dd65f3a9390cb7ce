namespace Conflux.Sim;

/// <summary>One sound cue for one actual burst.</summary>
public struct BurstLabel {
    public int Tick;
    public EnemyAttackDecl Attack;
    public HazardState Hazard;
    public Capsule Footprint;
    public ReactedState Reaction;
    public bool HasThird;
    public Capsule Third;
    public FrostPatch? Frost;
}
