namespace Conflux.UI
{
    // Enemy pip kinds: hollow diamond, double chevron, arrow-castle, filled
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
