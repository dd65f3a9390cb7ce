namespace Conflux.Sim;

/// <summary>How a floor patch decides to expire: on its own
/// clock (<see cref="AbilityDecl.DurationSeconds"/>), on the owner's defence
/// tier cadence (Sentinel), on the caller's own clock (Frozen Idol, Thunderlance —
/// ended by the maintenance task, not by the table), or scaled by whatever the owner
/// changes the table's <see cref="AbilityDecl.DurationSeconds"/> to
/// (Wildfire's Float, whose expiry lands the owner — INFERRED shape; see
/// Effects.ApplyScaled).</summary>
public enum DurationKind : byte {
    Open,
    Seconds,
    Tier,
    Caller,
    Scaled,
}
