/*
 * Interfaces for a party transport that raises join, leave and receive events and sends frames,
 * for retiring a peer by id, and for querying presentation poses by id.
 */
using System;

namespace Conflux.Net
{
    public interface IPartyTransport : IDisposable
    {
        int LocalId { get; }
        bool IsHost { get; }
        event Action<int> Joined;
        event Action<int> Left;
        event Action<int, byte[], int> Received;
        int MaxFrameBytes { get; }
        void Send(byte[] data, int length);
        void Poll();
    }

    public interface IPeerRetirement
    {
        void Retire(int transportId);
    }

    public interface IGamePresentationPoses
    {
        /// <summary>
        /// Each Try method's bool reports whether a value exists for the id.
        /// </summary>
        bool TryPosition(int id, out Conflux.Sim.Vec2 position);
        bool TryFacing(int id, out Conflux.Sim.Vec2 facing);
        bool TryShieldOffset(int id, out Conflux.Sim.SimScalar offset);
        bool TryAttackPoint(int id, out Conflux.Sim.Vec2 point);
    }
}
