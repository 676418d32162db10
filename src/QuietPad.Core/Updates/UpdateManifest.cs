namespace QuietPad.Core.Updates;

/// <summary>The manifest the update server publishes: the latest version, its installers and its notes.</summary>
public sealed record UpdateManifest(string Version, IReadOnlyList<UpdateDownload> Downloads, string? Notes = null);

/// <summary>One installer; the url may be relative to the manifest's address.</summary>
public sealed record UpdateDownload(string Architecture, string Url);
