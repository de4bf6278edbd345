/*
 * Reads the current monitor layout from Windows in two independent ways. List walks monitors with
 * EnumDisplayMonitors and collects each one's rectangle, primary flag, GDI device name and
 * effective DPI. Targets asks the display configuration API for active paths and maps each
 * source's GDI device name to its target, so callers can join the two results on the device name.
 * Targets swallows exceptions and returns whatever it gathered, possibly an empty map.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VdiClient.Core;

static class MonitorApi
{
    /// <summary>
    /// Left, Top, Right and Bottom are copied from the monitor rectangle as reported; Dpi is the
    /// effective horizontal DPI, or 96 when the query fails.
    /// </summary>
    public sealed record Monitor(string Device, int Left, int Top, int Right, int Bottom,
        bool Primary, int Dpi);

    public static unsafe List<Monitor> List()
    {
        var found = new List<Monitor>();
        // Keeping the delegate in a local keeps it rooted for the call.
        EnumProc proc = (monitor, _, _, _) =>
        {
            // Size must be set to the extended struct's size so GetMonitorInfo fills the Device
            // name as well as the rectangles and flags.
            var info = new MonitorInfoEx { Size = sizeof(MonitorInfoEx) };
            if (GetMonitorInfo(monitor, &info))
            {
                // GetDpiForMonitor returns 0 on success; only the X value is kept, and any other
                // result falls back to 96.
                var dpi = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dx, out _) == 0
                    ? (int)dx : 96;
                found.Add(new Monitor(new string(info.Device), info.Monitor.Left,
                    info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom,
                    (info.Flags & MONITORINFOF_PRIMARY) != 0, dpi));
            }
            // Returning true asks the enumeration to continue, so every monitor is visited even
            // when one GetMonitorInfo call fails.
            return true;
        };
        // The callback runs synchronously during this call, so found is complete when it returns.
        EnumDisplayMonitors(0, 0, proc, 0);
        GC.KeepAlive(proc);
        return found;
    }

    /// <summary>Session GDI device name (\\.\DISPLAYn) -> (target device path, friendly name).</summary>
    public static unsafe Dictionary<string, (string Path, string Name)> Targets()
    {
        // Keys are compared ignoring case, so a device name is found whatever its letter case.
        var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The configuration can change between the two calls; retry while it grows.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS,
                    out var pathCount, out var modeCount) != 0) return map;
                // Both buffers get at least one element because fixed on an empty array yields a
                // null pointer. Modes are kept as raw bytes because only their storage is needed,
                // never their contents.
                var paths = new PathInfo[Math.Max(1, pathCount)];
                var modes = new byte[Math.Max(1, modeCount) * ModeInfoSize];
                int result;
                fixed (PathInfo* pathPtr = paths)
                fixed (byte* modePtr = modes)
                    result = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, pathPtr,
                        ref modeCount, modePtr, 0);
                // The counts go by ref, so on success they hold the number of entries actually
                // written, which the loop below relies on; a too-small buffer restarts the attempt
                // with fresh sizes.
                if (result == ERROR_INSUFFICIENT_BUFFER)
                    continue;
                if (result != 0)
                    return map;
                for (var i = 0; i < pathCount; i++)
                {
                    // Each request is a header followed by an output area; Size covers the whole
                    // struct so the call knows how much it may write, and Adapter with Id select
                    // this path's source.
                    var source = new SourceName
                    {
                        Header = new InfoHeader
                        {
                            Type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                            Size = (uint)sizeof(SourceName),
                            Adapter = paths[i].Source.Adapter,
                            Id = paths[i].Source.Id,
                        },
                    };
                    // A path whose name lookup fails is skipped instead of aborting the whole map.
                    if (DisplayConfigGetDeviceInfo(&source.Header) != 0)
                        continue;
                    var target = new TargetName
                    {
                        Header = new InfoHeader
                        {
                            Type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                            Size = (uint)sizeof(TargetName),
                            Adapter = paths[i].Target.Adapter,
                            Id = paths[i].Target.Id,
                        },
                    };
                    if (DisplayConfigGetDeviceInfo(&target.Header) != 0)
                        continue;
                    // TryAdd keeps the first path seen for a GDI name and ignores later ones. The
                    // friendly name is used only when Flags shares a bit with
                    // TARGET_FRIENDLY_NAME_VALID; otherwise it is an empty string.
                    map.TryAdd(new string(source.GdiName), (new string(target.DevicePath),
                        (target.Flags & TARGET_FRIENDLY_NAME_VALID) != 0
                            ? new string(target.FriendlyName) : ""));
                }
                return map;
            }
        }
        catch (Exception)
        {
        }
        // Reached after an exception or after three insufficient-buffer results; the map then
        // holds whatever was added before that point.
        return map;
    }

    private const uint MONITORINFOF_PRIMARY = 1;
    private const int ModeInfoSize = 64; // sizeof(DISPLAYCONFIG_MODE_INFO), a fixed union

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private unsafe delegate bool EnumProc(nint monitor, nint hdc, Rect* rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, EnumProc proc, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe bool GetMonitorInfo(nint monitor, MonitorInfoEx* info);

    private const int MDT_EFFECTIVE_DPI = 0;

    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;

    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
    private const uint TARGET_FRIENDLY_NAME_VALID = 0x00000003;

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type,
        out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern unsafe int QueryDisplayConfig(uint flags, ref uint paths,
        [Out] PathInfo* pathArray, ref uint modes, byte* modeArray, nint topology);

    [DllImport("user32.dll")]
    private static extern unsafe int DisplayConfigGetDeviceInfo(InfoHeader* packet);

    /// <summary>
    /// Common header for DisplayConfigGetDeviceInfo requests; it is the first field of each request
    /// struct, because its address is what gets passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InfoHeader
    {
        public uint Type;
        public uint Size;
        public Luid Adapter;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint Low;
        public int High;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
        public fixed char Device[32];
    }

    /// <summary>
    /// QueryDisplayConfig writes an array of these, so size and field order must match the native
    /// path record exactly or every entry after the first would be misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PathInfo
    {
        public PathSource Source;
        public PathTarget Target;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PathSource
    {
        public Luid Adapter;
        public uint Id;
        public uint ModeIndex;
        public uint Status;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PathTarget
    {
        public Luid Adapter;
        public uint Id;
        public uint ModeIndex;
        public uint Technology;
        public uint Rotation;
        public uint Scaling;
        public uint RefreshNumerator;
        public uint RefreshDenominator;
        public uint ScanLine;
        public int Available;
        public uint Status;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct SourceName
    {
        public InfoHeader Header;
        public fixed char GdiName[32];
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct TargetName
    {
        public InfoHeader Header;
        public uint Flags;
        public uint Technology;
        public ushort EdidManufacturer;
        public ushort EdidProduct;
        public uint ConnectorInstance;
        public fixed char FriendlyName[64];
        public fixed char DevicePath[128];
    }
}
