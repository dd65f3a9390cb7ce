namespace Conflux.Presentation
{
    /// <summary>
    /// How a cue is placed (see <see cref="SoundRules.For"/>): a spell follows its source across
    /// the screen and with distance, a shared room sound pans narrower, a centred one stays put.
    /// </summary>
    public enum CueMix
    {
        Spell,
        Shared,
        Centred,
    }
}
