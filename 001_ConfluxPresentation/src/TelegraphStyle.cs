namespace Conflux.Presentation
{
    /// <summary>How an enemy tell is drawn, carried in a <c>SimEventType.TelegraphBegan</c>
    /// event's Other: of the styles, only Strike Grace shakes at its arrival.</summary>
    public enum TelegraphStyle
    {
        None,
        StrikeGrace
    }
}
