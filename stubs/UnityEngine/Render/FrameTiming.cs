// Stand-in for the Unity engine: frame timing statistics, written from the game's calls. No frame is rendered
// here, so no timing is ever captured and none is returned.
namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
