/*
 * The now-playing panel: the system's media sessions, the current one's title, artist and app,
 * previous/play-pause/next buttons, seek and application volume sliders that call
 * IMediaSessionService, and the panel theme. WindowsGlassBackdrop sits behind it and switches the
 * refractive background on and off; a backdrop that cannot start shows its StartupNotice here.
 * Closing the panel ends the app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Reprise.Core;

namespace Reprise.Desktop;

internal sealed class NowPlayingWindow : Window
{
    /// <summary>
    /// The dark panel colour, used while no refractive backdrop is active and as the starting
    /// background.
    /// </summary>
    private static readonly IBrush SolidBackground = new SolidColorBrush(Color.FromRgb(0x1e, 0x1f, 0x24));
    /// <summary>
    /// The same colour, only partly opaque, so the glass drawn behind the panel shows through it.
    /// </summary>
    private static readonly IBrush GlassBackground = new SolidColorBrush(Color.FromArgb(0x60, 0x1e, 0x1f, 0x24));
    private readonly IMediaSessionService _service;
    private readonly ListBox _sessions = new() { MaxHeight = 120 };
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _artist = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _app = new() { FontSize = 11, Opacity = 0.7 };
    private readonly TextBlock _time = new() { FontSize = 11, Opacity = 0.7 };
    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Orange, IsVisible = false };
    private readonly Slider _position = new() { Minimum = 0 };
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 1 };
    private readonly Button _playPause = new() { Content = "재생", Width = 72 };
    /// <summary>
    /// The list of the last Present call, in the same order as the ListBox labels, so a selected
    /// index is also an index into this list.
    /// </summary>
    private IReadOnlyList<MediaSessionSnapshot> _snapshots = [];
    /// <summary>
    /// Set while the controls are filled from a snapshot, so that only the user's changes call the
    /// service.
    /// </summary>
    private bool _showing;

    /// <summary>
    /// The width stays at 360 while the height follows the content; App positions the panel from
    /// its ClientSize after Show for that reason.
    /// </summary>
    internal NowPlayingWindow(IMediaSessionService service, PreferencesStore preferences)
    {
        _service = service;
        Title = "Reprise";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        Background = SolidBackground;
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        var previous = new Button { Content = "이전", Width = 72 };
        var next = new Button { Content = "다음", Width = 72 };
        var close = new Button { Content = "✕", HorizontalAlignment = HorizontalAlignment.Right };
        // SelectedIndex is set here, before the SelectionChanged handler is attached further down,
        // so filling in the saved theme writes nothing back to the preferences.
        var theme = new ComboBox
        {
            ItemsSource = new[] { "리퀴드 글래스", "단색" },
            SelectedIndex = preferences.Current.PanelTheme == PanelTheme.Liquid ? 0 : 1
        };
        previous.Click += (_, _) => Run(id => _service.SendCommandAsync(id, PlaybackCommand.Previous));
        next.Click += (_, _) => Run(id => _service.SendCommandAsync(id, PlaybackCommand.Next));
        // The choice uses the last read snapshot: a session read as playing gets Pause, any other
        // gets Play.
        _playPause.Click += (_, _) => Run(id => _service.SendCommandAsync(id,
            Current is { IsPlaying: true } ? PlaybackCommand.Pause : PlaybackCommand.Play));
        // The slider runs in seconds, matching the Maximum and Value that Present sets from the
        // snapshot's Duration and Position.
        _position.ValueChanged += (_, args) => Run(id => _service.SeekAsync(id, TimeSpan.FromSeconds(args.NewValue)));
        // The slider's 0 to 1 range matches the snapshot's Volume, so the value goes to the
        // service unchanged.
        _volume.ValueChanged += (_, args) => Run(id => _service.SetVolumeAsync(id, args.NewValue));
        // Picking another session redraws from the stored snapshots without a new read; the call
        // back into Present from Present's own selection change returns at its guard.
        _sessions.SelectionChanged += (_, _) => Present(_snapshots);
        // Index 0 is the glass theme and 1 the solid one, matching the order of ItemsSource;
        // Update saves and raises Changed only when the value really differs.
        theme.SelectionChanged += (_, _) => preferences.Update(current =>
            current with { PanelTheme = theme.SelectedIndex == 1 ? PanelTheme.Solid : PanelTheme.Liquid });
        close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 8,
            Children =
            {
                close, _sessions, _title, _artist, _app,
                _position, _time,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { previous, _playPause, next } },
                new TextBlock { Text = "음량" }, _volume,
                new TextBlock { Text = "패널 테마" }, theme,
                _notice
            }
        };
    }

    /// <summary>
    /// The session picked in the list, or the playing one, or the first.
    /// </summary>
    internal MediaSessionSnapshot? Current => _sessions.SelectedIndex is var index && index >= 0 && index < _snapshots.Count
        ? _snapshots[index]
        : null;

    internal bool RefractiveBackdropActive { get; private set; }

    /// <summary>
    /// RefractiveBackdropActive and the background brush change together, so the panel is only
    /// see-through while glass is drawn behind it.
    /// </summary>
    internal void SetRefractiveBackdropActive(bool active)
    {
        RefractiveBackdropActive = active;
        Background = active ? GlassBackground : SolidBackground;
    }

    /// <summary>
    /// Request failures from Run reuse this text block, and it stays visible until a later call
    /// succeeds.
    /// </summary>
    internal void ShowStartupNotice(StartupNotice notice)
    {
        _notice.Text = notice.Title + "\n" + notice.Message;
        _notice.IsVisible = true;
    }

    /// <summary>
    /// Fills the panel from the latest read of the sessions, keeping the picked session by its id.
    /// </summary>
    internal void Present(IReadOnlyList<MediaSessionSnapshot> snapshots)
    {
        // Setting ItemsSource and SelectedIndex below raises SelectionChanged, which calls Present
        // again; this guard ends that inner call.
        if (_showing) return;
        _showing = true;
        try
        {
            // Read before the list is refilled, so the pick is kept by Id and not by its position
            // in the old list.
            var picked = Current?.Id;
            var labels = snapshots.Select(s => $"{(s.IsPlaying ? "▶" : "Ⅱ")} {s.AppId} · {s.Title}").ToArray();
            // Refilled only when a label differs, for example when a session turns from ▶ to Ⅱ or
            // its title changes.
            if (!labels.SequenceEqual(_sessions.ItemsSource?.Cast<string>() ?? []))
            {
                _snapshots = snapshots;
                _sessions.ItemsSource = labels;
            }
            _snapshots = snapshots;
            var index = snapshots.ToList().FindIndex(s => s.Id == picked);
            // With no match by Id, FindIndex for a playing session gives its index or -1, and
            // Math.Max raises -1 to 0 when there are sessions: for [paused, playing] this gives 1,
            // for [paused] 0, and for an empty list -1, so nothing is selected.
            _sessions.SelectedIndex = index >= 0 ? index : Math.Max(snapshots.ToList().FindIndex(s => s.IsPlaying), snapshots.Count > 0 ? 0 : -1);
            var current = Current;
            _title.Text = current?.Title ?? "재생 중인 미디어가 없습니다";
            _artist.Text = current?.Artist ?? "";
            _app.Text = current?.AppId ?? "";
            _playPause.Content = current is { IsPlaying: true } ? "일시정지" : "재생";
            // Maximum is set before Value and kept at least 1, so a zero or unknown duration still
            // gives a usable range; a 4-minute track gives 240.
            _position.Maximum = Math.Max(1, current?.Duration.TotalSeconds ?? 1);
            _position.Value = current?.Position.TotalSeconds ?? 0;
            _time.Text = current is null ? "" : $"{current.Position:m\\:ss} / {current.Duration:m\\:ss}";
            // Without a found audio session the slider is disabled and shows 0.
            _volume.IsEnabled = current?.Volume is not null;
            _volume.Value = current?.Volume ?? 0;
        }
        finally
        {
            _showing = false;
        }
    }

    /// <summary>
    /// Sends one call for the current session; a refusal from the service is shown in the panel.
    /// </summary>
    private async void Run(Func<string, Task> call)
    {
        // Values that Present writes into the controls return here, and with nothing selected
        // there is no session to send to.
        if (_showing || Current is not { } current) return;
        try
        {
            await call(current.Id);
            // A call that succeeds hides the notice, including one shown by a backdrop that could
            // not start.
            _notice.IsVisible = false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        {
            ShowStartupNotice(new StartupNotice("요청을 처리하지 못했습니다", exception.Message));
        }
    }
}
