/*
 * What a pick selects; None is zero, then card, point, ultimate, or ultimate facet.
 */
namespace Conflux.Sim;

public enum PickKind {
    None,
    Card,
    Point,
    Ultimate,
    UltimateFacet,
}
