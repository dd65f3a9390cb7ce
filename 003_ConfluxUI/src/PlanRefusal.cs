namespace Conflux.UI
{
    // Why a node could not be spent.
    public enum PlanRefusal
    {
        /// <summary>
        /// None means the spend was allowed; Unknown covers a refusal with no named reason.
        /// </summary>
        None,
        Unknown,
        Learned,
        NotConnected,
        NoPoints,
        Excluded,
        ClassOnly
    }
}
