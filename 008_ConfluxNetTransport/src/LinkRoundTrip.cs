namespace Conflux.Net.Transport
{
    /// <summary>
    /// The smoothed round trip of one link this device holds.
    /// </summary>
    public readonly struct LinkRoundTrip
    {
        public LinkRoundTrip(int transportId, int roundTripMs)
        {
            TransportId = transportId;
            RoundTripMs = roundTripMs;
        }

        /// <summary>The transport id at the far end of the link.</summary>
        public int TransportId { get; }

        /// <summary>The round trip in whole milliseconds.</summary>
        public int RoundTripMs { get; }
    }
}
