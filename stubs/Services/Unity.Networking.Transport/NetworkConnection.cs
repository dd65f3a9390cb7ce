// Stands in for Unity Transport: a handle to one connection of a driver.
using System;

namespace Unity.Networking.Transport
{
    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        /// <summary>The driver's number for the connection; 0 is no connection.</summary>
        internal int Id;

        public bool IsCreated => Id != 0;

        public bool Equals(NetworkConnection other) => Id == other.Id;
        public override bool Equals(object obj) => obj is NetworkConnection other && Equals(other);
        public override int GetHashCode() => Id;
    }
}
