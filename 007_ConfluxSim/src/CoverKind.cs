/*
 * Cover geometry kinds, from plain capsules to the arena with shadows removed.
 */
namespace Conflux.Sim;

public enum CoverKind {
    Capsule,
    Annulus,
    FlameSweep,
    Lane,
    ArenaMinusShadows,
}
