namespace Conflux.Net.Transport
{
    /// <summary>
    /// How hosting or joining a party ended: a transport ready to use, or the stage that
    /// failed and why.
    /// </summary>
    public sealed class PartyConnectResult
    {
        public PartyConnectResult(RelayTransport transport)
        {
            Succeeded = true;
            Transport = transport;
        }

        public PartyConnectResult(PartyStage failedStage, string reason)
        {
            FailedStage = failedStage;
            Reason = reason;
        }

        public bool Succeeded { get; }

        /// <summary>The connected transport; null when connecting failed.</summary>
        public RelayTransport Transport { get; }

        /// <summary>Where connecting failed; meaningless on success.</summary>
        public PartyStage FailedStage { get; }

        /// <summary>Why connecting failed, or null on success.</summary>
        public string Reason { get; }
    }
}
