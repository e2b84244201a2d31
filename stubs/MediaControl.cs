/*
 * STAND-IN (Linux build only) for the Windows SDK's Windows.Media.Control (the system media
 * transport controls) and the Windows.Foundation async operation the code awaits. Sessions come
 * from the description file:
 *   session <app id> <playing|paused> <position in seconds>
 *   track <duration in seconds> <title> | <artist> | <album>     (the session's list, in order)
 * Commands change the session for real: play and pause, next and previous move along its list,
 * seeking sets the position, and the position runs while playing. The state is kept until the
 * file changes, which starts every session afresh from it.
 */
using Reprise.Stubs;

namespace Windows.Foundation
{
    /// <summary>
    /// A class here that completes at once with its result. In WinRT IAsyncOperation is an
    /// interface, and AsTask is an extension method over it.
    /// </summary>
    public sealed class IAsyncOperation<TResult>(TResult result)
    {
        public Task<TResult> AsTask(CancellationToken cancellationToken = default) =>
            Task.FromResult(result).WaitAsync(cancellationToken);
    }
}

namespace Windows.Media.Control
{
    using Windows.Foundation;

    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
    {
        Closed,
        Opened,
        Changing,
        Stopped,
        Playing,
        Paused
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private static readonly GlobalSystemMediaTransportControlsSessionManager Instance = new();
        private readonly object _gate = new();
        private List<GlobalSystemMediaTransportControlsSession> _sessions = [];
        private int _version;

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => new(Instance);

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        {
            lock (_gate)
            {
                var tracks = StubDescription.Lines("track", 2);
                if (StubDescription.Version != _version)
                {
                    _version = StubDescription.Version;
                    _sessions = [];
                    var index = 0;
                    foreach (var line in StubDescription.Lines("session", 3))
                    {
                        // Each session owns the track lines that follow it in the file.
                        var own = Read(index++);
                        _sessions.Add(new(line[0], line[1] == "playing",
                            TimeSpan.FromSeconds(double.Parse(line[2].Split(' ')[0])), own));
                    }
                }
                return [.. _sessions];
            }
        }

        private static List<(TimeSpan, GlobalSystemMediaTransportControlsSessionMediaProperties)> Read(int session)
        {
            var path = Environment.GetEnvironmentVariable("REPRISE_STUB")!;
            var result = new List<(TimeSpan, GlobalSystemMediaTransportControlsSessionMediaProperties)>();
            var current = -1;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Split('#', 2)[0].Trim();
                if (line.StartsWith("session ")) current++;
                if (current != session || !line.StartsWith("track ")) continue;
                var words = line[6..].Trim().Split(' ', 2);
                var fields = words[1].Split('|', StringSplitOptions.TrimEntries);
                result.Add((TimeSpan.FromSeconds(double.Parse(words[0])),
                    new(fields[0], fields.ElementAtOrDefault(1) ?? "", fields.ElementAtOrDefault(2) ?? "")));
            }
            return result;
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly List<(TimeSpan Duration, GlobalSystemMediaTransportControlsSessionMediaProperties Properties)> _tracks;
        private int _track;
        private bool _playing;
        private TimeSpan _position;
        private DateTimeOffset _since = DateTimeOffset.Now;

        internal GlobalSystemMediaTransportControlsSession(string appId, bool playing, TimeSpan position,
            List<(TimeSpan, GlobalSystemMediaTransportControlsSessionMediaProperties)> tracks)
        {
            SourceAppUserModelId = appId;
            _playing = playing;
            _position = position;
            _tracks = tracks;
        }

        public string SourceAppUserModelId { get; }

        private TimeSpan Duration => _tracks.Count == 0 ? TimeSpan.Zero : _tracks[_track].Duration;

        private TimeSpan Now
        {
            get
            {
                var position = _playing ? _position + (DateTimeOffset.Now - _since) : _position;
                return position > Duration ? Duration : position;
            }
        }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties?> TryGetMediaPropertiesAsync()
        {
            lock (_tracks) return new(_tracks.Count == 0 ? null : _tracks[_track].Properties);
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (_tracks) return new(TimeSpan.Zero, Duration, _position, _since);
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            // Only Playing and Paused are reported here. Real sessions can also report Closed,
            // Opened, Changing or Stopped.
            lock (_tracks) return new(_playing
                ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused);
        }

        public IAsyncOperation<bool> TryPlayAsync() => Change(true, _ => true);

        public IAsyncOperation<bool> TryPauseAsync() => Change(false, _ => true);

        public IAsyncOperation<bool> TrySkipNextAsync() => Change(null, _ => Skip(1));

        public IAsyncOperation<bool> TrySkipPreviousAsync() => Change(null, _ => Skip(-1));

        public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long ticks) => Change(null, _ =>
        {
            var position = TimeSpan.FromTicks(ticks);
            if (position < TimeSpan.Zero || position > Duration) return false;
            _position = position;
            return true;
        });

        private bool Skip(int step)
        {
            if (_tracks.Count == 0) return false;
            // Skipping wraps around the session's list in this stub. A real session only passes
            // the request on, and the app decides what happens at either end of its queue.
            _track = (_track + step + _tracks.Count) % _tracks.Count;
            _position = TimeSpan.Zero;
            return true;
        }

        /// <summary>
        /// Settles the running position, applies the change and restarts the clock from now.
        /// </summary>
        private IAsyncOperation<bool> Change(bool? playing, Func<object?, bool> change)
        {
            lock (_tracks)
            {
                _position = Now;
                _since = DateTimeOffset.Now;
                _playing = playing ?? _playing;
                return new(change(null));
            }
        }
    }

    public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(string Title, string Artist, string AlbumTitle);

    public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(
        TimeSpan StartTime, TimeSpan EndTime, TimeSpan Position, DateTimeOffset LastUpdatedTime);

    public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(
        GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus);
}
