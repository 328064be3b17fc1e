namespace SukiyakiLauncher.Models;

/// <summary>Severity classification for the launch-log pane.</summary>
public enum LogSeverity
{
    /// <summary>
    /// Normal is the enum's zero value, so an unset severity shows as normal.
    /// </summary>
    Normal,
    Warning,
    Error,
}

/// <summary>
/// One immutable entry in the launch-log pane.
/// </summary>
public sealed record LogLine(string Text, LogSeverity Severity);
