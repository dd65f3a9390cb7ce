namespace Conflux.Presentation
{
    /// <summary>The mixer bus a cue plays through.</summary>
    public enum CueGroup
    {
        Sfx,
        Sting,
        Ui,
        Music,
    }
}
