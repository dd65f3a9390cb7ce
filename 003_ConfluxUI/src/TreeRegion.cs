/*
 * Declares nineteen tree regions as an enum whose members take implicit integer values counting up
 * from Arcane at zero.
 */
namespace Conflux.UI
{
    // The named platforms.
    public enum TreeRegion
    {
        Arcane,
        Frost,
        Storm,
        Fire,
        Blizzard,
        Plasma,
        Steam,
        Projectile,
        Zone,
        Burst,
        Sustained,
        Survival,
        Mobility,
        Burn,
        Chill,
        Shock,
        Blind,
        Brittle,
        Volatile
    }
}
