// Stands in for the Unity engine: the profiler API; this player has no profiler, so no counter is available.
using System;
using System.Collections.Generic;
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        readonly string _name;
        public ProfilerMarker(string name) { _name = name; }
        public override string ToString() => _name;
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        StartImmediately = 1,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        Default = 24,
    }

    /// A recorder of one counter; only made from a handle that GetAvailable listed, so here never valid.
    public struct ProfilerRecorder : IDisposable
    {
        readonly bool _valid;

        public ProfilerRecorder(ProfilerRecorderHandle handle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            _valid = handle.Valid;
        }

        public bool Valid => _valid;
        public int Count => 0;
        public long LastValue => 0;
        public void Start() { }
        public void Dispose() { }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderHandle
    {
        internal readonly ulong Handle;
        public bool Valid => Handle != 0;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList) => outRecorderHandleList.Clear();

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) => default;
    }

    public readonly struct ProfilerRecorderDescription
    {
        public string Name => "";
    }
}
