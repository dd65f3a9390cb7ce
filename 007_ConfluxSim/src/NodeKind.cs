/*
 * Node kinds, from Start and Normal up to Keystone, Fork and Greater.
 */
namespace Conflux.Sim;

public enum NodeKind {
    Start,
    Normal,
    Notable,
    Ability,
    Keystone,
    Fork,
    Greater,
}
