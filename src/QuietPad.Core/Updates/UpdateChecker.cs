namespace QuietPad.Core.Updates;

using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>Checks the update server's manifest for a newer version and downloads its installer.</summary>
/// <param name="http">The client that makes the requests.</param>
/// <param name="manifestUri">The manifest's address; relative download urls are taken from it.</param>
public sealed class UpdateChecker(HttpClient http, Uri manifestUri)
{
    /// <summary>
    /// Compares the manifest's version with the running one. A newer version with an installer for this
    /// process's architecture is available; anything else is up to date, unless the check fails.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(Version runningVersion)
    {
        UpdateManifest? manifest;
        try
        {
            await using var stream = await http.GetStreamAsync(manifestUri);
            manifest = await JsonSerializer.DeserializeAsync(stream, UpdateJsonContext.Default.UpdateManifest);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            return new(UpdateStatus.Error, Error: "Couldn't check for updates: " + e.Message);
        }
        if (manifest is null || !Version.TryParse(manifest.Version, out var latest))
        {
            return new(UpdateStatus.Error, Error: "Couldn't check for updates: the update server sent no valid version.");
        }
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var download = manifest.Downloads.FirstOrDefault(d => d.Architecture == architecture);
        return latest > runningVersion && download is not null
            ? new(UpdateStatus.UpdateAvailable, manifest, download)
            : new(UpdateStatus.UpToDate);
    }

    /// <summary>
    /// Downloads the installer into the folder, reporting the fraction done (from Content-Length), and
    /// returns the file's path.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateDownload download, string folder, IProgress<double>? progress = null)
    {
        var uri = new Uri(manifestUri, download.Url);
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        var path = Path.Combine(folder, Path.GetFileName(uri.LocalPath));
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            if (total > 0)
            {
                progress?.Report((double)done / total.Value);
            }
        }
        return path;
    }
}
