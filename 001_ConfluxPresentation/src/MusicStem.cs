namespace Conflux.Presentation
{
    /// <summary>One layer the music player fades: the hub's track, a room's normal bed and its tense layer.</summary>
    public enum MusicStem
    {
        Hub,
        Normal,
        Tense,
    }
}
