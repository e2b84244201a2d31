/*
 * Keeps a separate native background window and a GlassScene in step with the now playing window.
 * Window events and preference changes all run Synchronize, which decides whether glass should be
 * shown, creates the background window once, rebuilds the scene when size or DPI scale changes,
 * and starts a 33 ms timer that refreshes thumbnails between events. Both paths report through
 * ApplyAvailability whether any source window is being mirrored. Any exception latches a failed
 * state that tears the effect down for the rest of this object's life.
 */
using System;
using System.Numerics;
using Avalonia.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Reprise.Desktop;

namespace Reprise.Platform.Windows.Glass;

internal sealed class WindowsGlassBackdrop : IDisposable
{
    readonly NowPlayingWindow _window;
    readonly PreferencesStore _preferences;
    readonly DispatcherTimer _refresh;
    GlassScene? _scene;
    nint _background;
    Vector2 _size;
    float _scale;
    /// <summary>
    /// _busy stops re-entry when a call inside Synchronize raises another window event, and also
    /// stops timer ticks during it.
    /// </summary>
    bool _busy, _disposed, _failed;

    internal string? Error { get; private set; }
    internal int RegionCount => _scene?.RegionCount ?? 0;
    internal int SourceCount => _scene?.SourceCount ?? 0;
    internal nint BackgroundHandle => _background;

    internal WindowsGlassBackdrop(NowPlayingWindow window, PreferencesStore preferences)
    {
        _window = window;
        _preferences = preferences;
        _refresh = new(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, RefreshBackdrop);
        // Keeps the roughly 30-per-second refresh idle until Synchronize has a scene to drive.
        _refresh.Stop();
        window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        window.Opened += HandleOpened;
        window.Activated += HandleOpened;
        window.PositionChanged += HandlePosition;
        window.PropertyChanged += HandleGeometry;
        window.Closed += HandleClosed;
        preferences.Changed += HandlePreference;
    }

    void HandleOpened(object? sender, EventArgs args)
    {
        Synchronize();
    }

    void HandlePosition(object? sender, PixelPointEventArgs args)
    {
        Synchronize();
    }

    void HandleGeometry(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == Visual.BoundsProperty || args.Property == Visual.IsVisibleProperty || args.Property == WindowBase.TopmostProperty)
        {
            Synchronize();
        }
    }

    void HandlePreference(object? sender, EventArgs args)
    {
        // Changed may be raised off the UI thread; all native and window work here has to run on
        // the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Synchronize();
            return;
        }
        Dispatcher.UIThread.Post(Synchronize);
    }

    void HandleClosed(object? sender, EventArgs args)
    {
        Dispose();
    }

    void Synchronize()
    {
        if (_disposed || _busy || _failed)
        {
            return;
        }
        _busy = true;
        try
        {
            // Turning glass off keeps the background window, only hiding it, so re-enabling reuses
            // the handle.
            if (!_window.IsVisible || _preferences.Current.PanelTheme != PanelTheme.Liquid)
            {
                _refresh.Stop();
                if (_background != 0)
                {
                    GlassNativeWindow.Hide(_background);
                }
                _scene?.Dispose();
                _scene = null;
                _window.SetRefractiveBackdropActive(false);
                return;
            }
            nint owner = _window.TryGetPlatformHandle()?.Handle ?? 0;
            // A zero handle means the native window does not exist yet; a later Opened or
            // Activated event retries.
            if (owner == 0)
            {
                return;
            }
            var rectangle = GlassNativeWindow.Bounds(owner);
            var size = new Vector2(rectangle.Right - rectangle.Left, rectangle.Bottom - rectangle.Top);
            // DPI below 96 is treated as 96, so scale is at least 1; 144 DPI gives 1.5.
            float scale = Math.Max(GlassNativeWindow.Dpi(owner), 96) / 96f;
            if (size.X < 1 || size.Y < 1)
            {
                return;
            }
            if (_background == 0)
                _background = GlassNativeWindow.Create();
            // Regions are baked from size and scale at construction, so any change to either needs
            // a new scene and a new shape.
            if (_scene is null || size != _size || scale != _scale)
            {
                _scene?.Dispose();
                _scene = new GlassScene(_background, owner, size, scale);
                GlassNativeWindow.SetShape(_background, (int)size.X, (int)size.Y, scale);
                _size = size;
                _scale = scale;
            }
            GlassNativeWindow.Place(_background, owner, rectangle);
            _scene.Refresh(rectangle);
            _refresh.Start();
            ApplyAvailability(owner, rectangle);
        }
        catch (Exception error)
        {
            Fail(error);
        }
        finally
        {
            _busy = false;
        }
    }

    void RefreshBackdrop(object? sender, EventArgs args)
    {
        // Size changes are not handled here; they arrive through the Bounds change that calls
        // Synchronize.
        if (_disposed || _failed || _busy || !_window.IsVisible)
        {
            return;
        }
        try
        {
            nint owner = _window.TryGetPlatformHandle()?.Handle ?? 0;
            if (owner != 0)
            {
                var rectangle = GlassNativeWindow.Bounds(owner);
                _scene?.Refresh(rectangle);
                ApplyAvailability(owner, rectangle);
            }
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    void ApplyAvailability(nint foreground, GlassNativeWindow.Rectangle bounds)
    {
        bool available = (_scene?.SourceCount ?? 0) > 0;
        // The background is re-placed only when it is not yet shown or has fallen out of its slot
        // behind the panel, which saves a native call on most ticks.
        if (available && (!_window.RefractiveBackdropActive || !GlassNativeWindow.IsDirectlyBehind(_background, foreground)))
        {
            GlassNativeWindow.Place(_background, foreground, bounds);
        }
        else if (!available && _background != 0)
        {
            GlassNativeWindow.Hide(_background);
        }
        _window.SetRefractiveBackdropActive(available);
    }

    void Fail(Exception error)
    {
        Error = error.ToString();
        // _failed is never cleared, so one failure disables glass until a new backdrop is created.
        _failed = true;
        _refresh.Stop();
        if (_background != 0)
        {
            GlassNativeWindow.Hide(_background);
        }
        _scene?.Dispose();
        _scene = null;
        _window.SetRefractiveBackdropActive(false);
        _window.ShowStartupNotice(new StartupNotice("유리 효과를 사용할 수 없습니다", "현재 그래픽 환경에서 배경 굴절 효과를 시작하지 못해 일반 배경으로 표시합니다."));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _refresh.Stop();
        // Detaching every handler stops the window and preferences from calling into this object
        // after disposal.
        _refresh.Tick -= RefreshBackdrop;
        _window.Opened -= HandleOpened;
        _window.Activated -= HandleOpened;
        _window.PositionChanged -= HandlePosition;
        _window.PropertyChanged -= HandleGeometry;
        _window.Closed -= HandleClosed;
        _preferences.Changed -= HandlePreference;
        _window.SetRefractiveBackdropActive(false);
        _scene?.Dispose();
        if (_background != 0)
        {
            GlassNativeWindow.Destroy(_background);
        }
        _background = 0;
    }
}
