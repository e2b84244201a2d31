/*
 * Reads and sets per-app volume for recognised players. It walks the audio sessions of every
 * active output device through NAudio's Core Audio wrappers and matches each session's process
 * name against the media app id. Read and Set share Visit, which does the enumeration and error
 * handling and applies a callback to each matching session.
 */
using NAudio.CoreAudioApi;
using System.Diagnostics;

namespace Reprise.Platform.Windows.Media;

internal static class WindowsApplicationVolume
{
    /// <summary>
    /// Pairs an app id with the process names allowed for it; the packaged and desktop forms of one
    /// id both map to the same process name, and the other id accepts two process names.
    /// </summary>
    internal static bool MatchesProcess(string appId, string processName)
    {
        return (appId.Equals("Spotify.exe", StringComparison.OrdinalIgnoreCase)
                || appId.StartsWith(
                        "SpotifyAB.SpotifyMusic_",
                        StringComparison.OrdinalIgnoreCase)
                    && appId.EndsWith("!Spotify", StringComparison.OrdinalIgnoreCase))
                && processName.Equals("Spotify", StringComparison.OrdinalIgnoreCase)
            || appId.Equals(
                    "com.kakaoent.melon.player",
                    StringComparison.OrdinalIgnoreCase)
                && (processName.Equals("Melon Player", StringComparison.OrdinalIgnoreCase)
                    || processName.Equals("Melon", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reports the loudest matching session, with a muted session counting as 0. For example,
    /// sessions at 0.4 and at 0.9 but muted give 0.4. Returns null when no session matched.
    /// </summary>
    internal static double? Read(string appId)
    {
        double? result = null;
        Visit(appId, session =>
        {
            var control = session.SimpleAudioVolume;
            var value = control.Mute ? 0 : control.Volume;
            result = Math.Max(result ?? 0, value);
        });
        return result;
    }

    /// <summary>
    /// Returns whether at least one matching session was changed; the value is written to every
    /// match.
    /// </summary>
    internal static bool Set(string appId, double value)
    {
        return Visit(appId, session =>
        {
            // Unmuting mirrors the mixer; setting zero mirrors dragging the
            // app slider to silence.
            session.SimpleAudioVolume.Volume = (float)value;
            if (value > 0)
            {
                session.SimpleAudioVolume.Mute = false;
            }
        });
    }

    /// <summary>
    /// Unknown app ids return false before any device is touched. The result is true once the
    /// callback has run on any session, even if later devices fail.
    /// </summary>
    private static bool Visit(string appId, Action<AudioSessionControl> action)
    {
        if (!MatchesProcess(appId, "Spotify") && !MatchesProcess(appId, "Melon Player"))
        {
            return false;
        }
        var found = false;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var devices = enumerator.EnumerateAudioEndPoints(
                DataFlow.Render,
                DeviceState.Active);
            foreach (var device in devices)
            {
                using (device)
                {
                    try
                    {
                    var sessions = device.AudioSessionManager.Sessions;
                    for (var index = 0; index < sessions.Count; index++)
                    {
                        using var session = sessions[index];
                        try
                        {
                            // The system-sounds session and sessions with no process id are
                            // skipped, since no process name can be looked up for them.
                            if (session.IsSystemSoundsSession || session.GetProcessID == 0)
                            {
                                continue;
                            }
                            // The unsigned process id is cast without an overflow check to fit
                            // GetProcessById's int parameter.
                            using var process = Process.GetProcessById(unchecked((int)session.GetProcessID));
                            if (!MatchesProcess(appId, process.ProcessName))
                            {
                                continue;
                            }
                            action(session);
                            found = true;
                        }
                        catch (Exception exception) when (exception is
                            System.Runtime.InteropServices.COMException
                            or System.ComponentModel.Win32Exception
                            or ArgumentException
                            or InvalidOperationException)
                        {
                            // A session process may die between Sessions[i]
                            // and its native control calls; that race must
                            // never abort SMTC enrichment for healthy players.
                            continue;
                        }
                    }
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // Windows Audiosrv may restart while a player is alive.
                        // Keep the already-read GSMTC state instead of leaking
                        // the transient endpoint failure to every consumer.
                        continue;
                    }
                }
            }
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // An enumerator or device-list failure still returns whether any session was handled
            // before it.
            return found;
        }
        return found;
    }
}
