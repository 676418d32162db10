/*
 * Checks that SettingsStore saves AppSettings to JSON and loads them back, falls back to defaults
 * when a file is missing or malformed, and moves a settings file from the roaming folder to the
 * local one without overwriting. The constructor points XDG_DATA_HOME and XDG_CONFIG_HOME into a
 * fresh temporary root before any store call, and Dispose deletes that root.
 */
using QuietPad.Core;

namespace QuietPad.Core.Tests;

/// <summary>
/// Points the application-data folders (XDG_DATA_HOME and XDG_CONFIG_HOME on Linux) at a temporary
/// folder, so the real ones are never touched.
/// </summary>
public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty root.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    readonly string _legacy;

    public SettingsStoreTests()
    {
        // GetFolderPath answers only for folders that exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "roaming")).FullName);
        // The settings.json under the roaming (config) folder, which the move test treats as the
        // old location.
        _legacy = Path.Combine(_root, "roaming", "QuietPad", "settings.json");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Saved_settings_load_back_with_enums_stored_by_name()
    {
        var settings = new AppSettings
        {
            Theme = AppTheme.Dark, FontFamily = "Cascadia Mono", FontBold = true, FontItalic = true,
            FontSizePoints = 14, CheckForUpdates = false,
        };

        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        // DefaultPath resolves under XDG_DATA_HOME ("local") as QuietPad/settings.json, so Save
        // and the parameterless Load use that file.
        Assert.Equal(Path.Combine(_root, "local", "QuietPad", "settings.json"), SettingsStore.DefaultPath);
        // The file must hold the enum name as a string with a space after the colon, not its
        // number.
        Assert.Contains("\"Theme\": \"Dark\"", File.ReadAllText(SettingsStore.DefaultPath));
        // strict: true compares every public member in both directions, so each saved property
        // must come back.
        Assert.Equivalent(settings, loaded, strict: true);
    }

    [Fact]
    public void Missing_or_broken_files_give_the_defaults()
    {
        Assert.Equivalent(new AppSettings(), SettingsStore.Load(Path.Combine(_root, "none.json")), strict: true);
        var broken = Path.Combine(_root, "broken.json");
        // Unclosed JSON with an unknown enum name; Load must return defaults rather than throw.
        File.WriteAllText(broken, "{\"Theme\": \"Purple\"");
        Assert.Equivalent(new AppSettings(), SettingsStore.Load(broken), strict: true);
    }

    [Fact]
    public void Legacy_settings_move_once_and_never_over_new_ones()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_legacy)!);
        File.WriteAllText(_legacy, "{\"FontSizePoints\": 20}");

        // The first move deletes the old file and the new location then loads 20.
        SettingsStore.MoveLegacySettings();

        Assert.False(File.Exists(_legacy));
        Assert.Equal(20, SettingsStore.Load().FontSizePoints);

        File.WriteAllText(_legacy, "{\"FontSizePoints\": 30}");
        // The new file already exists, so the second move leaves the old file in place and the new
        // file still loads 20.
        SettingsStore.MoveLegacySettings();

        Assert.True(File.Exists(_legacy));
        Assert.Equal(20, SettingsStore.Load().FontSizePoints);
    }
}
