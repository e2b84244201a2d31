/*
 * Reads the primary taskbar through user32 and UI Automation: the bar's window rectangle, its
 * monitor and DPI, and the tray, task list and leading space that TaskbarAccessibility resolves.
 * While the shell (the taskbar itself, Start or search) has the focus, the cached frame is served.
 * IsFullscreen applies TaskbarFullscreenPolicy to the foreground window. Configure makes the strip
 * a non-activating window owned by the taskbar, so it stays above the bar; Raise keeps it topmost.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Reprise.Platform.Windows.Taskbar;

internal static class WindowsTaskbarGeometry
{
    /// <summary>
    /// One cache for the whole process, shared by every Read, which chooses between the fresh
    /// values and the frame it stored.
    /// </summary>
    private static readonly TaskbarFrameCache Cache = new();

    internal static TaskbarFrame? Read()
    {
        // Shell_TrayWnd is the window class of the primary taskbar. Without that window or its
        // rectangle there is no frame.
        var taskbar = FindWindowW("Shell_TrayWnd", null);
        if (taskbar == 0 || !GetWindowRect(taskbar, out var bar)) return null;
        var monitor = Monitor(taskbar);
        if (monitor is null) return null;
        // GetDpiForWindow gives 0 for an invalid window, which TaskbarFrame's rule counts as 96.
        var dpi = GetDpiForWindow(taskbar);
        // The automation elements read from the taskbar window are resolved against the bar
        // rectangle and DPI into the tray, task list and leading space.
        var (tray, taskList, leadingSpace) = TaskbarAccessibility.Resolve(bar, TaskbarAccessibility.Read(taskbar), dpi);
        var foreground = GetForegroundWindow();
        // The shell counts as focused when the foreground window is a primary or secondary
        // taskbar, or its process is one TaskbarFullscreenPolicy treats as a shell surface. A path
        // that cannot be read is passed on as null.
        var shellHasFocus = foreground != 0 && (ClassName(foreground) is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd"
            || TaskbarFullscreenPolicy.IsShellSurface(ProcessPath(foreground), WindowsDirectory));
        return Cache.Resolve(taskbar, bar, monitor.Value, dpi, tray, taskList, shellHasFocus, leadingSpace);
    }

    internal static bool IsFullscreen(TaskbarRect monitor)
    {
        var foreground = GetForegroundWindow();
        // Without a foreground window, or when its rectangle cannot be read, the strip is not
        // hidden.
        return foreground != 0 && GetWindowRect(foreground, out var bounds) && TaskbarFullscreenPolicy.ShouldHide(
            monitor, bounds, ClassName(foreground), ProcessPath(foreground), WindowsDirectory);
    }

    internal static void Configure(nint window)
    {
        var taskbar = FindWindowW("Shell_TrayWnd", null);
        if (taskbar != 0)
        {
            // On a top-level window GWLP_HWNDPARENT sets the owner, not the parent, and an owned
            // window stays above its owner in z-order. If the taskbar is missing, the styles below
            // are still applied.
            SetWindowLongPtrW(window, GwlpHwndParent, taskbar);
        }
        // WS_EX_TOOLWINDOW keeps the strip off the taskbar buttons and Alt+Tab. WS_EX_NOACTIVATE
        // keeps clicks on it from taking focus. The existing extended styles are kept by OR-ing.
        SetWindowLongPtrW(window, GwlExStyle, GetWindowLongPtrW(window, GwlExStyle) | WsExToolWindow | WsExNoActivate);
    }

    internal static void Raise(nint window)
    {
        // With no move, no size and no activate, this call only puts the window back in the
        // topmost band, so it can be repeated without moving or focusing the strip.
        SetWindowPos(window, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    private static string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private static TaskbarRect? Monitor(nint window)
    {
        // cbSize must hold the struct's size before GetMonitorInfoW is called.
        // MONITOR_DEFAULTTONEAREST still gives a monitor for a window that lies off every screen.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        return GetMonitorInfoW(MonitorFromWindow(window, MonitorDefaultToNearest), ref info) ? info.Monitor : null;
    }

    private static string ClassName(nint window)
    {
        var name = new StringBuilder(256);
        // A return of 0 means failure and yields an empty name, which matches none of the class
        // names the callers compare.
        return GetClassNameW(window, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    private static string? ProcessPath(nint window)
    {
        GetWindowThreadProcessId(window, out var id);
        // A process id of 0 means the window's process could not be found.
        if (id == 0) return null;
        try
        {
            using var process = Process.GetProcessById((int)id);
            // Reading MainModule can be denied for elevated or other users' processes, and the
            // process may exit between the two calls. Those cases give null instead of an
            // exception.
            return process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Win32 values: the GWL_EXSTYLE and GWLP_HWNDPARENT indexes, the WS_EX_TOOLWINDOW and
    /// WS_EX_NOACTIVATE styles, HWND_TOPMOST, the SWP_ flags and MONITOR_DEFAULTTONEAREST.
    /// </summary>
    private const int GwlExStyle = -20, GwlpHwndParent = -8;
    private const nint WsExToolWindow = 0x80, WsExNoActivate = 0x08000000, HwndTopmost = -1;
    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoActivate = 0x10, MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        /// <summary>
        /// Laid out as MONITORINFO: cbSize, rcMonitor, rcWork, dwFlags. TaskbarRect's four ints are
        /// in RECT's left, top, right, bottom order, so it marshals as RECT here and in
        /// GetWindowRect.
        /// </summary>
        public int Size;
        public TaskbarRect Monitor, Work;
        public uint Flags;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowW(string className, string? title);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out TaskbarRect bounds);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint window, StringBuilder name, int capacity);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint window, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtrW(nint window, int index, nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}
