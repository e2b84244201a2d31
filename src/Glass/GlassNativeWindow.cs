/*
 * The native window behind the now-playing panel that the glass thumbnails are drawn into: a
 * non-activating, click-through popup of the system's static class, with DWM transitions off so it
 * moves with the panel without animating. Place puts it directly under the panel at the panel's
 * bounds; SetShape rounds its corners like the panel's. Failed native calls throw, which the
 * backdrop turns into its failed state.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Reprise.Platform.Windows.Glass;

internal static class GlassNativeWindow
{
    /// <summary>
    /// The panel's corner radius in device-independent units.
    /// </summary>
    internal const int CornerRadius = 16;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rectangle
    {
        public int Left, Top, Right, Bottom;
    }

    internal static nint Create()
    {
        var handle = CreateWindowExW(WsExToolWindow | WsExNoActivate | WsExTransparent, "Static", "Reprise Glass",
            WsPopup, 0, 0, 1, 1, 0, 0, 0, 0);
        if (handle == 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
        int disabled = 1;
        var result = DwmSetWindowAttribute(handle, DwmwaTransitionsForceDisabled, ref disabled, sizeof(int));
        if (result < 0)
        {
            DestroyWindow(handle);
            Marshal.ThrowExceptionForHR(result);
        }
        return handle;
    }

    internal static void Hide(nint handle) => ShowWindow(handle, SwHide);

    internal static void SetShape(nint handle, int width, int height, float scale)
    {
        var diameter = (int)MathF.Round(2 * CornerRadius * scale);
        var region = CreateRoundRectRgn(0, 0, width + 1, height + 1, diameter, diameter);
        if (region == 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
        // On success the window owns the region; otherwise it is still ours to free.
        if (SetWindowRgn(handle, region, true) == 0)
        {
            DeleteObject(region);
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    internal static void Place(nint handle, nint foreground, Rectangle bounds)
    {
        if (!SetWindowPos(handle, foreground, bounds.Left, bounds.Top, bounds.Right - bounds.Left,
                bounds.Bottom - bounds.Top, SwpNoActivate | SwpShowWindow))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    internal static Rectangle Bounds(nint handle) =>
        GetWindowRect(handle, out var bounds) ? bounds : throw new Win32Exception(Marshal.GetLastPInvokeError());

    internal static uint Dpi(nint handle) => GetDpiForWindow(handle);

    internal static bool IsDirectlyBehind(nint handle, nint foreground) =>
        GetWindow(foreground, GwHwndNext) == handle && IsWindowVisible(handle);

    internal static void Destroy(nint handle) => DestroyWindow(handle);

    private const uint WsExToolWindow = 0x80, WsExTransparent = 0x20, WsExNoActivate = 0x08000000, WsPopup = 0x80000000;
    private const uint SwpNoActivate = 0x10, SwpShowWindow = 0x40, DwmwaTransitionsForceDisabled = 3;
    internal const uint GwHwndNext = 2;
    private const int SwHide = 0;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint handle, int command);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint handle, nint insertAfter, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowRect(nint handle, out Rectangle bounds);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint handle);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint handle, uint command);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint handle);
    [DllImport("user32.dll", SetLastError = true)] private static extern int SetWindowRgn(nint handle, nint region, bool redraw);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint handle, uint attribute, ref int value, int size);
}
