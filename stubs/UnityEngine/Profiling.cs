// Stand-in for the Unity engine API: profiler markers and recorders. They record nothing; a
// recorder is never valid.
using System;

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }

        public void Begin()
        {
        }

        public void End()
        {
        }
    }

    public struct ProfilerCategory
    {
        public static ProfilerCategory Memory => default;
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        WrapAroundWhenCapacityReached = 1,
        SumAllSamplesInFrame = 2
    }

    public struct ProfilerRecorder : IDisposable
    {
        /// <summary>
        /// Always false here; in Unity, a recorder started for an existing stat is valid.
        /// </summary>
        public bool Valid => false;
        public bool IsRunning => false;
        public int Count => 0;
        public long LastValue => 0;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => default;

        public void Dispose()
        {
        }
    }
}
