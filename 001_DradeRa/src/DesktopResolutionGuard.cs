/*
 * Runs once before the splash screen. It returns early when either visual-audit flag is on the
 * command line, when the window is already wider than 640 or taller than 480, or when the main
 * display is no larger than that. Otherwise it switches to a full-screen window at the display's
 * native size and logs the change.
 */
using UnityEngine;

/// <summary>
/// Keeps release captures from inheriting a leftover 640x480 window by
/// restoring the display's native resolution, unless a visual audit is running.
/// </summary>
public static class DesktopResolutionGuard
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
    private static void RestoreNativeResolutionAfterLegacyAudit()
    {
        var arguments = System.Environment.GetCommandLineArgs();
        foreach (var argument in arguments)
        {
            if (string.Equals(argument, "-shippingNightVisualAudit", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, "-shippingBlazeBeaconVisualAudit", System.StringComparison.OrdinalIgnoreCase))
                return;
        }

        // Only a window at most 640x480 in both dimensions is changed; 800x480 returns here.
        if (Screen.width > 640 || Screen.height > 480)
            return;

        var display = Display.main;
        if (display == null || display.systemWidth <= 640 || display.systemHeight <= 480)
            return;

        const FullScreenMode mode = FullScreenMode.FullScreenWindow;
        Screen.SetResolution(display.systemWidth, display.systemHeight, mode);
        Debug.Log(
            $"DISPLAY_RESOLUTION_REPAIR from={Screen.width}x{Screen.height} " +
            $"to={display.systemWidth}x{display.systemHeight} mode={mode}");
    }
}
