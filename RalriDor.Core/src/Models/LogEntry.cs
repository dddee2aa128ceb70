namespace RalriDor.Core.Models;

/// <summary>One line of a run's log, written to the run's log file and, with sync_logs, to the target's __logs table.</summary>
public sealed class LogEntry
{
    public DateTime RunStartUtc { get; init; }
    public DateTime TimestampUtc { get; init; }
    public LogSource Source { get; init; }
    public LogLevel Level { get; init; }
    public string Action { get; init; } = "";
    public string Details { get; init; } = "";
    public string TriggerType { get; init; } = "";

    /// <summary>The line RunLogger writes to the log file: time, level, source, action, details.</summary>
    public string FormatLine() =>
        $"{TimestampUtc:yyyy-MM-dd HH:mm:ss.fff} {Level.ToString().ToUpperInvariant()} [{Source}] {Action}" +
        (string.IsNullOrEmpty(Details) ? "" : " | " + Details);
}
