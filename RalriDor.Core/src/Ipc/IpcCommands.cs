/*
 * Fixed command strings for IPC requests, plus the pipe name and a 30,000 ms timeout value.
 */
namespace RalriDor.Core.Ipc;

public static class IpcCommands
{
    public const string GetConfig = "get-config";
    public const string SetConfig = "set-config";
    public const string PatchConfig = "patch-config";
    public const string SyncNow = "sync-now";
    public const string StopSync = "stop-sync";
    public const string Status = "status";
    public const string GetLogs = "get-logs";
    public const string TestSource = "test-source";
    public const string TestTarget = "test-target";
    public const string ListSourceTables = "list-source-tables";
    public const string ListPipelines = "list-pipelines";
}

public static class IpcConstants
{
    /// <summary>
    /// IpcServer creates its pipe under this name, so any client must connect with the same string.
    /// </summary>
    public const string PipeName = "RalriDor";
    public const int TimeoutMs = 30_000;
}
