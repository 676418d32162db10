namespace QuietPad.Core.Updates;

/// <summary>
/// Error means the check itself did not complete, not that no update exists.
/// </summary>
public enum UpdateStatus { UpToDate, UpdateAvailable, Error }
