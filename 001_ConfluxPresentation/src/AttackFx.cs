namespace Conflux.Presentation
{
    /// <summary>The effect an enemy's melee or ranged strike plays as it lands.</summary>
    public enum AttackFx
    {
        None,
        Streak,
        Rush,
        LandRing,
        SlamRing,
        Slash,
        HeavySlash,
        Spit
    }
}
