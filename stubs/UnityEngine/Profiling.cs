// Stand-in for the Unity engine: profiler recorders and frame timings, which measure nothing here.
using System;
using System.Collections.Generic;

namespace Unity.Profiling
{
    public struct ProfilerRecorder : IDisposable
    {
        /// <summary>
        /// Gives a default recorder that is never Valid and has LastValue 0, while Unity returns a
        /// valid recorder that samples a stat it knows.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => default;

        public bool Valid => false;
        public long LastValue => 0;

        public void Dispose() { }
    }

    public readonly struct ProfilerCategory
    {
        private readonly string name;
        private ProfilerCategory(string name) { this.name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public string Name => name;
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        GpuRecorder = 64,
        Default = 24
    }

    public enum ProfilerMarkerDataUnit : byte
    {
        Undefined = 0,
        TimeNanoseconds = 1,
        Bytes = 2,
        Count = 3,
        Percent = 4,
        FrequencyHz = 5
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderHandle
    {
        /// <summary>
        /// Leaves the list empty, while Unity fills it with every recorder the profiler offers.
        /// </summary>
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList) => outRecorderHandleList.Clear();

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) => default;
    }

    public readonly struct ProfilerRecorderDescription
    {
        public ProfilerCategory Category { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
        public string Name => "";
    }
}

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
