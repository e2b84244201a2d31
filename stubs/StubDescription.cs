/*
 * STAND-IN (Linux build only): the plain description file that drives every stand-in under stubs/
 * — media sessions, audio sessions, registry values, taskbar UI Automation elements, and (read by
 * native/user32.c) monitors, the taskbar and other windows. Its path is in REPRISE_STUB; it is read
 * afresh whenever its path or modification time changes, and Version counts those reads.
 * Each line is a kind followed by its fields; '#' starts a comment. See sample.txt.
 */
namespace Reprise.Stubs;

internal static class StubDescription
{
    private static readonly object Gate = new();
    private static string? _path;
    private static DateTime _stamp;
    private static string[][] _lines = [];

    internal static int Version { get; private set; }

    /// <summary>
    /// The lines of one kind, each split into its first <paramref name="fields"/> - 1 words and the
    /// rest of the line.
    /// </summary>
    internal static IReadOnlyList<string[]> Lines(string kind, int fields)
    {
        lock (Gate)
        {
            Refresh();
            return [.. _lines.Where(line => line[0] == kind)
                .Select(line => string.Join(' ', line[1..]).Split(' ', fields, StringSplitOptions.TrimEntries))];
        }
    }

    private static void Refresh()
    {
        var path = Environment.GetEnvironmentVariable("REPRISE_STUB");
        var stamp = path is not null && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
        if (path == _path && stamp == _stamp && Version > 0) return;
        _path = path;
        _stamp = stamp;
        _lines = stamp == default ? [] : [.. File.ReadAllLines(path!)
            .Select(line => line.Split('#', 2)[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words.Length > 0)];
        Version++;
    }
}
