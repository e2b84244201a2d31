/*
 * STAND-IN (Linux build only) for Microsoft.Win32's registry, whose real types only throw off
 * Windows. Keys hold the values of the description file's lines
 *   registry <key path> <value name> <value>      (a whole number is read back as an int)
 * under the current user; other hives are empty. Only the members the code calls are here.
 */
using Reprise.Stubs;

namespace Microsoft.Win32;

public enum RegistryHive { CurrentUser = unchecked((int)0x80000001) }

public enum RegistryView { Default = 0, Registry64 = 0x100, Registry32 = 0x200 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("");
}

public sealed class RegistryKey(string path) : IDisposable
{
    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => new("");

    public RegistryKey? OpenSubKey(string name)
    {
        var full = path.Length == 0 ? name : path + @"\" + name;
        return StubDescription.Lines("registry", 3).Any(line => Matches(line, full) || line[0].StartsWith(full + @"\", StringComparison.OrdinalIgnoreCase))
            ? new(full)
            : null;
    }

    public object? GetValue(string name)
    {
        var line = StubDescription.Lines("registry", 3).LastOrDefault(line =>
            Matches(line, path) && line.Length == 3 && line[1].Equals(name, StringComparison.OrdinalIgnoreCase));
        return line is null ? null : int.TryParse(line[2], out var number) ? number : line[2];
    }

    public void Dispose()
    {
    }

    private static bool Matches(string[] line, string key) => line[0].Equals(key, StringComparison.OrdinalIgnoreCase);
}
