namespace Conflux.Sim;

public enum NodeKind {
    Start,
    Small,
    Notable,
    Ability,
    Keystone,
    Fork,
    Medium,
}
