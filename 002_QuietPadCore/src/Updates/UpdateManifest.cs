namespace QuietPad.Core.Updates;

/// <summary>The manifest the update server publishes: the latest version, its notes and its installers.</summary>
public sealed record UpdateManifest(string Version, string? Notes, IReadOnlyList<UpdateDownload> Downloads);

/// <summary>One installer; the url may be relative to the manifest's address.</summary>
public sealed record UpdateDownload(string Architecture, string Url);
