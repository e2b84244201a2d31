/*
 * Where the strip goes on the taskbar (Place) and when a foreground window hides it.
 */
using Reprise.Platform.Windows.Taskbar;

namespace Reprise.Tests;

public sealed class TaskbarPlacementTests
{
    // The sample's bar: Start at 696, task buttons 744..888, tray from 1700.
    static TaskbarFrame Frame(TaskbarRect? taskList, int trayLeft = 1700, uint dpi = 96) => new(
        new(0, 1032, 1920, 1080), new(trayLeft, 1032, 1920, 1080), taskList,
        new(0, 0, 1920, 1080), dpi, new(0, 1032, 696, 1080));

    [Fact]
    public void PlaceTakesTheLeftWhenPreferredAndItFitsElseTheTray()
    {
        var frame = Frame(new(744, 1032, 888, 1080));

        // 6 + 28 + 70 + 6 = 110 wide, 8 from the edge it stands against.
        Assert.Equal(new TaskbarRect(8, 1032, 118, 1080), TaskbarLyricsLayout.Place(frame, 30, true, 70, false, true));
        Assert.Equal(new TaskbarRect(1582, 1032, 1692, 1080), TaskbarLyricsLayout.Place(frame, 30, true, 70, false, false));
        Assert.Equal(new TaskbarRect(1582, 1032, 1692, 1080),
            TaskbarLyricsLayout.Place(frame with { LeadingSpace = new(0, 1032, 100, 1080) }, 30, true, 70, false, true));
        // At 144 DPI everything scales by 1.5: gap 12, width 165.
        Assert.Equal(new TaskbarRect(1523, 1032, 1688, 1080), TaskbarLyricsLayout.Place(Frame(null, dpi: 144), 30, true, 70, false, false));
    }

    [Fact]
    public void ReservedWidthIsTheFullLimitAndMustClearTheTaskButtons()
    {
        // 30 characters of 7 reserved: 6 + 28 + 210 + 6 = 250, text width ignored.
        Assert.Equal(new TaskbarRect(1442, 1032, 1692, 1080),
            TaskbarLyricsLayout.Place(Frame(new(744, 1032, 888, 1080)), 30, true, 10, true, false));
        Assert.Null(TaskbarLyricsLayout.Place(Frame(new(744, 1032, 888, 1080), trayLeft: 1100), 30, true, null, true, false));
        // Without a task list only the bar's left edge bounds it.
        Assert.Equal(new TaskbarRect(842, 1032, 1092, 1080),
            TaskbarLyricsLayout.Place(Frame(null, trayLeft: 1100), 30, true, null, true, false));
    }

    [Fact]
    public void OnlyAWholeMonitorAppWindowHidesTheStrip()
    {
        TaskbarRect monitor = new(0, 0, 1920, 1080);
        const string windows = @"C:\Windows\";

        Assert.True(TaskbarFullscreenPolicy.ShouldHide(monitor, new(-8, -8, 1928, 1088), "ApplicationFrameWindow", @"C:\Games\game.exe", windows));
        Assert.False(TaskbarFullscreenPolicy.ShouldHide(monitor, new(0, 0, 1920, 1032), "ApplicationFrameWindow", null, windows));
        Assert.False(TaskbarFullscreenPolicy.ShouldHide(monitor, monitor, "WorkerW", null, windows));
        Assert.False(TaskbarFullscreenPolicy.ShouldHide(monitor, monitor, "Windows.UI.Core.CoreWindow",
            @"C:/windows/SystemApps/Microsoft.Windows.StartMenuExperienceHost_cw5n1h2txyewy/StartMenuExperienceHost.exe", windows));
        Assert.True(TaskbarFullscreenPolicy.ShouldHide(monitor, monitor, "Windows.UI.Core.CoreWindow", @"D:\Apps\SearchHost.exe", windows));
    }
}
