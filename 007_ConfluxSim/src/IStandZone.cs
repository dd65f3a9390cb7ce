/*
 * A single test of whether a given position lies inside the zone.
 */
namespace Conflux.Sim;

public interface IStandZone {
    bool Holds(Vec2 position);
}
