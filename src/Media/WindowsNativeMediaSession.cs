/*
 * Wraps one system media transport controls session under a stable Id. ReadAsync reads its media
 * properties, timeline and playback state, and adds the app's volume from WindowsApplicationVolume;
 * while playing, the position is carried forward from the timeline's last update. Commands, seeking
 * and volume report whether the system or the mixer took them.
 */
using System.Globalization;
using Reprise.Core;
using Windows.Media.Control;

namespace Reprise.Platform.Windows.Media;

internal sealed class WindowsNativeMediaSession : IWindowsMediaSession
{
    /// <summary>
    /// Refresh swaps this field, so later calls reach the newest projected object while Id stays
    /// the same.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession _native;

    internal WindowsNativeMediaSession(GlobalSystemMediaTransportControlsSession native, long id)
    {
        _native = native;
        Id = id.ToString(CultureInfo.InvariantCulture);
        SessionIdentity = new(native.SourceAppUserModelId, Identity(native));
    }

    public string Id { get; }

    internal WindowsSessionIdentity SessionIdentity { get; private set; }

    internal static object Identity(GlobalSystemMediaTransportControlsSession native) => native;

    internal void Refresh(GlobalSystemMediaTransportControlsSession native)
    {
        _native = native;
        SessionIdentity = new(native.SourceAppUserModelId, Identity(native));
    }

    public async Task<MediaSessionSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        // A local copy, so a Refresh during the awaits below cannot mix two session objects in one
        // snapshot.
        var native = _native;
        var properties = await native.TryGetMediaPropertiesAsync().AsTask(cancellationToken);
        var timeline = native.GetTimelineProperties();
        var playing = native.GetPlaybackInfo().PlaybackStatus
            == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        // Both values are taken relative to StartTime, so the snapshot always starts at zero.
        var duration = timeline.EndTime - timeline.StartTime;
        var position = timeline.Position - timeline.StartTime;
        // The timeline only holds the position as of its last update; after 30 s read 2 s ago
        // while playing, the position becomes 32 s. A default time means no update was ever given,
        // so nothing is added.
        if (playing && timeline.LastUpdatedTime != default)
        {
            position += DateTimeOffset.Now - timeline.LastUpdatedTime;
        }
        // A zero duration is treated as unknown and leaves the position unclamped; otherwise a
        // carried-forward position cannot pass the end.
        if (duration > TimeSpan.Zero && position > duration) position = duration;
        return new MediaSessionSnapshot(
            Id,
            native.SourceAppUserModelId,
            properties?.Title ?? "",
            properties?.Artist ?? "",
            properties?.AlbumTitle ?? "",
            playing,
            position < TimeSpan.Zero ? TimeSpan.Zero : position,
            duration,
            WindowsApplicationVolume.Read(native.SourceAppUserModelId));
    }

    public async Task<bool> SendAsync(PlaybackCommand command, CancellationToken cancellationToken)
    {
        var operation = command switch
        {
            PlaybackCommand.Play => _native.TryPlayAsync(),
            PlaybackCommand.Pause => _native.TryPauseAsync(),
            PlaybackCommand.Next => _native.TrySkipNextAsync(),
            PlaybackCommand.Previous => _native.TrySkipPreviousAsync(),
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };
        // The result is the system's answer on whether the session took the command.
        return await operation.AsTask(cancellationToken);
    }

    public async Task<bool> SeekAsync(TimeSpan position, CancellationToken cancellationToken)
    {
        var start = _native.GetTimelineProperties().StartTime;
        // The relative position is turned back into the timeline's own scale by adding StartTime,
        // in 100 ns ticks: 90 s after a zero start is 900,000,000.
        return await _native.TryChangePlaybackPositionAsync((start + position).Ticks).AsTask(cancellationToken);
    }

    public Task<bool> SetVolumeAsync(double volume, CancellationToken cancellationToken)
    {
        // The mixer call runs synchronously, so cancellation can only be honoured before it
        // starts.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(WindowsApplicationVolume.Set(_native.SourceAppUserModelId, volume));
    }
}
