/*
 * Contract for one system media session: a stable id, snapshot reads, playback commands and
 * seeking, plus a volume setter whose default reports false, meaning unsupported.
 */
using Reprise.Core;

namespace Reprise.Platform.Windows.Media;

internal interface IWindowsMediaSession
{
    string Id { get; }

    Task<MediaSessionSnapshot> ReadAsync(CancellationToken cancellationToken);

    Task<bool> SendAsync(PlaybackCommand command, CancellationToken cancellationToken);

    Task<bool> SeekAsync(TimeSpan position, CancellationToken cancellationToken);

    public Task<bool> SetVolumeAsync(double volume, CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }
}
