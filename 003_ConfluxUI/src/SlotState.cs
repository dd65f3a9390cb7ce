namespace Conflux.UI
{
    // An ability slot's states.
    public enum SlotState
    {
        /// <summary>
        /// UltimateSlot fills the charge only when Ready (full) or Active (draining).
        /// </summary>
        Empty,
        Ready,
        Active,
        Cooling,
        Blocked
    }
}
