/*
 * A room's reward kind; None is zero, then gold through finale.
 */
namespace Conflux.Sim;

public enum RoomReward {
    None,
    Gold,
    Xp,
    Shop,
    Rest,
    Boss,
    Finale,
}
