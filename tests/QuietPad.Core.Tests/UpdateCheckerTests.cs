/*
 * Checks UpdateChecker, which fetches a JSON manifest, compares its version with the running one,
 * picks the download for the process architecture, and can download that file while reporting
 * progress. One test runs a real HTTP server, starting python3's http.server over a folder found
 * by walking up from the test output directory. The other test replaces the HTTP layer with a
 * handler that returns a fixed manifest or throws. Dispose kills the server process if one was
 * started, then deletes the download folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using QuietPad.Core.Updates;

namespace QuietPad.Core.Tests;

public sealed class UpdateCheckerTests : IDisposable
{
    readonly HttpClient _http = new();
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Null unless StartUpdateServerAsync has run.
    /// </summary>
    Process? _server;

    public void Dispose()
    {
        _server?.Kill();
        _server?.Dispose();
        _http.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>Serves stubs/update-server with python3's http.server on a free port of 127.0.0.1.</summary>
    async Task<(Uri Manifest, string Directory)> StartUpdateServerAsync()
    {
        var root = AppContext.BaseDirectory;
        // Walks up parent folders from the test binaries until one contains stubs/update-server.
        while (!Directory.Exists(Path.Combine(root, "stubs", "update-server")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        var directory = Path.Combine(root, "stubs", "update-server");
        // Port 0 lets the OS choose a free port; the listener is stopped at once so python3 can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "-m", "http.server", "--bind", "127.0.0.1", port.ToString(), "--directory", directory })
        {
            start.ArgumentList.Add(arg);
        }
        _server = Process.Start(start)!;
        // Polls every 100 ms until the server accepts a connection. After 100 failed tries the
        // filter is false, so the SocketException escapes and the test fails after roughly ten
        // seconds.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (tries < 100)
            {
                await Task.Delay(100);
            }
        }
        return (new Uri($"http://127.0.0.1:{port}/manifest.json"), directory);
    }

    /// <summary>
    /// Records every progress value so the test can check the last one.
    /// </summary>
    sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task Check_finds_the_update_on_the_server_and_downloads_it_with_progress()
    {
        var (manifestUri, directory) = await StartUpdateServerAsync();
        var checker = new UpdateChecker(_http, manifestUri);

        var result = await checker.CheckAsync(new Version(1, 0, 0, 0));

        Assert.Equal(UpdateStatus.UpdateAvailable, result.Status);
        Assert.Equal("1.2.0", result.Manifest!.Version);
        Assert.StartsWith("Stand-in release", result.Manifest.Notes);
        // The chosen URL ends with the lowercase architecture name, for example "-x64.exe".
        Assert.EndsWith($"-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}.exe", result.Download!.Url);
        var progress = new Recorder();
        var path = await checker.DownloadAsync(result.Download!, _folder, progress);
        // The URL here is a bare file name, so the download is saved under that name in the target
        // folder.
        Assert.Equal(Path.Combine(_folder, result.Download!.Url), path);
        Assert.Equal(File.ReadAllBytes(Path.Combine(directory, result.Download.Url)), File.ReadAllBytes(path));
        Assert.Equal(1, progress.Values[^1]);
        // A file the server doesn't have makes DownloadAsync throw HttpRequestException; progress
        // is optional here.
        await Assert.ThrowsAsync<HttpRequestException>(() => checker.DownloadAsync(new("x64", "missing.exe"), _folder));
    }

    /// <summary>
    /// A null manifest simulates a network failure by throwing instead of answering.
    /// </summary>
    sealed class Handler(string? manifest) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            manifest is null
                ? throw new HttpRequestException("Connection refused")
                : Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest) });
    }

    /// <summary>
    /// A lower running version gives UpdateAvailable, and an equal or higher one gives UpToDate. A
    /// manifest with no entry for this architecture also gives UpToDate, not Error. A missing url,
    /// a non-numeric version, truncated JSON and a failed request each give Error.
    /// </summary>
    [Theory]
    [InlineData("""{"version": "1.2.0", "downloads": [{"architecture": "ARCH", "url": "a.exe"}]}""", "1.1.9", UpdateStatus.UpdateAvailable)]
    [InlineData("""{"version": "1.2.0", "downloads": [{"architecture": "ARCH", "url": "a.exe"}]}""", "1.2.0", UpdateStatus.UpToDate)]
    [InlineData("""{"version": "1.2.0", "downloads": [{"architecture": "ARCH", "url": "a.exe"}]}""", "2.0", UpdateStatus.UpToDate)]
    [InlineData("""{"version": "1.2.0", "downloads": [{"architecture": "sparc", "url": "a.exe"}]}""", "1.0", UpdateStatus.UpToDate)]
    [InlineData("""{"version": "1.2.0", "downloads": [{"architecture": "ARCH"}]}""", "1.0", UpdateStatus.Error)]
    [InlineData("""{"version": "one", "downloads": []}""", "1.0", UpdateStatus.Error)]
    [InlineData("""{"version": "1.2.0", "downloads": [""", "1.0", UpdateStatus.Error)]
    [InlineData(null, "1.0", UpdateStatus.Error)]
    public async Task Check_compares_versions_and_architectures_and_reports_failures(string? manifest, string running, UpdateStatus expected)
    {
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        // Replaces the ARCH placeholder with the current architecture so the entry matches this
        // process.
        using var http = new HttpClient(new Handler(manifest?.Replace("ARCH", architecture)));

        var result = await new UpdateChecker(http, new Uri("http://updates.test/manifest.json")).CheckAsync(Version.Parse(running));

        Assert.Equal(expected, result.Status);
        // Download is set only when an update is available.
        Assert.Equal(expected == UpdateStatus.UpdateAvailable, result.Download is { Url: "a.exe" });
        // Error is set exactly when the status is Error.
        Assert.Equal(expected == UpdateStatus.Error, result.Error is not null);
    }
}
