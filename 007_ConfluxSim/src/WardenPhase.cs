/*
 * Four warden phases, declared as Rising, Attuned, Fractured, then Confluence.
 */
namespace Conflux.Sim;

public enum WardenPhase {
    Rising,
    Attuned,
    Fractured,
    Confluence,
}
