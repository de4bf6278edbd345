using System.Collections.Generic;
using System.Linq;

namespace VdiClient.Core;

/// <summary>
/// The span of several monitors as one desktop, carried between processes.
/// <para>
/// RDP describes a multi-monitor desktop as its bounding box (Width × Height at
/// DesktopTop/Left) plus the screens the client should use. The box alone loses
/// where the screens are, so the screens are carried as well.
/// </para>
/// </summary>
public sealed record MonitorLayout(string Spec, int Left, int Top, int Width, int Height,
    int PrimaryDpi, IReadOnlyList<ScreenRect> Screens)
{
    /// <summary>
    /// The virtual desktop covering every connected monitor, or null when there
    /// is only one, or the span is implausible.
    /// </summary>
    public static MonitorLayout? AllMonitors()
    {
        List<MonitorApi.Monitor> monitors = MonitorApi.List();
        if (monitors.Count < 2)
            return null;

        // The bounding box spans the extremes, so gaps between monitors count toward its size; the
        // example above gives 4480×1440.
        int left = monitors.Min(m => m.Left);
        int top = monitors.Min(m => m.Top);
        int right = monitors.Max(m => m.Right);
        int bottom = monitors.Max(m => m.Bottom);

        // A desktop wider or taller than 8192 pixels is not spanned.
        if (right - left > 8192 || bottom - top > 8192)
            return null;

        // With no monitor flagged primary, the first listed one supplies PrimaryDpi.
        MonitorApi.Monitor primary = monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];

        // The spec lists the primary monitor's origin in client coordinates,
        // which must be the session's first monitor; start the list with it.
        IOrderedEnumerable<MonitorApi.Monitor> ordered = monitors.OrderByDescending(m => m.Primary);

        // Primary first, then the rest in List order, because OrderByDescending is stable. For
        // example, a 1920×1080 primary at 0,0 and a 2560×1440 screen at 1920,0 give
        // "0,0,1920,1080,primary;1920,0,2560,1440".
        string spec = string.Join(";",
            ordered.Select(m => $"{m.Left},{m.Top},{m.Right - m.Left},{m.Bottom - m.Top}" + (m.Primary ? ",primary" : "")));

        // Screens keep List order, not the primary-first order of the spec.
        List<ScreenRect> screens = monitors.Select(m => new ScreenRect(m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top)).ToList();

        return new MonitorLayout(spec, left, top, right - left, bottom - top, primary.Dpi, screens);
    }

    /// <summary>
    /// The full-screen layout for a tag whose monitor choice is already settled.
    /// <para>
    /// The launch settings are derived from this layout, and the same choice
    /// places the window; returning both the layout and the monitor it chose
    /// keeps those two decisions the same decision.
    /// </para>
    /// </summary>
    public static (MonitorLayout? Layout, DisplayMonitor? Monitor) Placement(bool fullScreen, MonitorChoice choice)
    {
        if (!fullScreen)
            return (null, null);

        // When the span is refused (one monitor, or over 8192), an all-monitor choice falls
        // through to picking a single screen.
        if (choice.IsAll && AllMonitors() is { } layout)
            return (layout, null);

        List<DisplayMonitor> monitors = DisplayMonitor.Current();
        int? index = choice.ScreenIndex(monitors.Select(d => d.Info).ToList());
        // A null index leaves the monitor null.
        return (null, index is null ? null : monitors[index.Value]);
    }
}

/// <summary>One physical monitor, for locating the window that should show it.</summary>
public sealed record DisplayMonitor(MonitorScreen Info, int Left, int Top, int Right, int Bottom, int Dpi)
{
    public int Width => Right - Left;
    public int Height => Bottom - Top;

    /// <summary>The monitors to choose from, named like the editor's — same ids.</summary>
    public static List<DisplayMonitor> Current()
    {
        Dictionary<string, (string, string)> targets = MonitorApi.Targets();

        // A device with no target, or with an empty target id, is named by its device string with
        // an empty name.
        return MonitorApi.List().Select(m =>
        {
            (string id, string name) = targets.TryGetValue(m.Device, out (string, string) t) && t.Item1.Length > 0
                ? t
                : (m.Device, "");

            var info = new MonitorScreen(id, name, m.Primary, m.Left, m.Top);
            return new DisplayMonitor(info, m.Left, m.Top, m.Right, m.Bottom, m.Dpi);
        }).ToList();
    }
}
