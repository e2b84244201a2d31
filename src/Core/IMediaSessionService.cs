/*
 * The app's view of the system's media sessions: list them, send playback commands, seek and set
 * the session's application volume. Each call names a session by the Id of its snapshot.
 */
namespace Reprise.Core;

internal interface IMediaSessionService
{
    Task<IReadOnlyList<MediaSessionSnapshot>> GetSessionsAsync(CancellationToken cancellationToken = default);

    Task SendCommandAsync(string playerId, PlaybackCommand command, CancellationToken cancellationToken = default);

    Task SeekAsync(string playerId, TimeSpan position, CancellationToken cancellationToken = default);

    Task SetVolumeAsync(string playerId, double volume, CancellationToken cancellationToken = default);
}

internal enum PlaybackCommand
{
    Play,
    Pause,
    Next,
    Previous
}

/// <summary>
/// One read of a media session. Volume is the application volume from 0 to 1 with mute counted as
/// 0, or null when no audio session of the app was found.
/// </summary>
internal sealed record MediaSessionSnapshot(
    string Id,
    string AppId,
    string Title,
    string Artist,
    string Album,
    bool IsPlaying,
    TimeSpan Position,
    TimeSpan Duration,
    double? Volume);
