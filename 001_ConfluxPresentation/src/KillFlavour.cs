namespace Conflux.Presentation
{
    /// <summary>How the killing element or reaction flavours a felled enemy's burst.</summary>
    public enum KillFlavour
    {
        Neutral,
        Ash,
        Shatter,
        Sparks,
        Plasma,
        Steam,
        Blizzard,
        Conflux
    }
}
