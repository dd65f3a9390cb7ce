namespace Conflux.UI
{
    // The named platforms (GLOBAL_INPUT_UX.md section 9.7, VISUAL_IDENTITY.md section 5.4.4).
    public enum TreeRegion
    {
        /// <summary>
        /// One entry per named platform; elements, reactions, roles and statuses are grouped
        /// together in one list.
        /// </summary>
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
