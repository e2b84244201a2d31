/*
 * Checks that eased progress stays in 0..1 and reaches 1 past the duration, that line offsets and
 * the item rectangle share that progress, and that only a changed displayed line within one track
 * starts a push.
 */
using Reprise.Desktop;
using Reprise.Platform.Windows.Taskbar;

namespace Reprise.Tests;

public sealed class TaskbarLyricMotionTests
{
    [Fact]
    public void PushAnimatesBothLyricLinesTogether()
    {
        (double from, double to) = TaskbarLyricMotion.Offsets(TimeSpan.FromMilliseconds(140), 16);

        Assert.InRange(TaskbarLyricMotion.Progress(TimeSpan.FromMilliseconds(140)), 0, 1);
        Assert.True(from is > -16 and < 0);
        Assert.True(to is > 0 and < 16);
        // At 140 ms, half of 280 ms, the symmetric spline gives progress 0.5: offsets -8 and 8 for
        // height 16.
        Assert.Equal(to, -from, 3);
        Assert.Equal(1, TaskbarLyricMotion.Progress(TaskbarLyricMotion.Duration + TimeSpan.FromMilliseconds(1)));
    }

    [Fact]
    public void ItemRectangleGrowsOrShrinksWithTheSameProgress()
    {
        // Halfway, Right lands at 80 shrinking from 100 to 60 and at 70 growing from 40 to 100.
        TaskbarRect smaller = TaskbarLyricMotion.Rectangle(new(0, 0, 100, 40), new(0, 0, 60, 40), TimeSpan.FromMilliseconds(140));
        TaskbarRect larger = TaskbarLyricMotion.Rectangle(new(0, 0, 40, 40), new(0, 0, 100, 40), TimeSpan.FromMilliseconds(140));

        Assert.True(smaller.Right is < 100 and > 60);
        Assert.True(larger.Right is > 40 and < 100);
    }

    [Fact]
    public void OnlyRealLyricLineChangeStartsPushAtomically()
    {
        MenuBarState first = State("A", "String", 0);

        // Both calls change LyricText but only one pushes, so TaskbarLyricsLayout.Text at each
        // position decides.
        Assert.True(TaskbarLyricMotion.ShouldPush(first, State("A", "Strings", 5_000)));
        Assert.False(TaskbarLyricMotion.ShouldPush(first, State("A", "Strings", 600)));
        Assert.False(TaskbarLyricMotion.ShouldPush(first with { IsPlaying = false }, State("A", "Strings", 5_000)));
        Assert.False(TaskbarLyricMotion.ShouldPush(first, State("B", "Strings", 5_000)));
    }

    private static MenuBarState State(string track, string lyric, int positionMs) =>
        new(true, true, false, track, "Artist", "Wonderwall", "Oasis", "", "Both Sides of the Sun", "226:42/1", lyric, positionMs, 0, 255, 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 0, 0, 1, 1, DateTimeOffset.UtcNow);
}
