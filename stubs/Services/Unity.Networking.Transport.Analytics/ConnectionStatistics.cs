// Stands in for Unity Transport's statistics of one connection.
namespace Unity.Networking.Transport.Analytics
{
    public struct ConnectionStatistics
    {
        public LatencyStats Latency;
    }

    public struct LatencyStats
    {
        /// <summary>The smoothed round trip in milliseconds (RFC 6298 weights); 0 before any sample.</summary>
        public float SmoothedCurrent;
    }
}
