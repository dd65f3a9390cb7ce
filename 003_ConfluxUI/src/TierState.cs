namespace Conflux.UI
{
    // A tier card's state on the element hub: the offer the player holds and must choose, the element
    // agreed for the run, a tier they have committed, the next tier, or a further tier.
    public enum TierState
    {
        /// <summary>
        /// Offer is the choice still pending; Current is the element already agreed for the run.
        /// </summary>
        Offer,
        Current,
        Reached,
        Next,
        Future
    }
}
