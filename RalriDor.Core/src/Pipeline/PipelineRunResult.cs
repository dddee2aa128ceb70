namespace RalriDor.Core.Pipeline;

/// <summary>
/// Outcome of a full create or load execution, so the host can map
/// outcome to the appropriate exit code.
/// </summary>
public sealed class PipelineRunResult
{
    /// <summary>True when every per-table step finished without an unhandled error.</summary>
    public bool Success { get; set; }

    /// <summary>True when the run lost a concurrent-run lock and declined to proceed.</summary>
    public bool AlreadyRunning { get; set; }

    /// <summary>Human-readable failure summary suitable for log and audit consumption.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>UTC start of the run, for audit record correlation.</summary>
    public DateTime StartedUtc { get; set; }

    /// <summary>UTC end of the run, for audit record correlation.</summary>
    public DateTime FinishedUtc { get; set; }

    /// <summary>How many tables ran end-to-end without error.</summary>
    public int TablesProcessed { get; set; }

    /// <summary>How many tables were skipped due to per-table failure before exit.</summary>
    public int TablesFailed { get; set; }
}
