using System.Text.Json;

namespace BarnEntry.Configuration;

/// <summary>Reads the terminal's settings from a JSON file: the given path, or settings.json beside the program.</summary>
public class SettingsManager(string? path = null)
{
    public BarnEntrySettings LoadSettings()
    {
        // The file is read again on each call, so a changed terminal id applies at the next
        // SyncAll.
        var file = path ?? Path.Combine(AppContext.BaseDirectory, "settings.json");
        return JsonSerializer.Deserialize<BarnEntrySettings>(File.ReadAllText(file))!;
    }
}
