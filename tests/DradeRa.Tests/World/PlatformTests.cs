/*
 * Covers start-up on the desktop player and the memory thresholds. Boot turns a leftover 640 by
 * 480 window into a 1920 by 1080 borderless full screen, leaves a 1280 by 720 window alone, and
 * creates neither iOS memory object. A theory then checks where IOSMemoryPolicy.ForPhysicalMemory
 * moves from the constrained profile to the roomier one.
 */
using DradeRa.Performance;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.World
{
    [Collection("Engine")]
    public class PlatformTests : WorldEngine
    {
        [Fact]
        public void OnTheDesktopPlayerTheStartRestoresALeftoverSmallWindowAndInstallsNoIOSPolicy()
        {
            // The small window is set before Boot so that the start has a leftover window to
            // replace.
            Screen.SetResolution(640, 480, FullScreenMode.Windowed);
            global::Player.Program.Boot();
            PlayerLoopRunner.Step(1);
            // The host runs as the Linux player, which is why neither iOS memory object is
            // expected.
            Assert.Equal(RuntimePlatform.LinuxPlayer, Application.platform);
            Assert.Equal((1920, 1080, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));
            Assert.Null(GameObject.Find("iOS memory policy"));
            Assert.Null(GameObject.Find("iOS bounded memory evidence"));
        }

        [Fact]
        public void ALargerWindowIsLeftAsItIs()
        {
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            global::Player.Program.Boot();
            Assert.Equal((1280, 720, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
            // Puts back the 1920 by 1080 full-screen window, so that later tests sharing the
            // engine don't start in a 1280 by 720 window.
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }

        /// <summary>
        /// 6144 MiB, six gigabytes exactly, is still constrained. One MiB more gives mip limit 1
        /// and world scales of 0.75 and 0.65.
        /// </summary>
        [Theory]
        [InlineData(4096, true, 3, 0.55f, 0.55f)]
        [InlineData(6144, true, 3, 0.55f, 0.55f)]
        [InlineData(6145, false, 1, 0.75f, 0.65f)]
        public void DevicesWithSixGigabytesOrLessGetTheConstrainedMemoryProfile(int memoryMiB, bool constrained, int initialMip, float initialScale, float pressureScale)
        {
            IOSMemoryPolicy.MemoryProfile profile = IOSMemoryPolicy.ForPhysicalMemory(memoryMiB);
            Assert.Equal((constrained, initialMip, initialScale, pressureScale),
                (profile.Constrained, profile.InitialMipLimit, profile.InitialWorldScale, profile.PressureWorldScale));
        }
    }
}
