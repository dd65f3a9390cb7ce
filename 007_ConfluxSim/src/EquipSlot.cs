/*
 * Four equipment slots; Focus is zero, so it is the default.
 */
namespace Conflux.Sim;

public enum EquipSlot {
    Focus,
    Charm,
    Boots,
    Amulet,
}
