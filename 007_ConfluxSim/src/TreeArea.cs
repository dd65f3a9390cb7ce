/*
 * Tree areas, with Hub at zero, followed by the elements, styles, reactions and statuses.
 */
namespace Conflux.Sim;

public enum TreeArea {
    Hub,
    Fire,
    Frost,
    Storm,
    Projectile,
    Zone,
    Burst,
    Sustained,
    Survival,
    Arcane,
    Mobility,
    Steam,
    Blizzard,
    Plasma,
    Burn,
    Chill,
    Shock,
    Blind,
    Brittle,
    Volatile,
}
