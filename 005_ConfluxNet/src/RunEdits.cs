using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>Roster edits that also record to the world's attached run recorder, so the driver's
    /// own edits and RPC-applied edits are captured the same way.</summary>
    public static class RunEdits
    {
        public static PlayerState Arrive(Simulation sim, int actorId, ClassId cls)
        {
            // The simulation applies the arrival first, so a failing arrival is never recorded.
            PlayerState state = sim.Arrive(actorId, cls);
            RunRecorder recorder = RunRecorder.For(sim.World);
            recorder?.Arrived(actorId, cls);
            return state;
        }

        public static bool Remove(SimWorld world, int actorId)
        {
            // Nothing is recorded when no player was removed.
            if (!world.RemovePlayer(actorId)) return false;
            RunRecorder recorder = RunRecorder.For(world);
            recorder?.Removed(actorId);
            // Seals the recording if the removal left the run over.
            recorder?.Ended(world);
            return true;
        }
    }
}
