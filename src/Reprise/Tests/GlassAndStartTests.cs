/*
 * The glass lens rules, the backdrop's on/off branches (under an X display, as the README's test
 * command runs them), and the start's join of the playing session to the strip's state.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Reprise.Core;
using Reprise.Desktop;
using Reprise.Platform.Windows.Glass;
using Reprise.Platform.Windows.Media;

namespace Reprise.Tests;

public sealed class GlassAndStartTests
{
    [Fact]
    public void DisplacementGrowsIntoTheBevelTowardsTheInside()
    {
        Vector2 size = new(100, 80);

        // The centre is 40 from the nearest edge, beyond the bevel of 10, and a bevel of 0 turns
        // the effect off.
        Assert.Equal(Vector2.Zero, GlassOptics.Displacement(new(50, 40), size, 10));
        Assert.Equal(Vector2.Zero, GlassOptics.Displacement(new(0, 40), size, 0));
        // On the left edge the depth is 1, so the push is the full bevel, towards the right.
        Assert.Equal(new Vector2(10, 0), GlassOptics.Displacement(new(0, 40), size, 10));
        // 5 from the right edge gives a depth of 0.5 and 10 × 0.25 = 2.5, pointing left.
        Assert.Equal(new Vector2(-2.5f, 0), GlassOptics.Displacement(new(95, 40), size, 10));
        // 2 from the bottom gives a depth of 0.8 and 10 × 0.64 = 6.4, pointing up.
        Assert.Equal(new Vector2(0, -6.4f), GlassOptics.Displacement(new(50, 78), size, 10));
    }

    [Fact]
    public void SourceIsTheMagnifiedPointMovedByTheDisplacement()
    {
        Vector2 size = new(100, 80);

        // The centre maps to itself whatever the magnification.
        Assert.Equal(new Vector2(50, 40), GlassOptics.SourcePosition(new(50, 40), size, Vector2.Zero));
        var source = GlassOptics.SourcePosition(new(0, 0), size, new(10, 0));
        // The corner lies (−50, −40) from the centre; that offset is divided by the magnification
        // and the displacement is added.
        Assert.Equal(50 - 50 / GlassScene.Magnification + 10, source.X, 3);
        Assert.Equal(40 - 40 / GlassScene.Magnification, source.Y, 3);
    }

    [Fact]
    public void BackdropFollowsThePanelAndTheTheme()
    {
        // Avalonia is set up without running its loop, so the test drives the dispatcher itself.
        AppBuilder.Configure<App>().UsePlatformDetect().SetupWithoutStarting();
        // A fresh temporary path, so the test starts from default preferences and does not touch
        // the user's file.
        var preferences = new PreferencesStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        new Window { Width = 400, Height = 600, Position = new(100, 100) }.Show();
        var panel = new NowPlayingWindow(new WindowsMediaSessionService(), preferences) { Position = new(120, 120) };
        using var backdrop = new WindowsGlassBackdrop(panel, preferences);
        // Runs the UI loop for 500 ms so the backdrop can react to each change before the asserts.
        void Settle() => Dispatcher.UIThread.MainLoop(new CancellationTokenSource(500).Token);

        panel.Show();
        Settle();
        Assert.True(panel.RefractiveBackdropActive);
        Assert.NotEqual(0, backdrop.BackgroundHandle);
        preferences.Update(current => current with { PanelTheme = PanelTheme.Solid });
        Settle();
        Assert.False(panel.RefractiveBackdropActive);
        preferences.Update(current => current with { PanelTheme = PanelTheme.Liquid });
        Settle();
        Assert.True(panel.RefractiveBackdropActive);
        panel.Hide();
        Settle();
        Assert.False(panel.RefractiveBackdropActive);
        Assert.Null(backdrop.Error);
    }

    [Fact]
    public void StripStateFollowsThePlayingSession()
    {
        MediaSessionSnapshot paused = new("1", "Melon", "너의 모든 순간", "성시경", "OST", false, TimeSpan.Zero, TimeSpan.FromMinutes(4), null);
        MediaSessionSnapshot playing = new("2", "Spotify.exe", "밤양갱", "비비", "밤양갱", true, TimeSpan.FromSeconds(12), TimeSpan.FromMinutes(3), 0.8);

        var state = App.StateOf([paused, playing], null);
        Assert.Equal((true, true, "밤양갱 — 비비", "Spotify.exe|밤양갱|비비|밤양갱"), (state.IsRunning, state.IsPlaying, state.ToolTip, state.TrackKey));
        // Only the position changed, so the same instance comes back and the strip gets no new
        // publish.
        Assert.Same(state, App.StateOf([paused, playing with { Position = TimeSpan.FromSeconds(13) }], state));
        // A new title gives a new track key and so a new state.
        Assert.NotSame(state, App.StateOf([playing with { Title = "Supernova" }], state));
        // With no session playing the strip is no longer running.
        Assert.False(App.StateOf([paused], state).IsRunning);
    }
}
