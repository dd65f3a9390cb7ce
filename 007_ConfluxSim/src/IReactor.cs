/*
 * An object with an id and an element whose reaction state and two reaction scalars can be read
 * and set.
 */
namespace Conflux.Sim;

interface IReactor {
    int Id { get; }
    Element Element { get; }
    ReactedState Reacted { get; set; }
    SimScalar ReactionB { get; set; }
    SimScalar ReactionC { get; set; }
}
