/*
 * The strip's text area: shows TaskbarLyricsLayout.Text of the latest state in one line. A push
 * slides the previous line up and out while the new line comes in from below, both driven by
 * TaskbarLyricMotion on a 16 ms timer; any other change replaces the line at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Reprise.Desktop;
using System.Diagnostics;

namespace Reprise.Platform.Windows.Taskbar;

internal sealed class TaskbarLyricViewport : Panel, IDisposable
{
    private readonly TextBlock _current = Line();
    private readonly TextBlock _previous = Line();
    private readonly DispatcherTimer _timer;
    private long _started;

    internal TaskbarLyricViewport()
    {
        ClipToBounds = true;
        Children.Add(_previous);
        Children.Add(_current);
        _previous.IsVisible = false;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Slide());
        _timer.Stop();
    }

    internal string Text => _current.Text ?? "";

    /// <summary>
    /// The current line's width in device-independent units.
    /// </summary>
    internal double TextWidth { get; private set; }

    internal void Present(MenuBarState state, bool push)
    {
        var text = TaskbarLyricsLayout.Text(state);
        if (text == Text) return;
        _previous.Text = Text;
        _current.Text = text;
        _current.Measure(Size.Infinity);
        TextWidth = text.Length == 0 ? 0 : _current.DesiredSize.Width;
        _timer.Stop();
        _previous.IsVisible = push;
        if (push)
        {
            _started = Stopwatch.GetTimestamp();
            Slide();
            _timer.Start();
        }
        else
        {
            _current.RenderTransform = null;
        }
    }

    internal void SetForeground(IBrush brush)
    {
        _current.Foreground = brush;
        _previous.Foreground = brush;
    }

    private void Slide()
    {
        var elapsed = Stopwatch.GetElapsedTime(_started);
        var (previous, next) = TaskbarLyricMotion.Offsets(elapsed, Bounds.Height);
        _previous.RenderTransform = new TranslateTransform(0, previous);
        _current.RenderTransform = new TranslateTransform(0, next);
        if (elapsed >= TaskbarLyricMotion.Duration)
        {
            _timer.Stop();
            _previous.IsVisible = false;
        }
    }

    private static TextBlock Line() => new()
    {
        FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap
    };

    public void Dispose() => _timer.Stop();
}
