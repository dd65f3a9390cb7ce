namespace Conflux.Presentation
{
    /// <summary>The role an enemy tell's beat plays, carried in an
    /// <c>SimEventType.OffBeat</c> event's Other: only a punish beat shakes the floor.</summary>
    public enum BeatRole
    {
        None,
        Punish
    }
}
