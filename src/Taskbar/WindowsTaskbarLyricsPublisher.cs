/*
 * Shows a borderless, transparent, topmost window on the taskbar that holds a small cover
 * thumbnail (or a music-note glyph) and the current lyric line. Publish stores the latest
 * MenuBarState, updates text, cover and tooltip, and then calls Reposition; a 250 ms timer that
 * StartAsync starts also calls Reposition. Reposition reads the taskbar geometry and asks
 * TaskbarLyricsLayout for a pixel rectangle. It hides the window when there is nothing to show,
 * nothing fits, or a fullscreen app covers that monitor. Otherwise it either snaps the window to
 * the new rectangle or starts a 16 ms timer that animates the width through ResizeFrame. A window
 * closed from outside is rebuilt around the same content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Reprise.Desktop;
using System.Buffers;
using System.Diagnostics;
using System.IO;
namespace Reprise.Platform.Windows.Taskbar;

internal sealed class WindowsTaskbarLyricsPublisher: IMenuBarPublisher
{
    private readonly TaskbarLyricViewport _text;
    private readonly Image _cover;
    private readonly PanelGlyph _fallback;
    private readonly Border _coverFrame;
    private Bitmap? _coverBitmap;
    private byte[] _coverPng = [];
    private Window _window;
    private readonly Border _content;
    private bool _windowClosed;
    private readonly DispatcherTimer _positionTimer;
    private readonly DispatcherTimer _widthTimer;
    /// <summary>
    /// Last rectangle the layout asked for, in physical pixels; it is null while hidden, so the
    /// next visible pass always applies a position.
    /// </summary>
    private TaskbarRect? _targetRectangle;
    /// <summary>
    /// Rectangle currently on screen; it is the start of a width animation and the bounds reported
    /// by Activated.
    /// </summary>
    private TaskbarRect? _displayedRectangle;
    private TaskbarRect _fromRectangle;
    /// <summary>
    /// Horizontal bounds that animation frames are clipped to, recomputed on every visible
    /// Reposition.
    /// </summary>
    private TaskbarRect _safeRectangle;
    private long _resizeStarted;
    /// <summary>
    /// Pixels per Avalonia unit (dpi / 96), used to turn pixel sizes into window Width and Height.
    /// </summary>
    private double _scale = 1;
    /// <summary>
    /// Set by Publish and cleared by the next Reposition, so only a lyric change can animate;
    /// timer-driven passes snap.
    /// </summary>
    private bool _animateNextWidth;
    private MenuBarState? _state;
    private bool _disposed;

    internal WindowsTaskbarLyricsPublisher()
    {
        _text = new TaskbarLyricViewport
        {
            Height = 26,
            VerticalAlignment = VerticalAlignment.Center
        };
        _cover = new Image { Stretch = Stretch.UniformToFill };
        _fallback = new PanelGlyph
        {
            Icon = PanelIcons.MusicNote,
            IconSize = 16
        };
        _coverFrame = new Border
        {
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 8, 0),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
            Child = new Grid { Children = { _cover, _fallback } }
        };
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children = { _coverFrame, _text }
        };
        // The text sits in the star column, so it gets whatever width the auto-sized cover column
        // leaves.
        Grid.SetColumn(_text, 1);
        _content = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 0),
            Child = row,
            VerticalAlignment = VerticalAlignment.Top
        };
        _window = CreateWindow();
        _positionTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(250),
            DispatcherPriority.Background,
            (_, _) => Reposition());
        _widthTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(16),
            DispatcherPriority.Render,
            (_, _) => ResizeFrame());
        // Stopped here so the width animation runs only when Reposition starts it.
        _widthTimer.Stop();
    }

    private Window CreateWindow()
    {
        var next = new Window
        {
            Title = "Reprise 작업 표시줄 가사",
            WindowDecorations = WindowDecorations.None,
            CanResize = false,
            MinWidth = 1,
            MinHeight = 1,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            Topmost = true,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            WindowStartupLocation = WindowStartupLocation.Manual,
            Padding = new Thickness(),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = _content
        };
        // A native handle exists only once the window is open, so taskbar-specific window setup
        // waits for Opened.
        next.Opened += (_, _) =>
        {
            var handle = next.TryGetPlatformHandle();
            if (handle is not null)
            {
                WindowsTaskbarGeometry.Configure(handle.Handle);
            }
        };
        // A left click reports the on-screen pixel rectangle; clicks are ignored while nothing has
        // been placed.
        next.PointerPressed += (_, args) =>
        {
            if (args.GetCurrentPoint(next).Properties.IsLeftButtonPressed
                && _displayedRectangle is { } rectangle)
            {
                Activated?.Invoke(this, new MenuBarActivatedEventArgs(
                    new PixelRect(
                        rectangle.Left,
                        rectangle.Top,
                        rectangle.Width,
                        rectangle.Height)));
            }
        };
        // Reposition checks this flag and builds a replacement instead of reusing a closed window.
        next.Closed += (_, _) => _windowClosed = true;
        return next;
    }

    public event EventHandler? Activated;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _positionTimer.Start();
        return Task.CompletedTask;
    }

    public void Publish(MenuBarState state)
    {
        if (_disposed)
        {
            return;
        }
        // Captured before Present, which may change _text.Text, so the comparison below sees
        // whether the line really changed.
        var previousText = _text.Text;
        var visible = _window.IsVisible;
        _text.Present(
            state,
            visible && TaskbarLyricMotion.ShouldPush(_state, state));
        // The width animates only for a visible strip whose text changed within the same track and
        // side and that does not reserve a fixed text width; a new track or a side switch snaps.
        _animateNextWidth = visible
            && previousText != _text.Text
            && !state.ReservesTextWidth
            && _state?.TrackKey == state.TrackKey
            && _state?.PrefersLeft == state.PrefersLeft;
        // Must be stored after the comparisons above, which need the previous state, and before
        // Reposition, which reads it.
        _state = state;
        UpdateCover(state);
        ToolTip.SetTip(_text, state.ToolTip);
        Reposition();
    }

    private void Reposition()
    {
        if (_disposed)
        {
            return;
        }
        // The content is detached from the closed window first, because a control can have only
        // one parent; both rectangles are cleared so the new window is placed from scratch.
        if (_windowClosed)
        {
            _widthTimer.Stop();
            _targetRectangle = null;
            _displayedRectangle = null;
            _window.Content = null;
            _window = CreateWindow();
            _windowClosed = false;
        }
        // Any one of these hides the strip: not running or lyrics off, empty text with no artwork,
        // no taskbar geometry, no room from the layout, or a fullscreen app on the taskbar's
        // monitor.
        if (_state is not { IsRunning: true, ShowsLyrics: true }
            || _text.Text.Length == 0 && !_state.ShowsArtwork
            || WindowsTaskbarGeometry.Read() is not { } frame
            || TaskbarLyricsLayout.Place(
                frame,
                _state.MaxWidthChars,
                _state.ShowsArtwork,
                _text.TextWidth,
                _state.ReservesTextWidth && !_state.HidesText,
                _state.PrefersLeft) is not { } rectangle
            || WindowsTaskbarGeometry.IsFullscreen(frame.Monitor))
        {
            _widthTimer.Stop();
            _targetRectangle = null;
            _displayedRectangle = null;
            if (_window.IsVisible)
            {
                _window.Hide();
            }
            return;
        }
        // A reported DPI of 0 is treated as 96. For example, 144 DPI gives a scale of 1.5 and a
        // gap of round(4 × 1.5 × 2) = 12 px.
        var dpi = frame.Dpi is 0 ? 96 : frame.Dpi;
        var scale = dpi / 96.0;
        var gap = (int)Math.Round(4 * scale * 2);
        // When the strip prefers the left and fits inside the leading free space, frames are
        // clipped to that space inset by the gap on both sides. Otherwise the bounds are a
        // 60-character reserved-width layout on the default side, or the target itself if that
        // layout does not fit.
        _safeRectangle = _state.PrefersLeft && frame.LeadingSpace is { } leading
            && rectangle.Right <= leading.Right
            ? new TaskbarRect(
                leading.Left + gap,
                frame.Bar.Top,
                leading.Right - gap,
                frame.Bar.Bottom)
            : TaskbarLyricsLayout.Place(frame, 60, _state.ShowsArtwork, null, true, false) ?? rectangle;
        // Nothing is reapplied when neither the target nor the DPI changed, so steady 250 ms ticks
        // leave a running animation alone.
        if (_targetRectangle != rectangle || _scale != scale)
        {
            _widthTimer.Stop();
            var previous = _displayedRectangle;
            var sameDpi = _scale == scale;
            _scale = scale;
            _targetRectangle = rectangle;
            // Animation needs the same DPI, an existing displayed rectangle with the same top and
            // bottom, and one horizontal edge kept in place, so the strip grows or shrinks from
            // its anchored side; every other change snaps.
            if (_animateNextWidth && sameDpi
                && previous is { Top: var top, Bottom: var bottom } oldFrame
                && top == rectangle.Top
                && bottom == rectangle.Bottom
                && (oldFrame.Left == rectangle.Left
                    || oldFrame.Right == rectangle.Right))
            {
                _fromRectangle = oldFrame;
                _resizeStarted = Stopwatch.GetTimestamp();
                ResizeFrame();
                _widthTimer.Start();
            }
            else
            {
                ApplyRectangle(rectangle);
            }
        }
        _animateNextWidth = false;
        var foreground = TaskbarForeground();
        _text.SetForeground(foreground);
        _fallback.Foreground = foreground;
        // A minimized window is restored before Show so the strip actually appears.
        if (_window.WindowState is WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        if (!_window.IsVisible)
        {
            _window.Show();
        }
        // After every visible pass the native window is raised again, which keeps it in front of
        // the taskbar.
        var shown = _window.TryGetPlatformHandle();
        if (shown is not null)
        {
            WindowsTaskbarGeometry.Raise(shown.Handle);
        }
    }

    /// <summary>
    /// Each tick interpolates from _fromRectangle toward the target using the time since
    /// _resizeStarted, clips the left and right edges to _safeRectangle, and stops once
    /// TaskbarLyricMotion.Duration has passed.
    /// </summary>
    private void ResizeFrame()
    {
        // A hide or a window rebuild clears the target, so a pending tick ends the animation here.
        if (_targetRectangle is not { } target)
        {
            _widthTimer.Stop();
            return;
        }
        var elapsed = Stopwatch.GetElapsedTime(_resizeStarted);
        var rectangle = TaskbarLyricMotion.Rectangle(
            _fromRectangle,
            target,
            elapsed);
        var clipped = rectangle with
        {
            Left = Math.Max(rectangle.Left, _safeRectangle.Left),
            Right = Math.Min(rectangle.Right, _safeRectangle.Right)
        };
        ApplyRectangle(clipped);
        if (elapsed >= TaskbarLyricMotion.Duration)
        {
            _widthTimer.Stop();
        }
    }

    /// <summary>
    /// Position is set in physical pixels, but Width and Height in scaled units. For example, 300 ×
    /// 48 px at scale 1.5 gives 200 × 32, and the width never drops below 1.
    /// </summary>
    private void ApplyRectangle(TaskbarRect rectangle)
    {
        _displayedRectangle = rectangle;
        _window.Width = Math.Max(1, rectangle.Width / _scale);
        _window.Height = rectangle.Height / _scale;
        _window.Position = new PixelPoint(rectangle.Left, rectangle.Top);
    }

    /// <summary>
    /// The image is decoded only when the PNG bytes differ from the last ones seen. Empty or
    /// unreadable bytes give no bitmap, so the music-note glyph shows instead.
    /// </summary>
    private void UpdateCover(MenuBarState state)
    {
        _coverFrame.IsVisible = state.ShowsArtwork;
        if (!_coverPng.AsSpan().SequenceEqual(state.IconPng))
        {
            Bitmap? bitmap = null;
            try
            {
                if (state.IconPng.Length > 0)
                {
                    using var memory = new MemoryStream(state.IconPng, writable: false);
                    bitmap = new Bitmap(memory);
                }
            }
            catch (Exception exception)
                when (exception is ArgumentException or IOException or NotSupportedException or InvalidOperationException)
            {
                // Corrupt album-art bytes are cosmetic; text/menu ownership must remain intact.
                bitmap = null;
            }
            // The new source is assigned before the old bitmap is disposed, so the image never
            // refers to a disposed bitmap.
            _cover.Source = bitmap;
            _coverBitmap?.Dispose();
            _coverBitmap = bitmap;
            _coverPng = state.IconPng;
        }
        _cover.IsVisible = _coverBitmap is not null;
        _fallback.IsVisible = _coverBitmap is null;
    }

    /// <summary>
    /// A SystemUsesLightTheme value of 0 means a dark theme, which gets light text. A missing key
    /// or value, any other value, or a read error gives black.
    /// </summary>
    private static IBrush TaskbarForeground()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("SystemUsesLightTheme") is 0
                ? Brushes.WhiteSmoke
                : Brushes.Black;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Brushes.Black;
        }
    }

    /// <summary>
    /// Repeat calls do nothing. Publish and Reposition also return early afterwards, so late timer
    /// ticks or state updates touch nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _positionTimer.Stop();
        _widthTimer.Stop();
        _text.Dispose();
        _window.Close();
        _cover.Source = null;
        _coverBitmap?.Dispose();
    }
}
