namespace Conflux.UI
{
    // A learned element node's states.
    public enum NodeState
    {
        Learned,
        Available,
        // One point from learned: the player can see what the next spend opens.
        Reachable,
        Locked,
        Start,
        Planned,
        Excluded
    }
}
