namespace Conflux.Sim;

/// <summary>What a defender is holding the lane against: nothing (the lane must be clear of it), bodies
/// (it must be clear of muzzles), or shots (it must be clear of its bodies).</summary>
public enum LaneGuard : byte {
    None,
    Body,
    Shot,
}
