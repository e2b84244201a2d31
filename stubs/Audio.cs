/*
 * STAND-IN (Linux build only) for NAudio.CoreAudioApi (Windows Core Audio): one active output
 * device whose audio sessions come from the description file's lines
 *   audio <volume 0..1> <muted 0|1> <process name>
 * Each session belongs to the running process of that name on this machine (no such process, no
 * session). Setting a volume or mute really changes the session; the state is kept until the file
 * changes. Only the members WindowsApplicationVolume calls are here.
 */
using Reprise.Stubs;
using System.Diagnostics;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

public enum DeviceState { Active = 1 }

public sealed class MMDeviceEnumerator : IDisposable
{
    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
        new([new MMDevice()]);

    public void Dispose()
    {
    }
}

public sealed class MMDeviceCollection(IReadOnlyList<MMDevice> devices) : IEnumerable<MMDevice>, IDisposable
{
    public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

public sealed class MMDevice : IDisposable
{
    public AudioSessionManager AudioSessionManager { get; } = new();

    public void Dispose()
    {
    }
}

public sealed class AudioSessionManager
{
    private static readonly object Gate = new();
    private static int _version = -1;
    private static List<(string Process, SimpleAudioVolume Volume)> _sessions = [];

    public SessionCollection Sessions
    {
        get
        {
            lock (Gate)
            {
                var lines = StubDescription.Lines("audio", 3);
                if (_version != StubDescription.Version)
                {
                    _version = StubDescription.Version;
                    _sessions = [.. lines.Where(line => line.Length == 3).Select(line => (line[2],
                        new SimpleAudioVolume { Volume = float.Parse(line[0], System.Globalization.CultureInfo.InvariantCulture), Mute = line[1] == "1" }))];
                }
                return new([.. _sessions.SelectMany(session => Process.GetProcessesByName(session.Process)
                    .Select(process => new AudioSessionControl((uint)process.Id, session.Volume)))]);
            }
        }
    }
}

public sealed class SessionCollection(IReadOnlyList<AudioSessionControl> sessions)
{
    public int Count => sessions.Count;

    public AudioSessionControl this[int index] => sessions[index];
}

public sealed class AudioSessionControl(uint processId, SimpleAudioVolume volume) : IDisposable
{
    public bool IsSystemSoundsSession => false;

    public uint GetProcessID => processId;

    public SimpleAudioVolume SimpleAudioVolume => volume;

    public void Dispose()
    {
    }
}

public sealed class SimpleAudioVolume
{
    public float Volume { get; set; }

    public bool Mute { get; set; }
}
