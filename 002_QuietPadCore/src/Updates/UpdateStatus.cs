namespace QuietPad.Core.Updates;

/// <summary>
/// Failed means the check itself did not complete, not that no update exists.
/// </summary>
public enum UpdateStatus { UpToDate, Available, Failed }
