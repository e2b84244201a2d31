/*
 * Decides whether the taskbar UI should hide for a foreground window. It hides only when the
 * window covers the whole monitor and is neither a desktop or taskbar window nor a Start, search
 * or shell host running from the Windows directory.
 */
namespace Reprise.Platform.Windows.Taskbar;

internal static class TaskbarFullscreenPolicy
{
    internal static bool ShouldHide(
        TaskbarRect monitor,
        TaskbarRect bounds,
        string windowClass,
        string? processPath,
        string windowsDirectory)
    {
        // Desktop and taskbar windows never cause hiding, even when they cover the monitor.
        if (windowClass is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        // Each monitor edge must be reached or passed. A maximized window that leaves the taskbar
        // strip uncovered fails the bottom check.
        if (bounds.Left > monitor.Left || bounds.Top > monitor.Top ||
            bounds.Right < monitor.Right || bounds.Bottom < monitor.Bottom)
            return false;
        return !IsShellSurface(processPath, windowsDirectory);
    }

    internal static bool IsShellSurface(string? processPath, string windowsDirectory)
    {
        if (string.IsNullOrWhiteSpace(processPath) || string.IsNullOrWhiteSpace(windowsDirectory)) return false;
        // Separators are normalized and the trailing slash is trimmed, so C:\Windows\ and
        // C:/Windows match the same paths.
        var path = processPath.Replace('\\', '/');
        var windows = windowsDirectory.Replace('\\', '/').TrimEnd('/');
        // Only executables directly or indirectly under SystemApps or System32 qualify.
        if (!path.StartsWith(windows + "/SystemApps/", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith(windows + "/System32/", StringComparison.OrdinalIgnoreCase))
            return false;
        // The file name is whatever follows the last slash, and it is compared without regard to
        // case against the listed shell hosts.
        var file = path[(path.LastIndexOf('/') + 1)..];
        return file.Equals("StartMenuExperienceHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("SearchHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("SearchApp.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("SearchUI.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("ShellExperienceHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("ShellHost.exe", StringComparison.OrdinalIgnoreCase);
    }
}
