namespace RalriDor.Core.Pipeline;

/// <summary>Names shared by the sync stages and the targets.</summary>
public static class SyncRuntime
{
    /// <summary>Target table that receives the run log lines when settings.sync_logs is on.</summary>
    public const string LogsTable = "__logs";
}
