namespace Conflux.Sim;

public enum DressingKind {
    WallRun,
    Corner,
    Stamp,
    /// <summary>Imprinted ground art (the grass-patch atlas), under the
    /// gameplay floor — level-owned, receives nothing (moat specs).</summary>
    FloorDecal,
}
