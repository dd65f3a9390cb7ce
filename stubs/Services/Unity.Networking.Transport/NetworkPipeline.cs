// Stands in for Unity Transport: a pipeline a driver sends through; default is the plain unreliable one.
using System;

namespace Unity.Networking.Transport
{
    public struct NetworkPipeline : IEquatable<NetworkPipeline>
    {
        /// <summary>The pipeline's number on the wire; both ends create their pipelines in the same order.</summary>
        internal byte Id;

        public bool Equals(NetworkPipeline other) => Id == other.Id;
        public override bool Equals(object obj) => obj is NetworkPipeline other && Equals(other);
        public override int GetHashCode() => Id;
    }

    /// <summary>The pipeline stage that resends until acknowledged and delivers in send order.</summary>
    public struct ReliableSequencedPipelineStage
    {
    }
}
