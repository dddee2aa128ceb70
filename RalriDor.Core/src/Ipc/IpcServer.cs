using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace RalriDor.Core.Ipc;

/// <summary>
/// Named-pipe server used by the UI process to talk to the Windows service process.
/// Listens on <c>\\.\pipe\RalriDor</c>, accepts one JSON-line request per
/// connection, invokes the supplied handler and writes the response back as one
/// JSON-line response. Concurrent clients are handled in parallel.
/// </summary>
public sealed class IpcServer
{
    private readonly Func<IpcRequest, CancellationToken, Task<IpcResponse>> _handler;

    public IpcServer(Func<IpcRequest, CancellationToken, Task<IpcResponse>> handler)
    {
        _handler = handler;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = new NamedPipeServerStream(
                    IpcConstants.PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                var owned = server;
                server = null;

                // Handle on the thread pool so the next listener is up immediately.
                _ = Task.Run(() => HandleClientAsync(owned, ct), CancellationToken.None);
            }
            catch (OperationCanceledException) when (server == null)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                if (server != null)
                {
                    await server.DisposeAsync().ConfigureAwait(false);
                }
                break;
            }
            catch
            {
                if (server != null) await server.DisposeAsync().ConfigureAwait(false);
                try
                {
                    await Task.Delay(500, ct).ConfigureAwait(false);
                }
                catch
                {
                    return;
                }
            }
            server = null;
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            try
            {
                var requestLine = await ReadLineAsync(server, ct).ConfigureAwait(false);
                var request = JsonSerializer.Deserialize<IpcRequest>(requestLine) ?? new IpcRequest();

                IpcResponse response;
                try
                {
                    response = await _handler(request, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    response = new IpcResponse { Ok = false, Error = ex.Message };
                }

                var json = JsonSerializer.Serialize(response);
                var bytes = Encoding.UTF8.GetBytes(json + "\n");
                await server.WriteAsync(bytes, ct).ConfigureAwait(false);
                await server.FlushAsync(ct).ConfigureAwait(false);
                // Drain the stream so the client's read of the response is complete
                // before we disconnect. Without this a fast disconnect can truncate
                // the response on the client side.
                try
                {
                    server.WaitForPipeDrain();
                }
                catch
                {
                    // pipe may already be closed by the client; safe to continue
                }
            }
            catch
            {
                // ignore — client disconnected mid-stream or sent malformed JSON
            }
        }
        finally
        {
            try
            {
                server.Disconnect();
            }
            catch
            {
                // pipe already closed
            }
            await server.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<string> ReadLineAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        // One decoder for the whole line keeps a character split across two reads whole.
        var decoder = Encoding.UTF8.GetDecoder();
        var sb = new StringBuilder();

        while (true)
        {
            // pipe.ReadAsync can legally return a short chunk that doesn't end at a newline
            // boundary — keep accumulating until we see a line terminator or EOF.
            var bytesRead = await server.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (bytesRead == 0) break;

            sb.Append(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
            if (sb.Length > 0 && sb[^1] == '\n') break;
        }

        return sb.ToString().TrimEnd('\n', '\r');
    }
}
