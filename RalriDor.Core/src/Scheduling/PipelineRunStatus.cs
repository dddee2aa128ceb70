namespace RalriDor.Core.Scheduling;

/// <summary>
/// Engine-agnostic run-state enum surfaced through the IPC layer so the UI can render
/// "Idle / Queued / Running" badges per pipeline.
/// </summary>
public enum PipelineRunStatus
{
    /// <summary>
    /// Explicit values keep numbers fixed; Idle is also the enum's default.
    /// </summary>
    Idle = 0,
    Queued = 1,
    Running = 2,
}
