namespace Conflux.Presentation
{
    /// <summary>How the preview stage lays out a demonstration of an ability or ultimate.</summary>
    public enum PreviewLayout
    {
        Aimed,
        Bolt,
        Wall,
        PlacedBurst,
        CasterBurst,
        Orbit,
        Field,
        Effigy,
        Beam,
        Orb,
        Aura,
        AuraInterrupt,
        AuraDash,
        AuraDraw,
        Strike,
        StrikeLine
    }
}
