/*
 * Reads four engine counters for the managed heap through Unity's ProfilerRecorder: the bytes and
 * number of allocations in the last frame, plus the used and reserved heap size. The constructor
 * starts all four recorders. Each property returns the latest recorded sample, or -1 when none is
 * available, and Dispose stops the recorders once.
 */
using System;
using Unity.Profiling;

namespace MMO.Client
{
    public sealed class DevelopmentUnityProfilerCounters : IDisposable
    {
        private const string GcAllocatedBytesName = "GC Allocated In Frame";
        private const string GcAllocationCountName = "GC Allocation In Frame Count";
        private const string GcUsedMemoryName = "GC Used Memory";
        private const string GcReservedMemoryName = "GC Reserved Memory";
        private ProfilerRecorder _gcAllocatedBytes;
        private ProfilerRecorder _gcAllocationCount;
        private ProfilerRecorder _gcUsedMemory;
        private ProfilerRecorder _gcReservedMemory;
        private bool _disposed;

        public DevelopmentUnityProfilerCounters()
        {
            // A counter that fails to start becomes a default recorder, which ReadLastValue
            // reports as -1 instead of throwing.
            _gcAllocatedBytes = StartMemoryCounter(GcAllocatedBytesName);
            _gcAllocationCount = StartMemoryCounter(GcAllocationCountName);
            _gcUsedMemory = StartMemoryCounter(GcUsedMemoryName);
            _gcReservedMemory = StartMemoryCounter(GcReservedMemoryName);
        }

        public long GcAllocatedBytesInLastFrame => ReadLastValue(_gcAllocatedBytes);

        public long GcAllocationCountInLastFrame => ReadLastValue(_gcAllocationCount);

        /// <summary>Engine-wide managed heap occupancy, not this client instance's retained live set.</summary>
        public long GcUsedMemoryBytes => ReadLastValue(_gcUsedMemory);

        /// <summary>Mono managed heap capacity currently reserved by the engine.</summary>
        public long GcReservedMemoryBytes => ReadLastValue(_gcReservedMemory);

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (_disposed)
            {
                return;
            }

            _gcAllocatedBytes.Dispose();
            _gcAllocationCount.Dispose();
            _gcUsedMemory.Dispose();
            _gcReservedMemory.Dispose();
            _disposed = true;
        }

        private static ProfilerRecorder StartMemoryCounter(string counterName)
        {
            try
            {
                // Capacity 1 with wraparound keeps only the newest frame value, and summing all
                // samples in a frame gives a per-frame total for the allocation counters.
                return ProfilerRecorder.StartNew(
                    ProfilerCategory.Memory,
                    counterName,
                    capacity: 1,
                    ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame);
            }
            catch (InvalidOperationException)
            {
                // An invalid recorder keeps the gameplay loop independent of profiling.
                return default;
            }
        }

        private static long ReadLastValue(ProfilerRecorder recorder)
        {
            // Returning -1 separates an invalid, stopped or not yet sampled recorder from a real
            // reading of zero.
            return recorder.Valid && recorder.IsRunning && recorder.Count > 0 ? recorder.LastValue : -1L;
        }
    }
}
