/*
 * Exposes the system media sessions through IMediaSessionService. GetSessionsAsync reads every
 * session at once and drops the ones that fail. Command, seek and volume calls look up the session
 * by Id in a fresh enumeration and turn a false result into an exception.
 * WindowsMediaSessionSource keeps its wrapper objects across enumerations, one caller at a time,
 * so a session keeps the same Id while it lives.
 */
using Reprise.Core;
using Windows.Media.Control;

namespace Reprise.Platform.Windows.Media;

internal sealed class WindowsMediaSessionService: IMediaSessionService
{
    private readonly IWindowsMediaSessionSource _source;

    public WindowsMediaSessionService() : this(new WindowsMediaSessionSource()) { }

    internal WindowsMediaSessionService(IWindowsMediaSessionSource source)
    {
        _source = source;
    }

    public async Task<IReadOnlyList<MediaSessionSnapshot>> GetSessionsAsync(
        CancellationToken cancellationToken = default)
    {
        var sessions = await _source.GetSessionsAsync(cancellationToken);
        // All sessions are read concurrently; a failed read becomes null rather than failing the
        // whole list.
        var snapshots = await Task.WhenAll(
            sessions.Select(session => ReadSafelyAsync(session, cancellationToken)));
        return [.. snapshots.OfType<MediaSessionSnapshot>()];
    }

    public async Task SendCommandAsync(
        string playerId,
        PlaybackCommand command,
        CancellationToken cancellationToken = default)
    {
        // Throws if no current session has this id; a rejected command also throws, so callers
        // never see a silent no-op.
        var session = await FindAsync(playerId, cancellationToken);
        if (!await session.SendAsync(command, cancellationToken))
        {
            throw new InvalidOperationException("플레이어가 재생 명령을 지원하지 않거나 거부했습니다.");
        }
    }

    public async Task SeekAsync(
        string playerId,
        TimeSpan position,
        CancellationToken cancellationToken = default)
    {
        // Negative positions are rejected before any session lookup.
        if (position < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(position));
        var session = await FindAsync(playerId, cancellationToken);
        if (!await session.SeekAsync(position, cancellationToken))
        {
            throw new InvalidOperationException("이 플레이어에서는 재생 위치를 변경할 수 없습니다.");
        }
    }

    public async Task SetVolumeAsync(
        string playerId,
        double volume,
        CancellationToken cancellationToken = default)
    {
        // NaN, infinities and values outside 0 to 1 are rejected before any lookup.
        if (!double.IsFinite(volume) || volume is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(volume));
        var session = await FindAsync(playerId, cancellationToken);
        if (!await session.SetVolumeAsync(volume, cancellationToken))
        {
            // A false result here throws a different exception type than commands and seeking, so
            // callers can tell a missing app volume apart from a rejected command.
            throw new NotSupportedException("이 플레이어의 앱 음량을 찾을 수 없습니다. 플레이어에서 재생을 시작해 주세요.");
        }
    }

    /// <summary>
    /// Enumerates afresh on every call, so an id whose session has closed ends in an exception
    /// instead of reaching a stale wrapper.
    /// </summary>
    private async Task<IWindowsMediaSession> FindAsync(
        string playerId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerId);
        var sessions = await _source.GetSessionsAsync(cancellationToken);
        return sessions.FirstOrDefault(session => session.Id == playerId)
            ?? throw new InvalidOperationException("플레이어 연결이 종료되었습니다. 다시 재생해 주세요.");
    }

    private static async Task<MediaSessionSnapshot?> ReadSafelyAsync(
        IWindowsMediaSession session,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only COM, invalid-operation and access errors are logged and turned into null; any
            // other exception, including cancellation, reaches the caller.
            return await session.ReadAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            // A source can close between enumeration and property reads.
            Console.Error.WriteLine(
                $"Reprise: media session {session.Id} unavailable " +
                $"(0x{exception.HResult:X8}): {exception}");
            return null;
        }
    }
}

internal sealed class WindowsMediaSessionSource: IWindowsMediaSessionSource
{
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>
    /// Serialises enumeration because each call replaces _sessions and increments _nextId.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<WindowsNativeMediaSession> _sessions = [];
    private long _nextId;

    public async Task<IReadOnlyList<IWindowsMediaSession>> GetSessionsAsync(
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The manager is requested once and cached; a failed or cancelled request caches
            // nothing, so the next call tries again.
            _manager ??= await GlobalSystemMediaTransportControlsSessionManager
                .RequestAsync().AsTask(cancellationToken);
            var natives = _manager.GetSessions().ToArray();
            var oldIdentities = _sessions.Select(session => session.SessionIdentity).ToArray();
            var newIdentities = natives.Select(native => new WindowsSessionIdentity(
                native.SourceAppUserModelId,
                WindowsNativeMediaSession.Identity(native))).ToArray();
            var next = new List<WindowsNativeMediaSession>();
            for (var index = 0; index < natives.Length; index++)
            {
                var native = natives[index];
                // Match returns an index into the previous list, or a negative value when this
                // session has no earlier wrapper.
                var matched = WindowsSessionIdentity.Match(oldIdentities, newIdentities, index);
                var session = matched >= 0
                    ? _sessions[matched]
                    : new WindowsNativeMediaSession(
                        native,
                        unchecked(++_nextId));
                // Even reused wrappers must drop the previous physical source.
                session.Refresh(native);
                next.Add(session);
            }
            // Wrappers whose sessions are gone are not carried into the new list.
            _sessions = next;
            return [.. next];
        }
        finally
        {
            _gate.Release();
        }
    }
}
