/*
 * The user's preferences, kept as a small JSON file in the user's application data folder. Update
 * saves the new value and raises Changed; a missing or unreadable file gives the defaults.
 */
using System.Text.Json;

namespace Reprise.Desktop;

internal enum PanelTheme
{
    Liquid,
    Solid
}

internal sealed record Preferences(PanelTheme PanelTheme = PanelTheme.Liquid);

internal sealed record StartupNotice(string Title, string Message);

internal sealed class PreferencesStore
{
    private readonly string _path;

    internal PreferencesStore() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Reprise", "preferences.json")) { }

    internal PreferencesStore(string path)
    {
        _path = path;
        try
        {
            Current = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Current = new();
        }
    }

    internal Preferences Current { get; private set; }

    internal event EventHandler? Changed;

    internal void Update(Func<Preferences, Preferences> change)
    {
        var next = change(Current);
        if (next == Current) return;
        Current = next;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(next));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
