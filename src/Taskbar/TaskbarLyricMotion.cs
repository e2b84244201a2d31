/*
 * Turns elapsed time into one eased progress shared by lyric line offsets and the item rectangle;
 * ShouldPush decides whether a line change slides at all.
 */
using Avalonia.Animation.Easings;
using Reprise.Desktop;

namespace Reprise.Platform.Windows.Taskbar;

internal static class TaskbarLyricMotion
{
    internal static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(280);
    private static readonly SplineEasing Easing = new() { X1 = .42, Y1 = 0, X2 = .58, Y2 = 1 };

    /// <summary>
    /// Requires running, lyric-showing states on one non-empty track key, non-blank lyrics, and a
    /// changed, non-empty displayed text.
    /// </summary>
    internal static bool ShouldPush(MenuBarState previous, MenuBarState current) =>
        previous is not null &&
        previous.IsRunning &&
        previous.ShowsLyrics &&
        current.IsRunning &&
        current.ShowsLyrics &&
        !string.IsNullOrWhiteSpace(previous.LyricText) &&
        !string.IsNullOrWhiteSpace(current.LyricText) &&
        !string.IsNullOrEmpty(current.TrackKey) &&
        previous.TrackKey == current.TrackKey &&
        TaskbarLyricsLayout.Text(previous).Length > 0 &&
        TaskbarLyricsLayout.Text(previous) != TaskbarLyricsLayout.Text(current);

    internal static (double Previous, double Next) Offsets(TimeSpan elapsed, double height)
    {
        double progress = Progress(elapsed);
        // Previous goes from 0 to -height while Next goes from height to 0.
        return (-progress * height, (1 - progress) * height);
    }

    /// <summary>
    /// Clamping first makes negative elapsed give 0 and anything past Duration give 1.
    /// </summary>
    internal static double Progress(TimeSpan elapsed) => Easing.Ease(Math.Clamp(elapsed.TotalMilliseconds / Duration.TotalMilliseconds, 0, 1));

    internal static TaskbarRect Rectangle(TaskbarRect from, TaskbarRect target, TimeSpan elapsed)
    {
        double progress = Progress(elapsed);
        // Only Left and Right interpolate; Top and Bottom take the target at once.
        return new((int)Math.Round(from.Left + (target.Left - from.Left) * progress),
            target.Top,
            (int)Math.Round(from.Right + (target.Right - from.Right) * progress),
            target.Bottom);
    }
}
