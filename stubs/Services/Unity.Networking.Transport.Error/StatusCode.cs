// Stands in for Unity Transport: the status codes that driver calls return (0 is success).
namespace Unity.Networking.Transport.Error
{
    public enum StatusCode
    {
        /// <summary>The connection is not connected, or the driver is not in a state for the call.</summary>
        NetworkStateMismatch = -1,
        /// <summary>The payload does not fit in one packet.</summary>
        NetworkPacketOverflow = -2,
        /// <summary>The reliable window is full until acknowledgements arrive.</summary>
        NetworkSendQueueFull = -3,
        /// <summary>The socket refused the call.</summary>
        NetworkSocketError = -4,
    }
}
