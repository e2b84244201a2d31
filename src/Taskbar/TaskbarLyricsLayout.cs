/*
 * Taskbar geometry values and the strip's layout. Text picks the part of the lyric line that the
 * strip shows: a line longer than MaxWidthChars is shown one page of MaxWidthChars characters at a
 * time, turning every PageDuration from the line's start, and nothing is shown while paused or
 * with text hidden. Place finds the strip's rectangle in physical pixels: in the free space before
 * the task buttons when the state prefers the left and it fits there, otherwise right-aligned
 * against the tray and after the task buttons, or null when it does not fit.
 */
using Reprise.Desktop;

namespace Reprise.Platform.Windows.Taskbar;

internal readonly record struct TaskbarRect(int Left, int Top, int Right, int Bottom)
{
    internal int Width => Right - Left;
    internal int Height => Bottom - Top;
}

/// <param name="Bar">The taskbar window.</param>
/// <param name="Tray">The notification area, from its left edge to the bar's right edge.</param>
/// <param name="TaskList">The span of the task buttons, when found.</param>
/// <param name="Monitor">The monitor the taskbar is on.</param>
/// <param name="Dpi">The taskbar's DPI; 0 counts as 96.</param>
/// <param name="LeadingSpace">The free space between the start of the bar and the task buttons.</param>
internal sealed record TaskbarFrame(
    TaskbarRect Bar,
    TaskbarRect Tray,
    TaskbarRect? TaskList,
    TaskbarRect Monitor,
    uint Dpi,
    TaskbarRect? LeadingSpace);

internal static class TaskbarLyricsLayout
{
    internal static readonly TimeSpan PageDuration = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Widths in device-independent units: the strip's padding on each side, the cover with its
    /// margin, and one character of the width limit.
    /// </summary>
    internal const double Padding = 6, Cover = 28, CharacterWidth = 7;

    internal static string Text(MenuBarState state)
    {
        if (!state.IsPlaying || state.HidesText || string.IsNullOrWhiteSpace(state.LyricText)) return "";
        var text = state.LyricText.Trim();
        var size = state.MaxWidthChars;
        if (size <= 0 || text.Length <= size) return text;
        var pages = (text.Length + size - 1) / size;
        var page = Math.Clamp(
            (int)((state.PositionMs - state.LyricStartMs) / PageDuration.TotalMilliseconds), 0, pages - 1);
        return text.Substring(page * size, Math.Min(size, text.Length - page * size));
    }

    /// <param name="textWidth">The text's own width in device-independent units; null counts as 0.</param>
    /// <param name="reserveWidth">Takes the full MaxWidthChars width whatever the text's.</param>
    internal static TaskbarRect? Place(
        TaskbarFrame frame,
        int maxWidthChars,
        bool showsArtwork,
        double? textWidth,
        bool reserveWidth,
        bool prefersLeft)
    {
        var scale = (frame.Dpi is 0 ? 96 : frame.Dpi) / 96.0;
        var gap = (int)Math.Round(4 * scale * 2);
        var limit = Math.Max(0, maxWidthChars) * CharacterWidth;
        var text = reserveWidth ? limit : Math.Min(textWidth ?? 0, limit);
        var width = (int)Math.Ceiling((2 * Padding + (showsArtwork ? Cover : 0) + text) * scale);
        var bar = frame.Bar;
        if (prefersLeft && frame.LeadingSpace is { } leading && leading.Left + gap + width <= leading.Right - gap)
        {
            return new(leading.Left + gap, bar.Top, leading.Left + gap + width, bar.Bottom);
        }
        var right = frame.Tray.Left - gap;
        var floor = (frame.TaskList?.Right ?? bar.Left) + gap;
        return right - width < floor ? null : new(right - width, bar.Top, right, bar.Bottom);
    }
}
