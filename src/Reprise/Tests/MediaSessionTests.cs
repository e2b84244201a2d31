/*
 * Runs the media jobs through WindowsMediaSessionService over the stubs/ stand-ins: a fresh
 * description per test, and a process named Spotify so that its audio session exists. Also checks
 * the rule that pairs sessions across refreshes.
 */
using System.Diagnostics;
using Reprise.Core;
using Reprise.Platform.Windows.Media;

namespace Reprise.Tests;

public sealed class MediaSessionTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which holds both the description file and
    /// the copied program, and Dispose deletes it with everything in it.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("reprise-test").FullName;
    readonly Process _spotify;
    readonly WindowsMediaSessionService _service = new();

    public MediaSessionTests()
    {
        var description = Path.Combine(_folder, "description.txt");
        // The description gives Spotify.exe two tracks, playing at 12 s, and Melon one track,
        // paused at 40 s. The audio line ties volume 0.5, unmuted, to processes named Spotify.
        File.WriteAllLines(description,
        [
            "session Spotify.exe playing 12",
            "track 215 밤양갱 | 비비 (BIBI) | 밤양갱",
            "track 198 Supernova | aespa | Armageddon",
            "session com.kakaoent.melon.player paused 40",
            "track 230 너의 모든 순간 | 성시경 | 별에서 온 그대 OST",
            "audio 0.5 0 Spotify"
        ]);
        // The media stub finds the description through this variable, so it has to be set before
        // any test lists sessions.
        Environment.SetEnvironmentVariable("REPRISE_STUB", description);
        var program = Path.Combine(_folder, "Spotify");
        // Copying sleep under the name Spotify gives a running process of that name, which the
        // audio stub needs before it reports a session for the audio line. The argument 60 keeps
        // it alive for the length of a test.
        File.Copy("/bin/sleep", program);
        _spotify = Process.Start(program, "60");
    }

    public void Dispose()
    {
        // The process is killed and awaited before the folder that holds its executable is
        // removed.
        _spotify.Kill();
        _spotify.WaitForExit();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Takes a fresh listing on each call. Single throws when the app id is missing or appears
    /// twice.
    /// </summary>
    async Task<MediaSessionSnapshot> Session(string appId) =>
        (await _service.GetSessionsAsync()).Single(session => session.AppId == appId);

    [Fact]
    public async Task ListsEverySessionWithItsAppVolume()
    {
        var sessions = await _service.GetSessionsAsync();

        // Sessions come in the file's order. Only Spotify.exe has a matching audio session, so
        // Melon's Volume is null.
        Assert.Equal(["Spotify.exe", "com.kakaoent.melon.player"], sessions.Select(session => session.AppId));
        Assert.Equal(("밤양갱", "비비 (BIBI)", true, 0.5), (sessions[0].Title, sessions[0].Artist, sessions[0].IsPlaying, sessions[0].Volume));
        Assert.Null(sessions[1].Volume);
    }

    [Fact]
    public async Task PauseChangesOnlyThatSessionAndNextMovesItsTitle()
    {
        var spotify = await Session("Spotify.exe");

        // Pause settles Spotify at its running position and stops it. Next then moves to Supernova
        // without changing the paused state.
        await _service.SendCommandAsync(spotify.Id, PlaybackCommand.Pause);
        await _service.SendCommandAsync(spotify.Id, PlaybackCommand.Next);

        var sessions = await _service.GetSessionsAsync();
        Assert.Equal((false, "Supernova"), (sessions[0].IsPlaying, sessions[0].Title));
        // The session keeps its Id across the refresh, and Melon's paused state and title are
        // untouched.
        Assert.Equal((spotify.Id, false, "너의 모든 순간"), (sessions[0].Id, sessions[1].IsPlaying, sessions[1].Title));
    }

    [Fact]
    public async Task SeekMovesPositionAndVolumeReadsBack()
    {
        var melon = await Session("com.kakaoent.melon.player");
        var spotify = await Session("Spotify.exe");

        await _service.SeekAsync(melon.Id, TimeSpan.FromSeconds(100));
        await _service.SetVolumeAsync(spotify.Id, 0.3);

        // Melon is paused, so the seeked 100 s reads back exactly and does not advance.
        Assert.Equal(TimeSpan.FromSeconds(100), (await Session("com.kakaoent.melon.player")).Position);
        // Compared to 3 decimal places because the audio stub stores the volume as a float.
        Assert.Equal(0.3, (await Session("Spotify.exe")).Volume!.Value, 3);
        // Melon has no audio session: the service reports that as NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => _service.SetVolumeAsync(melon.Id, 0.3));
        // 1.5 is outside the 0..1 volume range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _service.SetVolumeAsync(spotify.Id, 1.5));
    }

    [Fact]
    public async Task UnknownSessionIsRefused()
    {
        // Sessions have been listed, yet "closed" matches none of them.
        await _service.GetSessionsAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SendCommandAsync("closed", PlaybackCommand.Play));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SeekAsync("closed", TimeSpan.Zero));
    }

    [Fact]
    public void KthSessionOfAnAppPairsWithItsKthBefore()
    {
        WindowsSessionIdentity[] previous = [new("a", 1), new("b", 2), new("a", 3)];
        WindowsSessionIdentity[] current = [new("b", 4), new("a", 5), new("a", 6), new("a", 7), new("c", 8)];

        // Each current session pairs with the same-numbered occurrence of its app in previous. b
        // at 0 is the first b, so it pairs with index 1. The first a gives 0 and the second gives
        // 2. The third a has no third a before it, and c never appeared, so both give -1.
        Assert.Equal([1, 0, 2, -1, -1], Enumerable.Range(0, current.Length).Select(i => WindowsSessionIdentity.Match(previous, current, i)));
    }
}
