namespace Conflux.Sim
{
    /// <summary>
    /// The moments of the hound's tome court, carried in a HoundZoneMoment event's Other. Each mark
    /// keeps the number of the HoundZoneMoment that the presentation reads it as.
    /// </summary>
    public enum SimEventMark : byte
    {
        TomeCourtOpened = (byte)HoundZoneMoment.Opened,
        TomeBroken = (byte)HoundZoneMoment.TomeHit,
        SquallLocked = (byte)HoundZoneMoment.SquallTell,
        SquallStruck = (byte)HoundZoneMoment.SquallStruck,
        PageHoldOver = (byte)HoundZoneMoment.Ended,
        TomeCourtCleared = (byte)HoundZoneMoment.TomeDestroyed,
        SquallWaveMarked = (byte)HoundZoneMoment.WaveMarked,
        WindLifted = (byte)HoundZoneMoment.TomeBurned,
        SquallSpent = (byte)HoundZoneMoment.WaveLanded,
    }
}
