/*
 * Hands an update over to a hidden Windows PowerShell process so this app can exit while the
 * installer runs. BuildScript produces a script that waits for this process to end and runs the
 * installer silently into the current install directory. The script then checks that the registry
 * key at RegistryPath holds the expected version and build number, restarts Reprise.exe and
 * deletes the installer's folder. Start returns as soon as PowerShell has launched. Errors inside
 * the script appear in a message box and never reach the caller.
 */
using System.Diagnostics;
using System.Text;

namespace Reprise.Platform.Windows;

internal static class WindowsInstallerHandoff
{
    internal static void Start(
        string installer,
        WindowsInstallation installation,
        string version,
        string buildNumber)
    {
        var command = BuildScript(
            installer,
            installation,
            version,
            buildNumber,
            Environment.ProcessId,
            WindowsInstallation.RegistryPath);
        // PowerShell is started by its full path under the System folder, not found through a PATH
        // search. Process.Start returning null becomes an exception. Disposing the Process object
        // only releases the handle and does not stop the script.
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            // With UseShellExecute off, each ArgumentList entry is passed as its own argument. The
            // script goes in as UTF-16LE Base64, which is the form -EncodedCommand expects, so
            // quotes and newlines in it need no escaping.
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "-NoProfile",
                "-NonInteractive",
                "-EncodedCommand",
                Convert.ToBase64String(Encoding.Unicode.GetBytes(command))
            }
        }) ?? throw new InvalidOperationException("업데이트 설치 프로그램을 실행하지 못했습니다.");
    }

    internal static string BuildScript(
        string installer,
        WindowsInstallation installation,
        string version,
        string buildNumber,
        int parentId,
        string registryPath)
    {
        // Builds a PowerShell single-quoted literal, in which a quote is written by doubling it.
        // For example, a'b becomes 'a''b'.
        static string Literal(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
        // In this $$ raw string, {{...}} interpolates and single braces stay PowerShell braces.
        // The wait ends with an error if the parent is still running after 120 seconds. Under
        // Stop, that error and any nonzero installer exit code jump to the catch block. The parent
        // directory of the installer is deleted recursively, so the installer needs its own
        // folder.
        return $$"""
$ErrorActionPreference = 'Stop'
$installer = {{Literal(installer)}}
$directory = {{Literal(installation.Directory)}}
try {
    if (Get-Process -Id {{parentId}} -ErrorAction SilentlyContinue) {
        Wait-Process -Id {{parentId}} -Timeout 120 -ErrorAction Stop
    }
    $setup = Start-Process -FilePath $installer -ArgumentList ('/S /D=' + $directory) -Wait -PassThru
    if ($setup.ExitCode -ne 0) { throw ('Installer exit code: ' + $setup.ExitCode) }
    $installed = Get-ItemProperty -LiteralPath {{Literal("HKCU:\\" + registryPath)}}
    if ($installed.Version -ne {{Literal(version)}} -or $installed.BuildNumber -ne {{Literal(buildNumber)}}) {
        throw 'The installed version could not be verified.'
    }
    Start-Process -FilePath (Join-Path $directory 'Reprise.exe')
    Remove-Item -LiteralPath (Split-Path -Parent $installer) -Recurse -Force
} catch {
    Add-Type -AssemblyName System.Windows.Forms
    [System.Windows.Forms.MessageBox]::Show(('업데이트 설치에 실패했습니다. Reprise를 다시 실행한 뒤 다시 시도해 주세요.' + [Environment]::NewLine + $_.Exception.Message), 'Reprise 업데이트') | Out-Null
}
""";
    }
}
