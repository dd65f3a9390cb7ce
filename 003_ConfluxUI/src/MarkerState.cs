namespace Conflux.UI
{
    // An element marker's three states: unavailable, available, no
    // longer available for the chosen element.
    public enum MarkerState
    {
        // Empty: the treatment of an untaken element.
        Hidden,
        // FilledBone: the choice can go here.
        Ready,
        // HollowSandstone: the point is spent on another element, so this pip can no longer be taken.
        Used
    }
}
