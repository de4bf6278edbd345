using System.Windows;
using System.Windows.Interop;
using VdiClient.Core;

namespace VdiClient;

/// Размер и позиция окна рабочего места: первый раз — заметная доля рабочей области, потом —
/// то, что было. Хранится под ключом resource id.
internal static class WindowMemory
{
    const double FirstShare = 0.6;
    const double MinWidth = 800, MinHeight = 560;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint MonitorFromRect(ref Rect32 rect, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect32 rect);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// Первый показ: доля рабочей области, но не меньше минимума и не больше её размера.
    public static void SizeFirstTime(Window window)
    {
        var work = SystemParameters.WorkArea;
        // A 1920×1040 work area gives 1152×624. A 1280×720 one gives 768→800 wide and 432→560
        // high, then capped at the work area.
        window.Width = Math.Min(work.Width, Math.Max(MinWidth, Math.Round(work.Width * FirstShare)));
        window.Height = Math.Min(work.Height, Math.Max(MinHeight, Math.Round(work.Height * FirstShare)));
    }

    /// Прошлое положение, приведённое к рабочей области нынешнего монитора (подключался другой
    /// дисплей, выросло разрешение). Слишком маленькое или вне мониторов — не восстанавливаем.
    public static Rect32? Saved(string resourceId)
    {
        // Stored as [left, top, width, height]; any other length is ignored.
        if (!Store.Shared.SessionWindows.TryGetValue(resourceId, out var saved) || saved.Length != 4) return null;
        var rect = new Rect32 { Left = saved[0], Top = saved[1], Right = saved[0] + saved[2], Bottom = saved[1] + saved[3] };
        if (saved[2] < 400 || saved[3] < 280) return null;

        // With flag 0 the call returns a null handle when the rect touches no monitor.
        var monitor = MonitorFromRect(ref rect, 0 /* MONITOR_DEFAULTTONULL */);
        if (monitor == 0) return null;
        // GetMonitorInfo needs cbSize set before the call.
        var info = new MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref info)) return null;
        return Fit(rect, info.Work);
    }

    /// Ставит окно в заданный прямоугольник; если фактическое положение не сошлось
    /// с запрошенным — повторяет ещё раз.
    public static void Place(Window window, Rect32 rect)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Keeps z-order and does not activate the window.
        const uint Flags = 0x0004 /* SWP_NOZORDER */ | 0x0010; /* SWP_NOACTIVATE */
        SetWindowPos(hwnd, 0, rect.Left, rect.Top, rect.Width, rect.Height, Flags);
        // Retried once only; the result of the second call is not checked.
        if (GetWindowRect(hwnd, out var now)
            && (now.Width != rect.Width || now.Height != rect.Height || now.Left != rect.Left || now.Top != rect.Top))
            SetWindowPos(hwnd, 0, rect.Left, rect.Top, rect.Width, rect.Height, Flags);
    }

    public static Rect32? Current(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // The handle is 0 until the window has a native source, so this returns null.
        return hwnd != 0 && GetWindowRect(hwnd, out var rect) ? rect : null;
    }

    public static void Save(string resourceId, Rect32 rect)
    {
        // Stored before saving, so after a write failure the value still holds for the rest of the
        // session.
        Store.Shared.SessionWindows[resourceId] = [rect.Left, rect.Top, rect.Width, rect.Height];
        try { Store.Shared.Save(); }
        catch (Exception exc) { Log.Info("окно сеанса: не сохранено — " + exc.Message); }
    }

    static Rect32 Fit(Rect32 rect, Rect32 work)
    {
        var width = Math.Min(rect.Width, work.Width);
        var height = Math.Min(rect.Height, work.Height);
        // Width is already no larger than the work area, so the clamp's min ≤ max. Example: work
        // 0..1920, left 1500, width 800 gives left 1120.
        var left = Math.Clamp(rect.Left, work.Left, work.Right - width);
        var top = Math.Clamp(rect.Top, work.Top, work.Bottom - height);
        return new Rect32 { Left = left, Top = top, Right = left + width, Bottom = top + height };
    }

    /// user32 RECT: Left/Top/Right/Bottom в физических пикселях.
    public struct Rect32
    {
        /// <summary>
        /// Field order matches RECT for marshalling.
        /// </summary>
        public int Left, Top, Right, Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
        public readonly override string ToString() => $"{Left},{Top} {Width}×{Height}";
    }

    /// <summary>
    /// Must match MONITORINFO's layout; Size is its cbSize.
    /// </summary>
    struct MonitorInfo { public int Size; public Rect32 Monitor, Work; public uint Flags; }
}
