/*
 * Defines the JSON wire shape of IPC messages. A request names a command, an optional string
 * payload and a target pipeline. A response carries a success flag plus a string payload or an
 * error message.
 */
using System.Text.Json.Serialization;

namespace RalriDor.Core.Ipc;

public sealed class IpcRequest
{
    [JsonPropertyName("command")] public string Command { get; set; } = "";
    [JsonPropertyName("payload")] public string? Payload { get; set; }
    /// <summary>Target pipeline, by id ("1") or name. Null = first/default pipeline.</summary>
    [JsonPropertyName("pipeline")] public string? Pipeline { get; set; }
}

public sealed class IpcResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("payload")] public string? Payload { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
