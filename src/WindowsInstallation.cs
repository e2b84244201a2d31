/*
 * Reads the per-user registry record that the installer keeps for this build's release channel and
 * process architecture, and returns it only when it describes the executable that is running now.
 * The key path joins the channel, derived from the running version, with the architecture name.
 * WindowsInstallerHandoff reuses the same path to verify an update. Each value must parse, and the
 * install directory must contain this process. Any registry or path failure yields null instead of
 * an exception.
 */
using Microsoft.Win32;
using NuGet.Versioning;
using Reprise.Core;
using Reprise.Desktop;

namespace Reprise.Platform.Windows;

/// <summary>
/// Staged installation recorded by the per-user installer for the executing process.
/// </summary>
/// <param name="Version">Verified installed version.</param>
/// <param name="BuildNumber">Verified immutable build number.</param>
/// <param name="Directory">Canonical installation directory containing this process.</param>
internal sealed record WindowsInstallation(
    string Version,
    string BuildNumber,
    string Directory)
{
    internal static string Channel => ReleaseChannels.ForVersion(AppVersion.Current);

    /// <summary>
    /// Any other architecture throws. Inside ReadCurrent this PlatformNotSupportedException is a
    /// NotSupportedException, so it is caught and ReadCurrent returns null.
    /// </summary>
    internal static string Architecture =>
        System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            _ => throw new PlatformNotSupportedException("Unsupported Windows architecture.")
        };

    internal static string RegistryPath => @"Software\Reprise\" + Channel + @"\" + Architecture;

    internal static WindowsInstallation? ReadCurrent()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // An x86 process reads the 32-bit registry view, and x64 and arm64 read the 64-bit
            // view.
            using var root = RegistryKey.OpenBaseKey(
                RegistryHive.CurrentUser,
                Architecture == "x86" ? RegistryView.Registry32 : RegistryView.Registry64);
            using var key = root.OpenSubKey(RegistryPath);
            // All three values must be strings, the version must parse as a NuGet version and the
            // build number as a long. The parsed results are thrown away and the original strings
            // are kept.
            if (key?.GetValue("Version") is not string version ||
                !NuGetVersion.TryParse(version, out _) ||
                key.GetValue("BuildNumber") is not string buildNumber ||
                !long.TryParse(buildNumber, out _) ||
                key.GetValue("InstallLocation") is not string location)
                return null;

            var directory = Path.GetFullPath(location);
            // Returns null unless InstallLocation plus Reprise.exe resolves to the running
            // executable, compared without regard to case. A copy started from another folder
            // therefore counts as not installed.
            if (!Path.GetFullPath(Path.Combine(directory, "Reprise.exe")).Equals(
                    Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                return null;

            return new WindowsInstallation(version, buildNumber, directory);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or
            ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
