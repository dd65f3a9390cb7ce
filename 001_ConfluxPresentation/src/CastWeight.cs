namespace Conflux.Presentation
{
    /// <summary>The register a cast's body and burst share: how big its glow, sparks, flash
    /// and recoil read.</summary>
    public enum CastWeight
    {
        Light,
        Medium,
        Heavy
    }
}
