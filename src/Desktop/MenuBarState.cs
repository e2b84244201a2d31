/*
 * What the menu bar (on Windows, the taskbar strip) shows for the current track. The strip reads
 * the running and playing flags, the track key, the lyric line with its timing, the width limit
 * and the display switches; the colour and spacing fields are carried for the renderers that
 * draw the text themselves.
 */
using Avalonia;

namespace Reprise.Desktop;

internal sealed record MenuBarState(
    bool IsRunning,
    bool IsPlaying,
    bool HidesText,
    string TrackKey,
    string ToolTip,
    string Title,
    string Artist,
    string AppId,
    string Album,
    string LyricKey,
    string LyricText,
    int PositionMs,
    int LyricStartMs,
    byte TextRed,
    byte TextGreen,
    byte TextBlue,
    byte TextAlpha,
    byte HighlightRed,
    byte HighlightGreen,
    byte HighlightBlue,
    byte HighlightAlpha,
    byte BackgroundAlpha,
    int OffsetX,
    int OffsetY,
    int PaddingLeft,
    int PaddingRight,
    int Spacing,
    int MaxWidthChars,
    double Scale,
    DateTimeOffset UpdatedAt)
{
    public bool ShowsLyrics { get; init; } = true;
    public bool ShowsArtwork { get; init; } = true;
    /// <summary>
    /// Keeps the text area at MaxWidthChars whatever the line's own width.
    /// </summary>
    public bool ReservesTextWidth { get; init; }
    /// <summary>
    /// Places the strip in the free space before the task buttons when it fits there.
    /// </summary>
    public bool PrefersLeft { get; init; }
    public byte[] IconPng { get; init; } = [];
}

internal interface IMenuBarPublisher : IDisposable
{
    /// <summary>
    /// Raised with MenuBarActivatedEventArgs when the user clicks the published item.
    /// </summary>
    event EventHandler? Activated;

    Task StartAsync(CancellationToken cancellationToken = default);

    void Publish(MenuBarState state);
}

/// <param name="Bounds">The clicked item's bounds in physical screen pixels.</param>
internal sealed class MenuBarActivatedEventArgs(PixelRect bounds) : EventArgs
{
    public PixelRect Bounds { get; } = bounds;
}
