/*
 * The running build's version and the release channel it belongs to. A stable version is on the
 * "stable" channel; a prerelease is on the channel its first prerelease label names, so
 * 1.4.0-beta.2 is on "beta".
 */
using System.Reflection;
using NuGet.Versioning;

namespace Reprise.Core;

internal static class AppVersion
{
    internal static string Current { get; } =
        typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";
}

internal static class ReleaseChannels
{
    internal const string Stable = "stable";

    /// <summary>
    /// Throws ArgumentException when the text is not a version.
    /// </summary>
    internal static string ForVersion(string version)
    {
        var parsed = NuGetVersion.Parse(version);
        return parsed.IsPrerelease ? parsed.ReleaseLabels.First().ToLowerInvariant() : Stable;
    }
}
