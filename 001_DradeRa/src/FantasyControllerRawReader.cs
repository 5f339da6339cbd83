/*
 * Builds a diagnostic text report of the current controller's raw controls. Each PollAndDescribe
 * call compares every non-noisy control's formatted value with the previous call, logs changes
 * newest first (at most 40), and lists all controls with their current values. The first poll
 * after Reset only records values, so transitions appear from the second call on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

public static class FantasyControllerRawReader
{
    const int MaximumEvents = 40;
    /// <summary>
    /// Values are compared as formatted strings, so a change hidden by FormatValue's three-decimal
    /// rounding is not logged.
    /// </summary>
    static readonly Dictionary<string, string> PreviousValues = new Dictionary<string, string>();
    static readonly List<string> RecentEvents = new List<string>();
    static bool initialized;
    /// <summary>
    /// Transition counter; it keeps counting past evicted entries and restarts only in Reset.
    /// </summary>
    static int sequence;

    public static void Reset()
    {
        PreviousValues.Clear();
        RecentEvents.Clear();
        initialized = false;
        sequence = 0;
    }

    public static string DeviceSummary
    {
        get
        {
            InputDevice device = FantasyControllerBindings.Device;
            return device == null ? "No Input System controller device" :
                device.displayName + "  |  layout=" + device.layout +
                "  |  interface=" + device.description.interfaceName + "  |  product=" + device.description.product;
        }
    }

    public static string PollAndDescribe()
    {
        InputDevice device = FantasyControllerBindings.Device;
        if (device == null) return "No controller controls are available.";
        Dictionary<string, string> current = new Dictionary<string, string>();
        foreach (InputControl control in device.allControls)
        {
            // The device itself and noisy controls are skipped, so the log is not flooded by
            // constantly changing values.
            if (control == device || control.noisy) continue;
            string path = RelativePath(control);
            string value = FormatValue(control.ReadValueAsObject());
            current[path] = value;
            // Needs both an earlier poll and a prior value for this path, so a control seen for
            // the first time is not logged as a change.
            if (initialized && PreviousValues.TryGetValue(path, out string previous) && previous != value)
            {
                sequence++;
                RecentEvents.Insert(0, string.Format("{0:000}  {1}  [{2}]  {3}  ->  {4}",
                    sequence, path, control.layout, previous, value));
                // Once the list exceeds 40, the oldest entry is dropped from the end.
                if (RecentEvents.Count > MaximumEvents) RecentEvents.RemoveAt(RecentEvents.Count - 1);
            }
        }
        // Replaced wholesale so controls no longer exposed drop out of the next comparison.
        PreviousValues.Clear();
        foreach (KeyValuePair<string, string> pair in current) PreviousValues[pair.Key] = pair.Value;
        initialized = true;
        // Second pass reads values again and sorts the lines case-insensitively for display.
        string[] allControls = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(device.allControls,
                control => control != device && !control.noisy),
                control => RelativePath(control) + " [" + control.layout + "] = " + FormatValue(control.ReadValueAsObject())),
            line => line, StringComparer.OrdinalIgnoreCase));
        string recent = RecentEvents.Count == 0 ? "No transitions recorded yet. Press or move one physical control at a time."
            : string.Join("\n", RecentEvents);
        return "RECENT RAW TRANSITIONS\n" + recent + "\n\nALL EXPOSED CONTROLS (" + allControls.Length + ")\n" + string.Join("\n", allControls);
    }

    static string RelativePath(InputControl control)
    {
        string root = control.device.path;
        // Falls back to the full path when the control's path does not start with the device path.
        return control.path.StartsWith(root, StringComparison.Ordinal) ? control.path.Substring(root.Length).TrimStart('/') : control.path;
    }
    static string FormatValue(object value)
    {
        if (value == null) return "null";
        // Invariant culture keeps the decimal point fixed regardless of the system locale.
        if (value is float) return ((float)value).ToString("0.000", CultureInfo.InvariantCulture);
        if (value is double) return ((double)value).ToString("0.000", CultureInfo.InvariantCulture);
        if (value is Vector2) { Vector2 v = (Vector2)value; return "(" + v.x.ToString("0.000", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.000", CultureInfo.InvariantCulture) + ")"; }
        if (value is Vector3) { Vector3 v = (Vector3)value; return "(" + v.x.ToString("0.000", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.000", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.000", CultureInfo.InvariantCulture) + ")"; }
        if (value is Quaternion) { Quaternion q = (Quaternion)value; return "(" + q.x.ToString("0.000", CultureInfo.InvariantCulture) + "," + q.y.ToString("0.000", CultureInfo.InvariantCulture) + "," + q.z.ToString("0.000", CultureInfo.InvariantCulture) + "," + q.w.ToString("0.000", CultureInfo.InvariantCulture) + ")"; }
        IFormattable formattable = value as IFormattable;
        return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }
}
