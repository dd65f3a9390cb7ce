/*
 * The three classes; Pyromancer is zero, so it is the default.
 */
namespace Conflux.Sim;

public enum ClassId {
    Pyromancer,
    Cryomancer,
    Stormcaller,
}
