/*
 * The installation jobs: the registry path follows the version's channel, nothing is read off
 * Windows, and the update script quotes its paths and carries what it must verify.
 */
using Reprise.Core;
using Reprise.Platform.Windows;

namespace Reprise.Tests;

public sealed class InstallationTests
{
    [Fact]
    public void RegistryPathJoinsChannelAndArchitecture()
    {
        Assert.Equal("stable", WindowsInstallation.Channel);
        Assert.Equal(@"Software\Reprise\stable\" + WindowsInstallation.Architecture, WindowsInstallation.RegistryPath);
        Assert.Equal("beta", ReleaseChannels.ForVersion("1.4.0-Beta.2"));
        Assert.Null(WindowsInstallation.ReadCurrent());
    }

    [Fact]
    public void ScriptQuotesPathsAndCarriesWhatItVerifies()
    {
        var script = WindowsInstallerHandoff.BuildScript(
            @"C:\Temp\O'Brien\setup.exe",
            new WindowsInstallation("1.0.0", "41", @"C:\Users\O'Brien\Reprise"),
            "1.1.0",
            "42",
            4242,
            @"Software\Reprise\beta\x64");

        Assert.Contains(@"$installer = 'C:\Temp\O''Brien\setup.exe'", script);
        Assert.Contains(@"$directory = 'C:\Users\O''Brien\Reprise'", script);
        Assert.Contains("Wait-Process -Id 4242 ", script);
        Assert.Contains(@"-LiteralPath 'HKCU:\Software\Reprise\beta\x64'", script);
        Assert.Contains("$installed.Version -ne '1.1.0' -or $installed.BuildNumber -ne '42'", script);
    }
}
