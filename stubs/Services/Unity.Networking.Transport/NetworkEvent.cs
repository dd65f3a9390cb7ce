// Stands in for Unity Transport: the kinds of event a driver pops.
namespace Unity.Networking.Transport
{
    public struct NetworkEvent
    {
        public enum Type
        {
            Empty,
            Data,
            Connect,
            Disconnect,
        }
    }
}
