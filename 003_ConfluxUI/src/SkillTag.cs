namespace Conflux.UI
{
    // The controlled vocabulary of a card's skill line.
    public enum SkillTag
    {
        /// <summary>
        /// The word list allowed on a skill line; a card may use no other words.
        /// </summary>
        Basic,
        Ability,
        Ultimate,
        Movement,
        Fire,
        Frost,
        Storm,
        Projectile,
        Burst,
        Delayed,
        Channel,
        Duration,
        Chain,
        Pierce,
        Area,
        Knockback,
        Recast
    }
}
