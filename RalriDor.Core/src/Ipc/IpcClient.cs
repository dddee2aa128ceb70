using System.Text;
using System.Text.Json;
using System.IO.Pipes;

namespace RalriDor.Core.Ipc;

public sealed class IpcClient
{
    private readonly string _server;
    public IpcClient(string server = ".") => _server = server;

    /// <summary>Connects to the service's named pipe, sends a request, waits for response. Null if unreachable.</summary>
    public async Task<IpcResponse?> SendAsync(IpcRequest request, int timeoutMs = IpcConstants.TimeoutMs, CancellationToken ct = default)
    {
        // Each call opens a fresh connection and sends exactly one request; the pipe is disposed
        // on return, so the service sees one request per connection.
        await using var pipe = new NamedPipeClientStream(_server, IpcNames.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeoutMs, ct);
        }
        catch (TimeoutException) { return null; }
        catch (Exception) { return null; }

        // Requests are framed as one JSON line; the trailing newline is what marks the end of the
        // message.
        var json = JsonSerializer.Serialize(request) + "\n";
        var buf = Encoding.UTF8.GetBytes(json);
        await pipe.WriteAsync(buf, ct);
        await pipe.FlushAsync(ct);

        var buffer = new byte[4 * 1024];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();
        var sb = new StringBuilder();
        while (true)
        {
            // Reads until the peer closes the pipe or a chunk ends in a newline. One decoder for
            // the whole response keeps a multi-byte UTF-8 character split across two reads whole.
            int read = await pipe.ReadAsync(buffer, ct);
            if (read == 0) break;
            sb.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
            if (sb.Length > 0 && sb[^1] == '\n') break;
        }
        // An empty reply, as when the server closes without writing, yields null, the same as an
        // unreachable service.
        var responseJson = sb.ToString().TrimEnd('\n', '\r');
        if (string.IsNullOrEmpty(responseJson)) return null;
        return JsonSerializer.Deserialize<IpcResponse>(responseJson);
    }

    /// <summary>
    /// Only checks that a pipe connection can be opened within the timeout; nothing is sent.
    /// </summary>
    public async Task<bool> IsServiceReachableAsync(int timeoutMs = 1000)
    {
        await using var pipe = new NamedPipeClientStream(_server, IpcNames.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(timeoutMs); return true; }
        catch { return false; }
    }
}
