// Stands in for the Unity engine: the profiler API; this player has no profiler, so no counter is available.
using System;
using System.Collections.Generic;
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        StartImmediately = 1,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
    }

    /// A recorder of one counter; only made from a handle that GetAvailable listed, so here never valid.
    public struct ProfilerRecorder : IDisposable
    {
        public ProfilerRecorder(ProfilerRecorderHandle handle, int capacity, ProfilerRecorderOptions options) { }

        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;
        public void Dispose() { }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderHandle
    {
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList) => outRecorderHandleList.Clear();

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) => default;
    }

    public readonly struct ProfilerRecorderDescription
    {
        public string Name => "";
    }
}
