/*
 * The start: creates the preferences, the media session service, the taskbar strip and the
 * now-playing panel with its glass backdrop, and joins them. Every 500 ms the sessions are read;
 * the panel shows them and the strip gets the playing session's MenuBarState whenever it changes.
 * A click on the strip opens or hides the panel next to it; closing the panel ends the app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Reprise.Core;
using Reprise.Platform.Windows.Glass;
using Reprise.Platform.Windows.Media;
using Reprise.Platform.Windows.Taskbar;

namespace Reprise.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}

internal sealed class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var preferences = new PreferencesStore();
            var service = new WindowsMediaSessionService();
            var publisher = new WindowsTaskbarLyricsPublisher();
            var panel = new NowPlayingWindow(service, preferences);
            var backdrop = new WindowsGlassBackdrop(panel, preferences);
            MenuBarState? published = null;
            var reading = false;
            var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            poll.Tick += async (_, _) =>
            {
                if (reading) return;
                reading = true;
                try
                {
                    var sessions = await service.GetSessionsAsync();
                    panel.Present(sessions);
                    var state = StateOf(sessions, published);
                    if (state != published) publisher.Publish(published = state);
                }
                finally
                {
                    reading = false;
                }
            };
            publisher.Activated += (_, args) =>
            {
                if (panel.IsVisible)
                {
                    panel.Hide();
                    return;
                }
                var strip = ((MenuBarActivatedEventArgs)args).Bounds;
                panel.Show();
                // Above the strip, right-aligned with it, once the panel has its height.
                var size = PixelSize.FromSize(panel.ClientSize, panel.RenderScaling);
                panel.Position = new PixelPoint(Math.Max(0, strip.Right - size.Width), Math.Max(0, strip.Y - size.Height - 8));
                panel.Activate();
            };
            panel.Closed += (_, _) => desktop.Shutdown();
            desktop.Exit += (_, _) =>
            {
                poll.Stop();
                backdrop.Dispose();
                publisher.Dispose();
            };
            _ = publisher.StartAsync();
            poll.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The strip's state for the playing session; with none playing the strip is not running. This
    /// code holds no lyrics source, so the strip shows the glyph with title and artist as ToolTip.
    /// The previous state is returned unchanged while the track and its playing state are the same.
    /// </summary>
    internal static MenuBarState StateOf(IReadOnlyList<MediaSessionSnapshot> sessions, MenuBarState? previous)
    {
        var playing = sessions.FirstOrDefault(session => session.IsPlaying);
        var trackKey = playing is null ? "" : $"{playing.AppId}|{playing.Title}|{playing.Artist}|{playing.Album}";
        if (previous is not null && previous.TrackKey == trackKey && previous.IsRunning == playing is not null)
            return previous;
        return new MenuBarState(
            IsRunning: playing is not null,
            IsPlaying: playing is not null,
            HidesText: false,
            TrackKey: trackKey,
            ToolTip: playing is null ? "" : $"{playing.Title} — {playing.Artist}",
            Title: playing?.Title ?? "",
            Artist: playing?.Artist ?? "",
            AppId: playing?.AppId ?? "",
            Album: playing?.Album ?? "",
            LyricKey: "",
            LyricText: "",
            PositionMs: (int)(playing?.Position.TotalMilliseconds ?? 0),
            LyricStartMs: 0,
            TextRed: 255, TextGreen: 255, TextBlue: 255, TextAlpha: 255,
            HighlightRed: 255, HighlightGreen: 255, HighlightBlue: 255, HighlightAlpha: 255,
            BackgroundAlpha: 0,
            OffsetX: 0, OffsetY: 0, PaddingLeft: 0, PaddingRight: 0, Spacing: 0,
            MaxWidthChars: 30,
            Scale: 1,
            UpdatedAt: DateTimeOffset.Now);
    }
}
