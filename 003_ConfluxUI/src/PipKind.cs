namespace Conflux.UI
{
    // Enemy pip kinds (VISUAL_IDENTITY.md): hollow diamond, double chevron, arrow-castle, filled
    // diamond when killed.
    public enum PipKind
    {
        /// <summary>
        /// Killed replaces whatever kind the enemy had once it dies.
        /// </summary>
        Regular,
        Elite,
        Boss,
        Killed
    }
}
