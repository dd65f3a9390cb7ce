namespace Conflux.Sim;

public enum VoterRule {
    /// <summary>Someone has claimed a class here (a living player either way).</summary>
    HubClassed,
    /// <summary>A living player.</summary>
    Living,
}
