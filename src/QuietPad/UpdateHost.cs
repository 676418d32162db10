using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Microsoft.UI.Xaml;
using QuietPad.Core.Updates;

namespace QuietPad;

/// <summary>Checks for updates and installs them through the Core's UpdateChecker.</summary>
internal sealed class UpdateHost : IUpdateHost
{
    /// <summary>
    /// The update manifest: the stand-in update server of stubs/update-server (see the README), served
    /// on this machine.
    /// </summary>
    private const string ManifestAddress = "http://127.0.0.1:8000/manifest.json";

    private static readonly HttpClient s_http = new();
    private readonly UpdateChecker _checker = new(s_http, new Uri(ManifestAddress));

    public UpdateCheckResult? LastResult { get; private set; }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        // The assembly version, as SettingsPage shows it.
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version();
        return LastResult = await _checker.CheckAsync(version);
    }

    public async Task<string?> InstallUpdateAsync(IProgress<double> progress)
    {
        if (LastResult?.Download is not { } download)
            return "No update is available.";
        string installer;
        try
        {
            installer = await _checker.DownloadAsync(download, Path.GetTempPath(), progress);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            return "Couldn't download the update: " + e.Message;
        }
        // Released first, so that the installer sees that the program has stopped.
        App.ReleaseRunningMutex();
        try
        {
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        }
        catch (Win32Exception e)
        {
            App.TakeRunningMutex();
            return "Couldn't start the installer: " + e.Message;
        }
        Application.Current.Exit();
        return null;
    }
}
