namespace Conflux.Presentation
{
    /// <summary>Where the music stands (<see cref="MusicDirector"/>): the hub, a room calm or
    /// tense, the hub being left, or the run over.</summary>
    public enum MusicState
    {
        Hub,
        Normal,
        Tense,
        Leaving,
        RunEnd,
    }
}
