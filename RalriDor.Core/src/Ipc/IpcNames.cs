namespace RalriDor.Core.Ipc;

/// <summary>
/// Pipe name for local IPC between the service and the GUI.
/// </summary>
public static class IpcNames
{
    /// <summary>
    /// Client and service must use the same name, or the client reports the service unreachable.
    /// </summary>
    public const string PipeName = "RalriDor";
}
