// Stand-in for the Unity engine: frame timing statistics, written from the game's calls. No frame is rendered
// here, so no timing is ever captured and none is returned.
namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public float heightScale;
        public float widthScale;
        public uint syncInterval;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
        public static bool IsFeatureEnabled() => false;
    }
}
