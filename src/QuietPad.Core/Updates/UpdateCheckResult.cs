/*
 * Outcome of an update check: status, plus optional manifest, download and error.
 */
namespace QuietPad.Core.Updates;

public sealed record UpdateCheckResult(
    UpdateStatus Status,
    UpdateManifest? Manifest = null,
    UpdateDownload? Download = null,
    string? Error = null);
