namespace QuietPad.Core;

using System.Text.Json;

/// <summary>Keeps <see cref="AppSettings"/> as JSON in the user's local application-data folder.</summary>
public static class SettingsStore
{
    /// <summary>settings.json in a QuietPad folder under the local application-data folder.</summary>
    public static string DefaultPath => SettingsPathIn(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Moves the settings file of older versions, kept under the roaming application-data folder, to
    /// <see cref="DefaultPath"/>. Does nothing once the new file exists, so it is safe on every start.
    /// </summary>
    public static void MoveLegacySettings()
    {
        var legacy = SettingsPathIn(Environment.SpecialFolder.ApplicationData);
        var path = DefaultPath;
        if (!File.Exists(legacy) || File.Exists(path))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Move(legacy, path);
    }

    private static string SettingsPathIn(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder), "QuietPad", "settings.json");

    /// <summary>Reads the settings; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load(string? path = null)
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(path ?? DefaultPath), SettingsJsonContext.Default.AppSettings) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Writes the settings, creating the folder when needed.</summary>
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, SettingsJsonContext.Default.AppSettings));
    }
}
