namespace Conflux.Sim;

public enum HazardKind {
    Lava,
    Strike,
    DeathBlast,
    Embers,
    Rime,
    Static,
    RiftEruption,
    IceTrail,
    StormPatch,
    MoltenCrack,
    FrostCreep,
    ChargeTrail,
    StompArea,
    AnvilCrush,
    DormantCrack,
    HammerCircle,
    EliteFirePatch,
    EliteFrostPatch,
    EliteStormCircle,
    EliteFireTrail,
    EliteFrostTrail,
    EliteStormTrail,
    /// <summary>The elevated platform footprint: real punishment for the whole
    /// lifetime in the footprint, safe outside it.</summary>
    OrbitalDrop,
    MortarMark,
    Barrel,
}
