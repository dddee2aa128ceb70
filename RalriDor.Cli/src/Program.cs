/*
 * Runs a command-line client that turns one subcommand into an IpcRequest and prints the reply.
 * Main strips an optional --pipeline flag into the shared _pipeline field and then dispatches on
 * the first remaining argument. Each handler builds a request and hands it to Send, which stamps
 * _pipeline onto it and tries the service through IpcClient. If the service is unreachable, Send
 * handles the same request in-process with IpcDispatcher. Exit codes are 0 on success, 1 for usage
 * errors or an error reply, and 2 when the service gives no response or a handler throws.
 */
using System.Text.Json;
using RalriDor.Core.Configuration;
using RalriDor.Core.Ipc;

namespace RalriDor.Cli;

internal static class Program
{
    // The CLI's `--pipeline` flag is a process-wide setting: it's set once
    // in Main before dispatching and read by every Send() call below.
    private static string? _pipeline;

    /// <summary>
    /// Shared by PrettifyJson so every JSON reply is re-emitted with indentation.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new() { WriteIndented = true };

    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            PrintUsage();
            return 1;
        }

        // The flag may appear anywhere in the arguments, so "status --pipeline 2" gives pipeline
        // "2" and rest ["status"].
        var (pipeline, rest) = ExtractPipelineFlag(args);
        _pipeline = pipeline;
        args = rest;

        // Stripping the flag can leave nothing behind, as in "ralridor --pipeline 2", so this
        // check has to run again.
        if (args.Length == 0)
        {
            PrintUsage();
            return 1;
        }

        try
        {
            // Several commands have aliases, such as "sync" and "sync-now", that map to the same
            // handler. An unrecognized command goes to Unknown, which returns exit code 1.
            return args[0] switch
            {
                "get-config" => await GetConfig(),
                "set-config" => await SetConfig(args),
                "patch-config" => await PatchConfig(args),
                "sync" or "sync-now" => await SyncNow(),
                "stop" or "stop-sync" => await StopSync(),
                "status" => await Status(),
                "logs" or "get-logs" => await GetLogs(),
                "test-source" => await TestSource(),
                "test-target" => await TestTarget(),
                "tables" or "list-source-tables" => await ListTables(),
                "pipelines" or "list-pipelines" => await ListPipelines(),
                "config-path" => PrintConfigPath(),
                "help" or "--help" or "-h" => Usage(),
                _ => Unknown(args[0])
            };
        }
        catch (Exception ex)
        {
            // Any exception thrown by a handler ends here with exit code 2, for example a missing
            // file in set-config.
            await Console.Error.WriteLineAsync("Error: " + ex.Message);
            return 2;
        }
    }

    /// <summary>
    /// Removes every "--pipeline X" pair and keeps the rest in order, so the last value wins. For
    /// ["--pipeline","a","sync","--pipeline","b"] this gives pipeline "b" and rest ["sync"]. A
    /// trailing "--pipeline" with no value is dropped and leaves the pipeline unchanged.
    /// </summary>
    private static (string? pipeline, string[] rest) ExtractPipelineFlag(string[] args)
    {
        string? pipeline = null;
        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--pipeline")
            {
                if (i + 1 < args.Length)
                {
                    pipeline = args[i + 1];
                    i++;
                }
                continue;
            }
            rest.Add(args[i]);
        }
        return (pipeline, rest.ToArray());
    }

    /// <summary>
    /// An explicit help request exits with 0, unlike Unknown, which prints the same text but
    /// returns 1.
    /// </summary>
    private static int Usage()
    {
        PrintUsage();
        return 0;
    }

    private static int Unknown(string cmd)
    {
        Console.Error.WriteLine($"Unknown command: {cmd}");
        PrintUsage();
        return 1;
    }

    private static int PrintConfigPath()
    {
        Console.WriteLine(ConfigStore.DefaultConfigPath());
        return 0;
    }

    private static void PrintUsage()
    {
        Console.WriteLine("ralridor [--pipeline <id-or-name>] <command> [args]");
        Console.WriteLine();
        Console.WriteLine("Commands:");
        Console.WriteLine("  get-config                   Print the targeted pipeline's config (passwords encrypted)");
        Console.WriteLine("  set-config <path|->          Replace the targeted pipeline's config with the contents of file or stdin");
        Console.WriteLine("  patch-config <key=value> ... Apply dotted-path patches, e.g. source.hostname=10.0.0.1");
        Console.WriteLine("  sync                         Trigger an immediate sync of the targeted pipeline");
        Console.WriteLine("  stop                         Stop the targeted pipeline's currently running sync");
        Console.WriteLine("  status                       Show the targeted pipeline's scheduler status");
        Console.WriteLine("  logs                         Show the targeted pipeline's most recent log file");
        Console.WriteLine("  test-source                  Test the targeted pipeline's source connection");
        Console.WriteLine("  test-target                  Test the targeted pipeline's target connection");
        Console.WriteLine("  tables                       List tables in the targeted pipeline's source schema");
        Console.WriteLine("  pipelines                    List every pipeline (id, name, running/queued, last/next run)");
        Console.WriteLine("  config-path                  Print the resolved config.json path");
        Console.WriteLine();
        Console.WriteLine("  --pipeline <id-or-name>      Which pipeline to target, e.g. --pipeline 2 or --pipeline \"Adsolut pipeline\".");
        Console.WriteLine("                                Omit to target the first pipeline (back-compat default).");
        Console.WriteLine();
        Console.WriteLine("CLI commands first try the running service via the named pipe. If the service is");
        Console.WriteLine("not reachable, they fall back to operating on config.json directly (in-process).");
    }

    private static async Task<int> Send(IpcRequest request, Action<IpcResponse> onSuccess)
    {
        // Stamping the pipeline here means no handler has to pass the flag itself. A null value is
        // sent when --pipeline was omitted.
        request.Pipeline = _pipeline;
        var client = new IpcClient(".");
        // A 500 ms probe decides between the service path and the in-process fallback below.
        if (await client.IsServiceReachableAsync(500))
        {
            var resp = await client.SendAsync(request, IpcConstants.TimeoutMs, default);
            // A null reply counts as no response and exits with 2, while an error reply below
            // exits with 1.
            if (resp == null)
            {
                await Console.Error.WriteLineAsync("Service did not respond.");
                return 2;
            }
            if (!resp.Ok)
            {
                await Console.Error.WriteLineAsync("Service error: " + resp.Error);
                // An error reply may still carry a payload with details, so it is printed to
                // stdout after the message.
                if (!string.IsNullOrEmpty(resp.Payload)) Console.WriteLine(resp.Payload);
                return 1;
            }
            onSuccess(resp);
            return 0;
        }

        // Fallback to direct dispatch.
        var dispatcher = new IpcDispatcher(new PipelineRegistry(null), null);
        var local = await dispatcher.HandleAsync(request, CancellationToken.None);
        if (!local.Ok)
        {
            await Console.Error.WriteLineAsync("Error: " + local.Error);
            if (!string.IsNullOrEmpty(local.Payload)) Console.WriteLine(local.Payload);
            return 1;
        }
        onSuccess(local);
        return 0;
    }

    private static Task<int> GetConfig() =>
        Send(new IpcRequest { Command = "get-config" }, r =>
        {
            // The ! only silences the nullability warning; a null payload reaches PrettifyJson,
            // which prints an empty line for it.
            Console.WriteLine(PrettifyJson(r.Payload!));
        });

    private static async Task<int> SetConfig(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: set-config <path|->");
            return 1;
        }
        string payload;
        // A path of "-" reads all of stdin, so the command blocks until the input is closed.
        if (args[1] == "-")
        {
            payload = await Console.In.ReadToEndAsync();
        }
        else
        {
            payload = await File.ReadAllTextAsync(args[1]);
        }
        // The file or stdin text is sent as is and is not checked as JSON here.
        return await Send(new IpcRequest { Command = "set-config", Payload = payload }, _ =>
        {
            Console.WriteLine("ok");
        });
    }

    private static async Task<int> PatchConfig(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: patch-config key.path=value [key.path=value ...]");
            return 1;
        }
        var dict = new Dictionary<string, object?>();
        for (var i = 1; i < args.Length; i++)
        {
            // The argument is split at the first '=', so "a.b=x=y" gives key "a.b" and value
            // "x=y". An idx of -1 means there is no '=', and 0 means an empty key; both are
            // rejected.
            var idx = args[i].IndexOf('=');
            if (idx <= 0)
            {
                Console.Error.WriteLine($"Invalid patch '{args[i]}', expected key=value");
                return 1;
            }
            var key = args[i][..idx];
            var raw = args[i][(idx + 1)..];
            // A repeated key overwrites the earlier value, so the last occurrence wins.
            dict[key] = ParsePatchValue(raw);
        }
        var payloadJson = JsonSerializer.Serialize(dict);
        return await Send(new IpcRequest { Command = "patch-config", Payload = payloadJson }, r =>
        {
            Console.WriteLine(PrettifyJson(r.Payload!));
        });
    }

    private static object? ParsePatchValue(string raw)
    {
        if (raw.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (bool.TryParse(raw, out var b)) return b;
        if (long.TryParse(raw, out var l)) return l;
        if (double.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var d) && raw.Contains('.')) return d;
        return raw;
    }

    /// <summary>
    /// If the reply has no payload, "ok" is printed.
    /// </summary>
    private static Task<int> SyncNow() =>
        Send(new IpcRequest { Command = "sync-now" }, r => Console.WriteLine(r.Payload ?? "ok"));

    private static Task<int> StopSync() =>
        Send(new IpcRequest { Command = "stop-sync" }, r => Console.WriteLine(r.Payload ?? "ok"));

    private static Task<int> Status() =>
        Send(new IpcRequest { Command = "status" }, r => Console.WriteLine(PrettifyJson(r.Payload!)));

    /// <summary>
    /// Without a payload the command prints an empty line rather than "ok".
    /// </summary>
    private static Task<int> GetLogs() =>
        Send(new IpcRequest { Command = "get-logs" }, r => Console.WriteLine(r.Payload ?? ""));

    private static Task<int> TestSource() =>
        Send(new IpcRequest { Command = "test-source" }, r => Console.WriteLine(r.Payload ?? "ok"));

    private static Task<int> TestTarget() =>
        Send(new IpcRequest { Command = "test-target" }, r => Console.WriteLine(r.Payload ?? "ok"));

    private static Task<int> ListTables() =>
        Send(new IpcRequest { Command = "list-source-tables" }, r =>
        {
            Console.WriteLine(PrettifyJson(r.Payload!));
        });

    private static Task<int> ListPipelines() =>
        Send(new IpcRequest { Command = "list-pipelines" }, r =>
        {
            Console.WriteLine(PrettifyJson(r.Payload!));
        });

    /// <summary>
    /// Returns an empty string for a null or whitespace payload. Text that does not parse as JSON
    /// is returned unchanged, so an error never hides the original output.
    /// </summary>
    private static string PrettifyJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement, PrettyJson);
        }
        catch
        {
            return json;
        }
    }
}
