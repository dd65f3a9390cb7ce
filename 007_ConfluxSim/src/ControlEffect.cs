namespace Conflux.Sim;

/// <summary>What a spent control is carrying: a stun, a freeze, or — Wildfire —
/// floating.</summary>
public enum ControlEffect : byte {
    Stun,
    Freeze,
    /// <summary>Wildfire's float: the same spent "control" path as Storm's
    /// lift and Frost's freeze — the victim holds still and their telegraphs
    /// cancel for the spent duration (Effects.Floated).</summary>
    Carried,
}
