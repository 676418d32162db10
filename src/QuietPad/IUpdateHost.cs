/*
 * Declares a host's update operations: checking, keeping the last result, and installing with
 * progress reporting.
 */
using QuietPad.Core.Updates;
namespace QuietPad;

internal interface IUpdateHost
{
    UpdateCheckResult? LastResult { get; }
    Task<UpdateCheckResult> CheckForUpdatesAsync();
    Task<string?> InstallUpdateAsync(IProgress<double> progress);
}
