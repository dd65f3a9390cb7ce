namespace Conflux.Presentation
{
    /// <summary>The kinds of mark an effect leaves on the floor; each kind has its own cap.</summary>
    public enum GroundMarkKind
    {
        Char,
        Scorch,
        FrostCrack,
        BramblePatch
    }
}
