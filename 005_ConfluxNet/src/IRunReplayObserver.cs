/*
 * Callbacks for a replayed simulation's start and for a step's world and events.
 */
using Conflux.Sim;
using System.Collections.Generic;

namespace Conflux.Net
{
    public interface IRunReplayObserver
    {
        void Started(Simulation sim);
        void Stepped(SimWorld world, IReadOnlyList<SimEvent> events);
    }
}
